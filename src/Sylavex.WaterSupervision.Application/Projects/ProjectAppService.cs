/*
 * Application service for water-supervision projects, built on ABP's CrudAppService with a
 * separate permission policy per operation. Listing methods narrow the project query through
 * CommonAppService.FilterByCascadeIds, a text filter and JSON-encoded selections before paging and
 * mapping to DTOs. The refresh methods load a project's Section rows and pass them to
 * CalculateSectionSum to rewrite stored counts and status, then save. Projects with
 * FlagPushCommonService unset can be announced on the distributed event bus or have missing
 * management and owner fields filled in from their first section.
 */
using Microsoft.AspNetCore.Authorization;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Projects.Dtos;
using Sylavex.WaterSupervision.Sections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;

namespace Sylavex.WaterSupervision.Projects;

[Authorize("WaterSupervision.Project")] //授权特性

public partial class ProjectAppService
    : CrudAppService<Project, ProjectDto, Guid, GetInputDto,
    CreateUpdateProjectDto, CreateUpdateProjectDto>, IProjectAppService
{
    /// <summary>
    /// Reading and listing share one policy, while create, update and delete each need their own
    /// child policy.
    /// </summary>
    protected override string GetPolicyName { get; set; } = "WaterSupervision.Project";
    protected override string GetListPolicyName { get; set; } = "WaterSupervision.Project";
    protected override string CreatePolicyName { get; set; } = "WaterSupervision.Project.Create";
    protected override string UpdatePolicyName { get; set; } = "WaterSupervision.Project.Update";
    protected override string DeletePolicyName { get; set; } = "WaterSupervision.Project.Delete";

    /// <summary>
    /// Serves as the CRUD base repository as well as the source for this service's own queries.
    /// </summary>
    private readonly IProjectRepository _repository;
    private readonly IRepository<Company, Guid> _companyRepository;
    private readonly IRepository<Contacter, Guid> _contacterRepository;
    private readonly IRepository<Section, Guid> _sectionRepository;
    CommonAppService _commonAppService;

    private readonly IDistributedEventBus _distributedEventBus;
    private readonly IRepository<EquipmentType, Guid> _typeRepository;
    private readonly IRepository<BuildUnit, Guid> _buildUnitRepository;
    private readonly IRepository<Country, Guid> _countryRepository;

    /// <summary>
    /// Passed unchanged to every FilterByCascadeIds call in this class.
    /// </summary>
    private bool flagCascadeId = true;

    public ProjectAppService(
        IDistributedEventBus distributedEventBus,
        IRepository<Company, Guid> companyRepository,
        IRepository<Contacter, Guid> contacterRepository,
        CommonAppService commonAppService,
        IRepository<Project, Guid> projectRepository,
        IRepository<Section, Guid> sectionRepository,
        IProjectRepository repository,
        IRepository<EquipmentType, Guid> typeRepository,
        IRepository<BuildUnit, Guid> buildUnitRepository,
        IRepository<Country, Guid> countryRepository) : base(repository)
    {
        _typeRepository = typeRepository;
        _buildUnitRepository = buildUnitRepository;
        _countryRepository = countryRepository;
        _distributedEventBus = distributedEventBus;
        _repository = repository;
        _sectionRepository = sectionRepository;
        _companyRepository = companyRepository;
        _contacterRepository = contacterRepository;
        _commonAppService = commonAppService;
    }

    /// <summary>
    /// Publishes one AddProjectUserOrgEto per matching project. A project matches only when its id
    /// is in ids, its push flag is unset and it has a non-empty ProjectNumber; if none match,
    /// nothing is published.
    /// </summary>
    public virtual async Task AddProjectHandlerAsync(List<Guid> ids)
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        var items = query.Where(x =>
            ids.Contains(x.Id) && !x.FlagPushCommonService && !string.IsNullOrEmpty(x.ProjectNumber)).ToList();
        if (items == null || !items.Any()) return;

        List<Task> publishTasks = new List<Task>();

        foreach (var item in items)
        {
            // An empty or missing owner yields an empty unit name rather than null.
            string inform = "";
            if (!string.IsNullOrEmpty(item.OwnerCompanyInformation))
            {
                inform= item.OwnerCompanyInformation.Split('/')[0];
            }
            // For city-managed projects the first owner segment is replaced by its DictCompany
            // value when one exists; otherwise the segment is sent as is.
            if (item.WaterManagementInformationShort == "市")
            {
                if (WaterSupervisionConsts.DictCompany.TryGetValue(inform, out var cityUnit))
                {
                    inform = cityUnit;
                }
            }

            // Publishes are started without awaiting each one, so they run concurrently and are
            // awaited together below.
            var publishTask = _distributedEventBus.PublishAsync(new AddProjectUserOrgEto()
            {
                ProjectNumber = item.ProjectNumber,
                ProjectNameShort = item.ProjectNameShort,
                WaterManagementInformationShort = item.WaterManagementInformationShort,
                OwnerCompanyInformation = inform
            });
            publishTasks.Add(publishTask);
        }

        if (publishTasks.Any())
        {
            await Task.WhenAll(publishTasks).ConfigureAwait(false);
        }
    }


    /// <summary>
    /// 提交到台账
    /// </summary>
    /// <returns></returns>
    public async Task<PagedResultDto<ProjectSelectDto>> GetListByNoUserAsync()
    {
        // Returns every unpushed project within the caller's cascade scope, newest project number
        // first, with no paging, so TotalCount equals the item count.
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        query = await _commonAppService.FilterByCascadeIds(query,flagCascadeId ).ConfigureAwait(false);
        // Dynamic LINQ string ordering, resolved by property name at runtime.
        query = query.OrderBy("ProjectNumber DESC");
        query = query.Where(x=>x.FlagPushCommonService==false);
        int totalCount = query.Count();
        var items = query.ToList();

        // Mapping goes entity to ProjectDto to ProjectSelectDto, reusing the two mappings that
        // already exist.
        var itemDtos = ObjectMapper.Map<List<Project>, List<ProjectDto>>(items);
        var selectDtos = ObjectMapper.Map<List<ProjectDto>, List<ProjectSelectDto>>(itemDtos);
        return new PagedResultDto<ProjectSelectDto>(totalCount, selectDtos);
    }


    /// <summary>
    /// Chains the two methods above: collects the unpushed projects in scope, then publishes events
    /// for those that also have a project number.
    /// </summary>
    private async Task AddAllProjectHandlerAsync()
    {
        var projects = await GetListByNoUserAsync().ConfigureAwait(false);
        var ids = projects.Items.Select(x => x.Id).ToList();
        await AddProjectHandlerAsync(ids).ConfigureAwait(false);
    }

    /// <summary>
    /// 推送到台账服务标志
    /// 
    /// </summary>
    /// <param name="numbers"></param>
    /// <param name="flagType"></param>
    /// <returns></returns>
    public async Task<bool> PutFlagPushCommonService(List<string> numbers, bool flagType = true)
    {
        // Sets or clears the push flag on each project whose ProjectNumber appears in numbers, and
        // returns true whether or not any project matched.
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        var items = query.Where(x => numbers.Contains(x.ProjectNumber));
        foreach (var item in items)
        {
            if (flagType) item.FlagPushCommonService = true;
            else item.FlagPushCommonService = false;
        }
        return true;
    }

    /// <summary>
    /// Fills missing management and owner fields on unpushed, in-scope projects using the first
    /// section found for each project.
    /// </summary>
    private async Task PutProjectHandlerInformAsync()
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
        query = query.OrderBy("ProjectNumber DESC");
        query = query.Where(x => x.FlagPushCommonService == false);
        var items = query.ToList();
        var prjids = items.Select(x => x.Id).ToList();
        // Sections for all candidate projects are fetched in one query, then matched per project
        // in memory.
        var sections = await _sectionRepository.GetListAsync(x => prjids.Contains((Guid)x.ProjectID)).ConfigureAwait(false);


        // Only projects with a null management or null owner field go on; each project is then
        // saved below, whether or not a field was filled.
        items= items.Where(x => x.WaterManagementInformationShort == null || x.OwnerCompanyInformation == null).ToList();
        foreach (var item in items)
        {
            var section = sections.FirstOrDefault(x => x.ProjectID == item.Id);
            // A project with no sections keeps its empty fields.
            if (string.IsNullOrEmpty(item.WaterManagementInformationShort) && section != null)
            {
                
                item.WaterManagementInformationShort = section.WaterManagementInformationShort;
            }
            if (string.IsNullOrEmpty(item.OwnerCompanyInformation) && section != null)
            {
                // Owner text, company id and contacter id are copied together, so the three stay
                // consistent with the same section.
                item.OwnerCompanyInformation = section.OwnerCompanyInformation;
                item.OwnerCompanyID=section.OwnerCompanyID;
                item.OwnerContacterID = section.OwnerContacterID;
            }
        }

        await _repository.UpdateManyAsync(items).ConfigureAwait(false);
    }

    [RemoteService(false)]
    public override async Task<PagedResultDto<ProjectDto>> GetListAsync(GetInputDto input)
    {
        var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
        query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
        query = FilterByInputFilter(query, input.Filter);
        SelectTypesDto dto = new SelectTypesDto();
        // SelectTypes is an optional JSON object; when it is blank, an empty SelectTypesDto is
        // used and none of the selection filters below apply.
        if (!string.IsNullOrWhiteSpace(input.SelectTypes)) dto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);

        query = await _commonAppService.FilterByCascadeIds(query,flagCascadeId).ConfigureAwait(false);
        query = FilterByInputFilter(query, input.Filter);

        //风险源,危大筛选
        if (dto.RiskSourceBuilding != null)
        {
            // One value picks a single criterion: "危大" keeps projects with a positive
            // DangerousProjectBuildingSum and "风险源" those with a positive RiskSourceBuildingSum.
            // An empty list, or any other single value, adds no filter.
            if (dto.RiskSourceBuilding.Count() < 2)
            {
                if (dto.RiskSourceBuilding.FirstOrDefault() == "危大")
                    query = query.Where(x => x.DangerousProjectBuildingSum > 0);
                else if (dto.RiskSourceBuilding.FirstOrDefault() == "风险源")
                    query = query.Where(x => x.RiskSourceBuildingSum > 0);
            }
            else if (dto.RiskSourceBuilding.Count() == 2)
            {
                // Two values mean either criterion may hold, so the filter is an OR of both.
                query = query.Where(x => x.DangerousProjectBuildingSum > 0 || x.RiskSourceBuildingSum > 0);
            }
        }

        //工程状态筛选
        if (dto.SectionStatus != null)
        {
            if (dto.SectionStatus.Count() > 0)
            {
                // Dynamic LINQ membership test against the list passed as parameter @0; an empty
                // list is skipped to avoid matching nothing.
                query = query.Where("it.SectionStatus in @0 ", dto.SectionStatus);
            }
        }

        //工程类型筛选
        if (dto.WaterManagementInformationShort != null)
        {
            if (dto.WaterManagementInformationShort.Count() > 0)
            {
                query = query.Where("it.WaterManagementInformationShort in @0 ", dto.WaterManagementInformationShort);
            }
        }
        // Ordering is set before Skip/Take so pages are stable by management type, then owner.
        query = query.OrderBy("WaterManagementInformationShort").ThenBy("OwnerCompanyInformation");
        // The total is counted on the filtered query before paging, so it reflects all matches,
        // not just the page.
        int totalCount = query.Count();
        var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
        var itemDtos = ObjectMapper.Map<List<Project>, List<ProjectDto>>(items);
        return new PagedResultDto<ProjectDto>(totalCount, itemDtos);
    }

    /// <summary>
    /// 获取全部项目，用于选择
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<ProjectSelectDto>> GetListSelectAsync(GetInputDto input)
    {
        // Calls the base CRUD list, not the override above, so the cascade scope, SelectTypes and
        // ordering of GetListAsync do not apply here.
        var result = await base.GetListAsync(input).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<ProjectDto>, List<ProjectSelectDto>>(result.Items.ToList());
        return new PagedResultDto<ProjectSelectDto>(result.TotalCount, itemDtos);
    }
    /// <summary>
    /// 获取全部项目，用于Table
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<ProjectTableDto>> GetListTableAsync(GetInputDto input)
    {
        // Same base call as the select list, mapped to table DTOs instead.
        var result = await base.GetListAsync(input).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<ProjectDto>, List<ProjectTableDto>>(result.Items.ToList());
        return new PagedResultDto<ProjectTableDto>(result.TotalCount, itemDtos);
    }

    /// <summary>
    /// 自定义过滤 
    /// </summary>
    /// <param name="query"></param>
    /// <param name="inputFilter"></param>
    /// <returns></returns>
    static IQueryable<Project> FilterByInputFilter(IQueryable<Project> query, string? inputFilter)
    {
        // A blank filter leaves the query untouched.
        if (string.IsNullOrWhiteSpace(inputFilter)) return query;

        // The filter is matched against the id, project number and project name columns through
        // LambdaExpressionBuilder.
        string[] columns = { nameof(Project.Id), nameof(Project.ProjectNumber), nameof(Project.ProjectName) };
        var filterExpression = LambdaExpressionBuilder.GetCommonFilterExpression<Project>(columns, inputFilter);
        query = query.Where(filterExpression);
        return query;
    }


    /// <summary>
    /// 刷新项目
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<ProjectDto> RefreshAsync(Guid id)
    {
        // ABP's GetAsync throws when the id does not exist, so a missing project ends the call
        // with an exception.
        var item = await _repository.GetAsync(id).ConfigureAwait(false);
        var sectionList = await _sectionRepository.GetListAsync(x => x.ProjectID == id).ConfigureAwait(false);
        bool flagDebug = false;
        if (flagDebug)
        {
            if (item.OwnerCompanyID != null && item.OwnerCompanyID != Guid.Empty)
            {
                var company = await _companyRepository.FindAsync((Guid)item.OwnerCompanyID).ConfigureAwait(false);
                if (company != null) item.OwnerCompanyInformation = company.CompanyNameShort;
                else item.OwnerCompanyInformation = null;
            }
            if (item.OwnerContacterID != null && item.OwnerContacterID != Guid.Empty)
            {
                var contacter = await _contacterRepository.FindAsync((Guid)item.OwnerContacterID).ConfigureAwait(false);
                if (contacter != null)
                {
                    item.OwnerCompanyInformation += "/" + contacter.ContacterName + "/" + contacter.ContacterMob;
                }
            }
        }

        // Status and counts are rebuilt from this project's sections only, then saved and returned
        // as a DTO.
        CalculateSectionSum(item, sectionList);
        await _repository.UpdateAsync(item).ConfigureAwait(false);
        var itemDto = ObjectMapper.Map<Project, ProjectDto>(item);
        return itemDto;
    }

    /// <summary>
    /// 刷新全部
    /// </summary>
    /// <returns></returns>
    public async Task<bool> RefreshAllAsync(bool flagBuild = true)
    {
        List<Project> projectList;
        if (flagBuild)
        {
            // With flagBuild set, only projects whose stored status is "在建" are reloaded, so a
            // project stored with another status is not refreshed even if its sections have
            // changed.
            projectList = await _repository.GetListAsync(x => x.SectionStatus == "在建").ConfigureAwait(false);
        }
        else
        {
            projectList = await _repository.GetListAsync().ConfigureAwait(false);
        }
        var ids = projectList.Select(x => x.Id).ToList();
        // One section query covers all selected projects; CalculateSectionSum picks each project's
        // sections out of the shared list.
        var sectionList = await _sectionRepository.GetListAsync(x => ids.Contains((Guid)x.ProjectID)).ConfigureAwait(false);

        bool flagRefresh = true;
        if (flagRefresh)
        {
            foreach (var item in projectList)
            {
                CalculateSectionSum(item, sectionList);
            }
            await _repository.UpdateManyAsync(projectList).ConfigureAwait(false);

        }
        bool flagUpdateProp = false;
        if (flagUpdateProp)
        {

            foreach (var item in projectList)
            {
                UpdateProps(item, sectionList);
            }
            await _repository.UpdateManyAsync(projectList).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// 刷新列表中的项目
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<ProjectTableDto>> RefreshListAsync(List<Guid?> ids)
    {
        // Both queries use the same nullable id list, so projects and their sections are loaded in
        // two round trips.
        var projectList = await _repository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);
        var sectionList = await _sectionRepository.GetListAsync(x => ids.Contains(x.ProjectID)).ConfigureAwait(false);
        foreach (var item in projectList)
        {
            CalculateSectionSum(item, sectionList);
        }
        await _repository.UpdateManyAsync(projectList).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<Project>, List<ProjectDto>>(projectList);
        var dtos = ObjectMapper.Map<List<ProjectDto>, List<ProjectTableDto>>(itemDtos);
        // The result is not paged; TotalCount is the number of projects refreshed.
        return new PagedResultDto<ProjectTableDto>(dtos.Count, dtos);
    }

    /// <summary>
    /// 单字段修改项
    /// </summary>
    public class PutDataDto
    {
        public Guid Guid { get; set; }
        public string TypeString { get; set; }
        public string ObjStr { get; set; }
    }

    /// <summary>
    /// 报表行：每个项目一行
    /// </summary>
    private class ReportAllDto
    {
        public string WaterManagementInformationShort { get; set; }
        public string OwnerCompanyInformation { get; set; }
        public string WinBidCompanyInformation { get; set; }
        public string SectionStatus { get; set; }
        public string SupervisingAuthorityInformation { get; set; }
        public int ProjectSumWater { get; set; }
        public int ProjectSumBuildingWater { get; set; }
        public int ProjectSumStopWater { get; set; }
        public int ProjectSumCompleteWater { get; set; }
    }

    /// <summary>
    /// 时间段内创建的全部项目（水务工程），每个项目计 1
    /// </summary>
    private async Task<List<ReportAllDto>> GetAllReportAsync(string nature, DateTime? startDate, DateTime? endDate)
    {
        var items = await _repository.GetListAsync(x => (startDate == null || x.CreationTime >= startDate) && (endDate == null || x.CreationTime <= endDate));
        return items.Select(x => new ReportAllDto
        {
            WaterManagementInformationShort = x.WaterManagementInformationShort,
            OwnerCompanyInformation = x.OwnerCompanyInformation,
            WinBidCompanyInformation = x.WinBidCompanyInformation,
            SectionStatus = x.SectionStatus,
            SupervisingAuthorityInformation = x.SupervisingAuthorityInformation,
            ProjectSumWater = 1,
            ProjectSumBuildingWater = x.SectionStatus == "在建" ? 1 : 0,
            ProjectSumStopWater = x.SectionStatus == "长期停工" ? 1 : 0,
            ProjectSumCompleteWater = x.SectionStatus == "已完工" ? 1 : 0,
        }).ToList();
    }

    /// <summary>
    /// 标段汇总到表格行
    /// </summary>
    private ProjectTableDto CalculateSectionSumTable(ProjectTableDto item, List<Section> sectionList)
    {
        var project = CalculateSectionSum(new Project { Id = item.Id, SectionStatus = item.SectionStatus }, sectionList);
        item.SectionStatus = project.SectionStatus;
        item.SectionSum = project.SectionSum;
        item.SectionSumBuilding = project.SectionSumBuilding;
        item.SectionSumStop = project.SectionSumStop;
        item.SectionSumComplete = project.SectionSumComplete;
        item.SectionSumAcceptance = project.SectionSumAcceptance;
        item.SupervisionSum = project.SupervisionSum;
        item.DangerousProjectSum = project.DangerousProjectSum;
        item.DangerousProjectBuildingSum = project.DangerousProjectBuildingSum;
        item.RiskSourceSum = project.RiskSourceSum;
        item.RiskSourceBuildingSum = project.RiskSourceBuildingSum;
        item.HazardSum = project.HazardSum;
        item.ReplySum = project.ReplySum;
        return item;
    }
}
