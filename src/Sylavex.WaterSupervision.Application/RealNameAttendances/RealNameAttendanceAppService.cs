/*
 * Manages real-name attendance records: it filters, pages and maps them to DTOs, inserts them in
 * bulk, grades manager and supervisor attendance into warning colours, reads data from an external
 * attendance platform, and builds weekly per-section statistics. Queries start from the
 * repository's IQueryable, narrow it step by step and only run when counted or listed. Every DTO
 * passes through ConvertToDto, which fills a missing gender from the ID number. Platform calls all
 * go through PlatformUrl, which swaps the host for a configured base address, and SendAsync, which
 * uses one static HttpClient shared by every instance of the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.ClassLibrary;
using Sylavex.WaterSupervision.Commons;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.RealNameAttendances.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;

namespace Sylavex.WaterSupervision.RealNameAttendances;

[Authorize("WaterSupervision.RealNameAttendance")]
public partial class RealNameAttendanceAppService : CrudAppService<RealNameAttendance, RealNameAttendanceDto, Guid, GetInputDto, CreateUpdateRealNameAttendanceDto, CreateUpdateRealNameAttendanceDto>,
    IRealNameAttendanceAppService
{
    private readonly IRepository<RealNameAttendance, Guid> _repository;
    private readonly CommonAppService _commonAppService;
    private readonly IDistributedCache<IsjCookieDto> _isjCookieCache;
    /// <summary>
    /// Supplies the AttendancePlatform:NewBaseUrl and AttendancePlatform:OldBaseUrl values that
    /// PlatformUrl reads.
    /// </summary>
    private readonly IConfiguration _configuration;
    private bool flagCascadeId = false;
    // 标段服务（按需取得）
    private ISectionAppService _sectionAppService => ServiceProvider.GetRequiredService<ISectionAppService>();
    /// <summary>
    /// Each access builds a new wrapper and resolves ISectionAppService from the service provider
    /// again, so no section state is kept between calls.
    /// </summary>
    private SectionService _sectionService => new SectionService(_sectionAppService);

    public RealNameAttendanceAppService(IRepository<RealNameAttendance, Guid> repository,
        CommonAppService commonAppService, IDistributedCache<IsjCookieDto> isjCookieCache, IConfiguration configuration)
        : base(repository)
    {
        _repository = repository;
        _commonAppService = commonAppService;
        _isjCookieCache = isjCookieCache;
        _configuration = configuration;
    }

    /// <summary>
    /// Each filter that applies is combined with the others by AND, and the count is taken before
    /// sorting and paging, so TotalCount covers every match rather than just the returned page.
    /// </summary>
    public async Task<PagedResultDto<RealNameAttendanceDto>> GetPaginatedListAsync(GetInputDto input)
    {
        // 使用IQueryable
        IQueryable<RealNameAttendance> queryable = await Repository.GetQueryableAsync();

        // 别名处理
        if (input.Alias != null && input.Alias != Guid.Empty)
        {
            // Only a non-null, non-empty Alias restricts the results to one management platform.
            queryable = queryable.Where(r => r.ManagementPlatformId == input.Alias);
        }

        // 一般项查询
        if (input.FilterText != null && input.FilterText.Length > 0)
        {
            // A record matches if the text appears as a substring in any one of these three
            // fields.
            queryable = queryable.Where(r => r.PersonnelType.Contains(input.FilterText) || r.StaffNumber.Contains(input.FilterText) || r.Name.Contains(input.FilterText)
            );
        }

        if (input.Filter != null && input.Filter.Length > 0)
        {
            // Filter needs an exact PersonnelType match and can be combined with FilterText.
            queryable = queryable.Where(r => r.PersonnelType == input.Filter);
        }

        // 性别筛选
        if (input.GenderFilter)
        {
            // Applies only when GenderFilter is set, and then compares against Gender as given,
            // even when it is null.
            queryable = queryable.Where(r => r.Gender == input.Gender);
        }

        if (input.TimeRangeFilter)
        {
            // Both ends are inclusive, and the range is checked against CreationTime, not
            // PassDate.
            queryable = queryable.Where(r =>
                r.CreationTime >= input.BeginTime &&
                r.CreationTime <= input.EndTime
            );
        }

        // 数量
        var count = await AsyncExecuter.CountAsync(queryable);

        // 排序处理
        queryable = !string.IsNullOrEmpty(input.Sorting)
            ? queryable.OrderBy(input.Sorting)
            : queryable.OrderByDescending(x => x.MasterSlaveIndicator)
                .ThenBy(x => x.Gender)
                .ThenByDescending(x => x.CreationTime);

        // 查询处理
        queryable = queryable
            .PageBy(input.SkipCount, input.MaxResultCount).AsNoTracking();

        // Without a Sorting string, rows are ordered by MasterSlaveIndicator descending, then by
        // Gender, then newest first; a non-empty Sorting string is parsed by Dynamic LINQ instead.
        var items = await AsyncExecuter.ToListAsync(queryable);
        return new PagedResultDto<RealNameAttendanceDto>
        {
            TotalCount = count,
            Items = items.Select(ConvertToDto).ToList()
        };
    }

    /// <summary>
    /// ManagementPlatformId becomes a string, and gender is derived from the ID number only when
    /// the mapped value is null; an 18-digit ID whose 17th digit is 3 yields 男.
    /// </summary>
    protected RealNameAttendanceDto ConvertToDto(RealNameAttendance input)
    {
        var dto = ObjectMapper.Map<RealNameAttendance, RealNameAttendanceDto>(input);
        dto.ManagementPlatformId = input.ManagementPlatformId.ToString();
        dto.Gender ??= DateUtils.GetGenderFromRegex(dto.IdentityCardNumber);
        return dto;
    }

    /// <summary>
    /// Returns the query unchanged for null or blank text; otherwise LambdaExpressionBuilder builds
    /// the predicate from the six field names and the filter text.
    /// </summary>
    private static IQueryable<RealNameAttendance> FilterByInputFilter(IQueryable<RealNameAttendance> query, string inputFilter)
    {
        if (string.IsNullOrWhiteSpace(inputFilter))
            return query;
        var fields = new string[] {
            nameof(RealNameAttendance.UserName),
            nameof(RealNameAttendance.UserId),
            nameof(RealNameAttendance.PrjId),
            nameof(RealNameAttendance.IsjPrjId),
            nameof(RealNameAttendance.IsjProjectName),
            nameof(RealNameAttendance.WorkClassName),
        };
        return query.Where(LambdaExpressionBuilder.GetCommonFilterExpression<RealNameAttendance>(fields, inputFilter));
    }

    /// <summary>
    /// The DTOs are mapped from the same entity objects after InsertManyAsync, and TotalCount
    /// equals the number of items inserted.
    /// </summary>
    private async Task<PagedResultDto<RealNameAttendanceDto>> PostList(List<CreateUpdateRealNameAttendanceDto> input)
    {
        var items = ObjectMapper.Map<List<CreateUpdateRealNameAttendanceDto>, List<RealNameAttendance>>(input);
        await _repository.InsertManyAsync(items).ConfigureAwait(false);
        var itemDtos = ObjectMapper.Map<List<RealNameAttendance>, List<RealNameAttendanceDto>>(items);
        return new PagedResultDto<RealNameAttendanceDto>(itemDtos.Count, itemDtos);
    }

    private class SelectTypesDto
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
        public bool FlagAttendance { get; set; }
        public List<string> SectionStatus { get; set; }
        public List<string> WaterManagementInformationShort { get; set; }
    }

    public class PutListDto
    {
        public List<RealNameAttendanceDto> Dtos { get; set; }
        public string[] Props { get; set; }
        public bool FlagGuid { get; set; }
    }

    // ---- 预警规则：经理每月满勤24天，总监18天；按指定日（0为整月）折算应到天数，按缺勤天数定颜色 ----
    private static readonly string[] WarnColors = { "绿色", "蓝色", "黄色", "橙色", "红色" };

    private static string WarnColorOf(int days, int standard, int day)
    {
        // For a whole month (day 0) the full standard applies; otherwise the standard is prorated
        // over a 30-day month, rounded up and capped. For example, standard 24 and day 10 give
        // (240+29)/30 = 8, and day 31 gives 25, capped to 24.
        var need = day == 0 ? standard : Math.Min(standard, (standard * day + 29) / 30);
        var lack = need - days;
        // The shortfall sets the colour: 0 or less is 绿色, 1–2 蓝色, 3–4 黄色, 5–6 橙色, more is 红色. With
        // 8 days needed and 5 present, the shortfall is 3, which gives 黄色.
        return lack <= 0 ? "绿色" : lack <= 2 ? "蓝色" : lack <= 4 ? "黄色" : lack <= 6 ? "橙色" : "红色";
    }

    // 出勤天数：至指定日（0为整月）有出勤的日期数，同日只计一次
    private static int PresentDays(IEnumerable<RealNameAttendance> rows, int day)
        => rows.Where(x => x.FlagAttendance && (day == 0 || x.PassDate.Day <= day)).Select(x => x.PassDate.Date).Distinct().Count();

    /// <summary>
    /// Managers are graded against 24 days, counting distinct dates with attendance in the given
    /// rows.
    /// </summary>
    private static string WarnAttendance(List<RealNameAttendance> list, int day) => WarnColorOf(PresentDays(list, day), 24, day);

    /// <summary>
    /// Supervisors are graded against 18 days, using a day count the caller has already summed; for
    /// a whole month, 15 days gives a shortfall of 3, which is 黄色.
    /// </summary>
    private static string SupervisorWarnAttendance(int sum, int day) => WarnColorOf(sum, 18, day);

    // 取两者中较差的颜色
    private static string GetWarnColor(string colorA, string colorB)
    {
        // A colour not in WarnColors, including null, ranks as the worst, so it produces 红色.
        int Rank(string c) => Array.IndexOf(WarnColors, c) < 0 ? WarnColors.Length - 1 : Array.IndexOf(WarnColors, c);
        // The higher rank wins; 蓝色 and 橙色 give 橙色.
        return WarnColors[Math.Max(Rank(colorA), Rank(colorB))];
    }

    private static void CalWarn(ReportDictRealNameAttendanceDto report, RealNameAttendanceTableDto item)
    {
        // Each recognised colour increments its own counter; any other value, including null, is
        // counted nowhere.
        switch (item.WarnProject)
        {
            case "绿色": report.Green++; break;
            case "蓝色": report.Blue++; break;
            case "黄色": report.Yellow++; break;
            case "橙色": report.Orange++; break;
            case "红色": report.Red++; break;
        }
    }

    // ---- 实名制考勤平台：地址取自配置 AttendancePlatform:NewBaseUrl / OldBaseUrl，保留代码中的路径与参数 ----
    private static readonly HttpClient _httpClient = new HttpClient();

    private string PlatformUrl(string url, string key)
    {
        var uri = new Uri(url);
        return _configuration[$"AttendancePlatform:{key}"].TrimEnd('/') + uri.PathAndQuery;
    }

    private async Task<string> SendAsync(HttpRequestMessage request, string token)
    {
        // The token is sent verbatim as the Cookie header, and only when it is non-empty.
        if (!string.IsNullOrEmpty(token))
            request.Headers.Add("Cookie", token);
        // The body is read and returned whatever the response status code is.
        var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Used for calls to the new platform that carry a cookie.
    /// </summary>
    private Task<string> GetRequestAsync(string url, string token)
        => SendAsync(new HttpRequestMessage(HttpMethod.Get, PlatformUrl(url, "NewBaseUrl")), token);

    /// <summary>
    /// The body object is serialized with System.Text.Json default settings.
    /// </summary>
    private Task<string> PostRequestAsync(string url, object body, string token)
        => SendAsync(new HttpRequestMessage(HttpMethod.Post, PlatformUrl(url, "NewBaseUrl"))
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        }, token);

    /// <summary>
    /// Sends an already-serialized JSON string as is, without a cookie.
    /// </summary>
    private Task<string> PostRequestRealNameAsync(string url, string body)
        => SendAsync(new HttpRequestMessage(HttpMethod.Post, PlatformUrl(url, "NewBaseUrl"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        }, null);

    private static string GetMemberFromStr(string json, string name)
    {
        // Invalid JSON makes Parse throw, and a root that is not an object makes TryGetProperty
        // throw.
        using var document = JsonDocument.Parse(json);
        // Returns the raw JSON text of a top-level property, or null when that property is absent.
        return document.RootElement.TryGetProperty(name, out var value) ? value.GetRawText() : null;
    }

    private static string GetDataFromStr(string json) => GetMemberFromStr(json, "data");

    private static string GetRowsFromStr(string json) => GetMemberFromStr(json, "rows");

    // 旧考勤系统：项目经理、项目总监、每日考勤
    private async Task<List<T>> GetOldRowsAsync<T>(HttpMethod method, string path, object body = null)
    {
        var request = new HttpRequestMessage(method, PlatformUrl("http://old" + path, "OldBaseUrl"));
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var rows = GetRowsFromStr(await SendAsync(request, null).ConfigureAwait(false));
        // A response without rows yields an empty list; deserialization is case-sensitive by
        // default, so JSON names must match the members of T exactly.
        return rows == null ? new List<T>() : JsonSerializer.Deserialize<List<T>>(rows);
    }

    /// <summary>
    /// Requests only the first page of up to 100 rows; a null prjId is sent as an empty value.
    /// </summary>
    private Task<List<UserInform>> GetProjectManagerInform(string prjId)
        => GetOldRowsAsync<UserInform>(HttpMethod.Get, $"/attendance/managers?prjId={Uri.EscapeDataString(prjId ?? "")}&page=1&rows=100");

    private Task<List<UserInform>> GetProjectSupervisorInform(string prjId)
        => GetOldRowsAsync<UserInform>(HttpMethod.Get, $"/attendance/directors?prjId={Uri.EscapeDataString(prjId ?? "")}&page=1&rows=100");

    private static AttendanceParam MonthParam(string prjId, string userId, int month, int year, int day)
    {
        var first = new DateTime(year, month, 1);
        // A day of 0 means the last day of the month, so year 2024, month 2, day 0 covers
        // 2024-02-01 to 2024-02-29; a day beyond the month throws.
        var last = day > 0 ? new DateTime(year, month, day) : first.AddMonths(1).AddDays(-1);
        return new AttendanceParam { prjId = prjId, userId = userId, startDate = first.ToString("yyyy-MM-dd"), endDate = last.ToString("yyyy-MM-dd"), page = 1, rows = 100 };
    }

    /// <summary>
    /// Covers the whole month for one project and user.
    /// </summary>
    private Task<List<AttendanceInform>> GetIsjAttendance(string prjId, string userId, int month, int year)
        => GetOldRowsAsync<AttendanceInform>(HttpMethod.Post, "/attendance/records", MonthParam(prjId, userId, month, year, 0));

    // 该人员当月（至指定日）在各项目的出勤天数：2024年12月起按本系统保存的考勤记录，此前按考勤系统中的正常出勤
    private async Task<int> GetAttendanceById(string userId, int month, int year, int day)
    {
        // The key 2024*100+12 = 202412 marks the cutoff; month 11 of 2024 gives 202411 and uses
        // the old system. The year and month filter runs in the database, and the day limit is
        // applied in memory by PresentDays.
        if (year * 100 + month >= 202412)
            return PresentDays((await _repository.GetQueryableAsync().ConfigureAwait(false))
                .Where(x => x.UserId == userId && x.PassDate.Year == year && x.PassDate.Month == month).ToList(), day);
        // A null prjId leaves the query open to every project, and day bounds the requested end
        // date.
        var rows = await GetOldRowsAsync<AttendanceInform>(HttpMethod.Post, "/attendance/records", MonthParam(null, userId, month, year, day)).ConfigureAwait(false);
        // Distinct passDate values among rows whose result is 正常 are counted, so several records
        // on one day count once.
        return rows.Where(x => x.result == "正常").Select(x => x.passDate).Distinct().Count();
    }

    // ---- 标段统计（GetTableListAsync） ----
    public class GetSectionInput
    {
        public int MaxResultCount { get; set; }
    }

    private class SectionItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string RiverType { get; set; }
        public string Date { get; set; }
        public string PrjId { get; set; }
        public string IsjPrjId { get; set; }
    }

    private class SectionService
    {
        private readonly ISectionAppService _sections;
        public SectionService(ISectionAppService sections) => _sections = sections;

        public async Task<PagedResultDto<SectionItem>> GetListAsync(GetSectionInput input)
        {
            // Fetches one page, sized by MaxResultCount, from the section service.
            var result = await _sections.GetListAsync(new GetInputDto { MaxResultCount = input.MaxResultCount }).ConfigureAwait(false);
            // The short full name falls back to SectionName, a null status becomes "", and Date is
            // today's date taken at the moment of mapping.
            var items = result.Items.Select(x => new SectionItem
            {
                Id = x.Id.ToString(),
                Name = x.FullSectionNameShort ?? x.SectionName,
                RiverType = x.SectionStatus ?? "",
                Date = DateTime.Now.ToString("yyyy-MM-dd"),
                PrjId = x.PrjId,
                IsjPrjId = x.IsjPrjId?.ToString()
            }).ToList();
            return new PagedResultDto<SectionItem>(result.TotalCount, items);
        }
    }

    private class SelectList
    {
        public Dictionary<string, string> RiverType { get; set; }
    }

    /// <summary>
    /// Each status text is both key and value, and the list includes an empty-string entry.
    /// </summary>
    private static SelectList GetSelectList() => new SelectList
    {
        RiverType = new[] { "", "在建", "长期停工", "已完工", "已验收" }.ToDictionary(x => x, x => x)
    };

    private class ModuleResult
    {
        public int ProvinceIsCount { get; set; }
        public int CityIsCount { get; set; }
        public int CountyIsCount { get; set; }
        public int TownIsCount { get; set; }
        public int VillageIsCount { get; set; }
        public int ProvinceCount { get; set; }
        public int CityCount { get; set; }
        public int CountyCount { get; set; }
        public int TownCount { get; set; }
        public int VillageCount { get; set; }
        public int AllCount { get; set; }
        public int RealNameFlagCount { get; set; }
        public int UnComCount { get; set; }
        public int ComCount { get; set; }
    }

    // 标段项目在指定日期所在周（周日至周六）的考勤：记录数、人数、出勤与未出勤记录数
    private static ModuleResult CalculateModules(IQueryable<RealNameAttendance> query, SectionItem section, DateTime date)
    {
        // Sunday has DayOfWeek 0, so a Wednesday (3) steps back three days to Sunday; the window
        // runs up to, but not including, the following Sunday.
        var start = date.Date.AddDays(-(int)date.DayOfWeek);
        var end = start.AddDays(7);
        // The date window is applied in the query, and section matching runs in memory afterwards.
        // A row matches on IsjPrjId when the section has one, or on PrjId when it is non-empty;
        // either match is enough.
        var list = query.Where(x => x.PassDate >= start && x.PassDate < end).ToList()
            .Where(x => (section.IsjPrjId != null && x.IsjPrjId == section.IsjPrjId) || (!string.IsNullOrEmpty(section.PrjId) && x.PrjId == section.PrjId)).ToList();
        // Only these four counts are filled here; the other ModuleResult properties remain 0.
        return new ModuleResult
        {
            AllCount = list.Count,
            RealNameFlagCount = list.Select(x => x.UserId).Distinct().Count(),
            ComCount = list.Count(x => x.FlagAttendance),
            UnComCount = list.Count(x => !x.FlagAttendance)
        };
    }

    private static class DateUtils
    {
        // 身份证号第17位（15位号码为末位）：奇数为男，偶数为女
        public static string GetGenderFromRegex(string idCardNumber)
        {
            // Group 1 captures the 17th digit of an 18-digit number that ends in a digit or X;
            // group 2 captures the last digit of a 15-digit number. Anything else, including null,
            // returns null.
            var match = Regex.Match(idCardNumber ?? "", @"^(?:\d{16}(\d)[\dXx]|\d{14}(\d))$");
            if (!match.Success)
                return null;
            // Whichever group matched supplies one character, converted to its digit value; a
            // 15-digit number ending in 4 gives 4, which is even, so the result is 女.
            var digit = (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)[0] - '0';
            return digit % 2 == 1 ? "男" : "女";
        }
    }
}
