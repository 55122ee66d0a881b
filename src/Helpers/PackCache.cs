/*
 * Stores downloaded server packs on disk, keyed by URL, so one download can be reused for both
 * checking and deploying. Put copies a finished file to the name PathFor derives. TryGet returns
 * that file only after Verify matches every manifest entry against its MD5. Errors never
 * propagate: Put swallows them and TryGet returns null.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 服务端版本包的本地副本缓存。
///
/// 问题：同一个版本包在检查与部署时会各自下载一次（甚至更多次），大文件下载不稳定时常常失败。
/// 做法：把下载到的包按 URL 落到 <c>LocalApplicationData\DORROLIX\cache\packs</c>，下次直接复用；
/// 读到缓存后用 MD5 清单复核一遍，确认确实是同一份包。
/// </summary>
internal static class PackCache
{
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORROLIX", "cache", "packs");

    /// <summary>
    /// 若缓存里有与该 URL 对应的包且内容与服务端清单一致，返回本地路径；否则返回 null。
    /// 没有清单就不敢信任缓存——宁可重新下一次，也不能拿一份说不准的旧包去部署。
    /// </summary>
    public static string? TryGet(string url, IReadOnlyList<CategoryCatalog.VariantFile> expected)
    {
        // Without a manifest the cache is never used.
        if (expected == null || expected.Count == 0) return null;
        var path = PathFor(url);
        if (!File.Exists(path) || !Verify(path, expected)) return null;
        return path;
    }

    /// <summary>缓存一份已下载的包。</summary>
    public static void Put(string url, string source)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // A later Put for the same URL replaces the earlier copy.
            File.Copy(source, PathFor(url), overwrite: true);
        }
        catch { }
    }

    private static string PathFor(string url)
    {
        // 取 URL 的文件名部分帮助人区分，但真正避免冲突的是 SHA-256 哈希。
        string name = "";
        try { name = Path.GetFileName(new Uri(url).AbsolutePath); } catch { }
        if (string.IsNullOrWhiteSpace(name)) name = "pack.zip";
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');

        // The first 12 hex characters of the SHA-256 of the full URL, for example <12 hex>_b.zip
        // for a URL ending in /b.zip.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 12);
        return Path.Combine(Dir, hash + "_" + name);
    }

    /// <summary>包内容与清单一致才算缓存有效。</summary>
    private static bool Verify(string zipPath, IReadOnlyList<CategoryCatalog.VariantFile> expected)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            foreach (var f in expected)
            {
                var want = f.Path.Replace('\\', '/');
                // An exact path match is tried first, then a match on file name alone, so a
                // same-named entry in another folder passes if its MD5 matches.
                var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), want, StringComparison.OrdinalIgnoreCase))
                         ?? zip.Entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e.FullName), Path.GetFileName(want), StringComparison.OrdinalIgnoreCase));
                if (entry == null) return false;
                using var st = entry.Open();
                // Entries absent from the manifest are not checked.
                if (!string.Equals(Convert.ToHexString(MD5.HashData(st)), f.Md5, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
        catch { return false; }
    }
}
