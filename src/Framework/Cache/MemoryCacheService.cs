/*
 * Adapts IMemoryCache to the async cache interface.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.Framework.Cache
{
    /// <summary>
    /// In-process cache over IMemoryCache; entries stay until removed.
    /// </summary>
    public class MemoryCacheService : ICacheService
    {
        private readonly IMemoryCache _memoryCache;

        public MemoryCacheService(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory)
        {
            // GetOrCreateAsync runs the factory only on a miss and stores its result; the entry
            // argument is ignored, so no expiry is set.
            return _memoryCache.GetOrCreateAsync(key, _ => factory());
        }

        public Task Remove(string key)
        {
            // Removal is synchronous, hence the completed task.
            _memoryCache.Remove(key);

            return Task.CompletedTask;
        }
    }
}
