/*
 * Exposes create, read, update, delete and paged listing of IsjWhiteList records behind permission
 * policies, with a keyword search over three fields. GetListAsync builds the filtered, paged
 * result, and the select and table list methods call it and then map each item to a lighter DTO.
 * Both list variants therefore share its filtering, paging and total count.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.IsjWhiteLists.Dtos;

using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Permissions;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.WhiteLists;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;

namespace Sylavex.WaterSupervision.IsjWhiteLists
{
    /// <summary>
    /// IsjWhiteList应用服务
    /// </summary>
    [Authorize(WaterSupervisionPermissions.IsjWhiteList.Default)]
    public class IsjWhiteListAppService : CrudAppService<IsjWhiteList, IsjWhiteListDto, Guid, GetInputDto, CreateUpdateIsjWhiteListDto>, IIsjWhiteListAppService
    {
        /// <summary>
        /// Reads and list reads need only the Default policy, the same one the class-level
        /// Authorize attribute already demands. Create, update and delete each add their own policy
        /// on top of it.
        /// </summary>
        protected override string GetPolicyName { get; set; } = WaterSupervisionPermissions.IsjWhiteList.Default;
        protected override string GetListPolicyName { get; set; } = WaterSupervisionPermissions.IsjWhiteList.Default;
        protected override string CreatePolicyName { get; set; } = WaterSupervisionPermissions.IsjWhiteList.Create;
        protected override string UpdatePolicyName { get; set; } = WaterSupervisionPermissions.IsjWhiteList.Update;
        protected override string DeletePolicyName { get; set; } = WaterSupervisionPermissions.IsjWhiteList.Delete;
        private readonly IIsjWhiteListRepository _repository;
        private readonly IRepository<Project, Guid> _projectRepository;
        private readonly IRepository<Company, Guid> _companyRepository;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        private CommonAppService _commonAppService;
        bool flagCascadeId = true;

    /// <summary>
    /// This constructor sets only the whitelist repository, so the project, company and contacter
    /// repositories and the common service stay null when it is used.
    /// </summary>
    public IsjWhiteListAppService(IIsjWhiteListRepository repository)
        : base(repository)
    {
        _repository = repository;
    }

    public IsjWhiteListAppService(
        IRepository<Company, Guid> companyRepository,
        IRepository<Contacter, Guid> contacterRepository,
        CommonAppService commonAppService,
        IRepository<Project, Guid> projectRepository,
         IIsjWhiteListRepository repository)
            : base(repository)
    {
        _repository = repository;
        _projectRepository = projectRepository;
        _companyRepository = companyRepository;
        _contacterRepository = contacterRepository;
        _commonAppService = commonAppService;
        }


        /// <summary>
        /// The total is counted after filtering but before Skip and Take, so it reports every match
        /// rather than the page size. For example, 45 matches with SkipCount 20 and MaxResultCount
        /// 10 give TotalCount 45 and at most 10 items.
        /// </summary>
        public override async Task<PagedResultDto<IsjWhiteListDto>> GetListAsync(GetInputDto input)
        {
            var query = (await _repository.GetQueryableAsync()
                .ConfigureAwait(false));

            query = FilterByInputFilter(query, input.Filter);

            var totalCount = query.Count();
            var items = query
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToList();

            var itemDtos = ObjectMapper.Map<List<IsjWhiteList>, List<IsjWhiteListDto>>(items);
            return new PagedResultDto<IsjWhiteListDto>(totalCount, itemDtos);
        }

        /// <summary>
        /// 根据传入的条件, 拼接后缀  默认为like
        /// </summary>
        /// <param name="query"></param>
        /// <param name="inputFilter"></param>
        /// <returns></returns>
        private static IQueryable<IsjWhiteList> FilterByInputFilter(IQueryable<IsjWhiteList> query, string inputFilter)
        {
            // A null, empty or whitespace filter skips the expression builder entirely and returns
            // every row.
            if (string.IsNullOrWhiteSpace(inputFilter))
                return query;

            // 根据实际model字段名称,进行相应的过滤
            var properties = new[] { "Id","ContacterName","ContacterMob",  };
            // The builder receives the property names as strings, so renaming Id, ContacterName or
            // ContacterMob on the entity requires updating the array above.
            Expression<Func<IsjWhiteList, bool>> filterRule = LambdaExpressionBuilder.GetCommonFilterExpression<IsjWhiteList>(properties, inputFilter);
            query = query.Where(filterRule);
            return query;
        }

        public async Task<PagedResultDto<IsjWhiteListSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            // Calls the overridden GetListAsync, so the filter and paging here match the plain
            // list. Only the item shape changes, and TotalCount passes through unchanged.
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<IsjWhiteListDto>, List<IsjWhiteListSelectDto>>(result.Items.ToList());
            return new PagedResultDto<IsjWhiteListSelectDto>(
                result.TotalCount,
                itemDtos
            );
        }

        public async Task<PagedResultDto<IsjWhiteListTableDto>> GetListTableAsync(GetInputDto input)
        {
            // Uses the same approach as the select list, with items mapped to the table DTO and
            // the full filtered count kept.
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<IsjWhiteListDto>, List<IsjWhiteListTableDto>>(result.Items.ToList());
            return new PagedResultDto<IsjWhiteListTableDto>(
                result.TotalCount,
                itemDtos
            );
        }

    }
}
