/*
 * Shows one game page in a detail window and handles buying it, previewing its images, downloading
 * its archive and handing it off for deployment. The constructor fills the fields from the list
 * entry. The Loaded handler then loads images, checks the local disk and the task list, refreshes
 * from the detail API, and finally calls CheckPurchase, which reveals the resources panel and the
 * fast-download query once ownership is confirmed. There are two download paths: a normal one
 * through a URL from GetSlowDownloadUrl, and a paid fast one through a URL from FastDownload. Both
 * end in RunDownloadAsync, which streams into a ".part" file and renames it to ".ggmz". The flags
 * _isDownloading, _isPaused and _fastTransfer are shared by the button handlers, RunDownloadAsync
 * and UpdateTransferButtons, which turns them into button labels; a DownloadTaskService entry
 * carries progress so a reopened window can mirror a running transfer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Views
{
    public partial class PageDetailWindow : Window
    {
        /// <summary>
        /// The same GamePage instance the caller passed in; the Loaded handler writes
        /// ZipLocalAvailable and SizeMb back into it, so the caller's object changes too.
        /// </summary>
        private readonly GamePage _page;
        /// <summary>
        /// Either the caller's ApiService or a new one built from the relay server URL in the saved
        /// settings.
        /// </summary>
        private readonly ApiService _api;
        /// <summary>
        /// Thumbnails in display order; each item's Index equals its position here and the same
        /// position in _fullPaths.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<ThumbItem> _thumbs = new();
        /// <summary>
        /// Decoded full-size previews keyed by image index; cleared whenever LoadImages rebuilds
        /// the lists, because the indices then refer to different URLs.
        /// </summary>
        private readonly Dictionary<int, System.Windows.Media.Imaging.BitmapImage> _fullImageCache = new();
        // 大图 URL 列表（优先 original_images，缺失回退到 images）
        private readonly List<string> _fullPaths = new();
        /// <summary>
        /// Cancels the previous full-image load when the user switches images before it finishes.
        /// </summary>
        private CancellationTokenSource? _previewCts;
        /// <summary>
        /// Index of the image shown in the preview; ShowPreviewAsync compares against it after
        /// awaiting to drop stale results.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Set once the purchase list contains this page or a purchase succeeds; Get_Click does
        /// nothing while it is true.
        /// </summary>
        private bool _owned;
        /// <summary>
        /// Path of a completed .ggmz for this page; Deploy_Click requires it to be set and the file
        /// to exist.
        /// </summary>
        private string? _downloadedZip;
        /// <summary>
        /// A DownloadTaskService task this window follows through PropertyChanged instead of
        /// running its own transfer; cleared when that task stops being active.
        /// </summary>
        private DownloadTask? _mirrorTask;
        /// <summary>
        /// Token source of the transfer started by RunDownloadAsync; the same object is stored in
        /// the task's Cts, so cancelling from either side stops the stream.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// Together with _isPaused this gives three states: idle (both false), transferring, or
        /// paused; UpdateTransferButtons reads them in that order.
        /// </summary>
        private bool _isDownloading;
        private bool _isPaused;
        // 极速下载状态（收费 + 七牛带宽，严禁误触）
        private bool _isFastPending;      // 正在查询/确认（防止重复点击计费）
        private bool _fastEnabled = true;  // 是否可极速下载
        private bool _fastQuerying;        // 正在查询可用性（此时极速按钮保持不可用）
        private bool _fastQueryFailed;     // 查询失败（需要显示"重试"，而不是直接禁用）
        private long _fastCost;           // 极速下载预计费用
        private bool _fastTransfer;        // 当前传输由极速按钮触发
        /// <summary>
        /// The ".part" file of the current or last transfer, used by both resume buttons to get the
        /// byte offset from its length.
        /// </summary>
        private string? _downloadPath;
        // 实际下载地址：极速为七牛签名 URL，普通下载为服务端返回的慢速地址
        private string? _activeDownloadUrl;

        /// <summary>
        /// When api is null a fresh ApiService is created, so login state then comes only from the
        /// token set later in CheckPurchase or the click handlers.
        /// </summary>
        public PageDetailWindow(GamePage page, ApiService? api = null)
        {
            InitializeComponent();
            _page = page;
            // With no running Application the owner stays null and the window is unowned.
            Owner = Application.Current?.MainWindow;
            _api = api ?? new ApiService(SettingsHelper.Load().RelayServerUrl);

            TxtName.Text = page.Name;
            TxtId.Text = "ID: " + page.Id;
            // The ID badge is hidden when the page has no id.
            BadgeId.Visibility = string.IsNullOrWhiteSpace(page.Id) ? Visibility.Collapsed : Visibility.Visible;
            TxtEngine.Text = page.Engine;
            TxtStyle.Text = page.Style;
            TxtPrice.Text = page.PriceDisplay;
            TxtSize.Text = page.SizeDisplay;
            // Falls back to the creation time when no update time is set.
            TxtUpdated.Text = string.IsNullOrWhiteSpace(page.UpdatedAt) ? page.CreatedAt : page.UpdatedAt;
            TxtClient.Text = string.IsNullOrWhiteSpace(page.ClientDir) ? "-" : "✅ 配备独立端";
            TxtClient.Foreground = string.IsNullOrWhiteSpace(page.ClientDir)
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(160, 144, 128))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 143, 94));
            TxtDescription.Text = page.Description ?? "";

            FeaturesList.ItemsSource = page.Tags;

            // 未通过注册验证：按标签识别
            bool unverified = (page.Tags ?? new List<string>())
                .Any(t => t != null && t.Contains("未验证注册登录", StringComparison.Ordinal));
            PanelUnverified.Visibility = unverified ? Visibility.Visible : Visibility.Collapsed;

            // 资源文件信息
            var serverFile = page.ZipFile ?? "";
            var serverLocal = serverFile.Split('?')[0];
            TxtServerFile.Text = System.IO.Path.GetFileName(serverLocal) ?? page.ZipFile;
            // Both an empty value and the literal "-" count as no patch; the launcher line below
            // treats "-" the same way.
            TxtPatchFile.Text = !string.IsNullOrWhiteSpace(page.PatchUrl) && page.PatchUrl != "-"
                ? page.PatchUrl : "无";
            TxtLauncherFile.Text = !string.IsNullOrWhiteSpace(page.LauncherUrl) && page.LauncherUrl != "-"
                ? page.LauncherUrl : "通用登录器";

            // Login is judged from the token the ApiService already holds, and it only affects the
            // button caption below.
            bool loggedIn = !string.IsNullOrWhiteSpace(_api.Token);

            // 限时免费：原价划掉并标注"限时免费"
            if (page.IsLimitedFree)
            {
                // Every branch of this if/else overwrites the PriceDisplay text set earlier, e.g.
                // a limited-free page priced 500 shows "~~500~~  限时免费".
                TxtPrice.Text = page.Price <= 0 ? "限时免费" : $"~~{page.Price:N0}~~  限时免费";
            }
            else if (page.Price <= 0)
            {
                TxtPrice.Text = "免费";
            }
            else
            {
                TxtPrice.Text = $"{page.Price:N0} 贡献点";
            }
            // Three captions: paid and logged in shows the price, paid and not logged in asks to
            // log in first, and free shows the free-get caption.
            BtnGet.Content = page.Price > 0 ? (loggedIn ? $"{page.Price:N0} 贡献点购买" : "登录后购买") : "免 费 获 取";

            // Resources stay hidden and the get panel decides visibility until CheckPurchase
            // finishes; ApplyZipAvailability uses the list's ZipLocalAvailable value for now.
            _owned = false;
            PanelResources.Visibility = Visibility.Collapsed;
            ApplyZipAvailability();

            // 进入详情时先用列表预览，再后台拉详情校正
            Loaded += async (_, _) =>
            {
                // Keeps the preview box at 16:10, e.g. an 800 px wide border gets a height of 500
                // px.
                ImgBorder.Height = ImgBorder.ActualWidth * 10.0 / 16.0;
                // The first image load uses only the list data, so something is shown before the
                // detail request returns.
                LoadImages(page.Images, page.OriginalImages);
                CheckExistingDownload();
                // This runs after CheckExistingDownload has only queued its disk scan, so the
                // background task state is applied first and the scan result arrives later on the
                // UI thread.
                AttachActiveDownloadIfAny();

                // Defaults to the list's image lists; they are replaced only by non-empty lists
                // from the detail response.
                var thumbs = page.Images;
                var originals = page.OriginalImages;
                try
                {
                    // Any failure of this call is swallowed by the catch below and leaves the list
                    // values in place.
                    var detail = await _api.GetPageDetail(page.Id);
                    if (detail != null)
                    {
                        // 集中记录服务器端本地资源状态，按钮显隐由此决定
                        page.ZipLocalAvailable = detail.ZipLocalAvailable;

                        // 详情实时读取真实大小，覆盖列表里的旧值
                        if (detail.SizeMb > 0)
                            page.SizeMb = detail.SizeMb;
                        // Empty or missing lists in the detail never replace what the list already
                        // supplied.
                        if (detail.OriginalImages != null && detail.OriginalImages.Count > 0)
                            originals = detail.OriginalImages;
                        if (detail.Images != null && detail.Images.Count > 0)
                            thumbs = detail.Images;
                        // Applied again because the detail may have changed ZipLocalAvailable,
                        // which decides whether the normal download button is shown.
                        ApplyZipAvailability();
                    }
                }
                catch { /* 离线或接口缺失：保持列表数据即可 */ }

                // 首次 LoadImages 用的是列表数据，拿到详情里的原图/缩略图后再加载一次
                if ((originals != null && originals.Count > 0) || !ReferenceEquals(thumbs, page.Images))
                    LoadImages(thumbs, originals);

                // Ownership is checked last, after the detail refresh, so the resource panel only
                // appears once purchase state is known.
                await CheckPurchase();
            };
        }

        /// <summary>
        /// Shows or hides the purchase panel; the resources panel is toggled separately by the
        /// callers.
        /// </summary>
        private void SetGetPanelVisible(bool visible)
        {
            PanelGet.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>若该版本已有进行中的下载任务，挂接进度镜像（关窗后重开不丢进度）</summary>
        private void AttachActiveDownloadIfAny()
        {
            // Matches on page id and IsActive, taking the first such task if there are several.
            var task = DownloadTaskService.Tasks.FirstOrDefault(x => x.Id == _page.Id && x.IsActive);
            if (task == null) return;
            _mirrorTask = task;
            // The handler removes itself when the task stops being active, which ends the
            // mirroring.
            task.PropertyChanged += Mirror_PropertyChanged;
            AppendLog("检测到该版本正在后台下载...");
            // The window flags copy the task's state so the pause button and the mode (fast or
            // normal) match the running transfer.
            _isDownloading = true;
            _isPaused = false;
            _fastTransfer = task.IsFast;
            UpdateTransferButtons();
            UpdateProgress(task.Progress, $"下载中... {task.Progress}% ({task.Detail})");
        }

        /// <summary>
        /// Reacts to Progress and Status changes of the mirrored task; the values are read before
        /// SafeInvoke so the dispatched code shows the values of this notification.
        /// </summary>
        private void Mirror_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_mirrorTask == null) return;
            if (e.PropertyName == nameof(DownloadTask.Progress))
            {
                var pct = _mirrorTask.Progress;
                var detail = _mirrorTask.Detail;
                SafeInvoke(() => UpdateProgress(pct, $"下载中... {pct}% ({detail})"));
            }
            else if (e.PropertyName == nameof(DownloadTask.Status) && !_mirrorTask.IsActive)
            {
                // 任务结束（完成/失败/取消）：解除镜像，并在完成时启用部署
                var done = _mirrorTask.Status == "已完成";
                // Unsubscribed and cleared before dispatching, so later notifications from the
                // same task are ignored.
                _mirrorTask.PropertyChanged -= Mirror_PropertyChanged;
                _mirrorTask = null;
                SafeInvoke(() =>
                {
                    _isDownloading = false;
                    _isPaused = false;
                    _fastTransfer = false;
                    // The completed file is looked up at the path both download kinds write to, so
                    // this works for normal and fast transfers alike.
                    var (finalPath, _) = GetFastDownloadPaths();
                    // Deploy is enabled only when the task ended as completed and the .ggmz is on
                    // disk; a failed or cancelled task just resets the buttons.
                    if (done && File.Exists(finalPath))
                    {
                        _downloadedZip = finalPath;
                        BtnDeploy.IsEnabled = true;
                        BtnDeploy.Content = "🚀 一键部署";
                        AppendLog("✅ 后台下载已完成");
                    }
                    UpdateTransferButtons();
                });
            }
        }

        /// <summary>
        /// Scans the deploy drive for a finished archive and for an existing deployment of this
        /// page, then updates the buttons and file labels on the UI thread.
        /// </summary>
        private void CheckExistingDownload()
        {
            // 后台线程读本地文件/部署配置，结果再切回UI线程（不阻塞首屏）
            var drive = SettingsHelper.Load().DeployDrive ?? "D";
            _ = Task.Run(() =>
            {
                string? ggmzPath = null;
                string? patchText = null;
                string? launcherName = null;
                try
                {
                    // With drive "D" and id "42" this checks D:\DORROLIX\down\DORROLIX_42.ggmz.
                    var ggmzCheck = Path.Combine(drive + ":\\DORROLIX\\down", "DORROLIX_" + _page.Id + ".ggmz");
                    // A finished .ggmz enables deploy; a leftover .part alone is not counted here.
                    if (File.Exists(ggmzCheck)) ggmzPath = ggmzCheck;

                    // 检测是否已部署（DORROLIX_<版本ID> 目录下的 dorrolix.config）
                    var deployDir = Path.Combine(drive + ":\\DORROLIX", "DORROLIX_" + _page.Id);
                    var cfgPath = Path.Combine(deployDir, "dorrolix.config");
                    if (File.Exists(cfgPath))
                    {
                        // The config is read as a flat JSON object of strings; a value of another
                        // type throws into the catch below, but an archive path already found
                        // above stays set.
                        var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(cfgPath, Encoding.UTF8));
                        if (dict != null)
                        {
                            if (dict.TryGetValue("patch_dir", out var pd) && !string.IsNullOrWhiteSpace(pd))
                            {
                                // Files are counted recursively under <patch_dir>\Data, e.g. patch
                                // dir "p1" holding 12 files shows "p1 (12个文件)".
                                var patchData = Path.Combine(deployDir, pd, "Data");
                                if (Directory.Exists(patchData))
                                {
                                    var fileCount = Directory.GetFiles(patchData, "*", SearchOption.AllDirectories).Length;
                                    patchText = pd + " (" + fileCount + "个文件)";
                                }
                            }
                            if (dict.TryGetValue("launcher_file", out var lf) && !string.IsNullOrWhiteSpace(lf))
                                launcherName = System.IO.Path.GetFileName(lf);
                        }
                    }
                }
                catch { /* 本地检测失败，按未下载 */ }

                // Only values the scan found are written, so labels set by the constructor stay
                // otherwise.
                SafeInvoke(() =>
                {
                    if (ggmzPath != null)
                    {
                        _downloadedZip = ggmzPath;
                        BtnDownload.Cursor = System.Windows.Input.Cursors.Hand;
                        BtnDeploy.IsEnabled = true;
                        BtnDeploy.Content = "🚀 一键部署";
                        AppendLog("检测到已下载文件: " + System.IO.Path.GetFileName(ggmzPath));
                        UpdateTransferButtons();
                    }
                    if (patchText != null)
                        TxtPatchFile.Text = patchText;
                    if (launcherName != null)
                        TxtLauncherFile.Text = launcherName;
                });
            });
        }

        /// <summary>
        /// Decides between the purchase panel and the resources panel using the stored auth token
        /// and the server's list of purchased page ids.
        /// </summary>
        private async Task CheckPurchase()
        {
            // Reads the token from saved settings rather than the ApiService, so a login made
            // after this window opened is picked up.
            var token = SettingsHelper.Load().AuthToken;
            if (string.IsNullOrEmpty(token))
            {
                SetGetPanelVisible(true);
                return;
            }

            // The token is pushed into the ApiService before the authenticated call.
            _api.SetToken(token);
            try
            {
                var purchased = await _api.GetPurchasedPages();
                if (purchased.Contains(_page.Id))
                {
                    _owned = true;
                    BtnGet.Cursor = System.Windows.Input.Cursors.Arrow;
                    SetGetPanelVisible(false);
                    PanelResources.Visibility = Visibility.Visible;
                    // Not awaited: the fast-download query updates its own buttons when it
                    // finishes.
                    _ = LoadFastFreeRemaining(); // 静默查询极速下载可用性（不做任何提示）
                }
                else
                {
                    SetGetPanelVisible(true);
                }
            }
            catch
            {
                SetGetPanelVisible(true);
            }
        }

        /// <summary>
        /// Queries whether fast download is enabled and available for this page and stores its
        /// cost, leaving the fast button hidden, shown, or turned into a retry button.
        /// </summary>
        private async Task LoadFastFreeRemaining()
        {
            // Re-entrancy guard: a second call while a query runs returns at once, and the flag is
            // cleared in finally.
            if (_fastQuerying) return;
            _fastQuerying = true;
            try
            {
                // Fast download stays unavailable until the query proves otherwise, so a click
                // during the query does not start it.
                _fastEnabled = false;
                _fastQueryFailed = false;
                BtnFastDownload.Visibility = Visibility.Collapsed;
                BtnFastInfo.Visibility = Visibility.Collapsed;

                // 查询稍慢时才显示"查询中"，避免按钮在极短时间内来回切换
                _ = Task.Delay(350).ContinueWith(_ =>
                {
                    if (!_fastQuerying) return;
                    SafeInvoke(() =>
                    {
                        if (!_fastQuerying) return;
                        BtnFastDownload.Content = "⏳ 查询中…";
                        BtnFastDownload.IsEnabled = false;
                        BtnFastDownload.Visibility = Visibility.Visible;
                    });
                }, TaskScheduler.FromCurrentSynchronizationContext());

                var cfg = await _api.GetClientConfig();
                // Enabled only when the client config holds "fast_download" equal to "1"; a null
                // config or any other value hides the button without offering a retry.
                _fastEnabled = cfg != null && cfg.TryGetValue("fast_download", out var fd) && fd == "1";
                if (!_fastEnabled)
                {
                    BtnFastDownload.Visibility = Visibility.Collapsed;
                    return;
                }

                (bool Ok, long Cost, long SizeMb, long FreeRemaining, bool HasFile, string? Message) quote = await _api.QuoteFastDownload(_page.Id);
                // A failed quote becomes a retry button; _fastQueryFailed makes FastDownload_Click
                // call this method again instead of downloading.
                if (!quote.Ok)
                {
                    // 接口暂时不可用时提供重试，避免按钮永久消失
                    _fastEnabled = false;
                    _fastQueryFailed = true;
                    BtnFastDownload.Content = "⚡ 重试";
                    BtnFastDownload.IsEnabled = true;
                    BtnFastDownload.Visibility = Visibility.Visible;
                    return;
                }

                // 服务端资源文件未就绪：直接藏掉极速下载，免得玩家白点
                if (!quote.HasFile)
                {
                    _fastEnabled = false;
                    BtnFastDownload.Visibility = Visibility.Collapsed;
                    return;
                }

                _fastEnabled = true;
                BtnFastDownload.Visibility = Visibility.Visible;
                BtnFastInfo.Visibility = Visibility.Visible;
                // The cost is kept for the tooltip; UpdateTransferButtons then sets the fast
                // button's text and enabled state.
                _fastCost = quote.Cost;
                UpdateTransferButtons();
            }
            catch
            {
                _fastEnabled = false;
                _fastQueryFailed = true;
                BtnFastDownload.Content = "⚡ 重试";
                BtnFastDownload.IsEnabled = true;
                BtnFastDownload.Visibility = Visibility.Visible;
            }
            finally
            {
                _fastQuerying = false;
                // Re-run because the hint shown when the server file is gone depends on
                // _fastEnabled.
                ApplyZipAvailability();
            }
        }

        /// <summary>
        /// Rebuilds the gallery from thumbnail URLs and their matching full-size URLs, then starts
        /// loading the first preview.
        /// </summary>
        private void LoadImages(List<string> images, List<string>? originals = null)
        {
            // All three collections are cleared together so indices stay aligned; with no images
            // the method returns with an empty gallery.
            _thumbs.Clear();
            _fullImageCache.Clear();
            _fullPaths.Clear();
            if (images == null || images.Count == 0) return;
            // Without originals the thumbnails also serve as full-size sources.
            if (originals == null) originals = images;

            // 缩略图按 130 像素高度解码
            for (int i = 0; i < images.Count; i++)
            {
                var img = images[i];
                // If the originals list is shorter, the thumbnail URL stands in for the missing
                // full-size one.
                var orig = i < originals.Count ? originals[i] : img;
                // Blank entries and entries whose bitmap cannot be created add to neither list,
                // e.g. ["a", "", "c"] gives thumbnails 0 = a and 1 = c with _fullPaths [orig a,
                // orig c].
                if (string.IsNullOrWhiteSpace(img)) continue;
                try
                {
                    var tb = CreateBitmap(img, 130);
                    // Frozen bitmaps can be shared across threads and are not tracked for changes.
                    if (tb.CanFreeze) tb.Freeze();
                    // Index is the count before Add, which equals the item's position in _thumbs.
                    _thumbs.Add(new ThumbItem { Index = _thumbs.Count, Source = tb });
                    _fullPaths.Add(orig);
                }
                catch { }
            }
            // The first image is always selected; the strip and arrows appear only when there are
            // two or more images.
            if (_thumbs.Count > 0)
            {
                _currentIndex = 0;
                _thumbs[0].IsActive = true;
                TxtNoPreview.Visibility = Visibility.Collapsed;
                ThumbList.ItemsSource = _thumbs;
                LblImageCount.Text = $"{_thumbs.Count} 张";
                if (_thumbs.Count > 1)
                {
                    ThumbPanel.Visibility = Visibility.Visible;
                    BtnPrev.Visibility = Visibility.Visible;
                    BtnNext.Visibility = Visibility.Visible;
                }
                // Not awaited; the preview sets its own loading text and result.
                _ = ShowPreviewAsync(0);
            }
        }

        /// <summary>大图：先查缓存 → 后台下载并解码（1600px 高度上限）→ 就绪后显示</summary>
        private async Task ShowPreviewAsync(int index)
        {
            // A cached bitmap is shown at once, before any range check or network work.
            if (_fullImageCache.TryGetValue(index, out var cached))
            {
                ImgPreview.Source = cached;
                TxtLoading.Visibility = Visibility.Collapsed;
                return;
            }
            if (index < 0 || index >= _fullPaths.Count) return;

            // The previous load is cancelled so its late result cannot replace the current image.
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            _previewCts = new CancellationTokenSource();
            var ct = _previewCts.Token;

            // 不闪缩略图：直接转圈，原图就绪后一次性显示
            ImgPreview.Source = null;
            TxtLoadingLabel.Text = "加载中...";
            TxtLoading.Visibility = Visibility.Visible;

            // Progress is reported from the download loop and marshalled to the UI; a negative
            // value shows the plain loading label.
            var img = await LoadFullImageAsync(index, ct,
                pct => SafeInvoke(() => TxtLoadingLabel.Text = pct < 0 ? "加载中..." : $"加载中... {pct}%"));
            // If the user moved to another image or the load was cancelled meanwhile, the result
            // is discarded and not cached.
            if (index != _currentIndex || ct.IsCancellationRequested) return;

            // A failed load (null) is not cached, so returning to that image tries the download
            // again.
            if (img != null)
                _fullImageCache[index] = img;
            ImgPreview.Source = img;
            TxtLoading.Visibility = Visibility.Collapsed;
            TxtNoPreview.Visibility = img != null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Downloads one full-size image and decodes it off the UI thread; any download or decode
        /// failure yields null.
        /// </summary>
        private async Task<System.Windows.Media.Imaging.BitmapImage?> LoadFullImageAsync(
            int index, CancellationToken ct, Action<int>? onProgress = null)
        {
            if (index < 0 || index >= _fullPaths.Count) return null;
            var url = _fullPaths[index];

            byte[] imgBytes;
            try { imgBytes = await DownloadBytesAsync(url, ct, onProgress); }
            catch { return null; }

            // 统一用内存字节流解码；高度上限 1600px，按比例缩放
            try
            {
                // Decoding runs on the thread pool; the frozen bitmap can then be assigned on the
                // UI thread.
                return await Task.Run(() =>
                {
                    var tb = new System.Windows.Media.Imaging.BitmapImage();
                    tb.BeginInit();
                    tb.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // With only DecodePixelHeight set, WPF decodes to that height and scales the
                    // width to keep the aspect ratio.
                    tb.DecodePixelHeight = 1600;   // 高度上限，原图更大时按原比例缩小
                    // OnLoad reads the whole stream during EndInit, so the bitmap does not depend
                    // on the stream afterwards.
                    tb.StreamSource = new MemoryStream(imgBytes);
                    tb.EndInit();
                    if (tb.CanFreeze) tb.Freeze();
                    return tb;
                }, ct);
            }
            catch { return null; }
        }

        /// <summary>
        /// Streams a URL into memory with a two-minute timeout, reporting whole percentages when
        /// the server sends a Content-Length.
        /// </summary>
        private async Task<byte[]> DownloadBytesAsync(string url, CancellationToken ct, Action<int>? onProgress)
        {
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            // Returns after the headers so the body can be read in chunks for progress; a
            // non-success status throws from the next line.
            using var response = await client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            var total = response.Content.Headers.ContentLength;
            using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var ms = new System.IO.MemoryStream();
            var buffer = new byte[8192];
            long read = 0;
            for (;;)
            {
                var n = await stream.ReadAsync(buffer, ct);
                if (n <= 0) break;
                await ms.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;
                // Without a known length there is no progress callback, e.g. 50,000 of 200,000
                // bytes reports 25.
                if (total > 0)
                    onProgress?.Invoke((int)(read * 100 / total));
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Builds a thumbnail bitmap decoded to the given height from an application resource or an
        /// absolute URI.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage CreateBitmap(string path, int decodeHeight)
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // / 开头 = 程序内资源；否则按完整 URI 加载
            bmp.UriSource = path.StartsWith("/") ? new Uri("pack://application:,,," + path) : new Uri(path);
            bmp.DecodePixelHeight = decodeHeight; // 高度定上限，等比按原宽高比缩小
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.Default; // 按需解码
            bmp.EndInit();
            return bmp;
        }

        /// <summary>
        /// Selects an image by index, ignoring indices outside either list, which also makes the
        /// arrow buttons stop at both ends.
        /// </summary>
        private async void ShowImage(int index)
        {
            if (index < 0 || index >= _thumbs.Count) return;
            if (index >= _fullPaths.Count) return;
            foreach (var t in _thumbs) t.IsActive = false;
            _thumbs[index].IsActive = true;
            _currentIndex = index;

            // Resetting ItemsSource makes the thumbnail list rebuild its items so the new active
            // highlight is drawn.
            ThumbList.ItemsSource = null;
            ThumbList.ItemsSource = _thumbs;
            await ShowPreviewAsync(index);
        }

        private void Thumb_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked element's Tag carries its ThumbItem, whose Index selects the image.
            if (sender is FrameworkElement fe && fe.Tag is ThumbItem ti)
                ShowImage(ti.Index);
        }

        private void PrevImage_Click(object sender, RoutedEventArgs e)
        {
            // At the first image this passes -1, which ShowImage ignores.
            ShowImage(_currentIndex - 1);
        }

        private void NextImage_Click(object sender, RoutedEventArgs e)
        {
            ShowImage(_currentIndex + 1);
        }

        private void Preview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 打开大图查看器，从当前图片开始
            if (_fullPaths.Count == 0) return;
            e.Handled = true;
            // Opens the viewer over the full-size URLs, starting at the image currently previewed.
            ImageViewerWindow.Open(Window.GetWindow(this), _fullPaths, _currentIndex, _page.Name);
        }

        private void ThumbScrollLeft_Click(object sender, RoutedEventArgs e)
        {
            // Scrolls by 200 px per click; the ScrollViewer clamps the offset at both ends.
            ThumbScrollViewer.ScrollToHorizontalOffset(ThumbScrollViewer.HorizontalOffset - 200);
        }

        private void ThumbScrollRight_Click(object sender, RoutedEventArgs e)
        {
            ThumbScrollViewer.ScrollToHorizontalOffset(ThumbScrollViewer.HorizontalOffset + 200);
        }

        private void Border_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double click toggles maximised and normal; a single left press drags the window.
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Buys or claims the page; after success the resources panel and the fast-download query
        /// replace the purchase panel.
        /// </summary>
        private async void Get_Click(object sender, RoutedEventArgs e)
        {
            if (_owned) return;
            BtnGet.Cursor = System.Windows.Input.Cursors.Arrow;

            var token = SettingsHelper.Load().AuthToken;
            // Without a saved token only a warning is shown and the button caption is reset.
            if (string.IsNullOrWhiteSpace(token))
            {
                DarkDialog.ShowWarning("请先登录 DORROLIX 账号后再获取");
                BtnGet.IsEnabled = true;
                BtnGet.Content = "免 费 获 取";
                return;
            }

            // 付费版本需二次确认
            if (_page.Price > 0)
            {
                if (!DarkDialog.ShowConfirm($"购买《{_page.Name}》将消耗 {_page.Price:N0} 贡献点。\n\n确认购买？", "版本购买"))
                {
                    BtnGet.IsEnabled = true;
                    BtnGet.Content = $"{_page.Price:N0} 贡献点购买";
                    return;
                }
            }

            _api.SetToken(token);
            BtnGet.Content = "获取中...";
            // BuyPage returns success, the points actually charged and an optional error message.
            var (ok, cost, message) = await _api.BuyPage(_page.Id);
            if (!ok)
            {
                DarkDialog.ShowWarning("获取失败：" + (message ?? "未知错误"));
                BtnGet.IsEnabled = true;
                BtnGet.Content = _page.Price > 0 ? $"{_page.Price:N0} 贡献点购买" : "免 费 获 取";
                return;
            }

            // A charge of zero logs a plain "obtained" message instead of the spend.
            AppendLog(cost > 0 ? $"✅ 已购买，消耗 {cost:N0} 贡献点" : "✅ 版本已获取，可下载");
            _owned = true;
            SetGetPanelVisible(false);
            PanelResources.Visibility = Visibility.Visible;
            // Not awaited; the fast button appears when its query completes.
            _ = LoadFastFreeRemaining();
            // 付费扣费后同步刷新顶部余额
            if (cost > 0)
            {
                var mainVm = Application.Current.MainWindow?.DataContext as ViewModels.MainViewModel;
                if (mainVm != null && mainVm.IsLoggedIn)
                    mainVm.RefreshAccountInfo(true);
            }
        }

        /// <summary>
        /// One button for the normal transfer: pause while running, resume a paused .part, or start
        /// a new download.
        /// </summary>
        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            // While a fast transfer runs this button does nothing; the fast button owns pause for
            // that mode.
            if (_fastTransfer && _isDownloading) return;

            // 暂停当前下载
            if (_isDownloading)
            {
                // _isPaused is set before cancelling so the cancellation handler in
                // RunDownloadAsync records the task as paused rather than cancelled.
                _isDownloading = false;
                _isPaused = true;
                // A mirrored background task is paused through the service; a transfer owned by
                // this window is stopped by cancelling its token.
                if (_mirrorTask != null) DownloadTaskService.Pause(_mirrorTask);
                else _downloadCts?.Cancel();
                AppendLog("⏸ 下载已暂停");
                UpdateTransferButtons();
                return;
            }

            // 继续下载
            if (_isPaused && !_fastTransfer && !string.IsNullOrEmpty(_downloadPath) && File.Exists(_downloadPath))
            {
                if (!EnsureSingleDownload(fast: false)) return;

                _isPaused = false;
                _isDownloading = true;
                _fastTransfer = false;
                AppendLog("▶ 继续下载: " + Path.GetFileName(_downloadPath));
                UpdateTransferButtons();
                // Strips the 5-character ".part" suffix to get the target name.
                var finalPath = _downloadPath.EndsWith(".part") ? _downloadPath[..^5] : _downloadPath;
                // The current .part length becomes the Range offset, so only the remainder is
                // requested.
                _ = Task.Run(() => RunDownloadAsync(_downloadPath, finalPath, new FileInfo(_downloadPath).Length, fast: false));
                return;
            }

            await StartNewDownloadAsync(useExistingUrl: false);
        }

        /// <summary>
        /// Explains the fast-download pricing; when the server copy is gone it adds that only fast
        /// download is possible.
        /// </summary>
        private void BtnFastInfo_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var netNote = _page.ZipLocalAvailable ? "" : "\n\n该版本本地文件已清除，只能使用极速下载。";
            DarkDialog.ShowInfo(
                "极速下载的文件存放在「七牛云」对象存储上，由七牛 CDN 直连玩家，\n" +
                "不经过本站服务器，因此速度远快于普通下载。\n\n" +
                "七牛云按「存储容量 + 下载流量」向本站收费。本功能收取的贡献点\n" +
                "不产生任何利润，仅用于贴补这部分存储与流量成本。\n\n" +
                "贡献点不用花钱买：上传自己的版本、被其他玩家有效下载就能获得。\n\n" +
                "计费规则：每 1MB 扣 1 贡献点，不足 1MB 按 1MB 算，单次最低 100 贡献点。\n" +
                "每次下载单独计费；暂停后继续同一份下载不会重复扣费。" + netNote,
                "极速下载说明");
        }

        /// <summary>
        /// The fast button: pauses or resumes a fast transfer, retries a failed availability query,
        /// or runs quote, confirm and charge before starting a new fast transfer.
        /// </summary>
        private async void FastDownload_Click(object sender, RoutedEventArgs e)
        {
            if (_fastTransfer)
            {
                // Pausing a fast transfer follows the same steps as a normal one, with _isPaused
                // set before cancelling.
                if (_isDownloading)
                {
                    _isDownloading = false;
                    _isPaused = true;
                    if (_mirrorTask != null) DownloadTaskService.Pause(_mirrorTask);
                    else _downloadCts?.Cancel();
                    AppendLog("⏸ 极速下载已暂停");
                    UpdateTransferButtons();
                    return;
                }

                // Resuming reuses the signed URL already in _activeDownloadUrl and the .part
                // length, with no new quote and no new charge.
                if (_isPaused && !string.IsNullOrEmpty(_downloadPath) && File.Exists(_downloadPath))
                {
                    _isPaused = false;
                    _isDownloading = true;
                    // Strips the 5-character ".part" suffix. For example, "DORROLIX_42.ggmz.part"
                    // becomes "DORROLIX_42.ggmz".
                    var finalPath = _downloadPath.EndsWith(".part") ? _downloadPath[..^5] : _downloadPath;
                    var resumeFrom = new FileInfo(_downloadPath).Length;
                    AppendLog("▶ 继续极速下载");
                    UpdateTransferButtons();
                    _ = Task.Run(() => RunDownloadAsync(_downloadPath, finalPath, resumeFrom, fast: true));
                    return;
                }
            }

            // A normal transfer in progress blocks starting a fast one.
            if (_isDownloading)
            {
                DarkDialog.ShowInfo("本地下载正在进行中。\n\n请先暂停或等它结束，再开始极速下载。", "极速下载");
                return;
            }

            // 查询失败时此按钮为「重试」：重新查询可用性
            if (_fastQueryFailed)
            {
                _ = LoadFastFreeRemaining();
                return;
            }

            // The warning text depends on whether the server still has its local copy.
            if (!_fastEnabled)
            {
                DarkDialog.ShowWarning(_page.ZipLocalAvailable
                    ? "极速下载当前不可用。\n\n该版本尚未转存到七牛，或服务器未启用七牛云存储，请使用慢速下载。"
                    : "极速下载当前不可用。\n\n该版本本地文件已清除，暂时无法下载。",
                    "极速下载");
                return;
            }
            // The pending flag blocks a second click from requesting a second charge; finally
            // clears it on every exit path.
            if (_isFastPending) return; // 防止重复点击 / 重复扣费
            _isFastPending = true;
            try
            {
                var token = SettingsHelper.Load().AuthToken;
                if (string.IsNullOrWhiteSpace(token))
                {
                    DarkDialog.ShowInfo("请先登录 DORROLIX 账号后再下载。", "需要登录");
                    return;
                }
                _api.SetToken(token);

                BtnFastDownload.Content = "⏳ 查询中…"; BtnFastDownload.IsEnabled = false;
                (bool Ok, long Cost, long SizeMb, long FreeRemaining, bool HasFile, string? Message) quote;
                // The finally restores the button whether the quote succeeds or throws.
                try { quote = await _api.QuoteFastDownload(_page.Id); }
                finally { UpdateFastButton(); BtnFastDownload.IsEnabled = true; }

                // Availability is checked again at click time, since it may have changed since the
                // silent query.
                if (!quote.Ok)
                {
                    DarkDialog.ShowWarning(string.IsNullOrWhiteSpace(quote.Message)
                        ? "获取费用失败，请稍后重试。" : quote.Message);
                    return;
                }
                if (!quote.HasFile)
                {
                    DarkDialog.ShowWarning("该版本资源文件不存在或未上传，无法极速下载。\n请先联系管理确认资源文件。");
                    return;
                }

                // An existing finished archive needs confirmation and is deleted before a paid
                // re-download; a failed delete is ignored.
                var (quoteFinalPath, _) = GetFastDownloadPaths();
                if (File.Exists(quoteFinalPath))
                {
                    if (!DarkDialog.ShowConfirm($"已存在 {Path.GetFileName(quoteFinalPath)}，是否需要重新下载？\n\n重新下载会再次扣除贡献点。")) return;
                    try { File.Delete(quoteFinalPath); } catch { }
                }

                // Declining here returns before FastDownload is called, so nothing is charged.
                if (!DarkDialog.ShowConfirm(
                        $"⚡ 极速下载将扣除 {quote.Cost:N0} 贡献点\n\n" +
                        $"文件约 {quote.SizeMb:N0} MB，按 1MB = 1 贡献点计费，单次最低 100 贡献点。\n\n" +
                        "该文件存放在七牛云存储上，由七牛 CDN 直连提供高速下载。\n" +
                        "七牛按存储和下载流量收费，这里收取的贡献点全部用于\n" +
                        "贴补这部分存储与流量费用，不产生利润。\n\n确认开始？",
                        "极速下载"))
                    return;

                // 记录本次费用，用于按钮提示
                _fastCost = quote.Cost;

                BtnFastDownload.Content = "⏳ 查询中…"; BtnFastDownload.IsEnabled = false;
                (bool Ok, long Cost, string? Url, long Balance, string? Message) result;
                // This is the charging call; on success it returns the signed URL used for the
                // transfer.
                try { result = await _api.FastDownload(_page.Id); }
                finally { UpdateFastButton(); BtnFastDownload.IsEnabled = true; }

                if (!result.Ok || string.IsNullOrWhiteSpace(result.Url))
                {
                    DarkDialog.ShowWarning(string.IsNullOrWhiteSpace(result.Message)
                        ? "极速下载失败，请稍后重试。" : result.Message);
                    return;
                }

                if (result.Cost > 0) AppendLog($"⚡ 已扣除 {result.Cost:N0} 贡献点（{quote.SizeMb:N0} MB）");
                // RunDownloadAsync prefers this URL over the page's ZipFile, and fast resumes
                // reuse it.
                _activeDownloadUrl = result.Url;
                var mainVm = Application.Current.MainWindow?.DataContext as ViewModels.MainViewModel;
                if (mainVm != null && mainVm.IsLoggedIn) mainVm.RefreshAccountInfo(true);

                // 取回签名地址后立即以该地址开始下载
                await StartFastTransferAsync();
            }
            finally
            {
                _isFastPending = false;
            }
        }

        /// <summary>以已取回的七牛签名地址立即开始传输</summary>
        private async Task StartFastTransferAsync()
        {
            // 未能开始时复位传输状态
            if (!await StartNewDownloadAsync(useExistingUrl: true))
            {
                EndTransferUi(paused: false);
                return;
            }
            UpdateTransferButtons();
        }

        /// <summary>
        /// Kept as a named step after the fast API calls; it only recomputes all transfer buttons.
        /// </summary>
        private void UpdateFastButton()
        {
            UpdateTransferButtons();
        }

        /// <summary>
        /// Builds the same names StartNewDownloadAsync uses, e.g. drive "E" and id "7" gives
        /// E:\DORROLIX\down\DORROLIX_7.ggmz and its ".part", so both download kinds share one
        /// target.
        /// </summary>
        private (string FinalPath, string PartPath) GetFastDownloadPaths()
        {
            var drive = SettingsHelper.Load().DeployDrive ?? "D";
            var downDir = Path.Combine(drive + ":\\DORROLIX\\down");
            var finalPath = Path.Combine(downDir, "DORROLIX_" + _page.Id + ".ggmz");
            return (finalPath, finalPath + ".part");
        }

        /// <summary>
        /// Fast transfers skip the check; for normal ones, any other active tasks are listed and,
        /// after confirmation, paused.
        /// </summary>
        private bool EnsureSingleDownload(bool fast)
        {
            if (fast) return true;
            var others = DownloadTaskService.OtherActive(_page.Id);
            if (others.Count == 0) return true;
            // Shows at most five names, e.g. seven others list five and add a line with the total
            // of 7.
            var names = string.Join("\n", others.Take(5).Select(t => "· " + t.Name));
            if (others.Count > 5) names += $"\n· …等 {others.Count} 个";
            if (!DarkDialog.ShowConfirm(
                    "本地服务器不允许多个下载同时进行。\n\n" +
                    $"开始后将停止以下 {others.Count} 个下载：\n{names}\n\n" +
                    "已下载的部分会保留，可以稍后在「任务」里继续。",
                    "停止其他下载"))
                return false;
            // Each other task is paused through the service; declining the dialog returns false
            // and leaves them running.
            foreach (var t in others) DownloadTaskService.Pause(t);
            return true;
        }

        /// <summary>
        /// Prepares the target paths and launches RunDownloadAsync on the thread pool, returning
        /// false whenever the download does not start.
        /// </summary>
        private async Task<bool> StartNewDownloadAsync(bool useExistingUrl = false)
        {
            // Any earlier token is cancelled and dropped; RunDownloadAsync creates a new one for
            // the transfer it starts.
            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
            _downloadCts = null;

            // 服务器本地文件已清除时只能使用极速下载
            if (!useExistingUrl && !_page.ZipLocalAvailable)
            {
                AppendLog("该版本本地文件已清除，请使用极速下载。");
                DarkDialog.ShowInfo("该版本本地文件已清除，无法使用普通下载。\n\n请点击「⚡ 极速下载」。", "无法下载");
                return false;
            }
            // A blank ZipFile, or one holding a local Windows path such as "C:\...", counts as not
            // uploaded.
            if (string.IsNullOrWhiteSpace(_page.ZipFile) || _page.ZipFile.Contains(":\\"))
            {
                AppendLog("错误：该版本还没有上传资源文件，无法下载。");
                UpdateTransferButtons();
                return false;
            }

            if (!useExistingUrl)
            {
                var loginInfo = SettingsHelper.Load();
                var token = loginInfo.AuthToken;
                if (string.IsNullOrWhiteSpace(token))
                {
                    DarkDialog.ShowInfo("请先登录 DORROLIX 账号后再下载。", "需要登录");
                    return false;
                }
                _api.SetToken(token);
                if (!EnsureSingleDownload(fast: false)) return false;
                // The normal path fetches its own URL here; a blank result aborts before any file
                // is touched.
                var url = await _api.GetSlowDownloadUrl(_page.Id);
                if (string.IsNullOrWhiteSpace(url))
                {
                    AppendLog("获取下载地址失败，请稍后重试。");
                    DarkDialog.ShowWarning("获取下载地址失败，请确认已登录后重试。");
                    return false;
                }
                _activeDownloadUrl = url;
            }

            var drive = SettingsHelper.Load().DeployDrive ?? "D";
            var downDir = Path.Combine(drive + ":\\DORROLIX\\down");
            // Creates the download folder if needed; nothing is done when it already exists.
            Directory.CreateDirectory(downDir);

            var finalPath = Path.Combine(downDir, "DORROLIX_" + _page.Id + ".ggmz");
            var partPath = finalPath + ".part";

            // 存在完整文件：询问是否重下
            if (File.Exists(finalPath))
            {
                // Declining keeps the finished file and starts nothing.
                if (!DarkDialog.ShowConfirm("已存在 DORROLIX_" + _page.Id + ".ggmz，是否需要重新下载？"))
                    return false;
                // 删除旧文件后重新下载
                try { File.Delete(finalPath); } catch { }
            }

            // 存在未完成的 .part（意外中断）：提示续传
            if (File.Exists(partPath))
            {
                var existing = new FileInfo(partPath).Length;
                // A zero-length .part is not offered for resume and is overwritten by the fresh
                // start below.
                if (existing > 0)
                {
                    // Sizes are shown in whole MB, e.g. 1.5 MB shows as 1.
                    if (!DarkDialog.ShowConfirm($"检测到未完成的下载 ({existing / 1024 / 1024} MB)，是否继续下载？"))
                        return false;
                    _isPaused = false;
                    _isDownloading = true;
                    BeginTransferUi(fast: useExistingUrl);
                    AppendLog("▶ 续传: " + Path.GetFileName(partPath));
                    _downloadPath = partPath;
                    // Resuming passes the existing length as the Range offset; the mode follows
                    // useExistingUrl.
                    _ = Task.Run(() => RunDownloadAsync(partPath, finalPath, existing, fast: useExistingUrl));
                    return true;
                }
            }

            _downloadPath = partPath;
            _isPaused = false;
            _isDownloading = true;
            BeginTransferUi(fast: useExistingUrl);
            BtnDownload.Cursor = System.Windows.Input.Cursors.Hand;

            // A fresh start with offset 0 creates or truncates the .part.
            _ = Task.Run(() => RunDownloadAsync(partPath, finalPath, 0, fast: useExistingUrl));
            return true;
        }

        /// <summary>
        /// Records which button owns the transfer before the labels are recomputed.
        /// </summary>
        private void BeginTransferUi(bool fast)
        {
            _fastTransfer = fast;
            UpdateTransferButtons();
        }

        /// <summary>
        /// Turns the flags into button states: while transferring, the owning button becomes pause
        /// and the other is disabled; while paused, the owning button becomes resume; when idle the
        /// normal button shows whether a finished archive exists.
        /// </summary>
        private void UpdateTransferButtons()
        {
            if (_isDownloading)
            {
                if (_fastTransfer)
                {
                    BtnFastDownload.IsEnabled = true;
                    BtnFastDownload.Content = "⏸ 暂停";
                    BtnDownload.IsEnabled = false;
                    BtnDownload.Content = "⬇ 点击下载";
                }
                else
                {
                    BtnDownload.IsEnabled = true;
                    BtnDownload.Content = "⏸ 暂停";
                    BtnFastDownload.IsEnabled = false;
                    BtnFastDownload.Content = "⚡ 极速下载";
                }
                ApplyFastTooltip();
                return;
            }

            if (_isPaused)
            {
                // After a paused fast transfer the normal button stays enabled and would start a
                // separate download.
                if (_fastTransfer)
                {
                    BtnFastDownload.IsEnabled = true;
                    BtnFastDownload.Content = "▶ 继续极速下载";
                    BtnDownload.IsEnabled = true;
                    BtnDownload.Content = "⬇ 点击下载";
                }
                else
                {
                    BtnDownload.IsEnabled = true;
                    BtnDownload.Content = "▶ 继续下载";
                    // The fast button stays enabled only while fast download is known to be
                    // available.
                    BtnFastDownload.IsEnabled = _fastEnabled;
                    BtnFastDownload.Content = "⚡ 极速下载";
                }
                ApplyFastTooltip();
                return;
            }

            BtnDownload.IsEnabled = true;
            // "Downloaded" appears only when the recorded archive still exists on disk.
            BtnDownload.Content = !string.IsNullOrWhiteSpace(_downloadedZip) && File.Exists(_downloadedZip) ? "✅ 已下载" : "⬇ 点击下载";
            BtnFastDownload.IsEnabled = _fastEnabled;
            BtnFastDownload.Content = "⚡ 极速下载";
            ApplyFastTooltip();
        }

        /// <summary>
        /// The tooltip includes the cost and size once a quote has set a positive cost, and a
        /// generic text otherwise.
        /// </summary>
        private void ApplyFastTooltip()
        {
            BtnFastDownload.ToolTip = _fastCost > 0
                ? $"极速下载：约 {_fastCost} 贡献点（{_page.SizeMb} MB，1MB = 1 贡献点，最低 100）\n" +
                  "文件存放在七牛云，收费用于贴补存储与流量费用"
                : "极速下载（文件存放在七牛云，收费用于贴补存储与流量费用）";
        }

        /// <summary>
        /// Lays out the download buttons: with a server copy both are shown, otherwise the normal
        /// one is hidden and the fast one spans all three grid columns above a hint.
        /// </summary>
        private void ApplyZipAvailability()
        {
            var hasLocal = _page.ZipLocalAvailable;
            BtnDownload.Visibility = hasLocal ? Visibility.Visible : Visibility.Collapsed;

            if (hasLocal)
            {
                Grid.SetColumn(BtnFastDownload, 2);
                Grid.SetColumnSpan(BtnFastDownload, 1);
                TxtLocalGoneHint.Visibility = Visibility.Collapsed;
            }
            else
            {
                Grid.SetColumn(BtnFastDownload, 0);
                Grid.SetColumnSpan(BtnFastDownload, 3);
                // The hint tells whether fast download remains possible, which is why this runs
                // again after the fast query.
                TxtLocalGoneHint.Text = _fastEnabled
                    ? "该版本本地文件已清除，仅支持极速下载。"
                    : "该版本本地文件不可用，暂时无法下载。";
                TxtLocalGoneHint.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Streams the archive into the .part file with resume support, reports progress to this
        /// window and to the shared task entry, and renames the file when the stream ends.
        /// </summary>
        private async Task RunDownloadAsync(string zipPath, string finalPath, long resumeFrom, bool fast = false)
        {
            // Each run gets its own token source, also placed in the task so the task list can
            // pause or delete it.
            _downloadCts = new System.Threading.CancellationTokenSource();
            var ct = _downloadCts.Token;

            // 登记到后台下载任务列表（可在任务里暂停、继续、删除）
            var task = DownloadTaskService.GetOrAdd(_page.Id, _page.Name);
            task.Cts = _downloadCts;
            task.PartPath = zipPath;
            task.DeleteRequested = false;
            task.PauseRequested = false;
            task.IsFast = fast;
            // Lets the task list resume later from the current .part length, applying the same
            // single-download rule.
            task.ResumeAsync = () =>
            {
                var have = 0L;
                try { if (File.Exists(zipPath)) have = new FileInfo(zipPath).Length; } catch { }
                if (!EnsureSingleDownload(fast)) return Task.CompletedTask;
                return RunDownloadAsync(zipPath, finalPath, have, fast);
            };
            task.Status = "下载中";
            task.Detail = "准备中...";

            try
            {
                // 优先使用已取回的下载地址（极速签名 URL 或慢速地址）
                var downloadUrl = _activeDownloadUrl ?? _page.ZipFile;
                SafeInvoke(() => AppendLog("开始下载: down/" + Path.GetFileName(zipPath)));

                using var httpClient = new System.Net.Http.HttpClient();
                httpClient.Timeout = TimeSpan.FromMinutes(30);
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, downloadUrl);
                // Requests "bytes=resumeFrom-" so the server sends only the rest of the file.
                if (resumeFrom > 0)
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeFrom, null);

                using var response = await httpClient.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();

                // Only a 206 answer means the range was honoured; any other success status means
                // the full file was sent and the write restarts from zero.
                bool append = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                long totalTarget = -1;
                if (append)
                {
                    // 续传：总大小取 Content-Range 的右值，而不是本次剩余长度
                    var cr = response.Content.Headers.ContentRange;
                    // The total comes from Content-Range, e.g. resuming at 100 MB with "bytes
                    // 104857600-/524288000" gives 500 MB for the whole file.
                    if (cr != null && cr.Length != null)
                        totalTarget = cr.Length.Value;
                }
                else
                {
                    resumeFrom = 0;
                    if (response.Content.Headers.ContentLength is long cl && cl > 0)
                        totalTarget = cl;
                }
                // 响应里拿不到总大小时，回退到服务端记录的资源大小（MB）估算进度
                var estimatedTotal = false;
                // Without a size from the response, the page's size is used as an estimate, e.g.
                // 350 MB gives 367,001,600 bytes, shown with a "≈".
                if (totalTarget <= 0 && _page.SizeMb > 0)
                {
                    totalTarget = _page.SizeMb * 1024L * 1024;
                    estimatedTotal = true;
                }

                using var stream = await response.Content.ReadAsStreamAsync(ct);
                // Append keeps the bytes already on disk; Create overwrites the .part when the
                // server ignored the range.
                using var fileStream = new System.IO.FileStream(zipPath,
                    append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

                var buffer = new byte[8192];
                // Counting starts at the offset when appending, so the percentage covers the whole
                // file.
                long totalRead = append ? resumeFrom : 0;
                var speedTimer = System.Diagnostics.Stopwatch.StartNew();
                long lastRead = totalRead;

                while (true)
                {
                    int read = await stream.ReadAsync(buffer, ct);
                    if (read <= 0) break;

                    await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                    totalRead += read;

                    // The display updates at most every half second; the speed is the bytes since
                    // the last update over the elapsed time, e.g. 2,621,440 bytes in 0.5 s is 5120
                    // KB/s, shown as "5.0 MB/s".
                    if (speedTimer.Elapsed.TotalSeconds >= 0.5)
                    {
                        var kbPerSec = (totalRead - lastRead) / 1024.0 / speedTimer.Elapsed.TotalSeconds;
                        lastRead = totalRead;
                        speedTimer.Restart();
                        var speedText = kbPerSec >= 1024
                            ? $"{kbPerSec / 1024:F1} MB/s"
                            : $"{kbPerSec:F0} KB/s";

                        if (totalTarget > 0)
                        {
                            var pct = (int)(totalRead * 100 / totalTarget);
                            // Capped at 100 because an estimated total can be smaller than the
                            // real file.
                            if (pct > 100) pct = 100;
                            var sizeText = estimatedTotal ? "≈" + FormatSize(totalTarget) : FormatSize(totalTarget);
                            var doneText = FormatSize(totalRead);
                            var etaText = FormatEta(totalTarget - totalRead, kbPerSec);
                            // Task properties and the window are updated together on the UI
                            // thread.
                            SafeInvoke(() =>
                            {
                                task.Progress = pct;
                                task.Detail = $"{doneText}/{sizeText} / {speedText} / {etaText}";
                                UpdateProgress(pct, $"下载中... {pct}% ({doneText}/{sizeText} / {speedText} / {etaText})");
                            });
                        }
                        else
                        {
                            // totalTarget 未知时只显示速度，不显示百分比（避免虚高）
                            var doneText = FormatSize(totalRead);
                            SafeInvoke(() =>
                            {
                                task.Detail = doneText + " / " + speedText;
                                UpdateProgressUnknown(doneText + " / " + speedText);
                            });
                        }
                    }
                }

                // 释放文件流后重命名 .part → .ggmz（失败也保留为 .part，文件完整不致丢失）
                try { await fileStream.DisposeAsync(); } catch { }
                try { await stream.DisposeAsync(); } catch { }

                bool promoted = false;
                try
                {
                    // Replaces an existing .ggmz of the same name; if the move fails the data
                    // stays in the .part.
                    File.Move(zipPath, finalPath, overwrite: true);
                    promoted = true;
                }
                catch
                {
                    // 目标文件被占用：保留 .part
                }

                SafeInvoke(() =>
                {
                    _downloadedZip = promoted ? finalPath : null;
                    _isDownloading = false;
                    _isPaused = false;
                    EndTransferUi(paused: false);
                    task.Progress = 100;
                    task.Status = "已完成";
                    // Whole MB in integer division, e.g. 524,287,999 bytes shows 499.
                    task.Detail = "已完成 (" + (totalRead / 1024 / 1024) + " MB)";
                    task.FinalPath = promoted ? finalPath : "";
                    // Clearing the token and the resume callback marks the task as finished and no
                    // longer resumable.
                    task.Cts = null; task.ResumeAsync = null;
                    DownloadTaskService.Refresh();
                    if (promoted)
                    {
                        AppendLog("✅ 下载完成 (" + (totalRead / 1024 / 1024) + " MB)");
                        UpdateProgress(100, "下载完成");
                        BtnDeploy.IsEnabled = true;
                        BtnDeploy.Content = "🚀 一键部署";
                    }
                    else
                    {
                        AppendLog("⚠ 下载完成但文件被占用，已保留为 .part 文件");
                    }
                    UpdateTransferButtons();
                });
            }
            catch (OperationCanceledException)
            {
                // A delete request removes the .part and the task entry; pause and plain
                // cancellation keep the file.
                if (task.DeleteRequested)
                {
                    // 删除任务：清理文件
                    try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
                    task.Cts = null; task.ResumeAsync = null;
                    DownloadTaskService.Tasks.Remove(task);
                    DownloadTaskService.Refresh();
                    SafeInvoke(() =>
                    {
                        _isDownloading = false;
                        _isPaused = false;
                        EndTransferUi(paused: false);
                        AppendLog("⏹ 任务已删除");
                    });
                }
                else
                {
                    // Paused if either this window or the task list asked for it; otherwise the
                    // task is marked cancelled.
                    var paused = _isPaused || task.PauseRequested;
                    task.PauseRequested = false;
                    SafeInvoke(() =>
                    {
                        task.Status = paused ? "已暂停" : "已取消";
                        DownloadTaskService.Refresh();
                        _isDownloading = false;
                        // When paused, EndTransferUi keeps _isPaused and _fastTransfer so the
                        // right resume button appears.
                        EndTransferUi(paused: paused);
                    });
                }
            }
            catch (Exception ex)
            {
                // 某些代理在发完完整文件后直接"中止"请求，
                // 表现为 Abort/Cancel 类异常，这类报错按完成处理。
                var msg = ex.Message ?? "";
                // An error whose message mentions abort or cancel is counted as success; this
                // branch does not rename the .part, so deploy is enabled only when a .ggmz already
                // exists at the target path.
                bool abortAfterComplete = msg.Contains("abort", StringComparison.OrdinalIgnoreCase)
                                       || msg.Contains("cancel", StringComparison.OrdinalIgnoreCase)
                                       || msg.Contains("取消", StringComparison.Ordinal);
                SafeInvoke(() =>
                {
                    DownloadTaskService.Refresh();
                    _isDownloading = false;
                    _isPaused = false;
                    EndTransferUi(paused: false);
                    if (abortAfterComplete)
                    {
                        // 视为下载成功；若最终文件存在则启用部署
                        task.Status = "已完成";
                        task.Detail = "已完成";
                        AppendLog("✅ 下载完成（连接在结束时被中止，已忽略）");
                        var (abortFinalPath, _) = GetFastDownloadPaths();
                        if (File.Exists(abortFinalPath))
                        {
                            task.FinalPath = abortFinalPath;
                            _downloadedZip = abortFinalPath;
                            BtnDeploy.IsEnabled = true;
                            BtnDeploy.Content = "🚀 一键部署";
                        }
                        UpdateTransferButtons();
                        return;
                    }
                    // Any other error marks the task failed with its message; the .part and the
                    // task's resume callback are left in place.
                    task.Status = "失败";
                    task.Detail = ex.Message;
                    AppendLog("❌ 下载失败: " + ex.Message);
                    UpdateTransferButtons();
                });
            }
        }

        /// <summary>
        /// Stops the transfer state; a full stop also clears the paused flag and the fast mode,
        /// while a pause keeps both for resume.
        /// </summary>
        private void EndTransferUi(bool paused)
        {
            _isDownloading = false;
            if (!paused)
            {
                _isPaused = false;
                _fastTransfer = false;
            }
            UpdateTransferButtons();
        }

        /// <summary>
        /// Hands the downloaded archive and the page details to the main view model as a pending
        /// deployment and closes this window.
        /// </summary>
        private void Deploy_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_downloadedZip) || !File.Exists(_downloadedZip))
            {
                AppendLog("请先下载资源");
                return;
            }

            // 记下部署信息，交给主界面执行部署
            if (Application.Current.MainWindow?.DataContext is ViewModels.MainViewModel vm)
            {
                // ggmz 包内已写入 pack_id，优先取文件内的；
                // 没有才用网页数据里的（兼容旧包）
                var packId = "";
                // Any error while reading the archive's metadata just leaves the pack id empty, so
                // the page's PackId is used.
                try { packId = ObbeLix.Client.Helpers.DorrolixArchive.ReadInfo(_downloadedZip)?.Meta?.PackId ?? ""; } catch { }
                if (string.IsNullOrWhiteSpace(packId)) packId = _page.PackId ?? "";
                vm.DeployPending = new Models.DeployPendingInfo
                {
                    PageId = _page.Id,
                    PackId = packId,
                    Name = _page.Name,
                    Engine = _page.Engine,
                    Style = _page.Style,
                    ZipPath = _downloadedZip,
                    PatchUrl = _page.PatchUrl ?? "",
                    LauncherFile = _page.LauncherUrl ?? "",
                    SizeMb = _page.SizeMb,
                    LaunchExe = _page.LaunchExe ?? ""
                };
                // 本地部署切回常规客户端模式
                vm.IsVersionMode = false;
                // Both mode flags are cleared before closing so the main window shows its normal
                // client view for the pending deploy.
                vm.IsPlayerMode = false;
            }
            // Closes even when the main view model is missing, in which case nothing is handed
            // over.
            Close();
        }

        private void AppendLog(string msg)
        {
            // Each log line is prefixed with the local time as hours, minutes and seconds, and the
            // box scrolls to the newest line.
            var ts = DateTime.Now.ToString("HH:mm:ss");
            TxtLog.AppendText($"[{ts}] {msg}\n");
            TxtLog.ScrollToEnd();
        }

        private void SafeInvoke(Action action)
        {
            // Runs the action synchronously on the UI thread, blocking a background caller until
            // it is done; any exception, including one after the window's dispatcher has shut
            // down, is swallowed.
            try { Dispatcher.Invoke(action); } catch { }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal for GB and MB and none for KB, e.g. 1,572,864
        /// bytes gives "1.5 MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024 * 1024 * 1024L) return $"{bytes / 1024.0 / 1024 / 1024:F1} GB";
            if (bytes >= 1024 * 1024L) return $"{bytes / 1024.0 / 1024:F1} MB";
            if (bytes >= 1024L) return $"{bytes / 1024.0:F0} KB";
            return $"{bytes} B";
        }

        private static string FormatEta(long remainingBytes, double speedKB)
        {
            if (remainingBytes <= 0) return "即将完成";
            // Speeds at or below 1 KB/s give no estimate.
            if (speedKB <= 1.0) return "剩余时间计算中";

            // Remaining seconds are remaining KB over KB per second, e.g. 30 MB at 512 KB/s gives
            // 60 s, shown as "剩余 1 分".
            var totalSeconds = remainingBytes / 1024.0 / speedKB;
            if (totalSeconds < 60)
                return $"剩余 {Math.Max(1, (int)totalSeconds)} 秒";
            if (totalSeconds < 3600)
            {
                var minutes = (int)(totalSeconds / 60);
                var seconds = (int)(totalSeconds % 60);
                // Under an hour, leftover seconds below 30 are dropped, e.g. 90 s gives "1 分 30 秒"
                // but 75 s gives "1 分".
                return seconds < 30 ? $"剩余 {minutes} 分" : $"剩余 {minutes} 分 {seconds} 秒";
            }

            // An hour or more shows hours and minutes, e.g. 7500 s gives 2 h 5 min.
            var hours = (int)(totalSeconds / 3600);
            var minutes2 = (int)((totalSeconds % 3600) / 60);
            return $"剩余 {hours} 时 {minutes2} 分";
        }

        private void UpdateProgress(int pct, string text)
        {
            // Switches the bar back to a fixed value in case an unknown-size transfer had made it
            // indeterminate.
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = pct;
            LblProgress.Text = string.IsNullOrEmpty(text) ? pct + "%" : text;
        }

        private void UpdateProgressUnknown(string text)
        {
            // Used when no total is known: the bar animates and only the bytes received and the
            // speed are shown.
            ProgressBar.IsIndeterminate = true;
            LblProgress.Text = "下载中... " + text;
        }
    }
}
