/*
 * Rewrites absolute paths found in a server tree's config files into relative paths that point at
 * matching places under the current server root, and creates missing directories those files
 * reference. Repair gets its files from EnumerateConfigFiles and reads them as GBK. For each
 * key=value line holding a drive or UNC path it tries CollapseDuplicateSegments, then
 * MapForeignRoot, then MapTail, and ToRelative turns the result into a ".\"-style path from the
 * config file's folder. PickNewRoot separately scores candidate roots, and EnsureRuntimeDirs
 * re-reads the same files. File-system errors are swallowed per file or per line, so one bad entry
 * never stops the pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 修配置里的绝对路径。
///
/// 配置文件里的绝对路径在换机器、换版本目录后就会失效。
/// 若坏路径能通过 "从右往左保留原目录名每一级" 映射到本服务端某个真实目录，
/// 就改写成相对路径（.\..\xxx），跟随版本目录，换机器、换版本号都不用再改。
/// </summary>
internal static class ConfigPathRepair
{
    /// <summary>
    /// 逐级"去头"映射时，只剩一段的目标必须是这些已知的服务端目录名之一。
    /// </summary>
    private static readonly HashSet<string> KnownServerSubdirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "DB", "FDB", "Mir200", "DBServer", "LoginSrv", "LogServer",
        "LoginGate", "SelGate", "RunGate", "Config", "Envir", "Map", "Notice",
        "Share", "ShareV", "GuildBase", "Castle", "IDDB", "GameWFolder",
        "CountLog", "ChrLog", "IdLog", "Backup", "Connection", "ConLog",
        "GuildDir", "Guilds", "Clans", "Log", "BaseDir", "Notice",
    };

    /// <summary>
    /// 扫描并改写 serverRoot 下 config 文件里的绝对路径。返回改写处数量。
    /// GBK 读写，不重排行、不动其它内容。
    /// </summary>
    public static int Repair(string serverRoot, Action<string>? log = null)
    {
        // A blank or missing root does nothing and reports zero rewrites.
        if (string.IsNullOrWhiteSpace(serverRoot) || !Directory.Exists(serverRoot)) return 0;
        // Separators are trimmed so IsUnder can append exactly one "\" when comparing; IsUnder
        // relies on a root without a trailing separator.
        var root = Path.GetFullPath(serverRoot.TrimEnd('\\', '/'));
        var encoding = GetGbk();

        int total = 0;
        foreach (var file in EnumerateConfigFiles(root))
        {
            string text;
            // An unreadable file is skipped rather than aborting the whole scan.
            try { text = File.ReadAllText(file, encoding); }
            catch { continue; }

            // Lines are split on LF after folding CRLF, and written back joined with CRLF, so a
            // file that used bare LF comes back with CRLF endings.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            bool changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                int eq = line.IndexOf('=');
                // Skips lines with no '=' and lines starting with '=', which have no key.
                if (eq <= 0) continue;
                // A quoted value starts with '"' and therefore fails IsAbsolute, so quoted paths
                // are left alone.
                var value = line[(eq + 1)..].Trim();
                if (!IsAbsolute(value)) continue;

                string target;
                try
                {
                    // Order matters: a collapsed path wins only if it lands under root, e.g.
                    // "D:\Srv\Mir200\Mir200\Envir\" becoming "D:\Srv\Mir200\Envir\" with root
                    // "D:\Srv"; an existing path already under root is kept as is and only made
                    // relative; other existing paths go to MapForeignRoot and fall back to
                    // MapTail.
                    var collapsed = CollapseDuplicateSegments(value);
                    if (collapsed != value && IsUnder(collapsed, root))
                    {
                        target = collapsed; // 重复段合并后落在本服务端下
                    }
                    else if (Directory.Exists(value) || File.Exists(value))
                    {
                        // 存在但不在本服务端下：搬到本机相同相对位置
                        if (IsUnder(value, root)) target = value;
                        else target = MapForeignRoot(root, collapsed)
                                      ?? MapTail(root, collapsed);
                    }
                    else
                    {
                        // A path that does not exist anywhere can only be mapped by its tail
                        // segments.
                        target = MapTail(root, collapsed); // 形似本机却不存在
                    }
                }
                catch { continue; }
                if (target == null) continue;

                var fileDir = Path.GetDirectoryName(file);
                if (string.IsNullOrEmpty(fileDir)) continue;
                // The relative form is computed from the folder holding this config file, not from
                // root.
                var rel = ToRelative(fileDir, target, value);
                if (rel == null) continue;

                // Only the key and '=' are kept verbatim; any spaces after '=' and the old value
                // are replaced by the relative path.
                lines[i] = line[..(eq + 1)] + rel;
                changed = true;
                total++;
                log?.Invoke($"[配置] {Path.GetFileName(file)}: {Shorten(value)} → {rel}");
            }

            if (changed)
            {
                // Files are rewritten only when at least one line changed.
                try { File.WriteAllText(file, string.Join("\r\n", lines), encoding); }
                catch { /* 单个文件写失败不影响整体 */ }
            }
        }

        if (total > 0)
            log?.Invoke($"[配置] 已把 {total} 处绝对路径改写为相对路径（跟随版本目录，换机器不用再改）");
        return total;
    }

    /// <summary>绝对路径 → 相对（形如 ".\" 或 ".\..\Env_Qi\"），保留原值是否带结尾斜杠。</summary>
    private static string? ToRelative(string fileDir, string target, string original)
    {
        // Trailing-separator state is taken from the original value, so "D:\x\" keeps ending in
        // "\".
        var trailing = original.EndsWith("\\", StringComparison.Ordinal)
                       || original.EndsWith("/", StringComparison.Ordinal);
        string rel;
        try
        {
            // Trimming avoids a trailing separator in the result, e.g. fileDir "E:\Srv\Mir200" and
            // target "E:\Srv\DB\" give "..\DB", which becomes ".\..\DB\".
            rel = Path.GetRelativePath(fileDir, target.TrimEnd('\\', '/'));
        }
        catch { return null; }
        // GetRelativePath returns an absolute path when the two sit on different drives, so such
        // lines are left untouched.
        if (Path.IsPathRooted(rel)) return null; // 跨盘符，相对路径不通
        if (rel == ".") return trailing ? @".\" : ".";
        // Results like "..\DB" or "Envir" get a ".\" prefix, giving ".\..\DB" and ".\Envir".
        if (!rel.StartsWith(".", StringComparison.Ordinal)) rel = @".\" + rel;
        return trailing ? rel + @"\" : rel;
    }

    /// <summary>
    /// 选发版根目录。候选 = {解压根, 上报的 serverRoot}；
    /// 把配置里以原根目录开头的路径拼到各候选上，真实存在最多的候选胜出。
    /// 没有可比较的信息时取第一个候选，全空时兜底解压根。
    /// </summary>
    public static string PickNewRoot(string? originalRoot, string? extractRoot,
        string? serverRoot, IEnumerable<string> fileContents)
    {
        var original = (originalRoot ?? "").TrimEnd('\\', '/');
        var candidates = new List<string>();
        foreach (var c in new[] { extractRoot, serverRoot })
        {
            var norm = (c ?? "").TrimEnd('\\', '/');
            // Empty candidates and case-insensitive duplicates are dropped; extractRoot is
            // considered first.
            if (norm.Length > 0 && !candidates.Contains(norm, StringComparer.OrdinalIgnoreCase))
                candidates.Add(norm);
        }
        // Reached only when both inputs normalise to empty, so the result is an empty string.
        if (candidates.Count == 0) return (extractRoot ?? "").TrimEnd('\\', '/');
        // With one candidate or no original root there is nothing to score.
        if (candidates.Count == 1 || original.Length == 0) return candidates[0];

        var score = new int[candidates.Count];
        foreach (var content in fileContents)
        {
            foreach (var raw in content.Split('\n'))
            {
                var line = raw.Trim();
                var idx = line.IndexOf(original, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;
                var tail = line[(idx + original.Length)..].Trim();
                // The remainder must start with a separator, so original "D:\Old" does not match
                // inside "D:\Old2\DB".
                if (tail.Length == 0 || (tail[0] != '\\' && tail[0] != '/')) continue;
                for (int ci = 0; ci < candidates.Count; ci++)
                {
                    try
                    {
                        // Example: original "D:\Old" and line "DBDir=D:\Old\DB\" give tail "\DB\",
                        // probed as "<candidate>\DB\" for each candidate.
                        var probe = candidates[ci] + tail.Trim('"').Trim();
                        if (Directory.Exists(probe) || File.Exists(probe)) score[ci]++;
                    }
                    catch { }
                }
            }
        }
        // Strict greater-than means ties, including all-zero scores, go to the earlier candidate,
        // i.e. extractRoot.
        var best = 0;
        for (int i = 1; i < candidates.Count; i++)
            if (score[i] > score[best]) best = i;
        return candidates[best];
    }

    /// <summary>
    /// 补齐配置里引用却不存在的目录。发版打包会把空目录整体丢掉。
    /// 只从 config 文件里提取"指向本服务端目录树内"的路径目录，绝不做系统级创建。
    /// 两个分隔符都认。
    /// </summary>
    internal static int EnsureRuntimeDirs(string root, Action<string>? log = null)
    {
        int created = 0;
        foreach (var file in EnumerateConfigFiles(root))
        {
            string text;
            try { text = File.ReadAllText(file, GetGbk()); }
            catch { continue; }
            var fileDir = Path.GetDirectoryName(file);
            if (string.IsNullOrEmpty(fileDir)) continue;

            // Splitting on LF alone is enough here because Trim removes the leftover CR.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '[') continue; // 注释/区段
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var value = line[(eq + 1)..].Trim();
                // 只处理明显是"目录"的 value（相对或绝对，以分隔符结尾）
                if (value.Length < 2 || !(value.EndsWith("\\", StringComparison.Ordinal) ||
                                          value.EndsWith("/", StringComparison.Ordinal)))
                    continue;
                string dir;
                // Path.Combine discards fileDir when value is absolute, so both relative and
                // absolute values resolve to full paths.
                try { dir = Path.GetFullPath(Path.Combine(fileDir, value)); }
                catch { continue; }
                if (!IsUnder(dir, root)) continue; // 只补本服务端树内的
                try
                {
                    if (Directory.Exists(dir)) continue;
                    Directory.CreateDirectory(dir);
                    created++;
                    // The logged path is dir with the root prefix cut off.
                    log?.Invoke($"[配置] 已补齐缺失目录: {dir[root.Length..].TrimStart('\\')}");
                }
                catch { /* 补不上不影响整体流程 */ }
            }
        }
        if (created > 0)
            log?.Invoke($"[配置] 已补齐 {created} 个缺失目录（打包时空目录会丢失）");
        return created;
    }

    /// <summary>
    /// 把绝对路径的尾段搬到本机根目录下。从最长的尾段开始试；
    /// 第一轮要求目标存在，第二轮退而只要求父目录存在。
    /// </summary>
    private static string? MapTail(string root, string value)
    {
        var trailing = value.EndsWith("\\", StringComparison.Ordinal)
                       || value.EndsWith("/", StringComparison.Ordinal);
        var segments = value.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        // Fewer than two segments leaves no tail to move once the first segment is dropped.
        if (segments.Length < 2) return null;

        for (int pass = 0; pass < 2; pass++)
        {
            // Starting at skip 1 always drops the drive or first segment and tries the longest
            // tail first: for "D:\Old\Mir200\Envir" it tries root\Old\Mir200\Envir, then
            // root\Mir200\Envir, then root\Envir.
            for (int skip = 1; skip < segments.Length; skip++)
            {
                var tailSegments = segments[skip..];
                // A single remaining segment is accepted only if it is a known server directory
                // name, so a lone "d3d9.dll" never maps.
                if (tailSegments.Length == 1 && !IsKnownServerSubdir(tailSegments[0])) continue;
                var candidate = Path.Combine(root, string.Join(@"\", tailSegments));
                bool ok;
                try
                {
                    // The second pass accepts a target whose parent folder exists, letting
                    // not-yet-created files or folders map.
                    ok = pass == 0
                        ? Directory.Exists(candidate) || File.Exists(candidate)
                        : ParentExists(candidate);
                }
                catch { continue; }
                if (!ok) continue;
                var normalized = candidate.TrimEnd('\\', '/');
                return trailing ? normalized + @"\" : normalized;
            }
        }
        return null;
    }

    private static bool ParentExists(string path)
    {
        // Trimming first makes the parent of "a\b\" be "a" rather than "a\b".
        var parent = Path.GetDirectoryName(path.TrimEnd('\\', '/'));
        return !string.IsNullOrEmpty(parent) && Directory.Exists(parent);
    }

    /// <summary>路径等于根目录或在根目录之下（大小写不敏感）。</summary>
    private static bool IsUnder(string path, string root)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // Appending "\" keeps "E:\Srv2" from counting as under "E:\Srv".
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                   || full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// 从右往左掐段，找第一段形似服务端安装目录（含 Mir200\GameServer\... 标记）的，
    /// 剩下的余量接到本机根目录下。最便宜的情形：整段值本身就是服务端安装目录。
    /// </summary>
    private static string? MapForeignRoot(string root, string value)
    {
        var trailing = value.EndsWith("\\", StringComparison.Ordinal)
                       || value.EndsWith("/", StringComparison.Ordinal);
        var segments = value.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2) return null;

        // ① 整段即本机根
        var whole = string.Join(@"\", segments);
        // When the whole value is itself a foreign install folder, the answer is the local root
        // itself.
        if (!IsUnder(whole, root) && LooksLikeServerInstall(whole) && !string.IsNullOrEmpty(root))
        {
            return trailing ? root.TrimEnd('\\') + @"\" : root;
        }
        // ② 第一段形似服务端安装目录 → 根 + 余量
        for (int skip = segments.Length - 1; skip >= 2; skip--)
        {
            var candidateRoot = string.Join(@"\", segments[..skip]);
            if (IsUnder(candidateRoot, root) || !LooksLikeServerInstall(candidateRoot)) continue;
            var tail = string.Join(@"\", segments[skip..]);
            var candidate = Path.Combine(root, tail);
            bool ok;
            try { ok = Directory.Exists(candidate) || File.Exists(candidate); }
            catch { continue; }
            if (!ok) continue;
            var normalized = candidate.TrimEnd('\\', '/');
            return trailing ? normalized + @"\" : normalized;
        }
        return null;
    }

    private static bool LooksLikeServerInstall(string dir)
    {
        try
        {
            // Any one marker folder or file is enough to count as an install.
            if (!Directory.Exists(dir)) return false;
            return Directory.Exists(Path.Combine(dir, "Mir200"))
                || Directory.Exists(Path.Combine(dir, "GameServer"))
                || Directory.Exists(Path.Combine(dir, "DBServer"))
                || Directory.Exists(Path.Combine(dir, "Dbserver"))
                || Directory.Exists(Path.Combine(dir, "LoginSrv"))
                || File.Exists(Path.Combine(dir, "GameCenter.exe"))
                || File.Exists(Path.Combine(dir, "GameServer.ini"));
        }
        catch { return false; }
    }

    /// <summary>
    /// F:\...\客户端\客户端\d3d9.dll 这类 —— 同名目录拼了两遍。
    /// 合并相邻同名段；路径本身没有这种情况时原样返回。
    /// </summary>
    private static string CollapseDuplicateSegments(string value)
    {
        var segments = value.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        var collapsed = new List<string>(segments.Length);
        foreach (var seg in segments)
        {
            // Only adjacent repeats are merged, ignoring case: "F:\Game\Client\Client\d3d9.dll"
            // becomes "F:\Game\Client\d3d9.dll".
            if (collapsed.Count == 0
                || !string.Equals(collapsed[^1], seg, StringComparison.OrdinalIgnoreCase))
            {
                collapsed.Add(seg);
            }
        }
        // Returning the original string unchanged lets Repair detect "no collapse" by comparing
        // with value.
        if (collapsed.Count == segments.Length) return value;
        var trailing = value.EndsWith("\\", StringComparison.Ordinal)
                       || value.EndsWith("/", StringComparison.Ordinal);
        // The split drops a UNC path's leading "\\", so it is restored here; all separators come
        // back as "\".
        var result = (value.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\" : "")
                     + string.Join(@"\", collapsed);
        return trailing ? result + @"\" : result;
    }

    private static bool IsKnownServerSubdir(string name) => KnownServerSubdirs.Contains(name);

    /// <summary>
    /// A drive-relative form like "C:foo" is not treated as absolute.
    /// </summary>
    private static bool IsAbsolute(string value)
    {
        // Windows 盘符形态 C:\ 或 C:/
        if (value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':'
            && (value[2] == '\\' || value[2] == '/')) return true;
        // UNC 形态 \\server\share
        return value.StartsWith(@"\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Long paths keep their last 57 characters behind an ellipsis.
    /// </summary>
    private static string Shorten(string path) =>
        path.Length > 60 ? "…" + path[^57..] : path;

    /// <summary>枚举服务端会加载的 config 文件：根目录树下全部 .ini + 各处的 !Setup.txt。</summary>
    internal static IEnumerable<string> EnumerateConfigFiles(string root)
    {
        // The set stops a file reached by more than one route from being yielded twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in Directory.EnumerateFiles(root, "*.ini", SearchOption.AllDirectories))
        {
            if (seen.Add(file)) yield return file;
        }

        // The Mir200 and GameServer !Setup.txt files also appear in the subdirectory sweep below;
        // the set keeps them from being repeated.
        foreach (var setup in new[] { root, Path.Combine(root, "Mir200"), Path.Combine(root, "GameServer") }
                     .Select(d => Path.Combine(d, "!Setup.txt"))
                     .Where(File.Exists))
        {
            if (seen.Add(setup)) yield return setup;
        }

        string[] subdirs;
        // If the root's subdirectories cannot be listed, enumeration ends after what was already
        // yielded.
        try { subdirs = Directory.GetDirectories(root); } catch { yield break; }
        foreach (var setup in subdirs.Select(d => Path.Combine(d, "!Setup.txt")).Where(File.Exists))
        {
            if (seen.Add(setup)) yield return setup;
        }
    }

    internal static Encoding GetGbk()
    {
        // On .NET Core, GBK is only available after a code-pages provider is registered; otherwise
        // this falls back to Encoding.Default.
        try { return Encoding.GetEncoding("GBK"); }
        catch { return Encoding.Default; }
    }
}
