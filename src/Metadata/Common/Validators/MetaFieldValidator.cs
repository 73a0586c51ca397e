using System.Collections.Generic;
using System.Linq;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Metadata.Entities;

namespace GALREVAN.Metadata.Common.Validators
{
    public static class MetaFieldValidator
    {
        /// <summary>
        /// Throws ExistException with the given message when two fields share a name.
        /// </summary>
        public static void DuplicateValidate(IEnumerable<MetaField> metaFields, string message)
        {
            if (metaFields.GroupBy(x => x.Name).Any(g => g.Count() > 1))
            {
                throw new ExistException(message);
            }
        }
    }
}
