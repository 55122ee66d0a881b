/*
 * Keeps the MySQL instance that a U2 server root depends on available before the engine starts.
 * EnsureRunningAsync drives the work. It lists running mysqld processes through WMI and maps each
 * one to a data root with RootOf, then stops an instance whose root belongs elsewhere. If the
 * configured port already answers it returns at once. Otherwise it tries a system MySQL service,
 * used only when no bundled mysqld exists, and then the bundled mysqld, calling EnsureRuntimeAsync
 * to download runtime files when only data is present. Port and database name come from
 * ServerController.ReadU2MySqlTarget, and non-U2 roots are treated as ready without any work.
 */
using System.Diagnostics;
using System.IO;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// U2 引擎依赖的嵌入式 MySQL（由 DBopt.ini 指定库名）。
/// 启动器负责在启动引擎前确保数据库可用：已监听直接复用；否则优先启动服务端包内自带的 MySQL。
/// 同一端口只允许一个实例，且只能有一套数据目录——切换版本时必须先停旧实例。
/// </summary>
internal static class MySqlHelper
{
    /// <summary>描述 U2 的 MySQL 配置（用于日志）。</summary>
    public static string Describe(string serverRoot)
    {
        // Non-U2 roots yield an empty string rather than a description.
        if (!ServerController.IsU2Root(serverRoot)) return "";
        var t = ServerController.ReadU2MySqlTarget(serverRoot);
        var bundled = ServerController.FindBundledMySql(serverRoot);
        if (bundled != null)
        {
            // bundled is the mysqld path, for example X\MySQL\bin\mysqld.exe. Two GetDirectoryName
            // calls give X\MySQL, then data and the database name are appended, giving
            // X\MySQL\data\<db>. The result is only text for the log and is never checked on disk.
            var dataDir = Path.Combine(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(bundled))!, "data"), t.Db);
            return $"MySQL {t.Port} · 数据库 {dataDir}";
        }
        // An empty string means no service was found; the comparison on the next line relies on
        // that.
        var svc = ServerController.FindMySqlService();
        if (svc != "") return $"MySQL {t.Port} · 库 {t.Db} · 使用系统服务 {svc}";
        return $"MySQL {t.Port} · 库 {t.Db} · 未找到 MySQL 程序或服务";
    }

    public static bool IsReady(string serverRoot)
    {
        // Non-U2 roots count as ready, so callers never wait on MySQL for them. For U2 the only
        // test is whether loopback accepts a TCP connection within 800 ms; the database itself is
        // not checked.
        if (!ServerController.IsU2Root(serverRoot)) return true;
        var t = ServerController.ReadU2MySqlTarget(serverRoot);
        return ServerController.IsTcpOpen("127.0.0.1", t.Port, 800);
    }

    /// <summary>
    /// 列出正在运行的 mysqld 进程（不限端口）：PID、命令行与可执行路径。
    /// mysqld 可能从包内，也可能从系统服务启动；统一通过命令行精确识别，避免误杀其他程序的实例。
    /// </summary>
    private static List<(int Pid, string CommandLine, string ExePath)> QueryMySqlProcesses()
    {
        var list = new List<(int Pid, string CommandLine, string ExePath)>();
        try
        {
            // LIKE 'mysqld%' matches any process whose image name starts with mysqld, whether a
            // bundled copy or a service. Command line and executable path are read so RootOf can
            // tell instances apart.
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessId, CommandLine, ExecutablePath FROM Win32_Process WHERE Name LIKE 'mysqld%'");
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                try
                {
                    // A missing ProcessId becomes 0, and such entries are dropped by the pid > 0
                    // test. Each WMI object is disposed in finally even when reading a property
                    // throws.
                    var pid = Convert.ToInt32(obj["ProcessId"] ?? 0);
                    var cmd = obj["CommandLine"]?.ToString() ?? "";
                    var exePath = obj["ExecutablePath"]?.ToString() ?? "";
                    if (pid > 0) list.Add((pid, cmd, exePath));
                }
                finally { obj.Dispose(); }
            }
        }
        catch { }
        // A failed query yields an empty list, and a failure during enumeration returns whatever
        // was collected before it, so callers then see fewer or no mysqld processes.
        return list;
    }

    /// <summary>从 mysqld 的命令行/可执行路径提取数据根目录（datadir 的上一级）。</summary>
    private static string? RootOf(string cmd, string exePath)
    {
        // Sources are tried in order: the datadir option, then defaults-file, then the executable
        // path. For --datadir=D:\V\MySQL\data the value trims to D:\V\MySQL\data, p is D:\V\MySQL
        // and r is D:\V, so the root is two levels above the data directory.
        var i = cmd.IndexOf("datadir=", StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            var v = cmd[(i + "datadir=".Length)..].Trim().Trim('"');
            // A leading '=' left after the key is stripped before the path is parsed.
            if (v.StartsWith("=")) v = v[1..];
            v = v.TrimEnd('\\');
            var p = Path.GetDirectoryName(v);
            var r = p == null ? null : Path.GetDirectoryName(p);
            if (!string.IsNullOrWhiteSpace(r)) return r;
            // When the data path has fewer than two parent levels, such as a drive root, the
            // datadir value itself is returned.
            return v;
        }
        // For --defaults-file=D:\V\MySQL\my.ini, p is D:\V\MySQL and r is D:\V. Unlike the datadir
        // branch, there is no fallback to the raw value.
        i = cmd.IndexOf("defaults-file=", StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            var v = cmd[(i + "defaults-file=".Length)..].Trim().Trim('"');
            if (v.StartsWith("=")) v = v[1..];
            var p = Path.GetDirectoryName(v);
            var r = p == null ? null : Path.GetDirectoryName(p);
            if (!string.IsNullOrWhiteSpace(r)) return r;
        }
        if (!string.IsNullOrWhiteSpace(exePath))
        {
            // For D:\V\MySQL\bin\mysqld.exe, bin is D:\V\MySQL\bin, basedir is D:\V\MySQL and r is
            // D:\V. This is the same level the other two branches reach for a bundled layout.
            var bin = Path.GetDirectoryName(exePath);
            var basedir = bin == null ? null : Path.GetDirectoryName(bin);
            var r = basedir == null ? null : Path.GetDirectoryName(basedir);
            if (!string.IsNullOrWhiteSpace(r)) return r;
        }
        return null;
    }

    /// <summary>
    /// 查询操作系统实际运行的 mysqld（不限端口），返回它所使用的数据根目录（datadir 的上一级）。
    /// 无论它从哪个版本启动、监听什么端口，都能识别出来。
    /// </summary>
    public static string? FindRunningDataRoot()
    {
        // Returns the root of the first process that yields one, in WMI enumeration order, so when
        // several mysqld instances run only one root is reported.
        foreach (var p in QueryMySqlProcesses())
        {
            var r = RootOf(p.CommandLine, p.ExePath);
            if (!string.IsNullOrWhiteSpace(r)) return r!;
        }
        return null;
    }

    /// <summary>停止属于指定数据根目录的所有 mysqld（来自任意版本/服务的实例，不限端口）。返回停止个数。</summary>
    public static int StopForRoot(string serverRoot, Action<string>? log = null)
    {
        // A root that no longer exists on disk stops nothing and returns 0.
        if (string.IsNullOrWhiteSpace(serverRoot) || !Directory.Exists(serverRoot)) return 0;
        var stopped = 0;
        foreach (var p in QueryMySqlProcesses())
        {
            var r = RootOf(p.CommandLine, p.ExePath);
            // IsUnderPath is also true when r equals serverRoot, so instances rooted exactly there
            // are stopped as well.
            if (string.IsNullOrWhiteSpace(r) || !IsUnderPath(r!, serverRoot)) continue;
            try
            {
                using var proc = Process.GetProcessById(p.Pid);
                // Kill ends the process without a MySQL shutdown. The wait is capped at 8 s per
                // process, and the count increases even if the process has not exited by then.
                proc.Kill();
                proc.WaitForExit(8000);
                stopped++;
                log?.Invoke($"已停止 MySQL (PID {p.Pid})");
            }
            catch (Exception ex) { log?.Invoke($"停止 MySQL (PID {p.Pid}) 失败: {ex.Message}"); }
        }
        return stopped;
    }

    /// <summary>
    /// 在服务端备份包内搜索含 woooldb 的 MySQL data 目录，返回该目录（woooldb 的上一级）。
    /// 支持各种包结构：<c>MySQL/data/woooldb</c>、<c>gv1/MySQL/data/woooldb</c>、<c>MySQL/data/data/woooldb</c> 等。
    /// </summary>
    public static string? FindDataDir(string serverRoot)
    {
        // Breadth-first search, so the shallowest woooldb wins. Directories at depths 0 to 4 are
        // listed, so woooldb can sit at most five levels below serverRoot. For example,
        // serverRoot\gv1\MySQL\data\woooldb is four levels down and returns
        // serverRoot\gv1\MySQL\data.
        if (string.IsNullOrWhiteSpace(serverRoot) || !Directory.Exists(serverRoot)) return null;
        try
        {
            var queue = new Queue<(string Dir, int Depth)>();
            queue.Enqueue((serverRoot, 0));
            while (queue.Count > 0)
            {
                var (dir, depth) = queue.Dequeue();
                if (depth >= 5) continue; // 限制深度，避免遍历无关大目录
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    if (Path.GetFileName(sub).Equals("woooldb", StringComparison.OrdinalIgnoreCase))
                        return dir; // woooldb 的直接父目录，即 data 目录
                    queue.Enqueue((sub, depth + 1));
                }
            }
        }
        catch { }
        // Any I/O exception ends the whole search with null, even if a match existed in a branch
        // not yet visited.
        return null;
    }

    /// <summary>
    /// 把版本包内自带的 MySQL 运行文件（mysqld 等）安装到 woooldb 数据所在的 mysql 根目录。
    /// 修复「仅有数据没有运行时」的残缺版本：从服务端下载 u2.zip 中的 MySQL/ 运行部分到版本目录，原有数据库数据保持不变。
    /// </summary>
    public static async Task<bool> EnsureRuntimeAsync(string serverRoot, string baseUrl, Action<string>? log = null)
    {
        // Nothing is downloaded when a bundled mysqld is already found.
        if (ServerController.FindBundledMySql(serverRoot) != null) return true;
        var dataDir = FindDataDir(serverRoot);
        if (dataDir == null) { log?.Invoke("⚠ 版本内未找到 woooldb 数据库目录，无法启动 MySQL"); return false; }

        var name = Path.GetFileName(dataDir);
        // If the directory holding woooldb is named data, its parent becomes the install target,
        // so X\MySQL\data gives X\MySQL. Otherwise that directory itself is the target.
        var mysqlRoot = name.Equals("data", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(dataDir)! : dataDir;

        if (string.IsNullOrWhiteSpace(baseUrl)) { log?.Invoke("⚠ 版本未自带 MySQL，且无法下载组件包（服务器地址为空）"); return false; }

        var url = baseUrl.TrimEnd('/') + "/static/engine-packs/u2.zip";
        // The temp zip has a random 8-hex-character suffix so parallel calls do not collide, and
        // finally deletes it whatever the outcome.
        var tmp = Path.Combine(Path.GetTempPath(), "dorrolix_u2mysql_" + Guid.NewGuid().ToString("N")[..8] + ".zip");
        try
        {
            log?.Invoke("版本未自带 MySQL，正在从组件包获取：" + url);
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var s = await http.GetStreamAsync(url))
            using (var fs = File.Create(tmp))
                await s.CopyToAsync(fs);

            // u2.zip 中 MySQL/ 为运行文件（data/ 已被跳过），只将其解到 mysqlRoot；原有 data 不动。
            var extracted = 0;
            using (var zip = System.IO.Compression.ZipFile.OpenRead(tmp))
            {
                foreach (var e in zip.Entries)
                {
                    // Only entries under MySQL/ are used. The prefix is stripped and separators
                    // become backslashes. The bare MySQL/ entry and everything under data\ are
                    // skipped, so existing database files are never overwritten.
                    if (!e.FullName.StartsWith("MySQL/", StringComparison.OrdinalIgnoreCase)) continue;
                    var rel = e.FullName["MySQL/".Length..].Replace('/', '\\');
                    if (rel.Length == 0 || rel.StartsWith("data\\", StringComparison.OrdinalIgnoreCase)) continue;
                    var dest = Path.GetFullPath(Path.Combine(mysqlRoot, rel));
                    // The fully resolved target must stay inside mysqlRoot; an entry whose
                    // relative path climbs out with .. is skipped.
                    if (!IsUnderPath(dest, mysqlRoot)) continue;
                    // An empty Name marks a directory entry, which only creates the folder.
                    if (e.Name.Length == 0) { Directory.CreateDirectory(dest); continue; }
                    var parent = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                    e.ExtractToFile(dest, overwrite: true);
                    extracted++;
                }
            }
            log?.Invoke($"✅ 已安装 MySQL 运行文件（{extracted} 个）到 {mysqlRoot}");
            // The cache is cleared so the next FindBundledMySql rescans the disk. The return value
            // reports whether a mysqld is now detectable, not merely that the download worked.
            ServerController.InvalidateMySqlCache();
            return ServerController.FindBundledMySql(serverRoot) != null;
        }
        catch (Exception ex)
        {
            log?.Invoke("⚠ 安装 MySQL 运行文件失败: " + ex.Message);
            return false;
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>判断 path 是否位于 root 目录之下（大小写不敏感）。</summary>
    private static bool IsUnderPath(string path, string root)
    {
        try
        {
            // Both sides end with exactly one backslash, so equal paths match while a sibling such
            // as D:\V2 does not count as under D:\V. Paths that cannot be resolved give false.
            var r = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            var p = Path.GetFullPath(path).TrimEnd('\\') + "\\";
            return p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// 启动 U2 所需的 MySQL，目标端口与库名由 DBopt.ini 给出。
    /// 关键：当前版本未通过包内 mysqld 启动的实例一律是「非本版本」（其他版本带来的），
    /// 必须先停止再起本版本的自带 MySQL——避免复用别的版本的库、也避免端口冲突。
    /// </summary>
    public static async Task<bool> EnsureRunningAsync(string serverRoot, Action<string>? log = null)
    {
        if (!ServerController.IsU2Root(serverRoot)) return true;
        var (port, db) = ServerController.ReadU2MySqlTarget(serverRoot);
        log?.Invoke("U2 引擎依赖 MySQL：" + Describe(serverRoot));

        // ① 操作系统中实际运行的 MySQL（不限端口）。运行的数据目录在另一个版本下 → 属于其他版本，先停掉。
        // 这样无论它从哪个版本启动、监听什么端口，都会被识别并停止（含残留/孤立实例）。
        var liveDataRoot = FindRunningDataRoot();
        // The live root counts as this version when either path contains the other; for example,
        // live D:\V and serverRoot D:\V\server match both ways. Only the single root from
        // FindRunningDataRoot is considered.
        var liveIsThis = liveDataRoot != null && (IsUnderPath(liveDataRoot, serverRoot) || IsUnderPath(serverRoot, liveDataRoot));
        if (liveDataRoot != null && !liveIsThis)
        {
            log?.Invoke("检测到其他版本占用的 MySQL（" + liveDataRoot + "），先停止");
            // The stop count is not checked; the port probe below decides what happens next.
            StopForRoot(liveDataRoot, log);
        }

        // ② 目标端口已可连：本版本已在运行 → 直接就绪。
        if (ServerController.IsTcpOpen("127.0.0.1", port, 800))
        {
            log?.Invoke($"✅ MySQL 已就绪 (127.0.0.1:{port}，库 {db})");
            return true;
        }

        // 版本未自带 MySQL 时才使用系统服务 MySQL。
        var svc = ServerController.FindMySqlService();
        // A system service is only started when the version ships no mysqld of its own.
        if (svc != "" && ServerController.FindBundledMySql(serverRoot) == null)
        {
            log?.Invoke("启动 MySQL 服务: " + svc);
            ServerController.StartService(svc, 30);
            // Only one probe follows the service start. If it fails, control falls through to the
            // bundled path and the runtime download.
            if (ServerController.IsTcpOpen("127.0.0.1", port, 800))
            {
                log?.Invoke($"✅ MySQL 服务已就绪 (127.0.0.1:{port}，库 {db})");
                return true;
            }
        }

        // 启动服务端包内自带的 MySQL
        var mysqld = ServerController.FindBundledMySql(serverRoot);
        if (mysqld == null)
        {
            // 备份里只有 MySQL 数据、没有运行时 → 自动从组件包里把 MySQL 运行文件补上并启动
            var baseUrl = SettingsHelper.Load().RelayServerUrl ?? "";
            if (await EnsureRuntimeAsync(serverRoot, baseUrl, log).ConfigureAwait(false))
                mysqld = ServerController.FindBundledMySql(serverRoot);
        }
        if (mysqld == null)
        {
            log?.Invoke($"⚠ 未检测到 MySQL (127.0.0.1:{port})，且版本未自带数据库服务");
            log?.Invoke("  请先启动 MySQL 并确保存在数据库 " + db + "，再启动引擎");
            return false;
        }

        // For X\MySQL\bin\mysqld.exe, baseDir is X\MySQL and the default data directory is
        // X\MySQL\data.
        var baseDir = Path.GetDirectoryName(Path.GetDirectoryName(mysqld)!)!;
        var dataDir = Path.Combine(baseDir, "data");
        if (!Directory.Exists(dataDir))
        {
            // 备份解包后 data 可能落在 MySQL 目录之外（例如与 MySQL 同级）；搜索真实数据目录。
            var found = FindDataDir(serverRoot);
            if (found != null) dataDir = found;
        }
        if (!Directory.Exists(dataDir)) { log?.Invoke("⚠ MySQL 数据目录不存在: " + dataDir); return false; }

        var myIni = Path.Combine(baseDir, "my.ini");
        string defaults;
        // An existing my.ini is used unchanged. Otherwise a generated file is written with
        // forward-slash paths. Datadir and port are also passed on the command line, where MySQL
        // gives them precedence over option-file values.
        if (File.Exists(myIni))
        {
            defaults = myIni;
        }
        else
        {
            defaults = Path.Combine(baseDir, "dorrolix-my.ini");
            try
            {
                File.WriteAllText(defaults,
                    "[mysqld]\r\n" +
                    "basedir=" + baseDir.Replace('\\', '/') + "\r\n" +
                    "datadir=" + dataDir.Replace('\\', '/') + "\r\n" +
                    "port=" + port + "\r\n" +
                    "skip-name-resolve\r\n" +
                    "max_connections=200",
                    System.Text.Encoding.ASCII);
            }
            catch (Exception ex) { log?.Invoke("⚠ 无法写入 MySQL 配置: " + ex.Message); return false; }
        }

        log?.Invoke($"启动自带 MySQL: {Path.GetFileName(mysqld)} (端口 {port})");
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = mysqld,
                Arguments = $"--defaults-file=\"{defaults}\" --datadir=\"{dataDir}\" --port={port}",
                WorkingDirectory = baseDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var proc = Process.Start(psi);
            if (proc == null) return false;

            // 持续抽取输出，避免管道缓冲区满后 mysqld 卡住
            _ = Task.Run(async () => { try { await proc.StandardOutput.ReadToEndAsync(); } catch { } });
            _ = Task.Run(async () => { try { await proc.StandardError.ReadToEndAsync(); } catch { } });

            // Up to 30 rounds, each a 500 ms delay plus a probe of up to 800 ms, so roughly 15 to
            // 39 s at most. The loop stops early if mysqld exits.
            for (var i = 0; i < 30; i++)
            {
                await Task.Delay(500);
                if (ServerController.IsTcpOpen("127.0.0.1", port, 800))
                {
                    log?.Invoke($"✅ MySQL 已启动 (127.0.0.1:{port}，库 {db})");
                    return true;
                }
                if (proc.HasExited) break;
            }
            // The log separates an exit, with its code, from a timeout; on timeout the process is
            // left running.
            log?.Invoke(proc.HasExited ? $"⚠ MySQL 启动失败（退出码 {proc.ExitCode}）" : "⚠ 等待 MySQL 就绪超时");
            return false;
        }
        catch (Exception ex)
        {
            log?.Invoke("⚠ 启动 MySQL 失败: " + ex.Message);
            return false;
        }
    }
}
