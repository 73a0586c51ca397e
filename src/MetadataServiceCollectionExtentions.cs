/*
 * Registers the cache, a pooled PostgreSQL context and scoped meta-class repository and service in
 * the dependency-injection container. The connection settings come from configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using GALREVAN.Framework.Cache.Integrations;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.Business.Configs;
using GALREVAN.Metadata.BusinessPostgresql.Implementations;
using GALREVAN.Metadata.DbPostgresql;

namespace GALREVAN.Metadata.BusinessPostgresql
{
    public static class MetadataServiceCollectionExtentions
    {
        public static IServiceCollection RegisterMetadataPostgresqlDbServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.RegisterCacheComponents(configuration);

            var dbSetings = configuration.GetSection(nameof(MetadataDBSettings)).Get<MetadataDBSettings>();

            // Falls back to the shared "DbSettings" section when the MetadataDBSettings section is
            // missing or has a blank connection string.
            if (dbSetings == null || string.IsNullOrWhiteSpace(dbSetings.ConnectionString))
            {
                //not support multi connection
                dbSetings = configuration.GetSection("DbSettings").Get<MetadataDBSettings>();
            }

            // With pooling, the container reuses up to 1024 context instances rather than creating
            // one per scope.
            services.AddDbContextPool<MetadataPostgresqlDbContext>(x => x.UseNpgsql(dbSetings.ConnectionString), poolSize: 1024);

            //implement metadata repository
            services.AddScoped<IMetaClassRepository, PostgresqlMetaClassRepository>();
            services.AddScoped<IMetaClassService, PostgresqlMetaClassService>();

            return services;
        }
    }
}
