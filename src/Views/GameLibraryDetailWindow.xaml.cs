/*
 * Shows one local single-player package from the game library in a draggable window with a
 * read-only view mode and an edit mode. It reports the outcome to its opener through the
 * DeployRequested, Deleted and Updated flags. View mode fills its fields from the library item,
 * writes the package's embedded images into a temp folder for this window and loads thumbnails
 * from there. Edit mode rereads the package metadata and copies the images into a second temp
 * folder, and SaveEdit_Click writes the edited metadata and images back into the package before
 * ReloadFromPack refreshes the view. Deployment state comes from the saved settings'
 * DeployedVersions list, matched by package file path or pack id, and both temp folders are
 * removed when edit mode ends or the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using Microsoft.Win32;

namespace ObbeLix.Client.Views
{
    /// <summary>
    /// 本机游戏库里某个单机包的详情页（类似盛大的大厅详情页）：介绍 + 内嵌图片 + 快捷启动命令。
    /// 保存/删除通过 DeployRequested/Deleted 回传，由游戏盘面板负责刷新。
    /// </summary>
    public partial class GameLibraryDetailWindow : Window
    {
        /// <summary>
        /// The library entry this window shows; view mode reads its fields and images, and deploy,
        /// repack and delete all act on its FilePath and PackId.
        /// </summary>
        private readonly GameLibraryPanel.LibraryItem _item;
        /// <summary>
        /// Chip buttons built by InitTagChips, one per TagOptions entry, kept here so
        /// UpdateTagChips can recolor them without walking TagPanel.
        /// </summary>
        private readonly List<Button> _tagChips = new();
        /// <summary>
        /// Fixed set of tags offered as toggle chips; tags typed into EditTags that are not in this
        /// set are still saved, they just have no chip.
        /// </summary>
        private static readonly string[] TagOptions =
        {
            "复古", "仿盛大", "怀旧", "激情", "微变", "中变", "超变", "三职业", "多职业", "三无", "高爆率", "合击", "经典", "GM"
        };
        /// <summary>
        /// Temp folder holding the view-mode image files; an empty string means nothing is
        /// extracted and DeleteTempImages does nothing.
        /// </summary>
        private string _tempImageDir = "";
        /// <summary>
        /// Full paths of the extracted view-mode images in the order they were written, handed to
        /// the image viewer so it can page through them.
        /// </summary>
        private readonly List<string> _detailImagePaths = new();

        // —— 编辑模式状态 ——
        private string _editTempDir = "";
        /// <summary>
        /// Images in edit mode in display order; IsFirst marks the cover, which SetEditCover_Click
        /// also moves to the front.
        /// </summary>
        private List<EditImage> _editImages = new();
        /// <summary>
        /// Metadata read when edit mode starts and completed by SaveEdit_Click; SetEditMode(false)
        /// resets it to null.
        /// </summary>
        private VersionMeta? _editMeta;
        /// <summary>
        /// Guards CaptureRegion_Click against starting a second capture while one is still running.
        /// </summary>
        private bool _capturingShot;

        /// <summary>
        /// Set just before closing when the user asks to deploy and play; the opener reads it after
        /// the window has closed.
        /// </summary>
        public bool DeployRequested { get; private set; }
        /// <summary>
        /// Set only after the package file was deleted successfully, so the opener can drop the
        /// entry.
        /// </summary>
        public bool Deleted { get; private set; }

        /// <summary>保存过信息时为 true，库页据此刷新。</summary>
        public bool Updated { get; private set; }

        /// <summary>主窗口上下文：截图后可用于启动游戏登录（与引擎库管理页一致）。</summary>
        private readonly ObbeLix.Client.ViewModels.MainViewModel? _vm;

        /// <summary>
        /// vm is optional: repacking falls back to the main window's DataContext when it is null,
        /// but the test login in LaunchGameForShot_Click needs it.
        /// </summary>
        public GameLibraryDetailWindow(GameLibraryPanel.LibraryItem item, ObbeLix.Client.ViewModels.MainViewModel? vm = null)
        {
            InitializeComponent();
            _item = item;
            _vm = vm;
            InitTagChips();
            LoadItem();
            // Whichever way the window closes, this handler removes both the view and edit temp
            // folders.
            Closed += (_, _) => { DeleteTempImages(); DeleteEditTemp(); };
        }

        /// <summary>
        /// Looks up a theme brush by resource key, returning Transparent when the key is missing so
        /// the chips never get a null brush.
        /// </summary>
        private Brush B(string key) => (Brush?)TryFindResource(key) ?? Brushes.Transparent;

        /// <summary>
        /// Lets the borderless window be dragged; DragMove is only called while the left button is
        /// held down.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

        /// <summary>
        /// Esc closes the window in either mode; in edit mode unsaved changes are dropped, since
        /// closing runs the temp cleanup.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { if (e.Key == Key.Escape) Close(); base.OnKeyDown(e); }

        /// <summary>
        /// Fills view mode from the library item rather than rereading the package file;
        /// ReloadFromPack fills the same fields from the package after a save.
        /// </summary>
        private void LoadItem()
        {
            DetName.Text = _item.Name;
            DetEngine.Text = string.IsNullOrWhiteSpace(_item.Engine) ? "—" : _item.Engine;
            DetStyle.Text = string.IsNullOrWhiteSpace(_item.Style) ? "—" : _item.Style;
            DetClient.Text = string.IsNullOrWhiteSpace(_item.ClientVersion) ? "—" : _item.ClientVersion;
            DetSize.Text = _item.SizeText;
            DetPacked.Text = string.IsNullOrWhiteSpace(_item.TimeText) ? "—" : _item.TimeText;
            // A dash with a note is shown when the item carries no pack id text.
            DetPackId.Text = string.IsNullOrWhiteSpace(_item.PackIdText) ? "—（旧包未记录）" : _item.PackIdText;
            DetPath.Text = _item.FilePath;
            DetDesc.Text = string.IsNullOrWhiteSpace(_item.Description) ? "（该包没有内嵌介绍）" : _item.Description;
            DetTags.Text = _item.Tags.Count > 0 ? string.Join("  ", _item.Tags.Select(t => "#" + t)) : "";
            DetTagPanel.Visibility = _item.Tags.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Header line joins the engine/style label and size, appending the extra meta line
            // only when it has text.
            DetHeaderMeta.Text = _item.EngineStyleLabel + " · " + _item.SizeText
                + (string.IsNullOrWhiteSpace(_item.MetaLine) ? "" : " · " + _item.MetaLine);
            // 打开后默认停在查看模式（每次打开详情都先看，不进编辑）
            SetEditMode(false);

            DetCommandPanel.Visibility = _item.Commands.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CommandList.ItemsSource = _item.Commands.Select(c =>
            {
                // Each command string holds caption and command separated by its last double
                // space: "Start server  run.bat" gives caption "Start server" and command
                // "run.bat". With no double space, or one only at index 0, the whole string is the
                // caption and the command is empty.
                var idx = c.LastIndexOf("  ", StringComparison.Ordinal);
                var cap = idx > 0 ? c[..idx] : c;
                var cmd = idx > 0 ? c[(idx + 2)..] : "";
                return new { Cap = cap, Cmd = cmd };
            }).ToList();

            LoadDetailImages();
        }

        /// <summary>
        /// Writes the package images into a fresh temp folder and binds thumbnails to DetImages;
        /// the previous folder is deleted first, so repeated loads do not pile up files.
        /// </summary>
        private void LoadDetailImages()
        {
            // The list is unbound and the path list cleared before the old folder is deleted, so
            // no item still points at a removed file.
            DetImages.ItemsSource = null;
            _detailImagePaths.Clear();
            DeleteTempImages();
            // An empty image list hides the image panel and skips creating a temp folder at all.
            var images = _item.EnsureImages();
            DetImagePanel.Visibility = images.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (images.Count == 0) return;
            try
            {
                // Each load gets its own subfolder named from the first 8 hex digits of a new
                // GUID, so two open detail windows do not share files.
                _tempImageDir = Path.Combine(Path.GetTempPath(), "dorrolix-library", Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(_tempImageDir);
                var sources = new List<ImageSource>();
                foreach (var (name, bytes) in images)
                {
                    try
                    {
                        // ImageFileName keeps only the last segment of the stored name, so a name
                        // like "shots/a.png" is written as "a.png" in the temp folder.
                        var path = Path.Combine(_tempImageDir, ImageFileName(name, "img.png"));
                        File.WriteAllBytes(path, bytes);
                        _detailImagePaths.Add(path);
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(path);
                        // OnLoad reads the whole file during EndInit, so the file is not kept open
                        // and the folder can be deleted later; decoding at 224 pixels high keeps
                        // thumbnails small, and Freeze makes the bitmap immutable.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.DecodePixelHeight = 224;
                        bmp.EndInit();
                        bmp.Freeze();
                        sources.Add(bmp);
                    }
                    catch { }
                }
                DetImages.ItemsSource = sources;
                // Resets the strip to the first image after each load.
                DetScroll.ScrollToLeftEnd();
            }
            catch { }
        }

        /// <summary>
        /// Each arrow click moves the strip 344 units, clamped to the ends: at offset 100 a left
        /// click goes to max(0, -244) = 0.
        /// </summary>
        private void DetScrollLeft_Click(object sender, RoutedEventArgs e)
            => DetScroll.ScrollToHorizontalOffset(Math.Max(0, DetScroll.HorizontalOffset - 344));

        private void DetScrollRight_Click(object sender, RoutedEventArgs e)
            => DetScroll.ScrollToHorizontalOffset(Math.Min(DetScroll.ScrollableWidth, DetScroll.HorizontalOffset + 344));

        /// <summary>包内图片名只取文件名部分，落在临时目录下；取不到时用默认名。</summary>
        private static string ImageFileName(string? name, string fallback)
        {
            // Path.GetFileName drops any folder part of the stored name; "." and ".." are refused
            // because they name folders, and null or blank names also give the fallback.
            var file = Path.GetFileName(name ?? "");
            return string.IsNullOrWhiteSpace(file) || file == "." || file == ".." ? fallback : file;
        }

        /// <summary>
        /// Deletes the view-mode temp folder recursively; any failure is ignored, and the field is
        /// cleared either way so the delete is not tried again.
        /// </summary>
        private void DeleteTempImages()
        {
            if (string.IsNullOrEmpty(_tempImageDir)) return;
            try { Directory.Delete(_tempImageDir, true); } catch { }
            _tempImageDir = "";
        }

        /// <summary>点图片用程序自带的预览查看器（横竖可翻，含打开/另存）。</summary>
        private void DetImage_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's Tag carries the bitmap; its index in DetImages picks the
            // matching extracted file path.
            if ((sender as FrameworkElement)?.Tag is not ImageSource src) return;
            var idx = DetImages.Items.IndexOf(src);
            // An index outside the path list is ignored and the click is left unhandled.
            if (idx < 0 || idx >= _detailImagePaths.Count) return;
            e.Handled = true;
            ImageViewerWindow.Open(this, _detailImagePaths, idx, DetName.Text);
        }

        private void CloseDetail_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Switches between view and edit by swapping the visibility of the two panels and the two
        /// sets of footer buttons. Leaving edit mode drops the edit metadata and deletes the edit
        /// temp folder, so unsaved edits are lost.
        /// </summary>
        private void SetEditMode(bool editing)
        {
            DetViewPanel.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
            DetEditPanel.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
            BtnEditPack.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
            BtnDeletePack.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
            BtnCloseDetail.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
            BtnDeployPack.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
            BtnCancelEdit.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
            BtnSaveEdit.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
            if (!editing) { _editMeta = null; DeleteEditTemp(); }
        }

        /// <summary>
        /// Clears TagPanel and the chip list first, so calling this again does not duplicate chips,
        /// then colors them to match the current EditTags text.
        /// </summary>
        private void InitTagChips()
        {
            TagPanel.Children.Clear();
            _tagChips.Clear();
            foreach (var tag in TagOptions)
            {
                // Content shows the tag and Tag carries the same string, which TagChip_Click and
                // UpdateTagChips read back.
                var chip = new Button
                {
                    Content = tag,
                    Tag = tag,
                    Height = 26,
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(10, 0, 10, 0),
                    FontSize = 12,
                    Cursor = Cursors.Hand,
                    Template = MakeTagChipTemplate()
                };
                chip.Click += TagChip_Click;
                TagPanel.Children.Add(chip);
                _tagChips.Add(chip);
            }
            UpdateTagChips();
        }

        /// <summary>
        /// Builds a button template in code: a rounded Border whose background, border brush and
        /// thickness are template-bound to the button, so the colors UpdateTagChips sets show
        /// through, with the content centered inside.
        /// </summary>
        private static ControlTemplate MakeTagChipTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            border.SetValue(Border.PaddingProperty, new Thickness(10, 3, 10, 3));
            border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Button.BorderThicknessProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }

        /// <summary>
        /// Toggles the clicked tag in the comma-separated EditTags text, comparing
        /// case-insensitively; removal drops every copy, so with "GM, gm, x" clicking GM leaves
        /// "x".
        /// </summary>
        private void TagChip_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not string tag) return;
            var current = SplitTags(EditTags.Text);
            if (current.Contains(tag, StringComparer.OrdinalIgnoreCase))
                current.RemoveAll(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase));
            else
                current.Add(tag);
            // Rejoining with ", " normalizes whatever spacing the user typed.
            EditTags.Text = string.Join(", ", current);
            UpdateTagChips();
        }

        private void EditTags_TextChanged(object sender, TextChangedEventArgs e) => UpdateTagChips();

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones: " a, ,b ," gives ["a", "b"].
        /// Duplicates are kept.
        /// </summary>
        private static List<string> SplitTags(string? text)
            => (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                          .Select(t => t.Trim())
                          .Where(t => t.Length > 0)
                          .ToList();

        /// <summary>
        /// Colors each chip gold when its tag appears in EditTags (case-insensitive) and neutral
        /// otherwise.
        /// </summary>
        private void UpdateTagChips()
        {
            // Text can change before InitTagChips has created any chips; then there is nothing to
            // color.
            if (_tagChips.Count == 0) return;
            var selected = SplitTags(EditTags.Text);
            var goldBg = B("StatusGold");
            var selectedFg = B("SelectedFg");
            var inputBg = B("InputBg");
            var unselectedFg = B("TextHeading");
            foreach (var chip in _tagChips)
            {
                if (chip.Tag is not string tag) continue;
                var on = selected.Contains(tag, StringComparer.OrdinalIgnoreCase);
                chip.Background = on ? goldBg : inputBg;
                chip.Foreground = on ? selectedFg : unselectedFg;
                chip.BorderThickness = new Thickness(1);
                chip.BorderBrush = on ? goldBg : B("BorderColor");
            }
        }

        /// <summary>
        /// 「🛠 重新打包」——直接进入对应包的「版本制作」页面（与官方大厅点 ♻ 一致）。
        /// 该版本已部署（DeployedVersions 里有）就直接带它过去；没部署的话先解包进部署目录，
        /// 部署目录记录也会写进设置，于是它自己也进了「已部署」清单，后面随时可以再打开。
        /// </summary>
        private async void EditRepack_Click(object sender, RoutedEventArgs e)
        {
            // Uses the view model passed to the constructor, otherwise the main window's
            // DataContext; without either the creator window cannot be built.
            var vm = _vm ?? Application.Current?.MainWindow?.DataContext as ObbeLix.Client.ViewModels.MainViewModel;
            if (vm == null)
            {
                DarkDialog.ShowWarning("缺少主窗口上下文，无法打开制作页面。", "无法重新打包");
                return;
            }

            var settings = SettingsHelper.Load();
            // Finds a deployment whose folder still exists and that came from this package,
            // matched by file path or, when the item has one, by pack id; the first match wins.
            var rec = (settings.DeployedVersions ?? new List<DeployedVersionEntry>())
                .FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.DeployPath) && Directory.Exists(d.DeployPath)
                    && (string.Equals(d.ZipFile, _item.FilePath, StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(_item.PackId) && string.Equals(d.PackId, _item.PackId, StringComparison.OrdinalIgnoreCase))));
            string deployDir = rec?.DeployPath ?? "";

            // With no live deployment the user must agree to deploy first; declining, or a deploy
            // that returns "", ends the repack here.
            if (string.IsNullOrWhiteSpace(deployDir))
            {
                if (!DarkDialog.ShowConfirm(
                        $"「{_item.Name}」还没有部署到本机。\n\n重新打包需要先解压部署，才能检测和启动引擎。\n是否现在部署？",
                        "需要先部署"))
                    return;
                deployDir = await DeployCopyAsync(vm);
                if (string.IsNullOrWhiteSpace(deployDir)) return;
                // Settings are reloaded because DeployCopyAsync saves to them; the entry is found
                // by the returned folder so its page id can be passed on.
                rec = (SettingsHelper.Load().DeployedVersions ?? new List<DeployedVersionEntry>())
                    .FirstOrDefault(d => string.Equals(d.DeployPath, deployDir, StringComparison.OrdinalIgnoreCase));
            }

            // 版本包本身的图片/标题/介绍预填成（可继续改的）打包初稿
            VersionMeta? meta = null;
            var images = new List<(string Name, byte[] Data)>();
            // Reading the package info is best effort; if it fails the creator opens with no
            // prefilled metadata or images.
            try
            {
                var info = DorrolixArchive.ReadInfo(_item.FilePath);
                if (info != null) { meta = info.Meta; images = info.Images; }
            }
            catch { }

            // 只能打开一个主界面：先关掉当前库窗口，再把制作窗口切到主界面
            var mainWin = Application.Current?.MainWindow;
            // This window closes first, then the creator is opened at Background priority so it
            // appears after the close is processed; OpenForRepackAsync is started without being
            // awaited.
            Close();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var win = new CreatorWindow(vm.Api, vm);
                // Owner is set only when the main window is visible.
                if (mainWin != null && mainWin.IsVisible) win.Owner = mainWin;
                DialogDimmer.ShowWithDim(win, mainWin);
                win.OpenForRepackAsync(deployDir, rec?.PageId, meta, images);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>把单机包解压到本机部署目录（与库内「部署并游玩」复用同一条复制逻辑），不启动。</summary>
        private async Task<string> DeployCopyAsync(ObbeLix.Client.ViewModels.MainViewModel vm)
        {
            // Deploys this package without launching it and returns the deploy folder, or "" on
            // failure; callers treat "" as abort.
            var settings = SettingsHelper.Load();
            // The drive letter defaults to "D" when settings have none.
            string drive = settings.DeployDrive ?? "D";
            string id = GameLibraryPanel.LocalDeployId(_item.FilePath, _item.PackId);
            // When no id can be derived from the file path and pack id, a new pack id names the
            // folder.
            if (string.IsNullOrWhiteSpace(id)) id = DorrolixPackager.NewPackId();
            // An existing deployment of the same package is reused instead of extracting again;
            // Updated is still set so the library refreshes.
            var existing = DeployIdentity.FindExisting(settings.DeployedVersions, id, _item.PackId, _item.FilePath);
            if (existing != null)
            {
                Updated = true;
                return existing.DeployPath;
            }

            // The target folder is built from the drive letter and id. For example, drive "D" and
            // id "abc" give "D:\DORROLIX\DORROLIX_abc".
            string deployDir = Path.Combine(drive + ":\\DORROLIX", "DORROLIX_" + id);
            try
            {
                // 解密、解压、接回资源段，再把配置里打包时的根路径改到部署目录
                var error = await Task.Run(() => DorrolixDeployer.ExtractAndFix(_item.FilePath, deployDir));
                if (error != null)
                {
                    DarkDialog.ShowWarning("部署失败：" + error, "无法重新打包");
                    return "";
                }
                settings.DeployedVersions ??= new List<DeployedVersionEntry>();
                // Any older entry with the same page id is removed before the new one is added,
                // keeping one entry per id.
                settings.DeployedVersions.RemoveAll(d => string.Equals(d.PageId, id, StringComparison.OrdinalIgnoreCase));
                // DeployedAt uses "yyyy-MM-dd HH:mm", whose string order matches time order;
                // ResolvePackServerRoot sorts on it.
                settings.DeployedVersions.Add(new DeployedVersionEntry
                {
                    PageId = id,
                    Name = _item.Name,
                    Engine = _item.Engine,
                    Style = _item.Style,
                    DeployPath = deployDir,
                    SizeMb = _item.SizeMb,
                    ZipFile = _item.FilePath,
                    PackId = _item.PackId,
                    DeployedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                });
                // The id is taken off the hidden list so the new deployment shows, and it becomes
                // the last started page before settings are saved.
                settings.HiddenDeployIds?.RemoveAll(h => string.Equals(h, id, StringComparison.OrdinalIgnoreCase));
                settings.LastStartPageId = id;
                SettingsHelper.Save();
                Updated = true;
                return deployDir;
            }
            catch (Exception ex)
            {
                DarkDialog.ShowWarning("部署失败：" + ex.Message, "无法重新打包");
                return "";
            }
        }

        /// <summary>进入编辑模式：把当前包的元数据与图片载入编辑面板。</summary>
        private void EditDetail_Click(object sender, RoutedEventArgs e)
        {
            // Metadata is reread from the package so edits start from what is stored; if reading
            // fails a blank VersionMeta is used and each field falls back to the library item.
            VersionMeta? fresh = null;
            try { fresh = DorrolixArchive.ReadInfo(_item.FilePath)?.Meta; } catch { }
            _editMeta = fresh ?? new VersionMeta();
            var m = _editMeta;

            EditName.Text = !string.IsNullOrWhiteSpace(m.Name) ? m.Name : _item.Name;
            CmbEditEngine.ItemsSource = CategoryCatalog.CreatorEngines;
            CmbEditStyle.ItemsSource = CategoryCatalog.Styles;
            // With no stored engine, the item's engine is selected only if CategoryCatalog.Engines
            // contains it, otherwise the catch-all entry.
            CmbEditEngine.SelectedItem = !string.IsNullOrWhiteSpace(m.Engine) ? m.Engine
                : (CategoryCatalog.Engines.Contains(_item.Engine) ? _item.Engine : "其他");
            // A style outside the catalog leaves no style selected.
            CmbEditStyle.SelectedItem = !string.IsNullOrWhiteSpace(m.Style) ? m.Style
                : (CategoryCatalog.Styles.Contains(_item.Style) ? _item.Style : null);
            // 引擎要和包里文件匹配才能跑，单机包本身的引擎不该乱改
            CmbEditEngine.IsEnabled = false;
            CmbEditEngine.ToolTip = "引擎由版本包自身决定，不能在此修改（如需更换请重新打包或走引擎库流程）";
            // Stored tags win when there are any; otherwise the library item's tags are shown.
            EditTags.Text = string.Join(", ", m.Tags?.Count > 0 ? m.Tags : _item.Tags);
            EditDesc.Text = !string.IsNullOrWhiteSpace(m.Description) ? m.Description : _item.Description;

            // Any previous edit folder is deleted before a new one is made, so entering edit mode
            // again starts clean.
            DeleteEditTemp();
            _editTempDir = Path.Combine(Path.GetTempPath(), "dorrolix-library-edit", Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(_editTempDir);
            _editImages.Clear();
            var i = 0;
            foreach (var (name, data) in _item.EnsureImages())
            {
                try
                {
                    // The fallback name uses the loop counter, so an unnamed third image becomes
                    // "img_2.png"; i also counts images that fail to write. The first image
                    // written becomes the cover.
                    var p = Path.Combine(_editTempDir, ImageFileName(name, $"img_{i}.png"));
                    File.WriteAllBytes(p, data);
                    _editImages.Add(new EditImage { Path = p, IsFirst = _editImages.Count == 0 });
                }
                catch { }
                i++;
            }
            RefreshEditImages();
            SetEditMode(true);
        }

        /// <summary>
        /// Rebuilds the edit list with freshly loaded thumbnails and rebinds it; EditImage raises
        /// no change notifications, so a rebuilt list is how new order, cover flags and removals
        /// reach the screen.
        /// </summary>
        private void RefreshEditImages()
        {
            var list = new List<EditImage>();
            foreach (var ei in _editImages)
            {
                ImageSource? src = null;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(ei.Path);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelHeight = 200;
                    bmp.EndInit();
                    bmp.Freeze();
                    src = bmp;
                }
                catch
                {
                    try
                    {
                        var bytes = File.ReadAllBytes(ei.Path);
                        var bmp = new BitmapImage();
                        bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.DecodePixelHeight = 200;
                        bmp.StreamSource = new MemoryStream(bytes);
                        bmp.EndInit(); bmp.Freeze();
                        src = bmp;
                    }
                    catch { }
                }
                list.Add(new EditImage { Path = ei.Path, Source = src, IsFirst = ei.IsFirst });
            }
            EditImageList.ItemsSource = list;
            _editImages.Clear();
            _editImages.AddRange(list);
            LblImageCount.Text = $"{_editImages.Count} 张";
        }

        /// <summary>图片列表横向滚动到最右端（新截图加在最右侧，需自动滚动看到）。</summary>
        private void ScrollEditImagesToEnd()
        {
            // Runs at Loaded priority so newly added items are laid out, then walks up the visual
            // tree from the list to the nearest ScrollViewer and scrolls it fully right.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    DependencyObject? d = EditImageList;
                    while (d != null && d is not ScrollViewer)
                        d = System.Windows.Media.VisualTreeHelper.GetParent(d);
                    (d as ScrollViewer)?.ScrollToRightEnd();
                    EditImageList.BringIntoView();
                }
                catch { }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Copies a picked file into the edit folder under a time-stamped name: "a.png" at
        /// 14:03:05.123 becomes "140305123_a.png", so two files with the same name are both kept.
        /// Without an edit folder nothing happens, and the caller must call RefreshEditImages to
        /// show the result.
        /// </summary>
        private void AddEditImageFromPath(string path)
        {
            if (string.IsNullOrEmpty(_editTempDir)) return;
            try
            {
                var p = Path.Combine(_editTempDir, $"{DateTime.Now:HHmmssfff}_{Path.GetFileName(path)}");
                File.Copy(path, p, true);
                // The new image becomes the cover only when the list was empty.
                _editImages.Add(new EditImage { Path = p, IsFirst = _editImages.Count == 0 });
            }
            catch (Exception ex) { DarkDialog.ShowWarning("添加图片失败：" + ex.Message); }
        }

        private void AddEditImage_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_editTempDir)) return;
            var dlg = new OpenFileDialog
            {
                Title = "选择图片",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
                Multiselect = true
            };
            if (dlg.ShowDialog() != true) return;
            // Each selected file is copied in turn, then the list is refreshed once.
            foreach (var path in dlg.FileNames) AddEditImageFromPath(path);
            RefreshEditImages();
        }

        private void ClearImages_Click(object sender, RoutedEventArgs e)
        {
            // With the list empty, the next image added becomes the cover.
            _editImages.Clear();
            RefreshEditImages();
        }

        /// <summary>
        /// 区域截图——先弹出专用的区域截图遮罩，拖选一个区域后再截。
        /// </summary>
        private async void CaptureRegion_Click(object sender, RoutedEventArgs e)
        {
            if (_capturingShot) return;
            if (string.IsNullOrEmpty(_editTempDir))
            {
                DarkDialog.ShowWarning("请先进入编辑模式再截图。");
                return;
            }
            // The flag and disabled button are reset in the finally block, whatever the outcome.
            _capturingShot = true;
            BtnCaptureRegion.IsEnabled = false;
            try
            {
                LblShotStatus.Text = "拖动鼠标框选截图区域（右键/Esc 取消）";
                BtnCaptureRegion.Content = "✂ 框选中…";

                var main = Application.Current?.MainWindow;
                var prevMainState = main?.WindowState ?? WindowState.Normal;
                var prevHostState = WindowState;
                // Both the main window and this one are minimized so they stay out of the shot;
                // the 250 ms pause lets the minimize finish before the overlay opens.
                if (main != null) main.WindowState = WindowState.Minimized;
                WindowState = WindowState.Minimized;
                await Task.Delay(250);

                var overlay = new RegionCaptureOverlay();
                // ShowDialog blocks until the user finishes or cancels; the finally block restores
                // the windows even if the overlay throws.
                try { overlay.ShowDialog(); }
                finally
                {
                    if (main != null) main.WindowState = prevMainState;
                    await Task.Delay(150);
                    // The main window returns to its earlier state, while this window is brought
                    // back to Normal even if it was minimized before, and toggling Topmost brings
                    // it to the front without pinning it there.
                    WindowState = prevHostState == WindowState.Minimized
                        ? WindowState.Normal
                        : prevHostState;
                    Show();
                    Topmost = true;
                    Activate();
                    Topmost = false;
                }

                // SavedPath is empty, or names no file, when the capture was cancelled.
                var path = overlay.SavedPath;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    LblShotStatus.Text = "已取消截图";
                    return;
                }

                // Success is judged by the count growing, because AddEditImageFromPath reports its
                // own errors and returns nothing.
                var beforeCount = _editImages.Count;
                AddEditImageFromPath(path);
                RefreshEditImages();
                ScrollEditImagesToEnd();
                if (_editImages.Count > beforeCount)
                {
                    LblShotStatus.Text = $"✅ 已添加截图（共 {_editImages.Count} 张）";
                    DarkDialog.ShowInfo($"截图已加入预览图片（共 {_editImages.Count} 张）。\n\n点缩略图上的 ★ 可设为封面。", "截图已添加");
                }
                else
                {
                    LblShotStatus.Text = "❌ 截图未能加入列表";
                    DarkDialog.ShowWarning("截图已保存，但未能加入预览图片列表。", "截图未加入");
                }
            }
            catch (Exception ex)
            {
                LblShotStatus.Text = "❌ 截图失败: " + ex.Message;
                DarkDialog.ShowWarning("区域截图失败：" + ex.Message, "截图失败");
            }
            finally
            {
                BtnCaptureRegion.Content = "✂ 区域截图";
                BtnCaptureRegion.IsEnabled = true;
                _capturingShot = false;
            }
        }

        /// <summary>
        /// Only the constructor's view model is used here, with no main-window fallback.
        /// </summary>
        private void LaunchGameForShot_Click(object sender, RoutedEventArgs e)
        {
            // 与引擎服务端管理页一致：预览图截图时直接登录当前引擎的游戏客户端（不是 GM 工具）。
            if (_vm == null)
            {
                DarkDialog.ShowWarning("无法启动游戏：缺少主窗口上下文。");
                return;
            }

            // The package must be deployed and its engine running under that folder before a test
            // login is offered.
            var serverRoot = ResolvePackServerRoot();
            if (string.IsNullOrWhiteSpace(serverRoot))
            {
                DarkDialog.ShowWarning(
                    "该版本包尚未部署，无法登录游戏。\n\n请先点「部署并游玩」完成部署并启动引擎，再回来截图。",
                    "版本未部署");
                return;
            }

            if (!ServerController.IsEngineRunningUnder(serverRoot))
            {
                DarkDialog.ShowWarning(
                    "该版本的引擎尚未运行：\n" + serverRoot + "\n\n请先到「游戏部署」启动引擎后再登录游戏截图。",
                    "引擎未运行");
                return;
            }

            // configDir points the connect dialog at this package's server instead of the
            // one currently selected.
            var dialog = new GameConnectWindow(_vm, isTestLogin: true, configDir: serverRoot)
            {
                Owner = this
            };
            // The connect dialog is shown modally over this window with a dimmed backdrop.
            DialogDimmer.ShowDimmed(dialog, this);
        }

        /// <summary>
        /// 解析当前版本包对应的部署服务端目录（与引擎服务端详情页选中条目一致）：
        /// 已部署记录里必须「真的部署了这个包」，不能因为进度档和 GameID 碰巧相同就串到别的包（截图串服、串封面）。
        /// </summary>
        private string ResolvePackServerRoot()
        {
            // Among deployments whose folder exists and that match this package by pack id (when
            // it has one) or file path, the newest by DeployedAt wins; the ordinal string sort is
            // chronological for the stamps DeployCopyAsync writes.
            var settings = SettingsHelper.Load();
            var versions = settings.DeployedVersions ?? new List<DeployedVersionEntry>();

            var rec = versions
                .Where(d => !string.IsNullOrWhiteSpace(d.DeployPath) && Directory.Exists(d.DeployPath))
                .Where(d => (!string.IsNullOrWhiteSpace(_item.PackId)
                                && string.Equals(d.PackId, _item.PackId, StringComparison.OrdinalIgnoreCase))
                            || string.Equals(d.ZipFile, _item.FilePath, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.DeployedAt, StringComparer.Ordinal)
                .FirstOrDefault();

            if (rec == null) return "";

            // When no server root is found inside the deploy folder, the deploy folder itself is
            // returned.
            var root = ServerController.FindServerRoot(rec.DeployPath);
            if (!string.IsNullOrWhiteSpace(root)) return root;
            return rec.DeployPath;
        }

        /// <summary>
        /// Removes every entry with the clicked path; if the cover was among them, the first
        /// remaining image becomes the cover.
        /// </summary>
        private void RemoveEditImage_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not EditImage ei) return;
            _editImages.RemoveAll(x => x.Path == ei.Path);
            if (_editImages.Count > 0 && !_editImages.Any(x => x.IsFirst))
                _editImages[0].IsFirst = true;
            RefreshEditImages();
        }

        /// <summary>
        /// Marks only the clicked image as cover and moves it to the front: [A, B, C] with C chosen
        /// becomes [C, A, B].
        /// </summary>
        private void SetEditCover_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not EditImage ei) return;
            foreach (var x in _editImages) x.IsFirst = false;
            ei.IsFirst = true;
            // 封面排到所有预览图的最前面（左上角），其余依次往后排
            var fromIdx = _editImages.FindIndex(x => x.Path == ei.Path);
            if (fromIdx > 0) { var f = _editImages[fromIdx]; _editImages.RemoveAt(fromIdx); _editImages.Insert(0, f); }
            RefreshEditImages();
        }

        /// <summary>
        /// One row of the edit list: Path is the temp file, Source the thumbnail or null, IsFirst
        /// the cover flag; FirstTagVisibility is computed from IsFirst whenever it is read.
        /// </summary>
        public sealed class EditImage
        {
            public string Path { get; set; } = "";
            public ImageSource? Source { get; set; }
            public bool IsFirst { get; set; }
            public Visibility FirstTagVisibility => IsFirst ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CancelEdit_Click(object sender, RoutedEventArgs e) => SetEditMode(false);

        /// <summary>
        /// Validates the name, completes the metadata from the edit fields and writes it, with the
        /// current images, back into the package.
        /// </summary>
        private async void SaveEdit_Click(object sender, RoutedEventArgs e)
        {
            var name = EditName.Text?.Trim() ?? "";
            if (name.Length == 0) { DarkDialog.ShowWarning("版本名称不能为空。"); return; }

            var meta = _editMeta ?? new VersionMeta();
            meta.Name = name;
            // The package's own engine is kept; the disabled combo only fills it when it is blank.
            if (string.IsNullOrWhiteSpace(meta.Engine))
                meta.Engine = CmbEditEngine.SelectedItem?.ToString() ?? "";
            meta.Style = CmbEditStyle.SelectedItem?.ToString() ?? "";
            // Splits with TrimEntries, so " a , b" gives ["a", "b"].
            meta.Tags = (EditTags.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            meta.Description = EditDesc.Text ?? "";
            // PackedAt is refreshed on every save, and an existing pack id is kept while a missing
            // one is newly assigned.
            meta.PackedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (string.IsNullOrWhiteSpace(meta.PackId)) meta.PackId = DorrolixPackager.NewPackId();

            var images = new List<(string Name, byte[] Data)>();
            // Images are read in edit order, cover first, each named after its temp file including
            // any time prefix; missing or unreadable files are skipped.
            foreach (var ei in _editImages)
            {
                try { if (File.Exists(ei.Path)) images.Add((Path.GetFileName(ei.Path), await File.ReadAllBytesAsync(ei.Path))); }
                catch { }
            }

            BtnSaveEdit.IsEnabled = false; BtnSaveEdit.Content = "保存中…";
            try
            {
                // The rewrite runs on a worker thread; a false result warns and stays in edit mode
                // with edits intact.
                var ok = await Task.Run(() => DorrolixArchive.Rewrite(_item.FilePath, meta, images));
                if (!ok) { DarkDialog.ShowWarning("保存失败：无法写入包信息。"); return; }
                Updated = true;
                // Leaving edit mode deletes the edit folder, which is fine because the image bytes
                // were already read into memory above.
                SetEditMode(false);
                ReloadFromPack();
                DarkDialog.ShowInfo("✅ 已保存版本信息与预览图。\n\n（重写的是包尾的元数据段，服务端文件没有改动；\n如需连服务端文件一起重做，用「🛠 重新打包」。）");
            }
            catch (Exception ex) { DarkDialog.ShowWarning("保存失败：" + ex.Message); }
            finally { BtnSaveEdit.IsEnabled = true; BtnSaveEdit.Content = "💾 保存信息"; MemoryTrim.Run(); }
        }

        /// <summary>重写元数据后，重新读包刷新查看模式的各字段与图片。</summary>
        private void ReloadFromPack()
        {
            try
            {
                var info = DorrolixArchive.ReadInfo(_item.FilePath);
                if (info == null) return;
                var m = info.Meta;
                DetName.Text = string.IsNullOrWhiteSpace(m.Name) ? _item.Name : m.Name;
                DetEngine.Text = string.IsNullOrWhiteSpace(m.Engine) ? "—" : m.Engine;
                DetStyle.Text = string.IsNullOrWhiteSpace(m.Style) ? "—" : m.Style;
                DetClient.Text = string.IsNullOrWhiteSpace(m.ClientVersion) ? "—" : m.ClientVersion;
                // The pack id is shown with a "#" prefix.
                DetPackId.Text = string.IsNullOrWhiteSpace(m.PackId) ? "—（旧包未记录）" : "#" + m.PackId;
                DetDesc.Text = string.IsNullOrWhiteSpace(m.Description) ? "（该包没有内嵌介绍）" : m.Description;
                DetTags.Text = m.Tags.Count > 0 ? string.Join("  ", m.Tags.Select(t => "#" + t)) : "";
                DetTagPanel.Visibility = m.Tags.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                DetHeaderMeta.Text = DetEngine.Text + " · " + DetSize.Text;

                // 图片
                DetImages.ItemsSource = null;
                _detailImagePaths.Clear();
                DeleteTempImages();
                DetImagePanel.Visibility = info.Images.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (info.Images.Count == 0) return;
                // Uses the same temp folder scheme and thumbnail decoding as LoadDetailImages.
                _tempImageDir = Path.Combine(Path.GetTempPath(), "dorrolix-library", Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(_tempImageDir);
                var sources = new List<ImageSource>();
                foreach (var (name, bytes) in info.Images)
                {
                    try
                    {
                        var path = Path.Combine(_tempImageDir, ImageFileName(name, "img.png"));
                        File.WriteAllBytes(path, bytes);
                        _detailImagePaths.Add(path);
                        var bmp = new BitmapImage();
                        bmp.BeginInit(); bmp.UriSource = new Uri(path); bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.DecodePixelHeight = 224; bmp.EndInit(); bmp.Freeze();
                        sources.Add(bmp);
                    }
                    catch { }
                }
                DetImages.ItemsSource = sources;
            }
            catch { }
        }

        /// <summary>
        /// Deletes the edit temp folder recursively, ignoring failures, and clears the field so
        /// later calls do nothing.
        /// </summary>
        private void DeleteEditTemp()
        {
            if (string.IsNullOrEmpty(_editTempDir)) return;
            try { Directory.Delete(_editTempDir, true); } catch { }
            _editTempDir = "";
        }

        /// <summary>
        /// Only raises the flag and closes; the opener performs the deployment.
        /// </summary>
        private void DeployAndPlay_Click(object sender, RoutedEventArgs e)
        {
            DeployRequested = true;
            Close();
        }

        private void DeletePack_Click(object sender, RoutedEventArgs e)
        {
            // Counts deployments made from this exact file whose folders still exist, so the
            // prompt can warn that those folders stay; only the package file itself is deleted.
            var deployed = (SettingsHelper.Load().DeployedVersions ?? new List<DeployedVersionEntry>())
                .Where(d => !string.IsNullOrWhiteSpace(d.ZipFile)
                    && string.Equals(d.ZipFile, _item.FilePath, StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(d.DeployPath))
                .ToList();
            var extra = deployed.Count > 0
                ? $"\n\n注意：该版本已部署到 {deployed.Count} 个目录，删除压缩包不会删除这些目录。"
                : "";

            if (!DarkDialog.ShowConfirm(
                    $"确定从游戏仓删除「{_item.Name}」吗？\n\n{_item.FilePath}{extra}",
                    "删除单机包"))
                return;

            // If deletion fails the window stays open and Deleted stays false.
            try { File.Delete(_item.FilePath); }
            catch (Exception ex)
            {
                DarkDialog.ShowWarning("删除失败：" + ex.Message);
                return;
            }
            Deleted = true;
            Close();
        }
    }
}
