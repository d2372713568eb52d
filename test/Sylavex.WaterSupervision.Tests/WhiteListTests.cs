/*
 * Drives the white-list HTTP services of a single host that all tests in the class share, so its
 * database keeps every test's rows. To stay independent of each other and of test order, tests tag
 * their rows with Tag() and look only for that tag, or use "~~" values. Under ordinal comparison
 * '~' sorts after the ASCII letters and digits the other tests insert, so those rows lead
 * descending lists. Data the HTTP API does not expose, such as sections, organisations and user
 * links, is written straight through repositories in their own DI scope.
 */
using static Sylavex.WaterSupervision.Tests.WaterSupervisionHost;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Users;
using Sylavex.WaterSupervision.Sections;
using Sylavex.WaterSupervision.SectionWhiteLists;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Sylavex.WaterSupervision.Tests;

public class WhiteListTests : IClassFixture<WaterSupervisionHost>
{
    private readonly WaterSupervisionHost _host;

    public WhiteListTests(WaterSupervisionHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Each call gets its own scope, so repository work here runs outside any request and is
    /// disposed when the callback ends.
    /// </summary>
    private async Task InScope(Func<IServiceProvider, Task> use)
    {
        using var scope = _host.Services.CreateScope();
        await use(scope.ServiceProvider);
    }

    /// <summary>A section with its number, platform project id and short name, saved at once.</summary>
    private async Task<Section> AddSection(string number, string prjId)
    {
        // The short name "标段" + number is what the section white-list import copies onto a matched
        // row.
        var section = new Section { SectionNumber = number, PrjId = prjId, FullSectionNameShort = "标段" + number };
        await InScope(sp => sp.GetRequiredService<IRepository<Section, Guid>>().InsertAsync(section, autoSave: true));
        return section;
    }

    private async Task<Section> GetSection(Guid id)
    {
        // The lambda assigns the section, because InScope returns no value.
        Section section = null;
        await InScope(async sp => section = await sp.GetRequiredService<IRepository<Section, Guid>>().GetAsync(id));
        return section;
    }

    /// <summary>
    /// Reads the "items" array of a paged result and takes one string property from each item,
    /// keeping their order.
    /// </summary>
    private static string[] Strings(JsonElement page, string property) =>
        page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty(property).GetString()).ToArray();

    /// <summary>Get, create, update and delete, inherited by every white-list service, on its own route.</summary>
    [Theory]
    [InlineData("white-list", "contacterName", "{\"contacterName\":\"张三\",\"contacterMob\":\"13800000001\"}", "{\"contacterName\":\"张三丰\",\"contacterMob\":\"13800000001\"}")]
    [InlineData("isj-white-list", "contacterName", "{\"contacterName\":\"王五\",\"contacterMob\":\"13700000001\"}", "{\"contacterName\":\"王五一\",\"contacterMob\":\"13700000001\"}")]
    [InlineData("isj-project-white-list-report", "isjStatus", "{\"prjId\":\"P-C\",\"isjStatus\":\"未上报\"}", "{\"prjId\":\"P-C\",\"isjStatus\":\"已上报\"}")]
    [InlineData("section-white-list", "number", "{\"number\":\"W-04\"}", "{\"number\":\"W-05\"}")]
    public async Task Crud_gets_creates_updates_and_deletes(string service, string property, string create, string update)
    {
        var client = _host.Client();
        var url = "/api/app/" + service;
        // The raw JSON of each case is posted as it is, so InlineData can hold literal bodies.
        var created = await (await client.PostAsync(url, new StringContent(create, System.Text.Encoding.UTF8, "application/json"))).ReadJson();
        var id = created.GetProperty("id").GetString();
        // A non-empty id shows the server assigned one on create.
        Assert.NotEqual(Guid.Empty.ToString(), id);
        Assert.Equal(created.GetProperty(property).GetString(), (await client.GetJson($"{url}/{id}")).GetProperty(property).GetString());

        var updated = await (await client.PutAsync($"{url}/{id}", new StringContent(update, System.Text.Encoding.UTF8, "application/json"))).ReadJson();
        // The updated value must match the PUT body, not the created one. For example "W-04"
        // becomes "W-05".
        Assert.Equal(JsonDocument.Parse(update).RootElement.GetProperty(property).GetString(), updated.GetProperty(property).GetString());
        Assert.Equal(updated.GetProperty(property).GetString(), (await client.GetJson($"{url}/{id}")).GetProperty(property).GetString());

        Assert.True((await client.DeleteAsync($"{url}/{id}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{url}/{id}")).StatusCode);
        // A client with no credentials is refused on the list route.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client(null).GetAsync(url)).StatusCode);
    }

