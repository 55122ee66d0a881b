/*
 * Loads a draft into the creator form and manages the list of preview images. ApplyDraftAsync
 * fills the fields from the list entry at once, sets read-only state from the draft status, then
 * overwrites the fields with the server detail unless a newer load has started. Images enter the
 * shared _imageItems collection from a file dialog, a region-screenshot overlay, an import pull,
 * or stored draft paths. Local files decode at once; remote ones get an empty placeholder that a
 * background download fills. The _draftLoadSeq and _imagesLoadSeq counters make superseded loads
 * drop their results, and _obbeniaImagePaths records imported images so a later pull replaces only
 * those.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Views
{
    public partial class CreatorWindow : Window
    {
        /// <summary>
        /// Fills the form in two passes: first from the entry passed in, then from the server copy,
        /// which overwrites the same fields. If the deploy root exists on disk, the embedded server
        /// is pointed at it, refreshed and the version analysed, all awaited before any field is
        /// set.
        /// </summary>
        private async Task ApplyDraftAsync(GamePage draft)
        {
            // 自动恢复预览
            if (!string.IsNullOrWhiteSpace(draft.DeployRoot))
            {
                // Both roots and the validate box are set even when the folder is missing; only
                // the server steps need it to exist.
                _versionRoot = draft.DeployRoot;
                _packRoot = draft.DeployRoot;
                TxtValidatePath.Text = draft.DeployRoot;
                if (Directory.Exists(_versionRoot))
                {
                    EmbeddedServer.SetRoot(_versionRoot);
                    await EmbeddedServer.RefreshAsync();
                    await AnalyzeVersionAsync();
                }
            }

            // 更新列表选中状态
            if (_currentTab == 0)
            {
                // Only the entry with the same Id is marked selected. Setting ItemsSource to null
                // and back makes the list rebuild its items from the changed flags.
                foreach (var d in _drafts) d.IsSelected = (d.Id == draft.Id);
                DraftList.ItemsSource = null;
                DraftList.ItemsSource = _drafts;
            }
            else if (_currentTab == 1)
            {
                foreach (var d in _published) d.IsSelected = (d.Id == draft.Id);
                DraftList.ItemsSource = null;
                DraftList.ItemsSource = _published;
            }

            _currentDraftId = draft.Id;
            _currentDraftName = draft.Name;
            // "submitted" gives " [审核中]" and "published" gives " [已发布]"; every other status,
            // including "edit_requested", adds nothing.
            var statusText = draft.Status == "submitted" ? " [审核中]" : (draft.Status == "published" ? " [已发布]" : "");
            FormTitle.Text = "📝 " + draft.Name + statusText;
            TxtName.Text = draft.Name;
            TxtDescription.Text = draft.Description;
            // Tags are shown comma-separated, e.g. ["a","b"] becomes "a, b"; UpdateTagChips then
            // redraws the chips from that text.
            TxtTags.Text = string.Join(", ", draft.Tags);
            UpdateTagChips();
            TxtZipFile.Text = draft.ZipFile;
            TxtPatchUrl.Text = draft.PatchUrl;
            TxtLauncherUrl.Text = draft.LauncherUrl;
            TxtDeployRoot.Text = draft.DeployRoot;
            TxtInitScript.Text = draft.InitScript;
            TxtLaunchScript.Text = draft.LaunchScript;
            CmbEngine.SelectedItem = draft.Engine;
            CmbStyle.SelectedItem = draft.Style;
            // A null image list counts as empty, which clears the thumbnails left by the previous
            // draft.
            LoadImagesFromPaths(draft.Images ?? new List<string>());
            BtnDelete.Visibility = Visibility.Visible;
            BtnSubmit.Content = draft.Status == "submitted" ? "重新提交" : "提交审核";

            // 已发布版本只读查看（管理员修正模式除外）；修改申请中只读等待
            var isAdminEdit = AdminEditMode && IsAdminUser();
            var isPublished = draft.Status == "published" && !isAdminEdit;
            var isEditing = draft.Status == "edit_requested" && !isAdminEdit;
            var isReadOnly = isPublished || isEditing;
            TxtName.IsReadOnly = isReadOnly;
            TxtDescription.IsReadOnly = isReadOnly;
            TxtTags.IsReadOnly = isReadOnly;
            TxtZipFile.IsReadOnly = isReadOnly || isEditing;
            TxtPatchUrl.IsReadOnly = isReadOnly || isEditing;
            TxtLauncherUrl.IsReadOnly = isReadOnly || isEditing;
            TxtDeployRoot.IsReadOnly = isReadOnly || isEditing;
            TxtInitScript.IsReadOnly = isReadOnly || isEditing;
            TxtLaunchScript.IsReadOnly = isReadOnly || isEditing;
            // The engine stays locked once a draft has one, so it can be unlocked only for an
            // editable draft with a blank engine.
            SetEngineLocked(isReadOnly || !string.IsNullOrWhiteSpace(draft.Engine));
            CmbStyle.IsEnabled = !isReadOnly;
            // Only published drafts disable save and submit; for edit_requested they stay enabled
            // but are dimmed to 0.4 below.
            BtnSave.IsEnabled = !isPublished;
            BtnSubmit.IsEnabled = !isPublished;
            if (isPublished)
            {
                FormTitle.Text = "🔒 " + draft.Name + "（已发布）";
                BtnSave.Opacity = 0.4; BtnSubmit.Opacity = 0.4;
                BtnDelete.Visibility = Visibility.Collapsed;
                BtnBackToValidate.Visibility = Visibility.Collapsed;
                BtnClearImages.IsEnabled = false;
                ShowStep(STEP_FORM); // 已发布直接显示表单
            }
            else if (isEditing)
            {
                FormTitle.Text = "⏳ " + draft.Name + "（修改申请中，请等待审核）";
                BtnSave.Opacity = 0.4; BtnSubmit.Opacity = 0.4;
                // Delete stays visible while a change request waits, so it can be withdrawn.
                BtnDelete.Visibility = Visibility.Visible; // 可撤回
                BtnBackToValidate.Visibility = Visibility.Collapsed;
                BtnClearImages.IsEnabled = false;
                ShowStep(STEP_FORM);
            }
            else
            {
                // Editable branch: _validated and _packedZipPath are cleared so no validation
                // result or packed zip from an earlier draft carries over.
                BtnSave.Opacity = 1; BtnSubmit.Opacity = 1;
                BtnClearImages.IsEnabled = true;
                if (isAdminEdit && draft.Status == "published")
                    FormTitle.Text = "✏ " + draft.Name + "（管理员编辑中）";
                _validated = false; _packedZipPath = null;
            ShowStep(STEP_FORM); // 恢复记录也直接显示表单
                FormTitle.Text = "📝 " + draft.Name + statusText;
                // 恢复验证路径
                if (!string.IsNullOrWhiteSpace(draft.DeployRoot))
                {
                    TxtValidatePath.Text = draft.DeployRoot;
                    _versionRoot = draft.DeployRoot;
                }
            }

            // API 加载完整数据
            var seq = ++_draftLoadSeq;
            // Any exception from the fetch or from setting the fields is swallowed, leaving the
            // form as the first pass set it.
            try
            {
                var detail = await _api.GetDraft(draft.Id);
                if (seq != _draftLoadSeq) return;
                // A null reply, or one for another Id, is also dropped.
                if (detail == null || detail.Id != draft.Id) return;
                _currentDraftId = detail.Id;
                TxtName.Text = detail.Name;
                TxtDescription.Text = detail.Description;
                TxtTags.Text = string.Join(", ", detail.Tags);
                UpdateTagChips();
                TxtZipFile.Text = detail.ZipFile;
                TxtPatchUrl.Text = detail.PatchUrl;
                TxtLauncherUrl.Text = detail.LauncherUrl;
                TxtDeployRoot.Text = detail.DeployRoot;
                TxtInitScript.Text = detail.InitScript;
                TxtLaunchScript.Text = detail.LaunchScript;
                CmbEngine.SelectedItem = detail.Engine;
                CmbStyle.SelectedItem = detail.Style;
                // This pass can only lock the engine, never unlock it.
                if (!string.IsNullOrWhiteSpace(detail.Engine)) SetEngineLocked(true);
                // Images are replaced only when the server sends some; otherwise the thumbnails
                // from the first pass stay.
                if (detail.Images != null && detail.Images.Count > 0)
                    LoadImagesFromPaths(detail.Images);
            }
            catch { }
        }

        // ── 图片 ──
        private void AddImages_Click(object sender, RoutedEventArgs e)
        {
            // Each chosen file goes through TryAddImageItem, which skips duplicates and files that
            // fail to decode; the labels refresh once after the loop.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择图片",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
                Multiselect = true
            };
            // ShowDialog returns bool?, so cancel and closing the dialog both return here.
            if (dlg.ShowDialog() != true) return;
            foreach (var f in dlg.FileNames) TryAddImageItem(f);
            UpdateImageLabels();
        }

        // ── 启动游戏截图（使用当前版本安装目录进服）──
        private void LaunchGameForShot_Click(object sender, RoutedEventArgs e)
        {
            // Two guards: the main view model must be present and
            // EmbeddedServer.AllSelectedRunning must be true; either failing only shows a warning.
            if (_vm == null)
            {
                DarkDialog.ShowWarning("无法启动游戏：缺少主窗口上下文。");
                return;
            }
            if (!EmbeddedServer.AllSelectedRunning)
            {
                DarkDialog.ShowWarning(
                    "引擎尚未运行。\n\n请回到第 2 步点「⚡ 启动并验证版本」，引擎启动后再登录游戏截图。",
                    "引擎未运行");
                return;
            }
            // The connect window gets the view model, the flag true and the current version root,
            // and is shown dimmed over this window, which owns it.
            var w = new Views.GameConnectWindow(_vm, true, _versionRoot) { Owner = this };
            DialogDimmer.ShowDimmed(w, this);
        }

        // ── 区域截图（可拖动放大，松开保存 PNG）──
        private bool _capturingShot;

        /// <summary>
        /// The _capturingShot flag and the disabled button stop a second capture while this async
        /// void handler is paused at an await. Both windows are minimized so the overlay sees the
        /// screen behind them, restored in a finally even if the overlay throws, and the saved file
        /// is then added to the image list.
        /// </summary>
        private async void CaptureRegion_Click(object sender, RoutedEventArgs e)
        {
            if (_capturingShot)
            {
                AppendValidateLog("⚠ 截图尚未结束，已忽略本次点击");
                return;
            }
            _capturingShot = true;
            BtnCaptureRegion.IsEnabled = false;
            try
            {
                AppendValidateLog("✂ 开始区域截图");
                LblShotStatus.Text = "拖动鼠标框选截图区域（右键/Esc 取消）";
                BtnCaptureRegion.Content = "✂ 框选中…";

                var main = System.Windows.Application.Current?.MainWindow;
                // States are saved before minimizing so they can be restored afterwards.
                var prevState = WindowState;
                var prevMainState = main?.WindowState ?? WindowState.Normal;

                WindowState = WindowState.Minimized;
                if (main != null) main.WindowState = WindowState.Minimized;
                // 250 ms lets the minimize finish before the overlay opens over the screen.
                await Task.Delay(250);

                var overlay = new RegionCaptureOverlay();
                try
                {
                    overlay.ShowDialog();
                }
                finally
                {
                    // The main window comes back first, then after 150 ms this one. A saved
                    // Minimized state becomes Normal so this window reappears; Topmost on then off
                    // brings it to the front without keeping it above other windows.
                    if (main != null) main.WindowState = prevMainState;
                    await Task.Delay(150);
                    WindowState = prevState == WindowState.Minimized ? WindowState.Normal : prevState;
                    Show();
                    Topmost = true;
                    Activate();
                    Topmost = false;
                }

                // A blank SavedPath is logged as "（无）".
                AppendValidateLog($"✂ 截图返回：文件={(string.IsNullOrWhiteSpace(overlay.SavedPath) ? "（无）" : overlay.SavedPath)}");
                // A blank path means the user cancelled in the overlay.
                if (string.IsNullOrWhiteSpace(overlay.SavedPath))
                {
                    LblShotStatus.Text = "已取消截图";
                    return;
                }
                if (!File.Exists(overlay.SavedPath))
                {
                    LblShotStatus.Text = "❌ 截图文件不存在";
                    AppendValidateLog($"❌ 截图文件不存在：{overlay.SavedPath}");
                    return;
                }

                // False here means the file was already listed or could not be decoded; the
                // screenshot stays on disk and its path is shown in the warning.
                if (TryAddImageItem(overlay.SavedPath))
                {
                    UpdateImageLabels();
                    ScrollImageListToEnd();
                    LblShotStatus.Text = $"✅ 已添加区域截图（共 {_imageItems.Count} 张），可点 ★ 设为封面";
                    AppendValidateLog($"✅ 区域截图已加入预览图片（共 {_imageItems.Count} 张）：{overlay.SavedPath}");
                    DarkDialog.ShowInfo(
                        $"截图已加入预览图片（共 {_imageItems.Count} 张）。\n\n点缩略图上的 ★ 可设为封面。",
                        "截图已添加");
                    return;
                }

                LblShotStatus.Text = "❌ 截图未能加入图片列表";
                AppendValidateLog($"❌ 截图未能加入预览图片：{overlay.SavedPath}");
                DarkDialog.ShowWarning(
                    "截图已保存，但未能加入预览图片列表。\n\n" + overlay.SavedPath,
                    "截图未加入");
            }
            catch (Exception ex)
            {
                LblShotStatus.Text = $"❌ 截图失败: {ex.Message}";
                AppendValidateLog($"❌ 区域截图失败：{ex.Message}");
                DarkDialog.ShowWarning($"区域截图失败：{ex.Message}", "截图失败");
            }
            finally
            {
                // Runs on every exit, including the early returns and exceptions, so the button
                // and flag are always reset.
                BtnCaptureRegion.Content = "✂ 区域截图";
                BtnCaptureRegion.IsEnabled = true;
                _capturingShot = false;
            }
        }


        // ── 添加图片 ──
        private bool TryAddImageItem(string path, bool isAuto = false)
        {
            // Returns false for a blank or missing path, or one already listed. The duplicate
            // check is exact, case-sensitive string equality, so the same file spelled another way
            // is added again.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            if (_imageItems.Any(x => x.FilePath == path)) return false;
            try
            {
                var bmp = new BitmapImage();
                // OnLoad decodes the whole image during EndInit, so the file is not kept open.
                // DecodePixelHeight 140 decodes a thumbnail and scales the width to match: a
                // 1920×1080 file becomes about 249×140.
                bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.DecodePixelHeight = 140;
                try
                {
                    bmp.UriSource = new Uri(path); bmp.EndInit();
                }
                catch
                {
                    bmp = new BitmapImage();
                    bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.DecodePixelHeight = 140;
                    bmp.StreamSource = new MemoryStream(File.ReadAllBytes(path)); bmp.EndInit();
                }
                // Freezing makes the bitmap read-only so it can be used from any thread.
                bmp.Freeze();
                // The new item is the cover only when the list was empty before it.
                _imageItems.Add(new ImageItem { FilePath = path, Source = bmp, IsFirst = _imageItems.Count == 0 });
                // Imported files are recorded so the next pull or a removal can find them.
                if (isAuto) _obbeniaImagePaths.Add(path);
                return true;
            }
            catch (Exception ex) { AppendValidateLog($"⚠ 图片加载失败: {path} ({ex.Message})"); return false; }
        }

        // ── 从 OBBENIA 拉取 ──
        private bool IsAdminUser()
        {
            // Needs a non-blank API token and a login name equal to AdminUsername, ignoring case;
            // the name comes from the view model, or from the last saved username when there is
            // none.
            if (string.IsNullOrWhiteSpace(_api?.Token)) return false;
            var login = _vm?.Username ?? SettingsHelper.Current.LastUsername;
            return string.Equals(login, AdminUsername, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For non-admins this only hides the import panel. Otherwise it builds the detail URL,
        /// fetches and parses the JSON, fills name and description, and swaps the images; the
        /// button is disabled until the pull finishes.
        /// </summary>
        private async void PullObbenia_Click(object sender, RoutedEventArgs e)
        {
            if (!IsAdminUser()) { PanelObbenia.Visibility = Visibility.Collapsed; return; }
            var id = TxtObbeniaId.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(id)) { LblObbeniaStatus.Text = "请输入版本 ID"; return; }
            BtnPullObbenia.IsEnabled = false;
            LblObbeniaStatus.Text = "正在拉取…";
            try
            {
                var apiBase = SettingsHelper.Current.ImportOldSiteApiUrl?.Trim();
                if (string.IsNullOrWhiteSpace(apiBase)) apiBase = DefaultOldSiteApi;
                // A base ending in ".php" gets a query, e.g. "api.php?action=detail&id=12"; any
                // other base loses its trailing slashes and gets "/mir/v1/import-detail/12". The
                // id is escaped either way.
                var url = apiBase.EndsWith(".php", StringComparison.OrdinalIgnoreCase)
                    ? $"{apiBase}?action=detail&id={Uri.EscapeDataString(id)}"
                    : $"{apiBase.TrimEnd('/')}/mir/v1/import-detail/{Uri.EscapeDataString(id)}";
                var json = await ObbeniaHttp.GetStringAsync(url);
                // Case-insensitive matching lets the JSON keys differ in case from the
                // OldSiteDetail properties.
                var detail = JsonSerializer.Deserialize<OldSiteDetail>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (detail == null) { LblObbeniaStatus.Text = "❌ 接口无数据"; return; }

                // The name is replaced only when the reply has one; the description is always
                // replaced, and a blank one gives "".
                if (!string.IsNullOrWhiteSpace(detail.Name)) TxtName.Text = detail.Name;
                TxtDescription.Text = ToPlainText(detail.Description);

                // Downloads finish first. Only then are the images from the previous pull removed,
                // identified by _obbeniaImagePaths, so images the user added by hand stay. A pull
                // with no images still removes the earlier imported ones.
                var downloaded = await DownloadObbeniaImagesAsync(id, detail);
                foreach (var old in _obbeniaImagePaths.ToList())
                {
                    var item = _imageItems.FirstOrDefault(x => x.FilePath == old);
                    if (item != null) _imageItems.Remove(item);
                }
                _obbeniaImagePaths.Clear();
                // Files already listed or that fail to decode are skipped here and are not tracked
                // as imported.
                foreach (var p in downloaded) TryAddImageItem(p, isAuto: true);

                UpdateImageLabels();
                // The count is of downloaded files, not of those the list accepted.
                LblObbeniaStatus.Text = downloaded.Count > 0
                    ? $"✅ 已拉取「{detail.Name}」· {downloaded.Count} 张图片"
                    : $"✅ 已拉取「{detail.Name}」· ⚠ 接口未返回图片";
            }
            catch (Exception ex) { LblObbeniaStatus.Text = $"❌ 拉取失败: {ex.Message}"; }
            finally { BtnPullObbenia.IsEnabled = true; }
        }

        /// <summary>
        /// Saves each image to a temp folder named after the id with only letters and digits kept:
        /// "ab-12/3" gives "ab123", and an id with none gives "version". The local paths come back
        /// in order; an image that fails both the download and the local copy is skipped.
        /// </summary>
        private async Task<List<string>> DownloadObbeniaImagesAsync(string id, OldSiteDetail detail)
        {
            var result = new List<string>();
            if (detail.Images == null || detail.Images.Count == 0) return result;

            var safeId = new string(id.Where(char.IsLetterOrDigit).ToArray());
            if (safeId.Length == 0) safeId = "version";
            var dir = Path.Combine(Path.GetTempPath(), "dorrolix-obbenia", safeId);
            Directory.CreateDirectory(dir);

            for (var i = 0; i < detail.Images.Count; i++)
            {
                // Per index, a non-blank ImageUrls entry wins over the Images entry. The loop runs
                // over Images, so extra ImageUrls entries are ignored.
                var raw = (detail.ImageUrls != null && i < detail.ImageUrls.Count &&
                           !string.IsNullOrWhiteSpace(detail.ImageUrls[i]))
                    ? detail.ImageUrls[i] : detail.Images[i];
                if (string.IsNullOrWhiteSpace(raw)) continue;

                var full = ResolveObbeniaImageUrl(raw);
                // The name comes from the URL path without the query: "/up/b.png?x=1" gives
                // "b.png", saved as "3_b.png" at index 3. The index prefix keeps equal names
                // apart, and an unparsable or nameless URL falls back to "3.jpg".
                var fileName = Path.GetFileName(Uri.TryCreate(full, UriKind.Absolute, out var u) ? u.AbsolutePath : "");
                if (string.IsNullOrWhiteSpace(fileName)) fileName = $"{i}.jpg";
                var dest = Path.Combine(dir, $"{i}_{fileName}");

                try
                {
                    // WriteAllBytesAsync replaces any file left at dest by an earlier pull.
                    var bytes = await ObbeniaHttp.GetByteArrayAsync(full);
                    await File.WriteAllBytesAsync(dest, bytes);
                    result.Add(dest);
                }
                catch
                {
                    // If the download fails, the same image is copied from the local resource
                    // root: the URL path, or the raw relative path, is mapped under it with
                    // slashes turned to backslashes. Example: root "D:\res" and "/gm/x/1.png" give
                    // "D:\res\gm\x\1.png". A missing root or file moves on to the next image.
                    try
                    {
                        var resourceRoot = SettingsHelper.Current.ImportResourceRoot?.TrimEnd('\\') ?? "";
                        if (string.IsNullOrWhiteSpace(resourceRoot)) continue;
                        var rel = raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                            ? new Uri(raw).AbsolutePath : raw;
                        var src = Path.Combine(resourceRoot, rel.TrimStart('/').Replace('/', '\\'));
                        if (!File.Exists(src)) continue;
                        await using var s = File.OpenRead(src);
                        await using var d = File.Create(dest);
                        await s.CopyToAsync(d);
                        result.Add(dest);
                    }
                    catch { /* skip */ }
                }
            }
            return result;
        }

        /// <summary>
        /// Values starting with "http" are kept. Paths starting with "/gm/" get one fixed host
        /// prefix and all others get another.
        /// </summary>
        private static string ResolveObbeniaImageUrl(string raw)
        {
            if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return raw;
            if (raw.StartsWith("/gm/", StringComparison.OrdinalIgnoreCase)) return "https://img.oldsite.example:8089" + raw;
            return "https://www.oldsite.example" + raw;
        }

        /// <summary>
        /// The order matters. Style blocks go first with their contents, since Singleline lets
        /// ".*?" span lines. Break and closing p/div tags become newlines before the remaining tags
        /// become spaces, so the breaks survive, and entities are decoded only after tags are gone.
        /// Example: "&lt;p&gt;A&amp;amp;B&lt;/p&gt;&lt;p&gt;C&lt;/p&gt;" gives "A&amp;B\nC".
        /// </summary>
        private static string ToPlainText(string? html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<style[^>]*>.*?</style>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<br\s*/?>|</p>|</div>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ");
            html = System.Net.WebUtility.HtmlDecode(html);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"[ \t]+", " ");
            html = System.Text.RegularExpressions.Regex.Replace(html, @" *\n *", "\n");
            html = System.Text.RegularExpressions.Regex.Replace(html, @"\n{3,}", "\n\n");
            return html.Trim();
        }

        // ── 图片预览点击事件（冒泡） ──
        private void ImageItem_Click(object sender, MouseButtonEventArgs e)
        {
            // A right click removes the image, as delete does, and leaves the event unhandled. A
            // left click opens the viewer on all paths at this index and stops the event bubbling.
            // Other buttons do nothing.
            if (sender is not FrameworkElement fe || fe.Tag is not ImageItem item) return;
            if (e.ChangedButton == MouseButton.Right)
            {
                _imageItems.Remove(item);
                _obbeniaImagePaths.Remove(item.FilePath);
                // If the removed image was the cover, the new first image takes over.
                if (item.IsFirst && _imageItems.Count > 0) _imageItems[0].IsFirst = true;
                UpdateImageLabels();
                return;
            }
            if (e.ChangedButton != MouseButton.Left) return;
            var idx = _imageItems.IndexOf(item);
            if (idx < 0) return;
            e.Handled = true;
            var paths = _imageItems.Select(x => x.FilePath).ToList();
            var titleHint = string.IsNullOrWhiteSpace(TxtName.Text) ? null : TxtName.Text.Trim();
            ImageViewerWindow.Open(Window.GetWindow(this), paths, idx, titleHint);
        }

        private void DeleteImage_Click(object sender, RoutedEventArgs e)
        {
            // Same removal as a right click: the image leaves the list and the import record, and
            // the cover passes to the new first item.
            if (sender is not FrameworkElement fe || fe.Tag is not ImageItem item) return;
            _imageItems.Remove(item);
            _obbeniaImagePaths.Remove(item.FilePath);
            if (item.IsFirst && _imageItems.Count > 0) _imageItems[0].IsFirst = true;
            UpdateImageLabels();
        }

        /// <summary>
        /// Clears every cover flag, sets this one and moves the image to index 0. Example: [A,B,C]
        /// with C as cover becomes [C,A,B].
        /// </summary>
        private void SetCover_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not ImageItem item) return;
            foreach (var x in _imageItems) x.IsFirst = false;
            item.IsFirst = true;
            var idx = _imageItems.IndexOf(item);
            if (idx > 0) _imageItems.Move(idx, 0);
            UpdateImageLabels();
        }

        /// <summary>
        /// Also clears the import record, so the next pull has no older imports to remove.
        /// </summary>
        private void ClearImages_Click(object sender, RoutedEventArgs e)
        {
            _imageItems.Clear();
            _obbeniaImagePaths.Clear();
            UpdateImageLabels();
        }

        // ── 图片 UI 反馈 ──
        private void UpdateImageLabels()
        {
            // Setting ItemsSource to null and back rebuilds the strip, so changed Source and
            // IsFirst values are shown.
            LblImageCount.Text = $"{_imageItems.Count} 张";
            ImageList.ItemsSource = null;
            ImageList.ItemsSource = _imageItems;
        }

        /// <summary>把横向图片条滚到最右，便于看到刚添加的预览。</summary>
        private void ScrollImageListToEnd()
        {
            try
            {
                // ImageList 是 ScrollViewer 的内容；挂到第一个 ScrollViewer 即可
                DependencyObject? current = ImageList;
                // Walks up the visual tree to the nearest ScrollViewer; if none is found, nothing
                // scrolls and only BringIntoView runs.
                while (current != null && current is not ScrollViewer)
                    current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                (current as ScrollViewer)?.ScrollToRightEnd();
                PanelImages.BringIntoView();
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Paths in list order, so a cover chosen with SetCover comes first.
        /// </summary>
        private List<string> GetImagePaths()
        {
            return _imageItems.Select(x => x.FilePath).ToList();
        }

        /// <summary>
        /// Each call takes a new load number and clears the list, so downloads from an earlier call
        /// drop their results. Local files decode at once; http URLs get a placeholder that keeps
        /// its place and cover flag while LoadNetworkImageAsync fills it. Paths that cannot be
        /// resolved are skipped.
        /// </summary>
        private void LoadImagesFromPaths(List<string> paths)
        {
            var seq = ++_imagesLoadSeq;
            _imageItems.Clear();
            foreach (var p in paths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                // A path starting with "/" resolves to a server URL and so takes the network route
                // below.
                var uri = ResolveImageUri(p);
                if (string.IsNullOrWhiteSpace(uri)) continue;

                if (!uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(uri);
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.DecodePixelHeight = 140;
                        bmp.EndInit();
                        // The bitmap is frozen only when WPF reports it can be.
                        if (bmp.CanFreeze) bmp.Freeze();
                        _imageItems.Add(new ImageItem { FilePath = p, Source = bmp, IsFirst = _imageItems.Count == 0 });
                    }
                    catch (Exception ex)
                    {
                        AppendValidateLog($"⚠ 图片加载失败: {p} ({ex.Message})");
                    }
                    continue;
                }

                // The placeholder counts in the label at once. The task is discarded; its failures
                // are logged inside LoadNetworkImageAsync.
                var placeholder = new ImageItem { FilePath = p, Source = null, IsFirst = _imageItems.Count == 0 };
                _imageItems.Add(placeholder);
                _ = LoadNetworkImageAsync(seq, p, uri, placeholder);
            }

            UpdateImageLabels();
        }

        private async Task LoadNetworkImageAsync(int seq, string filePath, string uri, ImageItem item)
        {
            try
            {
                // Each image gets its own client with a 20-second timeout.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var bytes = await http.GetByteArrayAsync(uri);
                // Checked after the download and again after decoding, so a list reloaded in
                // between is not touched.
                if (seq != _imagesLoadSeq) return;

                var bmp = new BitmapImage();
                // With OnLoad the image decodes during EndInit, so disposing the stream afterwards
                // is fine.
                using (var ms = new MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelHeight = 140;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                if (bmp.CanFreeze) bmp.Freeze();
                if (seq != _imagesLoadSeq) return;

                // Rebinding shows the new image in place of the empty placeholder.
                item.Source = bmp;
                UpdateImageLabels();
            }
            catch (Exception ex)
            {
                AppendValidateLog($"⚠ 图片下载失败: {filePath} ({ex.Message})");
            }
        }

        /// <summary>
        /// "http" values are kept. A leading "/" is joined to the API base URL, or to the relay URL
        /// when that is blank, with the base's trailing slashes trimmed: base ".../api/" with
        /// "/img/a.png" gives ".../api/img/a.png". Anything else must be an existing local file, or
        /// the result is null.
        /// </summary>
        private string? ResolveImageUri(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return path;
            if (path.StartsWith("/"))
            {
                var baseUrl = string.IsNullOrWhiteSpace(_api.BaseUrl) ? SettingsHelper.Current.RelayServerUrl : _api.BaseUrl;
                return baseUrl.TrimEnd('/') + path;
            }
            if (!File.Exists(path)) return null;
            return path;
        }

        /// <summary>
        /// Same rules as ResolveImageUri except that local paths are not accepted: anything not
        /// absolute and not starting with "/" gives null.
        /// </summary>
        private string? ResolveDownloadUrl(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return raw;
            if (raw.StartsWith("/"))
            {
                var baseUrl = string.IsNullOrWhiteSpace(_api.BaseUrl) ? SettingsHelper.Current.RelayServerUrl : _api.BaseUrl;
                return baseUrl.TrimEnd('/') + raw;
            }
            return null;
        }

        /// <summary>下载 URL：逐段编码路径，避免中文文件名 404。</summary>
        private static string EncodeDownloadUrl(string url)
        {
            try
            {
                var uri = new Uri(url);
                var parts = uri.AbsolutePath.Split('/');
                // Each path segment is unescaped, then escaped again on its own. Splitting keeps the empty first
                // segment, so the leading slash survives. The query is appended unchanged, and an
                // unparsable URL is returned as it was.
                var encoded = string.Join("/", parts.Select(s => Uri.EscapeDataString(Uri.UnescapeDataString(s))));
                // Unescaping first keeps escaped segments from being escaped twice: "a%20b.zip"
                // stays "a%20b.zip" instead of becoming "a%2520b.zip". Authority keeps a
                // non-default port, and any fragment is not carried over.
                return string.IsNullOrEmpty(uri.Query)
                    ? uri.Scheme + "://" + uri.Authority + encoded
                    : uri.Scheme + "://" + uri.Authority + encoded + uri.Query;
            }
            catch { return url; }
        }
    }
}
