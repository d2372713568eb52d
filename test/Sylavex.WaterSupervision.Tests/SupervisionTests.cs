/*
 * Drives the water-supervision HTTP API end to end through one shared host fixture, so every test
 * reads and writes the same database. Each test keeps its assertions exact by building numbers and
 * names from Tag(), by filtering on sections it inserted itself, or by comparing report snapshots
 * taken before and after. Theories run the same create, read, update, delete, list, filter, bulk
 * update, bulk delete and upload-import checks over the five routes in Services. Facts cover each
 * route's own select types, refresh jobs, imports keyed by section or inspection number, and
 * classification reports. The last fact checks that a pushed section hands its cascade id on to
 * every row of that section. Private helpers build query strings, insert sections straight into
 * storage and read report cells, treating a missing row as zero.
 */
using static Sylavex.WaterSupervision.Tests.WaterSupervisionHost;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Users;
using Sylavex.WaterSupervision.Companys;
using Sylavex.WaterSupervision.DutyInfoRecords;
using Sylavex.WaterSupervision.RectificationReplys;
using Sylavex.WaterSupervision.Sections;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Sylavex.WaterSupervision.Tests;

/// <summary>Inspections, supervisors, risk sources, hazards, locations and the section cascade handlers.</summary>
public class SupervisionTests : IClassFixture<WaterSupervisionHost>
{
    /// <summary>
    /// One fixture instance serves every test in the class, so rows added by one test stay visible
    /// to the others. It is used for direct inserts and lookups, for scoped and per-user clients,
    /// and for its service provider.
    /// </summary>
    private readonly WaterSupervisionHost _host;
    /// <summary>
    /// The default client, used to set up data and to read rows back. In the scope tests it is the
    /// view that still sees rows outside a scoped user's reach.
    /// </summary>
    private readonly HttpClient _client;

    public SupervisionTests(WaterSupervisionHost host)
    {
        _host = host;
        _client = host.Client();
    }

    /// <summary>
    /// Serializes the anonymous object to JSON and URL-escapes it as the SelectTypes parameter.
    /// Default JsonSerializer keeps property names exactly as written, so the tests pass keys
    /// spelled the way each route expects, for example SectionID, Sectionid or SectionId. For
    /// example, new { SectionID = id } becomes SelectTypes=%7B%22SectionID%22%3A%22…%22%7D.
    /// </summary>
    private static string Q(object selectTypes) => "SelectTypes=" + Uri.EscapeDataString(JsonSerializer.Serialize(selectTypes));

    /// <summary>
    /// Free-text search parameter, escaped because the names searched for are Chinese text.
    /// </summary>
    private static string Q(string filter) => "Filter=" + Uri.EscapeDataString(filter);

    /// <summary>
    /// Inserts a section directly through the host, without the API, so section fields such as the
    /// owner string, the owner company id and the cascade id can be set freely. The district lands
    /// in WaterManagementInformationShort, where the reports tell city sections ("市") apart from
    /// district ones. Passing owner: null gives a section with no owner information.
    /// </summary>
    private Task<Section> AddSection(string district, string owner = "福田区水务局/李四/139", Guid? ownerCompany = null, string cascadeId = null) =>
        _host.Insert(new Section
        {
            SectionNumber = "BD" + Tag(), FullSectionNameShort = "标段" + Tag(), WaterManagementInformationShort = district,
            OwnerCompanyInformation = owner, OwnerCompanyID = ownerCompany, CascadeId = cascadeId
        });

