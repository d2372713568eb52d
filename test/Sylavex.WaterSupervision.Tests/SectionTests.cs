/*
 * Integration tests for the section service, run over HTTP and in one case through the app service
 * resolved directly. Site inserts a project, two companies, a contacter, a section, two
 * inspections and three risk sources, so update and refresh calls have related rows to derive
 * names and counts from; AssertRefreshed holds the values those rows must yield. Other tests cover
 * filtered lists and their alternate routes, batch writes matched by id or by number, text
 * imports, and the unit reports with their city, district and whole-city rollups. The last ones
 * push sections to the user-org centre. Values from Tag() prefix section numbers, so each test
 * filters to its own rows.
 */
using static Sylavex.WaterSupervision.Tests.WaterSupervisionHost;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.Contacters;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.RiskSources;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.Supervisions;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Sylavex.WaterSupervision.Tests;

/// <summary>Sections: CRUD, lists, batches, imports, refreshes, reports and the user-org centre round trip.</summary>
public class SectionTests : IClassFixture<WaterSupervisionHost>
{
    /// <summary>
    /// Base route without a trailing slash; tests append "/{id}" or an action path.
    /// </summary>
    private const string Api = "/api/app/section";
    private readonly WaterSupervisionHost _host;
    private readonly HttpClient _client;

    public SectionTests(WaterSupervisionHost host)
    {
        _host = host;
        _client = host.Client();
    }

    /// <summary>
    /// Builds the list query string; e.g. Q("X", new { SectionStatus = new[] { "在建" } }) gives
    /// "?Filter=X&amp;SelectTypes=" followed by the escaped JSON, and a null selectTypes leaves
    /// SelectTypes out.
    /// </summary>
    private static string Q(string filter, object selectTypes = null) =>
        "?Filter=" + Uri.EscapeDataString(filter) +
        (selectTypes == null ? "" : "&SelectTypes=" + Uri.EscapeDataString(JsonSerializer.Serialize(selectTypes)));

