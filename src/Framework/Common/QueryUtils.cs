using System;
using System.Linq;

namespace GALREVAN.Framework.Common
{
    public static class QueryUtils
    {
        /// <summary>
        /// Turns "-code,friendlyName" into "code desc, friendlyName asc": a leading '-' sorts
        /// descending, '+' or nothing ascending.
        /// </summary>
        public static string FormatSortInput(string sort)
        {
            var fields = sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            return string.Join(", ", fields.Select(x => x.StartsWith('-') ? x.Substring(1) + " desc" : x.TrimStart('+') + " asc"));
        }
    }
}
