/*
 * Builds a table listing for the given project ids. It loads those projects and their sections,
 * recalculates each project's section sums, saves the updated projects, then maps them through
 * ProjectDto into ProjectTableDto.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sylavex.WaterSupervision.Projects.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Projects;

/// <summary>
/// 工程关联模块应用程序服务
/// </summary>
public partial class ProjectAppService : CrudAppService<
        Project,
        ProjectDto,
        Guid,
        GetInputDto,
        CreateUpdateProjectDto,
        CreateUpdateProjectDto>,
        IProjectAppService
{
    public async Task<PagedResultDto<ProjectTableDto>> GetTableListAsync(List<Guid?> ids)
    {
        var entities = await _repository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
        // Sections for all requested projects come from one query, and the whole list goes to
        // CalculateSectionSum for each project.
        var sectionList = await _sectionRepository.GetListAsync(x => ids.Contains(x.ProjectID)).ConfigureAwait(false);
        foreach (var entity in entities)
        {
            //配水量计算
            CalculateSectionSum(entity, sectionList);
        }
        // Passing true saves the recalculated sums to the database at once.
        await _repository.UpdateManyAsync(entities, true)
            .ConfigureAwait(false);
        var dtoLists = ObjectMapper.Map<List<Project>, List<ProjectDto>>(entities);
        var lists = ObjectMapper.Map<List<ProjectDto>, List<ProjectTableDto>>(dtoLists);
        // The total count is the number of rows returned, since no paging is applied.
        return new PagedResultDto<ProjectTableDto>(lists.Count, lists);
    }
}
