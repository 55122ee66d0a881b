/*
 * Prepares a game server directory for its database. It classifies the data as SQLite, AFT or
 * Paradox by sniffing file headers and names, finds the data directory, and for Paradox data makes
 * sure a 32-bit BDE is registered and that the DBName settings or a BDE alias point there.
 * EnsureReadyAsync drives this: NeedsDbc decides whether work is needed, FindDataDir picks the
 * directory, InstallPortableAsync runs when IsInstalled or IsHealthy fail, and FixDbPath writes
 * config files before falling back to the registry alias. NormalizeServerName separately rewrites
 * the server display name in config files. Nothing is cached; each call rescans disk or registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// DBC2000 数据库引擎辅助。
///
/// Paradox 格式的 .DB 数据库文件需要 Borland BDE / DBC2000 驱动才能打开。
///
/// 本模块在启动/管理服务端时自动检测并修复数据库路径或 BDE 数据库别名，
/// 使服务端能找到 Monster.DB / StdItems.DB / Magic.DB。
///
/// 检测到 SQLite（A3DB.db）或 AFT 库时直接跳过 Paradox/BDE 流程。
/// </summary>
static class DbcHelper
{
    /// <summary>
    /// Result of DetectDbKind and SniffDbKind. None covers both "no recognised database" and a
    /// directory that ServerController.IsU2Root accepts, which this code leaves alone.
    /// </summary>
    public enum DbKind { None, Paradox, Aft, Sqlite }
    /// <summary>
    /// The three table names that must sit together in one directory for FindDbDir and HasDbcFiles
    /// to accept it. SniffDbKind also treats these names as Paradox, since Paradox files are
    /// recognised by name rather than by header.
    /// </summary>
    const string DbcFileName1 = "Monster.DB";
    const string DbcFileName2 = "StdItems.DB";
    const string DbcFileName3 = "Magic.DB";
    /// <summary>
    /// Native registry path of the engine settings. IsInstalled reads DLLPATH here only after the
    /// 32-bit view below yields nothing.
    /// </summary>
    const string RegBdeKey    = @"SOFTWARE\Borland\Database Engine";
    /// <summary>
    /// WOW6432Node path, which is the 32-bit registry view on 64-bit Windows. IsInstalled checks it
    /// first, and BdeConfigFile reads only this one.
    /// </summary>
    const string RegBdeKey32  = @"SOFTWARE\WOW6432Node\Borland\Database Engine";
    /// <summary>
    /// Each alias is a subkey of this path whose PATH value holds the directory. GetAliasPath,
    /// IsAliasCorrect and SetAlias all work below it.
    /// </summary>
    const string RegAliasBase32 = @"SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\DATABASES";

    /// <summary>读取 !Setup.txt 中的数据库名 DBName=（服务端实际使用的库名）；找不到返回空。</summary>
    public static string ReadDbName(string serverDir)
    {
        // Blank input returns "" without scanning, so callers such as GetAliasName fall back to
        // their default alias.
        if (string.IsNullOrWhiteSpace(serverDir)) return "";
        // !Setup.txt 可能在根目录、Mir200\、GameServer\ 或任意子目录
        foreach (var cfg in FindSetupFiles(serverDir))
        {
            try
            {
                Encoding enc;
                // GBK is tried first because the setup files are written as GBK elsewhere in this
                // class. If the encoding cannot be obtained, UTF-8 is used so ASCII keys can still
                // be found.
                try { enc = Encoding.GetEncoding("GBK"); } catch { enc = Encoding.UTF8; }
                // Files are taken in FindSetupFiles order (root, Mir200, GameServer, then the
                // scan), and the first non-empty DBName wins. An empty "DBName=" line is skipped
                // and the search continues through later lines and files.
                foreach (var line in File.ReadAllLines(cfg, enc))
                {
                    var t = line.Trim();
                    if (!t.StartsWith("DBName=", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var db = t.Substring("DBName=".Length).Trim(); // 勿 TrimStart('D','B','N','a','m','e')，会吃掉 HeroDB
                    if (!string.IsNullOrWhiteSpace(db))
                        return db;
                }
            }
            catch { }
        }
        // Reached when no setup file exists or none has a non-empty DBName.
        return "";
    }

    /// <summary>
    /// 统一 Setup / Logsrv / DBServer / LoginGate 等配置中的服务器显示名称。
    /// 返回已修改的文件数；log 可选。
    /// </summary>
    public static int NormalizeServerName(string serverDir, string name, Action<string>? log = null)
    {
        // Blank arguments change nothing and report 0 files.
        if (string.IsNullOrWhiteSpace(serverDir) || string.IsNullOrWhiteSpace(name))
            return 0;

        int changed = 0;

        // Unlike ReadDbName, there is no UTF-8 fallback here. If GBK is unavailable, the exception
        // leaves this method before any file is touched.
        Encoding gbk = Encoding.GetEncoding("GBK");

        // ── 1. 所有 !Setup.txt：替换 [Server] ServerName= ──
        foreach (var setup in FindSetupFiles(serverDir))
        {
            try
            {
                // A setup file is rewritten only if a line really changes, so the returned count
                // reflects files written, not files visited.
                var lines = File.ReadAllLines(setup, gbk);
                bool inServer = false;
                bool found = false;
                bool dirty = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    var t = lines[i].Trim();
                    if (t.Equals("[Server]", StringComparison.OrdinalIgnoreCase)) { inServer = true; continue; }
                    // The first header after [Server] ends the search, so ServerName keys in later
                    // sections are left alone.
                    if (inServer && t.StartsWith("[", StringComparison.Ordinal)) break; // 退出 [Server] 段
                    if (inServer && t.StartsWith("ServerName=", StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        // The comparison uses the untrimmed line. An indented or differently cased
                        // "servername=New" is therefore still rewritten, to the plain form
                        // "ServerName=New" without indentation.
                        if (!string.Equals(lines[i], "ServerName=" + name, StringComparison.Ordinal))
                        {
                            lines[i] = "ServerName=" + name;
                            dirty = true;
                        }
                    }
                }
                if (dirty)
                {
                    File.WriteAllLines(setup, lines, gbk);
                    changed++;
                    log?.Invoke($"🏷 已统一游戏名称: {Path.GetFileName(setup)} → {name}");
                }
                else if (!found)
                    log?.Invoke($"⚠ {Path.GetFileName(setup)} 未找到 [Server] ServerName，跳过");
            }
            catch (Exception ex)
            {
                // A failure on one file is logged and the loop moves on, so one locked file does
                // not stop the rest.
                log?.Invoke($"⚠ 修改 {Path.GetFileName(setup)} 失败: {ex.Message}");
            }
        }

        // ── 2. Logsrv.ini / dbsrc.ini / Config.ini / LoginGate / SelGate / RunGate: ServerName= / GameName= / Title= ──
        foreach (var (iniRel, key) in new[]
        {
            (Path.Combine("LoginSrv", "Logsrv.ini"), "ServerName"),
            (Path.Combine("DBServer", "dbsrc.ini"), "ServerName"),
            (Path.Combine("DBServer", "Dbsrc.ini"), "ServerName"),
            (Path.Combine("Config.ini"), "GameName"),
            (Path.Combine("LoginGate", "Config.ini"), "Title"),
            (Path.Combine("SelGate", "Config.ini"), "Title"),
            (Path.Combine("RunGate", "Config.ini"), "Title"),
        })
        {
            // Paths are relative to the server root, and missing files are skipped silently. Both
            // dbsrc.ini and Dbsrc.ini are listed. On a case-insensitive file system they are the
            // same file: the second pass finds the lines already equal, so the file is counted
            // once.
            var cfg = Path.Combine(serverDir, iniRel);
            if (!File.Exists(cfg)) continue;
            try
            {
                var lines = File.ReadAllLines(cfg, gbk);
                bool dirty = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Only leading whitespace is removed, so the indent can be recovered below.
                    // Unlike the setup pass, every matching key in the file is rewritten,
                    // regardless of section.
                    var t = lines[i].TrimStart();
                    if (t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "  Title=Old" gives t "Title=Old", indent "  " and newLine "
                        // Title=New", which keeps the layout. The key is written in the case given
                        // in the table.
                        var indent = lines[i].Substring(0, lines[i].Length - t.Length);
                        var newLine = indent + key + "=" + name;
                        if (lines[i] != newLine)
                        {
                            lines[i] = newLine;
                            dirty = true;
                        }
                    }
                }
                if (dirty)
                {
                    File.WriteAllLines(cfg, lines, gbk);
                    changed++;
                    log?.Invoke($"🏷 已统一游戏名称: {iniRel} → {name}");
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"⚠ 修改 {iniRel} 失败: {ex.Message}");
            }
        }

        // ── 3. LoginSrv\!addrtable.txt, LoginSrv\!UserLimit.txt ──
        changed += NormalizeServerListNames(serverDir, name, gbk, log);

        // Sum of files written across the setup files, the ini files and the two server list
        // files.
        return changed;
    }

    /// <summary>
    /// 统一服务器选线列表 !addrtable.txt / !UserLimit.txt 中的显示名称。
    /// </summary>
    static int NormalizeServerListNames(string serverDir, string name, Encoding gbk, Action<string>? log)
    {
        // Counts how many of the two list files were written.
        int changed = 0;
        // name_field: 每行开头需要替换为服务器名的列数
        var tgtFields = new (string rel, int name_field)[]
        {
            (Path.Combine("LoginSrv", "!addrtable.txt"), 1),
            (Path.Combine("LoginSrv", "!UserLimit.txt"), 2),
        };
        // nf is how many leading space-separated fields of each row are name fields. For example,
        // with nf 1 the row "Old Gate1 7000" becomes "New Gate1 7000".
        foreach (var (rel, nf) in tgtFields)
        {
            var path = Path.Combine(serverDir, rel);
            if (!File.Exists(path)) continue;
            try
            {
                var raw = File.ReadAllText(path, gbk);
                // The original line ending is detected once and reused on write, so a CRLF file
                // stays CRLF. Splitting on \n after collapsing CRLF also keeps a trailing empty
                // element, so a final newline survives the join.
                var nl = raw.Contains("\r\n") ? "\r\n" : "\n";
                var lines = raw.Replace("\r\n", "\n").Split('\n');
                bool dirty = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Only spaces separate fields, and empty entries are dropped, so a rewritten
                    // row is rejoined with single spaces. Rows that need no change keep their
                    // original spacing, because lines[i] is replaced only when rowDirty.
                    var parts = lines[i].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                    // A row needs at least one field beyond the name fields, so blank lines and
                    // rows holding only names are left untouched.
                    if (parts.Count <= nf) continue;
                    bool rowDirty = false;
                    for (int c = 0; c < nf; c++)
                    {
                        var v = parts[c];
                        // 跳过含冒号 / 纯数字 / 已是目标名的值
                        int dummy;
                        // Values already equal to the name, values containing ':' and whole
                        // integers are kept. For example, with nf 2 the row "A B:1 7000" becomes
                        // "New B:1 7000".
                        if (v == name || v.Contains(':') || int.TryParse(v, out dummy))
                            continue;
                        parts[c] = name;
                        rowDirty = true;
                    }
                    if (rowDirty)
                    {
                        lines[i] = string.Join(" ", parts);
                        dirty = true;
                    }
                }
                if (dirty)
                {
                    // Written only when some row changed, using the line ending detected above.
                    File.WriteAllText(path, string.Join(nl, lines), gbk);
                    changed++;
                    log?.Invoke($"🏷 已统一游戏名称: {rel} → {name}");
                }
            }
            catch (Exception ex)
            {
                // A failure on one file is logged and the other file is still processed.
                log?.Invoke($"⚠ 修改 {rel} 失败: {ex.Message}");
            }
        }
        return changed;
    }

    /// <summary>在服务器目录下查找所有可能的 !Setup.txt 位置（固定位置加最多 4 层子目录）</summary>
    static List<string> FindSetupFiles(string serverDir)
    {
        // Result paths are unique, compared case-insensitively. The fixed locations come first,
        // which gives ReadDbName its priority order.
        var result = new List<string>();
        // Only existing files are added, so the list never holds a missing path.
        void Add(string p) { if (File.Exists(p) && !result.Contains(p, StringComparer.OrdinalIgnoreCase)) result.Add(p); }
        // 固定位置
        Add(Path.Combine(serverDir, "!Setup.txt"));
        Add(Path.Combine(serverDir, "Mir200", "!Setup.txt"));
        Add(Path.Combine(serverDir, "GameServer", "!Setup.txt"));
        // 递归扫描子目录
        try
        {
            // Breadth-first walk with the root at depth 0. Subdirectories down to depth 4 are
            // checked for !Setup.txt, nearer ones first.
            var queue = new Queue<(string dir, int depth)>();
            queue.Enqueue((serverDir, 0));
            while (queue.Count > 0)
            {
                var (cur, depth) = queue.Dequeue();
                // A directory at depth 4 is dequeued but never listed, which bounds the walk.
                if (depth >= 4) continue; // 最多 4 层深度
                foreach (var sub in Directory.GetDirectories(cur))
                {
                    var name = Path.GetFileName(sub);
                    // DB directories are neither checked for a setup file nor descended into.
                    if (name.Equals("DB", StringComparison.OrdinalIgnoreCase)) continue; // 数据目录含大量文件
                    Add(Path.Combine(sub, "!Setup.txt"));
                    queue.Enqueue((sub, depth + 1));
                }
            }
        }
        catch { }
        // An access error anywhere ends the walk, but files found before it are still returned.
        return result;
    }


    /// <summary>
    /// 获取我们要设置的别名名称：优先取 !Setup.txt 的 DBName，没有则用 HeroDB。
    ///
    /// 注册表 Key：HKLM\...\Settings\DATABASES\{name}
    /// </summary>
    public static string GetAliasName(string serverDir)
    {
        // The DBName value may be an absolute path rather than an alias name. Callers test
        // Path.IsPathRooted to tell the two apart.
        var fromDb = ReadDbName(serverDir);
        if (!string.IsNullOrWhiteSpace(fromDb))
            return fromDb; // 绝对路径或 HeroDB 等显式别名

        // Default alias when no setup file names one.
        return "HeroDB";
    }

    /// <summary>
    /// The order of checks matters: a tree holding both A3DB.db and Paradox tables is reported as
    /// SQLite. Checks run in this order: SQLite A3DB.db, Paradox table names, any SQLite *.DB in
    /// the usual data folders, then AFT files under the DBServer folders.
    /// </summary>
    public static DbKind DetectDbKind(string serverDir)
    {
        if (string.IsNullOrWhiteSpace(serverDir) || !Directory.Exists(serverDir))
            return DbKind.None;
        // A directory accepted by ServerController.IsU2Root is reported as None before any file is
        // examined.
        if (ServerController.IsU2Root(serverDir))
            return DbKind.None;

        if (FindA3Db(serverDir) != null)
            return DbKind.Sqlite;

        if (HasParadoxTables(serverDir))
            return DbKind.Paradox;

        // Only the top level of each folder is searched, and only a SQLite result returns here.
        // Paradox-named files were already handled by HasParadoxTables.
        foreach (var sub in new[] { "DB", "Database", "Data", "Mir200\\DB", "Mud2\\DB" })
        {
            var full = Path.Combine(serverDir, sub);
            if (!Directory.Exists(full)) continue;
            try
            {
                foreach (var f in Directory.GetFiles(full, "*.DB", SearchOption.TopDirectoryOnly))
                {
                    if (SniffDbKind(f) == DbKind.Sqlite)
                        return DbKind.Sqlite;
                }
            }
            catch { }
        }

        // Both spellings are listed. On a case-insensitive file system they name the same folder,
        // which is then scanned twice with the same result.
        foreach (var sub in new[] { @"DBServer\FDB", @"Dbserver\FDB", "DBServer", "Dbserver" })
        {
            var full = Path.Combine(serverDir, sub);
            if (!Directory.Exists(full)) continue;
            try
            {
                foreach (var f in Directory.GetFiles(full, "*.DB", SearchOption.TopDirectoryOnly))
                {
                    if (SniffDbKind(f) == DbKind.Aft)
                        return DbKind.Aft;
                }
            }
            catch { }
        }

        // None means no recognised database, and NeedsDbc treats that as needing no engine.
        return DbKind.None;
    }

    /// <summary>
    /// 查找 A3 SQLite 数据库 A3DB.db，不依赖 Paradox / BDE。
    /// </summary>
    public static string? FindA3Db(string serverDir)
    {
        // Only a file named A3DB.db whose header is SQLite is accepted.
        return FindA3DbFile(serverDir, "A3DB.db");
    }

    /// <summary>
    /// Each template name is searched through the whole tree before the next name is tried. The
    /// first SQLite file found is returned.
    /// </summary>
    public static string? FindA3DbTemplate(string serverDir)
    {
        return FindA3DbFile(serverDir, "A3DB_template.db")
            ?? FindA3DbFile(serverDir, "A3DB_empty.db")
            ?? FindA3DbFile(serverDir, "A3DB.db.template");
    }

    /// <summary>
    /// Searches DB, Database and Data first, then walks breadth-first to depth 4. Unlike
    /// FindSetupFiles, it descends into DB folders. The server root itself is never searched for
    /// the file. Every candidate must pass SniffDbKind as SQLite, so a same-named file with other
    /// content is passed over.
    /// </summary>
    static string? FindA3DbFile(string serverDir, string fileName)
    {
        if (string.IsNullOrWhiteSpace(serverDir))
            return null;

        foreach (var sub in new[] { "DB", "Database", "Data" })
        {
            var dir = Path.Combine(serverDir, sub);
            if (!Directory.Exists(dir)) continue;
            try
            {
                foreach (var f in Directory.GetFiles(dir, fileName, SearchOption.TopDirectoryOnly))
                {
                    if (SniffDbKind(f) == DbKind.Sqlite)
                        return f;
                }
            }
            catch { }
        }

        try
        {
            var roots = new Queue<(string dir, int depth)>();
            roots.Enqueue((serverDir, 0));
            while (roots.Count > 0)
            {
                var (cur, depth) = roots.Dequeue();
                if (depth >= 4) continue;
                foreach (var sub in Directory.GetDirectories(cur))
                {
                    // A failure listing one directory's files is ignored, and that directory is
                    // still queued.
                    try
                    {
                        foreach (var f in Directory.GetFiles(sub, fileName, SearchOption.TopDirectoryOnly))
                        {
                            if (SniffDbKind(f) == DbKind.Sqlite)
                                return f;
                        }
                    }
                    catch { }
                    roots.Enqueue((sub, depth + 1));
                }
            }
        }
        catch { }

        // null when no matching SQLite file exists in the searched folders.
        return null;
    }

    /// <summary>首次启动：A3DB.db 不存在时用模板复制一份（在模板所在目录）；返回新建路径，未新建返回 null。</summary>
    /// <param name="serverDir">服务器根目录</param>
    public static string? SeedA3DbFromTemplate(string serverDir)
    {
        try
        {
            // Nothing is created when a live database already exists anywhere FindA3Db looks.
            if (FindA3Db(serverDir) != null) return null;

            var tmpl = FindA3DbTemplate(serverDir);
            if (tmpl == null) return null;

            // The new database goes beside the template, so a later FindA3Db reaches it by the
            // same search that found the template.
            var target = Path.Combine(Path.GetDirectoryName(tmpl)!, "A3DB.db");
            // 如果目标库已存在，就不覆盖
            if (File.Exists(target)) return null;

            // Any failure, including a copy error, is caught below and reported as null, the same
            // as "nothing created".
            File.Copy(tmpl, target);
            return target;
        }
        catch { return null; }
    }

    /// <summary>检测 Paradox 数据表（Monster.DB 等）。</summary>
    public static bool HasParadoxTables(string serverDir)
    {
        if (string.IsNullOrWhiteSpace(serverDir) || !Directory.Exists(serverDir))
            return false;

        // EvilMon.DB and baobao.DB also count as Paradox tables, so any one of these five names in
        // a data folder is enough.
        var names = new[] { DbcFileName1, DbcFileName2, DbcFileName3, "EvilMon.DB", "baobao.DB" };
        foreach (var sub in new[] { "DB", "Database", "Data", "Mir200\\DB", "Mud2\\DB" })
        {
            var full = Path.Combine(serverDir, sub);
            if (!Directory.Exists(full)) continue;
            try
            {
                foreach (var name in names)
                {
                    var f = Path.Combine(full, name);
                    // SniffDbKind calls a file Paradox only when its header is neither SQLite nor
                    // AFT, so a SQLite file named Monster.DB does not count.
                    if (File.Exists(f) && SniffDbKind(f) == DbKind.Paradox)
                        return true;
                }
            }
            catch { }
        }

        // Fallback: a recursive search for a folder holding all three main tables, then a check
        // that its Monster.DB sniffs as Paradox.
        var dbDir = FindDbDir(serverDir);
        return dbDir != null
            && File.Exists(Path.Combine(dbDir, DbcFileName1))
            && SniffDbKind(Path.Combine(dbDir, DbcFileName1)) == DbKind.Paradox;
    }

    /// <summary>
    /// Reads at most the first 16 bytes. The header decides first, and the file name is used only
    /// as a fallback.
    /// </summary>
    static DbKind SniffDbKind(string path)
    {
        var buf = new byte[16];
        int n = 0;
        // 文件可能被其他进程占用，短重试避免误判
        for (int i = 0; i < 5; i++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the header be read while a running server
                // holds the file open.
                using (var fs = File.Open(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    n = fs.Read(buf, 0, buf.Length);
                    break;
                }
            }
            catch
            {
                n = 0;
                // Up to five attempts with 60 ms pauses, about 0.3 s in total, before the file is
                // treated as unreadable.
                System.Threading.Thread.Sleep(60);
            }
        }
        // An empty or unreadable file is None, whatever its name.
        if (n <= 0) return DbKind.None;
        // These are the first eight bytes of the standard SQLite file header.
        if (n >= 8 && Encoding.ASCII.GetString(buf, 0, 8) == "SQLite f")
            return DbKind.Sqlite;
        // AFT 库：第 2~5 字节为 "A.FT"
        if (n >= 5 && buf[1] == (byte)'A' && buf[2] == (byte)'.' && buf[3] == (byte)'F' && buf[4] == (byte)'T')
            return DbKind.Aft;
        // Paradox 无魔术字节，用已知 A3 库文件名判断
        var fileName = Path.GetFileName(path);
        // Paradox has no header check here, so these five names with any non-SQLite, non-AFT
        // content count as Paradox.
        if (fileName.Equals(DbcFileName1, StringComparison.OrdinalIgnoreCase)
            || fileName.Equals(DbcFileName2, StringComparison.OrdinalIgnoreCase)
            || fileName.Equals(DbcFileName3, StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("EvilMon.DB", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("baobao.DB", StringComparison.OrdinalIgnoreCase))
            return DbKind.Paradox;
        return DbKind.None;
    }

    /// <summary>
    /// 判断一个服务器目录是否需要 DBC2000 数据库引擎。
    ///
    /// SQLite / AFT 库不需要；仅 Paradox 库返回 true。
    /// </summary>
    public static bool NeedsDbc(string serverDir)
    {
        // Only Paradox needs the engine. SQLite, AFT and None all give false.
        var k = DetectDbKind(serverDir);
        return k == DbKind.Aft || k == DbKind.Sqlite
            ? false
            : k == DbKind.Paradox;
    }

    /// <summary>需要安装 DBC2000（仅当数据库为 Paradox 时）</summary>
    public static bool NeedsDbcInstall(string serverDir)
        => DetectDbKind(serverDir) == DbKind.Paradox;

    /// <summary>仅 Paradox 库需要配置 HeroDB 数据库路径。</summary>
    public static bool NeedsHeroDbConfig(string serverDir)
        => DetectDbKind(serverDir) == DbKind.Paradox;

    /// <summary>服务端数据目录里是否已经存在 .DB 数据库文件</summary>
    public static bool HasDbcFiles(string serverDir)
    {
        // A folder is accepted only when all three main tables sit in it together. Unlike
        // HasParadoxTables, file contents are not inspected.
        if (string.IsNullOrWhiteSpace(serverDir) || !Directory.Exists(serverDir))
            return false;

        var candidates = new[] { "DB", "Database", "Data", @"Mir200\DB", @"Mud2\DB" };
        foreach (var sub in candidates)
        {
            var full = Path.Combine(serverDir, sub);
            if (!Directory.Exists(full)) continue;
            if (File.Exists(Path.Combine(full, DbcFileName1))
                && File.Exists(Path.Combine(full, DbcFileName2))
                && File.Exists(Path.Combine(full, DbcFileName3)))
                return true;
        }

        // Recursive fallback. Only the first Monster.DB returned by the search is examined, and
        // its folder must hold the other two tables; a second copy elsewhere is not considered.
        var files = Directory.GetFiles(serverDir, DbcFileName1, SearchOption.AllDirectories);
        if (files.Length > 0)
        {
            var dir = Path.GetDirectoryName(files[0]);
            return dir != null
                && File.Exists(Path.Combine(dir, DbcFileName2))
                && File.Exists(Path.Combine(dir, DbcFileName3));
        }

        return false;
    }

    /// <summary>
    /// 在服务器目录中查找数据库目录（含 Monster.DB 的目录）。
    /// 返回目录路径（不带尾部的 \）；找不到返回 null。
    /// </summary>
    public static string? FindDbDir(string serverDir)
    {
        // Same first-hit rule as HasDbcFiles. If the first Monster.DB found lacks its two
        // siblings, the result is null even when another folder has all three.
        var files = Directory.GetFiles(serverDir, DbcFileName1, SearchOption.AllDirectories);
        if (files.Length == 0) return null;
        var dir = Path.GetDirectoryName(files[0]);
        if (dir == null) return null;
        if (File.Exists(Path.Combine(dir, DbcFileName2)) &&
            File.Exists(Path.Combine(dir, DbcFileName3)))
            return dir;
        return null;
    }

    /// <summary>
    /// 查找服务端实际使用的数据目录（A3DB.db 或 Paradox .DB 所在目录）。
    /// 只接受服务器目录内的路径；找不到返回 null。
    /// </summary>
    public static string? FindDataDir(string serverDir)
    {
        if (string.IsNullOrWhiteSpace(serverDir) || !Directory.Exists(serverDir))
            return null;

        // root always ends in a backslash, so the prefix test in IsPathUnderRoot cannot match a
        // sibling such as "C:\srv2" against "C:\srv\".
        var root = Path.GetFullPath(serverDir).TrimEnd('\\') + "\\";

        // A3 SQLite：库所在目录即数据目录
        var a3db = FindA3Db(serverDir);
        // An A3 SQLite database settles the question at once, whatever the ini files say.
        if (a3db != null) return Path.GetDirectoryName(a3db);

        // Paradox：优先 Dbsrc.ini [DB] GameLoadDir（相对路径按 ini 所在目录解析）
        var dbsrc = Path.Combine(serverDir, "DBServer", "Dbsrc.ini");
        if (!File.Exists(dbsrc))
            dbsrc = Path.Combine(serverDir, "Dbserver", "Dbsrc.ini");
        if (File.Exists(dbsrc))
        {
            // Only the [DB] section is read, and its keys are matched case-insensitively.
            var ini = ReadIniSection(dbsrc, "DB");
            if (ini.TryGetValue("GameLoadDir", out var ld) && !string.IsNullOrWhiteSpace(ld))
            {
                var dir = ld.Trim().TrimEnd('\\', '/');
                // Relative example: with the ini in <root>\DBServer and GameLoadDir=..\DB, the
                // result is <root>\DB.
                if (!Path.IsPathRooted(dir))
                    dir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(dbsrc)!, dir));
                // The configured folder is used only if it exists and lies below the server root;
                // otherwise the search continues.
                if (IsDirectoryInsideRoot(dir, root))
                    return dir;
            }
        }

        // 实际使用的 DB 目录（Monster.DB / StdItems.DB / Magic.DB）
        var dbDir = FindDbDir(serverDir);
        if (dbDir != null)
            return dbDir;

        // Config.ini 中的 GameLoadDir / GameLoadDirectory
        try
        {
            var cfg = Path.Combine(serverDir, "Config.ini");
            if (File.Exists(cfg))
            {
                Encoding enc;
                try { enc = Encoding.GetEncoding("GBK"); }
                catch { enc = Encoding.UTF8; }
                foreach (var line in File.ReadAllLines(cfg, enc))
                {
                    var t = line.Trim();
                    foreach (var key in new[] { "GameLoadDir=", "GameLoadDirectory=" })
                    {
                        // Config.ini lines are matched anywhere in the file, regardless of
                        // section. The first matching line whose folder exists inside the root
                        // wins.
                        if (!t.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                            continue;
                        var path = t.Substring(key.Length).Trim().TrimEnd('\\', '/');
                        if (path.Length > 0 && IsDirectoryInsideRoot(path, root))
                            return path;
                    }
                }
            }
        }
        catch { }

        // Last resort: a DB folder directly under the root, if it exists.
        var fallbackDir = Path.Combine(serverDir, "DB");
        return Directory.Exists(fallbackDir) ? fallbackDir : null;
    }

    /// <summary>目录存在且位于服务器根目录（root 以 \ 结尾）之下。</summary>
    static bool IsDirectoryInsideRoot(string path, string root)
        => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) && IsPathUnderRoot(path, root);

    /// <summary>
    /// Example with root "C:\srv\": "C:\srv\DB" passes. "C:\srv" itself fails, because its trailing
    /// backslash is trimmed before the prefix test. A path that GetFullPath rejects gives false.
    /// </summary>
    internal static bool IsPathUnderRoot(string path, string root)
    {
        try
        {
            return Path.GetFullPath(path).TrimEnd('\\').StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>读取 INI 指定 [section] 的键值对（不区分大小写，忽略注释）。</summary>
    internal static Dictionary<string, string> ReadIniSection(string path, string section)
    {
        // Keys are case-insensitive, and a key repeated within the section keeps its last value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Encoding enc;
            try { enc = Encoding.GetEncoding("GBK"); }
            catch { enc = Encoding.UTF8; }

            bool inSection = false;
            foreach (var raw in File.ReadAllLines(path, enc))
            {
                var line = raw.Trim();
                // Blank lines and ';' comments are skipped before headers are detected.
                if (line.Length == 0 || line[0] == ';') continue;
                if (line[0] == '[')
                {
                    // Every header switches the state, so a repeated section further down is read
                    // as well.
                    inSection = line.Equals($"[{section}]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inSection) continue;
                var eq = line.IndexOf('=');
                // A line without '=' or starting with '=' is ignored.
                if (eq <= 0) continue;
                result[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
        catch { }
        // An unreadable file yields an empty dictionary rather than an exception.
        return result;
    }

    // ─── 检测 ───

    /// <summary>
    /// 检测 DBC2000 (Borland Database Engine) 是否已安装。
    /// 检查注册表和常见安装路径。
    /// </summary>
    public static bool IsInstalled()
    {
        // 检查 32 位 BDE 注册表路径
        string? dllPath = null;
        try
        {
            // The 32-bit view is read first. The native key is consulted only if it gives no
            // DLLPATH string.
            using var key = Registry.LocalMachine.OpenSubKey(RegBdeKey32);
            dllPath = key?.GetValue("DLLPATH") as string;
        }
        catch { }

        if (dllPath == null)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegBdeKey);
                dllPath = key?.GetValue("DLLPATH") as string;
            }
            catch { }
        }

        // A registered DLLPATH counts only if one of the two engine libraries is actually present
        // in it.
        if (dllPath != null)
        {
            if (File.Exists(Path.Combine(dllPath, "blw32.dll"))) return true;
            if (File.Exists(Path.Combine(dllPath, "idapi32.dll"))) return true;
        }

        // 兜底：检查常见安装路径
        var candidates = new[]
        {
            @"C:\Program Files (x86)\Common Files\Borland Shared\BDE\blw32.dll",
            @"C:\Program Files\Common Files\Borland Shared\BDE\blw32.dll",
            @"C:\Windows\SysWOW64\blw32.dll",
            @"C:\Windows\blw32.dll",
        };
        // Fixed fallback locations, which are checked even when the registry has no entry.
        foreach (var f in candidates)
            if (File.Exists(f)) return true;

        return false;
    }

    public static bool IsHealthy()
    {
        // A missing engine is never healthy.
        if (!IsInstalled()) return false;

        try
        {
            using var settings = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Borland\Database Engine\Settings");
            if (settings != null)
            {
                using var drivers = settings.OpenSubKey(@"DRIVERS\PARADOX");
                using var init = settings.OpenSubKey(@"System\INIT");
                // Either the Paradox driver key or the system INIT key under the 32-bit settings
                // is enough. Only when neither exists is the config file consulted.
                if (drivers != null || init != null)
                    return true;
            }
        }
        catch { }

        var cfg = BdeConfigFile();
        // A config file counts only if it is non-empty.
        return cfg != null && new FileInfo(cfg).Length > 0;
    }

    /// <summary>
    /// Lookup order: the CONFIGFILE01 path from the 32-bit key, then IDAPI32.CFG in DLLPATH, then a
    /// fixed default location. Returns null when none of them exists.
    /// </summary>
    static string? BdeConfigFile()
    {
        string? dllPath = null, custom = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegBdeKey32);
            dllPath = key?.GetValue("DLLPATH") as string;
            custom = key?.GetValue("CONFIGFILE01") as string;
        }
        catch { }

        if (!string.IsNullOrWhiteSpace(custom) && File.Exists(custom))
            return custom;
        if (!string.IsNullOrWhiteSpace(dllPath))
        {
            var p = Path.Combine(dllPath, "IDAPI32.CFG");
            if (File.Exists(p)) return p;
        }

        var def = @"C:\Program Files (x86)\Common Files\Borland Shared\BDE\IDAPI32.CFG";
        return File.Exists(def) ? def : null;
    }

    /// <summary>
    /// 读取 BDE 别名当前指向的路径。
    /// </summary>
    public static string GetAliasPath(string aliasName)
    {
        if (string.IsNullOrWhiteSpace(aliasName))
            return "";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"{RegAliasBase32}\{aliasName}");
            // Trailing backslashes are removed so the value compares equal to paths from
            // FindDataDir. A missing alias or PATH value gives "".
            return (key?.GetValue("PATH") as string)?.TrimEnd('\\') ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// 检查 BDE 别名是否已正确指向数据库目录。
    /// </summary>
    public static bool IsAliasCorrect(string aliasName, string dataDir, Action<string>? log = null)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"{RegAliasBase32}\{aliasName}");
            if (key == null) return false;
            var current = key.GetValue("PATH") as string;
            // Both sides lose trailing backslashes and are compared case-insensitively, so
            // "C:\srv\DB\" matches "c:\srv\db". A missing PATH value does not match a non-empty
            // dataDir.
            var ok = string.Equals(current?.TrimEnd('\\'), dataDir?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (ok) log?.Invoke($"  ✅ {aliasName} → {current}");
            else log?.Invoke($"  ⚠ {aliasName} → {current} (应为 {dataDir})");
            // The log shows the current and expected paths either way. Registry errors return
            // false without logging.
            return ok;
        }
        catch { return false; }
    }

    /// <summary>
    /// 设置 BDE 别名指向数据库目录。
    /// 需要管理员权限写注册表。
    /// </summary>
    public static bool SetAlias(string aliasName, string dataDir, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(aliasName) || string.IsNullOrWhiteSpace(dataDir))
            return false;

        try
        {
            // CreateSubKey opens or creates the alias key and needs write access to HKLM. That is
            // why UnauthorizedAccessException gets its own message below.
            using var key = Registry.LocalMachine.CreateSubKey($@"{RegAliasBase32}\{aliasName}");
            if (key == null) return false;

            // PATH is always overwritten. The other values are added only when missing, so an
            // existing alias keeps its own driver and options.
            key.SetValue("PATH", dataDir, RegistryValueKind.String);
            if (!key.GetValueNames().Contains("TYPE"))
                key.SetValue("TYPE", "STANDARD", RegistryValueKind.String);
            if (!key.GetValueNames().Contains("DEFAULT DRIVER"))
                key.SetValue("DEFAULT DRIVER", "PARADOX", RegistryValueKind.String);
            if (!key.GetValueNames().Contains("ENABLE BCD"))
                key.SetValue("ENABLE BCD", "FALSE", RegistryValueKind.String);
            if (!key.GetValueNames().Contains("LANGDRIVER"))
            {
                // The language driver is copied from the LANGDRIVER value under the Paradox
                // driver's INIT key. If that value is missing or blank, none is written.
                var lang = ReadDriverLangDriver("PARADOX");
                if (!string.IsNullOrWhiteSpace(lang))
                    key.SetValue("LANGDRIVER", lang, RegistryValueKind.String);
            }

            // The value is read back through IsAliasCorrect, so success means the registry really
            // holds dataDir now.
            var ok = IsAliasCorrect(aliasName, dataDir);
            log?.Invoke(ok ? $"  ✅ 已设置 {aliasName} → {dataDir}" : "  ⚠ 别名写入后校验失败");
            return ok;
        }
        catch (UnauthorizedAccessException)
        {
            log?.Invoke("  ❌ 需要管理员权限才能修改 BDE 别名");
            return false;
        }
        catch (Exception ex)
        {
            log?.Invoke($"  ❌ 设置别名失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 综合检测 DBC2000 状态（公共入口）。
    /// 检查数据目录是否存在、DBName 或 BDE 别名是否正确、BDE 是否安装。
    /// </summary>
    public static bool IsDbPathCorrect(string serverDir, out string detail)
    {
        // detail is always assigned, so callers can show it whether the check passes or fails.
        detail = "";
        var dirActual = FindDataDir(serverDir);
        if (dirActual == null)
        {
            detail = "未找到数据库目录（传奇：Monster.DB/StdItems.DB/Magic.DB；传世：Config.ini GameLoadDir 或 DB 子目录）";
            return false;
        }

        var dbName = ReadDbName(serverDir);
        // Same default alias as GetAliasName.
        var aliasName = string.IsNullOrWhiteSpace(dbName) ? "HeroDB" : dbName;

        // DBName 为绝对路径时直接与数据目录比对
        if (Path.IsPathRooted(aliasName))
        {
            var want = aliasName.TrimEnd('\\', '/');
            // A rooted DBName bypasses the registry and engine checks entirely. It passes when it
            // names the data folder, compared without trailing separators and case-insensitively.
            var ok = string.Equals(want, dirActual.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            detail = ok ? $"DBName = {aliasName}" : $"DBName = {aliasName}（应为 {dirActual}）";
            return ok;
        }

        // For an alias name, the engine must be installed before the alias is examined.
        if (!IsInstalled())
        {
            detail = $"{aliasName}：DBC2000 未安装";
            return false;
        }

        if (IsAliasCorrect(aliasName, dirActual))
        {
            detail = $"{aliasName} → {dirActual}";
            return true;
        }

        detail = $"{aliasName} 未指向本版本数据库目录（应为 {dirActual}）";
        return false;
    }

    /// <summary>
    /// 修复数据库路径：自动检测数据目录，先直接写入 DBName（已正确也算就绪）；
    /// 没有可写入的 DBName 时再修复 BDE 别名。
    /// </summary>
    public static bool FixDbPath(string serverDir, Action<string>? log = null)
    {
        // With no data folder there is nothing to point at, so the result is false.
        var dirActual = FindDataDir(serverDir);
        if (dirActual == null) return false;

        // Config files are written first. UseDirectDbPath returns true only when it changed
        // something, so an already-correct setup is recognised by IsDbPathCorrect instead. Either
        // way, no registry work is done.
        if (UseDirectDbPath(serverDir, dirActual, log) || IsDbPathCorrect(serverDir, out _))
            return true;

        var alias = GetAliasName(serverDir);
        // A rooted value here means the written files did not bring it into line. It is only
        // compared, never written into the registry.
        if (Path.IsPathRooted(alias))
            return string.Equals(alias.TrimEnd('\\', '/'), dirActual.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        // Otherwise the alias named by DBName, or HeroDB, is pointed at the data folder, which
        // needs administrator rights.
        return SetAlias(alias, dirActual, log);
    }

    /// <summary>读取 [driver] INIT → LANGDRIVER（如 DBWINUS0），缺失时返回 null。</summary>
    static string? ReadDriverLangDriver(string driver)
    {
        try
        {
            // Reads from the 32-bit registry view, the same view SetAlias writes to.
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\DRIVERS\{driver}\INIT");
            return key?.GetValue("LANGDRIVER") as string;
        }
        catch { return null; }
    }

    // ─── 一站式入口 ───

    /// <summary>
    /// 确保 DBC2000 可用。
    ///
    /// 逻辑：
    ///   • 不需要 DBC2000 → 跳过
    ///   • 找不到数据目录 → 提示版本不完整
    ///   • 检查 BDE 是否安装且配置完整
    ///     └─ 没有 → 弹确认框 → 下载安装绿色版
    ///   • 修复数据库路径 / 别名
    /// </summary>
    /// <param name="zipUrl">DBC2000 绿色版 zip 的直链</param>
    public static async Task<bool> EnsureReadyAsync(string serverDir, string zipUrl, Action<string>? log = null)
    {
        try
        {
            // 1. 是否需要 DBC2000（仅 Paradox 库需要）
            if (!NeedsDbc(serverDir))
            {
                // Success for SQLite, AFT and unrecognised data, since there is nothing to
                // configure.
                log?.Invoke("该版本不需要 DBC2000");
                return true;
            }

            // 2. 自动寻找数据目录（任何层级）
            var dataDir = FindDataDir(serverDir);
            if (dataDir == null)
            {
                log?.Invoke("需要 DBC2000 但未找到数据库目录（Monster.DB/StdItems.DB/Magic.DB，或 Config.ini GameLoadDir / DB 子目录）");
                // 提示版本不完整
                if (Application.Current != null)
                {
                    // Dialogs go through the UI dispatcher because this method may run on a pool
                    // thread after an await. Without a running Application, no dialog appears.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Views.DarkDialog.ShowWarning(
                            "该版本需要 DBC2000 数据库，但未找到数据库目录\n"
                            + "（传奇：Monster.DB / StdItems.DB / Magic.DB；传世：Config.ini GameLoadDir 或 DB 子目录）。\n\n"
                            + "请检查版本是否完整，无法自动配置。");
                    });
                }
                return false;
            }
            log?.Invoke($"找到数据目录: {dataDir}");

            var aliasName = GetAliasName(serverDir);

            // 3. 检查 BDE 是否安装且配置完整
            if (!IsInstalled() || !IsHealthy())
            {
                // The message distinguishes a missing engine from one that is installed but lacks
                // both its registry settings and a non-empty config file.
                log?.Invoke(IsInstalled() ? "⚠ DBC2000 配置缺失，改用绿色版 BDE 修复" : "未检测到 DBC2000，使用绿色版 BDE");

                // confirm stays false when there is no Application, so without a UI the install is
                // never attempted and the method returns false.
                bool confirm = false;
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        confirm = Views.DarkDialog.ShowConfirm(
                            "该版本依赖 DBC2000 数据库引擎。\n\n" +
                            "DORROLIX 将自动安装「绿色版 BDE」（无需运行安装程序，不写入系统目录之外的组件）。\n" +
                            "需要一次管理员授权。是否继续？",
                            "安装绿色版 BDE");
                    });
                }
                if (!confirm) { log?.Invoke("用户取消了 BDE 安装"); return false; }

                var ok = await InstallPortableAsync(zipUrl, log);
                if (!ok) { log?.Invoke("BDE 绿色版安装失败"); return false; }
                if (!IsHealthy()) log?.Invoke("  ⚠ 未找到 BDE 配置文件，将使用系统默认配置（不影响直接路径数据库）");
            }

            // 4. 修复：直接数据目录 DBName，否则 BDE 别名
            if (FixDbPath(serverDir, log))
            {
                // The alias name is recomputed for the log, and may now be the absolute folder
                // written by UseDirectDbPath.
                log?.Invoke($"DBC2000 就绪（{GetAliasName(serverDir)} → {dataDir}）");
                return true;
            }

            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Views.DarkDialog.ShowWarning(
                        "无法自动设置数据库路径 → " + dataDir + "。\n\n"
                        + "请以管理员身份运行 DORROLIX 后重试，或确认版本数据库文件完整。");
                });
            }
            // Reached when neither the config files nor the alias could be set. The warning
            // suggests running with administrator rights.
            return false;
        }
        catch (Exception ex)
        {
            // Any unexpected exception, including one from the install, is logged and reported as
            // false rather than thrown.
            log?.Invoke("DBC 检测失败: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 把数据目录直接写入各 !Setup.txt 与 DBServer\dbsrc.ini 的 DBName=，
    /// 以及 Config.ini 的 [GameConf] HeroDBName / [DBServer] DBName；有改动时返回 true。
    /// </summary>
    public static bool UseDirectDbPath(string serverDir, string dataDir, Action<string>? log = null)
    {
        // Trailing separators are removed, so "C:\srv\DB\" is written as "C:\srv\DB" and compares
        // equal on later runs.
        var dataDirTrim = dataDir.TrimEnd('\\', '/');
        var enc = Encoding.GetEncoding("GBK");
        var changed = false;

        // The setup files plus DBServer\dbsrc.ini. The ini path is checked for existence below,
        // since only FindSetupFiles guarantees existing files.
        foreach (var setup in FindSetupFiles(serverDir)
            .Concat(new[] { Path.Combine(serverDir, @"DBServer\dbsrc.ini") }))
        {
            if (!File.Exists(setup)) continue;
            try
            {
                var raw = File.ReadAllText(setup, enc);
                var nl = raw.Contains("\r\n") ? "\r\n" : "\n";
                var lines = raw.Replace("\r\n", "\n").Split('\n');
                bool dirty = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    var t = lines[i].TrimStart();
                    if (!t.StartsWith("DBName=", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Every DBName line in the file is checked, not only the first. Each differing
                    // one becomes "DBName=" plus the folder, with its indentation dropped.
                    var cur = t.Substring("DBName=".Length).Trim();
                    // Case-insensitive equality leaves a correct line untouched, so a second run
                    // reports no change.
                    if (string.Equals(cur, dataDirTrim, StringComparison.OrdinalIgnoreCase))
                        continue;
                    lines[i] = "DBName=" + dataDirTrim;
                    dirty = true;
                }
                if (dirty)
                {
                    File.WriteAllText(setup, string.Join(nl, lines), enc);
                    changed = true;
                    log?.Invoke("  已设置 " + Path.GetRelativePath(serverDir, setup)
                        + ": DBName=" + dataDirTrim);
                }
            }
            catch { }
        }

        var cfg = Path.Combine(serverDir, "Config.ini");
        if (File.Exists(cfg))
        {
            // Config.ini keys are set only where they already exist in the named section, because
            // SetIniKeyInSection never adds a missing key.
            if (SetIniKeyInSection(cfg, "GameConf", "HeroDBName", dataDirTrim, enc))
                changed = true;
            if (SetIniKeyInSection(cfg, "DBServer", "DBName", dataDirTrim, enc))
                changed = true;
            if (changed)
                log?.Invoke("  已设置 Config.ini: HeroDBName / DBName = " + dataDirTrim);
        }

        // True when at least one file was written. Write failures are swallowed and count as no
        // change.
        return changed;
    }

    /// <summary>
    /// Replaces the value of the first occurrence of key in [section] and writes the file only if
    /// that value changed. A missing section or key leaves the file untouched and returns false.
    /// </summary>
    internal static bool SetIniKeyInSection(string path, string section, string key, string value, Encoding enc)
    {
        try
        {
            var raw = File.ReadAllText(path, enc);
            // Same line-ending handling as NormalizeServerListNames, so the file keeps CRLF or LF
            // as it was found.
            var nl = raw.Contains("\r\n") ? "\r\n" : "\n";
            var lines = raw.Replace("\r\n", "\n").Split('\n');
            bool inSec = false;
            bool changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var t = lines[i].Trim();
                // A lone "[" is not treated as a header.
                if (t.Length > 1 && t[0] == '[')
                {
                    inSec = t.Equals($"[{section}]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inSec) continue;
                var eq = t.IndexOf('=');
                if (eq <= 0) continue;
                if (!t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    continue;
                var cur = t.Substring(eq + 1).Trim();
                if (string.Equals(cur, value, StringComparison.OrdinalIgnoreCase))
                    break; // 已正确，直接退出
                // The rewritten line uses the key as passed and loses any indentation or spacing
                // around '='.
                lines[i] = key + "=" + value;
                changed = true;
                break;
            }
            if (changed)
                File.WriteAllText(path, string.Join(nl, lines), enc);
            // Read or write failures return false, the same as no change.
            return changed;
        }
        catch { return false; }
    }

    /// <summary>
    /// 绿色版 BDE 安装（不运行安装程序）。
    ///
    /// 1. 下载 64_BDE_green.zip（与 zipUrl 同目录）
    /// 2. 专用临时目录解压
    /// 3. 提取到 ProgramData\DORROLIX\BDE，并生成一次性 cmd：
    ///    • DLL 复制到 %SystemRoot%\SysWOW64\
    ///    • 注册表：DLLPATH、INIT、DRIVERS\Paradox、BLW32
    ///
    /// 数据库路径 / 别名由 EnsureReadyAsync 调用 FixDbPath() 写入。
    /// </summary>
    /// <param name="zipUrl">DBC2000 绿色版 zip 的直链</param>
    public static async Task<bool> InstallPortableAsync(string zipUrl, Action<string>? log = null)
    {
        try
        {
            // 1. 绿色版目标目录（固定、不随打包包路径变）
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Falls back to the temp folder if the common application data path comes back empty.
            if (string.IsNullOrWhiteSpace(common))
                common = Path.GetTempPath();
            // A fixed folder, so repeated installs overwrite the same files.
            var target = Path.Combine(common, "DORROLIX", "BDE");
            Directory.CreateDirectory(target);

            // 2. 下载地址：zipUrl 同目录下的 64_BDE_green.zip
            string installerUrl = zipUrl;
            try
            {
                var u = new Uri(zipUrl);
                // Keeps the scheme, the authority and the directory part of the path, and replaces
                // the file name. A path of /files/dbc.zip becomes /files/64_BDE_green.zip, and any
                // query string is dropped. If zipUrl cannot be parsed, it is used as given.
                var proxyBase = u.AbsolutePath.Substring(0, u.AbsolutePath.LastIndexOf('/') + 1);
                installerUrl = u.GetLeftPart(UriPartial.Authority) + proxyBase + "64_BDE_green.zip";
            }
            catch { }

            log?.Invoke("  下载绿色版 BDE: " + installerUrl);

            // 3. 专用临时目录（用完即删）
            var tmp = Path.Combine(Path.GetTempPath(), "dorrolix-bde-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Each run uses its own random eight-character folder under the temp path, removed in
            // the finally block below.
            Directory.CreateDirectory(tmp);
            try
            {
                var zipPath = Path.Combine(tmp, "bde.zip");

                // Five-minute timeout for the request, and the stream is copied straight to disk.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                {
                    using var s = await http.GetStreamAsync(installerUrl);
                    using var fs = File.Create(zipPath);
                    await s.CopyToAsync(fs);
                }

                // 4. 解压到 tmpExtract
                var tmpExtract = Path.Combine(tmp, "files");
                ZipFile.ExtractToDirectory(zipPath, tmpExtract, overwriteFiles: true);

                // 5. 找到 idapi32.dll 所在目录
                var srcDir = Directory.GetFiles(tmpExtract, "idapi32.dll", SearchOption.AllDirectories)
                    .Select(Path.GetDirectoryName)
                    .FirstOrDefault(d => !string.IsNullOrWhiteSpace(d));
                // The first folder in the archive that holds idapi32.dll is taken as the engine
                // folder. An archive without it fails before anything is copied.
                if (srcDir == null)
                {
                    log?.Invoke("  ❌ 绿色包缺少 idapi32.dll");
                    return false;
                }

                // 6. 复制到 ProgramData\DORROLIX\BDE
                foreach (var f in Directory.GetFiles(srcDir))
                {
                    var fname = Path.GetFileName(f);
                    // 0 字节的 idapi32.cfg 不复制，避免覆盖已有配置
                    if (string.Equals(fname, "idapi32.cfg", StringComparison.OrdinalIgnoreCase)
                        && new FileInfo(f).Length == 0)
                        continue;
                    // Only files directly in that folder are copied, each overwriting the same
                    // name in the target folder.
                    File.Copy(f, Path.Combine(target, fname), overwrite: true);
                }

                log?.Invoke("  ✅ 已释放 BDE 文件到 " + target);
            }
            finally
            {
                // Deleting the temp folder is best effort, and it runs on both the success path
                // and the early return.
                try { Directory.Delete(tmp, recursive: true); } catch { }
            }

            // 7. 一次性写 cmd：复制 DLL 到 SysWOW64 + 注册表
            //    注册表 HKLM\SOFTWARE 需要管理员权限，用 UAC runas
            var cmd = Path.Combine(Path.GetTempPath(),
                "dorrolix-bde-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".cmd");

            // The script runs elevated because it writes to the system folder and to HKLM.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("@echo off");
            // Every later line reaches the target folder through %BDE%.
            sb.AppendLine("set BDE=\"" + target + "\"");

            // 复制 DLL / BTL 到系统目录
            sb.AppendLine("copy /Y \"%BDE%\\*.dll\" \"%SystemRoot%\\SysWOW64\\\" >nul");
            sb.AppendLine("copy /Y \"%BDE%\\*.btl\" \"%SystemRoot%\\SysWOW64\\\" >nul");

            // ─── BDE 注册表 ───
            // DLLPATH：IsInstalled / BdeConfigFile 读这个
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine"" /v DLLPATH /t REG_SZ /d ""%BDE%"" /f >nul");
            // All keys go under WOW6432Node, the 32-bit view that IsInstalled checks first and
            // that IsHealthy, SetAlias and GetAliasPath read.
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine"" /v ""LOCAL SHARE"" /t REG_SZ /d FALSE /f >nul");

            // INIT 子键
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\System\INIT"" /v ""DEFAULT DRIVER"" /t REG_SZ /d PARADOX /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\System\INIT"" /v LANGDRIVER /t REG_SZ /d DBWINUS0 /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\System\INIT"" /v MEMSIZE /t REG_SZ /d 32 /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\System\INIT"" /v SHAREDMEMSIZE /t REG_SZ /d 4096 /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\System\INIT"" /v MAXFILEHANDLES /t REG_SZ /d 50 /f >nul");

            // DRIVERS\PARADOX:
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\DRIVERS\PARADOX"" /v TYPE /t REG_SZ /d FILE /f >nul");
            // Creating DRIVERS\PARADOX is enough for IsHealthy to pass, once DLLPATH points at a
            // folder holding the engine libraries.
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\DRIVERS\PARADOX"" /v LANGDRIVER /t REG_SZ /d DBWINUS0 /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\DRIVERS\PARADOX"" /v ""TABLE LEVEL"" /t REG_SZ /d 7 /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\DRIVERS\PARADOX"" /v ""BLOCK SIZE"" /t REG_SZ /d 2048 /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\DRIVERS\PARADOX"" /v ""FILL FACTOR"" /t REG_SZ /d 95 /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\DRIVERS\PARADOX"" /v ""OPEN MODE"" /t REG_SZ /d ""READ/WRITE"" /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\Database Engine\Settings\DRIVERS\PARADOX"" /v STRICTINTEGRTY /t REG_SZ /d TRUE /f >nul");

            // BLW32 键
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\BLW32"" /v BLAPIPATH /t REG_SZ /d ""%BDE%"" /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\BLW32"" /v LOCALE_LIB0 /t REG_SZ /d 1252 /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\BLW32"" /v LOCALE_LIB1 /t REG_SZ /d 936 /f >nul");
            sb.AppendLine(@"reg add ""HKLM\SOFTWARE\WOW6432Node\Borland\BLW32"" /v LOCALE_LIB2 /t REG_SZ /d 65001 /f >nul");

            sb.AppendLine("exit /b 0");
            File.WriteAllText(cmd, sb.ToString(), Encoding.Default);

            log?.Invoke("  写入 BDE 注册表（需要管理员授权）...");

            Process? proc;
            try
            {
                // Shell execution is needed for the runas verb. When the process is already
                // elevated, the verb is empty and no prompt appears.
                proc = Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + cmd + "\"",
                    UseShellExecute = true,
                    Verb = IsAdministrator() ? "" : "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Native error 1223 is handled as a declined prompt, as the log message says.
                // Other start errors reach the outer catch.
                log?.Invoke("  ⚠ 用户取消了管理员授权 (UAC)");
                return false;
            }

            // No process handle means nothing ran, so the install counts as failed.
            if (proc == null) return false;
            // Waits at most two minutes. The script may still be running after that, so the checks
            // below decide the outcome.
            try { proc.WaitForExit(120_000); } catch { }
            try { File.Delete(cmd); } catch { }

            // Polls up to ten times at 500 ms, about five seconds, for the registry writes to
            // become visible.
            for (int w = 0; w < 10 && (!IsInstalled() || !IsHealthy()); w++)
                await Task.Delay(500);

            // Success requires both IsInstalled and IsHealthy, so the caller can go straight on to
            // FixDbPath.
            if (!IsInstalled() || !IsHealthy())
            {
                log?.Invoke("  ❌ 绿色版 BDE 注册表写入未生效");
                return false;
            }
            log?.Invoke("  ✅ 绿色版 BDE 已就绪（" + target + "）");
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("  ❌ 绿色版 BDE 安装失败: " + ex.Message);
            return false;
        }
    }

    static bool IsAdministrator()
    {
        try
        {
            // Decides whether runas is needed. Any failure counts as not administrator, which only
            // means an elevation prompt is shown.
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
}