    /// <summary>GetList of the white list and the Isj white list: filtered on name, mobile or Id, then paged; Select and Table answer the same page.</summary>
    [Theory]
    [InlineData("white-list")]
    [InlineData("isj-white-list")]
    public async Task Contacter_lists_filter_page_and_answer_select_and_table(string service)
    {
        var client = _host.Client();
        var url = "/api/app/" + service;
        var tag = Tag();
        // Both rows carry the tag in name and mobile, so the tag alone matches both of them.
        var first = await client.PostJson(url, new { contacterName = "甲" + tag, contacterMob = "139" + tag });
        await client.PostJson(url, new { contacterName = "乙" + tag, contacterMob = "138" + tag });

        var byTag = await client.GetJson($"{url}?filter={tag}");
        Assert.Equal(2, byTag.GetProperty("totalCount").GetInt32());
        // The Chinese prefix is escaped for the query string, and it narrows the match to the
        // first row.
        Assert.Equal(new[] { "甲" + tag }, Strings(await client.GetJson($"{url}?filter={Uri.EscapeDataString("甲" + tag)}"), "contacterName"));
        // "138" + tag occurs only in the second row's mobile.
        Assert.Equal(new[] { "乙" + tag }, Strings(await client.GetJson($"{url}?filter=138{tag}"), "contacterName"));
        // Filtering by the first row's id string finds that row alone.
        Assert.Equal(new[] { "甲" + tag }, Strings(await client.GetJson($"{url}?filter={first.GetProperty("id").GetString()}"), "contacterName"));
        Assert.Equal(0, (await client.GetJson($"{url}?filter=none{tag}")).GetProperty("totalCount").GetInt32());

        // totalCount counts every match (2), while maxResultCount caps the returned items at one.
        var select = await client.GetJson($"{url}/select?filter={tag}&maxResultCount=1");
        Assert.Equal(2, select.GetProperty("totalCount").GetInt32());
        Assert.Single(select.GetProperty("items").EnumerateArray());
        var table = await client.GetJson($"{url}/table?filter={tag}&skipCount=1");
        Assert.Single(table.GetProperty("items").EnumerateArray());
        // The test does not set the order, so the skipped-to row may be either of the two.
        Assert.Contains(Strings(table, "contacterMob").Single(), new[] { "139" + tag, "138" + tag });
    }

    /// <summary>The report's GetList is the base one: sorted by Sorting, paged; Select and Table answer from it.</summary>
    [Fact]
    public async Task Report_list_sorts_and_pages_and_answers_select_and_table()
    {
        var client = _host.Client();
        var url = "/api/app/isj-project-white-list-report";
        // The rows are inserted out of order, so a correct result comes from sorting and not from
        // insert order.
        foreach (var prjId in new[] { "~~2", "~~3", "~~1" })
            await client.PostJson(url, new { prjId, isjStatus = "已上报" });

        // "%20" is the encoded space between the property name and the direction.
        var list = await client.GetJson($"{url}?sorting=PrjId%20desc&maxResultCount=3");
        Assert.Equal(new[] { "~~3", "~~2", "~~1" }, Strings(list, "prjId"));
        var total = list.GetProperty("totalCount").GetInt32();
        // The total is at least three, not exactly three, because other tests may already have
        // added reports.
        Assert.True(total >= 3);

        // Sorted descending as "~~3", "~~2", "~~1", skipping one and taking one leaves "~~2". The
        // total must still equal the list's total, since paging does not change it.
        var select = await client.GetJson($"{url}/select?sorting=PrjId%20desc&skipCount=1&maxResultCount=1");
        Assert.Equal(new[] { "~~2" }, Strings(select, "prjId"));
        Assert.Equal(total, select.GetProperty("totalCount").GetInt32());
        var table = await client.GetJson($"{url}/table?sorting=PrjId%20desc&maxResultCount=1");
        Assert.Equal(new[] { "已上报" }, Strings(table, "isjStatus"));
    }

