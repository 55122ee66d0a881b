// Stand-in for the platform backend: version pages (drafts, images, packs), purchases and downloads.
// A submitted draft is published at once and an edit request granted at once (there is no review
// desk). Packs of priced pages are served only through a short-lived download ticket.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ObbeLix.StubServer;

public sealed partial class Backend
{
    private static readonly string[] DraftFields =
    {
        "name", "engine", "style", "tags", "price", "description", "excerpt", "images", "zip_file", "patch_url",
        "launcher_url", "deploy_root", "launch_exe", "size_mb", "pack_id", "sub_id", "revision_note",
    };

    private sealed class Page
    {
        public string Id = "", Owner = "", Status = "draft";
        public JsonObject Fields = new();
        public DateTime CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow;
        public int SaleCount;
        public decimal Sales;
        public decimal Price => Fields["price"] is JsonValue v && v.TryGetValue<decimal>(out var d) ? d : 0;
    }

    private readonly Dictionary<string, Page> _pages = new();
    private readonly Dictionary<string, (string File, DateTime Expires)> _tickets = new();
    private int _nextPageId = 1000;

    /// <summary>The local file a page's zip_file names (an URL or path under /static/), or null.</summary>
    private string? ZipPath(string zipFile)
    {
        var path = Uri.TryCreate(zipFile, UriKind.Absolute, out var u) ? u.AbsolutePath : zipFile;
        var at = path.IndexOf("/static/", StringComparison.Ordinal);
        if (at < 0) return null;
        var full = Path.GetFullPath(Path.Combine(_staticDir, Uri.UnescapeDataString(path[(at + 8)..])));
        return full.StartsWith(_staticDir, StringComparison.Ordinal) ? full : null;
    }

    private string? PageZip(Page p) => ZipPath(Str(p.Fields, "zip_file")) is { } f && File.Exists(f) ? f : null;

