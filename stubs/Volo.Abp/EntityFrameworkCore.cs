// Stand-in for ABP's EF Core integration (Volo.Abp.EntityFrameworkCore): repositories over one DbContext per scope.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Volo.Abp.EntityFrameworkCore
{
    public class AbpEntityFrameworkCoreModule : Volo.Abp.Modularity.AbpModule
    {
    }

    public class EfCoreRepository<TDbContext, TEntity> : IRepository<TEntity>
        where TDbContext : DbContext
        where TEntity : class, IEntity
    {
        protected TDbContext DbContext { get; }
        protected DbSet<TEntity> DbSet => DbContext.Set<TEntity>();

        public EfCoreRepository(TDbContext dbContext)
        {
            DbContext = dbContext;
        }

        protected Task SaveIf(bool autoSave, CancellationToken token)
            => autoSave ? DbContext.SaveChangesAsync(token) : Task.CompletedTask;

        /// <summary>
        /// The DbSet is returned unfiltered and includeDetails is ignored throughout; ABP applies
        /// its data filters and, with includeDetails, loads the configured navigation details.
        /// </summary>
        public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbSet);

        public Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default)
            => DbSet.ToListAsync(cancellationToken);

        public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false,
            CancellationToken cancellationToken = default)
            => DbSet.Where(predicate).ToListAsync(cancellationToken);

        public Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true,
            CancellationToken cancellationToken = default)
            => DbSet.Where(predicate).FirstOrDefaultAsync(cancellationToken);

        public async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true,
            CancellationToken cancellationToken = default)
            => await FindAsync(predicate, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), predicate);

        public async Task<long> GetCountAsync(CancellationToken cancellationToken = default) => await DbSet.LongCountAsync(cancellationToken);

        /// <summary>
        /// Only Id and CreationTime are filled, with Guid.NewGuid and the local DateTime.Now; ABP
        /// also sets CreatorId and, on update, LastModificationTime and LastModifierId, and uses
        /// its GUID generator and clock.
        /// </summary>
        protected virtual void Prepare(TEntity entity)
        {
            if (entity is IEntity<Guid> withGuid && withGuid.Id == Guid.Empty)
                typeof(TEntity).GetProperty("Id").SetValue(entity, Guid.NewGuid());
            if (entity is IHasCreationTime created && created.CreationTime == default)
                typeof(TEntity).GetProperty("CreationTime")?.SetValue(entity, DateTime.Now);
        }

        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            Prepare(entity);
            DbSet.Add(entity);
            await SaveIf(autoSave, cancellationToken);
            return entity;
        }

        public async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities.ToList())
            {
                Prepare(entity);
                DbSet.Add(entity);
            }
            await SaveIf(autoSave, cancellationToken);
        }

        protected void MarkUpdated(TEntity entity)
        {
            if (DbContext.Entry(entity).State == EntityState.Detached)
                DbSet.Update(entity);
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            MarkUpdated(entity);
            await SaveIf(autoSave, cancellationToken);
            return entity;
        }

        public async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities.ToList())
                MarkUpdated(entity);
            await SaveIf(autoSave, cancellationToken);
        }

        /// <summary>Removes the stored row with the same key as <paramref name="entity"/>, tracked or not.</summary>
        protected virtual async Task RemoveAsync(TEntity entity, CancellationToken cancellationToken)
        {
            if (DbContext.Entry(entity).State != EntityState.Detached)
            {
                DbSet.Remove(entity);
                return;
            }
            var key = DbContext.Model.FindEntityType(typeof(TEntity)).FindPrimaryKey().Properties
                .Select(p => p.PropertyInfo.GetValue(entity)).ToArray();
            var stored = await DbSet.FindAsync(key, cancellationToken);
            if (stored != null)
                DbSet.Remove(stored);
        }

        public async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            await RemoveAsync(entity, cancellationToken);
            await SaveIf(autoSave, cancellationToken);
        }

        public async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false,
            CancellationToken cancellationToken = default)
        {
            DbSet.RemoveRange(await DbSet.Where(predicate).ToListAsync(cancellationToken));
            await SaveIf(autoSave, cancellationToken);
        }

        public async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities.ToList())
                await RemoveAsync(entity, cancellationToken);
            await SaveIf(autoSave, cancellationToken);
        }
    }

    public class EfCoreRepository<TDbContext, TEntity, TKey> : EfCoreRepository<TDbContext, TEntity>, IRepository<TEntity, TKey>
        where TDbContext : DbContext
        where TEntity : class, IEntity<TKey>
    {
        public EfCoreRepository(TDbContext dbContext) : base(dbContext)
        {
        }

        public async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        public async Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
            => await DbSet.FindAsync(new object[] { id }, cancellationToken);

        public async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await FindAsync(id, cancellationToken: cancellationToken);
            if (entity != null)
                DbSet.Remove(entity);
            await SaveIf(autoSave, cancellationToken);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    using Volo.Abp.EntityFrameworkCore;

    public static class AbpDbContextServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the DbContext (one per scope, saved by the unit of work) and a repository for every DbSet it holds:
        /// IRepository&lt;T&gt; and, for entities with a key, IRepository&lt;T, TKey&gt;.
        /// </summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services,
            Action<DbContextOptionsBuilder> optionsAction) where TDbContext : DbContext
        {
            services.AddDbContext<TDbContext>(optionsAction);
            services.AddScoped<DbContext>(sp => sp.GetRequiredService<TDbContext>());
            services.TryAddScoped<IUnitOfWork, DbContextUnitOfWork>();
            var entityTypes = typeof(TDbContext).GetProperties()
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .Select(p => p.PropertyType.GetGenericArguments()[0]);
            // Repositories come for every entity with a DbSet, without opt-in; ABP registers
            // defaults only after AddDefaultRepositories, and then for aggregate roots unless
            // includeAllEntities is true.
            foreach (var entityType in entityTypes.Where(t => typeof(IEntity).IsAssignableFrom(t)))
            {
                services.TryAddTransient(typeof(IRepository<>).MakeGenericType(entityType),
                    typeof(EfCoreRepository<,>).MakeGenericType(typeof(TDbContext), entityType));
                var keyed = entityType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>));
                if (keyed != null)
                    services.TryAddTransient(typeof(IRepository<,>).MakeGenericType(entityType, keyed.GetGenericArguments()[0]),
                        typeof(EfCoreRepository<,,>).MakeGenericType(typeof(TDbContext), entityType, keyed.GetGenericArguments()[0]));
            }
            return services;
        }
    }
}
