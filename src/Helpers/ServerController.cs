using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 本机游戏服务端控制：定位版本根、识别引擎、按顺序启动/停止网关与引擎、控制台窗口显隐、
/// 缺失组件修复，以及 U2 引擎依赖的 MySQL。
/// 目录/识别类方法在界面绘制时调用：出错时返回 ""/false/空列表，不抛异常。
/// 进程路径、窗口、系统服务、NTFS 数据流只在 Windows 上生效，其它系统返回 false/空。
/// </summary>
public static class ServerController
{
    public sealed class ComponentDef
    {
        public string Key { get; init; } = "";
        /// <summary>组件所在子目录（相对版本根）。</summary>
        public string Dir { get; init; } = "";
        /// <summary>窗口显隐标记所在的节名。</summary>
        public string IniSection { get; init; } = "";
        public string Label { get; init; } = "";
        public string[] ExeNames { get; init; } = Array.Empty<string>();
    }

    public sealed class ComponentInstance
    {
        public ComponentDef Def { get; init; } = new();
        public string Root { get; init; } = "";
        public string ExePath { get; init; } = "";
        public bool Exists { get; init; }
        public string Display { get; set; } = "";
    }

    public sealed class PreflightReport
    {
        public string Root { get; set; } = "";
        public List<ComponentInstance> Components { get; set; } = new();
        public List<string> Missing { get; set; } = new();
        public List<string> Notes { get; set; } = new();
        public bool Ok { get; set; }
        public string EngineExe { get; set; } = "";
        public string EngineDisplay { get; set; } = "";
        public string EngineVersion { get; set; } = "";
        public string EngineCompany { get; set; } = "";
        public string EngineSource { get; set; } = "";
        public string EngineDesc { get; set; } = "";
        public long EngineSize { get; set; }
    }

    public sealed class RestoreResult
    {
        public bool Ok { get; init; }
        public string Message { get; init; } = "";
    }

    /// <summary>主引擎 exe 名（不含 .exe），按优先级排列。</summary>
    internal static readonly string[] EngineNames =
    {
        "M2Server", "MirServer", "Mir3Server", "GS", "WolServer", "GameServer", "NewGs", "A.F.T.Engine",
        "X.Y.Engine", "Rainbow", "CQ", "U2Server", "U2", "PiaoYi", "PYEngine", "PiaoYiServer",
        "XingHe", "XingHeServer", "XingHeEngine",
    };

    private static readonly string[] EngineDirs = { "Mir200", "GameServer" };
    private static readonly string[] GateKeys = { "LoginGate", "SelGate", "RunGate" };
    private const string WindowIni = "dorrolix.window.ini";

    /// <summary>组件定义，顺序即启动顺序（停止时倒序）。引擎目录按版本实际布局另行确定。</summary>
    private static readonly ComponentDef[] Defs =
    {
        new() { Key = "DBServer", Dir = "DBServer", IniSection = "DBServer", Label = "数据库服务", ExeNames = new[] { "DBServer.exe" } },
        new() { Key = "LoginSrv", Dir = "LoginSrv", IniSection = "LoginSrv", Label = "登录服务", ExeNames = new[] { "LoginSrv.exe" } },
        new() { Key = "LogServer", Dir = "LogServer", IniSection = "LogServer", Label = "日志服务", ExeNames = new[] { "LogDataServer.exe", "LogServer.exe" } },
        new() { Key = "M2Server", Dir = "Mir200", IniSection = "M2Server", Label = "游戏引擎", ExeNames = EngineNames.Select(n => n + ".exe").ToArray() },
        new() { Key = "LoginGate", Dir = "LoginGate", IniSection = "LoginGate", Label = "登录网关", ExeNames = new[] { "LoginGate.exe" } },
        new() { Key = "SelGate", Dir = "SelGate", IniSection = "SelGate", Label = "角色网关", ExeNames = new[] { "SelGate.exe" } },
        new() { Key = "RunGate", Dir = "RunGate", IniSection = "RunGate", Label = "游戏网关", ExeNames = new[] { "RunGate.exe" } },
    };

    /// <summary>版本根下的启动器/控制台，只列出不参与启停。</summary>
    internal static readonly string[] ToolExes = { "GameCenter.exe", "启动器.exe", "游戏启动器.exe", "启动服务端.exe", "StartServer.exe", "Startup.exe" };

    /// <summary>已知的服务端进程名（不含 .exe）。</summary>
    private static readonly HashSet<string> KnownProcessNames = new(
        new[] { "DBServer", "LoginSrv", "LogDataServer", "LogServer", "LoginGate", "SelGate", "RunGate", "GameCenter" }.Concat(EngineNames),
        StringComparer.OrdinalIgnoreCase);

    // ───────────── 目录 ─────────────

    /// <summary>部署目录里真正的服务端根（可能在子目录）；找不到返回 ""。</summary>
    public static string FindServerRoot(string? deployDir)
    {
        var root = ResolveVersionRoot(deployDir);
        if (root != "") return root;
        // 没有引擎目录时，含网关/数据库组件目录的那一层也算服务端根（缺引擎由 Preflight 报出）。
        return SearchDown(deployDir, dir => Defs.Any(d => d.Key != "M2Server" && Directory.Exists(Path.Combine(dir, d.Dir))));
    }

