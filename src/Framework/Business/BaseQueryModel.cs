using System;
using System.Collections.Generic;

namespace GALREVAN.Framework.Business
{
    /// <summary>
    /// Paging and search terms shared by the query models.
    /// </summary>
    public class BaseQueryModel
    {
        public int? PageSize { get; set; }

        public int? CurrentPage { get; set; }

        public string Sort { get; set; }

        public string FullTextSearch { get; set; }

        public List<string> ListTextSearch { get; set; }

        public List<Guid> ListId { get; set; }
    }
}
