/*
 * Turns VersionMeta into indented JSON and reads it back from a fixed file name inside a given
 * directory. Reading never throws; it reports failure only through its bool result.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Helpers;

/// <summary>dorrolix.meta.json 的读写：包内嵌区与部署目录用同一格式。</summary>
internal static class VersionMetaStore
{
    private const string FileName = "dorrolix.meta.json";

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // 中文原样写出，便于直接打开查看
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Only returns the string; writing it to a file is left to the caller.
    /// </summary>
    public static string ToJson(VersionMeta meta) => JsonSerializer.Serialize(meta, Options);

    /// <summary>读 &lt;dir&gt;\dorrolix.meta.json；目录为空、文件缺失或内容损坏时返回 false。</summary>
    public static bool TryLoad(string? dir, out VersionMeta? meta)
    {
        meta = null;
        // A null, empty or whitespace-only directory returns false before Path.Combine is reached.
        if (string.IsNullOrWhiteSpace(dir)) return false;
        try
        {
            var path = Path.Combine(dir, FileName);
            if (!File.Exists(path)) return false;
            meta = JsonSerializer.Deserialize<VersionMeta>(File.ReadAllText(path, Encoding.UTF8));
            // A file whose whole content is the JSON literal null deserializes to null and counts
            // as a failure.
            return meta != null;
        }
        catch { meta = null; return false; }
    }
}
