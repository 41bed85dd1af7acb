using System.ComponentModel;
using System.Linq;
using alveLix.Core.Data;
using Microsoft.EntityFrameworkCore;

namespace alveLix.Data
{
    /// <summary>
    /// Entity Framework Core repository
    /// </summary>
    public class EfRepository<T> : IRepository<T> where T : class
    {
        private readonly IDbContext _context;

        /// <summary>Creates the repository over a context</summary>
        public EfRepository(IDbContext context)
        {
            _context = context;
        }

        private DbSet<T> Entities
        {
            get { return _context.Set<T>(); }
        }

        /// <summary>Gets an entity by its key (a string is converted to the key type); the entity is not tracked</summary>
        public virtual T GetById(object id)
        {
            // Only the first key property is used to pick the conversion type.
            var keyType = _context.Model.FindEntityType(typeof(T)).FindPrimaryKey().Properties[0].ClrType;
            // A Guid passed as text is converted to Guid for a Guid key; a string key is used as
            // is.
            if (id is string && keyType != typeof(string))
                id = TypeDescriptor.GetConverter(keyType).ConvertFromInvariantString((string)id);

            var entity = Entities.Find(id);
            if (entity != null)
                _context.Entry(entity).State = EntityState.Detached;
            return entity;
        }

        /// <summary>Inserts an entity with the entities it holds</summary>
        public virtual void Insert(T entity)
        {
            Entities.Add(entity);
            // Each call saves at once. Nothing groups several repository calls into one save.
            _context.SaveChanges();
        }

        /// <summary>Updates the row of an entity (not the entities it holds)</summary>
        public virtual void Update(T entity)
        {
            // Only this entity's row is marked Modified; related entities are not attached by this
            // call.
            _context.Entry(entity).State = EntityState.Modified;
            _context.SaveChanges();
        }

        /// <summary>Deletes an entity</summary>
        public virtual void Delete(T entity)
        {
            Entities.Remove(entity);
            _context.SaveChanges();
        }

        /// <summary>Tracked query over the entities</summary>
        public virtual IQueryable<T> Table
        {
            get { return Entities; }
        }

        /// <summary>Untracked query over the entities</summary>
        public virtual IQueryable<T> TableNoTracking
        {
            get { return Entities.AsNoTracking(); }
        }
    }
}