    /// <summary>The report import inserts one report per line of the upload and answers true.</summary>
    [Fact]
    public async Task Report_import_inserts_each_line()
    {
        var client = _host.Client();
        var tag = Tag();
        var answer = await client.Upload("/api/app/isj-project-white-list-report/import-data-from-upload-txt",
            $"PrjId\tIsjStatus\nI1-{tag}\t已上报\nI2-{tag}\t未上报\n");
        Assert.True(answer.GetBoolean());

        // A large page gathers every report, which is then narrowed to this upload's rows by their
        // tag suffix.
        var list = await client.GetJson("/api/app/isj-project-white-list-report?sorting=PrjId&maxResultCount=1000");
        var rows = list.GetProperty("items").EnumerateArray().Where(x => x.GetProperty("prjId").GetString().EndsWith(tag)).ToList();
        // Sorted by PrjId, "I1-" comes before "I2-", so the statuses come in the order of the
        // upload.
        Assert.Equal(new[] { "已上报", "未上报" }, rows.Select(x => x.GetProperty("isjStatus").GetString()));
        // The import leaves sectionNumber null.
        Assert.All(rows, x => Assert.Equal(JsonValueKind.Null, x.GetProperty("sectionNumber").ValueKind));
    }

    /// <summary>IsjMatchSection: a report takes the number of the section with its PrjId, the section takes its status;
    /// reports without PrjId or without a matching section, and sections without a report, stay as they were.</summary>
    [Fact]
    public async Task Report_match_section_links_reports_and_sections_by_prj_id()
    {
        var client = _host.Client();
        var url = "/api/app/isj-project-white-list-report";
        var tag = Tag();
        // "lonely" has a PrjId that no report uses, so the match must leave its status null.
        var matched = await AddSection("S1-" + tag, "P1-" + tag);
        var lonely = await AddSection("S2-" + tag, "P2-" + tag);
        var report = await client.PostJson(url, new { prjId = "P1-" + tag, isjStatus = "已上报" });
        var orphan = await client.PostJson(url, new { prjId = "PX-" + tag, isjStatus = "未上报" });
        // This report has a section number but no PrjId, so the match must leave it untouched.
        var noPrj = await client.PostJson(url, new { sectionNumber = "keep-" + tag, isjStatus = "未上报" });

        // The match takes an empty body and answers true.
        Assert.True((await client.PostJson($"{url}/isj-match-section", new { })).GetBoolean());

        Assert.Equal("S1-" + tag, (await client.GetJson($"{url}/{report.GetProperty("id").GetString()}")).GetProperty("sectionNumber").GetString());
        Assert.Equal(JsonValueKind.Null, (await client.GetJson($"{url}/{orphan.GetProperty("id").GetString()}")).GetProperty("sectionNumber").ValueKind);
        Assert.Equal("keep-" + tag, (await client.GetJson($"{url}/{noPrj.GetProperty("id").GetString()}")).GetProperty("sectionNumber").GetString());
        Assert.Equal("已上报", (await GetSection(matched.Id)).IsjStatus);
        Assert.Null((await GetSection(lonely.Id)).IsjStatus);
    }

    /// <summary>The section white-list import matches each row to the section whose number is in Remarks.</summary>
    [Fact]
    public async Task Section_white_list_import_matches_rows_to_sections_by_remarks()
    {
        var client = _host.Client();
        var tag = Tag();
        // The section has no PrjId. Only its number, found in a row's Remarks, links the row to
        // it.
        var section = await AddSection("SW-" + tag, null);
        var answer = await client.Upload("/api/app/section-white-list/import-data-from-upload-txt",
            $"Number\tRemarks\nA-{tag}\tSW-{tag}\nB-{tag}\tnone-{tag}\n");
        // The answer's totalCount is two, one for each data row.
        Assert.Equal(2, answer.GetProperty("totalCount").GetInt32());

        var rows = (await client.GetJson("/api/app/section-white-list?maxResultCount=1000")).GetProperty("items").EnumerateArray()
            .Where(x => x.GetProperty("number").GetString().EndsWith(tag)).ToDictionary(x => x.GetProperty("number").GetString()[..1]);
        Assert.Equal(section.Id.ToString(), rows["A"].GetProperty("sectionID").GetString());
        Assert.Equal("标段SW-" + tag, rows["A"].GetProperty("fullSectionNameShort").GetString());
        // On a match Remarks is cleared, while the unmatched row "B" keeps "none-" + tag.
        Assert.Equal(JsonValueKind.Null, rows["A"].GetProperty("remarks").ValueKind);
        Assert.Equal(JsonValueKind.Null, rows["B"].GetProperty("sectionID").ValueKind);
        Assert.Equal("none-" + tag, rows["B"].GetProperty("remarks").GetString());
    }

