/*
 * Async cache: returns a keyed value, building it on a miss.
 */
using System;
using System.Threading.Tasks;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory);

        Task Remove(string key);
    }
}
