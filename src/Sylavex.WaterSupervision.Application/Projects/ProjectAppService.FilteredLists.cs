/*
 * Serves filtered, paged project lists for tables and selection lists. Each query starts from the
 * repository queryable narrowed by _commonAppService.FilterByCascadeIds with flagCascadeId. The
 * two table methods then apply the free-text filter and a JSON set of select filters from
 * GetInputDto.SelectTypes, count, sort, page and map the result. GetListAsync1 and GetListAsync2
 * run identical queries and differ only in the DTO they return. The selection methods reuse either
 * an unpaged cascade query or GetListAsync and remap to ProjectSelectDto.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.Permissions;
using Sylavex.WaterSupervision.Projects.Dtos;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Text.Json;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;

namespace Sylavex.WaterSupervision.Projects;

public partial class ProjectAppService : CrudAppService<
    Project,
    ProjectDto,
    Guid,
    GetInputDto,
    CreateUpdateProjectDto,
    CreateUpdateProjectDto>, IProjectAppService
{
    /// <summary>
    /// Returns one page of ProjectTableDto rows; every filter step is repeated line for line in
    /// GetListAsync2, so a change made to only one makes the two lists return different rows.
    /// </summary>
    public async Task<PagedResultDto<ProjectTableDto>> GetListAsync1(GetInputDto input)
    {
        // Cascade filtering runs first, so every later filter and the total count only see
        // projects that FilterByCascadeIds keeps for flagCascadeId.
        var queryable = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync(), flagCascadeId);
        queryable = FilterByInputFilter(queryable, input.Filter);

        // Blank or whitespace SelectTypes leaves the default SelectTypesDto in place; otherwise
        // the JSON text is parsed into the same shape.
        var databaseSelectTypesDto = new SelectTypesDto();
        if (!string.IsNullOrWhiteSpace(input.SelectTypes))
            databaseSelectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
        // Zero or one entry filters by that entry: "危大" keeps DangerousProjectBuildingSum above
        // zero, "风险源" keeps RiskSourceBuildingSum above zero, and an empty list or any other value
        // adds no filter. Exactly two entries keep either sum above zero whatever their values;
        // three or more add no filter.
        if (databaseSelectTypesDto!.RiskSourceBuilding != null && databaseSelectTypesDto.RiskSourceBuilding.Count() < 2)
        {
            if (databaseSelectTypesDto.RiskSourceBuilding.FirstOrDefault() == "危大") queryable = queryable.Where(x => x.DangerousProjectBuildingSum > 0);
            else if (databaseSelectTypesDto.RiskSourceBuilding.FirstOrDefault() == "风险源") queryable = queryable.Where(x => x.RiskSourceBuildingSum > 0);
        }
        else if (databaseSelectTypesDto.RiskSourceBuilding != null && databaseSelectTypesDto.RiskSourceBuilding.Count() == 2)
        {
            queryable = queryable.Where(x => x.DangerousProjectBuildingSum > 0 || x.RiskSourceBuildingSum > 0);
        }
        if (databaseSelectTypesDto!.SectionStatus != null && databaseSelectTypesDto.SectionStatus.Count() > 0)
        {
            // Dynamic LINQ binds @0 to the SectionStatus list, and 'in' keeps rows whose
            // SectionStatus equals any element; a null or empty list skips this filter.
            queryable = queryable.Where("it.SectionStatus in @0 ", databaseSelectTypesDto.SectionStatus);
        }
        if (databaseSelectTypesDto!.WaterManagementInformationShort != null && databaseSelectTypesDto.WaterManagementInformationShort.Count() > 0)
        {
            queryable = queryable.Where("it.WaterManagementInformationShort in @0 ", databaseSelectTypesDto.WaterManagementInformationShort);
        }

        // Counted before Skip and Take, so TotalCount covers all filtered matches: 37 matches with
        // SkipCount 20 and MaxResultCount 10 give TotalCount 37 and rows 21 to 30.
        var totalCount = queryable.Count();
        // Sorting before paging fixes the row order wherever the two sort keys differ, so
        // consecutive pages do not overlap; ToList executes the query.
        var dbResult = queryable
            .OrderBy(x => x.WaterManagementInformationShort).ThenBy(x => x.OwnerCompanyInformation)
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount).ToList();
        var dtoResult = ObjectMapper.Map<List<Project>, List<ProjectTableDto>>(dbResult);
        return new PagedResultDto<ProjectTableDto>(
           totalCount,
           dtoResult
        );
    }

    public async Task<PagedResultDto<ProjectDto>> GetListAsync2(GetInputDto input)
    {
        var queryable = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync(), flagCascadeId);
        queryable = FilterByInputFilter(queryable, input.Filter);

        var databaseSelectTypesDto = new SelectTypesDto();
        if (!string.IsNullOrWhiteSpace(input.SelectTypes))
            databaseSelectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
        if (databaseSelectTypesDto!.RiskSourceBuilding != null && databaseSelectTypesDto.RiskSourceBuilding.Count() < 2)
        {
            if (databaseSelectTypesDto.RiskSourceBuilding.FirstOrDefault() == "危大") queryable = queryable.Where(x => x.DangerousProjectBuildingSum > 0);
            else if (databaseSelectTypesDto.RiskSourceBuilding.FirstOrDefault() == "风险源") queryable = queryable.Where(x => x.RiskSourceBuildingSum > 0);
        }
        else if (databaseSelectTypesDto.RiskSourceBuilding != null && databaseSelectTypesDto.RiskSourceBuilding.Count() == 2)
        {
            queryable = queryable.Where(x => x.DangerousProjectBuildingSum > 0 || x.RiskSourceBuildingSum > 0);
        }
        if (databaseSelectTypesDto!.SectionStatus != null && databaseSelectTypesDto.SectionStatus.Count() > 0)
        {
            queryable = queryable.Where("it.SectionStatus in @0 ", databaseSelectTypesDto.SectionStatus);
        }
        if (databaseSelectTypesDto!.WaterManagementInformationShort != null && databaseSelectTypesDto.WaterManagementInformationShort.Count() > 0)
        {
            queryable = queryable.Where("it.WaterManagementInformationShort in @0 ", databaseSelectTypesDto.WaterManagementInformationShort);
        }

        var totalCount = queryable.Count();
        var dbResult = queryable
            .OrderBy(x => x.WaterManagementInformationShort).ThenBy(x => x.OwnerCompanyInformation)
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount).ToList();
        var dtoResult = ObjectMapper.Map<List<Project>, List<ProjectDto>>(dbResult);
        return new PagedResultDto<ProjectDto>(
           totalCount,
           dtoResult
        );
    }

    /// <summary>
    /// Ignores input: returns every cascade-scoped project whose FlagPushCommonService is false,
    /// with no text filter or paging, so TotalCount equals the item count.
    /// </summary>
    public async Task<PagedResultDto<ProjectSelectDto>> GetListByCascadeIdsAsync(GetInputDto input)
    {
        var queryable = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync(), flagCascadeId);
        // The string overload of OrderBy is Dynamic LINQ sorting by ProjectNumber descending; the
        // Where applied after it keeps that order.
        queryable = queryable.OrderBy("ProjectNumber DESC").Where(x => x.FlagPushCommonService == false);

        var totalCount = queryable.Count();
        var dbResult = queryable.ToList();
        var projectDtos = ObjectMapper.Map<List<Project>, List<ProjectDto>>(dbResult);
        // Entities are mapped to ProjectDto first, then to ProjectSelectDto, the same final
        // mapping GetProjectSelectListAsync uses.
        var dtoResult = ObjectMapper.Map<List<ProjectDto>, List<ProjectSelectDto>>(projectDtos);
        return new PagedResultDto<ProjectSelectDto>(
           totalCount,
           dtoResult
        );
    }

    /// <summary>
    /// Runs GetListAsync with the same input, so its filtering and paging decide the rows, then
    /// converts each ProjectDto to ProjectSelectDto and keeps that call's TotalCount.
    /// </summary>
    public async Task<PagedResultDto<ProjectSelectDto>> GetProjectSelectListAsync(GetInputDto input)
    {
        var mapProjectDto = await GetListAsync(input);
        var mapProjectSelectDto = ObjectMapper.Map<List<ProjectDto>, List<ProjectSelectDto>>(mapProjectDto.Items.ToList());
        return new PagedResultDto<ProjectSelectDto>(
           mapProjectDto.TotalCount,
           mapProjectSelectDto
        );
    }
}