    /// <summary>
    /// Reads straight from the repository in a new scope, bypassing HTTP. SingleOrDefault gives
    /// null when no row has that number and throws when two have it, so it also checks that an
    /// import did not add a number twice.
    /// </summary>
    private async Task<Section> Number(string number)
    {
        using var scope = _host.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<IRepository<Section, Guid>>().GetListAsync(x => x.SectionNumber == number)).SingleOrDefault();
    }

    private Task<JsonElement> Create(object section) => _client.PostJson(Api, section);

    /// <summary>
    /// The numbers are sorted, so comparisons do not depend on the order the service returns rows
    /// in.
    /// </summary>
    private static string[] Numbers(JsonElement page) =>
        page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("sectionNumber").GetString()).OrderBy(x => x).ToArray();

    /// <summary>A project owned by a company with a contacter, a section of it with a builder, two inspections and three risk sources.</summary>
    private async Task<(Project Project, Section Section)> Site(string prefix)
    {
        var owner = await _host.Insert(new Company { CompanyName = "深圳市水务工程建设管理中心", CompanyNameShort = "建管中心" });
        var builder = await _host.Insert(new Company { CompanyName = "中铁一局集团有限公司", CompanyNameShort = "中铁一局" });
        var contacter = await _host.Insert(new Contacter { ContacterName = "张三", ContacterMob = "13800000001" });
        // The project's full and short names, joined with the section's names, give the full names
        // AssertRefreshed expects.
        var project = await _host.Insert(new Project
        {
            ProjectNumber = prefix + "P", ProjectCode = prefix + "PC", ProjectName = "茅洲河整治工程", ProjectNameShort = "茅洲河",
            OwnerCompanyID = owner.Id, OwnerContacterID = contacter.Id, OwnerCompanyInformation = "建管中心/张三/13800000001"
        });
        var section = await _host.Insert(new Section
        {
            SectionNumber = prefix + "S1", ProjectNumber = project.ProjectNumber, ProjectID = project.Id, FlagBidSection = true,
            SectionName = "一标", SectionNameShort = "1标", SectionStatus = "在建", WaterManagementInformationShort = "市",
            OwnerCompanyID = owner.Id, OwnerContacterID = contacter.Id, BuildCompanyID = builder.Id
        });
        // Two inspections give supervisionSum 2. The risk sources are two dangerous ones, one of
        // them finished, plus one plain source, which give dangerous 2, dangerous building 1, risk
        // 1 and risk building 1.
        await _host.Insert(new Supervision { SectionID = section.Id });
        await _host.Insert(new Supervision { SectionID = section.Id });
        await _host.Insert(new RiskSource { SectionID = section.Id, FlagDangerousProject = true });
        await _host.Insert(new RiskSource { SectionID = section.Id, FlagDangerousProject = true, FlagFinish = true });
        await _host.Insert(new RiskSource { SectionID = section.Id });
        return (project, section);
    }

    /// <summary>
    /// Worked values for a Site section: "茅洲河整治工程" + "一标" gives fullSectionName, "茅洲河" + "1标" gives
    /// the short name, and the build company information holds only the builder's short name.
    /// </summary>
    private static void AssertRefreshed(JsonElement dto)
    {
        Assert.Equal("茅洲河整治工程一标", dto.GetProperty("fullSectionName").GetString());
        Assert.Equal("茅洲河1标", dto.GetProperty("fullSectionNameShort").GetString());
        Assert.Equal("茅洲河", dto.GetProperty("projectNameShort").GetString());
        Assert.Equal("建管中心/张三/13800000001", dto.GetProperty("ownerCompanyInformation").GetString());
        Assert.Equal("中铁一局", dto.GetProperty("buildCompanyInformation").GetString());
        Assert.Equal(2, dto.GetProperty("supervisionSum").GetInt32());
        Assert.Equal(2, dto.GetProperty("dangerousProjectSum").GetInt32());
        Assert.Equal(1, dto.GetProperty("dangerousProjectBuildingSum").GetInt32());
        Assert.Equal(1, dto.GetProperty("riskSourceSum").GetInt32());
        Assert.Equal(1, dto.GetProperty("riskSourceBuildingSum").GetInt32());
    }

    [Fact]
    public async Task Create_get_update_and_delete()
    {
        // projectNumber "none" matches no project, so the section is stored without project data.
        var p = Tag();
        var created = await Create(new { sectionNumber = p, sectionStatus = "在建", projectNumber = "none" });
        var id = created.GetProperty("id").GetString();
        Assert.Equal(p, (await _client.GetJson($"{Api}/{id}")).GetProperty("sectionNumber").GetString());

        // UpdateAsync applies its input, then recomputes the derived fields
        var updated = await _client.PutJson($"{Api}/{id}", new { sectionNumber = p + "U" });
        // The answer to the PUT is the recomputed DTO; with no inspections linked, supervisionSum
        // is 0.
        Assert.Equal(p + "U", updated.GetProperty("sectionNumber").GetString());
        Assert.Equal(0, updated.GetProperty("supervisionSum").GetInt32());

        Assert.True((await _client.DeleteAsync($"{Api}/{id}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}/{id}")).StatusCode);
        // Listing without credentials answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client(null).GetAsync(Api)).StatusCode);
    }

    [Fact]
    public async Task Update_refreshes_names_and_counts_from_the_database()
    {
        var (_, section) = await Site(Tag());
        // The DTO from a GET is sent back unchanged; the update then recomputes every derived
        // field from the Site rows.
        AssertRefreshed(await _client.PutJson($"{Api}/{section.Id}", await _client.GetJson($"{Api}/{section.Id}")));

        // a bid section whose project is gone keeps its names; its contacter is not appended again
        var lost = await _host.Insert(new Section { SectionNumber = Tag(), FlagBidSection = true, ProjectID = Guid.NewGuid(), FullSectionName = "旧名",
            OwnerContacterID = section.OwnerContacterID, OwnerCompanyInformation = "建管中心/张三/13800000001" });
        // Run twice: the owner text must be the same after the second pass, so the contacter part
        // is not appended again, and the stored full name is kept because the project id matches
        // no project.
        for (var i = 0; i < 2; i++)
        {
            var dto = await _client.PutJson($"{Api}/{lost.Id}", await _client.GetJson($"{Api}/{lost.Id}"));
            Assert.Equal("旧名", dto.GetProperty("fullSectionName").GetString());
            Assert.Equal("建管中心/张三/13800000001", dto.GetProperty("ownerCompanyInformation").GetString());
        }
    }

    [Fact]
    public async Task Refresh_one_all_and_by_ids()
    {
        var (_, one) = await Site(Tag());
        // A single refresh answers with the recomputed DTO.
        AssertRefreshed(await (await _client.PostAsync($"{Api}/{one.Id}/refresh", null)).ReadJson());
        var lost = await _host.Insert(new Section { SectionNumber = Tag(), FlagBidSection = true, ProjectID = Guid.NewGuid(), FullSectionName = "旧名",
            OwnerContacterID = one.OwnerContacterID, OwnerCompanyInformation = "建管中心/张三/13800000001" });
        // The same lost-project case through refresh, repeated to show that the result stays
        // stable.
        for (var i = 0; i < 2; i++)
        {
            var dto = await (await _client.PostAsync($"{Api}/{lost.Id}/refresh", null)).ReadJson();
            Assert.Equal("旧名", dto.GetProperty("fullSectionName").GetString());
            Assert.Equal("建管中心/张三/13800000001", dto.GetProperty("ownerCompanyInformation").GetString());
        }

        var (_, two) = await Site(Tag());
        // refresh-list takes an array of ids and answers with a page of refreshed DTOs.
        var list = await _client.PostJson($"{Api}/refresh-list", new[] { two.Id });
        AssertRefreshed(list.GetProperty("items")[0]);

        var (_, three) = await Site(Tag());
        // as-table takes the ids in the query and answers with refreshed rows.
        var table = await _client.GetJson($"{Api}/as-table?ids={three.Id}");
        Assert.Equal(1, table.GetProperty("totalCount").GetInt32());
        AssertRefreshed(table.GetProperty("items")[0]);

        var (_, four) = await Site(Tag());
        // refresh-all with flagBuild=true answers true; the row is then read from the database to
        // show the values were stored, not just returned.
        Assert.True((await (await _client.PostAsync($"{Api}/refresh-all?flagBuild=true", null)).ReadJson()).GetBoolean());
        var stored = await _host.Find<Section>(four.Id);
        Assert.Equal("茅洲河1标", stored.FullSectionNameShort);
        Assert.Equal("中铁一局", stored.BuildCompanyInformation);
        Assert.Equal(2, stored.SupervisionSum);
        Assert.Equal(1, stored.DangerousProjectBuildingSum);
    }

    [Fact]
    public async Task Lists_with_filter_and_select_types()
    {
        var p = Tag();
        // A has a dangerous-project building count of 1, B a risk-source building count of 2, and
        // C and D have neither; their statuses and water areas also differ, so each filter selects
        // a different set.
        await Create(new { sectionNumber = p + "A", sectionStatus = "在建", waterManagementInformationShort = "市", dangerousProjectBuildingSum = 1 });
        await Create(new { sectionNumber = p + "B", sectionStatus = "在建", waterManagementInformationShort = "福田", riskSourceBuildingSum = 2 });
        await Create(new { sectionNumber = p + "C", sectionStatus = "长期停工", waterManagementInformationShort = "市" });
        await Create(new { sectionNumber = p + "D", sectionStatus = "已完工", waterManagementInformationShort = "南山" });

        // Local helper that lists with the shared prefix filter and optional SelectTypes,
        // returning sorted numbers.
        async Task<string[]> List(object selectTypes, string path = "") => Numbers(await _client.GetJson(Api + path + Q(p, selectTypes)));
        Assert.Equal(new[] { p + "A", p + "B", p + "C", p + "D" }, await List(null));
        // "危大" keeps only A and "风险源" keeps only B; naming both keeps either, so the values within
        // one key are ORed.
        Assert.Equal(new[] { p + "A" }, await List(new { RiskSourceBuilding = new[] { "危大" } }));
        Assert.Equal(new[] { p + "B" }, await List(new { RiskSourceBuilding = new[] { "风险源" } }));
        Assert.Equal(new[] { p + "A", p + "B" }, await List(new { RiskSourceBuilding = new[] { "危大", "风险源" } }));
        // Several statuses are ORed: A, B and C are in one of the two statuses, and D is not.
        Assert.Equal(new[] { p + "A", p + "B", p + "C" }, await List(new { SectionStatus = new[] { "在建", "长期停工" } }));
        Assert.Equal(new[] { p + "A", p + "C" }, await List(new { WaterManagementInformationShort = new[] { "市" } }));
        // An empty array for a key does not restrict the list.
        Assert.Equal(new[] { p + "A", p + "B", p + "C", p + "D" }, await List(new { SectionStatus = Array.Empty<string>() }));
        Assert.Equal(new[] { p + "B" }, Numbers(await _client.GetJson(Api + Q(p + "B"))));
        // SkipCount and MaxResultCount page the list: skipping one row and taking one leaves a
        // single row.
        Assert.Single(Numbers(await _client.GetJson(Api + Q(p) + "&SkipCount=1&MaxResultCount=1")));

        // the filtered twins give the same rows
        var both = new { SectionStatus = new[] { "在建" }, WaterManagementInformationShort = new[] { "市", "福田" } };
        // Each of these routes applies the same SelectTypes logic: status AND water area, giving A
        // and B.
        foreach (var path in new[] { "/items-by-select-options", "/table-list", "/for-table", "/fyc-list-for-table", "/select-paged-list" })
            Assert.Equal(new[] { p + "A", p + "B" }, await List(both, path));
        // An empty SelectTypes object, or one whose arrays are all empty, leaves the four rows
        // unfiltered.
        Assert.Equal(4, (await List(new { }, "/items-by-select-options")).Length);
        foreach (var path in new[] { "/items-by-select-options", "/table-list" })
            Assert.Equal(4, (await List(new { SectionStatus = Array.Empty<string>(), WaterManagementInformationShort = Array.Empty<string>() }, path)).Length);
    }

    [Fact]
    public async Task Plain_lists_and_the_anonymous_agent_select()
    {
        var p = Tag();
        var made = await Create(new { sectionNumber = p, sectionStatus = "在建", waterManagementInformationShort = "市" });
        // The total from /select is the reference count for /table and /table-fyc below.
        var total = (await _client.GetJson($"{Api}/select?MaxResultCount=1000")).GetProperty("totalCount").GetInt32();
        Assert.Contains(p, Numbers(await _client.GetJson($"{Api}/select?MaxResultCount=1000")));
        // Both table routes report the same total as /select.
        foreach (var path in new[] { "/table", "/table-fyc" })
            Assert.Equal(total, (await _client.GetJson($"{Api}{path}?MaxResultCount=1000")).GetProperty("totalCount").GetInt32());

        // sections not yet pushed to the user-org centre
        foreach (var path in new[] { "/by-no-user", "/select-list" })
            Assert.Contains(made.GetProperty("id").GetString(),
                (await _client.GetJson(Api + path)).GetProperty("items").EnumerateArray().Select(x => x.GetProperty("id").GetString()));

        // agent-select is reached without credentials and still lists the new section.
        var agent = await _host.Client(null).GetJson($"{Api}/agent-select");
        Assert.Contains(p, Numbers(agent));
    }

    [Fact]
    public async Task Isj_list_matches_sections_by_isj_project_id()
    {
        var isj = Guid.NewGuid();
        var made = await Create(new { sectionNumber = Tag(), isjPrjId = isj });
        // Of the two entries posted, only the first isjPrjId belongs to a stored section, so
        // exactly one row comes back.
        var matched = await _client.PostJson($"{Api}/isj-list-match-status", new object[] { new { isjPrjId = isj }, new { isjPrjId = Guid.NewGuid() } });
        var row = Assert.Single(matched.GetProperty("items").EnumerateArray());
        Assert.Equal(made.GetProperty("id").GetString(), row.GetProperty("id").GetString());
        Assert.Equal(made.GetProperty("sectionNumber").GetString(), row.GetProperty("sectionNumber").GetString());
    }

    [Fact]
    public async Task Batch_post_put_and_delete()
    {
        var p = Tag();
        // POST /list answers with a page; POST /list-guid is used to get the id of row B back.
        var posted = await _client.PostJson($"{Api}/list", new[] { new { sectionNumber = p + "A", sectionStatus = "在建" } });
        Assert.Equal(1, posted.GetProperty("totalCount").GetInt32());
        var postedGuid = await _client.PostJson($"{Api}/list-guid", new[] { new { sectionNumber = p + "B", sectionStatus = "在建" } });
        var idB = postedGuid.GetProperty("items")[0].GetProperty("id").GetGuid();

        // named properties, matched by number
        await _client.PutJson($"{Api}/list", new { dtos = new[] { new { sectionNumber = p + "A", sectionStatus = "已验收", remarks = "x" } }, props = new[] { "SectionStatus" } });
        // Only SectionStatus was named in props, so the remarks sent with it were not applied and
        // stay null.
        var a = await Number(p + "A");
        Assert.Equal("已验收", a.SectionStatus);
        Assert.Null(a.Remarks);
        // whole dto, matched by id
        var put = await _client.PutJson($"{Api}/list", new { dtos = new[] { new { id = idB, sectionNumber = p + "B", sectionStatus = "长期停工", remarks = "r" } } });
        // With no props, the whole DTO is applied to the row matched by id, so remarks is written.
        Assert.Equal(1, put.GetProperty("totalCount").GetInt32());
        Assert.Equal("r", (await _host.Find<Section>(idB)).Remarks);

        // The batch DELETE answers true, and the row is then gone from the database.
        Assert.True((await (await _client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"{Api}/list")
            { Content = HttpExtensions.JsonContent(new[] { new { id = a.Id } }) })).ReadJson()).GetBoolean());
        Assert.Null(await _host.Find<Section>(a.Id));
        // upsert updates the known section and inserts the new one
        Assert.True((await _client.PostJson($"{Api}/upsert-list", new object[] { new { id = idB, sectionNumber = p + "B", remarks = "u" }, new { sectionNumber = p + "C" } })).GetBoolean());
        // upsert-list updated B by its id and inserted C, which had no id.
        Assert.Equal("u", (await _host.Find<Section>(idB)).Remarks);
        Assert.NotNull(await Number(p + "C"));
    }

    [Fact]
    public async Task Upload_import_adds_only_new_sections_with_their_project()
    {
        var p = Tag();
        var (project, _) = await Site(p);
        // p+"N" appears twice, p+"S1" already exists from Site, and p+"X" names no project. Only
        // N, once, and X are added, so the total is 2; a second N would make Number throw.
        var text = "SectionNumber\tProjectNumber\tFlagBidSection\tSectionName\tSectionNameShort\tSectionStatus\n" +
                   $"{p}N\t{project.ProjectNumber}\ttrue\t二标\t2标\t在建\n{p}N\t{project.ProjectNumber}\ttrue\t二标\t2标\t在建\n" +
                   $"{p}S1\t{project.ProjectNumber}\ttrue\t一标\t1标\t在建\n{p}X\tnone\tfalse\t\t\t在建\n";
        var result = await _client.Upload($"{Api}/import-data-from-upload-txt", text);
        Assert.Equal(2, result.GetProperty("totalCount").GetInt32());
        var added = await Number(p + "N");
        // The new section takes its project's id and owner, and joins the project's names to its
        // own.
        Assert.Equal(project.Id, added.ProjectID);
        Assert.Equal(project.OwnerCompanyID, added.OwnerCompanyID);
        Assert.Equal("茅洲河整治工程二标", added.FullSectionName);
        Assert.Equal("茅洲河2标", added.FullSectionNameShort);
        // A section whose project number matches nothing is still added, with a null project id.
        Assert.Null((await Number(p + "X")).ProjectID);
    }

    [Fact]
    public async Task Older_import_matches_by_bid_section_and_project_code_and_is_not_a_route()
    {
        var p = Tag();
        var (project, _) = await Site(p);
        // The older column layout: a section is matched to its project through BidSectionCode and
        // ProjectCode rather than through ProjectNumber.
        var text = $"BidSectionCode\tProjectCode\tSectionNumber\n{p}B\t{project.ProjectCode}\t{p}B\n";
        using (var scope = _host.Services.CreateScope())
        {
            // The upload is wrapped in a FormFile, because this import is called on the app
            // service itself, not through a route.
            var file = new FormFile(new MemoryStream(Encoding.UTF8.GetBytes(text)), 0, Encoding.UTF8.GetByteCount(text), "input", "upload.txt");
            var service = scope.ServiceProvider.GetRequiredService<SectionAppService>();
            Assert.Equal(1, (await service.ImportDataFromUploadTxtAsync(file)).TotalCount);
            // The scope's unit of work is saved explicitly so the new row is stored before Number
            // reads it in a separate scope.
            await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        }
        var added = await Number(p + "B");
        Assert.Equal(project.Id, added.ProjectID);
        Assert.Equal("茅洲河", added.ProjectNameShort);
    }

    [Fact]
    public async Task Property_imports_update_existing_sections()
    {
        var p = Tag();
        await Create(new { sectionNumber = p + "A", sectionStatus = "在建" });
        await Create(new { sectionNumber = p + "B", sectionStatus = "在建" });
        // Row Z names no stored section, so only A and B are updated and the total is 2.
        var text = "SectionNumber\tSectionStatus\tSectionSumAmountAlready\tSectionProgress\tWhiteListTotalNumber\n" +
                   $"{p}A\t已验收\t100.5\t主体完成\t35\n{p}B\t已完工\t1\tx\t1\n{p}Z\t已完工\t1\tx\t1\n";
        var result = await _client.Upload($"{Api}/import-excel", text);
        Assert.Equal(2, result.GetProperty("totalCount").GetInt32());
        var a = await Number(p + "A");
        Assert.Equal("已验收", a.SectionStatus);
        // Setting status to 已验收 also sets a fixed acceptance date, and 已完工 sets the completion
        // date to the same fixed date.
        Assert.Equal(new DateTime(2023, 12, 30), a.DateSectionAcceptance);
        Assert.Equal("主体完成", a.SectionProgress);
        Assert.Equal(new DateTime(2023, 12, 30), (await Number(p + "B")).DateSectionComplete);

        // import-section-prop-data overwrites both progress and status on A.
        var again = await _client.Upload($"{Api}/import-section-prop-data", $"SectionNumber\tSectionStatus\tSectionProgress\n{p}A\t在建\t再来\n");
        Assert.Equal(1, again.GetProperty("totalCount").GetInt32());
        Assert.Equal("再来", (await Number(p + "A")).SectionProgress);
        Assert.Equal("在建", (await Number(p + "A")).SectionStatus);

        // the status imports set the status of the rows that carry one
        var status = $"SectionNumber\tSectionStatus\n{p}A\t长期停工\n{p}B\t\n";
        // match-isj-list is called with PUT; it sets A's status and leaves B at its earlier
        // status.
        Assert.Equal(1, (await _client.Upload($"{Api}/match-isj-list", status, method: HttpMethod.Put)).GetProperty("totalCount").GetInt32());
        Assert.Equal("长期停工", (await Number(p + "A")).SectionStatus);
        Assert.Equal("已完工", (await Number(p + "B")).SectionStatus);
        // import-excel-status does the same through POST; the second status value replaces the
        // first on A.
        Assert.Equal(1, (await _client.Upload($"{Api}/import-excel-status", status.Replace("长期停工", "已验收"))).GetProperty("totalCount").GetInt32());
        Assert.Equal("已验收", (await Number(p + "A")).SectionStatus);
    }

    /// <summary>
    /// Maps each report row's companyName to seven counts in a fixed column order: projects,
    /// sections, building, stopped, complete, acceptance and dangerous building.
    /// </summary>
    private static Dictionary<string, int[]> Rows(JsonElement rows) => rows.EnumerateArray().ToDictionary(
        x => x.GetProperty("companyName").GetString(),
        x => new[] { "projectSum", "sectionSum", "sectionSumBuilding", "sectionSumStop", "sectionSumComplete", "sectionSumAcceptance", "dangerousProjectBuildingSum" }
            .Select(k => x.GetProperty(k).GetInt32()).ToArray());

    /// <summary>
    /// Subtracts the earlier row from the later one column by column, counting a row that was
    /// absent earlier as zeros; e.g. [3, 5, …] then [4, 7, …] gives [1, 2, …].
    /// </summary>
    private static int[] Delta(Dictionary<string, int[]> before, Dictionary<string, int[]> after, string row) =>
        after[row].Select((v, i) => v - (before.TryGetValue(row, out var b) ? b[i] : 0)).ToArray();

    [Fact]
    public async Task Reports_count_per_unit_and_roll_up_into_city_district_and_whole()
    {
        // Reads both report endpoints: each must have twelve title columns, and their unit rows
        // are returned as dictionaries.
        async Task<(Dictionary<string, int[]>, Dictionary<string, int[]>)> Read()
        {
            var classifications = await _client.GetJson($"{Api}/classifications");
            Assert.Equal(12, classifications.GetProperty("title").GetArrayLength());
            Assert.Equal("companyName", classifications.GetProperty("title")[0].GetProperty("value").GetString());
            var list = await _client.GetJson($"{Api}/report-list");
            Assert.Equal(12, list.GetProperty("item1").GetArrayLength());
            return (Rows(classifications.GetProperty("child")), Rows(list.GetProperty("item2")));
        }
        // The counts are compared as differences from a baseline, because the shared database
        // already holds sections.
        var (before, beforeList) = await Read();
        string p = Tag(), q = Tag();
        // Two city sections share project p: one is building with dangerous count 2, the other
        // stopped. Their owner strings differ in form but must land in the same row.
        await Create(new { sectionNumber = Tag(), projectNumber = p, sectionStatus = "在建", waterManagementInformationShort = "市", ownerCompanyInformation = "建管中心/张三/138", dangerousProjectBuildingSum = 2 });
        await Create(new { sectionNumber = Tag(), projectNumber = p, sectionStatus = "长期停工", waterManagementInformationShort = "市", ownerCompanyInformation = "深圳市水务工程建设管理中心" });
        // Two district sections share project q, one complete and one accepted; only the first
        // names an owner.
        await Create(new { sectionNumber = Tag(), projectNumber = q, sectionStatus = "已完工", waterManagementInformationShort = "宝安", ownerCompanyInformation = "宝安区水务局" });
        await Create(new { sectionNumber = Tag(), projectNumber = q, sectionStatus = "已验收", waterManagementInformationShort = "宝安" });
        var (after, afterList) = await Read();

        foreach (var (b, a) in new[] { (before, after), (beforeList, afterList) })
        {
            // Worked deltas for the first owner's row: 1 project, 2 sections, 1 building, 1
            // stopped, 0 complete, 0 accepted, and 2 dangerous, the count from the first section.
            Assert.Equal(new[] { 1, 2, 1, 1, 0, 0, 2 }, Delta(b, a, "建管中心"));
            Assert.Equal(new[] { 1, 2, 1, 1, 0, 0, 2 }, Delta(b, a, "市管"));
            // The district row gains one project and one section, with one in the complete column
            // and one in the acceptance column.
            Assert.Equal(new[] { 1, 1, 0, 0, 1, 1, 0 }, Delta(b, a, "宝安"));
            Assert.Equal(new[] { 1, 1, 0, 0, 1, 1, 0 }, Delta(b, a, "区管"));
            Assert.Equal(new[] { 2, 3, 1, 1, 1, 1, 2 }, Delta(b, a, "全市"));
            // Whole-city counts equal the city and district rows added column by column.
            Assert.Equal(a["全市"], a["市管"].Zip(a["区管"], (x, y) => x + y).ToArray());
        }
        // a period before any section was made counts none
        const string past = "startDate=2000-01-01&endDate=2000-12-31";
        // A period before the sections were made yields no rows in either report.
        Assert.Equal(0, (await _client.GetJson($"{Api}/classifications?{past}")).GetProperty("child").GetArrayLength());
        Assert.Equal(0, (await _client.GetJson($"{Api}/report-list?{past}")).GetProperty("item2").GetArrayLength());
    }

    [Fact]
    public async Task Push_to_the_user_org_centre_sets_the_cascade_id_and_flag()
    {
        var p = Tag();
        // Two sections share project p, and the third has no project number.
        var first = await Create(new { sectionNumber = p + "1", projectNumber = p, fullSectionNameShort = "一标" });
        var second = await Create(new { sectionNumber = p + "2", projectNumber = p, fullSectionNameShort = "二标" });
        var noProject = await Create(new { sectionNumber = p + "3" });
        var ids = new[] { first, second, noProject }.Select(x => x.GetProperty("id").GetGuid()).ToArray();
        // section-handler takes an array of section ids.
        Assert.True((await _client.PostAsync($"{Api}/section-handler", HttpExtensions.JsonContent(ids))).IsSuccessStatusCode);

        var one = await _host.Find<Section>(ids[0]);
        var two = await _host.Find<Section>(ids[1]);
        Assert.True(one.FlagPushCommonService && two.FlagPushCommonService);
        // both under their project's organisation, as its first and second section
        Assert.Matches(@"^\.0\.\d+\.[12]\.$", one.CascadeId);
        // Removing the last two characters strips "1." or "2.", e.g. ".0.17.1." gives ".0.17.";
        // the sorted pair must be that prefix followed by "1." and then "2.".
        Assert.Equal(new[] { one.CascadeId[..^2] + "1.", one.CascadeId[..^2] + "2." }, new[] { one.CascadeId, two.CascadeId }.Order());
        var three = await _host.Find<Section>(ids[2]);
        // The section without a project is not pushed: its flag is false and its cascade id null.
        Assert.False(three.FlagPushCommonService);
        Assert.Null(three.CascadeId);

        // a pushed section is not pushed again
        one.CascadeId = null;
        // The cleared cascade id is written straight to the repository, bypassing the service.
        using (var scope = _host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepository<Section, Guid>>().UpdateAsync(one, true);
        await _client.PostAsync($"{Api}/section-handler", HttpExtensions.JsonContent(new[] { ids[0] }));
        // A second push leaves it null, because the flag set by the first push keeps the section
        // from being pushed again.
        Assert.Null((await _host.Find<Section>(ids[0])).CascadeId);
    }

    [Fact]
    public async Task Flag_push_common_service_sets_and_clears()
    {
        var p = Tag();
        await Create(new { sectionNumber = p });
        // The body is a list of section numbers; with no flagType the flag is set.
        await _client.PutAsync($"{Api}/flag-push-common-service", HttpExtensions.JsonContent(new[] { p }));
        Assert.True((await Number(p)).FlagPushCommonService);
        // Once flagged, the section drops out of by-no-user.
        Assert.DoesNotContain(p, Numbers(await _client.GetJson($"{Api}/by-no-user")));
        // flagType=false clears the flag again.
        await _client.PutAsync($"{Api}/flag-push-common-service?flagType=false", HttpExtensions.JsonContent(new[] { p }));
        Assert.False((await Number(p)).FlagPushCommonService);
    }
}
