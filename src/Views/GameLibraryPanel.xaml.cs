/*
 * Lists local .ggmz packs found in several folders, filters them by engine and search text, and
 * hands a chosen pack to the deploy page. A scan builds CacheEntry records on a background thread.
 * It reuses an earlier record when a file's full path, UTC write time and length all match, and
 * saves the result as JSON plus PNG thumbnails under local application data. BuildItems turns the
 * cache into LibraryItem cards, and RenderItems stores them in _all, rebuilds the engine buttons,
 * applies the filter and starts cover loading, in that order. _scanRunning and _scanPending let
 * only one scan loop run, and requests made during a scan are folded into one extra pass.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.ViewModels;
using Microsoft.Win32;

namespace ObbeLix.Client.Views;

/// <summary>游戏仓：单机包管理面板。
/// 扫描游戏仓打包目录与部署根目录下的 .ggmz 包，选中即可开玩。</summary>
public partial class GameLibraryPanel : UserControl
{
    /// <summary>
    /// Card model bound by the grid and the detail window. Apart from IsDeployed and Cover,
    /// everything is set once in BuildItems, and only Cover raises PropertyChanged.
    /// </summary>
    public sealed class LibraryItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string FilePath { get; init; } = "";
        public string PackId { get; init; } = "";
        public string Name { get; init; } = "";
        public string FileLabel { get; init; } = "";
        public string Engine { get; init; } = "";
        public string Style { get; init; } = "";
        public string ClientVersion { get; init; } = "";
        public string Description { get; init; } = "";
        public List<string> Tags { get; init; } = new();
        public List<string> Commands { get; init; } = new();
        /// <summary>
        /// BuildItems leaves this list empty, so EnsureImages falls through to reading the pack
        /// file when images are needed.
        /// </summary>
        public List<(string Name, byte[] Bytes)> Images { get; init; } = new();
        private List<(string Name, byte[] Bytes)>? _loadedImages;
        /// <summary>图片按需读取:缓存项本身不带图片,
        /// 需要时才从 .ggmz 把图片读进来,避免整段常驻内存。</summary>
        public List<(string Name, byte[] Bytes)> EnsureImages()
        {
            // After one successful read, later calls return the stored list without touching the
            // disk again.
            if (_loadedImages != null) return _loadedImages;
            // Preset images win, and with no file path there is nothing to read, so the possibly
            // empty Images list is returned.
            if (Images.Count > 0 || string.IsNullOrWhiteSpace(FilePath)) return Images;
            try
            {
                var imgs = DorrolixArchive.ReadInfo(FilePath)?.Images;
                // Only a non-empty result is kept. An empty or failed read leaves _loadedImages
                // null, so the next call tries the file again.
                if (imgs is { Count: > 0 }) _loadedImages = imgs;
            }
            catch { }
            // A read that threw is swallowed here, and the caller gets the empty Images list
            // instead.
            return _loadedImages ?? Images;
        }
        public long SizeMb { get; init; }
        public DateTime PackedAt { get; init; }
        public bool IsDeployed { get; set; }

        /// <summary>
        /// For example, Engine "X" with a blank Style gives "X", and with Style "Y" gives "X · Y".
        /// </summary>
        public string EngineStyleLabel => string.IsNullOrWhiteSpace(Style) ? Engine : $"{Engine} · {Style}";
        /// <summary>
        /// SizeMb is whole megabytes, so 1536 shows as "1.5 GB" and 1023 as "1023 MB".
        /// </summary>
        public string SizeText => SizeMb >= 1024 ? $"{SizeMb / 1024.0:F1} GB" : $"{SizeMb} MB";
        public string TimeText => PackedAt == default ? "" : PackedAt.ToString("yyyy-MM-dd HH:mm");
        public string PackIdText => string.IsNullOrWhiteSpace(PackId) ? "" : $"#{PackId}";

        /// <summary>卡片"标识 · 时间"展示用;无 PackId 时只显示时间。</summary>
        public string MetaLine => PackIdText.Length > 0 ? $"{PackIdText} · {TimeText}" : TimeText;

        /// <summary>
        /// Mirrors IsDeployed for the badge binding. Neither property raises a change event.
        /// </summary>
        public bool DeployedBadge => IsDeployed;

        public System.Windows.Media.Imaging.BitmapImage? Cover
        {
            get => _cover;
            // HasCover is derived from _cover, so both names are raised whenever a cover arrives
            // from LoadCovers.
            set { _cover = value; PropertyChanged?.Invoke(this, new(nameof(Cover))); PropertyChanged?.Invoke(this, new(nameof(HasCover))); }
        }
        private System.Windows.Media.Imaging.BitmapImage? _cover;
        public bool HasCover => _cover != null;

        /// <summary>缩略图文件名(相对缩略图缓存目录)。空表示无封面。</summary>
        public string ThumbFile { get; init; } = "";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// _items holds the filtered cards the grid shows, while _all keeps every card from the last
    /// render for filtering and statistics.
    /// </summary>
    private readonly ObservableCollection<LibraryItem> _items = new();
    private readonly List<LibraryItem> _all = new();
    /// <summary>
    /// This first entry of the engine button list turns engine filtering off in ApplyFilter.
    /// </summary>
    private string _engineFilter = "全部";
    private string _search = "";

    public GameLibraryPanel()
    {
        InitializeComponent();
        // A new DataContext shows the cached list. Refresh falls back to a scan only when no cache
        // is available.
        DataContextChanged += (_, _) => Refresh();
        // 切入游戏仓时自动刷新
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) Refresh(); };
    }

    /// <summary>
    /// Null when the DataContext is not a MainViewModel. Deploy and ImportVersion_Click then do
    /// nothing.
    /// </summary>
    private MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>游戏仓打包目录(成品 .ggmz 的保存位置)。</summary>
    private static string LibraryDir => DorrolixPackager.NewPackDir;

    /// <summary>
    /// Shows the pack folder, which is the same value as NewPackDir and not the GameLibraryDir
    /// setting.
    /// </summary>
    private void UpdateLibraryDirText() => TxtLibraryDir.Text = LibraryDir;

    /// <summary>打开设置中心。</summary>
    private void LibrarySettings_Click(object sender, RoutedEventArgs e)
    {
        UpdateLibraryDirText();
        // Statistics come from _all, the list as last rendered, and no new scan is made here.
        var totalMb = _all.Sum(i => i.SizeMb);
        TxtSettingsStats.Text = $"共 {_all.Count} 个版本，" +
                                $"占用 {(totalMb >= 1024 ? $"{totalMb / 1024.0:F1} GB" : $"{totalMb} MB")}";
        SettingsOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>关闭设置中心。</summary>
    private void CloseSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>点击背景区域关闭设置中心（点击卡片内部不会触发）。</summary>
    private void SettingsBackground_Click(object sender, MouseButtonEventArgs e)
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>阻止点击设置卡片时冒泡到背景触发关闭。</summary>
    private void SettingsCard_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>重新扫描游戏仓。</summary>
    private void Rescan_Click(object sender, RoutedEventArgs e)
    {
        // The scan is not awaited, so the overlay opened next is filled from _all as it stood
        // before this scan finishes.
        _ = ScanAsync();
        LibrarySettings_Click(sender, e);
    }

    /// <summary>在资源管理器中打开当前游戏仓目录。</summary>
    private void OpenLibraryDir_Click(object sender, RoutedEventArgs e)
    {
        var dir = LibraryDir;
        try
        {
            // Creating the folder first means Explorer opens an existing path. The quotes keep
            // paths with spaces intact.
            Directory.CreateDirectory(dir);
            Process.Start("explorer.exe", $"\"{dir}\"");
        }
        catch (Exception ex)
        {
            DarkDialog.ShowWarning($"无法打开目录：{ex.Message}");
        }
    }

    /// <summary>更改游戏仓目录，保存到设置中。</summary>
    private void ChangeLibraryDir_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择游戏仓目录",
        };
        // A bad initial folder is ignored so the dialog still opens.
        try { dialog.InitialDirectory = LibraryDir; } catch { }
        if (dialog.ShowDialog() != true) return;
        var selected = dialog.FolderName;
        if (string.IsNullOrWhiteSpace(selected)) return;
        try
        {
            Directory.CreateDirectory(selected);
            var s = SettingsHelper.Load();
            // ScanAsync picks up this folder through GameLibraryDir as an extra scan location.
            s.GameLibraryDir = selected;
            SettingsHelper.Save();
        }
        catch (Exception ex)
        {
            DarkDialog.ShowWarning($"设置仓库目录失败：{ex.Message}");
            return;
        }
        UpdateLibraryDirText();
        // Rescanning right away lists packs already sitting in the newly chosen folder.
        _ = ScanAsync();
    }

    // ── 本地缓存 ──────────────────────────────────────────────

    private static string CacheDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORROLIX");
    /// <summary>
    /// The JSON list of CacheEntry records lives here, and thumbnails go to the sibling folder
    /// below.
    /// </summary>
    private static string CachePath => Path.Combine(CacheDir, "library-cache.json");
    private static string ThumbDir => Path.Combine(CacheDir, "library-thumbs");
    /// <summary>
    /// Keyed by full file path and compared without case, the same way ScanDirs builds its
    /// dictionary, so lookups agree.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set after a successful disk load or any finished scan. It stays false when the cache file is
    /// missing or unreadable, which makes ShowCachedAsync scan.
    /// </summary>
    private bool _cacheLoaded;

    /// <summary>
    /// One JSON record per pack. MTimeTicks (UTC ticks) and Length together decide whether ScanDirs
    /// may reuse it instead of reopening the pack.
    /// </summary>
    private sealed class CacheEntry
    {
        public string Path { get; set; } = "";
        public long MTimeTicks { get; set; }
        public long Length { get; set; }
        public string PackId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Engine { get; set; } = "";
        public string Style { get; set; } = "";
        public string ClientVersion { get; set; } = "";
        public string Description { get; set; } = "";
        public List<string> Tags { get; set; } = new();
        public List<string> Commands { get; set; } = new();
        public string ThumbFile { get; set; } = "";
    }

    /// <summary>从磁盘读取缓存。</summary>
    private async Task LoadCacheAsync()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                var json = await File.ReadAllTextAsync(CachePath);
                var entries = JsonSerializer.Deserialize<List<CacheEntry>>(json);
                if (entries != null)
                {
                    // The in-memory cache is replaced only after deserialisation succeeds, so a
                    // corrupt file leaves it untouched.
                    _cache.Clear();
                    foreach (var e in entries)
                        if (!string.IsNullOrWhiteSpace(e.Path)) _cache[e.Path] = e;
                    _cacheLoaded = true;
                }
            }
        }
        catch { }
    }

    /// <summary>将当前缓存写入磁盘。</summary>
    private async Task SaveCacheAsync()
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            // Sorting by path keeps the saved file in a stable order from one save to the next.
            var list = _cache.Values.OrderBy(e => e.Path).ToList();
            var json = JsonSerializer.Serialize(list);
            await File.WriteAllTextAsync(CachePath, json);
        }
        catch { }
    }

    // ── 刷新 ──────────────────────────────────────────────

    /// <summary>生命周期刷新:有缓存就即刻显示;无缓存才扫描。</summary>
    private void Refresh() => _ = ShowCachedAsync();

    /// <summary>
    /// Unlike Refresh, this always rescans the folders, so added or removed files show up.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = ScanAsync();

    private async Task ShowCachedAsync()
    {
        if (!_cacheLoaded) await LoadCacheAsync();
        // The cached view is shown as stored, without checking that the files still exist. An
        // empty loaded cache with nothing rendered leads to a full scan.
        if (_cacheLoaded && (_cache.Count > 0 || _all.Count > 0))
        {
            // 即刻显示(内存/磁盘缓存)
            RenderItems(BuildItems(DeployedZipPaths()));
            return;
        }
        await ScanAsync();
    }

    // ── 核心扫描逻辑 ──────────────────────────────────────────

    private bool _scanRunning;
    private bool _scanPending;

    private async Task ScanAsync()
    {
        // A call made during a scan only marks a rerun and returns at once. Continuations resume
        // on the dispatcher, so these flags are only touched on the UI thread.
        if (_scanRunning) { _scanPending = true; return; }
        _scanRunning = true;
        try
        {
            do
            {
                // Cleared at the start of each pass, so any number of requests that arrive during
                // this pass cause exactly one more pass.
                _scanPending = false;
                // 确保缓存已加载
                if (!_cacheLoaded) await LoadCacheAsync();

                var s = SettingsHelper.Load();
                // LibraryDir and NewPackDir are the same folder here. ScanDirs removes the
                // duplicate.
                var dirs = new List<string> { LibraryDir, DorrolixPackager.NewPackDir };
                // With no drive set, the deploy root is "D:\DORROLIX"; a drive "E" gives "E:\DORROLIX".
                var deployPath = (s.DeployDrive ?? "D") + ":\\DORROLIX";
                // The deploy root is scanned only if it already exists.
                if (Directory.Exists(deployPath)) dirs.Add(deployPath);
                if (!string.IsNullOrWhiteSpace(s.ImportLocalWorkDir))
                    dirs.Add(Path.Combine(s.ImportLocalWorkDir, "_packed"));   // 创作者本地仓
                if (!string.IsNullOrWhiteSpace(s.GameLibraryDir)) dirs.Add(s.GameLibraryDir!);   // 用户指定游戏仓

                // 后台扫描 + 缓存合并
                var cacheSnapshot = new Dictionary<string, CacheEntry>(_cache, StringComparer.OrdinalIgnoreCase);
                var (newCache, cacheChanged) = await Task.Run(() => ScanDirs(dirs, cacheSnapshot));

                // 回到UI线程更新
                _cache.Clear();
                foreach (var kv in newCache) _cache[kv.Key] = kv.Value;
                _cacheLoaded = true;

                // Disk writes happen only when a pack was reread or the set of paths changed.
                if (cacheChanged) await SaveCacheAsync();

                UpdateLibraryDirText();
                // Deployed paths are read again on every render, so badges follow the current
                // settings.
                RenderItems(BuildItems(DeployedZipPaths()));
            } while (_scanPending);
        }
        finally { _scanRunning = false; }
    }

    /// <summary>后台执行：扫描多个目录下的 .ggmz 文件，利用缓存跳过未改动的文件。</summary>
    private static (Dictionary<string, CacheEntry> newCache, bool changed) ScanDirs(
        List<string> dirs, Dictionary<string, CacheEntry> previous)
    {
        // Catches the same file reached through folder strings that differ in form, after they are
        // resolved to full paths.
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var newCache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var dir in dirs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(dir)) continue;
            IEnumerable<string> files;
            // Only the top level of each folder is searched. A folder that cannot be listed is
            // skipped.
            try { files = Directory.GetFiles(dir, "*.ggmz", SearchOption.TopDirectoryOnly); }
            catch { continue; }
            foreach (var file in files)
            {
                string full;
                DateTime mtime;
                long length;
                try
                {
                    full = Path.GetFullPath(file);
                    if (!unique.Add(full)) continue;
                    var fi = new FileInfo(full);
                    mtime = fi.LastWriteTimeUtc;
                    length = fi.Length;
                }
                catch { continue; }

                // 缓存命中：文件未改动则直接复用旧结果
                if (previous.TryGetValue(full, out var cached)
                    && cached.MTimeTicks == mtime.Ticks
                    && cached.Length == length)
                {
                    newCache[full] = cached;
                    continue;
                }

                // 缓存未命中，读取文件
                newCache[full] = ReadPack(full, mtime, length);
                changed = true;
            }
        }
        // 检查旧缓存中是否有被删掉的文件
        if (newCache.Count != previous.Count) changed = true;

        return (newCache, changed);
    }

    /// <summary>读取单个 .ggmz 的元数据和封面（比较耗时，结果写入缓存）。</summary>
    private static CacheEntry ReadPack(string full, DateTime mtime, long length)
    {
        // The file name is the fallback display name until a non-blank name from the metadata
        // replaces it.
        var entry = new CacheEntry
        {
            Path = full, MTimeTicks = mtime.Ticks, Length = length,
            Name = Path.GetFileNameWithoutExtension(full),
        };
        DorrolixArchive.Info? info = null;
        // An unreadable pack still yields a record with its path, size, time and file name, so it
        // is listed and not reopened until it changes.
        try { info = DorrolixArchive.ReadInfo(full); } catch { }
        if (info != null && info.HasMeta)
        {
            entry.PackId = info.Meta!.PackId ?? "";
            if (!string.IsNullOrWhiteSpace(info.Meta.Name)) entry.Name = info.Meta.Name!;
            entry.Engine = info.Meta.Engine ?? "";
            entry.Style = info.Meta.Style ?? "";
            entry.ClientVersion = info.Meta.ClientVersion ?? "";
            entry.Description = info.Meta.Description ?? "";
            entry.Tags = info.Meta.Tags ?? new List<string>();
            // Commands with a blank value are dropped, and each one left becomes its label and
            // value separated by two spaces.
            entry.Commands = (info.Meta.Commands ?? new List<VersionCommand>())
                .Where(c => !string.IsNullOrWhiteSpace(c.Value)).Select(c => $"{c.Label}  {c.Value}").ToList();
        }
        // 封面保存为 PNG 独立文件
        if (info?.Images is { Count: > 0 })
            entry.ThumbFile = SaveThumb(full, info.Images[0].Data);
        return entry;
    }

    /// <summary>解码图片并保存为 PNG 文件，返回文件名。失败返回空字符串。</summary>
    private static string SaveThumb(string packPath, byte[] data)
    {
        try
        {
            Directory.CreateDirectory(ThumbDir);
            var bmp = new BitmapImage();
            using (var ms = new System.IO.MemoryStream(data))
            { bmp.BeginInit(); bmp.StreamSource = ms; bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.DecodePixelWidth = 320; bmp.EndInit(); bmp.Freeze(); }
            // The name is the first 16 hex digits of the SHA-1 of the pack path, so the same path
            // always maps to the same PNG and a reread overwrites it.
            var tag = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(packPath))).Substring(0, 16);
            var fileName = $"{tag}.png";
            var path = Path.Combine(ThumbDir, fileName);
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            encoder.Save(fs);
            return fileName;
        }
        catch { return ""; }
    }

    /// <summary>把缓存条目转换为 UI 展示项。</summary>
    private List<LibraryItem> BuildItems(HashSet<string> deployed)
    {
        var items = new List<LibraryItem>();
        foreach (var entry in _cache.Values)
        {
            items.Add(new LibraryItem
            {
                FilePath = entry.Path, PackId = entry.PackId, Name = entry.Name,
                FileLabel = Path.GetFileNameWithoutExtension(entry.Path),
                Engine = string.IsNullOrWhiteSpace(entry.Engine) ? "未记录引擎" : entry.Engine,
                Style = entry.Style, ClientVersion = entry.ClientVersion,
                Description = entry.Description, Tags = entry.Tags, Commands = entry.Commands,
                SizeMb = entry.Length / (1024 * 1024),
                PackedAt = new DateTime(entry.MTimeTicks, DateTimeKind.Utc).ToLocalTime(),
                ThumbFile = entry.ThumbFile,
                IsDeployed = deployed.Contains(entry.Path),
            });
        }
        // Newest write time first, which also sets the order of extra engine buttons in
        // RebuildEngineFilters.
        return items.OrderByDescending(i => i.PackedAt).ToList();
    }

    /// <summary>把列表渲染到 UI（在 UI 线程上调用）。</summary>
    private void RenderItems(List<LibraryItem> items)
    {
        _all.Clear();
        _all.AddRange(items);
        // Buttons are rebuilt before filtering, and covers load last for whatever cards are now in
        // _all.
        RebuildEngineFilters();
        ApplyFilter();
        LoadCovers();
    }

    /// <summary>当前仍挂载的部署对应的压制包路径(带物理存在校验,剔除失效项)。</summary>
    private static HashSet<string> DeployedZipPaths()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var d in SettingsHelper.Load().DeployedVersions ?? new List<DeployedVersionEntry>())
                if (!string.IsNullOrWhiteSpace(d.ZipFile)
                    && Directory.Exists(d.DeployPath)) set.Add(d.ZipFile);
        }
        catch { }
        return set;
    }

    /// <summary>在后台线程加载封面缩略图。</summary>
    private async void LoadCovers()
    {
        // The copy keeps the loop independent of a later render that clears and refills _all.
        var snapshot = _all.ToList();
        await Task.Run(() =>
        {
            foreach (var item in snapshot)
            {
                if (string.IsNullOrWhiteSpace(item.ThumbFile)) continue;
                var filePath = Path.Combine(ThumbDir, item.ThumbFile);
                if (!File.Exists(filePath)) continue;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(filePath, UriKind.Absolute);
                    // OnLoad reads the PNG fully so the file is not held open. Freeze lets the
                    // bitmap made on a pool thread be used by the UI thread.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    // Cover raises PropertyChanged for bound elements, so it is set through the
                    // dispatcher.
                    Dispatcher.BeginInvoke(() => item.Cover = bmp);
                }
                catch { }
            }
        });
    }

    private void RebuildEngineFilters()
    {
        var engines = new List<string> { "全部" };
        // Catalog engines come first, then any other engine found on the cards, each added once by
        // exact text.
        engines.AddRange(CategoryCatalog.Engines);
        foreach (var e in _all.Select(i => i.Engine).Where(e => !string.IsNullOrWhiteSpace(e)))
            if (!engines.Contains(e)) engines.Add(e);
        EngineFilter.ItemsSource = engines;
        // Button containers that have not been generated yet are skipped by the null check below.
        ApplyFilterButtonStates();
    }

    /// <summary>更新所有筛选按钮的样式(选中高亮,其它正常)。</summary>
    private void ApplyFilterButtonStates()
    {
        foreach (var item in EngineFilter.Items)
        {
            var container = EngineFilter.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
            if (container == null) continue;
            var btn = FindChild<Button>(container);
            if (btn?.Content == null) continue;
            // Matches by exact button text, while ApplyFilter compares engines without case.
            var isActive = btn.Content.ToString() == _engineFilter;
            btn.Style = isActive
                ? (Style)FindResource("GoldButton")
                : (Style)FindResource("WarmButton");
        }
    }

    /// <summary>深度优先查找容器下第一个 T 类型的可视子元素。</summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first: each child is tested before its own subtree, so the first match in child
        // order wins. Returns null when none is found.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            var deeper = FindChild<T>(child);
            if (deeper != null) return deeper;
        }
        return null;
    }

    private void FilterBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Content == null) return;
        // The clicked button's text becomes the engine filter.
        _engineFilter = btn.Content.ToString() ?? "全部";
        ApplyFilterButtonStates();
        ApplyFilter();
    }

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        // Typing alone does not filter. Enter or the search button applies the text.
        if (e.Key == Key.Enter) Search_Click(sender, e);
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        TxtSearchHint.Visibility = string.IsNullOrEmpty(TxtSearch.Text)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed text is kept in _search, so the filter stays the same as typing continues.
        _search = TxtSearch.Text?.Trim() ?? "";
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        IEnumerable<LibraryItem> filtered = _all;
        if (_engineFilter != "全部")
        {
            filtered = filtered.Where(i => string.Equals(i.Engine, _engineFilter, StringComparison.OrdinalIgnoreCase));
        }
        if (!string.IsNullOrWhiteSpace(_search))
        {
            var key = _search;
            // Name, file label, engine, style and tags are searched without case. Description and
            // commands are not.
            filtered = filtered.Where(i =>
                i.Name.Contains(key, StringComparison.OrdinalIgnoreCase)
                || i.FileLabel.Contains(key, StringComparison.OrdinalIgnoreCase)
                || i.Engine.Contains(key, StringComparison.OrdinalIgnoreCase)
                || i.Style.Contains(key, StringComparison.OrdinalIgnoreCase)
                || i.Tags.Any(t => t.Contains(key, StringComparison.OrdinalIgnoreCase)));
        }
        _items.Clear();
        foreach (var i in filtered) _items.Add(i);
        CardGrid.ItemsSource = _items;
        // The empty hint shows whenever filtering leaves no cards, including when the library
        // itself is empty.
        EmptyHint.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var totalMb = _all.Sum(i => i.SizeMb);
        TxtStats.Text = $"共 {_all.Count} 个版本，" +
                        $"占用 {(totalMb >= 1024 ? $"{totalMb / 1024.0:F1} GB" : $"{totalMb} MB")}" +
                        (_items.Count != _all.Count ? $"（当前显示 {_items.Count} 个）" : "");
    }

    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        var dep = e.OriginalSource as DependencyObject;
        while (dep != null && dep is not FrameworkElement) dep = VisualTreeHelper.GetParent(dep);
        if (dep is not FrameworkElement { DataContext: LibraryItem item }) return;
        var win = Window.GetWindow(this);
        var detail = new GameLibraryDetailWindow(item, Vm) { Owner = win };
        // The dialog is shown dimmed, and its flags are read after it returns.
        DialogDimmer.ShowDimmed(detail, win);
        if (detail.DeployRequested) Deploy(item);
        // A delete or update in the detail window changes files on disk, so the library is
        // rescanned.
        if (detail.Deleted || detail.Updated) _ = ScanAsync();
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // The play button carries its card in Tag rather than in the DataContext.
        if (sender is FrameworkElement { Tag: LibraryItem item }) Deploy(item);
    }

    /// <summary>选中一个单机包：已有仍成立的部署则直接续用该部署；否则确认引擎未运行后一键部署。</summary>
    private void Deploy(LibraryItem item)
    {
        var vm = Vm;
        if (vm == null) return;
        // A matching deployment that is still valid is resumed: ResumeOnly, no auto-deploy and no
        // engine check. Recorded blank names and pack IDs fall back to the card's values.
        var done = FindUpToDateDeploy(item);
        if (done != null)
        {
            vm.DeployPending = new DeployPendingInfo
            {
                PageId = done.PageId, Name = string.IsNullOrWhiteSpace(done.Name) ? item.Name : done.Name,
                Engine = item.Engine, Style = item.Style, ZipPath = item.FilePath, PatchUrl = "",
                LauncherFile = "", SizeMb = item.SizeMb, PackId = string.IsNullOrWhiteSpace(done.PackId) ? item.PackId : done.PackId,
                AutoDeploy = false, ResumeOnly = true,
            };
            SwitchToDeployPage(vm);
            return;
        }
        // The running-engine check applies only to a fresh deployment.
        if (IsEngineRunning())
        {
            DarkDialog.ShowWarning("检测到游戏引擎正在运行。\n\n请先停止引擎后再部署新版本。", "请先停止引擎");
            return;
        }
        vm.DeployPending = new DeployPendingInfo
        {
            PageId = LocalDeployId(item.FilePath, item.PackId), Name = item.Name, Engine = item.Engine,
            Style = item.Style, ZipPath = item.FilePath, PatchUrl = "", LauncherFile = "", SizeMb = item.SizeMb, PackId = item.PackId, AutoDeploy = true,
        };
        SwitchToDeployPage(vm);
    }

    /// <summary>从游戏仓列表切入部署页。</summary>
    private void SwitchToDeployPage(MainViewModel vm)
    {
        // Clears the four mode flags on the view model, then asks MainWindow to refresh its tab
        // highlight. If the host window is not a MainWindow, the highlight is left as it is.
        vm.IsGameLibraryMode = false;
        vm.IsVersionMode = false;
        vm.IsPlayerMode = false;
        vm.IsCreatorPanelMode = false;
        if (Window.GetWindow(this) is MainWindow win) win.UpdateTabHighlightPublic();
    }

    /// <summary>该版本是否已有仍成立的部署(PackId 或 ZipFile 匹配 + 部署目录存在 + 压制包未在部署后改动)。</summary>
    private static DeployedVersionEntry? FindUpToDateDeploy(LibraryItem item)
    {
        try
        {
            // 优先按 PackId 匹配;旧条目无 PackId 时按 ZipFile 匹配
            var hit = (SettingsHelper.Load().DeployedVersions ?? new List<DeployedVersionEntry>())
                .Where(d => !string.IsNullOrWhiteSpace(d.DeployPath) && Directory.Exists(d.DeployPath)
                         && ((!string.IsNullOrWhiteSpace(item.PackId)
                              && string.Equals(d.PackId, item.PackId, StringComparison.OrdinalIgnoreCase))
                             || string.Equals(d.ZipFile, item.FilePath, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(d => d.DeployedAt, StringComparer.Ordinal)
                .FirstOrDefault();
            if (hit == null) return null;
            // One minute of slack: a deployment at 10:00 still holds for a pack written at
            // 10:00:45, but a write at 10:02 returns null and forces a new deployment. An
            // unparsable time or a missing file keeps the hit.
            if (DateTime.TryParse(hit.DeployedAt, out var deployedAt)
                && File.Exists(item.FilePath)
                && File.GetLastWriteTime(item.FilePath) > deployedAt.AddMinutes(1)) return null;
            return hit;
        }
        catch { return null; }
    }

    /// <summary>引擎是否在运行(以 ServerController.FindRunningServerRoot 为准)。</summary>
    private static bool IsEngineRunning() =>
        !string.IsNullOrWhiteSpace(ObbeLix.Client.Helpers.ServerController.FindRunningServerRoot());

    /// <summary>游戏仓版本的部署标识(按优先级):① 按 PackId 命中的既往部署复用其 PageId ② 按 ZipFile 命中的既往部署复用其 PageId ③ 新部署用包标识 PackId ④ 无任何标识退化为文件名。</summary>
    internal static string LocalDeployId(string packPath, string packId)
    {
        try
        {
            var deployed = SettingsHelper.Load().DeployedVersions ?? new List<DeployedVersionEntry>();
            // ① 既往按 PackId 命中的部署优先
            var hit = deployed.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.DeployPath)
                && Directory.Exists(d.DeployPath)
                && !string.IsNullOrWhiteSpace(packId)
                && string.Equals(d.PackId, packId, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit.PageId;
            // ② 按 ZipFile 命中的既往部署
            hit = deployed.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.ZipFile)
                && string.Equals(d.ZipFile, packPath, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(d.DeployPath) && Directory.Exists(d.DeployPath));
            if (hit != null) return hit.PageId;
            // ③ 新部署用包标识;未传入 PackId 时从压制包读取
            var pid = packId;
            // Reading the pack may throw. The catch below then skips to the file-name fallback.
            if (string.IsNullOrWhiteSpace(pid)) pid = DorrolixArchive.ReadInfo(packPath)?.Meta?.PackId ?? "";
            if (!string.IsNullOrWhiteSpace(pid)) return DorrolixPackager.SanitizeFileName(pid);
        }
        catch { }
        // ④ 无任何标识时退化为文件名(去掉 "DORROLIX_" 前缀)
        var name = Path.GetFileNameWithoutExtension(packPath);
        // For example, "DORROLIX_Foo.ggmz" becomes "Foo".
        if (name.StartsWith("DORROLIX_", StringComparison.OrdinalIgnoreCase)) name = name["DORROLIX_".Length..];
        return DorrolixPackager.SanitizeFileName(name);
    }

    /// <summary>导入版本:确认引擎未运行后打开创作窗口,关闭后重新扫描游戏仓。</summary>
    private async void ImportVersion_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        // 入口守卫:引擎运行中则中止
        if (!await PackagingGuard.EnsureNoEngineRunningAsync())
            return;
        DialogDimmer.ShowDimmed(new CreatorWindow(vm.Api, vm) { Owner = Window.GetWindow(this) }, null);
        await Task.Delay(200);
        // The creator window may have written new packs, so the library is rescanned.
        _ = ScanAsync();
    }

    /// <summary>直接导入一个现成可玩 .ggmz 包。</summary>
    private void ImportPack_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "导入单机包",
            Filter = "DORROLIX 单机包|*.ggmz|所有文件|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        // Imported packs are copied into the pack folder that the scan always covers.
        var dir = DorrolixPackager.NewPackDir;
        try
        {
            Directory.CreateDirectory(dir);
            var src = Path.GetFullPath(dlg.FileName);
            var dst = Path.Combine(dir, Path.GetFileName(src));
            // Choosing a file already inside the pack folder copies nothing and only rescans.
            if (!string.Equals(src, Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
            {
                // Existing names are not overwritten. For example, if "A.ggmz" exists the copy
                // becomes "A_2.ggmz", then "A_3.ggmz" and so on.
                if (File.Exists(dst))
                {
                    var name = Path.GetFileNameWithoutExtension(dst);
                    var ext = Path.GetExtension(dst);
                    var seq = 2;
                    while (true)
                    {
                        var candidate = Path.Combine(dir, $"{name}_{seq}{ext}");
                        if (!File.Exists(candidate)) { dst = candidate; break; }
                        seq++;
                    }
                }
                File.Copy(src, dst, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            // On any copy failure the message is shown and no rescan starts.
            DarkDialog.ShowWarning($"导入失败：{ex.Message}");
            return;
        }
        _ = ScanAsync();
    }
}
