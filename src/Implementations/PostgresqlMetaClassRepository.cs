/*
 * Serves the metadata classes of one application from a per-application cache of every row, and
 * writes changes to PostgreSQL through the Entity Framework context. Reads of single entries and
 * id lists filter that cached list in memory. Paged queries go to the database instead, with
 * filters built in BuildQueryExpression. Every write method saves first and then calls
 * InvalidCache, so the next read reloads the list. Deletes only set IsDeleted, and SaveAsync can
 * clear that flag again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.DbPostgresql;
using GALREVAN.Metadata.Entities;

namespace GALREVAN.Metadata.BusinessPostgresql.Implementations
{
    /// <summary>
    /// Each method takes the application id and scopes its reads and writes to rows carrying that
    /// id.
    /// </summary>
    public class PostgresqlMetaClassRepository : IMetaClassRepository
    {
        /// <summary>
        /// Every cache key starts with this prefix, followed by the application id or by the
        /// master-key suffix.
        /// </summary>
        private const string CachePrefix = "MetaClass-";

        private readonly MetadataPostgresqlDbContext _dataContext;
        private readonly ICacheService _cacheService;

        public PostgresqlMetaClassRepository(
              MetadataPostgresqlDbContext dataContext
            , ICacheService cacheService
            )
        {
            _dataContext = dataContext;
            _cacheService = cacheService;
        }

        /// <summary>
        /// Reads the table name from the context's model metadata rather than hard-coding it, and
        /// returns null when the model has no MetaClass entity type.
        /// </summary>
        protected string MetaClassTableName
        {
            get
            {
                var entity = _dataContext.Model.FindEntityType(typeof(MetaClass));
                if (entity == null)
                {
                    return null;
                }
                var tableName = entity.GetTableName();
                return tableName;
            }
        }

        /// <summary>
        /// The cached list is every row of the application, including ones marked deleted, so
        /// ListByIdsAsync can return deleted entries; FindAsync and FindByCodeAsync skip them.
        /// </summary>
        public virtual async Task<IEnumerable<MetaClass>> ListAllAsync(Guid applicationId)
        {
            var cacheKey = BuildCacheKey(applicationId);

            // The database loader is passed as the factory, so one query per application fills
            // this key until InvalidCache removes it.
            var result = await _cacheService.GetOrCreate(
               cacheKey,
               async () => await ListAllWithoutCacheAsync(applicationId)
           );

            return result;
        }

        public virtual async Task<IEnumerable<MetaClass>> ListAllWithoutCacheAsync(Guid applicationId)
        {
            // AsNoTracking means the returned objects are not attached to the context, so writers
            // that reuse them must attach them again.
            var metaClasses = await _dataContext.MetaClasses.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId)
                .ToListAsync();

            return metaClasses;
        }

        public virtual async Task<IEnumerable<MetaClass>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // The id filter runs in memory over the cached list. An empty ids sequence gives an
            // empty result, not every row.
            return (await ListAllAsync(applicationId)).Where(x => ids.Contains(x.Id));
        }

        public virtual async Task<Pagination<MetaClass>> GetAllAsync(Guid applicationId, MetaClassQueryModel queryModel)
        {
            // Missing paging values default to page 1 of 20 rows. They are written back onto the
            // caller's query model.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            var query = BuildQueryExpression(applicationId, queryModel);

            var sort = string.Empty;

            // With no caller sort, rows are ordered by IsActive (false first) and then by
            // FriendlyName. An empty sort string is then passed to GetPagedAsync. With a caller
            // sort, the query stays unordered here and the formatted sort string carries the
            // order.
            if (string.IsNullOrWhiteSpace(queryModel.Sort))
            {
                query = query
                    .OrderBy(x => x.IsActive)
                    .ThenBy(x => x.FriendlyName)
                    ;
            }
            else
            {
                sort = QueryUtils.FormatSortInput(queryModel.Sort);
            }

            // For example, CurrentPage 3 with PageSize 20 requests the page holding the 41st to
            // 60th filtered rows.
            var result = await query.GetPagedAsync(
                    queryModel.CurrentPage.Value,
                    queryModel.PageSize.Value,
                    sort
                );

            return result;
        }

        public virtual async Task<MetaClass> FindAsync(Guid applicationId, Guid id)
        {
            var metaClasses = await ListAllAsync(applicationId);

            // Deleted rows stay in the cached list, so the IsDeleted check is what hides them
            // here.
            return metaClasses.FirstOrDefault(x => x.Id == id && !x.IsDeleted);
        }

        public virtual async Task<MetaClass> FindByCodeAsync(Guid applicationId, string code)
        {
            var metaClasses = await ListAllAsync(applicationId);

            return metaClasses.FirstOrDefault(x => x.Code == code && !x.IsDeleted);
        }

        public virtual async Task<MetaClass> DeleteAsync(Guid applicationId, Guid id)
        {
            // The lookup goes through the cached list, so a stale entry can still be found here.
            var metaClassUpdate = await FindAsync(applicationId, id);

            if (metaClassUpdate == null)
            {
                // Thrown both when the id is unknown and when the entry is already deleted,
                // because FindAsync hides deleted rows.
                throw new ArgumentException("MetaClassNotFound");
            }

            metaClassUpdate.IsDeleted = true;

            // Update attaches the untracked instance and marks all of its properties modified, so
            // the whole row is written, not just IsDeleted.
            _dataContext.MetaClasses.Update(metaClassUpdate);
            await _dataContext.SaveChangesAsync();

            // Invalidating after the save means the next ListAllAsync reloads the list, including
            // the now-deleted row.
            await InvalidCache(applicationId);

            return metaClassUpdate;
        }

        public virtual async Task<List<MetaClass>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds)
        {
            // Ids with no matching entry are ignored, so unknown ids do not raise an error.
            var metaClasses = (await ListAllAsync(applicationId)).Where(x => deleteIds.Contains(x.Id));

            metaClasses.ForEach(c =>
            {
                c.IsDeleted = true;
            });

            _dataContext.MetaClasses.UpdateRange(metaClasses);
            await _dataContext.SaveChangesAsync();

            await InvalidCache(applicationId);

            return metaClasses.ToList();
        }

        public async Task<MetaClass> DeleteByCodeAsync(Guid applicationId, string code)
        {
            // Unlike DeleteAsync, this lookup queries the database with tracking, bypassing the
            // cache.
            var metaClassUpdate = await _dataContext.MetaClasses.FirstOrDefaultAsync(x => x.Code == code && x.ApplicationId == applicationId && !x.IsDeleted);

            if (metaClassUpdate == null)
            {
                throw new ArgumentException("MetaClassNotFound");
            }

            metaClassUpdate.IsDeleted = true;

            _dataContext.MetaClasses.Update(metaClassUpdate);
            await _dataContext.SaveChangesAsync();

            await InvalidCache(applicationId);

            return metaClassUpdate;
        }

        public virtual async Task<MetaClass> SaveAsync(Guid applicationId, MetaClass metaClass)
        {
            var result = await SaveAsync(applicationId, new[] { metaClass });

            return result.FirstOrDefault();
        }

        public virtual async Task<IEnumerable<MetaClass>> SaveAsync(Guid applicationId, IEnumerable<MetaClass> metaClasses)
        {
            var updated = new List<MetaClass>();
            // Each entry is matched by id first and then by code. Only the first match found is
            // updated, otherwise a new row is added. All rows are then saved in a single
            // SaveChangesAsync call.
            foreach (var metaClass in metaClasses)
            {
                MetaClass currentMetaClass = null;
                if (metaClass.Id != Guid.Empty)
                {
                    //find old because update need to clone
                    currentMetaClass = await _dataContext.MetaClasses.AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == metaClass.Id && x.ApplicationId == applicationId);
                }

                // The code lookup also matches rows marked deleted, so saving a deleted code
                // revives that row.
                if (currentMetaClass == null && !string.IsNullOrEmpty(metaClass.Code))
                {
                    currentMetaClass = await _dataContext.MetaClasses
                        .FirstOrDefaultAsync(x => x.Code == metaClass.Code && x.ApplicationId == applicationId);
                }

                if (currentMetaClass != null) //update
                {
                    currentMetaClass.Type = metaClass.Type;
                    currentMetaClass.Code = metaClass.Code;
                    currentMetaClass.Description = metaClass.Description;
                    currentMetaClass.FriendlyName = metaClass.FriendlyName;
                    currentMetaClass.MetadataProvider = metaClass.MetadataProvider;
                    currentMetaClass.MetaFields = metaClass.MetaFields;
                    currentMetaClass.IsActive = metaClass.IsActive;
                    currentMetaClass.ApplicationId = applicationId;
                    // Clearing IsDeleted is what revives a row matched by a code that was earlier
                    // deleted.
                    currentMetaClass.IsDeleted = false;
                    currentMetaClass.LastModifiedOnDate = DateTime.UtcNow;

                    _dataContext.MetaClasses.Update(currentMetaClass);
                    
                    updated.Add(currentMetaClass);
                }
                else //add new
                {
                    // A new row takes its id from its code through GuidUtils, replacing any id the
                    // caller set.
                    metaClass.Id = GuidUtils.GenerateGuidFromString(metaClass.Code);
                    metaClass.ApplicationId = applicationId;
                    metaClass.CreatedOnDate = DateTime.UtcNow;
                    metaClass.LastModifiedOnDate = DateTime.UtcNow;
                    metaClass.IsDeleted = false;

                    _dataContext.MetaClasses.Add(metaClass);
                    
                    updated.Add(metaClass);
                }
            }

            await _dataContext.SaveChangesAsync();

            // The cache is invalidated once per batch, after every row has been saved.
            await InvalidCache(applicationId);

            return updated;
        }


        /// <summary>
        /// Each present filter is ANDed onto a base query that excludes deleted rows.
        /// </summary>
        protected virtual IQueryable<MetaClass> BuildQueryExpression(Guid applicationId, MetaClassQueryModel queryModel)
        {
             var query = _dataContext.MetaClasses
                .Where(mc => mc.ApplicationId == applicationId && !mc.IsDeleted);

            if (queryModel.Id.HasValue)
            {
                query = query.Where(mc => mc.Id == queryModel.Id.Value);
            }

            if (!string.IsNullOrEmpty(queryModel.Type))
            {
                query = query.Where(mc => mc.Type == queryModel.Type);
            }

            if (queryModel.Codes != null && queryModel.Codes.Any())
            {
                query = query.Where(mc => queryModel.Codes.Contains(mc.Code));
            }

            // Name matches when its lowercased text appears in the lowercased FriendlyName, Code
            // or Description.
            if (!string.IsNullOrEmpty(queryModel.Name))
            {
                var nameFilterBuilder = LinqKit.PredicateBuilder.New<MetaClass>();

                nameFilterBuilder.Or(x => x.FriendlyName.ToLower().Contains(queryModel.Name.ToLower())
                        || x.Code.ToLower().Contains(queryModel.Name.ToLower()) || x.Description.ToLower().Contains(queryModel.Name.ToLower()));

                query = query.Where(nameFilterBuilder);
            }

            if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
            {
                var searchFilterBuilder = LinqKit.PredicateBuilder.New<MetaClass>();

                searchFilterBuilder.Or(x => x.FriendlyName.ToLower().Contains(queryModel.FullTextSearch.ToLower())
                    || x.Code.ToLower().Contains(queryModel.FullTextSearch.ToLower()) || x.Description.ToLower().Contains(queryModel.FullTextSearch.ToLower()));

                query = query.Where(searchFilterBuilder);
            }

            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                var listTxtSearchFilterBuilder = LinqKit.PredicateBuilder.New<MetaClass>();
                // Terms are ORed, so a row passes when any term appears in any of the three
                // fields. For example, ["inv", "cust"] keeps a row coded "CUSTOMER". Each
                // iteration captures its own txtSearch, so every predicate uses its own term.
                foreach (var txtSearch in queryModel.ListTextSearch)
                {
                    listTxtSearchFilterBuilder.Or(x => x.FriendlyName.ToLower().Contains(txtSearch.ToLower())
                        || x.Code.ToLower().Contains(txtSearch.ToLower()) || x.Description.ToLower().Contains(txtSearch.ToLower()));
                }

                query = query.Where(listTxtSearchFilterBuilder);
            }

            if (queryModel.ListId != null && queryModel.ListId.Any())
            {
                query = query.Where(mc => queryModel.ListId.Contains(mc.Id));
            }

            return query;
        }

        /// <summary>
        /// Removes the per-application key and the master key. Callers run it after
        /// SaveChangesAsync, so the list is not reloaded from data that is about to change.
        /// </summary>
        public virtual async Task InvalidCache(Guid applicationId)
        {
            var key = BuildCacheKey(applicationId);

            var cacheMasterKey = BuildCacheMasterKey();

            await _cacheService.Remove(key);

            await _cacheService.Remove(cacheMasterKey);
        }

        public virtual string BuildCacheKey(Guid applicationId)
        {
            return CachePrefix + applicationId.ToString();
        }

        /// <summary>
        /// Builds the same key as the single-argument overload.
        /// </summary>
        public virtual string BuildCacheKey(Guid applicationId, string code)
        {
            return CachePrefix + applicationId.ToString();
        }

        public virtual string BuildCacheKey(Guid applicationId, Guid id)
        {
            return CachePrefix + applicationId.ToString();
        }

        /// <summary>
        /// Builds the key from the prefix followed by an asterisk.
        /// </summary>
        public virtual string BuildCacheMasterKey()
        {
            return CachePrefix + "*";
        }
    }
}
