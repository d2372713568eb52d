/*
 * Batch updates, single updates and a table-style listing for projects, each loading entities
 * through the project and section repositories. SetListAsync copies either chosen properties or
 * whole DTOs onto stored projects, then saves them in one batch. UpdateAsync maps the input, runs
 * CalculateSectionSum with the project's sections, and saves at once. GetListTableBack loads
 * projects and their sections in two queries and joins them in memory into table rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Projects.Dtos;
using Sylavex.WaterSupervision.Sections;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Projects
{
    /// <summary>
    /// 工程表应用服务实现
    /// </summary>
    public partial class ProjectAppService : CrudAppService<Project, ProjectDto, Guid, GetInputDto, CreateUpdateProjectDto, CreateUpdateProjectDto>, IProjectAppService
    {
        /// <summary>
        /// 相关字段批量修改
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<ProjectDto>> SetListAsync(PutListDto input)
        {
            //获取对象
            var props = input.Props;//修改字段名
            var dtos = input.Dtos;//修改字段值
            var result = new List<Project>();
            // The same queryable serves every lookup below, and each FirstOrDefault runs its own
            // query, so N DTOs cost N lookups.
            var queryable = await _repository.GetQueryableAsync();

            // A non-null Props list means a partial update of the named fields only. A null list
            // means each whole DTO is mapped onto the project with the same Id.
            if (props != null)
            {
                var dtoType = typeof(ProjectDto);
                var sourceType = typeof(Project);
                var editableType = typeof(CreateUpdateProjectDto);
                foreach (var item in dtos)
                {
                    Project model;
                    // FlagGuid picks the match key: Id when true, ProjectNumber otherwise. DTOs
                    // that match nothing are skipped and are left out of the returned list.
                    if (input.FlagGuid)
                    {
                        model = queryable.FirstOrDefault(x => x.Id == item.Id);
                    }
                    else
                    {
                        model = queryable.FirstOrDefault(x => x.ProjectNumber == item.ProjectNumber);
                    }
                    if (model != null)
                    {
                        result.Add(model);
                        //值交换
                        foreach (var prop in props)
                        {
                            // A name is applied only if it exists on ProjectDto, Project and
                            // CreateUpdateProjectDto and Project has a public setter for it. Other
                            // names are ignored silently, and GetProperty(string) matches names
                            // case-sensitively.
                            var dtoProperty = dtoType.GetProperty(prop);
                            var entityProperty = sourceType.GetProperty(prop);
                            // 检查是否找到了属性，且为可编辑字段  
                            if (entityProperty != null && dtoProperty != null
                                && editableType.GetProperty(prop) != null
                                && entityProperty.GetSetMethod() != null)
                            {
                                // The DTO value is assigned as-is, so SetValue throws if its type
                                // does not fit the entity property.
                                var value = dtoProperty.GetValue(item);
                                entityProperty.SetValue(model, value);
                            }
                        }
                    }
                }
            }
            else
            {
                //把传过来的数据依次修改到相应的数据表上
                foreach (var dto in dtos)
                {
                    var model = queryable.FirstOrDefault(x => x.Id == dto.Id);
                    if (model != null)
                    {
                        // Unlike the partial branch, this overwrites every member the mapping
                        // configures.
                        ObjectMapper.Map(dto, model);
                        result.Add(model);
                    }
                }
            }

            // Only matched projects are saved, so the returned count can be lower than the number
            // of DTOs sent.
            await _repository.UpdateManyAsync(result);
            var dtolist = ObjectMapper.Map<List<Project>, List<ProjectDto>>(result);

            return new PagedResultDto<ProjectDto>(dtolist.Count(), dtolist);
        }

        /// <summary>
        /// 重写更新方法
        /// 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async override Task<ProjectDto> UpdateAsync(Guid id, CreateUpdateProjectDto input)
        {
            var model = await _repository.GetAsync(id);
            ObjectMapper.Map(input, model);

            // Sections are loaded after the input is mapped, so CalculateSectionSum works on the
            // updated project.
            var sectionList = await _sectionRepository.GetListAsync(x => x.ProjectID == id);

            //转标准单位
            CalculateSectionSum(model, sectionList);

            // autoSave saves immediately, so the returned DTO reflects what was stored.
            await _repository.UpdateAsync(model, autoSave: true);
            var dto = ObjectMapper.Map<Project, ProjectDto>(model);
            return dto;
        }

        public async Task<PagedResultDto<ProjectTableDto>> GetListTableBack(List<Guid?> ids)
        {
            var result = new List<ProjectTableDto>();

            // Ids with no project give no row, and row order follows the repository result rather
            // than the ids list.
            var projects = (await Repository.GetListAsync(x => ids.Contains(x.Id)));
            var sectionList = (await _sectionRepository.GetListAsync(x => ids.Contains(x.ProjectID)));

            foreach (var item in projects)
            {
                var tableDto = ObjectMapper.Map<Project, ProjectTableDto>(item);
                // Sections come from one batch load for all ids and are filtered here, which
                // avoids a query per project.
                var sectionItems = sectionList.Where(x => x.ProjectID == item.Id).ToList();
                // For example, sections "A" and "B" give "A,B", and a project with no sections
                // gets an empty string.
                tableDto.SectionNames = string.Join(",", sectionItems.Select(x => x.SectionName));
                //标准时间
                if (item.ProjectTimeType == 1)
                    tableDto = CalculateSectionSumTable(tableDto, sectionItems);
                // Projects with any other ProjectTimeType keep the values mapped directly from the
                // entity.
                result.Add(tableDto);
            }

            return new PagedResultDto<ProjectTableDto>(result.Count(), result);
        }

    }
}
