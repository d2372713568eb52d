/*
 * Serves Section records through ABP's generic CRUD service, with extra list queries and a step
 * that publishes sections to a user-organisation handler. GetListAsync narrows the query in
 * stages: the cascade-id filter from CommonAppService, the free-text filter, then JSON-encoded
 * choice filters, before it orders and pages the result. Sections whose FlagPushCommonService is
 * false can be gathered and published as AddSectionUserOrgEto distributed events.
 * PutFlagPushCommonService sets or clears that flag by section number. UpdateStatistics fills the
 * per-section counts that the risk-source filter in GetListAsync reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Permissions;
using Sylavex.WaterSupervision.Sections.Dtos;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Users;
using Volo.Abp.Domain.Repositories;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;

using Sylavex.WaterSupervision.RiskSources;
using Sylavex.WaterSupervision.Supervisions;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports;
using Volo.Abp.EventBus;

namespace Sylavex.WaterSupervision.Sections
{
    [Authorize("WaterSupervision.Section")]
    public partial class SectionAppService : CrudAppService<
            Section,
            SectionDto,
            Guid,
            GetInputDto,
            CreateUpdateSectionDto,
            CreateUpdateSectionDto>, ISectionAppService
    {
        /// <summary>
        /// The same section repository is also passed to the CRUD base, so base CRUD calls and this
        /// class's own queries read from one source.
        /// </summary>
        private readonly ISectionRepository _repository;

        private readonly IRepository<Project, Guid> _projectRepository;
        private readonly IRepository<Section, Guid> _sectionRepository;
        private readonly IRepository<Company, Guid> _companyRepository;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        private readonly IRepository<Supervision, Guid> _supervisionRepository;
        private readonly IRepository<RiskSource, Guid> _riskSourceRepository;
        private readonly IRepository<IsjProjectWhiteListReport, Guid> _isjProjectWhiteListReport;
        private readonly IDistributedEventBus _distributedEventBus;
        private CommonAppService _commonAppService;
        /// <summary>
        /// Reading requires the base Section policy, and each write needs its own sub-policy. Every
        /// call must also pass the class-level Authorize on the same base policy.
        /// </summary>
        protected override string? GetPolicyName { get; set; } = "WaterSupervision.Section";
        protected override string? GetListPolicyName { get; set; } = "WaterSupervision.Section";
        protected override string? CreatePolicyName { get; set; } = "WaterSupervision.Section.Create";
        protected override string? UpdatePolicyName { get; set; } = "WaterSupervision.Section.Update";
        protected override string? DeletePolicyName { get; set; } = "WaterSupervision.Section.Delete";
        /// <summary>
        /// Passed unchanged to FilterByCascadeIds by both list queries in this class. Nothing here
        /// sets it to anything other than true.
        /// </summary>
        private bool flagCascadeId = true;

        public SectionAppService(IRepository<Company, Guid> companyRepository, IRepository<Contacter, Guid> contacterRepository, CommonAppService commonAppService, IRepository<Project, Guid> projectRepository, IRepository<Section, Guid> sectionRepository, IRepository<IsjProjectWhiteListReport, Guid> isjProjectWhiteListReport, IRepository<RiskSource, Guid> riskSourceRepository, IRepository<Supervision, Guid> supervisionRepository, IDistributedEventBus distributedEventBus, ISectionRepository repository) : base(repository)
        {
            _repository = repository;
            _projectRepository = projectRepository;
            _sectionRepository = sectionRepository;
            _companyRepository = companyRepository;
            _contacterRepository = contacterRepository;
            _commonAppService = commonAppService;
            _isjProjectWhiteListReport = isjProjectWhiteListReport;

            _riskSourceRepository = riskSourceRepository;
            _supervisionRepository = supervisionRepository;
            _distributedEventBus = distributedEventBus;
        }
        /// <summary>
        /// 添加标段到用户组织管理表
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public virtual async Task AddSectionHandlerAsync(List<Guid> ids)
        {
            // Only sections that are in ids, are not yet flagged as pushed, and have both a
            // section number and a project number are published. Other ids are skipped without
            // notice.
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            var items = query.Where(x => ids.Contains(x.Id) && !x.FlagPushCommonService && !String.IsNullOrEmpty(x.SectionNumber) && !String.IsNullOrEmpty(x.ProjectNumber)).ToList();
            if (items == null || items.Any() == false)
            {
                return;
            }
            var publishTasks = new List<Task>();
            foreach (var item in items)
            {
                // One event is created per section. The event's combined-name field is filled from
                // the section's FullSectionNameShort. The two true arguments are ABP's
                // onUnitOfWorkComplete and useOutbox options.
                var publishTask = _distributedEventBus.PublishAsync(new AddSectionUserOrgEto()
                {
                    SectionNumber = item.SectionNumber,
                    ProjectNumber = item.ProjectNumber,
                    FullSectionNameShortProjectNameShort = item.FullSectionNameShort
                }, true, true);
                publishTasks.Add(publishTask);
            }

            // 等待所有发布任务完成
            if (publishTasks.Any())
            {
                // The publish calls run together and are awaited as a group, so one failed publish
                // faults the whole method.
                await Task.WhenAll(publishTasks).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Lists every unpushed section in the caller's cascade scope, newest section number first.
        /// Nothing is paged, so the total equals the number of returned items.
        /// </summary>
        public async Task<PagedResultDto<SectionSelectDto>> GetListByNoUserAsync()
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId)
                .ConfigureAwait(false);
            // Sorting uses a Dynamic LINQ string, so a property rename is caught only at run time.
            query = query.OrderBy("SectionNumber DESC");
            query = query.Where(x => x.FlagPushCommonService == false);
            var totalCount = query.Count();
            var items = query.ToList();

            // 从 Entity 映射到 DTO
            var itemDtos = ObjectMapper.Map<List<Section>, List<SectionDto>>(items);
            // Mapped in two steps through SectionDto, which reuses the existing
            // SectionDto-to-SectionSelectDto mapping.
            var selectDtos = ObjectMapper.Map<List<SectionDto>, List<SectionSelectDto>>(itemDtos);
            return new PagedResultDto<SectionSelectDto>(totalCount, selectDtos);
        }

        /// <summary>
        /// 就是把标段推送的用户中心 本地创建项目不推送
        /// </summary>
        /// <returns></returns>
        private async Task AddAllSectionHandlerAsync()
        {
            // 处理逻辑
            var sections = await GetListByNoUserAsync().ConfigureAwait(false);

            // Collects every id from the unpushed list. AddSectionHandlerAsync then filters again
            // and drops sections that lack a section number or a project number.
            List<Guid> ids = new List<Guid>();
            foreach (var section in sections.Items)
            {
                ids.Add(section.Id);
            }

            await AddSectionHandlerAsync(ids).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets FlagPushCommonService to flagType on each section whose SectionNumber is in
        /// numbers. It returns true even when nothing matched, for example when numbers is empty.
        /// </summary>
        public async Task<bool> PutFlagPushCommonService(List<string> numbers, bool flagType = true)
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            var items = query.Where(x => numbers.Contains(x.SectionNumber));
            foreach (var item in items)
            {
                if (flagType)
                    item.FlagPushCommonService = true;
                else
                    item.FlagPushCommonService = false;
            }

            return true;
        }

        /// <summary>
        /// Delegates to the base create, which checks CreatePolicyName and maps the DTO to an
        /// entity.
        /// </summary>
        public override async Task<SectionDto> CreateAsync(CreateUpdateSectionDto input)
        {
            return await base.CreateAsync(input).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the filtered, ordered page used by the main section list. Filters are applied
        /// before counting, so TotalCount covers all matches rather than only the current page.
        /// </summary>
        public override async Task<PagedResultDto<SectionDto>> GetListAsync(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId)
                .ConfigureAwait(false);

            query = FilterByInputFilter(query, input.Filter);
            #region //解析枚举字符串转换为JSON 对象
            // SelectTypes carries the choice filters as a JSON string. When it is blank, an empty
            // SelectTypesDto is used and every choice filter below is skipped.
            SelectTypesDto selectTyps = new SelectTypesDto();
            if (!String.IsNullOrWhiteSpace(input.SelectTypes))
                selectTyps = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);

            if (selectTyps!.RiskSourceBuilding != null)
            {
                // A single value picks a filter. "危大" keeps sections with unfinished dangerous
                // projects (DangerousProjectBuildingSum > 0), and "风险源" keeps those with
                // unfinished risk sources. A different single value, or an empty list, adds no
                // filter. Any two values keep sections with either count above zero, and three or
                // more values add no filter.
                if (selectTyps.RiskSourceBuilding.Count() < 2)
                {
                    if (selectTyps.RiskSourceBuilding.FirstOrDefault() == "危大")
                        query = query.Where(x => x.DangerousProjectBuildingSum > 0);
                    else if (selectTyps.RiskSourceBuilding.FirstOrDefault() == "风险源")
                        query = query.Where(x => x.RiskSourceBuildingSum > 0);
                }
                else if (selectTyps.RiskSourceBuilding.Count() == 2)
                    query = query.Where(x => x.DangerousProjectBuildingSum > 0 || x.RiskSourceBuildingSum > 0);
            }

            if (selectTyps.SectionStatus != null && selectTyps.SectionStatus.Count() > 0)
            {
                // A Dynamic LINQ "in @0" expression matches SectionStatus against the supplied
                // list. Empty lists are skipped above, so they never filter out everything.
                query = query.Where("it.SectionStatus in @0 ", selectTyps.SectionStatus);
            }
            if (selectTyps.WaterManagementInformationShort != null && selectTyps.WaterManagementInformationShort.Count() > 0)
            {
                query = query.Where("it.WaterManagementInformationShort in @0 ", selectTyps.WaterManagementInformationShort);
            }

            #endregion

            // Sorting runs before Skip/Take, so paging follows a fixed order of water-management
            // unit, then owner company.
            query = query.OrderBy("WaterManagementInformationShort").ThenBy("OwnerCompanyInformation");
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            // 从 Entity 映射到 DTO
            var itemDtos = ObjectMapper.Map<List<Section>, List<SectionDto>>(items);
            return new PagedResultDto<SectionDto>(totalCount, itemDtos);
        }


        #region 选择列表
        /// <summary>
        /// 标段简易列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SectionSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            // Calls the base class's list directly rather than the GetListAsync override in this
            // class, so the cascade and selection filters above are not applied here.
            var result = await base.GetListAsync(input).ConfigureAwait(false);

            var itemDtos = ObjectMapper.Map<List<SectionDto>, List<SectionSelectDto>>(result.Items.ToList());

            return new PagedResultDto<SectionSelectDto>(result.TotalCount, itemDtos);
        }
        #endregion

        #region 表格列数据

        /// <summary>
        /// 表格标段数据
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<SectionTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await base.GetListAsync(input).ConfigureAwait(false);
            // Uses the same base listing as GetListSelectAsync and only projects each item to the
            // table row shape.
            var itemDtos = ObjectMapper.Map<List<SectionDto>, List<SectionTableDto>>(result.Items.ToList());

            return new PagedResultDto<SectionTableDto>(result.TotalCount, itemDtos);
        }

        public async Task<PagedResultDto<SectionTableFycDto>> GetListTableFycAsync(GetInputDto input)
        {
            var result = await base.GetListAsync(input).ConfigureAwait(false);
            // Identical to GetListTableAsync except that it projects to SectionTableFycDto.
            var itemDtos = ObjectMapper.Map<List<SectionDto>, List<SectionTableFycDto>>(result.Items.ToList());

            return new PagedResultDto<SectionTableFycDto>(result.TotalCount, itemDtos);

        }

        #endregion


        #region//更新统计

        /// <summary>
        /// 更新统计
        /// </summary>
        /// <param name="item"></param>
        /// <param name="supervisionList"></param>
        /// <param name="riskSourceList"></param>
        /// <returns></returns>
        private Section UpdateStatistics(Section item, List<Supervision> supervisionList, List<RiskSource> riskSourceList)
        {
            // Fills the counts on item in place from lists already loaded into memory, and returns
            // the same instance. Each count scans a whole list, so cost grows with list size times
            // the number of sections updated.
            item.SupervisionSum = supervisionList.Where(x => x.SectionID == item.Id).Count();

            item.DangerousProjectSum = riskSourceList.Where(x => x.SectionID == item.Id && x.FlagDangerousProject).Count();
            // The Building counts include only unfinished records. For example, a section with 3
            // dangerous projects (1 finished) and 2 other risk sources (none finished) gets
            // DangerousProjectSum 3, DangerousProjectBuildingSum 2, RiskSourceSum 2 and
            // RiskSourceBuildingSum 2.
            item.DangerousProjectBuildingSum = riskSourceList.Where(x => x.SectionID == item.Id && x.FlagDangerousProject && !x.FlagFinish).Count();
            item.RiskSourceSum = riskSourceList.Where(x => x.SectionID == item.Id && !x.FlagDangerousProject).Count();
            item.RiskSourceBuildingSum = riskSourceList.Where(x => x.SectionID == item.Id && !x.FlagDangerousProject && !x.FlagFinish).Count();


            return item;

        }
        #endregion
    }
}
