/*
 * Serves supervision records through ABP's generic CRUD service and adds a filtered paged list,
 * bulk insert, bulk update, bulk delete, a text-file import and a per-topic summary report. The
 * list and bulk update and delete paths first pass the repository queryable through
 * CommonAppService.FilterByCascadeIds with flagCascadeId, so they only see or change rows that
 * filter lets through. The select and table list variants call GetListAsync and only remap its
 * items. The import and PostList write their mapped input directly, with the import taking each
 * row's section from a section number carried in Remarks. The report joins records in a date
 * window to their sections and counts them per topic.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Hazards;
using Sylavex.WaterSupervision.IsjProjectWhiteListReports;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.Supervisions.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.Text.Json;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.Supervisions
{
    /// <summary>
    /// Any call into the class needs the base permission. Create, update and delete need the
    /// narrower names below, which CrudAppService checks in its own methods and the bulk methods
    /// here check explicitly.
    /// </summary>
    [Authorize("WaterSupervision.Supervision")]
    public class SupervisionAppService : CrudAppService<Supervision, SupervisionDto, Guid, GetInputDto, CreateUpdateSupervisionDto, CreateUpdateSupervisionDto>, ISupervisionAppService
    {
        /// <summary>
        /// Reading and listing use the base permission, so any caller admitted by the class
        /// attribute can read.
        /// </summary>
        protected override string GetPolicyName { get; set; } = "WaterSupervision.Supervision";
        protected override string GetListPolicyName { get; set; } = "WaterSupervision.Supervision";
        protected override string CreatePolicyName { get; set; } = "WaterSupervision.Supervision.Create";
        protected override string UpdatePolicyName { get; set; } = "WaterSupervision.Supervision.Update";
        protected override string DeletePolicyName { get; set; } = "WaterSupervision.Supervision.Delete";

        /// <summary>
        /// The same instance is also passed to the base class; this typed copy is used by the
        /// custom methods.
        /// </summary>
        private readonly ISupervisionRepository _repository;
        private readonly IRepository<Project, Guid> _projectRepository;
        private readonly IRepository<Section, Guid> _sectionRepository;
        private readonly IRepository<Company, Guid> _companyRepository;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        private readonly IRepository<Hazard, Guid> _hazardRepository;
        private readonly IRepository<IsjProjectWhiteListReport, Guid> _isjProjectWhiteListReport;
        private CommonAppService _commonAppService;
        /// <summary>
        /// Passed to FilterByCascadeIds in every filtered read and bulk change; what it toggles is
        /// decided inside CommonAppService.
        /// </summary>
        private bool flagCascadeId = true;
        public SupervisionAppService(IRepository<Company, Guid> companyRepository, IRepository<Contacter, Guid> contacterRepository,
            CommonAppService commonAppService,
            IRepository<Project, Guid> projectRepository,
            IRepository<Section, Guid> sectionRepository,
            IRepository<Hazard, Guid> hazardRepository,
            ISupervisionRepository repository) : base(repository)
        {
            _repository = repository;
            _projectRepository = projectRepository;
            _sectionRepository = sectionRepository;
            _companyRepository = companyRepository;
            _contacterRepository = contacterRepository;
            _hazardRepository = hazardRepository;
            _commonAppService = commonAppService;
        }

        /// <summary>
        /// Composes one database query in this order: cascade filter, free-text filter, the
        /// optional SelectTypes filters, then sorting, counting and paging, and maps only the final
        /// page.
        /// </summary>
        public override async Task<PagedResultDto<SupervisionDto>> GetListAsync(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync();
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId);
            query = FilterByInputFilter(query, input.Filter);
            SelectTypesDto selectTypesDto = new SelectTypesDto();
            // SelectTypes is a JSON object matching SelectTypesDto; JsonSerializer matches
            // property names case-sensitively by default and ignores unknown ones, so a misspelled
            // key simply adds no filter. Malformed JSON throws JsonException.
            if (!string.IsNullOrWhiteSpace(input.SelectTypes))
                selectTypesDto = JsonSerializer.Deserialize<SelectTypesDto>(input.SelectTypes);
            if (selectTypesDto.SectionID.HasValue)
                query = query.Where(x => x.SectionID == selectTypesDto.SectionID);
            if (!string.IsNullOrWhiteSpace(selectTypesDto.SupervisionTopic))
                query = query.Where(x => x.SupervisionTopic == selectTypesDto.SupervisionTopic);
            if (!string.IsNullOrWhiteSpace(selectTypesDto.SupervisionType))
                query = query.Where(x => x.SupervisionType == selectTypesDto.SupervisionType);
            if (!string.IsNullOrWhiteSpace(selectTypesDto.SupervisionLevel))
                query = query.Where(x => x.SupervisionLevel == selectTypesDto.SupervisionLevel);
            if (!string.IsNullOrWhiteSpace(selectTypesDto.DutyStatus))
            {
                // Only this one literal status selects rows with FlagDuty set; any other non-blank
                // value selects rows without it.
                if (selectTypesDto.DutyStatus == "已记录")
                    query = query.Where(x => x.FlagDuty);
                else
                    query = query.Where(x => !x.FlagDuty);
            }
            // Sorting is a Dynamic LINQ string such as "SupervisionDate ASC"; a blank value falls
            // back to highest number first, and an unknown property name makes OrderBy throw.
            if (input.Sorting.IsNullOrWhiteSpace()) input.Sorting = "SupervisionNumber DESC";
            query = query.OrderBy(input.Sorting);
            // Counted after every filter but before Skip and Take, so TotalCount is the full
            // filtered size: 53 matches with SkipCount 40 and MaxResultCount 20 give TotalCount 53
            // and 13 items.
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();

            var itemDtos = ObjectMapper.Map<List<Supervision>, List<SupervisionDto>>(items);

            return new PagedResultDto<SupervisionDto>(totalCount, itemDtos);
        }
        public async Task<PagedResultDto<SupervisionSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            var result = await GetListAsync(input);
            // The cast holds because GetListAsync builds its result from the List returned by
            // ObjectMapper; if GetListAsync handed back another list type, this line would throw
            // InvalidCastException.
            var itemDtos = ObjectMapper.Map<List<SupervisionDto>, List<SupervisionSelectDto>>((List<SupervisionDto>)result.Items);
            return new PagedResultDto<SupervisionSelectDto>(result.TotalCount, itemDtos);
        }

        public async Task<PagedResultDto<SupervisionTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input);
            var itemDtos = ObjectMapper.Map<List<SupervisionDto>, List<SupervisionTableDto>>((List<SupervisionDto>)result.Items);
            return new PagedResultDto<SupervisionTableDto>(result.TotalCount, itemDtos);
        }

        /// <summary>
        /// Shape of the SelectTypes JSON; a null or blank property leaves that column unfiltered.
        /// </summary>
        private class SelectTypesDto
        {
            public string SupervisionLevel { get; set; }
            public string SupervisionTopic { get; set; }
            public string SupervisionType { get; set; }
            public Guid? SectionID { get; set; }
            public string DutyStatus { get; set; }
        }


        /// <summary>
        /// A blank filter returns the query unchanged; otherwise LambdaExpressionBuilder builds one
        /// predicate over the four property names given, and how the term is matched is decided in
        /// that builder.
        /// </summary>
        private static IQueryable<Supervision> FilterByInputFilter(IQueryable<Supervision> query, string inputFilter)
        {
            if (string.IsNullOrWhiteSpace(inputFilter))
                return query;
            else
            {
                string[] orArray = new string[] { "SectionID", "FullSectionNameShort", "SupervisionNumber", "SupervisionTopic" };
                Expression<Func<Supervision, bool>> lambda = LambdaExpressionBuilder.GetCommonFilterExpression<Supervision>(orArray, inputFilter);
                query = query.Where(lambda);
                return query;
            }
        }

        /// <summary>
        /// Rows whose topic equals the literal get that value moved into SupervisionType and their
        /// topic cleared. The method returns true in every case that does not throw.
        /// </summary>
        public async Task<bool> RefreshAllAsync()
        {
            var query = await _repository.GetQueryableAsync();
            var items = query.Where(x => x.SupervisionTopic == "上级检查").ToList();
            foreach (var item in items)
            {
                item.SupervisionType = item.SupervisionTopic;
                item.SupervisionTopic = "";
            }
            var hazardList = await _hazardRepository.GetListAsync();
            bool flagUpdate = false;
            if (flagUpdate)
            {
                foreach (var item in items)
                {
                    item.HazardSum = hazardList.Where(x => x.SupervisionID == item.Id).Count();
                    item.HazardImmediateReformSum = hazardList.Where(x => x.SupervisionID == item.Id && x.RectificationNoticeType == "立行立改").Count();
                    item.HazardLimitReformSum = hazardList.Where(x => x.SupervisionID == item.Id && x.RectificationNoticeType != "立行立改").Count();
                    item.ReplySum = hazardList.Where(x => x.SupervisionID == item.Id && x.RectificationNoticeType != "立行立改" && x.FlagClose).Count();
                }
                await _repository.UpdateManyAsync(items);
            }
            return true;
        }

        /// <summary>
        /// Needs the create permission, parses the uploaded text file into rows, attaches sections,
        /// inserts the rows and returns them.
        /// </summary>
        public async Task<PagedResultDto<SupervisionDto>> ImportDataFromUploadTxt(IFormFile input)
        {
            await CheckCreatePolicyAsync();
            var moduleName = "WaterSupervision";
            var modelName = "Supervision";

            // OfType keeps only items the parser produced as CreateUpdateSupervisionDto and drops
            // any others without error.
            var list = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateSupervisionDto>().ToList();
            // All sections are loaded once, so each row's section lookup below runs in memory.
            var sectionList = (await _sectionRepository.GetListAsync()).ToList();


            bool flagDebugImport = true;
            if (flagDebugImport && list.Count > 0)
            {
                foreach (var item in list)
                {
                    // Remarks carries a section number. When it matches, for example Remarks
                    // "S-03" and a section whose SectionNumber is "S-03", the row takes that
                    // section's Id, short name and CascadeId and its Remarks is cleared. A row
                    // with no match keeps its Remarks and is inserted without a section.
                    var section = sectionList.Where(x => x.SectionNumber == item.Remarks).FirstOrDefault();
                    if (section != null)
                    {
                        item.SectionID = section.Id;
                        item.FullSectionNameShort = section.FullSectionNameShort;
                        item.Remarks = null;
                        item.CascadeId = section.CascadeId;
                    }
                }
                // All rows go in one InsertManyAsync call; an empty file skips the insert through
                // the Count check above.
                await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateSupervisionDto>, List<Supervision>>(list));
            }

            bool flagChange = false;
            if (flagChange)
            {
                var changeList = new List<Supervision>();
                var queryList = await _repository.GetListAsync();
                foreach (var item in list)
                {
                    var select = queryList.Where(x => x.SupervisionNumber == item.SupervisionNumber).FirstOrDefault();
                    if (select != null)
                    {
                        select.SupervisionTopic = item.SupervisionTopic;
                        select.SupervisionSubTopic = item.SupervisionSubTopic;
                        changeList.Add(select);
                    }
                }
                await _repository.UpdateManyAsync(changeList);
            }

            bool flagSection = false;
            if (flagSection)
            {
                var changeList = new List<Supervision>();
                var queryList = await _repository.GetListAsync();
                foreach (var item in list)
                {
                    var select = queryList.Where(x => x.SupervisionNumber == item.SupervisionNumber).FirstOrDefault();
                    if (select != null)
                    {
                        var section = sectionList.Where(x => x.SectionNumber == item.Remarks).FirstOrDefault();
                        if (section != null)
                        {
                            select.SectionID = section.Id;
                            select.FullSectionNameShort = section.FullSectionNameShort;
                            select.CascadeId = section.CascadeId;
                            changeList.Add(select);
                        }
                    }
                }
                await _repository.UpdateManyAsync(changeList);
            }


            // The result is mapped from the parsed rows, not from the inserted entities, and
            // TotalCount equals the number of rows.
            var itemDtos = ObjectMapper.Map<List<CreateUpdateSupervisionDto>, List<SupervisionDto>>(list);
            return new PagedResultDto<SupervisionDto>(itemDtos.Count(), itemDtos);
        }

        /// <summary>
        /// Builds the topic summary table plus the column headers for the front end.
        /// </summary>
        public async Task<object> GetClassificationsAsync(DateTime? startDate = null, DateTime? endDate = null)
        {
            // A missing start falls back to a fixed start date and a missing end to the current
            // local time. Both bounds are inclusive in the query below.
            if (!startDate.HasValue)
            {
                startDate = new DateTime(2022, 6, 1);
            }

            if (!endDate.HasValue)
            {
                endDate = DateTime.Now;
            }
            var items = await _repository.GetListAsync(x => x.SupervisionDate >= startDate && x.SupervisionDate <= endDate);
            var itemDtos = ObjectMapper.Map<List<Supervision>, List<SupervisionDto>>(items);

            // Only sections referenced by the window's records are loaded for the join.
            var ids = items.Select(x => x.SectionID);
            var sectionList = await _sectionRepository.GetListAsync(x => ids.Contains(x.Id));

            bool flagSubTopic = true;
            if (flagSubTopic)
            {
                // A sub-topic is appended with a dash, so topic "A" with sub-topic "B" is grouped
                // as "A-B"; a blank sub-topic leaves the plain topic.
                foreach (var item in itemDtos)
                {
                    if (!string.IsNullOrWhiteSpace(item.SupervisionSubTopic))
                        item.SupervisionTopic += $"-{item.SupervisionSubTopic}";
                }
            }


            // GroupJoin followed by SelectMany with DefaultIfEmpty is a left outer join. A record
            // whose SectionID is null or matches no loaded section still yields one row, with an
            // empty short name. The cast to Guid? lets section ids compare with the nullable
            // SectionID.
            var result = itemDtos.GroupJoin(
            sectionList,
            item => item.SectionID,
            section => (Guid?)section.Id,
            (item, bgp) => new { item = item, bgp = bgp }
            ).SelectMany(
            a => a.bgp.DefaultIfEmpty(),
            (a, b) => new { a.item.SupervisionNumber, a.item.SupervisionTopic, WaterManagementInformationShort = b?.WaterManagementInformationShort ?? string.Empty }
            );

            // One group per combined topic string, including an empty or null topic when records
            // have one.
            var resultGroup = result.GroupBy(sg => sg.SupervisionTopic);


            var reportDtos = new List<ReportSupervisionDto>();
            var report = new ReportSupervisionDto();
            // Accumulates column totals and is appended as the last row with no topic set. For
            // example, topics with 5 records (2 bureau) and 3 records (1 bureau) give rows 5/2/3
            // and 3/1/2 and a total row of 8/3/5.
            var reportsum = new ReportSupervisionDto();
            foreach (var topic in resultGroup)
            {
                report = new ReportSupervisionDto();
                report.SupervisionTopic = topic.Key;
                report.SupervisionSum = topic.Count();
                // BureauSum counts rows whose section short name equals the single literal.
                // DistrictSum is the remainder, so records without a section are counted as
                // district.
                report.BureauSum = topic.Where(x => x.WaterManagementInformationShort == "市").Count();
                report.DistrictSum = report.SupervisionSum - report.BureauSum;
                reportDtos.Add(report);
                reportsum.SupervisionSum += report.SupervisionSum;
                reportsum.BureauSum += report.BureauSum;
                reportsum.DistrictSum += report.DistrictSum;
            }
            reportDtos.Add(reportsum);
            var headers = new List<Header>();
            // The first header is the row-number column. Then each entry of
            // WaterSupervisionConsts.DictSupervisionType adds one column, using the key as its
            // title and the camel-cased value as the row field it reads.
            headers.Add(new Header() { title = "序号", value = nameof(ReportSupervisionDto.ReportNumber).ToCamelCase() });

            foreach (var dict in WaterSupervisionConsts.DictSupervisionType)
            {
                var header = new Header();
                header.title = dict.Key;
                header.value = dict.Value.ToCamelCase();
                headers.Add(header);
            }
            // Returned as an anonymous object, so the response shape is just these two properties.
            return new
            {
                Headers = headers,
                Rows = reportDtos
            };
        }

        /// <summary>
        /// Needs the create permission and inserts all rows in one call. The result is mapped from
        /// the entities after InsertManyAsync, so it reflects them as inserted.
        /// </summary>
        public async Task<PagedResultDto<SupervisionDto>> PostList(List<CreateUpdateSupervisionDto> input)
        {
            await CheckCreatePolicyAsync();
            var items = ObjectMapper.Map<List<CreateUpdateSupervisionDto>, List<Supervision>>(input);
            await _repository.InsertManyAsync(items);
            var itemDtos = ObjectMapper.Map<List<Supervision>, List<SupervisionDto>>(items);
            return new PagedResultDto<SupervisionDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// Needs the update permission and runs in one of two modes chosen by Props. Only rows
        /// visible through the cascade filter can be matched; unmatched DTOs are skipped silently.
        /// </summary>
        public async Task<PagedResultDto<SupervisionDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync();
            var dtos = input.Dtos;
            var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync(), flagCascadeId);
            var changeList = new List<Supervision>();
            // With Props set, only the named properties are copied, by reflection. A name is
            // applied only if it exists on Supervision, SupervisionDto and
            // CreateUpdateSupervisionDto; names are case-sensitive, and any other name is ignored.
            if (input.Props != null)
            {
                var type = typeof(Supervision);
                var dtotype = typeof(SupervisionDto);
                foreach (var item in dtos)
                {
                    Supervision select;
                    // FlagGuid picks the match key. Matching by SupervisionNumber takes the first
                    // row with that number if several share it.
                    if (input.FlagGuid)
                        select = query.Where(x => x.Id == item.Id).FirstOrDefault();
                    else
                        select = query.Where(x => x.SupervisionNumber == item.SupervisionNumber).FirstOrDefault();
                    if (select != null)
                    {
                        // The row is added before the copy, so a matched row is saved and returned
                        // even when none of its Props apply.
                        changeList.Add(select);
                        foreach (var prop in input.Props)
                        {
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop);
                            if (propinfo != null && dtopropinfo != null && typeof(CreateUpdateSupervisionDto).GetProperty(prop) != null)
                            {
                                // PropertyInfo.SetValue throws ArgumentException if the DTO
                                // value's type cannot be assigned to the entity property.
                                var value = dtopropinfo.GetValue(item);
                                propinfo.SetValue(select, value);
                            }
                        }
                    }
                }
            }
            else
            {
                // Without Props, each DTO is matched by Id alone, ignoring FlagGuid, and mapped
                // onto the entity in full.
                foreach (var dto in dtos)
                {
                    var change = query.Where(x => x.Id == dto.Id).FirstOrDefault();
                    if (change != null)
                    {
                        ObjectMapper.Map<SupervisionDto, Supervision>(dto, change);
                        changeList.Add(change);
                    }
                }
            }
            // All changes go in one UpdateManyAsync call, and only matched rows are returned: 5
            // DTOs with 2 unmatched give TotalCount 3.
            await _repository.UpdateManyAsync(changeList);
            var itemDtos = ObjectMapper.Map<List<Supervision>, List<SupervisionDto>>(changeList);
            return new PagedResultDto<SupervisionDto>(itemDtos.Count(), itemDtos);
        }
        /// <summary>
        /// Needs the delete permission. DTOs are mapped to entities, and only those whose Id exists
        /// in the cascade-filtered query are deleted.
        /// </summary>
        public async Task<bool> DeleteList(List<SupervisionDto> input)
        {
            await CheckDeletePolicyAsync();
            var items = ObjectMapper.Map<List<SupervisionDto>, List<Supervision>>(input);
            var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync(), flagCascadeId);
            // query.Any runs once per input item, because the outer Where runs in memory.
            await _repository.DeleteManyAsync(items.Where(x => query.Any(y => y.Id == x.Id)).ToList());
            return true;
        }

        /// <summary>
        /// Request body for PutList. A null Props selects full mapping by Id, and FlagGuid is read
        /// only when Props is set.
        /// </summary>
        public class PutListDto
        {
            public List<SupervisionDto> Dtos { get; set; }
            public string[] Props { get; set; }
            public bool FlagGuid { get; set; }
        }

        /// <summary>
        /// Returns the numbers of all records in a fixed date window, joined by spaces with a
        /// trailing space. They are sorted as strings, so "10" comes before "9", and an empty
        /// window returns an empty string.
        /// </summary>
        private async Task<string> GetSupervisionNumber() //根据日期获取检查编号
        {
            var startDate = new DateTime(2024, 06, 27);
            var endDate = new DateTime(2025, 06, 26);

            var items = await _repository.GetListAsync(x => x.SupervisionDate >= startDate && x.SupervisionDate <= endDate);
            items = items.OrderBy(x => x.SupervisionNumber).ToList();
            var number = "";
            foreach (var item in items)
            {
                number += item.SupervisionNumber + " ";
            }
            return number;
        }

    }
}