    /// <summary>rest: the request path under /static, as the static file server resolves it.</summary>
    private bool ZipMayBeServed(HttpContext ctx, string rest)
    {
        var file = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(_staticDir, rest.TrimStart('/', '\\'))));
        bool Same(string? f) => string.Equals(f, file, StringComparison.OrdinalIgnoreCase);
        lock (_lock)
        {
            if (!_pages.Values.Any(p => p.Price > 0 && Same(ZipPath(Str(p.Fields, "zip_file"))))) return true;
            return _tickets.TryGetValue(ctx.Request.Query["t"].ToString(), out var t) && Same(t.File) && t.Expires > DateTime.UtcNow;
        }
    }

    private static bool MayHave(User u, Page p)
        => p.Owner == u.Name || u.Pages.Contains(p.Id) || (p.Status == "published" && p.Price <= 0);

    // A pack goes out only to who may have every priced page naming the same file.
    private bool MayDownload(User u, Page p)
        => MayHave(u, p) && _pages.Values.All(o => o.Price <= 0 || MayHave(u, o)
            || !string.Equals(ZipPath(Str(o.Fields, "zip_file")), PageZip(p), StringComparison.OrdinalIgnoreCase));

    private string TicketUrl(HttpContext ctx, string file)
    {
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _tickets[ticket] = (file, DateTime.UtcNow.AddMinutes(15));
        var rel = Path.GetRelativePath(_staticDir, file).Replace('\\', '/');
        return $"{Root(ctx)}/static/{string.Join('/', rel.Split('/').Select(Uri.EscapeDataString))}?t={ticket}";
    }

    private JsonObject PageJson(HttpContext ctx, Page p)
    {
        var o = (JsonObject)p.Fields.DeepClone();
        o["id"] = p.Id;
        o["status"] = p.Status;
        o["created_at"] = p.CreatedAt.ToString("yyyy-MM-dd HH:mm");
        o["updated_at"] = p.UpdatedAt.ToString("yyyy-MM-dd HH:mm");
        o["zip_local_available"] = PageZip(p) != null;
        o["tags"] ??= new JsonArray();
        // Images are stored as sent; relative ones are handed out absolute.
        var images = (o["images"] as JsonArray)?.Select(i => (string?)i ?? "") ?? Array.Empty<string>();
        o["images"] = new JsonArray(images.Select(i => (JsonNode)(i.StartsWith('/') ? Root(ctx) + i : i)).ToArray());
        return o;
    }

    /// <summary>The caller's own page, or null with an error result.</summary>
    private Page? Own(HttpContext ctx, string id, out IResult fail)
    {
        var u = Who(ctx, out var err);
        fail = Fail(err, 401);
        if (u == null) return null;
        fail = Fail("page not found", 404);
        return _pages.TryGetValue(id, out var p) && p.Owner == u.Name ? p : null;
    }

    private void MapPages(RouteGroupBuilder api)
    {
        api.MapGet("/pages", (HttpContext ctx, int? page, int? size, string? free, string? search, string? engine, string? style) =>
        {
            int n = Math.Max(page ?? 1, 1), per = Math.Clamp(size ?? 12, 1, 100);
            lock (_lock)
            {
                var list = _pages.Values.Where(p => p.Status == "published")
                    .Where(p => free != "1" || p.Price <= 0)
                    .Where(p => string.IsNullOrEmpty(engine) || Str(p.Fields, "engine") == engine)
                    .Where(p => string.IsNullOrEmpty(style) || Str(p.Fields, "style") == style)
                    .Where(p => string.IsNullOrEmpty(search) || $"{Str(p.Fields, "name")} {Str(p.Fields, "description")} {p.Fields["tags"]?.ToJsonString()}"
                        .Contains(search, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(p => p.UpdatedAt).ToList();
                return Ok(new
                {
                    items = list.Skip((n - 1) * per).Take(per).Select(p => PageJson(ctx, p)).ToList(),
                    page = n,
                    total_pages = Math.Max(1, (list.Count + per - 1) / per),
                });
            }
        });

        api.MapGet("/pages/{id}", (HttpContext ctx, string id) =>
        {
            lock (_lock)
                return _pages.TryGetValue(id, out var p) && p.Status == "published" ? Ok(PageJson(ctx, p)) : Fail("page not found", 404);
        });

        api.MapGet("/categories", () =>
        {
            var catalog = JsonNode.Parse(_catalogJson)!;
            IEnumerable<object> Names(string list, string type)
                => (catalog[list] as JsonArray ?? new JsonArray()).Select(e => (object)new { name = (string?)e?["name"] ?? "", type });
            return Ok(Names("engines", "engine").Concat(Names("styles", "style")).ToList());
        });

        api.MapPost("/pages/draft", async (HttpContext ctx) =>
        {
            var u = Who(ctx, out var err);
            var b = await Body(ctx);
            if (u == null) return Fail(err, 401);
            lock (_lock)
            {
                // An empty or unknown id starts a new page; a known id must be the caller's own.
                // New ids begin with "pg", so an old-site version id (the old site numbers its versions) never
                // names one: the import tool's first draft of a version is sent with that id.
                if (!_pages.TryGetValue(Str(b, "id"), out var p))
                    _pages[(p = new Page { Id = "pg" + _nextPageId++, Owner = u.Name }).Id] = p;
                else if (p.Owner != u.Name) return Fail("page not found", 404);
                foreach (var f in DraftFields)
                    p.Fields[f] = b[f]?.DeepClone();
                p.UpdatedAt = DateTime.UtcNow;
                return Ok(new Dictionary<string, string> { ["id"] = p.Id });
            }
        });

        api.MapGet("/pages/drafts", (HttpContext ctx) => Mine(ctx, p => p.Status != "published"));
        api.MapGet("/pages/published", (HttpContext ctx) => Mine(ctx, p => p.Status == "published"));

        api.MapGet("/pages/draft/{id}", (HttpContext ctx, string id) =>
        {
            lock (_lock) return Own(ctx, id, out var fail) is { } p ? Ok(PageJson(ctx, p)) : fail;
        });

        api.MapDelete("/pages/draft/{id}", (HttpContext ctx, string id) =>
        {
            lock (_lock)
            {
                if (Own(ctx, id, out var fail) is not { } p) return fail;
                _pages.Remove(p.Id);
                return Ok();
            }
        });

        api.MapPost("/pages/draft/{id}/submit", (HttpContext ctx, string id) =>
        {
            lock (_lock)
            {
                if (Own(ctx, id, out var fail) is not { } p) return fail;
                if (Str(p.Fields, "name").Trim().Length == 0) return Fail("name required");
                p.Status = "published";
                p.UpdatedAt = DateTime.UtcNow;
                return Ok();
            }
        });

        api.MapPost("/pages/draft/{id}/request-edit", (HttpContext ctx, string id) =>
        {
            lock (_lock)
            {
                if (Own(ctx, id, out var fail) is not { } p) return fail;
                if (p.Status != "published") return Fail("page is not published");
                p.Status = "draft";
                return Ok();
            }
        });

        api.MapPost("/pages/draft/{id}/images", async (HttpContext ctx, string id) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            lock (_lock)
                if (Own(ctx, id, out var fail) == null) return fail;
            var urls = form.Files.GetFiles("images").Select(f =>
                $"{Root(ctx)}/{SaveFile(f, $"static/images/{id}", Guid.NewGuid().ToString("N") + Path.GetExtension(f.FileName))}");
            return Ok(new { urls = urls.ToList() });
        });

        api.MapPost("/pages/upload-zip", async (HttpContext ctx) =>
        {
            var u = Who(ctx, out var err);
            if (u == null) return Fail(err, 401);
            var file = (await ctx.Request.ReadFormAsync()).Files["zip"];
            if (file == null || file.Length == 0) return Fail("zip file required");
            // Packs of the same name stay apart: each upload gets its own file name.
            var rel = SaveFile(file, "static/zips", Guid.NewGuid().ToString("N")[..12] + "_" + Path.GetFileName(file.FileName));
            return Results.Json(new { success = true, url = "/" + string.Join('/', rel.Split('/').Select(Uri.EscapeDataString)) });
        });

        api.MapGet("/pages/purchased", (HttpContext ctx) =>
        {
            var u = Who(ctx, out var err);
            if (u == null) return Fail(err, 401);
            lock (_lock) return Ok(u.Pages.ToList());
        });

        api.MapGet("/pages/revenue", (HttpContext ctx) =>
        {
            var u = Who(ctx, out var err);
            if (u == null) return Fail(err, 401);
            lock (_lock)
            {
                var own = _pages.Values.Where(p => p.Owner == u.Name).ToList();
                return Ok(new { sales = own.Sum(p => p.Sales), sale_count = own.Sum(p => p.SaleCount) });
            }
        });

        api.MapPost("/pages/buy", async (HttpContext ctx) =>
        {
            var u = Who(ctx, out var err);
            var id = Str(await Body(ctx), "page_id");
            if (u == null) return Fail(err, 401);
            lock (_lock)
            {
                if (!_pages.TryGetValue(id, out var p) || p.Status != "published") return Fail("page not found", 404);
                if (p.Owner == u.Name || u.Pages.Contains(id)) return Ok(new { deducted = 0 });
                var price = (long)Math.Ceiling(p.Price);
                if (u.Balance < price) return Fail("贡献点不足", 402);
                u.Balance -= price;
                u.Pages.Add(id);
                p.SaleCount++;
                p.Sales += price;
                u.Orders.Add(new { page_id = id, name = Str(p.Fields, "name"), price, created_at = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") });
                if (price > 0) AddLedger(u, "buy_page", id, -price);
                return Ok(new { deducted = price });
            }
        });

        api.MapGet("/pages/download/{id}", (HttpContext ctx, string id, string? mode) =>
        {
            var u = Who(ctx, out var err);
            if (u == null) return Fail(err, 401);
            lock (_lock)
            {
                if (!_pages.TryGetValue(id, out var p)) return Fail("page not found", 404);
                var file = PageZip(p);
                // Fast download: 1 point per started MB, at least 100, charged on every download.
                var sizeMb = file == null ? 0 : (new FileInfo(file).Length + (1 << 20) - 1) >> 20;
                var cost = Math.Max(100, sizeMb);
                if (mode == "quote")
                    return Ok(new { cost, size_mb = sizeMb, remaining_free = 0, available = file != null });
                if (!MayDownload(u, p)) return Fail("purchase required", 402);
                if (file == null) return Fail("pack not uploaded", 404);
                if (mode == "slow") return Ok(new { url = TicketUrl(ctx, file) });
                if (mode != "fast") return Fail("unknown mode");
                if (u.Balance < cost) return Fail("贡献点不足", 402);
                u.Balance -= cost;
                AddLedger(u, "fast_download", id, -cost);
                return Ok(new { cost, url = TicketUrl(ctx, file), remaining_free = 0 });
            }
        });
    }

    private IResult Mine(HttpContext ctx, Func<Page, bool> which)
    {
        var u = Who(ctx, out var err);
        if (u == null) return Fail(err, 401);
        lock (_lock)
            return Ok(_pages.Values.Where(p => p.Owner == u.Name && which(p)).OrderByDescending(p => p.UpdatedAt)
                .Select(p => PageJson(ctx, p)).ToList());
    }
}
