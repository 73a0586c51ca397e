/*
 * A named field of a meta class; saving assigns it a non-empty id.
 */
using System;

namespace GALREVAN.Metadata.Entities
{
    public class MetaField
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
