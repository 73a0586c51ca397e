/*
 * Adds meta class filters to the shared paging terms; Name also matches description text, ignoring
 * case.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Business;

namespace GALREVAN.Metadata.Business
{
    public class MetaClassQueryModel : BaseQueryModel
    {
        public Guid? Id { get; set; }

        public string Type { get; set; }

        public List<string> Codes { get; set; }

        public string Name { get; set; }
    }
}
