/*
 * Runs the export, deploy, publish and upload stage of the creator window, along with the step
 * checklist and the server detection helpers. Export does one of two things. If the zip field
 * holds a URL, it downloads the already uploaded package. Otherwise it settles a version root and
 * packs locally through PackVersionAsync, whose result path lands in the shared _packedZipPath
 * field. Publish, deploy, repack, retry and post-id uploads all read that field. Each upload goes
 * through _api.UploadPageZip with UploadProgressReporter feeding the progress bar, then writes the
 * absolute URL into TxtZipFile and sets _uploadDone. RunStep, RunLauncherStep and ResetSteps keep
 * the pass flags and step icons in agreement.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views
{
    public partial class CreatorWindow : Window
    {
        /// <summary>
        /// Returns the commands AdminFileGenerator detects under _versionRoot, dropping blank
        /// values and values equal to NotSet. A missing root or any exception gives an empty list
        /// instead of throwing.
        /// </summary>
        private List<VersionCommand> DetectCommands()
        {
            try {
                var root = _versionRoot;
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return new List<VersionCommand>();
                return AdminFileGenerator.Detect(root).Commands
                    .Where(c => !string.IsNullOrWhiteSpace(c.Value) && c.Value != AdminFileGenerator.NotSet)
                    .Select(c => new VersionCommand { Label = c.Label, Value = c.Value }).ToList();
            } catch { return new List<VersionCommand>(); }
        }

        /// <summary>
        /// The zip field counts as an uploaded package only when its trimmed text starts with
        /// "http", ignoring case, so a local path such as C:\a.ggmz gives false. Null text is
        /// treated as empty and also gives false.
        /// </summary>
        private bool HasUploadedZip()
        {
            var z = TxtZipFile.Text?.Trim() ?? "";
            return z.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Downloads the package already uploaded for the current draft to a file the user picks.
        /// It needs a draft id. If the token is missing it asks for login once and quietly returns
        /// when the token is still blank.
        /// </summary>
        private async Task DownloadUploadedZipAsync()
        {
            var draftId = _currentDraftId;
            if (string.IsNullOrWhiteSpace(draftId)) return;
            if (string.IsNullOrWhiteSpace(_api.Token)) { EnsureLogin(); if (string.IsNullOrWhiteSpace(_api.Token)) return; }

            // Export stays disabled and deploy/publish stay hidden for the whole download. The
            // finally block re-enables export and hides the bar, but it does not bring deploy or
            // publish back.
            BtnExportStep.IsEnabled = false;
            BtnDeployNow.Visibility = Visibility.Collapsed;
            BtnPublishNow.Visibility = Visibility.Collapsed;
            PackProgress.Visibility = Visibility.Visible;
            LblPackStatus.Text = "正在获取下载地址...";
            PackProgress.IsIndeterminate = true;

            try
            {
                // The server-issued URL wins. The zip field is used only as a fallback, and only
                // when it holds an http URL; otherwise ResolveDownloadUrl receives null.
                var downloadUrl = await _api.GetSlowDownloadUrl(draftId);
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    var zip = TxtZipFile.Text.Trim();
                    downloadUrl = ResolveDownloadUrl(HasUploadedZip() ? zip : null);
                }
                if (string.IsNullOrWhiteSpace(downloadUrl)) { LblPackStatus.Text = "❌ 获取下载地址失败"; return; }

                var save = new SaveFileDialog { Title = "下载现有版本", FileName = $"DORROLIX_{draftId}.ggmz", Filter = "DORROLIX 部署文件|*.ggmz|所有文件|*.*" };
                if (save.ShowDialog() != true) { LblPackStatus.Text = "已取消"; return; }

                LblPackStatus.Text = "正在下载... 0%"; PackProgress.IsIndeterminate = false; PackProgress.Value = 0;
                downloadUrl = EncodeDownloadUrl(downloadUrl);
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
                // to disk in 80 KB chunks instead of being buffered in memory.
                using var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                // A missing Content-Length becomes 0. That turns off the in-loop percentage and
                // speed updates, so the bar sits at 0 until the final jump to 100.
                var totalTarget = response.Content.Headers.ContentLength ?? 0;
                using (var src = await response.Content.ReadAsStreamAsync())
                using (var dst = File.Create(save.FileName))
                {
                    var buf = new byte[81920]; long totalRead = 0;
                    var speedTimer = System.Diagnostics.Stopwatch.StartNew();
                    long lastRead = 0;
                    while (true)
                    {
                        int n = await src.ReadAsync(buf);
                        if (n <= 0) break;
                        await dst.WriteAsync(buf.AsMemory(0, n));
                        totalRead += n;
                        // Updates are throttled to about every 0.4 s. Speed is the bytes since the
                        // last update divided by the elapsed time, in KB/s. For example, 2,097,152
                        // bytes in 0.5 s is 4096 KB/s, which is shown as "4.0 MB/s".
                        if (totalTarget > 0 && speedTimer.Elapsed.TotalSeconds >= 0.4)
                        {
                            double speed = (totalRead - lastRead) / 1024.0 / speedTimer.Elapsed.TotalSeconds;
                            lastRead = totalRead; speedTimer.Restart();
                            var speedText = speed >= 1024 ? $"{speed / 1024:F1} MB/s" : $"{speed:F0} KB/s";
                            // Integer percentage: 52,428,800 read of 209,715,200 gives 25. The
                            // value is clamped at 100 in case more bytes arrive than the header
                            // announced.
                            int pct = (int)(totalRead * 100 / totalTarget);
                            if (pct > 100) pct = 100;
                            var sizeText = FormatSize(totalTarget);
                            Dispatcher.Invoke(() => { PackProgress.Value = pct; LblPackStatus.Text = $"正在下载... {pct}%（{sizeText} / {speedText}）"; });
                        }
                    }
                    await dst.FlushAsync();
                }
                PackProgress.Value = 100; LblPackStatus.Text = $"✅ 已下载：{Path.GetFileName(save.FileName)}";
                DarkDialog.ShowInfo($"版本文件已下载到：\n\n{save.FileName}");
            }
            catch (Exception ex) { LblPackStatus.Text = $"❌ 下载失败: {ex.Message}"; }
            finally { BtnExportStep.IsEnabled = true; PackProgress.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Uses 1024-based units. GB and MB show one decimal, KB is rounded to a whole number, and
        /// anything below 1024 is shown as raw bytes. For example, 3,221,225,472 gives "3.0 GB" and
        /// 500 gives "500 B".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            const long gb = 1024L * 1024 * 1024; const long mb = 1024L * 1024; const long kb = 1024L;
            if (bytes >= gb) return $"{bytes / (double)gb:F1} GB";
            if (bytes >= mb) return $"{bytes / (double)mb:F1} MB";
            if (bytes >= kb) return $"{bytes / (double)kb:F0} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Makes _versionRoot point at an existing folder. It tries, in order, the current value,
        /// the validate path box (skipping its placeholder text), the deploy root box, and finally
        /// a folder picker behind a confirmation. A picked folder is also copied into both boxes.
        /// Returns false only when the user declines or cancels.
        /// </summary>
        private bool EnsureVersionRoot()
        {
            if (!string.IsNullOrWhiteSpace(_versionRoot) && Directory.Exists(_versionRoot)) return true;
            var fromPath = TxtValidatePath.Text?.Trim() ?? "";
            if (fromPath.Length > 0 && fromPath != "（未检测到，请浏览选择）" && Directory.Exists(fromPath))
            {
                _versionRoot = fromPath; return true;
            }
            var fromDeploy = TxtDeployRoot.Text?.Trim() ?? "";
            if (fromDeploy.Length > 0 && Directory.Exists(fromDeploy))
            {
                _versionRoot = fromDeploy; return true;
            }
            if (!DarkDialog.ShowConfirm("该草稿还没有关联有效的服务端目录。\n\n点击「确定」选择服务端根目录后继续打包。", "选择版本目录")) return false;
            var dlg = new OpenFolderDialog { Title = "选择服务端根目录" };
            if (dlg.ShowDialog() != true) return false;
            _versionRoot = dlg.FolderName; TxtValidatePath.Text = dlg.FolderName; TxtDeployRoot.Text = dlg.FolderName;
            EnsureServerRunningAsync(_versionRoot);
            return true;
        }

        /// <summary>
        /// Export entry point. An uploaded URL in the zip field sends it down the download path.
        /// Otherwise a version root and a valid form are required before packing starts.
        /// </summary>
        private async void ExportDeploy_Click(object sender, RoutedEventArgs e)
        {
            if (HasUploadedZip()) { await DownloadUploadedZipAsync(); return; }
            if (!EnsureVersionRoot()) return;
            if (!ValidatePackForm()) return;

            var packDir = DorrolixPackager.NewPackDir;
            // The target is NewPackDir plus the prefix, the sanitized draft name and ".ggmz". An
            // existing file is deleted only after confirmation. If the delete throws, for example
            // because the file is locked, export stops with a warning.
            var baseName = "DORROLIX_" + DorrolixPackager.SanitizeFileName(TxtName.Text) + ".ggmz";
            var target = Path.Combine(packDir, baseName);
            if (File.Exists(target))
            {
                if (!DarkDialog.ShowConfirm("已存在同名安装包：\n" + target + "\n\n是否覆盖？", "已存在同名单机包"))
                {
                    LblPackStatus.Text = "已取消：目标文件已存在。";
                    return;
                }
                try { File.Delete(target); } catch (Exception ex) { DarkDialog.ShowWarning("无法覆盖原文件（可能被占用）：" + ex.Message); return; }
            }

            SetActionBusy("⏳ 正在打包…");
            BtnExportStep.IsEnabled = false;
            PackProgress.Visibility = Visibility.Visible;
            LblPackStatus.Text = "正在打包...";
            PackProgress.IsIndeterminate = true;
            try
            {
                await PackVersionAsync();
                // Packing success is judged only by _packedZipPath naming an existing file
                // afterwards. A blank or missing path is reported as failure.
                if (string.IsNullOrWhiteSpace(_packedZipPath) || !File.Exists(_packedZipPath))
                {
                    LblPackStatus.Text = "❌ 打包失败"; return;
                }
                PackProgress.IsIndeterminate = false; PackProgress.Value = 100;
                var finalName = Path.GetFileName(_packedZipPath);
                LblPackStatus.Text = $"✅ 已生成 {finalName}（{Path.GetDirectoryName(_packedZipPath)}）";
                UpdateNavButtons();
            }
            catch (Exception ex) { LblPackStatus.Text = $"❌ 导出失败: {ex.Message}"; }
            finally { ClearActionBusy(); BtnExportStep.IsEnabled = true; PackProgress.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Prefers the owner window and falls back to the application main window. Returns null
        /// when neither one is a MainWindow.
        /// </summary>
        private MainWindow? FindMainWindow() => Owner as MainWindow ?? Application.Current?.MainWindow as MainWindow;

        /// <summary>
        /// Publishing needs online mode enabled and a non-blank token. A null _api counts as not
        /// logged in.
        /// </summary>
        private bool CanPublishPacked()
        {
            if (!AccountRoles.OnlineEnabled()) return false;
            return !string.IsNullOrWhiteSpace(_api?.Token);
        }

        /// <summary>
        /// Opens the publish window with the just-built package preselected, closes this window,
        /// then shows the publish window dimmed over whichever window is still around.
        /// </summary>
        private void PublishPacked_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_packedZipPath) || !File.Exists(_packedZipPath))
            {
                DarkDialog.ShowWarning("未找到刚生成的安装包，请重新生成。");
                return;
            }
            if (!CanPublishPacked())
            {
                DarkDialog.ShowInfo("当前为离线模式或未登录 DORROLIX 账号，无法发布。\n\n包已生成，可先用「立即部署」在本机部署游玩。", "无法发布");
                return;
            }
            var vm = _vm ?? Application.Current?.MainWindow?.DataContext as MainViewModel;
            if (vm == null)
            {
                DarkDialog.ShowWarning("缺少主窗口上下文，无法打开发布页面。", "无法发布");
                return;
            }
            var publish = new PublishWindow(vm);
            publish.Panel.SelectPackByPath(_packedZipPath);
            var main = FindMainWindow();
            publish.Owner = main;
            Close();
            // IsVisible is still true after Close only if the close was cancelled. In that case
            // the publish window is re-owned by this window and dimmed over it instead of the main
            // window.
            if (IsVisible)
            {
                publish.Owner = this;
                DialogDimmer.ShowDimmed(publish, this);
            }
            else
                DialogDimmer.ShowDimmed(publish, main);
        }

        /// <summary>
        /// Hands the built package to the server deploy view. Form values are the defaults, and
        /// archive metadata overrides them when present. The result is stored as DeployPending on
        /// the view model before switching views and closing.
        /// </summary>
        private void DeployNow_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_packedZipPath) || !File.Exists(_packedZipPath))
            {
                DarkDialog.ShowWarning("未找到刚生成的安装包，请重新生成。");
                return;
            }
            var zip = _packedZipPath;
            var name = TxtName.Text?.Trim() ?? "";
            var pageId = "";
            var packId = "";
            var engine = CmbEngine.SelectedItem?.ToString() ?? "";
            var style = CmbStyle.SelectedItem?.ToString() ?? "";
            var patch = _patchDir ?? "";
            var launcher = _launcherFile ?? "";
            try
            {
                var info = DorrolixArchive.ReadInfo(zip);
                if (info != null && info.HasMeta)
                {
                    if (!string.IsNullOrWhiteSpace(info.Meta.Name)) name = info.Meta.Name;
                    pageId = info.Meta.PageId ?? "";
                    packId = info.Meta.PackId ?? "";
                    if (!string.IsNullOrWhiteSpace(info.Meta.Engine)) engine = info.Meta.Engine;
                    if (!string.IsNullOrWhiteSpace(info.Meta.Style)) style = info.Meta.Style;
                    // For patch and launcher, a null metadata value keeps the form value, while an
                    // empty string does replace it.
                    patch = info.Meta.Patch ?? patch;
                    launcher = info.Meta.Launcher ?? launcher;
                }
            }
            catch { }
            // The page id comes from the sanitized pack id first, then the metadata page id, then
            // the sanitized display name. The display name itself falls back to the zip file name
            // without its extension.
            if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(zip);
            if (!string.IsNullOrWhiteSpace(packId)) pageId = DorrolixPackager.SanitizeFileName(packId);
            else if (string.IsNullOrWhiteSpace(pageId))
                pageId = DorrolixPackager.SanitizeFileName(name);
            // Rounded to whole megabytes: 157,286,400 bytes gives 150, and anything under 0.5 MB
            // gives 0.
            var sizeMb = (long)Math.Round(new FileInfo(zip).Length / 1024.0 / 1024.0);
            // Without a view model nothing is recorded, but the view still switches and this
            // window still closes.
            if (_vm != null)
            {
                _vm.DeployPending = new DeployPendingInfo
                {
                    PageId = pageId, Name = name, Engine = engine, Style = style,
                    ZipPath = zip, PatchUrl = patch, LauncherFile = launcher, SizeMb = sizeMb,
                    PackId = packId
                };
            }
            var main = FindMainWindow();
            main?.SwitchToServerDeploy();
            Close();
        }

        /// <summary>
        /// Repacks from the version root, uploads the result, and puts the absolute URL into the
        /// zip field. That field makes later exports take the download path. When a draft is open
        /// it is then saved under the current draft id.
        /// </summary>
        private async void RepackUpload_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_api.Token)) { EnsureLogin(); if (string.IsNullOrWhiteSpace(_api.Token)) return; }
            if (!EnsureVersionRoot()) return;
            BtnRepackStep.IsEnabled = false; BtnRepackStep.Content = "打包上传中..."; PackProgress.Visibility = Visibility.Visible;
            LblPackStatus.Text = "正在打包...";
            PackProgress.IsIndeterminate = true;
            try {
                await PackVersionAsync();
                if (string.IsNullOrWhiteSpace(_packedZipPath) || !File.Exists(_packedZipPath)) { LblPackStatus.Text = "❌ 打包失败"; return; }
                LblPackStatus.Text = "正在上传附件...";
                var (upPath, upErr) = await _api.UploadPageZip(_packedZipPath, null, UploadProgressReporter());
                if (string.IsNullOrWhiteSpace(upPath)) { LblPackStatus.Text = "❌ 上传失败" + (string.IsNullOrWhiteSpace(upErr) ? "" : $"：{upErr}"); return; }
                // The upload returns a relative path. BaseUrl is trimmed of trailing slashes
                // before joining, so a base ending in "/" and a path starting with "/" don't
                // produce a double slash.
                var fullUrl = _api.BaseUrl.TrimEnd('/') + upPath;
                _uploadDone = true;
                TxtZipFile.Text = fullUrl;
                LblPackStatus.Text = "✅ 打包上传完成";
                LblPackStatus.Text = "✅ 已重新打包并上传";
                PackProgress.IsIndeterminate = false; PackProgress.Value = 100;
                var page = BuildPage();
                // A null id from SaveDraft shows a warning and skips the success dialog and the
                // nav refresh. The upload itself has already finished and the field already holds
                // the URL.
                if (page != null && !string.IsNullOrWhiteSpace(_currentDraftId)) { page.Id = _currentDraftId; var (savedId, saveError) = await _api.SaveDraft(page); if (savedId == null) { DarkDialog.ShowWarning($"保存失败：{saveError ?? "未知错误"}"); return; } }
                DarkDialog.ShowInfo("已重新打包并上传，草稿附件已更新。");
                UpdateNavButtons();
            } catch (Exception ex) { LblPackStatus.Text = $"❌ 打包上传失败: {ex.Message}"; }
            finally { BtnRepackStep.IsEnabled = true; BtnRepackStep.Content = "🔄 重新打包上传"; PackProgress.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Searches root for a launcher and returns its path relative to root, or null. There are
        /// three passes: the fixed names directly in root, the same names in every subfolder
        /// recursively, then any top-level exe whose name contains "启动" or starts with "Start".
        /// Errors in the later passes are swallowed so the next pass still runs.
        /// </summary>
        private static string? FindGameCenter(string root)
        {
            string[] candidates = { "GameCenter.exe", "启动器.exe", "游戏启动器.exe", "启动服务端.exe", "StartServer.exe", "Startup.exe" };
            foreach (var name in candidates)
            {
                var p = Path.Combine(root, name);
                if (File.Exists(p)) return name;
            }
            try
            {
                foreach (var dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                {
                    foreach (var name in candidates)
                    {
                        var p = Path.Combine(dir, name);
                        if (File.Exists(p)) return Path.GetRelativePath(root, p);
                    }
                }
            }
            catch { }
            try
            {
                var exes = Directory.GetFiles(root, "*.exe");
                var game = exes.FirstOrDefault(f => { var n = Path.GetFileNameWithoutExtension(f); return n.Contains("启动") || n.StartsWith("Start", StringComparison.OrdinalIgnoreCase); });
                if (game != null) return Path.GetFileName(game);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds an upload progress callback that posts UI updates with BeginInvoke, so the
        /// uploader does not wait on the UI thread. A total of zero or less shows 0 and generic
        /// text and avoids dividing by zero. For example, 52,428,800 of 209,715,200 reads "50 / 200
        /// MB (25%)".
        /// </summary>
        private Action<long, long>? UploadProgressReporter()
        {
            return (sent, total) => Dispatcher.BeginInvoke(() =>
            {
                PackProgress.Visibility = Visibility.Visible;
                PackProgress.IsIndeterminate = false;
                PackProgress.Value = total > 0 ? sent * 100.0 / total : 0;
                LblPackStatus.Text = total > 0
                    ? $"正在上传版本包… {sent / 1024.0 / 1024:F0} / {total / 1024.0 / 1024:F0} MB（{sent * 100.0 / total:F0}%）"
                    : "正在上传版本包…";
            });
        }

        /// <summary>
        /// Re-uploads the existing package without repacking. On success it fills the field and
        /// sets _uploadDone; on failure it shows the retry button again. Unlike repack, this path
        /// does not save the draft.
        /// </summary>
        private async void RetryUpload_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_packedZipPath) || !File.Exists(_packedZipPath)) return;
            BtnRetryUpload.Visibility = Visibility.Collapsed;
            LblPackStatus.Text = "正在重新上传...";
            var (upPath, upErr) = await _api.UploadPageZip(_packedZipPath, null, UploadProgressReporter());
            if (!string.IsNullOrWhiteSpace(upPath))
            {
                var fullUrl = _api.BaseUrl.TrimEnd('/') + upPath;
                _uploadDone = true;
                TxtZipFile.Text = fullUrl;
                PackProgress.Value = 100;
                LblPackStatus.Text = "✅ 打包上传完成";
                BtnRetryUpload.Visibility = Visibility.Collapsed;
            }
            else
            {
                LblPackStatus.Text = "⚠ 上传失败" + (string.IsNullOrWhiteSpace(upErr) ? "" : $"：{upErr}");
                BtnRetryUpload.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Uploads a copy of the package renamed with the post id, so the stored file carries that
        /// name. It then records the URL and saves the draft with ZipFile set explicitly. An
        /// exception from the copy, upload or save shows failure and the retry button.
        /// </summary>
        private async Task UploadWithPostId(string postId)
        {
            if (string.IsNullOrWhiteSpace(_packedZipPath) || !File.Exists(_packedZipPath)) return;
            var packDir = Path.GetDirectoryName(_packedZipPath)!;
            var finalPath = Path.Combine(packDir, "DORROLIX_" + postId + ".ggmz");
            Dispatcher.Invoke(() => BtnRetryUpload.Visibility = Visibility.Collapsed);

            try
            {
                // Any earlier file with the post-id name is replaced.
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Copy(_packedZipPath, finalPath);

                var (relative, uploadErr) = await _api.UploadPageZip(finalPath, null, UploadProgressReporter());
                if (!string.IsNullOrWhiteSpace(relative))
                {
                    var fullUrl = _api.BaseUrl.TrimEnd('/') + relative;
                    _uploadDone = true;
                    Dispatcher.Invoke(() => { TxtZipFile.Text = fullUrl; LblPackStatus.Text = "✅ 上传完成"; BtnRetryUpload.Visibility = Visibility.Collapsed; });
                    var page = BuildPage();
                    if (page != null && !string.IsNullOrWhiteSpace(_currentDraftId))
                    {
                        page.Id = _currentDraftId;
                        page.ZipFile = fullUrl;
                        await _api.SaveDraft(page);
                    }
                }
                else
                    Dispatcher.Invoke(() => { LblPackStatus.Text = "⚠ 上传失败" + (string.IsNullOrWhiteSpace(uploadErr) ? "" : $"：{uploadErr}"); BtnRetryUpload.Visibility = Visibility.Visible; });
                // The renamed copy is removed on a best-effort basis after either outcome;
                // _packedZipPath itself is kept for retries.
                try
                {
                    File.Delete(finalPath);
                }
                catch { }
            }
            catch
            {
                Dispatcher.Invoke(() => { LblPackStatus.Text = "⚠ 上传失败"; BtnRetryUpload.Visibility = Visibility.Visible; });
            }
        }

        /// <summary>
        /// Runs one numbered check, showing a spinner and then a pass or fail icon, and treats any
        /// exception as failure. Only steps 1 to 5 have pass flags. A pass sets its flag, while a
        /// failure leaves the flag untouched and writes failHint only when one was given.
        /// </summary>
        private async Task RunStep(int step, Func<Task<bool>> action, string failHint = "")
        {
            StepIcon(step).Text = "🔄"; StepIcon(step).Foreground = B("StatusGold");
            bool ok;
            try { ok = await action(); } catch { ok = false; }
            if (ok)
            {
                StepIcon(step).Text = "✅"; StepIcon(step).Foreground = B("StatusGreen");
                switch (step) { case 1: _step1Pass = true; break; case 2: _step2Pass = true; break; case 3: _step3Pass = true; break; case 4: _step4Pass = true; break; case 5: _step5Pass = true; break; }
            }
            else
            {
                StepIcon(step).Text = "❌"; StepIcon(step).Foreground = B("StatusRed");
                if (!string.IsNullOrWhiteSpace(failHint)) { StepStatus(step).Text = failHint; StepStatus(step).Foreground = B("StatusRed"); }
            }
        }

        /// <summary>
        /// The launcher check reads _launchExe after the action. Success with a blank _launchExe is
        /// shown as skipped, meaning the version's own launcher is used. Failure clears the pass
        /// flag and reveals the manual pick button.
        /// </summary>
        private async Task RunLauncherStep(Func<Task<bool>> action)
        {
            IconStepLauncher.Text = "🔄"; IconStepLauncher.Foreground = B("StatusGold");
            TxtStepLauncher.Text = ""; BtnSelectLauncher.Visibility = Visibility.Collapsed;
            bool ok;
            try { ok = await action(); } catch { ok = false; }
            if (ok)
            {
                IconStepLauncher.Text = string.IsNullOrWhiteSpace(_launchExe) ? "⏭" : "✅";
                IconStepLauncher.Foreground = B("StatusGreen");
                TxtStepLauncher.Text = string.IsNullOrWhiteSpace(_launchExe) ? "⏭ 跳过（使用版本自带启动器）" : "✅ 启动器: " + _launchExe;
                _stepLauncherPass = true;
            }
            else
            {
                IconStepLauncher.Text = "❌"; IconStepLauncher.Foreground = B("StatusRed");
                TxtStepLauncher.Text = "请手动选择启动器，例如 GameCenter.exe"; TxtStepLauncher.Foreground = B("StatusRed");
                BtnSelectLauncher.Visibility = Visibility.Visible;
                _stepLauncherPass = false;
            }
        }

        /// <summary>
        /// Clears every pass and readiness flag, disables Next and resets every icon and status
        /// text, then recomputes the nav buttons. It runs when the version root changes, so old
        /// results do not carry over to a new folder.
        /// </summary>
        private void ResetSteps()
        {
            _stepLauncherPass = _step1Pass = _step2Pass = _step3Pass = _step4Pass = _step5Pass = false;
            _validated = false;
            _versionReady = false;
            _engineVerified = false;
            _launcherSkipped = false;
            BtnNextStep.IsEnabled = false;
            IconStepLauncher.Text = "⏳"; IconStepLauncher.Foreground = B("TextHint");
            TxtStepLauncher.Text = ""; BtnSelectLauncher.Visibility = Visibility.Collapsed;
            for (int i = 1; i <= 5; i++) { StepIcon(i).Text = "⏳"; StepIcon(i).Foreground = B("TextHint"); StepStatus(i).Text = ""; }
            UpdateNavButtons();
        }

        /// <summary>
        /// Returns to the function test step and adds the draft name to the title when one is
        /// known.
        /// </summary>
        private void BackToValidate_Click(object sender, RoutedEventArgs e)
        {
            ShowStep(STEP_FUNC);
            var n = !string.IsNullOrWhiteSpace(_currentDraftName) ? " - " + _currentDraftName : "";
            FormTitle.Text = "🧪 功能测试" + n;
        }

        /// <summary>
        /// The user may pick an outer folder; ServerController.ResolveVersionRoot finds the real
        /// server root beneath it. The picked folder becomes _packRoot and the resolved one
        /// _versionRoot. The steps are then reset, the embedded server is re-pointed, and the
        /// version is re-analyzed before any hint is shown.
        /// </summary>
        private async void BrowseVersionPath_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "选择版本根目录（可只选外层文件夹）" };
            if (dlg.ShowDialog() != true) return;
            var picked = dlg.FolderName;
            var resolved = ServerController.ResolveVersionRoot(picked);
            if (string.IsNullOrWhiteSpace(resolved))
            {
                DarkDialog.ShowWarning("这个文件夹里没有找到服务端。\n\n请选择包含 Envir\\MonItems（或 Mir200 / GameServer）的版本目录，\n也可以直接选它的上层文件夹，会自动往下找。", "未找到版本");
                return;
            }
            _versionRoot = resolved;
            _packRoot = picked;
            TxtValidatePath.Text = _versionRoot;
            TxtDeployRoot.Text = _versionRoot;
            RememberCreatorRoot();
            ResetSteps();
            EmbeddedServer.SetRoot(_versionRoot);
            await EmbeddedServer.RefreshAsync();
            await AnalyzeVersionAsync();
            ShowBasicInfo();
            var sel = picked.TrimEnd('\\');
            var res = resolved.TrimEnd('\\');
            // Comparison ignores case and trailing backslashes. Picking D:\Games\ when the
            // resolved root is D:\Games\Srv logs that the root was located automatically; equal
            // paths log the root alone.
            bool found = !string.Equals(res, sel, StringComparison.OrdinalIgnoreCase);
            AppendValidateLog(found ? $"📂 已从「{picked}」自动定位到版本根：{resolved}" : $"📂 版本根：{resolved}");
            // _pendingIssues is filled by AnalyzeVersionAsync above, so this hint reflects the
            // fresh analysis.
            TxtStepHint.Text = _pendingIssues.Count == 0 ? "✅ 检测完成：点右下角「下一步」进入版本验证" : $"⚠ 发现 {_pendingIssues.Count} 项问题：进入第 2 步点「🛠 修复」自动处理";
        }

        /// <summary>
        /// Starts the launcher from FindGameCenter only when no server process is running from
        /// root. The launcher runs through the shell with its own folder as the working directory.
        /// The process scan runs on the thread pool, and each outcome is written to the validate
        /// log.
        /// </summary>
        private async Task EnsureServerRunningAsync(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
            var running = await Task.Run(() => IsServerRunningUnder(root));
            if (running) { AppendValidateLog($"✅ 检测到服务端正在运行：{root}"); return; }
            var gameCenter = FindGameCenter(root);
            if (gameCenter == null) { AppendValidateLog("⚠ 服务端未启动，且目录下未找到 GameCenter.exe"); return; }
            var exePath = Path.Combine(root, gameCenter);
            AppendValidateLog($"⏳ 服务端未启动，正在启动 {gameCenter} …");
            try
            {
                Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = Path.GetDirectoryName(exePath) ?? root, UseShellExecute = true });
            }
            catch (Exception ex) { AppendValidateLog("❌ 启动 GameCenter.exe 失败：" + ex.Message); }
        }

        /// <summary>
        /// Normalizes root to a full path ending in exactly one backslash, then checks the
        /// processes named in ServerProcessNames by their main module path. A second pass asks WMI
        /// for ExecutablePath, which still works when reading MainModule throws, for example on
        /// access denial.
        /// </summary>
        private static bool IsServerRunningUnder(string root)
        {
            var rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            foreach (var name in ServerProcessNames)
            {
                Process[]? procs;
                // A lookup failure for one name just moves on to the next name.
                try { procs = Process.GetProcessesByName(name); } catch { continue; }
                foreach (var p in procs)
                {
                    try
                    {
                        if (DbcHelper.IsPathUnderRoot(p.MainModule?.FileName, rootFull)) return true;
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            try
            {
                // Appends ".exe" and single quotes to each name to build the WQL IN list that
                // Win32_Process Name matching needs.
                var names = string.Join(",", ServerProcessNames.Select(n => "'" + n + ".exe'"));
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT ExecutablePath FROM Win32_Process WHERE Name IN (" + names + ")");
                foreach (System.Management.ManagementBaseObject mo in searcher.Get())
                {
                    if (DbcHelper.IsPathUnderRoot(mo["ExecutablePath"]?.ToString(), rootFull)) return true;
                }
            }
            catch { }
            return false;
        }
    }
}
