/*
 * Adds list, import and single-field edit operations for projects to the CRUD application service,
 * all behind the project authorization policy. Uploaded text files are parsed by the class library
 * into create/update DTOs, mapped to entities and bulk-inserted through the repository. A second
 * import overload does the same for DTOs already in memory. Field edits look each project up by
 * id, then set one property by name through reflection on both the DTO and the entity before
 * saving.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Sylavex.WaterSupervision.Projects.Dtos;
using Sylavex.ClassLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Sylavex.WaterSupervision.Projects;
[Authorize("WaterSupervision.Project")]
public partial class ProjectAppService : CrudAppService<Project, ProjectDto, Guid, GetInputDto, CreateUpdateProjectDto, CreateUpdateProjectDto>, IProjectAppService
{
    public async Task<PagedResultDto<ProjectTableDto>> GetList(GetInputDto input)
    {
        var dto = await GetListAsync(input);

        // Reshapes the standard paged result into table DTOs while keeping the original
        // TotalCount, so paging still reflects the full query.
        var returnDto = ObjectMapper.Map<List<ProjectDto>, List<ProjectTableDto>>((List<ProjectDto>)dto.Items);
        return new PagedResultDto<ProjectTableDto>(dto.TotalCount, returnDto);
    }
    public async Task<PagedResultDto<ProjectDto>> ImportData(IFormFile input)
    {
        var moduleName = "WaterSupervision";
        var entityName = "Project";
        // The module and entity names tell the library which DTO shape to build; OfType drops any
        // parsed object that is not a project DTO.
        var dtos = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, entityName).OfType<CreateUpdateProjectDto>().ToList();
        var trueDto = new List<CreateUpdateProjectDto>();
        var trueDict = (await _repository.GetQueryableAsync()).ToList();
        var isInsert = true;

        if (isInsert)
        {
            foreach (var item in dtos)
            {
                // This filter matches no row, so each parsed DTO is added to the insert list.
                var existingRow = trueDto.Where(s => 1 == 0);
                if (existingRow.Count() == 0) trueDto.Add(item);
            }
            // Replaces the loaded entity list with the newly mapped entities, so the returned
            // result describes only the inserted rows.
            trueDict = ObjectMapper.Map<List<CreateUpdateProjectDto>, List<Project>>(trueDto);
            await _repository.InsertManyAsync(trueDict);
        }
        var isTrueContacter = false;
        if (isTrueContacter)
        {
            var contacters = (await _contacterRepository.GetQueryableAsync()).ToList();
            var companies = (await _companyRepository.GetQueryableAsync()).ToList();
            trueDict = UpdateOwnerInform(trueDict, dtos, companies, contacters);

            if (trueDict.Count > 0)
            {
                await _repository.UpdateManyAsync(trueDict);
            }
        }

        var isTrueProp = false;
        if (isTrueProp)
        {
            trueDict = UpdateProp(trueDict, dtos);

            await _repository.UpdateManyAsync(trueDict);
        }

        var returnDto = ObjectMapper.Map<List<Project>, List<ProjectDto>>(trueDict);
        return new PagedResultDto<ProjectDto>(returnDto.Count(), returnDto);


    }
    /// <summary>
    /// Not exposed as an HTTP endpoint; callers inside the application pass DTOs that are inserted
    /// without any filtering.
    /// </summary>
    [Volo.Abp.RemoteService(false)]
    public async Task<PagedResultDto<ProjectDto>> ImportData(List<CreateUpdateProjectDto> input)
    {
        var trueDict = ObjectMapper.Map<List<CreateUpdateProjectDto>, List<Project>>(input);

        await _repository.InsertManyAsync(trueDict);

        var returnDto = ObjectMapper.Map<List<Project>, List<ProjectDto>>(trueDict);
        return new PagedResultDto<ProjectDto>(returnDto.Count(), returnDto);
    }
    public async Task<PagedResultDto<ProjectDto>> PutListAsync(PutListDto input)
    {
        var entityObj = await _repository.GetQueryableAsync();
        var entityList = entityObj.ToList();

        var trueList = new List<ProjectDto>();
        var entityType = typeof(Project);
        var entityDtoType = typeof(CreateUpdateProjectDto);
        foreach (var item in input.PutData)
        {
            var guid = item.Guid;
            var typeString = item.TypeString;
            var objStr = item.ObjStr;

            // Ids with no matching project are skipped silently and do not appear in the result.
            var entity = entityList.Where(s => s.Id == guid).FirstOrDefault();
            if (entity == null)
            {
                continue;
            }
            // 获取属性信息
            PropertyInfo? dtoPropertyInfo = entityDtoType.GetProperty(typeString); // 获取属性的PropertyInfo
            PropertyInfo? entityPropertyInfo = entityType.GetProperty(typeString); // 获取属性的PropertyInfo

            var dto = ObjectMapper.Map<Project, CreateUpdateProjectDto>(entity);

            object? convertedValue = null;
            if (dtoPropertyInfo != null)
            {
                Type dtoType = dtoPropertyInfo.PropertyType;

                // 转换值的类型（可空、Guid、枚举等由其类型转换器处理）
                convertedValue = dtoType == typeof(string) ? objStr : System.ComponentModel.TypeDescriptor.GetConverter(dtoType).ConvertFromString(objStr);
            }

            dtoPropertyInfo?.SetValue(dto, convertedValue);
            // The entity is only touched when the DTO exposes the same property name, keeping
            // edits limited to updatable fields.
            if (dtoPropertyInfo != null) entityPropertyInfo?.SetValue(entity, convertedValue); // 只改更新输入所含的字段

            // Saved per item even when the property name matched nothing, so such items are still
            // returned unchanged.
            await _repository.UpdateAsync(entity);
            trueList.Add(ObjectMapper.Map<CreateUpdateProjectDto, ProjectDto>(dto));
        }

        return new PagedResultDto<ProjectDto>(trueList.Count(), trueList);
    }




}
