/*
 * Wraps the meta-class repository, adding code-uniqueness and meta-field checks before saves and
 * passing reads and deletes straight through. Its code checks rely on the repository's
 * FindByCodeAsync, which ignores deleted entries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.Common.Validators;
using GALREVAN.Metadata.Entities;

namespace GALREVAN.Metadata.BusinessPostgresql.Implementations
{
    public class PostgresqlMetaClassService : IMetaClassService
    {
        private readonly IMetaClassRepository _metaClassRepository;

        public PostgresqlMetaClassService(IMetaClassRepository metaClassRepository)
        {
            _metaClassRepository = metaClassRepository;
        }

        public async Task<Framework.Common.Pagination<MetaClass>> GetAllAsync(Guid applicationId, MetaClassQueryModel queryModel)
        {
            return await _metaClassRepository.GetAllAsync(applicationId, queryModel);
        }

        public async Task<MetaClass> FindAsync(Guid applicationId, Guid id)
        {
            return await _metaClassRepository.FindAsync(applicationId, id);
        }

        public virtual async Task<MetaClass> FindByCodeAsync(Guid applicationId, string code)
        {
            return await _metaClassRepository.FindByCodeAsync(applicationId, code);
        }

        /// <summary>
        /// Returns true when no live entry uses the code. When an entry does use it, a null or
        /// empty id (a new entry) gets false, and an update gets true only if the entry found is
        /// itself. For example, code "A" held by id X gives true for X and false for Y.
        /// </summary>
        public async Task<bool> IsCodeAvailable(Guid applicationId, string code, Guid? id)
        {
            var item = await _metaClassRepository.FindByCodeAsync(applicationId, code);

            if (item == null)
            {
                return true;
            }

            if (id == Guid.Empty || id == null) //add new
            {
                return false;
            }
            else //update
            {
                return (item.Id == id);
            }
        }

        public async Task<MetaClass> SaveAsync(Guid applicationId, MetaClass metaClass)
        {
            // The code lookup skips deleted entries, so a deleted code is free and saving it
            // revives that row.
            var item = await _metaClassRepository.FindByCodeAsync(applicationId, metaClass.Code);

            if (item != null)
            {
                // Throws ExistException with "CodeExist" when the code belongs to another entry,
                // and also when the incoming entry has no id, because a new entry cannot take a
                // code that is already used.
                if (item.Id != metaClass.Id || metaClass.Id == Guid.Empty)
                {
                    throw new ExistException("CodeExist");
                }
            }

            //duplicate metafield name
            MetaFieldValidator.DuplicateValidate(metaClass.MetaFields, "DuplicateMetaField");

            // Meta fields without an id get a new random one before the repository stores them.
            foreach (var mf in metaClass.MetaFields)
            {
                if (mf.Id == Guid.Empty)
                    mf.Id = Guid.NewGuid();
            }

            return await _metaClassRepository.SaveAsync(applicationId, metaClass);
        }

        public async Task<IEnumerable<MetaClass>> SaveAsync(Guid applicationId, IEnumerable<MetaClass> metaClasses)
        {
            // Each entry gets a fresh random id, so the repository's id lookup will usually not
            // match and existing rows are found through their code. A new row's id is then
            // replaced by the code-derived one. This overload does not run the code-existence
            // check.
            foreach (var mc in metaClasses)
            {
                MetaFieldValidator.DuplicateValidate(mc.MetaFields, "DuplicateMetaField");
                mc.Id = Guid.NewGuid();
            }

            return await _metaClassRepository.SaveAsync(applicationId, metaClasses);
        }

        public async Task<MetaClass> DeleteAsync(Guid applicationId, Guid id)
        {
            return await _metaClassRepository.DeleteAsync(applicationId, id);
        }

        public async Task<List<MetaClass>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds)
        {
            return await _metaClassRepository.DeleteManyAsync(applicationId, deleteIds);
        }

        public Task<MetaClass> DeleteByCodeAsync(Guid applicationId, string code)
        {
            return _metaClassRepository.DeleteByCodeAsync(applicationId, code);
        }
    }
}
