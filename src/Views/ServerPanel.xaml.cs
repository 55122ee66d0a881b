/*
 * Runs the server panel, which lists recently deployed game-server versions, shows a version's
 * details and images, deploys packed archives into per-version folders on the configured drive,
 * imports existing folders, launches the control window and exports a player launcher. Version
 * records live in the app settings (DeployedVersions, HiddenDeployIds, LastStartPageId).
 * LoadDeployHistory shows those records at once, then merges a background scan of the deploy and
 * download folders. Every path that selects a version ends in SelectVersionCore, which fills the
 * labels and sets _selectedVersion. _pendingDeploy holds a pack still waiting to be deployed, and
 * ResolveDeployDir chooses between the two, the view model's detected paths and any running
 * server. A running-engine check, triggered on load, on visibility and on readiness changes, locks
 * version switching while an engine runs. View-model property changes are moved onto the UI thread
 * before any control is touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views;

public partial class ServerPanel : UserControl
{
    /// <summary>中继登录器模板，导出登录器时使用。</summary>
    private const string LauncherTemplateName = "DORROLIXLauncher.dat";
    /// <summary>
    /// Caps only what the recent list displays: ApplyDeployList trims to this count after pinning
    /// and de-duplication, while _deployItems still holds every entry found.
    /// </summary>
    private const int MaxRecentVersions = 8;

    /// <summary>
    /// The view model whose events are currently subscribed. It is kept apart from DataContext
    /// because, by the time DataContextChanged fires, DataContext already points at the new object
    /// and the old one could not be unsubscribed.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>
    /// The exact delegate instance added to PropertyChanged is stored, because removing a freshly
    /// built lambda would not match it and the old subscription would remain.
    /// </summary>
    private System.ComponentModel.PropertyChangedEventHandler? _vmHandler;

    /// <summary>
    /// Must run before a new view model is attached. Otherwise the previous view model keeps
    /// raising PropertyChanged and LoggedIn into this panel.
    /// </summary>
    private void DetachViewModel()
    {
        if (_vm != null)
        {
            if (_vmHandler != null) _vm.PropertyChanged -= _vmHandler;
            _vm.LoggedIn -= OnVmLoggedIn;
        }
        _vm = null;
        _vmHandler = null;
    }

    private DeployedVersionEntry? _selectedVersion;   // 用户手动选中的版本（优先级最高）
    /// <summary>详情预览中打开的版本，「选择此版本」时使用。</summary>
    private DeployedVersionEntry? _previewVersion;
    /// <summary>详情页临时解压目录（关闭详情时删除）。</summary>
    private string? _detailTempDir;
    /// <summary>
    /// Compared with the folder returned by LocalDeployDirOwner in RunDeploy_Click. A match
    /// suppresses the offer to deploy into a new numbered slot.
    /// </summary>
    private string? _allowOverwriteDeployDir;
    /// <summary>
    /// A pack waiting to be deployed. ShowPendingDeploy sets it. Selecting, importing or resuming a
    /// version clears it, and so does removing its id. RunDeploy_Click uses it before building a
    /// request from the selected version.
    /// </summary>
    private DeployPendingInfo? _pendingDeploy;
    /// <summary>
    /// Holds at most one control window. The Closed handler resets it to null, so
    /// LaunchEngine_Click either reactivates the live window or creates a new one.
    /// </summary>
    private ServerControlWindow? _controlWindow;
    /// <summary>
    /// Set while a running check awaits its background probe, so a second trigger arriving
    /// meanwhile returns at once instead of starting an overlapping check.
    /// </summary>
    private bool _engineWatchBusy;
    /// <summary>
    /// UTC time when _watchDir was last resolved, used for the 10-second reuse window in
    /// ResolveDeployDirForWatch.
    /// </summary>
    private DateTime _watchDirAt;
    /// <summary>
    /// Nullable so that the very first result always passes the change test in ApplyEngineRunning
    /// and updates the badge, button and lock.
    /// </summary>
    private bool? _lastEngineRunning;

    /// <summary>若部署目录已存在且不属于该包，返回该目录路径；否则返回 null。</summary>
    private string? LocalDeployDirOwner(string id, string packPath)
    {
        // Returns the folder path even when no settings record claims it (occupant is null). Only
        // a record that points at this exact pack file makes the folder count as its own.
        var settings = SettingsHelper.Load();
        string drive = settings.DeployDrive ?? "D";
        // The layout is <drive>:\DORROLIX\DORROLIX_<id>. For example, drive "D" and id "77" give
        // D:\DORROLIX\DORROLIX_77.
        string dirPath = System.IO.Path.Combine(drive + ":\\DORROLIX", "DORROLIX_" + id);
        // A folder that does not exist has no owner, so any pack may use this slot.
        if (!System.IO.Directory.Exists(dirPath)) return null;
        // The record is matched by a case-insensitive deploy path.
        var occupant = (settings.DeployedVersions ?? new())
            .FirstOrDefault(d => string.Equals(d.DeployPath, dirPath, StringComparison.OrdinalIgnoreCase));
        if (occupant != null && string.Equals(occupant.ZipFile, packPath, StringComparison.OrdinalIgnoreCase))
            return null; // 就是这个包本身
        return dirPath;
    }

    /// <summary>该包可用的空闲本地槽位（在原 ID 后追加 _2、_3 …）。</summary>
    private string NextFreeLocalDeployId(string baseId)
    {
        var settings = SettingsHelper.Load();
        string drive = settings.DeployDrive ?? "D";
        // This tries _2 through _99. For example, with DORROLIX_77_2 taken and base "77", the
        // result is "77_3".
        for (int n = 2; n < 100; n++)
        {
            var candidate = $"{baseId}_{n}";
            if (!System.IO.Directory.Exists(System.IO.Path.Combine(drive + ":\\DORROLIX", "DORROLIX_" + candidate)))
                return candidate;
        }
        // Reached only when _2 through _99 all exist. The time of day then forms the suffix, so
        // 14:05:09 gives baseId_140509.
        return baseId + "_" + DateTime.Now.ToString("HHmmss");
    }

    private List<string> GetRunningServerProcesses() => ServerController.RunningKnownProcesses();

    /// <summary>尝试切换版本前，检查是否有服务端正在运行。</summary>
    private bool EnsureNoRunningEngineForSwitch()
    {
        // Returns true when nothing is running. Otherwise it warns and returns false, and every
        // caller aborts the switch.
        if (!IsEngineRunningNow()) return true;
        var running = GetRunningServerProcesses();
        // The readiness or folder checks can report running when none of the known processes is
        // found, so a generic line stands in for the empty list.
        string names = running.Count > 0
            ? string.Join("\n", running.Select(p => "· " + p))
            : "引擎已运行";
        DarkDialog.ShowWarning("当前已有单机在运行，请停止后再切换版本：\n\n" + names);
        return false;
    }

    /// <summary>判断是否有服务端在运行（就绪状态 + 进程检测）。</summary>
    private bool IsEngineRunningNow()
    {
        // The checks are ordered from cheapest to costliest. View-model readiness comes first,
        // then any running server root, then processes under the folder this panel resolves.
        if (DataContext is MainViewModel vm && vm.SvAllReady) return true;
        if (!string.IsNullOrWhiteSpace(ServerController.FindRunningServerRoot())) return true;
        return ServerController.IsEngineRunningUnder(ResolveDeployDir());
    }

    /// <summary>运行中时锁定版本切换（与 EnsureNoRunningEngineForSwitch 同一状态）。</summary>
    private void ApplySwitchLock(bool running)
    {
        // Only the list is locked. The badge and the launch button are updated separately by
        // ApplyEngineRunning.
        SwitchLockHint.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        DeployList.IsEnabled = !running;
        DeployList.Opacity = running ? 0.6 : 1.0;
    }

    // ---------- 版本列表（最近 8 条 + 快捷切换） ----------
    private readonly List<DeployedVersionEntry> _deployItems = new();

    /// <summary>详情图片对应的原图 URL 列表，点击缩略图时在查看器里逐张预览。</summary>
    private readonly List<string> _detailImageUrls = new();

    /// <summary>
    /// The cached result of ResolveDeployDir used by the running check. Emptying it, as selection,
    /// pending deploy and deletion do, forces a fresh resolution on the next check.
    /// </summary>
    private string _watchDir = "";

    public ServerPanel()
    {
        InitializeComponent();
        // Both load and becoming visible re-run the running check, because
        // RefreshEngineRunningAsync skips work while the panel is hidden.
        Loaded += (_, _) => { RefreshEngineRunningAsync(); UpdateDirectHint(); };
        IsVisibleChanged += (_, _) => { if (IsVisible) RefreshEngineRunningAsync(); };
        // Each DataContext change first drops the old view model's subscriptions and then wires
        // the new one. A DataContext that is not a MainViewModel leaves the panel unsubscribed.
        DataContextChanged += (_, _) =>
        {
            DetachViewModel();
            if (DataContext is MainViewModel vm)
            {
                _vm = vm;
                _vmHandler = (__, e) =>
                {
                    // WPF 的属性变化事件默认在写 VM 的那个线程上抛出（不一定是 UI 线程）。
                    // 凡是直接动 UI 的 handler 必须先切回 UI 线程，否则会报
                    // System.InvalidOperationException: 调用线程无法访问此对象，
                    // 因为另一个线程拥有它。
                    if (!Dispatcher.CheckAccess())
                    {
                        // The property name is copied into a local before queueing, so the
                        // deferred call uses the value from this event.
                        var prop = e.PropertyName;
                        Dispatcher.BeginInvoke((Action)(() => OnVmPropertyChanged(vm, prop)));
                    }
                    else
                    {
                        OnVmPropertyChanged(vm, e.PropertyName);
                    }
                };
                vm.PropertyChanged += _vmHandler;
                // Setup order on attach: adjust the offline hint, subscribe to login, consume any
                // pending deploy, check the engine, then load relay servers, history and the
                // status polling.
                ApplyOfflineEmptyHint(vm);
                UpdateDirectHint();
                // Removing before adding keeps a single LoggedIn subscription even if the same
                // view model is attached again.
                vm.LoggedIn -= OnVmLoggedIn;
                vm.LoggedIn += OnVmLoggedIn;
                // A pending deploy set before the subscription existed would never raise a change
                // here, so it is handled immediately.
                if (vm.DeployPending != null) ProcessDeployPending(vm);
                RefreshEngineRunningAsync();
                vm.LoadRelayServersAsync();
                LoadDeployHistory();
                vm.StartServerStatusCheck();
            }
        };
    }

    private void OnVmLoggedIn()
    {
        // Relay servers are reloaded only when the view model reports a logged-in state, because
        // the event alone is not trusted as proof.
        if (DataContext is MainViewModel vm && vm.IsLoggedIn)
            vm.LoadRelayServersAsync();
    }

    /// <summary>未选版本时显示本机检测到的运行中单机信息；名称优先用区服名，否则用引擎名。</summary>
    private void ShowDetectedGameInfo()
    {
        // A version picked by the user keeps its details. Detected-server info fills the panel
        // only when nothing is selected.
        if (_selectedVersion != null) return;
        if (DataContext is not MainViewModel vm) return;

        // Size, launcher and patch are unknown for a detected server, so they show a dash, and the
        // deploy button is hidden in favour of the post-deploy actions.
        TxtVerId.Text = "本地运行";
        string gameName = !string.IsNullOrWhiteSpace(vm.ServerName) ? vm.ServerName : vm.SvEngineName;
        TxtVerName.Text = gameName;
        TxtVerEngine.Text = vm.SvEngineName;
        TxtVerPath.Text = !string.IsNullOrWhiteSpace(vm.SvDetectedPath) ? vm.SvDetectedPath : "—";
        TxtVerSize.Text = "—";
        TxtVerLauncher.Text = "—";
        TxtVerPatch.Text = "—";
        BtnRunDeploy.Visibility = Visibility.Collapsed;
        PanelPostDeploy.Visibility = Visibility.Visible;
    }

    /// <summary>路径是否在新包（PackDir）下——这栏里只该挂「还没收进仓库的本地包」，
    /// 已进仓库的和远程拉的一律不算「本地单机」。大小写与尾分隔符不敏感。</summary>
    private static bool IsUnderNewPack(string path)
    {
        // Blank paths and any path that fails to resolve count as not under the folder.
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // A separator is appended so that a sibling folder sharing the prefix does not match.
            // For example, a folder named "Pack" must not match a file inside "Pack2".
            var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(DorrolixPackager.NewPackDir)) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>本地 .ggmz 与部署目录「同包」时返回对应部署记录（本地目录名，可带 _2）；找不到返回 null。</summary>
    private DeployedVersionEntry? FindDeployedForPack(string packPath)
    {
        // Only records whose folder still exists and whose pack path matches case-insensitively
        // qualify.
        if (string.IsNullOrWhiteSpace(packPath)) return null;
        var settings = SettingsHelper.Load();
        var deployed = settings.DeployedVersions ?? new();
        // When several records qualify, the newest wins. Ordinal ordering of DeployedAt works
        // because the stored format "yyyy-MM-dd HH:mm" sorts in time order as plain text.
        return deployed
            .Where(d => !string.IsNullOrWhiteSpace(d.ZipFile)
                && string.Equals(d.ZipFile, packPath, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(d.DeployPath)
                && System.IO.Directory.Exists(d.DeployPath))
            .OrderByDescending(d => d.DeployedAt, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>.ggmz 内 dorrolix.config 里的整数包 ID（与「我的」版本卡片标签一致）；旧包无 pack_id 时返回空。</summary>
    private static string PackDeployId(string packPath)
    {
        // A pack that is unreadable, lacks metadata, or has a blank pack_id gives an empty string,
        // and the caller then falls back to the file name.
        if (string.IsNullOrWhiteSpace(packPath)) return "";
        try
        {
            var info = DorrolixArchive.ReadInfo(packPath);
            var packId = info?.Meta?.PackId ?? "";
            return string.IsNullOrWhiteSpace(packId) ? "" : DorrolixPackager.SanitizeFileName(packId);
        }
        catch { return ""; }
    }

    /// <summary>本地包未上传时用的部署槽位 ID：优先已部署/包内记录（如「我的」版本 _2），否则走文件名。</summary>
    private string ResolveLocalDeployId(string packPath)
    {
        // Order of preference: an existing deployment's PageId (which may carry a suffix such as
        // _2), then the pack's own id, then the file name.
        var deployed = FindDeployedForPack(packPath);
        if (deployed != null) return deployed.PageId;
        var packId = PackDeployId(packPath);
        if (!string.IsNullOrWhiteSpace(packId)) return packId;
        var fileBase = Path.GetFileNameWithoutExtension(packPath);
        // The fixed folder prefix is stripped first, so a pack file named with that prefix plus
        // "Alpha" maps back to the id "Alpha".
        if (fileBase.StartsWith("DORROLIX_", StringComparison.OrdinalIgnoreCase)) fileBase = fileBase["DORROLIX_".Length..];
        return DorrolixPackager.SanitizeFileName(fileBase);
    }

    /// <summary>加载最近版本列表：先用 settings 里的记录立即显示，再在后台扫描部署目录与下载目录补全。</summary>
    private void LoadDeployHistory()
    {
        // Phase one builds the list from settings alone, so the list appears with no disk scan.
        // Phase two replaces it with the fuller scan result.
        var settings = SettingsHelper.Load();
        var hidden = settings.HiddenDeployIds ?? new List<string>();
        ApplyDeployList(BuildFromSettings(settings, hidden), settings);
        string dorrolixDir = (settings.DeployDrive ?? "D") + ":\\DORROLIX";
        // The scan walks the disk, so it runs off the UI thread. Any exception in it drops the
        // result, and the settings-only list stays on screen.
        Task.Run(() =>
        {
            (List<DeployedVersionEntry> list, List<(string path, string engine)> repaired) scan;
            try { scan = ScanDeployFolders(settings, hidden, dorrolixDir); }
            catch { return; }
            // A panel unloaded during the scan discards the result rather than updating detached
            // controls.
            if (!IsLoaded) return;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    // Settings are read again here so that the pin and the pick reflect
                    // LastStartPageId as it is when the result is applied.
                    ApplyDeployList(scan.list, SettingsHelper.Load());
                    // Engines identified during the scan are written back to the matching records,
                    // on the UI thread.
                    PersistRepairedEngines(scan.repaired);
                }
                catch { }
            }));
        });
    }

    /// <summary>
    /// Hidden ids and records whose recorded folder has disappeared are skipped. Records with an
    /// empty DeployPath are kept.
    /// </summary>
    private static List<DeployedVersionEntry> BuildFromSettings(AppSettings settings, List<string> hidden)
    {
        var list = new List<DeployedVersionEntry>();
        foreach (var d in settings.DeployedVersions ?? new List<DeployedVersionEntry>())
        {
            if (string.IsNullOrWhiteSpace(d.PageId) || hidden.Contains(d.PageId, StringComparer.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrWhiteSpace(d.DeployPath) && !Directory.Exists(d.DeployPath)) continue;
            list.Add(d);
        }
        // Newest first. Ties and unparsable dates fall back to PageId in descending
        // case-insensitive order.
        return list.OrderByDescending(e => ParseDeployedAt(e.DeployedAt))
            .ThenByDescending(e => e.PageId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// 扫描部署盘下的 DORROLIX_* 目录与下载目录：settings 里没有记录的部署目录也合成一条补进列表，
    /// 引擎未识别的顺便重新识别，下载好但未部署的 .ggmz 标记为「仅下载」。
    /// </summary>
    private static (List<DeployedVersionEntry> list, List<(string path, string engine)> repaired) ScanDeployFolders(
        AppSettings settings, List<string> hidden, string dorrolixDir)
    {
        var list = new List<DeployedVersionEntry>();
        if (Directory.Exists(dorrolixDir))
        {
            // Each deploy folder matching the prefix becomes an entry even when settings have no
            // record for it. Its PageId is the folder name minus the prefix.
            foreach (var dir in Directory.GetDirectories(dorrolixDir, "DORROLIX_*"))
            {
                var folderName = Path.GetFileName(dir);
                var pageId = folderName.StartsWith("DORROLIX_") ? folderName["DORROLIX_".Length..] : folderName;
                if (hidden.Contains(pageId, StringComparer.OrdinalIgnoreCase)) continue;
                // Settings records are matched by an exact, case-sensitive PageId here.
                var rec = settings.DeployedVersions?.FirstOrDefault(v => v.PageId == pageId);
                bool hasLocalPack = File.Exists(Path.Combine(DorrolixPackager.NewPackDir, "DORROLIX_" + pageId + ".ggmz"));
                var deployedAt = rec?.DeployedAt;
                // A folder without a recorded date uses its last-write time in the same format, so
                // it still sorts sensibly.
                if (string.IsNullOrWhiteSpace(deployedAt))
                {
                    try { deployedAt = Directory.GetLastWriteTime(dir).ToString("yyyy-MM-dd HH:mm"); } catch { }
                }
                list.Add(new DeployedVersionEntry
                {
                    PageId = pageId,
                    IsLocal = rec?.IsLocal ?? (hasLocalPack || !pageId.All(char.IsDigit)),
                    IsImported = rec?.IsImported ?? false,
                    StandardEngineReplaced = rec?.StandardEngineReplaced ?? false,
                    Name = rec?.Name ?? folderName,
                    Engine = rec?.Engine ?? "",
                    Style = rec?.Style ?? "",
                    PackId = rec?.PackId ?? "",
                    DeployPath = dir,
                    ZipFile = rec?.ZipFile ?? "",
                    LauncherFile = rec?.LauncherFile ?? "",
                    PatchUrl = rec?.PatchUrl ?? "",
                    DeployedAt = deployedAt ?? "",
                });
            }
        }

        // Second pass: settings records whose folder lies elsewhere, such as imports, are added
        // unless an entry with the same PageId or the same deploy path is already present.
        foreach (var sv in settings.DeployedVersions ?? new List<DeployedVersionEntry>())
        {
            if (string.IsNullOrWhiteSpace(sv.PageId) || hidden.Contains(sv.PageId, StringComparer.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrWhiteSpace(sv.DeployPath) && !Directory.Exists(sv.DeployPath)) continue;
            if (list.Any(l => l.PageId == sv.PageId
                || (!string.IsNullOrWhiteSpace(l.DeployPath) && !string.IsNullOrWhiteSpace(sv.DeployPath)
                    && string.Equals(l.DeployPath, sv.DeployPath, StringComparison.OrdinalIgnoreCase))))
                continue;
            list.Add(sv);
        }

        // Collects every (path, engine) pair identified in this pass so the UI thread can persist
        // them afterwards.
        var repaired = new List<(string path, string engine)>();
        foreach (var w in list)
        {
            if (string.IsNullOrWhiteSpace(w.DeployPath) || !Directory.Exists(w.DeployPath)) continue;
            // Re-identification is attempted only when Engine is blank or holds the unrecognised
            // or "other" label. A real engine name is left alone.
            if (!string.IsNullOrWhiteSpace(w.Engine) && w.Engine != "未识别" && w.Engine != "其他") continue;
            try
            {
                // Identification runs against the server root found inside the folder, not the top
                // folder itself.
                var engine = ServerController.IdentifyEngineName(ServerController.FindServerRoot(w.DeployPath));
                if (!string.IsNullOrWhiteSpace(engine))
                {
                    w.Engine = engine;
                    repaired.Add((w.DeployPath, engine));
                }
            }
            catch { }
        }

        try
        {
            // Packs in the download folder that match no listed id or pack path become "downloaded
            // only" entries with no deploy path. An error here leaves the deploy entries intact.
            var downDir = Path.Combine(dorrolixDir, "down");
            if (Directory.Exists(downDir))
            {
                foreach (var zip in Directory.GetFiles(downDir, "*.ggmz", SearchOption.TopDirectoryOnly))
                {
                    var fileBase = Path.GetFileNameWithoutExtension(zip);
                    var id = fileBase.StartsWith("DORROLIX_", StringComparison.OrdinalIgnoreCase) ? fileBase["DORROLIX_".Length..] : fileBase;
                    if (hidden.Contains(id, StringComparer.OrdinalIgnoreCase)) continue;
                    // Skipped when the id already appears, case-insensitively, or when the same
                    // pack file is already referenced by an entry.
                    if (list.Any(l => string.Equals(l.PageId, id, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(l.ZipFile, zip, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    string name = fileBase;
                    string engine = "";
                    string style = "";
                    long sizeMb = 0;
                    // Size in whole megabytes, rounded: a 52,428,800-byte pack gives 50.
                    try { sizeMb = (long)Math.Round(new FileInfo(zip).Length / 1024d / 1024d); } catch { }
                    DateTime packedAt;
                    // If the file time cannot be read, the default DateTime is used, which formats
                    // as the year 0001 and sorts to the bottom.
                    try { packedAt = File.GetLastWriteTime(zip); } catch { packedAt = default; }
                    try
                    {
                        // Pack metadata, when present, overrides the file name for the display
                        // name and supplies engine, style and a packing time.
                        var info = DorrolixArchive.ReadInfo(zip);
                        if (info != null && info.HasMeta)
                        {
                            if (!string.IsNullOrWhiteSpace(info.Meta.Name)) name = info.Meta.Name;
                            engine = info.Meta.Engine ?? "";
                            style = info.Meta.Style ?? "";
                            if (DateTime.TryParse(info.Meta.PackedAt, out var dt)) packedAt = dt;
                        }
                    }
                    catch { }
                    // Insert position does not matter, because the whole list is sorted below.
                    list.Insert(0, new DeployedVersionEntry
                    {
                        PageId = id,
                        Name = name,
                        Engine = engine,
                        Style = style,
                        ZipFile = zip,
                        DeployPath = "",
                        SizeMb = sizeMb,
                        DeployedAt = packedAt.ToString("yyyy-MM-dd HH:mm"),
                        IsDownloadedOnly = true,
                    });
                }
            }
        }
        catch { }

        // The same ordering as BuildFromSettings, so both phases show entries in a consistent
        // order.
        var sorted = list.OrderByDescending(e => ParseDeployedAt(e.DeployedAt))
            .ThenByDescending(e => e.PageId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return (sorted, repaired);
    }

    private static DateTime ParseDeployedAt(string? s)
    {
        // Blank or unparsable values map to MinValue and therefore sort last when ordering newest
        // first.
        if (string.IsNullOrWhiteSpace(s)) return DateTime.MinValue;
        return DateTime.TryParse(s, out var dt) ? dt : DateTime.MinValue;
    }

    /// <summary>
    /// Moves an entry to the top without a rescan. An id not present in _deployItems triggers a
    /// full reload instead.
    /// </summary>
    private void MoveToTopOfRecent(string pageId)
    {
        if (string.IsNullOrWhiteSpace(pageId)) return;
        var entry = _deployItems.FirstOrDefault(e => string.Equals(e.PageId, pageId, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            LoadDeployHistory();
            return;
        }
        // Works on what is currently displayed, so the trimmed, de-duplicated view is kept, and
        // falls back to the full list when nothing is bound.
        var items = (DeployList.ItemsSource as IEnumerable<DeployedVersionEntry>)?.ToList() ?? _deployItems.ToList();
        items.RemoveAll(e => string.Equals(e.PageId, pageId, StringComparison.OrdinalIgnoreCase));
        items.Insert(0, entry);
        // Clearing ItemsSource before reassigning forces the list control to rebuild from the
        // reordered list.
        DeployList.ItemsSource = null;
        DeployList.ItemsSource = items;
    }

    private static void PersistRepairedEngines(List<(string path, string engine)> repaired)
    {
        // Settings are saved only when at least one record's engine actually changed, and records
        // are matched by deploy path, case-insensitively.
        if (repaired.Count == 0) return;
        try
        {
            var settings = SettingsHelper.Load();
            if (settings.DeployedVersions == null) return;
            bool changed = false;
            foreach (var (path, engine) in repaired)
            {
                var rec = settings.DeployedVersions.FirstOrDefault(v => string.Equals(v.DeployPath, path, StringComparison.OrdinalIgnoreCase));
                if (rec != null && !string.Equals(rec.Engine, engine, StringComparison.OrdinalIgnoreCase))
                {
                    rec.Engine = engine;
                    changed = true;
                }
            }
            if (changed) SettingsHelper.Save();
        }
        catch { }
    }

    /// <summary>
    /// Order of work: store the full list, pin the last-started version, de-duplicate, trim to the
    /// display cap, then pick a version to select.
    /// </summary>
    private void ApplyDeployList(List<DeployedVersionEntry> list, AppSettings settings)
    {
        _deployItems.Clear();
        // _deployItems receives the list before pinning and de-duplication. It is a separate list,
        // so the reordering below does not affect it.
        _deployItems.AddRange(list);

        // 上次启动的版本置顶
        string pinned = settings.LastStartPageId ?? "";
        if (!string.IsNullOrWhiteSpace(pinned))
        {
            int idx = list.FindIndex(e => string.Equals(e.PageId, pinned, StringComparison.OrdinalIgnoreCase));
            // An index of 0 means the pinned entry is already first, and -1 means it is absent.
            // Both leave the order unchanged.
            if (idx > 0)
            {
                var pinnedEntry = list[idx];
                list.RemoveAt(idx);
                list.Insert(0, pinnedEntry);
            }
        }

        // 同名同引擎只保留第一条
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unique = new List<DeployedVersionEntry>(list.Count);
        foreach (var item in list)
        {
            var key = (item.Name ?? "").Trim();
            if (key.Length == 0)
            {
                unique.Add(item);
                continue;
            }
            key = key + "|" + (item.Engine ?? "").Trim();
            if (seen.Add(key)) unique.Add(item);
        }
        list = unique;

        // Only the first MaxRecentVersions entries are bound. The empty hint depends on the
        // de-duplicated count, not the trimmed one.
        DeployList.ItemsSource = list.Count > MaxRecentVersions ? list.GetRange(0, MaxRecentVersions) : list;
        DeployEmptyHint.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        string? lastId = settings.LastStartPageId;
        DeployedVersionEntry? pick = null;
        // The last-started version is preferred only if its folder still exists. PageId is
        // compared case-sensitively here, unlike the pin step above.
        if (!string.IsNullOrWhiteSpace(lastId))
        {
            var last = list.FirstOrDefault(e => e.PageId == lastId);
            if (last != null && !string.IsNullOrWhiteSpace(last.DeployPath) && Directory.Exists(last.DeployPath))
                pick = last;
        }
        // Otherwise the first entry with an existing folder is picked, and failing that any first
        // entry, such as a downloaded-only pack.
        pick ??= list.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.DeployPath) && Directory.Exists(e.DeployPath))
                 ?? list.FirstOrDefault();
        if (pick != null)
        {
            // SelectVersionCore is used directly, so an automatic pick skips the running-engine
            // check and database stop that a manual switch performs.
            SelectVersionCore(pick);
            if (DataContext is MainViewModel vm && !string.IsNullOrWhiteSpace(pick.DeployPath))
            {
                try
                {
                    // The view model's game folder is pointed at the detected server root inside
                    // the deploy folder, and only when that folder exists.
                    var root = ResolveServerRootDir(pick.DeployPath);
                    if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
                        vm.GameFolderPath = root;
                }
                catch { }
            }
        }
    }

    private void ApplyOfflineEmptyHint(MainViewModel vm)
    {
        // The hint text and cursor change together, because clicking the hint does nothing useful
        // while offline.
        bool online = vm.OnlineFeaturesEnabled;
        TxtEmptyHint.Text = online
            ? "点击前往版本中心进行下载和部署"
            : "离线模式：可用上方「单机包制作」自制版本，或「导入版本」导入 .ggmz";
        DeployEmptyHint.Cursor = online ? Cursors.Hand : Cursors.Arrow;
    }

    private void DeployEmptyHint_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // Offline mode only explains itself. Online mode switches the view model to version
            // mode before asking the main window to show the version centre.
            if (!vm.OnlineFeaturesEnabled)
            {
                DarkDialog.ShowInfo("当前为离线模式，版本中心不可用。\n\n可点上方「📦 单机包制作」自制本地版本，或「📥 导入版本」导入已有的 .ggmz；\n如需从版本中心下载，请在 ☰ → 设置 → 线上功能 中切换为在线模式。", "离线模式");
                return;
            }
            vm.IsVersionMode = true;
            vm.IsPlayerMode = false;
        }
        if (Window.GetWindow(this) is MainWindow mainWindow)
            mainWindow.SwitchToVersionCenter();
    }

    /// <summary>
    /// Highlighting uses reference equality, so only the very object instance held in _deployItems
    /// shows as selected. An equal copy with the same id does not.
    /// </summary>
    private void MarkDeployedSelected(DeployedVersionEntry v)
    {
        foreach (var item in _deployItems)
            item.IsSelected = ReferenceEquals(item, v);
    }

    private void SelectVersion(DeployedVersionEntry v)
    {
        // The switch is refused while an engine runs. Then MySqlHelper is asked to stop for the
        // folder resolved before the selection changes, which is the version being left.
        if (!EnsureNoRunningEngineForSwitch()) return;
        MySqlHelper.StopForRoot(ResolveDeployDir(), null);
        SelectVersionCore(v);
    }

    private void SelectVersionCore(DeployedVersionEntry v)
    {
        // Labels are filled from the entry, the caches tied to the previous selection are reset,
        // and RefreshDeployState decides which buttons appear.
        MarkDeployedSelected(v);
        TxtVerId.Text = v.DisplayId;
        TxtVerName.Text = v.Name;
        TxtVerEngine.Text = v.Engine + " · " + v.Style;
        TxtVerPath.Text = v.DeployPath;
        // Sizes are stored in MB: 1536 shows as "1.5 GB", 700 as "700 MB", and 0 or less as a
        // dash.
        TxtVerSize.Text = v.SizeMb >= 1024 ? $"{v.SizeMb / 1024d:F1} GB" : v.SizeMb > 0 ? $"{v.SizeMb} MB" : "—";
        TxtVerLauncher.Text = string.IsNullOrWhiteSpace(v.LauncherFile) ? "—" : v.LauncherFile;
        TxtVerPatch.Text = string.IsNullOrWhiteSpace(v.PatchUrl) ? "—" : v.PatchUrl;
        _selectedVersion = v;
        // Emptying _watchDir makes the next running check resolve the newly selected folder
        // instead of reusing the cached one for up to 10 seconds.
        _watchDir = "";
        // Selecting an existing version abandons any pack waiting to be deployed.
        _pendingDeploy = null;
        RefreshDeployState(v);
        DeployProgress.Visibility = Visibility.Collapsed;
        LblDeployProgress.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Three states: an imported folder is always treated as deployed and cannot be redeployed; a
    /// folder with content gets the post-deploy actions; anything else shows the deploy button with
    /// "pending" as its path.
    /// </summary>
    private void RefreshDeployState(DeployedVersionEntry v)
    {
        bool running = IsEngineRunningNow();
        if (v.IsImported)
        {
            BtnRunDeploy.Visibility = Visibility.Collapsed;
            PanelPostDeploy.Visibility = Visibility.Visible;
            TxtVerPath.Text = v.DeployPath ?? "";
            BtnRedeploy.Visibility = Visibility.Collapsed;
            UpdateLaunchEngineButton(running);
            RunBadge.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        BtnRedeploy.Visibility = Visibility.Visible;
        bool deployed = false;
        if (!string.IsNullOrWhiteSpace(v.DeployPath) && Directory.Exists(v.DeployPath))
        {
            // A directory counts as deployed if it has dorrolix.config or a known launcher.
            // Failing that, any file anywhere in the tree is enough.
            deployed = File.Exists(Path.Combine(v.DeployPath, "dorrolix.config"))
                || !string.IsNullOrWhiteSpace(FindLauncher(v.DeployPath, ""));
            if (!deployed)
            {
                // Last resort: any file anywhere in the tree counts. An unreadable tree leaves the
                // version undeployed.
                try { deployed = Directory.GetFiles(v.DeployPath, "*", SearchOption.AllDirectories).Length != 0; }
                catch { }
            }
        }

        if (deployed)
        {
            BtnRunDeploy.Visibility = Visibility.Collapsed;
            PanelPostDeploy.Visibility = Visibility.Visible;
            TxtVerPath.Text = v.DeployPath ?? "";
            UpdateLaunchEngineButton(running);
            // Redeploying deletes the folder, so it is disabled while an engine runs.
            BtnRedeploy.IsEnabled = !running;
            RunBadge.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        BtnRunDeploy.Visibility = Visibility.Visible;
        BtnRunDeploy.IsEnabled = true;
        PanelPostDeploy.Visibility = Visibility.Collapsed;
        TxtVerPath.Text = "待部署";
        RunBadge.Visibility = Visibility.Collapsed;
    }

    private void UpdateLaunchEngineButton(bool running)
    {
        // The same button opens the server control window in both states. Only its caption
        // changes, and it stays enabled.
        BtnLaunchEngine.Content = running ? "⚙ 服务端控制" : "🚀 启动引擎";
        BtnLaunchEngine.IsEnabled = true;
    }

    private void DeployItem_Click(object sender, MouseButtonEventArgs e)
    {
        // The entry travels in the clicked element's Tag. Clicks on anything else are ignored.
        if (sender is not FrameworkElement { Tag: DeployedVersionEntry v }) return;

        if (v.IsDownloadedOnly)
        {
            // Downloaded-only entries have no folder by design, so they skip the existence check
            // and open their preview.
            if (!EnsureNoRunningEngineForSwitch()) return;
            ShowDetailPreview(v);
            return;
        }

        if (string.IsNullOrWhiteSpace(v.DeployPath) || !Directory.Exists(v.DeployPath))
        {
            // A vanished folder removes every settings record with this PageId and reloads the
            // list instead of opening a preview.
            DarkDialog.ShowWarning("版本「" + v.Name + "」的部署目录已不存在，将从列表中移除。");
            var settings = SettingsHelper.Load();
            settings.DeployedVersions ??= new List<DeployedVersionEntry>();
            settings.DeployedVersions.RemoveAll(d => d.PageId == v.PageId);
            SettingsHelper.Save();
            if (_selectedVersion?.PageId == v.PageId) _selectedVersion = null;
            LoadDeployHistory();
            return;
        }

        // Opening a preview is refused while an engine runs, because picking from the preview
        // would switch versions.
        if (!EnsureNoRunningEngineForSwitch()) return;
        ShowDetailPreview(v);
    }

    private void ShowDetailPreview(DeployedVersionEntry v)
    {
        // The preview version is remembered for DetailPick_Click, which decides between deploying
        // and selecting it.
        _previewVersion = v;
        BtnPickVersion.Content = "✅ 选择此版本";

        // Metadata stored beside the deploy folder wins. The pack's embedded metadata is read only
        // when none is found.
        VersionMetaStore.TryLoad(v.DeployPath, out var meta);
        // Values starting with "http" are remote references, not local files, so they are never
        // opened as a pack.
        bool hasLocalZip = !string.IsNullOrWhiteSpace(v.ZipFile)
            && !v.ZipFile.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            && File.Exists(v.ZipFile);
        if (meta == null && hasLocalZip)
        {
            try { meta = DorrolixArchive.ReadInfo(v.ZipFile)?.Meta; } catch { }
        }

        // Each field prefers the metadata, then the entry, then a placeholder.
        // EnrichDetailFromAdminAsync later looks for those placeholders.
        DetName.Text = !string.IsNullOrWhiteSpace(meta?.Name) ? meta.Name : !string.IsNullOrWhiteSpace(v.Name) ? v.Name : "版本详情";
        DetId.Text = !string.IsNullOrWhiteSpace(meta?.PageId) ? meta.PageId : v.DisplayId;
        DetEngine.Text = !string.IsNullOrWhiteSpace(meta?.Engine) ? meta.Engine : string.IsNullOrWhiteSpace(v.Engine) ? "—" : v.Engine;
        DetStyle.Text = !string.IsNullOrWhiteSpace(meta?.Style) ? meta.Style : string.IsNullOrWhiteSpace(v.Style) ? "—" : v.Style;
        DetClient.Text = string.IsNullOrWhiteSpace(meta?.ClientVersion) ? "—" : meta.ClientVersion;
        // The entry's size wins when positive, otherwise the metadata size, otherwise 0, which
        // displays as a dash.
        long sizeMb = v.SizeMb > 0 ? v.SizeMb : meta?.SizeMb ?? 0;
        DetSize.Text = sizeMb >= 1024 ? $"{sizeMb / 1024d:F1} GB" : sizeMb > 0 ? $"{sizeMb} MB" : "—";
        DetLauncher.Text = !string.IsNullOrWhiteSpace(meta?.Launcher) ? meta.Launcher : string.IsNullOrWhiteSpace(v.LauncherFile) ? "—" : v.LauncherFile;
        DetPatch.Text = !string.IsNullOrWhiteSpace(meta?.Patch) ? meta.Patch : string.IsNullOrWhiteSpace(v.PatchUrl) ? "—" : v.PatchUrl;
        DetDesc.Text = string.IsNullOrWhiteSpace(meta?.Description) ? "—" : meta.Description;

        var tags = meta?.Tags;
        if (tags != null && tags.Count > 0)
        {
            DetTags.Text = string.Join("  ", tags.Select(t => "#" + t));
            DetTagsLabel.Visibility = DetTags.Visibility = Visibility.Visible;
        }
        else
        {
            DetTagsLabel.Visibility = DetTags.Visibility = Visibility.Collapsed;
        }

        // Images come from the pack for downloaded, local or locally packed versions, and from the
        // server for remote ones. Imported folders get a fixed no-image note.
        if (v.IsDownloadedOnly || v.IsLocal || hasLocalZip)
        {
            LoadDetailImagesFromPackAsync(v.ZipFile);
            DetailOverlay.Visibility = Visibility.Visible;
            return;
        }

        if (v.IsImported)
        {
            DetNoImage.Text = "（导入版本，无服务端图片）";
            DetNoImage.Visibility = Visibility.Visible;
            DetailOverlay.Visibility = Visibility.Visible;
            return;
        }

        // A non-empty PageId from the metadata takes precedence over the entry's id for server
        // lookups.
        var pageId = meta?.PageId is { Length: > 0 } metaPageId ? metaPageId : v.PageId;
        // Server enrichment is requested only when the engine or description is missing. Neither
        // task is awaited, so both run while the overlay is already visible.
        if ((string.IsNullOrWhiteSpace(v.Engine) || string.IsNullOrWhiteSpace(meta?.Description)) && !string.IsNullOrWhiteSpace(pageId))
            EnrichDetailFromAdminAsync(pageId);
        LoadDetailImagesAsync(pageId);
        DetailOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>本地元数据不全时，从服务端版本详情补齐空白字段。</summary>
    private async Task EnrichDetailFromAdminAsync(string pageId)
    {
        try
        {
            var api = new ApiService(SettingsHelper.Load().RelayServerUrl);
            var page = await api.GetPageDetail(pageId);
            if (page == null) return;
            // Results are applied on the UI thread. Only fields still showing a placeholder (a
            // blank or default name, or a dash) are overwritten, so local values are kept.
            Dispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(DetName.Text) || DetName.Text == "版本详情" || DetName.Text == "DORROLIX121")
                    DetName.Text = string.IsNullOrWhiteSpace(page.Name) ? DetName.Text : page.Name;
                if (DetEngine.Text == "—" && !string.IsNullOrWhiteSpace(page.Engine))
                    DetEngine.Text = page.Engine;
                if (DetStyle.Text == "—" && !string.IsNullOrWhiteSpace(page.Style))
                    DetStyle.Text = page.Style;
                if (DetSize.Text == "—" && page.SizeMb > 0)
                    DetSize.Text = page.SizeMb >= 1024 ? $"{page.SizeMb / 1024d:F1} GB" : $"{page.SizeMb} MB";
                if (DetDesc.Text == "—" && !string.IsNullOrWhiteSpace(page.Description))
                    DetDesc.Text = page.Description;
                if (DetTagsLabel.Visibility != Visibility.Visible && page.Tags is { Count: > 0 })
                {
                    DetTags.Text = string.Join("  ", page.Tags.Select(t => "#" + t));
                    DetTagsLabel.Visibility = DetTags.Visibility = Visibility.Visible;
                }
            });
        }
        catch { }
    }

    /// <summary>从本地 .ggmz 读取内嵌图片，写到临时目录后显示缩略图。</summary>
    private async Task LoadDetailImagesFromPackAsync(string zipPath)
    {
        // The previous thumbnails, viewer paths and temp folder are cleared first, so a new
        // preview never shows or leaks the old images.
        DetImages.ItemsSource = null;
        _detailImageUrls.Clear();
        DeleteDetailTemp();
        DetNoImage.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
        {
            DetNoImage.Text = "（该版本无图片）";
            DetNoImage.Visibility = Visibility.Visible;
            return;
        }

        List<(string, byte[])> images;
        try
        {
            // The pack is read on a worker thread. Read errors are treated like a pack with no
            // images.
            images = await Task.Run(() => DorrolixArchive.ReadInfo(zipPath)?.Images ?? new List<(string, byte[])>());
        }
        catch
        {
            images = new List<(string, byte[])>();
        }

        if (images.Count == 0)
        {
            DetNoImage.Text = "（该版本无图片）";
            DetNoImage.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            // Each preview gets its own random subfolder under the system temp path, so previews
            // never overwrite each other's files.
            var dir = Path.Combine(Path.GetTempPath(), "dorrolix-serverpanel", Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(dir);
            _detailTempDir = dir;
            var thumbs = new List<ImageSource>();
            int i = 0;
            foreach (var (name, data) in images)
            {
                try
                {
                    // Only the file-name part of the stored name is kept. Blank names become
                    // img_<index>.png, for example img_2.png for the third image.
                    var fileName = string.IsNullOrWhiteSpace(name) ? "" : Path.GetFileName(name);
                    if (string.IsNullOrWhiteSpace(fileName)) fileName = $"img_{i}.png";
                    var path = Path.GetFullPath(Path.Combine(dir, fileName));
                    var dirPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
                    // If the resolved path would still fall outside the preview folder, the
                    // generated name is used instead.
                    if (!path.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase))
                        path = Path.Combine(dir, $"img_{i}.png");
                    await File.WriteAllBytesAsync(path, data);
                    _detailImageUrls.Add(path);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(path);
                    // OnLoad decodes the file immediately and does not hold it open, so
                    // DeleteDetailTemp can later remove the folder.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    // Decoding at 160 pixels high keeps thumbnail memory small. The full-size file
                    // stays on disk for the viewer.
                    bmp.DecodePixelHeight = 160;
                    bmp.EndInit();
                    // Freezing makes the bitmap immutable and usable from any thread.
                    bmp.Freeze();
                    thumbs.Add(bmp);
                }
                catch { }
                i++;
            }
            DetImages.ItemsSource = thumbs;
            // The failure message shows only when not a single thumbnail could be built, and
            // reports how many images the pack held.
            DetNoImage.Text = thumbs.Count == 0 ? $"（{images.Count} 张图片加载失败）" : "";
            DetNoImage.Visibility = thumbs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            DetNoImage.Visibility = Visibility.Visible;
        }
    }

    private void DeleteDetailTemp()
    {
        // Safe to call repeatedly: the path is cleared after the first attempt, and a folder that
        // cannot be deleted is left behind without error.
        if (string.IsNullOrWhiteSpace(_detailTempDir)) return;
        try { Directory.Delete(_detailTempDir, true); } catch { }
        _detailTempDir = null;
    }

    /// <summary>从服务端版本详情下载缩略图；原图地址留给查看器使用。</summary>
    private async Task LoadDetailImagesAsync(string pageId)
    {
        DetImages.ItemsSource = null;
        _detailImageUrls.Clear();
        DetNoImage.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(pageId))
        {
            DetNoImage.Text = "（该版本无图片）";
            DetNoImage.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            var api = new ApiService(SettingsHelper.Load().RelayServerUrl);
            var page = await api.GetPageDetail(pageId);
            var imgs = page?.Images ?? new List<string>();
            if (imgs.Count == 0)
            {
                DetNoImage.Text = "（该版本无图片）";
                DetNoImage.Visibility = Visibility.Visible;
                return;
            }
            // The viewer uses the full-size list when the server provides one, otherwise the
            // thumbnail URLs themselves.
            var originals = page?.OriginalImages is { Count: > 0 } orig ? orig : imgs;
            var thumbs = new List<ImageSource>();
            // Each image request times out after 20 seconds, and a failed image is skipped without
            // stopping the others.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            foreach (var img in imgs)
            {
                try
                {
                    // Relative paths are joined to the API base with exactly one slash, so
                    // "static/a.png" and "/static/a.png" produce the same URL.
                    var url = img.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? img
                        : api.BaseUrl.TrimEnd('/') + (img.StartsWith("/") ? img : "/" + img);
                    var bytes = await http.GetByteArrayAsync(url);
                    var bmp = new BitmapImage();
                    // Disposing the stream right after EndInit works because OnLoad has already
                    // decoded the bytes by then.
                    using (var ms = new MemoryStream(bytes))
                    {
                        bmp.BeginInit();
                        bmp.StreamSource = ms;
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.DecodePixelHeight = 160;
                        bmp.EndInit();
                    }
                    bmp.Freeze();
                    thumbs.Add(bmp);
                }
                catch { }
            }
            // Original URLs are resolved with the same joining rule as the thumbnails.
            foreach (var o in originals)
            {
                _detailImageUrls.Add(o.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? o
                    : api.BaseUrl.TrimEnd('/') + (o.StartsWith("/") ? o : "/" + o));
            }
            DetImages.ItemsSource = thumbs;
            DetNoImage.Text = thumbs.Count == 0 ? $"（{imgs.Count} 张图片加载失败）" : "";
            DetNoImage.Visibility = thumbs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            DetNoImage.Visibility = Visibility.Visible;
        }
    }

    private void DetImage_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ImageSource source }) return;
        // A thumbnail's position among the displayed items selects the matching entry in
        // _detailImageUrls, which the viewer then opens at that index.
        int index = DetImages.Items.IndexOf(source);
        if (index < 0 || index >= _detailImageUrls.Count) return;
        if (string.IsNullOrWhiteSpace(_detailImageUrls[index])) return;
        e.Handled = true;
        ImageViewerWindow.Open(Window.GetWindow(this), _detailImageUrls, index, DetName.Text);
    }

    private void DetailPick_Click(object sender, RoutedEventArgs e)
    {
        if (_previewVersion == null) return;
        // A downloaded-only pack has nothing to select yet, so it becomes the pending deploy.
        // Everything else goes through SelectVersion with its running check.
        if (_previewVersion.IsDownloadedOnly)
        {
            var v = _previewVersion;
            DetailOverlay.Visibility = Visibility.Collapsed;
            ShowPendingDeploy(new DeployPendingInfo
            {
                PageId = v.PageId,
                Name = v.Name,
                Engine = v.Engine,
                Style = v.Style,
                ZipPath = v.ZipFile,
                SizeMb = v.SizeMb,
                LaunchExe = v.LauncherFile,
            });
            return;
        }
        SelectVersion(_previewVersion);
        DetailOverlay.Visibility = Visibility.Collapsed;
    }

    private void DetailClose_Click(object sender, RoutedEventArgs e)
    {
        DetailOverlay.Visibility = Visibility.Collapsed;
        // Closing the preview also deletes the temp images written for it.
        DeleteDetailTemp();
    }

    private void AddToLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: DeployedVersionEntry v }) return;
        string zip = v.ZipFile;
        DorrolixArchive.Info? info = null;
        // A pack that cannot be read counts as missing, and the user is told to build one first.
        if (!string.IsNullOrWhiteSpace(zip) && File.Exists(zip))
        {
            try { info = DorrolixArchive.ReadInfo(zip); } catch { info = null; }
        }
        if (info == null)
        {
            DarkDialog.ShowInfo("「" + v.Name + "」目前只有部署目录，还没有打包成 .ggmz。\n\n请点右上角「📦 单机包制作」，生成安装包后会自动进入本地游戏仓。", "需要先打包");
            return;
        }

        string packDir = DorrolixPackager.NewPackDir;
        string baseName = string.IsNullOrWhiteSpace(v.Name) ? Path.GetFileNameWithoutExtension(zip) : v.Name;
        // The library file is the fixed prefix plus the sanitised display name, or the pack's own
        // base name when the display name is blank.
        string target = Path.Combine(packDir, "DORROLIX_" + DorrolixPackager.SanitizeFileName(baseName) + ".ggmz");
        // Full paths are compared so that the same file reached by different relative forms is
        // recognised as already in the library.
        if (string.Equals(Path.GetFullPath(zip), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            DarkDialog.ShowInfo("「" + v.Name + "」已经在本地游戏仓里了。\n\n" + target, "已在游戏仓");
            return;
        }
        // An existing file of the same name is overwritten only after confirmation.
        if (File.Exists(target) && !DarkDialog.ShowConfirm("游戏仓里已有同名安装包：\n" + target + "\n\n是否覆盖？", "已存在同名包"))
            return;
        try
        {
            Directory.CreateDirectory(packDir);
            File.Copy(zip, target, true);
        }
        catch (Exception ex)
        {
            DarkDialog.ShowWarning("加入游戏仓失败：" + ex.Message, "加入游戏仓");
            return;
        }
        DarkDialog.ShowInfo("已加入本地游戏仓：\n" + target, "加入成功");
    }

    private void DeleteDeploy_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: DeployedVersionEntry v }) return;
        bool hasDir = !string.IsNullOrWhiteSpace(v.DeployPath) && Directory.Exists(v.DeployPath);
        // The dialog shows the folder if it exists, otherwise the pack path, otherwise nothing.
        string target = hasDir ? v.DeployPath : !string.IsNullOrWhiteSpace(v.ZipFile) ? v.ZipFile : "";
        // The delete-files box starts checked only when there is a folder to delete.
        if (!DarkDialog.ShowConfirmWithCheck(
                "确定把「" + v.Name + "」从最近版本列表里移除吗？" + (string.IsNullOrWhiteSpace(target) ? "" : Environment.NewLine + Environment.NewLine + target),
                "从列表中移除", "同时删除本地文件（部署目录）", hasDir, out bool deleteFiles))
            return;

        if (deleteFiles && hasDir)
        {
            // Files are never deleted while an engine or gateway runs from that folder.
            if (ServerController.IsEngineRunningUnder(v.DeployPath))
            {
                DarkDialog.ShowWarning("该版本的引擎/网关正在运行，无法删除文件。\n\n请先到「服务端控制」点「停止全部」后再删除。", "引擎运行中");
                return;
            }
            // If deletion fails, TryDeleteDeployDir has already shown a message, and the entry
            // stays in the list.
            if (!TryDeleteDeployDir(v.DeployPath)) return;
        }

        // The id is always hidden, so later scans skip the folder or pack. The settings record
        // itself is removed only when its files were deleted.
        var settings = SettingsHelper.Load();
        settings.HiddenDeployIds ??= new List<string>();
        if (!string.IsNullOrWhiteSpace(v.PageId) && !settings.HiddenDeployIds.Contains(v.PageId, StringComparer.OrdinalIgnoreCase))
            settings.HiddenDeployIds.Add(v.PageId);
        if (deleteFiles && hasDir)
            settings.DeployedVersions?.RemoveAll(d => string.Equals(d.DeployPath, v.DeployPath, StringComparison.OrdinalIgnoreCase));
        SettingsHelper.Save();

        // Selection and pending state for the removed id are dropped before the list is rebuilt.
        if (_selectedVersion?.PageId == v.PageId) _selectedVersion = null;
        if (_pendingDeploy?.PageId == v.PageId) _pendingDeploy = null;
        _watchDir = "";
        LoadDeployHistory();
    }

    private async void PackageMaker_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // A missing token opens the account window. Packaging proceeds only if a token exists
        // after that window closes.
        if (string.IsNullOrWhiteSpace(vm.Api.Token))
        {
            if (!DarkDialog.ShowConfirm("制作压缩包需要登录 DORROLIX 账号，是否现在登录？", "需要登录")) return;
            DialogDimmer.ShowDimmed(new AccountWindow(vm) { Owner = Window.GetWindow(this) }, null);
            if (string.IsNullOrWhiteSpace(vm.Api.Token))
            {
                DarkDialog.ShowInfo("未登录，无法进入单机包制作。", "需要登录");
                return;
            }
        }
        // Packaging waits until PackagingGuard reports no engine running.
        if (!await PackagingGuard.EnsureNoEngineRunningAsync()) return;
        DialogDimmer.ShowDimmed(new CreatorWindow(vm.Api, vm) { Owner = Window.GetWindow(this) }, null);
        // The list is reloaded after the creator window closes, because packaging may have
        // produced new packs.
        LoadDeployHistory();
    }

    private void RelayServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changing the relay server refreshes the detected-server details and the
        // direct-connection hint.
        ShowDetectedGameInfo();
        UpdateDirectHint();
    }

    private async void RelayServerDropdown_Opened(object? sender, EventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Relay servers are reloaded each time the drop-down opens, so the list is current.
        await vm.LoadRelayServersAsync();
    }

    private void GameSettings_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var dlg = new GameSettingsWindow(vm, vm.Announcement, vm.PatchUrl, false) { Owner = Window.GetWindow(this) };
        // The announcement and patch URL are copied back only when the dialog is confirmed, and
        // the hint is then refreshed.
        if (dlg.ShowDialog() == true)
        {
            vm.Announcement = dlg.Announcement;
            vm.PatchUrl = dlg.PatchUrl;
            UpdateDirectHint();
        }
    }

    private void ShowHelp_Click(object sender, RoutedEventArgs e)
    {
        DarkDialog.ShowInfo("📖 使用说明\n\n1. 部署版本：版本中心 → 选版本 → 获取 → 一键部署\n\n2. 启动引擎：当前版本点「🚀 启动引擎」→ 服务端控制里「启动全部」\n   （缺组件会提示自动下载；就绪后显示「▶ 运行中」）\n\n3. 测试：引擎就绪后点「🖥 单机登陆」\n\n4. 中继联机：点「🚀 开启联机」生成分享码，发给朋友\n   → 同一行「⬇ 导出登录器」把登录器发给玩家（玩家无需装 DORROLIX）\n\n5. 公网IP直连：服务端控制勾「⚡ 公网IP 开服」并选好公网IP\n   → DORROLIX 不再参与任何转发，只用「⚙ 设置」维护公告/补丁\n   → 「⬇ 导出登录器」内嵌公网IP，玩家客户端直连 7000/7100/7200\n   → 记得放行防火墙/安全组以及公告补丁端口", "使用说明");
    }

    private void TestLogin_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Test login requires a recognised engine. The selected version's folder is passed on, or
        // null when nothing is selected.
        if (!EnsureEngineRecorded(vm)) return;
        string? deployPath = _selectedVersion?.DeployPath;
        DialogDimmer.ShowDimmed(new GameConnectWindow(vm, true, deployPath) { Owner = Window.GetWindow(this) }, null);
    }

    private string CurrentEngineDisplay(MainViewModel vm)
    {
        // Engine name sources in order: the preflight report for the selected folder (or the
        // detected path), then stored version metadata, then the view model's effective engine.
        string? dir = _selectedVersion?.DeployPath ?? vm.SvDetectedPath;
        var report = ServerController.Preflight(dir);
        if (!string.IsNullOrWhiteSpace(report.EngineDisplay) && report.EngineDisplay != "未识别")
            return report.EngineDisplay;
        if (VersionMetaStore.TryLoad(dir, out var meta) && !string.IsNullOrWhiteSpace(meta?.Engine))
            return meta.Engine;
        return vm.EffectiveEngine ?? "";
    }

    private bool EnsureEngineRecorded(MainViewModel vm)
    {
        string engine = CurrentEngineDisplay(vm);
        // A blank engine or the "other" label fails. The user may then open the engine library,
        // but this call still returns false.
        if (!string.IsNullOrWhiteSpace(engine) && engine != "其他") return true;
        if (DarkDialog.ShowConfirm("当前版本的引擎未收录（其他），本站单机登陆 / 导出登录器暂不支持。\n\n请先到 ☰ → 🧩 引擎库 上传该版本的完整 .ggmz 完成引擎收录。\n\n是否现在前往引擎库？", "引擎未收录"))
            DialogDimmer.ShowWithDim(new EngineLibraryWindow { Owner = Window.GetWindow(this) }, null);
        return false;
    }

    private void UpdateDirectHint()
    {
        // Does nothing before the XAML fields exist. Without a public IP the previous text is left
        // unchanged.
        if (TxtDirectServerHint == null) return;
        string? publicIp = SettingsHelper.Load().PublicHostIp;
        if (string.IsNullOrWhiteSpace(publicIp)) return;
        // The live port is shown while the patch server runs, otherwise the configured one. A
        // recorded error replaces the whole hint.
        int port = DirectPatchServer.IsRunning ? DirectPatchServer.Port : DirectPatchServer.ConfiguredPort;
        TxtDirectServerHint.Text = string.IsNullOrWhiteSpace(DirectPatchServer.LastError)
            ? $"服务器：{publicIp}:7000 / 7100 / 7200\u3000公告补丁：http://{publicIp}:{port}/dorrolix/direct/"
            : "⚠ " + DirectPatchServer.LastError;
    }

    private void ExportLauncher_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (!EnsureEngineRecorded(vm)) return;

        // Direct mode needs a public IP. Relay mode needs active hosting, because the launcher
        // embeds the share code.
        bool direct = vm.IsDirectMode;
        string publicIp = SettingsHelper.Load().PublicHostIp ?? "";
        if (direct && string.IsNullOrWhiteSpace(publicIp))
        {
            DarkDialog.ShowWarning("已勾选「公网IP开服」，但没有读到公网IP，无法导出直连登录器。\n\n请先取消勾选再重新勾选，确认公网IP已填入并保存。");
            return;
        }
        if (!direct && !vm.IsHosting)
        {
            DarkDialog.ShowWarning("请先启动本地引擎并开启联机，再导出登录器。\n\n登录器需要嵌入当前分享码与服务端信息，未开启联机时无法导出。");
            return;
        }

        // The template is looked up in a "data" folder beside the running executable.
        string templatePath = Path.Combine(
            Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? "", "data", LauncherTemplateName);
        if (!File.Exists(templatePath))
        {
            DarkDialog.ShowWarning("未找到登录器模板 data\\DORROLIXLauncher.dat。\n请先运行 build-launcher.bat 生成，再重新打包客户端。");
            return;
        }

        var settings = SettingsHelper.Load();
        // The live share code wins over the one saved in settings, and an empty string is the
        // final fallback.
        string shareCode = vm.ShareCode ?? settings.ShareCode ?? "";
        string engine = CurrentEngineDisplay(vm);

        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择登录器导出目录" };
        if (dialog.ShowDialog() != true) return;
        string outDir = dialog.FolderName;
        if (string.IsNullOrWhiteSpace(outDir)) return;

        try
        {
            // The patch server is brought into line with the current mode before its port is read,
            // so the exported URL uses the port actually in effect.
            DirectPatchServer.EnsureForCurrentMode();
            int patchPort = DirectPatchServer.IsRunning ? DirectPatchServer.Port : DirectPatchServer.ConfiguredPort;
            // A patch URL is embedded only in direct mode. Relay launchers get an empty value.
            string patchBase = direct ? $"http://{publicIp}:{patchPort}/dorrolix/direct/" : "";
            Directory.CreateDirectory(outDir);
            string exePath = Path.Combine(outDir, "DORROLIXLauncher.exe");

            // Every setting the launcher needs goes into one JSON object, which LauncherCfg.Encode
            // turns into the block appended to the template.
            string cfgJson = JsonSerializer.Serialize(new
            {
                ServerUrl = vm.ServerUrl,
                ShareCode = shareCode,
                ServerName = vm.ServerName ?? "",
                GameName = vm.GameName ?? _selectedVersion?.Name ?? "",
                Engine = engine,
                DirectMode = direct,
                PublicIp = publicIp,
                PatchUrl = patchBase,
                Announcement = settings.LastAnnouncement ?? "",
                ScreenWidth = settings.GameScreenWidth,
                ScreenHeight = settings.GameScreenHeight,
                FullScreen = settings.GameFullScreen,
            });

            // The executable is the template bytes followed by a UTF-8 block between begin and end
            // marker lines. A 1,000,000-byte template plus a 200-byte block gives a 1,000,200-byte
            // file with the block starting at offset 1,000,000.
            byte[] template = File.ReadAllBytes(templatePath);
            string encoded = LauncherCfg.Encode(cfgJson);
            byte[] tail = Encoding.UTF8.GetBytes("\n[DORROLIX_LAUNCHER_CFG2:begin]\n" + encoded + "\n[DORROLIX_LAUNCHER_CFG2:end]\n");
            byte[] output = new byte[template.Length + tail.Length];
            Buffer.BlockCopy(template, 0, output, 0, template.Length);
            Buffer.BlockCopy(tail, 0, output, template.Length, tail.Length);
            File.WriteAllBytes(exePath, output);

            if (direct)
            {
                // The success message reports whether the patch service is actually running, and
                // shows its last error if not.
                string patchState = DirectPatchServer.IsRunning
                    ? $"公告补丁端口：{patchPort}（已就绪）"
                    : "⚠ 公告补丁服务未启动：" + DirectPatchServer.LastError;
                DarkDialog.ShowInfo(
                    $"登录器已导出到：\n{outDir}\n\n" +
                    $"引擎：{(string.IsNullOrWhiteSpace(engine) ? "⚠ 未识别，玩家可能连不上" : engine + "（已锁定）")}\n" +
                    "公网IP：已写入登录器（不在界面上显示）\n玩家直连端口：7000 / 7100 / 7200\n" +
                    $"公告补丁端口：{patchPort}\n{patchState}\n\n" +
                    "请在防火墙/路由器/安全组放行以上端口。\n将 DORROLIXLauncher.exe 单个文件发给玩家即可，玩家客户端不经过 DORROLIX 转发。",
                    "导出成功");
                return;
            }

            DarkDialog.ShowInfo(
                $"登录器已导出到：\n{outDir}\n\n" +
                $"引擎：{(string.IsNullOrWhiteSpace(engine) ? "⚠ 未识别" : engine)}\n" +
                $"分享码：{(string.IsNullOrWhiteSpace(shareCode) ? "（未设置，玩家需在登录器 ⚙ 设置里输入）" : shareCode)}\n\n" +
                "将 DORROLIXLauncher.exe 单个文件发给玩家即可，运行后会自动连接。\n\n⚠ 注意：导出的登录器不能与服务器端在同一台电脑上运行，否则无法正常登录。",
                "导出成功");
        }
        catch (Exception ex)
        {
            DarkDialog.ShowWarning("导出失败：" + ex.Message);
        }
    }

    private void QuickHost_Login_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            DialogDimmer.ShowDimmed(new AccountWindow(vm) { Owner = Window.GetWindow(this) }, null);
    }

    private async void ImportVersion_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when the dialog is cancelled or returns no folder.
        var result = ImportVersionDialog.Run(Window.GetWindow(this));
        if (result == null || string.IsNullOrWhiteSpace(result.Folder)) return;

        var settings = SettingsHelper.Load();
        settings.DeployedVersions ??= new List<DeployedVersionEntry>();
        string folder = result.Folder;
        // An existing record pointing at the same folder (full path, trailing backslash ignored)
        // is updated rather than duplicated.
        var existing = settings.DeployedVersions.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.DeployPath)
            && string.Equals(Path.GetFullPath(d.DeployPath).TrimEnd('\\'), folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        string name = Path.GetFileName(folder.TrimEnd('\\'));
        if (string.IsNullOrWhiteSpace(name)) name = folder;

        DeployedVersionEntry entry;
        if (existing != null)
        {
            entry = existing;
        }
        else
        {
            // New ids take the "imp_" prefix and a numeric suffix until unique. If "imp_Alpha" is
            // taken, the next tries are "imp_Alpha_2", then "imp_Alpha_3".
            string baseId = "imp_" + DorrolixPackager.SanitizeFileName(name);
            string pageId = baseId;
            int n = 2;
            while (settings.DeployedVersions.Any(d => string.Equals(d.PageId, pageId, StringComparison.OrdinalIgnoreCase)))
            {
                pageId = baseId + "_" + n;
                n++;
            }
            entry = new DeployedVersionEntry { PageId = pageId };
            settings.DeployedVersions.Add(entry);
        }

        entry.IsImported = true;
        entry.IsLocal = true;
        entry.Name = name;
        entry.Engine = string.IsNullOrWhiteSpace(result.Engine) ? "未识别" : result.Engine;
        entry.DeployPath = folder;
        // A launcher chosen in the dialog wins. Otherwise the server root is searched for a known
        // launcher, giving an empty string if none is found.
        entry.LauncherFile = string.IsNullOrWhiteSpace(result.LaunchExe) ? FindLauncher(result.ServerRoot, "") ?? "" : result.LaunchExe;
        entry.PatchUrl = result.PatchDir ?? "";
        entry.DeployedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        entry.StandardEngineReplaced = result.Standardized;
        // The folder size is computed on a worker thread, because it walks every file.
        entry.SizeMb = await Task.Run(() => DirSizeMb(folder));
        // Recording the id as last started makes ApplyDeployList pin and pick the imported
        // version.
        settings.LastStartPageId = entry.PageId;
        SettingsHelper.Save();
        ShowImportedVersion(entry);
    }

    private void ShowImportedVersion(DeployedVersionEntry entry)
    {
        _pendingDeploy = null;
        // The settings-only phase of LoadDeployHistory runs synchronously, so _deployItems already
        // contains the new entry when it is looked up by id, then by path.
        LoadDeployHistory();
        var shown = _deployItems.FirstOrDefault(d => d.PageId == entry.PageId)
            ?? _deployItems.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.DeployPath)
                && string.Equals(d.DeployPath, entry.DeployPath, StringComparison.OrdinalIgnoreCase));
        if (shown != null) SelectVersionCore(shown);
        TxtCustomHint.Visibility = entry.IsImported ? Visibility.Visible : Visibility.Collapsed;
        DeployProgress.Visibility = Visibility.Collapsed;
        LblDeployProgress.Visibility = Visibility.Collapsed;
    }

    private static long DirSizeMb(string dir)
    {
        try
        {
            long total = 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try { total += new FileInfo(f).Length; } catch { }
            }
            // Rounded to whole megabytes: 1,572,864 bytes is 1.5 MB and rounds to 2. Files that
            // cannot be read are skipped, and an unreadable folder gives 0.
            return (long)Math.Round(total / 1024d / 1024d);
        }
        catch { return 0; }
    }

    private void ProcessDeployPending(MainViewModel vm)
    {
        var info = vm.DeployPending;
        if (info == null) return;
        // The view model's value is cleared before handling. Clearing raises a change with a null
        // value, which OnVmPropertyChanged ignores, so the request is processed once.
        vm.DeployPending = null;
        // A resume-only request that matches an already deployed version just selects it.
        // Otherwise the pack is shown as pending.
        if (info.ResumeOnly && ResumeDeployedVersion(info)) return;
        ShowPendingDeploy(info);
        if (info.AutoDeploy)
        {
            // Auto-deploy is queued at background priority and runs only if the pack is still
            // pending by then.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (_pendingDeploy != null) RunDeploy_Click(this, new RoutedEventArgs());
            }), DispatcherPriority.Background);
        }
    }

    /// <summary>已部署过的版本直接选中（按包 ID、包路径、PageId 依次匹配），不再重新部署。</summary>
    private bool ResumeDeployedVersion(DeployPendingInfo info)
    {
        LoadDeployHistory();
        // Match order: pack id, then pack path, then PageId. Each tier requires the entry's folder
        // to exist.
        var match = _deployItems.FirstOrDefault(e => !string.IsNullOrWhiteSpace(info.PackId)
                && string.Equals(e.PackId, info.PackId, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(e.DeployPath) && Directory.Exists(e.DeployPath))
            ?? _deployItems.FirstOrDefault(e => !string.IsNullOrWhiteSpace(info.ZipPath)
                && string.Equals(e.ZipFile, info.ZipPath, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(e.DeployPath) && Directory.Exists(e.DeployPath))
            ?? _deployItems.FirstOrDefault(e => string.Equals(e.PageId, info.PageId, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(e.DeployPath) && Directory.Exists(e.DeployPath));
        if (match == null) return false;
        _pendingDeploy = null;
        SelectVersionCore(match);
        return true;
    }

    private void ShowPendingDeploy(DeployPendingInfo info)
    {
        _pendingDeploy = info;
        // Nothing in the list is highlighted while a pack is pending.
        foreach (var item in _deployItems) item.IsSelected = false;

        TxtVerId.Text = string.IsNullOrWhiteSpace(info.PackId) ? "—" : "包 #" + info.PackId;
        TxtVerId.ToolTip = Path.GetFileName(info.ZipPath ?? "");
        TxtVerName.Text = info.Name;
        TxtVerEngine.Text = info.Engine + " · " + info.Style;
        TxtVerPath.Text = "待部署";
        TxtVerSize.Text = info.SizeMb >= 1024 ? $"{info.SizeMb / 1024d:F1} GB" : $"{info.SizeMb} MB";
        TxtVerLauncher.Text = string.IsNullOrWhiteSpace(info.LauncherFile) ? "—" : info.LauncherFile;
        TxtVerPatch.Text = string.IsNullOrWhiteSpace(info.PatchUrl) ? "—" : info.PatchUrl;

        string drive = SettingsHelper.Load().DeployDrive ?? "D";
        // A placeholder entry for the default slot drives RefreshDeployState and ResolveDeployDir
        // until the real record exists.
        var placeholder = new DeployedVersionEntry
        {
            PageId = info.PageId,
            IsLocal = true,
            DeployPath = drive + ":\\DORROLIX\\DORROLIX_" + info.PageId,
        };
        _selectedVersion = placeholder;
        _watchDir = "";
        RefreshDeployState(placeholder);
        DeployProgress.Visibility = Visibility.Collapsed;
        LblDeployProgress.Visibility = Visibility.Collapsed;
        BtnRunDeploy.Content = "🚀 一键部署";
        DeployProgress.Value = 0;

        // The path label is then replaced by the real target, which may be an existing record's
        // folder rather than the default slot.
        string target = PendingDeployTarget(info);
        TxtVerPath.Text = Directory.Exists(target) ? target : target + "（待部署）";
        TxtVerPath.ToolTip = target;
    }

    private async void RunDeploy_Click(object sender, RoutedEventArgs e)
    {
        // Deployment is refused while the view model reports the single-player stack as fully
        // ready.
        if (DataContext is MainViewModel vm && vm.SvAllReady)
        {
            DarkDialog.ShowWarning("检测到本机已有单机正在运行，请先关闭引擎和网关后再部署新版本。");
            return;
        }

        var info = _pendingDeploy;
        // With nothing pending, a request is rebuilt from the selected version, so redeploying an
        // existing entry uses the same path as a fresh deploy.
        if (info == null && _selectedVersion != null)
        {
            info = new DeployPendingInfo
            {
                PageId = _selectedVersion.PageId,
                Name = _selectedVersion.Name,
                Engine = _selectedVersion.Engine,
                Style = _selectedVersion.Style,
                ZipPath = _selectedVersion.ZipFile ?? "",
                PatchUrl = _selectedVersion.PatchUrl ?? "",
                LauncherFile = _selectedVersion.LauncherFile ?? "",
                LaunchExe = "",
                PackId = _selectedVersion.PackId ?? "",
            };
        }
        if (info == null) return;

        // The new-slot offer applies only to a pending local pack from the new-pack folder that
        // has no existing deployment record.
        if (_pendingDeploy != null && !string.IsNullOrWhiteSpace(info.ZipPath) && IsUnderNewPack(info.ZipPath)
            && DeployIdentity.FindExisting(SettingsHelper.Load().DeployedVersions, info.PageId, info.PackId, info.ZipPath) == null)
        {
            var owner = LocalDeployDirOwner(info.PageId, info.ZipPath);
            // The offer appears only when the default folder is taken by something other than this
            // pack. Declining keeps the folder and leads to the overwrite confirmation below.
            if (owner != null && !string.Equals(owner, _allowOverwriteDeployDir, StringComparison.OrdinalIgnoreCase)
                && DarkDialog.ShowConfirm(
                    "部署目录已存在：" + Environment.NewLine + owner + Environment.NewLine + Environment.NewLine +
                    "是否改用新目录「DORROLIX_" + NextFreeLocalDeployId(info.PageId) + "」部署？" + Environment.NewLine +
                    "点「取消」则沿用该目录（下一步会再次确认是否覆盖）。", "目录重复"))
            {
                // The suffixed id is written to both the local request and the pending object, so
                // later lookups agree on the new folder.
                info.PageId = NextFreeLocalDeployId(info.PageId);
                _pendingDeploy.PageId = info.PageId;
                TxtVerPath.Text = PendingDeployTarget(info) + "（待部署）";
                TxtVerPath.ToolTip = PendingDeployTarget(info);
            }
        }

        if (string.IsNullOrWhiteSpace(info.ZipPath) || !File.Exists(info.ZipPath))
        {
            DarkDialog.ShowWarning("未找到部署文件，请先从版本中心下载后重试。\n\n提示：已下载的版本文件位于版本详情页点击「下载资源」。");
            return;
        }

        string deployDir = PendingDeployTarget(info);
        // A non-empty target is emptied after confirmation. Empty or missing folders are deployed
        // into directly.
        if (Directory.Exists(deployDir) && Directory.GetFiles(deployDir, "*", SearchOption.AllDirectories).Length != 0)
        {
            if (!DarkDialog.ShowConfirm("部署前将删除以下目录的所有文件：\n\n" + deployDir + "\n\n确定要继续吗？", "部署确认"))
                return;
            string folderName = Path.GetFileName(deployDir);
            LblDeployProgress.Visibility = Visibility.Visible;
            DeployProgress.Visibility = Visibility.Visible;
            LblDeployProgress.Text = "正在删除 " + folderName + " ...";
            DeployProgress.IsIndeterminate = true;
            // The deletion runs through the dispatcher. A false result, after TryDeleteDeployDir's
            // own warning, stops the deploy.
            if (!await Dispatcher.InvokeAsync(() => TryDeleteDeployDir(deployDir)))
            {
                DeployProgress.IsIndeterminate = false;
                DeployProgress.Visibility = Visibility.Collapsed;
                return;
            }
            DeployProgress.IsIndeterminate = false;
            DeployProgress.Value = 100;
            LblDeployProgress.Text = "✅ " + folderName + " 已删除，准备部署...";
            // The one-second pause keeps the "deleted" message on screen before deployment starts.
            await Task.Delay(1000);
        }

        BtnRunDeploy.IsEnabled = false;
        BtnRunDeploy.Content = "部署中...";
        DeployProgress.Visibility = Visibility.Visible;
        LblDeployProgress.Visibility = Visibility.Visible;
        await StartDeployAsync(info);
    }

    private async Task EnsureDbcAsync(string effectiveDeployDir)
    {
        try
        {
            // The DBC component is prepared inside the detected server root, using an archive
            // fetched from the relay server. Any failure is ignored.
            string serverRoot = ResolveServerRootDir(effectiveDeployDir);
            string url = SettingsHelper.Load().RelayServerUrl.TrimEnd('/') + "/static/zips/64_DBC2000.zip";
            await DbcHelper.EnsureReadyAsync(serverRoot, url, null);
        }
        catch { }
    }

    /// <summary>删除部署目录：先整体改名再删，删不掉就还原；改名失败则直接删，被占用时结束常见服务端进程后重试。</summary>
    private static bool TryDeleteDeployDir(string deployDir)
    {
        // The backup sits beside the folder with a ".ggmbak" suffix. A stale one is removed first
        // so the move can succeed.
        string backupDir = deployDir.TrimEnd('\\', '/') + ".ggmbak";
        bool moved = false;
        try
        {
            if (Directory.Exists(deployDir))
            {
                try
                {
                    if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true);
                }
                catch { }
                try
                {
                    // Renaming moves the whole tree away in one step, so a deletion that fails
                    // halfway never leaves a half-emptied folder at the deploy path.
                    Directory.Move(deployDir, backupDir);
                    moved = true;
                }
                catch { moved = false; }
            }
        }
        catch { moved = false; }

        if (moved)
        {
            try
            {
                Directory.Delete(backupDir, true);
                return true;
            }
            catch { }
            // When deleting the renamed copy fails, whatever remains is moved back to its original
            // path and the user is warned.
            try { Directory.Move(backupDir, deployDir); } catch { }
            DarkDialog.ShowWarning("删除失败，已还原原文件。请关闭占用后重试。");
            return false;
        }

        // If the rename itself failed, typically because something holds a file open, a direct
        // delete is tried.
        try
        {
            Directory.Delete(deployDir, true);
            return true;
        }
        catch (IOException)
        {
            string[] processNames =
            {
                "M2Server", "MirServer", "GS", "WolServer", "GameServer", "A.F.T.Engine", "Rainbow", "CQ",
                "U2Server", "U2", "PiaoYi", "XingHe", "LoginGate", "SelGate", "RunGate", "DBServer", "LoginSrv", "LogServer",
            };
            // Only processes whose executable lives under the deploy directory are ended.
            string dirPrefix = Path.GetFullPath(deployDir).TrimEnd('\\') + "\\";
            foreach (var processName in processNames)
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(processName))
                    {
                        try { if (DbcHelper.IsPathUnderRoot(p.MainModule?.FileName, dirPrefix)) p.Kill(); } catch { }
                    }
                }
                catch { }
            }
            // After half a second of waiting for ended processes to release their handles,
            // deletion is tried once more. A further failure lists the known server processes
            // still running.
            Thread.Sleep(500);
            try
            {
                Directory.Delete(deployDir, true);
                return true;
            }
            catch (IOException ex)
            {
                var running = ServerController.RunningKnownProcesses();
                string names = running.Count > 0 ? string.Join("\n", running.Select(p => "· " + p)) : "(未知进程)";
                DarkDialog.ShowWarning("仍有进程占用无法删除：\n\n" + names + "\n\n请手动关闭后重试。\n\n" + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                DarkDialog.ShowWarning("删除失败: " + ex.Message);
                return false;
            }
        }
        catch (Exception ex)
        {
            DarkDialog.ShowWarning("删除失败: " + ex.Message);
            return false;
        }
    }

    /// <summary>按引擎需要强制替换的组件（标准网关等）在部署后立即替换。</summary>
    private async Task ApplyForcedEngineComponentsAsync(string deployDir)
    {
        try
        {
            // The engine name decides which components must be replaced. An empty override list or
            // a missing relay URL ends the step quietly.
            string engine = ServerController.IdentifyEngineName(deployDir);
            // If the engine cannot be identified from the files, the "engine" key in
            // dorrolix.config is used.
            if (string.IsNullOrWhiteSpace(engine))
            {
                string cfgPath = Path.Combine(deployDir, "dorrolix.config");
                if (File.Exists(cfgPath))
                {
                    var cfg = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(cfgPath, Encoding.UTF8));
                    if (cfg != null && cfg.TryGetValue("engine", out var rawEngine))
                        engine = ServerController.MapEngineDisplay(rawEngine);
                }
            }
            var overrideDirs = ServerController.ForcedOverrideDirs(engine);
            if (overrideDirs.Count == 0) return;
            string relayUrl = SettingsHelper.Load().RelayServerUrl ?? "";
            if (string.IsNullOrWhiteSpace(relayUrl)) return;
            LblDeployProgress.Text = "步骤1/2: 正在替换「" + engine + "」标准网关…";
            // Progress messages from the replacement are written into the deploy label as they
            // arrive. Errors are only reported in the label, so deployment continues.
            var (ok, message) = await ServerController.ReplaceComponentsAsync(
                relayUrl, deployDir, engine, m => LblDeployProgress.Text = "步骤1/2: " + m, overrideDirs, null, null);
            LblDeployProgress.Text = ok ? "步骤1/2: ✅ " + message : "步骤1/2: ⚠ " + message;
        }
        catch (Exception ex)
        {
            LblDeployProgress.Text = "步骤1/2: ⚠ 网关替换失败: " + ex.Message;
        }
    }

    private async Task StartDeployAsync(DeployPendingInfo info)
    {
        var settings = SettingsHelper.Load();
        string drive = settings.DeployDrive ?? "D";
        // The resolved id may replace the requested PageId. A missing pack id is read from the
        // pack so that records can later be matched by it.
        string resolvedId = DeployIdentity.Resolve(info.PageId, info.PackId, info.ZipPath);
        if (!string.IsNullOrWhiteSpace(resolvedId)) info.PageId = resolvedId;
        if (string.IsNullOrWhiteSpace(info.PackId)) info.PackId = DeployIdentity.ReadPackId(info.ZipPath);

        var existing = DeployIdentity.FindExisting(settings.DeployedVersions ?? new List<DeployedVersionEntry>(), info.PageId, info.PackId, info.ZipPath);
        // An existing record's folder is reused when its parent still exists, even if the folder
        // itself was just deleted for a redeploy.
        string existingDir = existing != null && Directory.Exists(Path.GetDirectoryName(existing.DeployPath)) ? existing.DeployPath : "";
        // An existing record's directory is reused even when it carries a suffix such as "_2", or
        // was just deleted for a redeploy.
        // Otherwise the default drive:\DORROLIX\DORROLIX_<id> path is used.
        string deployDir = !string.IsNullOrWhiteSpace(existingDir) ? existingDir : Path.Combine(drive + ":\\DORROLIX", "DORROLIX_" + info.PageId);
        string? dorrolixDeployRoot = "";
        string? dorrolixLauncherExe = info.LaunchExe ?? "";
        string? dorrolixLauncherFile = "";
        string effectiveDeployDir = deployDir;

        // Without a pack file, extraction is skipped and the steps continue on the folder as it
        // stands.
        if (!string.IsNullOrWhiteSpace(info.ZipPath) && File.Exists(info.ZipPath))
        {
            LblDeployProgress.Text = string.IsNullOrWhiteSpace(existingDir)
                ? "步骤1/2: 正在解压..."
                : "步骤1/2: 检测到同一版本已部署，正在更新该目录...";
            DeployProgress.Visibility = Visibility.Visible;
            DeployProgress.Value = 10;
            try
            {
                Directory.CreateDirectory(deployDir);
                await Task.Run(() =>
                {
                    // The pack is decrypted to a temporary zip, extracted with overwrite, and the
                    // temporary file is deleted in all cases. MaterializeInto then writes the
                    // pack's extra content into the same folder.
                    string tempZip = DorrolixCrypto.DecryptDorrolixToTempZip(info.ZipPath);
                    try
                    {
                        ZipFile.ExtractToDirectory(tempZip, deployDir, true);
                    }
                    finally
                    {
                        try { File.Delete(tempZip); } catch { }
                    }
                    DorrolixArchive.MaterializeInto(info.ZipPath, deployDir);
                });

                string cfgPath = Path.Combine(deployDir, "dorrolix.config");
                if (File.Exists(cfgPath))
                {
                    try
                    {
                        var cfg = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(cfgPath, Encoding.UTF8));
                        if (cfg != null)
                        {
                            // TryGetValue sets the output to null for a missing key, so the
                            // launcher executable falls back to the request's value below.
                            cfg.TryGetValue("deploy_root", out dorrolixDeployRoot);
                            cfg.TryGetValue("launcher_exe", out dorrolixLauncherExe);
                            cfg.TryGetValue("launcher_file", out dorrolixLauncherFile);
                        }
                    }
                    catch { }
                }
                if (string.IsNullOrWhiteSpace(dorrolixLauncherExe)) dorrolixLauncherExe = info.LaunchExe ?? "";

                // The server root may be a subfolder of the extracted tree. Later steps use it,
                // while the record keeps the top folder.
                effectiveDeployDir = ResolveServerRootDir(deployDir);
                if (effectiveDeployDir != deployDir)
                    LblDeployProgress.Text = "步骤1/2: 检测到子目录「" + Path.GetFileName(effectiveDeployDir) + "」，使用该目录作为服务端根目录";
                DeployProgress.Value = 25;
                LblDeployProgress.Text = "步骤1/2: 正在修复配置文件路径...";
                // Paths baked into the configs at packing time are rewritten to this machine's
                // folder before anything is started.
                await FixupConfigPaths(deployDir, dorrolixDeployRoot);
                DeployProgress.Value = 50;
                LblDeployProgress.Text = "步骤1/2: ✅ 解压完成";
            }
            catch (Exception ex)
            {
                LblDeployProgress.Text = "❌ 解压失败: " + ex.Message;
                BtnRunDeploy.IsEnabled = true;
                BtnRunDeploy.Content = "🚀 一键部署";
                return;
            }
        }
        else
        {
            DeployProgress.Value = 50;
            LblDeployProgress.Text = "步骤1/2: ✅ 版本已存在，跳过解压";
            effectiveDeployDir = ResolveServerRootDir(deployDir);
        }

        await ApplyForcedEngineComponentsAsync(effectiveDeployDir);

        LblDeployProgress.Text = "步骤2/2: 正在检测启动器...";
        string? launcher = FindLauncher(effectiveDeployDir, dorrolixLauncherExe ?? "");
        DeployProgress.Value = 100;
        LblDeployProgress.Text = !string.IsNullOrWhiteSpace(launcher) && File.Exists(launcher)
            ? "步骤2/2: ✅ 部署完成"
            : "✅ 部署完成（未检测到启动器）";

        // Not awaited, so the record below is saved while the DBC setup continues in the
        // background.
        EnsureDbcAsync(effectiveDeployDir);

        settings.DeployedVersions ??= new List<DeployedVersionEntry>();
        // Every record sharing this PageId, pack id (when known) or folder is dropped, so exactly
        // one record describes this deployment.
        settings.DeployedVersions.RemoveAll(d =>
            string.Equals(d.PageId, info.PageId, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(info.PackId) && string.Equals(d.PackId, info.PackId, StringComparison.OrdinalIgnoreCase))
            || string.Equals(d.DeployPath, deployDir, StringComparison.OrdinalIgnoreCase));
        var entry = new DeployedVersionEntry
        {
            PageId = info.PageId,
            Name = info.Name,
            Engine = info.Engine,
            Style = info.Style,
            DeployPath = deployDir,
            SizeMb = info.SizeMb,
            ZipFile = info.ZipPath ?? "",
            PatchUrl = info.PatchUrl,
            LauncherFile = dorrolixLauncherFile,
            PackId = info.PackId ?? "",
            DeployedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
        };
        settings.DeployedVersions.Add(entry);
        // A redeployed id that had been hidden becomes visible again.
        settings.HiddenDeployIds?.RemoveAll(h => string.Equals(h, info.PageId, StringComparison.OrdinalIgnoreCase));
        SettingsHelper.Save();

        LoadDeployHistory();
        // The entry as rebuilt by the reload is preferred, so the selection highlight refers to
        // the instance in _deployItems.
        var shown = _deployItems.FirstOrDefault(e => string.Equals(e.PageId, info.PageId, StringComparison.OrdinalIgnoreCase)) ?? entry;
        SelectVersionCore(shown);
        BtnRunDeploy.Visibility = Visibility.Collapsed;
        PanelPostDeploy.Visibility = Visibility.Visible;
        DeployProgress.Visibility = Visibility.Collapsed;
        LblDeployProgress.Visibility = Visibility.Collapsed;
        if (DataContext is MainViewModel vm) vm.DeployPending = null;
        TxtVerPath.Text = deployDir;
        // Runs in the background after the UI shows the finished deployment.
        SyncResServerListAsync(effectiveDeployDir);
    }

    /// <summary>取服务端下发的资源服务器列表，选第一个能连通的写入 LoginSrv\!ResServerList.Txt 首行。</summary>
    private async Task SyncResServerListAsync(string serverRoot)
    {
        try
        {
            if (DataContext is not MainViewModel vm) return;
            string loginSrvDir = Path.Combine(serverRoot, "LoginSrv");
            if (!Directory.Exists(loginSrvDir)) return;
            string raw = await vm.Api.GetResServerIP();
            if (string.IsNullOrWhiteSpace(raw)) return;
            // The server returns one address per line. Blank lines and surrounding spaces are
            // dropped.
            var addresses = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToList();
            if (addresses.Count == 0) return;

            string? connectedAddress = null;
            foreach (var address in addresses)
            {
                var parts = address.Split(':');
                string host = parts[0].Trim();
                // A missing or non-numeric port falls back to 7501, so "hostA" is probed as
                // hostA:7501 and "hostB:7600" on port 7600.
                int port = parts.Length > 1 && int.TryParse(parts[1].Trim(), out var p) ? p : 7501;
                try
                {
                    using var probe = new TcpClient();
                    var connectTask = probe.ConnectAsync(host, port);
                    // Each probe waits at most three seconds. The first address that connects
                    // wins, and if none connects the file is left untouched.
                    if (await Task.WhenAny(connectTask, Task.Delay(3000)) == connectTask && connectTask.IsCompletedSuccessfully)
                    {
                        connectedAddress = address;
                        break;
                    }
                }
                catch { }
            }
            if (connectedAddress == null) return;

            string listPath = Path.Combine(loginSrvDir, "!ResServerList.Txt");
            // GBK requires the code-pages encoding provider in .NET. Without it the call throws
            // and the catch ends the method silently.
            var gbk = Encoding.GetEncoding("GBK");
            var lines = new List<string>();
            if (File.Exists(listPath))
            {
                foreach (var line in File.ReadAllLines(listPath, gbk))
                {
                    var trimmed = line.Trim();
                    if (trimmed.Length > 0) lines.Add(trimmed);
                }
            }
            // Only the first line is replaced with the reachable address. The other non-blank
            // lines are kept, while blank lines are dropped on rewrite.
            if (lines.Count > 0) lines[0] = connectedAddress;
            else lines.Add(connectedAddress);
            File.WriteAllLines(listPath, lines, gbk);
        }
        catch { }
    }

    /// <summary>把配置文件（.ini/.txt）里打包时的原始根路径替换成当前部署路径。</summary>
    private static async Task FixupConfigPaths(string deployDir, string? dorrolixDeployRoot)
    {
        // A deploy_root value from dorrolix.config takes precedence. The ".dorrolix" marker file
        // is read only as a fallback.
        string? originalRoot = dorrolixDeployRoot;
        // The marker file is deleted in both branches, so it does not remain in the deployed
        // folder.
        string markerPath = Path.Combine(deployDir, ".dorrolix");
        if (string.IsNullOrWhiteSpace(originalRoot))
        {
            if (File.Exists(markerPath))
            {
                try { originalRoot = File.ReadAllText(markerPath).Trim(); } catch { }
                try { File.Delete(markerPath); } catch { }
            }
        }
        else
        {
            try
            {
                if (File.Exists(markerPath)) File.Delete(markerPath);
            }
            catch { }
        }
        // With no known original root there is nothing to replace, and the configs are left as
        // extracted.
        if (string.IsNullOrWhiteSpace(originalRoot)) return;

        string[] extensions = { ".ini", ".txt" };
        var files = new List<(string path, string text)>();
        try
        {
            // All .ini and .txt files in the tree are read as GBK up front. Unreadable files are
            // skipped.
            foreach (var f in Directory.GetFiles(deployDir, "*", SearchOption.AllDirectories))
            {
                if (!extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)) continue;
                try { files.Add((f, File.ReadAllText(f, Encoding.GetEncoding("GBK")))); } catch { }
            }
        }
        catch { }

        // ConfigPathRepair chooses the replacement root from the old root, the deploy folder, the
        // detected server root and the file contents.
        string newRoot = ConfigPathRepair.PickNewRoot(originalRoot, deployDir, ResolveServerRootDir(deployDir), files.Select(f => f.text));
        string origNoSlash = originalRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Replacements go through a placeholder first, so text that was already replaced is not
        // matched again by a later pass.
        const string rootMarker = "\u0000\u0001\u0000";
        await Task.Run(() =>
        {
            foreach (var (path, text) in files)
            {
                try
                {
                    string updated = text;
                    bool changed = false;
                    // Three passes: the old root followed by a backslash, then by a slash, then
                    // bare. If the new root contained the old one, writing it directly would let a
                    // later pass match it again. With old "D:\Srv" and new "D:\Srv\Game", a direct
                    // write would turn into "D:\Srv\Game\Game".
                    if (updated.Contains(originalRoot + "\\"))
                    {
                        updated = updated.Replace(originalRoot + "\\", rootMarker + "\\");
                        changed = true;
                    }
                    if (updated.Contains(originalRoot + "/"))
                    {
                        updated = updated.Replace(originalRoot + "/", rootMarker + "/");
                        changed = true;
                    }
                    if (updated.Contains(origNoSlash))
                    {
                        updated = updated.Replace(origNoSlash, rootMarker);
                        changed = true;
                    }
                    // Only after all passes is the placeholder swapped for the new root, and only
                    // changed files are written back in GBK.
                    if (changed) updated = updated.Replace(rootMarker, newRoot);
                    if (changed) File.WriteAllText(path, updated, Encoding.GetEncoding("GBK"));
                }
                catch { }
            }
        });
    }

    private static string ResolveServerRootDir(string deployDir)
    {
        // When no server root can be found inside, the deploy folder itself is treated as the
        // root.
        if (string.IsNullOrWhiteSpace(deployDir)) return deployDir;
        string root = ServerController.FindServerRoot(deployDir);
        return !string.IsNullOrWhiteSpace(root) ? root : deployDir;
    }

    private static string? FindLauncher(string deployDir, string launchExe)
    {
        // An explicitly named launcher, relative to the folder, is checked first. Then three fixed
        // executable names at the top level, then the same names in every subfolder in enumeration
        // order. The result is null if none is found.
        if (!string.IsNullOrWhiteSpace(launchExe))
        {
            var direct = Path.Combine(deployDir, launchExe);
            if (File.Exists(direct)) return direct;
        }
        string[] names = { "GameCenter.exe", "GameServer.exe", "M2Server.exe" };
        foreach (var name in names)
        {
            var path = Path.Combine(deployDir, name);
            if (File.Exists(path)) return path;
        }
        try
        {
            foreach (var sub in Directory.GetDirectories(deployDir, "*", SearchOption.AllDirectories))
            {
                foreach (var name in names)
                {
                    var path = Path.Combine(sub, name);
                    if (File.Exists(path)) return path;
                }
            }
        }
        catch { }
        return null;
    }

    private void RunOnUiThread(Action action)
    {
        // Runs inline on the UI thread. From any other thread the action is queued asynchronously,
        // so the caller does not wait for it.
        if (Dispatcher.CheckAccess())
        {
            action();
            return;
        }
        Dispatcher.BeginInvoke(action);
    }

    private void OnVmPropertyChanged(MainViewModel vm, string? prop)
    {
        try
        {
            // Each property maps to one refresh. Exceptions are swallowed, so a failing refresh
            // cannot escape into the view model's setter.
            if (prop == "OnlineFeaturesEnabled" || prop == "OfflineModeOption")
                ApplyOfflineEmptyHint(vm);
            if (prop == "IsDirectMode")
                UpdateDirectHint();
            if (prop == "DeployPending" && vm.DeployPending != null)
                ProcessDeployPending(vm);
            if (prop == "SvAllReady")
                RefreshEngineRunningAsync();
            if (prop == "IsLoggedIn" && vm.IsLoggedIn)
                vm.LoadRelayServersAsync();
        }
        catch (Exception) { }
    }

    private async void RefreshEngineRunningAsync()
    {
        try
        {
            // A call from a worker thread is re-issued on the UI thread, because everything below
            // reads UI state.
            if (!Dispatcher.CheckAccess())
            {
                RunOnUiThread(RefreshEngineRunningAsync);
                return;
            }
            // Skips while hidden, while a check is already in progress, or while the left button
            // is held.
            if (!IsVisible || _engineWatchBusy) return;
            // 按住鼠标时不刷新，避免拖动/点击过程中界面跳动
            if (Mouse.LeftButton == MouseButtonState.Pressed) return;
            if (DataContext is not MainViewModel vm) return;

            string dir = ResolveDeployDirForWatch();
            bool ready = vm.SvAllReady;
            _engineWatchBusy = true;
            try
            {
                // Readiness short-circuits the process probe. Otherwise the probe of the watched
                // folder runs on a worker thread.
                bool running = ready || await Task.Run(() => ServerController.IsEngineRunningUnder(dir));
                // If the panel became hidden during the probe, the result is dropped.
                if (!IsVisible) return;
                ApplyEngineRunning(running);
            }
            finally
            {
                _engineWatchBusy = false;
            }
        }
        catch (Exception) { }
    }

    /// <summary>检测用的部署目录，10 秒内复用上次的结果。</summary>
    private string ResolveDeployDirForWatch()
    {
        // UTC is used so that clock changes for local time do not stretch or shrink the 10-second
        // window.
        if (!string.IsNullOrEmpty(_watchDir) && (DateTime.UtcNow - _watchDirAt).TotalSeconds < 10)
            return _watchDir;
        _watchDir = ResolveDeployDir();
        _watchDirAt = DateTime.UtcNow;
        return _watchDir;
    }

    private void ApplyEngineRunning(bool running)
    {
        // Only transitions are applied, so repeated identical results leave the UI alone.
        if (_lastEngineRunning == running) return;
        _lastEngineRunning = running;
        RunBadge.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        UpdateLaunchEngineButton(running);
        ApplySwitchLock(running);
        if (running)
        {
            // While running, detected-server details replace the labels unless a version is
            // selected, and the post-deploy actions stay visible.
            ShowDetectedGameInfo();
            PanelPostDeploy.Visibility = Visibility.Visible;
            return;
        }
        // When stopped with neither a selection nor a pending pack, both the deploy and the
        // post-deploy areas are hidden.
        if (_selectedVersion == null && _pendingDeploy == null)
        {
            BtnRunDeploy.Visibility = Visibility.Collapsed;
            PanelPostDeploy.Visibility = Visibility.Collapsed;
        }
    }

    private string ResolveDeployDir()
    {
        // Fallback chain: the selected version's folder, the default slot of a pending pack, the
        // view model's detected path, its game folder, and finally the root of any running server.
        // An empty string means nothing was found.
        string? dir = _selectedVersion?.DeployPath;
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            dir = _pendingDeploy != null
                ? Path.Combine((SettingsHelper.Load().DeployDrive ?? "D") + ":\\DORROLIX", "DORROLIX_" + _pendingDeploy.PageId)
                : null;
        }
        if ((string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) && DataContext is MainViewModel vm)
        {
            if (!string.IsNullOrWhiteSpace(vm.SvDetectedPath) && Directory.Exists(vm.SvDetectedPath))
                dir = vm.SvDetectedPath;
            else if (!string.IsNullOrWhiteSpace(vm.GameFolderPath) && Directory.Exists(vm.GameFolderPath))
                dir = vm.GameFolderPath;
        }
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            dir = ServerController.FindRunningServerRoot();
        return string.IsNullOrWhiteSpace(dir) ? "" : dir;
    }

    private void LaunchEngine_Click(object sender, RoutedEventArgs e)
    {
        string deployDir = ResolveDeployDir();
        if (string.IsNullOrWhiteSpace(deployDir) || !Directory.Exists(deployDir))
        {
            DarkDialog.ShowWarning("未找到版本目录，无法启动引擎");
            return;
        }

        // The id comes from the selection, then the pending pack, then any record whose folder
        // matches the resolved one.
        string pageId = _selectedVersion?.PageId ?? _pendingDeploy?.PageId ?? "";
        if (string.IsNullOrWhiteSpace(pageId))
        {
            pageId = SettingsHelper.Load().DeployedVersions?
                .FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.DeployPath)
                    && string.Equals(f.DeployPath, deployDir, StringComparison.OrdinalIgnoreCase))?.PageId ?? "";
        }
        if (!string.IsNullOrWhiteSpace(pageId))
        {
            // The id is saved as last started, so the next list load pins it, and it is also moved
            // to the top of the current list right away.
            SettingsHelper.Load().LastStartPageId = pageId;
            SettingsHelper.Save();
            MoveToTopOfRecent(pageId);
        }

        // A control window that is already open is reused and brought forward instead of a second
        // one being created.
        if (_controlWindow is { IsLoaded: true })
        {
            if (!_controlWindow.IsVisible) _controlWindow.Show();
            _controlWindow.ShowInTaskbar = true;
            _controlWindow.Activate();
            _controlWindow.Focus();
            return;
        }

        _controlWindow = new ServerControlWindow(deployDir);
        // Refreshes after closing are queued at background priority and cover direct mode, the
        // hint, the running state and the list.
        _controlWindow.Closed += (_, _) =>
        {
            _controlWindow = null;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                (DataContext as MainViewModel)?.RefreshDirectMode();
                UpdateDirectHint();
                RefreshEngineRunningAsync();
                LoadDeployHistory();
            }), DispatcherPriority.Background);
        };
        _controlWindow.Owner = Window.GetWindow(this);
        _controlWindow.ShowInTaskbar = true;
        _controlWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        DialogDimmer.ShowWithDim(_controlWindow, null);
        _controlWindow.Activate();
        // Toggling Topmost on and off raises the window above others without leaving it pinned on
        // top.
        _controlWindow.Topmost = true;
        _controlWindow.Topmost = false;
    }

    private void Redeploy_Click(object sender, RoutedEventArgs e)
    {
        // Redeploy is refused while the view model reports the stack as fully ready.
        if (DataContext is MainViewModel vm && vm.SvAllReady)
        {
            DarkDialog.ShowWarning("请先停止当前运行的游戏后再重新部署。");
            return;
        }
        if (_pendingDeploy == null && _selectedVersion != null)
        {
            _pendingDeploy = new DeployPendingInfo
            {
                PageId = _selectedVersion.PageId,
                Name = _selectedVersion.Name,
                Engine = _selectedVersion.Engine,
                Style = _selectedVersion.Style,
                ZipPath = _selectedVersion.ZipFile ?? "",
                PatchUrl = _selectedVersion.PatchUrl ?? "",
                LauncherFile = _selectedVersion.LauncherFile ?? "",
                LaunchExe = "",
                PackId = _selectedVersion.PackId ?? "",
            };
        }

        // The pack must exist before anything is deleted. A missing pack leaves the deployed files
        // untouched.
        string? zipPath = _pendingDeploy?.ZipPath;
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
        {
            DarkDialog.ShowWarning("未找到部署文件（安装包），已部署的文件将不会被删除。\n\n请先从版本中心下载该版本后重试。\n\n预期文件：" + (string.IsNullOrWhiteSpace(zipPath) ? "(未记录)" : zipPath));
            return;
        }

        // The recorded folder is used, or the default slot built from the PageId when none is
        // recorded. Deletion happens only after confirmation, and a failure stops the redeploy.
        if (_selectedVersion != null)
        {
            // This deletes the recorded DeployPath, or the default-slot path built from the PageId
            // when none is recorded.
            string dir = !string.IsNullOrWhiteSpace(_selectedVersion.DeployPath)
                ? _selectedVersion.DeployPath
                : Path.Combine((SettingsHelper.Load().DeployDrive ?? "D") + ":\\DORROLIX", "DORROLIX_" + _selectedVersion.PageId);
            if (!DarkDialog.ShowConfirm("重新部署将删除以下目录的所有文件：\n\n" + dir + "\n\n确定要继续吗？\n此操作不可撤销。", "重新部署确认"))
                return;
            if (!TryDeleteDeployDir(dir)) return;
        }
        // The folder is now gone, so RunDeploy_Click skips its own delete confirmation and deploys
        // straight away.
        RunDeploy_Click(sender, e);
    }

    private void OpenDeployDir_Click(object sender, MouseButtonEventArgs e)
    {
        OpenDeployInExplorer();
    }

    private void OpenDeployDirEditor_Click(object sender, MouseButtonEventArgs e)
    {
        // The editor opens only for an existing folder. Otherwise the click does nothing.
        string? dir = GetDeployDir();
        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            DialogDimmer.ShowDimmed(new GameDirectoryEditor(dir) { Owner = Window.GetWindow(this) }, null);
    }

    /// <summary>待部署包的目标目录：已有同包记录则沿用其目录，否则按部署盘和解析出的 ID 拼出。</summary>
    private string PendingDeployTarget(DeployPendingInfo info)
    {
        string drive = SettingsHelper.Load().DeployDrive ?? "D";
        // An existing record for the same pack keeps its folder, including suffixed slots.
        // Otherwise the resolved id, or the PageId, forms the default slot.
        var existing = DeployIdentity.FindExisting(SettingsHelper.Load().DeployedVersions, info.PageId, info.PackId, info.ZipPath);
        if (existing != null && !string.IsNullOrWhiteSpace(existing.DeployPath))
            return existing.DeployPath;
        string id = DeployIdentity.Resolve(info.PageId, info.PackId, info.ZipPath);
        if (string.IsNullOrWhiteSpace(id)) id = info.PageId;
        return Path.Combine(drive + ":\\DORROLIX", "DORROLIX_" + id);
    }

    private string? GetDeployDir()
    {
        // Like ResolveDeployDir, but a pending pack resolves to the folder holding the pack file,
        // and running servers are not searched. The result may be null or a folder that does not
        // exist.
        string? dir = _selectedVersion?.DeployPath;
        if ((string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            && _selectedVersion != null && !string.IsNullOrWhiteSpace(_selectedVersion.PageId))
        {
            dir = Path.Combine((SettingsHelper.Load().DeployDrive ?? "D") + ":\\DORROLIX", "DORROLIX_" + _selectedVersion.PageId);
        }
        if ((string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            && _pendingDeploy != null && !string.IsNullOrWhiteSpace(_pendingDeploy.ZipPath) && File.Exists(_pendingDeploy.ZipPath))
        {
            return Path.GetDirectoryName(_pendingDeploy.ZipPath);
        }
        if ((string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) && DataContext is MainViewModel vm)
        {
            if (!string.IsNullOrWhiteSpace(vm.SvDetectedPath) && Directory.Exists(vm.SvDetectedPath))
                dir = vm.SvDetectedPath;
            else if (!string.IsNullOrWhiteSpace(vm.GameFolderPath) && Directory.Exists(vm.GameFolderPath))
                dir = vm.GameFolderPath;
        }
        return dir;
    }

    private void OpenDeployInExplorer()
    {
        string? dir = GetDeployDir();
        // Explorer opens only for a folder that exists.
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
        {
            DarkDialog.ShowInfo("该版本尚未部署，或部署目录不存在。\n请先部署版本后再打开目录。", "打开游戏目录");
            return;
        }
        try
        {
            // While a pending pack's target does not exist yet, Explorer opens with the pack file
            // selected. Otherwise it opens the folder itself, quoted so that spaces survive.
            string args = _pendingDeploy != null && !string.IsNullOrWhiteSpace(_pendingDeploy.ZipPath)
                && !Directory.Exists(PendingDeployTarget(_pendingDeploy))
                ? "/select,\"" + _pendingDeploy.ZipPath + "\""
                : "\"" + dir + "\"";
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = args, UseShellExecute = true });
        }
        catch { }
    }
}
