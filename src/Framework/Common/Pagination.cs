/*
 * One page of items, its 1-based number and size, and the total match count.
 */
using System.Collections.Generic;

namespace GALREVAN.Framework.Common
{
    public class Pagination<T>
    {
        public int CurrentPage { get; set; }

        public int PageSize { get; set; }

        public int TotalCount { get; set; }

        public List<T> Content { get; set; }
    }
}
