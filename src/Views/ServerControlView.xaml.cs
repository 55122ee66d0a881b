/*
 * Detects a game server deployment, lists its components and tools, starts and stops them, and
 * restarts monitored components that exit on their own. Detection runs ServerController.Preflight
 * and ResolveTools on a worker thread and applies the result on the UI thread, and a generation
 * counter lets only the newest scan land. A five-second DispatcherTimer drives RefreshStatusAsync.
 * That method polls process status off-thread, updates the rows, locks the public-IP and repair
 * controls while anything runs, and acts as the watchdog for the components of the last start-all.
 * The _busy flag keeps start, stop, restore and export from overlapping, and SetBusy and
 * UpdateButtons mirror it into the buttons and raise StateChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Views
{
    public partial class ServerControlView : UserControl
    {
        /// <summary>
        /// Raised at the end of every refresh, on every UpdateButtons pass and when detection finds
        /// no components, so a host can re-read IsBusy, StatusText and AllSelectedRunning.
        /// </summary>
        public event Action StateChanged;

        /// <summary>
        /// Created on first use in StartTimer and reused after that. It is stopped on Unloaded, on
        /// window Closed, and on Deactivated unless the watchdog is monitoring.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// True while a start, stop, component restore or pack export is in progress. RefreshNow,
        /// the button handlers and RunStopAllAsync return early on it, and the watchdog makes no
        /// restart attempts while it is set.
        /// </summary>
        private bool _busy;
        private bool _starting;
        /// <summary>
        /// Timer ticks, window activation and busy operations can all call RefreshStatusAsync, and
        /// each call awaits worker tasks, so this flag makes a second call return before it polls
        /// anything.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Set by Initialize. When it is true, OnViewLoaded only restarts the timer. SetRoot clears
        /// it while the view is not loaded, so the next Loaded event rescans the new directory.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Watchdog switch. It turns on only after a start-all in which at least one component came
        /// up, and StopWatchdog turns it off.
        /// </summary>
        private bool _monitoring;
        /// <summary>
        /// Counts refresh passes that reach the foreign-root check; that process scan runs only
        /// when the count is a multiple of three.
        /// </summary>
        private int _refreshTick;
        /// <summary>
        /// Each standard-component check takes the next value. After every await the check compares
        /// its own value with this one and drops its result if a newer check has started.
        /// </summary>
        private int _stdCheckGen;
        /// <summary>
        /// Generation for Initialize. ApplyPreflight ignores any worker result whose generation is
        /// no longer the latest.
        /// </summary>
        private int _initGen;
        /// <summary>
        /// Set while code itself changes ChkPublicIp, so that ChkPublicIp_Changed does not treat
        /// the change as a user action and rewrite settings or engine files.
        /// </summary>
        private bool _updatingPublicIp;
        /// <summary>
        /// Directory exactly as passed to SetRoot. _root holds the server root that Preflight
        /// resolved from it, and the two can differ.
        /// </summary>
        private string _deployDir = "";
        /// <summary>
        /// Server components from the last detection or restore. The field is reassigned as a whole
        /// rather than edited, so a reference taken by a refresh stays a consistent list.
        /// </summary>
        private List<ServerController.ComponentInstance> _insts = new List<ServerController.ComponentInstance>();
        /// <summary>
        /// Bound to the list control. It holds one row per component in _insts, followed by the
        /// tool rows, which carry IsTool.
        /// </summary>
        private readonly ObservableCollection<ComponentRow> _rows = new ObservableCollection<ComponentRow>();
        /// <summary>
        /// Components that started successfully in the last start-all. Only these are restarted by
        /// the watchdog.
        /// </summary>
        private List<ServerController.ComponentInstance> _monitored = new List<ServerController.ComponentInstance>();
        /// <summary>
        /// Restart attempts per component key. An entry is reset to zero whenever the component is
        /// seen running, and restarts stop once an entry reaches three.
        /// </summary>
        private readonly Dictionary<string, int> _restartCount = new Dictionary<string, int>();
        private string _root = "";
        /// <summary>
        /// Root of another server found running. While it is non-empty, starting is disabled and
        /// the clean-up button is shown.
        /// </summary>
        private string _foreignRunningRoot = "";
        /// <summary>为 false 时隐藏「引擎标准组件」核对/修复模块。</summary>
        private bool _showStandardCheck = true;
        /// <summary>
        /// Message to show once a scan finishes instead of the default prompt. ApplyPreflight uses
        /// it once and then clears it.
        /// </summary>
        private string _pendingStatus = "";

        public ServerControlView()
        {
            // Rows are bound once; later scans clear and refill the same collection instead of
            // replacing ItemsSource.
            InitializeComponent();
            List.ItemsSource = _rows;
            Loaded += OnViewLoaded;
            // Unloading only stops the timer. The instance is kept, so StartTimer can resume it
            // when the view is loaded again.
            Unloaded += (_, _) => _timer?.Stop();
        }

        public bool IsBusy => _busy;

        /// <summary>是否显示「引擎标准组件」核对/修复模块。</summary>
        public bool ShowStandardCheck
        {
            get => _showStandardCheck;
            set
            {
                _showStandardCheck = value;
                // Turning the option off hides the panel at once. Turning it on shows nothing
                // until the next CheckStandardComponentsAsync makes the panel visible.
                if (!value) PanelStandard.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>是否显示「公网IP直连」选项。</summary>
        public bool ShowPublicIp
        {
            // The panel's visibility is the only store for this option, so InitPublicIp and the
            // start sequence read it through this property.
            get => PanelPublicIp.Visibility == Visibility.Visible;
            set
            {
                var vis = value ? Visibility.Visible : Visibility.Collapsed;
                PanelPublicIp.Visibility = vis;
                PublicIpDivider.Visibility = vis;
                // Hiding also collapses the IP hint. Showing leaves the hint hidden until an IP is
                // applied.
                if (!value) TxtPublicIp.Visibility = Visibility.Collapsed;
            }
        }

        public string Root => _root;
        public string StatusText => TxtStatus.Text;

        /// <summary>
        /// Tool rows are ignored. The result is false when nothing is selected; for example, with
        /// two components selected and one of them running, it is false.
        /// </summary>
        public bool AllSelectedRunning
        {
            get
            {
                var picked = _rows.Where(r => r.Selected && !r.IsTool).ToList();
                return picked.Count > 0 && picked.All(r => r.Running);
            }
        }

        /// <summary>
        /// Records the directory and presets hidden-window defaults for the resolved server root.
        /// The rescan happens now only if the view is in the tree and loaded; otherwise the view is
        /// marked uninitialized, so OnViewLoaded scans later.
        /// </summary>
        public void SetRoot(string root)
        {
            _deployDir = root ?? "";
            // With a blank directory there is no root to look up, so FindServerRoot and the preset
            // step are skipped.
            if (!string.IsNullOrWhiteSpace(_deployDir))
                ServerController.PresetWindowHiddenDefaults(ServerController.FindServerRoot(_deployDir));
            if (Parent != null && IsLoaded)
                Initialize();
            else
                _initialized = false;
        }

        /// <summary>
        /// Window activation hooks are attached on every Loaded event. A view that was already
        /// initialized only resumes polling; otherwise a scan is queued, unless no directory has
        /// been set.
        /// </summary>
        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            HookWindowActivation();
            if (_initialized)
            {
                StartTimer();
                return;
            }
            // Without a directory there is nothing to detect, so the start button stays disabled
            // and no scan is queued.
            if (string.IsNullOrWhiteSpace(_deployDir))
            {
                TxtStatus.Text = "选择版本目录后显示引擎与网关状态。";
                BtnStartStop.IsEnabled = false;
                return;
            }
            TxtStatus.Text = "正在检测组件…";
            PanelLoading.Visibility = Visibility.Visible;
            // 等面板布局完成再做重 IO，避免页面切换时「卡一下才打开」
            Dispatcher.BeginInvoke(new Action(Initialize), DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds the five-second timer once and starts it. Each tick calls RefreshStatus, which
        /// itself skips overlapping passes.
        /// </summary>
        private void StartTimer()
        {
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                _timer.Tick += (_, _) => RefreshStatus();
            }
            _timer.Start();
        }

        /// <summary>立即刷新引擎/网关状态（切回首页、窗口激活时调用）。</summary>
        public void RefreshNow()
        {
            // A busy operation calls RefreshStatus from its own finally block, so skipping the
            // refresh here loses no update.
            if (!IsLoaded || _busy) return;
            RefreshStatus();
        }

        /// <summary>
        /// Activation restarts polling and refreshes at once. Deactivation keeps polling only while
        /// the watchdog monitors started components, so crashed components are still restarted
        /// while the window is in the background.
        /// </summary>
        private void HookWindowActivation()
        {
            var w = Window.GetWindow(this);
            if (w == null) return;
            w.Activated += (_, _) =>
            {
                StartTimer();
                RefreshNow();
            };
            w.Deactivated += (_, _) =>
            {
                if (_monitoring)
                    StartTimer();
                else
                    _timer?.Stop();
            };
            w.Closed += (_, _) => _timer?.Stop();
        }

        /// <summary>
        /// Scan with no custom status text, so ApplyPreflight shows the default prompt.
        /// </summary>
        private void Initialize() => Initialize("");

        /// <summary>
        /// Stops the watchdog first, so components of the previous directory are not restarted
        /// while the new one is scanned. The directory is copied before the worker starts, so the
        /// whole scan uses one value even if SetRoot runs again. The result goes back through
        /// Dispatcher.Invoke together with the generation number.
        /// </summary>
        private void Initialize(string statusAfterScan)
        {
            _initialized = true;
            _pendingStatus = statusAfterScan;
            StopWatchdog();
            PanelLoading.Visibility = Visibility.Visible;
            TxtStatus.Text = "正在检测组件…";
            int gen = ++_initGen;
            var deployDir = _deployDir;
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                // Preflight and ResolveTools do file and process I/O, so they run on a thread-pool
                // thread.
                var preflight = ServerController.Preflight(deployDir);
                var tools = ServerController.ResolveTools(preflight.Root);
                Dispatcher.Invoke(() => ApplyPreflight(gen, deployDir, preflight, tools));
            });
        }

        /// <summary>
        /// A stale generation is dropped. For example, if rescans 4 and 5 start close together and
        /// the result of 4 arrives after 5 started, it is ignored. When Preflight lists no
        /// components, Resolve on the root supplies them.
        /// </summary>
        private void ApplyPreflight(int gen, string deployDir, ServerController.PreflightReport preflight,
            List<ServerController.ComponentInstance> tools)
        {
            if (gen != _initGen)
                return;

            PanelLoading.Visibility = Visibility.Collapsed;
            _root = preflight.Root;
            PopulateDetect(preflight);
            _insts = preflight.Components.Count > 0 ? preflight.Components : ServerController.Resolve(_root);
            _rows.Clear();
            foreach (var c in _insts)
            {
                var row = new ComponentRow(c);
                // LogServer rows start unselected, so a default start-all leaves it off. Every
                // other component row keeps ComponentRow's default selection.
                if (c.Def.Key == "LogServer") row.Selected = false;
                _rows.Add(row);
            }
            foreach (var c in tools)
            {
                // Tools are listed after the components, never selected, and flagged IsTool, so
                // start, stop and AllSelectedRunning skip them.
                var row = new ComponentRow(c) { Selected = false, IsTool = true };
                _rows.Add(row);
            }

            // With no components, start is disabled and the timer is not started. StateChanged is
            // still raised so the host sees the empty state.
            if (_insts.Count == 0)
            {
                TxtStatus.Text = "无法定位服务端组件，请检查版本目录。";
                BtnStartStop.IsEnabled = false;
                StateChanged?.Invoke();
                return;
            }

            // A message passed to Initialize, such as the repair result, takes priority over the
            // default prompt, and is cleared so a later scan does not show it again.
            TxtStatus.Text = !string.IsNullOrWhiteSpace(_pendingStatus)
                ? _pendingStatus
                : "勾选要启动的组件，点「启动全部」。";
            _pendingStatus = "";
            // The timer starts before the first refresh so polling continues afterwards. The
            // public-IP sync and the standard check follow, and the check is not awaited.
            StartTimer();
            RefreshStatus();
            InitPublicIp();
            _ = CheckStandardComponentsAsync();
        }

        /// <summary>
        /// Shows whether the engine and gateway files match the published signature for the
        /// detected engine. The steps are: hide when disabled, stop in offline mode, resolve an
        /// engine name and pack key, fetch the signature, compare the files off-thread, then report
        /// a match, a list of differences, or a failure.
        /// </summary>
        private async System.Threading.Tasks.Task CheckStandardComponentsAsync()
        {
            // The generation is taken before the visibility check, so turning the option off also
            // invalidates any check still in flight.
            int gen = ++_stdCheckGen;
            if (!_showStandardCheck)
            {
                PanelStandard.Visibility = Visibility.Collapsed;
                return;
            }
            PanelStandard.Visibility = Visibility.Visible;

            // 默认显示按钮
            BtnFixStandard.Visibility = Visibility.Visible;
            // The repair button stays visible in every outcome, but it is disabled while busy or
            // while an engine runs under the root, because repair writes the executables.
            BtnFixStandard.IsEnabled = !_busy && !ServerController.IsEngineRunningUnder(_root);

            // With online features off, no signature is fetched. Only the manual repair hint is
            // shown.
            if (!AccountRoles.OnlineEnabled())
            {
                TxtStdTitle.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary");
                TxtStdTitle.Text = "ℹ 离线模式：不做标准组件核对";
                TxtStdBody.Text = "仍可点「🔁 一键修复」手动选择并修复引擎/网关组件。";
                return;
            }

            string root = _root;
            // The name shown by the last preflight is preferred. A blank name or the unrecognized
            // marker falls back to IdentifyEngineName on the root.
            var engineName = _lastPreflight?.EngineDisplay ?? "";
            if (string.IsNullOrWhiteSpace(engineName) || engineName == "未识别")
                engineName = ServerController.IdentifyEngineName(root);
            // A blank pack key means the engine name maps to no signature, which is handled like a
            // missing directory.
            string sigKey = ServerController.PackKey(engineName);

            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(sigKey))
            {
                // 无目录/未识别时保留「一键修复」按钮，引导用户手动选择版本目录
                TxtStdTitle.Foreground = (System.Windows.Media.Brush)FindResource("WarningAmber");
                TxtStdTitle.Text = string.IsNullOrWhiteSpace(root)
                    ? "⚠ 未选择版本目录"
                    : "⚠ 未识别引擎（" + (string.IsNullOrWhiteSpace(engineName) ? "未知" : engineName) + "）";
                TxtStdBody.Text = "点「🔁 一键修复」可手动选择标准引擎/网关组件。";
                return;
            }

            TxtStdTitle.Foreground = (System.Windows.Media.Brush)FindResource("StatusGold");
            TxtStdTitle.Text = "正在核对「" + engineName + "」标准组件…";
            TxtStdBody.Text = "对比目录：" + root;

            try
            {
                // The signature comes from the network. If a newer check started during the await,
                // this result is dropped without touching the UI.
                var sig = await EngineSignature.GetAsync(sigKey);
                if (gen != _stdCheckGen) return;
                // A missing or empty signature means the server has nothing to compare against,
                // which is reported as informational rather than as a mismatch.
                if (sig == null || sig.Files.Count == 0)
                {
                    TxtStdTitle.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary");
                    TxtStdTitle.Text = "ℹ 无法核对标准组件";
                    TxtStdBody.Text = "服务器暂无该引擎的标准组件特征，可手动点「🔁 一键修复」。";
                    return;
                }

                // Compare reads the files under the root, so it runs on a worker thread, and the
                // generation is checked again afterwards.
                var cmp = await System.Threading.Tasks.Task.Run(() => sig.Compare(root));
                if (gen != _stdCheckGen) return;

                if (cmp.AllMatched)
                {
                    TxtStdTitle.Foreground = (System.Windows.Media.Brush)FindResource("StatusGreen");
                    TxtStdTitle.Text = "✅ 网关与引擎均为标准组件（" + sig.Engine + "）";
                    TxtStdBody.Text = "引擎、网关与配套文件均与 DORROLIX 标准组件一致。";
                    return;
                }

                // At most five names per list are shown; with eight mismatched files, the first
                // five appear and the rest are left out.
                var mm = string.Join("、", cmp.Mismatched.Select(f => f.Name).Take(5));
                var miss = string.Join("、", cmp.Missing.Select(f => f.Name).Take(5));
                TxtStdTitle.Foreground = (System.Windows.Media.Brush)FindResource("WarningAmber");
                TxtStdTitle.Text = "⚠ 检测到非标准网关/引擎（" + sig.Engine + "）";
                // The missing list goes on its own line only when a mismatch list comes before it.
                // The repair hint is always added as the last line.
                TxtStdBody.Text = (mm.Length > 0 ? "非标准：" + mm : "") +
                                  (miss.Length > 0 ? (mm.Length > 0 ? "\n" : "") + "缺失：" + miss : "") +
                                  "\n点「🔁 一键修复」打开修复面板（同步 exe、配置模板与数据库，原文件会备份）。";
                BtnFixStandard.Visibility = Visibility.Visible;
            }
            catch
            {
                // Failures are reported only for the current generation, so an error from a
                // superseded check cannot overwrite newer text.
                if (gen != _stdCheckGen) return;
                TxtStdTitle.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary");
                TxtStdTitle.Text = "ℹ 标准组件核对失败";
                TxtStdBody.Text = "网络或服务端暂不可用，可稍后点「重新检测」，或直接点「🔁 一键修复」。";
            }
        }

        /// <summary>
        /// Packs up and uploads the current version for an administrator after the user confirms. A
        /// root and a saved login token are required first. The API client is built from the saved
        /// relay server URL and given the token.
        /// </summary>
        private void CantFixReport_Click(object sender, MouseButtonEventArgs e)
        {
            if (_busy || string.IsNullOrWhiteSpace(_root))
            {
                DarkDialog.ShowInfo("请先选择版本目录。", "上报问题版本");
                return;
            }
            if (!DarkDialog.ShowConfirm(
                    "可以把当前版本打包上传，管理员会检查无法修复的原因，并在下次更新时补充相关自愈特征。\n\n" +
                    "上传前需要填写遇到的问题。确定继续吗？",
                    "无法修复怎么办"))
                return;

            var settings = SettingsHelper.Load();
            var api = new ObbeLix.Client.Services.ApiService(settings.RelayServerUrl);
            var token = settings.AuthToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                DarkDialog.ShowWarning("上报需要先登录 DORROLIX 账号。", "未登录");
                return;
            }
            api.SetToken(token);

            // The report window gets the client, the root and the identified engine name, and is
            // owned by this view's window so it stays on top of it.
            var win = new ProblemReportWindow(api, _root, ServerController.IdentifyEngineName(_root))
            { Owner = Window.GetWindow(this) };
            var ok = DialogDimmer.ShowDimmed(win, Window.GetWindow(this));
            // Only an explicit true result from the dimmed dialog is logged as a submitted report.
            if (ok == true)
                LogStatus("✅ 已上报问题版本，管理员会尽快排查");
        }

        /// <summary>
        /// Opens the repair dialog only when idle, with a root, and with no engine running under
        /// it. The dialog gets ForceStopAllAsync as its stop callback. After a replacement, the
        /// result is logged and a rescan shows the new state.
        /// </summary>
        private void FixStandard_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || string.IsNullOrWhiteSpace(_root))
            {
                DarkDialog.ShowInfo("请先选择版本目录。", "一键修复");
                return;
            }
            if (ServerController.IsEngineRunningUnder(_root))
            {
                DarkDialog.ShowWarning("引擎正在运行，无法修复组件。\n\n请先点「停止全部」关闭引擎与网关后再使用一键修复。", "引擎正在运行");
                return;
            }
            string engine = ServerController.IdentifyEngineName(_root);
            var dlg = new EngineReplaceDialog(_root, engine)
            {
                Owner = Window.GetWindow(this),
                StopViaControllerAsync = () => ForceStopAllAsync(),
            };
            DialogDimmer.ShowDimmed(dlg, Window.GetWindow(this));
            // When nothing was replaced, the current detection stays as it is and no rescan runs.
            if (!dlg.Replaced) return;
            LogStatus("✅ 已修复为「" + dlg.ReplacedEngine + "」标准组件，并完成该引擎的配置自愈");
            Initialize("✅ 已修复为「" + dlg.ReplacedEngine + "」标准组件，已重新检测。");
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Rescans only when a directory has been set. It does not check IsLoaded, so a host can
        /// call it right after SetRoot.
        /// </summary>
        private void Redetect()
        {
            if (string.IsNullOrWhiteSpace(_deployDir)) return;
            Initialize("已重新检测。");
        }

        /// <summary>目录/引擎变更后强制重新检测（不依赖 IsLoaded，供 MainWindow 先 SetRoot 再刷新）。</summary>
        public void RefreshDetection() => Redetect();

        // ---------- 公网IP ----------

        /// <summary>进入页面同步已保存的公网IP：有IP默认开启直连，没有才关闭。</summary>
        private void InitPublicIp()
        {
            // Runs only when the public-IP panel is shown and an IP was saved before. The checkbox
            // is set through SetPublicIpChecked, so the change handler does not fire, and the
            // saved IP is written into the engine configuration again.
            if (!ShowPublicIp) return;
            var saved = SettingsHelper.Current?.PublicHostIp;
            if (string.IsNullOrWhiteSpace(saved)) return;  // 没保存过，保持默认关闭
            TxtPublicIpInput.Text = saved;
            SetPublicIpChecked(true);
            ShowPublicIpHint(saved);
            EngineNetConfig.SetExternalIp(_root, saved);
        }

        /// <summary>
        /// Called on every refresh pass, so the text is assigned only when it changed. An empty
        /// saved IP is shown as relay mode on 127.0.0.1.
        /// </summary>
        private void UpdateGameInfoLine()
        {
            string ip = SettingsHelper.Current?.PublicHostIp ?? "";
            string addr = string.IsNullOrWhiteSpace(ip) ? "中继模式（127.0.0.1）" : ip + "（外网直连）";
            string line = "游戏信息: " + addr + " · 传奇世界";
            if (TxtPaths.Text != line)
                TxtPaths.Text = line;
        }

        private void ShowPublicIpHint(string ip)
        {
            // The hint always lists the ports 7000, 7100 and 7200 with the IP.
            TxtPublicIp.Text = "IP：" + ip + "　端口：7000 / 7100 / 7200";
            TxtPublicIp.Visibility = Visibility.Visible;
        }

        /// <summary>勾选=启用公网IP直连，取消=恢复中继模式（外网IP=127.0.0.1）。</summary>
        private void ChkPublicIp_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes made by code. While an engine runs, the box is reset to unchecked
            // and the change is refused, because the engine has already read its IP.
            if (_updatingPublicIp) return;
            if (ServerController.IsEngineRunningUnder(_root))
            {
                SetPublicIpChecked(false);
                DarkDialog.ShowWarning("引擎运行中不能修改公网IP，请先停止全部组件。", "公网IP直连");
                return;
            }
            // Enabling requires a non-empty IP that IsPublicIpv4 accepts. Otherwise the box is
            // unchecked again and focus returns to the input. A valid IP is saved to settings and
            // written into the engine configuration.
            if (ChkPublicIp.IsChecked == true)
            {
                string ip = (TxtPublicIpInput.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(ip))
                {
                    SetPublicIpChecked(false);
                    DarkDialog.ShowWarning("未检测到公网IP，无法启用直连模式。", "公网IP直连");
                    TxtPublicIpInput.Focus();
                    return;
                }
                if (!EngineNetConfig.IsPublicIpv4(ip))
                {
                    SetPublicIpChecked(false);
                    DarkDialog.ShowWarning("请输入有效的公网 IP 地址（例如 1.2.3.4）。", "公网IP直连");
                    TxtPublicIpInput.Focus();
                    return;
                }
                var s = SettingsHelper.Load();
                s.PublicHostIp = ip;
                SettingsHelper.Save();
                ShowPublicIpHint(ip);
                EngineNetConfig.SetExternalIp(_root, ip);
                TxtStatus.Text = "已启用公网IP直连，引擎外网IP = " + ip + "。";
            }
            else
            {
                var s = SettingsHelper.Load();
                s.PublicHostIp = "";
                SettingsHelper.Save();
                TxtPublicIp.Visibility = Visibility.Collapsed;
                EngineNetConfig.RevertExternalIp(_root);  // 关闭直连 → 写回 127.0.0.1
                TxtStatus.Text = "已关闭公网IP直连，引擎外网IP = 127.0.0.1（中继模式）。";
                UpdateGameInfoLine();
            }
            // Both branches notify the main view model, or the patch server, so the direct or
            // relay mode is applied at once.
            NotifyDirectModeChanged();
        }

        private void SetPublicIpChecked(bool value)
        {
            // The finally block resets the flag even if the assignment throws, so later user
            // clicks are still handled.
            _updatingPublicIp = true;
            try { ChkPublicIp.IsChecked = value; }
            finally { _updatingPublicIp = false; }
        }

        /// <summary>
        /// Losing focus and pressing Enter both call ApplyManualIp.
        /// </summary>
        private void PublicIpInput_LostFocus(object sender, RoutedEventArgs e) => ApplyManualIp();

        private void DirectHelp_Click(object sender, RoutedEventArgs e)
        {
            DarkDialog.ShowInfo(
                "【公网IP直连模式】\n\n" +
                "启用后 DORROLIX 不再参与任何转发：\n" +
                "· 玩家客户端直接连接服务器的 7000 / 7100 / 7200；\n" +
                "· 无需中继服务器，也不需要分享码；\n" +
                "· 公告与补丁由本机直接提供，导出登录器会内嵌此 IP。\n\n" +
                "使用前请确认防火墙 / 云安全组已放行 7000、7100、7200 以及公告补丁端口。\n" +
                "引擎启动后公网IP不可修改，需先停止全部组件。",
                "公网IP直连说明");
        }

        private void PublicIpInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) ApplyManualIp();
        }

        /// <summary>手动应用公网IP（输入框失焦/回车）：实时写脚本并重新探测端口。</summary>
        private void ApplyManualIp()
        {
            // Does nothing while an engine runs or the input is empty. An invalid IP is flagged in
            // red and with a dialog.
            if (ServerController.IsEngineRunningUnder(_root)) return;
            string ip = (TxtPublicIpInput.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(ip)) return;
            if (!EngineNetConfig.IsPublicIpv4(ip))
            {
                TxtPortCheck.Text = "请输入有效的公网 IP";
                TxtPortCheck.Foreground = (System.Windows.Media.Brush)FindResource("StatusRed");
                DarkDialog.ShowWarning("请输入有效的公网 IP 地址（例如 1.2.3.4）。", "公网IP直连");
                return;
            }
            // The IP is saved only while direct mode is on, and the settings, hint, engine
            // configuration and mode notification change only when the value differs by ordinal
            // comparison. With the box unchecked, the user is only told to enable the mode.
            if (ChkPublicIp.IsChecked == true)
            {
                var s = SettingsHelper.Load();
                if (!string.Equals(s.PublicHostIp, ip, StringComparison.Ordinal))
                {
                    s.PublicHostIp = ip;
                    SettingsHelper.Save();
                    ShowPublicIpHint(ip);
                    EngineNetConfig.SetExternalIp(_root, ip);
                    NotifyDirectModeChanged();
                }
                TxtPortCheck.Text = "IP 已保存，启动引擎后自动检测端口";
            }
            else
            {
                TxtPortCheck.Text = "已填入 IP，勾选「启用公网IP直连模式」后生效";
            }
        }

        /// <summary>
        /// Refused while an engine runs. The button is disabled during the lookup, which gets a
        /// 5000 argument, and the finally block enables it again whatever the outcome. A detected
        /// IP goes through ApplyManualIp like typed input.
        /// </summary>
        private async void DetectPublicIp_Click(object sender, RoutedEventArgs e)
        {
            if (ServerController.IsEngineRunningUnder(_root))
            {
                DarkDialog.ShowWarning("引擎运行中不能修改公网IP，请先停止全部组件。", "公网IP直连");
                return;
            }
            BtnDetectIp.IsEnabled = false;
            TxtPortCheck.Text = "正在探测本机公网IP…";
            try
            {
                string ip = await EngineNetConfig.DetectPublicIpAsync(5000);
                if (string.IsNullOrWhiteSpace(ip))
                {
                    TxtPortCheck.Text = "未探测到公网IP";
                    DarkDialog.ShowWarning("未探测到公网IP，请手动填写。", "公网IP直连");
                    return;
                }
                TxtPublicIpInput.Text = ip;
                ApplyManualIp();
            }
            finally { BtnDetectIp.IsEnabled = true; }
        }

        /// <summary>
        /// Port checks are meaningful only while an engine runs. Otherwise the user is told that
        /// starting will run the check.
        /// </summary>
        private void CheckPorts_Click(object sender, RoutedEventArgs e)
        {
            if (!ServerController.IsEngineRunningUnder(_root))
            {
                TxtPortCheck.Text = "引擎未启动，启动全部后自动检测";
                TxtPortCheck.Foreground = (System.Windows.Media.Brush)FindResource("StatusGold");
                return;
            }
            _ = CheckPublicPortsAsync();
        }

        /// <summary>分别探测本机引擎端口（7000/7100/7200）：对外开放 / 仅监听本机 / 未监听。</summary>
        private async System.Threading.Tasks.Task CheckPublicPortsAsync()
        {
            // The result colour counts ports. Green means all three listen on a wildcard address,
            // gold means at least one listens somewhere, and red means none listens. For example,
            // 7000 open, 7100 local and 7200 none gives openAll 1 and reach 2, so gold.
            BtnCheckPorts.IsEnabled = false;
            TxtPortCheck.Text = "检测中…";
            try
            {
                int[] ports = { 7000, 7100, 7200 };
                // Reading the TCP listener table is blocking I/O, so it runs on a worker thread.
                var binds = await System.Threading.Tasks.Task.Run(() => GetListenBindings(ports));
                var parts = new List<string>();
                int openAll = 0, reach = 0;
                foreach (int p in ports)
                {
                    // A port missing from the result, as happens when reading the listener table
                    // failed, counts as not listening.
                    string b = binds.TryGetValue(p, out var v) ? v : "none";
                    if (b == "open") { openAll++; reach++; parts.Add(p + " 对外 ✓"); }
                    else if (b == "local") { reach++; parts.Add(p + " 仅本机 ✕"); }
                    else parts.Add(p + " 未监听 ✕");
                }
                TxtPortCheck.Text = string.Join("　", parts);
                TxtPortCheck.Foreground = (System.Windows.Media.Brush)FindResource(
                    openAll == ports.Length ? "StatusGreen" : reach > 0 ? "StatusGold" : "StatusRed");
            }
            catch (Exception ex)
            {
                TxtPortCheck.Text = "检测失败: " + ex.Message;
            }
            finally { BtnCheckPorts.IsEnabled = true; }
        }

        /// <summary>读取本机各端口的监听绑定：open=对外开放，local=仅本机，none=未监听。</summary>
        private static Dictionary<int, string> GetListenBindings(int[] ports)
        {
            // A port counts as open when any listener uses IPAddress.Any or IPv6Any. A listener
            // only on loopback or on one specific address counts as local. If the listener table
            // cannot be read, an empty dictionary is returned.
            var res = new Dictionary<int, string>();
            System.Net.IPEndPoint[] eps;
            try { eps = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(); }
            catch { return res; }
            foreach (int p in ports)
            {
                var matches = eps.Where(e => e.Port == p).ToList();
                if (matches.Count == 0) res[p] = "none";
                else res[p] = matches.Any(e => e.Address.Equals(System.Net.IPAddress.Any)
                                              || e.Address.Equals(System.Net.IPAddress.IPv6Any)) ? "open" : "local";
            }
            return res;
        }

        /// <summary>引擎运行中/停止时锁定或解锁公网IP UI。</summary>
        private void UpdatePublicIpLock(bool engineRunning)
        {
            // Returns early while ChkPublicIp is null. Each property is written only when it
            // differs, because this runs on every refresh pass.
            if (ChkPublicIp == null) return;
            bool canEdit = !engineRunning;
            if (ChkPublicIp.IsEnabled != canEdit) ChkPublicIp.IsEnabled = canEdit;
            if (TxtPublicIpInput.IsReadOnly == canEdit) TxtPublicIpInput.IsReadOnly = !canEdit;
            if (BtnDetectIp.IsEnabled != canEdit) BtnDetectIp.IsEnabled = canEdit;
            // The port check works the other way round from editing: it is enabled only while an
            // engine is running.
            if (BtnCheckPorts.IsEnabled != engineRunning) BtnCheckPorts.IsEnabled = engineRunning;
            TxtPublicIpInput.ToolTip = canEdit ? "可手动输入公网IP，离开输入框或按回车后保存" : "引擎运行中不可修改，请先停止全部组件";
        }

        /// <summary>
        /// Repair writes executables, so it is disabled while any component runs, and the tooltip
        /// says why.
        /// </summary>
        private void UpdateStandardFixLock(bool engineRunning)
        {
            if (BtnFixStandard == null) return;
            BtnFixStandard.IsEnabled = !engineRunning;
            BtnFixStandard.ToolTip = engineRunning
                ? "引擎正在运行，修复会写入 exe。请先在「停止全部」后使用一键修复。"
                : "用线上标准组件包替换不标准的网关/引擎（只覆盖 exe，不改配置）";
        }

        /// <summary>直连/中继模式切换后，通知主界面刷新模式并确保补丁服务按当前模式运行。</summary>
        private static void NotifyDirectModeChanged()
        {
            // Prefers the main window's view model, which refreshes the mode itself. Without one,
            // the patch server is set up directly. Any exception is swallowed, because the caller
            // has already saved the setting.
            try
            {
                var vm = (System.Windows.Application.Current.MainWindow as Window)?.DataContext as ViewModels.MainViewModel;
                if (vm != null) vm.RefreshDirectMode();
                else DirectPatchServer.EnsureForCurrentMode();
            }
            catch { }
        }

        /// <summary>窄宽度模式：显示问题提示面板，未运行时隐藏启动按钮。</summary>
        public bool CompactMode { get; set; }

        /// <summary>
        /// The last preflight report. The problem hint, the standard check's engine name and the
        /// pack export all read it.
        /// </summary>
        private ServerController.PreflightReport _lastPreflight;

        /// <summary>
        /// Shown only in compact mode once a preflight exists. It gathers the foreign running root,
        /// the preflight's missing items and the current status text when that text carries a
        /// warning or failure marker. With no lines, a passed-check message is shown instead.
        /// </summary>
        private void UpdateProblemHint()
        {
            if (!CompactMode || _lastPreflight == null)
            {
                PanelProblemHint.Visibility = Visibility.Collapsed;
                return;
            }
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(_foreignRunningRoot))
                lines.Add("另一版本服务端正在运行：" + _foreignRunningRoot);
            if (_lastPreflight.Missing.Count > 0)
                lines.AddRange(_lastPreflight.Missing);
            string status = TxtStatus.Text ?? "";
            if (status.StartsWith("⚠") || status.StartsWith("❌") ||
                status.Contains("未启动成功") || status.Contains("启动失败") ||
                status.Contains("已取消启动") || status.Contains("无法"))
                lines.Add(status);
            if (lines.Count == 0)
            {
                PanelProblemTitle.Text = "✅ 初步检测通过";
                PanelProblemTitle.Foreground = (System.Windows.Media.Brush)FindResource("StatusGreen");
                TxtProblemHint.Text = "引擎与网关组件齐全，点右下角「⚡ 启动并验证版本」会自动启动并完成测试。";
            }
            else
            {
                PanelProblemTitle.Text = "⚠ 初步检测发现以下问题";
                PanelProblemTitle.Foreground = (System.Windows.Media.Brush)FindResource("StatusGold");
                TxtProblemHint.Text = string.Join(Environment.NewLine, lines.Select(x => "· " + x));
            }
            PanelProblemHint.Visibility = Visibility.Visible;
        }

        private void PopulateDetect(ServerController.PreflightReport p)
        {
            // The report is stored before UpdateProblemHint runs, because that method reads it.
            _lastPreflight = p;
            UpdateProblemHint();
            // 引擎 = exe + 版本号 + 公司 + 来源
            bool canPick = string.IsNullOrWhiteSpace(p.EngineExe) && string.IsNullOrWhiteSpace(p.EngineDisplay)
                           || p.EngineDisplay == "未识别";
            if (string.IsNullOrWhiteSpace(p.EngineExe) && string.IsNullOrWhiteSpace(p.EngineDisplay))
                TxtEngine.Text = "引擎: 未检测到";
            else
                TxtEngine.Text = "引擎: " + p.EngineDisplay + " · " + p.EngineExe +
                                 (string.IsNullOrWhiteSpace(p.EngineVersion) ? "" : " · v" + p.EngineVersion) +
                                 (string.IsNullOrWhiteSpace(p.EngineCompany) ? "" : " · " + p.EngineCompany) +
                                 (p.EngineSource == "版本记录" ? " · (来源:版本记录)" : "");
            BtnPickEngine.Visibility = canPick ? Visibility.Visible : Visibility.Collapsed;
            // 游戏信息：公网IP（未启用直连则显示「中继模式」） + 传奇世界
            UpdateGameInfoLine();

            string realRoot = p.Root;
            TxtRealPath.Text = string.IsNullOrWhiteSpace(realRoot)
                ? "版本真实路径：未找到"
                : "版本真实路径：" + realRoot;
            TxtRealPath.ToolTip = TxtRealPath.Text;

            if (p.Ok)
            {
                TxtDetect.Text = "✅ 检测通过，可启动";
                TxtDetect.Foreground = (System.Windows.Media.Brush)FindResource("StatusGreen");
            }
            else
            {
                TxtDetect.Text = "⚠ 缺失: " + string.Join("、", p.Missing);
                TxtDetect.Foreground = (System.Windows.Media.Brush)FindResource("StatusAmber");
            }
            var detail = new System.Text.StringBuilder();
            detail.AppendLine("引擎exe: " + p.EngineExe);
            if (!string.IsNullOrWhiteSpace(p.EngineDesc)) detail.AppendLine("说明: " + p.EngineDesc);
            // Bytes are converted to megabytes with two decimals; for example, 3145728 bytes shows
            // as 3.00 MB.
            if (p.EngineSize > 0) detail.AppendLine("大小: " + (p.EngineSize / 1024.0 / 1024.0).ToString("F2") + " MB");
            detail.AppendLine();
            // One line per component with a mark for whether its executable exists, then the
            // preflight notes.
            foreach (var c in p.Components)
                detail.AppendLine((c.Exists ? "✅" : "❌") + " " + c.ExePath);
            if (p.Notes.Count > 0)
            {
                detail.AppendLine();
                foreach (var n in p.Notes) detail.AppendLine("· " + n);
            }
            TxtDetail.Text = detail.ToString();
        }

        /// <summary>
        /// Toggles the detail text and flips the arrow on the button to match.
        /// </summary>
        private void ToggleDetect_Click(object sender, RoutedEventArgs e)
        {
            bool show = TxtDetail.Visibility != Visibility.Visible;
            TxtDetail.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            BtnDetectToggle.Content = show ? "🔍 检测详情 ▴" : "🔍 检测详情 ▾";
        }

        private void Redetect_Click(object sender, RoutedEventArgs e) => Redetect();

        /// <summary>
        /// Needs the main view model as DataContext. Runs the export as a busy operation, so start
        /// and stop are blocked, and sends progress messages to the status line through the
        /// dispatcher. The finally block releases busy even if the export throws.
        /// </summary>
        private async void ExtractPack_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            if (!(DataContext is ViewModels.MainViewModel vm))
            {
                DarkDialog.ShowWarning("界面未就绪，请稍后重试。");
                return;
            }
            string engine = _lastPreflight?.EngineDisplay ?? "";
            _busy = true;
            SetBusy(true);
            BtnExtractPack.IsEnabled = false;
            try
            {
                await EnginePackExport.RunAsync(Window.GetWindow(this), vm, _root, engine,
                    msg => Dispatcher.Invoke(() => TxtStatus.Text = msg));
            }
            finally
            {
                _busy = false;
                SetBusy(false);
                BtnExtractPack.IsEnabled = true;
            }
        }

        private void PickEngine_Click(object sender, RoutedEventArgs e)
        {
            // A blank choice means the picker was cancelled, and nothing is written.
            string sel = EngineSelectWindow.Pick(Window.GetWindow(this));
            if (string.IsNullOrWhiteSpace(sel)) return;
            try
            {
                string cfg = System.IO.Path.Combine(_root, "dorrolix.config");
                // Other keys in dorrolix.config are kept. Write errors are ignored and the status
                // below still shows.
                var dict = System.IO.File.Exists(cfg)
                    ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(cfg, System.Text.Encoding.UTF8)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
                // The chosen name is stored under the engine key through MapEngineKey. The
                // detection is not rerun here; the status text asks the user to rescan.
                dict["engine"] = ServerController.MapEngineKey(sel);
                System.IO.File.WriteAllText(cfg, System.Text.Json.JsonSerializer.Serialize(dict,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
            }
            catch { }
            TxtStatus.Text = "引擎已设为「" + sel + "」，请点「重新检测」刷新组件列表。";
        }

        /// <summary>
        /// async void wrapper so that timer ticks, event handlers and finally blocks can start a
        /// refresh without awaiting it.
        /// </summary>
        private async void RefreshStatus() => await RefreshStatusAsync();

        /// <summary>手动刷新引擎/网关状态。</summary>
        public async System.Threading.Tasks.Task RefreshAsync()
        {
            await RefreshStatusAsync();
        }

        private async System.Threading.Tasks.Task RefreshStatusAsync()
        {
            // 鼠标左键按住时不刷新：避免「关闭设置返回首页」时正好赶上刷新、状态突变导致编辑区卡顿
            // （右键等其它按键不影响）；忙碌时不限制
            if (Mouse.LeftButton == MouseButtonState.Pressed && !_busy) return;
            // These two UI updates run before the overlap guard, so they happen even when another
            // refresh is in flight.
            UpdateGameInfoLine();
            UpdateProblemHint();
            if (_refreshing) return;
            _refreshing = true;
            var insts = _insts; // 在 UI 线程取快照，避免与 Initialize 竞态
            // Tool rows are copied out of the list, so the loop below is not affected if the list
            // changes while the method awaits.
            var toolsSnapshot = _rows.Where(r => r.IsTool).ToList();
            try
            {
                // Tool rows are not polled; each pass marks them not running and not hidden.
                foreach (var t in toolsSnapshot)
                {
                    (t.Running, t.Hidden) = (false, false);
                    PropertyChangedRefresh(t);
                }

                if (insts.Count > 0)
                {
                    string root = _root;
                    // Status, window visibility and the MySQL target are read on a worker thread.
                    // A row counts as hidden only when it is not MySQL, is running, and its window
                    // is not shown.
                    var result = await System.Threading.Tasks.Task.Run(() =>
                    {
                        var status = ServerController.GetStatus(insts);
                        var rowHidden = new Dictionary<string, bool>();
                        foreach (var c in insts)
                            rowHidden[c.Def.Key] = c.Def.Key != "MySQL" && status[c.Def.Key] && !ServerController.IsWindowShown(c);
                        string mysqlLine = null;
                        if (insts.Any(i => i.Def.Key == "MySQL"))
                        {
                            // The MySQL row's text shows whether it is running, with the two
                            // values ReadU2MySqlTarget returns for the root.
                            var (mp, mt) = ServerController.ReadU2MySqlTarget(root);
                            bool mr = status.TryGetValue("MySQL", out bool m) && m;
                            mysqlLine = $"数据库 MySQL（{(mr ? "运行中" : "未运行")} · {mp} · {mt}）";
                        }
                        return (status, rowHidden, mysqlLine);
                    });

                    var status = result.status;
                    var rowHidden = result.rowHidden;
                    var dbDisplay = result.mysqlLine;

                    // Rows whose key is missing from the result keep their old values. Any row
                    // seen running loses its failed mark.
                    foreach (var r in _rows)
                    {
                        if (r.IsTool) continue;
                        if (status.TryGetValue(r.Inst.Def.Key, out bool on)) r.Running = on;
                        if (rowHidden.TryGetValue(r.Inst.Def.Key, out bool hid)) r.Hidden = hid;
                        if (r.Running) r.Failed = false;
                    }

                    // Any running component locks the public-IP editing and the repair button
                    // until everything stops.
                    bool anyRunning = _rows.Any(r => !r.IsTool && r.Running);
                    UpdatePublicIpLock(anyRunning);
                    UpdateStandardFixLock(anyRunning);

                    var mysqlRow = _rows.FirstOrDefault(r => r.Inst.Def.Key == "MySQL");
                    // The display text is replaced and the change event raised only when the text
                    // actually changed.
                    if (mysqlRow != null && dbDisplay != null && mysqlRow.Inst.Display != dbDisplay)
                    {
                        mysqlRow.Inst.Display = dbDisplay;
                        mysqlRow.RaiseDisplayChanged();
                    }

                    string foreign = _foreignRunningRoot;
                    // 残留进程每 3 轮检测一次
                    if ((_refreshTick++ % 3) == 0)
                        foreign = await System.Threading.Tasks.Task.Run(ServerController.FindRunningServerRoot);
                    // A running server under this view's own root, compared by SameRoot, does not
                    // count as foreign.
                    _foreignRunningRoot = (!string.IsNullOrWhiteSpace(foreign) && !SameRoot(foreign, _root)) ? foreign : "";

                    UpdateButtons();
                    // Status text changes only when not busy, so progress messages from a running
                    // operation are not overwritten. A stale foreign-server warning is replaced
                    // with the default prompt once that server is gone.
                    if (!_busy)
                    {
                        if (!string.IsNullOrEmpty(_foreignRunningRoot))
                            TxtStatus.Text = "⚠ 另一版本服务端正在运行：" + _foreignRunningRoot + "（请先停止它）";
                        else if (TxtStatus.Text.StartsWith("⚠ 另一版本服务端正在运行"))
                            TxtStatus.Text = "勾选要启动的组件，点「启动全部」。";
                    }

                    if (_monitoring && !_busy)
                    {
                        // The owner handle is read once per pass and passed to every restart.
                        var owner = OwnerHwnd;
                        foreach (var c in _monitored)
                        {
                            if (!c.Exists) continue;
                            bool running = status.TryGetValue(c.Def.Key, out bool r) && r;
                            // A component seen running has its restart count reset to zero, so
                            // three new attempts are allowed after a later crash.
                            if (running) { _restartCount[c.Def.Key] = 0; continue; }

                            // MySQL 没起：不拉起引擎，避免引擎启动即退出造成重启循环。
                            // 先确保 MySQL 起来；MySQL 恢复后会在下一轮重试引擎拉起。
                            if (c.Def.Key == "M2Server" && !MySqlHelper.IsReady(_root))
                            {
                                TxtStatus.Text = "MySQL 未运行，引擎暂不重启：" + MySqlHelper.Describe(_root);
                                // 不计入重启次数，确保 MySQL 一恢复就能立刻拉起引擎
                                _ = MySqlHelper.EnsureRunningAsync(_root, m => Dispatcher.Invoke(() => TxtStatus.Text = m));
                                continue;
                            }

                            // After three attempts in a row without the component being seen
                            // running, it is no longer restarted until StopWatchdog or a new
                            // start-all clears the counts.
                            int n = _restartCount.TryGetValue(c.Def.Key, out var v) ? v : 0;
                            if (n >= 3) continue;
                            _restartCount[c.Def.Key] = n + 1;
                            // The count is raised before the attempt, so a failed start also uses
                            // one of the three tries. A new window is hidden after up to 12000 ms
                            // when the component's ini section asks for a hidden window.
                            if (ServerController.StartOne(c, owner, out string msg, out bool createdWin))
                            {
                                if (createdWin && ServerController.ReadWindowHidden(c.Root, c.Def.IniSection))
                                    ServerController.HideWindowWhenReadyAsync(c, 12000);
                                TxtStatus.Text = "🔁 检测到 " + c.Display + " 已关闭，正在自动重启…";
                            }
                        }
                    }

                }
            }
            catch { }
            finally
            {
                // The finally block clears the guard and raises StateChanged even when a step
                // threw, so the next tick can refresh again.
                _refreshing = false;
                StateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Zero when the view has no window or the window has no handle yet; started components
        /// then get no owner.
        /// </summary>
        private IntPtr OwnerHwnd
        {
            get
            {
                var w = Window.GetWindow(this);
                return w == null ? IntPtr.Zero : new WindowInteropHelper(w).Handle;
            }
        }

        /// <summary>
        /// Reads both properties and discards the values; nothing is raised or stored here.
        /// </summary>
        private static void PropertyChangedRefresh(ComponentRow row)
        {
            _ = row.Running; _ = row.Hidden;
        }

        /// <summary>外部（如切换目录）可主动停止看门狗，避免误判"异常退出"把组件拉起。</summary>
        public void StopWatchdog()
        {
            // Clears the switch, the monitored list and the counters together, so nothing from an
            // earlier run triggers a restart.
            _monitoring = false;
            _monitored.Clear();
            _restartCount.Clear();
        }

        /// <summary>
        /// A single button does both jobs: if any non-tool component runs it stops everything,
        /// otherwise it starts the selected components interactively.
        /// </summary>
        private async void StartStop_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _insts.Count == 0) return;
            bool anyRunning = _rows.Any(r => !r.IsTool && r.Running);
            if (anyRunning)
                await RunStopAllAsync();
            else
                await RunStartAllAsync(true);
        }

        private void Secondary_Click(object sender, RoutedEventArgs e)
        {
            // Starts a stop without awaiting it; RunStopAllAsync returns at once if busy.
            if (_busy) return;
            _ = RunStopAllAsync();
        }

        // ---------------- 外部调用 ----------------
        public Task StartAllAsync(bool interactive = true) => RunStartAllAsync(interactive);
        /// <summary>
        /// True only when, after the stop, no component reports running. A failing status query
        /// gives false, and so does a skipped stop when the view was busy.
        /// </summary>
        public async Task<bool> StopAllAsync()
        {
            await RunStopAllAsync();
            try
            {
                var status = ServerController.GetStatus(_insts);
                return !_insts.Any(i => status.TryGetValue(i.Def.Key, out bool r) && r);
            }
            catch { return false; }
        }

        /// <summary>强制停止全部组件（版本切换/释放资源等），并等待进程确已结束。</summary>
        public async Task<bool> ForceStopAllAsync(int waitMs = 10000)
        {
            // 等当前忙碌操作（如刚触发的启动/停止）结束
            for (int i = 0; i < 50 && _busy; i++)
                await Task.Delay(100);
            // The loop above waits at most 50 × 100 ms, five seconds, for a busy operation; if it
            // is still busy, this stop returns at once and the poll below decides the result.
            await RunStopAllAsync();

            // 进程确已结束才返回
            var sw = Stopwatch.StartNew();
            // Polls every 200 ms until no component runs or waitMs passes, about 50 polls with the
            // default 10000. A failing status query counts as not running.
            while (sw.ElapsedMilliseconds < waitMs)
            {
                bool running = false;
                try
                {
                    var status = ServerController.GetStatus(_insts);
                    running = _insts.Any(i => status.TryGetValue(i.Def.Key, out bool r) && r);
                }
                catch { }
                if (!running) return true;
                await Task.Delay(200);
            }
            return false;
        }

        private async Task RunStartAllAsync(bool interactive = true)
        {
            // The busy and empty checks stay in the core; this flag keeps a second start out
            // while the first still awaits its pre-start steps.
            if (_starting) return;
            _starting = true;
            try { await RunStartAllCoreAsync(interactive); }
            finally { _starting = false; }
        }

        /// <summary>
        /// Steps in order: refuse if another root runs the server, build the start list, clear the
        /// run log, unblock executables, seed the database from its template, self-heal
        /// configuration, make sure the database library and MySQL are ready, restore missing
        /// components, then start the chosen components in order and check the results.
        /// </summary>
        private async Task RunStartAllCoreAsync(bool interactive)
        {
            if (_busy || _insts.Count == 0) return;

            // 检查是否有另一版本的服务端正在运行（端口会冲突）
            string running = ServerController.FindRunningServerRoot();
            // A server running under another root would hold the same ports, so the start stops
            // here with a message.
            if (!string.IsNullOrWhiteSpace(running) && !SameRoot(running, _root))
            {
                TxtStatus.Text = "另一版本服务端正在运行（" + running + "），请先停止它。";
                return;
            }

            // When a MySQL component exists and is not selected, it is put at the front; for
            // example, a selection of [M2Server] becomes [MySQL, M2Server].
            var chosen = _rows.Where(r => r.Selected && !r.IsTool).Select(r => r.Inst).ToList();
            var db = _insts.FirstOrDefault(i => i.Def.Key == "MySQL");
            if (db != null && !chosen.Contains(db))
                chosen.Insert(0, db);

            if (chosen.Count == 0)
            {
                TxtStatus.Text = "请先勾选要启动的组件。";
                return;
            }
            // The run log is cleared at the start of each run, so it only holds messages from this
            // start.
            ClearRunLog();
            LogStatus("准备启动 " + chosen.Count + " 个组件…");
            // Unblocking touches files, so it runs on a worker thread. The status line reports the
            // count only when it is above zero.
            int unblocked = await System.Threading.Tasks.Task.Run(() => ServerController.UnblockVersionExes(_root));
            if (unblocked > 0)
                TxtStatus.Text = $"已解除 {unblocked} 个引擎文件的网络锁定标记";
            // A non-null result means a database file was created from the template, and the user
            // is told to import data.
            var seeded = await System.Threading.Tasks.Task.Run(() => DbcHelper.SeedA3DbFromTemplate(_root));
            if (seeded != null)
                TxtStatus.Text = "已从结构模板创建 DB\\A3DB.db，请用「数据库管理」导入数据";

            // 启动前自愈
            string extIp = ShowPublicIp
                ? (SettingsHelper.Current?.PublicHostIp ?? "")
                : "";
            // The external IP passed to self-heal is empty when the public-IP panel is hidden,
            // whatever is saved.
            SelfHeal.Apply(_root, extIp, LogStatus);

            // 启动前确保 DBC2000 就绪
            string libUrl = SettingsHelper.Load().RelayServerUrl.TrimEnd('/') + "/static/zips/64_DBC2000.zip";
            // The start is cancelled when the database library cannot be made ready.
            bool dbcReady = await DbcHelper.EnsureReadyAsync(_root, libUrl, LogStatus);
            if (!dbcReady) { TxtStatus.Text = "DBC2000 未就绪，已取消启动"; return; }

            // 每次启动引擎前先启动数据库
            if (ServerController.IsU2Root(_root))
            {
                TxtStatus.Text = MySqlHelper.Describe(_root);
                await Task.Delay(600);
            }
            // MySQL must run before any engine starts; if it cannot be started, the whole start is
            // cancelled.
            if (!await MySqlHelper.EnsureRunningAsync(_root, LogStatus))
            {
                TxtStatus.Text = "MySQL 未运行，已取消启动 · " + MySqlHelper.Describe(_root);
                return;
            }

            // All detected components count, not just selected ones, so a missing unselected
            // component still triggers a restore.
            var missing = _insts.Where(c => !c.Exists).ToList();
            if (missing.Count > 0)
            {
                string names = string.Join("、", missing.Select(m => System.IO.Path.GetFileName(m.ExePath)));
                string engine = ServerController.IdentifyEngineName(_root);
                // A blank pack key means the engine maps to no component pack. A non-interactive
                // start stops here. An interactive one asks the user for an engine, and stops if
                // the user cancels or picks one without a pack.
                if (string.IsNullOrWhiteSpace(ServerController.PackKey(engine)))
                {
                    if (!interactive)
                    {
                        TxtStatus.Text = "缺少组件：" + names + "（引擎「" + engine + "」无法映射到组件包）";
                        return;
                    }
                    // 无法按目录/exe 判定时弹出引擎选择，并回写 dorrolix.config
                    string sel = EngineSelectWindow.Pick(Window.GetWindow(this));
                    if (string.IsNullOrWhiteSpace(sel)) return;
                    engine = sel;
                    if (string.IsNullOrWhiteSpace(ServerController.PackKey(sel)))
                    {
                        TxtStatus.Text = "缺少组件：" + names + "（所选引擎「" + sel + "」暂无组件包）";
                        DarkDialog.ShowWarning("所选引擎「" + sel + "」暂无对应组件包，请手动补齐后再启动。");
                        return;
                    }
                    // Read-modify-write keeps other keys in dorrolix.config. A missing file, or
                    // one that parses to null, starts from an empty map. Write errors are ignored.
                    try
                    {
                        string cfg = System.IO.Path.Combine(_root, "dorrolix.config");
                        var dict = System.IO.File.Exists(cfg)
                            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(cfg, System.Text.Encoding.UTF8)) ?? new Dictionary<string, string>()
                            : new Dictionary<string, string>();
                        dict["engine"] = ServerController.MapEngineKey(sel);
                        System.IO.File.WriteAllText(cfg, System.Text.Json.JsonSerializer.Serialize(dict,
                            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
                    }
                    catch { }
                }
                // Interactive starts ask before downloading; non-interactive ones download
                // straight away and only report it.
                if (interactive)
                {
                    bool ok = DarkDialog.ShowConfirm(
                        "检测到缺少以下组件：\n" + names + "\n\n是否从服务器下载「" + engine + "」组件包并自动替换？",
                        "缺少组件");
                    if (!ok) return;
                }
                else
                {
                    TxtStatus.Text = "缺少组件：" + names + "，正在自动下载「" + engine + "」组件包…";
                }
                _busy = true;
                SetBusy(true);
                try
                {
                    string url = SettingsHelper.Load().RelayServerUrl;
                    ShowRestoreBar(true, indeterminate: true);
                    // The progress callback runs off the UI thread and is marshalled back. A
                    // fraction of zero or more makes the bar determinate, for example 0.42 shows
                    // 42; a negative fraction switches back to indeterminate.
                    var r = await ServerController.RestoreMissingAsync(url, _root, missing, engine,
                        (msg, frac) => Dispatcher.Invoke(() =>
                        {
                            TxtStatus.Text = msg;
                            TxtDetect.Text = msg;
                            TxtDetect.Foreground = (System.Windows.Media.Brush)FindResource("StatusGold");
                            if (frac >= 0)
                            {
                                RestoreBar.IsIndeterminate = false;
                                RestoreBar.Value = frac * 100;
                            }
                            else
                                RestoreBar.IsIndeterminate = true;
                        }));
                    RestoreBar.Value = 100;
                    // On failure, the message goes to both status lines and the start stops; the
                    // finally block still releases busy.
                    if (!r.Ok)
                    {
                        TxtStatus.Text = r.Message;
                        TxtDetect.Text = "⚠ " + r.Message;
                        TxtDetect.Foreground = (System.Windows.Media.Brush)FindResource("StatusAmber");
                        return;
                    }
                    TxtStatus.Text = r.Message;

                    // Selection is remembered by component key, so the rebuilt rows keep the
                    // user's choices after Resolve runs again on the restored root.
                    var selected = _rows.Where(r => r.Selected).Select(r => r.Inst.Def.Key).ToHashSet();
                    _insts = ServerController.Resolve(_root);
                    _rows.Clear();
                    foreach (var c in _insts)
                        _rows.Add(new ComponentRow(c) { Selected = selected.Contains(c.Def.Key) });
                    foreach (var t in ServerController.ResolveTools(_root))
                        _rows.Add(new ComponentRow(t) { Selected = false, IsTool = true });
                    chosen = _rows.Where(r => r.Selected && !r.IsTool).Select(r => r.Inst).ToList();

                    // Preflight runs again on the original deploy directory so the detection panel
                    // shows the restored files.
                    var preflight = ServerController.Preflight(_deployDir);
                    PopulateDetect(preflight);
                    TxtDetect.Text = "✅ 组件已补全，正在启动…";
                    TxtDetect.Foreground = (System.Windows.Media.Brush)FindResource("StatusGreen");
                }
                catch (Exception ex)
                {
                    TxtStatus.Text = "下载/修复失败: " + ex.Message;
                    return;
                }
                finally
                {
                    ShowRestoreBar(false);
                    _busy = false;
                    SetBusy(false);
                }
            }

            // The restore section released busy in its finally block, so the start takes it again
            // here.
            _busy = true;
            SetBusy(true);
            try
            {
                // Failed marks from an earlier run are cleared before this start sets new ones.
                foreach (var row in _rows) row.Failed = false;

                nint hwnd = OwnerHwnd;
                // The start waits one second after self-heal before launching anything.
                LogStatus("自愈检查结束，1 秒后启动引擎…");
                await Task.Delay(1000);
                TxtStatus.Text = "正在按顺序启动 " + chosen.Count + " 个组件...";
                // StartAllAsync returns the components that failed to start; their rows are marked
                // failed by key.
                var failed = await ServerController.StartAllAsync(chosen, hwnd, LogStatus);

                foreach (var f in failed)
                {
                    var row = _rows.FirstOrDefault(r => r.Inst.Def.Key == f.Def.Key);
                    if (row != null) row.Failed = true;
                }

                // Started means chosen minus failed, matched by key.
                var started = chosen.Where(c => !failed.Any(f => f.Def.Key == c.Def.Key)).ToList();
                if (started.Count > 0)
                {
                    // With at least one success, the watchdog restarts with fresh counters, and
                    // polling plus an immediate refresh begin.
                    _monitoring = true;
                    _monitored = started;
                    _restartCount.Clear();
                    StartTimer();
                    RefreshNow();
                }

                if (failed.Count > 0)
                {
                    string badNames = string.Join("、", failed.Select(f => f.Display));
                    TxtStatus.Text = "⚠ " + failed.Count + " 个组件未启动成功：" + badNames + (started.Count > 0 ? " · 其余 " + started.Count + " 个监控中" : "");
                    if (interactive)
                        DarkDialog.ShowWarning("以下组件未启动成功：\n" + badNames + "\n\n可能缺少核心文件（引擎的 Envir/Data 等），或配置有误。\n请检查后重试。");
                }
                else
                {
                    TxtStatus.Text = "✅ 已启动 " + chosen.Count + " 个组件 · 监控中（异常退出将自动重启）";
                }

                // 启动引擎后检测端口是否对外开放
                if (ShowPublicIp && ChkPublicIp.IsChecked == true)
                    _ = CheckPublicPortsAsync();

                // 启动后校验直连配置，未生效时弹窗提示
                if (ShowPublicIp && ChkPublicIp.IsChecked == true)
                {
                    // The saved IP is compared with the files on a worker thread. Any returned
                    // entries are settings that did not take effect, and the user is told to check
                    // whether the directory can be written.
                    string pubIp = SettingsHelper.Current?.PublicHostIp ?? "";
                    var leftovers = await Task.Run(() => EngineNetConfig.VerifyDirectConfig(_root, pubIp));
                    if (leftovers.Count > 0)
                    {
                        TxtStatus.Text = "⚠ 部分引擎 IP 配置未生效（见弹窗）";
                        DarkDialog.ShowWarning(
                            "以下引擎 IP 配置未能写入，外网可能连不进来：\n\n· " + string.Join("\n· ", leftovers) +
                            "\n\n请检查版本目录是否可写（是否被安全软件锁定），然后重新启动全部。", "直连配置校验");
                    }
                }

                // U2 主引擎在直连模式下启动失败时，提示可能与公网IP配置有关
                if (ServerController.IsU2Root(_root) && ShowPublicIp && ChkPublicIp.IsChecked == true
                    && failed.Any(f => f.Def.Key == "M2Server"))
                {
                    // Shown only for a root that IsU2Root accepts, with direct mode on and
                    // M2Server among the failed components.
                    DarkDialog.ShowWarning(
                        "U2 主引擎未能启动。\n\n若本机在 NAT 后，GameServer.ini 的 GSIP/GDIP 设为公网IP可能导致引擎内部连接失败。\n" +
                        "可取消「启用公网IP直连模式」后重新启动，确认是否为该原因。", "U2 引擎启动失败");
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "启动失败: " + ex.Message;
            }
            finally
            {
                // Busy is released and a refresh requested whatever happened, so rows and buttons
                // show the real process state.
                _busy = false;
                SetBusy(false);
                RefreshStatus();
            }
        }

        /// <summary>
        /// Resets the bar to zero each time it is shown. Hiding does not reset the value.
        /// </summary>
        private void ShowRestoreBar(bool show, bool indeterminate = false)
        {
            if (show)
            {
                RestoreBar.Visibility = Visibility.Visible;
                RestoreBar.IsIndeterminate = indeterminate;
                RestoreBar.Value = 0;
            }
            else
            {
                RestoreBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Safe to pass as a callback from worker threads: calls from other threads are sent to the
        /// UI thread. Blank messages are dropped. Each message sets the status line, shows the log
        /// panel and is appended to the run log.
        /// </summary>
        private void LogStatus(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg))
                return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => LogStatus(msg));
                return;
            }
            TxtStatus.Text = msg;
            LogPanel.Visibility = Visibility.Visible;
            TxtRunLog.AppendText(msg + Environment.NewLine);
            TxtRunLog.ScrollToEnd();
        }

        /// <summary>
        /// Empties the log and hides its panel until the next LogStatus.
        /// </summary>
        private void ClearRunLog()
        {
            TxtRunLog.Clear();
            LogPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Stops hosting first, then disables the watchdog, so components being stopped are not
        /// restarted by a refresh pass. The component list is copied before the worker stops them
        /// with an 800 ms settle time. The finally block releases busy and refreshes.
        /// </summary>
        private async Task RunStopAllAsync()
        {
            if (_busy || _insts.Count == 0) return;
            // 先关闭联机，再停止组件
            if (SettingsHelper.Current != null && HostRuntime.Current is { IsHosting: true } hr)
            {
                TxtStatus.Text = "正在关闭联机…";
                // A failure to stop hosting is ignored, so the components are still stopped.
                try { await hr.StopHostAsync(); } catch { }
            }
            StopWatchdog();
            _busy = true;
            SetBusy(true);
            TxtStatus.Text = "正在停止全部组件...";
            try
            {
                var insts = _insts;
                await Task.Run(() => ServerController.StopAll(insts, msg => Dispatcher.Invoke(() => TxtStatus.Text = msg), settleMs: 800));
                TxtStatus.Text = "全部组件已停止。";
            }
            catch (Exception ex) { TxtStatus.Text = "停止失败: " + ex.Message; }
            finally
            {
                _busy = false;
                SetBusy(false);
                RefreshStatus();
            }
        }

        // 点击列表项：在状态栏显示该组件信息
        private void Row_Click(object sender, MouseButtonEventArgs e)
        {
            // MySQL rows show the database description; other rows show their executable path when
            // it has one.
            if ((sender as FrameworkElement)?.DataContext is not ComponentRow row)
                return;
            if (row.Inst.Def.Key == "MySQL")
            {
                TxtStatus.Text = MySqlHelper.Describe(_root);
                return;
            }
            if (!string.IsNullOrWhiteSpace(row.Inst.ExePath))
                TxtStatus.Text = row.Inst.ExePath;
        }

        // 切换组件窗口显示/隐藏
        private void ToggleWindow_Click(object sender, RoutedEventArgs e)
        {
            // The row's current hidden flag is passed as the show argument, so a hidden window is
            // shown and a shown one hidden. The row flag flips only when the call does not throw.
            if ((sender as FrameworkElement)?.DataContext is not ComponentRow row) return;
            var c = row.Inst;
            bool hidden = row.Hidden;
            try
            {
                ServerController.SetWindowShown(c, hidden);
                row.Hidden = !hidden;
                TxtStatus.Text = hidden ? "已显示 " + c.Display + " 窗口" : "已隐藏 " + c.Display + " 窗口";
            }
            catch (Exception ex) { TxtStatus.Text = "切换失败: " + ex.Message; }
        }
        /// <summary>
        /// Trailing separators are trimmed and case is ignored; for example, "D:\Srv\" and "d:\srv"
        /// are the same. Relative paths and links are not resolved.
        /// </summary>
        private static bool SameRoot(string a, string b)
        {
            string N(string s) => s.TrimEnd(
                System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            return string.Equals(N(a), N(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets _busy itself, so callers that also assign the field get the same value. While busy,
        /// the progress bar shows an indeterminate animation until the busy state ends.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            RestoreBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            RestoreBar.IsIndeterminate = busy;
            BtnStartStop.Cursor = busy ? Cursors.Wait : Cursors.Hand;
            UpdateButtons();
        }

        /// <summary>
        /// Checks in order: busy disables the main button; a foreign running server disables
        /// starting and shows the clean-up button; otherwise the button becomes stop or start
        /// depending on whether anything runs. StateChanged is raised on every branch.
        /// </summary>
        private void UpdateButtons()
        {
            bool anyRunning = _rows.Any(r => !r.IsTool && r.Running);
            bool anyNotRunning = _rows.Any(r => r.Selected && !r.Running && !r.IsTool);
            UpdateStandardFixLock(anyRunning);

            // 次要按钮始终隐藏
            BtnSecondary.Visibility = Visibility.Collapsed;

            if (_busy)
            {
                BtnStartStop.Content = "⏳ 正在执行…";
                BtnStartStop.IsEnabled = false;
                BtnStartStop.Opacity = 0.75;
                BtnSecondary.IsEnabled = false;
                StateChanged?.Invoke();
                return;
            }
            BtnStartStop.Opacity = 1.0;
            BtnSecondary.IsEnabled = true;

            // 另一版本服务端在运行时禁止启动当前版本
            if (!string.IsNullOrEmpty(_foreignRunningRoot))
            {
                BtnStartStop.Content = "🚀 启动全部";
                BtnStartStop.Style = (System.Windows.Style)FindResource("GreenButton");
                BtnStartStop.IsEnabled = false;
                BtnStartStop.ToolTip = "检测到另一版本的服务端正在运行：\n" + _foreignRunningRoot +
                                       "\n\n端口 7000/7100/7200 已被占用，请先停止它再启动当前版本。";
                BtnCleanStray.Visibility = Visibility.Visible; // 残留/误判时给出明确清理入口
                StateChanged?.Invoke();
                return;
            }
            BtnCleanStray.Visibility = Visibility.Collapsed;
            BtnStartStop.ToolTip = null;
            // 窄宽度且没有组件在运行时隐藏大按钮，运行中仍显示以便停止
            BtnStartStop.Visibility = CompactMode && !anyRunning ? Visibility.Collapsed : Visibility.Visible;
            UpdateProblemHint();
            BtnStartStop.Content = anyRunning ? "⏹ 停止全部" : "🚀 启动全部";
            BtnStartStop.Style = (System.Windows.Style)FindResource(anyRunning ? "DangerWarmButton" : "GreenButton");
            // Enabled when there is something to stop or a selected, not-running component to
            // start.
            BtnStartStop.IsEnabled = (anyRunning || anyNotRunning);
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Acts only on the foreign root found by the last refresh, not on a newly resolved
        /// directory. After confirmation, the engine processes and MySQL under that root are
        /// stopped on a worker thread, and the warning is cleared.
        /// </summary>
        private async void CleanStray_Click(object sender, RoutedEventArgs e)
        {
            // 直接针对「检测到的另一版本残留目录」处理，避免 Resolve 走错目录结束错进程
            string target = _foreignRunningRoot;
            if (string.IsNullOrWhiteSpace(target))
            {
                TxtStatus.Text = "未检测到残留的服务端进程。";
                return;
            }
            if (!DarkDialog.ShowConfirm("将结束以下目录中的引擎与网关进程（含残留的 MySQL）：\n\n" + target + "\n\n确定继续？", "一键清理残留"))
                return;
            BtnCleanStray.IsEnabled = false;
            TxtStatus.Text = "正在清理残留进程…";
            try
            {
                await Task.Run(() =>
                {
                    ServerController.StopEngineUnderRoot(target, msg => Dispatcher.Invoke(() => TxtStatus.Text = msg), 900);
                    MySqlHelper.StopForRoot(target, msg => Dispatcher.Invoke(() => TxtStatus.Text = msg));
                });
                // Cleared at once so the start button is enabled again on the refresh in the
                // finally block.
                _foreignRunningRoot = "";
                TxtStatus.Text = "✅ 残留进程已清理，可以启动当前版本。";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "清理失败: " + ex.Message;
            }
            finally
            {
                BtnCleanStray.IsEnabled = true;
                RefreshStatus();
            }
        }

        /// <summary>
        /// Changing a row's selection re-evaluates whether the start button can be enabled.
        /// </summary>
        private void RowSel_Changed(object sender, RoutedEventArgs e) => UpdateButtons();
    }
}
