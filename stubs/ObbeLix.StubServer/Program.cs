// Stand-in for the platform backend (the /api/v1 routes that Services/ApiService.cs calls) and for the
// old-site import API; it is not the real server. State lives in memory, uploaded files in a folder.
// Outside files it cannot make (the engines' component packs static/engine-packs/<pack_key>.zip,
// static/zips/64_DBC2000.zip) it serves from <DataDir>/static/, where whoever runs it puts them.
// The relay itself (frps) is not part of it: create-game only hands out the frpc configuration and
// the relay ports from the settings. Billing stays unpaid: every balance starts at 0 and no route
// credits one; only a test's own in-process call (Credit) does.
//
//   dotnet run --project stubs/ObbeLix.StubServer -- --urls http://127.0.0.1:9000
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.FileProviders;

namespace ObbeLix.StubServer;

public static class Program
{
    public static Task Main(string[] args) => Backend.Create(args).App.RunAsync();
}

public sealed partial class Backend : IAsyncDisposable
{
    public WebApplication App { get; }
    /// <summary>Flat client-config (every value a string), readable and changeable by the host.</summary>
    public Dictionary<string, string> ClientConfig { get; } = new();
    public string BaseUrl => App.Services.GetRequiredService<IServer>().Features
        .Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');

    private readonly object _lock = new();
    private readonly IConfiguration _cfg;
    private readonly string _dataDir, _staticDir, _catalogJson;
    private readonly string? _oldSiteDir;

    private Backend(WebApplication app)
    {
        App = app;
        _cfg = app.Configuration;
        _dataDir = Path.GetFullPath(_cfg["DataDir"] is { Length: > 0 } d ? d : Path.Combine(Path.GetTempPath(), "obbelix-stub"));
        _staticDir = Path.Combine(_dataDir, "static");
        Directory.CreateDirectory(_staticDir);
        _oldSiteDir = _cfg["OldSiteDir"] is { Length: > 0 } o ? Path.GetFullPath(o) : null;
        _catalogJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json"));
        foreach (var kv in _cfg.GetSection("ClientConfig").GetChildren())
            ClientConfig[kv.Key] = kv.Value ?? "";
        ClientConfig["categories"] = _catalogJson;
    }

    /// <summary>Builds the server from command-line style arguments (--urls, --DataDir, --OldSiteDir …).</summary>
    public static Backend Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // ApiService reads with default System.Text.Json options: names stay exactly as written here.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var b = new Backend(builder.Build());
        b.MapRoutes();
        return b;
    }

    /// <summary>Starts in-process on a free loopback port (for tests).</summary>
    public static async Task<Backend> StartAsync(string dataDir, string? oldSiteDir = null)
    {
        var args = new List<string> { "--urls", "http://127.0.0.1:0", "--DataDir", dataDir };
        if (oldSiteDir != null) args.AddRange(new[] { "--OldSiteDir", oldSiteDir });
        var b = Create(args.ToArray());
        await b.App.StartAsync();
        return b;
    }

    /// <summary>In-process only (no route does this): adds points to a user's balance.</summary>
    public void Credit(string username, long points)
    {
        lock (_lock) _users[username].Balance += points;
    }

    public ValueTask DisposeAsync() => App.DisposeAsync();

    private void MapRoutes()
    {
        var app = App;
        // Zips of priced pages are handed out only through a download ticket (see PageRoutes).
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/static", out var rest) && !ZipMayBeServed(ctx, rest.Value ?? ""))
            {
                await Fail("purchase required", 402).ExecuteAsync(ctx);
                return;
            }
            await next();
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(_staticDir),
            RequestPath = "/static",
            ServeUnknownFileTypes = true,
        });
        if (_oldSiteDir != null)
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(_oldSiteDir),
                RequestPath = "/oldsite/files",
                ServeUnknownFileTypes = true,
            });
        app.MapGet("/health", () => Results.Text("ok"));
        MapAccounts(app.MapGroup("/api/v1"));
        MapGames(app.MapGroup("/api/v1"));
        MapPages(app.MapGroup("/api/v1"));
        MapEngines(app.MapGroup("/api/v1"));
        MapOldSite(app);
    }

    // ── envelope and request helpers ──
    private static IResult Ok(object? data = null) => Results.Json(new { success = true, data });
    private static IResult Fail(string error, int status = 400) => Results.Json(new { success = false, error }, statusCode: status);

    private static async Task<JsonObject> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    private static string Str(JsonObject o, string key)
        => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static string Root(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    /// <summary>Saves an uploaded file under the data folder; returns its path relative to that folder.</summary>
    private string SaveFile(IFormFile file, string folder, string name)
    {
        var dir = Path.Combine(_dataDir, folder);
        Directory.CreateDirectory(dir);
        var safe = string.Concat(Path.GetFileName(name).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        using (var fs = File.Create(Path.Combine(dir, safe))) file.CopyTo(fs);
        return Path.Combine(folder, safe).Replace('\\', '/');
    }
}
