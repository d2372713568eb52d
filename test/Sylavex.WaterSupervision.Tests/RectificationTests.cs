/*
 * Integration tests that drive six app services over HTTP through one host fixture shared by the
 * class. They post JSON, read back pages and check status codes. Theories run the same create,
 * list, batch and import steps against each service, chosen by route segment and number field
 * name. Facts then cover reply tables, section matching on import, notice refresh and the two text
 * exports. Sections are written straight into the database context so imports and refreshes have
 * rows to match, and values carry Guid fragments so rows left by other tests do not disturb the
 * counts.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.WaterSupervision.EntityFrameworkCore;
using Sylavex.WaterSupervision.Sections;

namespace Sylavex.WaterSupervision.Tests;

/// <summary>Rectification notices and replies, section monthly, holiday and emergency records, underground excavations.</summary>
public class RectificationTests : IClassFixture<WaterSupervisionHost>
{
    /// <summary>
    /// Route prefix; each test appends a service segment such as "rectification-notice" and then an
    /// id or action path.
    /// </summary>
    private const string Api = "/api/app/";
    /// <summary>
    /// One fixture instance is shared by every test in the class, so the database keeps rows
    /// between tests; assertions filter on unique values rather than on totals.
    /// </summary>
    private readonly WaterSupervisionHost _host;
    /// <summary>
    /// The default client passes authorization; the 401 checks build a second client with
    /// Client(null) to contrast with it.
    /// </summary>
    private readonly HttpClient _client;

    public RectificationTests(WaterSupervisionHost host)
    {
        _host = host;
        _client = host.Client();
    }

    /// <summary>
    /// Appends the first eight hex digits of a fresh Guid, e.g. "BD" + "3f2a9c1e" gives
    /// "BD3f2a9c1e", so repeated runs against the shared database do not collide.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>Stores a section (市 or a district, with an owner) and returns it.</summary>
    private Section AddSection(string water, string owner = null) => _host.Service(sp =>
    {
        // CascadeId is made dot-delimited, "." + eight hex digits + ".", so it has the same form
        // as the scoped ids the services compare against.
        var section = new Section
        {
            Id = Guid.NewGuid(), SectionNumber = Unique("BD"), FullSectionNameShort = Unique("标段"),
            CascadeId = "." + Unique("") + ".", WaterManagementInformationShort = water, OwnerCompanyInformation = owner,
        };
        // The context comes from the provider the host passes in; SaveChanges must run before
        // returning so the HTTP calls that follow find the section in the database.
        var db = sp.GetRequiredService<WaterSupervisionDbContext>();
        db.Add(section);
        db.SaveChanges();
        return section;
    });

    /// <summary>
    /// Upper-cases only the first character, e.g. "rectificationNoticeNumber" becomes
    /// "RectificationNoticeNumber", the property-name form the batch PUT expects in its props list.
    /// </summary>
    private static string Pascal(string name) => char.ToUpperInvariant(name[0]) + name[1..];
    /// <summary>
    /// Returns the entries under "items" of a paged result as an array, so tests can index or count
    /// rows.
    /// </summary>
    private static JsonElement[] Items(JsonElement page) => page.GetProperty("items").EnumerateArray().ToArray();
    /// <summary>
    /// Reads a property as text whatever its JSON kind, so Guid ids and string numbers compare as
    /// strings.
    /// </summary>
    private static string Text(JsonElement item, string name) => item.GetProperty(name).ToString();

    // ---- the jobs every service has ----

    [Theory]
    [InlineData("rectification-notice", "rectificationNoticeNumber")]
    [InlineData("rectification-reply", "rectificationReplyNumber")]
    [InlineData("section-monthly", "sectionNumber")]
    [InlineData("section-holiday", "sectionHolidayNumber")]
    [InlineData("section-emergency", "sectionEmergencyNumber")]
    [InlineData("feature-underground-excavation", "featureUndergroundExcavationNumber")]
    public async Task Get_create_update_delete(string service, string number)
    {
        // The body is a dictionary keyed by the camel-case field name, which lets one theory send
        // the number property of every DTO type.
        var created = await _client.PostJson(Api + service, new Dictionary<string, object> { [number] = "A1" });
        var id = Text(created, "id");
        // A GET by the returned id must give back the value that was posted.
        Assert.Equal("A1", Text(await _client.GetJson($"{Api}{service}/{id}"), number));
        // The PUT carries only the number field; the GET after it proves that field was stored.
        await _client.PutJson($"{Api}{service}/{id}", new Dictionary<string, object> { [number] = "A2" });
        Assert.Equal("A2", Text(await _client.GetJson($"{Api}{service}/{id}"), number));
        // Deleting answers 200, and a GET on the same id afterwards must answer 404.
        Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync($"{Api}{service}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}{service}/{id}")).StatusCode);
    }

    /// <summary>GetListAsync with Filter on one of the class's filter properties, and its Select and Table forms.</summary>
    [Theory]
    [InlineData("rectification-notice", "rectificationNoticeNumber", true)]
    [InlineData("rectification-reply", "supervisionNumber", true)]
    [InlineData("section-monthly", "sectionID", false)]
    [InlineData("section-holiday", "sectionHolidayNumber", true)]
    [InlineData("section-emergency", "sectionNumber", true)]
    [InlineData("feature-underground-excavation", "riskSourceId", true)]
    public async Task List_filter_select_and_table(string service, string field, bool selectAndTable)
    {
        // Fields ending in Id or ID get a Guid string, others a unique text, so the value suits
        // the field; the two values differ so the filter has to tell them apart.
        var wanted = field.EndsWith("Id") || field.EndsWith("ID") ? Guid.NewGuid().ToString() : Unique("F");
        // The second row gets a different value of the same kind, so a filter that ignored its
        // input would return two rows.
        var other = field.EndsWith("Id") || field.EndsWith("ID") ? Guid.NewGuid().ToString() : Unique("F");
        foreach (var value in new[] { wanted, other })
            await _client.PostJson(Api + service, new Dictionary<string, object> { [field] = value });

        // The SelectTypes JSON is escaped into the query; the count of one below requires the
        // wanted row to survive with that option present.
        var query = $"?Filter={wanted}&SelectTypes={Uri.EscapeDataString("{\"RiskSourceBuilding\":[\"在建\"]}")}";
        var page = await _client.GetJson(Api + service + query);
        // Exactly one row matches the unique filter value, although other tests may have added
        // rows to the same table.
        Assert.Equal(1, page.GetProperty("totalCount").GetInt32());
        Assert.Equal(wanted, Text(Items(page)[0], field));
        // Without a filter both posted rows are listed; the bound is at least two because the
        // shared database may hold more.
        Assert.True((await _client.GetJson(Api + service)).GetProperty("totalCount").GetInt32() >= 2);
        // The same query from a client without credentials must answer 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client(null).GetAsync(Api + service + query)).StatusCode);
        // Only section-monthly is run with false, so the /select and /table forms are checked for
        // the other five services.
        if (!selectAndTable) return;
        foreach (var form in new[] { "/select", "/table" })
        {
            // Each form gets the same filter and SelectTypes query as the main list.
            var rows = await _client.GetJson(Api + service + form + query);
            Assert.Equal(1, rows.GetProperty("totalCount").GetInt32());
            // Each form must return a single row whose id is the one the main list returned.
            Assert.Equal(Text(Items(page)[0], "id"), Text(Items(rows).Single(), "id"));
        }
    }

    [Theory]
    [InlineData("rectification-notice", "rectificationNoticeNumber")]
    [InlineData("rectification-reply", "rectificationReplyNumber")]
    [InlineData("section-holiday", "sectionHolidayNumber")]
    [InlineData("section-emergency", "sectionEmergencyNumber")]
    [InlineData("feature-underground-excavation", "featureUndergroundExcavationNumber")]
    public async Task Post_put_and_delete_lists(string service, string number)
    {
        // Three unique numbers, so the rows posted here can be found again whatever else the table
        // holds.
        var (a, b, c) = (Unique("P"), Unique("P"), Unique("P"));
        // POST /list takes an array of DTOs and answers with a page whose items carry the new ids.
        var posted = Items(await _client.PostJson(Api + service + "/list", new[] { a, b, c }.Select(n => new Dictionary<string, object> { [number] = n })));
        Assert.Equal(3, posted.Length);
        var ids = posted.Select(x => Text(x, "id")).ToArray();

        // An unsigned caller gets 401 and changes nothing: the lines below find the rows as posted.
        var anonymous = _host.Client(null);
        // Each request's body has the shape a signed-in call would use: an array for POST, dtos,
        // props and flagGuid for PUT, and a list of ids for DELETE. Every one must answer 401, and
        // the assertions after the loop read the rows unchanged.
        foreach (var (method, body) in new (HttpMethod, object)[] {
            (HttpMethod.Post, new[] { new Dictionary<string, object> { [number] = Unique("P") } }),
            (HttpMethod.Put, new { dtos = new[] { new Dictionary<string, object> { ["id"] = ids[1], [number] = "x" } }, props = new[] { Pascal(number) }, flagGuid = true }),
            (HttpMethod.Delete, ids.Select(id => new { id })) })
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.SendAsync(new HttpRequestMessage(method, Api + service + "/list") { Content = HttpExtensions.JsonContent(body) })).StatusCode);

        // Props by Id, Props by number (the class's key), and the whole Dto by Id.
        await _client.PutJson(Api + service + "/list", new { dtos = new[] { new Dictionary<string, object> { ["id"] = ids[0], [number] = a + "x" } }, props = new[] { Pascal(number) }, flagGuid = true });
        // This DTO has no id and no flagGuid, so the row is found by its number b; only CascadeId
        // is written, and the single returned item must carry the id of that row.
        var byNumber = await _client.PutJson(Api + service + "/list", new { dtos = new[] { new Dictionary<string, object> { [number] = b, ["cascadeId"] = ".9." } }, props = new[] { "CascadeId" } });
        Assert.Equal(ids[1], Text(Items(byNumber).Single(), "id"));
        // No props are given, so the whole DTO is applied to the row found by its id.
        await _client.PutJson(Api + service + "/list", new { dtos = new[] { new Dictionary<string, object> { ["id"] = ids[2], [number] = c + "y" } } });
        // Each of the three rows shows the change its own PUT form made, and nothing else.
        Assert.Equal(a + "x", Text(await _client.GetJson($"{Api}{service}/{ids[0]}"), number));
        Assert.Equal(".9.", Text(await _client.GetJson($"{Api}{service}/{ids[1]}"), "cascadeId"));
        Assert.Equal(c + "y", Text(await _client.GetJson($"{Api}{service}/{ids[2]}"), number));

        // The DELETE body lists objects of the form {id}; HttpRequestMessage is used because
        // DeleteAsync cannot send a body.
        var delete = new HttpRequestMessage(HttpMethod.Delete, Api + service + "/list") { Content = HttpExtensions.JsonContent(ids.Select(id => new { id })) };
        // The batch delete answers with the JSON literal true as its body.
        Assert.Equal("true", await (await _client.SendAsync(delete)).Content.ReadAsStringAsync());
        foreach (var id in ids)
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}{service}/{id}")).StatusCode);

        // The cascade-scope checks below run only for the two rectification services.
        if (!service.StartsWith("rectification")) return;
        // A user of .t.3. changes and deletes only the rows within its scope.
        var scoped = await _host.ScopedClient(".t.3.");
        // One row lies under ".t.3.1.", inside the scope, and the other under ".9.", outside it;
        // both are posted by the default client.
        var rows = Items(await _client.PostJson(Api + service + "/list", new[] { ".t.3.1.", ".9." }.Select(c => new Dictionary<string, object> { [number] = Unique("S"), ["cascadeId"] = c })));
        var (mine, other) = (Text(rows[0], "id"), Text(rows[1], "id"));
        // The scoped PUT names both ids, but the answer must list only the row inside the scope.
        var put = await scoped.PutJson(Api + service + "/list", new { dtos = new[] { mine, other }.Select(id => new Dictionary<string, object> { ["id"] = id, [number] = "z" }), props = new[] { Pascal(number) }, flagGuid = true });
        Assert.Equal(mine, Text(Items(put).Single(), "id"));
        // The scoped DELETE also names both ids, and its answer is not checked; the two reads
        // below show which row it removed.
        await scoped.SendAsync(new HttpRequestMessage(HttpMethod.Delete, Api + service + "/list") { Content = HttpExtensions.JsonContent(new[] { mine, other }.Select(id => new { id })) });
        // The in-scope row is gone for the default client, while the out-of-scope row keeps its
        // original number, so neither the PUT nor the DELETE touched it.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"{Api}{service}/{mine}")).StatusCode);
        Assert.Equal(Text(rows[1], number), Text(await _client.GetJson($"{Api}{service}/{other}"), number));
    }

    [Theory]
    [InlineData("rectification-notice", "RectificationNoticeNumber", true)]
    [InlineData("rectification-reply", "RectificationReplyNumber", true)]
    [InlineData("section-monthly", "SectionNumber", true)]
    [InlineData("feature-underground-excavation", "FeatureUndergroundExcavationNumber", false)]
    public async Task Import_data_from_upload_txt(string service, string number, bool saves)
    {
        // The theory passes the Pascal-case header; lowering its first character gives the JSON
        // field name, e.g. "SectionNumber" becomes "sectionNumber".
        var (value, field) = (Unique("I"), char.ToLowerInvariant(number[0]) + number[1..]);
        // The upload is a header line naming the number column, then a single data row, separated
        // by "\n".
        var answer = await _client.Upload(Api + service + "/import-data-from-upload-txt", $"{number}\n{value}\n");
        // Every service echoes the parsed row in its answer, whether or not it stores it.
        Assert.Equal(value, Text(Items(answer).Single(), field));
        // A page size of 1000 so the new row is not cut off by paging in the shared table.
        var stored = Items(await _client.GetJson(Api + service + "?MaxResultCount=1000"));
        // The saves flag separates the imports that store rows from the underground excavation
        // import, which only parses them.
        Assert.Equal(saves, stored.Any(x => Text(x, field) == value));
    }

    [Fact]
    public async Task Jobs_need_a_signed_in_user()
    {
        var anonymous = _host.Client(null);
        // Each of the three job routes answers 401 to a caller without credentials.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync(Api + "rectification-notice/refresh-all", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(Api + "rectification-reply/table-by-type")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync(Api + "section-monthly/from-section", null)).StatusCode);
    }

    // ---- rectification replies ----

    [Fact]
    public async Task Table_by_type_gives_the_replies_of_one_section()
    {
        // Two sections, so the table can show that rows of the other section are left out.
        var (mine, other) = (AddSection("福田"), AddSection("罗湖"));
        // Two replies belong to mine and one to other.
        await _client.PostJson(Api + "rectification-reply/list", new object[]
        {
            new { rectificationReplyNumber = Unique("HF"), sectionID = mine.Id }, new { rectificationReplyNumber = Unique("HF"), sectionID = mine.Id },
            new { rectificationReplyNumber = Unique("HF"), sectionID = other.Id },
        });
        // The section id is passed as the query parameter sectionid.
        var page = await _client.GetJson($"{Api}rectification-reply/table-by-type?sectionid={mine.Id}");
        // Only the two replies of mine come back, and each of them carries mine's id.
        Assert.Equal(2, page.GetProperty("totalCount").GetInt32());
        Assert.All(Items(page), x => Assert.Equal(mine.Id.ToString(), Text(x, "sectionID")));
        var numbers = Items(page).Select(x => Text(x, "rectificationReplyNumber")).ToList();
        // Rows come back with their reply numbers in descending ordinal order.
        Assert.Equal(numbers.OrderByDescending(x => x, StringComparer.Ordinal), numbers);
    }

    [Fact]
    public async Task Reply_import_matches_the_section_number_in_remarks()
    {
        var section = AddSection("市");
        // Tab-separated upload in which the Remarks column holds a section number: HF-a names the
        // stored section, and HF-b names one that does not exist.
        var answer = Items(await _client.Upload(Api + "rectification-reply/import-data-from-upload-txt",
            $"RectificationReplyNumber\tRemarks\nHF-a\t{section.SectionNumber}\nHF-b\tBD-none\n"));
        // HF-a is linked to the section with that number and takes its short full name.
        Assert.Equal(section.Id.ToString(), Text(answer[0], "sectionID"));
        Assert.Equal(section.FullSectionNameShort, Text(answer[0], "fullSectionNameShort"));
        // Once the number in remarks is used for a match, remarks is cleared to null.
        Assert.Equal(JsonValueKind.Null, answer[0].GetProperty("remarks").ValueKind);
        // HF-b finds no section, so sectionID stays null and its remarks text is kept.
        Assert.Equal(JsonValueKind.Null, answer[1].GetProperty("sectionID").ValueKind);
        Assert.Equal("BD-none", Text(answer[1], "remarks"));
        // Only the linked reply is stored under the section, showing that the import saved HF-a
        // with its link.
        var stored = await _client.GetJson($"{Api}rectification-reply/table-by-type?sectionid={section.Id}");
        Assert.Equal("HF-a", Text(Items(stored).Single(), "rectificationReplyNumber"));
    }

    // ---- section monthly ----

    [Fact]
    public async Task Monthly_import_matches_sections_by_number_and_refresh_all_links_the_rest()
    {
        // The first section is matched during import; the second is linked only later, by
        // refresh-all.
        var (section, later) = (AddSection("福田"), AddSection("南山"));
        // The first data row names a stored section by number and the second names none; the
        // amount and progress columns are parsed along with them.
        var answer = Items(await _client.Upload(Api + "section-monthly/import-data-from-upload-txt",
            $"SectionNumber\tMonth\tSectionSumAmountMonth\tSectionProgress\n{section.SectionNumber}\t2024-06-30\t12.5\t60%\nBD-none\t2024-06-30\t1\t5%\n"));
        Assert.Equal(section.Id.ToString(), Text(answer[0], "sectionID"));
        // A matched row takes the section's id and its cascade id.
        Assert.Equal(section.CascadeId, Text(answer[0], "cascadeId"));
        // The amount column is read as a decimal, e.g. "12.5" becomes 12.5.
        Assert.Equal(12.5m, answer[0].GetProperty("sectionSumAmountMonth").GetDecimal());
        Assert.Equal(JsonValueKind.Null, answer[1].GetProperty("sectionID").ValueKind);

        // A plain POST with a section number does not link the row; the answer's sectionID is
        // null.
        var unlinked = await _client.PostJson(Api + "section-monthly", new { sectionNumber = later.SectionNumber, month = "2024-07-31" });
        Assert.Equal(JsonValueKind.Null, unlinked.GetProperty("sectionID").ValueKind);
        // refresh-all answers true and fills the missing section id from the row's section number.
        Assert.Equal("true", await (await _client.PostAsync(Api + "section-monthly/refresh-all", null)).Content.ReadAsStringAsync());
        Assert.Equal(later.Id.ToString(), Text(await _client.GetJson($"{Api}section-monthly/{Text(unlinked, "id")}"), "sectionID"));
        // The list is read with a large page size and must come back sorted by section number in
        // descending ordinal order.
        var sorted = Items(await _client.GetJson(Api + "section-monthly?MaxResultCount=1000")).Select(x => Text(x, "sectionNumber")).ToList();
        Assert.Equal(sorted.OrderByDescending(x => x, StringComparer.Ordinal), sorted);
    }

    [Fact]
    public async Task Post_from_section_answers_true()
    {
        // Ensures at least one section exists before from-section runs; the only check is its
        // answer of true.
        AddSection("市");
        Assert.Equal("true", await (await _client.PostAsync(Api + "section-monthly/from-section", null)).Content.ReadAsStringAsync());
    }

    // ---- rectification notices: refresh and exports ----

    [Fact]
    public async Task Refresh_and_refresh_all_fill_the_section_of_a_notice()
    {
        // The first section is found through its number, and it also carries an owner; the second
        // is found through its id.
        var (byNumber, byId) = (AddSection("市", "水务集团"), AddSection("福田"));
        // One notice carries only a section number and the other only a section id, so each
        // refresh path has one case to fill.
        var first = await _client.PostJson(Api + "rectification-notice", new { rectificationNoticeNumber = Unique("ZG"), sectionNumber = byNumber.SectionNumber });
        var second = await _client.PostJson(Api + "rectification-notice", new { rectificationNoticeNumber = Unique("ZG"), sectionID = byId.Id });
        // A notice without a section is not linked to a section without a number.
        await _host.Insert(new Section { SectionNumber = null, FullSectionNameShort = Unique("无编号"), CascadeId = ".9.9." });
        // This notice has neither a number nor an id, while a section with a null number now
        // exists, so a match on equal nulls would be visible.
        var none = await _client.PostJson(Api + "rectification-notice", new { rectificationNoticeNumber = Unique("ZG") });

        // A single refresh answers true and fills the section id, short name and cascade id from
        // the section matched by number.
        Assert.Equal("true", await (await _client.PostAsync($"{Api}rectification-notice/{Text(first, "id")}/refresh", null)).Content.ReadAsStringAsync());
        var refreshed = await _client.GetJson($"{Api}rectification-notice/{Text(first, "id")}");
        Assert.Equal(byNumber.Id.ToString(), Text(refreshed, "sectionID"));
        Assert.Equal(byNumber.FullSectionNameShort, Text(refreshed, "fullSectionNameShort"));
        Assert.Equal(byNumber.CascadeId, Text(refreshed, "cascadeId"));
        // The second notice is still unfilled, so the single refresh touched only the notice it
        // was called for.
        Assert.Equal(JsonValueKind.Null, (await _client.GetJson($"{Api}rectification-notice/{Text(second, "id")}")).GetProperty("cascadeId").ValueKind);

        // refresh-all then fills the second notice from its section id, copying that section's
        // number and cascade id.
        Assert.Equal("true", await (await _client.PostAsync(Api + "rectification-notice/refresh-all", null)).Content.ReadAsStringAsync());
        var all = await _client.GetJson($"{Api}rectification-notice/{Text(second, "id")}");
        Assert.Equal(byId.SectionNumber, Text(all, "sectionNumber"));
        Assert.Equal(byId.CascadeId, Text(all, "cascadeId"));
        // Refreshing the notice that has no section also answers true but leaves sectionID and
        // cascadeId null.
        Assert.Equal("true", await (await _client.PostAsync($"{Api}rectification-notice/{Text(none, "id")}/refresh", null)).Content.ReadAsStringAsync());
        var alone = await _client.GetJson($"{Api}rectification-notice/{Text(none, "id")}");
        Assert.Equal(JsonValueKind.Null, alone.GetProperty("sectionID").ValueKind);
        Assert.Equal(JsonValueKind.Null, alone.GetProperty("cascadeId").ValueKind);
        // Refreshing an unknown id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsync($"{Api}rectification-notice/{Guid.NewGuid()}/refresh", null)).StatusCode);
    }

    /// <summary>
    /// Fetches an export, requires a .txt attachment, decodes it as UTF-8, strips a leading byte
    /// order mark and splits the text on CRLF into lines.
    /// </summary>
    private async Task<string[]> Download(string url)
    {
        var response = await _client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("attachment", response.Content.Headers.ContentDisposition?.DispositionType);
        Assert.EndsWith(".txt", response.Content.Headers.ContentDisposition.FileNameStar);
        return Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync()).TrimStart('\uFEFF').Split("\r\n");
    }

    [Fact]
    public async Task Export_file_holds_the_listed_notices_within_the_dates()
    {
        // All the notices that belong in the file share this unique name, which the export uses as
        // its filter.
        var name = Unique("导出");
        // EX-1 and EX-2 fall inside the export's dates, EX-3 falls after them, and EX-4 is in
        // range but has another name, so it fails the filter.
        await _client.PostJson(Api + "rectification-notice/list", new object[]
        {
            new { rectificationNoticeNumber = "EX-1", rectificationNoticeName = name, rectificationNoticeDate = "2021-03-01" },
            new { rectificationNoticeNumber = "EX-2", rectificationNoticeName = name, rectificationNoticeDate = "2021-04-01" },
            new { rectificationNoticeNumber = "EX-3", rectificationNoticeName = name, rectificationNoticeDate = "2021-09-01" },
            new { rectificationNoticeNumber = "EX-4", rectificationNoticeName = Unique("其它"), rectificationNoticeDate = "2021-03-15" },
        });
        // Ten notices outside the dates come first in the list's order: the export is not cut to the list's page.
        await _client.PostJson(Api + "rectification-notice/list", Enumerable.Range(10, 10)
            .Select(i => new { rectificationNoticeNumber = $"EY-{i}", rectificationNoticeName = name, rectificationNoticeDate = "2021-09-01" }));
        // The export takes the same Filter as the list, plus startDate and endDate.
        var lines = await Download($"{Api}rectification-notice/export-file?Filter={name}&startDate=2021-01-01&endDate=2021-06-30");
        var header = lines[0].Split('\t');
        Assert.Contains("RectificationNoticeNumber", header);
        // Columns are located by header name, so the test does not depend on column order.
        var column = Array.IndexOf(header, "RectificationNoticeNumber");
        // Only EX-2 and EX-1 remain, in that order: EX-3, EX-4 and the ten EY notices are all left
        // out.
        Assert.Equal(new[] { "EX-2", "EX-1" }, lines.Skip(1).Select(l => l.Split('\t')[column]));
        // Dates are written with a time part, so an export date is never bare.
        Assert.Equal("2021-04-01 00:00:00", lines[1].Split('\t')[Array.IndexOf(header, "RectificationNoticeDate")]);

        // The file is in the import's form: it reads back as notices.
        var back = await _client.Upload(Api + "rectification-notice/import-data-from-upload-txt", string.Join("\n", lines));
        Assert.Equal(new[] { "EX-2", "EX-1" }, Items(back).Select(x => Text(x, "rectificationNoticeNumber")));
    }

    [Fact]
    public async Task Export_classification_counts_the_notices_per_unit_within_the_dates()
    {
        var sections = new[]
        {
            AddSection("市", "深圳市水务工程建设管理中心/张三/13800000000"), // 建管中心 through DictCompany
            AddSection("市", "水务集团/李四"),                               // a unit by its own name
            AddSection("市", "某公司"),                                      // 市其它
            AddSection("福田"), AddSection("福田"), AddSection("不明区"),      // 福田 ×2, 区其它
        };
        // Each of the six sections gets one notice dated inside the window.
        var notices = sections.Select(s => (object)new { rectificationNoticeNumber = Unique("CL"), sectionID = s.Id, rectificationNoticeDate = "2019-05-01" }).ToList();
        notices.Add(new { rectificationNoticeNumber = Unique("CL"), sectionID = sections[0].Id, rectificationNoticeDate = "2019-12-01" }); // outside the dates
        notices.Add(new { rectificationNoticeNumber = Unique("CL"), rectificationNoticeDate = "2019-05-02" });                          // no section
        // Eight notices in all, of which only the six linked to a section and dated in the window
        // should be counted.
        await _client.PostJson(Api + "rectification-notice/list", notices);

        // The classification export takes only a date range.
        var lines = await Download($"{Api}rectification-notice/export-classification?startDate=2019-01-01&endDate=2019-06-30");
        // The header line is fixed text, with the unit column and the count column separated by a
        // tab.
        Assert.Equal("单位\t整改通知单数", lines[0]);
        // Each line after the header maps a unit name to its integer count.
        var counts = lines.Skip(1).Select(l => l.Split('\t')).ToDictionary(c => c[0], c => int.Parse(c[1]));
        // The rows must match the keys of DictSubordinate, in the same order, so units with no
        // notices still get a row.
        Assert.Equal(WaterSupervisionConsts.DictSubordinate.Keys, counts.Keys);
        Assert.Equal(1, counts["建管中心"]);
        Assert.Equal(1, counts["水务集团"]);
        Assert.Equal(1, counts["市其它"]);
        Assert.Equal(2, counts["福田"]);
        Assert.Equal(1, counts["区其它"]);
        // 罗湖 has no section here, so its row is present with a count of zero.
        Assert.Equal(0, counts["罗湖"]);
        // Worked rollup: 市管 = 1 + 1 + 1 = 3 from the three city units, 区管 = 2 + 1 = 3 from 福田 and
        // 区其它, and 全市 = 3 + 3 = 6. The out-of-window notice and the one without a section are not
        // counted.
        Assert.Equal(3, counts["市管"]);
        Assert.Equal(3, counts["区管"]);
        Assert.Equal(6, counts["全市"]);
    }
}
