/*
 * Works out a sanitized identity for a deployment and finds an earlier deployment record that
 * matches it. Resolve tries the given pack id, then the pack id in the zip's meta, then the page
 * id, and last a label cut from the zip's file name. FindExisting matches records by page id, pack
 * id or zip path.
 */
using System.IO;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Helpers;

static class DeployIdentity
{
    // 部署身份的 id/名字：优先 DORROLIX_meta 包内身份(PackId)，其次页面 id，最后文件名。
    // PackId 优先保证从美化生成器直接选本地部署 zip 也能命中同包复用。
    public static string Resolve(string pageId, string packId, string zipPath)
    {
        // Each source is trimmed and null becomes empty, so a whitespace-only value counts as
        // missing and falls through to the next source. Example: packId "  " with a zip that has
        // no meta and pageId "abc" gives "abc".
        var id = (packId ?? "").Trim();
        if (id.Length == 0) id = ReadPackId(zipPath);
        if (id.Length == 0) id = (pageId ?? "").Trim();
        if (id.Length == 0) id = LabelFromPath(zipPath);
        return DorrolixPackager.SanitizeFileName(id);
    }

    public static string ReadPackId(string zipPath)
    {
        // A missing or unreadable archive, or one without meta, yields empty instead of throwing,
        // so Resolve can fall back to the next source.
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath)) return "";
        try
        {
            var info = DorrolixArchive.ReadInfo(zipPath);
            return info != null && info.HasMeta ? (info.Meta.PackId ?? "").Trim() : "";
        }
        catch { return ""; }
    }

    public static string LabelFromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var n = Path.GetFileNameWithoutExtension(path);
        // A leading DORROLIX_ prefix is stripped case-insensitively, so "dorrolix_Foo.zip" gives
        // "Foo".
        if (n.StartsWith("DORROLIX_", StringComparison.OrdinalIgnoreCase)) n = n["DORROLIX_".Length..];
        return n;
    }

    // 反查登记版本：PageId / PackId / ZipFile（旧记录）任一命中，取最近部署的一条
    public static DeployedVersionEntry? FindExisting(
        IEnumerable<DeployedVersionEntry>? records, string id, string packId, string zipPath)
    {
        if (records is null) return null;
        var wantId = (id ?? "").Trim();
        var wantPack = (packId ?? "").Trim();
        var wantZip = (zipPath ?? "").Trim();
        // Records whose deploy folder no longer exists are skipped, and an empty wanted value
        // never matches. DeployedAt is compared as an ordinal string, with null treated as empty,
        // so it sorts last.
        return records
            .Where(d => !string.IsNullOrWhiteSpace(d.DeployPath) && Directory.Exists(d.DeployPath))
            .Where(d =>
                (wantId.Length > 0 && string.Equals(d.PageId, wantId, StringComparison.OrdinalIgnoreCase)) ||
                (wantPack.Length > 0 && string.Equals(d.PackId, wantPack, StringComparison.OrdinalIgnoreCase)) ||
                (wantZip.Length > 0 && string.Equals(d.ZipFile, wantZip, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(d => d.DeployedAt ?? "", StringComparer.Ordinal)
            .FirstOrDefault();
    }
}
