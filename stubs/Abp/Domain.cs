/*
 * Stand-in for the Volo.Abp.Ddd.Domain package and its data layer, which are not served: entity
 * bases, EntityNotFoundException, IRepository kept in memory for the application's lifetime (its
 * reads leave out other tenants' rows, as ABP's multi-tenant data filter does), and the async
 * queryable executer.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Auditing
{
    public interface IHasCreationTime
    {
        DateTime CreationTime { get; }
    }
}

namespace Volo.Abp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        /// <summary>
        /// JsonInclude lets the host's JSON loader set the protected Id; ABP's Entity has no such
        /// mark.
        /// </summary>
        [JsonInclude]
        public virtual TKey Id { get; protected set; } = default!;
    }

    public abstract class AggregateRoot<TKey> : Entity<TKey>
    {
    }

    public class EntityNotFoundException : AbpException
    {
        public EntityNotFoundException(Type entityType, object? id)
            : base($"There is no {entityType.Name} with id {id}.")
        {
            EntityType = entityType;
            Id = id;
        }

        public Type EntityType { get; }

        public object? Id { get; }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    public abstract class CreationAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, IHasCreationTime
    {
        public virtual DateTime CreationTime { get; protected set; }
    }
}

namespace Volo.Abp.Data
{
    /// <summary>
    /// The rows of every entity type, one list per type, kept for the application's lifetime.
    /// </summary>
    public class InMemoryDataStore : ISingletonDependency
    {
        private readonly ConcurrentDictionary<Type, IList> _sets = new();

        public List<TEntity> Set<TEntity>() => (List<TEntity>)_sets.GetOrAdd(typeof(TEntity), _ => new List<TEntity>());
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey>
        where TEntity : Entity<TKey>
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();

        Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object?>>[] propertySelectors);

        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false);

        Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate);

        Task<TEntity> InsertAsync(TEntity entity);

        Task InsertManyAsync(IEnumerable<TEntity> entities);

        Task<TEntity> UpdateAsync(TEntity entity);
    }

    public class InMemoryRepository<TEntity, TKey>(InMemoryDataStore store, ICurrentTenant currentTenant)
        : IRepository<TEntity, TKey>
        where TEntity : Entity<TKey>
    {
        private List<TEntity> Rows => store.Set<TEntity>();

        // The rows that reads see: an IMultiTenant row only when it is the current tenant's.
        private IQueryable<TEntity> Visible =>
            Rows.Where(x => x is not IMultiTenant row || row.TenantId == currentTenant.Id).ToList().AsQueryable();

        public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult(Visible);

        // Every row is held whole in memory, so details are always loaded.
        public Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object?>>[] propertySelectors) =>
            GetQueryableAsync();

        public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false) =>
            Task.FromResult(Visible.Where(predicate).ToList());

        public Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate) =>
            Task.FromResult(Visible.SingleOrDefault(predicate));

        public Task<TEntity> InsertAsync(TEntity entity)
        {
            if (entity is IHasCreationTime { CreationTime.Ticks: 0 })
            {
                typeof(TEntity).GetProperty(nameof(IHasCreationTime.CreationTime))!.SetValue(entity, DateTime.Now);
            }

            if (entity is IMultiTenant { TenantId: null })
            {
                typeof(TEntity).GetProperty(nameof(IMultiTenant.TenantId))!.SetValue(entity, currentTenant.Id);
            }

            Rows.Add(entity);
            return Task.FromResult(entity);
        }

        public async Task InsertManyAsync(IEnumerable<TEntity> entities)
        {
            foreach (var entity in entities)
            {
                await InsertAsync(entity);
            }
        }

        public Task<TEntity> UpdateAsync(TEntity entity)
        {
            var index = Rows.FindIndex(x => EqualityComparer<TKey>.Default.Equals(x.Id, entity.Id));
            if (index < 0)
            {
                throw new EntityNotFoundException(typeof(TEntity), entity.Id);
            }

            Rows[index] = entity;
            return Task.FromResult(entity);
        }
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<int> CountAsync<T>(IQueryable<T> queryable);

        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable);

        Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> queryable);
    }

    public class InMemoryAsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        public Task<int> CountAsync<T>(IQueryable<T> queryable) => Task.FromResult(queryable.Count());

        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable) => Task.FromResult(queryable.ToList());

        public Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> queryable) => Task.FromResult(queryable.FirstOrDefault());
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        Guid? Id { get; }
    }

    /// <summary>
    /// The caller's tenant, a setting that the start sets.
    /// </summary>
    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        /// <summary>
        /// Here Id is a plain settable value shared by the whole application. In ABP,
        /// CurrentTenant.Id is read-only and is changed for a scope through Change.
        /// </summary>
        public Guid? Id { get; set; }
    }
}
