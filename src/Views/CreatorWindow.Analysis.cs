/*
 * Runs the first wizard step's preflight on a chosen server directory and drives the later wizard
 * steps. The analysis checks the root, identifies the engine, and inspects the database kind,
 * DBC2000, MySQL, A3DB and configured IPs. Each problem it finds is queued in _pendingIssues as a
 * description paired with an async fix that returns true on success, and the fix button hands that
 * list to RunFixesAsync. The rest of the file updates the functional-test overlay, checks engine
 * readiness through the view model or raw TCP probes, finds the version root from the path box or
 * running processes, and gates the Next button. _analyzing stops analyses from overlapping, and
 * _versionRoot, _validated and _versionReady are shared with the rest of the partial class.
 */
using ObbeLix.Client.Helpers;
using ObbeLix.Client.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObbeLix.Client.Views
{
    public partial class CreatorWindow : Window
    {
        #region Analysis (统一预检)

        /// <summary>
        /// 统一预检：引擎识别 + 数据库类型检测 + DBC/MySQL + IP，一次扫描全部。
        /// 不可自动完成的在底部黄色提示条显示「修复」按钮。
        /// </summary>
        private async Task AnalyzeVersionAsync()
        {
            // Guard against re-entry: a second call during an analysis returns at once, and the
            // finally block clears the flag even on an early return or an exception.
            if (_analyzing) return; _analyzing = true;
            try
            {
            // Old issues are dropped so the list only reflects the current directory. It is
            // refilled only at the end, after every check has run.
            _pendingIssues.Clear();
            AppendValidateLog("── 预检开始 ──");

            // Every later check depends on this gate. On an invalid root no further checks run and
            // no fixes are queued.
            if (!IsServerRoot(_versionRoot))
            {
                AppendValidateLog("❌ 版本路径无效：目录下没有 !Setup.txt / GameServer.ini");
                ShowAnalysisBar("⚠ 不是有效的服务端根目录（缺少 !Setup.txt / GameServer.ini），请重新选择版本路径");
                return;
            }
            AppendValidateLog($"✅ 版本路径: {_versionRoot}");

            // ① 识别引擎
            string engine = VersionValidator.IdentifyEngine(_versionRoot);
            // The detected engine is applied, and the combo box locked, only when it matches an
            // existing combo entry. Otherwise the user's current selection stays and is read on
            // the next line.
            if (!string.IsNullOrWhiteSpace(engine) && CmbEngine.Items.Contains(engine)) { CmbEngine.SelectedItem = engine; SetEngineLocked(true); }
            string engineName = CmbEngine.SelectedItem?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(engineName) || engineName == "其他")
                AppendValidateLog("⚠ 未能识别引擎类型（归类为「其他」，单机登陆/导出登录器可能不可用）");
            else
                AppendValidateLog($"✅ 引擎类型: {engineName}");

            // This AFT3 flag decides whether the A3DB template and row-count checks below apply.
            bool isAftPref = EngineProfile.FromDisplayName(engineName).Name == "AFT3";
            // Each entry pairs the text shown to the user with an async fix; a fix's bool result
            // reports whether it succeeded.
            var issues = new System.Collections.Generic.List<(string, Func<Task<bool>>)>();

            // ② 数据库类型 + DBC/MySQL
            var kind = DbcHelper.DetectDbKind(_versionRoot);
            bool hero = DbcHelper.NeedsHeroDbConfig(_versionRoot);
            bool needsDbc = DbcHelper.NeedsDbcInstall(_versionRoot);
            string aftDb = DbcHelper.FindA3Db(_versionRoot);
            string tmpl = DbcHelper.FindA3DbTemplate(_versionRoot);
            string dataDir = DbcHelper.FindDataDir(_versionRoot);

            // The label is used only in log text. SQLite gets the AFT3 wording only when the
            // engine is AFT3 and an A3DB.db was found.
            string kindLabel = kind switch
            {
                DbcHelper.DbKind.Sqlite => isAftPref && aftDb != null ? "SQLite（A3DB.db · AFT3 无DBC版）" : "SQLite",
                DbcHelper.DbKind.Paradox => "Paradox / BDE（需要 DBC2000）",
                DbcHelper.DbKind.Aft => "AFT 引擎自有格式",
                _ => "未检测到数据库文件",
            };

            // AFT3 版无 A3DB 模板则无法从源转换
            if (isAftPref && tmpl == null && aftDb != null && new FileInfo(aftDb).Length < 65536)
            {
                // A3DB.db 是空 schema（引擎刚生成）：把空 DB 另存为 A3DB_template.db，之后「重建/转换」即可用
                issues.Add(("未找到数据库结构模板（空 A3DB.db 可另存为 A3DB_template.db 随组件分发）", async () =>
                {
                    // The template goes next to the existing A3DB.db, which the enclosing
                    // condition treats as an empty schema because it is under 65536 bytes. An
                    // existing template is never overwritten, and the fix reports success either
                    // way.
                    string tdest = Path.Combine(Path.GetDirectoryName(aftDb), "A3DB_template.db");
                    if (!File.Exists(tdest)) File.Copy(aftDb, tdest);
                    AppendValidateLog($"📄 已创建结构模板: {tdest}");
                    // The fix delegate must return a Task, so this keeps the lambda async without
                    // any real asynchronous work.
                    await Task.CompletedTask;
                    return true;
                }));
            }

            // This flag only chooses a log line. It does not skip the DBC branch below, which
            // depends on NeedsDbcInstall alone.
            bool skipDbcForAftSqlite = !hero && (kind == DbcHelper.DbKind.Sqlite || kind == DbcHelper.DbKind.Aft);
            if (skipDbcForAftSqlite)
                AppendValidateLog($"✅ 该版本使用 {kindLabel}，引擎无需 DBC/HeroDB（INI 中的 DBName 为遗留配置，已忽略）");

            // The DBC branch and the AFT3 A3DB branch exclude each other, so the A3DB row check
            // runs only when no DBC install is needed.
            if (needsDbc)
            {
                // This value is read once and also gates the path check below. Without DBC2000,
                // only the install issue is queued, and the path is corrected inside that install
                // fix.
                bool installed = DbcHelper.IsInstalled();
                // 需要时自动下载 64_DBC2000.zip 并安装，再校正数据库路径。
                if (!installed) issues.Add(("本机未安装 DBC2000（该版本依赖数据库引擎）",
                    async () =>
                    {
                        // The URL is built from the configured relay server, with trailing slashes
                        // trimmed so the path has a single slash. Log callbacks go through
                        // Dispatcher.Invoke so messages reach the UI thread whichever thread
                        // reports them.
                        string dbcUrl = (SettingsHelper.Load().RelayServerUrl ?? "").TrimEnd('/') + "/static/zips/64_DBC2000.zip";
                        if (!await DbcHelper.EnsureReadyAsync(_versionRoot, dbcUrl, m => Dispatcher.Invoke(() => AppendValidateLog(m))))
                            return false;
                        // After installing, the path is rewritten only if it is wrong. The final
                        // re-check becomes the fix's result.
                        if (!DbcHelper.IsDbPathCorrect(_versionRoot, out _))
                            DbcHelper.FixDbPath(_versionRoot, m => Dispatcher.Invoke(() => AppendValidateLog(m)));
                        return DbcHelper.IsDbPathCorrect(_versionRoot, out _);
                    }));
                // U2 版：从 INI 读 MySQL 地址并探活
                if (ServerController.IsU2Root(_versionRoot))
                {
                    // Port and database name come from the U2 INI. The loopback probe allows 800,
                    // and the issue is queued only when the port is closed.
                    var (my2Port, my2Db) = ServerController.ReadU2MySqlTarget(_versionRoot);
                    if (!ServerController.IsTcpOpen("127.0.0.1", my2Port, 800))
                        issues.Add(($"MySQL 未运行（127.0.0.1:{my2Port}，库 {my2Db}）",
                            async () => await MySqlHelper.EnsureRunningAsync(_versionRoot, m => Dispatcher.Invoke(() => AppendValidateLog(m)))));
                }
                // DBC2000 的「数据库路径」
                if (hero)
                {
                    // curDbPath receives the currently configured path, which is shown either in
                    // the issue text or in the OK log.
                    bool dbcPathOk = DbcHelper.IsDbPathCorrect(_versionRoot, out var curDbPath);
                    if (installed && !dbcPathOk)
                    {
                        // The expected path is only for display; the fix itself relies on
                        // FixDbPath.
                        string expected = dataDir ?? "（未找到数据库目录）";
                        // After FixDbPath the fix re-checks the path and logs the still-wrong path
                        // when the check fails.
                        issues.Add(($"数据库路径未指向当前版本：{curDbPath} → 应为 {expected}",
                            () => { DbcHelper.FixDbPath(_versionRoot, m => Dispatcher.Invoke(() => AppendValidateLog(m))); bool okd = DbcHelper.IsDbPathCorrect(_versionRoot, out var c2); if (!okd) AppendValidateLog("❌ 数据库路径仍不正确：" + c2); else AppendValidateLog("✅ 数据库路径已修正"); return Task.FromResult(okd); }));
                    }
                    else if (installed && dbcPathOk) AppendValidateLog($"✅ 数据库路径: {curDbPath}");
                }
            }
            else if (isAftPref && kind == DbcHelper.DbKind.Sqlite)
            {
                // A.F.T.Engine 自带数据库：只检查 A3DB.db 是否有效（含 Monster/StdItems）
                // 不是有效 A3DB → 从 *.DB（DBC2000 源）自动转换替换
                int sum = 0;
                // 只调一次 Counts（查找 DB 文件 + 打开 SQLite），避免重复调用导致磁盘/IO 负载翻倍
                var tableCounts = aftDb != null ? A3DbImporter.Counts(_versionRoot) : new System.Collections.Generic.Dictionary<string, int>();
                // Local helper that treats a table missing from the counts as having zero rows.
                int RowCount(string table) => tableCounts.TryGetValue(table, out var n) ? n : 0;
                // The sum is only for the log line and adds every table that has rows.
                sum = tableCounts.Values.Where(v => v > 0).Sum();
                // A3DB counts as valid only if both Monster and StdItems have rows. For example,
                // Monster=120 with StdItems=0 queues the conversion issue.
                bool dbOk = RowCount("Monster") > 0 && RowCount("StdItems") > 0;
                if (!dbOk)
                    issues.Add((
                        $"AFT3 数据库不完善（{(aftDb == null ? "未找到 A3DB.db" : "A3DB.db 只有空结构")}）：转换数据库并替换为 DORROLIX AFT 组件",
                        async () =>
                        {
                            // All embedded engines are stopped before the version is standardized
                            // to AFT3. The fix fails only when StandardizeAsync reports !Ok, and
                            // that message is logged.
                            await EmbeddedServer.ForceStopAllAsync(10000);
                            var res = await VersionStandardizer.StandardizeAsync(_versionRoot, "AFT3", m => Dispatcher.Invoke(() => AppendValidateLog(m)));
                            if (!res.Ok) { AppendValidateLog($"❌ {res.Message}"); return false; }
                            return true;
                        }));
                else
                    AppendValidateLog($"✅ A3DB.db 完整（共 {sum} 行）");
            }
            else if (kind == DbcHelper.DbKind.Sqlite)
                AppendValidateLog($"✅ 该版本使用 {kindLabel}，非 AFT3 引擎，无需 A3DB 检查/转换");
            else
                AppendValidateLog("✅ 该版本不需要 DBC2000");

            // ③ IP
            var badIps = EngineNetConfig.GetNonLocalIps(_versionRoot);
            if (badIps.Count > 0)
                issues.Add(("服务端 IP 不是 127.0.0.1：" + string.Join(", ", badIps),
                    () => { EngineNetConfig.RevertExternalIp(_versionRoot); var still = EngineNetConfig.GetNonLocalIps(_versionRoot); if (still.Count > 0) { AppendValidateLog($"❌ 修改后仍有非本机 IP：{string.Join(", ", still)}"); return Task.FromResult(false); } AppendValidateLog("✅ 服务端 IP 已改为 127.0.0.1"); return Task.FromResult(true); }));
            else
                AppendValidateLog("✅ 服务端 IP 为 127.0.0.1");

            // ④ 引擎运行状态（第 1 步只静态检测；不启任何引擎 EXE）
            bool engineReady = (await CheckEngineReadyAsync()).Ready;
            // Readiness is only logged and never becomes an issue, so a stopped engine does not
            // block step 1.
            if (engineReady) AppendValidateLog("✅ 引擎已就绪");
            else AppendValidateLog("ℹ 引擎未就绪：第 2 步会自动启动，也可在内联面板手动「启动全部」");

            // ⑤ 汇总 + UI
            if (issues.Count > 0)
            {
                // Issues are published only after all checks, so the fix-button count covers
                // everything found in this run.
                _pendingIssues.AddRange(issues);
                foreach (var (iss, _) in issues) AppendValidateLog($"⚠ 待修复：{iss}");
            }
            if (issues.Count == 0)
            {
                // A clean run hides the bar.
                PanelAnalysisBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                // ShowAnalysisBar reads _pendingIssues, so it must run after the AddRange above.
                ShowAnalysisBar(BuildAnalysisSummary(issues));
            }
            }
            finally { _analyzing = false; }
        }

        /// <summary>预检栏「修复」按钮：逐项执行待修复问题。</summary>
        private async void FixIssues_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a fix run is in progress or when nothing is pending.
            if (_fixing || _pendingIssues.Count == 0) return;
            await RunFixesAsync(true);
        }

        /// <summary>
        /// Builds the bar text as a header with the count, then at most three descriptions joined
        /// by "；". " 等" is added when more exist; for example, 5 issues show the first three plus
        /// 等.
        /// </summary>
        private static string BuildAnalysisSummary(System.Collections.Generic.List<(string Issue, Func<Task<bool>> Fix)> issues)
        {
            string head = $"⚠ 发现 {issues.Count} 项问题，点「🛠 修复」自动处理";
            var preview = issues.Take(3).Select(i => i.Issue).ToList();
            // The preview is empty only when the issue list is empty, and then only the header is
            // returned.
            if (preview.Count == 0) return head;
            return head + Environment.NewLine
                + string.Join("；", preview) + (issues.Count > preview.Count ? " 等" : "");
        }

        /// <summary>把分析结果（文本 + 待修复按钮数）展示在步骤标题栏。</summary>
        private void ShowAnalysisBar(string text)
        {
            // The bar is visible only on the selection step and only while issues are pending.
            // Otherwise the text is still set but stays hidden.
            PanelAnalysisBar.Visibility = _currentStep == STEP_SELECT && _pendingIssues.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            PanelAnalysisBar.BorderBrush = B("StatusAmber");
            TxtAnalysisSummary.Text = text; TxtAnalysisSummary.Foreground = B("StatusAmber");
            BtnFixIssues.Visibility = _pendingIssues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The button label uses the current pending count, so it must be refreshed whenever
            // the list changes.
            BtnFixIssues.Content = $"🛠 修复 {_pendingIssues.Count} 项";
            UpdateNavButtons();
        }

        #endregion

        #region Functional Test


        /// <summary>功能测试开始：记录开始时间，按钮显示进行中。</summary>
        private void BeginFuncTestUi()
        {
            // Stored in UTC because WaitFuncTestMinimumAsync measures elapsed time from it.
            _funcTestStartedAt = DateTime.UtcNow;
            BtnRevalidateOverlay.Visibility = Visibility.Visible;
            BtnRevalidateOverlay.Content = "⏳ 功能测试中…";
            // The button stays disabled and Next stays hidden until a result state replaces them.
            BtnRevalidateOverlay.IsEnabled = false;
            BtnNextFromOverlay.Visibility = Visibility.Collapsed;
            TxtOverlayHint.Text = "";
            UpdateNavButtons();
        }

        /// <summary>补足界面最短显示时间（测试太快时不至于一闪而过）。</summary>
        private async Task WaitFuncTestMinimumAsync(TimeSpan min)
        {
            // Remaining time is the minimum minus the time elapsed. For example, a 2s minimum with
            // 0.5s elapsed waits 1.5s; if the time has already passed, there is no delay.
            var left = min - (DateTime.UtcNow - _funcTestStartedAt);
            if (left > TimeSpan.Zero) await Task.Delay(left);
        }

        private void ShowFuncTestResultReady()
        {
            // The state shown after a pass: the retest button is hidden and Next is offered.
            TxtOverlayHint.Text = "✅ 功能测试通过，引擎保持运行。可点「下一步」填写版本信息；打包时会自动关闭游戏与引擎。";
            BtnRevalidateOverlay.Visibility = Visibility.Collapsed;
            BtnNextFromOverlay.Visibility = Visibility.Visible;
            UpdateNavButtons();
        }

        private void NextFromOverlay_Click(object sender, RoutedEventArgs e)
        {
            // Without a passed test the user must confirm. Cancelling leaves them on the overlay.
            if (!_validated)
            {
                if (!ConfirmSkipUnresolved("功能测试未通过", "功能测试尚未通过：注册/登录链路可能存在问题。",
                                           "跳过测试后，打包出的版本可能无法正常注册或登录。"))
                    return;
                AppendValidateLog("⚠ 已跳过功能测试（用户确认继续）");
            }
            // The form is filled from detection, and the upload flag is reset so the form step
            // starts with no upload recorded.
            FillPackFormFromDetection(); _uploadDone = false; ShowStep(STEP_FORM);
        }

        /// <summary>重置功能测试界面：已通过 → 承认通过并允许继续；未通过 → 显示「开始功能测试」按钮（不自动测）。</summary>
        private void ResetFuncTestUi()
        {
            // The test button is enabled only while no validation is running.
            BtnRevalidateOverlay.IsEnabled = !_validating;
            if (_validated)
            {
                BtnRevalidateOverlay.Visibility = Visibility.Collapsed;
                BtnNextFromOverlay.Visibility = Visibility.Visible;
                TxtOverlayHint.Text = "✅ 功能测试已通过，可点「下一步：填写版本信息」。";
            }
            else
            {
                BtnRevalidateOverlay.Visibility = Visibility.Visible;
                BtnNextFromOverlay.Visibility = Visibility.Collapsed;
                BtnRevalidateOverlay.Content = "🧪 开始功能测试";
                // The hint depends on _versionReady: ready invites a test, otherwise it points
                // back to step 2.
                TxtOverlayHint.Text = _versionReady ? "引擎已就绪，点「🧪 开始功能测试」检查注册登录链路。" : "⚠ 版本未启动：请先回到第 2 步启动版本。";
            }
            UpdateFuncEngineStatus();
        }

        /// <summary>功能测试覆盖层：嵌入式引擎就绪检测（显式刷新端口后判定）。</summary>
        private async Task<(bool Ready,string Msg)> CheckEngineReadyAsync()
        {
            // With a view model, process state and then ports are refreshed before the flags are
            // read, so the flags reflect the current state.
            if (_vm != null)
            {
                _vm.CheckGameServerStatus(false);   // 刷新进程状态
                await _vm.CheckPortsAsync();                 // 刷新端口
                // SvAllReady short-circuits. Otherwise each false flag is named; if every flag is
                // true but SvAllReady is not, the message is just "未就绪".
                if (_vm.SvAllReady) return (true, "端口 7000/7100/7200 已监听");
                var miss = new System.Collections.Generic.List<string>();
                if (!_vm.SvLoginGate) miss.Add("LoginGate");
                if (!_vm.SvSelGate)   miss.Add("SelGate");
                if (!_vm.SvRunGate)   miss.Add("RunGate");
                if (!_vm.SvDBServer)  miss.Add("DBServer");
                if (!_vm.SvEngine)    miss.Add("主引擎");
                if (!_vm.SvPort7000)  miss.Add("端口7000");
                if (!_vm.SvPort7100)  miss.Add("端口7100");
                if (!_vm.SvPort7200)  miss.Add("端口7200");
                return (false, miss.Count > 0 ? "缺少 " + string.Join("、", miss) : "未就绪");
            }
            // Without a view model, readiness is decided only by direct TCP probes of the three
            // ports.
            int open = 0;
            foreach (var p in new[] { 7000, 7100, 7200 })
            {
                try
                {
                    using var c = new System.Net.Sockets.TcpClient();
                    var t = c.ConnectAsync("127.0.0.1", p);
                    // Each port gets 400. A port counts only if the connect finishes first and the
                    // client is connected. A refused connection throws, is swallowed, and counts
                    // as closed.
                    if (await Task.WhenAny(t, Task.Delay(400)) == t && c.Connected) open++;
                }
                catch { }
            }
            // Ready only when all three ports answered; otherwise the message shows how many, for
            // example 2/3.
            return open == 3 ? (true, "端口 7000/7100/7200 已监听") : (false, $"端口未全部监听（{open}/3）");
        }

        #endregion

        #region Version Detection (via ServerController)

        /// <summary>第 1 步未手动选路径时：按路径框 / 运行中的引擎进程自动识别服务端路径。</summary>
        private async Task AutoDetectVersionRootAsync()
        {
            // An existing directory is kept. Detection only fills an empty or missing root.
            if (!string.IsNullOrWhiteSpace(_versionRoot) && Directory.Exists(_versionRoot))
                return;
            string found = "";
            try
            {
                // The path box is tried first and must pass the IsServerRoot gate.
                if (_vm != null && !string.IsNullOrWhiteSpace(_vm.GameFolderPath) && IsServerRoot(_vm.GameFolderPath))
                    found = _vm.GameFolderPath;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(found))
                found = await Task.Run(ScanRunningEngineRoot);
            if (string.IsNullOrWhiteSpace(found) && _vm != null)
            {
                // 已启动的嵌入式引擎：进程推断兜底（进程快照，不 Process.Start）
                try { _vm.CheckGameServerStatus(false); } catch { }
                // Last fallback: the path the view model inferred from its process snapshot.
                string p = _vm.SvDetectedPath;
                if (!string.IsNullOrWhiteSpace(p) && IsServerRoot(p)) found = p;
            }
            if (string.IsNullOrWhiteSpace(found)) return;
            // On success the root is pushed to both text boxes, remembered, set on the embedded
            // server, and the UI is refreshed.
            _versionRoot = found;
            TxtValidatePath.Text = found;
            TxtDeployRoot.Text = found;
            RememberCreatorRoot();
            EmbeddedServer.SetRoot(found);
            UpdateNavButtons();
            ShowBasicInfo();
            AppendValidateLog($"📂 已自动检测版本目录: {found}");
        }

        private static string ScanRunningEngineRoot()
        {
            // Names are tried in order. The first process whose exe directory holds !Setup.txt
            // decides the result.
            foreach (var pn in new[] { "M2Server", "MirServer", "GS", "WolServer", "GameServer", "A.F.T.Engine", "Rainbow", "U2Server", "PiaoYi", "XingHe" })
            {
                try
                {
                    var ps = Process.GetProcessesByName(pn);
                    if (ps.Length == 0) continue;
                    // Only the first process per name is examined. Reading MainModule can throw,
                    // for example without access to the process; the catch moves on to the next
                    // name.
                    string binDir = Path.GetDirectoryName(ps[0].MainModule?.FileName);
                    if (string.IsNullOrWhiteSpace(binDir) || !File.Exists(Path.Combine(binDir, "!Setup.txt"))) continue;
                    // The version root is the parent of the exe directory. At a drive root, where
                    // there is no parent, the exe directory itself is returned.
                    return Path.GetDirectoryName(binDir) ?? binDir;
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// Unlike AutoDetectVersionRootAsync, this tries process inference before the path box,
        /// runs synchronously and only returns the path without assigning anything.
        /// </summary>
        private string DetectVersionRoot()
        {
            if (_vm != null)
            {
                // A failed status refresh is ignored, and the previously inferred path is still
                // read.
                try { _vm.CheckGameServerStatus(false); } catch { }
                var inferred = _vm.SvDetectedPath;
                if (!string.IsNullOrWhiteSpace(inferred) && IsServerRoot(inferred)) return inferred;
                // 路径框：可能是 EXE 目录或版本根
                if (!string.IsNullOrWhiteSpace(_vm.GameFolderPath) && IsServerRoot(_vm.GameFolderPath))
                    return _vm.GameFolderPath;
            }

            // 按进程名查找运行中的引擎进程
            foreach (var pn in new[] { "M2Server", "MirServer", "GS", "WolServer", "GameServer", "A.F.T.Engine", "Rainbow", "U2Server", "PiaoYi", "XingHe" })
            {
                try
                {
                    var ps = Process.GetProcessesByName(pn);
                    if (ps.Length == 0) continue;
                    string binDir = System.IO.Path.GetDirectoryName(ps[0].MainModule?.FileName);
                    // 进程目录下须有 !Setup.txt 才认，返回其上级目录
                    if (!string.IsNullOrWhiteSpace(binDir) && File.Exists(Path.Combine(binDir, "!Setup.txt")))
                        return Path.GetDirectoryName(binDir) ?? binDir;
                }
                catch { }
            }

            return "";
        }

        // ★ 单点门禁：判定是否为「服务端根目录（版本根）」
        private static bool IsServerRoot(string root)
            => !string.IsNullOrWhiteSpace(ServerController.ResolveVersionRoot(root));

        /// <summary>判断 path 是否位于 root 目录之下。</summary>
        private static bool IsUnderRoot(string path, string root)
        {
            // Null or blank input is never treated as under a root.
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
            // A separator is appended to the root, so C:\Game2 is not under C:\Game, and the root
            // itself is not under itself. Comparison ignores case, and a path that GetFullPath
            // rejects gives false.
            try { string ro = Path.GetFullPath(root).TrimEnd('\\') + "\\"; return Path.GetFullPath(path).TrimEnd('\\')
                .StartsWith(ro, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>在版本根及其一级子目录中查找工具文件。</summary>
        private static string FindVersionTool(string root, string fileName)
        {
            try
            {
                // Searches the root first, then its direct subdirectories in enumeration order, no
                // deeper. It returns null when nothing is found or the directory cannot be read.
                string p = Path.Combine(root, fileName);
                if (File.Exists(p)) return p;
                foreach (var d in Directory.GetDirectories(root))
                {
                    string cand = Path.Combine(d, fileName);
                    if (File.Exists(cand)) return cand;
                }
            }
            catch { }
            return null;
        }

        #endregion

        #region Step Wizard Logic

        private async void NextStep_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep == STEP_SELECT)
            {
                // The click does nothing until a root that exists has been chosen.
                if (string.IsNullOrWhiteSpace(_versionRoot) || !Directory.Exists(_versionRoot)) return;
                // 有未修复的预检问题 → 弹窗提醒未修复的问题，再由用户决定是否仍要进行下一步
                if (_pendingIssues.Count > 0)
                {
                    // The dialog lists at most ten descriptions; for example, 13 issues show ten
                    // lines plus "另有 3 项".
                    string descs = string.Join(Environment.NewLine, _pendingIssues.Take(10).Select(i => "· " + i.desc));
                    if (_pendingIssues.Count > 10) descs += Environment.NewLine + $"… 另有 {_pendingIssues.Count - 10} 项";
                    if (!DarkDialog.ShowConfirm($"还有 {_pendingIssues.Count} 项预检问题未修复：{Environment.NewLine}{Environment.NewLine}{descs}{Environment.NewLine}{Environment.NewLine}不修复直接进行下一步，可能导致版本无法启动或功能异常。{Environment.NewLine}确定不修复，直接继续吗？", "预检问题未修复"))
                        return;
                    AppendValidateLog($"⚠ 已跳过 {_pendingIssues.Count} 项预检问题（用户确认继续）");
                    // Confirming clears the pending issues and hides the bar, so the same skip is
                    // not asked about again.
                    _pendingIssues.Clear(); PanelAnalysisBar.Visibility = Visibility.Collapsed;
                }
                // The busy indicator is cleared in the finally block, even when a dialog or the
                // engine check returns early.
                SetActionBusy("⏳ 检查引擎状态…");
                try
                {
                    // 引擎文件与标准签名不符 → 由用户确认是否继续
                    var cmp = _lastEngineCompare;
                    // The prompt appears only when an earlier comparison has files and not all of
                    // them matched; a null comparison skips it.
                    if (cmp?.Files is { Count: > 0 } && !cmp.AllMatched)
                        if (!DarkDialog.ShowConfirm($"当前引擎与服务器标准引擎不一致（{cmp.Summary}）。\n\n非标准组件可能导致本站登录器无法登录、网关不稳定等问题。\n建议先点「🔁 一键修复引擎」修复为标准组件。\n\n仍要继续吗？", "引擎不是标准版本"))
                            return;
                    // 进入第 2 步前确保没有引擎在运行
                    if (!await EnsureNoEngineRunningAsync()) return;
                }
                finally { ClearActionBusy(); }
                // Reached only after the issue, engine-signature and no-running-engine gates have
                // all passed.
                ShowStep(STEP_VERSION);
            }
            else if (_currentStep == STEP_VERSION)
            {
                // 第 2 步门禁：引擎须就绪，否则不允许进入功能测试
                if (!_versionReady) return;
                // Step 2 advances only when the version is ready; otherwise the click is ignored.
                ShowStep(STEP_FUNC);
            }
            else
            {
                // Any other step is handled as the functional-test step, with the same
                // confirm-and-continue flow as NextFromOverlay_Click.
                if (!_validated)
                {
                    if (!ConfirmSkipUnresolved("功能测试未通过", "功能测试尚未通过：注册/登录链路可能存在问题。",
                                               "跳过测试后，打包出的版本可能无法正常注册或登录。"))
                        return;
                    AppendValidateLog("⚠ 已跳过功能测试（用户确认继续）");
                }
                FillPackFormFromDetection(); _uploadDone = false; ShowStep(STEP_FORM);
            }
        }
        #endregion

        #region Helpers

        private static bool SamePath(string a, string b)
        {
            // Compares full paths ignoring trailing backslashes and case. Invalid paths give false
            // instead of throwing.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        #endregion
    }
}
