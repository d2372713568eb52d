/*
 * Drives the company, contacter, section-new-contacter, expert and duty services through HTTP on
 * one shared host. Rows that no route makes here (sections, projects, hazards, organisations,
 * memberships) are written straight into WaterSupervisionDbContext, and merge results are read
 * back the same way. Each test prefixes its numbers and names with the value of Tag() and filters
 * its lists by that prefix, so rows left by other tests on the same host stay out of its counts
 * and orders. The helpers turn a paged answer into its items or into one property's values, and Db
 * runs a delegate in a fresh scope and then saves.
 */
using static Sylavex.WaterSupervision.Tests.WaterSupervisionHost;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Users;
using Sylavex.WaterSupervision.EntityFrameworkCore;
using Sylavex.WaterSupervision.Hazards;
using Sylavex.WaterSupervision.Projects;
using Sylavex.WaterSupervision.Sections;
using Volo.Abp.Identity;

namespace Sylavex.WaterSupervision.Tests;

/// <summary>Companies, contacters, section contacters, experts and duty records, through the conventional HTTP API.</summary>
public class CompanyTests : IClassFixture<WaterSupervisionHost>
{
    /// <summary>
    /// Every route here sits under ABP's conventional application-service prefix; the rest of the
    /// path comes from the service and method names.
    /// </summary>
    private const string Api = "/api/app/";
    private readonly WaterSupervisionHost _host;

    public CompanyTests(WaterSupervisionHost host)
    {
        _host = host;
    }

    /// <summary>
    /// The select types travel as one query parameter holding escaped JSON of property name and
    /// wanted value; for example new { Field = "安全" } is sent as SelectTypes={"Field":"安全"} in
    /// escaped form.
    /// </summary>
    private static string Select(object types) => "SelectTypes=" + Uri.EscapeDataString(JsonSerializer.Serialize(types));

    /// <summary>
    /// A paged answer carries its rows in items and the count of all matching rows in totalCount,
    /// which can exceed the items when MaxResultCount caps them.
    /// </summary>
    private static List<JsonElement> Items(JsonElement page) => page.GetProperty("items").EnumerateArray().ToList();

    /// <summary>
    /// JSON null becomes C# null and any other value becomes its text, so Guids, numbers and
    /// strings are all compared as strings; a row without the named property throws.
    /// </summary>
    private static List<string> Values(JsonElement page, string name) =>
        Items(page).Select(i => i.GetProperty(name).ValueKind == JsonValueKind.Null ? null : i.GetProperty(name).ToString()).ToList();

    private static string Id(JsonElement item) => item.GetProperty("id").GetString();

