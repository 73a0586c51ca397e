using System;
using System.Security.Cryptography;
using System.Text;

namespace GALREVAN.Framework.Common
{
    public static class GuidUtils
    {
        /// <summary>
        /// The same string always gives the same Guid: the MD5 hash of its UTF-8 bytes.
        /// </summary>
        public static Guid GenerateGuidFromString(string input)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        }
    }
}
