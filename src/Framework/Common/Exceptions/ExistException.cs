/*
 * Signals a clash, such as a taken code; the message says which.
 */
using System;

namespace GALREVAN.Framework.Common.Exceptions
{
    public class ExistException : Exception
    {
        public ExistException(string message)
            : base(message)
        {
        }
    }
}
