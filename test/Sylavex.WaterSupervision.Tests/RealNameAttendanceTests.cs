/*
 * The tests drive the real-name attendance HTTP API end to end: they post attendance records and
 * sections, then read them back through the CRUD, list, table, report and platform pass-through
 * endpoints. Record builds the attendance body and Section creates a uniquely numbered section.
 * Table builds the table query, and Row, S and Records pull values out of the JSON answers. The
 * class fixture is shared by every test, so data from one test stays visible to the others. For
 * that reason tests use fresh GUIDs, unique user ids or the idempotent generate call, so that
 * their counts hold in any order.
 */
using System.Net;
using System.Text.Json;

namespace Sylavex.WaterSupervision.Tests;

/// <summary>
/// Real-name attendance over HTTP. The platform jobs, PostGenerate and the table jobs call the attendance
/// platform stand-in, which the fixture starts, answering from stubs/AttendancePlatform/data.json:
/// in 2024-11 project P-OLD-1 has manager M1 (24 normal days and one 缺卡) and director D1 (17 days there and
/// 2 days, the 20th and 21st, at P-OLD-2); P-OLD-2 has manager M2 (10 days) and no director.
/// </summary>
public class RealNameAttendanceTests : IClassFixture<AttendancePlatformHost>
{
    private const string Api = "/api/app/real-name-attendance";
    /// <summary>
    /// Project id sent as engId or prjId to the platform pass-through endpoints in the last test;
    /// the asserted names and counts are the platform's answers for it.
    /// </summary>
    private const string Eng = "8be57197-1987-11eb-a51f-fa163eeb10a3";
    /// <summary>
    /// One fixture instance is injected per test class, so every test talks to the same running
    /// host and database.
    /// </summary>
    private readonly WaterSupervisionHost _host;

