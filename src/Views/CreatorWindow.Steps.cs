/*
 * Handles the creator wizard's step pages: picking files under the chosen version root, checking
 * engine components, and drawing the step indicator and validation log. Each pick handler stores a
 * path relative to `_versionRoot`, sets that step's pass flag and its icon, then calls
 * `CheckAllStepsPassed`, which unlocks Next and Export from steps 1 and 2 only. `ShowStep` hides
 * every step panel, shows the ones for the new step, and then refreshes the indicator, navigation,
 * title, hint and basic info in that order. `ShowBasicInfo` starts `UpdateEngineAdviceAsync`
 * without awaiting it; that method compares the version against a fetched engine signature and may
 * offer a replacement, and a completed replacement rescans everything through
 * `RefreshAfterEngineReplaceAsync`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Services;
using Microsoft.Win32;

namespace ObbeLix.Client.Views;

public partial class CreatorWindow : Window
{
    // ══════════════════════════════════════════
    // 启动器选择 & 补丁添加（由各步骤调用）
    // ══════════════════════════════════════════

    private void SelectLauncherExe_Click(object sender, RoutedEventArgs e)
    {
        // The launcher is stored relative to the version root, so without a root the click does
        // nothing and shows no message.
        if (string.IsNullOrWhiteSpace(_versionRoot)) return;

        var dialog = new OpenFileDialog
        {
            Title = "选择游戏启动器",
            Filter = "可执行文件|*.exe",
            InitialDirectory = _versionRoot,
        };

        if (dialog.ShowDialog() == true)
        {
            var full = dialog.FileName;
            // Files outside the version root are rejected. The prefix comparison ignores case, the
            // way Windows paths do.
            if (!full.StartsWith(_versionRoot, StringComparison.OrdinalIgnoreCase))
            {
                DarkDialog.ShowWarning("请选择服务端目录下的文件");
                return;
            }
            // Example: root C:\S and chosen file C:\S\Client\Start.exe give the stored value
            // Client\Start.exe.
            _launchExe = Path.GetRelativePath(_versionRoot, full);
            AppendValidateLog($"✅ 手动选择启动器: {_launchExe}");

            // The launcher step is marked passed and its select button is hidden.
            // `CheckAllStepsPassed` reads only steps 1 and 2, so this flag does not change
            // navigation by itself.
            IconStepLauncher.Text = "✅";
            IconStepLauncher.Foreground = B("StatusGreen");
            TxtStepLauncher.Text = $"✅ 启动器: {_launchExe}";
            TxtStepLauncher.Foreground = B("StatusGreen");
            BtnSelectLauncher.Visibility = Visibility.Collapsed;
            _stepLauncherPass = true;
            CheckAllStepsPassed();

            // 选择后立即启动
            try
            {
                // Shell execution starts the exe as a double-click would. The working directory is
                // the exe's own folder, falling back to the root, so paths relative to the exe
                // still resolve.
                var psi = new System.Diagnostics.ProcessStartInfo(full)
                {
                    WorkingDirectory = Path.GetDirectoryName(full) ?? _versionRoot,
                    UseShellExecute = true
                };
                // Any failure to start is swallowed, and the launcher choice recorded above stays
                // in place.
                System.Diagnostics.Process.Start(psi);
            }
            catch { }
        }
    }

    private void SelectLoginLauncher_Click(object sender, RoutedEventArgs e)
    {
        // `PickLoginLauncher` returns true only when a file was copied and recorded, so the pass
        // check runs only on success.
        if (PickLoginLauncher()) CheckAllStepsPassed();
    }

    private bool PickLoginLauncher()
    {
        if (string.IsNullOrWhiteSpace(_versionRoot)) return false;

        var dialog = new OpenFileDialog
        {
            Title = "选择单机登录器",
            Filter = "可执行文件|*.exe",
            InitialDirectory = _versionRoot,
        };

        if (dialog.ShowDialog() == true)
        {
            var lFull = dialog.FileName;
            // The login launcher is always copied into this fixed subfolder of the root. The
            // recorded path points at the copy, not at the file the user picked.
            var folder = Path.Combine(_versionRoot, "单机登录器");
            var dest = Path.Combine(folder, Path.GetFileName(lFull));
            try
            {
                Directory.CreateDirectory(folder);
                // The copy is skipped when source and destination resolve to the same file, for
                // example when the picked file already sits in the subfolder. Without this check
                // `File.Copy` would copy the file onto itself.
                if (!string.Equals(Path.GetFullPath(lFull), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                    File.Copy(lFull, dest, true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IO and access errors are caught here; any other exception propagates.
                // Returning false leaves `_launcherFile` and `_launcherSkipped` exactly as they
                // were.
                DarkDialog.ShowWarning("复制单机登录器失败：" + ex.Message);
                return false;
            }
            _launcherFile = Path.GetRelativePath(_versionRoot, dest);
            // A successful pick cancels any earlier choice to skip this step.
            _launcherSkipped = false;

            AppendValidateLog($"✅ 已添加单机登录器: {_launcherFile}");
            TxtStep3.Text = "✅ " + _launcherFile;
            // The status text above is updated on every pick so it names the latest file, but the
            // icon and flag are set only the first time.
            if (!_step3Pass)
            {
                _step3Pass = true;
                IconStep3.Text = "✅";
                IconStep3.Foreground = B("StatusGreen");
            }
            return true;
        }
        return false;
    }

    private void OpenAdminDetect_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_versionRoot) || !Directory.Exists(_versionRoot))
        {
            DarkDialog.ShowWarning("请先选择版本目录，再点「智能检测后台管理」。", "需要版本目录");
            return;
        }

        // The detection window receives the root and `_api` and runs modally. The code below runs
        // only after the window closes.
        var dialog = new AdminDetectWindow(_versionRoot, _api) { Owner = this };
        dialog.ShowDialog();

        // Only a saved result marks step 4 passed; closing without saving leaves the form
        // untouched.
        if (dialog.Saved)
        {
            TxtAdminResult.Text = "✅ 后台管理文件已保存并验证通过！";
            TxtAdminResult.Visibility = Visibility.Visible;
            PanelAdminEditor.Visibility = Visibility.Collapsed;

            // `StepIcon(4)` and `StepStatus(4)` resolve to `IconStep4` and `TxtStep4`.
            StepIcon(4).Text = "✅";
            StepIcon(4).Foreground = B("StatusGreen");
            StepStatus(4).Text = "";
            _step4Pass = true;
            CheckAllStepsPassed();
        }
    }

    private void SelectPatch_Click(object sender, RoutedEventArgs e)
    {
        if (PickPatchFromDialog()) CheckAllStepsPassed();
    }

    private bool PickPatchFromDialog()
    {
        if (string.IsNullOrWhiteSpace(_versionRoot)) return false;

        var dialog = new OpenFolderDialog { Title = "选择补丁 Data 文件夹" };
        if (dialog.ShowDialog() == true)
        {
            var dataFull = dialog.FolderName;
            // The chosen folder must be named Data, ignoring case. For example, D:\p\data passes
            // and D:\p\Data2 is rejected.
            if (!string.Equals(Path.GetFileName(dataFull), "Data", StringComparison.OrdinalIgnoreCase))
            {
                DarkDialog.ShowWarning("请选择名为 Data 的文件夹");
                return false;
            }
            // The patch always ends up in 补丁\Data under the root. Files with the same name are
            // overwritten, and files already in the destination that are not in the source are
            // kept.
            var dest = Path.Combine(_versionRoot, "补丁", "Data");
            try
            {
                // Only the 补丁 parent is created here; `CopyDirectory` creates the nested folders
                // as it copies files.
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Trailing separators are trimmed so that "…\Data\" and "…\Data" compare equal.
                // Picking the destination folder itself therefore skips the copy.
                if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataFull)),
                        Path.TrimEndingDirectorySeparator(Path.GetFullPath(dest)), StringComparison.OrdinalIgnoreCase))
                    CopyDirectory(dataFull, dest);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                DarkDialog.ShowWarning("复制补丁失败：" + ex.Message);
                return false;
            }
            // Only the parent folder name is stored; the "/Data" part is added just for display.
            _patchDir = "补丁";
            AppendValidateLog($"✅ 已添加补丁: {_patchDir}/Data");
            TxtStep5.Text = "✅ " + _patchDir + "/";
            if (!_step5Pass)
            {
                _step5Pass = true;
                IconStep5.Text = "✅";
                IconStep5.Foreground = B("StatusGreen");
            }
            return true;
        }
        return false;
    }

    private static void CopyDirectory(string src, string dst)
    {
        // Only files are enumerated, at every depth, so empty subfolders are not recreated and an
        // empty source copies nothing. Each file overwrites any existing one.
        foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            // Example: src D:\p\Data and file D:\p\Data\map\a.map give rel map\a.map, so the
            // target is dst\map\a.map.
            var rel = Path.GetRelativePath(src, file);
            var target = Path.Combine(dst, rel);
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(parent) && !Directory.Exists(parent))
                Directory.CreateDirectory(parent);
            File.Copy(file, target, true);
        }
    }

    private void CheckAllStepsPassed()
    {
        // 基础路径必填；信息与批次为可选字段
        _validated = _step1Pass && _step2Pass;
        // Next and Export share the same gate, so both unlock together.
        BtnNextStep.IsEnabled = _validated;
        BtnExportStep.IsEnabled = _validated;
        // Navigation is refreshed after `_validated` is set so that it sees the new value.
        UpdateNavButtons();
    }

    // ══════════════════════════════════════════
    // 辅助方法
    // ══════════════════════════════════════════

    private TextBlock StepIcon(int step) => step switch
    {
        1 => IconStep1,
        2 => IconStep2,
        3 => IconStep3,
        4 => IconStep4,
        5 => IconStep5,
        _ => IconStep1
    };

    /// <summary>
    /// As with `StepIcon`, a step number outside 1–5 falls back to the step 1 controls.
    /// </summary>
    private TextBlock StepStatus(int step) => step switch
    {
        1 => TxtStep1,
        2 => TxtStep2,
        3 => TxtStep3,
        4 => TxtStep4,
        5 => TxtStep5,
        _ => TxtStep1
    };

    private static bool HasEngineExe(string root)
    {
        // Only subfolders of the root are scanned, at any depth, not the root itself. The search
        // stops at the first folder that holds any of the listed exe names.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return false;
        var exeNames = new[] { "M2Server", "GameServer", "U2Server", "PiaoyiServer", "RainbowServer", "XingHeServer" };
        try
        {
            // Any exception during enumeration, such as an unreadable subfolder, ends the whole
            // search and the result is false.
            foreach (var dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
            {
                foreach (var name in exeNames)
                {
                    if (File.Exists(Path.Combine(dir, name + ".exe")))
                        return true;
                }
            }
        }
        catch { }
        return false;
    }

    // ══════════════════════════════════════════
    // 验证日志辅助方法
    private void AppendValidateLog(string msg, string color = "")
    {
        // When no color is passed, the message prefix picks one: ❌ gives red, ⚠ gives amber, and
        // anything else keeps the default foreground.
        if (string.IsNullOrWhiteSpace(color))
        {
            if (msg.StartsWith("❌"))      color = "#D05050";
            else if (msg.StartsWith("⚠"))  color = "#C8A040";
        }

        var paragraph = new Paragraph { Margin = new Thickness(0) };
        var run = new Run(msg);
        if (!string.IsNullOrWhiteSpace(color))
        {
            // A color string that cannot be parsed is ignored, and the run keeps the default
            // foreground.
            try { run.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)); } catch { }
        }
        paragraph.Inlines.Add(run);

        // If the log's only block is a paragraph holding a single blank run, it is removed. This
        // keeps an empty line from appearing above the first real message.
        if (TxtValidateLog.Document.Blocks.Count == 1 &&
            TxtValidateLog.Document.Blocks.FirstBlock is Paragraph first &&
            first.Inlines.Count == 1 && first.Inlines.FirstInline is Run firstRun &&
            string.IsNullOrWhiteSpace(firstRun.Text))
        {
            TxtValidateLog.Document.Blocks.Clear();
        }

        TxtValidateLog.Document.Blocks.Add(paragraph);
        TxtValidateLog.ScrollToEnd();

        // After each append, the oldest paragraphs are removed from the top until at most 100
        // remain. The scroll to the end happens before this trimming.
        while (TxtValidateLog.Document.Blocks.Count > 100)
            TxtValidateLog.Document.Blocks.Remove(TxtValidateLog.Document.Blocks.FirstBlock);
    }

    // ══════════════════════════════════════════
    // Step indicator
    // ══════════════════════════════════════════

    private void InitStepIndicator()
    {
        // Entry i is shown as step i+1 in `UpdateStepIndicator`, which compares that number with
        // `_currentStep`.
        _stepInfos = new List<StepInfo>
        {
            new() { Number = "1", Label = "选择版本" },
            new() { Number = "2", Label = "版本验证" },
            new() { Number = "3", Label = "功能测试" },
            new() { Number = "4", Label = "版本信息备忘" }
        };
        StepIndicator.ItemsSource = _stepInfos;
        // Colors and status texts are filled in right away, so the indicator never shows entries
        // without styling.
        UpdateStepIndicator();
    }

    private void ShowStep(int step)
    {
        // `_currentStep` must be set first, because the indicator, navigation and `ShowBasicInfo`
        // calls at the end all read it.
        _currentStep = step;

        // Every step's panels are hidden first, and the switch below shows only those for the new
        // step.
        PanelValidateGrid.Visibility = Visibility.Collapsed;
        PanelFormGrid.Visibility = Visibility.Collapsed;
        PanelFormActions.Visibility = Visibility.Collapsed;
        PanelPackStatus.Visibility = Visibility.Collapsed;

        // 部署/发布按钮仅在第4步显示
        if (step != STEP_FORM)
        {
            BtnDeployNow.Visibility = Visibility.Collapsed;
            BtnPublishNow.Visibility = Visibility.Collapsed;
        }

        switch (step)
        {
            case STEP_SELECT:
            case STEP_VERSION:
            case STEP_FUNC:
                PanelValidateGrid.Visibility = Visibility.Visible;
                PanelPathRow.Visibility = Visibility.Visible;
                // The editable path row appears only on the select step; later steps show the path
                // as read-only text.
                PathRowGrid.Visibility = step == STEP_SELECT ? Visibility.Visible : Visibility.Collapsed;
                TxtPathReadonly.Visibility = step == STEP_SELECT ? Visibility.Collapsed : Visibility.Visible;
                TxtPathReadonly.Text = "版本路径：" + _versionRoot;
                // The analysis bar appears only on the select step, and only while
                // `_pendingIssues` holds at least one entry.
                PanelAnalysisBar.Visibility = step == STEP_SELECT && _pendingIssues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                PanelServerControl.Visibility = step >= STEP_VERSION ? Visibility.Visible : Visibility.Collapsed;
                // 功能测试面板：仅第3步显示
                FuncTestPanel.Visibility = step == STEP_FUNC ? Visibility.Visible : Visibility.Collapsed;
                // The function test UI is reset each time step 3 is entered, so returning to it
                // starts from a clean state.
                if (step == STEP_FUNC) ResetFuncTestUi();
                break;
            case STEP_FORM:
                PanelFormGrid.Visibility = Visibility.Visible;
                PanelPackStatus.Visibility = Visibility.Visible;
                break;
        }

        // These refreshes run after the panels are switched so they read the new `_currentStep`.
        UpdateStepIndicator();
        UpdateNavButtons();
        UpdateTitle();
        UpdateStepHint();
        ShowBasicInfo();
    }

    /// <summary>顶部实时信息：步骤1 显示引擎组件检测结果。</summary>
    private void ShowBasicInfo()
    {
        // The admin file edit button depends only on the root folder existing, not on the current
        // step.
        BtnEditAdminFile.Visibility = !string.IsNullOrWhiteSpace(_versionRoot) && Directory.Exists(_versionRoot)
            ? Visibility.Visible : Visibility.Collapsed;

        BasicInfoChips.Children.Clear();
        bool hasPath = !string.IsNullOrWhiteSpace(_versionRoot) && Directory.Exists(_versionRoot);
        PanelBasicInfo.Visibility = hasPath && _currentStep == STEP_SELECT ? Visibility.Visible : Visibility.Collapsed;
        if (!hasPath)
        {
            TxtBasicDiagnosis.Text = "选择版本目录后，这里会显示引擎类型与各网关/服务目录的检测结果。";
            PanelEngineAdvice.Visibility = Visibility.Collapsed;
            return;
        }
        // Engine and component diagnostics are computed only on the select step; on other steps
        // the advice panel is just hidden.
        if (_currentStep != STEP_SELECT) { PanelEngineAdvice.Visibility = Visibility.Collapsed; return; }

        var instances = ServerController.Resolve(_versionRoot);
        var engine = ServerController.IdentifyEngineName(_versionRoot);
        // The main program entry is the resolved instance whose definition key is M2Server. If
        // there is none, its name shows as "?" and it counts as not found.
        var engineExe = instances.FirstOrDefault(i => i.Def.Key == "M2Server");
        var engineName = engineExe != null ? Path.GetFileName(engineExe.ExePath) : "?";
        bool engineOk = engineExe?.Exists ?? false;

        // The configuration check passes if any one of these four files exists.
        bool hasSetup = File.Exists(Path.Combine(_versionRoot, "!Setup.txt"))
                        || File.Exists(Path.Combine(_versionRoot, "Mir200", "!Setup.txt"))
                        || File.Exists(Path.Combine(_versionRoot, "GameServer", "!Setup.txt"))
                        || File.Exists(Path.Combine(_versionRoot, "GameServer", "GameServer.ini"));

        var gameCenter = FindGameCenter(_versionRoot);

        var engineDisplay = string.IsNullOrWhiteSpace(engine) ? "未识别（可在引擎库补充规则）" : engine;
        TxtBasicDiagnosis.Text =
            $"引擎：{engineDisplay} · 主程序：{engineName}{(engineOk ? "" : "（未找到）")} · " +
            $"配置文件 !Setup.txt {(hasSetup ? "✓" : "✗")} · " +
            $"启动器 {(gameCenter != null ? "✓ " + gameCenter : "✗ 未找到")}";

        // Chips are added in this fixed order. A key with no resolved instance is skipped entirely
        // rather than shown as missing.
        var keys = new[] { "LoginGate", "SelGate", "RunGate", "DBServer", "LoginSrv", "LogServer", "M2Server" };
        foreach (var key in keys)
        {
            var comp = instances.FirstOrDefault(i => i.Def.Key == key);
            if (comp == null) continue;
            var rel = Path.GetRelativePath(_versionRoot, comp.ExePath);
            // A missing component shows its definition folder and the exe name that was expected
            // there.
            var text = comp.Exists ? $"✓ {rel}" : $"✗ {comp.Def.Dir}\\（缺少 {Path.GetFileName(comp.ExePath)}）";
            AddBasicInfoChip(text, comp.Exists);
        }

        // The advice task is not awaited, so the diagnostics above appear first and the advice
        // panel fills in later.
        _ = UpdateEngineAdviceAsync(engine); // 异步拉取引擎特征做对比
    }

    private async Task UpdateEngineAdviceAsync(string? engineOverride = null)
    {
        // This check runs again here because the method can be called when the select step is no
        // longer showing.
        if (_currentStep != STEP_SELECT || string.IsNullOrWhiteSpace(_versionRoot)) return;
        var engine = engineOverride ?? ServerController.IdentifyEngineName(_versionRoot);
        var packKey = ServerController.PackKey(engine);
        // The previous comparison is cleared before anything else. When there is no pack key or no
        // signature, no stale result is left behind.
        _lastEngineCompare = null;

        if (string.IsNullOrWhiteSpace(packKey)) { PanelEngineAdvice.Visibility = Visibility.Collapsed; return; }

        var sig = await EngineSignature.GetAsync(packKey);
        if (sig == null)
        {
            PanelEngineAdvice.Visibility = Visibility.Visible;
            TxtEngineAdviceTitle.Text = "ℹ 引擎对比";
            TxtEngineAdviceTitle.Foreground = B("TextHeading");
            // The message depends on whether online mode is enabled.
            TxtEngineAdviceBody.Text = AccountRoles.OnlineEnabled() ? "服务器暂无该引擎的标准组件特征，未做对比。" : "离线模式：暂无标准引擎特征缓存，未做对比。";
            BtnReplaceEngine.Visibility = Visibility.Collapsed;
            return;
        }

        var cmp = sig.Compare(_versionRoot);
        _lastEngineCompare = cmp;

        PanelEngineAdvice.Visibility = Visibility.Visible;

        // 完全一致：绿色成功提示，不提供替换按钮
        if (cmp.AllMatched)
        {
            PanelEngineAdvice.BorderBrush = B("StatusGreen");
            TxtEngineAdviceTitle.Foreground = B("StatusGreen");
            TxtEngineAdviceTitle.Text = $"✅ 当前引擎与服务器标准引擎一致（{sig.Engine}）";
            // All components match, so the panel shows the count of files checked and no replace
            // button.
            TxtEngineAdviceBody.Text = $"已核对 {cmp.Files.Count} 个组件（MD5 全部一致）。";
            BtnReplaceEngine.Visibility = Visibility.Collapsed;
            return;
        }

        // At most four names are listed per group, joined with 、. For example, six mismatches show
        // only the first four.
        var mismatchNames = string.Join("、", cmp.Mismatched.Select(f => f.Name).Take(4));
        var missingNames = string.Join("、", cmp.Missing.Select(f => f.Name).Take(4));
        PanelEngineAdvice.BorderBrush = B("WarningAmber");
        TxtEngineAdviceTitle.Foreground = B("WarningAmber");
        TxtEngineAdviceTitle.Text = $"⚠ 建议使用线上标准引擎（当前 {engine}，标准 {sig.Engine}）";
        TxtEngineAdviceBody.Text =
            "对比结果：" + cmp.Summary +
            (mismatchNames.Length > 0 ? $"\n非标准组件：{mismatchNames}" : "") +
            (missingNames.Length > 0 ? $"\n缺失组件：{missingNames}" : "") +
            $"\n\n替换说明：只覆盖网关与引擎 exe，不改动配置和脚本" +
            (packKey == "aft3" ? "；AFT3 会自动把旧 DBC 数据表转换为标准 A3DB.db（先备份）" : "") +
            "；运行中的引擎会先停止。替换完成后请回到第 2 步重新验证。";
        BtnReplaceEngine.Visibility = Visibility.Visible;
    }

    private void ReplaceEngine_Click(object sender, RoutedEventArgs e)
    {
        // This guard prevents a second replacement from starting; the flag is not set within this
        // method.
        if (_engineReplacing) return;
        if (string.IsNullOrWhiteSpace(_versionRoot) || !Directory.Exists(_versionRoot))
        { DarkDialog.ShowWarning("请先选择有效的版本目录。"); return; }

        var engine = ServerController.IdentifyEngineName(_versionRoot);
        var dlg = new EngineReplaceDialog(_versionRoot, engine) { Owner = this };
        // The dialog calls this delegate to stop the embedded servers before files are replaced.
        dlg.StopViaControllerAsync = () => EmbeddedServer.ForceStopAllAsync(10000);
        DialogDimmer.ShowDimmed(dlg, this);
        // A cancelled or incomplete replacement leaves the window's state unchanged.
        if (!dlg.Replaced) return;

        var replacedEngine = dlg.ReplacedEngine;
        TxtEngineReplaceStatus.Text = $"✅ 已替换为 {replacedEngine}，正在重新检测…";
        // The rescan runs without being awaited, so the status text above shows while the rescan
        // is in progress.
        _ = RefreshAfterEngineReplaceAsync();
    }

    /// <summary>替换后刷新：界面按钮重置、重扫版本、重新做核心文件验证。</summary>
    private async Task RefreshAfterEngineReplaceAsync()
    {
        // The order matters: steps are reset, the server is pointed at the root and refreshed, the
        // version is reanalyzed, and only then does `ShowBasicInfo` read the fresh results.
        ResetSteps();
        EmbeddedServer.SetRoot(_versionRoot);
        await EmbeddedServer.RefreshAsync();
        await AnalyzeVersionAsync();
        ShowBasicInfo();
        UpdateNavButtons();
    }

    /// <summary>信息展示用彩色小文本框（网关/引擎目录状态）。</summary>
    private void AddBasicInfoChip(string text, bool ok)
    {
        // Present components get a green border and text; missing ones get red.
        var color = ok ? B("StatusGreen") : B("StatusRed");
        BasicInfoChips.Children.Add(new System.Windows.Controls.Border
        {
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = color,
            Background = B("CardBg"),
            Child = new TextBlock { Text = text, FontSize = 12, Foreground = color }
        });
    }

    private void UpdateStepIndicator()
    {
        // Each `StepInfo` is changed in place. The `ItemsSource` reset at the end makes the list
        // show the new values.
        for (int i = 0; i < _stepInfos.Count; i++)
        {
            int stepIndex = i + 1;
            var info = _stepInfos[i];
            // The last step has no arrow after it.
            info.ArrowVisibility = i == _stepInfos.Count - 1 ? Visibility.Collapsed : Visibility.Visible;

            // Example: with `_currentStep` 3, steps 1 and 2 show ✓ with "已完成", step 3 shows "进行中",
            // and step 4 shows "待完成".
            if (stepIndex < _currentStep)
            {
                // 已完成
                info.Number = "✓";
                info.StatusText = "已完成";
                info.CircleBg = B("StatusGold");
                info.BubbleBg = System.Windows.Media.Brushes.Transparent;
                info.CircleFg = B("SelectedFg");
                info.CircleBorder = B("StatusGold");
                info.LabelFg = B("SelectedFg");
                info.StatusFg = B("SelectedFg");
                info.ArrowFg = B("StatusGold");
            }
            else if (stepIndex == _currentStep)
            {
                // 当前步
                info.Number = stepIndex.ToString();
                info.StatusText = "进行中";
                info.CircleBg = B("InputBg");
                info.BubbleBg = B("StatusGold");
                info.CircleFg = B("SelectedFg");
                info.CircleBorder = B("StatusGold");
                info.LabelFg = B("StatusGold");
                info.StatusFg = B("StatusGold");
                info.ArrowFg = B("BorderColor");
            }
            else
            {
                // 未开始
                info.Number = stepIndex.ToString();
                info.StatusText = "待完成";
                info.CircleBg = System.Windows.Media.Brushes.Transparent;
                info.BubbleBg = B("BorderColor");
                info.CircleFg = B("TextHint");
                info.CircleBorder = B("BorderColor");
                info.LabelFg = B("TextHint");
                info.StatusFg = B("TextHint");
                info.ArrowFg = B("BorderColor");
            }
        }

        // 强制 WPF 重新枚举 ItemsSource，使 DataTemplate 绑定刷新
        StepIndicator.ItemsSource = null;
        // Setting `ItemsSource` to null and back forces the items to be rebuilt. The progress bar
        // then takes the current step number as its value.
        StepIndicator.ItemsSource = _stepInfos;
        StepProgress.Value = _currentStep;
    }

    // ── 自动化动作期间的「等待按钮」状态（例如启动验证中）─────────
    private void SetActionBusy(string text) { _actionBusyText = text; UpdateNavButtons(); }
    /// <summary>
    /// Both setting and clearing the busy text go through `UpdateNavButtons`, so the navigation
    /// buttons show the busy state at once.
    /// </summary>
    private void ClearActionBusy() { _actionBusyText = null; UpdateNavButtons(); }
}