    /// <summary>The section white list's GetList sorts by Number descending unless Sorting says otherwise, pages,
    /// and Select and Table answer the same page.</summary>
    [Fact]
    public async Task Section_white_list_sorts_by_number_descending_and_answers_select_and_table()
    {
        var client = _host.Client();
        var url = "/api/app/section-white-list";
        foreach (var number in new[] { "~~b", "~~c", "~~a" })
            await client.PostJson(url, new { number });

        // No sorting parameter is given, yet the rows come back descending.
        Assert.Equal(new[] { "~~c", "~~b", "~~a" }, Strings(await client.GetJson($"{url}?maxResultCount=3"), "number"));
        var select = await client.GetJson($"{url}/select?skipCount=1&maxResultCount=1");
        Assert.Equal(new[] { "~~b" }, Strings(select, "number"));
        // As before, the total is a lower bound because the rows of other tests share the table.
        Assert.True(select.GetProperty("totalCount").GetInt32() >= 3);
        var table = await client.GetJson($"{url}/table?sorting=Number%20desc&maxResultCount=1");
        Assert.Equal(new[] { "~~c" }, Strings(table, "number"));
        var ascending = Strings(await client.GetJson($"{url}?sorting=Number&maxResultCount=1000"), "number");
        // Over all rows, an ascending sort by Number must agree with ordinal string order.
        Assert.Equal(ascending.OrderBy(x => x, StringComparer.Ordinal), ascending);
    }

    /// <summary>A user who is not an admin sees only the section white-list rows under the cascade ids of his organisations.</summary>
    [Fact]
    public async Task Section_white_list_shows_a_plain_user_only_the_rows_of_his_organisations()
    {
        var tag = Tag();
        // orgId is set inside the scoped lambda and is not used after it.
        var orgId = Guid.Empty;
        var user = new IdentityUser("u" + tag, $"u{tag}@example.com");
        await InScope(async sp =>
        {
            Assert.True((await sp.GetRequiredService<IdentityUserManager>().CreateAsync(user, "1q2w3E*")).Succeeded);
            // The organisation's cascade id is ".9.{tag}.". The "in" row's ".9.{tag}.1." extends
            // it, and the "out" row's ".9.other." does not.
            orgId = (await sp.GetRequiredService<IRepository<Organization, Guid>>().InsertAsync(
                new Organization { Name = "标段" + tag, CascadeId = $".9.{tag}." }, autoSave: true)).Id;
            await sp.GetRequiredService<IRepository<UserOrganization>>().InsertAsync(
                new UserOrganization { UserId = user.Id, OrganizationId = orgId }, autoSave: true);
            var rows = sp.GetRequiredService<IRepository<SectionWhiteList, Guid>>();
            await rows.InsertAsync(new SectionWhiteList { Number = "in-" + tag, CascadeId = $".9.{tag}.1." }, autoSave: true);
            await rows.InsertAsync(new SectionWhiteList { Number = "out-" + tag, CascadeId = ".9.other." }, autoSave: true);
        });

        // This user has no admin role, so the list is limited to the user's organisation.
        var mine = await _host.Client(user.UserName, "1q2w3E*").GetJson("/api/app/section-white-list?maxResultCount=1000");
        Assert.Equal(new[] { "in-" + tag }, Strings(mine, "number"));
        var all = Strings(await _host.Client().GetJson("/api/app/section-white-list?maxResultCount=1000"), "number");
        // The admin client still sees the "out" row, so the first result comes from filtering by
        // user and not from missing data.
        Assert.Contains("out-" + tag, all);
    }
}
