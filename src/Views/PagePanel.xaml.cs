/*
 * Lists game pages from the relay server in a card grid, filtered by engine and style buttons, a
 * search box and paging. The first load starts once, guarded by _started, from a Background
 * dispatcher callback, the Loaded event or EnsureLoaded, whichever runs first, and fetches
 * categories and pages in parallel. Each filter, search or page change updates the selection
 * fields and calls LoadPages. LoadPages shows a fresh cached result at once, then refetches and
 * applies only the newest response by checking a sequence number. ApplyPageResult and
 * UpdatePagination keep the grid, the empty hint and the prev/next buttons in step with the
 * current page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Views;

public partial class PagePanel : UserControl
{
    /// <summary>
    /// Built from saved settings with the relay URL and auth token, and passed on to the detail
    /// windows opened from cards.
    /// </summary>
    private readonly ApiService _api;
    /// <summary>
    /// Set by whichever start path runs first, so the initial load runs once.
    /// </summary>
    private bool _started;
    /// <summary>取消过时的版本列表请求（快速连点按钮时只应用最后一次）。</summary>
    private int _loadSeq;
    /// <summary>
    /// One-based page number, overwritten by the page the server returns.
    /// </summary>
    private int _currentPage = 1;
    /// <summary>
    /// Sent as-is to GetPages and part of the cache key; "全部" matches the entry LoadCategories puts
    /// first.
    /// </summary>
    private string _selectedEngine = "全部";
    private string _selectedStyle = "全部";
    private string _searchText = "";
    /// <summary>
    /// Total page count from the last response, reset to 1 when a load yields nothing, so Next
    /// stays disabled.
    /// </summary>
    private int _totalPages = 1;

    /// <summary>
    /// Keyed by PageKey. Entries are never removed, but LoadPages uses them only while they are
    /// younger than 120 seconds.
    /// </summary>
    private readonly Dictionary<string, (PageListResponse Data, DateTime At)> _pageCache = new();

    public PagePanel()
    {
        InitializeComponent();
        var cfg = SettingsHelper.Load();
        _api = new ApiService(cfg.RelayServerUrl);
        _api.SetToken(cfg.AuthToken);

        // This callback and the Loaded handler both try to start the first load; whichever runs
        // first wins, and neither starts it while online access is disabled.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            if (_started || !AccountRoles.OnlineEnabled()) return;
            _started = true;
            await InitialLoadAsync();
        }), System.Windows.Threading.DispatcherPriority.Background);

        Loaded += async (_, _) =>
        {
            if (_started || !AccountRoles.OnlineEnabled()) return;
            _started = true;
            await InitialLoadAsync();
        };
    }

    /// <summary>
    /// Lets the host force the first load without checking OnlineEnabled; LoadPages still checks it
    /// itself.
    /// </summary>
    public void EnsureLoaded()
    {
        if (_started) return;
        _started = true;
        _ = InitialLoadAsync();
    }

    private async Task InitialLoadAsync()
    {
        ShowLoading(true);
        // Categories and pages load in parallel, and the overlay hides only after both finish.
        await Task.WhenAll(LoadCategories(), LoadPages());
        ShowLoading(false);
        // Queued at Loaded priority so that the filter item containers exist before the "全部"
        // buttons are highlighted.
        Dispatcher.BeginInvoke(ApplyInitialFilters, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ShowLoading(bool on, string? label = null)
    {
        // Calls from other threads are marshalled to the UI thread, since this method touches
        // controls.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ShowLoading(on, label));
            return;
        }
        if (!string.IsNullOrWhiteSpace(label))
            TxtLoadingLabel.Text = label;
        LoadingOverlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Paging buttons stay disabled while loading; UpdatePagination enables them again
        // afterwards.
        if (on)
        {
            BtnPrev.IsEnabled = false;
            BtnNext.IsEnabled = false;
        }
    }

    private async Task LoadCategories()
    {
        // Any failure is swallowed and leaves the filter lists unset, so the page list still
        // loads.
        try
        {
            var categories = await _api.GetPageCategories();
            var engines = categories.Where(c => c.Type == "engine").Select(c => c.Name).ToList();
            var styles = categories.Where(c => c.Type == "style").Select(c => c.Name).ToList();

            // Puts "全部" first in both lists, so each filter has an entry that matches the default
            // selection.
            engines.Insert(0, "全部");
            styles.Insert(0, "全部");

            EngineFilter.ItemsSource = engines;
            StyleFilter.ItemsSource = styles;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Marks the "全部" button in each filter as selected, skipping items whose containers haven't
    /// been generated yet.
    /// </summary>
    private void ApplyInitialFilters()
    {
        foreach (var filter in new[] { EngineFilter, StyleFilter })
        {
            foreach (var item in filter.Items)
            {
                var container = filter.ItemContainerGenerator.ContainerFromItem(item);
                if (container == null) continue;
                var btn = FindBtn(container);
                if (btn == null) continue;
                if (btn.Content?.ToString() == "全部")
                {
                    btn.Style = (Style)FindResource("GoldButton");
                    btn.IsEnabled = true;
                }
            }
        }
    }

    /// <summary>
    /// Searches the visual subtree of p depth-first and returns the first Button found, or null.
    /// </summary>
    private static Button? FindBtn(DependencyObject p)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(p); i++)
        {
            var c = VisualTreeHelper.GetChild(p, i);
            if (c is Button b) return b;
            var f = FindBtn(c);
            if (f != null) return f;
        }
        return null;
    }

    /// <summary>
    /// For example, engine "全部", style "全部", search "abc" and page 2 give "全部|全部|abc|2".
    /// </summary>
    private string PageKey() => $"{_selectedEngine}|{_selectedStyle}|{_searchText}|{_currentPage}";

    private async Task LoadPages()
    {
        if (!AccountRoles.OnlineEnabled()) return;

        var key = PageKey();
        bool fromCache = false;
        // A cached result younger than 120 seconds is shown at once without the overlay, but the
        // server is still queried to refresh it.
        if (_pageCache.TryGetValue(key, out var cached)
            && (DateTime.UtcNow - cached.At).TotalSeconds < 120)
        {
            ApplyPageResult(cached.Data);
            ShowLoading(false);
            fromCache = true;
        }

        // Each call takes a new number, and only the call holding the latest one may touch the
        // cache or UI. For example, two quick Next clicks take 5 and 6; when response 5 arrives,
        // _loadSeq is 6, so it is dropped.
        var seq = ++_loadSeq;
        if (!fromCache)
        {
            ShowLoading(true,
                _searchText.Length > 0 ? "正在搜索版本…" : "正在加载版本列表…");
            if (BtnSearch != null) BtnSearch.Content = "⏳";
        }

        try
        {
            var result = await _api.GetPages(_selectedEngine, _selectedStyle, _searchText, _currentPage);
            if (seq != _loadSeq) return;
            if (result != null)
                _pageCache[key] = (result, DateTime.UtcNow);
            ApplyPageResult(result);
        }
        catch
        {
            if (seq != _loadSeq) return;
            // On failure a cached page stays on screen; without one the grid is emptied.
            if (!fromCache)
                ApplyPageResult(null);
        }
        finally
        {
            if (seq == _loadSeq)
            {
                if (BtnSearch != null) BtnSearch.Content = "🔍";
                if (!fromCache)
                    ShowLoading(false);
                UpdatePagination();
            }
        }
    }

    private void ApplyPageResult(PageListResponse? result)
    {
        if (result != null)
        {
            CardGrid.ItemsSource = result.Items;
            _totalPages = result.TotalPages;
            // Takes the page number from the server, which may differ from the one requested.
            _currentPage = result.Page;
        }
        else
        {
            CardGrid.ItemsSource = new List<GamePage>();
            _totalPages = 1;
        }
        // A source that isn't an IList counts as zero items, so the empty hint shows.
        var cnt = (CardGrid.ItemsSource as System.Collections.IList)?.Count ?? 0;
        EmptySearchHint.Visibility = cnt == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (BtnSearch != null) BtnSearch.Content = "🔍";
        UpdatePagination();
    }

    private void UpdatePagination()
    {
        TxtPageInfo.Text = $"第 {_currentPage} 页";
        BtnPrev.IsEnabled = _currentPage > 1;
        // For example, on page 3 of 3 Next is disabled, and on page 1 Prev is disabled.
        BtnNext.IsEnabled = _currentPage < _totalPages;
    }

    private void FilterBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Content == null) return;
        var val = btn.Content.ToString() ?? "全部";
        // Walks up from the clicked button to the nearest ItemsControl, which is the filter list
        // that owns it.
        for (var parent = VisualTreeHelper.GetParent(btn); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ItemsControl ic)
            {
                foreach (var item in ic.Items)
                {
                    var container = ic.ItemContainerGenerator.ContainerFromItem(item);
                    if (container == null) continue;
                    var b = FindBtn(container);
                    if (b != null)
                    {
                        var sel = b.Content?.ToString() == val;
                        // Only the button whose text equals the clicked value gets the gold style;
                        // all others get the warm style.
                        b.Style = sel ? (Style)FindResource("GoldButton") : (Style)FindResource("WarmButton");
                        b.IsEnabled = true;
                    }
                }
                // The list's Tag picks which selection changes: "style" sets the style, and any
                // other value sets the engine.
                if (ic.Tag?.ToString() == "style")
                    _selectedStyle = val;
                else
                    _selectedEngine = val;
                break;
            }
        }
        // A filter change restarts at page 1 and drops the search term, though the text in the
        // search box stays.
        _currentPage = 1;
        _searchText = "";
        // Not awaited; stale responses are still discarded by the sequence check in LoadPages.
        LoadPages();
    }

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) DoSearch();
    }

    private void Search_Click(object sender, RoutedEventArgs e) => DoSearch();

    private void DoSearch()
    {
        // Blank input is ignored. A search resets both filters to "全部" and starts at page 1.
        if (string.IsNullOrWhiteSpace(TxtSearch.Text)) return;
        // LoadPages later swaps this icon for its own loading icon and then the search icon.
        BtnSearch.Content = "⌛";
        _selectedEngine = "全部";
        _selectedStyle = "全部";
        _searchText = TxtSearch.Text.Trim();
        _currentPage = 1;
        foreach (var filter in new[] { EngineFilter, StyleFilter })
        {
            foreach (var item in filter.Items)
            {
                if (filter.ItemContainerGenerator.ContainerFromItem(item) is DependencyObject container)
                {
                    var b = FindBtn(container);
                    if (b != null)
                    {
                        b.Style = b.Content?.ToString() == "全部"
                            ? (Style)FindResource("GoldButton")
                            : (Style)FindResource("WarmButton");
                        b.IsEnabled = true;
                    }
                }
            }
        }
        LoadPages();
    }

    private async void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // Moves only when a previous page exists; the response may then correct _currentPage.
        if (_currentPage > 1) { _currentPage--; await LoadPages(); }
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage < _totalPages) { _currentPage++; await LoadPages(); }
    }

    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        // Climbs from the clicked visual to the nearest FrameworkElement, whose DataContext is the
        // card's GamePage; clicks outside a card do nothing.
        var dep = e.OriginalSource as DependencyObject;
        while (dep != null && dep is not FrameworkElement) dep = VisualTreeHelper.GetParent(dep);
        if (dep is not FrameworkElement fe || fe.DataContext is not GamePage page) return;

        // The detail window shares this panel's ApiService and is opened through
        // DialogDimmer.ShowDimmed.
        var detail = new PageDetailWindow(page, _api)
        {
            Owner = Application.Current!.MainWindow
        };
        DialogDimmer.ShowDimmed(detail);
    }

    private void PublishLocal_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the panel sits inside a MainWindow.
        if (Window.GetWindow(this) is MainWindow mw)
            mw.OpenPublishWindow();
    }
}
