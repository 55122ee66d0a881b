/*
 * Checks a chosen directory for what a runnable server version needs, filling a Result and writing
 * each check to an optional log callback. Validate first resolves the real server root, which may
 * be a subdirectory, and then runs the checks in a fixed order. The launcher and patch paths are
 * returned relative to the chosen directory, not to the root. Passed requires six checks, while
 * missing DBC tables or a missing patch only show as pending. IdentifyEngine separately maps a
 * directory to a known catalog engine name or "".
 */
using System.IO;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 版本目录检测（导入工具 / 导入版本对话框 / 制作向导）：
/// 配置文件、引擎、启动器、IP、四网关、后台管理文件、DBC 数据表、补丁。
/// </summary>
internal static class VersionValidator
{
    /// <summary>主引擎 exe 名（不含 .exe）。</summary>
    public static IReadOnlyList<string> EngineNames => ServerController.EngineNames;

    /// <summary>
    /// Each gate is expected at root\Name\Name.exe, for example root\RunGate\RunGate.exe.
    /// </summary>
    private static readonly string[] Gates = { "LoginGate", "SelGate", "RunGate", "DBServer" };

    public sealed class Result
    {
        /// <summary>服务端文件实际所在目录（可能是所选目录的子目录）。</summary>
        public string DetectedPath { get; set; } = "";
        public string EngineDisplay { get; set; } = "";
        /// <summary>引擎 exe 文件名。</summary>
        public string EngineName { get; set; } = "";
        /// <summary>启动器（相对所选目录）；没有为 null。</summary>
        public string? LaunchExe { get; set; }
        /// <summary>补丁目录（相对所选目录，其下 Data 有文件）；没有为 null。</summary>
        public string? PatchDir { get; set; }
        public bool HasEngine { get; set; }
        public bool HasSetup { get; set; }
        public bool HasGameCenter { get; set; }
        public bool IpCorrect { get; set; }
        public bool HasGates { get; set; }
        public bool HasAdminFile { get; set; }
        public bool HasDbc { get; set; }
        /// <summary>必需项（配置、引擎、启动器、IP、四网关、后台文件）全部通过；补丁与 DBC 可选。</summary>
        public bool Passed { get; set; }
        public string Summary { get; set; } = "";
    }

    /// <summary>识别版本的引擎：返回引擎下拉框里的名字，认不出或未收录时为 ""（调用方归为「其他」且不锁定下拉框）。</summary>
    public static string IdentifyEngine(string versionRoot)
    {
        var root = ServerController.FindServerRoot(versionRoot);
        // Falls back to the chosen directory when no root is found. The name is normalized before
        // the IsKnown check.
        var name = CategoryCatalog.Normalize(EngineIdentifier.IdentifyFromDir(root != "" ? root : versionRoot));
        return name != "" && CategoryCatalog.IsKnown(name) ? name : "";
    }

    public static Result Validate(string dir, Action<string>? log = null)
    {
        var r = new Result();
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            r.Summary = "❌ 目录不存在";
            log?.Invoke(r.Summary);
            return r;
        }
        var found = ServerController.FindServerRoot(dir);
        var root = r.DetectedPath = found != "" ? found : dir;
        var engineDir = ServerController.ResolveEngineDir(root);
        // Check writes only when log is given, and the detail is appended after a full-width colon
        // only when it is non-empty.
        void Check(bool ok, string label, string detail = "") => log?.Invoke($"  {(ok ? "✅" : "❌")} {label}{(detail == "" ? "" : "：" + detail)}");

        // Either config file in either the root or the engine directory satisfies the check.
        r.HasSetup = new[] { root, engineDir }.Any(d => File.Exists(Path.Combine(d, "!Setup.txt")) || File.Exists(Path.Combine(d, "GameServer.ini")));
        Check(r.HasSetup, "配置文件（!Setup.txt / GameServer.ini）");

        var engine = ServerController.Resolve(root).FirstOrDefault(c => c.Def.Key == "M2Server");
        // FirstOrDefault gives null when no component has the key M2Server, and the property
        // pattern treats null as missing, so engine! below is dereferenced only when HasEngine is
        // true.
        r.HasEngine = engine is { Exists: true };
        r.EngineName = r.HasEngine ? Path.GetFileName(engine!.ExePath) : "";
        // The display name is identified independently of HasEngine and may stay empty even when
        // the exe exists.
        r.EngineDisplay = EngineIdentifier.IdentifyFromDir(root);
        Check(r.HasEngine, "引擎", r.HasEngine ? r.EngineName + (r.EngineDisplay == "" ? "" : $"（{r.EngineDisplay}）") : "未找到");

