/*
 * Runs an import workflow for game server versions listed by a remote site. It fetches the version
 * list and per-version details over HTTP, copies server archives and screenshots into a local work
 * directory, checks a chosen test folder, packs a folder into a .ggmz package and publishes it as
 * a draft through ApiService. Each ImportListItem moves through ImportItemStatus values such as
 * Pending, Downloaded, Ready, Publishing, Published and Failed, and lives in the Versions,
 * DownloadedVersions or FilteredVersions collections. Imported, blocked and downloaded IDs and
 * their records are persisted through SettingsHelper, restored in the constructor, and used on
 * refresh to hide versions that are already handled. The latest test run leaves its test folder
 * and detected server subfolder in shared fields that later pack and publish calls read. Long
 * operations set IsProcessing, which gates the command predicates, and they report through
 * AppendLog and the progress properties.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.ViewModels
{
    public class ImportViewModel : INotifyPropertyChanged
    {
        private readonly HttpClient _http;
        private readonly ApiService _api;
        /// <summary>
        /// The three ID lists start empty and are then replaced in the constructor by the stored
        /// lists. RefreshVersionsAsync drops any remote version whose ID appears in any one of
        /// them.
        /// </summary>
        private List<string> _importedIds;
        private List<string> _blockedIds;
        private List<string> _downloadedIds;  // 持久化已下载版本ID，启动时恢复

        // 数据列表
        public ObservableCollection<ImportListItem> Versions { get; }
        /// <summary>
        /// Holds published records for the imported tab. SelectVersionAsync falls back to this
        /// collection when an ID is not found in Versions.
        /// </summary>
        public ObservableCollection<ImportedVersionRecord> ImportedVersions { get; }
        public ObservableCollection<ImportListItem> DownloadedVersions { get; }
        /// <summary>
        /// Holds a copy of Versions narrowed by FilterByPostId. It is rebuilt only when that method
        /// runs, and RefreshVersionsAsync calls it with an empty filter after every successful
        /// fetch.
        /// </summary>
        public ObservableCollection<ImportListItem> FilteredVersions { get; }

        // 列表切换（0=待操作, 1=已下载, 2=已导入）
        private int _listMode;
        /// <summary>
        /// The setter raises all three visibility flags, so exactly one list panel shows for 0, 1
        /// or 2. Any other value makes all three false.
        /// </summary>
        public int ListMode
        {
            get => _listMode;
            set { _listMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsPendingVisible)); OnPropertyChanged(nameof(IsDownloadedVisible)); OnPropertyChanged(nameof(IsImportedVisible)); }
        }
        public bool IsPendingVisible => _listMode == 0;
        public bool IsDownloadedVisible => _listMode == 1;
        public bool IsImportedVisible => _listMode == 2;

        // 远程 API 配置
        private string _oldSiteApiUrl;
        /// <summary>
        /// Trailing slashes are trimmed so that ApiUrl and FetchDetailAsync can append
        /// "/mir/v1/..." without doubling the slash. Null becomes empty, and an empty URL makes
        /// CanRefresh false and makes InitializeAsync skip the refresh.
        /// </summary>
        public string OldSiteApiUrl
        {
            get => _oldSiteApiUrl;
            set { _oldSiteApiUrl = value?.TrimEnd('/') ?? ""; OnPropertyChanged(); }
        }

        /// <summary>根据 API 类型拼接端点 URL</summary>
        private string ApiUrl(string endpoint, string? param = null)
        {
            // A base URL B ending in .php, in any case, gets the query form: endpoint "list" gives
            // B?action=list, and a param p is appended as &p. Any other base gets the path form
            // B/mir/v1/list, with a param added as one more path segment.
            if (_oldSiteApiUrl.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
            {
                // 旧站 PHP 接口
                return $"{_oldSiteApiUrl}?action={endpoint}" + (param != null ? $"&{param}" : "");
            }
            // 新站文件扫描 API
            return $"{_oldSiteApiUrl}/mir/v1/{endpoint}" + (param != null ? $"/{param}" : "");
        }

        private string _resourceRootPath;
        /// <summary>
        /// Trailing backslashes are trimmed so that ResolveFilePath can join a relative path with
        /// exactly one separator. Null becomes empty.
        /// </summary>
        public string ResourceRootPath
        {
            get => _resourceRootPath;
            set { _resourceRootPath = value?.TrimEnd('\\') ?? ""; OnPropertyChanged(); }
        }

        private string _localWorkDir;
        public string LocalWorkDir
        {
            get => _localWorkDir;
            set { _localWorkDir = value ?? ""; OnPropertyChanged(); }
        }

        // 版本目录基础参数
        public ObservableCollection<string> EngineOptions { get; }
        public ObservableCollection<string> StyleOptions { get; }

        private string _selectedEngine;
        public string SelectedEngine
        {
            get => _selectedEngine;
            // Null falls back to DefaultEngine instead of being stored, so the bound selection
            // never holds null.
            set { _selectedEngine = value ?? DefaultEngine(); OnPropertyChanged(); }
        }

        /// <summary>
        /// Prefers the exact "星河" entry in CategoryCatalog.Engines, then the first entry, then the
        /// literal when the catalog is empty. EngineOptions is filled from
        /// CategoryCatalog.CreatorEngines, which is a different list.
        /// </summary>
        private static string DefaultEngine()
            => CategoryCatalog.Engines.FirstOrDefault(e => e == "星河") ?? CategoryCatalog.Engines.FirstOrDefault() ?? "星河";

        private string _selectedStyle;
        public string SelectedStyle
        {
            get => _selectedStyle;
            // Null resets to the same literal that the constructor uses as the initial style.
            set { _selectedStyle = value ?? "仿盛大"; OnPropertyChanged(); }
        }

        public ObservableCollection<string> ClientVersionOptions { get; }

        private string _selectedClientVersion;
        public string SelectedClientVersion
        {
            get => _selectedClientVersion;
            // Null resets to the first entry of ClientVersionOptions, which is also the
            // constructor default.
            set { _selectedClientVersion = value ?? "传奇世界2.9"; OnPropertyChanged(); }
        }

        private string _versionName;
        public string VersionName
        {
            get => _versionName;
            set { _versionName = value ?? ""; OnPropertyChanged(); }
        }

        private string _versionDescription;
        public string VersionDescription
        {
            get => _versionDescription;
            set { _versionDescription = value ?? ""; OnPropertyChanged(); }
        }

        private string _versionUrl;
        public string VersionUrl
        {
            get => _versionUrl;
            set { _versionUrl = value ?? ""; OnPropertyChanged(); }
        }

        private string _testDir;
        public string TestDir
        {
            get => _testDir;
            set { _testDir = value ?? ""; OnPropertyChanged(); }
        }

        // 选中的版本
        private ImportListItem _selectedVersion;
        public ImportListItem SelectedVersion
        {
            get => _selectedVersion;
            // Raises HasSelection and SelectedDetail together with the selection. CanRedownload
            // also depends on the selection, but it is raised only through RefreshStatus and the
            // IsProcessing setter.
            set { _selectedVersion = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasSelection)); OnPropertyChanged(nameof(SelectedDetail)); }
        }

        public bool HasSelection => _selectedVersion != null;
        public OldSiteDetail SelectedDetail => _selectedVersion?.Detail;

        /// <summary>
        /// Set by TestSelectedAsync to the validator's detected server folder when it differs from
        /// the test folder, otherwise empty. PackSelectedAsync and PublishSelectedAsync pass it as
        /// the server directory when it is non-empty. It is one shared value, not a per-item value,
        /// so the latest test applies to every item packed afterwards.
        /// </summary>
        private string? _detectedServerDir;  // test目录下的实际服务端文件目录

        // 状态
        private bool _isRefreshing;
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set { _isRefreshing = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanRefresh)); }
        }

        private bool _isProcessing;
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                // Raising every Can* flag here lets bound buttons disable while a batch runs. It
                // does not stop code from calling the async methods directly.
                _isProcessing = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanDownload));
                OnPropertyChanged(nameof(CanPack));
                OnPropertyChanged(nameof(CanPublish));
                OnPropertyChanged(nameof(CanRedownload));
            }
        }

        private string _logText;
        public string LogText
        {
            get => _logText;
            set { _logText = value; OnPropertyChanged(); }
        }

        private int _progressPercent;
        public int ProgressPercent
        {
            get => _progressPercent;
            set { _progressPercent = value; OnPropertyChanged(); }
        }

        private string _progressText;
        public string ProgressText
        {
            get => _progressText;
            set { _progressText = value; OnPropertyChanged(); }
        }

        // Computed
        public bool CanRefresh => !IsRefreshing && !IsProcessing
            && !string.IsNullOrWhiteSpace(_oldSiteApiUrl);
        /// <summary>
        /// Selected items in Downloaded status also make CanDownload true, but
        /// DownloadSelectedAsync processes only Pending items. Only the Versions collection is
        /// inspected.
        /// </summary>
        public bool CanDownload => !IsProcessing && Versions.Any(v =>
            v.IsSelected && (v.Status == ImportItemStatus.Pending || v.Status == ImportItemStatus.Downloaded));
        /// <summary>
        /// Relies on the declared order of ImportItemStatus: Downloaded and any status declared
        /// after it pass.
        /// </summary>
        public bool CanRedownload => !IsProcessing && SelectedVersion is { Status: >= ImportItemStatus.Downloaded };
        /// <summary>
        /// CanPack and CanPublish share the same predicate and accept Published items.
        /// PackSelectedAsync processes only Ready items from Versions, and PublishSelectedAsync
        /// processes Ready items from Versions and DownloadedVersions.
        /// </summary>
        public bool CanPack => !IsProcessing && Versions.Any(v =>
            v.IsSelected && (v.Status == ImportItemStatus.Ready || v.Status == ImportItemStatus.Published));
        public bool CanPublish => !IsProcessing && Versions.Any(v =>
            v.IsSelected && (v.Status == ImportItemStatus.Ready || v.Status == ImportItemStatus.Published));
        public int SelectedCount => Versions.Count(v => v.IsSelected);
        public int DownloadedCount => Versions.Count(v => v.Status == ImportItemStatus.Downloaded);
        public int PublishedCount => Versions.Count(v => v.Status == ImportItemStatus.Published);
        public int ImportedCount => _importedIds.Count;
        /// <summary>
        /// The imported suffix is added only when stored imported IDs exist. For example, 12 listed
        /// versions, 3 Downloaded, 0 Published and 5 imported IDs give the base text plus "已导入 5
        /// 个不显示". The downloaded and published counts cover only items in Versions.
        /// </summary>
        public string StatusSummary => $"共 {Versions.Count} 个版本 | 已下载 {DownloadedCount} | 已发布 {PublishedCount}" + (_importedIds.Count > 0 ? $" | 已导入 {_importedIds.Count} 个不显示" : "");

        private string ResolveFilePath(string path)
        {
            // Blank input gives an empty path, and File.Exists is false for an empty path. Forward
            // slashes become backslashes first, so a value starting with "//" is kept whole as a
            // UNC path.
            if (string.IsNullOrWhiteSpace(path)) return "";
            var normalized = path.Replace('/', '\\');
            if (normalized.StartsWith(@"\\")) return normalized;
            // For any other value the leading separators are stripped and the value is joined
            // under the resource root. With root R, "/a/b.zip" becomes R\a\b.zip. With an empty
            // root the result is "\a\b.zip".
            var root = _resourceRootPath.TrimEnd('\\');
            var relative = normalized.TrimStart('\\');
            return root + "\\" + relative;
        }

        /// <summary>版本ID对应的本地工作子目录；ID 不是单一目录名时返回 null</summary>
        private string? VersionDir(string id)
        {
            // Path.GetInvalidFileNameChars includes both slash characters, so an ID that spans
            // several path segments is rejected here. Callers handle null in different ways:
            // DownloadSelectedAsync throws, RestoreDownloadedStatus skips the item, and
            // PackSelectedAsync falls back to an empty path.
            if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return null;
            var dir = Path.Combine(_localWorkDir, id);
            var baseFull = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(string.IsNullOrEmpty(_localWorkDir) ? "." : _localWorkDir));
            var full = Path.GetFullPath(dir);
            // Compared case-insensitively against the full work dir without a trailing separator.
            // Example: work dir C:\DORROLIX_Import with id "123" gives C:\DORROLIX_Import\123,
            // whose parent matches; id ".." resolves to C:\, whose parent does not.
            if (!string.Equals(Path.GetDirectoryName(full), baseFull, StringComparison.OrdinalIgnoreCase))
                return null;
            return dir;
        }

        private static string? TryResolve5t6tPath(string path)
        {
            // The loop bound leaves room for a year, a month and one more segment. Only the
            // segment right after the month is kept, so deeper segments are dropped, and the first
            // matching year-month pair wins.
            if (string.IsNullOrWhiteSpace(path)) return null;
            var parts = path.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length - 2; i++)
            {
                // A segment counts as a year only with four digits in 2020–2030, followed by a
                // two-digit month 1–12. Example: "x/2023/05/pack.zip" yields 2023\05\pack.zip
                // under the share root setting; "x/2023/5/pack.zip" does not match.
                if (parts[i].Length == 4 && int.TryParse(parts[i], out var year) && year >= 2020 && year <= 2030
                    && parts[i + 1].Length == 2 && int.TryParse(parts[i + 1], out var month) && month >= 1 && month <= 12)
                {
                    return $@"{SettingsHelper.Current.ImportShareRoot.TrimEnd('\\')}\{parts[i]}\{parts[i + 1]}\{parts[i + 2]}";
                }
            }
            return null;
        }

        // Commands
        public ICommand RefreshVersionsCommand { get; }
        public ICommand DownloadSelectedCommand { get; }
        public ICommand PublishSelectedCommand { get; }
        public ICommand PackSelectedCommand { get; }
        public ICommand TestSelectedCommand { get; }
        public ICommand SelectVersionCommand { get; }
        public ICommand ToggleSelectionCommand { get; }
        public ICommand BlockVersionCommand { get; }
        public ICommand SwitchToImportedCommand { get; }
        public ICommand SwitchToPendingCommand { get; }
        public ICommand SwitchToDownloadedCommand { get; }
        public ICommand SaveChangesCommand { get; }
        public ICommand RedownloadCommand { get; }

        public ApiService Api => _api;

        public ImportViewModel(ApiService api)
        {
            // A single client with a 30-second timeout serves both the list and detail requests. A
            // timeout surfaces as an exception, which RefreshVersionsAsync and FetchDetailAsync
            // catch and log.
            _http = new HttpClient(new HttpClientHandler())
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            _importedIds = new List<string>();
            _blockedIds = new List<string>();
            _downloadedIds = new List<string>();
            ImportedVersions = new ObservableCollection<ImportedVersionRecord>();
            DownloadedVersions = new ObservableCollection<ImportListItem>();
            FilteredVersions = new ObservableCollection<ImportListItem>();
            _oldSiteApiUrl = "";
            _resourceRootPath = "";
            _localWorkDir = @"C:\DORROLIX_Import";
            EngineOptions = new ObservableCollection<string>(CategoryCatalog.CreatorEngines);
            StyleOptions = new ObservableCollection<string>(CategoryCatalog.Styles);
            _selectedEngine = DefaultEngine();
            _selectedStyle = "仿盛大";
            ClientVersionOptions = new ObservableCollection<string> { "传奇世界2.9", "传奇世界1.999", "传奇世界1.8" };
            _selectedClientVersion = "传奇世界2.9";
            _versionName = "";
            _versionDescription = "";
            _versionUrl = "";
            _testDir = "";
            _detectedServerDir = "";
            Versions = new ObservableCollection<ImportListItem>();
            _logText = "";
            _progressText = "就绪";
            _api = api;

            // The stored lists replace the empty ones created above, and a missing list falls back
            // to an empty one. DownloadedVersions is rebuilt from the stored records, not from the
            // ID list.
            var stored = SettingsHelper.Load();
            _importedIds = stored.ImportedVersionIds ?? new List<string>();
            _blockedIds = stored.BlockedVersionIds ?? new List<string>();
            _downloadedIds = stored.DownloadedVersionIds ?? new List<string>();
            foreach (var ir in stored.ImportedVersionRecords ?? new List<ImportedVersionRecord>())
                ImportedVersions.Add(ir);
            // 从持久化列表恢复已下载项
            foreach (var dr in stored.DownloadedVersionRecords ?? new List<DownloadedVersionRecord>())
            {
                // A restored item carries no Detail. PublishSelectedAsync throws for such an item
                // until SelectVersionAsync fetches a detail or SaveChanges creates one.
                var item = new ImportListItem
                {
                    Version = new OldSiteVersion { Id = dr.Id, Name = dr.Name, Engine = dr.Engine, Style = dr.Style },
                    Status = ImportItemStatus.Downloaded,
                    LocalServerDir = dr.LocalServerDir,
                    LocalImagesDir = dr.LocalImagesDir,
                    ClientDir = dr.ClientDir,
                    PatchDir = dr.PatchDir,
                    LocalGgmzPath = dr.LocalGgmzPath,
                    TestDir = dr.TestDir
                };
                if (!string.IsNullOrWhiteSpace(dr.TestSummary))
                {
                    item.TestSummary = dr.TestSummary;
                    item.TestEngineName = dr.TestEngineName;
                }
                // A stored package path whose file no longer exists is cleared, so
                // PublishSelectedAsync builds a new package instead of trying to reuse the missing
                // one.
                if (!string.IsNullOrWhiteSpace(dr.LocalGgmzPath) && !File.Exists(dr.LocalGgmzPath))
                    item.LocalGgmzPath = "";
                DownloadedVersions.Add(item);
            }

            // ===== Commands =====
            RefreshVersionsCommand = new RelayCommand(async _ => await RefreshVersionsAsync());
            DownloadSelectedCommand = new RelayCommand(async _ => await DownloadSelectedAsync(), _ => CanDownload);
            PublishSelectedCommand = new RelayCommand(async _ => await PublishSelectedAsync(), _ => CanPublish);
            PackSelectedCommand = new RelayCommand(async _ => await PackSelectedAsync(), _ => CanPack);
            TestSelectedCommand = new RelayCommand(async _ => await TestSelectedAsync());
            SelectVersionCommand = new RelayCommand(async param => await SelectVersionAsync(param?.ToString() ?? ""));
            ToggleSelectionCommand = new RelayCommand(param =>
            {
                // Only a string parameter that matches an item in Versions flips its selection.
                // Items that exist only in DownloadedVersions are not affected.
                if (param is string id)
                {
                    var item = Versions.FirstOrDefault(v => v.Version.Id == id);
                    if (item != null)
                    {
                        item.IsSelected = !item.IsSelected;
                        RefreshStatus();
                    }
                }
            });
            BlockVersionCommand = new RelayCommand(param =>
            {
                if (param is string id)
                {
                    var item = Versions.FirstOrDefault(v => v.Version.Id == id);
                    if (item != null)
                    {
                        // The ID is persisted at once and the item leaves Versions, so it stays
                        // hidden across restarts and refreshes. FilteredVersions is not rebuilt
                        // here.
                        _blockedIds.Add(id);
                        Versions.Remove(item);
                        SaveBlockedIds();
                        RefreshStatus();
                    }
                }
            });
            SwitchToImportedCommand = new RelayCommand(_ => ListMode = 2);
            SwitchToPendingCommand = new RelayCommand(_ => ListMode = 0);
            SwitchToDownloadedCommand = new RelayCommand(_ => ListMode = 1);
            SaveChangesCommand = new RelayCommand(_ => SaveChanges(), _ => SelectedVersion != null);
            RedownloadCommand = new RelayCommand(async _ => await RedownloadAsync(), _ => CanRedownload);
        }

        public async Task InitializeAsync()
        {
            // Loads the list only when a site URL is already set. With the constructor default of
            // an empty URL, this does nothing until the URL is assigned.
            if (!string.IsNullOrWhiteSpace(_oldSiteApiUrl))
                await RefreshVersionsAsync();
        }

        #region ID 持久化

        /// <summary>
        /// SaveBlockedIds and SaveDownloadedIds follow the same pattern: load the settings, assign
        /// the in-memory list to the matching setting, and save.
        /// </summary>
        private void SaveBlockedIds()
        {
            var settings = SettingsHelper.Load();
            settings.BlockedVersionIds = _blockedIds;
            SettingsHelper.Save();
        }

        private void SaveDownloadedIds()
        {
            var settings = SettingsHelper.Load();
            settings.DownloadedVersionIds = _downloadedIds;
            SettingsHelper.Save();
        }

        private void SaveDownloadedRecord(ImportListItem item)
        {
            // At most one earlier record with the same ID is removed before the new one is
            // appended, so saving an item again replaces its record. DetectedServerDir is always
            // written empty.
            var settings = SettingsHelper.Load();
            // 移除旧记录（同一ID）
            var old = settings.DownloadedVersionRecords?.FirstOrDefault(r => r.Id == item.Version.Id);
            if (old != null) settings.DownloadedVersionRecords.Remove(old);
            // 添加新记录
            settings.DownloadedVersionRecords ??= new List<DownloadedVersionRecord>();
            settings.DownloadedVersionRecords.Add(new DownloadedVersionRecord
            {
                Id = item.Version.Id,
                Name = item.Version.Name,
                Engine = item.Version.Engine,
                Style = item.Version.Style,
                LocalServerDir = item.LocalServerDir,
                LocalImagesDir = item.LocalImagesDir,
                ClientDir = item.ClientDir,
                PatchDir = item.PatchDir,
                Description = item.Detail?.Description ?? "",
                LaunchExe = item.Detail?.LaunchExe ?? "",
                LauncherFile = item.Detail?.LauncherFile ?? "",
                LocalGgmzPath = item.LocalGgmzPath,
                TestDir = item.TestDir,
                TestSummary = item.TestSummary,
                TestEngineName = item.TestEngineName,
                DetectedServerDir = ""
            });
            SettingsHelper.Save();
        }

        private void RemoveDownloadedRecord(string id)
        {
            var settings = SettingsHelper.Load();
            // Removes every record with the ID, not only the first one, and also removes the ID
            // from the stored ID list before saving.
            settings.DownloadedVersionRecords?.RemoveAll(r => r.Id == id);
            settings.DownloadedVersionIds?.Remove(id);
            SettingsHelper.Save();
        }

        /// <summary>启动时恢复已下载项》将持久化列表中的项从 Pending 转移到 DownloadedVersions</summary>
        private void RestoreDownloadedStatus()
        {
            // For each listed version whose ID is in the downloaded list, this points it at its
            // work subfolder, marks it Downloaded and rewrites its stored record. The images path
            // is kept only if that folder exists on disk.
            DownloadedVersions.Clear();
            var workDir = _localWorkDir;
            foreach (var item in Versions)
            {
                if (_downloadedIds.Contains(item.Version.Id))
                {
                    var serverDir = VersionDir(item.Version.Id);
                    if (serverDir == null) continue;
                    var imagesDir = Path.Combine(serverDir, "images");
                    item.LocalServerDir = serverDir;
                    item.LocalImagesDir = Directory.Exists(imagesDir) ? imagesDir : "";
                    item.Status = ImportItemStatus.Downloaded;
                    DownloadedVersions.Add(item);
                    SaveDownloadedRecord(item);
                }
            }
        }

        private void SaveImportedRecord(ImportListItem item)
        {
            var id = item.Version.Id;
            var settings = SettingsHelper.Load();
            settings.ImportedVersionRecords ??= new List<ImportedVersionRecord>();
            // Looking up the existing record lets a re-publish keep its original PublishedAt value
            // and the stored DraftId and PostId.
            var existing = settings.ImportedVersionRecords.FirstOrDefault(r => r.Id == id);
            var record = new ImportedVersionRecord
            {
                Id = id,
                Name = item.Detail?.Name ?? item.Version.Name,
                Engine = _selectedEngine,
                Style = _selectedStyle,
                PublishedAt = existing?.PublishedAt ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                LocalServerDir = item.LocalServerDir,
                LocalImagesDir = item.LocalImagesDir,
                ClientDir = item.ClientDir,
                PatchDir = item.PatchDir,
                Description = string.IsNullOrWhiteSpace(_versionDescription) ? item.Detail?.Description ?? "" : _versionDescription,
                LaunchExe = item.Detail?.LaunchExe ?? "GameCenter.exe",
                LauncherFile = item.Detail?.LauncherFile ?? ""
            };
            // The record is replaced at the same index so that the order of the stored list is
            // kept.
            if (existing != null)
            {
                record.DraftId = existing.DraftId;
                record.PostId = existing.PostId;
                var idx = settings.ImportedVersionRecords!.IndexOf(existing);
                settings.ImportedVersionRecords[idx] = record;
            }
            else
            {
                settings.ImportedVersionRecords!.Add(record);
            }
            // The ID list is updated without duplicates, in settings and in memory, so
            // RefreshVersionsAsync hides this version from then on.
            settings.ImportedVersionIds ??= new List<string>();
            if (!settings.ImportedVersionIds.Contains(id))
                settings.ImportedVersionIds.Add(id);
            SettingsHelper.Save();
            if (!_importedIds.Contains(id))
                _importedIds.Add(id);
            // 更新 UI 集合
            var uiExisting = ImportedVersions.FirstOrDefault(r => r.Id == id);
            // The UI collection is updated only in place. When the record is new, callers such as
            // PublishSelectedAsync insert it themselves.
            if (uiExisting != null)
            {
                var idx = ImportedVersions.IndexOf(uiExisting);
                ImportedVersions[idx] = record;
            }
        }

        private void SaveImportedRecord(string id, string name, string engine, string style)
        {
            // Builds a minimal item whose Detail has no LaunchExe, so the record falls back to
            // GameCenter.exe and takes its engine and style from the current selections.
            SaveImportedRecord(new ImportListItem
            {
                Version = new OldSiteVersion { Id = id, Name = name, Engine = engine, Style = style },
                Detail = new OldSiteDetail { Id = id, Name = name }
            });
        }

        public void RemoveImported(string id)
        {
            // Deletes the stored record and ID. The record is captured first so that its local
            // folders can be used to restore the version.
            var settings = SettingsHelper.Load();
            settings.ImportedVersionRecords ??= new List<ImportedVersionRecord>();
            var existing = settings.ImportedVersionRecords.FirstOrDefault(r => r.Id == id);
            settings.ImportedVersionRecords.RemoveAll(r => r.Id == id);
            settings.ImportedVersionIds ??= new List<string>();
            settings.ImportedVersionIds.Remove(id);
            // 目录仍在则恢复为本地已下载
            var localDir = existing?.LocalServerDir;
            // The version returns to the downloaded state only if its server folder still exists
            // on disk. Otherwise it simply drops out of the imported list and can reappear as
            // pending on the next refresh.
            if (!string.IsNullOrWhiteSpace(localDir) && Directory.Exists(localDir) && !_downloadedIds.Contains(id))
            {
                _downloadedIds.Add(id);
                settings.DownloadedVersionIds = _downloadedIds;
            }
            SettingsHelper.Save();
            _importedIds.Remove(id);
            // 从待保存集合中也移除
            var uiExisting = ImportedVersions.FirstOrDefault(r => r.Id == id);
            if (uiExisting != null) ImportedVersions.Remove(uiExisting);
            // 从待操作列表中移除
            var pendingItem = Versions.FirstOrDefault(v => v.Version.Id == id);
            if (pendingItem != null) Versions.Remove(pendingItem);
            // 若目录在已下载列表中，恢复列表
            if (!string.IsNullOrWhiteSpace(localDir) && Directory.Exists(localDir))
            {
                // An entry is added only if none with that ID is already in DownloadedVersions.
                // Missing record fields become empty strings, and the name falls back to the ID.
                var dl = DownloadedVersions.FirstOrDefault(v => v.Version.Id == id);
                if (dl == null)
                    DownloadedVersions.Add(new ImportListItem
                    {
                        Version = new OldSiteVersion { Id = id, Name = existing?.Name ?? id, Engine = existing?.Engine ?? "", Style = existing?.Style ?? "" },
                        Status = ImportItemStatus.Downloaded,
                        LocalServerDir = localDir,
                        LocalImagesDir = existing?.LocalImagesDir ?? "",
                        ClientDir = existing?.ClientDir ?? "",
                        PatchDir = existing?.PatchDir ?? ""
                    });
                ListMode = 1; // switch to 已下载 tab
            }
            if (SelectedVersion?.Version.Id == id) SelectedVersion = null;
            RefreshStatus();
            AppendLog("  🗑 已恢复: " + (uiExisting?.Name ?? id));
        }

        public void RemoveDownloaded(string id)
        {
            // The ID leaves both the in-memory list and the settings. The item is not added back
            // to Versions, but it shows as pending after the next refresh because its ID is no
            // longer filtered.
            _downloadedIds.Remove(id);
            RemoveDownloadedRecord(id);
            SaveDownloadedIds();
            var item = DownloadedVersions.FirstOrDefault(v => v.Version.Id == id);
            if (item != null) DownloadedVersions.Remove(item);
            if (SelectedVersion?.Version.Id == id) SelectedVersion = null;
            RefreshStatus();
            AppendLog("  🔄 已移回待下载: " + (item?.Version.Name ?? id));
        }

        private void RefreshStatus()
        {
            // Re-raises every computed count and flag that depends on item statuses or selection,
            // because the collections do not notify through these properties themselves.
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(DownloadedCount));
            OnPropertyChanged(nameof(PublishedCount));
            OnPropertyChanged(nameof(StatusSummary));
            OnPropertyChanged(nameof(CanPack));
            OnPropertyChanged(nameof(CanPublish));
            OnPropertyChanged(nameof(CanRedownload));
            // Asks WPF to re-evaluate command CanExecute states so that the bound buttons enable
            // or disable.
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion

        #region 日志

        public void AppendLog(string msg)
        {
            // Calls from worker threads, such as the validator callback, are reposted to the UI
            // dispatcher because LogText is a bound property.
            if (!Application.Current.Dispatcher.CheckAccess())
            { Application.Current.Dispatcher.InvokeAsync(() => AppendLog(msg)); return; }
            var ts = DateTime.Now.ToString("HH:mm:ss");
            // New lines are prepended, so the log reads newest first.
            LogText = $"[{ts}] {msg}\n" + LogText;
            // Cutting to the first 10000 characters drops the oldest entries. The last kept line
            // may be cut partway through.
            if (LogText.Length > 10000)
                LogText = LogText[..10000];
        }

        #endregion

        #region 版本列表

        public async Task RefreshVersionsAsync()
        {
            // Returns at once while any operation runs, which covers command calls that have no
            // CanExecute predicate.
            if (IsRefreshing || IsProcessing) return;
            IsRefreshing = true;
            AppendLog("正在从旧站拉取版本列表...");
            try
            {
                var listUrl = ApiUrl("list");
                var resp = await _http.GetAsync(listUrl);
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync();
                // The response is read as a JSON array of OldSiteVersion. A body of "null"
                // deserializes to null and takes the empty-data branch.
                var list = System.Text.Json.JsonSerializer.Deserialize<List<OldSiteVersion>>(json);
                if (list != null)
                {
                    // Versions is cleared only after a successful parse, so a failed request
                    // leaves the current list as it was.
                    Versions.Clear();
                    // For example, 10 remote versions of which 2 are imported and 1 is downloaded
                    // leave 7 items, and the log reports 7 fetched with 3 filtered.
                    var notProcessed = list.Where(v => !_importedIds.Contains(v.Id) && !_blockedIds.Contains(v.Id) && !_downloadedIds.Contains(v.Id)).ToList();
                    var filteredCount = list.Count - notProcessed.Count;
                    foreach (var v in notProcessed)
                        Versions.Add(new ImportListItem { Version = v });
                    FilterByPostId("");
                    AppendLog($"✅ 成功获取 {notProcessed.Count} 个版本" + (filteredCount > 0 ? $" (已过滤 {filteredCount} 个)" : ""));
                }
                else AppendLog("❌ 旧站返回数据为空");
            }
            catch (Exception ex)
            {
                // Network errors, non-success status codes from EnsureSuccessStatusCode and JSON
                // errors all end up here. The finally block still clears IsRefreshing.
                AppendLog("❌ 拉取版本列表失败: " + ex.Message);
            }
            finally
            {
                IsRefreshing = false;
                RefreshStatus();
            }
        }

        #endregion

        #region 批量下载

        public async Task DownloadSelectedAsync()
        {
            // Only selected Pending items are processed. The list is copied up front so that
            // status changes during the loop do not affect it.
            var selected = Versions.Where(v => v.IsSelected && v.Status == ImportItemStatus.Pending).ToList();
            if (selected.Count == 0) return;
            IsProcessing = true;
            ProgressPercent = 0;
            int total = selected.Count, done = 0;

            foreach (var item in selected)
            {
                ProgressText = $"正在处理: {item.Version.Name} ({done + 1}/{total})";
                AppendLog($"开始下载: {item.Version.Name}");
                try
                {
                    var detail = await FetchDetailAsync(item.Version.Id);
                    // A failed detail fetch still counts toward progress. With 3 items, the first
                    // failing gives done 1 and ProgressPercent 33 under integer division.
                    if (detail == null)
                    {
                        item.Status = ImportItemStatus.Failed;
                        item.ErrorMessage = "获取版本详情失败";
                        AppendLog($"❌ {item.Version.Name}: 获取详情失败");
                        done++; ProgressPercent = done * 100 / total;
                        continue;
                    }
                    item.Detail = detail;

                    // An ID rejected by VersionDir throws into the catch below, which marks the
                    // item Failed.
                    var serverDir = VersionDir(item.Version.Id)
                        ?? throw new InvalidDataException($"无效的版本ID: {item.Version.Id}");
                    var imagesDir = Path.Combine(serverDir, "images");
                    Directory.CreateDirectory(serverDir);
                    Directory.CreateDirectory(imagesDir);

                    // The placeholder "待更新" (to be updated) and a blank value both skip the server
                    // copy, and the version is still marked Downloaded.
                    if (!string.IsNullOrWhiteSpace(detail.ZipFile) && detail.ZipFile != "待更新")
                    {
                        var srcPath = ResolveFilePath(detail.ZipFile);
                        AppendLog($"  检查服务端: {detail.ZipFile}");
                        if (!File.Exists(srcPath))
                        {
                            // The fallback path is used only when the resolved path does not
                            // exist, and it is accepted only if it also exists on disk.
                            var altPath = TryResolve5t6tPath(detail.ZipFile);
                            if (altPath != null) srcPath = altPath;
                        }
                        if (File.Exists(srcPath))
                        {
                            var dstPath = Path.Combine(serverDir, Path.GetFileName(detail.ZipFile) ?? "server.zip");
                            try
                            {
                                File.Copy(srcPath, dstPath, true);
                                // Try to extract if it is a zip, or just leave it as file
                                try
                                {
                                    // When extraction succeeds the copied archive is deleted. On
                                    // any failure the archive stays, along with any files
                                    // extracted before the failure. ExtractToDirectory without an
                                    // overwrite flag throws when a target file already exists,
                                    // which RedownloadAsync avoids by deleting the folder first.
                                    ZipFile.ExtractToDirectory(dstPath, serverDir);
                                    File.Delete(dstPath);
                                }
                                catch { /* Not a zip or extraction failed, keep as is */ }
                                
                                AppendLog("  ✅ 服务端已就绪");
                            }
                            catch (Exception ex) { AppendLog($"  ⚠ 复制服务端失败: {ex.Message}"); }
                        }
                        else AppendLog($"  ⚠ 服务端文件不存在: {srcPath}");
                    }
                    else AppendLog($"  ℹ 服务端待更新: {detail.ZipFile}");

                    if (detail.Images is { Count: > 0 })
                    {
                        AppendLog($"  找到 {detail.Images.Count} 张截图，开始下载...");
                        int imgCount = 0;
                        for (int ii = 0; ii < detail.Images.Count; ii++)
                        {
                            // A non-blank entry in ImageUrls at the same index takes priority over
                            // the Images entry.
                            var imgUrl = detail.ImageUrls != null && ii < detail.ImageUrls.Count && !string.IsNullOrWhiteSpace(detail.ImageUrls[ii]) ? detail.ImageUrls[ii] : detail.Images[ii];
                            var fileName = Path.GetFileName(imgUrl) ?? $"image_{ii}.jpg";
                            var dstPath = Path.Combine(imagesDir, fileName);
                            // The URL is mapped to a local file path: a fixed host prefix becomes
                            // a local web root and the slashes are turned around. Relative paths
                            // that start with \gm\ or \wp- get the same root in front.
                            string srcPath = imgUrl
                                .Replace("https://img.obbenia.com:8089", @"X:\web")
                                .Replace('/', '\\');
                            if (srcPath.StartsWith(@"\gm\") || srcPath.StartsWith(@"\wp-"))
                                srcPath = @"X:\web" + srcPath;
                            // A missing or failing screenshot is logged and skipped, and the
                            // version still completes.
                            try
                            {
                                if (File.Exists(srcPath))
                                {
                                    File.Copy(srcPath, dstPath, true);
                                    imgCount++;
                                    AppendLog($"  ✅ 截图已复制: {fileName}");
                                }
                                else AppendLog($"  ⚠ 截图文件不存在: {srcPath}");
                            }
                            catch (Exception ex) { AppendLog($"  ⚠ 截图复制失败({fileName}): {ex.Message}"); }
                        }
                        AppendLog($"  ✅ 截图: {imgCount}/{detail.Images.Count} 张已下载");
                    }

                    item.LocalServerDir = serverDir;
                    item.LocalImagesDir = imagesDir;
                    // The ID is added without duplicates and persisted by SaveDownloadedIds after
                    // the loop, while the full record is saved right away for each item.
                    if (!_downloadedIds.Contains(item.Version.Id))
                        _downloadedIds.Add(item.Version.Id);
                    item.Status = ImportItemStatus.Downloaded;
                    // The item stays selected so that later batch steps include it without
                    // reselecting it.
                    item.IsSelected = true;
                    if (!DownloadedVersions.Contains(item))
                        DownloadedVersions.Add(item);
                    SaveDownloadedRecord(item);
                    // Each success switches to the downloaded tab. Failures leave the current tab.
                    ListMode = 1;
                    AppendLog($"✅ {item.Version.Name}: 下载完成");
                }
                catch (Exception ex)
                {
                    item.Status = ImportItemStatus.Failed;
                    item.ErrorMessage = ex.Message;
                    AppendLog($"❌ {item.Version.Name}: {ex.Message}");
                }
                done++;
                // ProgressPercent uses integer division. With 3 items, after 2 it is 66 and after
                // 3 it is 100.
                ProgressPercent = done * 100 / total;
            }
            ProgressText = $"{done}/{total} 完成";
            SaveDownloadedIds();
            IsProcessing = false;
            RefreshStatus();
        }

        public async Task RedownloadAsync()
        {
            var item = SelectedVersion;
            // Accepts the selected item in Downloaded or any later status, matching CanRedownload.
            if (item is null || item.Status < ImportItemStatus.Downloaded) return;

            bool confirm = false;
            // The confirmation dialog runs on the UI dispatcher.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                confirm = ObbeLix.Client.Views.DarkDialog.ShowConfirm(
                    "重新下载将覆盖版本目录的现有文件，确定继续吗？", "重新下载"));
            if (!confirm) return;

            if (!string.IsNullOrWhiteSpace(item.LocalServerDir) && Directory.Exists(item.LocalServerDir))
            {
                // Removing the old folder lets extraction in DownloadSelectedAsync succeed instead
                // of failing on existing files. Delete errors are ignored.
                try { Directory.Delete(item.LocalServerDir, true); } catch { }
            }
            // Resetting to Pending and moving the item to the top of Versions makes
            // DownloadSelectedAsync pick it up. Versions.Remove returns false if the item was only
            // in DownloadedVersions, and Insert adds it either way.
            item.Status = ImportItemStatus.Pending;
            Versions.Remove(item);
            Versions.Insert(0, item);
            item.IsSelected = true;
            await DownloadSelectedAsync();
            // Restore downloaded state if download didn't change it
            if (item.Status == ImportItemStatus.Pending)
                item.Status = ImportItemStatus.Downloaded;
        }

        public async Task TestSelectedAsync()
        {
            var dir = _testDir;
            // Checks only the test folder path. It does not check IsProcessing or whether a
            // version is selected.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                AppendLog("⚠ 请先在「检测目录」中选择或输入版本文件夹路径");
                return;
            }
            IsProcessing = true;
            AppendLog($"🔍 开始检测: {dir}");
            ProgressText = "检测中...";
            // Chooses the item that receives the results: the selected version, then any selected
            // item, then the first Downloaded item, then the first item in Versions. The search
            // covers only Versions.
            var item = SelectedVersion ?? Versions.FirstOrDefault(v => v.IsSelected) ?? Versions.FirstOrDefault(v => v.Status == ImportItemStatus.Downloaded) ?? Versions.FirstOrDefault();
            if (item == null)
            {
                AppendLog("⚠ 没有版本可选，无法显示检测结果");
                IsProcessing = false;
                return;
            }
            item.TestDir = dir;
            item.TestSummary = "🔄 检测中...";
            // The same instance is reassigned, so the bound detail view is told explicitly to
            // re-read it after TestSummary changed.
            OnPropertyChanged(nameof(SelectedVersion));

            // Validation runs on the thread pool, and its log callback goes through AppendLog,
            // which marshals back to the UI thread.
            var result = await Task.Run(() => VersionValidator.Validate(dir, msg => AppendLog(msg)));

            // 记录实际服务端文件目录（可能是子目录），供打包时使用
            if (!string.IsNullOrWhiteSpace(result.DetectedPath) && result.DetectedPath != dir)
            {
                // Remembers the subfolder that actually holds the server files. Pack and publish
                // use it as the server directory while still packing the whole test folder.
                _detectedServerDir = result.DetectedPath;
                AppendLog($"  📁 服务端文件位于子目录: {result.DetectedPath}");
                AppendLog($"  📦 打包时将使用完整目录: {dir}");
            }
            else
            {
                _detectedServerDir = "";
            }

            item.TestHasEngine = result.HasEngine;
            item.TestHasSetup = result.HasSetup;
            item.TestHasGameCenter = result.HasGameCenter;
            item.TestIpCorrect = result.IpCorrect;
            item.TestHasGates = result.HasGates;
            item.TestHasAdminFile = result.HasAdminFile;
            item.TestHasDbcFiles = result.HasDbc;
            // The patch flag is true whenever the validator reported a non-blank patch folder
            // path.
            item.TestHasPatch = !string.IsNullOrWhiteSpace(result.PatchDir);
            item.TestEngineName = result.EngineName;
            item.TestSummary = result.Summary;

            // 根据 exe 文件名识别引擎，自动选中
            if (!string.IsNullOrWhiteSpace(result.EngineDisplay))
            {
                // The engine name is normalized before the lookup. It is applied only if it
                // matches one of EngineOptions, otherwise the current selection is kept and the
                // user is prompted.
                var matched = CategoryCatalog.Normalize(result.EngineDisplay);
                if (EngineOptions.Contains(matched))
                {
                    SelectedEngine = matched;
                    AppendLog($"  🎯 自动识别引擎: {matched}");
                }
                else
                {
                    AppendLog($"  ⚠ 未收录的引擎「{result.EngineDisplay}」，请手动选择或到引擎库收录");
                }
            }

            // ≤ 全部检测通过 ≥ 自动标记为待发布
            if (result.Passed)
            {
                // Only a full pass moves the item to Ready and selects it, which is what
                // PackSelectedAsync and PublishSelectedAsync require. A failed test leaves the
                // status as it was.
                item.Status = ImportItemStatus.Ready;
                item.IsSelected = true;
                AppendLog("✅ 检测全部通过，已标记为待发布");
            }
            if (result.HasDbc && !string.IsNullOrWhiteSpace(dir))
            {
                var dbDir = DbcHelper.FindDbDir(dir);
                if (dbDir != null)
                {
                    // 自动检测别名名
                    var alias = string.IsNullOrWhiteSpace(DbcHelper.ReadDbName(dir)) ? "HeroDB" : DbcHelper.ReadDbName(dir);
                    // Only writes log hints about installation and alias state. Nothing is
                    // repaired here.
                    if (DbcHelper.IsInstalled() && DbcHelper.IsAliasCorrect(alias, dbDir))
                        AppendLog($"  ✅ DBC2000 已就绪 ({alias})");
                    else if (DbcHelper.IsInstalled())
                        AppendLog($"  ⚠ {alias} 别名需修复，点击「🔧 修复」一键处理");
                    else
                        AppendLog("  ⚠ DBC2000 未安装，点击「🔧 修复」一键安装配置");
                }
            }
            ProgressPercent = 100;
            ProgressText = result.Passed ? "✅ 检测通过" : "⚠ 检测未通过";
            IsProcessing = false;
            RefreshStatus();
            // Notify UI of status update
            OnPropertyChanged(nameof(SelectedVersion));
        }



        public async Task<OldSiteDetail?> FetchDetailAsync(string id)
        {
            try
            {
                // The detail URL is built here rather than through ApiUrl. The path form uses the
                // import-detail endpoint, and the id goes into the query or path as given.
                var detailUrl = _oldSiteApiUrl.EndsWith(".php", StringComparison.OrdinalIgnoreCase)
                    ? $"{_oldSiteApiUrl}?action=detail&id={id}"
                    : $"{_oldSiteApiUrl}/mir/v1/import-detail/{id}";
                var resp = await _http.GetAsync(detailUrl);
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync();
                // Any failure is logged and returns null, so every caller must check for null. A
                // JSON body of "null" also returns null.
                return System.Text.Json.JsonSerializer.Deserialize<OldSiteDetail>(json);
            }
            catch (Exception ex) { AppendLog($"  获取详情失败: {ex.Message}"); return null; }
        }

        public async Task SelectVersionAsync(string id)
        {
            bool isPublished = false;
            // Items already in Versions are used as they are. Otherwise a published record is
            // turned into a temporary Published item.
            var item = Versions.FirstOrDefault(v => v.Version.Id == id);

            if (item == null)
            {
                var record = ImportedVersions.FirstOrDefault(r => r.Id == id);
                if (record == null) return;
                isPublished = true;
                var imagesDir = record.LocalImagesDir;
                // When the record has no images folder, the images subfolder of its server folder
                // is used, but only if it exists.
                if (string.IsNullOrWhiteSpace(imagesDir) && !string.IsNullOrWhiteSpace(record.LocalServerDir))
                    { var p = Path.Combine(record.LocalServerDir, "images"); if (Directory.Exists(p)) imagesDir = p; }
                item = new ImportListItem
                {
                    Version = new OldSiteVersion { Id = record.Id, Name = record.Name, Engine = record.Engine, Style = record.Style },
                    Status = ImportItemStatus.Published,
                    LocalServerDir = record.LocalServerDir,
                    LocalImagesDir = imagesDir,
                    ClientDir = record.ClientDir,
                    PatchDir = record.PatchDir,
                    IsSelected = true,
                    Detail = new OldSiteDetail {
                        Id = record.Id, Name = record.Name, Engine = record.Engine, Style = record.Style,
                        Description = record.Description ?? "", LaunchExe = record.LaunchExe, LauncherFile = record.LauncherFile
                    }
                };
                // Inserting the rebuilt item at the top of Versions lets the rest of the workflow,
                // which searches Versions, find it.
                Versions.Insert(0, item);
            }

            // The editor fields are filled through their backing fields and then announced below.
            // The name falls back to the listed version name, and the URL comes from the detail's
            // ZipFile.
            _versionName = item.Detail?.Name ?? item.Version.Name;
            _versionDescription = item.Detail?.Description ?? "";
            _versionUrl = item.Detail?.ZipFile ?? "";
            OnPropertyChanged(nameof(VersionName));
            OnPropertyChanged(nameof(VersionDescription));
            OnPropertyChanged(nameof(VersionUrl));
            SelectedVersion = item;
            // Published items are built from stored data, so no remote detail is requested for
            // them.
            if (isPublished)
            {
                OnPropertyChanged(nameof(SelectedDetail));
                OnPropertyChanged(nameof(SelectedVersion));
                return;
            }

            // A remote fetch happens only when the item has no Detail yet, so a later selection of
            // the same item reuses the cached detail.
            if (item.Detail == null)
            {
                var detail = await FetchDetailAsync(id);
                if (detail != null)
                {
                    // 清除 HTML 标签用于编辑框显示
                    _versionDescription = StripHtmlTags(detail.Description);
                    _versionUrl = detail.ZipFile ?? "";
                    item.Detail = detail;
                    OnPropertyChanged(nameof(VersionDescription));
                    OnPropertyChanged(nameof(VersionUrl));
                    OnPropertyChanged(nameof(SelectedDetail));
                    OnPropertyChanged(nameof(SelectedVersion));
                }
            }
        }

        /// <summary>
        /// Returns plain text with collapsed whitespace. For example,
        /// "&lt;p&gt;Hi&lt;br&gt;there&lt;/p&gt;" becomes " Hi there " after tag replacement, then
        /// "Hi there" after collapsing and trimming.
        /// </summary>
        private static string StripHtmlTags(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";
            // Style blocks are removed with their contents first, so CSS text does not survive as
            // words. Singleline lets the lazy match span line breaks and stop at the first closing
            // tag.
            html = System.Text.RegularExpressions.Regex.Replace(html, "<style[^>]*>.*?</style>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            // Each tag becomes a space, so that words on either side of a tag do not run together.
            html = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", " ");
            html = System.Text.RegularExpressions.Regex.Replace(html, @"\s+", " ");
            return html.Trim();
        }

        private static string GenerateSuffix(string postId)
        {
            // The input is hashed with SHA-256 as ASCII, and the first 3 bytes become 6 lowercase
            // hex characters. The same input always yields the same suffix.
            var bytes = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.ASCII.GetBytes(postId.ToString()));
            return Convert.ToHexString(bytes.AsSpan(0, 3)).ToLowerInvariant();
        }

        public void SaveChanges()
        {
            var item = SelectedVersion;
            // Editor values are copied into the item so that later publishing and records see the
            // edited name and description.
            if (item is null) { AppendLog("⚠ 没有选中的版本"); return; }
            // 确保 Detail 非空，保存编辑框的修改到 item
            item.Detail ??= new OldSiteDetail();
            item.Detail.Name = _versionName;
            item.Detail.Description = _versionDescription;
            item.Version.Name = _versionName;
            // 同步到已发布记录（如果存在）
            var settings = SettingsHelper.Load();
            var existing = settings.ImportedVersionRecords?.FirstOrDefault(r => r.Id == item.Version.Id);
            // An existing record is updated from the editor and the item and is saved. The UI list
            // entry is swapped for the updated object so that bindings refresh.
            if (existing != null)
            {
                existing.Name = _versionName;
                existing.Description = _versionDescription;
                existing.Engine = _selectedEngine;
                existing.Style = _selectedStyle;
                existing.PatchDir = item.PatchDir;
                existing.ClientDir = item.ClientDir;
                existing.LocalServerDir = item.LocalServerDir;
                existing.LocalImagesDir = item.LocalImagesDir;
                existing.LaunchExe = item.Detail.LaunchExe;
                existing.LauncherFile = item.Detail.LauncherFile;
                SettingsHelper.Save();
                var uiExisting = ImportedVersions.FirstOrDefault(r => r.Id == item.Version.Id);
                if (uiExisting != null)
                {
                    var idx = ImportedVersions.IndexOf(uiExisting);
                    ImportedVersions[idx] = existing;
                }
            }
            else
            {
                // Without an existing record a new one is created with the current time. Its ID is
                // not added to ImportedVersionIds and it is not placed in ImportedVersions here.
                settings.ImportedVersionRecords ??= new List<ImportedVersionRecord>();
                settings.ImportedVersionRecords.Add(new ImportedVersionRecord
                {
                    Id = item.Version.Id, Name = _versionName, Engine = _selectedEngine, Style = _selectedStyle,
                    Description = _versionDescription, PatchDir = item.PatchDir, ClientDir = item.ClientDir,
                    LocalServerDir = item.LocalServerDir, LocalImagesDir = item.LocalImagesDir,
                    LaunchExe = item.Detail?.LaunchExe ?? "", LauncherFile = item.Detail?.LauncherFile ?? "",
                    PublishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                });
                SettingsHelper.Save();
            }
            AppendLog($"💾 已保存: {_versionName}");
        }

        public async Task PublishSelectedAsync()
        {
            // Ready items are gathered from Versions and then from DownloadedVersions, skipping
            // IDs already taken, so an item present in both lists is published once.
            var selected = Versions.Where(v => v.IsSelected && v.Status == ImportItemStatus.Ready).ToList();
            // 追加已下载列表中待发布的项目
            foreach (var dl in DownloadedVersions.Where(v => v.IsSelected && v.Status == ImportItemStatus.Ready))
                if (!selected.Any(s => s.Version.Id == dl.Version.Id))
                    selected.Add(dl);
            if (selected.Count == 0)
            {
                AppendLog("⚠ 没有已测试通过的版本。"
                    + "请先在本地测试服务端后，手动将状态改为「待发布」。");
                return;
            }
            IsProcessing = true;
            ProgressPercent = 0;
            int total = selected.Count, done = 0;

            foreach (var item in selected)
            {
                ProgressText = $"正在发布: {item.Version.Name} ({done + 1}/{total})";
                AppendLog($"开始发布: {item.Version.Name}");
                // Publishing is set before the try block, so any failure below replaces it with
                // Failed.
                item.Status = ImportItemStatus.Publishing;
                try
                {
                    var detail = item.Detail;
                    // Items restored at startup or rebuilt without a fetched detail fail here
                    // until a detail is loaded.
                    if (detail == null) throw new Exception("缺少版本详情");

                    // ===== Step 1: Create draft =====
                    var desc = !string.IsNullOrWhiteSpace(_versionDescription)
                        ? StripHtmlTags(_versionDescription)
                        : StripHtmlTags(detail.Description);

                    // Empty values fall back in order: the item's patch folder, then the detail's.
                    // A blank launch executable becomes GameCenter.exe. A size of zero or less is
                    // estimated from the local server folder.
                    var page = new GamePage
                    {
                        Id = item.Version.Id,
                        Name = !string.IsNullOrWhiteSpace(_versionName) ? _versionName : detail.Name,
                        Engine = _selectedEngine,
                        Style = _selectedStyle,
                        Tags = detail.Tags ?? new List<string>(),
                        Price = 0,
                        Description = desc,
                        PatchUrl = string.IsNullOrWhiteSpace(item.PatchDir) ? (detail.PatchDir ?? "") : item.PatchDir,
                        LauncherUrl = string.IsNullOrWhiteSpace(detail.LauncherFile) ? "" : detail.LauncherFile,
                        LaunchExe = string.IsNullOrWhiteSpace(detail.LaunchExe) ? "GameCenter.exe" : detail.LaunchExe,
                        DeployRoot = item.LocalServerDir,
                        SizeMb = detail.SizeMb > 0 ? detail.SizeMb : EstimateDirSizeMb(item.LocalServerDir),
                        ClientDir = item.ClientDir ?? ""
                    };
                    if (string.IsNullOrWhiteSpace(page.Name)) page.Name = item.Version.Name;

                    var existing = SettingsHelper.Load().ImportedVersionRecords
                        ?.FirstOrDefault(r => r.Id == item.Version.Id);

                    string draftId;
                    // Taken only when the stored record has a non-blank DraftId that differs from
                    // its PostId. In that case the existing draft is saved and resubmitted.
                    // Otherwise a new draft is created.
                    if (existing?.DraftId is { } dId && (!string.IsNullOrWhiteSpace(dId) || !string.IsNullOrWhiteSpace(existing?.PostId)) &&
                        !(dId == existing.PostId && !string.IsNullOrWhiteSpace(dId)) && !string.IsNullOrWhiteSpace(dId))
                    {
                        page.Id = dId; // use existing draft ID
                        var (draftIdResult, draftMsg) = await _api.SaveDraft(page);
                        if (draftIdResult is null) throw new Exception($"更新草稿失败: {draftMsg}");
                        draftId = draftIdResult;
                        AppendLog($"  ✅ 草稿已更新: {draftId}");

                        var (resubOk, resubMsg) = await _api.SubmitDraft(draftId);
                        if (!resubOk) throw new Exception($"提交更新失败: {resubMsg}");
                        AppendLog($"  ✅ 已重新提交 (WP ID: {draftId})");
                    }
                    else
                    {
                        var (draftIdResult, draftMsg) = await _api.SaveDraft(page);
                        if (draftIdResult is null) throw new Exception($"保存草稿失败: {draftMsg}");
                        draftId = draftIdResult;
                        AppendLog($"  ✅ 草稿已保存: {draftId}");

                        var (submitOk, submitMsg) = await _api.SubmitDraft(draftId);
                        if (!submitOk) throw new Exception($"提交审核失败: {submitMsg}");
                        AppendLog($"  ✅ 已提交审核 (WP ID: {draftId})");
                    }

                    // ===== Step 2: Record draft ID =====
                    var currentSettings = SettingsHelper.Load().ImportedVersionRecords;
                    var importedRecord = currentSettings?.FirstOrDefault(r => r.Id == item.Version.Id);
                    if (importedRecord != null)
                    {
                        importedRecord.DraftId = draftId;
                        importedRecord.PostId = "";
                        SettingsHelper.Save();
                    }

                    // ===== Step 3: Pack detected valid version dir into .ggmz =====
                    var effectivePatchDir = string.IsNullOrWhiteSpace(item.PatchDir)
                        ? (detail?.PatchDir ?? "") : item.PatchDir;

                    string ggmzPath;
                    // A package left by PackSelectedAsync is reused only if its file still exists.
                    if (!string.IsNullOrWhiteSpace(item.LocalGgmzPath) && File.Exists(item.LocalGgmzPath))
                    {
                        ggmzPath = item.LocalGgmzPath;
                        AppendLog($"  📦 使用已有打包文件: {Path.GetFileName(ggmzPath)}");
                    }
                    else
                    {
                        // New packages go into a temp subfolder and are named from the draft ID
                        // plus its hash suffix, so the same draft always gets the same name.
                        var outputDir = Path.Combine(Path.GetTempPath(), "dorrolix-import");
                        var suffix = GenerateSuffix(draftId);
                        var fileName = $"DORROLIX_{draftId}_{suffix}.ggmz";
                        AppendLog($"  📦 正在打包: {fileName}");

                        // Use the effective version dir (test folder or extracted download)
                        var packSourceDir = _testDir;
                        if (string.IsNullOrWhiteSpace(packSourceDir) || !Directory.Exists(packSourceDir))
                            packSourceDir = item.LocalServerDir;

                        // Immediate UI update — proves packing is active
                        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

                        // Packing runs on the thread pool. The metadata passes the draft ID as the
                        // page ID, and the engine is mapped through EngineProfile from the
                        // selected display name.
                        ggmzPath = await Task.Run(() =>
                            ObbeLix.Client.Helpers.DorrolixPackager.PackToGgmz(
                                packSourceDir!, outputDir, fileName, !string.IsNullOrWhiteSpace(_detectedServerDir) ? _detectedServerDir : packSourceDir,
                                page.LaunchExe, page.LauncherUrl, effectivePatchDir,
                                ObbeLix.Client.Helpers.EngineProfile.FromDisplayName(_selectedEngine).Name, item.ClientDir,
                                _selectedClientVersion,
                                BuildMetaJson(draftId, item.Version.Name, item.Version.Engine, item.Version.Style, _selectedClientVersion, item.Detail?.Description ?? "", item.Detail?.LauncherFile ?? "", effectivePatchDir)));
                        AppendLog($"  ✅ 打包完成: {fileName}");
                    }

                    // ===== Step 4: Upload .ggmz file =====
                    var (zipUrl, zipError) = await _api.UploadPageZip(ggmzPath);
                    if (string.IsNullOrWhiteSpace(zipUrl))
                        throw new Exception($"上传 .ggmz 失败{(string.IsNullOrWhiteSpace(zipError) ? "" : "：" + zipError)}");
                    // The returned path is joined to the API base after its trailing slashes are
                    // trimmed. A base B/ and a path /files/x.ggmz give B/files/x.ggmz.
                    var fullUrl = _api.BaseUrl.TrimEnd('/') + zipUrl;
                    AppendLog($"  ✅ GGMZ 已上传");

                    // Update draft with ZipFile URL
                    page.Id = draftId;
                    page.ZipFile = fullUrl;
                    // The draft is saved again with the package URL before any images are added,
                    // so the upload result is stored even if the image step fails.
                    var (zipDraftId, zipDraftMsg) = await _api.SaveDraft(page);
                    if (zipDraftId is null) throw new Exception($"更新草稿失败: {zipDraftMsg}");

                    // ===== Step 5: Upload images to server =====
                    if (Directory.Exists(item.LocalImagesDir))
                    {
                        // Only files directly in the images folder with one of five extensions, in
                        // any case, are uploaded. Subfolders are not searched.
                        var imageFiles = Directory.GetFiles(item.LocalImagesDir, "*.*")
                            .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                        f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                                        f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                                        f.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ||
                                        f.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        if (imageFiles.Count > 0)
                        {
                            var imageUrls = await _api.UploadDraftImages(draftId, imageFiles);
                            AppendLog($"  ✅ 已上传 {imageUrls.Count} 张截图");
                            // Update draft with image URLs
                            page.Id = draftId;
                            page.Images = imageUrls;
                            // The result of this save is not checked, so an image-list update that
                            // is rejected does not fail the publish.
                            await _api.SaveDraft(page);
                        }
                    }



                    // ===== Step 6: Submit =====
                    var (finalOk, finalMsg) = await _api.SubmitDraft(draftId);
                    if (!finalOk) throw new Exception($"提交审核失败: {finalMsg}");

                    item.Status = ImportItemStatus.Published;
                    AppendLog($"✅ {item.Version.Name}: 发布成功");
                    // The record is written first and then read back. If the read finds nothing, a
                    // minimal record with the draft ID stands in. The entry is moved to the top of
                    // ImportedVersions.
                    SaveImportedRecord(item);
                    var uiExisting = SettingsHelper.Load().ImportedVersionRecords?.FirstOrDefault(r => r.Id == item.Version.Id)
                        ?? new ImportedVersionRecord{Id=item.Version.Id,Name=item.Version.Name,Engine=_selectedEngine,Style=_selectedStyle,PublishedAt=DateTime.Now.ToString("yyyy-MM-dd HH:mm"),DraftId=draftId,PostId=""};
                    var old = ImportedVersions.FirstOrDefault(r => r.Id == item.Version.Id);
                    if (old != null) ImportedVersions.Remove(old);
                    ImportedVersions.Insert(0, uiExisting);
                    // 发布完成后清理本地 .ggmz
                    try { if (File.Exists(ggmzPath)) File.Delete(ggmzPath); } catch { }
                }
                catch (Exception ex)
                {
                    // Steps that already succeeded, such as a saved draft or an uploaded package,
                    // are not undone, and the loop goes on to the next item.
                    item.Status = ImportItemStatus.Failed;
                    item.ErrorMessage = ex.Message;
                    AppendLog($"❌ {item.Version.Name}: {ex.Message}");
                }
                done++;
                ProgressPercent = done * 100 / total;
            }
            ProgressText = $"{done}/{total} 发布完成";
            IsProcessing = false;
            RefreshStatus();
        }



        /// <summary>手动将已下载版本标记为「待发布」</summary>
        public void MarkAsReady(ImportListItem item)
        {
            // Only Downloaded items change. Any other status is left as it is, without a log
            // entry.
            if (item.Status == ImportItemStatus.Downloaded)
            {
                item.Status = ImportItemStatus.Ready;
                RefreshStatus();
                AppendLog($"🔄 {item.Version.Name}: 已标记为待发布");
            }
        }

        /// <summary>通过版本ID标记为「待发布」</summary>
        public void MarkAsReady(string versionId)
        {
            // Searches only Versions, so items that exist only in DownloadedVersions are not found
            // by ID.
            var item = Versions.FirstOrDefault(v => v.Version.Id == versionId);
            if (item != null) MarkAsReady(item);
        }

        private static List<string> GetRunningServerProcesses()
        {
            // The process names are given without the .exe extension, as GetProcessesByName
            // expects.
            var serverNames = new[]
            {
                "M2Server", "MirServer", "Mir3Server", "GS", "WolServer", "GameServer",
                "A.F.T.Engine", "Rainbow", "CQ", "U2Server", "U2", "PiaoYi", "PYEngine", "PiaoYiServer",
                "XingHe", "XingHeServer", "XingHeEngine",
                "LoginGate", "SelGate", "RunGate", "DBServer", "LoginSrv", "LogServer"
            };
            var list = new List<string>();
            foreach (var name in serverNames)
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(name))
                    {
                        // Reading MainWindowTitle can throw for some processes, so the bare name
                        // is used as a fallback. The outer catch skips a name whose lookup fails.
                        try { list.Add($"{name}.exe{(string.IsNullOrWhiteSpace(p.MainWindowTitle) ? "" : " (" + p.MainWindowTitle + ")")}"); }
                        catch { list.Add($"{name}.exe"); }
                    }
                }
                catch {}
            }
            return list;
        }

        public async Task PackSelectedAsync()
        {
            // Only selected Ready items in Versions are packed, which means items that passed a
            // test.
            var selected = Versions.Where(v => v.IsSelected && v.Status == ImportItemStatus.Ready).ToList();
            if (selected.Count == 0) { AppendLog("⚠ 没有可打包的版本（请先检测通过）"); return; }

            // ===== Pre-pack process check =====
            IsProcessing = true;
            ProgressPercent = 0;
            int total = selected.Count, done = 0;

            // Pre-pack process check: loop until no server processes remain
            bool firstRun = true;
            List<string> running;
            // The dialog repeats until no listed process is running. Cancel ends the whole pack
            // run and clears IsProcessing.
            while (true)
            {
                running = await Task.Run(GetRunningServerProcesses);
                if (running.Count == 0) break;

                var list = string.Join("\n", running.Select(p => "· " + p));
                if (!firstRun) AppendLog("  ⚠ 仍有进程未关闭，请检查");
                firstRun = false;
                var go = ObbeLix.Client.Views.DarkDialog.ShowConfirm(
                    $"以下引擎/网关进程仍在运行，请先关闭：\n\n{list}\n\n关闭后点击「确定」继续打包。\n点击「取消」跳过。",
                    "进程未关闭");
                if (!go) { IsProcessing = false; RefreshStatus(); return; }
            }

            foreach (var item in selected)
            {
                ProgressText = $"正在打包: {item.Version.Name} ({done + 1}/{total})";
                AppendLog($"📦 打包: {item.Version.Name}");
                await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

                // The name uses Random.Next with an exclusive upper bound, so the number lies
                // between 10000 and 99998.
                var outputDir = ObbeLix.Client.Helpers.DorrolixPackager.NewPackDir;
                var fileName = $"DORROLIX_{new Random().Next(10000, 99999)}_local.ggmz";
                try
                {
                    var detail = item.Detail;
                    // A blank engine selection becomes "Default". Otherwise the display name is
                    // mapped through EngineProfile.
                    var engine = string.IsNullOrWhiteSpace(_selectedEngine) ? "Default" : ObbeLix.Client.Helpers.EngineProfile.FromDisplayName(_selectedEngine).Name;
                    var launchExe = detail?.LaunchExe ?? "GameCenter.exe";
                    var launcherFile = detail?.LauncherFile ?? "";
                    var patchDir = string.IsNullOrWhiteSpace(item.PatchDir) ? (detail?.PatchDir ?? "") : item.PatchDir;

                    // Source: detected valid version dir, then deployed dir
                    var sourceDir = _testDir;
                    if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir))
                        sourceDir = item.LocalServerDir;
                    if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir))
                        sourceDir = VersionDir(item.Version.Id) ?? "";
                    if (!Directory.Exists(sourceDir))
                    {
                        AppendLog($"  ❌ 版本目录不存在: {sourceDir}");
                        // A missing folder skips the item without counting it in done, so the
                        // final text can show fewer done than total.
                        continue;
                    }
                    var metaJson = BuildMetaJson(item.Version.Id, item.Version.Name, item.Version.Engine,
                        item.Version.Style, _selectedClientVersion, item.Detail?.Description ?? "", launcherFile, patchDir);
                    var ggmzPath = await Task.Run(() => ObbeLix.Client.Helpers.DorrolixPackager.PackToGgmz(
                        sourceDir, outputDir, fileName, !string.IsNullOrWhiteSpace(_detectedServerDir) ? _detectedServerDir : sourceDir, launchExe, launcherFile, patchDir,
                        engine, item.ClientDir, _selectedClientVersion, metaJson,
                        null,
                        (current, file) => {
                            if (current > 0) {
                                int pct = current * 100 / file;
                                Application.Current.Dispatcher.Invoke(() => ProgressPercent = pct);
                            }
                        },
                        null));

                    AppendLog($"  ✅ 打包完成: {ggmzPath}");
                    item.LocalGgmzPath = ggmzPath;
                    // 持久化路径，重启后可复用
                    SaveDownloadedRecord(item);
                    done++;
                    ProgressPercent = done * 100 / total;

                    // Open explorer to first packed file
                    if (done == 1)
                    {
                        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{ggmzPath}\"") { UseShellExecute = true }); }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    AppendLog($"  ❌ 打包失败: {ex.Message}");
                }
            }
            ProgressText = $"✅ {done}/{total} 打包完成";
            IsProcessing = false;
            RefreshStatus();
        }

        public void FilterByPostId(string filter)
        {
            FilteredVersions.Clear();
            // The match is an ordinal, case-sensitive substring test on the version ID. A blank
            // filter copies the whole of Versions.
            var list = string.IsNullOrWhiteSpace(filter) ? Versions.ToList() : Versions.Where(v => v.Version.Id.Contains(filter)).ToList();
            foreach (var v in list) FilteredVersions.Add(v);
        }

        private static long EstimateDirSizeMb(string? dir)
        {
            if (dir == null || !Directory.Exists(dir)) return 0;
            try
            {
                // Sums file sizes in all subfolders. Any access error makes the whole estimate 0.
                long total = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                    .Sum(f => new FileInfo(f).Length);
                // Integer megabytes with a floor of 1 for an existing folder. 500 KB gives 1, 3.5
                // MB gives 3, and an empty folder gives 1.
                return Math.Max(1, total / (1024 * 1024));
            }
            catch { return 0; }
        }

        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name when a setter calls this without arguments.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Null arguments become empty strings. Every call draws a new pack ID and stamps the local
        /// time, so two packs of the same version get different metadata.
        /// </summary>
        private static string BuildMetaJson(string pageId, string name, string engine, string style,
            string clientVersion, string description, string launcher, string patch)
        {
            var meta = new VersionMeta
            {
                PackId = ObbeLix.Client.Helpers.DorrolixPackager.NewPackId(),
                PageId = pageId ?? "",
                Name = name ?? "",
                Engine = engine ?? "",
                Style = style ?? "",
                ClientVersion = clientVersion ?? "",
                Description = description ?? "",
                Launcher = launcher ?? "",
                Patch = patch ?? "",
                PackedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            return VersionMetaStore.ToJson(meta);
        }
    }
}
