using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;

namespace GALREVAN.Framework.DB.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// Orders by the sort string when it is not empty, counts, then takes one page; an empty
        /// sort keeps the query's own order.
        /// </summary>
        public static async Task<Pagination<T>> GetPagedAsync<T>(this IQueryable<T> query, int currentPage, int pageSize, string sort)
        {
            if (!string.IsNullOrWhiteSpace(sort))
            {
                query = query.OrderBy(sort);
            }

            var totalCount = await query.CountAsync();
            var content = await query.Skip((currentPage - 1) * pageSize).Take(pageSize).ToListAsync();

            return new Pagination<T>
            {
                CurrentPage = currentPage,
                PageSize = pageSize,
                TotalCount = totalCount,
                Content = content
            };
        }
    }
}
