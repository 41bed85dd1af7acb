using System.Linq;

namespace alveLix.Core.Data
{
    /// <summary>
    /// Repository of one entity type
    /// </summary>
    public interface IRepository<T> where T : class
    {
        /// <summary>Gets an entity by its key</summary>
        T GetById(object id);

        /// <summary>Inserts an entity</summary>
        void Insert(T entity);

        /// <summary>Updates an entity</summary>
        void Update(T entity);

        /// <summary>Deletes an entity</summary>
        void Delete(T entity);

        /// <summary>Tracked query over the entities</summary>
        IQueryable<T> Table { get; }

        /// <summary>Untracked query over the entities</summary>
        IQueryable<T> TableNoTracking { get; }
    }
}
