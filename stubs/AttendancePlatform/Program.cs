// Stands in for the city's real-name attendance platform, which cannot be had here.
// It serves the routes the real-name attendance service calls, answering from data.json beside it,
// filtered and paged by each request's project, person, dates, page and size.
// New platform: /smzhfzz/api/ztcp/smz/... (needs the session cookie, except the overview).
// Older attendance system: /attendance/managers, /attendance/directors, /attendance/records.
// Envelopes: {"code":200,"msg":"ok","data":{...}} for one object, {"code":200,"msg":"ok","total":N,"rows":[...]} for lists.
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject();
IEnumerable<JsonObject> Table(string name) => data[name]!.AsArray().Select(x => x!.AsObject());
string Str(JsonNode node, string name) => node?[name]?.GetValue<string>();
int Int(JsonNode node, string name, int fallback) => node?[name] is JsonValue v && v.TryGetValue<int>(out var i) && i > 0 ? i : fallback;

IResult One(JsonNode item) => item == null
    ? Results.Json(new { code = 404, msg = "not found" })
    : Results.Json(new { code = 200, msg = "ok", data = item.DeepClone() });
IResult Page(IEnumerable<JsonObject> rows, int page, int size)
{
    var list = rows.ToList();
    return Results.Json(new { code = 200, msg = "ok", total = list.Count, rows = list.Skip((page - 1) * size).Take(size).Select(x => x.DeepClone()) });
}
bool SignedIn(HttpRequest request) => !string.IsNullOrEmpty(request.Headers.Cookie);
IResult NotSignedIn() => Results.Json(new { code = 401, msg = "not signed in" }, statusCode: 401);
async Task<JsonNode> Body(HttpRequest request)
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
}
bool InDates(JsonObject row, string field, string from, string to)
{
    var date = Str(row, field)?[..10];
    return (string.IsNullOrEmpty(from) || string.CompareOrdinal(date, from) >= 0)
        && (string.IsNullOrEmpty(to) || string.CompareOrdinal(date, to) <= 0);
}

// ---- new platform ----
app.MapGet("/smzhfzz/api/ztcp/smz/eng/{engId}", (string engId, HttpRequest request) =>
    !SignedIn(request) ? NotSignedIn() : One(Table("engs").FirstOrDefault(x => Str(x, "engId") == engId)));

app.MapPost("/smzhfzz/api/ztcp/smz/eng/zone/page/list", async (HttpRequest request) =>
{
    if (!SignedIn(request)) return NotSignedIn();
    var body = await Body(request);
    var engId = Str(body, "engId");
    return Page(Table("zones").Where(x => engId == null || Str(x, "engId") == engId), Int(body, "page", 1), Int(body, "pageSize", 10));
});

app.MapPost("/smzhfzz/api/ztcp/smz/work/attendance/list", async (HttpRequest request) =>
{
    if (!SignedIn(request)) return NotSignedIn();
    var body = await Body(request);
    var engId = Str(body, "engId");
    var depts = body?["deptTypeCode"]?.AsArray().Select(x => x!.GetValue<string>()).ToList();
    var rows = Table("attendances").Where(x => (engId == null || Str(x, "engId") == engId)
        && (depts == null || depts.Count == 0 || depts.Contains(Str(x, "deptTypeCode")))
        && InDates(x, "passDate", Str(body, "selectDateFrom"), Str(body, "selectDateTo")));
    return Page(rows, Int(body, "page", 1), Int(body, "pageSize", 10));
});

app.MapPost("/smzhfzz/api/ztcp/smz/eng/overview/getEngOverviewData/{prjId}", (string prjId) =>
    One(Table("overviews").FirstOrDefault(x => Str(x, "prjId") == prjId)));

// ---- older attendance system ----
app.MapGet("/attendance/managers", (string prjId, int? page, int? rows) =>
    Page(Table("managers").Where(x => Str(x, "prjId") == prjId), page ?? 1, rows ?? 10));

app.MapGet("/attendance/directors", (string prjId, int? page, int? rows) =>
    Page(Table("directors").Where(x => Str(x, "prjId") == prjId), page ?? 1, rows ?? 10));

app.MapPost("/attendance/records", async (HttpRequest request) =>
{
    var body = await Body(request);
    var prjId = Str(body, "prjId");
    var userId = Str(body, "userId");
    var rows = Table("records").Where(x => (string.IsNullOrEmpty(prjId) || Str(x, "prjId") == prjId)
        && (string.IsNullOrEmpty(userId) || Str(x, "userId") == userId)
        && InDates(x, "passDate", Str(body, "startDate"), Str(body, "endDate")));
    return Page(rows, Int(body, "page", 1), Int(body, "rows", 10));
});

app.Run();
