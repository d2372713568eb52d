/*
 * Starts the application under test through WebApplicationFactory, pointing its database and
 * upload root at a new temporary folder for each factory instance, and hands out HTTP clients that
 * send Basic credentials for the seeded admin or another user. ScopedClient writes a user, an
 * organisation and their link straight to the database before returning a client for that user.
 * Insert, Find and Service reach repositories and services through a fresh DI scope on each call,
 * outside any HTTP request. HttpExtensions turns responses into JSON and fails the test on any
 * non-success status, so calls can be chained without checking codes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Sylavex.CommonService.Organizations;
using Sylavex.CommonService.Users;
using Sylavex.WaterSupervision.EntityFrameworkCore;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;

namespace Sylavex.WaterSupervision.Tests;

/// <summary>The real host on a temporary SQLite file, with clients signed in as the seeded admin.</summary>
public class WaterSupervisionHost : WebApplicationFactory<Program>
{
    public const string AdminName = "admin";
    public const string AdminPassword = "1q2w3E*";
    /// <summary>
    /// A GUID in the name gives each factory instance its own database file and upload folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ws-tests-" + Guid.NewGuid().ToString("N"));

    public string UploadRoot => Path.Combine(_folder, "uploads");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The folder must exist before SQLite creates test.db in it. Pooling=False means no pooled
        // connection holds the file open after use, so the delete in Dispose is not blocked by
        // one.
        Directory.CreateDirectory(_folder);
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={Path.Combine(_folder, "test.db")};Pooling=False");
        builder.UseSetting("Uploads:Root", UploadRoot);
    }

    /// <summary>
    /// The user name and password go into the header as base64 of "user:password". A null user
    /// sends no Authorization header, which gives the anonymous client the Unauthorized checks use.
    /// </summary>
    public HttpClient Client(string user = AdminName, string password = AdminPassword)
    {
        var client = CreateClient();
        if (user != null)
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        return client;
    }

    /// <summary>A client of a new user outside the admin roles, member of a new organisation with this cascade id.</summary>
    public async Task<HttpClient> ScopedClient(string cascadeId)
    {
        // For example "u1a2b3c4d", used as both the user name and the organisation name.
        var name = "u" + Tag();
        using (var scope = Services.CreateScope())
        {
            var user = new IdentityUser(name, name + "@ws.local");
            // The user gets AdminPassword, so Client(name) with its default password matches it.
            Assert.True((await scope.ServiceProvider.GetRequiredService<IdentityUserManager>().CreateAsync(user, AdminPassword)).Succeeded);
            var db = scope.ServiceProvider.GetRequiredService<WaterSupervisionDbContext>();
            var org = new Organization { Id = Guid.NewGuid(), CascadeId = cascadeId, Name = name };
            db.Add(org);
            db.Add(new UserOrganization { UserId = user.Id, OrganizationId = org.Id });
            // The save happens before the scope is disposed. The client is built afterwards and
            // signs in over HTTP like any other user.
            await db.SaveChangesAsync();
        }
        return Client(name);
    }

    /// <summary>A short unique text for numbers and names.</summary>
    public static string Tag() => Guid.NewGuid().ToString("N")[..8];

    public async Task<T> Insert<T>(T entity) where T : class, IEntity<Guid>
    {
        using var scope = Services.CreateScope();
        // autoSave true flushes the insert before the scope, and its unit of work, is disposed.
        return await scope.ServiceProvider.GetRequiredService<IRepository<T, Guid>>().InsertAsync(entity, true);
    }

    public async Task<T> Find<T>(Guid id) where T : class, IEntity<Guid>
    {
        using var scope = Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IRepository<T, Guid>>().FindAsync(id);
    }

    /// <summary>
    /// The scope is disposed on return, so the result must not hold on to services resolved from
    /// it.
    /// </summary>
    public T Service<T>(Func<IServiceProvider, T> use)
    {
        using var scope = Services.CreateScope();
        return use(scope.ServiceProvider);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // base.Dispose stops the host first. A folder that still cannot be removed is left in the
        // temp directory rather than failing disposal.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}

public static class HttpExtensions
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, matching properties such as
    /// "contacterName".
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static StringContent JsonContent(object body) =>
        new(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");

    public static async Task<JsonElement> ReadJson(this HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        // The failure message carries the status and body, for example "400: {...}".
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        // An empty body gives a default element with ValueKind Undefined. Clone copies the root
        // out of the parsed document so the element can be used after the call returns.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static async Task<JsonElement> GetJson(this HttpClient client, string url) => await (await client.GetAsync(url)).ReadJson();

    public static async Task<JsonElement> PostJson(this HttpClient client, string url, object body) =>
        await (await client.PostAsJsonAsync(url, body, Json)).ReadJson();

    public static async Task<JsonElement> PutJson(this HttpClient client, string url, object body) =>
        await (await client.PutAsJsonAsync(url, body, Json)).ReadJson();

    /// <summary>Posts a tab-separated text file as the multipart field <paramref name="field"/>.</summary>
    public static async Task<JsonElement> Upload(this HttpClient client, string url, string content, string field = "input",
        HttpMethod method = null)
    {
        var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(content)), field, "upload.txt");
        // The method defaults to POST, and the part is sent as a file named "upload.txt".
        return await (await client.SendAsync(new HttpRequestMessage(method ?? HttpMethod.Post, url) { Content = form })).ReadJson();
    }
}
