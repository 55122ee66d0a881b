/*
 * Runs the engine component library window. The window loads library items through ApiService,
 * wraps each one in an EngineRow, and keeps the full set in _allRows. BuildGroups counts rows by
 * normalized engine name to fill the side list. ApplyFilter then copies the matching rows into
 * _rows, which the card list is bound to. A download asks for the save path, gets a price quote,
 * asks the user to confirm any charge, and streams the file while the row's progress is updated on
 * the UI thread. EngineRow turns item fields into display text and raises change notices for every
 * computed property that depends on its expand, overflow and download state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Views
{
    /// <summary>
    /// DORROLIX 引擎组件库：折叠的组件包卡片列表，用户可浏览/筛选/查看详情并下载，
    /// 也可上传引擎组件包（需管理员审核）。
    /// </summary>
    public partial class EngineLibraryWindow : Window
    {
        /// <summary>
        /// Created once with the relay URL from settings. The token is applied here and again
        /// before each download.
        /// </summary>
        private readonly ApiService _api;
        /// <summary>
        /// Only the filtered rows live here, and the card list is bound to this collection. It is
        /// rebuilt by ApplyFilter from _allRows.
        /// </summary>
        private readonly ObservableCollection<EngineRow> _rows = new();
        private readonly ObservableCollection<EngineGroup> _groups = new();
        /// <summary>
        /// Filled only by LoadAsync and never bound directly, so changing the group filter needs no
        /// network call.
        /// </summary>
        private readonly List<EngineRow> _allRows = new(); // 最近一次加载的全部行，供筛选
        private bool _showingMine;
        private string _selectedGroup = ""; // "" = 全部
        private int _refreshHint;

        public EngineLibraryWindow()
        {
            InitializeComponent();
            // Bindings are set before any load, so later Clear/Add calls show up in the lists.
            List.ItemsSource = _rows;
            GroupList.ItemsSource = _groups;

            // Settings are read once here to decide button state. Download_Click reads them again,
            // so a token stored later is still used for downloads.
            var settings = Helpers.SettingsHelper.Load();
            _api = new ApiService(settings.RelayServerUrl);
            var token = settings.AuthToken;
            var loggedIn = !string.IsNullOrWhiteSpace(token);
            if (loggedIn) _api.SetToken(token);
            BtnUpload.IsEnabled = loggedIn;
            BtnMine.IsEnabled = loggedIn;
            TxtLoginHint.Text = loggedIn ? "" : "未登录：可浏览，下载需登录";
            TxtLoginHint.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;

            // Loading waits for Loaded so the status and list controls exist before the first
            // request.
            Loaded += async (_, _) => await LoadAsync();
        }

        // 加载 + 分组

        private async Task LoadAsync(bool mine = false)
        {
            // The mode is stored first so Refresh_Click repeats the same view.
            _showingMine = mine;
            TxtSubtitle.Text = mine ? "我的提交记录" : "已上架的引擎组件包";
            BtnMine.Content = mine ? "全部引擎" : "我的提交";
            TxtStatus.Text = "加载中...";
            // Both lists are emptied before the request, so a failed load leaves no cards. The
            // group list is only rebuilt on success.
            _allRows.Clear();
            _rows.Clear();
            try
            {
                var items = await _api.GetEngineLibrary(mine);
                // A null result is shown as a network failure, and the previous groups stay in the
                // side list.
                if (items == null) { TxtStatus.Text = "加载失败，请检查网络。"; return; }
                foreach (var it in items) _allRows.Add(new EngineRow(it));

                BuildGroups();
                // The count is the total loaded, not the size of the current filter.
                TxtStatus.Text = items.Count == 0
                    ? (mine ? "你还没有提交过引擎。" : "引擎库暂无已上架的引擎。")
                    : $"共 {items.Count} 条";
                _refreshHint = 0;
            }
            catch (Exception ex) { TxtStatus.Text = "加载失败: " + ex.Message; }
        }

        /// <summary>按引擎名分组：首项固定「全部」，随后为引擎（列表动态生成）。</summary>
        private void BuildGroups()
        {
            // Case-insensitive keys, so names that differ only by case after Normalize share one
            // group.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in _allRows)
            {
                var key = CategoryCatalog.Normalize(r.Item.Engine); // 规范名，避免「虚幻4」「Unreal 4」各成一组
                // Blank engine names go to the "其他" bucket. ApplyFilter uses the same fallback, so
                // the group counts match the filtered rows.
                if (string.IsNullOrWhiteSpace(key)) key = "其他";
                counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
            }

            var engines = new List<string>();
            // Catalog engines come first in catalog order, but only those that have rows.
            foreach (var item in CategoryCatalog.Engines)
                if (counts.ContainsKey(item)) engines.Add(item);
            // Names not in the catalog follow, sorted by current culture. For example, counts
            // {Unity:2, Foo:1, Bar:1} with Unity in the catalog give the order Unity, Bar, Foo.
            foreach (var others in counts.Keys.Where(k => !CategoryCatalog.Engines.Contains(k, StringComparer.OrdinalIgnoreCase))
                                              .OrderBy(k => k, StringComparer.CurrentCulture))
                engines.Add(others);

            _groups.Clear();
            // The "全部" entry has an empty key and counts every loaded row.
            _groups.Add(new EngineGroup { Name = "全部", Key = "", Count = _allRows.Count });
            foreach (var eng in engines)
                _groups.Add(new EngineGroup { Name = eng, Key = eng, Count = counts[eng] });

            // 保持当前选择，否则默认「全部」
            var sel = _groups.FirstOrDefault(g => string.Equals(g.Key, _selectedGroup, StringComparison.OrdinalIgnoreCase))
                      ?? _groups.FirstOrDefault();
            // Setting SelectedItem can raise Group_SelectionChanged, which filters with the same
            // key. The explicit ApplyFilter below covers the case where no event fires.
            GroupList.SelectedItem = sel;
            // sel is never null here because "全部" was just added. The fallback only matters if
            // that changes.
            _selectedGroup = sel?.Key ?? "";
            ApplyFilter();
        }

        /// <summary>根据选中的引擎分组过滤展示行。</summary>
        private void ApplyFilter()
        {
            // Rebuilt from scratch, so the order follows _allRows, which is the server order.
            _rows.Clear();
            foreach (var r in _allRows)
            {
                if (_selectedGroup == "") { _rows.Add(r); continue; }
                var e = CategoryCatalog.Normalize(r.Item.Engine);
                if (string.IsNullOrWhiteSpace(e)) e = "其他";
                // Uses the same Normalize and "其他" path as BuildGroups, so a row lands in exactly
                // the group that counted it.
                if (string.Equals(e, _selectedGroup, StringComparison.OrdinalIgnoreCase))
                    _rows.Add(r);
            }
            TxtGroupHeader.Text = _selectedGroup == "" ? "全部引擎" : _selectedGroup;
            TxtEmpty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>侧边分类选中变更 → 过滤右侧列表。</summary>
        private void Group_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the null selection that appears while _groups is cleared during a rebuild.
            if (GroupList.SelectedItem is not EngineGroup g) return;
            _selectedGroup = g.Key;
            ApplyFilter();
        }

        // 刷新 / 切换 / 上传 / 下载 / 关闭

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync(_showingMine);
        /// <summary>
        /// Toggles between the published list and the user's own submissions.
        /// </summary>
        private async void Mine_Click(object sender, RoutedEventArgs e) => await LoadAsync(!_showingMine);

        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            // The dialog shares _api and so its token. Only a true dialog result counts as a
            // submission.
            var dlg = new EngineUploadDialog(_api) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                TxtStatus.Text = "✅ 已提交，等待管理员审核。";
                // Fire-and-forget switch to the "mine" view so the new submission appears.
                _ = LoadAsync(true);
            }
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            // Each download button carries its EngineRow in Tag.
            if ((sender as FrameworkElement)?.Tag is not EngineRow row) return;

            // The token is read fresh so a login done after the window opened is honored.
            var token = Helpers.SettingsHelper.Load().AuthToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                DarkDialog.ShowWarning("请先登录 DORROLIX 账号后再下载引擎组件。");
                return;
            }
            _api.SetToken(token);

            var safeName = DorrolixPackager.SanitizeFileName(row.Item.Engine);
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "保存引擎组件包",
                FileName = safeName + "_components.zip",
                Filter = "压缩包|*.zip"
            };
            // The path is chosen before the quote, so cancelling here never reaches the pricing
            // call.
            if (dlg.ShowDialog() != true) return;

            (bool ok, long charge, bool owned, long contribution, bool purchased, string? message) quote = await _api.QuoteEnginePackDownload(row.Item.Id);
            // A failed quote stops the download, showing the server message if one exists or a
            // generic one otherwise.
            if (!quote.ok)
            {
                DarkDialog.ShowWarning(string.IsNullOrWhiteSpace(quote.message) ? "获取费用失败，请稍后重试。" : quote.message);
                return;
            }

            // Only a positive charge needs confirmation. A zero charge goes straight to the
            // download.
            if (quote.charge > 0)
            {
                var charged = DarkDialog.ShowConfirm(
                    $"下载「{row.Item.Engine}」组件包将扣除 {quote.charge:N0} 贡献点。\n\n"
                    + $"当前余额：{quote.contribution:N0} 贡献点\n"
                    + "同一账号同一组件包只需购买一次，重复下载不再扣费。\n\n"
                    + "确认下载？",
                    "下载组件包");
                if (!charged) return;
            }
            else if (quote.purchased && !quote.owned)
            {
                // Purchased but not owned only shows a note. Other zero-charge cases proceed
                // silently.
                TxtStatus.Text = "该组件包已购买，本次下载不再扣费。";
            }

            // Setting Downloading turns CanDownload false, so the same card cannot start a second
            // download meanwhile.
            row.Downloading = true;
            row.Progress = 0;
            row.ProgressText = "准备中…";
            TxtStatus.Text = $"正在下载 {row.Item.Engine} 组件包…";

            // Captured by the progress callback to throttle UI updates. MinValue lets the first
            // report through.
            var lastUi = DateTime.MinValue;
            (bool ok, string? message, long charged) res = await _api.DownloadEnginePack(row.Item.Id, dlg.FileName, (read, total) =>
            {
                // Reports closer than 150 ms to the last accepted one are dropped, so the final
                // bytes may not be shown until the completion text below.
                if ((DateTime.UtcNow - lastUi).TotalMilliseconds < 150) return; // 最多 ~6 次/秒刷新 UI
                lastUi = DateTime.UtcNow;
                // A total of zero or less means the length is unknown. Only bytes read are shown
                // and the bar keeps its value.
                var text = total > 0 ? $"{FormatSize(read)} / {FormatSize(total)}" : FormatSize(read);
                // For example, 5 MB read of 20 MB gives 25.
                double pct = total > 0 ? read * 100.0 / total : 0;
                // Updates are marshalled onto the UI thread through the dispatcher, whatever
                // thread reports progress.
                Dispatcher.BeginInvoke(() =>
                {
                    if (total > 0) row.Progress = pct;
                    row.ProgressText = text;
                });
            });

            // Cleared on both outcomes so the button becomes usable again.
            row.Downloading = false;
            if (res.ok)
            {
                row.Progress = 100;
                row.ProgressText = "已完成";
                TxtStatus.Text = res.charged > 0
                    ? $"✅ 已保存: {dlg.FileName}（扣除 {res.charged:N0} 贡献点）"
                    : $"✅ 已保存: {dlg.FileName}";

                // The main window's account info is refreshed only when points were actually
                // deducted and the user is logged in there.
                if (res.charged > 0 && Application.Current?.MainWindow?.DataContext is ViewModels.MainViewModel main
                    && main.IsLoggedIn)
                    main.RefreshAccountInfo(true);

                DarkDialog.ShowInfo(
                    "引擎组件包已保存到：\n" + dlg.FileName +
                    (res.charged > 0 ? $"\n\n已扣除 {res.charged:N0} 贡献点。" : ""));
            }
            else
            {
                row.ProgressText = "下载失败";
                TxtStatus.Text = "下载失败: " + res.message;
                DarkDialog.ShowWarning("下载失败：" + res.message);
            }
        }

        /// <summary>
        /// Uses 1024-based thresholds. For example, 1536 gives "2 KB" (F0 rounding), 1572864 gives
        /// "1.5 MB", and 1023 gives "1023 B".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
            if (bytes >= 1024) return $"{bytes / 1024.0:F0} KB";
            return $"{bytes} B";
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        // 卡片展开 / 收起

        private void Expand_Click(object sender, RoutedEventArgs e)
        {
            // The explicit button toggles whether or not the description overflows.
            if ((sender as FrameworkElement)?.Tag is EngineRow row)
                row.Expanded = !row.Expanded;
        }

        // 点击整张卡片也可展开/收起
        private void Card_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not EngineRow row) return;
            // Cards whose description fits on one line and are collapsed do not toggle.
            if (!row.ShowExpand) return;
            // 点按钮时不重复切换
            if (e.OriginalSource is DependencyObject src && FindAncestor<ButtonBase>(src) != null) return;
            row.Expanded = !row.Expanded;
        }

        /// <summary>沿可视树向上查找第一个 T 类型的祖先（含自身）。</summary>
        private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
        {
            while (d != null && d is not T) d = VisualTreeHelper.GetParent(d);
            // Returns null when no ancestor (or the element itself) is a T.
            return d as T;
        }

        // 简介超过一行时再显示「详情」；尺寸变化时延迟测量（折叠时显示 1 行）
        private void Description_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The row comes from the TextBlock's DataContext, not from a Tag.
            if (sender is not TextBlock tb || tb.DataContext is not EngineRow row) return;
            if (row.Expanded) return; // 展开时一直可展开（由 ShowExpand 控制），无需再判
            // Deferred to Loaded priority so measuring happens after layout has settled the width.
            Dispatcher.BeginInvoke(() => MeasureOverflow(tb, row),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private static void MeasureOverflow(TextBlock tb, EngineRow row)
        {
            var width = tb.ActualWidth;
            // Before layout the width is zero. The measurement is skipped and the previous
            // overflow flag stays.
            if (width <= 0) return;
            try
            {
                // 用 TextBlock 自己的渲染 DPI 去测量。
                // 用系统默认 DPI (96) 测在高 DPI 下会算偏 → 误把短文本判成「可展开」、长文本判成「无需展开」。
                var dpi = VisualTreeHelper.GetDpi(tb);
                // With MaxTextWidth set, the text wraps at the block's width, so Height is the
                // full wrapped height.
                var ft = new FormattedText(
                    row.DescriptionText,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                    tb.FontSize, Brushes.Black, dpi.PixelsPerDip)
                {
                    MaxTextWidth = width
                };
                // The height of one line. For example, with a 18-unit line the threshold is 25.2,
                // so two wrapped lines (about 36) count as overflowing.
                var lineH = tb.FontFamily.LineSpacing * tb.FontSize;
                row.SetOverflows(ft.Height > lineH * 1.4); // 超过一行（略留容差）
            }
            catch { }
        }

        // 标题栏拖动

        private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
        { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    }

    /// <summary>左侧引擎分组条目：一个引擎（含「全部」）。</summary>
    public class EngineGroup
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// The empty key is matched by ApplyFilter as "no filter".
        /// </summary>
        public string Key { get; set; } = "";   // "" = 全部
        public int Count { get; set; }
    }

    /// <summary>
    /// Wraps one library item for display. Setters raise notices for every computed property that
    /// reads the changed field.
    /// </summary>
    public class EngineRow : INotifyPropertyChanged
    {
        public EngineLibraryItem Item { get; }

        // 折叠 / 展开卡片状态
        private bool _overflows;
        private bool _expanded;
        private bool _downloading;
        private double _progress;
        private string _progressText = "";
        public string Engine => Item.Engine;

        /// <summary>
        /// A label ending in "-" plus eight digits, such as 1.2-12345678, becomes "v1.2 ·
        /// 1234-56-78".
        /// </summary>
        public string VersionText
        {
            get
            {
                // 上传时自动生成的版本号形如 `<编译版本>-<YYYYMMDD>`（例：0.0.0-20260921）
                // 拆成两段方便阅读：编译版本 · 日期。手动填写的版本原样加 v 前缀。
                var raw = Item.VersionLabel;
                if (string.IsNullOrWhiteSpace(raw)) return "";
                raw = raw.Trim();
                var idx = raw.LastIndexOf('-');
                // The split happens only when the last dash is neither first nor last, so "-x" and
                // "abc-" fall through to "v" plus the raw text.
                if (idx > 0 && idx < raw.Length - 1)
                {
                    var tag = raw.Substring(0, idx);
                    var date = raw[(idx + 1)..];
                    // 解析 YYYYMMDD 日期
                    if (date.Length == 8 && date.All(char.IsDigit))
                        return $"v{tag} · {date[..4]}-{date[4..6]}-{date[6..]}";
                    // A suffix that is not eight digits is kept as is: "1.0-beta" becomes "v1.0 ·
                    // beta".
                    return $"v{tag} · {date}";
                }
                return "v" + raw;
            }
        }
        public string Title => string.IsNullOrWhiteSpace(Item.Title) ? "" : "· " + Item.Title;
        public string Description => Item.Description;
        /// <summary>
        /// Only published items label their size as the component size. Others show the bare size.
        /// </summary>
        public string MetaText => (Item.Status == "published" ? $"组件 {Item.SizeMb} MB" : $"{Item.SizeMb} MB")
                                 + " · 上传者 " + Item.UploaderName
                                 + (string.IsNullOrWhiteSpace(Item.CreatedAt) ? "" : " · " + Item.CreatedAt);

        public bool ShowStatus => !string.IsNullOrWhiteSpace(Item.Status);
        /// <summary>
        /// Unknown status values are shown raw rather than hidden.
        /// </summary>
        public string StatusText => Item.Status switch
        {
            "submitted" => "待审核",
            "published" => "已上架",
            "rejected" => "已驳回",
            _ => Item.Status
        };

        public bool HasReject => Item.Status == "rejected" && !string.IsNullOrWhiteSpace(Item.RejectReason);
        public string RejectText => "驳回原因: " + Item.RejectReason;

        /// <summary>已上架的组件包（或旧接口未返回状态的）均可下载。</summary>
        public bool CanDownload => (Item.Status == "published" || string.IsNullOrWhiteSpace(Item.Status)) && !Downloading;

        /// <summary>简介是否需要折叠（或卡片已展开时一直 true）。</summary>
        public bool ShowExpand => Expanded || _overflows;

        /// <summary>由排版测量结果设置（简介是否超出折叠高度）。</summary>
        public void SetOverflows(bool value)
        {
            // Unchanged values return early, so repeated measurements raise no redundant notices.
            if (_overflows == value) return;
            _overflows = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowExpand)));
        }

        /// <summary>卡片是否展开显示完整简介与操作区。</summary>
        public bool Expanded
        {
            get => _expanded;
            set
            {
                // Toggling the expanded state changes the button text, the height limit and
                // ShowExpand, so all four are raised.
                if (_expanded == value) return;
                _expanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Expanded)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ExpandText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DescriptionMaxHeight)));
                // 展开时按钮常亮（即使简介很短）；折叠再看是否超长
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowExpand)));
            }
        }

        public string ExpandText => Expanded ? "收起 ▲" : "详情 ▾";

        /// <summary>折叠时限制到 1 行高度，超出部分裁剪。</summary>
        public double DescriptionMaxHeight => Expanded ? double.PositiveInfinity : 20;

        /// <summary>
        /// The placeholder is also what MeasureOverflow measures when the description is blank.
        /// </summary>
        public string DescriptionText => string.IsNullOrWhiteSpace(Item.Description)
            ? "（该组件包未填写简介）" : Item.Description;

        public EngineRow(EngineLibraryItem item) { Item = item; }

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool Downloading
        {
            get => _downloading;
            set
            {
                // CanDownload and the button text depend on this flag, so they are raised with it.
                if (_downloading == value) return;
                _downloading = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Downloading)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressVisibility)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanDownload)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadButtonText)));
            }
        }

        public Visibility ProgressVisibility => Downloading ? Visibility.Visible : Visibility.Collapsed;
        public string DownloadButtonText => Downloading ? "下载中…" : "下载组件";

        public double Progress
        {
            get => _progress;
            set
            {
                // Changes of 0.01 or less are ignored, which avoids a notice for each tiny
                // progress step.
                if (Math.Abs(_progress - value) > 0.01) { _progress = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Progress))); }
            }
        }

        public string ProgressText
        {
            get => _progressText;
            // Notifies only on a real text change.
            set { if (_progressText != value) { _progressText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressText))); } }
        }
    }
}