    /// <summary>
    /// The delegate runs synchronously on a context from a new scope. Anything it adds or changes
    /// is saved before the scope is disposed, and its result (such as ids read after Add) is handed
    /// back.
    /// </summary>
    private async Task<T> Db<T>(Func<WaterSupervisionDbContext, T> use)
    {
        using var scope = _host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WaterSupervisionDbContext>();
        // Assertions made inside the delegate throw here, before SaveChangesAsync, so a failed
        // check writes nothing.
        var result = use(db);
        await db.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// HttpClient.DeleteAsync cannot carry content, so list deletes are built as a DELETE request
    /// message with a JSON body of ids.
    /// </summary>
    private static async Task<JsonElement> Delete(HttpClient client, string url, object body) =>
        await (await client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, url) { Content = JsonContent.Create(body) })).ReadJson();

    // ---------------------------------------------------------------- companies

    [Fact]
    public async Task Company_crud_and_its_list_forms()
    {
        var client = _host.Client();
        var t = Tag();
        // The company starts with the short name 甲; the PUT below changes it, and the table form
        // later has to show the new value.
        var created = await client.PostJson(Api + "company", new { companyNumber = t + "1", companyName = "甲公司" + t, companyNameShort = "甲" });
        var id = Id(created);
        Assert.Equal("甲公司" + t, (await client.GetJson(Api + "company/" + id)).GetProperty("companyName").GetString());
        // Number and name are sent again unchanged, next to the new short name 甲甲.
        await client.PutJson(Api + "company/" + id, new { companyNumber = t + "1", companyName = "甲公司" + t, companyNameShort = "甲甲" });
        await client.PostJson(Api + "company/list", new[] { new { companyNumber = t + "2", companyName = "乙公司" + t }, new { companyNumber = t + "3", companyName = "丙公司" + t } });

        // Only t2's name contains 乙公司+t, so the default form returns just t2. The filter is
        // escaped because it holds Chinese characters.
        var byName = await client.GetJson(Api + "company?Filter=" + Uri.EscapeDataString("乙公司" + t));
        Assert.Equal(new[] { t + "2" }, Values(byName, "companyNumber"));
        // The filter is the id's text; the table form is expected to match it against the id and
        // return only the edited row, whose short name is now 甲甲.
        var byId = await client.GetJson(Api + "company/table?Filter=" + id);
        Assert.Equal(new[] { "甲甲" }, Values(byId, "companyNameShort"));
        // The select form is sorted by number descending and capped at two. totalCount still
        // counts all three tagged rows (t1, t2, t3), while the items hold only the first two of
        // that order, t3 and t2.
        var select = await client.GetJson(Api + "company/select?Filter=" + t + "&Sorting=CompanyNumber%20DESC&MaxResultCount=2");
        Assert.Equal(3, select.GetProperty("totalCount").GetInt32());
        Assert.Equal(new[] { t + "3", t + "2" }, Values(select, "companyNumber"));

        Assert.True((await client.DeleteAsync(Api + "company/" + id)).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Api + "company/" + id)).StatusCode);
        // The default list needs a signed-in user.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client(null).GetAsync(Api + "company")).StatusCode);
    }

    /// <summary>
    /// Checks the three ways the list PUT finds and writes rows: by id with named props, by
    /// business number with named props, and the whole row by id when props are left out.
    /// </summary>
    [Fact]
    public async Task Company_put_list_by_id_by_number_and_whole_then_delete_list()
    {
        var client = _host.Client();
        var t = Tag();
        var posted = Items(await client.PostJson(Api + "company/list", new[]
        {
            new { companyNumber = t + "1", companyName = "一" + t, companyNameShort = "一" },
            new { companyNumber = t + "2", companyName = "二" + t, companyNameShort = "二" },
        }));
        var (id1, id2) = (Id(posted[0]), Id(posted[1]));

        // By Id, only the named property: the name sent alongside is not copied.
        await client.PutJson(Api + "company/list", new { dtos = new[] { new { id = id1, companyName = "X", companyNameShort = "壹" } }, props = new[] { "CompanyNameShort" }, flagGuid = true });
        // By business number.
        await client.PutJson(Api + "company/list", new { dtos = new[] { new { companyNumber = t + "2", companyName = "贰" + t } }, props = new[] { "CompanyName", "Id" }, flagGuid = false });
        // Without props: the whole row by Id.
        await client.PutJson(Api + "company/list", new { dtos = new[] { new { id = id2, companyNumber = t + "2", companyName = "贰" + t, companyNameShort = (string)null } } });

        // Row one keeps its name 一+t although X was sent with it, and takes 壹, the one property
        // named in props.
        var one = await client.GetJson(Api + "company/" + id1);
        Assert.Equal(("一" + t, "壹"), (one.GetProperty("companyName").GetString(), one.GetProperty("companyNameShort").GetString()));
        // Row two first got 贰+t through the lookup by number. The whole-row PUT then sent the same
        // name and a null short name, and the null is stored instead of 二 being kept.
        var two = await client.GetJson(Api + "company/" + id2);
        Assert.Equal("贰" + t, two.GetProperty("companyName").GetString());
        Assert.Equal(JsonValueKind.Null, two.GetProperty("companyNameShort").ValueKind);

        // The list delete answers true, and afterwards no tagged company is found.
        Assert.True((await Delete(client, Api + "company/list", new[] { new { id = id1 }, new { id = id2 } })).GetBoolean());
        Assert.Equal(0, (await client.GetJson(Api + "company?Filter=" + t)).GetProperty("totalCount").GetInt32());
    }

    /// <summary>
    /// Checks that an import skips lines whose full name repeats an earlier line of the file or a
    /// company already stored.
    /// </summary>
    [Fact]
    public async Task Company_import_skips_names_repeated_in_the_file_or_already_stored()
    {
        var client = _host.Client();
        var t = Tag();
        await client.PostJson(Api + "company", new { companyNumber = t + "0", companyName = "旧" + t });
        // The header names DTO properties. The line for t2 repeats t1's name 新+t from the same
        // file, and the line for t3 repeats 旧+t, which is already stored, so only t1 is expected
        // to be imported.
        var file = $"CompanyNumber\tCompanyName\tCompanyNameShort\n{t}1\t新{t}\t新\n{t}2\t新{t}\t重复\n{t}3\t旧{t}\t旧\n";
        var answer = await client.Upload(Api + "company/import-data-from-upload-txt", file);
        // The answer lists only the rows actually stored.
        Assert.Equal(new[] { t + "1" }, Values(answer, "companyNumber"));
        var stored = await client.GetJson(Api + "company?Filter=" + t + "&Sorting=CompanyNumber");
        // The stored rows are t0 from before and t1, and t1 keeps the short name 新 from its own
        // line, not 重复 from the skipped line.
        Assert.Equal(new[] { t + "0", t + "1" }, Values(stored, "companyNumber"));
        Assert.Equal("新", Values(stored, "companyNameShort")[1]);
    }

    /// <summary>
    /// Checks that merge-all redirects every reference to the company that is kept and removes the
    /// others with the same name. It covers a chain of three companies and a pair with equal
    /// creation times.
    /// </summary>
    [Fact]
    public async Task Company_merge_all_moves_references_to_the_oldest_and_deletes_the_newest()
    {
        var client = _host.Client();
        var t = Tag();
        // Three companies share the name 合并+t and are created one after another; only t1, the
        // first, is expected to survive.
        var kept = Guid.Parse(Id(await client.PostJson(Api + "company", new { companyNumber = t + "1", companyName = "合并" + t })));
        var merged = Guid.Parse(Id(await client.PostJson(Api + "company", new { companyNumber = t + "2", companyName = "合并" + t })));
        await client.PostJson(Api + "company", new { companyNumber = t + "3", companyName = "合并" + t });
        var u = Tag();
        // A second group under a fresh tag u: two companies with the same name 同时+u, posted
        // together.
        await client.PostJson(Api + "company/list", new[] { new { companyNumber = u + "1", companyName = "同时" + u }, new { companyNumber = u + "2", companyName = "同时" + u } });
        var (projectId, sectionId) = await Db(db =>
        {
            var tie = db.Set<Companys.Company>().Where(c => c.CompanyName == "同时" + u).ToList();
            // Copying the first creation time onto the second makes a tie, so the merge cannot
            // pick between them by age. Exactly one must still remain, and section BE+u, which
            // names both, must end up naming the survivor twice.
            tie[1].CreationTime = tie[0].CreationTime;
            db.Add(new Section { SectionNumber = "BE" + u, BuildCompanyID = tie[0].Id, InspectCompanyID = tie[1].Id });
            var project = new Project { ProjectNumber = "XM" + t, OwnerCompanyID = merged };
            // The project and this section refer to t2 in every role except the inspect company,
            // which is already t1.
            var section = new Section { SectionNumber = "BD" + t, AgentCompanyID = merged, BuildCompanyID = merged, InspectCompanyID = kept, OwnerCompanyID = merged };
            db.Add(project);
            db.Add(section);
            return (project.Id, section.Id);
        });

        // Posted with no body here, while the later call posts an empty object; both must be
        // accepted.
        Assert.True((await client.PostAsync(Api + "company/merge-company-all", null)).IsSuccessStatusCode);

        // Whichever of the tied pair survives is found through the u filter and must be the only
        // one left.
        var left = Guid.Parse(Values(await client.GetJson(Api + "company?Filter=" + u), "id").Single());
        await Db(db =>
        {
            var tied = db.Set<Section>().Single(s => s.SectionNumber == "BE" + u);
            Assert.Equal(new Guid?[] { left, left }, new[] { tied.BuildCompanyID, tied.InspectCompanyID });
            Assert.Equal(kept, db.Set<Project>().Single(p => p.Id == projectId).OwnerCompanyID);
            var section = db.Set<Section>().Single(s => s.Id == sectionId);
            // All four company roles of the section now point at t1, including the three that
            // pointed at t2.
            Assert.All(new[] { section.AgentCompanyID, section.BuildCompanyID, section.InspectCompanyID, section.OwnerCompanyID }, c => Assert.Equal(kept, c));
            return 0;
        });
        // Of the 合并 companies only t1 remains, so t3 is gone as well, although nothing referred to
        // it.
        Assert.Equal(new[] { t + "1" }, Values(await client.GetJson(Api + "company?Filter=" + Uri.EscapeDataString("合并" + t)), "companyNumber"));

        // No full name twice: companies without a short name are no duplicates of each other.
        await client.PostJson(Api + "company/list", new[] { new { companyNumber = t + "6", companyName = "甲" + t, companyNameShort = "" }, new { companyNumber = t + "7", companyName = "乙" + t, companyNameShort = "" } });
        // Merge-all answers true when there is nothing to merge for these rows.
        Assert.True((await client.PostJson(Api + "company/merge-company-all", new { })).GetBoolean());
        // Sorted by number, t1, t6 and t7 are all still there.
        Assert.Equal(new[] { t + "1", t + "6", t + "7" }, Values(await client.GetJson(Api + "company?Filter=" + t + "&Sorting=CompanyNumber"), "companyNumber"));
    }

    /// <summary>
    /// Checks that refresh fills an empty short name from the full name, for one company or for
    /// all, and leaves a short name that is already set.
    /// </summary>
    [Fact]
    public async Task Company_refresh_fills_missing_short_names_one_or_all()
    {
        var client = _host.Client();
        var t = Tag();
        var items = Items(await client.PostJson(Api + "company/list", new[]
        {
            new { companyNumber = t + "1", companyName = "一" + t, companyNameShort = (string)null },
            new { companyNumber = t + "2", companyName = "二" + t, companyNameShort = (string)null },
            new { companyNumber = t + "3", companyName = "三" + t, companyNameShort = "叁" },
        }));
        // Refreshing only t1 copies 一+t into its short name; t2 stays null and t3 keeps 叁.
        Assert.True((await client.PostJson(Api + $"company/{Id(items[0])}/refresh", new { })).GetBoolean());
        Assert.Equal(new[] { "一" + t, null, "叁" }, Values(await client.GetJson(Api + "company?Filter=" + t), "companyNameShort"));
        // Refresh-all now fills t2 as well, and still leaves 叁 unchanged.
        Assert.True((await client.PostJson(Api + "company/refresh-all", new { })).GetBoolean());
        Assert.Equal(new[] { "一" + t, "二" + t, "叁" }, Values(await client.GetJson(Api + "company?Filter=" + t), "companyNameShort"));
        // Refreshing an id that does not exist answers 404, not false.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync(Api + $"company/{Guid.NewGuid()}/refresh", null)).StatusCode);
    }

    // ---------------------------------------------------------------- contacters

    private async Task<List<string>> Contacters(HttpClient client, params object[] rows) =>
        Items(await client.PostJson(Api + "contacter/list", rows)).Select(Id).ToList();

    /// <summary>
    /// Checks the select types of the contacter list and its three forms: default, select and
    /// table.
    /// </summary>
    [Fact]
    public async Task Contacter_list_select_types_and_forms()
    {
        var client = _host.Client();
        var t = Tag();
        await Contacters(client,
            new { contacterNumber = t + "1", contacterName = "张" + t, contacterMob = t + "01", identityNumber = "ID" + t, flagDuty = true, dutySum = 1 },
            new { contacterNumber = t + "2", contacterName = "张" + t + "二", contacterMob = t + "02", identityNumber = "", flagDuty = true, dutySum = 5 },
            new { contacterNumber = t + "3", contacterName = "李" + t, contacterMob = t + "03", identityNumber = "", flagDuty = false, dutySum = 0 });

        // DutyContacter with 责任人 keeps only the rows whose duty flag is set. t2 (dutySum 5) is
        // expected ahead of t1 (dutySum 1), so the order is by duty sum descending, and t3, whose
        // flag is false, is left out.
        var duty = await client.GetJson(Api + "contacter?Filter=" + t + "&" + Select(new { DutyContacter = "责任人" }));
        Assert.Equal(new[] { t + "2", t + "1" }, Values(duty, "contacterNumber"));
        // ContacterName matches by containment: 张+t is found in both 张+t and 张+t二, giving two
        // rows.
        var byName = await client.GetJson(Api + "contacter/select?" + Select(new { ContacterName = "张" + t }));
        Assert.Equal(2, byName.GetProperty("totalCount").GetInt32());
        // The mobile t01 together with the identity number ID+t picks t1 alone.
        var exact = await client.GetJson(Api + "contacter/table?" + Select(new { ContacterMob = t + "01", IdentityNumber = "ID" + t }));
        Assert.Equal(new[] { t + "1" }, Values(exact, "contacterNumber"));
    }

    /// <summary>
    /// Checks what the contacter refreshes set: the information text, the duty flag and the duty
    /// and major-duty sums.
    /// </summary>
    [Fact]
    public async Task Contacter_refreshes_set_information_duty_flags_and_sums()
    {
        var client = _host.Client();
        var t = Tag();
        var ids = await Contacters(client,
            new { contacterNumber = t + "1", contacterName = "甲" + t, contacterMob = "m1" },
            new { contacterNumber = t + "2", contacterName = "乙" + t, contacterMob = "m2", contacterInformation = "已有" },
            new { contacterNumber = t + "3", contacterName = "丙" + t, contacterMob = "m3" });
        // t1 gets two duty records (one 重大), t2 gets one 重大 record, and t3 gets none for now.
        await client.PostJson(Api + "duty-info-record/list", new[]
        {
            new { contacterId = ids[0], hazardLevel = "重大" }, new { contacterId = ids[0], hazardLevel = "一般" }, new { contacterId = ids[1], hazardLevel = "重大" },
        });
        // Reduces a contacter row to (information, duty flag, duty sum, major sum), so a whole row
        // can be compared as one tuple.
        object Row(int i, JsonElement page) => Items(page).Where(x => Id(x) == ids[i])
            .Select(x => (x.GetProperty("contacterInformation").ToString(), x.GetProperty("flagDuty").GetBoolean(), x.GetProperty("dutySum").GetInt32(), x.GetProperty("dutyMajorSum").GetInt32())).Single();

        // Refresh-all fills an empty information field with name/mobile but keeps t2's 已有. It
        // flags t1 and t2, which have duty records, and leaves both sums at 0, so this refresh
        // does not count records.
        Assert.True((await client.PostJson(Api + "contacter/refresh-all", new { })).GetBoolean());
        var page = await client.GetJson(Api + "contacter?Filter=" + t);
        Assert.Equal(("甲" + t + "/m1", true, 0, 0), Row(0, page));
        Assert.Equal(("已有", true, 0, 0), Row(1, page));
        Assert.Equal(("丙" + t + "/m3", false, 0, 0), Row(2, page));

        // The sum refresh runs first, then a 重大 record is added for t3, then the duty refresh
        // runs.
        await client.PostJson(Api + "contacter/refresh-duty-sum-all", new { });
        await client.PostJson(Api + "duty-info-record", new { contacterId = ids[2], hazardLevel = "重大" });
        await client.PostJson(Api + "contacter/refresh-duty-all", new { });
        page = await client.GetJson(Api + "contacter?Filter=" + t);
        // t1 has 2 records with 1 major, and t2 and t3 have 1 and 1. t3's count includes the
        // record added after the sum refresh, so refresh-duty-all recounts, and it also flags t3.
        Assert.Equal(("甲" + t + "/m1", true, 2, 1), Row(0, page));
        Assert.Equal(("已有", true, 1, 1), Row(1, page));
        Assert.Equal(("丙" + t + "/m3", true, 1, 1), Row(2, page));
    }

    /// <summary>
    /// Checks the list PUT and the list DELETE for contacters, and that their text import stores
    /// nothing.
    /// </summary>
    [Fact]
    public async Task Contacter_put_list_delete_list_and_the_switched_off_import()
    {
        var client = _host.Client();
        var t = Tag();
        var ids = await Contacters(client, new { contacterNumber = t + "1", contacterName = "甲" + t }, new { contacterNumber = t + "2", contacterName = "乙" + t });
        // By id, only Remarks is copied; the name X sent with it is ignored.
        await client.PutJson(Api + "contacter/list", new { dtos = new[] { new { id = ids[0], remarks = "备注", contacterName = "X" } }, props = new[] { "Remarks" }, flagGuid = true });
        // flagGuid is left out, and the row is still found by its number t2 and gets only the
        // mobile.
        await client.PutJson(Api + "contacter/list", new { dtos = new[] { new { contacterNumber = t + "2", contacterMob = "139" } }, props = new[] { "ContacterMob", "Id" } });
        var page = await client.GetJson(Api + "contacter?Filter=" + t + "&Sorting=ContacterNumber");
        // The names are unchanged, the remark is set only on t1, and the mobile only on t2.
        Assert.Equal(new[] { "甲" + t, "乙" + t }, Values(page, "contacterName"));
        Assert.Equal(new[] { "备注", null }, Values(page, "remarks"));
        Assert.Equal(new[] { null, "139" }, Values(page, "contacterMob"));
        // The whole-row PUT sends no mobile, and the stored 139 becomes null.
        await client.PutJson(Api + "contacter/list", new { dtos = new[] { new { id = ids[1], contacterNumber = t + "2", contacterName = "丙" + t } } });
        Assert.Equal(JsonValueKind.Null, (await client.GetJson(Api + "contacter/" + ids[1])).GetProperty("contacterMob").ValueKind);

        Assert.True((await Delete(client, Api + "contacter/list", new[] { new { id = ids[0] } })).GetBoolean());
        Assert.Equal(new[] { t + "2" }, Values(await client.GetJson(Api + "contacter?Filter=" + t), "contacterNumber"));

        // The import answers no rows and 丁+t is not stored, so the import route accepts the file
        // but adds nothing.
        var imported = await client.Upload(Api + "contacter/import-data-from-upload-txt", $"ContacterName\tRemarks\n丁{t}\t公司/丁{t}/{t}\n", "file");
        Assert.Equal(0, imported.GetProperty("totalCount").GetInt32());
        Assert.Equal(0, (await client.GetJson(Api + "contacter?Filter=" + Uri.EscapeDataString("丁" + t))).GetProperty("totalCount").GetInt32());
    }

    /// <summary>
    /// Checks merging one named pair of contacters and merging every duplicate by name and mobile.
    /// References in sections and projects are expected to follow the survivor.
    /// </summary>
    [Fact]
    public async Task Contacter_merge_one_pair_or_all_duplicates()
    {
        var client = _host.Client();
        var t = Tag();
        // t1 and t2 differ in both name and mobile, so merge-all alone would never join them.
        var ids = await Contacters(client,
            new { contacterNumber = t + "1", contacterName = "甲" + t, contacterMob = t },
            new { contacterNumber = t + "2", contacterName = "乙" + t, contacterMob = "x" + t });
        // t3 (dup) and t4 repeat t1's name and mobile, making them duplicates for merge-all.
        var dup = Id(await client.PostJson(Api + "contacter", new { contacterNumber = t + "3", contacterName = "甲" + t, contacterMob = t }));
        await client.PostJson(Api + "contacter", new { contacterNumber = t + "4", contacterName = "甲" + t, contacterMob = t });
        var u = Tag();
        await Contacters(client, new { contacterNumber = u + "1", contacterName = "丙" + u, contacterMob = u }, new { contacterNumber = u + "2", contacterName = "丙" + u, contacterMob = u });
        var (sectionId, projectId) = await Db(db =>
        {
            var tie = db.Set<Sylavex.WaterSupervision.Contacters.Contacter>().Where(c => c.ContacterMob == u).ToList();
            // As with companies, the u pair gets equal creation times, so the survivor cannot be
            // chosen by age.
            tie[1].CreationTime = tie[0].CreationTime;
            // The section's agent is t2, its owner is dup, and its build and inspect contacters
            // are the two halves of the tie.
            var section = new Section { SectionNumber = "BD" + t, AgentContacterID = Guid.Parse(ids[1]), OwnerContacterID = Guid.Parse(dup), BuildContacterID = tie[0].Id, InspectContacterID = tie[1].Id };
            var project = new Project { ProjectNumber = "XM" + t, OwnerContacterID = Guid.Parse(dup) };
            db.Add(section);
            db.Add(project);
            return (section.Id, project.Id);
        });

        // One pair: the second (query) is merged into the first (body).
        var url = Api + "contacter/merge-contacter?mergedDto.id=" + ids[1];
        // t2, named in the query, is merged into t1, named in the body, which answers true.
        // Repeating the same call answers false, and so does merging t1 into itself.
        Assert.True((await client.PostJson(url, new { id = ids[0] })).GetBoolean());
        Assert.False((await client.PostJson(url, new { id = ids[0] })).GetBoolean());
        Assert.False((await client.PostJson(Api + "contacter/merge-contacter?mergedDto.id=" + ids[0], new { id = ids[0] })).GetBoolean());

        // Merge-all joins t3 and t4 into t1 and reduces the tied u pair to one row.
        Assert.True((await client.PostJson(Api + "contacter/merge-contacter-all", new { })).GetBoolean());
        var left = Guid.Parse(Values(await client.GetJson(Api + "contacter?Filter=" + u), "id").Single());
        await Db(db =>
        {
            var section = db.Set<Section>().Single(s => s.Id == sectionId);
            Assert.Equal(new Guid?[] { left, left }, new[] { section.BuildContacterID, section.InspectContacterID });
            // The agent moved from t2 to t1 through the pair merge, and the owner moved from dup
            // to t1 through merge-all, in both the section and the project.
            Assert.Equal((Guid?)Guid.Parse(ids[0]), section.AgentContacterID);
            Assert.Equal((Guid?)Guid.Parse(ids[0]), section.OwnerContacterID);
            Assert.Equal((Guid?)Guid.Parse(ids[0]), db.Set<Project>().Single(p => p.Id == projectId).OwnerContacterID);
            return 0;
        });
        // Of the t rows only t1 is left, so t2, t3 and t4 were all removed.
        Assert.Equal(new[] { t + "1" }, Values(await client.GetJson(Api + "contacter?Filter=" + t), "contacterNumber"));
    }

    // ---------------------------------------------------------------- section contacters and data scoping

    [Fact]
    public async Task Section_new_contacter_import_matches_sections_by_the_number_in_remarks()
    {
        // Checks that an import of section new contacters finds each line's section by the number
        // in Remarks.
        var client = _host.Client();
        var t = Tag();
        var sectionId = await Db(db =>
        {
            var section = new Section { SectionNumber = "BD" + t, FullSectionNameShort = "标段" + t };
            db.Add(section);
            return section.Id;
        });
        // The line for t1 names the section BD+t in Remarks; the line for t2 names a section
        // number that no section has.
        var answer = await client.Upload(Api + "section-new-contacter/import-data-from-upload-txt", $"Number\tRemarks\n{t}1\tBD{t}\n{t}2\tNONE{t}\n");
        Assert.Equal(new[] { sectionId.ToString(), null }, Values(answer, "sectionID"));
        // A matched line's Remarks is cleared to null, while the unmatched line keeps NONE+t and
        // has no section id.
        Assert.Equal(new[] { null, "NONE" + t }, Values(answer, "remarks"));

        // The table form is not filtered here, so a large MaxResultCount is used to be sure t1's
        // row is among the items. That row must carry the section's short name, copied on import.
        var table = await client.GetJson(Api + "section-new-contacter/table?Sorting=Number&MaxResultCount=1000");
        var row = Items(table).Single(i => i.GetProperty("number").GetString() == t + "1");
        Assert.Equal("标段" + t, row.GetProperty("fullSectionNameShort").GetString());
        var select = await client.GetJson(Api + "section-new-contacter/select?MaxResultCount=1000");
        // The unmatched line is stored too and shows up in the select form.
        Assert.Contains(t + "2", Values(select, "number"));
    }

    /// <summary>
    /// Checks that a user with an organisation sees only rows under that organisation's cascade id,
    /// that a user without one sees none, and that the default client sees everything.
    /// </summary>
    [Fact]
    public async Task Lists_are_scoped_to_the_organisations_of_users_outside_the_admin_roles()
    {
        var client = _host.Client();
        var t = Tag();
        var name = "station" + t;
        // Both users get the password constant from the host. Only station is given a membership,
        // in an organisation whose cascade id is .t.3.
        using (var scope = _host.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<IdentityUserManager>();
            var user = new IdentityUser(name, name + "@ws.local");
            Assert.True((await users.CreateAsync(user, WaterSupervisionHost.AdminPassword)).Succeeded);
            var lonely = new IdentityUser("lonely" + t, "lonely" + t + "@ws.local");
            Assert.True((await users.CreateAsync(lonely, WaterSupervisionHost.AdminPassword)).Succeeded);
            var db = scope.ServiceProvider.GetRequiredService<WaterSupervisionDbContext>();
            var org = new Organization { Id = Guid.NewGuid(), CascadeId = $".{t}.3.", Name = "项目" + t };
            db.Add(org);
            db.Add(new UserOrganization { UserId = user.Id, OrganizationId = org.Id });
            await db.SaveChangesAsync();
        }
        // .t.3.1. lies under station's organisation and .t.3. is that organisation itself. .t.4.1.
        // lies elsewhere, and null has no cascade id at all.
        foreach (var (number, cascade) in new[] { ("1", $".{t}.3.1."), ("2", $".{t}.3."), ("3", $".{t}.4.1."), ("4", (string)null) })
            await client.PostJson(Api + "section-new-contacter", new { number = t + number, cascadeId = cascade });

        List<string> Mine(JsonElement page) => Values(page, "number").Where(n => n.StartsWith(t)).OrderBy(n => n).ToList();
        // The default client sees all four rows, including the one without a cascade id.
        Assert.Equal(new[] { t + "1", t + "2", t + "3", t + "4" }, Mine(await client.GetJson(Api + "section-new-contacter?MaxResultCount=1000")));
        var station = _host.Client(name);
        // Station sees its own cascade id and the one beneath it, which is a prefix match, and
        // neither .t.4.1. nor the null row.
        Assert.Equal(new[] { t + "1", t + "2" }, Mine(await station.GetJson(Api + "section-new-contacter?MaxResultCount=1000")));
        // The unfiltered table form also counts 2, so nothing outside .t.3. reaches station from
        // any test.
        Assert.Equal(2, (await station.GetJson(Api + "section-new-contacter/table")).GetProperty("totalCount").GetInt32());
        // A user without an organisation gets an empty list, not an unscoped one.
        Assert.Equal(0, (await _host.Client("lonely" + t).GetJson(Api + "section-new-contacter")).GetProperty("totalCount").GetInt32());
    }

    // ---------------------------------------------------------------- experts

    [Fact]
    public async Task Expert_public_list_and_the_mobile_jobs()
    {
        // Checks the expert list with select types, the public expert list, and the routes that
        // set and read an expert's mobile number.
        var client = _host.Client();
        var t = Tag();
        await client.PostJson(Api + "expert/list", new[]
        {
            new { expertNumber = t + "1", contacterName = "钱" + t, contacterMob = (string)null, contacterType = "水利" + t, field = "堤防工程", companyNameShort = "水院" },
            new { expertNumber = t + "2", contacterName = "孙" + t, contacterMob = "137", contacterType = "安全" + t, field = "施工安全", companyNameShort = "设计院" },
            new { expertNumber = t + "3", contacterName = "周" + t, contacterMob = (string)null, contacterType = "水利" + t, field = "泵站", companyNameShort = "水院" },
        });
        // t1 and t3 have the type 水利+t, and only t3's field 泵站 contains 泵.
        var listed = await client.GetJson(Api + "expert?Filter=" + t + "&" + Select(new { ContacterType = "水利" + t, Field = "泵" }));
        Assert.Equal(new[] { t + "3" }, Values(listed, "expertNumber"));
        // Client(null) has no user, yet expert-list answers; the type 水利+t together with the
        // company 水院 gives t1 and t3.
        var anonymous = _host.Client(null);
        var byType = await anonymous.GetJson(Api + "expert/expert-list?Filter=" + t + "&" + Select(new { ContacterType = "水利" + t, CompanyNameShort = "水院" }));
        Assert.Equal(new[] { t + "1", t + "3" }, Values(byType, "expertNumber"));
        // 安全 is contained in t2's field 施工安全 and in no other tagged row.
        var all = await anonymous.GetJson(Api + "expert/expert-list?Filter=" + t + "&" + Select(new { Field = "安全" }));
        Assert.Equal(new[] { t + "2" }, Values(all, "expertNumber"));
        // The plain list and the mobile route require sign-in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(Api + "expert")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(Api + $"expert/expert-mob?expertNumber={t}1&contacterName=x")).StatusCode);

        // Builds the mobile PUT URL; flagChange is false unless asked for, and the name carries
        // the tag.
        string Mob(string n, string name, string mob, bool change = false) =>
            $"{Api}expert/expert-mob?expertNumber={t}{n}&contacterName={Uri.EscapeDataString(name + t)}&contacterMob={mob}&flagChange={change}";
        async Task<bool> Put(string url) => (await (await client.PutAsync(url, null)).ReadJson()).GetBoolean();
        // t1 has no mobile, so 131 is stored. t2 already has 137, so 999 is refused without
        // flagChange. Number t9 does not exist. With flagChange, t2's mobile becomes 132.
        Assert.True(await Put(Mob("1", "钱", "131")));
        Assert.False(await Put(Mob("2", "孙", "999")));
        Assert.False(await Put(Mob("9", "钱", "999")));
        Assert.True(await Put(Mob("2", "孙", "132", true)));
        async Task<string> Get(string n, string name) =>
            await (await client.GetAsync($"{Api}expert/expert-mob?expertNumber={t}{n}&contacterName={Uri.EscapeDataString(name + t)}")).Content.ReadAsStringAsync();
        Assert.Equal("131", await Get("1", "钱"));
        Assert.Equal("132", await Get("2", "孙"));
        // An expert that does not exist gives an empty body.
        Assert.Equal("", await Get("9", "钱"));
    }

    // ---------------------------------------------------------------- duty records

    [Fact]
    public async Task Duty_occupational_select_types_and_refresh_by_unique_contacter_name()
    {
        var client = _host.Client();
        var t = Tag();
        // 张+t has one contacter and 李+t has two, so only 张 can be linked by name without
        // ambiguity.
        var ids = await Contacters(client, new { contacterName = "张" + t }, new { contacterName = "李" + t }, new { contacterName = "李" + t });
        await client.PostJson(Api + "duty-info-occupational/list", new[]
        {
            new { dutyInfoOccupationalNumber = t + "1", contacterName = "张" + t, occupational = "项目经理", certState = "有效" },
            new { dutyInfoOccupationalNumber = t + "2", contacterName = "李" + t, occupational = "安全员", certState = "有效" },
            new { dutyInfoOccupationalNumber = t + "3", contacterName = "王" + t, occupational = "项目经理", certState = "过期" },
        });
        // Both select types must hold: t3 is a 项目经理 but its certificate is 过期, so only t1 remains.
        var page = await client.GetJson(Api + "duty-info-occupational?Filter=" + t + "&" + Select(new { Occupational = "项目经理", CertState = "有效" }));
        Assert.Equal(new[] { t + "1" }, Values(page, "dutyInfoOccupationalNumber"));

        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client(null).PostAsync(Api + "duty-info-occupational/refresh-all", null)).StatusCode);
        // The refresh links each row to a contacter by name only when the name is unique.
        Assert.True((await client.PostJson(Api + "duty-info-occupational/refresh-all", new { })).GetBoolean());
        var stored = await client.GetJson(Api + "duty-info-occupational?Filter=" + t);
        // contacterId is read with ToString, which gives an empty string for JSON null.
        var contacter = Items(stored).ToDictionary(i => i.GetProperty("dutyInfoOccupationalNumber").GetString(), i => i.GetProperty("contacterId").ToString());
        Assert.Equal(3, contacter.Count);
        // 张 is linked to its one contacter. 李 matches two contacters and stays empty, and 王
        // matches none.
        Assert.Equal(ids[0], contacter[t + "1"]);
        Assert.Equal("", contacter[t + "2"]);
        Assert.Equal("", contacter[t + "3"]);
    }

    /// <summary>
    /// Checks that a duty-record import links hazards by supervision and hazard number and links
    /// contacters by a unique name. It also checks that refresh-all later fills a contacter the
    /// import left empty.
    /// </summary>
    [Fact]
    public async Task Duty_record_import_matches_hazards_and_contacters_then_refresh_fills_the_rest()
    {
        var client = _host.Client();
        var t = Tag();
        var ids = await Contacters(client, new { contacterName = "张" + t }, new { contacterName = "李" + t }, new { contacterName = "李" + t });
        // Two hazards under the supervision JD+t: H1 is 重大 and H2 is 一般.
        var (major, minor) = await Db(db =>
        {
            var a = new Hazard { SupervisionNumber = "JD" + t, HazardNumber = "H1", HazardLevel = "重大", HazardType = "安全", CreationTime = DateTime.Now };
            var b = new Hazard { SupervisionNumber = "JD" + t, HazardNumber = "H2", HazardLevel = "一般", HazardType = "质量", CreationTime = DateTime.Now };
            db.AddRange(a, b);
            return (a.Id.ToString(), b.Id.ToString());
        });
        // t1b repeats t1's supervision, hazard and contacter and is expected to be left out of the
        // import; t2 names H2 and the ambiguous name 李.
        var file = $"DutyInfoRecordNumber\tSupervisionNumber\tHazardNumber\tContacterName\n{t}1\tJD{t}\tH1\t张{t}\n{t}1b\tJD{t}\tH1\t张{t}\n{t}2\tJD{t}\tH2\t李{t}\n";
        var answer = Items(await client.Upload(Api + "duty-info-record/import-data-from-upload-txt", file));
        Assert.Equal(new[] { t + "1", t + "2" }, answer.Select(i => i.GetProperty("dutyInfoRecordNumber").GetString()));
        // Each imported row takes its hazard's id and level from the matching hazard.
        Assert.Equal(new[] { major, minor }, answer.Select(i => i.GetProperty("hazardId").GetString()));
        Assert.Equal(new[] { "重大", "一般" }, answer.Select(i => i.GetProperty("hazardLevel").GetString()));
        // 张 is unique and is linked; 李 matches two contacters and is left null, which reads back
        // as an empty string.
        Assert.Equal(new[] { ids[0], "" }, answer.Select(i => i.GetProperty("contacterId").ToString()));
        Assert.All(answer, i => Assert.NotEqual(Guid.Empty.ToString(), Id(i)));
        // A hazard number that does not exist is still imported, but with a null hazard id.
        var loose = Items(await client.Upload(Api + "duty-info-record/import-data-from-upload-txt", $"DutyInfoRecordNumber\tSupervisionNumber\tHazardNumber\tContacterName\n{t}3\tJD{t}\tH9\t王{t}\n")).Single();
        Assert.Equal((t + "3", JsonValueKind.Null), (loose.GetProperty("dutyInfoRecordNumber").GetString(), loose.GetProperty("hazardId").ValueKind));
        var anonymous = _host.Client(null);
        // Without a user, both the import and the refresh are refused, whatever the upload.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync(Api + "duty-info-record/import-data-from-upload-txt", new MultipartFormDataContent { { new StringContent(file), "input", "upload.txt" } })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync(Api + "duty-info-record/refresh-all", null)).StatusCode);

        // t1 is 重大 and 未处罚; t2 is 一般 and t3 has no level at all.
        var majorRows = await client.GetJson(Api + "duty-info-record/table?Filter=" + t + "&" + Select(new { HazardLevel = "重大", PenaltyStatus = "未处罚" }));
        Assert.Equal(new[] { t + "1" }, Values(majorRows, "dutyInfoRecordNumber"));

        // Unlike the import, the refresh gives the H2 row a contacter even though 李 is ambiguous,
        // and the test accepts either of the two.
        Assert.True((await client.PostJson(Api + "duty-info-record/refresh-all", new { })).GetBoolean());
        var refreshed = await client.GetJson(Api + "duty-info-record/select?" + Select(new { HazardId = minor }));
        var row = await client.GetJson(Api + "duty-info-record/" + Id(Items(refreshed).Single()));
        Assert.Contains(row.GetProperty("contacterId").GetString(), new[] { ids[1], ids[2] });
    }

    // ---------------------------------------------------------------- the batch jobs every duty service and experts share

    [Theory]
    [InlineData("expert", "expertNumber")]
    [InlineData("duty-info-occupational", "dutyInfoOccupationalNumber")]
    [InlineData("duty-info-professional", "dutyInfoProfessionalNumber")]
    [InlineData("duty-info-record", "dutyInfoRecordNumber")]
    [InlineData("duty-info-work", "dutyInfoWorkNumber")]
    public async Task Batch_jobs_and_list_forms(string service, string number)
    {
        // The same checks run for each service; only the route and the name of its number property
        // differ.
        var client = _host.Client();
        var t = Tag();
        var url = Api + service;
        // Dictionaries let the number property take the name passed in for the service.
        var rows = Items(await client.PostJson(url + "/list", new[]
        {
            new Dictionary<string, object> { [number] = t + "1", ["contacterName"] = "A" + t },
            new Dictionary<string, object> { [number] = t + "2", ["contacterName"] = "B" + t },
        }));
        var (id1, id2) = (Id(rows[0]), Id(rows[1]));
        Assert.Equal(id1, Id(await client.GetJson($"{url}/{id1}")));

        // One row is found by id and one by number, and only ContacterName is copied into each.
        await client.PutJson(url + "/list", new { dtos = new[] { new Dictionary<string, object> { ["id"] = id1, ["contacterName"] = "A1" + t } }, props = new[] { "ContacterName" }, flagGuid = true });
        await client.PutJson(url + "/list", new { dtos = new[] { new Dictionary<string, object> { [number] = t + "2", ["contacterName"] = "B1" + t } }, props = new[] { "ContacterName", "Id" } });
        var anonymous = _host.Client(null);
        // Without a user, the list, the list POST, the list PUT and the list DELETE are all
        // refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"{url}?Filter={t}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync(url + "/list", new[] { new Dictionary<string, object> { [number] = t + "3" } })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PutAsJsonAsync(url + "/list", new { dtos = new[] { new { id = id1, contacterName = "X" } }, props = new[] { "ContacterName" }, flagGuid = true })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.SendAsync(new HttpRequestMessage(HttpMethod.Delete, url + "/list") { Content = JsonContent.Create(new[] { new { id = id1 } }) })).StatusCode);
        var page = await client.GetJson($"{url}?Filter={t}");
        // The order of the default list is not assumed, so the names are sorted before they are
        // compared.
        Assert.Equal(new[] { "A1" + t, "B1" + t }, Values(page, "contacterName").OrderBy(n => n));
        // A whole-row PUT by id can change the business number itself, here to t2x.
        await client.PutJson(url + "/list", new { dtos = new[] { new Dictionary<string, object> { ["id"] = id2, [number] = t + "2x", ["contacterName"] = "B2" + t } } });
        Assert.Equal(t + "2x", (await client.GetJson($"{url}/{id2}")).GetProperty(number).GetString());

        foreach (var form in new[] { "", "/select", "/table" })
        {
            // The filter t2x finds only that row in each of the three forms, and a tag with none
            // in front finds nothing.
            Assert.Equal(new[] { t + "2x" }, Values(await client.GetJson($"{url}{form}?Filter={t}2x"), number));
            Assert.Equal(0, (await client.GetJson($"{url}{form}?Filter=none{t}")).GetProperty("totalCount").GetInt32());
        }

        // After the list delete, the single GET of that id answers 404.
        Assert.True((await Delete(client, url + "/list", new[] { new { id = id1 } })).GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{url}/{id1}")).StatusCode);
        await client.PutJson($"{url}/{id2}", new Dictionary<string, object> { [number] = t + "2y" });
        Assert.True((await client.DeleteAsync($"{url}/{id2}")).IsSuccessStatusCode);
        // After the single PUT and the single DELETE, no tagged row is left.
        Assert.Equal(0, (await client.GetJson($"{url}?Filter={t}")).GetProperty("totalCount").GetInt32());
    }
}