    public RealNameAttendanceTests(AttendancePlatformHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Builds an attendance body that is already flagged as attended with result 正常; userName falls
    /// back to userId and the role to 项目经理. The by-dtos endpoint reads remarks as a day mask
    /// starting at passDate.
    /// </summary>
    private static object Record(string userId, string date, string prjId = null, string isjPrjId = null, string role = "项目经理",
        string remarks = null, string userName = null) => new
    {
        prjId, isjPrjId, userId, userName = userName ?? userId, workClassName = role, passDate = date, flagAttendance = true,
        result = "正常", remarks
    };

    /// <summary>
    /// Creates a section and returns its number, the key Row later uses to find the section's line
    /// in a table. Either prjId, isjPrjId or both can be set, and the tests use each choice to
    /// decide which attendance records the section counts.
    /// </summary>
    private async Task<string> Section(HttpClient client, string prjId, string isjPrjId = null, string owner = null,
        string district = "市", string sector = null)
    {
        // A random eight-hex suffix keeps sections from different tests, and from repeated
        // generate runs, apart in the shared database.
        var number = "S-" + Guid.NewGuid().ToString("N")[..8];
        await client.PostJson("/api/app/section", new
        {
            sectionNumber = number, fullSectionNameShort = number, projectNumber = "P-" + number, sectionStatus = "在建",
            waterManagementInformationShort = district, ownerCompanyInformation = owner, ownerSectorInformation = sector,
            prjId, isjPrjId
        });
        return number;
    }

    /// <summary>
    /// Single throws when the section is missing or listed twice, so this also asserts that each
    /// section appears exactly once.
    /// </summary>
    private static JsonElement Row(JsonElement table, string sectionNumber) =>
        table.GetProperty("items").EnumerateArray().Single(x => x.GetProperty("sectionNumber").GetString() == sectionNumber);

    /// <summary>
    /// SelectTypes is a JSON object passed in the query string. For example, Table(2024, 11) sends
    /// {"Year":2024,"Month":11,"Day":0,"FlagAttendance":true}, escaped; Day 0 asks for the whole
    /// month, and a positive day counts only up to that day.
    /// </summary>
    private static string Table(int year, int month, int day = 0, bool flag = true) =>
        $"{Api}/table?MaxResultCount=1000&SelectTypes=" +
        Uri.EscapeDataString(JsonSerializer.Serialize(new { Year = year, Month = month, Day = day, FlagAttendance = flag }));

    /// <summary>
    /// Maps a JSON null to a C# null, so a missing director or a cleared field compares equal to
    /// null in the tuple asserts.
    /// </summary>
    private static string S(JsonElement e, string name) => e.GetProperty(name).ValueKind == JsonValueKind.Null ? null : e.GetProperty(name).GetString();

    /// <summary>
    /// The filter is matched against the records; the tests pass either a user id or a prjId prefix
    /// such as P-OLD-.
    /// </summary>
    private static async Task<List<JsonElement>> Records(HttpClient client, string filter) =>
        (await client.GetJson($"{Api}?MaxResultCount=1000&Filter={Uri.EscapeDataString(filter)}")).GetProperty("items").EnumerateArray().ToList();

    [Fact]
    public async Task Crud_and_the_lists_filter_sort_and_page()
    {
        var client = _host.Client();
        var created = await client.PostJson(Api, Record("CRUD-1", "2025-03-02", isjPrjId: "crud"));
        var id = created.GetProperty("id").GetString();
        Assert.Equal("CRUD-1", (await client.GetJson($"{Api}/{id}")).GetProperty("userId").GetString());
        await client.PutJson($"{Api}/{id}", Record("CRUD-1", "2025-03-02", isjPrjId: "crud", userName: "改名"));
        Assert.Equal("改名", (await client.GetJson($"{Api}/{id}")).GetProperty("userName").GetString());
        await client.PostJson(Api, Record("CRUD-1", "2025-03-05", isjPrjId: "crud"));

        // Sorting by PassDate ascending and taking one item shows that paging cuts the items,
        // while totalCount still reports both CRUD-1 records.
        var list = await client.GetJson($"{Api}?Filter=CRUD-1&Sorting=PassDate&MaxResultCount=1");
        Assert.Equal(2, list.GetProperty("totalCount").GetInt32());
        Assert.StartsWith("2025-03-02", list.GetProperty("items")[0].GetProperty("passDate").GetString());

        // These bodies use the personnel fields instead of userId, and the first one sends no
        // gender.
        await client.PostJson(Api, new { name = "实名甲", personnelType = "管理人员", identityCardNumber = "110101199003071234", passDate = "2025-03-01" });
        await client.PostJson(Api, new { name = "实名乙", personnelType = "管理人员", identityCardNumber = "110101199003071244", gender = "女", passDate = "2025-03-01" });
        var paged = await client.GetJson($"{Api}/paginated-list?FilterText=实名&GenderFilter=true&Gender=女&MaxResultCount=10");
        Assert.Equal(1, paged.GetProperty("totalCount").GetInt32());
        var all = await client.GetJson($"{Api}/paginated-list?FilterText=实名&MaxResultCount=10");
        // 实名甲 was posted without a gender, so the asserted 男 is filled in by the service.
        Assert.Equal("男", all.GetProperty("items").EnumerateArray().Single(x => S(x, "name") == "实名甲").GetProperty("gender").GetString());

        Assert.True((await client.DeleteAsync($"{Api}/{id}")).IsSuccessStatusCode);
        // After a delete, reading by id answers 404 rather than an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/{id}")).StatusCode);
    }

    [Fact]
    public async Task Update_list_copies_the_named_props_or_the_whole_row()
    {
        var client = _host.Client();
        var id = (await client.PostJson(Api, Record("UPD-1", "2025-03-02", isjPrjId: "upd"))).GetProperty("id").GetString();
        // With Props=UserName only that property is copied, so the 缺卡 sent in Result is ignored
        // and the stored 正常 stays.
        var only = await client.GetJson($"{Api}/update-list?Dtos[0].Id={id}&Dtos[0].UserName=新名&Dtos[0].Result=缺卡&Props=UserName");
        Assert.Equal(1, only.GetProperty("totalCount").GetInt32());
        var got = await client.GetJson($"{Api}/{id}");
        Assert.Equal(("新名", "正常"), (S(got, "userName"), S(got, "result")));

        // Without Props the whole dto replaces the row, so Result, which is not sent, becomes
        // null.
        await client.GetJson($"{Api}/update-list?Dtos[0].Id={id}&Dtos[0].UserId=UPD-1&Dtos[0].UserName=全改&Dtos[0].PassDate=2025-03-02");
        got = await client.GetJson($"{Api}/{id}");
        Assert.Equal(("全改", null), (S(got, "userName"), S(got, "result")));
    }

    [Fact]
    public async Task Add_by_dtos_makes_a_record_per_marked_day_none_twice_and_not_exist_list_tells_which_are_new()
    {
        var client = _host.Client();
        await client.PostJson(Api, Record("ADD-1", "2025-01-02", isjPrjId: "add"));
        // Each 1 in the mask marks a day from 2025-01-01: 1110001 gives 01, 02, 03 and 07. The 02
        // record already exists and is not added again, which leaves four days in all.
        Assert.True((await client.PostJson($"{Api}/by-dtos", new[] { Record("ADD-1", "2025-01-01", isjPrjId: "add", remarks: "1110001") })).GetBoolean());
        var days = (await Records(client, "ADD-1")).Select(x => x.GetProperty("passDate").GetString()[..10]).OrderBy(x => x).ToList();
        Assert.Equal(new[] { "2025-01-01", "2025-01-02", "2025-01-03", "2025-01-07" }, days);
        // The mask is used up by the expansion and is not stored.
        Assert.All(await Records(client, "ADD-1"), x => Assert.Null(S(x, "remarks")));

        // Mask 11 covers 01 and 02, which both exist, so the count stays at four.
        await client.PostJson($"{Api}/by-dtos", new[] { Record("ADD-1", "2025-01-01", isjPrjId: "add", remarks: "11") });
        Assert.Equal(4, (await Records(client, "ADD-1")).Count);

        // The query asks about 01-03, which exists, and 01-04, which does not, so only 01-04 comes
        // back.
        var notExist = await client.GetJson($"{Api}/not-exist-list?input[0].userId=ADD-1&input[0].isjPrjId=add&input[0].passDate=2025-01-03" +
                                            "&input[1].userId=ADD-1&input[1].isjPrjId=add&input[1].passDate=2025-01-04");
        Assert.Equal("2025-01-04", notExist.GetProperty("items").EnumerateArray().Single().GetProperty("passDate").GetString()[..10]);
    }

    [Fact]
    public async Task Generate_stores_the_normal_days_of_managers_and_directors_once()
    {
        var client = _host.Client();
        var input = new[] { new { prjId = "P-OLD-1", isjProjectName = "西部水厂" }, new { prjId = "P-OLD-2", isjProjectName = "东湖泵站" } };
        Assert.True((await client.PostJson($"{Api}/generate?month=11&year=2024", input)).GetBoolean());
        // Running generate a second time must add nothing; the counts below would double if it
        // did.
        await client.PostJson($"{Api}/generate?month=11&year=2024", input);
        var rows = await Records(client, "P-OLD-");
        Assert.Equal(24, rows.Count(x => S(x, "userName") == "张经理" && S(x, "workClassName") == "项目经理"));
        // The director is picked by workClassId, so the 17 counts only his days at P-OLD-1. The 缺卡
        // day of 张经理 is left out, which is why the count is 24 rather than 25.
        Assert.Equal(17, rows.Count(x => S(x, "userName") == "李总监" && S(x, "workClassId") == "BE86667205808221FAD7ED510E2A8004"));
        Assert.Equal(10, rows.Count(x => S(x, "userName") == "王经理"));
        Assert.All(rows, x => Assert.True(S(x, "result") == "正常" && x.GetProperty("flagAttendance").GetBoolean()));
    }

    [Fact]
    public async Task Table_counts_the_month_days_checks_24_and_18_and_colours_each_section()
    {
        var client = _host.Client();
        // Generate is idempotent, so calling it here is harmless even if another test already ran
        // it.
        await client.PostJson($"{Api}/generate?month=11&year=2024", new[] { new { prjId = "P-OLD-1" }, new { prjId = "P-OLD-2" } });
        var full = await Section(client, "P-OLD-1");
        var half = await Section(client, "P-OLD-2");

        var month = await client.GetJson(Table(2024, 11));
        var row = Row(month, full);
        Assert.Equal(("张经理", "24", true, "绿色"), (S(row, "managerUserName"), S(row, "managerAttendanceSum"),
            row.GetProperty("flagManagerAttendance").GetBoolean(), S(row, "warnManager")));
        // 17 days here, 19 at the platform across its projects: the director passes 18
        Assert.Equal(("李总监", "17(19)", true, "绿色", "绿色"), (S(row, "supervisionUserName"), S(row, "supervisionAttendanceSum"),
            row.GetProperty("flagSupervisionAttendance").GetBoolean(), S(row, "warnSupervision"), S(row, "warnProject")));
        // P-OLD-2 has only 10 manager days and no director, so the manager fails and the project
        // colour is 红色.
        row = Row(month, half);
        Assert.Equal(("10", false, "红色", null, "红色"), (S(row, "managerAttendanceSum"), row.GetProperty("flagManagerAttendance").GetBoolean(),
            S(row, "warnManager"), S(row, "supervisionUserName"), S(row, "warnProject")));

        // The JSON is typed by hand without Day, and the answer matches the table endpoint's month
        // answer.
        var same = await client.GetJson($"{Api}/items-by-select-options?MaxResultCount=1000&SelectTypes=" +
                                        Uri.EscapeDataString("{\"Year\":2024,\"Month\":11,\"FlagAttendance\":true}"));
        Assert.Equal("17(19)", S(Row(same, full), "supervisionAttendanceSum"));
    }

    [Fact]
    public async Task Up_to_a_day_the_standard_is_pro_rata_and_the_colour_follows_the_days_missing()
    {
        var client = _host.Client();
        await client.PostJson($"{Api}/generate?month=11&year=2024", new[] { new { prjId = "P-OLD-1" }, new { prjId = "P-OLD-2" } });
        var full = await Section(client, "P-OLD-1");
        var half = await Section(client, "P-OLD-2");

        // By day 10 the manager has 10 days and is not yet flagged as passing, but the colour is
        // 绿色 because no due day is missing.
        var day10 = await client.GetJson(Table(2024, 11, 10));
        Assert.Equal(("10", false, "绿色"), (S(Row(day10, full), "managerAttendanceSum"),
            Row(day10, full).GetProperty("flagManagerAttendance").GetBoolean(), S(Row(day10, full), "warnManager")));
        Assert.Equal(("10", false), (S(Row(day10, full), "supervisionAttendanceSum"), Row(day10, full).GetProperty("flagSupervisionAttendance").GetBoolean()));
        // by the 20th 16 of 24 days are due: M2 misses 6 (橙色); D1 has 18 at the platform (17 here)
        var day20 = await client.GetJson(Table(2024, 11, 20));
        Assert.Equal("橙色", S(Row(day20, half), "warnManager"));
        Assert.Equal(("17(18)", true), (S(Row(day20, full), "supervisionAttendanceSum"), Row(day20, full).GetProperty("flagSupervisionAttendance").GetBoolean()));

        // 23 days: one short of 24 (蓝色); from 2024-12 a director's total is the stored days across projects,
        // here 17 days and two more elsewhere, one of them the same day: 18 passes
        var isj = Guid.NewGuid().ToString();
        var section = await Section(client, "P-NEW-" + isj[..4], isj);
        // Three mask records: W-M gets Jan 1–23, W-D gets Jan 1–17 on this section, and W-D gets
        // Jan 17–18 on another platform project. Across projects W-D has 18 distinct days, because
        // the 17th is counted once.
        await client.PostJson($"{Api}/by-dtos", new[]
        {
            Record("W-M", "2025-01-01", isjPrjId: isj, remarks: new string('1', 23)),
            Record("W-D", "2025-01-01", isjPrjId: isj, role: "项目总监", remarks: new string('1', 17)),
            Record("W-D", "2025-01-01", isjPrjId: Guid.NewGuid().ToString(), role: "项目总监", remarks: new string('0', 16) + "11")
        });
        var row = Row(await client.GetJson(Table(2025, 1)), section);
        Assert.Equal(("23", false, "蓝色"), (S(row, "managerAttendanceSum"), row.GetProperty("flagManagerAttendance").GetBoolean(), S(row, "warnManager")));
        // The project colour here is 蓝色, the same as the manager's, while the director's is 绿色.
        Assert.Equal(("17(18)", true, "绿色", "蓝色"), (S(row, "supervisionAttendanceSum"), row.GetProperty("flagSupervisionAttendance").GetBoolean(),
            S(row, "warnSupervision"), S(row, "warnProject")));
    }

    [Fact]
    public async Task Months_from_2024_12_count_by_the_platform_id_and_earlier_months_by_the_old_id()
    {
        var client = _host.Client();
        var isj = Guid.NewGuid().ToString();
        var prj = "P-ERA-" + isj[..6];
        var section = await Section(client, prj, isj);
        // E-OLD has 3 November days and 7 December days under the old id; E-NEW has 5 December
        // days under the platform id.
        await client.PostJson($"{Api}/by-dtos", new[]
        {
            Record("E-OLD", "2024-11-01", prjId: prj, remarks: "111"),
            Record("E-NEW", "2024-12-01", isjPrjId: isj, remarks: "11111"),
            Record("E-OLD", "2024-12-01", prjId: prj, remarks: "1111111")
        });
        Assert.Equal(("E-OLD", "3"), (S(Row(await client.GetJson(Table(2024, 11)), section), "managerUserName"),
            S(Row(await client.GetJson(Table(2024, 11)), section), "managerAttendanceSum")));
        // December counts only platform-id records, so E-NEW's 5 days win over E-OLD's 7.
        var december = Row(await client.GetJson(Table(2024, 12)), section);
        Assert.Equal(("E-NEW", "5"), (S(december, "managerUserName"), S(december, "managerAttendanceSum")));

        // without FlagAttendance: from 2024-12 the sections that have a platform id, before it those that have an old id
        var newOnly = await Section(client, null, Guid.NewGuid().ToString());
        var plain = await client.GetJson(Table(2025, 1, flag: false));
        Assert.Contains(plain.GetProperty("items").EnumerateArray(), x => S(x, "sectionNumber") == section);
        var old = (await client.GetJson(Table(2024, 11, flag: false))).GetProperty("items").EnumerateArray().Select(x => S(x, "sectionNumber")).ToList();
        Assert.Equal((true, false), (old.Contains(section), old.Contains(newOnly)));
    }

    [Fact]
    public async Task Report_rolls_units_into_city_district_and_whole_city_rows()
    {
        var client = _host.Client();
        await client.PostJson($"{Api}/generate?month=11&year=2024", new[] { new { prjId = "P-OLD-1" }, new { prjId = "P-OLD-2" } });
        // The owner string is reduced to the unit row 水务集团 in the report.
        var passed = await Section(client, "P-OLD-1", owner: "深圳水务集团/工程部");
        await Section(client, "P-OLD-2", district: "盐田", sector: "盐田");

        var report = await client.GetJson($"{Api}/real-name-excel?month=11&year=2024&day=0&WaterManagementInformationShort={Uri.EscapeDataString("全市")}&flagDetail=true");
        // ToDictionary throws if two report rows share a companyName, so each row name must be
        // unique.
        var rows = report.GetProperty("reportlist").EnumerateArray().ToDictionary(x => S(x, "companyName"));
        // The unit has one section: its manager has 24 days and its director passes, which gives a
        // supervision pass rate of 1.0.
        Assert.Equal(("水务集团", 1, 24.0, 1.0), (S(rows["水务集团"], "companyName"), rows["水务集团"].GetProperty("sectionSumBuilding").GetInt32(),
            rows["水务集团"].GetProperty("managerAttendanceAverage").GetDouble(), rows["水务集团"].GetProperty("supervisionPassRate").GetDouble()));
        Assert.Equal((10.0, 0.0), (rows["盐田"].GetProperty("managerAttendanceAverage").GetDouble(), rows["盐田"].GetProperty("managerPassRate").GetDouble()));
        // a section passes when its manager and its director pass
        Assert.Equal((1.0, 0.0), (rows["水务集团"].GetProperty("sectionPassRate").GetDouble(), rows["盐田"].GetProperty("sectionPassRate").GetDouble()));
        Assert.True(report.GetProperty("list").EnumerateArray().Single(x => S(x, "sectionNumber") == passed).GetProperty("flagAttendance").GetBoolean());
        // Adds up sectionSumBuilding over the report rows whose reportNumber falls in the given
        // range.
        int Sum(Func<int, bool> range) => rows.Values.Where(x => range(x.GetProperty("reportNumber").GetInt32())).Sum(x => x.GetProperty("sectionSumBuilding").GetInt32());
        // 市管 must equal the sum of the rows numbered 101–199, and 区管 the sum of the rows numbered
        // 201–299.
        Assert.Equal(Sum(n => n > 100 && n < 200), rows["市管"].GetProperty("sectionSumBuilding").GetInt32());
        Assert.Equal(Sum(n => n > 200 && n < 300), rows["区管"].GetProperty("sectionSumBuilding").GetInt32());
        // 全市 must equal the sum of the two rows numbered 100 and 200.
        Assert.Equal(Sum(n => n == 100 || n == 200), rows["全市"].GetProperty("sectionSumBuilding").GetInt32());
        Assert.True(report.GetProperty("list").GetArrayLength() >= 2);
        Assert.Equal("companyName", report.GetProperty("headers")[0].GetProperty("value").GetString());

        // up to a day: the colour counts, and a unit's report has no 全市 or 区管 row
        var warn = await client.GetJson($"{Api}/real-name-excel?month=11&year=2024&day=20&WaterManagementInformationShort={Uri.EscapeDataString("盐田")}&flagDetail=false");
        var names = warn.GetProperty("reportlist").EnumerateArray().Select(x => S(x, "companyName")).ToList();
        Assert.Contains("盐田", names);
        Assert.DoesNotContain("全市", names);
        Assert.DoesNotContain("区管", names);
        // With flagDetail=false the per-section list is left out of the answer altogether.
        Assert.False(warn.TryGetProperty("list", out _));
        var yantian = warn.GetProperty("reportlist").EnumerateArray().Single(x => S(x, "companyName") == "盐田");
        // Up to the 20th, every 盐田 section is counted under red.
        Assert.Equal(yantian.GetProperty("sectionSumBuilding").GetInt32(), yantian.GetProperty("red").GetInt32());
    }

    [Fact]
    public async Task Table_list_counts_the_week_of_each_section()
    {
        var client = _host.Client();
        var isj = Guid.NewGuid().ToString();
        var section = await Section(client, null, isj);
        // Records are dated today so that they fall inside the current week that table-list
        // reports.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        await client.PostJson(Api, Record("TL-1", today, isjPrjId: isj));
        await client.PostJson(Api, Record("TL-2", today, isjPrjId: isj));
        // TL-3 is not flagged as attended, so it counts in unComCount rather than comCount.
        await client.PostJson(Api, new { isjPrjId = isj, userId = "TL-3", passDate = today, flagAttendance = false });
        // The table-list row is matched by its name field, which holds the section number.
        var row = (await client.GetJson($"{Api}/table-list")).GetProperty("items").EnumerateArray().Single(x => S(x, "name") == section);
        Assert.Equal((3, 3, 2, 1), (row.GetProperty("allCount").GetInt32(), row.GetProperty("realNameFlagCount").GetInt32(),
            row.GetProperty("comCount").GetInt32(), row.GetProperty("unComCount").GetInt32()));
        // The title shows the week's range, with " 至 " between its two ends.
        Assert.Contains(" 至 ", S(row, "title"));
    }

    [Fact]
    public async Task Platform_answers_are_passed_on_for_a_project()
    {
        var client = _host.Client();
        // Fails with the response body as the message, then clones the root so the element can be
        // used after the document is gone.
        async Task<JsonElement> Text(string url)
        {
            var response = await client.GetAsync(url);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            return JsonDocument.Parse(text).RootElement.Clone();
        }

        Assert.Equal("西部水厂扩建工程", (await Text($"{Api}/new-isj-eng-inform-by-eng-id?engId={Eng}")).GetProperty("engName").GetString());
        Assert.Equal(2, (await Text($"{Api}/new-isj-eng-zone-by-eng-id?engId={Eng}")).GetArrayLength());
        var january = await Text($"{Api}/new-isj-attendance?prjId={Eng}&month=1&year=2025");
        // The January answer lists the platform's records in order: the manager first, then the
        // director.
        Assert.Equal(new[] { "N-M1", "N-D1" }, january.EnumerateArray().Select(x => x.GetProperty("userId").GetString()));
        Assert.Equal(126, (await Text($"{Api}/new-isj-project-user-num?prjId={Eng}")).GetProperty("data").GetProperty("workerNum").GetInt32());
        Assert.Equal(200, (await Text($"{Api}/new-isj-section-attendances?prjId={Eng}")).GetProperty("code").GetInt32());
    }
}
