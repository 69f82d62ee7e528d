// Plain stand-in for the launcher's backend server, not the real one: a small ASP.NET Core app that
// answers the routes Rallevio's Backend, LauncherBuildSettings and LauncherUpdateManager call, from a
// JSON data file (default: data.json beside the app; another with --data <path>).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BackendStub;

public static class BackendServer
{
    static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();

        string dataFile = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
        string dataDir = Path.GetDirectoryName(dataFile)!;
        JsonNode data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        string token = (string)data["token"]!;
        var messages = new List<JsonNode>();
        var sync = new object();

        // Each package folder is zipped once, at startup.
        var zips = new Dictionary<string, (byte[] Bytes, string Version)>();
        foreach (var (name, package) in data["packages"]?.AsObject() ?? [])
        {
            using var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(Path.Combine(dataDir, (string)package!["folder"]!), zip);
            zips[name] = (zip.ToArray(), (string)package["version"]!);
        }

        // JsonNode is not thread-safe: every read and write of the data goes through this lock.
        JsonNode? Read(Func<JsonNode?> read) { lock (sync) return read()?.DeepClone(); }
        JsonNode ListFor(string key, string id) => Read(() => data[key]?[id]) ?? new JsonArray();
        IResult Json(JsonNode? node) => node is null ? Results.NotFound() : Results.Content(node.ToJsonString(JsonOptions), "application/json");
        JsonNode Parameter(string name, string key) => new JsonObject { ["name"] = name, ["value"] = Read(() => data[key]), ["type"] = "string" };
        IResult Manifest(HttpRequest request, string name) => zips.TryGetValue(name, out var zip)
            ? Results.Json(new
            {
                version = zip.Version,
                url = $"{request.Scheme}://{request.Host}/files/{name}.zip",
                sha256 = Convert.ToHexStringLower(SHA256.HashData(zip.Bytes)),
                mandatory = false
            })
            : Results.NotFound();

        // Open routes: the site page the network check asks for, the downloads and the manifests.
        app.MapGet("/", () => Results.Content("<html><body>Backend stand-in site page</body></html>", "text/html",
            statusCode: (int?)Read(() => data["siteStatus"]) ?? 200));
        app.MapGet("/files/{name}.zip", (string name) => zips.TryGetValue(name, out var zip)
            ? Results.File(zip.Bytes, "application/zip", name + ".zip")
            : Results.NotFound());
        app.MapGet("/launcher/getManifest", (HttpRequest request) => Manifest(request, "launcher"));
        app.MapGet("/launcher/getUpdaterManifest", (HttpRequest request) => Manifest(request, "updater"));
        app.MapGet("/quamezo/getManifest", (HttpRequest request) => Manifest(request, "quamezo"));

        // Every other route needs the X-App-Token header.
        var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["X-App-Token"] == token ? await next(context) : Results.Unauthorized());

        var launcher = api.MapGroup("/launcher");
        launcher.MapGet("/parameters/version", () => Json(Parameter("version", "launcherVersion")));
        launcher.MapGet("/parameters/updaterVersion", () => Json(Parameter("updaterVersion", "updaterVersion")));
        launcher.MapGet("/parameters/contacts/{lang}", (string lang) => Json(ListFor("contacts", lang)));
        launcher.MapGet("/parameters/{lang}", (string lang) => Json(ListFor("parameters", lang)));
        launcher.MapGet("/menuTabs/{lang}", (string lang) => Json(ListFor("menuTabs", lang)));
        launcher.MapGet("/menuTabs/{tabId}/links", (string tabId) => Json(ListFor("links", tabId)));
        launcher.MapGet("/medias/{lang}", (string lang) => Json(ListFor("medias", lang)));
        launcher.MapGet("/medias/image/{mediaId:int}", (int mediaId) =>
        {
            var media = Read(() => data["medias"]?.AsObject().SelectMany(l => l.Value!.AsArray())
                .FirstOrDefault(m => (int?)m!["id"] == mediaId && (string?)m["type"] == "image"));
            string? file = media is null ? null : Path.Combine(dataDir, (string)media["location"]!);
            return file is not null && File.Exists(file)
                ? Results.File(File.ReadAllBytes(file), "image/png")
                : Results.NotFound();
        });
        launcher.MapPost("/sendMessageToContact", async (HttpRequest request) =>
        {
            var message = await JsonNode.ParseAsync(request.Body);
            if (string.IsNullOrWhiteSpace((string?)message?["email"]))
                return Results.BadRequest(new { error = "email is required" });
            lock (sync)
            {
                messages.Add(message!);
                File.AppendAllText(Path.Combine(dataDir, "messages.jsonl"), message!.ToJsonString(JsonOptions) + "\n");
            }
            return Results.Ok(new { sent = true });
        });

        var quamezo = api.MapGroup("/quamezo");
        quamezo.MapGet("/quamezoParameter/{id}", (string id) => Json(Read(() => data["quamezoParameters"]?[id])));
        quamezo.MapPut("/quamezoParameter/{id}", async (string id, HttpRequest request) =>
        {
            var parameter = await JsonNode.ParseAsync(request.Body);
            lock (sync)
                (data["quamezoParameters"] ??= new JsonObject())[id] = parameter;
            return Json(parameter!.DeepClone());
        });

        return app;
    }
}
