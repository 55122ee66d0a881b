/*
 * Saves, submits and deletes creator drafts through `_api`, and runs the version-directory
 * validation that fills the step panel. Saving first gets a draft id, then uploads local preview
 * images under that id and saves again, so the stored page holds server paths. Submitting
 * validates the form, packs the version zip if none exists, saves the draft, uploads the images
 * and the zip, saves once more and then submits. Validation resolves `_versionRoot` and the
 * engine, runs the launcher check and step 1, and runs steps 2 to 5 only when `_step1Pass` is set.
 * Steps share the window fields `_step3Pass`, `_launchExe`, `_patchDir` and `_launcherSkipped`.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views
{
    public partial class CreatorWindow : Window
    {
        /// <summary>
        /// Needs `_currentDraftId`, because the upload is filed under that id. Returned URLs
        /// replace local paths by position: with items [http URL, a.png, b.png], only a.png and
        /// b.png are sent, and urls[0] and urls[1] go to them in that order.
        /// </summary>
        private async Task UploadImagesIfNeededAsync()
        {
            // Paths starting with "http" or "/" count as already uploaded, since the server
            // returns relative paths. Only local files that still exist are sent: the upload skips
            // missing ones, which would shift the URLs matched by position below.
            var local = _imageItems.Where(x => !string.IsNullOrWhiteSpace(x.FilePath) && !x.FilePath.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !x.FilePath.StartsWith("/") && File.Exists(x.FilePath)).ToList();
            // No local images means no request is sent.
            if (local.Count == 0) return;
            // Without a saved draft there is nothing to upload under, so callers must save the
            // draft before calling this.
            if (string.IsNullOrWhiteSpace(_currentDraftId)) return;
            var localPaths = local.Select(x => x.FilePath).ToList();
            var urls = await _api.UploadDraftImages(_currentDraftId, localPaths);
            // An empty result is treated as a failed upload. It is logged without throwing, so the
            // caller keeps going and the items keep their local paths.
            if (urls.Count == 0) { AppendValidateLog("⚠ 图片上传失败，草稿中的图片可能仍为本地路径", ""); return; }
            // Bounded by both counts. If fewer URLs come back than files were sent, the remaining
            // items keep their local paths.
            for (int i = 0; i < local.Count && i < urls.Count; i++) local[i].FilePath = urls[i];
            UpdateImageLabels();
        }

        private async void SaveDraft_Click(object sender, RoutedEventArgs e)
        {
            // Tries one interactive login, then checks the token again before giving up.
            if (string.IsNullOrEmpty(_api.Token)) { EnsureLogin(); if (string.IsNullOrEmpty(_api.Token)) { DarkDialog.ShowWarning("请先登录GGM账号"); return; } }
            var page = BuildPage(); if (page == null) return;
            BtnSave.IsEnabled = false; BtnSave.Content = "保存中...";
            try
            {
                // The first save creates the draft (or updates it) and returns its id, which the
                // image upload needs.
                var (id, error) = await _api.SaveDraft(page);
                if (id != null)
                {
                    _currentDraftId = id;
                    // Done before the second `BuildPage`, so the rebuilt page picks up the server
                    // image paths written into `_imageItems`.
                    await UploadImagesIfNeededAsync();
                    var finalPage = BuildPage();
                    // The second save carries the id from the first save, so it updates the same
                    // draft rather than creating a new one.
                    if (finalPage != null) { finalPage.Id = _currentDraftId; await _api.SaveDraft(finalPage); }
                    // Uses the name from the first built page.
                    FormTitle.Text = $"编辑: {page.Name}";
                    BtnDelete.Visibility = Visibility.Visible;
                    DarkDialog.ShowInfo("草稿已保存");
                    // Reloads the draft list so the saved entry shows its current state.
                    await LoadDrafts();
                }
                else DarkDialog.ShowWarning($"保存失败：{error ?? "未知错误"}");
            }
            catch (Exception ex) { DarkDialog.ShowWarning($"保存错误: {ex.Message}"); }
            finally { BtnSave.IsEnabled = true; BtnSave.Content = "保存草稿"; }
        }

        /// <summary>
        /// A long sequence with no finally block. The Save button stays usable throughout, while
        /// both submit buttons are disabled until an early return or the end.
        /// </summary>
        private async void SubmitDraft_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_api.Token)) { EnsureLogin(); if (string.IsNullOrEmpty(_api.Token)) { DarkDialog.ShowWarning("请先登录GGM账号"); return; } }
            // Collects every missing field into one message instead of stopping at the first. A
            // description of 9 characters fails the 10-character minimum.
            var sb = new StringBuilder(); if (string.IsNullOrWhiteSpace(TxtName.Text)) sb.AppendLine("· 版本名称不能为空"); if (CmbEngine.SelectedIndex < 0) sb.AppendLine("· 请选择引擎"); if (CmbStyle.SelectedIndex < 0) sb.AppendLine("· 请选择风格"); if (string.IsNullOrWhiteSpace(TxtDescription.Text) || TxtDescription.Text.Length < 10) sb.AppendLine("· 详细介绍至少10个字"); if (_imageItems.Count == 0) sb.AppendLine("· 请至少添加一张预览图片");
            if (sb.Length > 0) { DarkDialog.ShowWarning($"请完善以下内容后再提交：\n\n{sb}"); return; }
            // Both submit buttons are disabled together, so a second click cannot start another
            // run.
            BtnSubmitStep.IsEnabled = false;BtnSubmitStep.Content = "正在打包上传...";
            BtnSubmit.IsEnabled = false; BtnSubmit.Content = "正在上传附件...";
            // Packs only when there is no zip path or the file has gone. The same condition is
            // checked again right after, to catch a pack that failed.
            if (string.IsNullOrWhiteSpace(_packedZipPath) || !File.Exists(_packedZipPath)) await PackVersionAsync();
            // The method has no finally block, so every early return must re-enable both buttons
            // itself.
            if (string.IsNullOrWhiteSpace(_packedZipPath) || !File.Exists(_packedZipPath)) { DarkDialog.ShowWarning("打包失败，请检查版本目录后重试。");BtnSubmitStep.IsEnabled = true;BtnSubmitStep.Content = "提交审核";BtnSubmit.IsEnabled = true; BtnSubmit.Content = "提交审核"; return; }
            // `BuildPage` returning null means the form could not be built, so the run stops here.
            var page = BuildPage(); if (page == null) { BtnSubmitStep.IsEnabled = true; BtnSubmitStep.Content = "提交审核"; BtnSubmit.IsEnabled = true; BtnSubmit.Content = "提交审核"; return; }
            // An empty id lets the server treat the draft as new.
            page.Id = _currentDraftId ?? "";
            var (id, error) = await _api.SaveDraft(page);
            // Without a draft id, the image upload and the submit call below have nothing to refer
            // to.
            if (id == null) { DarkDialog.ShowWarning($"保存失败：{error ?? "未知错误"}");BtnSubmitStep.IsEnabled = true;BtnSubmitStep.Content = "提交审核";BtnSubmit.IsEnabled = true; BtnSubmit.Content = "提交审核"; return; }
            _currentDraftId = id;
            // The result is not checked here. The final save below stores whatever paths the items
            // then hold.
            await UploadImagesIfNeededAsync();

            // 一键上传
            BtnSubmit.Content = "正在上传附件...";
            // The zip upload is skipped only if the packed file disappeared after the earlier
            // check.
            if (!string.IsNullOrWhiteSpace(_packedZipPath) && File.Exists(_packedZipPath))
            {
                var (zipUrl, zipErr) = await _api.UploadPageZip(_packedZipPath);
                if (!string.IsNullOrWhiteSpace(zipUrl)) { _uploadDone = true; var fullUrl = _api.BaseUrl.TrimEnd('/') + zipUrl; Dispatcher.Invoke(() => TxtZipFile.Text = fullUrl); LblPackStatus.Text = "✅ 上传完成"; }
                else { LblPackStatus.Text = $"❌ 上传失败{(string.IsNullOrWhiteSpace(zipErr) ? "" : $"：{zipErr}")}"; BtnSubmitStep.IsEnabled = true; BtnSubmitStep.Content = "提交审核"; BtnSubmit.IsEnabled = true; BtnSubmit.Content = "提交审核"; return; }
            }

            // 保存最终 draft
            var finalPage = BuildPage(); if (finalPage != null) { finalPage.Id = _currentDraftId; var (savedId, saveError) = await _api.SaveDraft(finalPage); if (savedId == null) { DarkDialog.ShowWarning($"保存失败：{saveError ?? "未知错误"}");BtnSubmitStep.IsEnabled = true;BtnSubmitStep.Content = "提交审核";BtnSubmit.IsEnabled = true; BtnSubmit.Content = "提交审核"; return; } }
            // Runs only after the final save succeeded, or was skipped because `BuildPage`
            // returned null.
            var (ok, msg) = await _api.SubmitDraft(_currentDraftId);
            if (!ok) { DarkDialog.ShowWarning($"提交失败：{msg ?? "未知错误"}");BtnSubmitStep.IsEnabled = true;BtnSubmitStep.Content = "提交审核";BtnSubmit.IsEnabled = true; BtnSubmit.Content = "提交审核"; return; }
            // On success the buttons are restored to their idle text, like on every failure path.
            DarkDialog.ShowInfo("已提交审核！\n\n版本中心将自动展示该版本。");BtnSubmitStep.IsEnabled = true;BtnSubmitStep.Content = "提交审核";
            BtnSubmit.IsEnabled = true; BtnSubmit.Content = "提交审核";
            // Reloads the list so the submitted draft shows its new state.
            await LoadDrafts();
        }

        /// <summary>
        /// Does nothing when no draft is loaded, or when the user declines the confirmation.
        /// </summary>
        private async void DeleteDraft_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_currentDraftId)) return;
            if (!DarkDialog.ShowConfirm("确定要删除此草稿吗？")) return;
            BtnDelete.IsEnabled = false;
            // After deleting, calls the new-draft handler and reloads the list. Any exception is
            // ignored, and the finally block still re-enables the button.
            try { await _api.DeleteDraft(_currentDraftId); NewDraft_Click(sender, e); await LoadDrafts(); }
            catch { }
            finally { BtnDelete.IsEnabled = true; }
        }

        // ═══════════════════════════ 5步验证 ═══════════════════════════

        private async Task ValidateAsync()
        {
            // A re-entry guard. The flag is cleared only after all steps have run.
            if (_validating) return;
            _validating = true;
            ResetSteps();

            // 如果未找到版本目录，自动使用模板中的部署目录
            if (string.IsNullOrWhiteSpace(_versionRoot) || !Directory.Exists(_versionRoot))
            {
                // Order of fallback: a detected directory first, otherwise the text of the
                // deploy-root box, otherwise empty.
                var detected = DetectVersionRoot();
                _versionRoot = string.IsNullOrWhiteSpace(detected) ? (TxtDeployRoot.Text?.Trim() ?? "") : detected;
            }
            // This placeholder text doubles as the "no path" marker that step 1 checks for.
            TxtValidatePath.Text = string.IsNullOrWhiteSpace(_versionRoot) ? "（未检测到，请浏览选择）" : _versionRoot;
            if (!string.IsNullOrWhiteSpace(_versionRoot)) TxtDeployRoot.Text = _versionRoot; // 同步回输入框

            // 自动识别引擎并锁定
            if (!string.IsNullOrWhiteSpace(_versionRoot))
            {
                // The engine is locked only if the detected name is one of the combo's items.
                // Otherwise it falls back to the catch-all entry and stays editable.
                var detected = VersionValidator.IdentifyEngine(_versionRoot);
                if (!string.IsNullOrWhiteSpace(detected) && CmbEngine.Items.Contains(detected))
                { CmbEngine.SelectedItem = detected; SetEngineLocked(true); AppendValidateLog($"🎯 自动识别引擎: {detected}（已锁定）", ""); }
                else
                {
                    // 无法识别 → 归"其他"。其他 不在白名单，后续步骤会提示需先收录引擎
                    CmbEngine.SelectedItem = "其他";
                    SetEngineLocked(false);
                    AppendValidateLog("⚠ 未识别引擎，已归类为「其他」（可手动选择；需先到引擎库收录后才能使用单机登陆/导出登录器）", "");
                }
            }

            // ── 启动器检测（自动状态：有则用，无则跳过，不阻断后续验证）──
            await RunLauncherStep(async () =>
            {
                // Only a missing root fails this check. A missing launcher still returns true, so
                // validation goes on.
                if (string.IsNullOrWhiteSpace(_versionRoot)) return false;
                var found = FindGameCenter(_versionRoot);
                if (found != null) { _launchExe = found; AppendValidateLog($"✅ 检测到启动器: {found}", ""); return true; }
                AppendValidateLog("⏭ 未找到启动器名称（GameCenter/启动器），将使用版本自带的启动器，跳过此步", "");
                return true;
            });

            // ── 第1步：版本检测 ──
            await RunStep(1, async () =>
            {
                // Reads the path back from the text box, so a path the user typed or browsed to
                // there overrides `_versionRoot`.
                var path = TxtValidatePath.Text?.Trim();
                if (string.IsNullOrWhiteSpace(path) || path == "（未检测到，请浏览选择）") return false;
                _versionRoot = path;
                var setupTxt = Path.Combine(_versionRoot, "!Setup.txt");
                var setupTxt2 = Path.Combine(_versionRoot, "Mir200", "!Setup.txt");
                var setupIni = Path.Combine(_versionRoot, "GameServer", "!Setup.txt");
                var setupIni2 = Path.Combine(_versionRoot, "GameServer", "GameServer.ini");
                // Any one of the four config locations is enough.
                var hasCfg = File.Exists(setupTxt) || File.Exists(setupTxt2) || File.Exists(setupIni) || File.Exists(setupIni2);
                if (!hasCfg) { StepStatus(1)!.Text = $"路径下未找到 !Setup.txt / GameServer.ini"; return false; }

                // When `_vm` is null, only the presence of a config file is checked.
                if (_vm != null)
                {
                    _vm.CheckGameServerStatus(false);
                    await _vm.CheckPortsAsync();
                    // Readiness is checked before the IP, so a stopped server reports that first.
                    if (!_vm.SvAllReady) { StepStatus(1)!.Text = "服务端未启动：进入第 2 步点「⚡ 启动并验证版本」，或在内联面板点「启动全部」"; return false; }
                    if (!_vm.SvGameIPCorrect) { StepStatus(1)!.Text = $"游戏IP为 {_vm.SvGameIPDisplay}，请改为 127.0.0.1 后重新检测"; return false; }
                    StepStatus(1)!.Text = $"✅ 引擎:{_vm.SvEngineName} 端口:7000/7100/7200 就绪";
                }
                return true;
            }, "引擎未运行：请在「⚡ 启动并验证版本」时自动启动，或在内联面板点「启动全部」；游戏IP必须为 127.0.0.1");

            var engine = CmbEngine.SelectedItem?.ToString() ?? "";
            // Chooses between AFT registration and the plain register packet in step 2.
            bool isAft = Helpers.AftProtocol.AftEngineInfo.IsAft(engine);

            // ── 第2步：注册验证（旧引擎明文；复古/复古2 AFT）──
            if (_step1Pass) await RunStep(2, async () =>
            {
                // Uses a fixed test account, so after the first run the server normally replies
                // that the account exists. That reply counts as a pass as well.
                var testAcc = "ggmresiger"; var testPwd = "ggmresiger";
                AppendValidateLog($"测试账号: {testAcc}", "");
                try
                {
                    string reply;
                    if (isAft) reply = await RegisterTestAftAsync(testAcc, testPwd);
                    else reply = await Task.Run(() => GamePacketHelper.SendRegisterPacket(testAcc, testPwd, "测试", "", "", "", "", "", "127.0.0.1", 7000));

                    // Both a SUCCESS and a FAIL reply prove the register service answered. Any
                    // other reply, or an exception, fails the step.
                    if (reply.StartsWith("SUCCESS"))
                    {
                        AppendValidateLog($"✅ 注册验证通过", "");
                        // Setting `_step3Pass` here is what keeps step 3 from running, since step
                        // 3 runs only while it is false.
                        _step3Pass = true;
                        StepIcon(3)!.Text = "⏭"; StepStatus(3)!.Text = "跳过（通用登录器可用）"; StepStatus(3)!.Foreground = B("TextLabel");
                        return true;
                    }
                    if (reply.StartsWith("FAIL"))
                    {
                        AppendValidateLog($"✅ 账号已存在，注册服务正常", "");
                        _step3Pass = true;
                        StepIcon(3)!.Text = "⏭"; StepStatus(3)!.Text = "跳过（通用登录器可用）"; StepStatus(3)!.Foreground = B("TextLabel");
                        return true;
                    }
                    AppendValidateLog($"注册返回: {reply}", "");
                }
                catch (Exception ex) { AppendValidateLog($"注册异常: {ex.Message}", ""); }

                AppendValidateLog($"❌ 注册验证失败", "");
                return false;
            }, "注册验证失败：要求用户把单机登录器放入版本目录的『单机登录器』文件夹");

            // ── 第3步：单机登录器检查（注册失败时才触发）──
            if (_step1Pass && !_step3Pass) await RunStep(3, async () =>
            {
                // Creates the folder so the user has a place to drop a launcher exe.
                var launcherDir = Path.Combine(_versionRoot!, "单机登录器");
                if (!Directory.Exists(launcherDir)) { Directory.CreateDirectory(launcherDir); AppendValidateLog("已创建文件夹: 单机登录器/", ""); }
                // Searches subfolders too, so an exe at any depth passes.
                if (Directory.Exists(launcherDir) && Directory.GetFiles(launcherDir, "*.exe", SearchOption.AllDirectories).Length > 0)
                { AppendValidateLog("✅ 检测到单机登录器 exe", ""); return true; }

                // 登录器不存在 → 弹窗让用户选择，取消则跳过
                AppendValidateLog("❌ 未检测到 exe 文件，请放入单机登录器", "");
                // Step 3 never fails. Cancelling, or picking nothing, sets `_launcherSkipped` and
                // validation continues.
                if (DarkDialog.ShowConfirm("注册验证失败，需要自带备用登录器才能完成制作。\n\n是否现在选择单机登录器？\n\n（点击「取消」跳过，制作将继续）", "备用登录器"))
                {
                    if (PickLoginLauncher()) return true;
                }
                AppendValidateLog("⚠ 已跳过备用登录器（制作将继续）", "");
                _launcherSkipped = true;
                return true;
            });

            // ── 第4步：后台管理文件检测（所有引擎都需要）──
            if (_step1Pass) await RunStep(4, async () =>
            {
                // 查找已有后台文件（多种命名）
                var existingAdmin = AdminFileGenerator.FindExistingAdminFile(_versionRoot!);
                // An admin file under 10 characters is treated as absent.
                if (!string.IsNullOrWhiteSpace(existingAdmin) && File.ReadAllText(existingAdmin).Length >= 10)
                {
                    Dispatcher.Invoke(() => { PanelAdminEditor.Visibility = Visibility.Collapsed; BtnEditAdminFile.Visibility = Visibility.Visible; });
                    return true;
                }
                // 没有后台文件 → 提示生成
                Dispatcher.Invoke(() => { TxtAdminResult.Visibility = Visibility.Collapsed; PanelAdminEditor.Visibility = Visibility.Visible; BtnEditAdminFile.Visibility = Visibility.Visible; PanelAdminEditor.BringIntoView(); });
                // Step 4 fails until an admin file exists, with the editor panel shown so one can
                // be generated.
                return false; // 没有 → 必须生成
            }, "点击「智能检测后台管理」自动生成后台管理文件");

            // ── 第5步：补丁检测（可选，没有可跳过）──
            if (_step1Pass) await RunStep(5, async () =>
            {
                // The patch must sit in the Data folder under the patch directory of the root. Any
                // file at any depth counts.
                var d = Path.Combine(Path.Combine(_versionRoot!, "补丁"), "Data");
                // Stores the folder name relative to the root, not an absolute path.
                if (Directory.Exists(d) && Directory.GetFiles(d, "*", SearchOption.AllDirectories).Length > 0) { _patchDir = "补丁"; TxtPatchUrl.Text = "补丁"; AppendValidateLog("✅ 检测到补丁: 补丁/", ""); return true; }
                if (!DarkDialog.ShowConfirm("未检测到补丁文件夹（版本目录下的『补丁\\Data』）。\n\n是否现在选择补丁？\n（没有补丁可点击「取消」跳过）", "选择补丁"))
                { AppendValidateLog("⚠ 未选择补丁，已跳过（可选）", ""); return true; }
                // Step 5 always passes, whether a patch was found, picked or skipped.
                if (PickPatchFromDialog()) { TxtPatchUrl.Text = "补丁"; return true; }
                AppendValidateLog("⚠ 未选择补丁，已跳过（可选）", "");
                return true;
            });

            // 检查是否全部通过
            CheckAllStepsPassed();
            // Cleared only after `CheckAllStepsPassed`, so a new validation cannot start while
            // steps are still running.
            _validating = false;

            // 内联面板中所选服务全部运行时视为版本就绪
            if (EmbeddedServer.AllSelectedRunning)
            {
                // Set from the embedded server's state alone, regardless of how the steps turned
                // out.
                _versionReady = true; _engineVerified = true;
            }
            // `_validated` is read after `CheckAllStepsPassed` has run.
            if (_validated) TxtStepHint.Text = "✅ 全部通过！正在停止引擎并进入打包…";
        }
    }
}
