/*
 * Builds the admin text shown to players and GMs. Detect resolves the server root and engine
 * directory, collects likely admin text files, reads admin names from AdminList.txt and reads GM
 * command words from Command.ini. It then offers either an existing admin file's text or a
 * template built from what it found. Text files are read as GBK through ReadLines, which returns
 * nothing instead of throwing.
 */
using System.IO;
using System.Text;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 后台管理文件（给玩家/GM 看的管理员账号与 GM 命令说明）的检测与生成。
/// 管理员账号取引擎目录 Envir\AdminList.txt，GM 命令取引擎目录 Command.ini 的 [Command] 节。
/// </summary>
internal static class AdminFileGenerator
{
    /// <summary>后台管理文件的几种常见命名，按优先级排列。</summary>
    private static readonly string[] AdminFileNames =
        { "后台管理.txt", "后台命令.txt", "GM命令.txt", "GM后台.txt", "管理员命令.txt", "后台.txt" };

    /// <summary>展示的 GM 命令：(名称, Command.ini 里的键)。</summary>
    private static readonly (string Label, string Key)[] CommandKeys =
    {
        ("制造物品", "MakeItem"),
        ("刷怪", "Mob"),
        ("移动地图", "Move"),
        ("坐标传送", "PositionMove"),
        ("调整等级", "AdjuestLevel"),
        ("调整元宝", "GameGold"),
        ("隐身模式", "ChangeObMode"),
        ("管理模式", "ChangeAdminMode"),
    };

    public const string NotSet = "(未配置)";

    public sealed class Info
    {
        public List<string> AdminFiles { get; } = new();
        public List<string> AdminAccounts { get; } = new();
        public List<(string Label, string Value)> Commands { get; } = new();
        public string Template { get; set; } = "";
    }

    /// <summary>服务端根（后台管理文件新建在这里）；找不到时就是所给目录。</summary>
    public static string ResolveServerRoot(string versionRoot)
    {
        var r = ServerController.FindServerRoot(versionRoot);
        // FindServerRoot returns "" when no server root is found.
        return r != "" ? r : versionRoot;
    }

    /// <summary>已有的后台管理文件（版本目录、服务端根，按命名优先级）；没有返回 null。</summary>
    public static string? FindExistingAdminFile(string versionRoot)
    {
        if (string.IsNullOrWhiteSpace(versionRoot) || !Directory.Exists(versionRoot)) return null;
        // Directory order is checked before name order, so any known name in the version directory
        // wins over one in the server root. Distinct keeps the same directory from being searched
        // twice.
        foreach (var dir in new[] { versionRoot, ResolveServerRoot(versionRoot) }.Distinct())
            foreach (var name in AdminFileNames)
            {
                var p = Path.Combine(dir, name);
                if (File.Exists(p)) return p;
            }
        return null;
    }

    public static Info Detect(string versionRoot)
    {
        var info = new Info();
        var serverRoot = ResolveServerRoot(versionRoot);
        var engineDir = ServerController.ResolveEngineDir(serverRoot);

        // 疑似后台文件：版本目录与服务端根下名字带「后台」「GM」「管理员」的 txt
        foreach (var dir in new[] { versionRoot, serverRoot }.Distinct())
        {
            try
            {
                // Only .txt files directly inside each directory are checked. A directory that
                // cannot be read is skipped.
                foreach (var f in Directory.GetFiles(dir, "*.txt"))
                {
                    var n = Path.GetFileName(f);
                    // Entries are stored relative to versionRoot, for example D:\v\GM.txt becomes
                    // "GM.txt", and the same path is never listed twice.
                    if ((n.Contains("后台") || n.Contains("GM", StringComparison.OrdinalIgnoreCase) || n.Contains("管理员"))
                        && !info.AdminFiles.Contains(Path.GetRelativePath(versionRoot, f)))
                        info.AdminFiles.Add(Path.GetRelativePath(versionRoot, f));
                }
            }
            catch { }
        }

        // AdminList.txt：每行「[*|权限等级] 角色名」，; 开头为注释
        foreach (var line in ReadLines(Path.Combine(engineDir, "Envir", "AdminList.txt")))
        {
            var t = line.Trim();
            if (t.Length == 0 || t[0] == ';') continue;
            // For example, "*10 Hero" loses its '*' and splits into ["10", "Hero"]. The numeric
            // level is dropped below, so the name is "Hero"; a line of just "Hero" also gives
            // "Hero".
            var parts = t.TrimStart('*').Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            var name = parts.Length > 1 && int.TryParse(parts[0], out _) ? parts[1] : parts[0];
            // Duplicates are skipped with a case-sensitive comparison.
            if (!info.AdminAccounts.Contains(name)) info.AdminAccounts.Add(name);
        }

        var commands = DbcHelper.ReadIniSection(Path.Combine(engineDir, "Command.ini"), "Command");
        foreach (var (label, key) in CommandKeys)
            info.Commands.Add((label, commands.TryGetValue(key, out var v) && v.Length > 0 ? "@" + v.TrimStart('@') : NotSet));

        // 已有后台文件就展示它的内容供修改，否则按检测结果生成
        var existing = FindExistingAdminFile(versionRoot);
        var text = existing != null ? ReadLines(existing).ToList() : new List<string>();
        // An existing file is used only if its lines, joined and trimmed, have at least 10
        // characters; otherwise the generated template is used.
        info.Template = text.Count > 0 && string.Join("", text).Trim().Length >= 10
            ? string.Join(Environment.NewLine, text)
            : BuildTemplate(info);
        return info;
    }

    private static string BuildTemplate(Info info)
    {
        var sb = new StringBuilder();
        sb.AppendLine("【后台管理】");
        sb.AppendLine();
        sb.AppendLine("管理员账号（Envir\\AdminList.txt）：");
        if (info.AdminAccounts.Count == 0) sb.AppendLine("  " + NotSet);
        foreach (var a in info.AdminAccounts) sb.AppendLine("  *" + a);
        sb.AppendLine();
        sb.AppendLine("GM 命令（游戏内输入）：");
        foreach (var (label, value) in info.Commands) sb.AppendLine($"  {label}：{value}");
        return sb.ToString();
    }

    /// <summary>服务端文本按 GBK 读（带 BOM 的 UTF-8 自动识别）；读不到返回空。</summary>
    private static string[] ReadLines(string path)
    {
        try
        {
            if (!File.Exists(path)) return Array.Empty<string>();
            Encoding enc;
            // GBK needs the code-page provider registered at startup; if it is not available,
            // UTF-8 is used.
            try { enc = Encoding.GetEncoding("GBK"); }
            catch { enc = Encoding.UTF8; }
            return File.ReadAllLines(path, enc);
        }
        catch { return Array.Empty<string>(); }
    }
}
