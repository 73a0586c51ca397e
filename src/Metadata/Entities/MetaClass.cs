/*
 * A stored meta class, keyed by application id and id together, its fields kept as one JSON
 * column.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.Metadata.Entities
{
    public class MetaClass
    {
        /// <summary>
        /// On create, derived from Code, so the same code gives the same id in every application.
        /// </summary>
        public Guid Id { get; set; }

        public Guid ApplicationId { get; set; }

        public string Type { get; set; }

        public string Code { get; set; }

        public string FriendlyName { get; set; }

        public string Description { get; set; }

        public string MetadataProvider { get; set; }

        public List<MetaField> MetaFields { get; set; } = new List<MetaField>();

        public bool IsActive { get; set; }

        /// <summary>
        /// Soft-delete flag; saving the same code again clears it.
        /// </summary>
        public bool IsDeleted { get; set; }

        public DateTime CreatedOnDate { get; set; }

        public DateTime LastModifiedOnDate { get; set; }
    }
}
