/*
 * Serves section lists for a table view and for selection controls. Each query starts from the
 * repository queryable, is narrowed by the cascade-id filter of the common service, then by
 * method-specific conditions, and is mapped to DTOs with ObjectMapper. The table list also parses
 * JSON choices from the input and counts before paging. The select list returns every matching
 * row, and the paged select list reuses the CRUD base listing.
 */
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Sylavex.WaterSupervision.Sections.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

namespace Sylavex.WaterSupervision.Sections;
/// <summary>
/// 标段
/// </summary>    
public partial class SectionAppService : CrudAppService<Section,
    SectionDto, Guid, GetInputDto, CreateUpdateSectionDto, CreateUpdateSectionDto>, ISectionAppService
{
    public async Task<PagedResultDto<SectionTableDto>> GetTableListAsync(GetInputDto input)
    {

        var query = await _repository.GetQueryableAsync();//查询所有数据

        query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId);

        query = FilterByInputFilter(query, input.Filter);

        //SelectTypes将 JSON 字符串反序列化成 .NET 对象
        SelectTypesDto selectTypes = new SelectTypesDto();

        // When SelectTypes is blank, the empty SelectTypesDto stays, so none of the choice filters
        // below apply.
        if (!string.IsNullOrWhiteSpace(input.SelectTypes))
            selectTypes = JsonSerializer.Deserialize<SectionAppService.SelectTypesDto>(input.SelectTypes);

        //查询包含的风险等数量
        if (selectTypes.RiskSourceBuilding != null)
        {
            // A single entry picks one kind. An empty list gives null from FirstOrDefault and adds
            // no filter, as does any unknown value. Exactly two entries match either kind without
            // checking the values, and three or more entries add no filter.
            if (selectTypes.RiskSourceBuilding.Count() < 2)
            {
                if (selectTypes.RiskSourceBuilding.FirstOrDefault() == "危大")  //有危大
                    query = query.Where(x => x.DangerousProjectBuildingSum > 0);
                else if (selectTypes.RiskSourceBuilding.FirstOrDefault() == "风险源") //有风险源
                    query = query.Where(x => x.RiskSourceBuildingSum > 0);
            }
            else if (selectTypes.RiskSourceBuilding.Count() == 2)
            {
                //有危大或者有风险源  数量大于零就加载
                query = query.Where(x => x.DangerousProjectBuildingSum > 0 || x.RiskSourceBuildingSum > 0);
            }
        }
        //根据标段状态查询
        if (selectTypes.SectionStatus != null && selectTypes.SectionStatus.Count() > 0)
            query = query.Where("it.SectionStatus in @0 ", selectTypes.SectionStatus);

        if (selectTypes.WaterManagementInformationShort != null && selectTypes.WaterManagementInformationShort.Count() > 0)
            query = query.Where("it.WaterManagementInformationShort in @0 ", selectTypes.WaterManagementInformationShort);
        // Ordering is applied before paging, so each page is taken from the sorted sequence.
        query = query.OrderBy(x => x.WaterManagementInformationShort).ThenBy(x => x.OwnerCompanyInformation);

        // Counted before Skip/Take, so the total covers all filtered rows. For example, 45 matches
        // with MaxResultCount 10 give 10 items and a total of 45.
        var count = query.Count(); //根据条件统计总数量
        var list = query.Skip(input.SkipCount) //根据条件跳过条数
            .Take(input.MaxResultCount) //取多少条数据
            .ToList();//转为list集合

        var sectionDto = ObjectMapper.Map<List<Section>, List<SectionTableDto>>(list);

        //构建返回
        var dto = new PagedResultDto<SectionTableDto>(
            count,
            sectionDto
        );

        return dto; //返回list数据
    }

    public async Task<PagedResultDto<SectionSelectDto>> GetSelectListAsync(GetInputDto input)
    {

        // The input is not used here. Every section that passes the cascade filter and is not
        // flagged for the common service is returned, unpaged.
        var query = await _repository.GetQueryableAsync();//查询所有数据
        query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId);
        query = query.OrderBy("SectionNumber DESC");
        query = query.Where(x => !x.FlagPushCommonService);
        var count = query.Count(); //统计数量

        var list = query.ToList();
        var sectionDtos = ObjectMapper.Map<List<Section>, List<SectionDto>>(list); //转换一下方式
        var sectionSelectDto = ObjectMapper.Map<List<SectionDto>, List<SectionSelectDto>>(sectionDtos); //再次转换一下方式

        return new PagedResultDto<SectionSelectDto>(count, sectionSelectDto); //组件返回列表

    }

    public async Task<PagedResultDto<SectionSelectDto>> GetSelectPagedListAsync(GetInputDto input)
    {
        // Paging, sorting and the total come from the base CrudAppService listing, and only the
        // item type is changed here.
        var result = await GetListAsync(input);
        var sectionSelectDto = ObjectMapper.Map<List<SectionDto>, List<SectionSelectDto>>((List<SectionDto>)result.Items); //转换一下方式

        return new PagedResultDto<SectionSelectDto>(result.TotalCount, sectionSelectDto);
    }
}
