/*
 * Drives the four-step creator wizard's footer buttons, step hints and window title from the
 * current step and a set of status flags, and fills the left-hand list with drafts, published
 * pages or revenue totals. UpdateStepHint hands steps 1–3 to UpdateNavButtons, which collapses
 * every action button and restores default captions, then re-shows buttons for the current step
 * and finally lays a busy caption over that step's main button. BuildPage reads the form controls
 * into a GamePage and picks its directory through ResolveDeployRoot. Tab clicks go through
 * SwitchTab, which always reloads, while the refresh button is throttled to once per 30 seconds;
 * the loaded lists stay in _drafts and _published, which UpdateTitle searches for the draft
 * status.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Views;

public partial class CreatorWindow : Window
{
    /// <summary>
    /// Rebuilds all footer state on every call, so it can follow any flag change; the busy overlay
    /// at the end must run after the per-step captions, or the default captions would overwrite it.
    /// </summary>
    private void UpdateNavButtons()
    {
        // 按步骤控制按钮可见性
        BtnPrevStep.Visibility = _currentStep > STEP_SELECT ? Visibility.Visible : Visibility.Collapsed;

        // 超管专属控件（TCSDN 管理员等）
        PanelTcsdn.Visibility = IsAdminUser() ? Visibility.Visible : Visibility.Collapsed;

        // 全部先隐藏 → 再按步骤显示
        BtnAutoStep.Visibility   = Visibility.Collapsed;
        BtnNextStep.Visibility   = Visibility.Collapsed;
        BtnSaveStep.Visibility   = Visibility.Collapsed;
        BtnSubmitStep.Visibility = Visibility.Collapsed;
        BtnExportStep.Visibility   = Visibility.Collapsed;
        BtnRepackStep.Visibility   = Visibility.Collapsed;
        BtnRequestEditStep.Visibility = Visibility.Collapsed;
        BtnDeployNow.Visibility  = Visibility.Collapsed;
        BtnPublishNow.Visibility = Visibility.Collapsed;

        // 默认按钮文案（每次先恢复，避免残留）
        BtnNextStep.Content = "下一步 →";
        BtnAutoStep.Content = "⚡ 启动并验证版本";
        BtnRepackStep.Content = "🔄 重新打包上传";

        // Step 3 re-shows no action buttons and only updates the hint text.
        switch (_currentStep)
        {
            case STEP_SELECT:
                // ── Step 1：选择版本目录 ──
                bool s1HasDir = !string.IsNullOrWhiteSpace(_versionRoot)
                                && Directory.Exists(_versionRoot)
                                && IsServerRoot(_versionRoot);
                // Open issues do not block Next here; they only change the hint.
                bool s1NoIssue = _pendingIssues.Count == 0;

                // Next is hidden and disabled unless the chosen directory exists and passes
                // IsServerRoot.
                BtnNextStep.Visibility = s1HasDir ? Visibility.Visible : Visibility.Collapsed;
                BtnNextStep.IsEnabled = s1HasDir;

                // 操作提示
                string s1Hint = !s1HasDir ? "👇 请先选择版本目录（初步检测会自动识别引擎与各网关目录）"
                              : !s1NoIssue ? $"⚠ 初步检测发现 {_pendingIssues.Count} 项问题，点上方「🛠 修复」处理"
                              : "✅ 初步检测通过，点右下角「下一步」进入版本验证";
                TxtStepHint.Text = s1Hint;
                TxtStepInstruction.Text = s1Hint;
                break;

            case STEP_VERSION:
                // Step 2：版本验证——能把版本启动起来就算通过
                bool s2HasDir = !string.IsNullOrWhiteSpace(_versionRoot)
                                && Directory.Exists(_versionRoot)
                                && IsServerRoot(_versionRoot);
                // 版本已启动后隐藏启动按钮；一键自动流程 / 一键修复 / 验证运行中禁用按钮
                BtnAutoStep.Visibility = _versionReady ? Visibility.Collapsed : Visibility.Visible;
                BtnAutoStep.Content = "⚡ 启动并验证版本";
                // Disabled while auto-run, fixing or validation is in progress, so a second start
                // cannot overlap a running one.
                BtnAutoStep.IsEnabled = s2HasDir && !_autoRunning && !_fixing && !_validating;
                BtnAutoStep.ToolTip = "预检并自动修复 → 启动全部组件 → 等待端口就绪（引擎保持运行）";

                // Next appears only after _versionReady is set, and the start button hides at the
                // same moment.
                BtnNextStep.Visibility = (s2HasDir && _versionReady) ? Visibility.Visible : Visibility.Collapsed;
                BtnNextStep.IsEnabled = s2HasDir && _versionReady;

                // 一键流程运行中不覆盖进度文本
                if (!_autoRunning && !_fixing)
                {
                    string s2Hint = _versionReady ? "✅ 版本已启动并保持运行，点右下角「下一步」进行功能测试"
                                  : s2HasDir ? "👉 点右下角「⚡ 启动并验证版本」：版本能启动起来即通过"
                                  : "👇 请先返回第 1 步选择版本目录";
                    TxtStepHint.Text = s2Hint;
                    TxtStepInstruction.Text = s2Hint;
                }
                break;

            case STEP_FUNC:
                // Step 3：功能测试步骤——注册登录链路自动检测（未通过也可下一步）
                if (!_validating)
                {
                    string s3Hint = _validated ? "✅ 功能测试已通过，点面板内「下一步」填写版本信息"
                                  : _versionReady ? "👉 点面板内「🧪 开始功能测试」检查注册登录链路（未通过也可点「下一步」并确认跳过）"
                                  : "⚠ 版本未启动：请先返回第 2 步启动版本（也可点「下一步」并确认跳过）";
                    TxtStepHint.Text = s3Hint;
                    TxtStepInstruction.Text = s3Hint;
                }
                break;

            case STEP_FORM:
                // A path whose file no longer exists counts as no package, which brings back
                // Export and hides Deploy and Publish.
                bool hasZip = !string.IsNullOrWhiteSpace(_packedZipPath) && File.Exists(_packedZipPath);
                BtnExportStep.Visibility = hasZip ? Visibility.Collapsed : Visibility.Visible;
                // 已上传的旧版本只有下载按钮，有按钮自解释，不加提示
                BtnExportStep.Content = HasUploadedZip() ? "⬇ 下载现有版本" : "📦 生成 .ggmz";
                BtnExportStep.IsEnabled = true;
                BtnDeployNow.Visibility  = hasZip ? Visibility.Visible : Visibility.Collapsed;
                // Publish needs a package on disk and CanPublishPacked to hold.
                BtnPublishNow.Visibility = (hasZip && CanPublishPacked()) ? Visibility.Visible : Visibility.Collapsed;
                // 无 .ggmz 且草稿已入库 → 显示「重新打包」恢复路径
                bool showRepack = !hasZip && !string.IsNullOrWhiteSpace(_currentDraftId);
                BtnRepackStep.Visibility = showRepack ? Visibility.Visible : Visibility.Collapsed;
                BtnSaveStep.Visibility   = Visibility.Collapsed;
                BtnSubmitStep.Visibility = Visibility.Collapsed;
                BtnRequestEditStep.Visibility = Visibility.Collapsed;
                PanelFormActions.Visibility = Visibility.Collapsed; // 隐藏保存/提交，由 Step4 接管
                // Step4 提示：发布前提示版本状态
                if (!_engineVerified && !HasUploadedZip())
                {
                    TxtStepHint.Text = "⚠ 引擎未通过启动验证，不能打包：请回到第 2 步点「⚡ 启动并验证版本」";
                    TxtStepInstruction.Text = TxtStepHint.Text;
                }
                else if (!_validated && !HasUploadedZip())
                {
                    TxtStepHint.Text = "⚠ 注册/登录测试未通过：仍可打包，但发布时会标注「未验证注册登录」";
                    TxtStepInstruction.Text = TxtStepHint.Text;
                }
                break;
        }

        // 忙碌状态覆盖：禁用按钮并显示当前环节的处理提示
        BtnPrevStep.IsEnabled = _actionBusyText == null;
        if (_actionBusyText != null)
        {
            // The busy caption goes on the step's main button: in step 2 the start button while
            // shown, otherwise Next. Step 3 has no target, and a collapsed target is skipped; for
            // example, in step 4 with a package present, Export is collapsed, so no caption
            // appears.
            Button? w = _currentStep switch
            {
                STEP_SELECT => BtnNextStep,
                STEP_VERSION => BtnAutoStep.Visibility == Visibility.Visible ? BtnAutoStep : BtnNextStep,
                STEP_FORM => BtnExportStep,
                _ => null
            };
            if (w != null && w.Visibility == Visibility.Visible)
            {
                w.Content = _actionBusyText;
                w.IsEnabled = false;
            }
        }
    }

    private void UpdateTitle()
    {
        // An unknown step gives an empty prefix, so the title is only the name and status.
        string step = _currentStep switch { STEP_SELECT => "📂 [1/4] 选择版本目录", STEP_VERSION => "🔍 [2/4] 版本验证（启动检测）", STEP_FUNC => "🧪 [3/4] 功能测试", STEP_FORM => "📝 [4/4] 附加版本信息备忘", _ => "" };
        string name = !string.IsNullOrWhiteSpace(_currentDraftName) ? $" - {_currentDraftName}" : "";
        string status = "";
        if (!string.IsNullOrWhiteSpace(_currentDraftId))
        {
            // Searches drafts first, then published pages; a miss yields a null status, which
            // falls to the default draft label.
            var draft = _drafts.FirstOrDefault(d => d.Id == _currentDraftId) ?? _published.FirstOrDefault(d => d.Id == _currentDraftId);
            // Any unlisted status, including null, shows as draft, while "unpublished" gets no
            // suffix.
            status = draft?.Status switch { "published" => "（已发布）", "submitted" => "（审核中）", "edit_requested" => "（修改申请中）", "unpublished" => "", _ => "（草稿）" };
        }
        FormTitle.Text = step + name + status;
    }

    /// <summary>
    /// Step 4 gets a fixed hint; any step outside the four clears both hint fields.
    /// </summary>
    private void UpdateStepHint()
    {
        // Step1~3 的操作提示改由对应按钮可视化显示（见 UpdateNavButtons）
        switch (_currentStep)
        {
            case STEP_SELECT: case STEP_VERSION: case STEP_FUNC:
                UpdateNavButtons();
                return;
            case STEP_FORM:
                TxtStepHint.Text = "追加版本信息备忘后，可生成 .ggmz";
                TxtStepInstruction.Text = "";
                return;
        }
        TxtStepHint.Text = "";
        TxtStepInstruction.Text = "";
    }

    private GamePage? BuildPage()
    {
        var name = TxtName.Text?.Trim();
        // Warns and returns null when the name is blank, so callers must check for null before
        // using the page.
        if (string.IsNullOrWhiteSpace(name)) { DarkDialog.ShowWarning("请输入版本名称"); return null; }

        var engine = CmbEngine.SelectedItem?.ToString() ?? "";
        var style  = CmbStyle.SelectedItem?.ToString() ?? "";
        // Splits on commas and drops empty entries, e.g. " a, ,b " becomes ["a", "b"].
        var tags   = (TxtTags.Text?.Trim() ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        decimal price = 0m;

        // 计算实际 zip 大小
        long sizeMb = 0;
        if (!string.IsNullOrWhiteSpace(_packedZipPath) && File.Exists(_packedZipPath))
            sizeMb = new FileInfo(_packedZipPath).Length / (1024 * 1024);

        return new GamePage
        {
            Id          = _currentDraftId ?? "",
            Name        = name,
            Engine      = engine,
            Style       = style,
            Tags        = tags,
            Price       = price,
            Description = TxtDescription.Text?.Trim() ?? "",
            // 文件名框可能暂存了 HTTP 地址（切换步骤/保存草稿时自动保留），构建时分流
            ZipFile     = (TxtZipFile.Text?.Trim() ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase) ? TxtZipFile.Text.Trim() : "",
            PatchUrl    = TxtPatchUrl.Text?.Trim() ?? "",
            LauncherUrl = TxtLauncherUrl.Text?.Trim() ?? "",
            DeployRoot  = ResolveDeployRoot(),
            LaunchExe   = _launchExe ?? "",
            SizeMb      = sizeMb,
            Images      = GetImagePaths()
        };
    }

    /// <summary>确定部署目录：优先已选择根目录 > 验证面板 > 部署面板</summary>
    private string ResolveDeployRoot()
    {
        // Tries the selected root, then the validate-panel path (its placeholder text is ignored),
        // then the deploy-panel path; if none exists it returns _versionRoot anyway, or "" when
        // that is null.
        if (!string.IsNullOrWhiteSpace(_versionRoot) && Directory.Exists(_versionRoot)) return _versionRoot;
        var v1 = TxtValidatePath.Text?.Trim() ?? "";
        if (v1.Length > 0 && v1 != "（未检测到，请浏览选择）" && Directory.Exists(v1)) return v1;
        var v2 = TxtDeployRoot.Text?.Trim() ?? "";
        if (v2.Length > 0 && Directory.Exists(v2)) return v2;
        return _versionRoot ?? "";
    }

    // ══════════════════════════════════════════
    //  Tab 切换
    // ══════════════════════════════════════════
    private async void TabDrafts_Click(object sender, RoutedEventArgs e) => await SwitchTab(0);
    private async void TabPublished_Click(object sender, RoutedEventArgs e) => await SwitchTab(1);
    private async void TabRevenue_Click(object sender, RoutedEventArgs e) => await SwitchTab(2);

    private async Task SwitchTab(int tab)
    {
        // _currentTab is set before the reload so RefreshCurrentTab loads the matching tab.
        _currentTab = tab;
        ApplyTabActive(TabDrafts, tab == 0);
        ApplyTabActive(TabPublished, tab == 1);
        ApplyTabActive(TabRevenue, tab == 2);
        // The revenue tab swaps the list for the revenue panel; drafts and published share the
        // same list control.
        DraftList.Visibility = tab == 2 ? Visibility.Collapsed : Visibility.Visible;
        RevenuePanel.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;

        LeftSectionTitle.Text = tab switch { 0 => "📋 草稿箱", 1 => "📋 已发布", _ => "💰 收益" };
        // Forced refreshes do not touch _lastTabRefresh, so they never delay a later manual
        // refresh.
        await RefreshCurrentTab(skipThrottle: true); // 切换 Tab 强制刷新
    }

    // 🔄 刷新按钮 → 刷新当前 Tab（受 30s 节流限制）
    private async void RefreshTab_Click(object sender, RoutedEventArgs e) => await RefreshCurrentTab(false);

    /// <summary>刷新当前 Tab 数据（skipThrottle=true 跳过 30s 限制）</summary>
    private async Task RefreshCurrentTab(bool skipThrottle = false)
    {
        // Without a token nothing loads, even on a forced tab switch.
        if (string.IsNullOrEmpty(_api.Token)) return;
        // 未跳过节流时（手动刷新）应用 30s 节流
        if (!skipThrottle)
        {
            var now = DateTime.UtcNow;
            // Example: a manual refresh at 0 s passes, one at 20 s is dropped, and one at 31 s
            // passes and resets the timer.
            if ((now - _lastTabRefresh).TotalSeconds < 30) return;
            _lastTabRefresh = now;
        }
        switch (_currentTab)
        {
            case 0: await LoadDrafts(); break;
            case 1: await LoadPublished(); break;
            case 2: await LoadRevenue(); break;
        }
    }

    // ══════════════════════════════════════════
    //  草稿箱
    // ══════════════════════════════════════════
    private async Task LoadDrafts()
    {
        if (string.IsNullOrEmpty(_api.Token)) return;
        // Errors are swallowed, leaving the previous _drafts and list contents in place.
        try
        {
            _drafts = await _api.GetDrafts();
            // Clearing ItemsSource first makes the list rebuild its items even if the same list
            // instance comes back.
            DraftList.ItemsSource = null;
            DraftList.ItemsSource = _drafts;
        }
        catch { }
    }

    private async Task LoadPublished()
    {
        // Unlike LoadDrafts there is no token check here; a failed call keeps the old _published.
        try
        {
            _published = await _api.GetPublishedPages();
            DraftList.ItemsSource = null;
            DraftList.ItemsSource = _published;
        }
        catch { }
    }

    // ══════════════════════════════════════════
    //  收益
    // ══════════════════════════════════════════
    private async Task LoadRevenue()
    {
        try
        {
            // N0 shows the values with group separators and no decimals, using the current
            // culture; on failure the old texts stay.
            var (total, downloads) = await _api.GetRevenue();
            TxtRevenueTotal.Text = $"{total:N0} 贡献点";
            TxtRevenueCount.Text = $"{downloads:N0} 次";
        }
        catch { }
    }
}
