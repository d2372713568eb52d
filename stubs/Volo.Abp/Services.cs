// Stand-in for ABP's application services (Volo.Abp.Application.Services).
using System.Linq.Dynamic.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Auditing;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Localization;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService
    {
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput> : IApplicationService
    {
        Task<TEntityDto> GetAsync(TKey id);
        Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);
        Task<TEntityDto> CreateAsync(TCreateInput input);
        Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);
        Task DeleteAsync(TKey id);
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput>
        : ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TCreateInput>
    {
    }

    public abstract class ApplicationService : IApplicationService
    {
        /// <summary>Set by the container when the service is made.</summary>
        public IServiceProvider ServiceProvider { get; set; }

        protected Type ObjectMapperContext { get; set; }
        protected Type LocalizationResource { get; set; }

        protected IObjectMapper ObjectMapper => ServiceProvider.GetRequiredService<IObjectMapper>();
        protected ICurrentUser CurrentUser => ServiceProvider.GetRequiredService<ICurrentUser>();
        protected IAsyncQueryableExecuter AsyncExecuter => ServiceProvider.GetRequiredService<IAsyncQueryableExecuter>();
        /// <summary>
        /// Taken from the container, not from the unit of work manager's current unit of work as in
        /// ABP.
        /// </summary>
        protected IUnitOfWork CurrentUnitOfWork => ServiceProvider.GetService<IUnitOfWork>();
        protected IStringLocalizer L => new ResourceStringLocalizer(LocalizationResource
            ?? ServiceProvider.GetService<Microsoft.Extensions.Options.IOptions<AbpLocalizationOptions>>()?.Value.DefaultResourceType);

        /// <summary>
        /// Only checks that a user is signed in, so any authenticated user passes every policy,
        /// unlike ABP, which evaluates the named policy through the authorization service; a null
        /// or empty name skips the check, as in ABP.
        /// </summary>
        protected virtual async Task CheckPolicyAsync(string policyName)
        {
            if (string.IsNullOrEmpty(policyName))
            {
                return;
            }
            if (!CurrentUser.IsAuthenticated)
            {
                throw new AbpAuthorizationException("Authorization failed! Given policy has not granted: " + policyName);
            }
            await Task.CompletedTask;
        }
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput>
        : CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TCreateInput>
        where TEntity : class, IEntity<TKey>
        where TEntityDto : IEntityDto<TKey>
    {
        protected CrudAppService(IRepository<TEntity, TKey> repository) : base(repository)
        {
        }
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        : ApplicationService, ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        where TEntity : class, IEntity<TKey>
        where TEntityDto : IEntityDto<TKey>
    {
        protected IRepository<TEntity, TKey> Repository { get; }

        protected virtual string GetPolicyName { get; set; }
        protected virtual string GetListPolicyName { get; set; }
        protected virtual string CreatePolicyName { get; set; }
        protected virtual string UpdatePolicyName { get; set; }
        protected virtual string DeletePolicyName { get; set; }

        protected CrudAppService(IRepository<TEntity, TKey> repository)
        {
            Repository = repository;
        }

        public virtual async Task<TEntityDto> GetAsync(TKey id)
        {
            await CheckGetPolicyAsync();
            var entity = await GetEntityByIdAsync(id);
            return ObjectMapper.Map<TEntity, TEntityDto>(entity);
        }

        public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
        {
            await CheckGetListPolicyAsync();
            var query = await Repository.GetQueryableAsync();
            // Counts here and lists below synchronously with Count and ToList, where ABP goes
            // through AsyncExecuter.
            var totalCount = query.Count();
            if (input is ISortedResultRequest sorted && !string.IsNullOrWhiteSpace(sorted.Sorting))
            {
                query = query.OrderBy(sorted.Sorting);
            }
            else
            {
                query = typeof(IHasCreationTime).IsAssignableFrom(typeof(TEntity))
                    ? query.OrderBy("CreationTime desc")
                    : query.OrderBy("Id desc");
            }
            if (input is IPagedResultRequest paged)
            {
                query = query.Skip(paged.SkipCount);
            }
            if (input is ILimitedResultRequest limited)
            {
                query = query.Take(limited.MaxResultCount);
            }
            var entities = query.ToList();
            var dtos = ObjectMapper.Map<List<TEntity>, List<TEntityDto>>(entities);
            return new PagedResultDto<TEntityDto>(totalCount, dtos);
        }

        public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
        {
            await CheckCreatePolicyAsync();
            var entity = ObjectMapper.Map<TCreateInput, TEntity>(input);
            await Repository.InsertAsync(entity, autoSave: true);
            return ObjectMapper.Map<TEntity, TEntityDto>(entity);
        }

        public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
        {
            await CheckUpdatePolicyAsync();
            var entity = await GetEntityByIdAsync(id);
            ObjectMapper.Map(input, entity);
            await Repository.UpdateAsync(entity, autoSave: true);
            return ObjectMapper.Map<TEntity, TEntityDto>(entity);
        }

        public virtual async Task DeleteAsync(TKey id)
        {
            await CheckDeletePolicyAsync();
            await Repository.DeleteAsync(id);
        }

        protected virtual Task<TEntity> GetEntityByIdAsync(TKey id)
        {
            return Repository.GetAsync(id);
        }

        protected virtual Task CheckGetPolicyAsync() => CheckPolicyAsync(GetPolicyName);
        protected virtual Task CheckGetListPolicyAsync() => CheckPolicyAsync(GetListPolicyName);
        protected virtual Task CheckCreatePolicyAsync() => CheckPolicyAsync(CreatePolicyName);
        protected virtual Task CheckUpdatePolicyAsync() => CheckPolicyAsync(UpdatePolicyName);
        protected virtual Task CheckDeletePolicyAsync() => CheckPolicyAsync(DeletePolicyName);
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<int> CountAsync<T>(IQueryable<T> queryable);
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable);
    }

    public class AsyncQueryableExecuter : IAsyncQueryableExecuter
    {
        /// <summary>
        /// Both methods run the query synchronously and wrap the result, whereas ABP's executer
        /// uses the query provider's async operations, such as EF Core's, when one is registered.
        /// </summary>
        public Task<int> CountAsync<T>(IQueryable<T> queryable) => Task.FromResult(queryable.Count());
        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable) => Task.FromResult(queryable.ToList());
    }
}
