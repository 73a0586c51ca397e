/*
 * Storage contract for meta classes, each call scoped to one application id. Beside lookups, saves
 * and deletes matching the service, it offers raw lists by application or by ids. The tests read a
 * soft-deleted row back through ListByIdsAsync, which still returns it with IsDeleted set, while
 * the service's FindAsync returns null for it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Entities;

namespace GALREVAN.Metadata.Business
{
    public interface IMetaClassRepository
    {
        Task<IEnumerable<MetaClass>> ListAllAsync(Guid applicationId);

        Task<IEnumerable<MetaClass>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);

        Task<Pagination<MetaClass>> GetAllAsync(Guid applicationId, MetaClassQueryModel queryModel);

        Task<MetaClass> FindAsync(Guid applicationId, Guid id);

        Task<MetaClass> FindByCodeAsync(Guid applicationId, string code);

        Task<MetaClass> SaveAsync(Guid applicationId, MetaClass metaClass);

        Task<IEnumerable<MetaClass>> SaveAsync(Guid applicationId, IEnumerable<MetaClass> metaClasses);

        Task<MetaClass> DeleteAsync(Guid applicationId, Guid id);

        Task<List<MetaClass>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds);

        Task<MetaClass> DeleteByCodeAsync(Guid applicationId, string code);
    }
}
