/*
 * Runs a three-step modal flow: pick a server folder and probe it without changing files, then
 * optionally stop a running engine and standardize its components, then report the outcome.
 * PickAndProbeAsync fills the _folder, _serverRoot, _engine, _launchExe, _patchDir and
 * _runningRoot fields, and ExecuteAsync and BuildResult read them later, so the probe must finish
 * before the import starts. Run reads _result once DialogDimmer.ShowDimmed returns. The _busy flag
 * stops Escape, cancel, reselect and the primary button from acting while async work runs. The log
 * and status helpers re-invoke themselves on the UI thread because the stop callback may run on a
 * worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObbeLix.Client.Helpers;
using Microsoft.Win32;

namespace ObbeLix.Client.Views
{
    /// <summary>导入版本结果。</summary>
    public sealed class ImportVersionResult
    {
        /// <summary>替换为标准引擎/网关 = 完整标准版；不替换 = 原始版。</summary>
        public bool Standardized;
        public string Folder = "";       // 用户选的文件夹
        /// <summary>
        /// Can differ from Folder when probing finds the engine in a subdirectory of the chosen
        /// folder.
        /// </summary>
        public string ServerRoot = "";   // 真正找到的引擎根目录
        public string Engine = "";
        /// <summary>
        /// Copied from the validator's detection, and empty when the validator reports null.
        /// </summary>
        public string LaunchExe = "";
        public string PatchDir = "";
    }

    /// <summary>
    /// 导入版本弹窗：选文件夹 → 检测 → [开始导入]。
    /// 导入在当前应用实例内完成，并停止当前引擎。
    /// </summary>
    public partial class ImportVersionDialog : Window
    {
        /// <summary>
        /// True while probing or importing. GoToStep disables the close button from this flag, and
        /// each handler returns early while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Stays null if stopping the engine fails or an exception is thrown, so Run returns null
        /// in those cases as well.
        /// </summary>
        private ImportVersionResult? _result;

        /// <summary>
        /// The constructor is private, so instances come only from Run.
        /// </summary>
        private ImportVersionDialog()
        {
            InitializeComponent();
            KeyDown += (_, e) => { if (e.Key == Key.Escape && !_busy) Close(); };
        }

        public static ImportVersionResult? Run(Window owner)
        {
            var dlg = new ImportVersionDialog { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            DialogDimmer.ShowDimmed(dlg, owner);
            return dlg._result;
        }

        /// <summary>
        /// Matches the visible panel (1 intro, 2 detection, 3 run), and Primary_Click branches on
        /// it.
        /// </summary>
        private int _step = 1;
        private string _folder = "";
        private string _serverRoot = "";
        private string _engine = "";
        private string _launchExe = "";
        private string _patchDir = "";
        /// <summary>
        /// Captured during the probe, so an engine started after probing is not stopped by
        /// ExecuteAsync.
        /// </summary>
        private string _runningRoot = "";            // 当前正在运行的引擎目录（空 = 未运行）

        /// <summary>
        /// Shows only the panel for the given step and sets the primary button's label for it; the
        /// cancel button is hidden once a result exists. Values outside 1–3 leave the primary
        /// button as it was.
        /// </summary>
        private void GoToStep(int step)
        {
            _step = step;
            PanelIntro.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelDetect.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            PanelRun.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            BtnReselect.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            BtnCancel.Visibility = _result == null ? Visibility.Visible : Visibility.Collapsed;
            BtnClose.IsEnabled = !_busy;

            switch (step)
            {
                case 1:
                    BtnPrimary.Content = "选择版本文件夹";
                    BtnPrimary.IsEnabled = true;
                    BtnPrimary.Visibility = Visibility.Visible;
                    break;
                case 2:
                    BtnPrimary.Content = "开始导入";
                    BtnPrimary.IsEnabled = true;
                    BtnPrimary.Visibility = Visibility.Visible;
                    break;
                case 3:
                    BtnPrimary.Content = "处理中…";
                    BtnPrimary.IsEnabled = false;
                    BtnPrimary.Visibility = Visibility.Visible;
                    break;
            }

            // Highlights only the chip of the current step.
            SetChip(Chip1, Chip1Text, step == 1);
            SetChip(Chip2, Chip2Text, step == 2);
            SetChip(Chip3, Chip3Text, step == 3);
        }

        private void SetChip(Border chip, TextBlock text, bool active)
        {
            chip.Background = (System.Windows.Media.Brush)FindResource(active ? "StatusGold" : "InputBg");
            text.Foreground = (System.Windows.Media.Brush)FindResource(active ? "BtnTextDark" : "TextDim");
            text.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// In step 3 only Finish re-enables the button, so reaching Close here makes it the done
        /// action.
        /// </summary>
        private async void Primary_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            if (_step == 1) { await PickAndProbeAsync(); return; }
            if (_step == 2) { await ExecuteAsync(); return; }
            Close();
        }

        /// <summary>
        /// Reruns the whole probe, overwriting every detected field and the replace checkbox.
        /// </summary>
        private async void Reselect_Click(object sender, RoutedEventArgs e)
        {
            if (!_busy) await PickAndProbeAsync();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { if (!_busy) Close(); }

        /// <summary>与标准引擎的 MD5 签名对比，UI 展示非标准文件并给出替换建议。</summary>
        private async System.Threading.Tasks.Task CompareStandardEngineAsync(string engine, bool hasPack)
        {
            // Without a pack key there is no standard signature to fetch, so the compare panel is
            // left untouched.
            var packKey = ServerController.PackKey(engine);
            if (string.IsNullOrWhiteSpace(packKey)) return;

            PanelEngineCompare.Visibility = Visibility.Visible;
            TxtEngineCompareTitle.Text = "🔎 标准引擎对比";
            TxtEngineCompareTitle.Foreground = (System.Windows.Media.Brush)FindResource("TextHeading");
            TxtEngineCompareBody.Text = "正在核对组件 MD5…";

            // A null signature means nothing to compare against; the message depends on whether
            // online mode is enabled.
            var sig = await EngineSignature.GetAsync(packKey);
            if (sig == null)
            {
                TxtEngineCompareBody.Text = AccountRoles.OnlineEnabled()
                    ? "服务器暂无该引擎的标准组件特征，未做对比。"
                    : "离线模式且无缓存，未做对比。";
                return;
            }

            // Compares against _serverRoot rather than a path parameter, so PickAndProbeAsync sets
            // _serverRoot before it awaits this method.
            var cmp = sig.Compare(_serverRoot);
            if (cmp.AllMatched)
            {
                PanelEngineCompare.BorderBrush = (System.Windows.Media.Brush)FindResource("StatusGreen");
                TxtEngineCompareTitle.Foreground = (System.Windows.Media.Brush)FindResource("StatusGreen");
                TxtEngineCompareTitle.Text = "✅ 当前已是标准引擎（" + sig.Engine + "）";
                TxtEngineCompareBody.Text = $"{cmp.Files.Count} 个组件 MD5 全部一致，无需替换。";
                // Unchecking here makes ExecuteAsync skip standardization for an engine that
                // already matches.
                ChkAutoReplace.IsChecked = false;
                ChkAutoReplace.Visibility = Visibility.Collapsed;
                return;
            }

            // At most four names per list; with six mismatched files only the first four are
            // named, and cmp.Summary carries the totals.
            var names = string.Join("、", cmp.Mismatched.Select(f => f.Name).Take(4));
            var missNames = string.Join("、", cmp.Missing.Select(f => f.Name).Take(4));
            PanelEngineCompare.BorderBrush = (System.Windows.Media.Brush)FindResource("WarningAmber");
            TxtEngineCompareTitle.Foreground = (System.Windows.Media.Brush)FindResource("WarningAmber");
            TxtEngineCompareTitle.Text = "⚠ 非标准引擎（标准：" + sig.Engine + "），建议替换";
            TxtEngineCompareBody.Text = cmp.Summary
                + (names.Length > 0 ? "\n非标准组件：" + names : "")
                + (missNames.Length > 0 ? "\n缺失组件：" + missNames : "")
                + "\n不替换为标准引擎时，DORROLIX 登录器可能无法登录此版本。";
            ChkAutoReplace.Visibility = Visibility.Visible;
            // Called only when hasPack is true, so this re-checks the box.
            ChkAutoReplace.IsChecked = hasPack;
            TxtAutoReplaceLabel.Text = "替换为 DORROLIX 标准引擎与网关（AFT3 会同时转换数据库，原库自动备份）";
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        // ==================================================================
        // 步骤 1 → 2：选文件夹 + 检测（不修改任何文件）
        // ==================================================================
        private async System.Threading.Tasks.Task PickAndProbeAsync()
        {
            // Cancelling the picker leaves the current step and all detected fields as they were.
            var dlg = new OpenFolderDialog { Title = "选择服务端版本文件夹" };
            if (dlg.ShowDialog() != true) return;   // 取消选文件夹 = 不做事

            // Normalized so the case-insensitive comparison with _serverRoot is not misled by
            // relative or differently written paths.
            var folder = Path.GetFullPath(dlg.FolderName);
            if (!Directory.Exists(folder)) return;

            _busy = true;
            BtnPrimary.IsEnabled = false;
            BtnPrimary.Content = "检测中…";
            try
            {
                // Validation runs on the thread pool to keep the dialog responsive.
                var detect = await System.Threading.Tasks.Task.Run(() => VersionValidator.Validate(folder));

                // 真正的引擎根：优先 Validate 探测到的（可能是文件夹的子目录），否则就是所选目录
                var pre = ServerController.Preflight(!string.IsNullOrWhiteSpace(detect.DetectedPath)
                                                     && Directory.Exists(detect.DetectedPath)
                                                     ? detect.DetectedPath
                                                     : folder);

                // Root priority: the Preflight root, then the validator's detected path, then the
                // chosen folder, and each only if the directory exists. Example: picking X where
                // the validator finds X\Server and Preflight gives no root yields X\Server, and
                // the engine line notes the subdirectory.
                _folder = folder;
                _serverRoot = !string.IsNullOrWhiteSpace(pre.Root) && Directory.Exists(pre.Root)
                               ? pre.Root
                               : (!string.IsNullOrWhiteSpace(detect.DetectedPath) && Directory.Exists(detect.DetectedPath)
                                   ? detect.DetectedPath
                                   : folder);
                _engine = pre.EngineDisplay;
                // Falls back when Preflight gives no name or its unrecognized marker: first the
                // validator's name, then a name identified from the root. A result that is still
                // empty becomes the marker, so _engine is never empty.
                if (string.IsNullOrWhiteSpace(_engine) || _engine == "未识别")
                    _engine = !string.IsNullOrWhiteSpace(detect.EngineDisplay)
                        ? detect.EngineDisplay
                        : ServerController.IdentifyEngineName(_serverRoot);
                if (string.IsNullOrWhiteSpace(_engine)) _engine = "未识别";
                _launchExe = detect.LaunchExe ?? "";
                _patchDir = detect.PatchDir ?? "";

                // ExecuteAsync decides whether to stop anything from this value alone.
                _runningRoot = ServerController.FindRunningServerRoot();

                TxtDetectPath.Text = _serverRoot;
                TxtDetectEngine.Text = "引擎：" + _engine + (string.Equals(_serverRoot, _folder, StringComparison.OrdinalIgnoreCase)
                    ? "" : "（已自动定位子目录）");

                var checks = new List<string>();
                void Add(bool ok, string label) => checks.Add($"{(ok ? "✅" : "❌")} {label}");
                Add(detect.HasEngine, "引擎进程");
                Add(detect.HasSetup, "配置（!Setup.txt / GameServer.ini）");
                Add(detect.IpCorrect, "IP 127.0.0.1");
                Add(detect.HasGates, "四网关");
                // The missing list comes from Preflight, not from the validator checks above.
                var missing = pre.Missing.ToList();

                TxtDetectChecks.Text = string.Join("\n", checks);

                if (missing.Count > 0)
                {
                    TxtDetectMissing.Text = "缺失：" + string.Join("、", missing);
                    TxtDetectMissing.Visibility = Visibility.Visible;
                }
                else
                {
                    TxtDetectMissing.Visibility = Visibility.Collapsed;
                }

                // Based on the resolved engine name. Without a pack the checkbox is hidden and
                // unchecked, so no standardization can run.
                var hasPack = !string.IsNullOrWhiteSpace(ServerController.PackKey(_engine));
                ChkAutoReplace.Visibility = hasPack ? Visibility.Visible : Visibility.Collapsed;
                ChkAutoReplace.IsChecked = hasPack;
                TxtNoPack.Visibility = hasPack ? Visibility.Collapsed : Visibility.Visible;
                // Awaited before GoToStep(2), so the comparison can still uncheck and hide the
                // replace option before step 2 shows.
                if (hasPack)
                    await CompareStandardEngineAsync(_engine, hasPack);
                PanelEngineRunning.Visibility = string.IsNullOrWhiteSpace(_runningRoot)
                    ? Visibility.Collapsed : Visibility.Visible;

                GoToStep(2);
            }
            catch (Exception ex)
            {
                // Still moves to step 2 so the user can reselect or continue after a failed probe.
                TxtDetectEngine.Text = "检测失败：" + ex.Message;
                GoToStep(2);
            }
            finally
            {
                // GoToStep ran while _busy was still true and disabled the close button, so it is
                // re-enabled here.
                _busy = false;
                BtnClose.IsEnabled = true;
                if (_step == 2)
                {
                    BtnPrimary.Content = "开始导入";
                    BtnPrimary.IsEnabled = true;
                }
            }
        }

        // ==================================================================
        // 步骤 2 → 3：停止 → 标准化（含 AFT3 数据库转换）
        // ==================================================================
        private async System.Threading.Tasks.Task ExecuteAsync()
        {
            // Set before GoToStep(3) so the close button is disabled for the whole run.
            _busy = true;
            GoToStep(3);
            AppendLog("📁 版本目录：" + _folder);
            AppendLog("🎯 引擎：" + _engine);

            try
            {
                // 1) 先停止当前运行的引擎 / 网关（否则被标准化动到的文件会因被占用而失败）
                if (!string.IsNullOrWhiteSpace(_runningRoot))
                {
                    SetStatus("正在停止当前引擎与网关…");
                    AppendLog("⏹ 停止运行中的引擎…");
                    // Runs off the UI thread and returns the processes that could not be stopped;
                    // any entry aborts the import without recording a result.
                    var fails = await System.Threading.Tasks.Task.Run(() =>
                        ServerController.StopEngineUnderRoot(_runningRoot,
                            m => AppendLog("  " + m), 900));
                    if (fails.Count > 0)
                    {
                        Finish(false, "❌ 以下进程未能停止，请手动结束后重试：" + string.Join("、", fails));
                        return;
                    }
                    AppendLog("✅ 引擎与网关已停止");
                }

                // 2) 替换为标准引擎 / AFT3 网关（可选；AFT3 同时转换数据库）
                if (ChkAutoReplace.IsChecked == true)
                {
                    SetStatus("正在替换为标准引擎/网关…");
                    AppendLog("标准组件替换：引擎「" + _engine + "」");
                    // The standardizer writes progress through AppendLog. A failure still records
                    // a result, with Standardized false, unlike a stop failure.
                    var sr = await VersionStandardizer.StandardizeAsync(
                        _serverRoot, _engine, AppendLog, true, null, false, null);
                    if (!sr.Ok)
                    {
                        _result = BuildResult(false);
                        Finish(false, "❌ " + sr.Message);
                        return;
                    }
                    _result = BuildResult(true);
                    Finish(true, "✅ " + sr.Message);
                    return;
                }

                // 3) 不替换：直接完成（仅保留原组件）
                _result = BuildResult(false);
                // Reached only when replacement is unchecked, either by the user or by an
                // all-matched comparison.
                Finish(true, "✅ 已导入（未替换标准引擎，DORROLIX 登录器可能无法登录）");
            }
            catch (Exception ex)
            {
                // _result keeps whatever was set before the exception, which in this method is
                // null.
                Finish(false, "❌ 导入失败 " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the probe fields so the caller receives values that later reselection cannot
        /// change.
        /// </summary>
        private ImportVersionResult BuildResult(bool standardized) => new ImportVersionResult
        {
            Folder = _folder,
            ServerRoot = _serverRoot,
            Engine = _engine,
            LaunchExe = _launchExe,
            PatchDir = _patchDir,
            Standardized = standardized,
        };

        /// <summary>
        /// Re-invokes itself on the UI thread when called from elsewhere. It leaves _step at 3, so
        /// the done button's click falls through to Close in Primary_Click.
        /// </summary>
        private void Finish(bool ok, string status)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => Finish(ok, status));
                return;
            }
            _busy = false;
            RunProgress.IsIndeterminate = false;
            RunProgress.Value = 100;
            SetStatus(status);
            AppendLog(status);
            RunProgress.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "StatusGreen" : "StatusRed");
            BtnPrimary.Content = "完成";
            BtnPrimary.IsEnabled = true;
            BtnCancel.Visibility = Visibility.Collapsed;
            BtnClose.IsEnabled = true;
        }

        private void SetStatus(string text)
        {
            // Uses the same UI-thread re-invoke pattern as Finish.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetStatus(text)); return; }
            TxtRunStatus.Text = text;
        }

        private void AppendLog(string line)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => AppendLog(line)); return; }
            // The buffer keeps the full log. The whole text is reassigned on each call, with the
            // trailing newline trimmed.
            _tcs.AppendLine(line);
            TxtLog.Text = _tcs.ToString().TrimEnd();
            LogScroll.ScrollToEnd();
        }

        /// <summary>
        /// Log buffer for the dialog's lifetime; it is never cleared, even when a new folder is
        /// probed.
        /// </summary>
        private readonly StringBuilder _tcs = new StringBuilder();
    }
}
