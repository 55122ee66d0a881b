// Stand-in for the platform backend: engine pack library (uploads published at once, downloads
// charged from the points balance), engine signatures (from the catalog's component packs that
// whoever runs it puts in <DataDir>/static/engine-packs/), client config and problem reports.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ObbeLix.StubServer;

public sealed partial class Backend
{
    private sealed class EnginePack
    {
        public string Id = "", Engine = "", VersionLabel = "", Title = "", Description = "", Uploader = "", File = "";
        public long SizeMb;
        public DateTime CreatedAt = DateTime.UtcNow;
    }

    private readonly List<EnginePack> _packs = new();
    private int _problemCount;

    private long EnginePackPrice => _cfg.GetValue("Billing:EnginePackPrice", 100L);

    private static object PackJson(EnginePack p) => new
    {
        id = p.Id, engine = p.Engine, version_label = p.VersionLabel, title = p.Title, description = p.Description,
        size_mb = p.SizeMb, status = "published", reject_reason = "", uploader_name = p.Uploader,
        created_at = p.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
    };

    /// <summary>
    /// The standard files of an engine family (pack_key of a catalog engine or variant): every exe in
    /// the component pack of its recommended variant (<DataDir>/static/engine-packs/…), with its path,
    /// md5 and size; null where that pack is missing or holds no exe.
    /// </summary>
    private object? Signature(string key)
    {
        var engine = (JsonNode.Parse(_catalogJson)!["engines"] as JsonArray ?? new JsonArray()).FirstOrDefault(e =>
            string.Equals((string?)e?["pack_key"], key, StringComparison.OrdinalIgnoreCase) ||
            (e?["variants"] as JsonArray ?? new JsonArray()).Any(v => string.Equals((string?)v?["pack_key"], key, StringComparison.OrdinalIgnoreCase)));
        var variant = (engine?["variants"] as JsonArray ?? new JsonArray()).FirstOrDefault(v => (bool?)v?["recommended"] == true);
        if (ZipPath((string?)variant?["components_zip"] ?? "") is not { } pack || !File.Exists(pack)) return null;
        using var zip = ZipFile.OpenRead(pack);
        var files = zip.Entries.Where(e => e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).Select(e =>
        {
            using var s = e.Open();
            return new { size = e.Length, path = e.FullName, md5 = Convert.ToHexString(MD5.HashData(s)) };
        }).ToList();
        return files.Count == 0 ? null : new { engine = (string?)engine?["name"], pack_key = key, files };
    }

    private void MapEngines(RouteGroupBuilder api)
    {
        api.MapGet("/client-config", () => { lock (_lock) return Ok(new Dictionary<string, string>(ClientConfig)); });

        api.MapGet("/engine-signatures", (string key) => Signature(key) is { } sig ? Ok(sig) : Fail("signature not found", 404));

        api.MapGet("/engine-packs", (HttpContext ctx, string? mine) =>
        {
            User? u = null;
            if (mine == "1" && (u = Who(ctx, out var err)) == null) return Fail(err, 401);
            lock (_lock) return Ok(_packs.Where(p => u == null || p.Uploader == u.Name).Select(PackJson).ToList());
        });

        api.MapPost("/engine-packs/upload", async (HttpContext ctx) =>
        {
            var u = Who(ctx, out var err);
            if (u == null) return Fail(err, 401);
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0) return Fail("file required");
            if (form["engine"].ToString().Trim().Length == 0 || form["version_label"].ToString().Trim().Length == 0)
                return Fail("engine and version_label required");
            var id = Guid.NewGuid().ToString("N")[..12];
            var pack = new EnginePack
            {
                Id = id, Engine = form["engine"].ToString().Trim(), VersionLabel = form["version_label"].ToString().Trim(),
                Title = form["title"].ToString(), Description = form["description"].ToString(), Uploader = u.Name,
                File = SaveFile(file, "engine-packs", id + ".zip"), SizeMb = (file.Length + (1 << 20) - 1) >> 20,
            };
            lock (_lock) _packs.Add(pack);
            return Results.Json(new { success = true, id });
        });

        api.MapGet("/engine-packs/{id}/download", (HttpContext ctx, string id, string? mode) =>
        {
            var u = Who(ctx, out var err);
            if (u == null) return Fail(err, 401);
            lock (_lock)
            {
                var p = _packs.FirstOrDefault(x => x.Id == id);
                if (p == null) return Fail("engine pack not found", 404);
                // owned = the uploader's own pack; a price of 0 tells the client it was bought before.
                var owned = p.Uploader == u.Name;
                var price = u.Packs.Contains(id) ? 0 : EnginePackPrice;
                var cost = owned ? 0 : price;
                if (mode == "quote") return Ok(new { owned, price, cost, balance = u.Balance });
                if (u.Balance < cost) return Fail("贡献点不足，无法下载", 402);
                if (cost > 0)
                {
                    u.Balance -= cost;
                    u.Packs.Add(id);
                    AddLedger(u, "engine_pack", id, -cost);
                }
                ctx.Response.Headers["X-Engine-Pack-Cost"] = cost.ToString();
                return Results.File(Path.Combine(_dataDir, p.File), "application/zip", id + ".zip");
            }
        });

        // Reports are taken from guests too; a signed-in reporter is noted.
        api.MapPost("/problem-versions/upload", async (HttpContext ctx) =>
        {
            var u = Who(ctx, out _);
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0) return Fail("file required");
            if (form["description"].ToString().Trim().Length == 0) return Fail("description required");
            var dir = $"problems/{Interlocked.Increment(ref _problemCount)}";
            SaveFile(file, dir, file.FileName);
            File.WriteAllText(Path.Combine(_dataDir, dir, "report.txt"),
                $"user: {u?.Name}\nengine: {form["engine"]}\nversion_path: {form["version_path"]}\n\n{form["description"]}\n");
            return Results.Json(new { success = true });
        });
    }
}
