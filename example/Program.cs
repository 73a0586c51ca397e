/*
 * Saves two meta classes under a fresh application id, then searches, finds one by code and
 * deletes the other, printing each result. The container is built once from environment variables,
 * and the schema is created before the first save. Every service call goes through Call, so each
 * operation resolves its services from a new DI scope, much as separate requests would.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.BusinessPostgresql;
using GALREVAN.Metadata.DbPostgresql;
using GALREVAN.Metadata.Entities;

namespace GALREVAN.Metadata.Example
{
    /// <summary>
    /// Registers the library from environment variables and runs each call in its own scope, as a
    /// web request would.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Set once at the start of Main and read by Call, so it must be built before any Call
        /// runs.
        /// </summary>
        private static ServiceProvider _services;

        public static async Task Main()
        {
            var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
            _services = new ServiceCollection().RegisterMetadataPostgresqlDbServiceComponents(configuration).BuildServiceProvider();
            // A new id each run, so the codes saved here never meet rows left by earlier runs.
            var applicationId = Guid.NewGuid();

            using (var scope = _services.CreateScope())
            {
                // Creates the tables when they are missing; the scope disposes the context right
                // after.
                scope.ServiceProvider.GetRequiredService<MetadataPostgresqlDbContext>().Database.EnsureCreated();
            }

            await Call(s => s.SaveAsync(applicationId, new MetaClass
            {
                Code = "customer",
                FriendlyName = "Customer",
                MetaFields = new List<MetaField> { new MetaField { Name = "name" }, new MetaField { Name = "email" } }
            }));
            await Call(s => s.SaveAsync(applicationId, new MetaClass
            {
                Code = "order",
                FriendlyName = "Order",
                MetaFields = new List<MetaField> { new MetaField { Name = "total" } }
            }));

            // CurrentPage is left null, so the printed page number is whatever the service fills
            // in.
            var page = await Call(s => s.GetAllAsync(applicationId, new MetaClassQueryModel { Name = "CUST", PageSize = 10 }));
            Console.WriteLine($"search 'CUST': {page.TotalCount} found, page {page.CurrentPage} of size {page.PageSize}: {string.Join(", ", page.Content.Select(x => x.Code))}");

            var order = await Call(s => s.FindByCodeAsync(applicationId, "order"));
            Console.WriteLine($"find 'order': {order.FriendlyName} ({order.Id}), fields: {string.Join(", ", order.MetaFields.Select(x => x.Name))}");

            var deleted = await Call(s => s.DeleteByCodeAsync(applicationId, "customer"));
            Console.WriteLine($"delete 'customer': IsDeleted = {deleted.IsDeleted}");
        }

        /// <summary>
        /// Awaits inside the using block, so the scope and its services are disposed only after the
        /// task completes; returning the task unawaited would dispose them while the query still
        /// runs.
        /// </summary>
        private static async Task<T> Call<T>(Func<IMetaClassService, Task<T>> call)
        {
            using var scope = _services.CreateScope();

            return await call(scope.ServiceProvider.GetRequiredService<IMetaClassService>());
        }
    }
}
