/*
 * Integration tests that drive the project HTTP API through the WaterSupervisionHost fixture and
 * check its responses as raw JSON. Data the API cannot set is seeded or changed straight through
 * the EF Core context via Db, which saves before the next request is sent. xUnit shares one
 * fixture instance across every test in the class, so lists and reports can hold rows made by
 * other tests. Tests therefore use distinct project numbers, filter by number prefix, compare
 * before-and-after deltas or assert lower bounds. Row and Int read report rows by company name,
 * and a missing row counts as zero.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Users;
using Sylavex.WaterSupervision.EntityFrameworkCore;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;

namespace Sylavex.WaterSupervision.Tests;

public class ProjectTests : IClassFixture<WaterSupervisionHost>
{
    private const string Api = "/api/app/project";
    private readonly WaterSupervisionHost _host;
    private readonly HttpClient _client;

    public ProjectTests(WaterSupervisionHost host)
    {
        _host = host;
        _client = host.Client();
    }

    /// <summary>
    /// Posts a minimal project whose short name repeats the full name. level fills
    /// waterManagementInformationShort and status fills sectionStatus, and the company fields stay
    /// null unless given. Returns the id read from the response JSON.
    /// </summary>
    private async Task<Guid> Create(string number, string name, string level = "市", string status = "在建", string owner = null,
        string authority = null, string winBid = null)
    {
        var dto = await _client.PostJson(Api, new
        {
            projectNumber = number, projectName = name, projectNameShort = name, waterManagementInformationShort = level,
            sectionStatus = status, ownerCompanyInformation = owner, supervisingAuthorityInformation = authority,
            winBidCompanyInformation = winBid
        });
        return dto.GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Resolves the context from the host, applies the change and saves it. The lambda returns 0
    /// only so it fits a value-returning callback, and that value is discarded.
    /// </summary>
    private void Db(Action<WaterSupervisionDbContext> change) => _host.Service(sp =>
    {
        var db = sp.GetRequiredService<WaterSupervisionDbContext>();
        change(db);
        db.SaveChanges();
        return 0;
    });

    /// <summary>
    /// Inserts a section row directly with a fresh id. Each count defaults to zero, so callers pass
    /// only the sums a case needs.
    /// </summary>
    private void AddSection(Guid projectId, string name, string status, int supervisions = 0, int hazards = 0, int dangerousBuilding = 0) =>
        Db(db => db.Sections.Add(new Section
        {
            Id = Guid.NewGuid(), ProjectID = projectId, SectionName = name, SectionStatus = status, SupervisionSum = supervisions,
            HazardSum = hazards, DangerousProjectBuildingSum = dangerousBuilding
        }));

    /// <summary>
    /// Project numbers in the order the page returns them. Callers sort when the order is not part
    /// of the assertion.
    /// </summary>
    private static List<string> Numbers(JsonElement page) =>
        page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("projectNumber").GetString()).ToList();

    /// <summary>
    /// When no row has the company name, FirstOrDefault yields a default JsonElement whose
    /// ValueKind is Undefined, and Int below turns that into 0.
    /// </summary>
    private static JsonElement Row(JsonElement rows, string company) =>
        rows.EnumerateArray().FirstOrDefault(x => x.GetProperty("companyName").GetString() == company);

    /// <summary>
    /// Treating a missing row as 0 lets Delta work when a unit is absent from the earlier snapshot.
    /// </summary>
    private static int Int(JsonElement row, string name) => row.ValueKind == JsonValueKind.Undefined ? 0 : row.GetProperty(name).GetInt32();

    [Fact]
    public async Task Create_refuses_a_second_project_of_the_same_name_and_get_and_delete_stay_off_the_api()
    {
        var id = await Create("CR001", "重名工程");
        // The raw response is kept so that the 400 status and the duplicate-name message in the
        // body can both be checked.
        var again = await _client.PostAsJsonAsync(Api, new { projectNumber = "CR002", projectName = "重名工程" });
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Contains("项目名称已存在", await again.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _client.GetAsync($"{Api}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _client.DeleteAsync($"{Api}/{id}")).StatusCode);
    }

    [Fact]
    public async Task Update_and_the_refresh_jobs_recompute_the_section_sums()
    {
        // The project starts as 已完工, yet the update below reports 在建 although its body has no
        // status. The status therefore comes from the sections added next.
        var id = await Create("UP001", "汇总工程", status: "已完工");
        AddSection(id, "一标", "在建", supervisions: 2, hazards: 1, dangerousBuilding: 1);
        AddSection(id, "二标", "长期停工");
        AddSection(id, "三标", "已完工", supervisions: 1, hazards: 3);

        // Traced sums over the three sections: supervisions 2+0+1=3, hazards 1+0+3=4, one
        // completed section.
        var updated = await _client.PutJson($"{Api}/{id}", new { projectNumber = "UP001", projectName = "汇总工程", remarks = "已改" });
        Assert.Equal("已改", updated.GetProperty("remarks").GetString());
        Assert.Equal("在建", updated.GetProperty("sectionStatus").GetString());
        Assert.Equal(2, updated.GetProperty("sectionSum").GetInt32()); // 在建 + 长期停工
        Assert.Equal(1, updated.GetProperty("sectionSumComplete").GetInt32());
        Assert.Equal(3, updated.GetProperty("supervisionSum").GetInt32());
        Assert.Equal(4, updated.GetProperty("hazardSum").GetInt32());

        // Only the first section has a dangerous building, so refresh reports 1.
        var refreshed = await (await _client.PostAsync($"{Api}/{id}/refresh", null)).ReadJson();
        Assert.Equal(1, refreshed.GetProperty("dangerousProjectBuildingSum").GetInt32());
        // refresh-list is sent one id, so its page holds one project.
        var list = await _client.PostJson($"{Api}/refresh-list", new[] { id });
        Assert.Equal(1, list.GetProperty("totalCount").GetInt32());
        Assert.True((await (await _client.PostAsync($"{Api}/refresh-all?flagBuild=false", null)).ReadJson()).GetBoolean());
        var table = await _client.GetJson($"{Api}/table-list?ids={id}");
        Assert.Equal(4, table.GetProperty("items")[0].GetProperty("hazardSum").GetInt32());

        // ProjectTimeType is set to 1 in the database before table-back is queried.
        Db(db => db.Projects.Single(x => x.Id == id).ProjectTimeType = 1);
        var back = (await _client.GetJson($"{Api}/table-back?ids={id}")).GetProperty("items")[0];
        // Section names are joined with commas in the order they were added. sectionSumBuilding
        // counts only the 在建 section, whereas sectionSum above also counted 长期停工.
        Assert.Equal("一标,二标,三标", back.GetProperty("sectionNames").GetString());
        Assert.Equal(1, back.GetProperty("sectionSumBuilding").GetInt32());
    }

    [Fact]
    public async Task The_lists_filter_by_text_status_level_and_risk()
    {
        await Create("LS001", "列表甲", "市", "在建");
        await Create("LS002", "列表乙", "宝安", "已完工");
        var dangerous = await Create("LS003", "列表丙", "宝安", "在建");
        // Only LS003 gets a nonzero dangerous-building count, which is what the 危大 risk filter
        // below selects on.
        Db(db => db.Projects.Single(x => x.Id == dangerous).DangerousProjectBuildingSum = 2);
        // SelectTypes is a URL-escaped JSON map from field name to the accepted values.
        var building = Uri.EscapeDataString("{\"SectionStatus\":[\"在建\"]}");
        var baoan = Uri.EscapeDataString("{\"WaterManagementInformationShort\":[\"宝安\"],\"RiskSourceBuilding\":[\"危大\"]}");

        // Prefix LS00 with status 在建 leaves LS001 and LS003. They are sorted because the
        // endpoint's order is not asserted.
        Assert.Equal(new[] { "LS001", "LS003" }, Numbers(await _client.GetJson($"{Api}?Filter=LS00&SelectTypes={building}")).OrderBy(x => x));
        // LS002 is also 宝安 but has no dangerous buildings, so 宝安 plus 危大 leaves only LS003.
        Assert.Equal(new[] { "LS003" }, Numbers(await _client.GetJson($"{Api}/async1?Filter=LS00&SelectTypes={baoan}")));
        Assert.Equal(new[] { "LS003" }, Numbers(await _client.GetJson($"{Api}/async2?Filter=LS00&SelectTypes={baoan}")));
        Assert.Equal(2, (await _client.GetJson($"{Api}/items-by-select-options?Filter=LS00&SelectTypes={building}")).GetProperty("totalCount").GetInt32());
        // Without SelectTypes all three LS projects match the prefix.
        Assert.Equal(3, (await _client.GetJson($"{Api}/project-select-list?Filter=LS00")).GetProperty("totalCount").GetInt32());
        Assert.Contains("LS002", Numbers(await _client.GetJson($"{Api}/by-cascade-ids")));
        Assert.Contains("LS002", Numbers(await _client.GetJson($"{Api}/by-no-user")));
        // MaxResultCount caps the items returned at 2.
        Assert.Equal(2, (await _client.GetJson($"{Api}/select?MaxResultCount=2")).GetProperty("items").GetArrayLength());
        // A lower bound only, because this list is unfiltered and includes projects from other
        // tests.
        Assert.True((await _client.GetJson($"{Api}/table")).GetProperty("totalCount").GetInt32() >= 3);
    }

    [Fact]
    public async Task Project_table_joins_status_type_build_unit_and_region()
    {
        var id = await Create("PT001", "旧表工程");
        Db(db =>
        {
            var p = db.Projects.Single(x => x.Id == id);
            // The status code equals the EquipmentTypeCode added below, and the district code
            // equals the Code of the added Country.
            p.ProjectStatusCode = "施工中"; p.DistrictCode = "440306"; p.Address = "宝安大道1号";
            db.EquipmentTypes.Add(new EquipmentType { Id = Guid.NewGuid(), EquipmentTypeCode = "施工中" });
            db.BuildUnits.Add(new BuildUnit { Id = Guid.NewGuid(), ProjectId = id, UnitName = "宝安建设单位" });
            db.Countries.Add(new Country { Id = Guid.NewGuid(), Code = "440306", Parent = "4403", Name = "宝安区" });
        });
        // District=4403 matches through the Country whose Parent is 4403. projectDistrict is the
        // region name followed by the address.
        var row = (await _client.GetJson($"{Api}/project-table?District=4403")).GetProperty("items")[0];
        Assert.Equal("宝安区宝安大道1号", row.GetProperty("projectDistrict").GetString());
        Assert.Equal("宝安建设单位", row.GetProperty("projectBuildUnit").GetString());
        // A dash comes back for trusteeship information, none of which was seeded.
        Assert.Equal("-", row.GetProperty("trusteeshipInformation").GetString());
        // No seeded region has parent 4401, so nothing matches.
        Assert.Equal(0, (await _client.GetJson($"{Api}/project-table?District=4401")).GetProperty("totalCount").GetInt32());

        var other = await Create("PT002", "旧表工程二");
        var second = await Create("PT003", "旧表工程三");
        Db(db =>
        {
            // PT002 gets a status, address and start date but no district code, so the District
            // filter leaves it out.
            foreach (var p in db.Projects.Where(x => x.Id == other || x.Id == second)) { p.ProjectStatusCode = "施工中"; p.Address = "宝安大道2号"; p.StartDate = new DateTime(2025, 3, 1); }
            db.Projects.Single(x => x.Id == second).DistrictCode = "440306";
            db.Projects.Single(x => x.Id == id).StartDate = new DateTime(2024, 1, 1);
        });
        // PT001 and PT003 match, so totalCount is 2.
        var page = await _client.GetJson($"{Api}/project-table?District=4403&MaxResultCount=2");
        Assert.Equal(2, page.GetProperty("totalCount").GetInt32());
        Assert.Equal("宝安区宝安大道2号", page.GetProperty("items").EnumerateArray().Single(x => x.GetProperty("projectNumber").GetString() == "PT003").GetProperty("projectDistrict").GetString());
        // totalCount stays 2 with a page size of 1, so the total is counted before paging.
        Assert.Equal(2, (await _client.GetJson($"{Api}/project-table?District=4403&MaxResultCount=1")).GetProperty("totalCount").GetInt32());
        // PT001 started in 2024, so a 2025-01-01 start date leaves only PT003.
        Assert.Equal(new[] { "PT003" }, Numbers(await _client.GetJson($"{Api}/project-table?District=4403&StartDate=2025-01-01")));
    }

    [Fact]
    public async Task Classifications_count_statuses_per_unit_and_roll_up_into_city_district_and_whole_city()
    {
        // A snapshot taken before creating the projects lets the asserts use deltas despite rows
        // left by other tests.
        var before = (await _client.GetJson($"{Api}/classifications")).GetProperty("items");
        await Create("CL001", "分类一", "市", "在建", "深圳市建筑工务署/张三/138", "市质监站");
        await Create("CL002", "分类二", "市", "长期停工", "市工务署");
        await Create("CL003", "分类三", "龙岗", "已完工", authority: "区住建部门");
        await Create("CL004", "分类四", "龙岗", "在建", authority: "市质监站");
        var report = await _client.GetJson($"{Api}/classifications");
        var after = report.GetProperty("items");
        // Local helper: the change in one unit's column between the two snapshots.
        int Delta(string unit, string name) => Int(Row(after, unit), name) - Int(Row(before, unit), name);

        // CL001 and CL002, the two level 市 projects, both land under 市工务署. Only CL001 is 在建, so
        // 长期停工 is not counted as building.
        Assert.Equal(2, Delta("市工务署", "projectSum"));
        Assert.Equal(1, Delta("市工务署", "projectSumBuilding"));
        Assert.Equal(1, Delta("市工务署", "projectSumWater")); // only the station's
        // Both 龙岗 projects count. Only CL004, under 市质监站, counts as water supervision.
        Assert.Equal(2, Delta("龙岗", "projectSum"));
        Assert.Equal(1, Delta("龙岗", "projectSumWater")); // less the housing department's
        Assert.Equal(2, Delta("市管", "projectSum"));
        Assert.Equal(2, Delta("区管", "projectSum"));
        // The 全市 row equals 市管 plus 区管 in absolute terms, not just in deltas.
        Assert.Equal(Int(Row(after, "市管"), "projectSum") + Int(Row(after, "区管"), "projectSum"), Int(Row(after, "全市"), "projectSum"));
        // The header whose title is 水务监督项目数 maps to the projectSumWater column.
        Assert.Equal("projectSumWater", report.GetProperty("headers").EnumerateArray().Single(x => x.GetProperty("title").GetString() == "水务监督项目数").GetProperty("value").GetString());

        // the older model: status codes, and 002002 for water works
        Db(db => { var p = db.Projects.Single(x => x.ProjectNumber == "CL001"); p.ProjectStatusCode = "0004001"; p.ProjectClassificationStandardCode = "002002"; });
        // Within this class only CL001 has the classification code 002002 and the status code
        // 0004001, so the consult report is checked with exact counts instead of deltas.
        var consult = await (await _client.PostAsync($"{Api}/consult-statistics", null)).ReadJson();
        Assert.True(consult.GetProperty("header").GetArrayLength() > 0);
        Assert.Equal(1, Int(Row(consult.GetProperty("content"), "市工务署"), "projectSumWater"));
        Assert.Equal(1, Int(Row(consult.GetProperty("content"), "全市"), "projectSumBuilding"));

        // Both reports accept a date range, and one entirely before the test run counts nothing.
        var past = "?startDate=2000-01-01&endDate=2001-01-01"; // before any project was made
        Assert.Equal(0, Int(Row((await _client.GetJson($"{Api}/classifications{past}")).GetProperty("items"), "全市"), "projectSum"));
        Assert.Equal(0, Int(Row((await (await _client.PostAsync($"{Api}/consult-statistics{past}", null)).ReadJson()).GetProperty("content"), "全市"), "projectSum"));
    }

    [Fact]
    public async Task Year_season_and_summary_reports_count_projects_by_winning_bidder()
    {
        // YR001 and YR002 share winning bidder 年报中标甲. YR003 has none, and YR004 is the only
        // project of 年报中标乙.
        await Create("YR001", "年报一", "市", "在建", "某业主", "市质监站", "年报中标甲");
        await Create("YR002", "年报二", "福田", "已完工", "某业主", "区住建部门", "年报中标甲");
        await Create("YR003", "年报三", "市", "在建", "主城区", "市质监站");
        await Create("YR004", "年报四", "福田", "已完工", "区住建部门", "区住建部门", "年报中标乙");
        var year = (await _client.GetJson($"{Api}/year-report")).GetProperty("result");
        var row = Row(year, "年报中标甲");
        // 甲 holds one 在建 project at level 市 and one 已完工 project in 福田. The city-building and
        // district-complete columns therefore get one each.
        Assert.Equal(2, Int(row, "projectSum"));
        Assert.Equal(1, Int(row, "projectSumBuildingCity"));
        Assert.Equal(1, Int(row, "projectSumCompleteDistrict"));
        Assert.Equal(1, Int(Row(year, "市"), "projectSumBuilding")); // 主城区

        var season = (await _client.GetJson($"{Api}/season-report")).GetProperty("result");
        Assert.Equal(2, Int(Row(season, "年报中标甲"), "projectSum"));
        // Three checks on 年报中标乙's single 已完工 project, packed into one tuple comparison.
        Assert.Equal((1, 1, 1), (Int(Row(year, "年报中标乙"), "projectSumComplete"), Int(Row(season, "年报中标乙"), "projectSum"), Int(Row(season, "年报中标乙"), "projectSumCompleteWater")));
        var summary = await (await _client.PostAsync($"{Api}/summary", null)).ReadJson();
        // summary nests the bidder rows under dateReport2.result.
        Assert.Equal(2, Int(Row(summary.GetProperty("dateReport2").GetProperty("result"), "年报中标甲"), "projectSum"));
        var report = await _client.GetJson($"{Api}/report");
        Assert.Equal(1, Int(Row(report.GetProperty("dateReport"), "市"), "projectSum"));
    }

    [Fact]
    public async Task Batch_jobs_insert_edit_and_delete()
    {
        var posted = await _client.PostJson($"{Api}/list", new[] { new { projectNumber = "BT001", projectName = "批量一" }, new { projectNumber = "BT002", projectName = "批量二" } });
        // Ids are taken in the order the two projects were posted.
        var ids = posted.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("id").GetGuid()).ToList();

        // SetListAsync: by number, only the named editable properties
        var set = await _client.PostJson($"{Api}/set-list", new
        {
            props = new[] { "ProjectNameShort", "SectionSum" }, flagGuid = false,
            dtos = new[] { new { projectNumber = "BT001", projectNameShort = "批一", projectName = "不改", sectionSum = 5 } }
        });
        // With flagGuid false the row is matched by projectNumber. Only the listed props change,
        // so projectName keeps 批量一 despite 不改 in the dto.
        var first = set.GetProperty("items")[0];
        Assert.Equal(("批一", "批量一", 5), (first.GetProperty("projectNameShort").GetString(), first.GetProperty("projectName").GetString(), first.GetProperty("sectionSum").GetInt32()));
        // SetListAsync without props: the whole dto by id
        var whole = await _client.PostJson($"{Api}/set-list", new { dtos = new[] { new { id = ids[1], projectNumber = "BT002", projectName = "整改二" } } });
        Assert.Equal("整改二", whole.GetProperty("items")[0].GetProperty("projectName").GetString());
        // PUT /list: one property a row, converted to its type
        var put = await _client.PutJson($"{Api}/list", new
        {
            putData = new[] { new { guid = ids[0], typeString = "ProjectTimeType", objStr = "1" }, new { guid = Guid.NewGuid(), typeString = "ProjectName", objStr = "无" } }
        });
        // The string 1 is converted to the int property. The unmatched row adds no item, so the
        // total is 1.
        Assert.Equal(1, put.GetProperty("items")[0].GetProperty("projectTimeType").GetInt32());
        Assert.Equal(1, put.GetProperty("totalCount").GetInt32());
        // Reads CreationTime straight from the database, bypassing the API.
        DateTime Created() => _host.Service(sp => sp.GetRequiredService<WaterSupervisionDbContext>().Projects.Single(x => x.Id == ids[0]).CreationTime);
        var created = Created();
        // Date and Guid strings are converted to their property types. Items follow the order of
        // the request rows.
        var typed = (await _client.PutJson($"{Api}/list", new
        {
            putData = new[] { new { guid = ids[0], typeString = "DateProjectApproval", objStr = "2024-05-01" }, new { guid = ids[0], typeString = "OwnerCompanyID", objStr = ids[1].ToString() },
                new { guid = ids[0], typeString = "CreationTime", objStr = "2000-01-01" } }
        })).GetProperty("items");
        Assert.StartsWith("2024-05-01", typed[0].GetProperty("dateProjectApproval").GetString());
        Assert.Equal(ids[1], typed[1].GetProperty("ownerCompanyID").GetGuid());
        // The CreationTime row leaves the stored creation time unchanged.
        Assert.Equal(created, Created());

        // HttpClient.DeleteAsync cannot send a body, so the id list goes in a hand-built request.
        var delete = new HttpRequestMessage(HttpMethod.Delete, $"{Api}/list") { Content = JsonContent.Create(new[] { new { id = ids[1] } }) };
        Assert.True((await (await _client.SendAsync(delete)).ReadJson()).GetBoolean());
        Assert.Equal(new[] { "BT001" }, Numbers(await _client.GetJson($"{Api}/async2?Filter=BT00")));
    }

    [Fact]
    public async Task Imports_read_tab_separated_uploads_and_the_txt_import_drops_repeated_names()
    {
        // A header row, then tab-separated rows. Both rows share the name 导入一, yet import-data
        // stores both.
        var text = "ProjectNumber\tProjectName\tSectionStatus\nIM001\t导入一\t在建\nIM002\t导入一\t在建\n";
        Assert.Equal(2, (await _client.Upload($"{Api}/import-data", text)).GetProperty("totalCount").GetInt32());
        // Appending IM003 means the txt import sees two rows whose name is already stored, plus
        // one new name.
        text += "IM003\t导入二\t在建\n"; // 导入一 is stored now
        // Only IM003 is imported; the rows named 导入一 are dropped.
        Assert.Equal(1, (await _client.Upload($"{Api}/import-data-from-upload-txt", text)).GetProperty("totalCount").GetInt32());
        // IM001, IM002 and IM003 make three.
        Assert.Equal(3, (await _client.GetJson($"{Api}/async2?Filter=IM00")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Input_deletes_only_projects_of_the_users_unit()
    {
        var id = await Create("IN001", "单位工程");
        // The project has no owner unit linked to the user, so input refuses it with 非本单位项目.
        var refused = await _client.PostAsJsonAsync($"{Api}/input", new[] { new { id } });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("非本单位项目", await refused.Content.ReadAsStringAsync());

        var unit = Guid.NewGuid();
        Db(db =>
        {
            // Links the user named admin to a new organization and makes that organization the
            // project's owner company.
            db.UserOrganizations.Add(new UserOrganization { UserId = db.Users.Single(u => u.UserName == "admin").Id, OrganizationId = unit });
            var p = db.Projects.Single(x => x.Id == id);
            p.OwnerCompanyInformation = "本单位"; p.OwnerCompanyID = unit;
        });
        // An entry with only an id removes the project, as the empty search below shows.
        Assert.True((await _client.PostJson($"{Api}/input", new[] { new { id } })).GetBoolean());
        Assert.Equal(0, (await _client.GetJson($"{Api}/async2?Filter=IN001")).GetProperty("totalCount").GetInt32());
        var kept = await Create("IN002", "单位工程二");
        Db(db => { var p = db.Projects.Single(x => x.Id == kept); p.OwnerCompanyInformation = "本单位"; p.OwnerCompanyID = unit; });
        // An entry carrying fields updates the project instead, and the new remarks are read back.
        Assert.True((await _client.PostJson($"{Api}/input", new[] { new { id = kept, projectNumber = "IN002", projectName = "单位工程二", remarks = "已导入" } })).GetBoolean());
        Assert.Equal("已导入", (await _client.GetJson($"{Api}/async2?Filter=IN002")).GetProperty("items")[0].GetProperty("remarks").GetString());
    }

    [Fact]
    public async Task Pushed_projects_come_back_with_their_organisation_and_the_flag_can_be_set_or_cleared()
    {
        var id = await Create("RT001", "往返工程", owner: "深圳市建筑工务署/张三/138");
        var other = await Create("RT002", "往返二");
        // Pushing a project marks it, gives it a cascadeId like .0.n. and creates an Organization
        // whose Code is the project number and whose CascadeId is the same.
        var response = await _client.PostAsJsonAsync($"{Api}/project-handler", new[] { id });
        Assert.True(response.IsSuccessStatusCode);
        var pushed = (await _client.GetJson($"{Api}/async2?Filter=RT001")).GetProperty("items")[0];
        Assert.True(pushed.GetProperty("flagPushCommonService").GetBoolean());
        Assert.Matches(@"^\.0\.\d+\.$", pushed.GetProperty("cascadeId").GetString());
        var organisation = _host.Service(sp => sp.GetRequiredService<WaterSupervisionDbContext>().Set<Organization>().Single(x => x.Code == "RT001"));
        Assert.Equal(pushed.GetProperty("cascadeId").GetString(), organisation.CascadeId);
        // Pushed projects drop out of by-no-user.
        Assert.DoesNotContain("RT001", Numbers(await _client.GetJson($"{Api}/by-no-user")));

        // flagType=false clears the flag, so RT001 is listed again.
        Assert.True((await _client.PutJson($"{Api}/flag-push-common-service?flagType=false", new[] { "RT001" })).GetBoolean());
        Assert.Contains("RT001", Numbers(await _client.GetJson($"{Api}/by-no-user")));
        // Without flagType the flag is set for both numbers, including RT002, which was never
        // pushed.
        await _client.PutJson($"{Api}/flag-push-common-service", new[] { "RT001", "RT002" });
        var left = Numbers(await _client.GetJson($"{Api}/by-no-user"));
        Assert.DoesNotContain("RT001", left);
        Assert.DoesNotContain("RT002", left);
    }
}
