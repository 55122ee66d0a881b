/*
 * Drives the later wizard steps for one version directory: stopping engine and gateway components
 * that hold ports 7000/7100/7200, starting and verifying the version, running a local register
 * probe as the function test, and closing everything before packing the version into a .ggmz
 * archive. The steps share window state: _versionRoot names the directory, _versionReady and
 * _engineVerified record a successful start, _validated records the function test, and
 * _pendingIssues holds unfixed precheck problems. VersionCheck_Click sets both ready flags and
 * FuncTest_Click requires _versionReady. PackVersionAsync requires _engineVerified, or an engine
 * running under the same root, and calls CloseGameAndEngineAsync before DorrolixPackager.Pack. The
 * flags _autoRunning, _validating and _fixing turn away clicks while async work is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ObbeLix.Client;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;
using ObbeLix.Client.ViewModels;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Helpers.AftProtocol;
using Microsoft.Win32;

namespace ObbeLix.Client.Views;

public partial class CreatorWindow : Window
{
    /// <summary>跳过引擎一致性校验：若检测到引擎/网关与服务器标准组件不一致则提示风险。</summary>
    private bool ConfirmSkipUnresolved(string title, string problem, string consequence)
    {
        // The message is built line by line and joined with Environment.NewLine, so each empty
        // string becomes a blank separator line.
        var lines = new List<string> { problem, "" };
        if (_pendingIssues.Count > 0)
        {
            lines.Add($"预检问题 {_pendingIssues.Count} 项未修复：");
            // Only the first 8 issue descriptions are listed; with 11 pending issues, 8 bullets
            // appear, followed by a line saying 3 more remain.
            lines.AddRange(_pendingIssues.Take(8).Select(i => "· " + i.desc));
            if (_pendingIssues.Count > 8) lines.Add($"… 另有 {_pendingIssues.Count - 8} 项");
            lines.Add("");
        }
        // The comparison is mentioned only when it exists, covered at least one file, and found a
        // mismatch; a null _lastEngineCompare fails the property pattern and is skipped.
        var cmp = _lastEngineCompare;
        if (cmp is { Files.Count: > 0, AllMatched: false })
        {
            lines.Add($"引擎/网关与服务器标准版本不一致（{cmp.Summary}）。");
            lines.Add("");
        }
        lines.Add(consequence);
        lines.Add("确定不修复，直接进入下一步吗？");
        // True means the user accepts moving on without fixing.
        return DarkDialog.ShowConfirm(string.Join(Environment.NewLine, lines), title);
    }

    // ==================== 启动前通用：停止运行中的引擎 ====================

    /// <summary>
    /// 启动本版本前：若已有其它版本（或本版本残留）的引擎/网关在运行会占端口导致启动失败，
    /// 先提示用户并强制停止。返回 false 表示用户中止启动。
    /// </summary>
    private async Task<bool> EnsureNoEngineRunningAsync()
    {
        // The lookup runs on a worker thread so the UI stays responsive; the result is a root
        // path, or empty when nothing is running.
        var runningRoot = await Task.Run(() =>
        {
            var r = ServerController.FindRunningServerRoot();
            if (!string.IsNullOrWhiteSpace(r)) return r;
            // 兜底：路径识别可能未命中（进程路径为 NT 路径等），只要是同版本目录的组件在跑就算占用
            return ServerController.IsEngineRunningUnder(_versionRoot) ? _versionRoot : "";
        });
        // Nothing is running, so the version counts as not started (step 2 must start it again)
        // and the caller may proceed.
        if (string.IsNullOrWhiteSpace(runningRoot))
        {
            _versionReady = false;
            return true;
        }

        // SamePath decides whether the running components belong to this version; that choice sets
        // the dialog wording and, below, the stop method.
        bool self = SamePath(runningRoot, _versionRoot);
        var where = self ? "当前版本" : "另一版本";
        // Declining returns false without stopping anything, which aborts entering the next step.
        if (!DarkDialog.ShowConfirm(
            $"检测到{where}的引擎/网关组件正在运行：\n{runningRoot}\n\n" +
            "进入第 2 步会启动本版本的组件，运行中的旧组件会占用 7000/7100/7200 端口。\n\n" +
            "是否立即强制停止这些组件？", "引擎正在运行"))
            return false;

        const string hint = "⏹ 正在停止运行中的引擎与网关…";
        TxtStepHint.Text = hint;
        // The next button stays disabled while stopping, and UpdateNavButtons in the finally block
        // re-evaluates it whatever the outcome.
        BtnNextStep.IsEnabled = false;
        try
        {
            // 本版本由面板停止；其它情况按目录停止组件
            if (self && EmbeddedServer.AllSelectedRunning)
                await EmbeddedServer.StopAllAsync();
            else
                await Task.Run(() => ServerController.StopEngineUnderRoot(runningRoot, null, 1200));

            // 轮询等待组件真正退出
            string? left = null;
            // Polls at most 4 times with 500 ms pauses, about 2 seconds plus lookup time; left
            // keeps the last lookup result, so empty means everything stopped.
            for (int i = 0; i < 4; i++)
            {
                left = await Task.Run(() => ServerController.FindRunningServerRoot());
                if (string.IsNullOrWhiteSpace(left)) break;
                await Task.Delay(500);
            }
            if (!string.IsNullOrWhiteSpace(left))
            {
                AppendValidateLog("⚠ 仍有引擎/网关未能停止：" + left);
                // Leftover processes still allow continuing if the user confirms; declining
                // returns false.
                if (!DarkDialog.ShowConfirm(
                    $"仍有引擎/网关未能停止：\n{left}\n\n这些进程会占用 7000/7100/7200 端口，" +
                    "第 2 步启动本版本时可能失败。\n\n是否仍要继续进入第 2 步？", "仍有进程运行"))
                    return false;
                AppendValidateLog("⚠ 用户选择跳过残留进程，继续进入第 2 步");
            }
            _versionReady = false;
            AppendValidateLog("⏹ 已停止运行中的引擎与网关：" + runningRoot);
        }
        catch (Exception ex)
        {
            // Any exception while stopping aborts with false, and the finally block still restores
            // the navigation buttons.
            DarkDialog.ShowWarning("停止引擎失败：" + ex.Message, "停止失败");
            return false;
        }
        finally
        {
            UpdateNavButtons();
        }
        // 停止过程会读几十 MB 进程内存/文件，释放堆防止内存累积上涨
        // 停止后内联面板可能已绑定到那个版本，强制按“当前版本”刷新状态，
        // 确保进入第 2 步时 EmbeddedServer 显示的是版本 root 的组件
        try
        {
            // This block runs only after a successful stop; its failures are logged but never
            // change the true result.
            MemoryTrim.Run();
            EmbeddedServer.SetRoot(_versionRoot);
            await EmbeddedServer.RefreshAsync();
            ShowBasicInfo();
        }
        catch (Exception ex) { AppendValidateLog("⚠ 停止后刷新组件状态失败（不影响进入第 2 步）：" + ex.Message); }
        return true;
    }

    // 按已选或检测结果填充补丁与登录器地址
    private void FillPackFormFromDetection()
    {
        // 补丁地址：第 1 步选中的补丁目录，否则探测
        if (!string.IsNullOrWhiteSpace(_patchDir)) { TxtPatchUrl.Text = _patchDir; }
        else
        {
            // fallback：从版本目录探测补丁
            string ptm = Path.Combine(Path.Combine(_versionRoot!, "补丁"), "Data");
            // The patch folder counts only when its Data subfolder holds at least one file at any
            // depth; the label then shows a file count instead of a path.
            if (Directory.Exists(ptm) && Directory.GetFiles(ptm, "*", SearchOption.AllDirectories).Length > 0)
            { int n = Directory.GetFiles(ptm, "*", SearchOption.AllDirectories).Length; TxtPatchUrl.Text = $"补丁 ({n}个文件)"; }
            else { TxtPatchUrl.Text = "-"; }
        }
        // 登录器地址：第 1 步选中的登录器，否则探测/跳过/通用
        string lDir = Path.Combine(_versionRoot!, "单机登录器");
        // A launcher chosen in step 1 wins and ends the method; otherwise the first .exe found
        // anywhere under the launcher folder is shown by file name only.
        if (!string.IsNullOrWhiteSpace(_launcherFile)) { TxtLauncherUrl.Text = _launcherFile; return; }
        if (Directory.Exists(lDir) && Directory.GetFiles(lDir, "*.exe", SearchOption.AllDirectories).Length > 0)
        {
            var ex = Directory.GetFiles(lDir, "*.exe", SearchOption.AllDirectories)[0];
            string name = Path.GetFileName(ex);
            TxtLauncherUrl.Text = name; return;
        }
        // When no launcher is found, the label is '-' if skipped, the generic-launcher text if
        // _step3Pass is set, and '-' otherwise.
        TxtLauncherUrl.Text = _launcherSkipped ? "-" : (_step3Pass ? "通用登录器" : "-");
    }

    /// <summary>
    /// This async void handler catches its own exceptions, so none escape to the dispatcher.
    /// </summary>
    private async void RequestEdit_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentDraftId)) return;
        if (!DarkDialog.ShowConfirm("确定申请修改此已发布的版本？\n\n提交申请后，管理员审核通过后才可编辑。", "申请修改")) return;

        BtnRequestEditStep.IsEnabled = false;
        BtnRequestEditStep.Content = "申请中...";

        try
        {
            // After a successful request, the drafts and published lists reload before the nav
            // buttons and title refresh, so those reflect the new state.
            if (await _api.RequestEditDraft(_currentDraftId))
            {
                DarkDialog.ShowInfo("修改申请已提交，请等待管理员审核。");
                await LoadDrafts();
                await LoadPublished();
                UpdateNavButtons();
                UpdateTitle();
            }
            else DarkDialog.ShowWarning("申请失败，请稍后重试。");
        }
        catch (Exception ex) { DarkDialog.ShowWarning("申请错误: " + ex.Message); }
        finally
        {
            // The button is re-enabled and its label restored in every outcome, including a
            // refused request and an exception.
            BtnRequestEditStep.IsEnabled = true;
            BtnRequestEditStep.Content = "✏\uFE0F 申请修改";
        }
    }

    // ==================== 步骤导航 ====================

    private void PrevStep_Click(object sender, RoutedEventArgs e)
    {
        // Each listed step goes back to its predecessor; any other step leaves the view unchanged.
        switch (_currentStep)
        {
            case STEP_VERSION: ShowStep(STEP_SELECT); break;
            case STEP_FUNC: ShowStep(STEP_VERSION); break;
            case STEP_FORM: ShowStep(STEP_FUNC); break;
        }
    }

    // ==================== 功能测试 ====================

    /// <summary>向 7000 发测试注册(必失败),看网关有没有服务器API,即登录本版本游戏本地GGM是否正常</summary>
    private static async Task<string> RegisterTestAftAsync(string account, string password)
    {
        // Connects to the local gateway on loopback port 7000; the client is disposed in finally
        // even when connect or register throws.
        var client = new AftProtocolClient("127.0.0.1", 7000, null); // 本机 7000
        try
        {
            await client.ConnectAsync();
            // 测试注册：任意身份证号 → 必然失败，用于探测网关开关与服务器可达性
            var r = await client.RegisterAsync(new AftRegisterInfo(account, password, "测试", "", "", "", "123", "123"));
            // Mapping: Ok gives SUCCESS, Ident 505 gives FAIL (read as the API working), a Timeout
            // outcome gives TIMEOUT, and anything else gives ERROR with the detail text.
            if (r.Ok) return "SUCCESS";
            if (r.Ident == 505) return "FAIL"; // 业务拒绝 = 服务器API生效
            return r.Outcome == AftOutcome.Timeout ? "TIMEOUT" : $"ERROR: {r.Detail}";
        }
        finally { await client.DisposeAsync(); }
    }

    private async void FuncTest_Click(object sender, RoutedEventArgs e)
    {
        // Guards run in order, and each sets an overlay hint and returns: busy, not started,
        // components not all running, ports not ready, unfixed precheck issues.
        if (_validating) return;
        if (!_versionReady)
        {
            TxtOverlayHint.Text = "⚠ 版本尚未启动：请先回到第 2 步启动版本。";
            UpdateFuncEngineStatus();
            return;
        }
        if (!EmbeddedServer.AllSelectedRunning)
        {
            TxtOverlayHint.Text = "⚠ 引擎未在运行：请回到第 2 步重新启动，或在面板内点「启动全部」。";
            UpdateFuncEngineStatus();
            return;
        }
        var (ready, detail) = await CheckEngineReadyAsync();
        if (!ready)
        {
            TxtOverlayHint.Text = "⚠ 引擎尚未就绪：" + detail + "，请稍候再试。";
            UpdateFuncEngineStatus();
            return;
        }
        if (_pendingIssues.Count > 0)
        {
            TxtOverlayHint.Text = $"⚠ 还有 {_pendingIssues.Count} 项预检问题未处理，请回到第 2 步点「🛠 修复」。";
            return;
        }

        // 按钮即时变灰不可再触发；显示本次进度框
        BeginFuncTestUi();
        try
        {
            // The _validated flag, read right after this call, picks the pass or fail branch
            // below.
            await ValidateAsync();
            // Not awaited: the signature check updates its own warning and catches its own errors,
            // so it cannot fail this handler.
            _ = UpdateFuncEngineWarningAsync(); // 同时检测引擎是否与标准一致，提示是否使用修复引擎

            if (!_validated)
            {
                // 不通过：显示「下一步」、隐藏重新验证，保留本次日志
                BtnRevalidateOverlay.Visibility = Visibility.Collapsed;
                BtnNextFromOverlay.Visibility = Visibility.Visible;
                TxtOverlayHint.Text = "❌ 功能测试未通过：请查看上方日志（可点「下一步」并确认跳过，或返回上一步重测）";
                // This early return still runs the finally block, which shows Next and hides
                // Revalidate.
                return;
            }
            // 通过：进度框保持本次日志 + 成功提示 + 解封进入下一步
            TxtOverlayHint.Text = "✅ 功能测试通过，引擎保持运行…";
            AppendValidateLog("✅ 功能测试通过：引擎与网关保持运行，可进入第 4 步登录游戏截图");
            // 保留成功日志 3 秒再解封，让用户看清结果后进入下一步
            await WaitFuncTestMinimumAsync(TimeSpan.FromSeconds(3));
            ShowFuncTestResultReady();
        }
        catch (Exception ex)
        {
            // 异常不丢日志：保留已有详细日志，顶部提示 + 解封让用户可继续
            AppendValidateLog("❌ 功能测试异常：" + ex.Message);
            TxtOverlayHint.Text = "❌ 功能测试异常：请查看上方日志（也可点「下一步」并确认跳过）";
        }
        finally
        {
            // The finally block runs after pass, fail and exception, so the overlay always ends
            // with Next visible and Revalidate hidden.
            _validating = false;
            // 两种结果下都解封按钮，让用户可进入下一步或重试
            BtnRevalidateOverlay.IsEnabled = true;
            BtnNextFromOverlay.Visibility = Visibility.Visible;
            BtnRevalidateOverlay.Visibility = Visibility.Collapsed;
            UpdateNavButtons();
        }
    }

    /// <summary>功能测试前检测引擎是否为系统标准版本，不一致则显示风险提示</summary>
    private async Task UpdateFuncEngineWarningAsync()
    {
        try
        {
            // Each stage can end early: no pack key, no signature, or a full match all hide the
            // warning, and so does any exception.
            var key = ServerController.PackKey(ServerController.IdentifyEngineName(_versionRoot));
            if (string.IsNullOrWhiteSpace(key)) { TxtFuncEngineWarning.Visibility = Visibility.Collapsed; return; }
            var sig = await Helpers.EngineSignature.GetAsync(key);
            if (sig is null) { TxtFuncEngineWarning.Visibility = Visibility.Collapsed; return; }
            var cmp = sig.Compare(_versionRoot);
            if (cmp.AllMatched) { TxtFuncEngineWarning.Visibility = Visibility.Collapsed; return; }
            TxtFuncEngineWarning.Text =
                $"⚠ 当前组件与系统标准引擎（{sig.Engine}）不一致：{cmp.Summary}。\n" +
                "本地 DORROLIX 可能无法登录此版本的游戏，建议回到第 1 步使用「🔁 一键修复引擎」。";
            TxtFuncEngineWarning.Visibility = Visibility.Visible;
        }
        catch { TxtFuncEngineWarning.Visibility = Visibility.Collapsed; }
    }

    /// <summary>功能测试页顶部显示当前引擎状态，避免脱离第 2 步后仍盲等</summary>
    private void UpdateFuncEngineStatus()
    {
        // The StatusText detail, when present, goes on a second line under the fixed port summary.
        string status = EmbeddedServer.AllSelectedRunning ? "运行中" : "未全部运行";
        string detail = EmbeddedServer.StatusText;
        TxtFuncEngineStatus.Text = string.IsNullOrWhiteSpace(detail)
            ? $"引擎状态：{status} · 端口 7000 / 7100 / 7200"
            : $"引擎状态：{status} · 端口 7000 / 7100 / 7200\n{detail}";
    }

    /// <summary>把当前自动化阶段写进顶部步骤条、步骤说明与日志</summary>
    private void SetAutoProgress(string text)
    {
        // The same text goes to the hint, the instruction and the log, so each progress update
        // also stays in the log history.
        TxtStepHint.Text = text;
        TxtStepInstruction.Text = text;
        AppendValidateLog(text);
    }

    // ==================== 第 1 步：启动并验证版本 ====================

    private async void VersionCheck_Click(object sender, RoutedEventArgs e)
    {
        // Re-entrancy guard shared with the other long-running operations.
        if (_autoRunning || _validating || _fixing) return;
        // A missing or vanished root is detected again; a null detection becomes empty, which the
        // check below rejects.
        if (string.IsNullOrWhiteSpace(_versionRoot) || !Directory.Exists(_versionRoot))
            _versionRoot = DetectVersionRoot() ?? "";
        if (string.IsNullOrWhiteSpace(_versionRoot) || !IsServerRoot(_versionRoot))
        {
            DarkDialog.ShowWarning("未检测到有效的版本目录，请先在第 1 步选择。");
            return;
        }
        // ResolveVersionRoot may return a different directory; when it does, both the field and
        // the path box take it.
        var picked = ServerController.ResolveVersionRoot(_versionRoot);
        if (!string.IsNullOrWhiteSpace(picked)) { _versionRoot = picked!; TxtValidatePath.Text = picked!; }

        _autoRunning = true;
        _versionReady = false;
        // EmbeddedServer is pointed at this root before analysis, so its status and start calls
        // act on this version.
        EmbeddedServer.SetRoot(_versionRoot);

        // 事件驱动启动顺序：先重新分析 → 有问题则自动修复并再次分析 → 无问题则启动
        SetActionBusy("⏳ 正在启动并验证版本…");
        try
        {
            // Up to 3 analyze-then-fix rounds; the loop stops early once an analysis finds
            // nothing, and a failed fix returns while finally still clears the busy state.
            for (int round = 0; round < 3; round++)
            {
                await AnalyzeVersionAsync(); // 重新预检（驱动启动点）
                if (_pendingIssues.Count == 0) break;
                AppendValidateLog($"🛠 自动修复 {_pendingIssues.Count} 项预检问题…");
                if (!await RunFixesAsync(interactive: false)) return;
            }
            if (_pendingIssues.Count > 0)
            {
                AppendValidateLog("❌ 预检问题未能全部修复，请查看日志手工处理后重试");
                return;
            }

            if (!EmbeddedServer.AllSelectedRunning)
            {
                SetAutoProgress("🚀 正在启动全部组件…");
                // The start task is not awaited at once: the loop mirrors StatusText every 500 ms,
                // then awaiting the finished task passes any exception to the catch.
                var startTask = EmbeddedServer.StartAllAsync(false);
                while (!startTask.IsCompleted)
                {
                    var st = EmbeddedServer.StatusText;
                    if (!string.IsNullOrWhiteSpace(st)) SetAutoProgress("🚀 " + st);
                    await Task.Delay(500);
                }
                await startTask;
                if (!EmbeddedServer.AllSelectedRunning) { AppendValidateLog("❌ 组件未能全部启动，请查看内联面板状态后重试"); return; }
            }

            bool ready = false; string detail = "";
            // Up to 45 checks 2 s apart, about 90 s; the shown time is i*2, so the 6th attempt
            // shows 10s, and attempts i = 0, 5, 10… also write to the log.
            for (int i = 0; i < 45; i++)
            {
                (ready, detail) = await CheckEngineReadyAsync();
                if (ready) break;
                SetAutoProgress($"⏳ 等待引擎就绪… {detail}（{i * 2}s）");
                if (i % 5 == 0) AppendValidateLog("⏳ 等待引擎就绪… " + detail);
                await Task.Delay(2000);
            }
            if (!ready)
            {
                AppendValidateLog("❌ 端口未全部就绪（" + detail + "）");
                TxtStepHint.Text = "❌ 版本未能启动：请查看内联面板与日志";
                return;
            }

            // Only this path sets both flags; FuncTest_Click reads _versionReady and
            // PackVersionAsync reads _engineVerified.
            _versionReady = true;
            _engineVerified = true;
            AppendValidateLog("✅ 版本启动成功：引擎与网关保持运行，可进入第 3 步功能测试");
            TxtStepHint.Text = "✅ 版本已启动并保持运行，点右下角「下一步」进行功能测试";
            TxtStepInstruction.Text = TxtStepHint.Text;
        }
        catch (Exception ex) { AppendValidateLog("❌ 版本验证异常：" + ex.Message); }
        finally { _autoRunning = false; ClearActionBusy(); UpdateTitle(); }
    }

    // ==================== 第 2 步：生成 .ggmz ====================

    /// <summary>自动打包前的前置校验（不改布局，仅校验已有信息；不满足则定位闪烁提示）</summary>
    private bool ValidatePackForm()
    {
        var problems = new List<string>();
        // Tags are comma-separated, trimmed, and emptied entries dropped; "a, ,b" yields two tags.
        var tags = (TxtTags.Text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(t => t.Length > 0).ToList();
        if (string.IsNullOrWhiteSpace(TxtName.Text)) problems.Add("· 版本名称");
        if (CmbEngine.SelectedIndex < 0) problems.Add("· 引擎类型");
        if (CmbStyle.SelectedIndex < 0) problems.Add("· 版本风格");
        if (tags.Count == 0) problems.Add("· 特色标签（至少一个）");
        // The description must have at least 10 characters after trimming.
        if ((TxtDescription.Text ?? "").Trim().Length < 10) problems.Add("· 详细介绍（至少 10 个字）");
        if (_imageItems.Count == 0) problems.Add("· 预览图片（至少一张）");
        if (problems.Count == 0) return true;

        DarkDialog.ShowWarning("生成 .ggmz 前请完善以下内容：" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, problems), "信息不完整");
        // The dialog lists every problem, but only the first failing control in this order is
        // flashed.
        if (string.IsNullOrWhiteSpace(TxtName.Text)) FlashControl(TxtName);
        else if (CmbEngine.SelectedIndex < 0) FlashControl(CmbEngine);
        else if (CmbStyle.SelectedIndex < 0) FlashControl(CmbStyle);
        else if (tags.Count == 0) FlashControl(TxtTags);
        else if ((TxtDescription.Text ?? "").Trim().Length < 10) FlashControl(TxtDescription);
        else FlashControl(PanelImages); // 图片区域为空
        return false;
    }

    /// <summary>
    /// Scrolls the control into view, tries to focus it and flashes its opacity; a focus failure is
    /// ignored.
    /// </summary>
    private static void FlashControl(FrameworkElement el)
    {
        el.BringIntoView();
        try { (el as UIElement)?.Focus(); } catch { }
        // Opacity goes from 1 to 0.2 in 160 ms and back, repeated 3 times, about 960 ms in total.
        var fade = new DoubleAnimation(1, 0.2, TimeSpan.FromMilliseconds(160)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(3) };
        el.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>关闭游戏客户端 + 引擎/网关（打包前置步骤，用于独立打包阶段）</summary>
    private async Task<bool> CloseGameAndEngineAsync()
    {
        AppendValidateLog("⏹ 打包前关闭游戏与引擎…");
        Dispatcher.Invoke(() => LblPackStatus.Text = "正在关闭游戏客户端…");
        await Task.Run(() =>
        {
            // Each named client process is asked to close its main window and is killed if that
            // fails or it does not exit within 1200 ms; errors per process are ignored and each
            // handle is disposed.
            foreach (var name in new[] { "woool", "woool.dat", "wooolII", "wooolcfg", "popup" })
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try { if (!p.CloseMainWindow()) p.Kill(); if (!p.WaitForExit(1200)) { p.Kill(); p.WaitForExit(1200); } }
                    catch { }
                    finally { try { p.Dispose(); } catch { } }
                }
        });
        // 停止中继监听
        if (_vm != null)
            try { await _vm.StopAftRelayPublicAsync(); } catch { }
        Dispatcher.Invoke(() => LblPackStatus.Text = "正在关闭引擎与网关…");
        try
        {
            // 1) 统一关闭托管的引擎/网关
            await Task.Run(async () => await ServerController.StopManagedAsync(m => Dispatcher.Invoke(() => LblPackStatus.Text = m), 1500));

            // 2) 兜底：仍存活的组件按路径停止
            bool stopped = await EmbeddedServer.ForceStopAllAsync(10000);
            await Task.Run(() => ServerController.StopEngineUnderRoot(_versionRoot, null, 1500));

            // 3) 循环轮询直至组件真正退出，避免残留进程占用
            for (int i = 0; i < 50; i++)
            {
                var running = await Task.Run(() => ServerController.FindRunningServerRoot());
                var leftover = await Task.Run(() => ServerController.IsEngineRunningUnder(_versionRoot));
                if (string.IsNullOrWhiteSpace(running) && !leftover) break;
                if (i % 5 == 4) await Task.Run(() => ServerController.StopEngineUnderRoot(_versionRoot, null, 1500));
                await Task.Delay(200);
            }
            var leftRoot = await Task.Run(() => ServerController.FindRunningServerRoot());
            var leftEngine = await Task.Run(() => ServerController.IsEngineRunningUnder(_versionRoot));
            // Anything still running, or a false result from ForceStopAllAsync, returns false so
            // packing pauses; an exception elsewhere is only logged and packing continues.
            if (!string.IsNullOrWhiteSpace(leftRoot) || leftEngine || !stopped)
            {
                AppendValidateLog("❌ 仍有引擎/网关在运行：" + leftRoot);
                DarkDialog.ShowWarning($"引擎/网关未能完全关闭（{leftRoot}）。\n\n打包会读取这些文件，可能因占用导致失败。请手动关闭后重试。", "无法关闭引擎");
                return false;
            }
        }
        catch (Exception ex)
        {
            AppendValidateLog("⚠ 关闭引擎时出错：" + ex.Message);
        }
        // _versionReady is cleared because the engine no longer runs, while _engineVerified is
        // kept for the metadata.
        _versionReady = false;
        AppendValidateLog("✅ 游戏与引擎已关闭，开始打包");
        return true;
    }

    /// <summary>
    /// Resolves the version root, checks verification, closes the game and engine, then packs on a
    /// worker thread and moves the window to the form step.
    /// </summary>
    private async Task PackVersionAsync()
    {
        if (string.IsNullOrWhiteSpace(_versionRoot) || !Directory.Exists(_versionRoot))
        {
            // 兼容手动输入路径但未走检测的场景，尽量从当前路径兜底
            var typed = TxtValidatePath.Text?.Trim() ?? "";
            // Fallbacks in order: the typed validate path unless it is the placeholder text, then
            // the deploy root box.
            if (typed.Length > 0 && typed != "（未检测到，请浏览选择）" && Directory.Exists(typed)) _versionRoot = typed;
            else if (!string.IsNullOrWhiteSpace(TxtDeployRoot.Text?.Trim()) && Directory.Exists(TxtDeployRoot.Text.Trim()))
                _versionRoot = TxtDeployRoot.Text.Trim();
        }
        if (string.IsNullOrWhiteSpace(_versionRoot) || !Directory.Exists(_versionRoot)) { Dispatcher.Invoke(() => DarkDialog.ShowWarning("请先在第 1 步选择有效的版本部署目录")); return; }

        // 引擎未启动验证则禁止打包
        if (!_engineVerified)
        {
            // Without prior verification, packing is allowed only if the running engine root
            // matches this version, and that case sets both flags true.
            var run = ServerController.FindRunningServerRoot();
            if (string.IsNullOrWhiteSpace(run) || !SamePath(run, _versionRoot))
            {
                DarkDialog.ShowWarning("引擎未通过启动验证，不能打包。\n\n请回到第 2 步点「⚡ 启动并验证版本」，确认引擎与网关全部启动、端口就绪后再打包。", "不能打包");
                Dispatcher.Invoke(() => BtnNextStep.IsEnabled = true);
                return;
            }
            _versionReady = true;
            _engineVerified = true;
        }

        // The pack is written into the game library, where it stays for deploy, publish and upload.
        var outputDir = DorrolixPackager.NewPackDir; // 游戏库目录（生成的 .ggmz 保留在此）
        Directory.CreateDirectory(outputDir);
        // The file name comes from the sanitized version name, so repacking under the same name
        // targets the same path.
        string fileName = "DORROLIX_" + DorrolixPackager.SanitizeFileName(TxtName.Text) + ".ggmz";
        var engine = CmbEngine.SelectedItem?.ToString() ?? "";

        Dispatcher.Invoke(() =>
        {
            LblPackStatus.Text = "正在打包…";
            BtnNextStep.IsEnabled = false;
            BtnExportStep.IsEnabled = false;
        });

        // 关闭游戏与引擎
        if (!await CloseGameAndEngineAsync())
        {
            Dispatcher.Invoke(() => { LblPackStatus.Text = "⏸ 打包已暂停"; BtnNextStep.IsEnabled = true; });
            ClearActionBusy(); BtnExportStep.IsEnabled = true; return;
        }
        Dispatcher.Invoke(() => LblPackStatus.Text = "正在打包…");

        try
        {
            try
            {
                var outputPath = Path.Combine(outputDir, fileName);
                // 同名已存在则复用原 PackId、重新生成 SubId
                string reuse = "", sub = "";
                try
                {
                    // When a pack with this name exists, its PackId is reused and a new SubId
                    // generated; read errors are swallowed and leave both empty, so BuildMetaJson
                    // creates a fresh PackId.
                    if (File.Exists(outputPath))
                    {
                        var existing = DorrolixArchive.ReadInfo(outputPath);
                        reuse = existing?.Meta?.PackId ?? "";
                        sub = DorrolixPackager.NewSubId();
                    }
                }
                catch { }
                var metaJson = BuildMetaJson(reuse, sub);
                var images = new List<(string, byte[])>();
                // Images whose file is missing or unreadable are left out; each entry pairs the
                // file name with its bytes.
                foreach (var img in _imageItems)
                {
                    try { if (!string.IsNullOrWhiteSpace(img.FilePath) && File.Exists(img.FilePath)) images.Add((Path.GetFileName(img.FilePath), File.ReadAllBytes(img.FilePath))); }
                    catch { }
                }
                // Packing runs on a worker thread, and UI updates go back through
                // Dispatcher.Invoke.
                await Task.Run(() => DorrolixPackager.Pack(_versionRoot!, engine, outputPath, metaJson, images));
                Dispatcher.Invoke(() =>
                {
                    // 新包留在游戏库，供部署 / 发布 / 上传使用
                    _packedZipPath = outputPath;
                    LblPackStatus.Text = $"✅ 验证通过 · 原生动态链接已生成 · 引擎已关闭";
                    ClearActionBusy();
                    ShowStep(STEP_FORM); // 留在第 4 步：显示「立即部署」「发布」
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    LblPackStatus.Text = "⏸ 打包已暂停";
                    BtnNextStep.IsEnabled = true;
                    ClearActionBusy();
                    BtnExportStep.IsEnabled = true;
                    DarkDialog.ShowWarning(ex.Message, "打包失败");
                });
            }
        }
        finally
        {
            // 归还未使用的堆内存
            await Task.Run(MemoryTrim.Run);
        }
    }


    /// <summary>
    /// Builds the JSON metadata from the form fields and the verification flags, using reusePackId
    /// when one is given and a new PackId otherwise.
    /// </summary>
    private string BuildMetaJson(string reusePackId = "", string subId = "")
    {
        // No extra length filter is needed because TrimEntries with RemoveEmptyEntries already
        // drops blank tags.
        var tags = (TxtTags.Text ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Publisher comes from saved settings only when the API holds a token, and VerifiedAt is
        // stamped only when _engineVerified is true; timestamps use local time in yyyy-MM-dd
        // HH:mm:ss.
        var meta = new VersionMeta
        {
            PackId = string.IsNullOrWhiteSpace(reusePackId) ? DorrolixPackager.NewPackId() : reusePackId,
            SubId = subId,
            Name = TxtName.Text?.Trim() ?? "",
            Engine = CmbEngine.SelectedItem?.ToString() ?? "",
            Style = CmbStyle.SelectedItem?.ToString() ?? "",
            Publisher = _api.Token != null ? Helpers.SettingsHelper.Load().LastUsername ?? "" : "",
            PackedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            Description = TxtDescription.Text ?? "",
            Tags = tags,
            Commands = DetectCommands(),
            Launcher = _launcherFile ?? "",
            Patch = _patchDir ?? "",
            Verified = _engineVerified,
            RegisterVerified = _validated,
            VerifiedAt = _engineVerified ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : "",
        };
        return VersionMetaStore.ToJson(meta);
    }
}
