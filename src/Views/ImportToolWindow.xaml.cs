/*
 * Drives the import tool window: it links an ImportViewModel to the detail panel, an image gallery
 * and a set of folder-picking actions for the selected version. Changes to the view model's
 * SelectedVersion repaint the readiness checks and reload that version's images from disk. The
 * view model's IsProcessing state enables or disables the test button. Folder handlers resolve a
 * working directory through fallbacks (TestDir, the version's server folder, the work directory
 * plus version id) and copy picked folders into that directory when they lie outside it. The three
 * import paths are read from settings in the constructor and written back when the window closes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views
{
    public partial class ImportToolWindow : Window
    {
        /// <summary>
        /// The view model is shared with the XAML through DataContext, so both bindings and the
        /// code-behind read and write the same SelectedVersion, TestDir and log text.
        /// </summary>
        private readonly ImportViewModel _vm;
        /// <summary>
        /// Holds the gallery shown by ImageList. Each entry's FilePath points at a file inside the
        /// version's images folder, and entry 0 is the one flagged IsFirst as the cover.
        /// </summary>
        private readonly ObservableCollection<ImageItem> _imageItems = new();

        /// <summary>
        /// The order of work matters: controls must exist before ItemsSource is set, and the
        /// PropertyChanged handler is attached before the settings paths are copied in. The async
        /// view model setup runs only on Loaded, after the stored paths are in place.
        /// </summary>
        public ImportToolWindow(ImportViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            ImageList.ItemsSource = _imageItems;
            DataContext = vm;
            // Application.Current can be null outside a running WPF application, so the owner is
            // left unset in that case instead of throwing.
            Owner = Application.Current?.MainWindow;

            // Every selection change repaints the checks and reloads the gallery, so the panel
            // never shows images or results from the previously selected version.
            _vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(_vm.SelectedVersion))
                {
                    UpdateDetailPanel();
                    LoadImagesForSelectedVersion();
                }
                if (e.PropertyName == nameof(_vm.IsProcessing))
                {
                    BtnTest.IsEnabled = !_vm.IsProcessing;
                }
            };

            // These three paths come from stored settings and are assigned before InitializeAsync
            // runs on Loaded, so initialization sees the last saved values.
            var settings = SettingsHelper.Load();
            _vm.OldSiteApiUrl = settings.ImportOldSiteApiUrl;
            _vm.ResourceRootPath = settings.ImportResourceRoot;
            _vm.LocalWorkDir = settings.ImportLocalWorkDir;

            // Writing back on Closed means a window closed through any route (the close button,
            // Alt+F4 or the owner closing) still keeps the paths typed in this session.
            Closed += (_, _) => SaveSettings();
            Loaded += async (_, _) =>
            {
                await _vm.InitializeAsync();
            };
        }

        /// <summary>
        /// Reloads the settings object and changes only the three import paths, so other stored
        /// fields such as ImportedVersionRecords are kept as they were loaded.
        /// </summary>
        private void SaveSettings()
        {
            var s = SettingsHelper.Load();
            s.ImportOldSiteApiUrl = _vm.OldSiteApiUrl;
            s.ImportResourceRoot = _vm.ResourceRootPath;
            s.ImportLocalWorkDir = _vm.LocalWorkDir;
            SettingsHelper.Save();
        }

        private static readonly SolidColorBrush ColorGreen = new(Color.FromRgb(74, 143, 94));
        private static readonly SolidColorBrush ColorRed = new(Color.FromRgb(208, 80, 80));
        private static readonly SolidColorBrush ColorDarkYellow = new(Color.FromRgb(176, 144, 48));
        private static readonly SolidColorBrush ColorGray = new(Color.FromRgb(160, 144, 128));

        /// <summary>
        /// Rebuilds the whole detail panel from the selected item. Text fields are set first, then
        /// the post-id row, then all nine check rows are reset, and only items that have been
        /// tested or carry a test summary get real results.
        /// </summary>
        private void UpdateDetailPanel()
        {
            var item = _vm.SelectedVersion;
            if (item == null)
            {
                _vm.VersionName = "";
                _vm.VersionDescription = "";
                return;
            }
            // Prefers the fetched detail's name and falls back to the list entry's name. The
            // description is stripped of markup because it is shown as plain text.
            _vm.VersionName = item.Detail?.Name ?? item.Version.Name;
            _vm.VersionDescription = StripHtml(item.Detail?.Description ?? "");

            // The post-id lookup is attempted once resources are downloaded (the comparison relies
            // on the enum's numeric order) or whenever the item has a non-blank id. A record with
            // the same id and a non-blank PostId makes the row visible; anything else collapses
            // it.
            if (item.Status >= ImportItemStatus.ResourcesDownloaded ||
                !string.IsNullOrWhiteSpace(item.Version.Id))
            {
                var records = SettingsHelper.Load().ImportedVersionRecords;
                var matchingRecord = records?.FirstOrDefault(r => r.Id == item.Version.Id);
                if (matchingRecord != null && !string.IsNullOrWhiteSpace(matchingRecord.PostId))
                {
                    PanelPostId.Visibility = Visibility.Visible;
                    TxtPostId.Text = matchingRecord.PostId;
                }
                else
                {
                    PanelPostId.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                PanelPostId.Visibility = Visibility.Collapsed;
            }

            // Clears all results before new ones are drawn, so a row the item does not set again
            // shows the waiting icon instead of a stale pass or fail.
            ResetTestIcons();

            // A client folder is optional. Its path is joined to the item's server folder, then
            // TestDir, then an empty base. For example, LocalServerDir "D:\srv" with ClientDir
            // "client" shows "D:\srv\client".
            if (!string.IsNullOrWhiteSpace(item.ClientDir))
            {
                var clientPath = Path.Combine(item.LocalServerDir ?? _vm.TestDir ?? "", item.ClientDir);
                TxtClientStatus.Text = item.ClientValid ? "✅ 已就绪 (" + clientPath + ")" : "⚠ 路径可能无效";
                TxtClientStatus.Foreground = item.ClientValid ? ColorGreen : ColorRed;
            }
            else
            {
                TxtClientStatus.Text = "非必填";
                TxtClientStatus.Foreground = ColorGray;
            }

            // Same numeric-order rule as above: Tested or any later status, or a non-blank
            // summary, is enough to show results.
            if (item.Status >= ImportItemStatus.Tested ||
                !string.IsNullOrWhiteSpace(item.TestSummary))
            {
                if (item.TestHasPatch)
                    SetOptionalResult(IconPatch, LblPatch, TxtPatchStatus, "✅", "补丁检测", "已就绪");
                else
                    SetOptionalResult(IconPatch, LblPatch, TxtPatchStatus, "⏳", "补丁检测", "非必要");

                // The database row starts as optional and is replaced further down only when the
                // test found database files.
                SetOptionalResult(IconDBC, LblDBC, TxtDBCStatus, "⏳", "DBC 数据库", "非必要");

                // Required rows show green with the pass text or red with the fail text. For the
                // engine row the pass text is the detected engine name itself.
                SetRequiredResult(IconSetup, LblSetup, TxtSetupStatus, item.TestHasSetup, "配置文件 (!Setup.txt)", "已找到", "未找到");
                SetRequiredResult(IconEngine, LblEngine, TxtEngineStatus, item.TestHasEngine, "引擎进程", item.TestEngineName, "未检测到");
                SetRequiredResult(IconLauncher, LblLauncher, TxtLauncherStatus, item.TestHasGameCenter, "启动器 (GameCenter.exe)", "GameCenter.exe", "未找到");
                SetRequiredResult(IconIP, LblIP, TxtIPStatus, item.TestIpCorrect, "IP 配置", "127.0.0.1", "IP 不正确");
                SetRequiredResult(IconGate, LblGate, TxtGateStatus, item.TestHasGates, "网关文件", "网关完整", "网关不完整");
                SetRequiredResult(IconAdmin, LblAdmin, TxtAdminStatus, item.TestHasAdminFile, "后台管理", "已检测到", "未找到");

                // The generate button appears only while the admin file is missing. The null check
                // guards against calls made before the template has created the button.
                if (BtnGenAdmin != null)
                    BtnGenAdmin.Visibility = item.TestHasAdminFile ? Visibility.Collapsed : Visibility.Visible;

                // This replaces the earlier client status text with the shorter tested form: only
                // the path when valid, otherwise a warning text in red.
                if (!string.IsNullOrWhiteSpace(item.ClientDir))
                {
                    var clientPath = Path.Combine(item.LocalServerDir ?? _vm.TestDir ?? "", item.ClientDir);
                    IconClient.Text = item.ClientValid ? "✅" : "⚠";
                    LblClient.Text = "独立端";
                    LblClient.Foreground = item.ClientValid ? ColorGreen : ColorDarkYellow;
                    TxtClientStatus.Text = item.ClientValid ? clientPath : "路径异常";
                    TxtClientStatus.Foreground = item.ClientValid ? ColorGreen : ColorRed;
                }
                else
                {
                    SetOptionalResult(IconClient, LblClient, TxtClientStatus, "⏳", "独立端", "非必要");
                }

                // Only versions whose test found database files look at whether the database tool
                // is installed on this machine, giving a check or warning icon. The row stays
                // amber because it is optional.
                if (item.TestHasDbcFiles)
                {
                    var dbcOk = DbcHelper.IsInstalled();
                    SetOptionalResult(IconDBC, LblDBC, TxtDBCStatus,
                        dbcOk ? "✅" : "⚠", "DBC 数据库",
                        dbcOk ? "DBC2000 已安装" : "未安装");
                }
            }
        }

        /// <summary>
        /// Sets icon, label and status together from one bool, so the three elements of a required
        /// row can never disagree in colour.
        /// </summary>
        private void SetRequiredResult(TextBlock icon, TextBlock label, TextBlock status, bool passed, string labelText, string passText, string failText)
        {
            icon.Text = passed ? "✅" : "❌";
            label.Text = labelText;
            label.Foreground = passed ? ColorGreen : ColorRed;
            status.Text = passed ? passText : failText;
            status.Foreground = passed ? ColorGreen : ColorRed;
        }

        /// <summary>
        /// Optional rows always use amber whatever the icon says. This keeps them visually apart
        /// from the green or red required checks.
        /// </summary>
        private void SetOptionalResult(TextBlock icon, TextBlock label, TextBlock status, string iconText, string labelText, string statusText)
        {
            icon.Text = iconText;
            label.Text = labelText;
            label.Foreground = ColorDarkYellow;
            status.Text = statusText;
            status.Foreground = ColorDarkYellow;
        }

        /// <summary>
        /// The three arrays are parallel, nine entries each, one per check row. A new check row has
        /// to be added to all three or it will keep stale text after a reset.
        /// </summary>
        private void ResetTestIcons()
        {
            var reqIcons = new[] { IconSetup, IconEngine, IconLauncher, IconIP, IconGate, IconAdmin, IconPatch, IconDBC, IconClient };
            var reqTexts = new[] { TxtSetupStatus, TxtEngineStatus, TxtLauncherStatus, TxtIPStatus, TxtGateStatus, TxtAdminStatus, TxtPatchStatus, TxtDBCStatus, TxtClientStatus };
            var reqLabels = new[] { LblSetup, LblEngine, LblLauncher, LblIP, LblGate, LblAdmin, LblPatch, LblDBC, LblClient };
            foreach (var i in reqIcons) i.Text = "⏳";
            foreach (var t in reqTexts) t.Text = "";
            foreach (var l in reqLabels) l.Foreground = ColorGray;
            if (BtnGenAdmin != null) BtnGenAdmin.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the gallery first so that a null selection or a missing folder leaves it empty,
        /// with the count updated in both cases.
        /// </summary>
        private void LoadImagesForSelectedVersion()
        {
            _imageItems.Clear();
            var item = _vm.SelectedVersion;
            if (item == null) { UpdateImageCount(); return; }

            var imagesDir = item.LocalImagesDir;
            if (!string.IsNullOrWhiteSpace(imagesDir) && Directory.Exists(imagesDir))
            {
                // The wildcard returns every file, and the extension filter is case-insensitive,
                // so "A.JPG" is kept. Sorting by full path decides which file becomes the cover
                // after a reload.
                var files = Directory.GetFiles(imagesDir, "*.*")
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f)
                    .ToList();

                // The cover flag goes to the first file that loads successfully. The flag is
                // cleared only after a successful Add, so a corrupt first file does not use it up.
                bool first = true;
                foreach (var f in files)
                {
                    try
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad decodes the whole image at EndInit and releases the file, which
                        // is what lets the delete and clear actions remove the file while it is
                        // still shown.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(f);
                        bitmap.EndInit();
                        // Freezing makes the bitmap immutable and usable from any thread, and WPF
                        // does not need to track it for changes.
                        bitmap.Freeze();

                        _imageItems.Add(new ImageItem
                        {
                            FilePath = f,
                            Source = bitmap,
                            IsFirst = first
                        });
                        first = false;
                    }
                    catch { }
                }
            }
            UpdateImageCount();
        }

        /// <summary>
        /// Guards against the label not yet existing when this runs during construction.
        /// </summary>
        private void UpdateImageCount()
        {
            if (LblImageCount != null)
                LblImageCount.Text = $"{_imageItems.Count} 张";
        }

        // ═══ 图片管理 ═══

        private void AddImages_Click(object sender, RoutedEventArgs e)
        {
            // Multiselect lets one dialog add several files. The "all files" filter means a
            // non-image can be picked; it then fails in the try below and is skipped.
            var dialog = new OpenFileDialog
            {
                Title = "选择图片",
                Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp|所有文件|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog() != true) return;

            var item = _vm.SelectedVersion;
            var imagesDir = item?.LocalImagesDir;
            // When the version has no images folder yet, one named "images" is created under its
            // server folder and stored on the item. Without a server folder there is nowhere to
            // copy to, so the method stops.
            if (string.IsNullOrWhiteSpace(imagesDir))
            {
                if (item?.LocalServerDir != null)
                {
                    imagesDir = Path.Combine(item.LocalServerDir, "images");
                    Directory.CreateDirectory(imagesDir);
                    if (item != null) item.LocalImagesDir = imagesDir;
                }
                else return;
            }
            // A stored images path may point at a folder deleted since, so it is recreated before
            // copying.
            if (!Directory.Exists(imagesDir))
                Directory.CreateDirectory(imagesDir);

            foreach (var srcFile in dialog.FileNames)
            {
                var ext = Path.GetExtension(srcFile);
                // Names combine a local timestamp to the second with a random file name, which
                // carries its own dot. Two files picked in the same second still get distinct
                // names, and the source file name is not kept.
                var newName = $"image_{DateTime.Now:yyyyMMddHHmmss}_{Path.GetRandomFileName()}{ext}";
                var destPath = Path.Combine(imagesDir, newName);
                try
                {
                    // Overwrite only matters if the generated name already exists. The copy lives
                    // in the version folder, so the gallery never points at the user's original
                    // file.
                    File.Copy(srcFile, destPath, overwrite: true);
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(destPath);
                    bitmap.EndInit();
                    bitmap.Freeze();
                    // IsFirst is worked out before Add, so only an image added to an empty gallery
                    // becomes the cover. Existing covers are left alone.
                    _imageItems.Add(new ImageItem
                    {
                        FilePath = destPath,
                        Source = bitmap,
                        IsFirst = _imageItems.Count == 0
                    });
                }
                catch { }
            }
            UpdateImageCount();
        }

        /// <summary>
        /// The sender's Tag carries the ImageItem. A right button press removes the entry and its
        /// file. Only a left-button change opens the viewer, and any other button returns early.
        /// </summary>
        private void ImageItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not ImageItem img)
                return;

            // 右键 → 删除
            if (e.RightButton == MouseButtonState.Pressed)
            {
                // After removal the new index 0 is flagged so the gallery always has a cover while
                // it is not empty. The file on disk is deleted too, not just the list entry.
                _imageItems.Remove(img);
                if (_imageItems.Count > 0) _imageItems[0].IsFirst = true;
                try { if (File.Exists(img.FilePath)) File.Delete(img.FilePath); } catch { }
                UpdateImageCount();
                return;
            }

            // 左键 → 单张图片查看
            if (e.ChangedButton != MouseButton.Left)
                return;

            // IndexOf returns -1 if the item has already been removed, for example by a clear
            // running in between, so the viewer is not opened with a bad index.
            var idx = _imageItems.IndexOf(img);
            if (idx < 0) return;

            // Marking the event handled stops it from bubbling to parent handlers such as the
            // title-bar drag.
            e.Handled = true;

            // The viewer receives a snapshot of every path plus the clicked index, so it can page
            // through all images. The trimmed version name is passed as a title, or null when
            // blank.
            ImageViewerWindow.Open(
                Window.GetWindow(this),
                _imageItems.Select(x => x.FilePath).ToList(),
                idx,
                string.IsNullOrWhiteSpace(_vm.VersionName) ? null : _vm.VersionName.Trim());
        }

        /// <summary>
        /// Clears every flag, moves the chosen item to index 0 and flags it. For example, picking
        /// the item at index 2 of [A,B,C] gives [C,A,B] with only C flagged.
        /// </summary>
        private void SetCover_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not ImageItem img)
                return;

            foreach (var x in _imageItems)
                x.IsFirst = false;
            var idx = _imageItems.IndexOf(img);
            if (idx > 0) _imageItems.Move(idx, 0);
            _imageItems[0].IsFirst = true;
        }

        /// <summary>
        /// After confirmation, each file is deleted from disk before the list is cleared, so
        /// cleared images do not come back on the next reload. A file that fails to delete is
        /// skipped.
        /// </summary>
        private void ClearImages_Click(object sender, RoutedEventArgs e)
        {
            if (_imageItems.Count == 0) return;
            if (!DarkDialog.ShowConfirm("确定清空所有图片？")) return;
            foreach (var img in _imageItems)
            {
                try { if (File.Exists(img.FilePath)) File.Delete(img.FilePath); } catch { }
            }
            _imageItems.Clear();
            UpdateImageCount();
        }

        // ═══ 日志 ═══

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the log only empties the view model text that the log box is bound to.
            _vm.LogText = "";
        }

        /// <summary>
        /// Turns an HTML description into one line of text. For example,
        /// "&lt;p&gt;Hi&lt;br&gt;there&lt;/p&gt;" becomes " Hi  there " after tags are replaced by
        /// spaces, then " Hi there " after whitespace collapses, then "Hi there" after Trim.
        /// </summary>
        private static string StripHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";
            // Style blocks are removed first, together with their contents, using a lazy match
            // across lines. If the later tag step ran alone, the CSS text between the tags would
            // remain visible.
            html = System.Text.RegularExpressions.Regex.Replace(html, "<style[^>]*>.*?</style>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            html = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", " ");
            html = System.Text.RegularExpressions.Regex.Replace(html, @"\s+", " ");
            return html.Trim();
        }

        /// <summary>检测目录是否为有效的独立端（Data/game.ini + Data/woool.dat 或 woool.dat.update）</summary>
        private static bool IsValidClientDir(string dir)
        {
            // The rule checked here: a Data subfolder holding game.ini and at least one of the two
            // dat files. Any missing piece returns false, and a blank or missing path fails
            // immediately.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
            var dataDir = Path.Combine(dir, "Data");
            if (!Directory.Exists(dataDir)) return false;
            if (!File.Exists(Path.Combine(dataDir, "game.ini"))) return false;
            if (!File.Exists(Path.Combine(dataDir, "woool.dat.update")) &&
                !File.Exists(Path.Combine(dataDir, "woool.dat")))
                return false;
            return true;
        }

        private void BrowseClientDirCol3_Click(object sender, RoutedEventArgs e)
        {
            HandleBrowseClientDir();
        }

        /// <summary>
        /// Lets the user pick a client folder and stores it as a path relative to the version
        /// directory, copying it inside first when it lies outside.
        /// </summary>
        private void HandleBrowseClientDir()
        {
            var dialog = new OpenFolderDialog
            {
                Title = "选择独立端目录（含 Data/game.ini + woool.dat）"
            };
            if (dialog.ShowDialog() != true) return;

            var selectedPath = dialog.FolderName;
            var item = _vm.SelectedVersion;
            if (item == null) return;

            // A folder that fails the check can still be used after confirmation, so ClientValid
            // may later be false for a path the user accepted.
            if (!IsValidClientDir(selectedPath))
            {
                if (!DarkDialog.ShowConfirm($"「{selectedPath}」\n\n未检测到 Data/game.ini 或 woool.dat。\n仍要使用此路径吗？", "客户端检测"))
                    return;
            }

            // TestDir is preferred, and the item's server folder is used when TestDir is blank or
            // missing. Without either there is no base for the relative path, so a warning is
            // shown.
            var testDir = _vm.TestDir;
            if (string.IsNullOrWhiteSpace(testDir) || !Directory.Exists(testDir))
                testDir = item.LocalServerDir;
            if (string.IsNullOrWhiteSpace(testDir) || !Directory.Exists(testDir))
            {
                DarkDialog.ShowWarning("请先在「检测目录」中设置版本路径");
                return;
            }

            string relativePath;
            // If the relative path cannot be computed, the absolute selected path is used. It is
            // rooted, so it falls into the copy branch.
            try { relativePath = Path.GetRelativePath(testDir, selectedPath); }
            catch { relativePath = selectedPath; }

            // With a base of "D:\srv", picking "D:\srv\client" gives "client", which is stored
            // directly. Picking "E:\cl" gives a rooted path (different drive) and "D:\other" gives
            // "..\other"; both are copied inside.
            if (!relativePath.StartsWith("..") && !Path.IsPathRooted(relativePath))
            {
                item.ClientDir = relativePath;
            }
            else
            {
                // Copies always go to the same fixed subfolder, so picking another outside folder
                // later merges into it and overwrites files with the same names.
                var destDir = Path.Combine(testDir, "独立客户端");
                _vm.AppendLog("  📋 复制独立端到版本目录...");
                Directory.CreateDirectory(destDir);
                try
                {
                    CopyDirectory(selectedPath, destDir);
                    _vm.AppendLog($"  ✅ 已复制到: {destDir}");
                }
                catch (Exception ex)
                {
                    _vm.AppendLog($"  ⚠ 复制失败: {ex.Message}");
                    DarkDialog.ShowWarning($"复制失败: {ex.Message}");
                    return;
                }
                item.ClientDir = "独立客户端";
            }

            // Validity is checked again on the final location, after any copy, and the status line
            // is updated in place without a full panel refresh.
            item.HasClient = true;
            var clientPath = Path.Combine(testDir, item.ClientDir);
            item.ClientValid = IsValidClientDir(clientPath);
            TxtClientStatus.Text = item.ClientValid ? $"✅ 已就绪 ({clientPath})" : "⚠ 路径可能无效";
            TxtClientStatus.Foreground = item.ClientValid ? ColorGreen : ColorRed;
            _vm.AppendLog($"  📁 独立端已设置");
        }

        /// <summary>
        /// Copies every file recursively with overwrite. Files already in the destination that are
        /// missing from the source are left in place. Empty source subfolders are not recreated
        /// because only files are walked.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);
            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(sourceDir, file);
                var destPath = Path.Combine(destDir, relative);
                var dir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.Copy(file, destPath, overwrite: true);
            }
        }

        /// <summary>
        /// Choosing a new test directory repaints the panel so client paths are shown against the
        /// new base.
        /// </summary>
        private void BrowseTestDir_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog();
            dialog.Title = "选择服务端版本目录";
            if (dialog.ShowDialog() == true)
            {
                _vm.TestDir = dialog.FolderName;
                UpdateDetailPanel();
            }
        }

        /// <summary>
        /// Tries TestDir, then the selected version's server folder, then the work directory joined
        /// with the version id (or an empty id, which gives the work directory itself). Explorer
        /// opens only if the final path exists.
        /// </summary>
        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var path = _vm.TestDir;
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                path = _vm.SelectedVersion?.LocalServerDir;
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                path = Path.Combine(_vm.LocalWorkDir, _vm.SelectedVersion?.Version?.Id ?? "");
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                try
                {
                    // The path is quoted so folders with spaces reach Explorer as a single
                    // argument.
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{path}\"");
                } catch { }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DbcHelp_Click(object sender, RoutedEventArgs e)
        {
            // The DB path shown to the user is the server folder, or else TestDir, with "\DB"
            // appended. With neither set it reads just "\DB".
            var dbDir = (_vm.SelectedVersion?.LocalServerDir ?? _vm.TestDir ?? "") + "\\DB";
            DarkDialog.ShowInfo(
                "此版本需要 DBC2000 数据库。\n\n" +
                "安装步骤：\n" +
                "1. 下载 DBC2000 → DORROLIX 管理后台 → 设置页面\n" +
                "2. 安装（全部默认选项）\n\n" +
                "配置 HeroDB 别名：\n" +
                "3. 开始菜单 → BDE Administrator\n" +
                "4. 如果报 \"could not find object\"：\n   删除注册表 HKEY_LOCAL_MACHINE\\SOFTWARE\\\n" +
                "     WOW6432Node\\Borland\\BLW32\n   然后重新打开 BDE Administrator\n" +
                "5. Object → New → STANDARD → 确定\n" +
                "6. 名称输入: HeroDB\n" +
                "7. 右侧 PATH 输入下面的路径\n" +
                "8. Object → Apply 保存\n" +
                "9. 重启引擎\n\n" +
                $"DB 路径:\n{dbDir}", "DBC 数据库");
        }

        /// <summary>
        /// Downloads and unpacks the database installer, then opens its location for manual
        /// installation and shows the alias settings. The button is disabled during the work and
        /// enabled again on both exits after the download starts.
        /// </summary>
        private async void DbcFix_Click(object sender, RoutedEventArgs e)
        {
            // Here TestDir falls back to the server folder only when TestDir is null. The
            // work-directory path is tried when the result is blank or missing.
            var dir = _vm.TestDir ?? _vm.SelectedVersion?.LocalServerDir;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                var item = _vm.SelectedVersion;
                if (item != null)
                {
                    var workDirPath = Path.Combine(_vm.LocalWorkDir, item.Version.Id);
                    if (Directory.Exists(workDirPath)) dir = workDirPath;
                }
            }
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            { DarkDialog.ShowWarning("请先选择版本目录"); return; }

            // No DB folder means the version needs no database, so the method stops after an info
            // message.
            var dbDir = DbcHelper.FindDbDir(dir);
            if (dbDir == null)
            { DarkDialog.ShowInfo("此版本不需要 DBC2000 数据库"); return; }

            // The alias name comes from the version folder and is shown in the setup steps instead
            // of a fixed name.
            var aliasName = DbcHelper.GetAliasName(dir);

            if (!DarkDialog.ShowConfirm("将下载 DBC2000 安装包并打开位置，您需要：\n\n1. 手动安装 DBC2000\n2. 手动配置 HeroDB 别名\n\n确定继续？", "DBC2000 下载"))
                return;

            BtnDbcFix.IsEnabled = false;
            _vm.AppendLog("🔧 开始下载 DBC2000...");

            // The archive is fetched from the view model's API base URL. TrimEnd stops a trailing
            // slash from doubling up in the path.
            var downloadUrl = _vm.Api.BaseUrl.TrimEnd('/') + "/static/zips/64_DBC2000.zip";
            var tmpDir = Path.Combine(Path.GetTempPath(), "dorrolix-dbc");
            Directory.CreateDirectory(tmpDir);

            string? installerPath = null;
            // An installer already unpacked in the temp folder by an earlier run is reused, and
            // the download is skipped.
            var existingExe = Directory.GetFiles(tmpDir, "DBC_2000.exe", SearchOption.AllDirectories);
            if (existingExe.Length > 0) installerPath = existingExe[0];

            if (installerPath == null)
            {
                _vm.AppendLog("  下载 DBC2000 安装包...");
                try
                {
                    // The five-minute timeout allows a large archive on a slow link. The zip is
                    // written to the temp root and removed after extraction.
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                    var zipPath = Path.Combine(Path.GetTempPath(), "64_DBC2000.zip");
                    using (var stream = await http.GetStreamAsync(downloadUrl))
                    using (var fs = File.Create(zipPath))
                    {
                        await stream.CopyToAsync(fs);
                    }
                    // Extraction overwrites existing files. If the expected executable name is
                    // absent, the first executable found anywhere in the folder is used instead.
                    System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tmpDir, true);
                    File.Delete(zipPath);
                    var exeCandidates = Directory.GetFiles(tmpDir, "DBC_2000.exe", SearchOption.AllDirectories);
                    if (exeCandidates.Length == 0)
                        exeCandidates = Directory.GetFiles(tmpDir, "*.exe", SearchOption.AllDirectories);
                    installerPath = exeCandidates.Length > 0 ? exeCandidates[0] : null;
                }
                catch (Exception ex)
                {
                    _vm.AppendLog("  ❌ 下载失败: " + ex.Message);
                    DarkDialog.ShowWarning("下载 DBC2000 安装包失败:\n" + ex.Message);
                    BtnDbcFix.IsEnabled = true;
                    return;
                }
            }
            else
            {
                _vm.AppendLog("  ✅ 检测到已有安装包");
            }

            // "/select," makes Explorer open the folder with the installer highlighted. A failure
            // to start Explorer is ignored because the dialog below still shows the path.
            if (installerPath != null)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{installerPath}\"",
                        UseShellExecute = true
                    });
                } catch { }
            }
            _vm.AppendLog("  ✅ 安装包已就绪，请手动安装");
            // When no executable was found, the dialog shows the temp folder instead of a file
            // path.
            DarkDialog.ShowInfo(
                $"安装包已下载到:\n{installerPath ?? tmpDir}\n\n" +
                $"【安装步骤】\n1. 以管理员身份运行 DBC_2000.exe\n2. 全部默认选项安装即可\n\n" +
                $"【配置 HeroDB 别名】\n3. 开始菜单 → BDE Administrator\n" +
                $"4. Object → New → STANDARD → 确定\n5. 名称输入: {aliasName}\n" +
                $"6. PATH 填入: {dbDir}\n" +
                $"7. Object → Apply 保存\n\n" +
                $"完成后重启引擎。", "DBC2000 安装指引");
            _vm.AppendLog("✅ DBC2000 下载完成");
            BtnDbcFix.IsEnabled = true;
        }

        /// <summary>
        /// Handles the custom title bar: a double click toggles maximized, and a single left press
        /// starts a window drag.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Opens the admin detection window as a modal dialog for a resolved version folder. On
        /// save it marks the item as having the admin file and repaints, which hides the generate
        /// button.
        /// </summary>
        private void GenerateAdminFile_Click(object sender, RoutedEventArgs e)
        {
            var item = _vm.SelectedVersion;
            // The resolution order is TestDir, the text in the test-directory box, then the work
            // directory plus version id. Each step runs only if the previous one is blank or
            // missing.
            var dir = _vm.TestDir;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                dir = TxtTestDir?.Text;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                if (item != null)
                {
                    var workDirPath = Path.Combine(_vm.LocalWorkDir, item.Version.Id);
                    if (Directory.Exists(workDirPath)) dir = workDirPath;
                }
            }
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                DarkDialog.ShowWarning("请先在「检测目录」中设置版本路径");
                return;
            }
            var win = new AdminDetectWindow(dir, _vm.Api) { Owner = this };
            win.ShowDialog();
            if (win.Saved)
            {
                _vm.AppendLog("  ✅ 已生成 后台管理.txt");
                if (item != null)
                {
                    item.TestHasAdminFile = true;
                    UpdateDetailPanel();
                }
            }
        }

        /// <summary>
        /// Picks a patch Data folder and records it on the item relative to the version folder. A
        /// folder outside the version folder is first copied into the patch subfolder as Data.
        /// </summary>
        private void SelectPatch_Click(object sender, RoutedEventArgs e)
        {
            var item = _vm.SelectedVersion;
            // Same fallback chain as the admin action, with the item's server folder tried before
            // the work-directory path.
            var dir = _vm.TestDir;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                dir = TxtTestDir?.Text;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                dir = item?.LocalServerDir;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                if (item != null)
                {
                    var workDirPath = Path.Combine(_vm.LocalWorkDir, item.Version.Id);
                    if (Directory.Exists(workDirPath)) dir = workDirPath;
                }
            }
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                DarkDialog.ShowWarning("请先在「检测目录」中设置版本路径");
                return;
            }
            var dialog = new OpenFolderDialog { Title = "选择补丁 Data 目录" };
            if (dialog.ShowDialog() != true) return;

            var selectedPath = dialog.FolderName;
            if (item == null) return;
            // If the relative path cannot be computed, "." is kept, so the patch is recorded as
            // the version folder itself.
            var relative = ".";
            try { relative = Path.GetRelativePath(dir, selectedPath); }
            catch { }

            // A path that leaves the version folder, or one on another drive (returned as rooted),
            // is copied. The stored PatchDir is the parent "补丁" folder, not the Data folder inside
            // it.
            if (relative.StartsWith("..") || Path.IsPathRooted(relative))
            {
                var destDir = Path.Combine(dir, "补丁", "Data");
                Directory.CreateDirectory(destDir);
                _vm.AppendLog("  📋 复制补丁到版本目录...");
                try
                {
                    foreach (var file in Directory.GetFiles(selectedPath, "*", SearchOption.AllDirectories))
                    {
                        var rel = Path.GetRelativePath(selectedPath, file);
                        var destPath = Path.Combine(destDir, rel);
                        var destFileDir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrWhiteSpace(destFileDir) && !Directory.Exists(destFileDir))
                            Directory.CreateDirectory(destFileDir);
                        File.Copy(file, destPath, overwrite: true);
                    }
                    _vm.AppendLog("  ✅ 已复制补丁: 补丁/Data");
                }
                catch (Exception ex)
                {
                    // A failed copy is only logged. PatchDir and TestHasPatch are still set below,
                    // so the panel shows the patch as ready.
                    _vm.AppendLog($"  ⚠ 复制失败: {ex.Message}");
                }
                item.PatchDir = "补丁";
            }
            else
            {
                item.PatchDir = relative;
            }
            item.TestHasPatch = true;
            _vm.AppendLog($"  ✅ 补丁已设置: {item.PatchDir}");
            UpdateDetailPanel();
        }

        /// <summary>
        /// The version id comes from the clicked element's Tag. After confirmation the view model
        /// takes the version off the published list; files on disk stay.
        /// </summary>
        private void ResetImported_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string versionId)
                return;
            if (!DarkDialog.ShowConfirm("确定将版本从已发布列表中移除？\n\n文件不会被删除，只是不再显示在已导入中。", "重置为未发布")) return;
            _vm.RemoveImported(versionId);
        }

        /// <summary>
        /// Same Tag pattern: after confirmation the version is moved back to pending download
        /// without deleting files.
        /// </summary>
        private void RemoveDownloaded_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string versionId)
                return;
            if (!DarkDialog.ShowConfirm("确定将版本从已下载中移回待下载？\n\n文件不会被删除。", "移回待下载")) return;
            _vm.RemoveDownloaded(versionId);
        }

        private void OpenWorkDir_Click(object sender, RoutedEventArgs e)
        {
            var path = _vm.LocalWorkDir;
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                DarkDialog.ShowWarning($"下载目录不存在: {path}");
                return;
            }
            try { System.Diagnostics.Process.Start("explorer.exe", path); } catch { }
        }

        /// <summary>
        /// Prefers the server folder, then TestDir, then the work directory plus version id. A
        /// folder that opens also becomes the new TestDir, so later checks use it.
        /// </summary>
        private void OpenVerDir_Click(object sender, RoutedEventArgs e)
        {
            var item = _vm.SelectedVersion;
            var dir = item?.LocalServerDir ?? _vm.TestDir;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                var workDir = _vm.LocalWorkDir;
                if (item != null) dir = Path.Combine(workDir, item.Version.Id);
            }
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            {
                _vm.TestDir = dir;
                try { System.Diagnostics.Process.Start("explorer.exe", dir); } catch { }
            }
            else
            {
                DarkDialog.ShowWarning("版本目录不存在，请先下载");
            }
        }

        /// <summary>
        /// The clipboard can throw if another process holds it, which is why the call has its own
        /// warning path.
        /// </summary>
        private void CopyUrl_Click(object sender, RoutedEventArgs e)
        {
            var url = _vm.VersionUrl;
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    System.Windows.Clipboard.SetText(url);
                    _vm.AppendLog("  ✅ 下载链接已复制");
                }
                catch { DarkDialog.ShowWarning("复制失败"); }
            }
        }

        /// <summary>
        /// The filter reruns on every keystroke with trimmed text. An empty box passes "", which
        /// the fetch action below also uses to clear the filter.
        /// </summary>
        private void FilterPostId_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = TxtFilterPostId.Text?.Trim() ?? "";
            _vm.FilterByPostId(text);
        }

        /// <summary>
        /// Fetches one version by id and builds a pending, selected list item from the returned
        /// detail. The item is put at the top of the list, the filter is cleared, list mode 0 is
        /// shown and the version is selected.
        /// </summary>
        private async void FetchById_Click(object sender, RoutedEventArgs e)
        {
            var id = TxtFetchId.Text?.Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                DarkDialog.ShowWarning("请输入要拉取的版本 ID");
                return;
            }

            _vm.AppendLog($"🔍 拉取版本 ID: {id}");
            var detail = await _vm.FetchDetailAsync(id);
            if (detail == null)
            {
                _vm.AppendLog($"❌ 拉取失败，ID {id} 不存在或网络错误");
                DarkDialog.ShowWarning($"未找到 ID {id} 的版本");
                return;
            }

            var newItem = new ImportListItem
            {
                Version = new OldSiteVersion { Id = id, Name = detail.Name, Engine = detail.Engine, Style = detail.Style },
                Detail = detail,
                Status = ImportItemStatus.Pending,
                IsSelected = true,
            };

            // Any entry with the same id is removed first, so fetching an id twice replaces the
            // old entry at the top instead of adding a duplicate.
            var existing = _vm.Versions.FirstOrDefault(v => v.Version.Id == id);
            if (existing != null) _vm.Versions.Remove(existing);
            _vm.Versions.Insert(0, newItem);

            // Clearing the filter and setting mode 0 keep the new item visible before
            // SelectVersionAsync selects it, which fires the panel and gallery refresh.
            _vm.FilterByPostId("");
            _vm.ListMode = 0;
            _vm.AppendLog($"✅ 已拉取: {detail.Name} (#{id})");
            await _vm.SelectVersionAsync(id);
        }
    }
}