    /// <summary>★ 版本根判定：从所选目录往下找含 Mir200 / GameServer 或 Envir\MonItems 的目录；"" 表示不是服务端。</summary>
    public static string ResolveVersionRoot(string? folder) => SearchDown(folder, IsVersionRootDir);

    private static bool IsVersionRootDir(string dir) =>
        EngineDirs.Any(d => Directory.Exists(Path.Combine(dir, d)))
        || Directory.Exists(Path.Combine(dir, "Envir", "MonItems"));

    /// <summary>广度优先往下找（最多 4 层），返回第一个满足条件的目录；skip 为真的子目录不进入。</summary>
    private static string SearchDown(string? folder, Func<string, bool> match, Func<string, bool>? skip = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return "";
            var queue = new Queue<(string Dir, int Depth)>();
            var start = Path.GetFullPath(folder);
            // 盘符根（D:\）保留结尾分隔符，否则会变成相对路径 "D:"。
            if (start.Length > (Path.GetPathRoot(start) ?? "").Length) start = start.TrimEnd('\\', '/');
            queue.Enqueue((start, 0));
            while (queue.Count > 0)
            {
                var (dir, depth) = queue.Dequeue();
                if (match(dir)) return dir;
                if (depth >= 4) continue;
                string[] subs;
                try { subs = Directory.GetDirectories(dir); } catch { continue; }
                Array.Sort(subs, StringComparer.OrdinalIgnoreCase);
                foreach (var s in subs) if (skip == null || !skip(s)) queue.Enqueue((s, depth + 1));
            }
        }
        catch { }
        return "";
    }

    /// <summary>引擎所在目录（Mir200 / GameServer；Envir 直接在根下时为根本身）。</summary>
    public static string ResolveEngineDir(string serverRoot)
    {
        if (string.IsNullOrWhiteSpace(serverRoot)) return "";
        foreach (var d in EngineDirs)
        {
            var p = Path.Combine(serverRoot, d);
            if (Directory.Exists(p)) return p;
        }
        return Directory.Exists(Path.Combine(serverRoot, "Envir")) ? serverRoot : Path.Combine(serverRoot, EngineDirs[0]);
    }

    /// <summary>U2 布局：带 DBopt.ini（MySQL 库），游戏 IP 固定 127.0.0.1。</summary>
    public static bool IsU2Root(string? root)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return false;
            return FindDbOpt(root) != null || File.Exists(Path.Combine(root, "GameServer", "U2Server.exe"));
        }
        catch { return false; }
    }

    // ───────────── 识别 ─────────────

    /// <summary>引擎显示名：先看 dorrolix.config 的 engine 记录，再按文件识别；未识别返回 ""。</summary>
    public static string IdentifyEngineName(string? root)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return "";
            var recorded = ReadRecordedEngine(root);
            if (recorded != "") return MapEngineDisplay(recorded);
            var server = FindServerRoot(root);
            return EngineIdentifier.IdentifyFromDir(server != "" ? server : root);
        }
        catch { return ""; }
    }

    private static string ReadRecordedEngine(string dir)
    {
        try
        {
            var cfg = Path.Combine(dir, "dorrolix.config");
            if (!File.Exists(cfg)) return "";
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(cfg, Encoding.UTF8));
            return dict != null && dict.TryGetValue("engine", out var e) ? (e ?? "").Trim() : "";
        }
        catch { return ""; }
    }

    public static string PackKey(string? engine) => CategoryCatalog.PackKey(engine ?? "");
    public static string MapEngineKey(string display) => CategoryCatalog.EngineKey(display);
    public static string MapEngineDisplay(string raw) => CategoryCatalog.DisplayName(raw);

    /// <summary>启动前检测：版本根、各组件是否齐全、引擎 exe 信息。</summary>
    public static PreflightReport Preflight(string? deployDir)
    {
        var report = new PreflightReport();
        try
        {
            report.Root = FindServerRoot(deployDir);
            if (report.Root == "")
            {
                report.Missing.Add("服务端目录（Mir200 / GameServer）");
                report.EngineDisplay = "未识别";
                return report;
            }
            report.Components = Resolve(report.Root);
            report.Missing.AddRange(report.Components.Where(c => !c.Exists).Select(c => c.Display));

            var recorded = ReadRecordedEngine(report.Root);
            if (recorded == "" && !string.IsNullOrWhiteSpace(deployDir)) recorded = ReadRecordedEngine(deployDir);
            if (recorded != "")
            {
                report.EngineDisplay = MapEngineDisplay(recorded);
                report.EngineSource = "版本记录";
            }
            else
            {
                report.EngineDisplay = EngineIdentifier.IdentifyFromDir(report.Root);
                report.EngineSource = "文件识别";
            }
            if (string.IsNullOrWhiteSpace(report.EngineDisplay)) report.EngineDisplay = "未识别";

            var engine = report.Components.FirstOrDefault(c => c.Def.Key == "M2Server");
            if (engine != null && engine.Exists)
            {
                report.EngineExe = Path.GetFileName(engine.ExePath);
                try
                {
                    report.EngineSize = new FileInfo(engine.ExePath).Length;
                    var vi = FileVersionInfo.GetVersionInfo(engine.ExePath);
                    report.EngineVersion = vi.FileVersion ?? "";
                    report.EngineCompany = vi.CompanyName ?? "";
                    report.EngineDesc = vi.FileDescription ?? "";
                }
                catch { }
            }

            if (IsU2Root(report.Root))
            {
                var (port, db) = ReadU2MySqlTarget(report.Root);
                report.Notes.Add($"U2 引擎：依赖 MySQL（端口 {port}，库 {db}）");
            }
            if (report.EngineDisplay == "未识别")
                report.Notes.Add("未识别引擎：可点「选择引擎」指定");
            report.Ok = report.Missing.Count == 0;
        }
        catch (Exception ex) { report.Notes.Add("检测异常：" + ex.Message); }
        return report;
    }

    /// <summary>版本根下的组件（含缺失的），U2 版本在最前面加 MySQL。</summary>
    public static List<ComponentInstance> Resolve(string? root)
    {
        var list = new List<ComponentInstance>();
        try
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return list;
            if (IsU2Root(root))
            {
                var mysqld = FindBundledMySql(root);
                list.Add(new ComponentInstance
                {
                    Def = new ComponentDef { Key = "MySQL", Dir = "MySQL", IniSection = "MySQL", Label = "数据库 MySQL" },
                    Root = root,
                    ExePath = mysqld ?? "",
                    Exists = mysqld != null || FindMySqlService() != "",
                    Display = "数据库 MySQL",
                });
            }
            foreach (var def in Defs)
            {
                var d = def;
                if (def.Key == "M2Server")
                {
                    var engineDir = ResolveEngineDir(root);
                    d = new ComponentDef
                    {
                        Key = def.Key, IniSection = def.IniSection, Label = def.Label, ExeNames = def.ExeNames,
                        Dir = Path.GetRelativePath(root, engineDir),
                    };
                }
                var exe = FindExe(Path.Combine(root, d.Dir), d);
                var exists = File.Exists(exe);
                list.Add(new ComponentInstance
                {
                    Def = d,
                    Root = root,
                    ExePath = exe,
                    Exists = exists,
                    Display = d.Key == "M2Server" ? d.Label + " " + Path.GetFileNameWithoutExtension(exe) : d.Label + " " + d.Key,
                });
            }
        }
        catch { }
        return list;
    }

    /// <summary>组件目录里的 exe：先按已知名，引擎再按引擎目录里分类清单认得的 exe；都没有时给出默认名（不存在）。</summary>
    private static string FindExe(string dir, ComponentDef def)
    {
        foreach (var name in def.ExeNames)
        {
            var p = Path.Combine(dir, name);
            if (File.Exists(p)) return p;
        }
        if (def.Key == "M2Server" && Directory.Exists(dir))
        {
            try
            {
                foreach (var f in Directory.GetFiles(dir, "*.exe"))
                    if (CategoryCatalog.NameForExe(Path.GetFileNameWithoutExtension(f)) != "") return f;
            }
            catch { }
        }
        return Path.Combine(dir, def.ExeNames[0]);
    }

    /// <summary>版本根下的启动器等工具（只显示，不参与启动/停止/运行检测）。</summary>
    public static List<ComponentInstance> ResolveTools(string? root)
    {
        var list = new List<ComponentInstance>();
        try
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return list;
            foreach (var name in ToolExes)
            {
                var p = Path.Combine(root, name);
                if (!File.Exists(p)) continue;
                var key = Path.GetFileNameWithoutExtension(name);
                list.Add(new ComponentInstance
                {
                    Def = new ComponentDef { Key = key, Dir = "", IniSection = key, Label = "工具", ExeNames = new[] { name } },
                    Root = root,
                    ExePath = p,
                    Exists = true,
                    Display = "工具 " + key,
                });
            }
        }
        catch { }
        return list;
    }

    /// <summary>三个网关的监听端口（各网关目录 ini 的 GatePort），未配置时 7000/7100/7200。</summary>
    public static (int lg, int sg, int rg) GatePorts(string? root)
    {
        int[] ports = { 7000, 7100, 7200 };
        try
        {
            var r = FindServerRoot(root);
            if (r == "") r = root ?? "";
            for (int i = 0; i < GateKeys.Length; i++)
            {
                var dir = Path.Combine(r, GateKeys[i]);
                if (!Directory.Exists(dir)) continue;
                foreach (var ini in Directory.GetFiles(dir, "*.ini"))
                {
                    var v = EngineNetConfig.ReadIniKey(ini, "GatePort");
                    if (int.TryParse(v, out var p) && p > 0 && p < 65536) { ports[i] = p; break; }
                }
            }
        }
        catch { }
        return (ports[0], ports[1], ports[2]);
    }

    // ───────────── 进程状态 ─────────────

    private sealed record RunningProc(string Name, int Pid, string Path);

    /// <summary>按名称过滤的进程快照，路径取 MainModule / QueryFullProcessImageName，取不到时用 WMI 补。</summary>
    private static List<RunningProc> Snapshot(ICollection<string> names)
    {
        var list = new List<RunningProc>();
        var unresolved = new List<(string Name, int Pid)>();
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (!names.Contains(p.ProcessName)) continue;
                    var path = ProcessPath(p);
                    if (path != "") list.Add(new RunningProc(p.ProcessName, p.Id, path));
                    else unresolved.Add((p.ProcessName, p.Id));
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }
        if (unresolved.Count > 0 && OperatingSystem.IsWindows())
        {
            try
            {
                var ids = string.Join(" OR ", unresolved.Select(u => "ProcessId=" + u.Pid));
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE " + ids);
                foreach (System.Management.ManagementBaseObject mo in searcher.Get())
                {
                    var pid = Convert.ToInt32(mo["ProcessId"] ?? 0);
                    var path = mo["ExecutablePath"]?.ToString() ?? "";
                    var u = unresolved.FirstOrDefault(x => x.Pid == pid);
                    if (path != "" && u.Name != null) list.Add(new RunningProc(u.Name, pid, path));
                }
            }
            catch { }
        }
        return list;
    }

    private static string ProcessPath(Process p)
    {
        try
        {
            var f = p.MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(f)) return f;
        }
        catch { }
        if (!OperatingSystem.IsWindows()) return "";
        var h = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, p.Id);
        if (h == IntPtr.Zero) return "";
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : "";
        }
        finally { CloseHandle(h); }
    }

    /// <summary>DbcHelper.IsPathUnderRoot 要的根是完整路径加一个结尾分隔符，这里先补成那样。</summary>
    private static bool IsUnder(string? path, string root)
    {
        try { return !string.IsNullOrWhiteSpace(root) && DbcHelper.IsPathUnderRoot(path, Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar); }
        catch { return false; }
    }

    /// <summary>进程 exe 所在的版本根：组件目录的上一级（启动器在根下时即其目录）；不像服务端时 ""（同名的其它程序）。</summary>
    private static string RootOfExe(string exePath)
    {
        var dir = Path.GetDirectoryName(exePath) ?? "";
        var parent = Path.GetDirectoryName(dir) ?? "";
        if (parent != "" && (IsVersionRootDir(parent) || Defs.Any(d => Directory.Exists(Path.Combine(parent, d.Dir))))) return parent;
        return IsVersionRootDir(dir) ? dir : "";
    }

    public static List<string> FindRunningServerRoots()
    {
        var roots = new List<string>();
        foreach (var p in Snapshot(KnownProcessNames))
        {
            var r = RootOfExe(p.Path);
            if (r != "" && !roots.Contains(r, StringComparer.OrdinalIgnoreCase)) roots.Add(r);
        }
        return roots;
    }

    /// <summary>任一正在运行的服务端根；没有时 ""。</summary>
    public static string FindRunningServerRoot() => FindRunningServerRoots().FirstOrDefault() ?? "";

    /// <summary>正在运行的已知服务端进程名。</summary>
    public static List<string> RunningKnownProcesses()
    {
        var names = new List<string>();
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try { if (KnownProcessNames.Contains(p.ProcessName)) names.Add(p.ProcessName + ".exe"); }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>本机是否有任一服务端在运行。</summary>
    public static bool IsEngineRunning() => FindRunningServerRoots().Count > 0;

    /// <summary>该目录下是否有服务端进程（网关、引擎或启动器）在运行。</summary>
    public static bool IsEngineRunningUnder(string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        return Snapshot(KnownProcessNames).Any(p => IsUnder(p.Path, root));
    }

    /// <summary>各组件（按 Def.Key）是否在运行；MySQL 看端口。</summary>
    public static Dictionary<string, bool> GetStatus(IReadOnlyList<ComponentInstance> insts)
    {
        var status = new Dictionary<string, bool>();
        var procs = Snapshot(ProcessNamesOf(insts));
        foreach (var c in insts)
        {
            status[c.Def.Key] = c.Def.Key == "MySQL"
                ? IsTcpOpen("127.0.0.1", ReadU2MySqlTarget(c.Root).Port, 300)
                : ProcsOf(c, procs).Any();
        }
        return status;
    }

    private static HashSet<string> ProcessNamesOf(IEnumerable<ComponentInstance> insts) =>
        new(insts.Where(c => c.ExePath != "").Select(c => Path.GetFileNameWithoutExtension(c.ExePath)), StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<RunningProc> ProcsOf(ComponentInstance c, List<RunningProc> procs)
    {
        var name = Path.GetFileNameWithoutExtension(c.ExePath);
        return procs.Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && IsUnder(p.Path, c.Root));
    }

    // ───────────── 启动 / 停止 ─────────────

    /// <summary>本程序启动过组件的版本根（退出时统一关闭）。</summary>
    private static readonly HashSet<string> ManagedRoots = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>按给定顺序逐个启动，返回启动失败的组件。</summary>
    public static async Task<List<ComponentInstance>> StartAllAsync(IReadOnlyList<ComponentInstance> insts, IntPtr ownerHwnd, Action<string>? log)
    {
        var failed = new List<ComponentInstance>();
        foreach (var c in insts)
        {
            if (c.Def.Key == "MySQL")
            {
                if (!await MySqlHelper.EnsureRunningAsync(c.Root, log)) failed.Add(c);
                continue;
            }
            if (!c.Exists)
            {
                log?.Invoke("❌ 缺少 " + c.ExePath);
                failed.Add(c);
                continue;
            }
            if (!StartOne(c, ownerHwnd, out var msg, out var created))
            {
                log?.Invoke("❌ " + msg);
                failed.Add(c);
                continue;
            }
            log?.Invoke(msg);
            if (created && ReadWindowHidden(c.Root, c.Def.IniSection))
                _ = HideWindowWhenReadyAsync(c, 12000);
            // 给组件留出打开端口的时间；启动即退出的算失败。
            await Task.Delay(800);
            if (created && !GetStatus(new[] { c })[c.Def.Key])
            {
                log?.Invoke("❌ " + c.Display + " 启动后立即退出");
                failed.Add(c);
            }
        }
        return failed;
    }

    /// <summary>启动单个组件；已在运行时直接返回成功（createdWindow=false）。</summary>
    public static bool StartOne(ComponentInstance c, IntPtr ownerHwnd, out string message, out bool createdWindow)
    {
        createdWindow = false;
        try
        {
            if (c.Def.Key == "MySQL")
            {
                _ = MySqlHelper.EnsureRunningAsync(c.Root, null);
                message = "正在启动 " + c.Display;
                return true;
            }
            if (!File.Exists(c.ExePath)) { message = "缺少 " + c.ExePath; return false; }
            if (GetStatus(new[] { c })[c.Def.Key]) { message = c.Display + " 已在运行"; return true; }
            var p = Process.Start(new ProcessStartInfo(c.ExePath)
            {
                WorkingDirectory = Path.GetDirectoryName(c.ExePath) ?? c.Root,
                UseShellExecute = true,
            });
            if (p == null) { message = c.Display + " 启动失败"; return false; }
            lock (ManagedRoots) ManagedRoots.Add(c.Root);
            createdWindow = true;
            // 组件窗口会抢焦点，启动后把焦点还给主窗口。
            if (ownerHwnd != IntPtr.Zero && OperatingSystem.IsWindows()) SetForegroundWindow(ownerHwnd);
            message = "已启动 " + c.Display;
            return true;
        }
        catch (Exception ex)
        {
            message = c.Display + " 启动失败：" + ex.Message;
            return false;
        }
    }

    private static int Kill(IEnumerable<RunningProc> procs, Action<string>? log)
    {
        int n = 0;
        foreach (var rp in procs)
        {
            try
            {
                using var p = Process.GetProcessById(rp.Pid);
                log?.Invoke($"正在停止 {rp.Name} (PID {rp.Pid})");
                p.Kill();
                p.WaitForExit(5000);
                n++;
            }
            catch { }
        }
        return n;
    }

    /// <summary>倒序停止给定组件（MySQL 按其数据目录停止）。</summary>
    public static void StopAll(IReadOnlyList<ComponentInstance> insts, Action<string>? log, int settleMs = 0)
    {
        var procs = Snapshot(ProcessNamesOf(insts));
        foreach (var c in insts.Reverse())
        {
            if (c.Def.Key == "MySQL") MySqlHelper.StopForRoot(c.Root, log);
            else Kill(ProcsOf(c, procs), log);
        }
        if (settleMs > 0) Thread.Sleep(settleMs);
        log?.Invoke("全部组件已停止");
    }

    /// <summary>结束该目录下的全部服务端进程（启动器、网关先停），返回仍存活的进程名（空 = 全部停止）。</summary>
    public static List<string> StopEngineUnderRoot(string root, Action<string>? log, int settleMs)
    {
        if (string.IsNullOrWhiteSpace(root)) return new List<string>();
        var order = new[] { "GameCenter" }.Concat(GateKeys).ToList();
        var procs = Snapshot(KnownProcessNames).Where(p => IsUnder(p.Path, root))
            .OrderBy(p => order.FindIndex(o => o.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 ? i : order.Count)
            .ToList();
        Kill(procs, log);
        if (settleMs > 0) Thread.Sleep(settleMs);
        return Snapshot(KnownProcessNames).Where(p => IsUnder(p.Path, root)).Select(p => p.Name + ".exe").Distinct().ToList();
    }

    /// <summary>关闭本程序启动过的全部组件（含其 MySQL），返回停止的个数。</summary>
    public static async Task<int> StopManagedAsync(Action<string>? log, int settleMs)
    {
        List<string> roots;
        lock (ManagedRoots) roots = ManagedRoots.ToList();
        return await Task.Run(() =>
        {
            int stopped = 0;
            foreach (var root in roots)
            {
                var procs = Snapshot(KnownProcessNames).Where(p => IsUnder(p.Path, root)).ToList();
                if (procs.Count > 0) log?.Invoke("正在关闭 " + root);
                stopped += Kill(procs, log);
                stopped += MySqlHelper.StopForRoot(root, log);
            }
            if (stopped > 0 && settleMs > 0) Thread.Sleep(settleMs);
            lock (ManagedRoots) ManagedRoots.Clear();
            return stopped;
        });
    }

    /// <summary>打包前关闭所有运行中的服务端，返回仍未关闭的进程名。</summary>
    public static Task<List<string>> StopAllEnginesForPackagingAsync(Action<string>? log) => Task.Run(() =>
    {
        var left = new List<string>();
        foreach (var root in FindRunningServerRoots())
        {
            left.AddRange(StopEngineUnderRoot(root, log, 1200));
            MySqlHelper.StopForRoot(root, log);
        }
        return left;
    });

    /// <summary>删除版本内 exe/dll 的 Zone.Identifier 数据流（网络下载标记），返回处理个数。仅 Windows/NTFS。</summary>
    public static int UnblockVersionExes(string root)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return 0;
        int n = 0;
        try
        {
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(f);
                if (!ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var ads = f + ":Zone.Identifier";
                    if (!File.Exists(ads)) continue;
                    File.Delete(ads);
                    n++;
                }
                catch { }
            }
        }
        catch { }
        return n;
    }

    // ───────────── 组件窗口 ─────────────

    /// <summary>本程序隐藏过的窗口（按进程），再显示时还原这些窗口。</summary>
    private static readonly Dictionary<int, List<IntPtr>> HiddenWindows = new();

    private static List<IntPtr> WindowsOf(int pid, bool visibleOnly)
    {
        var list = new List<IntPtr>();
        if (!OperatingSystem.IsWindows()) return list;
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out var owner);
            if (owner == pid && GetWindowTextLength(h) > 0 && (!visibleOnly || IsWindowVisible(h))) list.Add(h);
            return true;
        }, IntPtr.Zero);
        return list;
    }

    private static List<RunningProc> ProcsOf(ComponentInstance c) => ProcsOf(c, Snapshot(ProcessNamesOf(new[] { c }))).ToList();

    /// <summary>组件是否有可见（非零大小）的窗口。</summary>
    public static bool IsWindowShown(ComponentInstance c)
    {
        try
        {
            foreach (var p in ProcsOf(c))
                foreach (var h in WindowsOf(p.Pid, true))
                    if (GetWindowRect(h, out var r) && r.Right > r.Left && r.Bottom > r.Top) return true;
        }
        catch { }
        return false;
    }

    /// <summary>显示/隐藏组件窗口，并记下该组件的隐藏标记。</summary>
    public static void SetWindowShown(ComponentInstance c, bool shown)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("仅 Windows 支持窗口显隐");
        var procs = ProcsOf(c);
        if (procs.Count == 0) throw new InvalidOperationException(c.Display + " 未运行");
        foreach (var p in procs) ShowProcessWindows(p.Pid, shown);
        WriteWindowHidden(c.Root, c.Def.IniSection, !shown);
    }

    private static void ShowProcessWindows(int pid, bool shown)
    {
        lock (HiddenWindows)
        {
            if (shown)
            {
                var list = HiddenWindows.TryGetValue(pid, out var l) ? l : WindowsOf(pid, false);
                foreach (var h in list) ShowWindow(h, 5 /* SW_SHOW */);
                HiddenWindows.Remove(pid);
            }
            else
            {
                var list = WindowsOf(pid, true);
                foreach (var h in list) ShowWindow(h, 0 /* SW_HIDE */);
                if (!HiddenWindows.TryGetValue(pid, out var l)) HiddenWindows[pid] = l = new List<IntPtr>();
                l.AddRange(list.Where(h => !l.Contains(h)));
            }
        }
    }

    /// <summary>等组件窗口出现后把它隐藏（最多等 timeoutMs）。</summary>
    public static async Task HideWindowWhenReadyAsync(ComponentInstance c, int timeoutMs)
    {
        if (!OperatingSystem.IsWindows()) return;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                var procs = ProcsOf(c);
                if (procs.Any(p => WindowsOf(p.Pid, true).Count > 0))
                {
                    foreach (var p in procs) ShowProcessWindows(p.Pid, false);
                    return;
                }
            }
            catch { }
            await Task.Delay(200);
        }
    }

    /// <summary>组件窗口是否应隐藏（版本根 dorrolix.window.ini 的 [节] Hidden=1；未记录时隐藏）。</summary>
    public static bool ReadWindowHidden(string root, string iniSection)
    {
        try
        {
            return DbcHelper.ReadIniSection(Path.Combine(root, WindowIni), iniSection).GetValueOrDefault("Hidden", "") != "0";
        }
        catch { return true; }
    }

    private static void WriteWindowHidden(string root, string section, bool hidden)
    {
        try
        {
            var path = Path.Combine(root, WindowIni);
            var text = File.Exists(path) ? File.ReadAllText(path) : "";
            if (DbcHelper.ReadIniSection(path, section).ContainsKey("Hidden"))
                DbcHelper.SetIniKeyInSection(path, section, "Hidden", hidden ? "1" : "0", ConfigPathRepair.GetGbk());
            else File.WriteAllText(path, text.TrimEnd() + (text.Trim() == "" ? "" : "\r\n") + $"[{section}]\r\nHidden={(hidden ? 1 : 0)}\r\n");
        }
        catch { }
    }

    /// <summary>为没有记录的组件写入默认隐藏标记（控制台窗口默认隐藏）。</summary>
    public static void PresetWindowHiddenDefaults(string serverRoot)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(serverRoot) || !Directory.Exists(serverRoot)) return;
            var path = Path.Combine(serverRoot, WindowIni);
            foreach (var d in Defs)
                if (DbcHelper.ReadIniSection(path, d.IniSection).GetValueOrDefault("Hidden", "") == "")
                    WriteWindowHidden(serverRoot, d.IniSection, true);
        }
        catch { }
    }

    // ───────────── 修复 ─────────────

    /// <summary>补齐缺失组件：MySQL 取组件包中的运行文件，其它组件从引擎组件包取对应目录。</summary>
    public static async Task<RestoreResult> RestoreMissingAsync(string relayUrl, string root, List<ComponentInstance> missing, string engine, Action<string, double>? progress)
    {
        try
        {
            void Log(string m) => progress?.Invoke(m, -1);
            if (missing.Any(m => m.Def.Key == "MySQL") && !await MySqlHelper.EnsureRuntimeAsync(root, relayUrl, Log))
                return new RestoreResult { Ok = false, Message = "MySQL 运行文件补齐失败" };
            var dirs = missing.Where(m => m.Def.Key != "MySQL").Select(m => m.Def.Dir).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (dirs.Count > 0)
            {
                var (ok, message) = await ReplaceComponentsAsync(relayUrl, root, engine, Log, dirs, null, null);
                if (!ok) return new RestoreResult { Ok = false, Message = message };
            }
            var still = Resolve(root).Where(c => !c.Exists && missing.Any(m => m.Def.Key == c.Def.Key)).Select(c => c.Display).ToList();
            progress?.Invoke("组件补齐完成", 1);
            return still.Count == 0
                ? new RestoreResult { Ok = true, Message = "✅ 已补齐 " + missing.Count + " 个组件" }
                : new RestoreResult { Ok = false, Message = "组件包中没有：" + string.Join("、", still) };
        }
        catch (Exception ex) { return new RestoreResult { Ok = false, Message = "补齐组件失败：" + ex.Message }; }
    }

    /// <summary>部署后必须换成标准件的组件目录：有组件包的引擎换标准网关。</summary>
    public static List<string> ForcedOverrideDirs(string engine) =>
        string.IsNullOrWhiteSpace(PackKey(engine)) ? new List<string>() : GateKeys.ToList();

    /// <summary>
    /// 用引擎组件包覆盖版本内组件：包地址取分类清单中该引擎的推荐组件包（或 zipUrlOverride），
    /// 本地文件 MD5 已与清单一致时不下载；下载的包经 PackCache 缓存并按清单复核。
    /// overrideDirs 非空时只覆盖这些目录下的文件。
    /// </summary>
    public static async Task<(bool ok, string message)> ReplaceComponentsAsync(string relayUrl, string deployDir, string engine,
        Action<string>? log, IReadOnlyList<string>? overrideDirs, string? zipUrlOverride, IReadOnlyList<CategoryCatalog.VariantFile>? filesOverride)
    {
        var root = FindServerRoot(deployDir);
        if (root == "") root = deployDir;
        var family = CategoryCatalog.FamiliesWithVariants().FirstOrDefault(f =>
            string.Equals(f.Name, CategoryCatalog.Normalize(engine), StringComparison.OrdinalIgnoreCase));
        var variant = family?.Variants.Where(v => !string.IsNullOrWhiteSpace(v.ComponentsZip)).OrderByDescending(v => v.Recommended).FirstOrDefault();
        var zip = !string.IsNullOrWhiteSpace(zipUrlOverride) ? zipUrlOverride : variant?.ComponentsZip ?? "";
        if (string.IsNullOrWhiteSpace(zip)) return (false, "引擎「" + engine + "」没有可用的组件包");
        var url = zip.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? zip : relayUrl.TrimEnd('/') + "/" + zip.TrimStart('/');
        var files = filesOverride ?? (variant?.Files.Count > 0 ? variant.Files : CategoryCatalog.FilesForPackUrl(url));

        bool Wanted(string rel) => overrideDirs == null || overrideDirs.Count == 0 ||
            overrideDirs.Any(d => rel.StartsWith(d.TrimEnd('\\', '/') + "/", StringComparison.OrdinalIgnoreCase));
        var wantedFiles = files.Where(f => Wanted(f.Path.Replace('\\', '/'))).ToList();
        if (wantedFiles.Count > 0 && wantedFiles.All(f => Md5Of(Path.Combine(root, f.Path.Replace('\\', '/'))) is var m && m.Equals(f.Md5, StringComparison.OrdinalIgnoreCase)))
            return (true, "本地组件与标准组件一致，无需替换");

        var pack = PackCache.TryGet(url, files);
        string? tmp = null;
        try
        {
            if (pack == null)
            {
                log?.Invoke("正在下载组件包：" + url);
                tmp = Path.Combine(Path.GetTempPath(), "dorrolix_pack_" + Guid.NewGuid().ToString("N")[..8] + ".zip");
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                using (var s = await http.GetStreamAsync(url))
                using (var fs = File.Create(tmp))
                    await s.CopyToAsync(fs);
                PackCache.Put(url, tmp);
                if (files.Count > 0 && PackCache.TryGet(url, files) == null) return (false, "组件包与清单不一致，已放弃替换");
                pack = tmp;
            }
            else log?.Invoke("使用已缓存的组件包");

            int n = 0;
            var rootFull = Path.GetFullPath(root);
            using (var archive = ZipFile.OpenRead(pack))
            {
                foreach (var e in archive.Entries)
                {
                    var rel = e.FullName.Replace('\\', '/');
                    if (rel.EndsWith("/") || !Wanted(rel)) continue;
                    var dest = Path.GetFullPath(Path.Combine(rootFull, rel));
                    if (!IsUnder(dest, rootFull)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    e.ExtractToFile(dest, overwrite: true);
                    n++;
                }
            }
            log?.Invoke($"已替换 {n} 个组件文件");
            return n > 0 ? (true, $"已替换 {n} 个组件文件") : (false, "组件包中没有需要的组件");
        }
        catch (Exception ex) { return (false, "组件替换失败：" + ex.Message); }
        finally { if (tmp != null) try { File.Delete(tmp); } catch { } }
    }

    /// <summary>文件的 MD5；读不到（含不存在）时 ""。</summary>
    internal static string Md5Of(string path)
    {
        try { return EngineSignature.Md5OfFile(path); }
        catch { return ""; }
    }

    // ───────────── MySQL（U2） ─────────────

    private static string? FindDbOpt(string root)
    {
        foreach (var dir in new[] { root }.Concat(Directory.GetDirectories(root)))
        {
            var p = Path.Combine(dir, "DBopt.ini");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>DBopt.ini 里的 MySQL 端口与库名，缺省 3306 / woooldb。</summary>
    public static (int Port, string Db) ReadU2MySqlTarget(string root)
    {
        int port = 3306;
        string db = "woooldb";
        try
        {
            var ini = string.IsNullOrWhiteSpace(root) || !Directory.Exists(root) ? null : FindDbOpt(root);
            if (ini == null) return (port, db);
            foreach (var k in new[] { "Port", "DBPort", "MySqlPort" })
                if (int.TryParse(EngineNetConfig.ReadIniKey(ini, k), out var p) && p > 0 && p < 65536) { port = p; break; }
            foreach (var k in new[] { "DBName", "Database", "DB" })
            {
                var v = EngineNetConfig.ReadIniKey(ini, k);
                if (v != "") { db = v; break; }
            }
        }
        catch { }
        return (port, db);
    }

    private static readonly Dictionary<string, string?> MySqlCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>版本内自带的 mysqld（…\bin\mysqld.exe），结果按版本根缓存。</summary>
    public static string? FindBundledMySql(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return null;
        lock (MySqlCache)
            if (MySqlCache.TryGetValue(root, out var cached)) return cached;
        string? Mysqld(string dir) => Path.GetFileName(dir).Equals("bin", StringComparison.OrdinalIgnoreCase)
            ? new[] { "mysqld.exe", "mysqld-nt.exe" }.Select(n => Path.Combine(dir, n)).FirstOrDefault(File.Exists) : null;
        // 数据目录文件多，跳过
        var bin = SearchDown(root, d => Mysqld(d) != null, d => Path.GetFileName(d).Equals("data", StringComparison.OrdinalIgnoreCase));
        var found = bin == "" ? null : Mysqld(bin);
        lock (MySqlCache) MySqlCache[root] = found;
        return found;
    }

    public static void InvalidateMySqlCache()
    {
        lock (MySqlCache) MySqlCache.Clear();
    }

    /// <summary>本机 MySQL 系统服务名；没有（或非 Windows）时 ""。</summary>
    public static string FindMySqlService()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            foreach (var s in ServiceController.GetServices())
                using (s)
                    if (s.ServiceName.Contains("mysql", StringComparison.OrdinalIgnoreCase)) return s.ServiceName;
        }
        catch { }
        return "";
    }

    /// <summary>启动系统服务并等待其运行（最多 timeoutSeconds 秒）。</summary>
    public static void StartService(string serviceName, int timeoutSeconds)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var sc = new ServiceController(serviceName);
            if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending) sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutSeconds));
        }
        catch { }
    }

    public static bool IsTcpOpen(string host, int port, int timeoutMs)
    {
        try
        {
            using var tcp = new TcpClient();
            return tcp.ConnectAsync(host, port).Wait(timeoutMs) && tcp.Connected;
        }
        catch { return false; }
    }

    // ───────────── Win32 ─────────────

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int pid);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out Rect r);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
}
