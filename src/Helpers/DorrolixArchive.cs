/*
 * Reads and writes a ZIP side archive stored inside a .ggmz file through DorrolixCrypto. The
 * archive holds one dorrolix.meta.json entry plus image files under images/. ReadInfo first asks
 * DorrolixCrypto for the embedded bytes and parses them in memory. It falls back to decrypting the
 * whole file to a temporary ZIP only when that region is absent or unparseable, and both readers
 * apply the same entry rules. Rewrite builds a fresh archive in memory and hands it to
 * DorrolixCrypto.WriteExtra, while MaterializeInto unpacks whatever ReadInfo returns into a
 * folder; each public method swallows exceptions and reports failure as null, false or no output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Helpers
{
    /// <summary>
    /// .ggmz 内嵌元数据 / 资源归档。
    /// 内嵌区内容为 ZIP，含 dorrolix.meta.json 与 images/*。
    /// 读取优先级：加密内嵌区 → 解密后的旧版 ZIP。
    /// 读取时按路径前缀隔离，绝不把 dorrolix.meta.json 这种 JSON 条目当图片。
    /// </summary>
    internal static class DorrolixArchive
    {
        /// <summary>
        /// HasMeta is false when no dorrolix.meta.json entry was found; Meta then keeps its default.
        /// </summary>
        public sealed class Info
        {
            public bool HasMeta { get; set; }
            public VersionMeta Meta { get; set; } = new VersionMeta();
            /// <summary>
            /// Names carry no directory part, because the readers keep only Path.GetFileName of
            /// each entry, so entries in different subfolders of images/ can yield the same name.
            /// </summary>
            public List<(string FileName, byte[] Data)> Images { get; set; } = new List<(string, byte[])>();
        }

        /// <summary>一次性读取 dorrolix.meta.json + images/*（内嵌区优先 → 旧包 ZIP）。</summary>
        public static Info? ReadInfo(string ggmzPath)
        {
            // A valid embedded ZIP is returned even when it lacks dorrolix.meta.json, with HasMeta
            // false; the legacy ZIP is tried only when no embedded bytes exist or ReadExtraZip
            // returns null.
            try
            {
                // 优先读统一加密内嵌区。
                if (DorrolixCrypto.TryReadExtraBytes(ggmzPath, out var meta))
                {
                    var info = ReadExtraZip(meta);
                    if (info != null) return info;
                }
                // 回退：解密后探测旧包 ZIP。
                return ReadFromEncryptedZip(ggmzPath);
            }
            catch { return null; }
        }

        /// <summary>从统一加密追加区（内容为 ZIP，含 dorrolix.meta.json + images/）读取。</summary>
        private static Info? ReadExtraZip(byte[] extraZip)
        {
            // Any failure, such as bytes that are not a ZIP or malformed JSON, returns null so
            // that ReadInfo falls back to the legacy path.
            try
            {
                var info = new Info();
                using var ms = new MemoryStream(extraZip);
                using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
                foreach (var entry in archive.Entries)
                {
                    // Backslashes are normalized so that entries written with Windows separators
                    // still match the root meta name and the images/ prefix.
                    var path = entry.FullName.Replace('\\', '/');
                    if (string.Equals(path, "dorrolix.meta.json", StringComparison.OrdinalIgnoreCase))
                    {
                        using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
                        info.Meta = JsonSerializer.Deserialize<VersionMeta>(sr.ReadToEnd()) ?? new VersionMeta();
                        info.HasMeta = true;
                        // When several entries match the meta name, the last one read wins.
                        continue;
                    }
                    if (path.StartsWith("images/", StringComparison.OrdinalIgnoreCase))
                    {
                        // Skips zero-length entries, which include an images/ directory entry
                        // itself, whose file name would be an empty string.
                        if (entry.Length <= 0) continue;
                        using var s = entry.Open();
                        using var imgMs = new MemoryStream();
                        s.CopyTo(imgMs);
                        info.Images.Add((Path.GetFileName(path), imgMs.ToArray()));
                    }
                }
                return info;
            }
            catch { return null; }
        }

        private static Info? ReadFromEncryptedZip(string ggmzPath)
        {
            string? tempZip = null;
            try
            {
                tempZip = DorrolixCrypto.DecryptDorrolixToTempZip(ggmzPath);
                var info = new Info();
                // The using declaration disposes the archive at the end of the try block, before
                // finally runs, so the temp file is closed by the time it is deleted.
                using var archive = ZipFile.OpenRead(tempZip);
                foreach (var entry in archive.Entries)
                {
                    var path = entry.FullName.Replace('\\', '/');
                    if (string.Equals(path, "dorrolix.meta.json", StringComparison.OrdinalIgnoreCase))
                    {
                        using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
                        info.Meta = JsonSerializer.Deserialize<VersionMeta>(sr.ReadToEnd()) ?? new VersionMeta();
                        info.HasMeta = true;
                        continue;
                    }
                    if (path.StartsWith("images/", StringComparison.OrdinalIgnoreCase))
                    {
                        if (entry.Length <= 0) continue;
                        using var s = entry.Open();
                        using var ms = new MemoryStream();
                        s.CopyTo(ms);
                        info.Images.Add((Path.GetFileName(path), ms.ToArray()));
                    }
                }
                return info;
            }
            catch { return null; }
            finally
            {
                // Deletion errors are ignored; if decryption itself threw, tempZip is still null
                // and nothing is deleted.
                try { if (tempZip != null) File.Delete(tempZip); } catch { }
            }
        }

        /// <summary>把 meta + 图片写回 ggmz 的<b>统一加密内嵌区</b>。</summary>
        public static bool Rewrite(string ggmzPath, VersionMeta meta, IEnumerable<(string FileName, byte[] Data)> images)
        {
            try
            {
                // The archive is built completely in memory first, so an exception while building
                // returns false before WriteExtra is called.
                var extra = BuildExtraZip(meta, images);
                DorrolixCrypto.WriteExtra(ggmzPath, extra);
                return true;
            }
            catch { return false; }
        }

        private static byte[] BuildExtraZip(VersionMeta meta, IEnumerable<(string FileName, byte[] Data)> images)
        {
            using var ms = new MemoryStream();
            // leaveOpen keeps ms usable after the archive is disposed, and the archive must be
            // disposed before ToArray so that its central directory reaches ms.
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                var metaEntry = archive.CreateEntry("dorrolix.meta.json", CompressionLevel.Optimal);
                using (var sw = new StreamWriter(metaEntry.Open(), new UTF8Encoding(false)))
                    sw.Write(VersionMetaStore.ToJson(meta));

                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (fileName, data) in images)
                {
                    var safe = SanitizeName(fileName);
                    var unique = safe;
                    int i = 1;
                    // Names collide case-insensitively: inputs a.png, A.png, a.png become a.png,
                    // A_1.png and a_2.png, because a_1.png clashes with A_1.png.
                    while (!used.Add(unique))
                        unique = Path.GetFileNameWithoutExtension(safe) + "_" + (i++) + Path.GetExtension(safe);
                    var imgEntry = archive.CreateEntry("images/" + unique, CompressionLevel.Optimal);
                    using var s = imgEntry.Open();
                    s.Write(data, 0, data.Length);
                }
            }
            return ms.ToArray();
        }

        private static string SanitizeName(string name)
        {
            // Strips any directory part; null or whitespace-only names become image.png, and
            // characters invalid in file names on the current platform become underscores.
            var n = Path.GetFileName(name ?? "");
            if (string.IsNullOrWhiteSpace(n)) n = "image.png";
            foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n;
        }

        /// <summary>把 ggmz 内嵌归档物化为工作区子目录（meta + images）。</summary>
        public static void MaterializeInto(string ggmzPath, string targetDir)
        {
            try
            {
                var info = ReadInfo(ggmzPath);
                // Nothing is written unless meta was found, and because every exception is
                // swallowed, a failure partway leaves whatever was already written.
                if (info == null || !info.HasMeta) return;
                Directory.CreateDirectory(targetDir);
                // The meta is re-serialized through VersionMetaStore.ToJson rather than copied as
                // stored, and existing files are overwritten, as are images sharing a name.
                File.WriteAllText(Path.Combine(targetDir, "dorrolix.meta.json"), VersionMetaStore.ToJson(info.Meta), new UTF8Encoding(false));
                if (info.Images.Count > 0)
                {
                    var imgDir = Path.Combine(targetDir, "images");
                    Directory.CreateDirectory(imgDir);
                    foreach (var (fileName, data) in info.Images)
                        File.WriteAllBytes(Path.Combine(imgDir, fileName), data);
                }
            }
            catch { }
        }
    }
}
