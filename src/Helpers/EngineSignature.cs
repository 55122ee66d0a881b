/*
 * Compares a local server version folder against a standard list of exe paths and MD5 hashes from
 * the server, and caches that list in the app settings. GetAsync fetches the list through
 * ApiService when online use is enabled, and stores a non-empty result under a trimmed, lowercase
 * key. When online use is disabled, or on any failure, it returns the cached copy or null. Compare
 * looks for each listed file in progressively looser locations, hashes what it finds, and records
 * matched, mismatched or missing for each file in a CompareResult.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 引擎文件标准特征对比。
///
/// 服务端下发某引擎组件版本里每个标准 exe 的路径 + md5 + 大小。
/// 客户端拿磁盘上的文件算出同样的 md5 比对，由此判断检测到的服务端文件是不是标准版本。
/// 网络失败时沿用本地已保存的签名。
/// </summary>
public sealed class EngineSignature
{
    [JsonPropertyName("engine")]   public string Engine      { get; set; } = "";
    [JsonPropertyName("pack_key")] public string PackKey     { get; set; } = "";
    [JsonPropertyName("files")]    public List<EngineSigFile> Files { get; set; } = new();

    /// <summary>单个标准文件的特征：相对路径、md5、大小。</summary>
    public sealed class EngineSigFile
    {
        [JsonPropertyName("size")] public long   Size   { get; set; }
        [JsonPropertyName("path")] public string Path   { get; set; } = "";
        [JsonPropertyName("md5")]  public string Md5    { get; set; } = "";
    }

    /// <summary>对比某个本地版本根下的服务端核心 exe；只有全部标准文件都一致才放行。</summary>
    public CompareResult Compare(string versionRoot)
    {
        var result = new CompareResult { Engine = Engine };
        // A blank or missing root returns a result with no files, which AllMatched reports as
        // false and Summary as 无特征数据.
        if (string.IsNullOrWhiteSpace(versionRoot) || !Directory.Exists(versionRoot)) return result;

        foreach (var sigFile in Files)
        {
            // On Windows the backslash is a separator, so this yields only the file name of the
            // listed path.
            var name = Path.GetFileName(sigFile.Path.Replace('/', '\\'));
            var fc = new FileComparison
            {
                Name = name,
                StandardMd5 = (sigFile.Md5 ?? "").ToUpperInvariant(),
            };

            // 先按签名里的相对路径整体查，再按文件名在版本根及其下一级目录里找。
            var localPath = FindComponentExe(versionRoot, sigFile.Path, name);
            if (localPath == null || !File.Exists(localPath))
            {
                fc.State = "missing";
                result.Files.Add(fc);
                continue;
            }

            fc.LocalPath = localPath;
            // Hashing is not wrapped in a try here, so an error opening or reading a found file
            // propagates out of Compare.
            fc.LocalMd5 = Md5OfFile(localPath).ToUpperInvariant();
            fc.State = string.Equals(fc.LocalMd5, fc.StandardMd5, StringComparison.OrdinalIgnoreCase)
                ? "matched" : "mismatched";
            result.Files.Add(fc);
        }

        return result;
    }

    /// <summary>
    /// The search order is: the listed relative path, its folder plus the file name, the root
    /// itself, then each immediate subfolder. The first existing file wins, and any IO error ends
    /// the search with null, which Compare records as missing.
    /// </summary>
    private static string? FindComponentExe(string root, string sigPath, string fileName)
    {
        try
        {
            // 签名里是相对路径（如 "Mir200/M_代理服务端.exe"），斜杠换成本地目录分隔符
            var relative = sigPath.Replace('/', Path.DirectorySeparatorChar);

            // 直接按相对路径：版本根 + Mir200/X.exe
            var full = Path.Combine(root, relative);
            if (File.Exists(full)) return full;

            // 版本根 + 子目录名 + 文件名
            var subDir = Path.GetDirectoryName(relative);
            if (!string.IsNullOrWhiteSpace(subDir))
            {
                var inSub = Path.Combine(root, subDir, fileName);
                if (File.Exists(inSub)) return inSub;
            }

            // 版本根下直接放着的文件
            var rootLevel = Path.Combine(root, fileName);
            if (File.Exists(rootLevel)) return rootLevel;

            // 版本根下一级目录里的同名文件
            foreach (var dir in Directory.GetDirectories(root))
            {
                // Subfolders are tried in the order Directory.GetDirectories returns them; if
                // several hold the same name, the first one is used.
                var candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch { }

        return null;
    }

    internal static string Md5OfFile(string path)
    {
        // FileShare.ReadWrite lets a file be hashed while another process, such as a running
        // engine, has it open for writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920);
        // Convert.ToHexString returns uppercase hex, which matches the uppercased standard value.
        return Convert.ToHexString(MD5.HashData(fs));
    }

    public sealed class CompareResult
    {
        public string Engine = "";
        public List<FileComparison> Files = new();

        public IEnumerable<FileComparison> Matched => Files.Where(f => f.State == "matched");
        public IEnumerable<FileComparison> Mismatched => Files.Where(f => f.State == "mismatched");
        public IEnumerable<FileComparison> Missing => Files.Where(f => f.State == "missing");

        /// <summary>核心服务端文件必须全部存在且 md5 相同，才算标准文件。</summary>
        public bool AllMatched => Files.Count > 0 && Files.All(f => f.State == "matched");
        public int MatchedCount => Matched.Count();

        /// <summary>
        /// E.g. five files with three matched, one mismatched and one missing give 一致 3/5，不同 1，缺失
        /// 1.
        /// </summary>
        public string Summary => Files.Count == 0
            ? "无特征数据"
            : AllMatched
                ? $"全部 {Files.Count} 个组件与标准一致"
                : $"一致 {MatchedCount}/{Files.Count}，不同 {Mismatched.Count()}，缺失 {Missing.Count()}";
    }

    public sealed class FileComparison
    {
        public string Name = "";
        public string LocalMd5 = "";
        public string StandardMd5 = "";
        public string LocalPath = "";
        public string State = "missing"; // matched | mismatched | missing
    }

    // ─── 标准特征缓存 ──────────
    // 存在 AppSettings.EngineSignatures 里，签名拉不到时沿用。

    public static string CacheKey(string packKey) => (packKey ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Keys go through CacheKey, so " PiaoYi " and "piaoyi" share one entry; a missing entry, blank
    /// JSON, or any load or parse error returns null.
    /// </summary>
    public static EngineSignature? FromCache(string packKey)
    {
        try
        {
            var s = SettingsHelper.Load();
            if (s.EngineSignatures != null
                && s.EngineSignatures.TryGetValue(CacheKey(packKey), out var json)
                && !string.IsNullOrWhiteSpace(json))
            {
                return System.Text.Json.JsonSerializer.Deserialize<EngineSignature>(json);
            }
        }
        catch { }
        return null;
    }

    public static void SaveCache(string packKey, EngineSignature sig)
    {
        try
        {
            var s = SettingsHelper.Load();
            s.EngineSignatures ??= new Dictionary<string, string>();
            // Each signature is stored as a JSON string under its key, replacing any earlier one;
            // errors while loading or saving are swallowed.
            s.EngineSignatures[CacheKey(packKey)] = System.Text.Json.JsonSerializer.Serialize(sig);
            SettingsHelper.Save();
        }
        catch { }
    }

    /// <summary>拿到可用的标准特征：联网就拉一次并更新缓存，失败就用本地缓存。</summary>
    public static async Task<EngineSignature?> GetAsync(string packKey)
    {
        if (string.IsNullOrWhiteSpace(packKey)) return null;

        if (AccountRoles.OnlineEnabled())
        {
            try
            {
                var settings = SettingsHelper.Load();
                var api = new ApiService(settings.RelayServerUrl);
                // A fresh ApiService is built from the stored relay URL and token for this one
                // request.
                if (!string.IsNullOrWhiteSpace(settings.AuthToken)) api.SetToken(settings.AuthToken);

                var sig = await api.GetEngineSignature(packKey);
                // Only a signature with at least one file replaces the cache; an empty answer
                // falls through to the cached copy, just as a network error does.
                if (sig != null && sig.Files.Count > 0)
                {
                    SaveCache(packKey, sig);
                    return sig;
                }
            }
            catch { }
        }

        // This line is also reached directly when online use is disabled.
        return FromCache(packKey);
    }
}
