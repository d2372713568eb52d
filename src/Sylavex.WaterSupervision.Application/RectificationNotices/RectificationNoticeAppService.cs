/*
 * Serves rectification notices over HTTP. Reads pass through the cascade-ID filter in
 * CommonAppService and then an optional text filter before sorting and paging, and the select,
 * table and export views all reuse that one list query. Bulk import, insert, update and delete
 * check the matching permission first, and the update and delete lookups also run against the
 * cascade-filtered query. Section data is copied onto notices on demand, and the two exports build
 * tab-separated UTF-8 text files through one shared helper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Permissions;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.RectificationNotices.Dtos;
using Sylavex.WaterSupervision.Sections;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Tokenizer;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace Sylavex.WaterSupervision.RectificationNotices
{
    [Authorize(WaterSupervisionPermissions.RectificationNotice.Default)]

    public class RectificationNoticeAppService : CrudAppService<RectificationNotice, RectificationNoticeDto, Guid, GetInputDto, CreateUpdateRectificationNoticeDto, CreateUpdateRectificationNoticeDto>, IRectificationNoticeAppService
    {
        /// <summary>
        /// This is the same repository handed to the base class, kept typed so the bulk insert,
        /// update and delete calls and the raw queryable are available.
        /// </summary>
        private readonly IRectificationNoticeRepository _repository;
        private readonly IRepository<Project, Guid> _projectRepository;
        private readonly IRepository<Section, Guid> _sectionRepository;
        private readonly IRepository<Company, Guid> _companyRepository;
        private readonly IRepository<Contacter, Guid> _contacterRepository;
        /// <summary>
        /// Supplies FilterByCascadeIds, which narrows a query to the rows the current user may see;
        /// list, PutList and DeleteList all apply it before touching rows.
        /// </summary>
        private CommonAppService _commonAppService;

        #region 权限
        /// <summary>
        /// These policy names drive the permission checks of the inherited CRUD endpoints and of
        /// the Check*PolicyAsync calls in the bulk methods below.
        /// </summary>
        protected override string GetPolicyName { get; set; } = WaterSupervisionPermissions.RectificationNotice.Default;
        protected override string GetListPolicyName { get; set; } = WaterSupervisionPermissions.RectificationNotice.Default;
        protected override string CreatePolicyName { get; set; } = WaterSupervisionPermissions.RectificationNotice.Create;
        protected override string UpdatePolicyName { get; set; } = WaterSupervisionPermissions.RectificationNotice.Update;
        protected override string DeletePolicyName { get; set; } = WaterSupervisionPermissions.RectificationNotice.Delete;
        #endregion

        /// <summary>
        /// 根据用户级联关系获取能看到的数据
        /// </summary>
        private bool flagCascadeId = true;

        public RectificationNoticeAppService(
            IRepository<Company, Guid> companyRepository
            , IRepository<Contacter, Guid> contacterRepository
            , CommonAppService commonAppService
            , IRepository<Project, Guid> projectRepository
            , IRepository<Section, Guid> sectionRepository
            , IRectificationNoticeRepository repository) : base(repository)
        {
            this._repository = repository;
            this._projectRepository = projectRepository;
            this._sectionRepository = sectionRepository;
            this._companyRepository = companyRepository;
            this._contacterRepository = contacterRepository;
            this._commonAppService = commonAppService;
        }

        /// <summary>
        /// Filters are applied in a fixed order: cascade visibility, then text filter, then sort,
        /// count and page.
        /// </summary>
        public async override Task<PagedResultDto<RectificationNoticeDto>> GetListAsync(GetInputDto input)
        {
            var query = await _repository.GetQueryableAsync().ConfigureAwait(false);
            query = await _commonAppService.FilterByCascadeIds(query, flagCascadeId).ConfigureAwait(false);
            query = FilterByInputFilter(query, input.Filter);
            // Sorting is a dynamic LINQ string; a blank value is replaced by number descending,
            // and the replacement is written back into the caller's input object.
            if (input.Sorting.IsNullOrWhiteSpace()) input.Sorting = "RectificationNoticeNumber DESC";
            query = query.OrderBy(input.Sorting);
            // The count is taken before Skip/Take, so TotalCount is the full number of matches,
            // not the page size.
            var totalCount = query.Count();
            var items = query.Skip(input.SkipCount).Take(input.MaxResultCount).ToList();
            var itemDtos = ObjectMapper.Map<List<RectificationNotice>, List<RectificationNoticeDto>>(items);
            return new PagedResultDto<RectificationNoticeDto>(totalCount, itemDtos);
        }
        /// <summary>
        /// Reuses GetListAsync, so filtering, sorting and paging match the main list; only the
        /// mapped item shape differs.
        /// </summary>
        public async Task<PagedResultDto<RectificationNoticeSelectDto>> GetListSelectAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<RectificationNoticeDto>, List<RectificationNoticeSelectDto>>(result.Items.ToList());
            return new PagedResultDto<RectificationNoticeSelectDto>(result.TotalCount, itemDtos);
        }
        public async Task<PagedResultDto<RectificationNoticeTableDto>> GetListTableAsync(GetInputDto input)
        {
            var result = await GetListAsync(input).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<RectificationNoticeDto>, List<RectificationNoticeTableDto>>(result.Items.ToList());
            return new PagedResultDto<RectificationNoticeTableDto>(result.TotalCount, itemDtos);
        }
        /// <summary>
        /// A null or whitespace filter leaves the query untouched; otherwise the builder makes one
        /// predicate over the two listed properties, and the matching rule lives in
        /// LambdaExpressionBuilder.
        /// </summary>
        private static IQueryable<RectificationNotice> FilterByInputFilter(IQueryable<RectificationNotice> query, string? inputFilter)
        {
            if (string.IsNullOrWhiteSpace(inputFilter)) return query;
            //自定义过滤
            string[] propNames = {
                        "RectificationNoticeNumber",
                        "RectificationNoticeName"
                    };
            var expression = LambdaExpressionBuilder.GetCommonFilterExpression<RectificationNotice>(propNames, inputFilter);

            query = query.Where(expression);

            return query;
        }

        /// <summary>
        /// Requires create permission. The library parses the upload for this module and model, and
        /// OfType drops any parsed object that is not a create DTO. Rows are inserted only when at
        /// least one DTO remains, and the returned count equals the number of DTOs parsed.
        /// </summary>
        public async Task<PagedResultDto<RectificationNoticeDto>> ImportDataFromUploadTxt(IFormFile input)
        {
            await CheckCreatePolicyAsync().ConfigureAwait(false);
            var moduleName = "WaterSupervision";
            var modelName = "RectificationNotice";

            var itemDtos = SylavexClassLibrary.ImportDataFromUploadTxt(input, moduleName, modelName).OfType<CreateUpdateRectificationNoticeDto>().ToList();

            var flagDebug = true;//保存数据库测试指示变量
            if (flagDebug && itemDtos.Count > 0)
            {
                await _repository.InsertManyAsync(ObjectMapper.Map<List<CreateUpdateRectificationNoticeDto>, List<RectificationNotice>>(itemDtos)).ConfigureAwait(false);
            }
            //字段转换，对不同的name变成同一名称，如数据库与相应
            var newlist = ObjectMapper.Map<List<CreateUpdateRectificationNoticeDto>, List<RectificationNoticeDto>>(itemDtos);
            return new PagedResultDto<RectificationNoticeDto>(newlist.Count(), newlist);
        }

        /// <summary>
        /// 使用后台调用接口批量刷新
        /// </summary>
        /// <returns></returns>
        public async Task<bool> RefreshAllAsync()
        {
            // Loads every notice with no cascade filter, refreshes each one from its section and
            // saves them in one update call; it returns true even when no section matched.
            var items = (await _repository.GetQueryableAsync().ConfigureAwait(false)).ToList();
            var sections = await _sectionRepository.GetQueryableAsync().ConfigureAwait(false);
            // Sections stay a queryable, so each notice triggers its own one or two lookups inside
            // RefreshFromSection.
            items.ForEach(item => RefreshFromSection(item, sections));
            await _repository.UpdateManyAsync(items).ConfigureAwait(false);
            return true;
        }
        /// <summary>
        /// 导出整改通知单：GetListAsync按输入过滤（不分页）给出的、下发日期在起止日期内的通知单
        /// </summary>
        public async Task<FileResult> GetExportFile(GetInputDto input, DateTime? startDate = null, DateTime? endDate = null)
        {
            // An omitted start falls back to a fixed earliest date, and an omitted end falls back
            // to the current local time.
            startDate ??= new DateTime(2022, 6, 1);
            endDate ??= DateTime.Now;
            // Paging is overridden so GetListAsync returns every row that passes the cascade and
            // text filters; the date range is then applied in memory.
            input.SkipCount = 0;
            input.MaxResultCount = int.MaxValue;
            var items = (await GetListAsync(input).ConfigureAwait(false)).Items.Where(x => x.RectificationNoticeDate >= startDate && x.RectificationNoticeDate <= endDate);
            // The columns are all public DTO properties found by reflection, and each row's values
            // are read in that same property order, so the header and the cells line up.
            var props = typeof(RectificationNoticeDto).GetProperties();
            return ExportTxt("整改通知单", props.Select(p => p.Name), items.Select(x => props.Select(p => p.GetValue(x))));
        }
        /// <summary>
        /// 导出分类统计：起止日期内的整改通知单按单位（WaterSupervisionConsts.DictSubordinate）计数
        /// </summary>
        public async Task<FileResult> GetExportClassification(DateTime? startDate = null, DateTime? endDate = null)
        {
            startDate ??= new DateTime(2022, 6, 1);
            endDate ??= DateTime.Now;
            // Unlike the detail export, this reads the repository directly, so no cascade filter
            // applies; the date range is part of the database query.
            var items = await _repository.GetListAsync(x => x.RectificationNoticeDate >= startDate && x.RectificationNoticeDate <= endDate).ConfigureAwait(false);
            var sections = await _sectionRepository.GetListAsync().ConfigureAwait(false);
            // Each notice is counted under the unit of its section. A notice whose section is
            // missing or unresolved is counted under a blank key.
            var counts = items.GroupBy(x => SubordinateOf(sections.FirstOrDefault(s => s.Id == x.SectionID)) ?? "").ToDictionary(g => g.Key, g => g.Count());
            // Adds the counts of dictionary entries whose value lies strictly between from and to;
            // entries with no notices add 0.
            int Sum(int from, int to) => WaterSupervisionConsts.DictSubordinate.Where(d => d.Value > from && d.Value < to).Sum(d => counts.GetValueOrDefault(d.Key));
            // Entries valued 100, 200 or 300 become subtotals. For example, with A=101 holding 3
            // notices and B=201 holding 2, the 100 row shows 3, the 200 row shows 2 and the 300
            // row shows 5.
            var rows = WaterSupervisionConsts.DictSubordinate.Select(d => new object[] { d.Key,
                d.Value == 100 ? Sum(100, 200) : d.Value == 200 ? Sum(200, 300) : d.Value == 300 ? Sum(100, 300) : counts.GetValueOrDefault(d.Key) });
            return ExportTxt("整改通知单分类统计", new[] { "单位", "整改通知单数" }, rows);
        }
        /// <summary>
        /// Loads by id through GetAsync, which throws when the id is absent, and skips the cascade
        /// filter.
        /// </summary>
        public async Task<bool> Refresh(Guid id)
        {
            var item = await _repository.GetAsync(id).ConfigureAwait(false);
            RefreshFromSection(item, await _sectionRepository.GetQueryableAsync().ConfigureAwait(false));
            await _repository.UpdateAsync(item).ConfigureAwait(false);
            return true;
        }
        /// <summary>
        /// 按标段（SectionID，否则有标段编号时按编号）刷新标段主键、编号、简称与级联编号
        /// </summary>
        private static void RefreshFromSection(RectificationNotice item, IQueryable<Section> sections)
        {
            // SectionID is tried first; the SectionNumber fallback runs only for a non-blank
            // number, and with no match the notice is left unchanged.
            var section = sections.FirstOrDefault(x => x.Id == item.SectionID) ?? (item.SectionNumber.IsNullOrWhiteSpace() ? null : sections.FirstOrDefault(x => x.SectionNumber == item.SectionNumber));
            if (section == null) return;
            item.SectionID = section.Id;
            item.SectionNumber = section.SectionNumber;
            item.FullSectionNameShort = section.FullSectionNameShort;
            item.CascadeId = section.CascadeId;
        }
        /// <summary>
        /// 标段所属单位：市管标段按业主单位，区管标段按所在区
        /// </summary>
        private static string? SubordinateOf(Section? section)
        {
            if (section == null) return null;
            // A non-city section uses its short management value as the unit only when that value
            // is a key with a number strictly between 200 and 300; otherwise it falls into "区其它".
            // A null value is looked up as a blank key.
            if (section.WaterManagementInformationShort != "市")
                return WaterSupervisionConsts.DictSubordinate.TryGetValue(section.WaterManagementInformationShort ?? "", out var district) && district > 200 && district < 300 ? section.WaterManagementInformationShort : "区其它";
            // The owner is the text before the first "/", so "X/Y" gives "X"; missing owner
            // information gives a blank owner.
            var owner = section.OwnerCompanyInformation?.Split("/")[0] ?? "";
            if (WaterSupervisionConsts.DictSubordinate.TryGetValue(owner, out var number) && number > 100 && number < 200) return owner;
            // An owner not itself listed with a number between 100 and 200 is mapped through
            // DictCompany, and "市其它" is the fallback.
            return WaterSupervisionConsts.DictCompany.TryGetValue(owner, out var unit) ? unit : "市其它";
        }
        /// <summary>
        /// 导出文件：制表符分隔的文本，首行为列名
        /// </summary>
        private static FileResult ExportTxt(string name, IEnumerable<string> header, IEnumerable<IEnumerable<object?>> rows)
        {
            // DateTime cells use a fixed yyyy-MM-dd HH:mm:ss format, null cells become empty, and
            // other values use ToString.
            var lines = rows.Select(r => string.Join("\t", r.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : v?.ToString())));
            var text = string.Join("\r\n", lines.Prepend(string.Join("\t", header)));
            // The UTF-8 preamble is prepended to the bytes so that text readers recognise the
            // encoding.
            return new FileContentResult(System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(text)).ToArray(), "text/plain; charset=utf-8") { FileDownloadName = name + ".txt" };
        }
        /// <summary>
        /// Requires create permission; it inserts every mapped entity and returns DTOs mapped back
        /// from those same entities.
        /// </summary>
        public async Task<PagedResultDto<RectificationNoticeDto>> PostList(List<CreateUpdateRectificationNoticeDto> input)
        {
            await CheckCreatePolicyAsync().ConfigureAwait(false);
            var items = ObjectMapper.Map<List<CreateUpdateRectificationNoticeDto>, List<RectificationNotice>>(input);
            await _repository.InsertManyAsync(items).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<RectificationNotice>, List<RectificationNoticeDto>>(items);
            return new PagedResultDto<RectificationNoticeDto>(itemDtos.Count, itemDtos);
        }
        /// <summary>
        /// Dtos carry the new values. Props names the fields to copy, and null means a full
        /// mapping. FlagGuid picks matching by Id rather than by notice number.
        /// </summary>
        public class PutListDto
        {
            public List<RectificationNoticeDto> Dtos { get; set; }
            public string[]? Props { get; set; }
            public bool FlagGuid { get; set; }
        }
        /// <summary>
        /// Requires update permission, and only notices visible through the cascade filter can be
        /// matched and changed.
        /// </summary>
        public async Task<PagedResultDto<RectificationNoticeDto>> PutList(PutListDto input)
        {
            await CheckUpdatePolicyAsync().ConfigureAwait(false);
            var changeProps = input.Props;
            var dtos = input.Dtos;
            var changeList = new List<RectificationNotice>();
            var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync().ConfigureAwait(false), flagCascadeId).ConfigureAwait(false);
            if (changeProps != null)
            {
                var type = typeof(RectificationNotice);
                var dtotype = typeof(RectificationNoticeDto);
                foreach (var item in dtos)
                {
                    RectificationNotice? select = null;
                    // The first visible notice with the same Id, or with the same notice number,
                    // is taken as the target.
                    if (input.FlagGuid)
                        select = query.FirstOrDefault(x => x.Id == item.Id);
                    else
                        select = query.FirstOrDefault(x => x.RectificationNoticeNumber == item.RectificationNoticeNumber);
                    if (select != null)
                    {
                        changeList.Add(select);
                        foreach (var prop in changeProps)
                        {
                            var propinfo = type.GetProperty(prop);
                            var dtopropinfo = dtotype.GetProperty(prop);
                            // Names missing on either the entity or the DTO are skipped silently;
                            // values are copied as-is, so reflection throws when the property
                            // types differ.
                            if (propinfo != null && dtopropinfo != null)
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
                foreach (var dto in dtos)
                {
                    // The full-mapping branch always matches by Id, whatever FlagGuid says.
                    var change = query.FirstOrDefault(x => x.Id == dto.Id);
                    if (change != null)
                    {
                        ObjectMapper.Map(dto, change);
                        changeList.Add(change);
                    }
                }
            }

            // Only matched notices are saved and returned, so the result count can be lower than
            // the number of input DTOs.
            await _repository.UpdateManyAsync(changeList).ConfigureAwait(false);
            var itemDtos = ObjectMapper.Map<List<RectificationNotice>, List<RectificationNoticeDto>>(changeList);
            return new PagedResultDto<RectificationNoticeDto>(itemDtos.Count, itemDtos);
        }
        /// <summary>
        /// Requires delete permission. It deletes the mapped entities whose Id exists in the
        /// visible query and returns true even when none matched.
        /// </summary>
        public async Task<bool> DeleteList(List<RectificationNoticeDto> input)
        {
            await CheckDeletePolicyAsync().ConfigureAwait(false);
            var items = ObjectMapper.Map<List<RectificationNoticeDto>, List<RectificationNotice>>(input);
            var query = await _commonAppService.FilterByCascadeIds(await _repository.GetQueryableAsync().ConfigureAwait(false), flagCascadeId).ConfigureAwait(false);
            await _repository.DeleteManyAsync(items.Where(x => query.Any(y => y.Id == x.Id)).ToList()).ConfigureAwait(false);
            return true;
        }
    }
}
