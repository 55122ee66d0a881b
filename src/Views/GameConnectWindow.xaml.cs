/*
 * Drives a WPF window that either signs a player in through the view model and then shows the
 * connected game, or, in local test-login mode, prepares a local client and starts its launcher.
 * Both modes share a game panel. Its resolution drop-down is rebuilt for each client version,
 * saved to settings and written into the client's Data\Config.ini before launch. Test mode also
 * keeps a dorrolix.config JSON file in the directory found by ResolveConfigDir: it reads the
 * engine and client version from it and writes user choices back. A cancellable background loop
 * probes the local login gate port every few seconds and recolours a status badge, while the patch
 * and launcher-file installers copy files into the client folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.IO.Path;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views
{
    public partial class GameConnectWindow : Window
    {
        /// <summary>
        /// View model holding login state, folder paths and connection details, plus the login,
        /// launch, relay and logging operations this window calls.
        /// </summary>
        private readonly MainViewModel _vm;
        /// <summary>
        /// True for the local test-login mode; set once in the constructor, it sends almost every
        /// handler down a separate branch.
        /// </summary>
        private readonly bool _isTestLogin;
        /// <summary>
        /// Directory holding dorrolix.config; empty means not yet known, and ResolveConfigDir fills
        /// and keeps it on the first successful lookup.
        /// </summary>
        private string _configDir = "";
        /// <summary>
        /// True while the registration fields are shown; read by UpdateLoginUI and reset to false
        /// by ShowLoginPanel.
        /// </summary>
        private bool _isRegisterMode = false;
        /// <summary>
        /// Set while the code itself changes the client-version combo, so
        /// ClientVer_SelectionChanged neither writes dorrolix.config nor rebuilds the resolutions.
        /// </summary>
        private bool _suppressClientVerEvents;

        // 由 dorrolix.config 预设的引擎/版本（仅引导）。
        private string _configEngine;
        /// <summary>
        /// Client version label from dorrolix.config or from a later user or detected choice;
        /// ClientVer_SelectionChanged compares against it for its hint and then replaces it.
        /// </summary>
        private string _configVer;
        /// <summary>
        /// Cancels the login gate probe loop; replaced on each StartLoginGateMonitor call and
        /// cancelled when the window closes.
        /// </summary>
        private CancellationTokenSource _statusCts;

        // 分辨率候选按客户端版本区分。
        private static readonly (int, int)[] Res18 =
        {
            (800, 600), (1024, 768),
        };
        private static readonly (int, int)[] Res199 =
        {
            (1024, 768), (1280, 720), (1280, 800),
        };
        private static readonly (int, int)[] Res29 =
        {
            (1024, 768), (1280, 720), (1280, 800), (1366, 768), (1440, 900),
            (1600, 900), (1920, 1080), (2560, 1440),
        };
        /// <summary>
        /// Candidate list currently bound to CmbResolution; combo indexes map into this array, so
        /// both must change together, which ApplyResolutionSet does.
        /// </summary>
        private (int, int)[] _resolutions = Res199;

        /// <summary>
        /// Only the 1.8 and 1.999 labels are matched; any other string, including null and the 2.9
        /// label, gets the largest list, Res29.
        /// </summary>
        private static (int, int)[] ResolutionsFor(string client) =>
            client switch
            {
                "传奇世界1.8" => Res18,
                "传奇世界1.999" => Res199,
                _ => Res29,
            };

        /// <summary>
        /// Resolutions are set up before the mode-specific panels because ShowGamePanel in test
        /// mode rebuilds them for the configured client version.
        /// </summary>
        public GameConnectWindow(MainViewModel vm, bool isTestLogin = false, string configDir = null)
        {
            InitializeComponent();
            _vm = vm;
            _isTestLogin = isTestLogin;
            _configDir = configDir ?? "";

            // Starts the pulse animation only after the window has loaded, and only if the
            // storyboard resource exists.
            Loaded += (_, _) =>
            {
                if (TryFindResource("PulseStoryboard") is Storyboard sb)
                    sb.Begin(this);
            };

            // 先按 1.999 的候选初始化分辨率，再读取客户端 Config.ini 中的分辨率。
            InitResolutionOptions();
            // Runs after the saved-setting selection, so a matching ScreenMode/ScreenHeigh pair in
            // the client's Config.ini wins over the saved setting.
            LoadResolutionFromClient();

            // Test mode never shows the login form. It goes straight to the game panel and turns
            // the patch button into a local installer, which the test branch of
            // DownloadPatch_Click handles.
            if (isTestLogin)
            {
                Title = "单机登录";
                TxtTitle.Text = "单机登录";
                ShareCodePanel.Visibility = Visibility.Collapsed;
                BtnDisconnect.Visibility = Visibility.Collapsed;
                // ShowGamePanel's test branch later sets this width to 180, so this value does not
                // last.
                BtnLaunch.Width = 220;
                BtnDownloadPatch.IsEnabled = true;
                BtnDownloadPatch.Content = "📂 安装补丁";
                ShowGamePanel();
                StartLoginGateMonitor();
            }
            else if (_vm.IsLoggedIn)
            {
                ShowGamePanel();
            }
            else
            {
                // Prefills the form from settings; the stored password is restored only when the
                // remember box was ticked at the last successful login.
                var settings = Helpers.SettingsHelper.Load();
                TxtUsername.Text = settings.LastUsername ?? "";
                if (settings.RememberDorrolixPassword)
                {
                    ChkRememberPass.IsChecked = true;
                    TxtPassword.Text = settings.LastDorrolixPassword ?? "";
                }
                else
                {
                    ChkRememberPass.IsChecked = false;
                }
                ShowLoginPanel();
                StartLoginGateMonitor();
            }
        }

        /// <summary>
        /// Cancelling the old source first stops any loop already running before a new one starts.
        /// The loop task is not awaited; it ends on cancellation. Each call also adds another
        /// Closed handler, which cancels whatever source is current when the window closes.
        /// </summary>
        private void StartLoginGateMonitor()
        {
            _statusCts?.Cancel();
            _statusCts = new CancellationTokenSource();
            var ct = _statusCts.Token;
            _ = MonitorLoginGateAsync(ct);
            Closed += (_, _) => _statusCts?.Cancel();
        }

        private async Task MonitorLoginGateAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(3000, ct);
                    if (ct.IsCancellationRequested) break;

                    bool alive = false;
                    try
                    {
                        int lgPort = ServerController.GatePorts(ResolveConfigDir()).lg;
                        using var probe = new TcpClient();
                        var connectTask = probe.ConnectAsync("127.0.0.1", lgPort);
                        // WhenAny returns whichever task ends first. If the 1-second delay wins or
                        // the connect faulted, alive stays false, and the probe client is disposed
                        // when the block ends. A refused connection shows up as a fault or as an
                        // exception caught below; either way alive stays false.
                        if (await Task.WhenAny(connectTask, Task.Delay(1000, ct)) == connectTask &&
                            connectTask.IsCompletedSuccessfully)
                            alive = true;
                    }
                    catch { }

                    // Badge updates are marshalled to the UI thread; both branches set the same
                    // properties and differ only in text and colours.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (alive)
                        {
                            LoginGateStatus.Visibility = Visibility.Visible;
                            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0x4A, 0xCC, 0x5E));
                            StatusText.Text = "LoginGate 已连接";
                            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x4A, 0xCC, 0x5E));
                            LoginGateStatus.Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x2A, 0x18));
                            LoginGateStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x4A, 0x28));
                        }
                        else
                        {
                            LoginGateStatus.Visibility = Visibility.Visible;
                            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
                            StatusText.Text = "LoginGate 未连接";
                            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44));
                            LoginGateStatus.Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x1A, 0x1A));
                            LoginGateStatus.BorderBrush = new SolidColorBrush(Color.FromRgb(0x5A, 0x28, 0x28));
                        }
                    });
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Starts from the 1.999 list without keeping any current choice, so the last entry, 1280 ×
        /// 800, is selected before the saved size is looked up.
        /// </summary>
        private void InitResolutionOptions()
        {
            ApplyResolutionSet(ResolutionsFor("传奇世界1.999"), keepCurrent: false);

            // 按设置里保存的窗口分辨率选中候选项；全屏默认不勾选。
            SelectSavedResolution();
            ChkFullScreen.IsChecked = false;
        }

        /// <summary>
        /// Selects the candidate equal to the saved width and height; if the saved size is not in
        /// the current list, the existing selection stays. Example: a saved 1366×768 with the 1.999
        /// list finds nothing, so 1280×800 remains selected.
        /// </summary>
        private void SelectSavedResolution()
        {
            var s = Helpers.SettingsHelper.Load();
            int idx = Array.FindIndex(_resolutions,
                r => r.Item1 == s.GameScreenWidth && r.Item2 == s.GameScreenHeight);
            if (idx >= 0) CmbResolution.SelectedIndex = idx;
        }

        /// <summary>
        /// Rebinds the combo to a new list while _updatingResolutions stops
        /// Resolution_SelectionChanged from saving. With keepCurrent, the previous size is searched
        /// in the new list; a miss, or keepCurrent false, picks the last and largest entry.
        /// Example: with 1920×1080 chosen, switching to the 1.999 list finds no match, so index 2,
        /// 1280×800, is selected.
        /// </summary>
        private void ApplyResolutionSet((int, int)[] set, bool keepCurrent = true)
        {
            // Read before _resolutions is replaced, because SelectedResolution indexes into the
            // current array.
            var current = keepCurrent ? SelectedResolution() : (0, 0);
            _resolutions = set;
            _updatingResolutions = true;
            try
            {
                CmbResolution.ItemsSource = set.Select(r => $"{r.Item1} × {r.Item2}").ToList();
                int idx = keepCurrent ? Array.FindIndex(set, r => r.Item1 == current.Item1 && r.Item2 == current.Item2) : -1;
                if (idx < 0) idx = set.Length - 1;
                CmbResolution.SelectedIndex = idx;
            }
            finally { _updatingResolutions = false; }
        }

        // 切客户端版本(1.8/1.999/2.9)时,把分辨率下拉换成对应客户端的候选,并把用户之前的选择
        // 放回候选里(没有对应项就退到那个客户端最大的那个),然后保存当前选择。
        private void UpdateResolutionOptions(string client)
        {
            var target = ResolutionsFor(client);
            // Reference comparison on shared static arrays: a version that maps to the list
            // already in use changes nothing and saves nothing.
            if (target == _resolutions) return;
            ApplyResolutionSet(target);
            // Saves the selection explicitly, since the rebinding itself was kept from triggering
            // a save.
            PersistResolution();
        }

        /// <summary>
        /// Patch address for the connected game; empty or whitespace leaves the download button
        /// disabled and makes the normal-mode click do nothing.
        /// </summary>
        private string _patchUrl;

        public void SetPatchUrl(string url)
        {
            _patchUrl = url;
            BtnDownloadPatch.IsEnabled = !string.IsNullOrWhiteSpace(url);
            BtnDownloadPatch.Content = string.IsNullOrWhiteSpace(url) ? "安装补丁" : "⬇ 下载补丁";
        }

        /// <summary>
        /// Test mode copies a patch folder found on disk; normal mode downloads a zip from
        /// _patchUrl and extracts it. Both ask for confirmation, stop running game processes and
        /// overwrite files of the same name in the client Data folder.
        /// </summary>
        private async void DownloadPatch_Click(object sender, RoutedEventArgs e)
        {
            if (_isTestLogin)
            {
                // Server directory search order: the detected server path, then the game folder,
                // then a running engine process whose executable folder contains !Setup.txt.
                string serverDir = _vm.SvDetectedPath;
                if (string.IsNullOrWhiteSpace(serverDir) || !Directory.Exists(serverDir))
                    serverDir = _vm.GameFolderPath;
                if (string.IsNullOrWhiteSpace(serverDir) || !Directory.Exists(serverDir))
                {
                    // Only the first process of each name is checked. Reading its module path may
                    // throw; that is ignored and the next name is tried.
                    foreach (var pn in new[] { "M2Server", "MirServer", "GS", "WolServer", "GameServer",
                        "A.F.T.Engine", "Rainbow", "U2Server", "PiaoYi", "XingHe" })
                    {
                        try
                        {
                            var procs = System.Diagnostics.Process.GetProcessesByName(pn);
                            if (procs.Length > 0)
                            {
                                var engineDir = Path.GetDirectoryName(procs[0].MainModule?.FileName);
                                if (!string.IsNullOrWhiteSpace(engineDir) && File.Exists(Path.Combine(engineDir, "!Setup.txt")))
                                {
                                    // The server root is the parent of the engine folder, or the
                                    // engine folder itself when it has no parent.
                                    serverDir = Path.GetDirectoryName(engineDir) ?? engineDir;
                                    break;
                                }
                            }
                        }
                        catch { }
                    }
                }
                // Only emptiness is checked here; a path that does not exist continues and is
                // stopped by the patch folder check below.
                if (string.IsNullOrWhiteSpace(serverDir))
                {
                    DarkDialog.ShowInfo("未检测到游戏服务端路径，请先在单机部署面板启动引擎。");
                    return;
                }
                string patchData = Path.Combine(serverDir, "补丁", "Data");
                // A missing or empty 补丁\Data folder aborts the install and opens the server
                // directory in Explorer so the user can look for it.
                if (!Directory.Exists(patchData) || Directory.GetFiles(patchData, "*", SearchOption.AllDirectories).Length == 0)
                {
                    DarkDialog.ShowInfo("没有找到补丁，你可以自己在服务端里面找找。");
                    try { Process.Start("explorer.exe", serverDir); } catch { }
                    return;
                }
                if (!DarkDialog.ShowConfirm("补丁安装将会覆盖客户端 Data 目录中的相同文件，可能损坏客户端。是否继续？", "安装补丁"))
                    return;
                // Only the update launcher process is checked in this mode; declining the offer to
                // close it cancels the install and clears the status label.
                var runProc = System.Diagnostics.Process.GetProcessesByName("woool.dat.update");
                if (runProc.Length > 0)
                {
                    if (!DarkDialog.ShowConfirm("检测到游戏（woool.dat.update）正在运行，继续安装前需要先关闭游戏。\n\n是否自动关闭游戏并继续？", "游戏未关闭"))
                    {
                        LblPatchStatus.Text = "";
                        LblPatchStatus.Visibility = Visibility.Collapsed;
                        return;
                    }
                    foreach (var p in runProc)
                        try { p.Kill(); } catch { }
                    // Short wait after killing, so the processes can release their files before
                    // they are overwritten.
                    await Task.Delay(500);
                }
                string testClientData = _vm.PlayerGameFolderPath;
                if (string.IsNullOrWhiteSpace(testClientData) || !Directory.Exists(testClientData))
                {
                    DarkDialog.ShowInfo("请先在系统设置中配置客户端目录。");
                    return;
                }
                // Copies go into the resolved client root's Data folder; if resolving fails, the
                // configured folder itself is used.
                testClientData = Path.Combine(Helpers.ClientPathResolver.Resolve(testClientData) ?? testClientData, "Data");
                if (!Directory.Exists(testClientData)) Directory.CreateDirectory(testClientData);
                int fileCount = Directory.GetFiles(patchData, "*", SearchOption.AllDirectories).Length;
                LblPatchStatus.Visibility = Visibility.Visible;
                LblPatchStatus.Text = $"正在复制补丁... 0 / {fileCount}";
                int done = 0;
                try
                {
                    // Copying runs on a worker thread. Each file keeps its path relative to the
                    // patch folder and overwrites any existing target. Progress is reported
                    // synchronously through the dispatcher. The counter is incremented atomically,
                    // so the failure text can show how many files were copied before an exception
                    // stopped the loop.
                    await Task.Run(() =>
                    {
                        foreach (var srcFile in Directory.GetFiles(patchData, "*", SearchOption.AllDirectories))
                        {
                            var rel = Path.GetRelativePath(patchData, srcFile);
                            var dest = Path.Combine(testClientData, rel);
                            var destDir = Path.GetDirectoryName(dest);
                            if (!string.IsNullOrWhiteSpace(destDir) && !Directory.Exists(destDir))
                                Directory.CreateDirectory(destDir);
                            File.Copy(srcFile, dest, true);
                            int current = Interlocked.Increment(ref done);
                            Dispatcher.Invoke(() => LblPatchStatus.Text = $"正在复制补丁... {current} / {fileCount}");
                        }
                    });
                }
                catch (Exception ex)
                {
                    LblPatchStatus.Text = $"❌ 补丁安装失败（已复制 {done} / {fileCount}）";
                    DarkDialog.ShowWarning($"补丁安装失败: {ex.Message}");
                    return;
                }
                // fileCount was taken before copying, so it reports the files found; with no
                // exception that equals the number copied.
                LblPatchStatus.Text = $"✅ 已经将补丁文件 {fileCount} 个安装完成。";
                return;
            }

            // ===== 正常登录模式 =====
            if (string.IsNullOrWhiteSpace(_patchUrl)) return;

            // Normal mode prefers the player's client folder, then the game folder, and resolves
            // it to the client root before use.
            string folder = _vm.PlayerGameFolderPath;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                folder = _vm.GameFolderPath;
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    DarkDialog.ShowWarning("未配置游戏目录，无法下载补丁");
                    return;
                }
            }
            folder = Helpers.ClientPathResolver.Resolve(folder) ?? folder;

            // 非 http(s) 地址只提示用户手动下载
            if (!_patchUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !_patchUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                DarkDialog.ShowInfo($"补丁地址:\n\n{_patchUrl}\n\n请复制此链接到浏览器下载补丁，解压后覆盖到游戏 Data 目录。");
                return;
            }

            // 确认
            if (!DarkDialog.ShowConfirm("补丁安装将会覆盖客户端 Data 目录中的相同文件，可能损坏客户端。是否继续？", "安装补丁"))
                return;

            // 关闭正在运行的游戏进程
            foreach (var pn in new[] { "woool.dat", "woool.dat.update" })
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(pn))
                        try { p.Kill(); } catch { }
                }
                catch { }
            }
            await Task.Delay(400);

            // Data is created when missing so the extraction below has a target.
            string clientData = Path.Combine(folder, "Data");
            if (!Directory.Exists(clientData))
                Directory.CreateDirectory(clientData);

            BtnDownloadPatch.IsEnabled = false;
            BtnDownloadPatch.Content = "下载中...";

            try
            {
                // The download is held fully in memory and written as 补丁.zip in the client root,
                // replacing any earlier file of that name; the request may take up to five
                // minutes.
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMinutes(5);
                    var patchBytes = await client.GetByteArrayAsync(_patchUrl);
                    File.WriteAllBytes(Path.Combine(folder, "补丁.zip"), patchBytes);
                }

                BtnDownloadPatch.Content = "解压中...";
                System.IO.Compression.ZipFile.ExtractToDirectory(
                    Path.Combine(folder, "补丁.zip"), clientData, true);

                // 统计 Data 目录中的文件数（不计登录器文件）。
                var copied = Directory.GetFiles(clientData, "*", SearchOption.AllDirectories)
                    .Where(f => !IsExcludedPatchFile(Path.GetFileName(f))).ToArray();
                // The count covers every file now under Data except the two launcher names, not
                // only the files that came from the archive.
                LblPatchStatus.Visibility = Visibility.Visible;
                LblPatchStatus.Text = $"✅ 补丁安装完成，共 {copied.Length} 个文件。";

                BtnDownloadPatch.Content = "✅ 补丁已安装";
            }
            catch (Exception ex)
            {
                // On any failure the button gets a download label; finally re-enables the button
                // whether the install worked or not.
                BtnDownloadPatch.Content = "⬇ 下载游戏补丁";
                DarkDialog.ShowWarning($"补丁下载失败: {ex.Message}");
            }
            finally
            {
                BtnDownloadPatch.IsEnabled = true;
            }
        }

        // woool.dat 和 woool.dat.update 是登录器文件，补丁统计时不计入。
        private static bool IsExcludedPatchFile(string fileName) =>
            string.Equals(fileName, "woool.dat", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "woool.dat.update", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Source folder of the bundled launcher files found by TryShowCustomLauncher; while null,
        /// GameLauncher_Click returns at once.
        /// </summary>
        private string _customLauncherDir;
        /// <summary>
        /// First .exe at the top of that folder, or null when there is none; used to start the
        /// installed copy.
        /// </summary>
        private string _customLauncherExe;

        /// <summary>
        /// Candidates are the 单机登录器 folder under the config directory, then the same folder under
        /// every DORROLIX_* directory in the deploy root on the configured drive, D when unset. The
        /// first existing candidate wins even without an .exe. The launcher button is enabled only
        /// when one is found. Example: drive E gives E:\DORROLIX\DORROLIX_*\单机登录器.
        /// </summary>
        private void TryShowCustomLauncher()
        {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(_configDir))
                candidates.Add(Path.Combine(_configDir, "单机登录器"));
            var setup = Helpers.SettingsHelper.Load();
            string deployBase = (setup.DeployDrive ?? "D") + @":\DORROLIX";
            if (Directory.Exists(deployBase))
                candidates.AddRange(Directory.GetDirectories(deployBase, "DORROLIX_*").Select(d => Path.Combine(d, "单机登录器")));
            foreach (var dir in candidates)
            {
                if (!Directory.Exists(dir)) continue;
                var exes = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                _customLauncherDir = dir;
                _customLauncherExe = exes.Length > 0 ? exes[0] : null;
                BtnGameLauncher.IsEnabled = true;
                BtnGameLauncher.ToolTip = $"源目录: {dir}";
                return;
            }
        }

        /// <summary>
        /// Installs the bundled launcher files into the client root when any is missing or differs,
        /// then offers to start the installed launcher.
        /// </summary>
        private async void GameLauncher_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_customLauncherDir) || !Directory.Exists(_customLauncherDir))
                return;

            string folder = _vm.PlayerGameFolderPath;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                folder = _vm.GameFolderPath;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                DarkDialog.ShowWarning("请先在设置中配置游戏客户端目录");
                return;
            }
            folder = Helpers.ClientPathResolver.Resolve(folder) ?? folder;

            // Files are compared only by existence and byte length. The first mismatch stops the
            // check, and then every source file is copied again, not only the ones that differ.
            var srcFiles = Directory.GetFiles(_customLauncherDir, "*", SearchOption.AllDirectories);
            bool allMatch = true;
            foreach (var src in srcFiles)
            {
                var rel = Path.GetRelativePath(_customLauncherDir, src);
                var dst = Path.Combine(folder, rel);
                if (!File.Exists(dst))
                {
                    allMatch = false;
                    break;
                }
                if (new FileInfo(src).Length != new FileInfo(dst).Length)
                {
                    allMatch = false;
                    break;
                }
            }

            if (!allMatch)
            {
                var progress = new ProgressDialog("安装登录器文件") { Owner = this };
                progress.Show();
                // The whole window is disabled during the copy; finally re-enables it, and also
                // runs on the early return from the catch.
                IsEnabled = false;
                int copied = 0;
                try
                {
                    copied = await Task.Run(() =>
                    {
                        int c = 0;
                        foreach (var src in srcFiles)
                        {
                            var rel = Path.GetRelativePath(_customLauncherDir, src);
                            var dst = Path.Combine(folder, rel);
                            var dir = Path.GetDirectoryName(dst);
                            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                                Directory.CreateDirectory(dir);
                            File.Copy(src, dst, true);
                            // Progress is posted only every fifth file and asynchronously, so the
                            // status text can lag behind the copy.
                            if (++c % 5 == 0)
                                Dispatcher.BeginInvoke(new Action(() =>
                                    progress.SetStatus($"已复制 {c}/{srcFiles.Length}: {Path.GetFileName(src)}")));
                        }
                        return c;
                    });
                    progress.Finish($"✅ 已安装 {copied} 个文件");
                    await Task.Delay(400);
                    progress.Close();
                }
                catch (Exception ex)
                {
                    progress.Close();
                    DarkDialog.ShowWarning($"登录器文件安装失败: {ex.Message}");
                    return;
                }
                finally { IsEnabled = true; }
                DarkDialog.ShowInfo($"已安装 {copied} 个文件到客户端目录。");
            }

            // Also reached when nothing needed copying. The installed executable is the source
            // .exe's relative path under the client root. If it is missing or fails to start,
            // Explorer opens the client folder instead.
            if (DarkDialog.ShowConfirm("登录器文件已就绪，是否打开客户端目录下的登录器？", "登录器就绪"))
            {
                if (!string.IsNullOrWhiteSpace(_customLauncherExe))
                {
                    var instExe = Path.Combine(folder, Path.GetRelativePath(_customLauncherDir, _customLauncherExe));
                    if (File.Exists(instExe))
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(instExe)
                            { WorkingDirectory = Path.GetDirectoryName(instExe) ?? folder, UseShellExecute = true });
                            return;
                        }
                        catch { }
                    }
                }
                try { Process.Start("explorer.exe", folder); } catch { }
            }
        }

        /// <summary>
        /// Reads the size from the first candidate folder whose Data\Config.ini exists, decoded as
        /// GBK. ScreenMode holds the width and ScreenHeigh the height, as ApplyResolutionToClient
        /// writes them. Example: ScreenMode=1280 and ScreenHeigh=720 with the 1.999 list select
        /// index 1. Unparsable values become 0 and match nothing. Once a file is found, later
        /// folders are not read, and any exception leaves the selection unchanged.
        /// </summary>
        private void LoadResolutionFromClient()
        {
            try
            {
                // 优先玩家指定的客户端目录，其次游戏目录
                var candidates = new[] { _vm.PlayerGameFolderPath, _vm.GameFolderPath };
                foreach (var folder in candidates)
                {
                    if (string.IsNullOrWhiteSpace(folder)) continue;
                    var iniPath = Path.Combine(Helpers.ClientPathResolver.Resolve(folder) ?? folder, "Data", "Config.ini");
                    if (!File.Exists(iniPath)) continue;

                    var encoding = Encoding.GetEncoding("GBK");
                    int screenMode = 0, screenHeigh = 0;
                    foreach (var line in File.ReadAllLines(iniPath, encoding))
                    {
                        var trimmed = line.Trim();
                        if (trimmed.StartsWith("ScreenMode=", StringComparison.OrdinalIgnoreCase))
                            int.TryParse(trimmed["ScreenMode=".Length..], out screenMode);
                        else if (trimmed.StartsWith("ScreenHeigh=", StringComparison.OrdinalIgnoreCase))
                            int.TryParse(trimmed["ScreenHeigh=".Length..], out screenHeigh);
                    }

                    int idx = Array.FindIndex(_resolutions, r => r.Item1 == screenMode && r.Item2 == screenHeigh);
                    if (idx >= 0) CmbResolution.SelectedIndex = idx;
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// True while ApplyResolutionSet rebinds the combo, so the SelectionChanged events that
        /// causes do not save.
        /// </summary>
        private bool _updatingResolutions;

        // 当前下拉框选中的分辨率；索引无效时取最后一项。
        private (int width, int height) SelectedResolution()
        {
            int idx = CmbResolution.SelectedIndex;
            // Example: index -1 during rebinding returns the last entry, 1280×800 for the 1.999
            // list.
            return (idx >= 0 && idx < _resolutions.Length) ? _resolutions[idx] : _resolutions[^1];
        }

        private void Resolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingResolutions) return;                 // 程序自己换候选项时不保存
            PersistResolution();
        }

        /// <summary>
        /// The full-screen box saves at once, together with the current resolution.
        /// </summary>
        private void FullScreen_Click(object sender, RoutedEventArgs e) => PersistResolution();

        // 把当前分辨率和全屏选择写进设置；窗口加载完成前不保存。
        private void PersistResolution()
        {
            // Selections made by the constructor, including ShowGamePanel run from it, happen
            // before Loaded, so this guard keeps them from overwriting settings.
            if (!IsLoaded) return;
            var (width, height) = SelectedResolution();
            var s = Helpers.SettingsHelper.Load();
            s.GameScreenWidth = width;
            s.GameScreenHeight = height;
            s.GameFullScreen = ChkFullScreen.IsChecked == true;
            Helpers.SettingsHelper.Save();
        }

        // 更新 Config.ini 中的 ScreenMode / ScreenHeigh / FullScreen，缺少的项追加到末尾；文件按 GBK 读写。
        public static void ApplyResolutionToClient(string clientFolder, int width, int height, bool fullScreen)
        {
            // A missing Config.ini is first created with only a [Config] header, so the keys below
            // are then appended under it. Existing keys are replaced in place, matched
            // case-insensitively after trimming, and FullScreen is written as Yes or No. Any
            // failure is swallowed, so the caller carries on.
            try
            {
                var iniPath = Path.Combine(clientFolder, "Data", "Config.ini");
                if (!File.Exists(iniPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(iniPath)!);
                    File.WriteAllText(iniPath, "[Config]\r\n", Encoding.GetEncoding("GBK"));
                }
                var encoding = Encoding.GetEncoding("GBK");
                var lines = File.ReadAllLines(iniPath, encoding).ToList();
                bool w = false, h = false, f = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    var trimmed = lines[i].Trim();
                    if (trimmed.StartsWith("ScreenMode=", StringComparison.OrdinalIgnoreCase))
                    { lines[i] = "ScreenMode=" + width; w = true; }
                    else if (trimmed.StartsWith("ScreenHeigh=", StringComparison.OrdinalIgnoreCase))
                    { lines[i] = "ScreenHeigh=" + height; h = true; }
                    else if (trimmed.StartsWith("FullScreen=", StringComparison.OrdinalIgnoreCase))
                    { lines[i] = "FullScreen=" + (fullScreen ? "Yes" : "No"); f = true; }
                }
                // Missing keys go at the end of the file, inside whatever section comes last.
                if (!w) lines.Add("ScreenMode=" + width);
                if (!h) lines.Add("ScreenHeigh=" + height);
                if (!f) lines.Add("FullScreen=" + (fullScreen ? "Yes" : "No"));
                File.WriteAllLines(iniPath, lines, encoding);
            }
            catch { }
        }

        /// <summary>
        /// Does nothing for an empty or missing folder; otherwise writes the combo's size and the
        /// full-screen box state.
        /// </summary>
        private void ApplySelectedResolution(string clientFolder)
        {
            if (string.IsNullOrWhiteSpace(clientFolder) || !Directory.Exists(clientFolder)) return;
            var (width, height) = SelectedResolution();
            ApplyResolutionToClient(clientFolder, width, height,
                ChkFullScreen.IsChecked == true);
        }

        /// <summary>
        /// Always returns to plain login mode, never registration.
        /// </summary>
        private void ShowLoginPanel()
        {
            LoginPanel.Visibility = Visibility.Visible;
            GamePanel.Visibility = Visibility.Collapsed;
            _isRegisterMode = false;
            UpdateLoginUI();
        }

        /// <summary>
        /// Test mode forces a connected state and sets up the engine and version pickers; after
        /// that, the connected or idle texts are filled in for both modes.
        /// </summary>
        private void ShowGamePanel()
        {
            LoginPanel.Visibility = Visibility.Collapsed;
            GamePanel.Visibility = Visibility.Visible;

            // 通用：取到当前连接上下文
            bool isConnected = _vm.IsConnected;
            string gameName = _vm.ConnectedGameName;
            string announcement = _vm.ConnectedAnnouncement;

            // 单机登录模式：先覆盖上面的连接上下文，再显示单机专用控件
            if (_isTestLogin)
            {
                isConnected = true;
                gameName = "传奇世界";
                announcement = _vm.Announcement;
                ShareCodePanel.Visibility = Visibility.Collapsed;
                BtnDisconnect.Visibility = Visibility.Collapsed;
                // 单机模式下不需要公告展开
                AnnouncePanel.Visibility = Visibility.Collapsed;
                BtnLaunch.Width = 180;

                NoticeBanner.Visibility = Visibility.Visible;

                BtnGameRegister.Visibility = Visibility.Visible;
                BtnGameForgot.Visibility = Visibility.Visible;

                EnginePanel.Visibility = Visibility.Visible;
                VerPanel.Visibility = Visibility.Visible;
                // The engine list comes from CategoryCatalog; the version labels are the same
                // strings ResolutionsFor and LaunchLocalGame match on.
                CmbEngine.ItemsSource = CategoryCatalog.Engines.ToArray();
                CmbClientVer.ItemsSource = new[] { "传奇世界2.9", "传奇世界1.999", "传奇世界1.8" };

                // Creates an empty dorrolix.config if none exists, so later read-modify-write
                // calls have a file.
                EnsureDorrolixConfig();

                // The stored engine is a canonical name and is turned into a display name here;
                // client_version is used as stored.
                var cfg = ReadDorrolixConfig();
                if (cfg != null)
                {
                    if (cfg.TryGetValue("engine", out var eng) && !string.IsNullOrWhiteSpace(eng))
                        _configEngine = EngineProfile.ToDisplayName(eng);
                    if (cfg.TryGetValue("client_version", out var ver) && !string.IsNullOrWhiteSpace(ver))
                        _configVer = ver;
                }

                // 引擎识别:服务端目录指纹识别出已知引擎时,覆盖 dorrolix.config 的引擎值。
                var fingerprint = Helpers.EngineIdentifier.IdentifyFromDir(ResolveConfigDir());
                if (!string.IsNullOrWhiteSpace(fingerprint) &&
                    CmbEngine.ItemsSource is string[] knownEngines &&
                    knownEngines.Contains(fingerprint))
                    _configEngine = fingerprint;

                // With no identified or recorded engine, the default display name is selected;
                // Engine_SelectionChanged ignores that selection before the window has loaded.
                CmbEngine.SelectedItem = _configEngine ?? "星河";
                // Suppression stops ClientVer_SelectionChanged from writing the version back to
                // dorrolix.config or rebuilding resolutions while the stored value is applied.
                _suppressClientVerEvents = true;
                try
                {
                    CmbClientVer.SelectedItem = _configVer ?? "传奇世界1.999";
                    UpdateResolutionOptions(CmbClientVer.SelectedItem?.ToString());
                    // 构造时只在 1.999 的候选里找过保存的分辨率；换成该客户端的候选后再按设置和 Config.ini 选回。
                    SelectSavedResolution();
                    LoadResolutionFromClient();
                }
                finally { _suppressClientVerEvents = false; }

                // An identified or recorded engine locks the combo, so the user cannot pick
                // another.
                if (!string.IsNullOrWhiteSpace(_configEngine))
                {
                    CmbEngine.IsEnabled = false;
                    CmbEngine.ToolTip = $"引擎已自动识别为「{_configEngine}」，不可更改";
                }

                TryShowCustomLauncher();
            }

            if (isConnected)
            {
                // 游戏名为空时在游戏列表里用 ID 查回去
                if (string.IsNullOrWhiteSpace(gameName) && !string.IsNullOrWhiteSpace(_vm.CurrentGameId))
                {
                    // Only when connected with an empty game name: the name and, when present, the
                    // announcement come from the public game list entry with the same ID.
                    var live = _vm.PublicGames.FirstOrDefault(g => g.GameID == _vm.CurrentGameId);
                    if (live != null)
                    {
                        gameName = live.GameName;
                        announcement = live.Announcement ?? announcement;
                    }
                }

                TxtGameName.Text = string.IsNullOrWhiteSpace(gameName) ? (_vm.CurrentGameId ?? "-") : gameName;
                // In test mode the server name falls back to 本地服务器, which LaunchLocalGame later
                // treats as having no name when filling game.ini.
                TxtServerName.Text = _isTestLogin
                    ? (!string.IsNullOrWhiteSpace(_vm.ServerName) ? _vm.ServerName : "本地服务器")
                    : "远程服务器";
                TxtAnnounce.Text = !string.IsNullOrWhiteSpace(announcement) ? announcement : "暂无公告";
                TxtShareCode.Text = _vm.CurrentGameId ?? "****";
                // The patch URL and the share code panel apply only outside test mode.
                if (!_isTestLogin) SetPatchUrl(_vm.ConnectedPatchUrl);
                if (!_isTestLogin) ShareCodePanel.Visibility = Visibility.Visible;
                BtnLaunch.Visibility = Visibility.Visible;
                BtnDisconnect.Content = "断开连接";
            }
            else
            {
                // When not connected, launching is hidden and the disconnect button only closes
                // the window.
                TxtServerName.Text = "未连接";
                TxtGameName.Text = "未连接游戏";
                TxtAnnounce.Text = "请在大厅选择游戏或输入分享码连接";
                ShareCodePanel.Visibility = Visibility.Collapsed;
                BtnLaunch.Visibility = Visibility.Collapsed;
                BtnDisconnect.Content = "关闭";
            }

            // Runs in both modes and replaces the title text set in the constructor's test branch.
            TxtTitle.Text = "DORROLIX 游戏登录器 - " + _vm.Username;
        }

        /// <summary>
        /// Switches the form between login and register layouts and resizes the window to fit.
        /// </summary>
        private void UpdateLoginUI()
        {
            if (_isRegisterMode)
            {
                LoginTitle.Text = "账号注册";
                BtnLogin.Visibility = Visibility.Collapsed;
                BtnRegister.Visibility = Visibility.Visible;
                RegisterFields.Visibility = Visibility.Visible;
                TxtToggle.Text = "已有账号？登录";
                Height = 680;
            }
            else
            {
                LoginTitle.Text = "账号登录";
                BtnLogin.Visibility = Visibility.Visible;
                BtnRegister.Visibility = Visibility.Collapsed;
                RegisterFields.Visibility = Visibility.Collapsed;
                TxtToggle.Text = "没有账号？注册";
                Height = 420;
            }
        }

        // ===== dorrolix.config 辅助 =====

        // 优先使用构造函数传入的 _configDir；为空时依次取检测到的服务端目录、游戏目录、
        // 玩家客户端目录，并记下结果。
        private string ResolveConfigDir()
        {
            if (!string.IsNullOrWhiteSpace(_configDir)) return _configDir;
            var sv = _vm.SvDetectedPath;
            // Assigning in the return caches the first existing directory, so later calls return
            // it even if the view model paths change; when none exists, the empty value is
            // returned and nothing is cached.
            if (!string.IsNullOrWhiteSpace(sv) && Directory.Exists(sv)) return _configDir = sv;
            if (!string.IsNullOrWhiteSpace(_vm.GameFolderPath) && Directory.Exists(_vm.GameFolderPath))
                return _configDir = _vm.GameFolderPath;
            if (!string.IsNullOrWhiteSpace(_vm.PlayerGameFolderPath) && Directory.Exists(_vm.PlayerGameFolderPath))
                return _configDir = _vm.PlayerGameFolderPath;
            return _configDir;
        }

        /// <summary>
        /// Returns null when there is no directory, no file, or JSON that is not a flat
        /// string-to-string object; callers then start from a new dictionary.
        /// </summary>
        private Dictionary<string, string> ReadDorrolixConfig()
        {
            string dir = ResolveConfigDir();
            if (string.IsNullOrWhiteSpace(dir)) return null;
            var path = Path.Combine(dir, "dorrolix.config");
            if (!File.Exists(path)) return null;
            try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)); }
            catch { return null; }
        }

        /// <summary>
        /// Serialises the whole dictionary as indented UTF-8 JSON and replaces the file. Callers
        /// therefore read, change one key and write back, so the other keys survive. Write errors
        /// are ignored.
        /// </summary>
        private void WriteDorrolixConfig(Dictionary<string, string> cfg)
        {
            string dir = ResolveConfigDir();
            if (string.IsNullOrWhiteSpace(dir)) return;
            var path = Path.Combine(dir, "dorrolix.config");
            try { File.WriteAllText(path, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8); }
            catch { }
        }

        // 按需生成 dorrolix.config 配置文件(空配置)。
        private void EnsureDorrolixConfig()
        {
            string dir = ResolveConfigDir();
            if (string.IsNullOrWhiteSpace(dir)) return;
            var cfgPath = Path.Combine(dir, "dorrolix.config");
            if (!File.Exists(cfgPath)) WriteDorrolixConfig(new());
        }

        /// <summary>
        /// From the password-recovery title it always goes back to the login layout; otherwise it
        /// flips between login and register.
        /// </summary>
        private void ToggleMode_Click(object sender, MouseButtonEventArgs e)
        {
            if (LoginTitle.Text == "找回密码")
            {
                _isRegisterMode = false;
                ShowLoginPanel();
                return;
            }
            _isRegisterMode = !_isRegisterMode;
            UpdateLoginUI();
        }

        /// <summary>
        /// Input is trimmed before the checks. On success the username is always saved, and the
        /// password only when remember is ticked; otherwise the stored password is cleared. The
        /// button stays disabled until the call ends.
        /// </summary>
        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            var user = TxtUsername.Text?.Trim();
            var pass = TxtPassword.Text?.Trim();

            if (string.IsNullOrWhiteSpace(user)) { DarkDialog.ShowWarning("请输入用户名"); return; }
            if (string.IsNullOrWhiteSpace(pass)) { DarkDialog.ShowWarning("请输入密码"); return; }

            BtnLogin.IsEnabled = false;
            try
            {
                var (result, err) = await _vm.LoginUser(user, pass);

                if (result != null)
                {
                    var settings = Helpers.SettingsHelper.Load();
                    settings.LastUsername = user;
                    settings.RememberDorrolixPassword = ChkRememberPass.IsChecked == true;
                    settings.LastDorrolixPassword = settings.RememberDorrolixPassword ? pass : "";
                    Helpers.SettingsHelper.Save();
                    ShowGamePanel();
                }
                else
                {
                    DarkDialog.ShowWarning(err ?? "登录失败");
                }
            }
            catch (Exception ex)
            {
                DarkDialog.ShowWarning("登录错误: " + ex.Message);
            }
            finally
            {
                BtnLogin.IsEnabled = true;
            }
        }

        /// <summary>
        /// Requires matching trimmed passwords. The name and birth date are fixed, and the question
        /// and answer pairs come from AccountWindow.RandomToken; after success they are kept on the
        /// view model.
        /// </summary>
        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            var user = TxtUsername.Text?.Trim();
            var pass = TxtPassword.Text?.Trim();
            var pass2 = TxtPasswordConfirm.Text?.Trim();

            if (string.IsNullOrWhiteSpace(user)) { DarkDialog.ShowWarning("请输入用户名"); return; }
            if (string.IsNullOrWhiteSpace(pass)) { DarkDialog.ShowWarning("请输入密码"); return; }
            if (pass != pass2) { DarkDialog.ShowWarning("两次输入的密码不一致"); return; }

            // 名字和出生日期使用固定默认值；密保问题与答案随机生成，外人无从得知。
            BtnRegister.IsEnabled = false;
            try
            {
                var (q1, a1, q2, a2) = (AccountWindow.RandomToken(), AccountWindow.RandomToken(), AccountWindow.RandomToken(), AccountWindow.RandomToken());
                var (result, err) = await _vm.RegisterUser(user, pass,
                    "玩家", q1, a1, q2, a2, "1980/01/01");

                if (result != null)
                {
                    // 记下注册时填写的名字/密保/出生日期
                    _vm.RegRealName = "玩家";
                    _vm.RegQuestion1 = q1; _vm.RegAnswer1 = a1;
                    _vm.RegQuestion2 = q2; _vm.RegAnswer2 = a2;
                    _vm.RegBirthDate = "1980/01/01";
                    ShowGamePanel();
                }
                else
                {
                    DarkDialog.ShowWarning(err ?? "注册失败");
                }
            }
            catch (Exception ex)
            {
                DarkDialog.ShowWarning("注册错误: " + ex.Message);
            }
            finally
            {
                BtnRegister.IsEnabled = true;
            }
        }

        /// <summary>
        /// DragMove is called only while the left button is pressed, since WPF throws when it is
        /// called otherwise.
        /// </summary>
        private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Test mode closes without asking. Otherwise, confirming disconnects and closes, and
        /// declining only hides the window, so Closed is not raised.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (_isTestLogin) { Close(); return; }
            if (DarkDialog.ShowConfirm("关闭窗口将断开游戏连接，确定吗？"))
            {
                _vm.DisconnectClient("Close_Click");
                Close();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Disconnects at once, without confirmation, and closes.
        /// </summary>
        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            _vm.DisconnectClient("Disconnect_Click");
            Close();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        // 目录能解析出有效的游戏客户端时返回 true。
        private static bool HasClient(string dir)
        {
            return Helpers.ClientPathResolver.Resolve(dir) != null;
        }

        /// <summary>
        /// Test mode hands off to LaunchLocalGame. Normal mode needs a player client folder and
        /// offers a folder picker that saves the choice; cancelling either prompt aborts.
        /// </summary>
        private void LaunchGame_Click(object sender, RoutedEventArgs e)
        {
            if (_isTestLogin)
            {
                LaunchLocalGame();
                return;
            }

            string folder = _vm.PlayerGameFolderPath;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                if (DarkDialog.ShowConfirm("未找到传奇世界客户端路径，是否现在设置？"))
                {
                    var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "选择传奇世界客户端目录" };
                    if (dlg.ShowDialog() == true)
                    {
                        _vm.PlayerGameFolderPath = dlg.FolderName;
                        var settings = Helpers.SettingsHelper.Load();
                        settings.PlayerGameFolderPath = dlg.FolderName;
                        Helpers.SettingsHelper.Save();
                    }
                    else return;
                }
                else return;
            }

            // 启动游戏前将全屏/窗口尺寸写入客户端 Config.ini
            // （若 Config.ini 中不存在相关项则添加；不会删除其他配置）
            ApplySelectedResolution(Helpers.ClientPathResolver.Resolve(_vm.PlayerGameFolderPath) ?? _vm.PlayerGameFolderPath);

            _vm.LaunchGameCommand.Execute(null);
        }

        // 单机登录：在候选目录中找到可用的客户端，改写 game.ini 指向本机后启动登录器。
        private async void LaunchLocalGame()
        {
            // 候选客户端目录：先取当前选择版本对应的客户端目录，再取通用客户端目录和游戏目录。
            var dirs = new List<(string Label, string Path)>();
            if (_isTestLogin)
            {
                // The version-specific folder comes first: the 1.999 and 1.8 labels pick their own
                // folders, and anything else, including an empty selection, picks
                // PlayerGameFolder28.
                var selected = (CmbClientVer.SelectedItem)?.ToString() ?? "";
                dirs.Add((selected, selected switch
                {
                    "传奇世界1.999" => _vm.PlayerGameFolder199,
                    "传奇世界1.8" => _vm.PlayerGameFolder18,
                    _ => _vm.PlayerGameFolder28,
                }));
            }
            dirs.Add(("通用客户端目录", _vm.PlayerGameFolderPath));
            dirs.Add(("游戏目录", _vm.GameFolderPath));

            // 取第一个能解析为有效客户端的目录。
            string gameFolder = null, pickedLabel = null, pickedRaw = null;
            // The first candidate that ClientPathResolver accepts wins; null or unresolvable
            // entries are skipped.
            foreach (var (label, raw) in dirs)
            {
                var resolved = Helpers.ClientPathResolver.Resolve(raw);
                if (resolved == null) continue;
                gameFolder = resolved; pickedLabel = label; pickedRaw = raw;
                break;
            }

            // 服务端目录的 dorrolix.config 里记录的 client_dir（可为相对路径）能解析时优先使用。
            var detectedPath = _vm.SvDetectedPath;
            if (!string.IsNullOrWhiteSpace(detectedPath))
            {
                var configPath = Path.Combine(detectedPath, "dorrolix.config");
                if (File.Exists(configPath))
                {
                    try
                    {
                        var cfg = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(configPath));
                        if (cfg != null && cfg.TryGetValue("client_dir", out var cd) && !string.IsNullOrWhiteSpace(cd))
                        {
                            // Example: client_dir "client" with server path D:\srv becomes
                            // D:\srv\client, while a UNC path or a path with a drive letter is
                            // kept as is. A resolvable client_dir replaces any folder chosen
                            // above; unreadable JSON is ignored.
                            var cdFull = cd.StartsWith("\\\\") || (cd.Length >= 2 && cd[1] == ':') ? cd : Path.Combine(detectedPath, cd);
                            var resolved = Helpers.ClientPathResolver.Resolve(cdFull);
                            if (resolved != null) { gameFolder = resolved; pickedLabel = "版本附带客户端"; pickedRaw = cdFull; }
                        }
                    }
                    catch { }
                }
            }

            if (string.IsNullOrWhiteSpace(gameFolder))
            {
                // The message lists only the non-empty candidates from the list above; the
                // client_dir entry is not among them.
                var tried = dirs.Where(d => !string.IsNullOrWhiteSpace(d.Path)).Select(d => $"· {d.Label}: {d.Path}").ToList();
                DarkDialog.ShowWarning(
                    "没有找到可启动的游戏客户端。\n\n" +
                    "单机登陆需要选择**客户端目录**（其 Data 文件夹下要有 woool.dat；\n" +
                    "若客户端包在 woool 子文件夹里，选它的上一级也可以）。\n\n" +
                    (tried.Count > 0 ? $"已尝试：\n{string.Join("\n", tried)}\n\n" : "") +
                    "请到 ☰ → 设置 → 路径设置 中选择正确的客户端目录。",
                    "客户端路径不正确");
                return;
            }
            // The source is logged only when resolving changed the path, compared
            // case-insensitively.
            _vm.Log($"[单机登陆] 客户端目录: {gameFolder}" +
                    (pickedRaw != null && !string.Equals(gameFolder, pickedRaw, StringComparison.OrdinalIgnoreCase)
                        ? $"（来自 {pickedLabel}: {pickedRaw}）" : ""));

            // 以客户端实际检测到的版本为准：与下拉框不一致时切换过去并记入 dorrolix.config。
            var detected = Helpers.ClientPathResolver.DetectVersion(gameFolder);
            // When the client's own version differs from the combo, the combo is switched with
            // events suppressed. The work ClientVer_SelectionChanged would do is then done here:
            // remember the version, rebuild the resolutions, show the hint and store
            // client_version.
            if (detected != null)
            {
                if (!string.Equals(CmbClientVer.SelectedItem?.ToString(), detected, StringComparison.Ordinal))
                {
                    _suppressClientVerEvents = true;
                    try { CmbClientVer.SelectedItem = detected; } finally { _suppressClientVerEvents = false; }
                    _configVer = detected;
                    UpdateResolutionOptions(detected);
                    TxtClientHint.Text = $"已按客户端实际版本切换为「{detected}」";
                    TxtClientHint.Visibility = Visibility.Visible;
                    // Read-modify-write keeps the other keys in dorrolix.config.
                    var cfg = ReadDorrolixConfig() ?? new();
                    cfg["client_version"] = detected;
                    WriteDorrolixConfig(cfg);
                    _vm.Log($"[单机登陆] 客户端版本: {detected}（来自 Version.dat）");
                }
            }

            // 启动前把选定的分辨率和全屏设置写入客户端 Config.ini。
            ApplySelectedResolution(gameFolder);

            var dataDir = Path.Combine(gameFolder, "Data");
            var iniPath = Path.Combine(dataDir, "game.ini");
            // Deleted on a best-effort basis; a failed delete does not stop the launch.
            var popupFlagFile = Path.Combine(dataDir, "popup.dat");
            // 启动前删除 popup.dat（如果存在）。
            if (File.Exists(popupFlagFile)) { try { File.Delete(popupFlagFile); } catch { } }

            // AFT 引擎优先用 woool.dat.update，其余引擎优先用 woool.dat；找不到时换另一个。
            var ctx = string.IsNullOrWhiteSpace(_vm.ConnectedEngine) ? _configEngine : _vm.ConnectedEngine;
            // The engine is the connected one, else the configured one. Example: an engine IsAft
            // accepts tries woool.dat.update first, then woool.dat; other engines try them the
            // other way round.
            bool useAft = Helpers.AftProtocol.AftEngineInfo.IsAft(ctx);
            string launcherPath = Path.Combine(dataDir, useAft ? "woool.dat.update" : "woool.dat");
            if (!File.Exists(launcherPath)) launcherPath = Path.Combine(dataDir, useAft ? "woool.dat" : "woool.dat.update");
            // With neither launcher present, the user may open settings, after which this window
            // closes; either way nothing is launched.
            if (!File.Exists(launcherPath))
            {
                if (DarkDialog.ShowConfirm($"未找到游戏登录器：\n{dataDir}\n\nwoool.dat 或 woool.dat.update 不存在。\n\n是否打开设置修改客户端路径？", "登录器未找到"))
                {
                    new SettingsWindow(_vm) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
                    Close();
                }
                return;
            }

            _vm.Log($"[单机登陆] 启动: {launcherPath}");

            try
            {
                // Starts from the login gate port for the config directory; the relay may replace
                // it below.
                int serverPort = ServerController.GatePorts(ResolveConfigDir()).lg;
                var engine = string.IsNullOrWhiteSpace(_vm.ConnectedEngine) ? _configEngine : _vm.ConnectedEngine;

                if (Helpers.AftProtocol.AftEngineInfo.IsAft(engine))
                {
                    // AFT:先关闭其他目录残留的登录器进程。
                    var killed = Helpers.AftProtocol.AftLauncherGuard.KillForeignLaunchers(gameFolder, _vm.Log);
                    if (killed.Count > 0) _vm.Log($"[安全] 已关闭 {killed.Count} 个残留登录器进程");
                    // 启动本地中转，成功时登录器改连中转端口。
                    try
                    {
                        // A positive relay port replaces the gate port that goes into game.ini;
                        // zero or less keeps the gate port. A relay error aborts the launch with a
                        // warning.
                        var relayPort = await _vm.StartAftRelayAsync(engine, gameFolder, serverPort);
                        if (relayPort > 0) serverPort = relayPort;
                    }
                    catch (Exception ex)
                    {
                        DarkDialog.ShowWarning($"AFT3 中转启动失败: {ex.Message}");
                        return;
                    }
                }
                else
                {
                    // 非 AFT 引擎：把客户端目录中的 hook dll 移开。
                    Helpers.AftProtocol.AftClientAssets.ParkHookWidgetDll(gameFolder, _vm.Log);
                }

                // Name choice example: with an empty ServerName and the label showing 本地服务器, the
                // default 传奇世界 is used; a blank label also gives the default.
                var portValue = serverPort.ToString();
                // game.ini 中的服务器组名：优先服务器名，其次界面上的服务器名，否则用默认名。
                var displayName = !string.IsNullOrWhiteSpace(_vm.ServerName) ? _vm.ServerName
                    : TxtServerName.Text is { Length: > 0 } s && s != "本地服务器" ? s : "传奇世界";
                // Only keys already present are rewritten, GBK-encoded, and the file is saved only
                // when some value differs. Unlike Config.ini, absent keys are not added and a
                // missing game.ini stays missing.
                if (File.Exists(iniPath))
                {
                    var encoding = Encoding.GetEncoding("GBK");
                    var lines = File.ReadAllLines(iniPath, encoding);
                    bool changed = false;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        var trimmed = lines[i].Trim();
                        if (trimmed.StartsWith("ServerIP=", StringComparison.OrdinalIgnoreCase))
                        {
                            if (trimmed["ServerIP=".Length..] != "127.0.0.1")
                            { lines[i] = "ServerIP=127.0.0.1"; changed = true; }
                        }
                        else if (trimmed.StartsWith("ServerPort=", StringComparison.OrdinalIgnoreCase))
                        {
                            if (trimmed["ServerPort=".Length..] != portValue)
                            { lines[i] = "ServerPort=" + portValue; changed = true; }
                        }
                        else if (trimmed.StartsWith("GroupNick0=", StringComparison.OrdinalIgnoreCase))
                        {
                            if (trimmed["GroupNick0=".Length..] != displayName)
                            { lines[i] = "GroupNick0=" + displayName; changed = true; }
                        }
                        else if (trimmed.StartsWith("Group0=", StringComparison.OrdinalIgnoreCase))
                        {
                            if (trimmed["Group0=".Length..] != displayName)
                            { lines[i] = "Group0=" + displayName; changed = true; }
                        }
                        else if (trimmed.StartsWith("AreaName=", StringComparison.OrdinalIgnoreCase))
                        {
                            if (trimmed["AreaName=".Length..] != displayName)
                            { lines[i] = "AreaName=" + displayName; changed = true; }
                        }
                    }
                    if (changed)
                    {
                        File.WriteAllLines(iniPath, lines, encoding);
                        _vm.Log($"[单机登陆] 已更新 game.ini: ServerIP=127.0.0.1, ServerPort={portValue}, 游戏名={displayName}");
                    }
                }
                // The launcher is started directly, without the shell, with Data as its working
                // directory.
                var psi = new ProcessStartInfo { FileName = launcherPath, WorkingDirectory = dataDir, UseShellExecute = false };
                var proc = System.Diagnostics.Process.Start(psi);
                // For any final port other than 7000, a background task waits for the launcher
                // process to exit and then calls StopAftRelayPublicAsync without awaiting it.
                if (serverPort != 7000)
                {
                    _ = Task.Run(() =>
                    {
                        try { proc?.WaitForExit(); } catch { }
                        _vm.StopAftRelayPublicAsync();
                    });
                }
                // The window closes right after the start; an exception in the steps above shows
                // an info dialog and keeps the window open.
                Close();
            }
            catch (Exception ex) { DarkDialog.ShowInfo($"启动失败: {ex.Message}"); }
        }

        private void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            var text = TxtShareCode.Text;
            // Up to five attempts, sleeping 60 ms on the UI thread after each failure, before a
            // warning is shown.
            for (int i = 0; i < 5; i++)
            {
                try { Clipboard.SetDataObject(text, copy: true); }   // copy=true: 关闭窗口/进程后内容仍保留
                catch { Thread.Sleep(60); continue; }                // 剪贴板被其他程序短暂占用，重试
                return;
            }
            DarkDialog.ShowWarning("复制失败，剪贴板被其他程序占用，请手动选择分享码复制。");
        }

        private void GameRegister_Click(object sender, RoutedEventArgs e)
        {
            // The registration dialog gets the engine profile for the selected display name, or
            // for the default name when nothing is selected.
            var dlgEngine = EngineProfile.FromDisplayName(CmbEngine.SelectedItem?.ToString() ?? "星河");
            var win = new QuickRegisterWindow(_vm, dlgEngine) { Owner = this };
            win.ShowDialog();
        }

        private void Engine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 窗口建好前代选的默认引擎（未识别、也未记录时的「星河」）不算选择，不写入 dorrolix.config。
            if (!_isTestLogin || (!IsLoaded && string.IsNullOrWhiteSpace(_configEngine))) return;
            // Ignored outside test mode, and before load when no engine was identified or
            // recorded.
            var engine = CmbEngine.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(engine)) return;

            // write engine choice to dorrolix.config
            var cfg = ReadDorrolixConfig() ?? new();
            // Stores the canonical profile name, not the display text. _configEngine is not
            // updated here, so the mismatch hint keeps comparing against the identified or
            // recorded engine.
            cfg["engine"] = EngineProfile.FromDisplayName(engine).Name;
            WriteDorrolixConfig(cfg);

            // Mismatch hint against the engine recorded in dorrolix.config
            if (!string.IsNullOrWhiteSpace(_configEngine) && engine != _configEngine)
            {
                DarkDialog.ShowInfo(
                    $"你选择了「{engine}」引擎，\n" +
                    $"但版本配置的记录是「{_configEngine}」引擎。\n\n" +
                    $"如果注册失败，请切回「{_configEngine}」再试。",
                    "引擎不匹配");
            }
        }

        private void ClientVer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Acts only in test mode and only on user changes; programmatic selections set
            // _suppressClientVerEvents first.
            if (!_isTestLogin || _suppressClientVerEvents) return;
            var ver = CmbClientVer.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(ver)) return;

            // persist the client version choice
            var cfg = ReadDorrolixConfig() ?? new();
            cfg["client_version"] = ver;
            WriteDorrolixConfig(cfg);

            // 不同版本客户端的分辨率候选不同，切换到所选客户端的候选
            UpdateResolutionOptions(ver);

            // Mismatch hint — user has an explicit version record
            if (!string.IsNullOrWhiteSpace(_configVer) && ver != _configVer)
            {
                TxtClientHint.Text = $"已切换为「{ver}」客户端（版本原记录为「{_configVer}」）";
                TxtClientHint.Visibility = Visibility.Visible;
            }
            else
            {
                TxtClientHint.Visibility = Visibility.Collapsed;
            }
            // Updated after the hint, so the next change is compared against this choice rather
            // than the first record. Example: with a record of 1.999, choosing 1.8 and then 2.9
            // makes the second hint name 1.8 as the original record.
            _configVer = ver;
        }

        private void GameForgot_Click(object sender, RoutedEventArgs e)
        {
            // Opens the password recovery dialog modally, owned by this window.
            var win = new QuickGetBackPasswordWindow(_vm) { Owner = this };
            win.ShowDialog();
        }
    }
}
