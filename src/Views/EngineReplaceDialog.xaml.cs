/*
 * Shows the engine families from the refreshed category catalog and lets the user repair the
 * version folder at _root with one family's component package. Loading fills GroupList, and
 * selecting a family builds its VariantRow list. The action button on a variant runs ReplaceAsync,
 * which does four things in order: stop any running engine, check local files against the
 * manifest, confirm with the user, then run VersionStandardizer on a worker thread. _busy links
 * the handlers by blocking re-entry and closing while work runs. Replaced and ReplacedEngine are
 * set only after a successful repair, for the caller to read after the dialog closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Views;

public partial class EngineReplaceDialog : Window
{
    /// <summary>成功替换后为 true（调用方应重新检测组件）</summary>
    public bool Replaced { get; private set; }

    /// <summary>成功替换后的新引擎族名（写回平台列别用）</summary>
    public string ReplacedEngine { get; private set; } = "";

    /// <summary>可选：调用方提供"停止整条子进程链（控制器托管模式）"，优先于直杀进程名</summary>
    public Func<Task<bool>>? StopViaControllerAsync { get; set; }

    private readonly string _root;
    private readonly string _currentEngine;
    /// <summary>
    /// True while stopping or replacing; Action_Click and Close_Click return early, and both close
    /// buttons are disabled over the same spans.
    /// </summary>
    private bool _busy;

    public EngineReplaceDialog(string versionRoot, string currentEngine)
    {
        InitializeComponent();
        _root = versionRoot;
        // A null engine becomes empty, so IsCurrentFamily never matches and the status line
        // reports it as unrecognized.
        _currentEngine = currentEngine ?? "";
        Owner = Application.Current?.MainWindow;
        // The list is loaded asynchronously once the window has loaded, not in the constructor.
        Loaded += async (_, _) => await LoadEngineListAsync();
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    private async Task LoadEngineListAsync()
    {
        var api = new ApiService(SettingsHelper.Load().RelayServerUrl);
        // A failed refresh is ignored, so the rows are built from whatever FamiliesWithVariants
        // returns; if that is empty, the status message below is shown.
        try { await CategoryCatalog.RefreshAsync(api); } catch { }

        // 切换引擎必须明确列出所有引擎族（AFT3/龙腾/星河/飘逸…），而不是只显示当前引擎的旧版本
        var rows = CategoryCatalog.FamiliesWithVariants()
            .Where(f => f.Variants.Count > 0)
            .Select(f => new FamilyRow
            {
                Name = CategoryCatalog.Normalize(f.Name),
                FamilyKey = f.FamilyKey,
                Count = f.Variants.Count,
                Current = IsCurrentFamily(f),
            }).ToList();

        if (rows.Count == 0)
        {
            TxtListStatus.Text = "无法获取线上引擎版本（检查网络，或服务端需要更新到支持版本列表的版本）";
            GroupList.ItemsSource = null;
            VariantList.ItemsSource = null;
            return;
        }

        GroupList.ItemsSource = rows;
        // The initial selection prefers the row flagged as the current family and falls back to
        // the first row.
        var pick = rows.FirstOrDefault(r => r.Current) ?? rows[0];
        GroupList.SelectedItem = pick;
        TxtListStatus.Text = $"共 {rows.Count} 个引擎族 · 当前引擎：{(_currentEngine.Length == 0 ? "未识别" : _currentEngine)}";
    }

    /// <summary>判断 family 是否就是当前引擎族（按规范词映射，兼容 NETDEVIL/网星、飘星/飘逸 等写法）</summary>
    private bool IsCurrentFamily(CategoryCatalog.EngineFamilyView f)
    {
        // Matching is tried twice, both case-insensitive: first the key from EngineKey against
        // FamilyKey, then the normalized names.
        if (string.IsNullOrWhiteSpace(_currentEngine)) return false;
        var cur = CategoryCatalog.EngineKey(_currentEngine);
        if (!string.IsNullOrWhiteSpace(cur) && string.Equals(cur, f.FamilyKey, StringComparison.OrdinalIgnoreCase))
            return true;
        return string.Equals(CategoryCatalog.Normalize(_currentEngine), CategoryCatalog.Normalize(f.Name),
            StringComparison.OrdinalIgnoreCase);
    }

    private void Group_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GroupList.SelectedItem is not FamilyRow row) return;
        // The family is looked up again by key rather than kept on the row; if it is no longer
        // found, the variant list is left unchanged.
        var f = CategoryCatalog.FamiliesWithVariants()
            .FirstOrDefault(x => string.Equals(x.FamilyKey, row.FamilyKey, StringComparison.OrdinalIgnoreCase));
        if (f == null) return;

        bool isCurrentFamily = IsCurrentFamily(f);

        // Recommended variants come first, then labels in descending ordinal order, which compares
        // characters, not numbers: "1.9" sorts above "1.10" because '9' is greater than '1'.
        var variants = f.Variants.OrderByDescending(v => v.Recommended)
            .ThenByDescending(v => v.VersionLabel, StringComparer.OrdinalIgnoreCase)
            .Select(v => new VariantRow
            {
                FamilyName = CategoryCatalog.Normalize(f.Name),
                FamilyKey = f.FamilyKey,
                VersionLabel = v.VersionLabel,
                Title = string.IsNullOrWhiteSpace(v.Name) || v.Name == f.Name ? "" : v.Name,
                DescriptionText = DescribeVariant(v),
                ComponentsZip = v.ComponentsZip,
                SizeMb = v.SizeMb,
                Files = v.Files,
                Recommended = v.Recommended,
            }).ToList();

        VariantList.ItemsSource = variants;
        // The extra note appears only when the selected family differs from the current engine.
        TxtListStatus.Text = variants.Count == 0
            ? "该引擎暂无可用版本"
            : $"{CategoryCatalog.Normalize(f.Name)} · 共 {variants.Count} 个版本" +
              (isCurrentFamily ? "" : "（与当前版本引擎不同，修复后将改用该引擎）");
    }

    /// <summary>
    /// Joins an optional branch label with a fixed sentence that depends on Recommended, e.g.
    /// branch "B" on a recommended variant gives "B · " followed by the default-package text.
    /// </summary>
    private static string DescribeVariant(CategoryCatalog.VariantView v)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(v.BranchLabel)) parts.Add(v.BranchLabel);
        parts.Add(v.Recommended ? "该引擎的默认组件包" : "该引擎的一个组件包版本");
        return string.Join(" · ", parts);
    }

    /// <summary>与"升级"一致：本地已有组件若与清单一致则跳过下载，仅替换 Games/ExtensionConfig 等</summary>
    private bool LocalComponentsMatch(IReadOnlyList<CategoryCatalog.VariantFile> files)
    {
        // An empty manifest always returns false, so a download is never skipped without file
        // data; otherwise every listed path, MD5 and size must match under _root.
        if (files.Count == 0) return false;
        var sig = new EngineSignature
        {
            Files = files.Select(f => new EngineSignature.EngineSigFile
            {
                Path = f.Path, Md5 = f.Md5, Size = f.Size
            }).ToList()
        };
        return sig.Compare(_root).AllMatched;
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The variant to act on comes from the clicked element's Tag; any other sender is ignored.
        if (sender is not FrameworkElement el || el.Tag is not VariantRow row) return;
        await ReplaceAsync(row);
    }

    private async Task ReplaceAsync(VariantRow row)
    {
        // Becomes true only when the caller's controller callback did the stopping; it is passed
        // on as stopBeforeDownload negated, so the standardizer does not stop processes a second
        // time.
        bool stoppedByController = false;

        // 引擎正在运行时，自动停止后继续（不再让用户先手动停）
        if (ServerController.IsEngineRunningUnder(_root))
        {
            // Declining returns before any state or control changes.
            if (!DarkDialog.ShowConfirm("当前版本的引擎/网关正在运行，替换前需要先停止这些进程。\n\n是否现在停止全部组件并继续替换？", "引擎正在运行"))
                return;

            _busy = true;
            BtnClose.IsEnabled = false;
            BtnCloseX.IsEnabled = false;
            TxtLog.Visibility = Visibility.Visible;
            TxtLog.Clear();
            TxtStatus.Text = "正在通过控制器停止引擎与网关…";
            bool stopped;
            try
            {
                // The caller's controller callback takes priority; otherwise StopEngineUnderRoot
                // runs on a worker thread, logs through Append, and returns the names still
                // running, where an empty list means success.
                if (StopViaControllerAsync != null)
                {
                    stoppedByController = true;
                    stopped = await StopViaControllerAsync();
                    Append(stopped ? "✅ 控制器已停止全部组件（看门狗已关闭）" : "⚠ 控制器停止后仍有组件在运行");
                }
                else
                {
                    var left = await Task.Run(() => ServerController.StopEngineUnderRoot(_root, Append, 1500));
                    stopped = left.Count == 0;
                    if (!stopped) Append("⚠ 仍有进程未退出：" + string.Join("、", left));
                }
            }
            catch (Exception ex) { Append("❌ 停止失败：" + ex.Message); stopped = false; }

            // If anything is still running, the controls are restored and the repair is abandoned.
            if (!stopped)
            {
                TxtStatus.Foreground = (Brush)FindResource("StatusRed");
                TxtStatus.Text = "❌ 引擎未能完全停止，已取消替换。请到控制器点「停止全部」后重试。";
                _busy = false;
                BtnClose.IsEnabled = true;
                BtnCloseX.IsEnabled = true;
                return;
            }

            TxtStatus.Text = "✅ 引擎与网关已停止";
            // Busy is cleared here because the user can still cancel at the confirmation below; it
            // is set again just before the real work starts.
            _busy = false;
            BtnClose.IsEnabled = true;
            BtnCloseX.IsEnabled = true;
        }

        bool skipDownload = false;
        if (row.Files.Count > 0)
        {
            TxtStatus.Foreground = (Brush)FindResource("TextBody");
            TxtStatus.Text = "正在比对本地组件与服务端清单…";
            // The manifest comparison runs off the UI thread; a true result lets the standardizer
            // skip the package download.
            skipDownload = await Task.Run(() => LocalComponentsMatch(row.Files));
        }

        // The confirmation text changes with the variant: the version line appears only when there
        // is a label, the download line reflects skipDownload, and the database-conversion line
        // appears only for FamilyKey AFT3.
        if (!DarkDialog.ShowConfirm($"确定用「{row.FamilyName}」的组件包修复当前版本吗？\n\n" +
                $"{(string.IsNullOrWhiteSpace(row.VersionLabel) ? "" : "· 版本：" + row.VersionLabel + "\n")}" +
                $"{(skipDownload ? "· 本地组件 MD5 与服务端一致，将跳过组件包下载\n" : "· 覆盖网关与引擎 exe\n")}" +
                "· 自动执行该引擎的配置自愈（端口、注册开关等），修复后即可启动\n" +
                "· 同时同步该引擎代的配置模板（如修为 xuewei_*.xml），\n  否则旧引擎读不了新代配置会报「加载修为配置信息失败」\n" +
                "· 若组件包内含同代数据库（GameLoad.DB / GameData.DB），一并替换；\n  原文件备份为 .ggmbak / .bak-时间戳\n" +
                $"{(row.FamilyKey.Equals("AFT3", StringComparison.OrdinalIgnoreCase) ? "· AFT3 会自动把旧 DBC 数据表转换为标准 A3DB.db（先备份）\n" : "")}\n" +
                "修复完成后会自动重新检测组件状态。", "一键修复"))
            return;

        // A package address is required even when the download will be skipped.
        if (string.IsNullOrWhiteSpace(row.ComponentsZip))
        {
            DarkDialog.ShowWarning("该版本没有可用的组件包地址，无法替换。", "无法替换");
            return;
        }

        _busy = true;
        BtnClose.IsEnabled = false;
        BtnCloseX.IsEnabled = false;
        ReplaceProgress.Visibility = Visibility.Visible;
        ReplaceProgress.IsIndeterminate = true;
        TxtLog.Visibility = Visibility.Visible;
        TxtLog.Clear();
        TxtStatus.Foreground = (Brush)FindResource("TextBody");
        TxtStatus.Text = $"正在下载并修复「{row.FamilyName}」…";

        try
        {
            // 引擎已由控制器统一停止接管时，跳过替换里再杀一次，避免和看门狗打架
            var result = await Task.Run(() => VersionStandardizer.StandardizeAsync(
                _root, row.FamilyName, msg => Dispatcher.Invoke(() =>
                {
                    TxtLog.AppendText(msg + Environment.NewLine);
                    TxtLog.ScrollToEnd();
                }),
                stopBeforeDownload: !stoppedByController,
                zipUrlOverride: row.ComponentsZip,
                skipDownload: skipDownload,
                filesOverride: row.Files));

            // Only this branch sets Replaced and ReplacedEngine; failures leave them false and
            // empty for the caller.
            if (result.Ok)
            {
                Replaced = true;
                ReplacedEngine = row.FamilyName;
                TxtStatus.Foreground = (Brush)FindResource("StatusGreen");
                TxtStatus.Text = $"✅ 修复完成{(result.DbConverted ? "（数据库已转换为标准 A3DB.db）" : "")}。点击「完成」关闭本窗口。";
                BtnClose.Content = "完成";
            }
            else
            {
                // 失败原因本身就在日志框里，不再弹第二个对话框
                TxtStatus.Foreground = (Brush)FindResource("StatusRed");
                TxtStatus.Text = $"❌ 修复失败：{(string.IsNullOrWhiteSpace(result.Message) ? "未知原因" : result.Message)}";
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Foreground = (Brush)FindResource("StatusRed");
            TxtStatus.Text = $"❌ 修复异常：{ex.Message}";
        }
        finally
        {
            // The finally block runs after success, failure or an exception: the bar ends at 100
            // only when Replaced is true, and the controls are always re-enabled.
            ReplaceProgress.IsIndeterminate = false;
            ReplaceProgress.Value = Replaced ? 100 : 0;
            _busy = false;
            BtnCloseX.IsEnabled = true;
            BtnClose.IsEnabled = true;
        }
    }

    /// <summary>从后台线程写日志：必须切回 UI 线程</summary>
    private void Append(string msg)
    {
        // Invoke is synchronous, so a background caller waits until the line has been appended.
        Dispatcher.Invoke(() =>
        {
            TxtLog.AppendText(msg + Environment.NewLine);
            TxtLog.ScrollToEnd();
        });
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        Close();
    }

    /// <summary>引擎族行（左列）</summary>
    public sealed class FamilyRow
    {
        public string Name { get; init; } = "";
        public string FamilyKey { get; init; } = "";
        public int Count { get; init; }
        public bool Current { get; init; }

        /// <summary>
        /// Rows that are not the current family are drawn slightly faded.
        /// </summary>
        public double RowOpacity => Current ? 1.0 : 0.85;
    }

    /// <summary>组件包行（右列）</summary>
    public sealed class VariantRow
    {
        public string FamilyName { get; init; } = "";
        public string FamilyKey { get; init; } = "";
        public string VersionLabel { get; init; } = "";
        public string Title { get; init; } = "";
        public string DescriptionText { get; init; } = "";
        public string ComponentsZip { get; init; } = "";
        public long SizeMb { get; init; }
        public IReadOnlyList<CategoryCatalog.VariantFile> Files { get; init; } = Array.Empty<CategoryCatalog.VariantFile>();
        public bool Recommended { get; init; }

        public string VersionText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(VersionLabel)) return "";
                var str = VersionLabel.Trim();
                var idx = str.LastIndexOf('-');
                // Splits at the last dash only when the dash has text on both sides:
                // "1.5-12345678" gives "v1.5 · 1234-56-78", "1.5-beta" gives "v1.5 · beta", and
                // "1.5" or "1.5-" just get a "v" prefix.
                if (idx > 0 && idx < str.Length - 1)
                {
                    var verStr = str[..idx];
                    var dateStr = str[(idx + 1)..];
                    if (dateStr.Length == 8 && dateStr.All(char.IsDigit))
                        return $"v{verStr} · {dateStr[..4]}-{dateStr[4..6]}-{dateStr[6..8]}";
                    return "v" + verStr + " · " + dateStr;
                }
                return "v" + str;
            }
        }

        public string ActionText => "修复";
        public string ActionTip => "用这个版本的组件包修复当前的网关与引擎";
        /// <summary>
        /// A missing or non-Style resource yields null here instead of throwing.
        /// </summary>
        public Style? ActionStyle => Application.Current.Resources["GreenButton"] as Style;

        public Brush NameBrush => (Brush)Application.Current.Resources["StatusGold"];
        public double RowOpacity => 1.0;
        public Visibility DefaultTagVisibility => Recommended ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TitleVisibility => !string.IsNullOrWhiteSpace(Title) ? Visibility.Visible : Visibility.Collapsed;

        public string MetaText
        {
            get
            {
                var parts = new List<string>();
                // A size of zero or less and a blank label are both left out, so a variant with
                // neither shows an empty string.
                if (SizeMb > 0) parts.Add($"{SizeMb} MB");
                if (!string.IsNullOrWhiteSpace(VersionLabel)) parts.Add($"版本 {VersionLabel}");
                return string.Join(" · ", parts);
            }
        }
    }
}
