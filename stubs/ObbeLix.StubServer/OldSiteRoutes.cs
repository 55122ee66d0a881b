// Stand-in for the old-site import API (a second outside server, not the platform backend):
// GET /oldsite/api.php?action=list | ?action=detail&id=…, answered from the folder of versions given
// as OldSiteDir (one sub-folder per version id holding version.json, the server zip and images).
// The files it names are served under /oldsite/files/; zip_file and images are paths relative to
// that folder, which is what the import tool resolves against its resource root.
using System.Text.Json.Nodes;

namespace ObbeLix.StubServer;

public sealed partial class Backend
{
    private static readonly string[] ImageExts = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

    private JsonObject? OldSiteVersion(string id)
    {
        if (_oldSiteDir == null || id.Length == 0 || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.StartsWith('.')) return null;
        var dir = Path.Combine(_oldSiteDir, id);
        var meta = Path.Combine(dir, "version.json");
        if (!File.Exists(meta)) return null;
        var o = JsonNode.Parse(File.ReadAllText(meta)) as JsonObject ?? new JsonObject();
        o["id"] = id;
        return o;
    }

    private void MapOldSite(WebApplication app)
    {
        app.MapGet("/oldsite/api.php", (HttpContext ctx, string? action, string? id) =>
        {
            if (action == "list")
            {
                var ids = _oldSiteDir == null ? Array.Empty<string?>() : Directory.GetDirectories(_oldSiteDir).Select(Path.GetFileName).Order().ToArray();
                return Results.Json(ids.Select(x => OldSiteVersion(x!)).Where(v => v != null).Select(v => new JsonObject
                {
                    ["id"] = (string?)v!["id"], ["name"] = (string?)v["name"], ["engine"] = (string?)v["engine"], ["style"] = (string?)v["style"],
                }).ToList());
            }
            if (action != "detail" || OldSiteVersion(id ?? "") is not { } d) return Results.NotFound();
            var files = Directory.GetFiles(Path.Combine(_oldSiteDir!, id!)).Select(Path.GetFileName).OrderBy(x => x).ToList();
            if (string.IsNullOrEmpty((string?)d["zip_file"]) && files.FirstOrDefault(f => f!.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) is { } zip)
                d["zip_file"] = $"/{id}/{zip}";
            var images = files.Where(f => ImageExts.Contains(Path.GetExtension(f!).ToLowerInvariant())).ToList();
            d["images"] = new JsonArray(images.Select(f => (JsonNode)$"/{id}/{f}").ToArray());
            d["image_urls"] = new JsonArray(images.Select(f => (JsonNode)$"{Root(ctx)}/oldsite/files/{Uri.EscapeDataString(id!)}/{Uri.EscapeDataString(f!)}").ToArray());
            return Results.Json(d);
        });
    }
}
