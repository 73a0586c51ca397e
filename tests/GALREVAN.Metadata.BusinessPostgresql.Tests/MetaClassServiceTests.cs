/*
 * Integration tests driving IMetaClassService against a real database through the shared
 * MetadataFixture, and IMetaClassRepository where a deleted row must be read back. Each call runs
 * in its own DI scope, so every read comes from a fresh scope rather than from objects kept by the
 * save before it. Together they pin down code-derived ids, clash checks, updates by id or by code,
 * soft deletes, and the query model's filters, sorting and paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.Entities;
using Xunit;

namespace GALREVAN.Metadata.BusinessPostgresql.Tests
{
    public class MetaClassServiceTests : IClassFixture<MetadataFixture>
    {
        private readonly MetadataFixture _fixture;
        /// <summary>
        /// New for each test, since xUnit builds one class instance per test, so tests share the
        /// table but never see each other's rows.
        /// </summary>
        private readonly Guid _applicationId = Guid.NewGuid();

        public MetaClassServiceTests(MetadataFixture fixture)
        {
            _fixture = fixture;
        }

        private Task<T> Service<T>(Func<IMetaClassService, Task<T>> call)
        {
            return _fixture.Run(call);
        }

        /// <summary>
        /// Builds a class of type "entity"; the friendly name falls back to the code, and each name
        /// in fieldNames becomes one field, in the given order.
        /// </summary>
        private Task<MetaClass> Save(string code, string friendlyName = null, params string[] fieldNames)
        {
            var metaClass = new MetaClass
            {
                Code = code,
                FriendlyName = friendlyName ?? code,
                Type = "entity",
                MetaFields = fieldNames.Select(x => new MetaField { Name = x }).ToList()
            };

            return Service(s => s.SaveAsync(_applicationId, metaClass));
        }

        /// <summary>
        /// Builds a provider whose configuration holds only DbSettings:ConnectionString, copied
        /// from the environment variable, and expects a save and a listing to work through it.
        /// </summary>
        [Fact]
        public async Task Registration_FallsBackToDbSettings()
        {
            var connectionString = Environment.GetEnvironmentVariable("MetadataDBSettings__ConnectionString");
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["DbSettings:ConnectionString"] = connectionString })
                .Build();
            using var services = MetadataFixture.Build(configuration);
            using var scope = services.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IMetaClassService>();

            await service.SaveAsync(_applicationId, new MetaClass { Code = "fallback" });

            Assert.Equal(1, (await service.GetAllAsync(_applicationId, new MetaClassQueryModel())).TotalCount);
        }

        [Fact]
        public async Task Create_ThenFindByIdAndByCode()
        {
            var created = await Save("customer", "Customer", "name", "email");

            // The new id is the MD5-derived Guid of the code, so it is known before saving.
            Assert.Equal(GuidUtils.GenerateGuidFromString("customer"), created.Id);
            Assert.All(created.MetaFields, x => Assert.NotEqual(Guid.Empty, x.Id));

            var byId = await Service(s => s.FindAsync(_applicationId, created.Id));
            var byCode = await Service(s => s.FindByCodeAsync(_applicationId, "customer"));

            Assert.Equal("Customer", byId.FriendlyName);
            // Field ids must come back unchanged from storage, not be made anew on read.
            Assert.Equal(created.MetaFields.Select(x => x.Id), byId.MetaFields.Select(x => x.Id));
            Assert.Equal(new[] { "name", "email" }, byCode.MetaFields.Select(x => x.Name));
        }

        [Fact]
        public async Task Save_RejectsTakenCodeAndDuplicateFieldNames()
        {
            await Save("customer");

            // A second save of the same code without an id counts as a clash, not an update.
            var taken = await Assert.ThrowsAsync<ExistException>(() => Save("customer"));
            // "order" is a free code, so only the repeated field name can raise this.
            var duplicate = await Assert.ThrowsAsync<ExistException>(() => Save("order", null, "name", "name"));

            Assert.Equal("CodeExist", taken.Message);
            Assert.Equal("DuplicateMetaField", duplicate.Message);
        }

        [Fact]
        public async Task Save_UpdatesAnExistingMetaClassById()
        {
            var created = await Save("customer", "Customer", "name");
            // Giving the existing Id makes this an update: fields are replaced rather than merged,
            // while ApplicationId and CreatedOnDate stay although the change leaves them unset.
            var change = new MetaClass
            {
                Id = created.Id,
                Code = "customer",
                FriendlyName = "Customer 2",
                MetaFields = new List<MetaField> { new MetaField { Name = "email" } }
            };

            var updated = await Service(s => s.SaveAsync(_applicationId, change));
            var found = await Service(s => s.FindAsync(_applicationId, created.Id));

            foreach (var metaClass in new[] { updated, found })
            {
                Assert.Equal("Customer 2", metaClass.FriendlyName);
                Assert.Equal("email", Assert.Single(metaClass.MetaFields).Name);
                Assert.Equal(_applicationId, metaClass.ApplicationId);
                // The 1 ms tolerance allows for precision the stored timestamp may drop.
                Assert.Equal(created.CreatedOnDate, metaClass.CreatedOnDate, TimeSpan.FromMilliseconds(1));
            }
        }

        [Fact]
        public async Task BulkSave_UpdatesByCodeAddsNewAndRevivesDeleted()
        {
            var order = await Save("order", "Order");
            await Save("invoice");
            await Service(s => s.DeleteByCodeAsync(_applicationId, "invoice"));

            // Bulk save matches by code, not id: "order" keeps its id and takes the new name, the
            // deleted "invoice" returns, and "product" is added.
            var saved = await Service(s => s.SaveAsync(_applicationId, new[]
            {
                new MetaClass { Code = "order", FriendlyName = "Order 2" },
                new MetaClass { Code = "invoice" },
                new MetaClass { Code = "product" }
            }));

            // Expects results in input order, so the first is order.
            Assert.Equal(order.Id, saved.First().Id);
            Assert.Equal("Order 2", (await Service(s => s.FindAsync(_applicationId, order.Id))).FriendlyName);
            var listed = await Service(s => s.GetAllAsync(_applicationId, new MetaClassQueryModel { Sort = "code" }));
            // Ascending code sort; invoice being listed shows the bulk save cleared its deleted
            // flag.
            Assert.Equal(new[] { "invoice", "order", "product" }, listed.Content.Select(x => x.Code));
        }

        [Fact]
        public async Task IsCodeAvailable_FreeTakenAndOwnCode()
        {
            var created = await Save("customer");

            Assert.True(await Service(s => s.IsCodeAvailable(_applicationId, "order", null)));
            Assert.False(await Service(s => s.IsCodeAvailable(_applicationId, "customer", null)));
            // A code held by the given id counts as available; any other id, even an unknown one,
            // does not.
            Assert.True(await Service(s => s.IsCodeAvailable(_applicationId, "customer", created.Id)));
            Assert.False(await Service(s => s.IsCodeAvailable(_applicationId, "customer", Guid.NewGuid())));
        }

        [Fact]
        public async Task GetAllAsync_FiltersSortsPagesAndLeavesOutDeleted()
        {
            // Its description differs in case from the Name search below, showing that the match
            // ignores case.
            var alpha = new MetaClass { Code = "alpha", Type = "t1", Description = "The FIRST one" };
            var beta = new MetaClass { Code = "beta", Type = "t2" };
            var gamma = new MetaClass { Code = "gamma", Type = "t1" };
            await Service(s => s.SaveAsync(_applicationId, new[] { alpha, beta, gamma }));
            // gamma is deleted, so every query below sees only alpha and beta.
            await Service(s => s.DeleteByCodeAsync(_applicationId, "gamma"));

            Task<Pagination<MetaClass>> GetAll(MetaClassQueryModel query) => Service(s => s.GetAllAsync(_applicationId, query));

            Assert.Equal("alpha", Assert.Single((await GetAll(new MetaClassQueryModel { Name = "first" })).Content).Code);
            // The unknown code "other" matches nothing, leaving 2.
            Assert.Equal(2, (await GetAll(new MetaClassQueryModel { Codes = new List<string> { "alpha", "beta", "other" } })).TotalCount);
            Assert.Equal("alpha", Assert.Single((await GetAll(new MetaClassQueryModel { Type = "t1" })).Content).Code);

            // Sorted descending, the live rows are beta, alpha; page 2 of size 1 skips (2 - 1) * 1
            // = 1 row and holds alpha, while TotalCount still counts both.
            var page = await GetAll(new MetaClassQueryModel { Sort = "-code", PageSize = 1, CurrentPage = 2 });
            Assert.Equal(2, page.TotalCount);
            Assert.Equal("alpha", Assert.Single(page.Content).Code);

            // Unset paging is written back into the query model itself as page 1, size 20.
            var defaults = new MetaClassQueryModel();
            await GetAll(defaults);
            Assert.Equal((1, 20), (defaults.CurrentPage, defaults.PageSize));
        }

        [Fact]
        public async Task Delete_FlagsRowsAndReportsUnknownOnes()
        {
            var first = await Save("first");
            var second = await Save("second");
            await Save("third");

            var deleted = await Service(s => s.DeleteAsync(_applicationId, first.Id));
            // The repository still returns the flagged row, though FindAsync below returns null; a
            // new scope yields a new object, hence NotSame.
            var reloaded = Assert.Single(await _fixture.Run<IMetaClassRepository, IEnumerable<MetaClass>>(r => r.ListByIdsAsync(_applicationId, new[] { first.Id })));
            Assert.NotSame(deleted, reloaded);
            Assert.True(reloaded.IsDeleted);
            Assert.Null(await Service(s => s.FindAsync(_applicationId, first.Id)));
            // An unknown id throws ArgumentException with the message "MetaClassNotFound".
            var unknown = await Assert.ThrowsAsync<ArgumentException>(() => Service(s => s.DeleteAsync(_applicationId, Guid.NewGuid())));
            Assert.Equal("MetaClassNotFound", unknown.Message);

            // The unknown id is skipped quietly; only the flagged row comes back.
            var many = await Service(s => s.DeleteManyAsync(_applicationId, new[] { second.Id, Guid.NewGuid() }));
            Assert.Equal(second.Id, Assert.Single(many).Id);
            Assert.Null(await Service(s => s.FindAsync(_applicationId, second.Id)));

            Assert.True((await Service(s => s.DeleteByCodeAsync(_applicationId, "third"))).IsDeleted);
            // Deleting an already deleted code fails like an unknown one.
            var again = await Assert.ThrowsAsync<ArgumentException>(() => Service(s => s.DeleteByCodeAsync(_applicationId, "third")));
            Assert.Equal("MetaClassNotFound", again.Message);
            Assert.Null(await Service(s => s.FindByCodeAsync(_applicationId, "third")));
            Assert.Equal(0, (await Service(s => s.GetAllAsync(_applicationId, new MetaClassQueryModel()))).TotalCount);

            // Saving the deleted code again gives a live class, and the listing then holds only
            // that one.
            Assert.False((await Save("third")).IsDeleted);
            Assert.Equal("third", Assert.Single((await Service(s => s.GetAllAsync(_applicationId, new MetaClassQueryModel()))).Content).Code);
        }

        [Fact]
        public async Task ListByIdsAsync_ReturnsOnlyTheGivenIds()
        {
            var customer = await Save("customer");
            await Save("order");

            // Only the requested id comes back, though order is live too.
            var listed = await _fixture.Run<IMetaClassRepository, IEnumerable<MetaClass>>(r => r.ListByIdsAsync(_applicationId, new[] { customer.Id }));

            Assert.Equal("customer", Assert.Single(listed).Code);
        }

        [Fact]
        public async Task Save_SameCodeInTwoApplications()
        {
            var otherApplicationId = Guid.NewGuid();
            await Save("customer", "Mine");
            var other = await Service(s => s.SaveAsync(otherApplicationId, new MetaClass { Code = "customer", FriendlyName = "Theirs" }));

            // The code gives both applications the same id, so other.Id finds each application's
            // own row.
            Assert.Equal("Mine", (await Service(s => s.FindAsync(_applicationId, other.Id))).FriendlyName);
            Assert.Equal("Theirs", (await Service(s => s.FindAsync(otherApplicationId, other.Id))).FriendlyName);
        }
    }
}
