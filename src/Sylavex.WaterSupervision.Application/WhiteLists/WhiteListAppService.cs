/*
 * Serves white-list entries through ABP's CRUD base, behind a base policy plus separate create,
 * update and delete policies. GetListAsync filters the repository's queryable, counts it, pages it
 * and maps the page to WhiteListDto. The select and table endpoints call GetListAsync and re-map
 * its items into their own DTO shapes, keeping its total. Filtering applies only when the input
 * text is not blank.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.WhiteLists.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.WhiteLists;

/// <summary>
/// The class-level policy gates every endpoint. The policy names below are checked by the CRUD base
/// per operation, so create, update and delete also need their sub-policy.
/// </summary>
[Authorize("WaterSupervision.WhiteList")]
public class WhiteListAppService : CrudAppService<WhiteList, WhiteListDto, Guid, GetInputDto, CreateUpdateWhiteListDto, CreateUpdateWhiteListDto>, IWhiteListAppService
{

    private readonly IWhiteListRepository _repository;
    private readonly IRepository<Project, Guid> _projectRepository;
    private readonly IRepository<Company, Guid> _companyRepository;
    private readonly IRepository<Contacter, Guid> _contacterRepository;
    private CommonAppService _commonAppService;


    protected override string GetPolicyName { get; set; } = "WaterSupervision.WhiteList";
    protected override string GetListPolicyName { get; set; } = "WaterSupervision.WhiteList";
    protected override string CreatePolicyName { get; set; } = "WaterSupervision.WhiteList.Create";
    protected override string UpdatePolicyName { get; set; } = "WaterSupervision.WhiteList.Update";
    protected override string DeletePolicyName { get; set; } = "WaterSupervision.WhiteList.Delete";
    private bool flagCascadeId = true;
    public WhiteListAppService(
         IRepository<Company, Guid> companyRepository
        , IRepository<Contacter, Guid> contacterRepository
        , CommonAppService commonAppService
        , IRepository<Project, Guid> projectRepository
        , IWhiteListRepository repository
       )
      : base(repository)
    {
        _repository = repository;
        _projectRepository = projectRepository;
        _companyRepository = companyRepository;
        _contacterRepository = contacterRepository;
        _commonAppService = commonAppService;
    }
    public override async Task<PagedResultDto<WhiteListDto>> GetListAsync(GetInputDto input)
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        query = FilterByInputFilter(query, input.Filter);
        // The count is taken before paging, so TotalCount covers all filtered rows. For example,
        // 45 matches with SkipCount 20 and MaxResultCount 10 return rows 21–30 with a total of 45.
        var totalCount = query.Count();
        var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();

        var itemDtos = ObjectMapper.Map<List<WhiteList>, List<WhiteListDto>>(items);

        return new PagedResultDto<WhiteListDto>(totalCount, itemDtos);
    }

    /// <summary>
    /// 过滤筛选
    /// </summary>
    private static IQueryable<WhiteList> FilterByInputFilter(IQueryable<WhiteList> query, string inputFilter)
    {
        // A null, empty or whitespace filter returns the query unchanged, so every row is listed.
        if (string.IsNullOrWhiteSpace(inputFilter)) return query;
        // The filter text is turned by LambdaExpressionBuilder into one predicate over these three
        // property names.
        var properties = new[] { "Id", "ContacterName", "ContacterMob" };
        var filterExp = LambdaExpressionBuilder.GetCommonFilterExpression<WhiteList>(properties, inputFilter);
        query = query.Where(filterExp);
        return query;
    }

    public async Task<PagedResultDto<WhiteListSelectDto>> GetListSelectAsync(GetInputDto input)
    {
        // Reusing GetListAsync keeps the filtering, paging and total count identical to the plain
        // list.
        var result = await GetListAsync(input).ConfigureAwait(false);

        // The spread copies the read-only Items into a List, because this Map overload is declared
        // over List<WhiteListDto>.
        var itemDtos = ObjectMapper.Map<List<WhiteListDto>, List<WhiteListSelectDto>>([.. result.Items]);

        return new PagedResultDto<WhiteListSelectDto>(result.TotalCount, itemDtos);
    }
    public async Task<PagedResultDto<WhiteListTableDto>> GetListTableAsync(GetInputDto input)
    {
        var result = await GetListAsync(input).ConfigureAwait(false);

        var itemDtos = ObjectMapper.Map<List<WhiteListDto>, List<WhiteListTableDto>>([.. result.Items]);

        return new PagedResultDto<WhiteListTableDto>(result.TotalCount, itemDtos);
    }
}
