using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Metadata.DbPostgresql;

namespace GALREVAN.Metadata.BusinessPostgresql.Tests
{
    /// <summary>
    /// Registers the library as a back end would, from the environment that with-postgres sets,
    /// and creates the table once.
    /// </summary>
    public class MetadataFixture
    {
        public MetadataFixture()
        {
            Services = Build(new ConfigurationBuilder().AddEnvironmentVariables().Build());

            using var scope = Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<MetadataPostgresqlDbContext>().Database.EnsureCreated();
        }

        public ServiceProvider Services { get; }

        public static ServiceProvider Build(IConfiguration configuration)
        {
            return new ServiceCollection().RegisterMetadataPostgresqlDbServiceComponents(configuration).BuildServiceProvider();
        }

        /// <summary>
        /// Runs one call in its own scope, as one web request would.
        /// </summary>
        public async Task<TResult> Run<TService, TResult>(Func<TService, Task<TResult>> call)
        {
            using var scope = Services.CreateScope();

            return await call(scope.ServiceProvider.GetRequiredService<TService>());
        }
    }
}
