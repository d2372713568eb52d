/*
 * Calls the common application service over HTTP on one host that every test in the class shares.
 * It checks that the sample route answers 42 even without sign-in, and that the authorized route
 * turns away both an unsigned client and a wrong password. It also checks that an upload is stored
 * under the name the service answers, and that a token put in is the one read back.
 */
using System.Net;
using System.Text;

namespace Sylavex.WaterSupervision.Tests;

/// <summary>
/// IClassFixture makes xUnit build one WaterSupervisionHost for the class, hand that same instance
/// to every test, and dispose it after the last one.
/// </summary>
public class CommonAppServiceTests : IClassFixture<WaterSupervisionHost>
{
    private readonly WaterSupervisionHost _host;

    public CommonAppServiceTests(WaterSupervisionHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task Sample_answers_42()
    {
        // Client(null) is the client without a user, as the 401 in the next test confirms, so this
        // route must not require sign-in.
        var result = await _host.Client(null).GetJson("/api/app/common/sample");
        Assert.Equal(42, result.GetProperty("value").GetInt32());
    }

    [Fact]
    public async Task Authorized_needs_a_signed_in_user()
    {
        Assert.Equal(42, (await _host.Client().GetJson("/api/app/common/authorized")).GetProperty("value").GetInt32());
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client(null).GetAsync("/api/app/common/authorized")).StatusCode);
        // A wrong password must also give 401, so the route checks the credentials and not only
        // that some were sent.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client(password: "wrong").GetAsync("/api/app/common/authorized")).StatusCode);
    }

    [Fact]
    public async Task Export_from_upload_stores_the_file_under_the_name_it_answers()
    {
        var client = _host.Client();
        var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("hello")), "file", "plan.txt");
        // Only the model name is sent; the test expects the service itself to add the module
        // folder WaterSupervision to the path.
        var response = await client.PostAsync("/api/app/common/export-from-upload?modelName=Project", form);
        var name = await response.Content.ReadAsStringAsync();
        // The body is passed as the failure message, so a failed upload shows the server's answer
        // instead of a bare false.
        Assert.True(response.IsSuccessStatusCode, name);
        Assert.EndsWith(".txt", name);
        var stored = Path.Combine(_host.UploadRoot, "WaterSupervision", "Project", name);
        Assert.Equal("hello", File.ReadAllText(stored));
    }

    [Fact]
    public async Task Swj_token_put_is_the_token_got()
    {
        var client = _host.Client();
        var before = await client.GetAsync("/api/app/common/swj-token");
        Assert.True(before.IsSuccessStatusCode);
        // Before any token is put, the GET still succeeds but with an empty body, which is why it
        // is read as text and not through GetJson.
        Assert.Equal("", await before.Content.ReadAsStringAsync());
        // Token and lifetime travel in the query string and the PUT has no body; the GET then
        // answers them as JSON properties.
        await client.PutAsync("/api/app/common/swj-token?token=abc&expiration=7200", null);
        var got = await client.GetJson("/api/app/common/swj-token");
        Assert.Equal("abc", got.GetProperty("token").GetString());
        Assert.Equal(7200, got.GetProperty("expiration").GetInt32());
    }
}
