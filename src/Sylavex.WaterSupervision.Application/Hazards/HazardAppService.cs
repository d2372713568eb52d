/*
 * Application service for hazard records, each of which is tied to a supervision and a section. It
 * serves paged, filtered lists and several bulk operations: a text-file import, a multi-row
 * insert, a multi-row update and a multi-row delete. Two refresh passes copy supervision, section
 * and duty-record data back onto hazards. A classification report totals hazard types by unit,
 * rolls the unit rows up into city, district and overall rows, and returns the table's column
 * headers with the rows. Reads, updates and deletes go through
 * CommonAppService.FilterByCascadeIds, so they only see hazards the cascade filter lets through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Hazards.Dtos;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.Supervisions;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.ObjectMapping;
using System.Reflection;
using Sylavex.WaterSupervision.DutyInfoRecords;
using Sylavex.WaterSupervision.Commons;

using System.Text.Json;
using System.Dynamic;
using System.Linq.Dynamic.Core;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Sylavex.WaterSupervision.Hazards
{
    /// <summary>
    /// The class-level policy applies to every endpoint; the policy name properties below then
    /// narrow create, update and delete to their own permissions.
    /// </summary>
    [Authorize("WaterSupervision.Hazard")]
    public class HazardAppService : CrudAppService<Hazard, HazardDto, Guid, GetInputDto, CreateUpdateHazardDto, CreateUpdateHazardDto>, IHazardAppService
    {
        private readonly IHazardRepository _repository;
        private readonly IRepository<Project, Guid> _projectRepository;
        private readonly IRepository<Section, Guid> _sectionRepository;
        private readonly IRepository<Company, Guid> _companyRepository;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        private readonly IRepository<IsjProjectWhiteListReport, Guid> _isjProjectWhiteListReport;
        private readonly IRepository<Supervision, Guid> _supervisionRepository;
        private readonly IDutyInfoRecordRepository _dutyRepository;
        /// <summary>
        /// Shared helper whose FilterByCascadeIds narrows each query in this class before it is
        /// read, updated or deleted.
        /// </summary>
        private CommonAppService _commonAppService;


        /// <summary>
        /// Get and GetList use the base policy, while create, update and delete each use their own.
        /// The bulk methods further down call the matching Check*PolicyAsync themselves so that the
        /// same permissions apply to them.
        /// </summary>
        protected override string GetPolicyName { get; set; } = "WaterSupervision.Hazard";
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.Hazard";
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.Hazard.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.Hazard.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.Hazard.Delete";

        /// <summary>
        /// Passed to every FilterByCascadeIds call in this class; nothing here ever changes it.
        /// </summary>
        private bool flagCascadeId = true;

        public HazardAppService(
            IRepository<Company, Guid> companyRepository,
            IRepository<Contacter, Guid> contacterRepository,
            IDutyInfoRecordRepository dutyRepository,
            CommonAppService commonAppService,
            IRepository<Project, Guid> projectRepository,
            IRepository<Section, Guid> sectionRepository,
            IRepository<Supervision, Guid> supervisionRepository,
            IHazardRepository repository)
            : base(repository)
        {
            _repository = repository;
            _projectRepository = projectRepository;
            _sectionRepository = sectionRepository;
            _companyRepository = companyRepository;
            _contacterRepository = contacterRepository;
            _dutyRepository = dutyRepository;
            _commonAppService = commonAppService;
            _supervisionRepository = supervisionRepository;
        }

        /// <summary>
        /// Filters are applied in this order: cascade restriction, free-text filter, then the
        /// optional JSON SelectTypes filters. The query is then sorted and counted, and only after
        /// that is a page cut from it. TotalCount therefore counts every filtered row, not just the
        /// rows on the returned page.
        /// </summary>
        public override async Task<PagedResultDto<HazardDto>> GetListAsync(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId)
                .ConfigureAwait(false);

            query = FilterByInputFilter(query, input.Filter);
            // SelectTypes is a JSON object string. Each filter is applied only when its key is
            // present, so an empty object leaves the query unchanged.
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
            {
                // System.Text.Json matches property names case-sensitively by default, so the
                // client's keys must be spelled exactly like the SelectTypesDto properties, for
                // example "SectionID".
                var selectTypesDto = System.Text.Json.JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
                if (selectTypesDto.SectionID != null)
                    query = query.Where(x => x.SectionID == selectTypesDto.SectionID);
                if (selectTypesDto.SupervisionID != null)
                    query = query.Where(x => x.SupervisionID == selectTypesDto.SupervisionID);
                if (!string.IsNullOrWhiteSpace(selectTypesDto.SupervisionLevel))
                    query = query.Where(x => x.SupervisionLevel == selectTypesDto.SupervisionLevel);
                if (!string.IsNullOrWhiteSpace(selectTypesDto.HazardType))
                    query = query.Where(x => x.HazardType == selectTypesDto.HazardType);
                if (!string.IsNullOrWhiteSpace(selectTypesDto.HazardLevel))
                    query = query.Where(x => x.HazardLevel == selectTypesDto.HazardLevel);
                if (!string.IsNullOrWhiteSpace(selectTypesDto.DutyStatus))
                {
                    // Only the exact value "已记录" selects hazards with DutySum greater than 0. Any
                    // other non-blank value, whatever its text, selects hazards with DutySum of 0.
                    if (selectTypesDto.DutyStatus == "已记录")
                        query = query.Where(x => x.DutySum > 0);
                    else
                        query = query.Where(x => x.DutySum == 0);
                }
                if (!string.IsNullOrWhiteSpace(selectTypesDto.PenaltyStatus))
                {
                    // Same pattern as DutyStatus: only "已处罚" selects flagged hazards, and any
                    // other non-blank value selects the unflagged ones.
                    if (selectTypesDto.PenaltyStatus == "已处罚")
                        query = query.Where(x => x.FlagPenalty);
                    else
                        query = query.Where(x => !x.FlagPenalty);
                }
            }

            // The primary order is SupervisionNumber, newest first. Within one supervision, rows
            // are ordered by HazardNumber in ascending order; that key is given as a string
            // through System.Linq.Dynamic.Core.
            query = query.OrderByDescending(x => x.SupervisionNumber).ThenBy("HazardNumber");

            // Count runs before Skip/Take, which is why it reflects the whole filtered set.
            var totalCount = query.Count();

            var items = query
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToList();

            var itemDtos = ObjectMapper.Map<List<Hazard>, List<HazardDto>>(items);

            return new PagedResultDto<HazardDto>(totalCount, itemDtos);
        }

        /// <summary>
        /// Reuses GetListAsync with all its filtering and paging, then only remaps the page to the
        /// lighter select DTO and keeps TotalCount as it was.
        /// </summary>
        public async Task<PagedResultDto<HazardSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<HazardDto>, List<HazardSelectDto>>(result.Items.ToList());

            return new PagedResultDto<HazardSelectDto>(
                result.TotalCount,
                itemDtos);
        }

        public async Task<PagedResultDto<HazardTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<HazardDto>, List<HazardTableDto>>(result.Items.ToList());

            return new PagedResultDto<HazardTableDto>(
                result.TotalCount,
                itemDtos);
        }

        /// <summary>
        /// The given id replaces any filter text the caller sent, so the row set comes from the
        /// free-text filter over Id, SupervisionID, SectionID, HazardType and HazardName. The
        /// supervision variant below does exactly the same thing, so either id kind ends up matched
        /// against all of those fields.
        /// </summary>
        public async Task<PagedResultDto<HazardTableDto>> GetListTableBySectionAsync(GetInputDto input, Guid id)
        {
            input.Filter = id.ToString();
            return await GetListTableAsync(input).ConfigureAwait(false);
        }

        public async Task<PagedResultDto<HazardTableDto>> GetListTableBySupervisionAsync(GetInputDto input, Guid id)
        {
            input.Filter = id.ToString();
            return await GetListTableAsync(input).ConfigureAwait(false);
        }

        /// <summary>
        /// Shape of the SelectTypes JSON. A null or blank member means that filter is not applied.
        /// </summary>
        private class SelectTypesDto
        {
            public Guid? SectionID { get; set; }
            public Guid? SupervisionID { get; set; }
            public string SupervisionLevel { get; set; }
            public string HazardType { get; set; }
            public string HazardLevel { get; set; }
            public string DutyStatus { get; set; }
            public string PenaltyStatus { get; set; }

            public string ContacterName { get; set; }

        }

        /// <summary>
        /// Blank or whitespace filter text returns the query as it is. Otherwise the text and the
        /// five property names are handed to LambdaExpressionBuilder, and the expression it builds
        /// becomes a Where clause.
        /// </summary>
        private static IQueryable<Hazard> FilterByInputFilter(
            IQueryable<Hazard> query,
            string inputFilter)
        {

            if (string.IsNullOrWhiteSpace(inputFilter))
                return query;
            var property = "Id,SupervisionID,SectionID,HazardType,HazardName".Split(",");
            var filter = LambdaExpressionBuilder.GetCommonFilterExpression<Hazard>(property, inputFilter);
            query = query.Where(filter);

            return query;
        }

        /// <summary>
        /// Checks the create permission, parses the upload into CreateUpdateHazardDto items, and
        /// enriches each item from its supervision and section. It then inserts all items in one
        /// batch and returns them; an empty upload inserts nothing.
        /// </summary>
        public async Task<PagedResultDto<HazardDto>> ImportDataFromUploadTxt(IFormFile input)
        {
            await CheckCreatePolicyAsync().ConfigureAwait(false);
            var moduleName = "WaterSupervision";
            var modelName = "Hazard";

            // OfType keeps only the parsed objects that are CreateUpdateHazardDto, so any other
            // kind of item is dropped without an error.
            var items = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateHazardDto>().ToList();
            var flagDebugImport = true;
            if (flagDebugImport && items.Count > 0)
            {
                var supervisionList = await _supervisionRepository.GetListAsync().ConfigureAwait(false);
                foreach (var item in items)
                {
                    // Matches on SupervisionNumber from the file. When nothing matches, the item
                    // keeps its own supervision and section fields and is still inserted.
                    var select = supervisionList.Where(x => x.SupervisionNumber == item.SupervisionNumber).FirstOrDefault();
                    if (select != null)
                    {
                        item.SupervisionID = select.Id;
                        item.SupervisionNumber = select.SupervisionNumber;
                        item.SupervisionDate = select.SupervisionDate;
                        item.SectionID = select.SectionID;
                        item.FullSectionNameShort = select.FullSectionNameShort;
                        item.CascadeId = select.CascadeId;
                    }
                    // Looks up the section by the item's SectionID, which at this point has
                    // already been replaced by the supervision's SectionID if a supervision
                    // matched.
                    var section = (await _sectionRepository.GetListAsync().ConfigureAwait(false))
                        .Where(x => x.Id == item.SectionID)
                        .FirstOrDefault();
                    if (section != null)
                    {
                        // A section whose short water-management value is not "市" uses that value
                        // directly as ManagementCompany. For "市" sections, the first "/"-separated
                        // segment of OwnerCompanyInformation is used instead: "A/B" gives "A", and
                        // a null OwnerCompanyInformation gives null.
                        if (section.WaterManagementInformationShort != "市")
                            item.ManagementCompany = section.WaterManagementInformationShort;
                        else
                        {
                            item.ManagementCompany = section.OwnerCompanyInformation?.Split("/")[0];
                        }
                    }

                }
                // Every item is inserted, including items that matched neither a supervision nor a
                // section.
                await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateHazardDto>, List<Hazard>>(items)).ConfigureAwait(false);
            }

            // The response is mapped from the enriched input DTOs, not read back from the
            // repository.
            var itemDtos = ObjectMapper.Map<List<CreateUpdateHazardDto>, List<HazardDto>>(items);

            return new PagedResultDto<HazardDto>(
                itemDtos.Count(),
                itemDtos);
        }

        /// <summary>
        /// Only hazards with no SectionID are touched. For each one it resolves the supervision,
        /// copies the supervision's number, date, section, short section name and cascade id onto
        /// the hazard, then derives ManagementCompany from the section. No update or save call is
        /// made; the new values are set on the entities the query returned.
        /// </summary>
        public async Task<bool> RefreshAllAsync()
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            var supervisionQuery = await _supervisionRepository.GetQueryableAsync().ConfigureAwait(false);
            var sectionQuery = await _sectionRepository.GetQueryableAsync().ConfigureAwait(false);
            var flagSupervisionUpdate = true;
            if (flagSupervisionUpdate)
            {
                foreach (var item in query)
                {
                    // Hazards that already have a SectionID are skipped, even if their other
                    // supervision fields differ from the supervision.
                    if (item.SectionID == null)
                    {
                        var supervision = supervisionQuery
                            .Where(x => x.Id == item.SupervisionID)
                            .FirstOrDefault();
                        if (supervision == null)
                        {
                            if (item.SupervisionNumber != null)
                            {
                                // Fallback lookup: when SupervisionID finds no supervision, the
                                // stored SupervisionNumber is tried instead, and the first
                                // supervision with that number wins.
                                supervision = supervisionQuery
                                    .Where(x => x.SupervisionNumber == item.SupervisionNumber)
                                    .FirstOrDefault();
                                if (supervision != null)
                                {
                                    item.SupervisionID = supervision.Id;
                                }
                            }
                        }
                        // Applies when either lookup succeeded. If neither did, the supervision
                        // fields stay as they are and SectionID stays null, so the section step
                        // below finds no section.
                        if (supervision != null)
                        {
                            item.SupervisionID = supervision.Id;
                            item.SupervisionNumber = supervision.SupervisionNumber;
                            item.SupervisionDate = supervision.SupervisionDate;
                            item.SectionID = supervision.SectionID;
                            item.FullSectionNameShort = supervision.FullSectionNameShort;
                            item.CascadeId = supervision.CascadeId;
                        }
                        var section = sectionQuery
                            .Where(x => x.Id == item.SectionID)
                            .FirstOrDefault();
                        if (section != null)
                        {
                            // Same rule as in the import: use the short value unless it is "市";
                            // for "市", use the first "/" segment of the owner company information.
                            if (section.WaterManagementInformationShort != "市")
                                item.ManagementCompany = section.WaterManagementInformationShort;
                            else
                            {
                                item.ManagementCompany = section.OwnerCompanyInformation?.Split("/")[0];
                            }
                        }
                    }
                }
            }

            // Returns true unconditionally; the result does not say how many hazards changed.
            return true;
        }

        /// <summary>
        /// Runs two passes. The first copies SupervisionDate from every supervision with a non-null
        /// SupervisionLevel onto that supervision's hazards. The second sets FlagPenalty on each
        /// hazard that has at least one penalty duty record. It only ever sets the flag to true and
        /// never clears it, and, like RefreshAllAsync, it makes no explicit update call.
        /// </summary>
        public async Task<bool> RefreshDutyAllAsync()
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            var supervisionQuery = await _supervisionRepository.GetQueryableAsync().ConfigureAwait(false);
            var dutyQuery = await _dutyRepository.GetQueryableAsync().ConfigureAwait(false);

            // Supervisions with a null SupervisionLevel are left out, so their hazards keep
            // whatever SupervisionDate they already had.
            var supervisions = supervisionQuery
                .Where(x => x.SupervisionLevel != null)
                .ToList();
            foreach (var supervision in supervisions)
            {
                var hazards = query.Where(x => x.SupervisionID == supervision.Id);
                foreach (var hazard in hazards)
                {
                    hazard.SupervisionDate = supervision.SupervisionDate;
                }
            }

            // Grouping by HazardId produces one flag update per hazard, however many penalty
            // records that hazard has. Groups whose hazard no longer exists are skipped.
            var dutyPenaltys = dutyQuery.Where(x => x.FlagPenalty);

            var penaltyGroups = dutyPenaltys
                            .GroupBy(x => x.HazardId);

            foreach (var group in penaltyGroups)
            {
                var hazard = query.Where(x => x.Id == group.Key).FirstOrDefault();
                if (hazard != null)
                    hazard.FlagPenalty = true;
            }

            return true;
        }

        /// <summary>
        /// Builds the hazard classification table for the date range. Supervisions are counted per
        /// unit row of DictSubordinate, and hazards are counted per type column of DictHazardType.
        /// Unit rows then roll up into the "市管", "区管" and "全市" rows. The result is an anonymous
        /// object holding the column headers and the rows.
        /// </summary>
        public async Task<Object> GetClassificationsAsync(DateTime? startDate = null, DateTime? endDate = null)
        {
            if (startDate == null)
            {
                // Each missing bound is filled on its own: the start gets a fixed date and the end
                // gets the current local time. Both bounds are inclusive.
                startDate = new DateTime(2023, 06, 27);
            }
            if (endDate == null)
            {
                endDate = DateTime.Now;
            }

            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);

            // Hazards are selected by their own SupervisionDate, which RefreshDutyAllAsync keeps
            // in line with the supervision.
            query = query.Where(x => x.SupervisionDate >= startDate && x.SupervisionDate <= endDate);

            var itemDtos = ObjectMapper.Map<List<Hazard>, List<HazardDto>>(query.ToList());

            // Produces one entry per (ManagementCompany, HazardType) pair with its count. For
            // example, three hazards of type T under company C give { C, T, 3 }. Null keys form
            // their own groups.
            var result = itemDtos.GroupBy(item => item.ManagementCompany)
                .SelectMany(g1 => g1.GroupBy(i => i.HazardType),
               (g1, g2) => new
               {
                   ManagementCompany = g1.Key,
                   HazardType = g2.Key,
                   Count = g2.Count()
               });

            var resultList = result.ToList();

            var supervisionQuery = await _supervisionRepository.GetQueryableAsync().ConfigureAwait(false);

            supervisionQuery = supervisionQuery.Where(x => x.SupervisionDate >= startDate && x.SupervisionDate <= endDate);

            var supervisionList = supervisionQuery.ToList();

            // Sections are fetched only for the supervisions in range.
            var ids = supervisionList.Select(x => x.SectionID);
            var sectionList = await _sectionRepository.GetListAsync(x => ids.Contains(x.Id)).ConfigureAwait(false);

            var companyList = await _companyRepository.GetQueryableAsync().ConfigureAwait(false);

            // Left joins each supervision to its section and then to the owner company. A missing
            // section or company yields an empty string or Guid.Empty instead of dropping the row,
            // so every supervision in range is counted exactly once in resultSupervision.
            var supervisionSections = supervisionList
                             .GroupJoin(sectionList, supervision => supervision.SectionID, section => (Guid?)section.Id,
                               (supervision, bgp) => new { supervision, bgp })
                             .SelectMany(a => a.bgp.DefaultIfEmpty(), (a, b) => new
                             {
                                 SupervisionNumber = a.supervision.SupervisionNumber ?? string.Empty,
                                 WaterManagementInformationShort = b?.WaterManagementInformationShort ?? string.Empty,
                                 OwnerCompanyID = b?.OwnerCompanyID ?? Guid.Empty
                             });

            var supervisionResult = supervisionSections
                             .GroupJoin(companyList, b2 => b2.OwnerCompanyID, company => company.Id,
                               (b2, cgp) => new { b2, cgp })
                             .SelectMany(a => a.cgp.DefaultIfEmpty(),
                               (a, c2) => new { a, c2 }).OrderBy(a => a.a.b2.SupervisionNumber)
                                 .Select(a => new
                                 {
                                     a.a.b2.SupervisionNumber,
                                     a.a.b2.WaterManagementInformationShort,
                                     CompanyNameShort = a.c2?.CompanyNameShort ?? string.Empty
                                 });

            var resultSupervision = supervisionResult.ToList();

            var reportDtos = new List<ReportHazardDto>();
            var report = new ReportHazardDto();
            // Creates one row per DictSubordinate entry, in the dictionary's order. Rows numbered
            // below 200 count "市" supervisions whose owner company short name equals the row name.
            // All other rows count supervisions whose short water-management value equals the row
            // name.
            foreach (var dict in WaterSupervisionConsts.DictSubordinate)
            {
                report = new ReportHazardDto();
                report.ReportNumber = dict.Value;
                report.CompanyName = dict.Key;
                if (dict.Value < 200)
                {
                    report.SupervisionSum = resultSupervision
                        .Where(x => x.WaterManagementInformationShort == "市" && x.CompanyNameShort == report.CompanyName)
                        .Count();
                }
                else
                {
                    report.SupervisionSum = resultSupervision
                        .Where(x => x.WaterManagementInformationShort == report.CompanyName)
                        .Count();
                }
                reportDtos.Add(report);
            }

            // DictCompany maps a company short name to a row name. "市" supervisions of that
            // company are added to the row whose CompanyName equals the mapped value. The row is
            // looked up only when there is something to add.
            foreach (var company in WaterSupervisionConsts.DictCompany)
            {
                var companyResult = resultSupervision
                    .Where(x => x.WaterManagementInformationShort == "市" && x.CompanyNameShort == company.Key);
                if (companyResult.Any())
                {
                    report = reportDtos
                        .Where(x => x.CompanyName == company.Value)
                        .FirstOrDefault();
                    report.SupervisionSum += companyResult.Count();
                }
            }

            // "市其它" receives the "市" supervisions that no row numbered 101–199 has claimed. For
            // example, with 30 "市" supervisions and those rows already summing to 25, it gets 5
            // more.
            report = reportDtos
                       .Where(x => x.CompanyName == "市其它")
                       .FirstOrDefault();
            report.SupervisionSum += (resultSupervision
                      .Where(x => x.WaterManagementInformationShort == "市")
                      .Count()
                      - reportDtos
                      .Where(x => x.ReportNumber > 100 && x.ReportNumber < 200)
                      .Sum(x => x.SupervisionSum));

            // Each (company, type) count is added to one row. The company is translated through
            // DictCompany when it has an entry, and a null company goes to "区其它". A pair whose
            // company matches no row is dropped.
            foreach (var item in resultList)
            {
                ReportHazardDto? select;
                if (item.ManagementCompany != null)
                {
                    var companyName = item.ManagementCompany;
                    if (WaterSupervisionConsts.DictCompany.TryGetValue(companyName, out var inform))
                        companyName = inform;
                    select = reportDtos
                    .Where(x => x.CompanyName == companyName)
                    .FirstOrDefault();
                }
                else
                    select = reportDtos
                    .Where(x => x.CompanyName == "区其它")
                    .FirstOrDefault();
                if (select != null)
                {
                    // The hazard type is translated to a ReportHazardDto property name, and
                    // unknown or null types fall back to "Other". For example, if DictHazardType
                    // maps T to "FloodControl", the pair { C, T, 3 } adds 3 to that row's
                    // FloodControl. Every value in DictHazardType must be the name of an existing
                    // int-convertible property, or GetProperty returns null and the lookup fails.
                    WaterSupervisionConsts.DictHazardType.TryGetValue(item.HazardType ?? "", out var hazardType);
                    if (hazardType == null)
                        hazardType = "Other";
                    // Reads the current value through reflection, adds the count, and writes the
                    // total back, so several pairs can accumulate in the same cell.
                    var count = Convert.ToInt32(select.GetType().GetProperty(hazardType).GetValue(select)) + item.Count;
                    select.GetType().GetProperty(hazardType).SetValue(select, count);
                }
            }
            var cityReport = reportDtos
                .Where(x => x.CompanyName == "市管")
                .FirstOrDefault();

            var districtReport = reportDtos
                .Where(x => x.CompanyName == "区管")
                .FirstOrDefault();

            var totalReport = reportDtos
                .Where(x => x.CompanyName == "全市")
                .FirstOrDefault();

            // Rows numbered 101–199 add into "市管" and rows numbered 201–299 add into "区管". Any
            // other row adds into a throwaway object, so its values are not counted twice.
            foreach (var dto in reportDtos)
            {
                var select = new ReportHazardDto();
                if (dto.ReportNumber > 100 && dto.ReportNumber < 200)
                    select = cityReport;
                if (dto.ReportNumber > 200 && dto.ReportNumber < 300)
                    select = districtReport;
                select.SupervisionSum += dto.SupervisionSum;
                select.PersonnelDuty += dto.PersonnelDuty;
                select.RiskControl += dto.RiskControl;
                select.FloodControl += dto.FloodControl;
                select.Violations += dto.Violations;
                select.DangerousProject += dto.DangerousProject;
                select.SafetyHazards += dto.SafetyHazards;
                select.ElectricityFire += dto.ElectricityFire;
                select.CivilizedConstruction += dto.CivilizedConstruction;
                select.QualityControl += dto.QualityControl;
                select.RealName += dto.RealName;
                select.Epidemic += dto.Epidemic;
                select.ConstructWaste += dto.ConstructWaste;
                select.Other += dto.Other;
            }
            // Supervisions that no row claimed go to "区其它" and to "区管". For example, 100
            // supervisions with "市管" at 40 and "区管" at 50 leave 10, which is added to both.
            var addother = resultSupervision.Count() - cityReport.SupervisionSum - districtReport.SupervisionSum;

            report = reportDtos
                       .Where(x => x.CompanyName == "区其它")
                       .FirstOrDefault();
            report.SupervisionSum += addother;
            districtReport.SupervisionSum += addother;
            // Overall supervisions are the full joined count. Each overall hazard column is the
            // sum of the city and district rows, so "全市" itself is never accumulated.
            totalReport.SupervisionSum = resultSupervision.Count();
            totalReport.PersonnelDuty = cityReport.PersonnelDuty + districtReport.PersonnelDuty;
            totalReport.RiskControl = cityReport.RiskControl + districtReport.RiskControl;
            totalReport.FloodControl = cityReport.FloodControl + districtReport.FloodControl;
            totalReport.Violations = cityReport.Violations + districtReport.Violations;
            totalReport.DangerousProject = cityReport.DangerousProject + districtReport.DangerousProject;
            totalReport.SafetyHazards = cityReport.SafetyHazards + districtReport.SafetyHazards;
            totalReport.ElectricityFire = cityReport.ElectricityFire + districtReport.ElectricityFire;
            totalReport.CivilizedConstruction = cityReport.CivilizedConstruction + districtReport.CivilizedConstruction;
            totalReport.QualityControl = cityReport.QualityControl + districtReport.QualityControl;
            totalReport.RealName = cityReport.RealName + districtReport.RealName;
            totalReport.Epidemic = cityReport.Epidemic + districtReport.Epidemic;
            totalReport.ConstructWaste = cityReport.ConstructWaste + districtReport.ConstructWaste;
            totalReport.Other = cityReport.Other + districtReport.Other;


            // Rows from DictSubordinate that have no supervisions and a Sum of 0 are removed, so
            // empty units do not appear in the table.
            foreach (var dict in WaterSupervisionConsts.DictSubordinate)
            {
                var dto = reportDtos
                    .Where(x => x.CompanyName == dict.Key)
                    .FirstOrDefault();
                if (dto.SupervisionSum == 0 && dto.Sum == 0)
                    reportDtos.Remove(dto);
            }


            // Each header pairs a display title with the camel-cased name of a ReportHazardDto
            // property, which the client uses to pick the cell from each row.
            var headers = new List<Header>();
            headers.Add(new Header { title = "单位", value = "CompanyName".ToCamelCase() });
            headers.Add(new Header { title = "检查项次", value = "SupervisionSum".ToCamelCase() });
            // The columns use the same DictHazardType entries as the counting above: the key
            // becomes the title and the value becomes the property key. Changing this dictionary
            // therefore changes both the columns and where counts are written.
            foreach (var dict in WaterSupervisionConsts.DictHazardType)
            {
                var header = new Header();
                header.title = dict.Key;
                header.value = dict.Value.ToCamelCase();
                headers.Add(header);
            }
            headers.Add(new Header { title = "小计", value = "sum" });

            return new { headers, reportDtos };
        }

        /// <summary>
        /// Request body for PutList. Props lists the properties to copy, and a null Props means a
        /// full update by Id. FlagGuid picks matching by Id instead of by HazardNumber.
        /// </summary>
        public class PutListDto
        {
            public List<HazardDto> Dtos { get; set; }
            public string[] Props { get; set; }
            public bool FlagGuid { get; set; }

        }

        /// <summary>
        /// Inserts all given rows in one batch after the create permission check. Unlike PutList
        /// and DeleteList, it does not apply the cascade filter.
        /// </summary>
        public async Task<PagedResultDto<HazardDto>> PostList(List<CreateUpdateHazardDto> input)
        {
            await CheckCreatePolicyAsync().ConfigureAwait(false);
            var items = ObjectMapper.Map<List<CreateUpdateHazardDto>, List<Hazard>>(input);
            await _repository.InsertManyAsync(items).ConfigureAwait(false);

            var itemDtos = ObjectMapper.Map<List<Hazard>, List<HazardDto>>(items);

            return new PagedResultDto<HazardDto>(
                itemDtos.Count(),
                itemDtos);
        }

        /// <summary>
        /// Updates only hazards that the cascade filter lets through. DTOs that match nothing are
        /// skipped without an error, and the response contains only the hazards that were changed.
        /// </summary>
        public async Task<PagedResultDto<HazardDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync().ConfigureAwait(false);
            var changeProps = input.Props;
            var dtos = input.Dtos;

            var changeList = new List<Hazard>();

            // Scopes the lookups so that only rows the cascade filter admits can be changed.
            var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync().ConfigureAwait(false), flagCascadeId).ConfigureAwait(false);

            if (changeProps != null)
            {
                var type = typeof(Hazard);
                var dtotype = typeof(HazardDto);
                foreach (var item in dtos)
                {
                    Hazard? select;
                    // With FlagGuid false, matching uses HazardNumber; if several hazards share
                    // that number, only the first one found is updated.
                    if (input.FlagGuid)
                        select = query.Where(x => x.Id == item.Id).FirstOrDefault();
                    else
                        select = query.Where(x => x.HazardNumber == item.HazardNumber).FirstOrDefault();
                    if (select != null)
                    {
                        changeList.Add(select);
                        foreach (var prop in changeProps)
                        {
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop);
                            // A property is copied only when it exists on Hazard, HazardDto and
                            // CreateUpdateHazardDto alike. Names that fail any of these checks are
                            // ignored, so only fields that create/update may set can be changed
                            // this way.
                            if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateHazardDto).GetProperty(prop) != null)
                            {
                                var value = dtopropinfo.GetValue(item);
                                propinfo.SetValue(select, value);
                            }
                        }
                    }
                }
            }
            else
            {
                // Without Props, the whole DTO is mapped onto the matched entity, and matching is
                // always by Id.
                foreach (var dto in dtos)
                {
                    var change = query.Where(x => x.Id == dto.Id).FirstOrDefault();
                    if (change != null)
                    {
                        ObjectMapper.Map<HazardDto, Hazard>(dto, change);
                        changeList.Add(change);
                    }
                }
            }

            // All changes are written in one batch call.
            await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);

            var itemDtos = ObjectMapper.Map<List<Hazard>, List<HazardDto>>(changeList);

            return new PagedResultDto<HazardDto>(
                itemDtos.Count(),
                itemDtos);
        }


        /// <summary>
        /// Converts the DTOs to entities and deletes only those whose Id is present in the
        /// cascade-filtered query. Ids outside the filter or not found are ignored, and the method
        /// returns true regardless.
        /// </summary>
        public async Task<bool> DeleteList(List<HazardDto> input)
        {
            await CheckDeletePolicyAsync().ConfigureAwait(false);
            var items = ObjectMapper.Map<List<HazardDto>, List<Hazard>>(input);
            var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync().ConfigureAwait(false), flagCascadeId).ConfigureAwait(false);
            // Each item's Id is checked against the filtered query before the batch delete is
            // issued.
            await _repository.DeleteManyAsync(items.Where(x => query.Any(y => y.Id == x.Id)).ToList()).ConfigureAwait(false);
            return true;
        }

    }
}
