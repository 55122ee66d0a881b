/*
 * Turns a folder the user picked into the client root, meaning a folder that contains
 * Data/woool.dat or Data/woool.dat.update. It checks the folder itself, then subfolders with fixed
 * names, then its direct children. DetectVersion resolves the root the same way, then reads
 * VersionVal from Version.dat and maps it to a version name.
 */
using System;
using System.IO;
using System.Linq;

namespace ObbeLix.Client.Helpers
{
    /// <summary>
    /// 用户选的文件夹不一定是客户端根目录：常见是「传奇」父目录，真正有
    /// woool.dat 的在子目录「woool」下。这里统一解析成根目录，避免
    /// 启动时错报「未找到游戏程序」。
    /// </summary>
    public static class ClientPathResolver
    {
        /// <summary>判断某目录本身是否为客户端根目录(含 Data/woool.dat 或 woool.dat.update)。</summary>
        public static bool IsClientRoot(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
            return File.Exists(Path.Combine(dir, "Data", "woool.dat")) ||
                   File.Exists(Path.Combine(dir, "Data", "woool.dat.update"));
        }

        /// <summary>
        /// 把用户选的路径解析成真正的客户端根目录。
        /// 支持：选根目录本身、选父目录(内含 woool/Woool 子目录)、下一级子目录；
        /// 不带 /client 这种固定子目录假设。
        /// </summary>
        public static string? Resolve(string? dir)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return null;

            if (IsClientRoot(dir))
                return dir;

            // 常见父目录结构:传奇/woool/Data/woool.dat
            foreach (var name in new[] { "woool", "Woool", "WOOOL" })
            {
                var candidate = Path.Combine(dir, name);
                if (IsClientRoot(candidate))
                    return candidate;
            }

            // 向下扫描一级子目录，仅当恰好一个是客户端根目录时采用。
            try
            {
                // Take(2) is enough to tell a single match from several; an ambiguous result or no
                // match falls through to null, and errors from listing the folder are swallowed.
                var children = Directory.GetDirectories(dir)
                    .Where(IsClientRoot)
                    .Take(2)
                    .ToList();
                if (children.Count == 1)
                    return children[0];
            }
            catch { }

            return null;
        }

        /// <summary>
        /// 读取客户端根目录下的 Version.dat，返回版本名：
        /// VersionVal &lt; 1.9 → 传奇世界1.8；&lt; 2.0 → 传奇世界1.999；其余 → 传奇世界2.9。
        /// 返回 null 表示未安装或无法识别。
        /// </summary>
        public static string? DetectVersion(string? clientRoot)
        {
            // Resolving first lets callers pass a parent folder instead of the root itself.
            var root = Resolve(clientRoot);
            if (root == null) return null;
            var versionFile = Path.Combine(root, "Version.dat");
            if (!File.Exists(versionFile)) return null;

            try
            {
                // GetEncoding throws if GBK is not available; the catch below turns that into
                // null. Splitting on '\n' leaves a trailing '\r' on each line, which Trim removes.
                var lines = File.ReadAllText(versionFile, System.Text.Encoding.GetEncoding("GBK"))
                                .Split('\n');
                foreach (var raw in lines)
                {
                    var t = raw.Trim();
                    if (!t.StartsWith("VersionVal=", StringComparison.OrdinalIgnoreCase)) continue;
                    // Only the first VersionVal line counts, and a value that does not parse
                    // returns null at once. For example, 1.95 gives "传奇世界1.999" and 2.0 gives
                    // "传奇世界2.9".
                    if (!double.TryParse(
                        t["VersionVal=".Length..].Trim(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var ver))
                        return null;
                    if (ver < 1.9)   return "传奇世界1.8";
                    if (ver < 2.0)   return "传奇世界1.999";
                    return "传奇世界2.9";
                }
            }
            catch { }
            return null;
        }
    }
}