    private static string[] Numbers(JsonElement page, string key) =>
        page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty(key).GetString()).OrderBy(x => x).ToArray();

    /// <summary>
    /// Picks the first row of the named report list whose companyName matches. When none matches,
    /// FirstOrDefault yields a default JsonElement whose ValueKind is Undefined, which Cell reads
    /// as zero.
    /// </summary>
    private static JsonElement Row(JsonElement report, string list, string company) =>
        report.GetProperty(list).EnumerateArray().FirstOrDefault(x => x.GetProperty("companyName").GetString() == company);

    /// <summary>
    /// A missing row counts as 0, so a before/after delta still works for a unit that only appears
    /// after the new rows. For example, with no "市其它" row before and specialEquipment 1 after, the
    /// delta is 1 − 0 = 1.
    /// </summary>
    private static int Cell(JsonElement row, string column) => row.ValueKind == JsonValueKind.Undefined ? 0 : row.GetProperty(column).GetInt32();

    // route, number property, name property
    public static TheoryData<string, string, string> Services => new()
    {
        { "supervision", "supervisionNumber", "supervisionTopic" },
        { "supervisor", "supervisorNumber", "supervisorName" },
        { "risk-source", "riskSourceNumber", "riskSourceName" },
        { "hazard", "hazardNumber", "hazardName" },
        { "location", "locationNumber", "locationName" },
    };

    /// <summary>
    /// A dictionary rather than an anonymous type, so one theory can send each route's own
    /// camelCase property names as the JSON keys.
    /// </summary>
    private static Dictionary<string, object> Dto(string number, string numberKey, string name, string nameKey) =>
        new() { [numberKey] = number, [nameKey] = name };

    // the ids of two new rows named 甲: one in the cascade scope .t.3., one outside it
    private async Task<string[]> InAndOutOfScope(string route, string numberKey, string nameKey) =>
        (await _client.PostJson($"/api/app/{route}/list", new[] { ".t.3.1.", ".t.4.1." }.Select(c => new Dictionary<string, object> { [numberKey] = Tag(), [nameKey] = "甲", ["cascadeId"] = c })))
        .GetProperty("items").EnumerateArray().Select(x => x.GetProperty("id").GetString()).ToArray();

    // ---- the jobs every service has ----

    [Theory, MemberData(nameof(Services))]
    public async Task Get_create_update_delete(string route, string numberKey, string nameKey)
    {
        // The number is kept so the update below can resend it unchanged and alter only the name.
        var number = Tag();
        // Create answers the stored row, and its id drives the update, read and delete that
        // follow.
        var id = (await _client.PostJson($"/api/app/{route}", Dto(number, numberKey, "甲", nameKey))).GetProperty("id").GetString();
        await _client.PutJson($"/api/app/{route}/{id}", Dto(number, numberKey, "乙", nameKey));
        Assert.Equal("乙", (await _client.GetJson($"/api/app/{route}/{id}")).GetProperty(nameKey).GetString());
        Assert.True((await _client.DeleteAsync($"/api/app/{route}/{id}")).IsSuccessStatusCode);
        // After the delete, a read by the same id must answer 404 rather than an empty success.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/app/{route}/{id}")).StatusCode);
    }

    [Theory, MemberData(nameof(Services))]
    public async Task Get_list_with_filter_and_its_select_and_table_forms(string route, string numberKey, string nameKey)
    {
        // A fresh name means the filter below can match only the first posted row. The second
        // row's name does not contain it.
        var name = "名" + Tag();
        await _client.PostJson($"/api/app/{route}/list", new[] { Dto(Tag(), numberKey, name, nameKey), Dto(Tag(), numberKey, "其它" + Tag(), nameKey) });
        // The plain list, the select form and the table form must apply the same Filter and each
        // return exactly that one row.
        foreach (var form in new[] { "", "/select", "/table" })
        {
            var page = await _client.GetJson($"/api/app/{route}{form}?{Q(name)}");
            Assert.Equal(1, page.GetProperty("totalCount").GetInt32());
            Assert.Equal(name, page.GetProperty("items")[0].GetProperty(nameKey).GetString());
        }
    }

    [Theory, MemberData(nameof(Services))]
    public async Task Post_list_answers_the_new_ids(string route, string numberKey, string nameKey)
    {
        // Bulk create answers a page of the created rows, so totalCount equals the number posted.
        var page = await _client.PostJson($"/api/app/{route}/list", new[] { Dto(Tag(), numberKey, "甲", nameKey), Dto(Tag(), numberKey, "乙", nameKey) });
        Assert.Equal(2, page.GetProperty("totalCount").GetInt32());
        var ids = page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("id").GetString()).ToList();
        // The returned ids must be real keys, not Guid.Empty, and each one must then be readable
        // on its own.
        Assert.DoesNotContain(Guid.Empty.ToString(), ids);
        foreach (var id in ids)
            Assert.True((await _client.GetAsync($"/api/app/{route}/{id}")).IsSuccessStatusCode);
    }

    [Theory, MemberData(nameof(Services))]
    public async Task Put_list_copies_the_named_props_by_number_or_maps_the_whole_dto_by_id(string route, string numberKey, string nameKey)
    {
        var number = Tag();
        var id = (await _client.PostJson($"/api/app/{route}", Dto(number, numberKey, "甲", nameKey))).GetProperty("id").GetString();
        // Turns the camelCase JSON key into the C# property name used in props, for example
        // "supervisionTopic" becomes "SupervisionTopic".
        var propName = char.ToUpper(nameKey[0]) + nameKey[1..];
        // First form: the dto carries no id, only the number and a new name, and props limits the
        // copy to the name. The row is found by its number.
        await _client.PutJson($"/api/app/{route}/list", new { dtos = new[] { Dto(number, numberKey, "乙", nameKey) }, props = new[] { propName } });
        Assert.Equal("乙", (await _client.GetJson($"/api/app/{route}/{id}")).GetProperty(nameKey).GetString());
        var whole = Dto(number, numberKey, "丙", nameKey);
        whole["id"] = id;
        // Second form: no props and an id present, so the whole dto is applied to the row with
        // that id.
        await _client.PutJson($"/api/app/{route}/list", new { dtos = new[] { whole } });
        Assert.Equal("丙", (await _client.GetJson($"/api/app/{route}/{id}")).GetProperty(nameKey).GetString());

        // a prop outside the update input (the key) is left as it is
        whole[nameKey] = "丁";
        // With a random id the row can still be reached only through its number. The read on the
        // original id then shows the name was updated and the Id left as it was.
        whole["id"] = Guid.NewGuid();
        await _client.PutJson($"/api/app/{route}/list", new { dtos = new[] { whole }, props = new[] { "Id", propName } });
        Assert.Equal("丁", (await _client.GetJson($"/api/app/{route}/{id}")).GetProperty(nameKey).GetString());

        // a user outside the admin roles changes the rows of its own scope only (supervisors have none)
        if (route == "supervisor") return;
        // rows[0] was created under ".t.3.1.", which lies inside the scope ".t.3."; rows[1] was
        // created under ".t.4.1.", which lies outside it.
        var rows = await InAndOutOfScope(route, numberKey, nameKey);
        // The dtos carry only id and the new name, with flagGuid set. The assertions expect the
        // in-scope row to change and the out-of-scope row to keep "甲".
        await (await _host.ScopedClient(".t.3.")).PutJson($"/api/app/{route}/list",
            new { dtos = rows.Select(x => new Dictionary<string, object> { ["id"] = x, [nameKey] = "乙" }), props = new[] { propName }, flagGuid = true });
        Assert.Equal("乙", (await _client.GetJson($"/api/app/{route}/{rows[0]}")).GetProperty(nameKey).GetString());
        Assert.Equal("甲", (await _client.GetJson($"/api/app/{route}/{rows[1]}")).GetProperty(nameKey).GetString());
    }

    [Theory, MemberData(nameof(Services))]
    public async Task Delete_list_removes_by_id(string route, string numberKey, string nameKey)
    {
        var id = (await _client.PostJson($"/api/app/{route}", Dto(Tag(), numberKey, "甲", nameKey))).GetProperty("id").GetString();
        // DeleteAsync cannot send a body, so the request is built by hand with a JSON array of {
        // id } objects. The reply is a bare JSON boolean.
        var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/app/{route}/list") { Content = JsonContent.Create(new[] { new { id } }) };
        Assert.True((await (await _client.SendAsync(request)).ReadJson()).GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/app/{route}/{id}")).StatusCode);

        // a user outside the admin roles deletes the rows of its own scope only (supervisors have none)
        if (route == "supervisor") return;
        var rows = await InAndOutOfScope(route, numberKey, nameKey);
        // A new request message is built because HttpClient refuses to send the same
        // HttpRequestMessage twice.
        request = new HttpRequestMessage(HttpMethod.Delete, $"/api/app/{route}/list") { Content = JsonContent.Create(rows.Select(x => new { id = x })) };
        // The scoped client deletes both ids in one call. Only the row inside ".t.3." is gone
        // afterwards; the other still answers 200.
        Assert.True((await (await (await _host.ScopedClient(".t.3.")).SendAsync(request)).ReadJson()).GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/app/{route}/{rows[0]}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/api/app/{route}/{rows[1]}")).StatusCode);
    }

    [Theory, MemberData(nameof(Services))]
    public async Task Import_data_from_upload_txt_inserts_each_line(string route, string numberKey, string nameKey)
    {
        // Upload headers name properties in their C# form, so the camelCase keys are capitalised.
        string Pascal(string key) => char.ToUpper(key[0]) + key[1..];
        var name = "导" + Tag();
        // Tab-separated text: one header line, then one data line, with a trailing newline. The
        // reply's items echo the inserted rows.
        var page = await _client.Upload($"/api/app/{route}/import-data-from-upload-txt", $"{Pascal(numberKey)}\t{Pascal(nameKey)}\n{Tag()}\t{name}\n");
        Assert.Equal(name, page.GetProperty("items")[0].GetProperty(nameKey).GetString());
        // A filter by the imported name finds exactly one row, so the line was stored once.
        Assert.Equal(1, (await _client.GetJson($"/api/app/{route}?{Q(name)}")).GetProperty("totalCount").GetInt32());
    }

    // ---- inspections ----

    [Fact]
    public async Task Supervision_list_select_types_and_import_by_section_number()
    {
        // Only this section has a cascade id, so the import below can show that the id is copied
        // from the section.
        var section = await AddSection("市", cascadeId: ".0.51.1.");
        var other = await AddSection("福田");
        await _client.PostJson("/api/app/supervision/list", new object[]
        {
            new { sectionID = section.Id, supervisionNumber = Tag(), supervisionTopic = "安全检查", flagDuty = true },
            new { sectionID = section.Id, supervisionNumber = Tag(), supervisionTopic = "质量检查" },
            new { sectionID = other.Id, supervisionNumber = Tag(), supervisionTopic = "安全检查", flagDuty = true },
        });
        // Filtering by SectionID keeps this section's two inspections and leaves out the matching
        // "安全检查" row of the other section.
        var bySection = await _client.GetJson($"/api/app/supervision?{Q(new { SectionID = section.Id })}");
        Assert.Equal(2, bySection.GetProperty("totalCount").GetInt32());
        // DutyStatus splits the section's two rows on flagDuty: "已记录" matches the one with
        // flagDuty true, "未记录" (below) the one without.
        Assert.Equal(1, (await _client.GetJson($"/api/app/supervision/table?{Q(new { SectionID = section.Id, DutyStatus = "已记录" })}")).GetProperty("totalCount").GetInt32());
        Assert.Equal(1, (await _client.GetJson($"/api/app/supervision/select?{Q(new { SectionID = section.Id, DutyStatus = "未记录" })}")).GetProperty("totalCount").GetInt32());

        var number = Tag();
        // The Remarks column carries the section number. The imported row takes the section's id,
        // short name and cascade id, and remarks comes back null, so the column serves only as the
        // lookup key.
        var imported = await _client.Upload("/api/app/supervision/import-data-from-upload-txt",
            $"SupervisionNumber\tSupervisionTopic\tRemarks\n{number}\t巡查\t{section.SectionNumber}\n");
        var item = imported.GetProperty("items")[0];
        Assert.Equal(section.Id.ToString(), item.GetProperty("sectionID").GetString());
        Assert.Equal(section.FullSectionNameShort, item.GetProperty("fullSectionNameShort").GetString());
        Assert.Equal(".0.51.1.", item.GetProperty("cascadeId").GetString());
        Assert.Equal(JsonValueKind.Null, item.GetProperty("remarks").ValueKind);
        // Three rows now: the two posted earlier plus the imported one.
        Assert.Equal(3, (await _client.GetJson($"/api/app/supervision?{Q(new { SectionID = section.Id })}")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Supervision_refresh_all_moves_the_superior_topic_into_the_type()
    {
        var number = Tag();
        // A topic of "上级检查" is the case refresh-all rewrites.
        var id = (await _client.PostJson("/api/app/supervision", new { supervisionNumber = number, supervisionTopic = "上级检查" })).GetProperty("id").GetString();
        Assert.True((await _client.PostJson("/api/app/supervision/refresh-all", new { })).GetBoolean());
        var item = await _client.GetJson($"/api/app/supervision/{id}");
        Assert.Equal("上级检查", item.GetProperty("supervisionType").GetString());
        // After the refresh the topic is an empty string, not null.
        Assert.Equal("", item.GetProperty("supervisionTopic").GetString());
    }

    [Fact]
    public async Task Supervision_classifications_count_per_topic_city_and_district()
    {
        var city = await AddSection("市");
        var district = await AddSection("福田");
        // Each report test uses its own year, so its date window holds only its own rows even
        // though the database is shared.
        await _client.PostJson("/api/app/supervision/list", new object[]
        {
            new { sectionID = city.Id, supervisionNumber = Tag(), supervisionDate = "2031-03-01", supervisionTopic = "安全检查", supervisionSubTopic = "汛前" },
            new { sectionID = district.Id, supervisionNumber = Tag(), supervisionDate = "2031-03-02", supervisionTopic = "安全检查", supervisionSubTopic = "汛前" },
            new { sectionID = district.Id, supervisionNumber = Tag(), supervisionDate = "2031-03-03", supervisionTopic = "质量检查" },
            new { sectionID = district.Id, supervisionNumber = Tag(), supervisionDate = "2031-07-01", supervisionTopic = "质量检查" },
        });
        // The window ends before the fourth inspection's month, so that row is left out of every
        // count.
        var report = await _client.GetJson("/api/app/supervision/classifications?startDate=2031-01-01&endDate=2031-06-30");
        Assert.Equal(new[] { "reportNumber", "supervisionTopic", "supervisionSum", "bureauSum", "districtSum" },
            report.GetProperty("headers").EnumerateArray().Select(h => h.GetProperty("value").GetString()));
        var rows = report.GetProperty("rows").EnumerateArray().ToList();
        // Formats a row as topic:total/bureau/district. The topic carries the sub-topic joined by
        // a dash when one is set.
        string Line(JsonElement r) => $"{r.GetProperty("supervisionTopic")}:{r.GetProperty("supervisionSum")}/{r.GetProperty("bureauSum")}/{r.GetProperty("districtSum")}";
        // Traced: "安全检查-汛前" has the city row (bureau) and one district row, giving 2/1/1. "质量检查"
        // keeps only its in-window district row, giving 1/0/1. Order() is used because row order
        // is not part of the check, and SkipLast(1) drops the total row.
        Assert.Equal(new[] { "安全检查-汛前:2/1/1", "质量检查:1/0/1" }, rows.SkipLast(1).Select(Line).Order());
        // The last row is the total, with an empty topic and sums 3/1/2 over the rows above it.
        Assert.Equal(":3/1/2", Line(rows[^1]));
    }

    // ---- risk sources ----

    [Fact]
    public async Task Risk_source_list_select_types_and_its_aliases()
    {
        var section = await AddSection("福田");
        // A fresh district value lets the district filter below match only these three rows.
        var district = "区" + Tag();
        await _client.PostJson("/api/app/risk-source/list", new object[]
        {
            new { sectionID = section.Id, riskSourceNumber = Tag(), riskSourceType = "基坑工程", flagDangerousProject = true, waterManagementInformationShort = district },
            new { sectionID = section.Id, riskSourceNumber = Tag(), riskSourceType = "脚手架工程", flagDangerousProject = true, flagExtraDangerous = true, waterManagementInformationShort = district },
            new { sectionID = section.Id, riskSourceNumber = Tag(), riskSourceType = "基坑工程", flagFinish = true, waterManagementInformationShort = district },
        });
        async Task<int> Count(string path, object types) => (await _client.GetJson($"/api/app/risk-source{path}?{Q(types)}")).GetProperty("totalCount").GetInt32();
        Assert.Equal(3, await Count("", new { Sectionid = section.Id }));
        // Only the row flagged extra-dangerous counts as "超危大".
        Assert.Equal(1, await Count("", new { WaterManagementInformationShort = new[] { district }, RiskSourceBuilding = "超危大" }));
        // "危大" matches both rows that have flagDangerousProject set.
        Assert.Equal(2, await Count("/select", new { Sectionid = section.Id, RiskSourceBuilding = "危大" }));
        Assert.Equal(1, await Count("/table", new { Sectionid = section.Id, RiskSourceBuilding = "重大风险" }));
        // Filtering by type counts the finished "基坑工程" row as well, so the result is 2.
        Assert.Equal(2, await Count("/table-by-type", new { Sectionid = section.Id, RiskSourceType = "基坑工程" }));
        // FinishStatus follows flagFinish: one finished row and two unfinished ones.
        Assert.Equal(1, await Count("/items-by-select-options", new { Sectionid = section.Id, FinishStatus = "已结束" }));
        Assert.Equal(2, await Count("/items-by-select-options", new { Sectionid = section.Id, FinishStatus = "未结束" }));
    }

    [Fact]
    public async Task Risk_source_classifications_count_unfinished_per_unit_and_type()
    {
        // The report covers all data in the shared database, so this test checks only the change
        // caused by its own rows.
        var before = await _client.GetJson("/api/app/risk-source/classifications");
        await _client.PostJson("/api/app/risk-source/list", new object[]
        {
            new { riskSourceNumber = Tag(), riskSourceType = "基坑工程", managementCompany = "深圳市水务工程建设管理中心" },
            new { riskSourceNumber = Tag(), riskSourceType = "脚手架工程", managementCompany = "福田" },
            new { riskSourceNumber = Tag(), riskSourceType = "特种设备", managementCompany = "某公司" },
            new { riskSourceNumber = Tag(), riskSourceType = "未知类型" },
            new { riskSourceNumber = Tag(), riskSourceType = "基坑工程", managementCompany = "福田", flagFinish = true },
        });
        var after = await _client.GetJson("/api/app/risk-source/classifications");
        int Delta(string company, string column) => Cell(Row(after, "reportDtos", company), column) - Cell(Row(before, "reportDtos", company), column);
        // The city-wide total row comes first.
        Assert.Equal("全市", after.GetProperty("reportDtos")[0].GetProperty("companyName").GetString());
        Assert.Equal(1, Delta("建管中心", "foundationPit"));
        Assert.Equal(1, Delta("福田", "scaffolding"));
        Assert.Equal(0, Delta("福田", "foundationPit"));
        Assert.Equal(1, Delta("市其它", "specialEquipment"));
        Assert.Equal(1, Delta("区其它", "otherRisk"));
        // Traced: "市管" gains 2 (建管中心 + 市其它), "区管" gains 2 (福田 + 区其它), and "全市" gains all 4
        // unfinished rows. The finished row is in no total.
        Assert.Equal(2, Delta("市管", "sum"));
        Assert.Equal(2, Delta("区管", "sum"));
        Assert.Equal(4, Delta("全市", "sum"));
        Assert.Contains(after.GetProperty("headers").EnumerateArray(), h => h.GetProperty("value").GetString() == "foundationPit");
    }

    [Fact]
    public async Task Risk_source_refreshes_and_import_take_the_section()
    {
        var section = await AddSection("龙岗");
        var id = (await _client.PostJson("/api/app/risk-source", new { sectionID = section.Id, riskSourceNumber = Tag() })).GetProperty("id").GetString();
        // Both refreshes are run in turn before the district is read back from the section.
        Assert.True((await _client.PostJson("/api/app/risk-source/refresh-all", new { })).GetBoolean());
        Assert.True((await _client.PostJson("/api/app/risk-source/refresh-water-manage-all", new { })).GetBoolean());
        // The risk source was created without a district and now carries the section's "龙岗".
        Assert.Equal("龙岗", (await _client.GetJson($"/api/app/risk-source/{id}")).GetProperty("waterManagementInformationShort").GetString());

        // As with inspections, the Remarks column holds the section number that the import looks
        // up.
        var imported = await _client.Upload("/api/app/risk-source/import-data-from-upload-txt",
            $"RiskSourceNumber\tRiskSourceType\tRemarks\n{Tag()}\t围堰工程\t{section.SectionNumber}\n");
        Assert.Equal(section.Id.ToString(), imported.GetProperty("items")[0].GetProperty("sectionID").GetString());
        Assert.Equal(section.FullSectionNameShort, imported.GetProperty("items")[0].GetProperty("fullSectionNameShort").GetString());
        // Two rows under the section: the one created above and the imported one.
        Assert.Equal(2, (await _client.GetJson($"/api/app/risk-source?{Q(new { Sectionid = section.Id })}")).GetProperty("totalCount").GetInt32());
    }

    // ---- hazards ----

    [Fact]
    public async Task Hazard_lists_by_section_by_inspection_and_select_types()
    {
        var section = await AddSection("福田");
        var other = await AddSection("福田");
        // An inspection under the first section, so that exactly one hazard can be tied to it.
        var supervision = (await _client.PostJson("/api/app/supervision", new { sectionID = section.Id, supervisionNumber = Tag() })).GetProperty("id").GetString();
        await _client.PostJson("/api/app/hazard/list", new object[]
        {
            new { sectionID = section.Id, supervisionID = supervision, hazardNumber = Tag(), hazardType = "文明施工", dutySum = 1, flagPenalty = true },
            new { sectionID = section.Id, hazardNumber = Tag(), hazardType = "安全隐患" },
            new { sectionID = other.Id, hazardNumber = Tag(), hazardType = "文明施工" },
        });
        // The section id goes in the path; only the first section's two hazards are counted.
        Assert.Equal(2, (await _client.GetJson($"/api/app/hazard/{section.Id}/table-by-section")).GetProperty("totalCount").GetInt32());
        // Only the hazard posted with this supervisionID is listed under the inspection.
        var byInspection = await _client.GetJson($"/api/app/hazard/{supervision}/table-by-supervision");
        Assert.Equal(1, byInspection.GetProperty("totalCount").GetInt32());
        Assert.Equal("文明施工", byInspection.GetProperty("items")[0].GetProperty("hazardType").GetString());
        async Task<int> Count(object types) => (await _client.GetJson($"/api/app/hazard?{Q(types)}")).GetProperty("totalCount").GetInt32();
        // Within the section, only the hazard with dutySum 1 counts as "已记录".
        Assert.Equal(1, await Count(new { SectionID = section.Id, DutyStatus = "已记录" }));
        // Of the section's two hazards, only the one without flagPenalty counts as "未处罚".
        Assert.Equal(1, await Count(new { SectionID = section.Id, PenaltyStatus = "未处罚" }));
        Assert.Equal(1, await Count(new { SupervisionID = supervision, PenaltyStatus = "已处罚" }));
    }

    [Fact]
    public async Task Hazard_import_and_refresh_all_take_the_inspection_and_the_unit()
    {
        // The company is inserted so the section's OwnerCompanyID can point at it. The owner
        // string begins with the same full name.
        var company = await _host.Insert(new Company { CompanyName = "深圳市水务工程建设管理中心", CompanyNameShort = "建管中心" });
        var section = await AddSection("市", "深圳市水务工程建设管理中心/张三/138", company.Id, ".0.52.1.");
        var supervisionNumber = Tag();
        var supervisionId = (await _client.PostJson("/api/app/supervision", new
        {
            sectionID = section.Id, fullSectionNameShort = section.FullSectionNameShort, cascadeId = section.CascadeId,
            supervisionNumber, supervisionDate = "2030-05-01"
        })).GetProperty("id").GetString();

        // Upload keyed by SupervisionNumber only. The hazard takes the inspection's id and,
        // through it, the section's id and cascade id and the owner company's full name.
        var imported = (await _client.Upload("/api/app/hazard/import-data-from-upload-txt",
            $"SupervisionNumber\tHazardNumber\tHazardType\n{supervisionNumber}\t{Tag()}\t安全隐患\n")).GetProperty("items")[0];
        Assert.Equal(supervisionId, imported.GetProperty("supervisionID").GetString());
        Assert.Equal(section.Id.ToString(), imported.GetProperty("sectionID").GetString());
        Assert.Equal(".0.52.1.", imported.GetProperty("cascadeId").GetString());
        Assert.Equal("深圳市水务工程建设管理中心", imported.GetProperty("managementCompany").GetString());

        // an inspection of a city section without owner information leaves the unit empty
        var bare = await AddSection("市", owner: null);
        var bareNumber = Tag();
        await _client.PostJson("/api/app/supervision", new { sectionID = bare.Id, supervisionNumber = bareNumber });
        var bareItem = (await _client.Upload("/api/app/hazard/import-data-from-upload-txt", $"SupervisionNumber\tHazardNumber\n{bareNumber}\t{Tag()}\n")).GetProperty("items")[0];
        Assert.Equal(bare.Id.ToString(), bareItem.GetProperty("sectionID").GetString());
        // The same bare inspection is also sent through the single create endpoint; its result is
        // not asserted.
        await _client.PostJson("/api/app/hazard", new { supervisionNumber = bareNumber, hazardNumber = Tag() });

        // A hazard created with only the inspection number. refresh-all fills in the inspection
        // id, section id, inspection date and management company.
        var id = (await _client.PostJson("/api/app/hazard", new { supervisionNumber, hazardNumber = Tag() })).GetProperty("id").GetString();
        Assert.True((await _client.PostJson("/api/app/hazard/refresh-all", new { })).GetBoolean());
        var refreshed = await _client.GetJson($"/api/app/hazard/{id}");
        Assert.Equal(supervisionId, refreshed.GetProperty("supervisionID").GetString());
        Assert.Equal(section.Id.ToString(), refreshed.GetProperty("sectionID").GetString());
        // The inspection date comes back as a date-time with no offset.
        Assert.Equal("2030-05-01T00:00:00", refreshed.GetProperty("supervisionDate").GetString());
        Assert.Equal("深圳市水务工程建设管理中心", refreshed.GetProperty("managementCompany").GetString());
    }

    [Fact]
    public async Task Hazard_refresh_duty_all_takes_the_inspection_date_and_the_penalty()
    {
        var supervision = (await _client.PostJson("/api/app/supervision", new { supervisionNumber = Tag(), supervisionLevel = "一级", supervisionDate = "2030-06-01" })).GetProperty("id").GetString();
        var hazard = (await _client.PostJson("/api/app/hazard", new { supervisionID = supervision, hazardNumber = Tag() })).GetProperty("id").GetString();
        var untouched = (await _client.PostJson("/api/app/hazard", new { hazardNumber = Tag() })).GetProperty("id").GetString();
        // Duty records are inserted directly. The record with FlagPenalty true should set the
        // hazard's flagPenalty on refresh.
        await _host.Insert(new DutyInfoRecord { HazardId = Guid.Parse(hazard), FlagPenalty = true });
        // This hazard has no inspection and a record with FlagPenalty false, so the refresh must
        // leave its flagPenalty false.
        await _host.Insert(new DutyInfoRecord { HazardId = Guid.Parse(untouched), FlagPenalty = false });
        Assert.True((await _client.PostJson("/api/app/hazard/refresh-duty-all", new { })).GetBoolean());
        var item = await _client.GetJson($"/api/app/hazard/{hazard}");
        Assert.Equal("2030-06-01T00:00:00", item.GetProperty("supervisionDate").GetString());
        Assert.True(item.GetProperty("flagPenalty").GetBoolean());
        Assert.False((await _client.GetJson($"/api/app/hazard/{untouched}")).GetProperty("flagPenalty").GetBoolean());
    }

    [Fact]
    public async Task Hazard_classifications_count_inspections_and_hazards_per_unit()
    {
        var company = await _host.Insert(new Company { CompanyName = "深圳市东江水源工程管理处", CompanyNameShort = "东江管理处" });
        // The city section's owner company gives the unit name "东江管理处" under which its inspection
        // is counted.
        var city = await AddSection("市", "深圳市东江水源工程管理处/张三/138", company.Id);
        var district = await AddSection("南山");
        await _client.PostJson("/api/app/supervision/list", new object[]
        {
            new { sectionID = city.Id, supervisionNumber = Tag(), supervisionDate = "2032-03-01" },
            new { sectionID = district.Id, supervisionNumber = Tag(), supervisionDate = "2032-03-02" },
            new { sectionID = district.Id, supervisionNumber = Tag(), supervisionDate = "2032-03-03" },
        });
        // Hazards name their unit by short name directly, with no section, so the hazard columns
        // come only from managementCompany and hazardType.
        await _client.PostJson("/api/app/hazard/list", new object[]
        {
            new { hazardNumber = Tag(), supervisionDate = "2032-03-01", managementCompany = "东江管理处", hazardType = "安全隐患" },
            new { hazardNumber = Tag(), supervisionDate = "2032-03-02", managementCompany = "南山", hazardType = "文明施工" },
            new { hazardNumber = Tag(), supervisionDate = "2032-03-02", managementCompany = "南山", hazardType = "新类型" },
            new { hazardNumber = Tag(), supervisionDate = "2032-03-03", managementCompany = "南山", hazardType = (string)null },
        });
        var report = await _client.GetJson("/api/app/hazard/classifications?startDate=2032-01-01&endDate=2032-12-31");
        var dj = Row(report, "reportDtos", "东江管理处");
        // 东江管理处: one inspection from the city section, one safety hazard, sum 1.
        Assert.Equal((1, 1, 1), (Cell(dj, "supervisionSum"), Cell(dj, "safetyHazards"), Cell(dj, "sum")));
        var ns = Row(report, "reportDtos", "南山");
        // 南山: the two district inspections, one "文明施工", two others, sum 3.
        Assert.Equal((2, 1, 2, 3), (Cell(ns, "supervisionSum"), Cell(ns, "civilizedConstruction"), Cell(ns, "other"), Cell(ns, "sum")));
        Assert.Equal((1, 1), (Cell(Row(report, "reportDtos", "市管"), "supervisionSum"), Cell(Row(report, "reportDtos", "市管"), "sum")));
        Assert.Equal((2, 3), (Cell(Row(report, "reportDtos", "区管"), "supervisionSum"), Cell(Row(report, "reportDtos", "区管"), "sum")));
        // 全市 adds 市管 (1 inspection, 1 hazard) and 区管 (2, 3) to give (3, 4).
        Assert.Equal((3, 4), (Cell(Row(report, "reportDtos", "全市"), "supervisionSum"), Cell(Row(report, "reportDtos", "全市"), "sum")));
        // No 福田 row: units with nothing in the window get no row at all.
        Assert.Equal(JsonValueKind.Undefined, Row(report, "reportDtos", "福田").ValueKind);
        Assert.Equal("supervisionSum", report.GetProperty("headers")[1].GetProperty("value").GetString());
    }

    // ---- locations ----

    [Fact]
    public async Task Location_select_types_import_and_refresh_all()
    {
        var section = await AddSection("宝安");
        var district = "区" + Tag();
        // A fresh district keeps the table filter below limited to these two locations.
        var id = (await _client.PostJson("/api/app/location", new { sectionID = section.Id, locationNumber = Tag(), locationType = "泵站", waterManagementInformationShort = district })).GetProperty("id").GetString();
        await _client.PostJson("/api/app/location", new { sectionID = section.Id, locationNumber = Tag(), locationType = "管线", waterManagementInformationShort = district });
        Assert.Equal(2, (await _client.GetJson($"/api/app/location?{Q(new { SectionId = section.Id })}")).GetProperty("totalCount").GetInt32());
        Assert.Equal(1, (await _client.GetJson($"/api/app/location/table?{Q(new { WaterManagementInformationShort = new[] { district }, LocationType = "泵站" })}")).GetProperty("totalCount").GetInt32());

        // The location was created without fullSectionNameShort; refresh-all copies it from the
        // section.
        Assert.True((await _client.PostJson("/api/app/location/refresh-all", new { })).GetBoolean());
        Assert.Equal(section.FullSectionNameShort, (await _client.GetJson($"/api/app/location/{id}")).GetProperty("fullSectionNameShort").GetString());

        // Import with the section number in Remarks, as for the other services.
        var imported = await _client.Upload("/api/app/location/import-data-from-upload-txt", $"LocationNumber\tLocationName\tRemarks\n{Tag()}\t闸门\t{section.SectionNumber}\n");
        Assert.Equal(section.Id.ToString(), imported.GetProperty("items")[0].GetProperty("sectionID").GetString());
        // Three under the section: the two created above and the imported one.
        Assert.Equal(3, (await _client.GetJson($"/api/app/location/select?{Q(new { SectionId = section.Id })}")).GetProperty("totalCount").GetInt32());
    }

    // ---- the section's cascade id reaches its rows ----

    [Fact]
    public async Task A_sections_round_trip_through_the_user_org_centre_gives_every_row_of_the_section_its_cascade_id()
    {
        // A section with no cascade id yet and with a project number set.
        var section = await _host.Insert(new Section { SectionNumber = "BD" + Tag(), ProjectNumber = "XM" + Tag(), FullSectionNameShort = "标段" });
        var other = await AddSection("福田", cascadeId: ".0.53.2.");
        await _client.PostJson("/api/app/supervision", new { sectionID = section.Id, supervisionNumber = Tag() });
        await _client.PostJson("/api/app/hazard", new { sectionID = section.Id, hazardNumber = Tag() });
        await _client.PostJson("/api/app/risk-source", new { sectionID = section.Id, riskSourceNumber = Tag() });
        await _client.PostJson("/api/app/location", new { sectionID = section.Id, locationNumber = Tag() });
        // A hazard in another section with its own cascade id, which the push must leave alone.
        var otherHazard = (await _client.PostJson("/api/app/hazard", new { sectionID = other.Id, hazardNumber = Tag(), cascadeId = ".0.53.2." })).GetProperty("id").GetString();
        // Inserted directly rather than through the API, so the check below shows the cascade id
        // reaches this entity too.
        var reply = await _host.Insert(new RectificationReply { SectionID = section.Id, RectificationReplyNumber = Tag() });

        // the section is pushed: the centre makes its organisation, the section takes its cascade id and passes it on
        var pushed = await _client.PostAsync("/api/app/section/section-handler",
            new StringContent(JsonSerializer.Serialize(new[] { section.Id }), System.Text.Encoding.UTF8, "application/json"));
        Assert.True(pushed.IsSuccessStatusCode);
        var cascadeId = (await _host.Find<Section>(section.Id)).CascadeId;
        // The new cascade id has the form ".0.N.1.", with N a number.
        Assert.Matches(@"^\.0\.\d+\.1\.$", cascadeId);

        // a user of the section's organisation sees the section's rows
        var userName = "u" + Tag();
        // A service scope resolves the identity manager and repositories needed to add a user
        // outside the API.
        using (var scope = _host.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<IdentityUserManager>();
            var user = new IdentityUser(userName, userName + "@example.com");
            // The admin password is reused only so the new user has a password the host client can
            // log in with.
            Assert.True((await users.CreateAsync(user, WaterSupervisionHost.AdminPassword)).Succeeded);
            // Single() requires exactly one organisation with the section's new cascade id.
            var org = (await scope.ServiceProvider.GetRequiredService<IRepository<Organization, Guid>>().GetQueryableAsync()).Single(x => x.CascadeId == cascadeId);
            // Links the user to that organisation and saves at once, before the user logs in.
            await scope.ServiceProvider.GetRequiredService<IRepository<UserOrganization>>().InsertAsync(new UserOrganization { UserId = user.Id, OrganizationId = org.Id }, true);
        }
        // A client logged in as the new user.
        var client = _host.Client(userName, WaterSupervisionHost.AdminPassword);
        foreach (var route in new[] { "supervision", "hazard", "risk-source", "location" })
        {
            var page = await client.GetJson($"/api/app/{route}");
            // Each route shows this user exactly one row out of the shared data: the section's
            // row, carrying the new cascade id.
            Assert.Equal(1, page.GetProperty("totalCount").GetInt32());
            Assert.Equal(cascadeId, page.GetProperty("items")[0].GetProperty("cascadeId").GetString());
        }
        // The rectification reply took the cascade id too, though it was never created through the
        // API.
        Assert.Equal(cascadeId, (await _host.Find<RectificationReply>(reply.Id)).CascadeId);
        // The other section's hazard keeps its own cascade id after the push.
        Assert.Equal(".0.53.2.", (await _client.GetJson($"/api/app/hazard/{otherHazard}")).GetProperty("cascadeId").GetString());
    }
}
