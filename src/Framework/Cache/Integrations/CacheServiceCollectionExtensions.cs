/*
 * Wires caching into dependency injection: the framework memory cache, plus one ICacheService
 * shared by the whole application.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Framework.Cache.Integrations
{
    public static class CacheServiceCollectionExtensions
    {
        /// <summary>
        /// Adds the memory cache and the ICacheService over it.
        /// </summary>
        public static IServiceCollection RegisterCacheComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddMemoryCache();
            // Singleton lifetime gives every scope and request the same cache service instance.
            services.AddSingleton<ICacheService, MemoryCacheService>();

            // Returning the collection lets further registrations chain onto this call.
            return services;
        }
    }
}