        r.LaunchExe = FindLauncher(dir, root);
        r.HasGameCenter = r.LaunchExe != null;
        Check(r.HasGameCenter, "启动器", r.LaunchExe ?? "未找到 GameCenter.exe");

        var badIps = EngineNetConfig.GetNonLocalIps(root);
        // The check passes only when GetNonLocalIps returns an empty list.
        r.IpCorrect = badIps.Count == 0;
        Check(r.IpCorrect, "IP 127.0.0.1", r.IpCorrect ? "" : string.Join(", ", badIps));

        // This list is reused in the summary to name the missing gates.
        var missingGates = Gates.Where(g => !File.Exists(Path.Combine(root, g, g + ".exe"))).ToList();
        r.HasGates = missingGates.Count == 0;
        Check(r.HasGates, "四网关", r.HasGates ? "" : "缺少 " + string.Join("、", missingGates));

        // The admin file is looked up from the chosen directory, not from the detected root.
        r.HasAdminFile = AdminFileGenerator.FindExistingAdminFile(dir) != null;
        Check(r.HasAdminFile, "后台管理文件");

        // An exception from DbcHelper leaves HasDbc false, so it shows as pending rather than
        // failing validation.
        try { r.HasDbc = DbcHelper.HasDbcFiles(root); } catch { }
        log?.Invoke($"  {(r.HasDbc ? "✅" : "⏳")} DBC 数据表（可选）");

        r.PatchDir = FindPatch(dir, root);
        log?.Invoke($"  {(r.PatchDir != null ? "✅" : "⏳")} 补丁（可选）{(r.PatchDir != null ? "：" + r.PatchDir : "")}");

        r.Passed = r.HasSetup && r.HasEngine && r.HasGameCenter && r.IpCorrect && r.HasGates && r.HasAdminFile;
        var missing = new List<string>();
        if (!r.HasSetup) missing.Add("配置文件");
        if (!r.HasEngine) missing.Add("引擎");
        if (!r.HasGameCenter) missing.Add("启动器");
        if (!r.IpCorrect) missing.Add("IP 不是 127.0.0.1");
        if (!r.HasGates) missing.Add("网关（" + string.Join("、", missingGates) + "）");
        if (!r.HasAdminFile) missing.Add("后台管理文件");
        r.Summary = r.Passed ? "✅ 检测通过" + (r.EngineName == "" ? "" : "：" + r.EngineName) : "❌ 未通过：" + string.Join("；", missing);
        log?.Invoke(r.Summary);
        return r;
    }

    /// <summary>启动器：先找所选目录，再找服务端根及其一级子目录。</summary>
    private static string? FindLauncher(string dir, string root)
    {
        var dirs = new List<string> { dir, root };
        try { dirs.AddRange(Directory.GetDirectories(root)); } catch { }
        // Distinct removes root when it equals dir. The first hit wins, in the order dir, root,
        // then root's direct subdirectories, with ToolExes order deciding within each folder.
        foreach (var d in dirs.Distinct())
            foreach (var name in ServerController.ToolExes)
            {
                var p = Path.Combine(d, name);
                // For example, dir C:\Srv with the tool in C:\Srv\Server\Tools returns
                // Server\Tools plus the exe name.
                if (File.Exists(p)) return Path.GetRelativePath(dir, p);
            }
        return null;
    }

    /// <summary>补丁：「补丁\Data」里有文件才算。</summary>
    private static string? FindPatch(string dir, string root)
    {
        foreach (var d in new[] { dir, root }.Distinct())
        {
            var data = Path.Combine(d, "补丁", "Data");
            try
            {
                // A file at any depth under the Data folder counts, but the returned path is the
                // parent patch folder. Errors while enumerating skip that candidate.
                if (Directory.Exists(data) && Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories).Any())
                    return Path.GetRelativePath(dir, Path.Combine(d, "补丁"));
            }
            catch { }
        }
        return null;
    }
}
