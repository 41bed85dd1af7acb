using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace alveLix.Data
{
    /// <summary>
    /// Database context the repositories work on
    /// </summary>
    public interface IDbContext
    {
        /// <summary>Model of the mapped entities</summary>
        IModel Model { get; }

        /// <summary>Set of one entity type</summary>
        DbSet<TEntity> Set<TEntity>() where TEntity : class;

        /// <summary>Change tracking entry of an entity</summary>
        EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;

        /// <summary>Saves the pending changes</summary>
        int SaveChanges();
    }
}
