/*
 * Serves create, read, update and delete endpoints for section white-list records on top of the
 * framework's generic CRUD service, with a permission name per operation. Listing narrows the
 * repository query through the shared cascade-id filter, sorts it by a dynamic sort string, pages
 * it and maps it to DTOs. The select and table variants reuse that page and only remap it. Import
 * parses an uploaded text file into create DTOs, links each row to a section whose SectionNumber
 * equals the row's Remarks, and inserts all rows.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.SectionWhiteLists.Dtos;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Microsoft.AspNetCore.Http;
using Sylavex.ClassLibrary;
using System.Collections.Generic;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Permissions;

namespace Sylavex.WaterSupervision.SectionWhiteLists;

/// <summary>
/// The class-level attribute demands the Default permission for every endpoint; the policy names
/// below add the Create, Update and Delete checks used by the base CRUD methods.
/// </summary>
[Authorize(WaterSupervisionPermissions.SectionWhiteList.Default)]
public class SectionWhiteListAppService : CrudAppService<
        SectionWhiteList,
        SectionWhiteListDto,
        Guid,
        GetInputDto,
        CreateUpdateSectionWhiteListDto,
        CreateUpdateSectionWhiteListDto>,
    ISectionWhiteListAppService
{

    #region 权限

    /// <summary>
    /// 查询权限
    /// </summary>
    protected override string GetPolicyName { get; set; } = WaterSupervisionPermissions.SectionWhiteList.Default;
    /// <summary>
    /// 读取列表权限
    /// </summary>
    protected override string GetListPolicyName { get; set; } = WaterSupervisionPermissions.SectionWhiteList.Default;
    /// <summary>
    /// 添加权限
    /// </summary>
    protected override string CreatePolicyName { get; set; } = WaterSupervisionPermissions.SectionWhiteList.Create;
    /// <summary>
    /// 更新权限
    /// </summary>
    protected override string UpdatePolicyName { get; set; } = WaterSupervisionPermissions.SectionWhiteList.Update;
    /// <summary>
    /// 删除权限
    /// </summary>
    protected override string DeletePolicyName { get; set; } = WaterSupervisionPermissions.SectionWhiteList.Delete;

    #endregion
    private readonly ISectionWhiteListRepository _repository;
    private readonly IRepository<Project, Guid> _projectRepository;
    private readonly IRepository<Section, Guid> _sectionRepository;
    private readonly IRepository<Company, Guid> _companyRepository;
    private readonly IRepository<Contacter, Guid> _contacterRepository;
    private readonly IRepository<IsjProjectWhiteListReport, Guid> _isjProjectWhiteListReport;
    private CommonAppService _commonAppService;
    /// <summary>
    /// Passed to the cascade-id filter in GetListAsync; nothing in this class changes it.
    /// </summary>
    private bool flagCascadeId = true;
    public SectionWhiteListAppService(
         IRepository<Company, Guid> companyRepository
        , IRepository<Contacter, Guid> contacterRepository
        , CommonAppService commonAppService
        , IRepository<Project, Guid> projectRepository
        , IRepository<Section, Guid> sectionRepository
        , ISectionWhiteListRepository repository) : base(repository)
    {
        _repository = repository;
        _projectRepository = projectRepository;
        _sectionRepository = sectionRepository;
        _companyRepository = companyRepository;
        _contacterRepository = contacterRepository;
        _commonAppService = commonAppService;
    }
    #region CURD基础操作重写
    /// <summary>
    /// 获取列表(完整版Dto)
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public override async Task<PagedResultDto<SectionWhiteListDto>> GetListAsync(GetInputDto input)
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        // Filtering happens before sorting and counting, so the total reflects only rows that pass
        // the filter.
        query = await _commonAppService.FilterByCascadeIds<SectionWhiteList>(query, flagCascadeId).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(input.Sorting))
        {
            // The sort string is parsed by System.Linq.Dynamic.Core, so it must be a property name
            // with an optional ASC or DESC; an empty or blank value becomes "Number DESC".
            input.Sorting = $"{nameof(SectionWhiteList.Number)} DESC";
        }
        query = query
             .OrderBy(input.Sorting);

        // Counted before Skip and Take, so the total spans all pages: with 45 matching rows,
        // SkipCount 20 and MaxResultCount 10, rows 21 to 30 come back with TotalCount 45.
        var totalCount = query.Count();
        var items = query
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount)
            .ToList();
        var itemDtos = ObjectMapper.Map<List<SectionWhiteList>, List<SectionWhiteListDto>>(items);
        return new PagedResultDto<SectionWhiteListDto>(totalCount, itemDtos);
    }
    /// <summary>
    /// 查询下拉(简要版Dto)
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<SectionWhiteListSelectDto>> GetListSelectAsync(GetInputDto input)
    {
        var result = await GetListAsync(input).ConfigureAwait(false);
        // The cast works because GetListAsync above builds Items as a List.
        var itemDtos = ObjectMapper.Map<List<SectionWhiteListDto>, List<SectionWhiteListSelectDto>>((List<SectionWhiteListDto>)result.Items);
        return new PagedResultDto<SectionWhiteListSelectDto>(result.TotalCount, itemDtos);
    }
    /// <summary>
    /// 查询表格(概览版Dto)
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<SectionWhiteListTableDto>> GetListTableAsync(GetInputDto input)
    {
        var result = await GetListAsync(input).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<SectionWhiteListDto>, List<SectionWhiteListTableDto>>((List<SectionWhiteListDto>)result.Items);
        return new PagedResultDto<SectionWhiteListTableDto>(result.TotalCount, itemDtos);
    }
    #endregion

    #region 导入数据
    public async Task<PagedResultDto<SectionWhiteListDto>> ImportDataFromUploadTxt(
      IFormFile input)
    {
        // Import is not one of the base CRUD methods, so the Create permission is checked here
        // explicitly.
        await CheckCreatePolicyAsync().ConfigureAwait(false);
        var moduleName = "WaterSupervision"; var modelName = "SectionWhiteList";
        // OfType keeps only parsed objects of the create DTO type and drops any other.
        var ds = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateSectionWhiteListDto>().ToList();
        //一律添加        
        var flagDebug = true; if (flagDebug && ds.Count > 0)
        {            
            // When parsing yields no rows, nothing is inserted and an empty page comes back.
            foreach (var item in ds)
            {
                // For each row, the section list is loaded and the first section whose
                // SectionNumber equals the row's Remarks is taken.
                var section = (await _sectionRepository.GetListAsync().ConfigureAwait(false)).Where(x => x.SectionNumber == item.Remarks).FirstOrDefault();
                if (section != null)
                {
                    item.SectionID = section.Id;
                    item.FullSectionNameShort = section.FullSectionNameShort;
                    // Remarks held only the lookup key, so it is cleared once matched; rows with
                    // no matching section keep their Remarks and get no SectionID here.
                    item.Remarks = null;
                }
            }
            // With autoSave false, the insert is flushed together with the surrounding unit of
            // work rather than at once.
            await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateSectionWhiteListDto>, List<SectionWhiteList>>(ds), false).ConfigureAwait(false);
        }
        // The result is mapped from the parsed DTOs, not from the stored entities, and TotalCount
        // is the number of parsed rows.
        var itemDtos = ObjectMapper.Map<List<CreateUpdateSectionWhiteListDto>, List<SectionWhiteListDto>>(ds);
        return new PagedResultDto<SectionWhiteListDto>(itemDtos.Count(), itemDtos);
    }
    #endregion
}
