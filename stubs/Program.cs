// Stand-in on this machine for the servers TesQ talks to: telemetry.example (POST /events, TelemetryService)
// and app-service.example (GET /version/latest and the zip it names, UpdateService; POST /survey, SurveyService).
// Usage: TesQ.Stubs <port> [dataFolder=stub-data] [releasesFolder=stub-releases]
using System.Text.Json;

var port = int.Parse(args[0]);
var data = Path.GetFullPath(args.Length > 1 ? args[1] : "stub-data");
var releases = Path.GetFullPath(args.Length > 2 ? args[2] : "stub-releases");
Directory.CreateDirectory(data);
Directory.CreateDirectory(releases);

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");
var gate = new object();

// Each JSON body becomes one line of <file> in the data folder.
async Task<IResult> Append(HttpRequest req, string file)
{
    JsonElement body;
    try { body = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body); }
    catch (JsonException) { return Results.BadRequest(); }
    lock (gate) File.AppendAllText(Path.Combine(data, file), JsonSerializer.Serialize(body) + "\n");
    return Results.Ok();
}

// The newest TesQ.UI-<version>.zip in the releases folder, by System.Version.
(Version Version, string Name)? Latest()
{
    (Version Version, string Name)? best = null;
    foreach (var name in Directory.GetFiles(releases, "TesQ.UI-*.zip").Select(Path.GetFileName))
        if (Version.TryParse(name![8..^4], out var v) && (best is null || v > best.Value.Version)) best = (v, name);
    return best;
}

app.MapPost("/events", (HttpRequest req) => Append(req, "events.jsonl"));
app.MapPost("/survey", (HttpRequest req) => Append(req, "survey.jsonl"));
app.MapGet("/version/latest", (HttpRequest req) => Latest() is { } l
    ? Results.Json(new { version = l.Version.ToString(), download_url = $"{req.Scheme}://{req.Host}/releases/{l.Name}" })
    : Results.NotFound());
app.MapGet("/releases/{name}", (string name) => Latest() is { } l && l.Name == name
    ? Results.File(Path.Combine(releases, name), "application/zip")
    : Results.NotFound());
app.Run();
