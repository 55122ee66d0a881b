using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;
using ObbeLix.Client.Helpers.AftProtocol;
using ObbeLix.Client.Views;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.ViewModels
{
    /// <summary>
    /// Registers itself as HostRuntime.Current in the constructor, so other code can ask whether
    /// hosting is active and stop it through the explicit IHostRuntime members without a
    /// confirmation dialog.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged, IHostRuntime
    {
        /// <summary>
        /// ShowUpdateDialog compares this string, case-insensitively, with the server version after
        /// stripping a leading "v"; if they are equal, no update prompt is shown.
        /// </summary>
        private const string AppVersion = "1.0.12";
        public static string Version => AppVersion;

        /// <summary>
        /// Builds a new brush from a "#RRGGBB" string on every call, e.g. "#EF4444" for the error
        /// red used in the status bar. A string that ColorConverter cannot parse throws here.
        /// </summary>
        private static SolidColorBrush Brush(string hex) =>
            new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
        private readonly ApiService _api;
        private readonly TunnelService _tunnel;
        private readonly DispatcherTimer _statusTimer;
        private readonly DispatcherTimer _lobbyRefreshTimer;
        /// <summary>
        /// AddLog inserts the newest line at index 0 and trims from the end, so Logs never holds
        /// more than this many lines and the oldest are dropped first.
        /// </summary>
        private const int MaxLogCount = 200;

        public ApiService Api => _api;

        public string VipExpiresAt { get => _vipExpiresAt; set { _vipExpiresAt = value; OnPropertyChanged(nameof(VipExpiresAt)); } }
        public string VipRechargeUrl { get => _vipRechargeUrl; set { _vipRechargeUrl = value; OnPropertyChanged(nameof(VipRechargeUrl)); } }
        /// <summary>
        /// False when the stored text is blank or unparseable; otherwise the parsed value must be
        /// later than the current UTC time. This property raises no change notification of its own.
        /// </summary>
        public bool IsVipValid => !string.IsNullOrWhiteSpace(_vipExpiresAt) && DateTime.TryParse(_vipExpiresAt, out var dt) && dt > DateTime.UtcNow;
        /// <summary>
        /// BalanceDisplay is derived from this value, so the setter raises it too.
        /// </summary>
        public long SpiritStones { get => _spiritStones; set { _spiritStones = value; OnPropertyChanged(nameof(SpiritStones)); OnPropertyChanged(nameof(BalanceDisplay)); } }
        /// <summary>
        /// Formats with group separators in the current culture, e.g. 12345 stones show as "12,345"
        /// under comma grouping.
        /// </summary>
        public string BalanceDisplay => $"💎 {_spiritStones:N0} 贡献点";

        private long _spiritStones;
        private bool _isLoggedIn;
        private int _accountTotalGamesHosted;
        private bool _isHosting;
        private bool _isConnecting;
        private bool _logRebuildPending;
        private bool _isConnected;
        /// <summary>
        /// Launcher process started by LaunchGame. The status timer, DisconnectClient,
        /// ConnectToGameById and OnWindowClosing check whether it has exited or kill it.
        /// </summary>
        private Process? _launcherProcess;
        /// <summary>
        /// Created together with _aftSharedMemory in StartAftRelayAsync and released together in
        /// StopAftRelayAsync or by the launcher exit watcher.
        /// </summary>
        private AftRelayServer? _aftRelay;
        private AftSharedMemory? _aftSharedMemory;
        private bool _isVersionMode;
        private bool _isCreatorPanelMode;
        private bool _isGameLibraryMode;
        private int _selectedTabIndex;
        private bool _connectedViaShareCode;
        private bool _autoLoginEnabled;
        private CloseAction _closeAction;
        private int _themeIndex;
        private long? _selectedRelayServerId;
        private RelayServerInfo? _selectedRelayServer;
        /// <summary>
        /// One source per hosting session, created by StartHeartbeatAsync; StopHeartbeat cancels,
        /// disposes and nulls it.
        /// </summary>
        private CancellationTokenSource? _heartbeatCts;
        private bool _directMode;
        private int _lobbySortMode;
        /// <summary>
        /// Null until the first heartbeat, so the first DoHeartbeat always sends a status report;
        /// after that a report goes out only when reachability flips.
        /// </summary>
        private bool? _lastReportedReachable;
        private bool _svLoginGate;
        private bool _svSelGate;
        private bool _svRunGate;
        private bool _svDBServer;
        private bool _svEngine;
        private bool _svGameIPCorrect;
        private bool _svPort7000;
        private bool _svPort7100;
        private bool _svPort7200;
        private bool _showDetectionMessage;
        private ICommand? _closeDetectionMessageCommand;
        private bool _isDetectionRunning;
        private bool _hasDetectionRun;
        private bool _frpcConnected;
        private bool _showInstructions;
        /// <summary>
        /// Linked token source for the current 5-second wait in StartServerStatusCheckLoop.
        /// RequestImmediateStatusCheck cancels it so the next check runs at once.
        /// </summary>
        private CancellationTokenSource? _serverCheckWake;
        /// <summary>
        /// Last values of SvAllReady and SvAllPortsOpen that were announced; RaiseReadinessChanged
        /// raises PropertyChanged for those computed properties only when they change.
        /// </summary>
        private bool _lastAllReady;
        private bool _lastAllPortsOpen;
        /// <summary>
        /// Owns the lifetime of the background server check loop; StopServerStatusCheckLoop cancels
        /// it, which also cancels any linked wake token.
        /// </summary>
        private CancellationTokenSource? _serverCheckCts;

        /// <summary>
        /// Starts at MinValue so the first RefreshLobby call always passes its 3-second throttle.
        /// </summary>
        private DateTime _lastRefreshTime = DateTime.MinValue;
        /// <summary>
        /// Timestamp of the last active-player poll; the status tick polls again only after 15
        /// seconds have passed.
        /// </summary>
        private DateTime _lastActivePlayerPoll = DateTime.MinValue;
        /// <summary>
        /// Timestamp of the last silent account refresh from the status tick; reset to MinValue on
        /// login and logout so the next tick refreshes at once.
        /// </summary>
        private DateTime _lastAccountRefresh = DateTime.MinValue;
        private string _lastFrpcConfig = "";
        private string _lastFrpcGameId = "";
        private string _vipExpiresAt = "";
        private string _vipRechargeUrl = "";
        private string _username = "";
        private string _permanentGameId = "";
        private string _accountCreatedAt = "";
        private string _accountLastLoginAt = "";
        private string _accountTotalTraffic = "";
        private string _accountShareCode = "";
        private string _shareCode = "";
        private string _toolDownloadUrl = "";
        private string _currentGameId = "";
        private string _hostingGameId = "";
        private string _statusText = "未连接";
        /// <summary>
        /// RGB 71,85,105 is the same colour as "#475569", which DisconnectClient and StopGameCore
        /// use for the idle status.
        /// </summary>
        private Brush _statusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105));
        private string _trafficText = "";
        private string _gameName = "";
        private string _serverName = "";
        private string _announcement = "";
        private string _patchUrl = "";
        private bool _canHostGame = true;
        private bool _gameNameDetected = false;
        private bool _frpTunnelConnected = false;
        private DateTime _connectedAt = DateTime.MinValue;
        private DateTime _gameLaunchTime = DateTime.MinValue;
        /// <summary>
        /// Player mode is the default; the constructor switches to server mode when the saved
        /// settings say so.
        /// </summary>
        private bool _isPlayerMode = true;
        private int _sidebarIndex = 2;
        private string _manualGameID = "";
        private string _serverUrl = "";
        private string _gameFolderPath = "";
        private string _playerGameFolderPath = "";
        private string _playerGameFolder28 = "";
        private string _playerGameFolder199 = "";
        private string _playerGameFolder18 = "";
        private string _deployDrive = "D";
        public ObservableCollection<string> DeployDrives { get; } = new ObservableCollection<string>();
        private string _gameLoginAccount = "";
        private string _gameLoginPassword = "";
        private string _regQuestion1 = "";
        private string _regAnswer1 = "";
        private string _regQuestion2 = "";
        private string _regAnswer2 = "";
        private string _regRealName = "";
        private string _regBirthDate = "";
        private int _gamePort = 7000;
        private (int gate, int sel, int run) _localGamePorts = (7000, 7100, 7200);
        public ObservableCollection<RelayServerInfo> RelayServers { get; } = new();
        private string _relayServerStatus = "";
        private string _loginUsername = "";
        private string _loginPassword = "";
        private string _loginPasswordConfirm = "";
        private string _accountViewMode = "login";

        public ObservableCollection<PublicGameInfo> PublicGames { get; } = new();
        public ObservableCollection<PublicGameInfo> PinnedGames { get; } = new();
        public ObservableCollection<PublicGameInfo> LongRunningGames { get; } = new();
        public ObservableCollection<string> Logs { get; } = new ObservableCollection<string>();
        public ObservableCollection<RecentAccountEntry> RecentAccounts { get; } = new();
        public ObservableCollection<RecentGameInfo> RecentGames { get; } = new();
        private string _logText = "";
        private string _tunnelStatus = "隧道未启动";

        private string _connectedGameName = "";
        private string _connectedServerName = "";
        private string _connectedAnnouncement = "";
        private string _connectedPatchUrl = "";
        private string _connectedEngine = "";
        private string _connectedLatency = "";
        private string _hostPublicIp = "";
        private bool _connectedGameReachable = true;
        public ObservableCollection<RecentAccountEntry> FilteredAccounts { get; } = new();
        public ObservableCollection<PurchaseOrder> Orders { get; } = new();
        public ObservableCollection<StoneLedgerEntry> StoneLedger { get; } = new();

        private string _svEngineName = "未检测";
        private string _svDetectedPath = "";
        private string _svGameIP = "未检测";
        private string _svStatusText = "等待检测…";
        private string _svDetectionMessage = "";

        /// <summary>
        /// Order matters here: settings load first, then ApiService and TunnelService are built
        /// from the saved relay URL, and only then is HostRuntime.Current set and any online
        /// request sent.
        /// </summary>
        public MainViewModel()
        {
            var settings = SettingsHelper.Load();
            CategoryCatalog.Load(settings.CategoryCatalogJson);
            _api = new ApiService(settings.RelayServerUrl);
            _tunnel = new TunnelService(settings.RelayServerUrl, true);
            HostRuntime.Current = this;
            // Not awaited; the catalog refresh runs in the background and its result is not
            // observed here.
            if (OnlineFeaturesEnabled)
                CategoryCatalog.RefreshAsync(_api);

            // A saved token is put on ApiService before the lobby, relay and order requests start,
            // so those go out authenticated. IsLoggedIn stays false until VerifySavedTokenAsync
            // confirms the token with the server.
            if (!string.IsNullOrEmpty(settings.AuthToken))
            {
                _api.SetToken(settings.AuthToken);
                Username = settings.LastUsername;
                // Account fields start empty and are filled only after the server confirms the
                // saved session.
                PermanentGameId = "";
                _vipExpiresAt = "";
                if (OnlineFeaturesEnabled)
                {
                    _ = RefreshLobby();
                    _ = LoadRelayServersAsync();
                    _ = LoadMyOrders();
                }
            }

            GameName = settings.LastGameName;
            Announcement = settings.LastAnnouncement;
            PatchUrl = settings.LastPatchUrl;
            ServerUrl = settings.RelayServerUrl;
            GameFolderPath = settings.GameFolderPath;
            PlayerGameFolderPath = settings.PlayerGameFolderPath;
            PlayerGameFolder28 = settings.PlayerGameFolder28;
            PlayerGameFolder199 = settings.PlayerGameFolder199;
            PlayerGameFolder18 = settings.PlayerGameFolder18;
            DeployDrive = settings.DeployDrive;

            // The deploy-root folder is created on a worker thread; any failure, such as a missing
            // drive letter, is ignored.
            var dorrolixRoot = DeployDrive + ":\\DORROLIX";
            Task.Run(() =>
            {
                try
                {
                    if (!Directory.Exists(dorrolixRoot))
                        Directory.CreateDirectory(dorrolixRoot);
                }
                catch { }
            });

            // The saved drive is captured before the drive scan starts. The scan lists ready fixed
            // drives as upper-case letters, adds any new ones on the UI thread, and replaces the
            // selection if the saved drive is absent. Example: saved "E" with fixed drives C and D
            // selects "C".
            var driveSeed = DeployDrive;
            Task.Run(() =>
            {
                List<string> found;
                try
                {
                    found = DriveInfo.GetDrives()
                        .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                        .Select(d => d.Name.Substring(0, 1).ToUpper())
                        .ToList();
                }
                catch { return; }

                var app = Application.Current;
                // During shutdown there may be no Application, and then the scan result is
                // discarded.
                if (app == null) return;
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (var drive in found)
                    {
                        if (!DeployDrives.Contains(drive))
                            DeployDrives.Add(drive);
                    }
                    if (!DeployDrives.Contains(driveSeed))
                        DeployDrive = DeployDrives.FirstOrDefault() ?? "D";
                }));
            });

            // Auto-login is forced off at every start whatever was saved, and SaveSettings writes
            // this value back later.
            AutoLoginEnabled = false;
            GameLoginAccount = settings.GameLoginAccount;
            GameLoginPassword = settings.GameLoginPassword;
            RegQuestion1 = settings.RegQuestion1;
            RegAnswer1 = settings.RegAnswer1;
            RegQuestion2 = settings.RegQuestion2;
            RegAnswer2 = settings.RegAnswer2;
            RegRealName = settings.RegRealName;
            RegBirthDate = settings.RegBirthDate;

            // Recent accounts come from parallel lists, limited by the shorter of the account and
            // password lists; a missing server name becomes "". Example: 3 accounts and 2
            // passwords give 2 entries.
            for (int i = 0; i < settings.RecentAccounts.Count && i < settings.RecentAccountPasswords.Count; i++)
            {
                var serverName = i < settings.RecentAccountServerNames.Count ? settings.RecentAccountServerNames[i] : "";
                RecentAccounts.Add(new RecentAccountEntry { Account = settings.RecentAccounts[i], Password = settings.RecentAccountPasswords[i], ServerName = serverName });
            }
            RefreshFilteredAccounts();

            CloseAction = settings.CloseAction;

            // Names missing from the parallel name list fall back to the game id, so every saved
            // id produces one entry.
            for (int i = 0; i < settings.RecentGameIds.Count; i++)
            {
                var name = i < settings.RecentGameNames.Count ? settings.RecentGameNames[i] : settings.RecentGameIds[i];
                RecentGames.Add(new RecentGameInfo { GameId = settings.RecentGameIds[i], GameName = name });
            }
            // Every add, remove or move in RecentGames rewrites both id and name lists into
            // settings, so one AddRecentGame call can save several times. Changing IsActive on an
            // item is not a collection change and does not save.
            RecentGames.CollectionChanged += (_, _) =>
            {
                var s = SettingsHelper.Load();
                s.RecentGameIds = RecentGames.Select(r => r.GameId).ToList();
                s.RecentGameNames = RecentGames.Select(r => r.GameName).ToList();
                SettingsHelper.Save();
            };

            ThemeIndex = settings.ThemeIndex;
            // A stored id of 0 means that no relay was chosen; null lets LoadRelayServersAsync
            // pick the default.
            _selectedRelayServerId = settings.SelectedRelayServerId;
            if (_selectedRelayServerId == 0)
                _selectedRelayServerId = null;
            _shareCode = settings.ShareCode;
            ShareCode = _shareCode;

            // Each CanExecute predicate reads live state. The code calls
            // CommandManager.InvalidateRequerySuggested after such state changes, so buttons
            // re-check whether they are enabled.
            HostGameCommand = new RelayCommand(async _ => await HostGame(), _ => CanHostGame);
            StopGameCommand = new RelayCommand(async _ => await StopGame(), _ => IsHosting);
            // Enabled when the current connection came from a share code (the button then
            // disconnects) or when a game id has been typed.
            ConnectToGameCommand = new RelayCommand(async _ => await ConnectToGame(), _ => IsShareCodeConnected || !string.IsNullOrWhiteSpace(ManualGameID));
            RefreshLobbyCommand = new RelayCommand(async _ => await RefreshLobby(), null);
            SortByLatestCommand = new RelayCommand(_ => { LobbySortMode = 0; ApplySort(); }, null);
            SortByUptimeCommand = new RelayCommand(_ => { LobbySortMode = 1; ApplySort(); }, null);
            SortByPopularityCommand = new RelayCommand(_ => { LobbySortMode = 2; ApplySort(); }, null);
            LoginCommand = new RelayCommand(async _ => await Login(), null);
            RegisterCommand = new RelayCommand(async _ => await Register(), null);
            SwitchToLoginCommand = new RelayCommand(_ => { AccountViewMode = "login"; LoginPasswordConfirm = ""; }, null);
            SwitchToRegisterCommand = new RelayCommand(_ => { AccountViewMode = "register"; }, null);
            SwitchToForgotCommand = new RelayCommand(_ => { AccountViewMode = "forgot"; }, null);
            ForgotPasswordCommand = new RelayCommand(async _ => await ForgotPassword(), null);
            LogoutCommand = new RelayCommand(_ => Logout(), null);
            SaveSettingsCommand = new RelayCommand(_ => SaveSettings(), null);
            // Lobby selections clear the share-code flag first, so ConnectButtonText does not turn
            // into the terminate label for a lobby join. A null parameter becomes an empty id.
            SelectGameCommand = new RelayCommand(async id =>
            {
                _connectedViaShareCode = false;
                await ConnectToGameById(id?.ToString() ?? "");
            }, null);
            LaunchGameCommand = new RelayCommand(async _ => await LaunchGame(), _ => IsConnected);
            ClearLogsCommand = new RelayCommand(_ => Logs.Clear(), null);
            SwitchModeCommand = new RelayCommand(async _ => await SwitchModeAsync(), null);
            CheckServerCommand = new RelayCommand(async _ => await RunCheckServerAsync(), null);
            HideLogPanelCommand = new RelayCommand(_ => { ShowLogPanel = false; }, null);
            ShowFromTrayCommand = new RelayCommand(_ => ShowFromTrayRequested?.Invoke(), null);
            CopyAccountShareCodeCommand = new RelayCommand(async _ => await CopyAccountShareCode(), null);

            // Tunnel events can fire off the UI thread, so each message is queued to the
            // dispatcher before it touches the Logs collection.
            _tunnel.OnLog += msg =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => AddLog(msg)));

            // Acts only while hosting. A drop marks the game unreachable on the server and turns
            // the status red; a recovery reports it reachable again. _frpTunnelConnected is
            // updated in both cases.
            _tunnel.OnFrpcConnectionChanged += connected =>
                Application.Current?.Dispatcher.BeginInvoke(new Func<Task>(async () =>
                {
                    _frpTunnelConnected = connected;
                    if (!connected && IsHosting)
                    {
                        StatusText = "❌ FRP隧道断开 - " + CurrentGameId;
                        StatusColor = Brush("#EF4444");
                        OnLog?.Invoke("❌ FRP隧道已断开（中继连接丢失）");
                        await _api.ReportGameStatus(CurrentGameId, false);
                    }
                    else if (connected && IsHosting)
                    {
                        StatusText = "运行中 - 分享码: " + CurrentGameId;
                        StatusColor = Brush("#4ade80");
                        OnLog?.Invoke("✅ FRP隧道已恢复");
                        await _api.ReportGameStatus(CurrentGameId, true);
                    }
                }));

            // Helper logs are routed into this class's OnLog, so they go through the same
            // dispatcher, filter and trimming as everything else.
            AutoLoginHelper.OnLog += msg => OnLog?.Invoke(msg);
            GamePacketHelper.OnLog += msg => OnLog?.Invoke(msg);

            OnLog += msg =>
                Application.Current.Dispatcher.BeginInvoke(new Action(() => AddLog(msg)));

            // Rebuilding LogText is coalesced: the first change sets the flag and queues one
            // Background-priority rebuild, and later changes before it runs are skipped. One
            // AddLog that inserts a line and trims another raises two events but rebuilds once.
            Logs.CollectionChanged += (_, _) =>
            {
                if (_logRebuildPending) return;
                _logRebuildPending = true;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LogText = string.Join(Environment.NewLine, Logs);
                    _logRebuildPending = false;
                }), DispatcherPriority.Background);
            };

            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _lobbyRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _lobbyRefreshTimer.Tick += async (_, _) =>
            {
                if (!OnlineFeaturesEnabled) return;
                await RefreshLobby();
            };
            if (OnlineFeaturesEnabled)
                _lobbyRefreshTimer.Start();

            _statusTimer.Tick += (_, _) =>
            {
                // The whole tick is skipped while the left mouse button is held, so no status,
                // poll or cleanup step runs during a press or drag.
                if (Mouse.LeftButton == MouseButtonState.Pressed) return;

                RefreshFrpcStatus();
                // The text is the tunnel summary plus, in server mode, gate and port flags.
                // TunnelStatus is assigned only when the text differs, so an unchanged status
                // raises no notification.
                var parts = new List<string> { _tunnel.GetStatusSummary() };
                if (IsServerMode)
                {
                    var gates = new List<string>
                    {
                        SvLoginGate ? "LG✅" : "LG❌",
                        SvSelGate ? "SG✅" : "SG❌",
                        SvRunGate ? "RG✅" : "RG❌",
                        SvDBServer ? "DB✅" : "DB❌",
                        SvEngine ? "引擎✅" : "引擎❌"
                    };
                    parts.Add("网关: " + string.Join(" ", gates));
                    parts.Add("端口: 7000" + (SvPort7000 ? "✅" : "❌") + " 7100" + (SvPort7100 ? "✅" : "❌") + " 7200" + (SvPort7200 ? "✅" : "❌"));
                }
                var summary = string.Join(" | ", parts);
                if (summary != TunnelStatus)
                    TunnelStatus = summary;

                // While hosting in server mode, player counts are polled at most once per 15
                // seconds. The continuation is skipped for faulted tasks and also checks for
                // success, and the results are applied on the UI thread.
                if (IsServerMode && IsHosting && !string.IsNullOrEmpty(CurrentGameId))
                {
                    var now = DateTime.UtcNow;
                    if ((now - _lastActivePlayerPoll).TotalSeconds >= 15)
                    {
                        _lastActivePlayerPoll = now;
                        _api.GetConnectionData(CurrentGameId).ContinueWith(t =>
                        {
                            if (t.IsCompletedSuccessfully && t.Result != null)
                            {
                                var data = t.Result;
                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    ActivePlayerCount = data.Count;
                                    IsGuest = data.IsGuest;
                                    GuestMaxLimit = data.GuestMaxLimit;
                                }));
                            }
                        }, TaskContinuationOptions.NotOnFaulted);
                    }
                }
                else if (ActivePlayerCount != 0)
                {
                    ActivePlayerCount = 0;
                }

                // Logged-in sessions refresh account data silently every 30 seconds; the timestamp
                // is set before the call, so a slow response does not start a second refresh.
                if (IsLoggedIn && (DateTime.UtcNow - _lastAccountRefresh).TotalSeconds >= 30)
                {
                    _lastAccountRefresh = DateTime.UtcNow;
                    _ = RefreshAccountInfo(true);
                }

                // Cleans up a player session whose launcher has exited, but only when the tunnel
                // is not running and at least 8 seconds have passed since connecting, which keeps
                // a fresh connection from being torn down.
                if (IsConnected && IsPlayerMode && _launcherProcess != null && _launcherProcess.HasExited
                    && !_tunnel.IsRunning && DateTime.UtcNow - _connectedAt > TimeSpan.FromSeconds(8))
                {
                    OnLog?.Invoke("[检测] 游戏进程已退出，清理连接");
                    DisconnectClient();
                }
            };
            _statusTimer.Start();

            // In server mode the start-up also begins the periodic process and port checks and
            // loads the relay list.
            StatusText = settings.IsPlayerMode ? "玩家模式" : "服务端模式";
            if (!settings.IsPlayerMode)
            {
                IsPlayerMode = false;
                SelectedTabIndex = 0;
                _ = StartServerStatusCheckLoop();
                _ = LoadRelayServersAsync();
            }
            // Not awaited; token verification, share-code registration and command-line handling
            // continue after the constructor returns.
            _ = InitializeAsync();
        }

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            // OnlineFeaturesEnabled is raised with login so that bindings on the online gate are
            // re-read whenever login changes.
            set { _isLoggedIn = value; OnPropertyChanged(); OnPropertyChanged(nameof(OnlineFeaturesEnabled)); }
        }

        /// <summary>
        /// Reads and writes go straight to settings. Setting the same value returns early;
        /// otherwise the change is saved and the lobby timer is started or stopped to match the
        /// online gate.
        /// </summary>
        public int OfflineModeOption
        {
            get => SettingsHelper.Load().OfflineModeOption;
            set
            {
                var s = SettingsHelper.Load();
                if (s.OfflineModeOption == value) return;
                s.OfflineModeOption = value;
                SettingsHelper.Save();
                OnPropertyChanged();
                OnPropertyChanged(nameof(OnlineFeaturesEnabled));
                if (!OnlineFeaturesEnabled)
                {
                    _lobbyRefreshTimer?.Stop();
                }
                else
                {
                    _lobbyRefreshTimer?.Start();
                }
            }
        }

        /// <summary>
        /// Computed outside this class; the constructor, lobby timer, RefreshLobby,
        /// InitializeAsync, heartbeat and share-code registration all check it before contacting
        /// the server.
        /// </summary>
        public bool OnlineFeaturesEnabled => AccountRoles.OnlineEnabled();

        /// <summary>
        /// Lets outside code that changes the gate make bindings re-read both dependent properties.
        /// </summary>
        public void NotifyOnlineGateChanged()
        {
            OnPropertyChanged(nameof(OnlineFeaturesEnabled));
            OnPropertyChanged(nameof(OfflineModeOption));
        }

        public event Action? LoggedIn;

        public string Username
        {
            get => _username;
            set { _username = value; OnPropertyChanged(); }
        }

        public string PermanentGameId
        {
            get => _permanentGameId;
            set { _permanentGameId = value; OnPropertyChanged(); }
        }

        public string AccountCreatedAt
        {
            get => _accountCreatedAt;
            set { _accountCreatedAt = value; OnPropertyChanged(); }
        }

        public string AccountLastLoginAt
        {
            get => _accountLastLoginAt;
            set { _accountLastLoginAt = value; OnPropertyChanged(); }
        }

        public int AccountTotalGamesHosted
        {
            get => _accountTotalGamesHosted;
            set { _accountTotalGamesHosted = value; OnPropertyChanged(); }
        }

        public string AccountTotalTraffic
        {
            get => _accountTotalTraffic;
            set { _accountTotalTraffic = value; OnPropertyChanged(); }
        }

        public string AccountShareCode
        {
            get => _accountShareCode;
            set { _accountShareCode = value; OnPropertyChanged(); }
        }

        public string ShareCode
        {
            get => _shareCode;
            set { _shareCode = value; OnPropertyChanged(); }
        }

        public string ToolDownloadUrl
        {
            get => _toolDownloadUrl;
            set { _toolDownloadUrl = value; OnPropertyChanged(); }
        }

        private bool _canShowImportTool;
        public bool CanShowImportTool
        {
            get => _canShowImportTool;
            set { _canShowImportTool = value; OnPropertyChanged(); }
        }

        public bool IsHosting
        {
            get => _isHosting;
            set { _isHosting = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Set and cleared only inside HostGame, and raises no change notification.
        /// </summary>
        public bool IsConnecting => _isConnecting;

        public string CurrentGameId
        {
            get => _currentGameId;
            set { _currentGameId = value; OnPropertyChanged(); }
        }

        public string HostingGameId
        {
            get => _hostingGameId;
            set { _hostingGameId = value; OnPropertyChanged(); }
        }

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        public Brush StatusColor
        {
            get => _statusColor;
            set { _statusColor = value; OnPropertyChanged(); }
        }

        public string TrafficText
        {
            get => _trafficText;
            set { _trafficText = value; OnPropertyChanged(); }
        }

        public string GameName
        {
            get => _gameName;
            set { _gameName = value; OnPropertyChanged(); }
        }

        public string ServerName
        {
            get => _serverName;
            set { _serverName = value; OnPropertyChanged(); }
        }

        public string Announcement
        {
            get => _announcement;
            set { _announcement = value; OnPropertyChanged(); }
        }

        public string PatchUrl
        {
            get => _patchUrl;
            set { _patchUrl = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Combines the manual flag with the cooldown, so hosting stays disabled for the 10 seconds
        /// after a start even when the flag is true.
        /// </summary>
        public bool CanHostGame
        {
            get => _canHostGame && !IsOnCooldown;
        }

        /// <summary>
        /// Setting the field directly would not refresh bindings, so all writes to the flag go
        /// through this method.
        /// </summary>
        private void SetCanHostGame(bool value)
        {
            _canHostGame = value;
            OnPropertyChanged(nameof(CanHostGame));
        }

        public bool IsConnected
        {
            get => _isConnected;
            // ConnectButtonText and IsShareCodeConnected depend on this value, and command
            // predicates read it, so all three are refreshed on every set.
            set { _isConnected = value; OnPropertyChanged(); OnPropertyChanged(nameof(ConnectButtonText)); OnPropertyChanged(nameof(IsShareCodeConnected)); CommandManager.InvalidateRequerySuggested(); }
        }

        public bool IsPlayerMode
        {
            get => _isPlayerMode;
            set { _isPlayerMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsServerMode)); OnPropertyChanged(nameof(ModeButtonText)); OnPropertyChanged(nameof(IsLogPanelVisible)); }
        }

        /// <summary>
        /// True only when none of the player, version or game-library views is active; each of
        /// those setters raises it.
        /// </summary>
        public bool IsServerMode => !_isPlayerMode && !_isVersionMode && !_isGameLibraryMode;

        public bool IsVersionMode
        {
            get => _isVersionMode;
            set { _isVersionMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsNotVersionMode)); OnPropertyChanged(nameof(IsServerMode)); }
        }

        public bool IsNotVersionMode => !_isVersionMode;

        public bool IsCreatorPanelMode
        {
            get => _isCreatorPanelMode;
            set { _isCreatorPanelMode = value; OnPropertyChanged(); }
        }

        public bool IsGameLibraryMode
        {
            get => _isGameLibraryMode;
            set { _isGameLibraryMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsServerMode)); }
        }

        public string ModeButtonText => _isPlayerMode ? "服务端模式" : "玩家模式";

        public int SidebarIndex
        {
            get => _sidebarIndex;
            set { _sidebarIndex = value; OnPropertyChanged(); }
        }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set { _selectedTabIndex = value; OnPropertyChanged(); }
        }

        public string ManualGameID
        {
            get => _manualGameID;
            set { _manualGameID = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Requires both the share-code flag and a live connection, so the flag left over from a
        /// past session has no effect once IsConnected is false.
        /// </summary>
        public bool IsShareCodeConnected => _connectedViaShareCode && IsConnected;

        public string ConnectButtonText => IsShareCodeConnected ? "立即终止" : "立即连接";

        public string ServerUrl
        {
            get => _serverUrl;
            // Also pushes the new base URL into ApiService, so requests made after this use it;
            // the constructor sets it from settings.
            set { _serverUrl = value; OnPropertyChanged(); _api.UpdateBaseUrl(value); }
        }

        public string GameFolderPath
        {
            get => _gameFolderPath;
            set { _gameFolderPath = value; OnPropertyChanged(); }
        }

        public string PlayerGameFolderPath
        {
            get => _playerGameFolderPath;
            set { _playerGameFolderPath = value; OnPropertyChanged(); }
        }

        public string PlayerGameFolder28
        {
            get => _playerGameFolder28;
            set { _playerGameFolder28 = value; OnPropertyChanged(); }
        }

        public string PlayerGameFolder199 { get => _playerGameFolder199; set { _playerGameFolder199 = value; OnPropertyChanged(); } }
        public string PlayerGameFolder18 { get => _playerGameFolder18; set { _playerGameFolder18 = value; OnPropertyChanged(); } }
        public string DeployDrive { get => _deployDrive; set { _deployDrive = value; OnPropertyChanged(); } }

        private DeployPendingInfo? _deployPending;
        /// <summary>
        /// HasDeployPending is derived from this value and is raised with it.
        /// </summary>
        public DeployPendingInfo? DeployPending { get => _deployPending; set { _deployPending = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasDeployPending)); } }
        public bool HasDeployPending => _deployPending != null;

        public bool AutoLoginEnabled
        {
            get => _autoLoginEnabled;
            set { _autoLoginEnabled = value; OnPropertyChanged(); }
        }

        public string GameLoginAccount
        {
            get => _gameLoginAccount;
            set { _gameLoginAccount = value; OnPropertyChanged(); }
        }

        public string GameLoginPassword
        {
            get => _gameLoginPassword;
            set { _gameLoginPassword = value; OnPropertyChanged(); }
        }

        public string RegQuestion1
        {
            get => _regQuestion1;
            set { _regQuestion1 = value; OnPropertyChanged(); }
        }

        public string RegAnswer1
        {
            get => _regAnswer1;
            set { _regAnswer1 = value; OnPropertyChanged(); }
        }

        public string RegQuestion2
        {
            get => _regQuestion2;
            set { _regQuestion2 = value; OnPropertyChanged(); }
        }

        public string RegAnswer2
        {
            get => _regAnswer2;
            set { _regAnswer2 = value; OnPropertyChanged(); }
        }

        public string RegRealName
        {
            get => _regRealName;
            set { _regRealName = value; OnPropertyChanged(); }
        }

        public string RegBirthDate
        {
            get => _regBirthDate;
            set { _regBirthDate = value; OnPropertyChanged(); }
        }

        public int GamePort
        {
            get => _gamePort;
            set { _gamePort = value; OnPropertyChanged(); }
        }

        public CloseAction CloseAction
        {
            get => _closeAction;
            set { _closeAction = value; OnPropertyChanged(); OnPropertyChanged(nameof(CloseActionIndex)); }
        }

        /// <summary>
        /// Casts the index straight to the enum, so the stored value follows the selector's
        /// position in the enum's order.
        /// </summary>
        public int CloseActionIndex
        {
            get => (int)_closeAction;
            set { _closeAction = (CloseAction)value; OnPropertyChanged(nameof(CloseActionIndex)); OnPropertyChanged(nameof(CloseAction)); }
        }

        /// <summary>
        /// Maps true and false to two of the enum values and saves all settings at once.
        /// </summary>
        public bool CloseMinimizeToTray
        {
            get => _closeAction == CloseAction.MinimizeToTray;
            set { _closeAction = value ? CloseAction.MinimizeToTray : CloseAction.Exit; OnPropertyChanged(); OnPropertyChanged(nameof(CloseAction)); SaveSettings(); }
        }

        public int ThemeIndex
        {
            get => _themeIndex;
            set { _themeIndex = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// A different instance counts as a change even if it has the same Id; each change mirrors
        /// the Id into _selectedRelayServerId and saves settings.
        /// </summary>
        public RelayServerInfo? SelectedRelayServer
        {
            get => _selectedRelayServer;
            set
            {
                if (_selectedRelayServer != value)
                {
                    _selectedRelayServer = value;
                    _selectedRelayServerId = value?.Id;
                    OnPropertyChanged();
                    SaveSettings();
                }
            }
        }

        public string RelayServerStatus
        {
            get => _relayServerStatus;
            set { _relayServerStatus = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The saved id is captured before the request. The list is then rebuilt synchronously on
        /// the UI thread and the selection restored by id, or else the server's default, or else
        /// the first entry. Example status: 3 servers with 2 online gives "(3 台, 2 在线)". Latency
        /// pings are started afterwards without waiting.
        /// </summary>
        public async Task LoadRelayServersAsync()
        {
            try
            {
                var savedId = _selectedRelayServerId;
                var servers = await _api.GetRelayServers();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RelayServers.Clear();
                    foreach (var s in servers)
                        RelayServers.Add(s);
                    var saved = RelayServers.FirstOrDefault(s => s.Id == savedId);
                    if (saved != null) SelectedRelayServer = saved;
                    else
                    {
                        var def = RelayServers.FirstOrDefault(s => s.IsDefault);
                        SelectedRelayServer = def ?? RelayServers.FirstOrDefault();
                    }
                    var onlineCount = RelayServers.Count(s => s.Status == "online");
                    RelayServerStatus = $"({RelayServers.Count} 台, {onlineCount} 在线)";
                });
                PingAllRelayServersAsync();
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"获取中继服务器列表失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Works on a snapshot of the list, so a reload during pinging cannot break the loop; each
        /// ping runs on its own and is not awaited.
        /// </summary>
        private void PingAllRelayServersAsync()
        {
            foreach (var server in RelayServers.ToArray())
            {
                _ = PingOneServerAsync(server);
            }
        }

        /// <summary>
        /// Servers without a positive port are probed on 7001. A failed probe marks the server
        /// offline, while a successful one only records the latency and leaves Status as the server
        /// reported it.
        /// </summary>
        private async Task PingOneServerAsync(RelayServerInfo server)
        {
            var latencyMs = await PingServerAsync(server.Host, server.FrpPort > 0 ? server.FrpPort : 7001);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                server.LatencyMs = latencyMs;
                if (latencyMs < 0) server.Status = "offline";
                server.NotifyDisplayChanged();
            });
        }

        /// <summary>
        /// Measures the time for a TCP connect with a 2-second limit; a timeout or any error
        /// returns -1. A connect that completes in 35 ms returns 35.
        /// </summary>
        private static async Task<int> PingServerAsync(string host, int port)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using var client = new System.Net.Sockets.TcpClient();
                await client.ConnectAsync(host, port, cts.Token);
                sw.Stop();
                return (int)sw.ElapsedMilliseconds;
            }
            catch { return -1; }
        }

        /// <summary>
        /// In player mode the configured player folder is used, or the default folder when it is
        /// blank; in server mode the server folder is used as it is.
        /// </summary>
        private string CurrentGameFolder => IsPlayerMode
            ? (!string.IsNullOrWhiteSpace(PlayerGameFolderPath) ? PlayerGameFolderPath : GetDefaultGameFolder())
            : GameFolderPath;

        public string LoginUsername
        {
            get => _loginUsername;
            set { _loginUsername = value; OnPropertyChanged(); }
        }

        public string LoginPassword
        {
            get => _loginPassword;
            set { _loginPassword = value; OnPropertyChanged(); }
        }

        public string LoginPasswordConfirm
        {
            get => _loginPasswordConfirm;
            set { _loginPasswordConfirm = value; OnPropertyChanged(); }
        }

        public string AccountViewMode
        {
            get => _accountViewMode;
            set
            {
                _accountViewMode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsAccountLogin));
                OnPropertyChanged(nameof(IsAccountRegister));
                OnPropertyChanged(nameof(IsAccountForgot));
            }
        }

        /// <summary>
        /// These three flags select which account panel is visible and are raised by the
        /// AccountViewMode setter.
        /// </summary>
        public bool IsAccountLogin => _accountViewMode == "login";
        public bool IsAccountRegister => _accountViewMode == "register";
        public bool IsAccountForgot => _accountViewMode == "forgot";

        public string LogText
        {
            get => _logText;
            set { _logText = value; OnPropertyChanged(); }
        }

        public bool IsLogPanelVisible => !_isPlayerMode;

        private bool _showLogPanel;
        public bool ShowLogPanel
        {
            get => _showLogPanel;
            set { _showLogPanel = value; OnPropertyChanged(); }
        }

        public void Log(string msg) => AddLog(msg);

        private static readonly string[] LogFilter = new[] { " Relay", "配置", "中继服务器", "ServerUrl", "RelayServers", "加载中继" };

        /// <summary>
        /// Drops lines tagged "[frpc]" and any line containing one of the LogFilter fragments, e.g.
        /// relay-list failures from LoadRelayServersAsync. Other lines not tagged "[隧道]" have the
        /// tunnel tool's name removed, e.g. "FRP隧道已恢复" becomes "隧道已恢复", before a local HH:mm:ss
        /// stamp is added.
        /// </summary>
        private void AddLog(string msg)
        {
            if (msg.StartsWith("[frpc]")) return;
            foreach (var f in LogFilter)
                if (msg.Contains(f)) return;
            if (!msg.StartsWith("[隧道]"))
                msg = msg.Replace("FRP", "").Replace("FRPC", "").Replace("frp", "").Replace("frpc", "");
            var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
            Logs.Insert(0, line);
            while (Logs.Count > MaxLogCount)
                Logs.RemoveAt(Logs.Count - 1);
        }

        public string TunnelStatus
        {
            get => _tunnelStatus;
            set { _tunnelStatus = value; OnPropertyChanged(); }
        }

        private int _activePlayerCount;
        private bool _isGuest;
        private int _guestMaxLimit;
        private bool _isAtPlayerLimit;

        public int ActivePlayerCount
        {
            get => _activePlayerCount;
            set
            {
                _activePlayerCount = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ActivePlayerText));
                UpdateAtPlayerLimit();
            }
        }

        /// <summary>
        /// With a cap the text shows both numbers, e.g. 3 players and a cap of 5 gives "在线 3 / 容量 5
        /// 人"; a cap of 0 shows only the count.
        /// </summary>
        public string ActivePlayerText
        {
            get
            {
                if (GuestMaxLimit > 0)
                    return $"在线 {ActivePlayerCount} / 容量 {GuestMaxLimit} 人";
                return $"在线 {ActivePlayerCount} 人";
            }
        }

        public bool ShowActivePlayer => ActivePlayerCount > 0;

        public bool IsGuest
        {
            get => _isGuest;
            set { _isGuest = value; OnPropertyChanged(); UpdateAtPlayerLimit(); }
        }

        public int GuestMaxLimit
        {
            get => _guestMaxLimit;
            set { _guestMaxLimit = value; OnPropertyChanged(); OnPropertyChanged(nameof(ActivePlayerText)); UpdateAtPlayerLimit(); }
        }

        public bool IsAtPlayerLimit
        {
            get => _isAtPlayerLimit;
            set { _isAtPlayerLimit = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// A cap of 0 means no limit. Example: a guest with cap 5 and 5 active players is at the
        /// limit, while 4 is not. ShowPlayerLimitWarning has no backing field, so it is raised
        /// here.
        /// </summary>
        private void UpdateAtPlayerLimit()
        {
            IsAtPlayerLimit = IsGuest && GuestMaxLimit > 0 && ActivePlayerCount >= GuestMaxLimit;
            OnPropertyChanged(nameof(ShowPlayerLimitWarning));
        }

        public bool ShowPlayerLimitWarning => IsAtPlayerLimit && IsGuest;

        public string ConnectedGameName
        {
            get => _connectedGameName;
            set { _connectedGameName = value; OnPropertyChanged(); }
        }

        public string ConnectedServerName
        {
            get => _connectedServerName;
            set { _connectedServerName = value; OnPropertyChanged(); RefreshFilteredAccounts(); }
        }

        public string ConnectedAnnouncement
        {
            get => _connectedAnnouncement;
            set { _connectedAnnouncement = value; OnPropertyChanged(); }
        }

        public string ConnectedPatchUrl
        {
            get => _connectedPatchUrl;
            set { _connectedPatchUrl = value; OnPropertyChanged(); }
        }

        public string ConnectedEngine
        {
            get => _connectedEngine;
            set { _connectedEngine = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The engine from the joined game's connect info wins; when that is blank, the engine is
        /// identified from the server directory found by detection.
        /// </summary>
        public string EffectiveEngine =>
            string.IsNullOrWhiteSpace(ConnectedEngine)
                ? EngineIdentifier.IdentifyFromDir(SvDetectedPath)
                : ConnectedEngine;

        public string ConnectedLatency
        {
            get => _connectedLatency;
            set { _connectedLatency = value; OnPropertyChanged(); }
        }

        public bool DirectMode
        {
            get => _directMode;
            set { _directMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsNotDirectHosting)); }
        }

        /// <summary>
        /// True whenever a public host IP is set in settings. HostGame refuses to host in that
        /// case, unlike the per-session DirectMode flag.
        /// </summary>
        public bool IsDirectMode => !string.IsNullOrWhiteSpace(SettingsHelper.Current?.PublicHostIp);

        /// <summary>
        /// Asks bindings to re-read IsDirectMode and lets the patch server adjust to the current
        /// mode; any error from that adjustment is swallowed.
        /// </summary>
        public void RefreshDirectMode()
        {
            OnPropertyChanged(nameof(IsDirectMode));
            try { DirectPatchServer.EnsureForCurrentMode(); } catch { }
        }

        public string HostPublicIp
        {
            get => _hostPublicIp;
            set { _hostPublicIp = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// True unless a direct-mode hosting session is running.
        /// </summary>
        public bool IsNotDirectHosting => !DirectMode || !IsHosting;

        public bool ConnectedGameReachable
        {
            get => _connectedGameReachable;
            set { _connectedGameReachable = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Every tick of the countdown refreshes the text, the cooldown flag, CanHostGame and
        /// command predicates.
        /// </summary>
        private int _cooldownSeconds;
        public int CooldownSeconds
        {
            get => _cooldownSeconds;
            set
            {
                _cooldownSeconds = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CooldownText));
                OnPropertyChanged(nameof(IsOnCooldown));
                OnPropertyChanged(nameof(CanHostGame));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Hosting takes priority over the countdown. A positive count shows, e.g., "冷却中 (7s)", and
        /// zero or below shows the start label.
        /// </summary>
        public string CooldownText
        {
            get
            {
                if (IsHosting) return "✔ 运行中";
                if (CooldownSeconds <= 0) return "开启联机";
                return $"冷却中 ({CooldownSeconds}s)";
            }
        }

        public bool IsOnCooldown => CooldownSeconds > 0;

        /// <summary>
        /// Runs shutdown in a fixed order: timers, heartbeat and check loop first, so nothing
        /// restarts work; then the launcher is killed with up to one second to exit, the tunnel is
        /// stopped, and the hosted game is closed on the server without waiting. Every error is
        /// swallowed so closing always goes ahead.
        /// </summary>
        public void OnWindowClosing()
        {
            try
            {
                _statusTimer?.Stop();
                _lobbyRefreshTimer?.Stop();
                StopHeartbeat();
                StopServerStatusCheckLoop();

                if (_launcherProcess != null && !_launcherProcess.HasExited)
                {
                    try { _launcherProcess.Kill(); _launcherProcess.WaitForExit(1000); } catch { }
                    _launcherProcess = null;
                }

                try { _tunnel.Stop(); } catch { }

                if (!string.IsNullOrEmpty(CurrentGameId) && IsHosting)
                {
                    var gameId = CurrentGameId;
                    var hwid = HardwareIdHelper.GetHardwareId();
                    try
                    {
                        // The id and hardware id are captured before the background call, so later
                        // state changes cannot alter what is sent.
                        _ = Task.Run(() => _api.CloseGame(gameId, hwid));
                    }
                    catch { }
                }

                foreach (var g in RecentGames)
                    g.IsActive = false;
            }
            catch { }
        }

        /// <summary>
        /// Moves an existing id to the front instead of adding a duplicate and keeps at most 20
        /// entries. Example: with 20 entries, a new id is inserted at 0 and the last one is
        /// removed.
        /// </summary>
        private void AddRecentGame(string gameId, string gameName, bool isActive)
        {
            var existing = RecentGames.FirstOrDefault(g => g.GameId == gameId);
            if (existing != null)
                RecentGames.Remove(existing);
            RecentGames.Insert(0, new RecentGameInfo { GameId = gameId, GameName = gameName, IsActive = isActive });
            while (RecentGames.Count > 20)
                RecentGames.RemoveAt(RecentGames.Count - 1);
        }

        /// <summary>
        /// Counts down from 10, one step per second on the calling context. If StopGameCore sets
        /// the value to 0 during a wait, the next decrement makes it -1, which still reads as not
        /// cooling down and ends the loop.
        /// </summary>
        private async Task StartCooldownAsync()
        {
            CooldownSeconds = 10;
            while (CooldownSeconds > 0)
            {
                await Task.Delay(1000);
                CooldownSeconds--;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ICommand HostGameCommand { get; }
        public ICommand StopGameCommand { get; }
        public ICommand ConnectToGameCommand { get; }
        public ICommand RefreshLobbyCommand { get; }
        public ICommand SortByLatestCommand { get; }
        public ICommand SortByUptimeCommand { get; }
        public ICommand SortByPopularityCommand { get; }
        public ICommand LoginCommand { get; }
        public ICommand RegisterCommand { get; }
        public ICommand SwitchToLoginCommand { get; }
        public ICommand SwitchToRegisterCommand { get; }
        public ICommand SwitchToForgotCommand { get; }
        public ICommand ForgotPasswordCommand { get; }
        public ICommand LogoutCommand { get; }
        public ICommand SaveSettingsCommand { get; }
        public ICommand SelectGameCommand { get; }
        public ICommand LaunchGameCommand { get; }
        public ICommand SwitchModeCommand { get; }
        public ICommand ShowFromTrayCommand { get; }
        public ICommand ClearLogsCommand { get; }
        public ICommand CheckServerCommand { get; }
        public ICommand HideLogPanelCommand { get; }
        public ICommand? CopyShareCodeCommand { get; }
        public ICommand CopyAccountShareCodeCommand { get; }

        public event Action? HideToTrayRequested;
        public event Action? ShowFromTrayRequested;

        public void RequestShowFromTray()
        {
            ShowFromTrayRequested?.Invoke();
        }

        /// <summary>
        /// Throttled to one request per 3 seconds, e.g. a call at 0 s goes ahead and one at 2 s
        /// returns at once. A null or empty result leaves the current lists as they are, and a
        /// failure is logged only when the lobby is still empty.
        /// </summary>
        private async Task RefreshLobby()
        {
            if (!OnlineFeaturesEnabled) return;
            var now = DateTime.UtcNow;
            if ((now - _lastRefreshTime).TotalSeconds < 3) return;
            _lastRefreshTime = now;

            try
            {
                var games = await _api.GetPublicGames(page: 1, size: 50);
                if (games != null && games.Count > 0)
                {
                    PublicGames.Clear();
                    PinnedGames.Clear();
                    // All three lists are rebuilt from the same result: every game goes into
                    // PublicGames, pinned ones also into PinnedGames, and those up 10 hours or
                    // more into LongRunningGames.
                    LongRunningGames.Clear();
                    foreach (var g in games)
                    {
                        PublicGames.Add(g);
                        if (g.IsPinned) PinnedGames.Add(g);
                        if (TryParseHours(g.Uptime) >= 10) LongRunningGames.Add(g);
                    }
                    ApplySort();
                }
            }
            catch (Exception ex)
            {
                if (PublicGames.Count == 0)
                    OnLog?.Invoke("[大厅] 刷新失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the first number before "h", the first before "m" divided by 60 and the first
        /// before "d" times 24. Example: "1d 3h 30m" gives 3 + 0.5 + 24 = 27.5. Blank text gives 0.
        /// </summary>
        private static double TryParseHours(string uptime)
        {
            if (string.IsNullOrWhiteSpace(uptime)) return 0;
            double h = 0;
            var m = System.Text.RegularExpressions.Regex.Match(uptime, @"(\d+)\s*h");
            if (m.Success) h = double.Parse(m.Groups[1].Value);
            m = System.Text.RegularExpressions.Regex.Match(uptime, @"(\d+)\s*m");
            if (m.Success) h += double.Parse(m.Groups[1].Value) / 60.0;
            m = System.Text.RegularExpressions.Regex.Match(uptime, @"(\d+)\s*d");
            if (m.Success) h += double.Parse(m.Groups[1].Value) * 24.0;
            return h;
        }

        /// <summary>
        /// Mode 1 sorts by parsed uptime and mode 2 by popularity, both highest first. Mode 0 keeps
        /// the collection's current order, which is the server's order right after a refresh. The
        /// collection is rebuilt in place, so bound views see a clear followed by adds.
        /// </summary>
        private void ApplySort()
        {
            var sorted = LobbySortMode switch
            {
                1 => PublicGames.OrderByDescending(g => TryParseHours(g.Uptime)).ToList(),
                2 => PublicGames.OrderByDescending(g => g.Popularity).ToList(),
                _ => PublicGames.ToList()
            };
            PublicGames.Clear();
            foreach (var g in sorted) PublicGames.Add(g);
        }

        public int LobbySortMode
        {
            get => _lobbySortMode;
            set { _lobbySortMode = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The loop it awaits runs until StopServerStatusCheckLoop cancels it, so awaiting this
        /// does not return while checks continue.
        /// </summary>
        public async Task StartServerStatusCheck()
        {
            await StartServerStatusCheckLoop();
        }

        /// <summary>
        /// Nothing here runs when online features are off, not even command-line handling. With
        /// them on, a saved token is verified first, then the share code is registered, the lobby
        /// is loaded and account data is requested.
        /// </summary>
        private async Task InitializeAsync()
        {
            if (!OnlineFeaturesEnabled) return;
            if (!string.IsNullOrEmpty(_api.Token))
            {
                await VerifySavedTokenAsync();
            }
            await RegisterShareCodeAsync();
            await RefreshLobby();
            if (IsLoggedIn)
                RefreshAccountInfo();

            // Supported arguments: "--host" switches to server mode after 3 seconds and hosts;
            // "--connect=CODE" connects after 3 seconds and launches 2 seconds later;
            // "--game-name=" and "--code=" only set fields. Example: "--connect=ABC123" sets
            // ManualGameID to "ABC123".
            var args = App.StartupArgs;
            if (args.Length > 0)
            {
                foreach (var arg in args)
                {
                    if (arg == "--host")
                    {
                        OnLog?.Invoke("🔧 自动模式: 启动服务端");
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(3000);
                            await Application.Current.Dispatcher.InvokeAsync(async () =>
                            {
                                if (IsPlayerMode)
                                {
                                    DisconnectClient();
                                    IsPlayerMode = false;
                                    CommandManager.InvalidateRequerySuggested();
                                }
                                await Task.Delay(1000);
                                await HostGame();
                            });
                        });
                    }
                    else if (arg.StartsWith("--connect="))
                    {
                        var code = arg.Substring("--connect=".Length);
                        OnLog?.Invoke($"🔧 自动模式: 连接游戏 {code}");
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(3000);
                            await Application.Current.Dispatcher.InvokeAsync(async () =>
                            {
                                ManualGameID = code;
                                await ConnectToGameById(code);
                                await Task.Delay(2000);
                                await Application.Current.Dispatcher.InvokeAsync(async () => await LaunchGame());
                            });
                        });
                    }
                    else if (arg.StartsWith("--game-name="))
                    {
                        GameName = arg.Substring("--game-name=".Length);
                    }
                    else if (arg.StartsWith("--code="))
                    {
                        _shareCode = arg.Substring("--code=".Length);
                        ShareCode = _shareCode;
                    }
                }
            }
        }

        /// <summary>
        /// A confirmed token marks the session logged in and loads the balance and import-tool
        /// access. Any failure reply clears the saved token, and the two branches differ only in
        /// the log text. An exception leaves the token saved.
        /// </summary>
        private async Task VerifySavedTokenAsync()
        {
            try
            {
                var (info, success, error) = await _api.GetPlayerInfoWithError();
                if (success && info != null)
                {
                    IsLoggedIn = true;
                    Username = info.Username;
                    if (!string.IsNullOrWhiteSpace(info.PermanentGameID))
                        PermanentGameId = info.PermanentGameID;
                    if (!string.IsNullOrWhiteSpace(info.VipExpiresAt))
                        _vipExpiresAt = info.VipExpiresAt;
                    SpiritStones = info.SpiritStones;
                    OnLog?.Invoke($"已恢复登录状态: {info.Username}");
                    CheckImportToolAccessAsync();
                }
                else
                {
                    if (error != null && (error.Contains("authentication required", StringComparison.OrdinalIgnoreCase) || error.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) || error.Contains("401")))
                    {
                        OnLog?.Invoke("[启动] 登录会话已过期，请重新登录");
                        ClearSavedAuth();
                    }
                    else
                    {
                        OnLog?.Invoke($"[启动] 无法验证登录状态 ({error})，请手动登录");
                        ClearSavedAuth();
                    }
                }
            }
            catch (Exception)
            {
                OnLog?.Invoke($"[启动] 验证登录状态时出错，请手动登录");
            }
        }

        /// <summary>
        /// 主动清除保存的登录状态
        /// </summary>
        private void ClearSavedAuth()
        {
            // Clears the token in settings and on ApiService, so later requests go out
            // unauthenticated. Account statistics and the recharge URL are left as they are,
            // unlike in Logout.
            var settings = SettingsHelper.Load();
            settings.AuthToken = "";
            SettingsHelper.Save();
            _api.SetToken(null);
            IsLoggedIn = false;
            Username = "";
            PermanentGameId = "";
            _vipExpiresAt = "";
        }

        /// <summary>
        /// Going to server mode asks first when a game is joined, then disconnects, saves the mode
        /// and starts checks. Going to player mode asks first when hosting, stops hosting without a
        /// second prompt and waits 1.5 seconds; otherwise it just stops the tunnel. It then stops
        /// the checks, saves the mode and prepares the player folder.
        /// </summary>
        private async Task SwitchModeAsync()
        {
            if (IsPlayerMode)
            {
                if (IsConnected && !DarkDialog.ShowConfirm("切换模式", "切换到服务端模式将断开当前游戏连接，确定要继续吗？"))
                    return;
                DisconnectClient();
                IsPlayerMode = false;
                SelectedTabIndex = 0;
                StatusText = "服务端模式";
                SettingsHelper.Load().IsPlayerMode = false;
                SettingsHelper.Save();
                StatusColor = Brush("#C8A040");
                OnLog?.Invoke("已切换到服务端模式");
                _ = StartServerStatusCheckLoop();
                _ = LoadRelayServersAsync();
            }
            else
            {
                if (IsHosting)
                {
                    if (!DarkDialog.ShowConfirm("切换模式", "切换到玩家模式将停止当前游戏服务端，所有在线玩家将会掉线，确定要继续吗？"))
                        return;
                    await StopGameCore(false);
                    await Task.Delay(1500);
                }
                else
                {
                    _tunnel.Stop();
                    CurrentGameId = "";
                    SetCanHostGame(true);
                }
                StopServerStatusCheckLoop();
                foreach (var game in RecentGames.Where(g => g.IsActive))
                    game.IsActive = false;
                IsPlayerMode = true;
                SelectedTabIndex = 0;
                StatusText = "玩家模式";
                StatusColor = Brush("#C8A040");
                SettingsHelper.Load().IsPlayerMode = true;
                SettingsHelper.Save();
                EnsurePlayerGameFolder();
                OnLog?.Invoke("已切换到玩家模式");
                await RefreshLobby();
            }
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Stores the default folder when none is configured, creates the folder if it is missing,
        /// and saves settings even when creation failed.
        /// </summary>
        private void EnsurePlayerGameFolder()
        {
            var settings = SettingsHelper.Load();
            if (string.IsNullOrWhiteSpace(settings.PlayerGameFolderPath))
            {
                var folder = GetDefaultGameFolder();
                settings.PlayerGameFolderPath = folder;
                PlayerGameFolderPath = folder;
            }
            else
            {
                PlayerGameFolderPath = settings.PlayerGameFolderPath;
            }
            try
            {
                if (!Directory.Exists(PlayerGameFolderPath))
                {
                    Directory.CreateDirectory(PlayerGameFolderPath);
                    OnLog?.Invoke("已创建玩家目录: " + PlayerGameFolderPath);
                }
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("创建玩家目录失败: " + ex.Message);
            }
            SettingsHelper.Save();
        }

        /// <summary>
        /// Returns the first candidate path that already exists. Otherwise drive C is used when D
        /// is missing, removable, network or without a root, and D otherwise; an error during the
        /// drive check falls through to the D path.
        /// </summary>
        private static string GetDefaultGameFolder()
        {
            foreach (var candidate in new[] { "D:\\woool\\传奇世界", "C:\\woool\\传奇世界", "C:\\Program Files\\woool\\传奇世界", "C:\\Program Files (x86)\\woool\\传奇世界" })
            {
                if (Directory.Exists(candidate))
                    return candidate;
            }
            try
            {
                if (!DriveExists("D") || IsDriveRemovableOrNetwork("D"))
                    return "C:\\woool\\传奇世界";
            }
            catch { }
            return "D:\\woool\\传奇世界";
        }

        private static bool DriveExists(string letter)
        {
            try
            {
                return DriveInfo.GetDrives().Any(d => d.Name.StartsWith(letter + ":", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>
        /// A letter that matches no drive counts as unsuitable (true), while an error while listing
        /// drives returns false.
        /// </summary>
        private static bool IsDriveRemovableOrNetwork(string letter)
        {
            try
            {
                var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.Name.StartsWith(letter + ":", StringComparison.OrdinalIgnoreCase));
                if (drive == null) return true;
                return drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.Network || drive.DriveType == DriveType.NoRootDirectory;
            }
            catch { return false; }
        }

        /// <summary>
        /// CallerMemberName logs which member asked for the disconnect, and the call does nothing
        /// when not connected. While hosting, only the client listeners stop so the host tunnel
        /// keeps running, and CurrentGameId falls back to the hosted id.
        /// </summary>
        public void DisconnectClient([CallerMemberName] string caller = "")
        {
            if (!IsConnected) return;
            OnLog?.Invoke("[断开] 来源: " + caller);
            var disconnectedGameId = CurrentGameId;
            if (_launcherProcess != null && !_launcherProcess.HasExited)
            {
                try { _launcherProcess.Kill(); } catch { }
                _launcherProcess = null;
            }
            if (!IsHosting)
                _tunnel.Stop();
            else
                _tunnel.StopClientListeners();
            _connectedViaShareCode = false;
            OnPropertyChanged(nameof(IsShareCodeConnected));
            _gameLaunchTime = DateTime.MinValue;
            IsConnected = false;
            CurrentGameId = IsHosting ? HostingGameId : "";
            ConnectedServerName = "";
            ConnectedGameName = "";
            ConnectedAnnouncement = "";
            ConnectedLatency = "";
            ConnectedEngine = "";
            HostPublicIp = "";
            DirectMode = false;
            ConnectedGameReachable = true;
            StatusText = IsPlayerMode ? "玩家模式" : "服务端模式";
            StatusColor = Brush("#475569");
            foreach (var game in RecentGames.Where(g => g.GameId == disconnectedGameId))
                game.IsActive = false;
            OnLog?.Invoke("已断开连接");
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Makes up to three attempts, one second apart. An empty response counts as a failed
        /// attempt just like an exception. Example: two failures and then success returns true
        /// after about two seconds. On success the code is stored in the field, the property and
        /// settings.
        /// </summary>
        private async Task<bool> RegisterShareCodeAsync()
        {
            if (!OnlineFeaturesEnabled) return false;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    var hwid = HardwareIdHelper.GetHardwareId();
                    var res = await _api.RegisterShareCode(hwid);
                    if (res != null && !string.IsNullOrEmpty(res.ShareCode))
                    {
                        _shareCode = res.ShareCode;
                        ShareCode = res.ShareCode;
                        SettingsHelper.Load().ShareCode = res.ShareCode;
                        SettingsHelper.Save();
                        OnLog?.Invoke(res.IsNew ? "已生成永久分享码: " + res.ShareCode : "分享码已绑定: " + res.ShareCode);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke($"分享码注册失败 (尝试 {attempt}/3): {ex.Message}");
                }
                if (attempt < 3)
                    await Task.Delay(TimeSpan.FromSeconds(1));
            }
            return false;
        }

        /// <summary>
        /// A blank result or an error keeps the previous URL.
        /// </summary>
        public async Task FetchToolDownloadUrlAsync()
        {
            try
            {
                var url = await _api.GetToolDownloadUrl();
                if (!string.IsNullOrWhiteSpace(url))
                    ToolDownloadUrl = url;
            }
            catch { }
        }

        /// <summary>
        /// Hidden first, then decided by the "import_tool_users" config value, a comma list
        /// compared case-insensitively: "user1, User2" allows "user2". A missing or blank value
        /// shows the tool to every logged-in user, and an error hides it.
        /// </summary>
        public async Task CheckImportToolAccessAsync()
        {
            CanShowImportTool = false;
            if (!IsLoggedIn || string.IsNullOrWhiteSpace(_username)) return;
            try
            {
                var config = await _api.GetClientConfig();
                if (config != null && config.TryGetValue("import_tool_users", out var allowed) && !string.IsNullOrWhiteSpace(allowed))
                {
                    var users = allowed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    CanShowImportTool = users.Contains(_username, StringComparer.OrdinalIgnoreCase);
                    return;
                }
                CanShowImportTool = true;
            }
            catch
            {
                CanShowImportTool = false;
            }
        }

        /// <summary>
        /// "v1.0.13" becomes "1.0.13" before comparison. The prompt is skipped for the running
        /// version or a version the user chose to skip, and settings are saved after the modal
        /// dialog returns.
        /// </summary>
        public void ShowUpdateDialog(string serverVersion, string downloadUrl)
        {
            var version = serverVersion.Trim().TrimStart('v', 'V');
            if (string.Equals(version, AppVersion, StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(SettingsHelper.Current.SkippedUpdateVersion, version, StringComparison.OrdinalIgnoreCase)) return;
            new UpdatePromptDialog(this, version, downloadUrl).ShowDialog();
            SettingsHelper.Save();
        }

        public Task DownloadAndReplaceAsync(string url) => DownloadAndReplace(url);

        /// <summary>
        /// Shows a borderless progress window built in code, downloads the whole file into memory,
        /// stages it in a temp folder, and hands the install to a batch script that runs after this
        /// process exits. Any failure closes the window and opens the URL with the default handler
        /// instead.
        /// </summary>
        private async Task DownloadAndReplace(string url)
        {
            var progressWin = new Window
            {
                Title = "DORROLIX 更新",
                Width = 400,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = true,
                Topmost = true
            };
            var border = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Brush("#FFFBF5"),
                BorderBrush = Brush("#C8A040"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(20, 16, 20, 16)
            };
            var panel = new System.Windows.Controls.StackPanel();
            var txtStatus = new System.Windows.Controls.TextBlock
            {
                Text = "正在下载最新版本...",
                FontSize = 14,
                Foreground = Brush("#3A3020"),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var bar = new System.Windows.Controls.ProgressBar { Height = 22, IsIndeterminate = true, Minimum = 0, Maximum = 100 };
            var txtPct = new System.Windows.Controls.TextBlock
            {
                Text = "",
                FontSize = 12,
                Foreground = Brush("#A09080"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            panel.Children.Add(txtStatus);
            panel.Children.Add(bar);
            panel.Children.Add(txtPct);
            border.Child = panel;
            progressWin.Content = border;
            progressWin.Show();
            // Awaiting briefly lets the dispatcher render the progress window before the download
            // starts.
            await Task.Delay(100);

            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                // Without a Content-Length the bar stays indeterminate and only the running size
                // is shown.
                var totalBytes = response.Content.Headers.ContentLength ?? -1;
                if (totalBytes > 0)
                {
                    bar.IsIndeterminate = false;
                    bar.Maximum = totalBytes;
                }

                using var stream = await response.Content.ReadAsStreamAsync();
                using var ms = new MemoryStream();
                var buffer = new byte[8192];
                long read = 0;
                int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, count);
                    read += count;
                    if (totalBytes > 0)
                    {
                        bar.Value = read;
                        // Example: 5,242,880 of 20,971,520 bytes gives 25 and the text "25%  (5.0
                        // / 20.0 MB)".
                        var pct = (int)(read * 100 / totalBytes);
                        txtPct.Text = $"{pct}%  ({read / 1024.0 / 1024.0:F1} / {totalBytes / 1024.0 / 1024.0:F1} MB)";
                    }
                    else
                    {
                        txtPct.Text = $"{read / 1024.0 / 1024.0:F1} MB";
                    }
                }

                txtStatus.Text = "正在安装...";
                bar.IsIndeterminate = true;
                txtPct.Text = "";

                // The staging folder name carries the current tick count, so each attempt gets a
                // fresh folder.
                var appDir = Path.GetDirectoryName(Environment.ProcessPath);
                var staging = Path.Combine(Path.GetTempPath(), "dorrolix_update_" + DateTime.Now.Ticks);
                Directory.CreateDirectory(staging);
                // The file name comes from the URL path, with a fixed fallback when the path has
                // none. A .zip is extracted into files\ and deleted; any other file is moved there
                // as it is.
                var urlName = Path.GetFileName(new Uri(url).AbsolutePath);
                if (string.IsNullOrWhiteSpace(urlName))
                    urlName = "DORROLIX.exe";
                var downloaded = Path.Combine(staging, urlName);
                await File.WriteAllBytesAsync(downloaded, ms.ToArray());

                var filesDir = Path.Combine(staging, "files");
                Directory.CreateDirectory(filesDir);
                if (urlName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    ZipFile.ExtractToDirectory(downloaded, filesDir);
                    File.Delete(downloaded);
                }
                else
                {
                    File.Move(downloaded, Path.Combine(filesDir, urlName));
                }

                var batPath = Path.Combine(Path.GetTempPath(), "dorrolix_update.bat");
                // The script waits two seconds while this process shuts down, copies DORROLIX.dll
                // to a .prev backup, mirrors files\ over the app folder with robocopy (/E includes
                // subfolders, /IS overwrites matching files, the rest silence output), restarts
                // the executable, then deletes the staging folder and itself.
                var script = "@echo off\r\ntimeout /t 2 /nobreak >nul\r\n"
                    + $"if exist \"{appDir}\\DORROLIX.dll\" copy /Y \"{appDir}\\DORROLIX.dll\" \"{appDir}\\DORROLIX.dll.prev\" >nul\r\n"
                    + $"robocopy \"{filesDir}\" \"{appDir}\" /E /IS /NFL /NDL /NJH /NJS >nul\r\n"
                    + "cd /d \"" + appDir + "\"\r\nstart \"\" \"" + Path.GetFileName(Environment.ProcessPath) + "\"\r\nrd /s /q \"" + staging + "\"\r\ndel \"" + batPath + "\"\r\n";
                await File.WriteAllTextAsync(batPath, script);
                Process.Start(new ProcessStartInfo(batPath) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
                progressWin.Close();
                // Settings are written synchronously before Shutdown, because the process ends
                // right after this.
                SettingsHelper.SaveNow();
                Application.Current.Shutdown(0);
            }
            catch (Exception)
            {
                progressWin.Close();
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch { }
            }
        }

        /// <summary>
        /// Hosting is refused in direct-IP mode or while already hosting. Otherwise the readiness
        /// of the local server is checked, a share code is ensured and the game is created on the
        /// server, followed by either a direct session or a tunnel session. Every failure path sets
        /// CanHostGame back to true.
        /// </summary>
        private async Task HostGame()
        {
            if (IsDirectMode)
            {
                DarkDialog.ShowWarning("当前为外网IP直连模式：DORROLIX 不参与转发，无需开启联机。\n\n请直接使用「⚙ 设置」维护公告/补丁，并用「⬇ 导出登录器」把登录器发给玩家。");
                return;
            }
            if (IsHosting)
            {
                DarkDialog.ShowWarning("已经在托管中，不能重复创建！");
                return;
            }
            // Hosting from player mode first ends any joined game and switches the view to server
            // mode.
            if (IsPlayerMode)
            {
                DisconnectClient();
                IsPlayerMode = false;
                CommandManager.InvalidateRequerySuggested();
            }

            // The background loop and relay list start without waiting, but one synchronous
            // process check and one awaited port probe run first, so SvAllReady reflects the
            // current state before the decision below.
            _ = StartServerStatusCheckLoop();
            _ = LoadRelayServersAsync();
            CheckGameServerStatus();
            await CheckPortsAsync();

            // Lists every failed check by name. Port labels keep the default numbers
            // 7000/7100/7200 even when GatePorts read other ports for the probe.
            if (!SvAllReady)
            {
                var missing = new List<string>();
                if (!SvLoginGate) missing.Add("LoginGate");
                if (!SvSelGate) missing.Add("SelGate");
                if (!SvRunGate) missing.Add("RunGate");
                if (!SvDBServer) missing.Add("DBServer");
                if (!SvEngine) missing.Add("主引擎 (当前: " + SvEngineName + ")");
                if (!SvPort7000) missing.Add("端口 7000 (LoginGate)");
                if (!SvPort7100) missing.Add("端口 7100 (SelGate)");
                if (!SvPort7200) missing.Add("端口 7200 (RunGate)");
                DarkDialog.ShowWarning("⚠\uFE0F 游戏服务器未完全就绪，无法启动中继服务:\n\n缺失: " + string.Join(", ", missing) + "\n\n请先启动您的传奇/传世游戏服务端，\n确保四个网关、主引擎和三个端口 (7000/7100/7200)\n全部就绪后再试。");
                SetCanHostGame(true);
                return;
            }

            OnLog?.Invoke("游戏服务器检测通过: 网关全部在线, 引擎=" + SvEngineName);
            // From here until a result arrives, hosting is disabled and the status shows that a
            // connection is in progress.
            _isConnecting = true;
            SetCanHostGame(false);
            StatusText = "正在连接服务器...";
            StatusColor = Brush("#F59E0B");

            try
            {
                var hwid = HardwareIdHelper.GetHardwareId();
                // Game creation needs a share code, so one is registered now if none is stored;
                // failure aborts with a dialog.
                if (string.IsNullOrWhiteSpace(_shareCode))
                {
                    StatusText = "正在注册分享码...";
                    if (!await RegisterShareCodeAsync())
                    {
                        SetCanHostGame(true);
                        StatusText = "分享码注册失败";
                        StatusColor = Brush("#EF4444");
                        _isConnecting = false;
                        DarkDialog.ShowInfo("分享码注册失败，请检查服务器地址和网络连接。");
                        return;
                    }
                }

                var (res, error) = await TryCreateGame(hwid);
                if (res != null)
                {
                    // Both ids are set; CurrentGameId can later change when the host joins another
                    // game, while HostingGameId keeps the hosted id for DisconnectClient to
                    // restore.
                    CurrentGameId = res.GameID;
                    HostingGameId = res.GameID;

                    // Direct session: no tunnel is started. Heartbeat, saved name and
                    // announcement, recent list, lobby and cooldown follow as on the tunnel path,
                    // and the public ports are probed in the background after the success dialog.
                    if (!string.IsNullOrWhiteSpace(SettingsHelper.Current.PublicHostIp))
                    {
                        DirectMode = true;
                        IsHosting = true;
                        var hostIp = !string.IsNullOrWhiteSpace(SettingsHelper.Current.PublicHostIp) ? SettingsHelper.Current.PublicHostIp : res.RelayHost;
                        HostPublicIp = hostIp;
                        StatusText = "直连开服 - 分享码: " + res.GameID;
                        StatusColor = Brush("#22C55E");
                        OnLog?.Invoke("[直连] 直连模式开服成功 - 主机IP " + hostIp + "，端口 7000/7100/7200");
                        _ = StartHeartbeatAsync(res.GameID);
                        var directSettings = SettingsHelper.Load();
                        directSettings.LastGameName = GameName;
                        directSettings.LastAnnouncement = Announcement;
                        SettingsHelper.Save();
                        AddRecentGame(res.GameID, GameName, true);
                        _ = RefreshLobby();
                        _ = StartCooldownAsync();
                        _isConnecting = false;
                        SetCanHostGame(false);
                        CommandManager.InvalidateRequerySuggested();
                        DarkDialog.ShowInfo($"直连开服成功！\n\n🔑 分享码: {res.GameID}\n🌐 主机地址: {hostIp}\n\n" + $"玩家用分享码连接即可（需 {hostIp} 的 7000/7100/7200 对外可访问）。");
                        _ = CheckPublicPortsAsync(hostIp);
                        return;
                    }

                    DirectMode = false;
                    HostPublicIp = "";
                    StatusText = "正在启动隧道 - " + res.GameID;
                    StatusColor = Brush("#F59E0B");
                    // Tunnel session: the tunnel is started with the server-issued configuration
                    // and given 10 seconds to report a connection. Success marks hosting and
                    // starts the heartbeat, the saved name and announcement, the recent list and
                    // the cooldown; a timeout stops the tunnel and resets both ids.
                    _lastFrpcConfig = res.FrpcConfig;
                    _lastFrpcGameId = res.GameID;
                    await _tunnel.StartHostAsync(res.FrpcConfig, res.GameID);
                    RefreshFrpcStatus();

                    if (await _tunnel.WaitForFrpcConnectedAsync(10000))
                    {
                        IsHosting = true;
                        StatusText = "运行中 - 分享码: " + res.GameID;
                        StatusColor = Brush("#22C55E");
                        OnLog?.Invoke("[隧道] FRPC 连接确认完成");
                        _ = StartHeartbeatAsync(res.GameID);
                        var relaySettings = SettingsHelper.Load();
                        relaySettings.LastGameName = GameName;
                        relaySettings.LastAnnouncement = Announcement;
                        SettingsHelper.Save();
                        AddRecentGame(res.GameID, GameName, true);
                        _ = RefreshLobby();
                        _ = StartCooldownAsync();
                        DarkDialog.ShowInfo("游戏创建成功！\n\n🔑 您的永久分享码: " + res.GameID + "\n\n把这个分享码发给朋友即可联机！\n（分享码永久不变，下次直接启动即可）");
                    }
                    else
                    {
                        _tunnel.Stop();
                        OnLog?.Invoke("[隧道] ⚠ FRPC 未能连接到 FRPS，请检查中继服务器");
                        StatusText = "隧道连接失败";
                        StatusColor = Brush("#EF4444");
                        IsHosting = false;
                        CurrentGameId = "";
                        HostingGameId = "";
                        SetCanHostGame(true);
                        DarkDialog.ShowWarning("FRP 隧道连接失败！\n\n请检查:\n1. 中继服务器的 frps 是否正常运行\n2. DORROLIX 目录下 data/frpc.exe 是否存在\n3. 中继下拉框选中的服务器是否在线\n\n您可以查看日志面板获取 frpc 的详细错误信息。");
                    }
                    _isConnecting = false;
                    CommandManager.InvalidateRequerySuggested();
                    return;
                }

                // A null response with an error message ends up here, and the server's reason is
                // shown as it is.
                _isConnecting = false;
                SetCanHostGame(true);
                StatusText = "创建失败";
                StatusColor = Brush("#EF4444");
                DarkDialog.ShowInfo("创建失败：" + error);
            }
            catch (Exception ex)
            {
                // An exception at any step resets hosting state and both ids, so a later attempt
                // starts clean.
                _isConnecting = false;
                IsHosting = false;
                CurrentGameId = "";
                HostingGameId = "";
                SetCanHostGame(true);
                StatusText = "创建失败";
                StatusColor = Brush("#EF4444");
                DarkDialog.ShowInfo("创建失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Sends a private three-port game with the current names, relay choice, engine and
        /// filtered patch URL. An unregistered share code gets one re-registration and one retry; a
        /// timeout-like error gets one retry after 3 seconds. Other errors are returned unchanged.
        /// </summary>
        private async Task<(CreateGameResponse? response, string? error)> TryCreateGame(string hwid)
        {
            var req = new CreateGameRequest
            {
                HWID = hwid,
                ShareCode = _shareCode,
                PortCount = 3,
                GameName = GameName,
                ServerName = ServerName,
                Announcement = Announcement,
                IsPublic = false,
                RelayServerID = SelectedRelayServer?.Id,
                PatchUrl = FreshPatchUrl(PatchUrl),
                Engine = EffectiveEngine,
                Direct = !string.IsNullOrWhiteSpace(SettingsHelper.Current.PublicHostIp),
                GameHost = SettingsHelper.Current.PublicHostIp
            };
            var (res, error) = await _api.CreateGameAsync(req);
            if (res != null)
                return (res, null);

            if (error != null && error.Contains("share_code not registered"))
            {
                OnLog?.Invoke("分享码在服务端未找到，正在重新注册...");
                await RegisterShareCodeAsync();
                if (string.IsNullOrWhiteSpace(_shareCode))
                    return (null, "分享码注册失败");
                req.ShareCode = _shareCode;
                return await _api.CreateGameAsync(req);
            }

            if (error != null && IsTransientError(error))
            {
                OnLog?.Invoke("创建超时，正在重试... (" + error + ")");
                await Task.Delay(3000);
                (res, error) = await _api.CreateGameAsync(req);
                if (res != null)
                    return (res, null);
            }
            return (null, error);
        }

        /// <summary>
        /// Keeps a patch URL only when its host matches the host of ServerUrl, compared
        /// case-insensitively. A different host yields an empty string, and a URL that is not
        /// absolute, or a ServerUrl that is not, passes through unchanged.
        /// </summary>
        private string FreshPatchUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var patchUri)
                    && Uri.TryCreate(ServerUrl, UriKind.Absolute, out var serverUri)
                    && !string.Equals(patchUri.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase))
                    return "";
            }
            catch { }
            return url;
        }

        /// <summary>
        /// Matches by substring without regard to case, so any message mentioning cancel or timeout
        /// counts as transient.
        /// </summary>
        private static bool IsTransientError(string error)
        {
            return error.Contains("canceled", StringComparison.OrdinalIgnoreCase)
                || error.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                || error.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || error.Contains("operation was canceled", StringComparison.OrdinalIgnoreCase);
        }

        bool IHostRuntime.IsHosting => IsHosting;

        /// <summary>
        /// External callers stop hosting without the confirmation dialog, and any error is
        /// swallowed.
        /// </summary>
        async Task IHostRuntime.StopHostAsync()
        {
            try { await StopGameCore(false); } catch { }
        }

        private async Task StopGame()
        {
            await StopGameCore(true);
        }

        /// <summary>
        /// With no current id only the hosting flag is cleared. Otherwise the heartbeat stops
        /// first, so no heartbeat reports the game alive afterwards; then local state and the
        /// tunnel are reset, and the server close runs on the thread pool. The status shows whether
        /// the server accepted the close.
        /// </summary>
        private async Task StopGameCore(bool confirm)
        {
            if (string.IsNullOrEmpty(CurrentGameId))
            {
                if (IsHosting) IsHosting = false;
                return;
            }
            if (confirm && !DarkDialog.ShowConfirm("停止游戏将断开所有在线玩家，确定要停止吗？", "停止游戏"))
                return;

            StopHeartbeat();
            var stoppedGameId = CurrentGameId;
            IsHosting = false;
            DirectMode = false;
            HostPublicIp = "";
            CooldownSeconds = 0;
            _gameNameDetected = false;
            SetCanHostGame(true);
            CurrentGameId = "";
            StatusText = "正在停止...";
            StatusColor = Brush("#F59E0B");
            _tunnel.Stop();
            RefreshFrpcStatus();

            foreach (var game in RecentGames.Where(g => g.GameId == stoppedGameId))
                game.IsActive = false;

            var hwid = HardwareIdHelper.GetHardwareId();
            var closed = await Task.Run(() => _api.CloseGame(stoppedGameId, hwid));
            StatusText = closed ? "已停止" : "已停止（服务器关闭失败）";
            StatusColor = Brush(closed ? "#475569" : "#EF4444");
            if (!closed)
                OnLog?.Invoke("关闭服务器失败：" + stoppedGameId);

            // The stopped game is removed from the lobby locally, because the refresh that follows
            // may be dropped by the 3-second throttle.
            var listed = PublicGames.FirstOrDefault(g => g.GameID == stoppedGameId);
            if (listed != null)
                PublicGames.Remove(listed);
            _ = RefreshLobby();
        }

        /// <summary>
        /// Acts as a toggle: with a share-code connection it disconnects, otherwise it drops any
        /// lobby connection and joins the typed id as a share-code connection.
        /// </summary>
        private async Task ConnectToGame()
        {
            if (IsShareCodeConnected)
            {
                DisconnectClient();
            }
            else if (!string.IsNullOrWhiteSpace(ManualGameID))
            {
                if (IsConnected)
                    DisconnectClient();
                _connectedViaShareCode = true;
                await ConnectToGameById(ManualGameID);
            }
        }

        /// <summary>
        /// Rejoining the current game does nothing. Switching away from a running game asks first
        /// and kills the launcher. In server mode, joining your own hosted game keeps hosting and
        /// only switches the view; any other game stops hosting first, and a declined stop leaves
        /// IsHosting true so the join is abandoned.
        /// </summary>
        public async Task ConnectToGameById(string gameId)
        {
            if (IsConnected && CurrentGameId == gameId) return;

            if (IsConnected)
            {
                if ((_launcherProcess != null && !_launcherProcess.HasExited) || _tunnel.IsRunning)
                {
                    if (!DarkDialog.ShowConfirm("当前游戏正在运行中，切换连接将导致当前游戏掉线。\n是否强制断开当前连接并切换到其他游戏？"))
                        return;
                    if (_launcherProcess != null && !_launcherProcess.HasExited)
                    {
                        try { _launcherProcess.Kill(); } catch { }
                        _launcherProcess = null;
                    }
                }
                DisconnectClient();
            }

            if (!IsPlayerMode)
            {
                if (IsHosting && CurrentGameId == gameId)
                {
                    IsPlayerMode = true;
                    CommandManager.InvalidateRequerySuggested();
                }
                else if (IsHosting)
                {
                    await StopGame();
                    if (IsHosting) return;
                    IsPlayerMode = true;
                    CommandManager.InvalidateRequerySuggested();
                }
                else
                {
                    _tunnel.Stop();
                    CurrentGameId = "";
                    SetCanHostGame(true);
                    IsPlayerMode = true;
                    CommandManager.InvalidateRequerySuggested();
                }
            }

            EnsurePlayerGameFolder();

            try
            {
                var hwid = HardwareIdHelper.GetHardwareId();
                // The "client" role and hardware id are sent with the request. Known error texts
                // become short messages, and a game that cannot be joined is also removed from the
                // local lobby list.
                var (info, error) = await _api.GetGameConnectInfoWithError(gameId, "client", hwid);
                if (info == null)
                {
                    string message;
                    if (error?.Contains("game not found") == true)
                        message = "该分享码不存在";
                    else if (error?.Contains("game closed") == true)
                        message = "该游戏已离线";
                    else
                        message = error ?? "无法连接到服务器";
                    DarkDialog.ShowWarning(message);
                    var stale = PublicGames.FirstOrDefault(g => g.GameID == gameId);
                    if (stale != null)
                        PublicGames.Remove(stale);
                    return;
                }

                // Connection state and labels are set before the tunnel starts. The status label
                // prefers the server name, then the game name, then the id.
                CurrentGameId = gameId;
                IsConnected = true;
                _connectedAt = DateTime.UtcNow;
                ConnectedServerName = !string.IsNullOrWhiteSpace(info.ServerName) ? info.ServerName : "";
                ConnectedGameName = string.IsNullOrWhiteSpace(info.GameName)
                    ? (PublicGames.FirstOrDefault(g => g.GameID == gameId)?.GameName ?? gameId)
                    : info.GameName;
                ConnectedAnnouncement = info.Announcement ?? "";
                ConnectedPatchUrl = info.PatchUrl ?? "";
                ConnectedEngine = info.Engine ?? "";
                // A known engine is stored as the login engine in settings.
                if (!string.IsNullOrWhiteSpace(ConnectedEngine))
                    SettingsHelper.Current.GameLoginEngine = ConnectedEngine;

                var label = !string.IsNullOrWhiteSpace(ConnectedServerName) ? ConnectedServerName
                    : !string.IsNullOrWhiteSpace(ConnectedGameName) ? ConnectedGameName : gameId;
                StatusText = "已连接 - " + label;
                StatusColor = Brush("#4ade80");

                var listed = PublicGames.FirstOrDefault(g => g.GameID == gameId);
                if (listed != null)
                {
                    ConnectedLatency = $"{listed.LatencyMs}ms";
                    ConnectedGameReachable = listed.GameReachable;
                }

                AddRecentGame(gameId, ConnectedGameName, true);

                // Joining your own hosted game needs no client tunnel, since the gates are local.
                // Otherwise each relay port is looked up by local port 7000/7100/7200; First
                // throws when one is absent, and the catch below shows the error.
                if (IsHosting && HostingGameId == gameId)
                {
                    _localGamePorts = (7000, 7100, 7200);
                    OnLog?.Invoke("[隧道] 本地直连模式: 127.0.0.1:7000/7100/7200");
                }
                else
                {
                    var loginPort = info.RelayPorts.First(p => p.LocalPort == 7000).RemotePort;
                    var selPort = info.RelayPorts.First(p => p.LocalPort == 7100).RemotePort;
                    var runPort = info.RelayPorts.First(p => p.LocalPort == 7200).RemotePort;
                    _localGamePorts = (7000, 7100, 7200);
                    // Not awaited; the client listeners start in the background with no
                    // cancellation token.
                    _tunnel.StartClientAsync(info.RelayHost, loginPort, selPort, runPort, CancellationToken.None);
                }
                OnLog?.Invoke("已连接到游戏: " + gameId);
            }
            catch (Exception ex)
            {
                DarkDialog.ShowInfo("连接失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Sends one heartbeat at once and then one every 30 seconds until the token is cancelled.
        /// Cancellation or disposal ends the loop, while any other error is logged and the loop
        /// continues.
        /// </summary>
        private async Task StartHeartbeatAsync(string gameId)
        {
            if (!OnlineFeaturesEnabled) return;
            _heartbeatCts = new CancellationTokenSource();
            var ct = _heartbeatCts.Token;
            try { await DoHeartbeat(gameId, ct); } catch { }
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), ct);
                    if (ct.IsCancellationRequested) break;
                    await DoHeartbeat(gameId, ct);
                }
                catch (TaskCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    OnLog?.Invoke("[心跳] 发送失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reachability comes from cached readiness, not a live probe, and a status report is sent
        /// only when it differs from the last one sent.
        /// </summary>
        private async Task DoHeartbeat(string gameId, CancellationToken ct)
        {
            await _api.Heartbeat(gameId);
            var reachable = await IsGameServerReachable(_gamePort, ct);
            if (_lastReportedReachable != reachable)
            {
                _lastReportedReachable = reachable;
                await _api.ReportGameStatus(gameId, reachable);
            }
        }

        /// <summary>
        /// Cancel and Dispose are both null-safe, so calling this with no session running is
        /// harmless.
        /// </summary>
        private void StopHeartbeat()
        {
            _heartbeatCts?.Cancel();
            _heartbeatCts?.Dispose();
            _heartbeatCts = null;
        }

        /// <summary>
        /// Resolves the client folder, removes popup.dat, chooses the updated launcher file if
        /// present, and stops if game.ini or the launcher is missing. Then engine-specific
        /// preparation, the optional relay, the ini rewrite and the launch follow in that order.
        /// </summary>
        public async Task LaunchGame()
        {
            var gameRoot = ClientPathResolver.Resolve(CurrentGameFolder) ?? CurrentGameFolder;
            if (string.IsNullOrWhiteSpace(gameRoot))
            {
                DarkDialog.ShowWarning("请先设置游戏目录！");
                return;
            }

            var dataDir = Path.Combine(gameRoot, "Data");
            var popupPath = Path.Combine(dataDir, "popup.dat");
            if (File.Exists(popupPath))
            {
                try
                {
                    File.Delete(popupPath);
                    OnLog?.Invoke("已删除 popup.dat");
                }
                catch { }
            }

            var iniPath = Path.Combine(dataDir, "game.ini");
            var launcherPath = Path.Combine(dataDir, "woool.dat.update");
            if (!File.Exists(launcherPath))
                launcherPath = Path.Combine(dataDir, "woool.dat");

            if (!File.Exists(iniPath))
            {
                DarkDialog.ShowWarning("未找到游戏配置文件：" + iniPath + "\n请确认游戏目录设置正确。");
                return;
            }
            if (!File.Exists(launcherPath))
            {
                DarkDialog.ShowWarning("未找到登录器（woool.dat.update 或 woool.dat）：" + dataDir + "\n请确认游戏目录设置正确。");
                return;
            }

            try
            {
                var gameName = !string.IsNullOrWhiteSpace(ConnectedGameName) ? ConnectedGameName : "传奇世界";
                int serverPort = 7000;

                // AFT engines first have leftover launchers from other folders closed; other
                // engines instead have the hook widget DLL moved aside.
                if (AftEngineInfo.IsAft(EffectiveEngine))
                {
                    var killed = AftLauncherGuard.KillForeignLaunchers(gameRoot, OnLog);
                    if (killed.Count > 0)
                        OnLog?.Invoke("[安全] 已关闭 " + killed.Count + " 个残留登录器进程");
                }
                else
                {
                    AftClientAssets.ParkHookWidgetDll(gameRoot, OnLog);
                }

                try
                {
                    // Non-AFT engines return 0, so the port stays 7000. AFT engines return the
                    // relay's listening port, which then goes into game.ini. A failure to start
                    // the relay aborts the launch.
                    var relayPort = await StartAftRelayAsync(null, gameRoot);
                    if (relayPort > 0)
                        serverPort = relayPort;
                }
                catch (Exception relayEx)
                {
                    DarkDialog.ShowWarning("AFT3 中转启动失败: " + relayEx.Message);
                    return;
                }

                var portText = serverPort.ToString();
                var (lines, encoding) = ReadGameIni(iniPath);
                var changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].Trim();
                    if (line.StartsWith("ServerIP=", StringComparison.OrdinalIgnoreCase))
                    {
                        if (line.Substring("ServerIP=".Length) != "127.0.0.1")
                        {
                            lines[i] = "ServerIP=127.0.0.1";
                            changed = true;
                        }
                    }
                    else if (line.StartsWith("ServerPort=", StringComparison.OrdinalIgnoreCase))
                    {
                        if (line.Substring("ServerPort=".Length) != portText)
                        {
                            lines[i] = "ServerPort=" + portText;
                            changed = true;
                        }
                    }
                    else if (line.StartsWith("GroupNick0=", StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = "GroupNick0=" + gameName;
                        changed = true;
                    }
                    else if (line.StartsWith("Group0=", StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = "Group0=" + gameName;
                        changed = true;
                    }
                }
                if (changed)
                {
                    File.WriteAllLines(iniPath, lines, encoding);
                    OnLog?.Invoke("已更新 game.ini: ServerIP=127.0.0.1, ServerPort=" + portText + ", GameName=" + gameName);
                    await Task.Delay(50);
                }

                _gameLaunchTime = DateTime.UtcNow;
                var startInfo = new ProcessStartInfo { FileName = launcherPath, WorkingDirectory = dataDir, UseShellExecute = false };
                // If the launcher does not start, or exits within 3 seconds, the relay is torn
                // down and an error is shown before the session is treated as running.
                _launcherProcess = Process.Start(startInfo);
                if (_launcherProcess == null)
                {
                    await StopAftRelayAsync();
                    DarkDialog.ShowInfo("启动登录器失败");
                    return;
                }

                await Task.Delay(3000);
                if (_launcherProcess == null || _launcherProcess.HasExited)
                {
                    _launcherProcess = null;
                    await StopAftRelayAsync();
                    DarkDialog.ShowWarning("游戏启动失败，登录器已闪退。\n请检查游戏配置后重试，或手动运行登录器排查问题。");
                    return;
                }

                StatusText = "游戏中 - " + gameName;
                StatusColor = Brush("#4ade80");
                OnLog?.Invoke("启动游戏: " + launcherPath);
                HideToTrayRequested?.Invoke();

                // Kills processes named "popup" every 2 seconds for as long as the field holds a
                // live launcher, so the loop also ends when DisconnectClient clears the field.
                _ = Task.Run(async () =>
                {
                    while (_launcherProcess != null && !_launcherProcess.HasExited)
                    {
                        try
                        {
                            foreach (var popup in Process.GetProcessesByName("popup"))
                            {
                                try { popup.Kill(); popup.WaitForExit(500); } catch { }
                            }
                        }
                        catch { }
                        await Task.Delay(2000);
                    }
                });

                // Captures this launcher, so the exit watcher waits on it even if the field is
                // replaced. On exit it kills remaining popups, disposes the relay with a
                // one-second limit, and brings the window back from the tray.
                var proc = _launcherProcess;
                _ = Task.Run(() =>
                {
                    try { proc?.WaitForExit(); } catch { }
                    try
                    {
                        foreach (var popup in Process.GetProcessesByName("popup"))
                        {
                            try { popup.Kill(); popup.WaitForExit(500); } catch { }
                        }
                    }
                    catch { }
                    try
                    {
                        var relay = _aftRelay;
                        if (relay != null)
                            relay.DisposeAsync().AsTask().Wait(1000);
                    }
                    catch { }
                    _aftRelay = null;
                    Application.Current.Dispatcher.Invoke(new Action(() => ShowFromTrayRequested?.Invoke()));
                });
            }
            catch (Exception ex)
            {
                await StopAftRelayAsync();
                DarkDialog.ShowInfo("启动失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Always releases the shared memory; the relay is disposed only if one exists, and
        /// disposal errors are ignored.
        /// </summary>
        private async Task StopAftRelayAsync()
        {
            _aftSharedMemory?.Dispose();
            _aftSharedMemory = null;
            if (_aftRelay == null) return;
            try { await _aftRelay.DisposeAsync(); } catch { }
            _aftRelay = null;
        }

        /// <summary>
        /// Returns 0 unless the given engine, or EffectiveEngine when none is given, is an AFT
        /// engine. Any previous relay is stopped first; if Start fails, the new relay and shared
        /// memory are released and the exception is rethrown to the caller.
        /// </summary>
        public async Task<int> StartAftRelayAsync(string? engine = null, string? clientRoot = null, int upstreamPort = 7000)
        {
            if (!AftEngineInfo.IsAft(string.IsNullOrWhiteSpace(engine) ? EffectiveEngine : engine))
                return 0;
            await StopAftRelayAsync();
            AftClientAssets.EnsureWidgetDll(clientRoot, m => OnLog?.Invoke(m));
            var relay = new AftRelayServer("127.0.0.1", upstreamPort, 0, "678678678", m => OnLog?.Invoke(m));
            try
            {
                relay.Start();
                _aftRelay = relay;
                _aftSharedMemory = AftSharedMemory.Publish("678678678", Process.GetCurrentProcess().MainModule?.FileName, 18236, 1.999);
                OnLog?.Invoke("[AFT3] 中转已启动，共享内存/兼容 Hook 已就绪");
                return relay.ListenPort;
            }
            catch
            {
                try { await relay.DisposeAsync(); } catch { }
                _aftRelay = null;
                _aftSharedMemory?.Dispose();
                _aftSharedMemory = null;
                throw;
            }
        }

        public Task StopAftRelayPublicAsync() => StopAftRelayAsync();

        /// <summary>
        /// Takes the first engine process with a window title and returns the text before the first
        /// dash, em dash or space, e.g. "Abc-Server" gives "Abc". A title that starts with a
        /// separator is returned whole, trimmed.
        /// </summary>
        private static string DetectGameNameFromEngine()
        {
            foreach (var name in new[] { "M2Server", "GameServer", "U2Server", "PiaoyiServer", "RainbowServer", "XingHeServer" })
            {
                try
                {
                    foreach (var proc in Process.GetProcessesByName(name))
                    {
                        var title = proc.MainWindowTitle;
                        if (!string.IsNullOrWhiteSpace(title))
                        {
                            var cut = title.IndexOfAny(new[] { '-', '—', ' ' });
                            return cut > 0 ? title.Substring(0, cut).Trim() : title.Trim();
                        }
                    }
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// The list is replaced only after the request succeeds; a failure leaves the previous
        /// orders and count as they were.
        /// </summary>
        internal async Task LoadMyOrders()
        {
            try
            {
                var orders = await _api.GetMyOrders();
                Orders.Clear();
                foreach (var order in orders)
                    Orders.Add(order);
                OnPropertyChanged(nameof(OrderCount));
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as LoadMyOrders: the ledger is replaced only after a successful request,
        /// and its count is raised.
        /// </summary>
        internal async Task LoadStoneLedger()
        {
            try
            {
                var entries = await _api.GetStoneLedger();
                StoneLedger.Clear();
                foreach (var entry in entries)
                    StoneLedger.Add(entry);
                OnPropertyChanged(nameof(StoneLedgerCount));
            }
            catch { }
        }

        /// <summary>
        /// A failed login maps "invalid credentials" to a hint to register. Success sets the
        /// session, saves the token and starts refreshes without waiting. While hosting, the game
        /// is re-created with the same share code so it is bound to the new account; that result is
        /// not checked.
        /// </summary>
        private async Task Login()
        {
            try
            {
                var (res, error) = await _api.LoginWithError(LoginUsername, LoginPassword);
                if (res == null)
                {
                    var reason = error == "invalid credentials"
                        ? "用户名或密码错误（如未注册请先点击注册按钮）"
                        : error ?? "登录失败";
                    DarkDialog.ShowWarning("登录失败：" + reason);
                    return;
                }

                IsLoggedIn = true;
                Username = res.Username;
                PermanentGameId = !string.IsNullOrWhiteSpace(res.PermanentGameID) ? res.PermanentGameID : "";
                _vipExpiresAt = res.VipExpiresAt;
                _api.SetToken(res.Token);
                SpiritStones = 0;
                StoneLedger.Clear();
                Orders.Clear();
                _lastAccountRefresh = DateTime.MinValue;

                var settings = SettingsHelper.Load();
                settings.AuthToken = res.Token;
                settings.LastUsername = res.Username;
                SettingsHelper.Save();

                OnLog?.Invoke("已登录: " + Username);
                _ = RefreshAccountInfo();
                _ = RefreshLobby();
                _ = CheckImportToolAccessAsync();

                if (IsHosting && !string.IsNullOrWhiteSpace(CurrentGameId))
                {
                    OnLog?.Invoke("正在绑定游戏所有权...");
                    var hwid = HardwareIdHelper.GetHardwareId();
                    await TryCreateGame(hwid);
                }
            }
            catch (Exception ex)
            {
                DarkDialog.ShowInfo("登录失败：" + ex.Message);
            }
        }

        /// <summary>
        /// silent suppresses routine logs for the 30-second timer. "session_replaced" logs out on
        /// the UI thread with a dialog, an expired token logs out quietly, and other failures
        /// change nothing. Profile JSON fills only registration fields that are non-blank.
        /// </summary>
        internal async Task RefreshAccountInfo(bool silent = false)
        {
            try
            {
                if (!silent)
                    OnLog?.Invoke("[账户] 正在加载账户信息...");

                var (info, success, error) = await _api.GetPlayerInfoWithError();
                if (!success || info == null)
                {
                    if (!silent)
                        OnLog?.Invoke($"[账户] API 返回空: Success={success}, Error='{error}'");

                    if (error == "session_replaced")
                    {
                        OnLog?.Invoke("[账户] 账号已在其他设备登录，本机已退出");
                        Application.Current?.Dispatcher.InvokeAsync(() =>
                        {
                            Logout();
                            DarkDialog.ShowWarning("该账号已在其他设备登录，本机已自动退出。\n\n如需继续使用，请重新登录（会让那台设备下线）。", "账号已在其他设备登录");
                        });
                        return;
                    }
                    if (error == "player authentication required")
                    {
                        OnLog?.Invoke("[账户] Token 已过期，请重新登录");
                        Application.Current?.Dispatcher.InvokeAsync(() => Logout());
                    }
                    return;
                }

                PermanentGameId = !string.IsNullOrWhiteSpace(info.PermanentGameID) ? info.PermanentGameID : "";
                _vipExpiresAt = !string.IsNullOrWhiteSpace(info.VipExpiresAt) ? info.VipExpiresAt : "";
                _vipRechargeUrl = info.VipRechargeUrl ?? "";
                SpiritStones = info.SpiritStones;

                if (!string.IsNullOrWhiteSpace(info.Profile))
                {
                    try
                    {
                        var profile = JsonSerializer.Deserialize<ProfileData>(info.Profile);
                        if (profile != null)
                        {
                            if (!string.IsNullOrWhiteSpace(profile.RegRealName)) RegRealName = profile.RegRealName;
                            if (!string.IsNullOrWhiteSpace(profile.RegQuestion1)) RegQuestion1 = profile.RegQuestion1;
                            if (!string.IsNullOrWhiteSpace(profile.RegAnswer1)) RegAnswer1 = profile.RegAnswer1;
                            if (!string.IsNullOrWhiteSpace(profile.RegQuestion2)) RegQuestion2 = profile.RegQuestion2;
                            if (!string.IsNullOrWhiteSpace(profile.RegAnswer2)) RegAnswer2 = profile.RegAnswer2;
                            if (!string.IsNullOrWhiteSpace(profile.RegBirthDate)) RegBirthDate = profile.RegBirthDate;
                        }
                    }
                    catch { }
                }

                AccountCreatedAt = info.CreatedAt.ToString("yyyy-MM-dd HH:mm");
                AccountLastLoginAt = info.LastLoginAt?.ToString("yyyy-MM-dd HH:mm") ?? "首次登录";
                AccountTotalGamesHosted = info.TotalGamesHosted;
                AccountTotalTraffic = FormatBytes(info.TotalTrafficBytes);

                // A missing share code is registered here, so the account panel always gets a code
                // whenever registration succeeds.
                if (string.IsNullOrWhiteSpace(_shareCode))
                    await RegisterShareCodeAsync();

                AccountShareCode = _shareCode;
                ShareCode = _shareCode;
                if (!silent)
                    OnLog?.Invoke($"[账户] 信息已更新: 分享码={_shareCode}, 架设次数={info.TotalGamesHosted}, 流量={FormatBytes(info.TotalTrafficBytes)}");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke("[账户] 加载失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses binary units. Example: 1536 gives "1.5 KB", and 1,073,741,824 gives "1.00 GB" with
        /// two decimals for gigabytes.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1073741824) return $"{bytes / 1048576.0:F1} MB";
            return $"{bytes / 1073741824.0:F2} GB";
        }

        /// <summary>
        /// Checks, in order, for a username, a password and a matching confirmation before calling
        /// the server. Success follows the same session set-up as Login, including re-binding a
        /// hosted game.
        /// </summary>
        private async Task Register()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(LoginUsername))
                {
                    DarkDialog.ShowWarning("请输入用户名");
                    return;
                }
                if (string.IsNullOrWhiteSpace(LoginPassword))
                {
                    DarkDialog.ShowWarning("请输入密码");
                    return;
                }
                if (LoginPassword != LoginPasswordConfirm)
                {
                    DarkDialog.ShowWarning("两次输入的密码不一致");
                    return;
                }

                var res = await _api.Register(LoginUsername, LoginPassword, null);
                if (res == null)
                {
                    DarkDialog.ShowWarning("注册失败");
                    return;
                }

                IsLoggedIn = true;
                Username = res.Username;
                PermanentGameId = res.PermanentGameID;
                _api.SetToken(res.Token);
                SpiritStones = 0;
                StoneLedger.Clear();
                Orders.Clear();

                var settings = SettingsHelper.Load();
                settings.AuthToken = res.Token;
                settings.LastUsername = res.Username;
                SettingsHelper.Save();

                OnLog?.Invoke("注册成功！欢迎 " + Username);
                _ = RefreshAccountInfo();
                _ = RefreshLobby();
                _ = CheckImportToolAccessAsync();

                if (IsHosting && !string.IsNullOrWhiteSpace(CurrentGameId))
                {
                    OnLog?.Invoke("正在绑定游戏所有权...");
                    var hwid = HardwareIdHelper.GetHardwareId();
                    await TryCreateGame(hwid);
                }
            }
            catch (Exception ex)
            {
                DarkDialog.ShowInfo("注册失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Posts directly with a new HttpClient and a 10-second limit instead of going through
        /// ApiService, so no token header is attached. Non-success responses show the server's
        /// parsed error message.
        /// </summary>
        private async Task ForgotPassword()
        {
            var account = LoginUsername;
            if (string.IsNullOrWhiteSpace(account))
            {
                DarkDialog.ShowWarning("请输入用户名或注册邮箱");
                return;
            }
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var response = await http.PostAsJsonAsync(_api.BaseUrl + "/api/v1/player/forgot-password", new { username = account });
                if (response.IsSuccessStatusCode)
                {
                    DarkDialog.ShowInfo("密码重置链接已发送到您的注册邮箱，请查收邮件后按提示操作。\n\n如未收到邮件，请检查垃圾邮件箱。");
                    AccountViewMode = "login";
                    return;
                }
                var reason = ApiService.ParseErrorMessage(await response.Content.ReadAsStringAsync()) ?? "服务器返回错误";
                DarkDialog.ShowWarning("找回密码失败：" + reason);
            }
            catch (Exception ex)
            {
                DarkDialog.ShowWarning("找回密码失败：" + ex.Message + "\n\n请联系管理员处理。");
            }
        }

        /// <summary>
        /// Clears every account field, the collections, the token in memory and in settings, and
        /// resets the refresh timer. Hosting and joined games are left running.
        /// </summary>
        private void Logout()
        {
            IsLoggedIn = false;
            Username = "";
            PermanentGameId = "";
            AccountCreatedAt = "";
            AccountLastLoginAt = "";
            AccountTotalGamesHosted = 0;
            AccountTotalTraffic = "";
            AccountShareCode = "";
            CanShowImportTool = false;
            SpiritStones = 0;
            _vipExpiresAt = "";
            _vipRechargeUrl = "";
            StoneLedger.Clear();
            Orders.Clear();
            _lastAccountRefresh = DateTime.MinValue;
            var settings = SettingsHelper.Load();
            settings.AuthToken = "";
            settings.LastVipExpiresAt = "";
            settings.LastPermanentGameId = "";
            SettingsHelper.Save();
            _api.SetToken(null);
            OnLog?.Invoke("已登出");
        }

        /// <summary>
        /// Copies every editable field into settings. The cached permanent id and VIP expiry are
        /// always blanked, and recent accounts are written as three parallel lists in the same
        /// order.
        /// </summary>
        public void SaveSettings()
        {
            var settings = SettingsHelper.Load();
            settings.RelayServerUrl = ServerUrl;
            settings.GameFolderPath = GameFolderPath;
            settings.PlayerGameFolderPath = PlayerGameFolderPath;
            settings.PlayerGameFolder28 = PlayerGameFolder28;
            settings.PlayerGameFolder199 = PlayerGameFolder199;
            settings.PlayerGameFolder18 = PlayerGameFolder18;
            settings.DeployDrive = DeployDrive;
            settings.AutoLoginEnabled = AutoLoginEnabled;
            settings.GameLoginAccount = GameLoginAccount;
            settings.GameLoginPassword = GameLoginPassword;
            settings.RegQuestion1 = RegQuestion1;
            settings.RegAnswer1 = RegAnswer1;
            settings.RegQuestion2 = RegQuestion2;
            settings.RegAnswer2 = RegAnswer2;
            settings.RegRealName = RegRealName;
            settings.RegBirthDate = RegBirthDate;
            settings.CloseAction = CloseAction;
            settings.ThemeIndex = ThemeIndex;
            settings.LastGameName = GameName;
            settings.LastAnnouncement = Announcement;
            settings.SelectedRelayServerId = _selectedRelayServerId;
            settings.LastPermanentGameId = "";
            settings.LastVipExpiresAt = "";
            settings.RecentAccounts = RecentAccounts.Select(r => r.Account).ToList();
            settings.RecentAccountPasswords = RecentAccounts.Select(r => r.Password).ToList();
            settings.RecentAccountServerNames = RecentAccounts.Select(r => r.ServerName).ToList();
            SettingsHelper.Save();
        }

        public int OrderCount => Orders.Count;
        public int StoneLedgerCount => StoneLedger.Count;

        /// <summary>
        /// Only accounts whose server name exactly matches the joined server are shown; with no
        /// joined server the list stays empty.
        /// </summary>
        private void RefreshFilteredAccounts()
        {
            FilteredAccounts.Clear();
            var serverName = ConnectedServerName;
            if (string.IsNullOrEmpty(serverName)) return;
            foreach (var entry in RecentAccounts)
            {
                if (entry.ServerName == serverName)
                    FilteredAccounts.Add(entry);
            }
        }

        /// <summary>
        /// Entries are keyed by account and server name. An existing entry only has its password
        /// updated in place without moving; a new entry goes to the front, and the 51st entry is
        /// dropped, so the list holds at most 50.
        /// </summary>
        public void AddRecentAccount(string account, string password, string serverName)
        {
            var existing = RecentAccounts.FirstOrDefault(r => r.Account == account && r.ServerName == serverName);
            if (existing != null)
                existing.Password = password;
            else
                RecentAccounts.Insert(0, new RecentAccountEntry { Account = account, Password = password, ServerName = serverName });
            if (RecentAccounts.Count > 50)
                RecentAccounts.RemoveAt(RecentAccounts.Count - 1);
            SaveSettings();
            RefreshFilteredAccounts();
        }

        public void RemoveRecentAccount(RecentAccountEntry entry)
        {
            RecentAccounts.Remove(entry);
            SaveSettings();
            RefreshFilteredAccounts();
        }

        /// <summary>
        /// The chosen account becomes the game login and is saved before the launcher starts.
        /// </summary>
        public async Task QuickLogin(RecentAccountEntry entry)
        {
            GameLoginAccount = entry.Account;
            GameLoginPassword = entry.Password;
            SaveSettings();
            await LaunchGame();
        }

        /// <summary>
        /// Entry point for other windows. Errors come back as a tuple instead of a dialog, and
        /// success runs the full set-up in OnLoginSuccess before returning.
        /// </summary>
        public async Task<(LoginResponse?, string?)> LoginUser(string username, string password)
        {
            try
            {
                var (res, error) = await _api.LoginWithError(username, password);
                if (res != null)
                    await OnLoginSuccess(res);
                return (res, error);
            }
            catch (Exception ex)
            {
                return (null, ex.Message);
            }
        }

        /// <summary>
        /// Unlike Login, every refresh here is awaited in order before LoggedIn fires, so listeners
        /// see loaded account data, lobby, relays and orders.
        /// </summary>
        private async Task OnLoginSuccess(LoginResponse res)
        {
            IsLoggedIn = true;
            Username = res.Username;
            PermanentGameId = res.PermanentGameID;
            _vipExpiresAt = res.VipExpiresAt;
            var settings = SettingsHelper.Load();
            settings.AuthToken = res.Token;
            settings.LastUsername = res.Username;
            settings.LastPermanentGameId = "";
            settings.LastVipExpiresAt = "";
            SettingsHelper.Save();
            _api.SetToken(res.Token);
            SpiritStones = 0;
            StoneLedger.Clear();
            Orders.Clear();
            _lastAccountRefresh = DateTime.MinValue;
            await RefreshAccountInfo();
            await RefreshLobby();
            await LoadRelayServersAsync();
            await LoadMyOrders();
            _ = CheckImportToolAccessAsync();
            await LoadMyOrders();
            LoggedIn?.Invoke();
        }

        /// <summary>
        /// A null response from the server is returned as (null, null), so callers get no error
        /// text in that case.
        /// </summary>
        public async Task<(LoginResponse?, string?)> RegisterUser(string username, string password, string realName, string q1, string a1, string q2, string a2, string birth)
        {
            try
            {
                var res = await _api.Register(username, password, null, realName, q1, a1, q2, a2, birth);
                if (res != null)
                    await OnLoginSuccess(res);
                return (res, null);
            }
            catch (Exception ex)
            {
                return (null, ex.Message);
            }
        }

        public async Task<(bool, string?)> ChangePlayerPassword(string oldPassword, string newPassword)
        {
            try
            {
                var (ok, error) = await _api.ChangePlayerPassword(oldPassword, newPassword);
                return (ok, error);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// The current game id takes precedence; the stored share code is used when no game is
        /// active.
        /// </summary>
        private Task CopyShareCode()
        {
            var code = !string.IsNullOrWhiteSpace(CurrentGameId) ? CurrentGameId : _shareCode;
            CopyToClipboard("分享码: " + code, "分享码");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The copied text adds the download URL on a second line when one is known.
        /// </summary>
        private Task CopyAccountShareCode()
        {
            var text = "分享码: " + AccountShareCode;
            if (!string.IsNullOrWhiteSpace(_toolDownloadUrl))
                text = text + "\n下载地址: " + _toolDownloadUrl;
            CopyToClipboard(text, "分享码");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Marshals itself to the UI thread when needed. The clipboard call is retried up to 5
        /// times with 60 ms sleeps, which can block the UI thread for about 300 ms; after that a
        /// failure is logged.
        /// </summary>
        private void CopyToClipboard(string text, string what)
        {
            var app = Application.Current;
            if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(() => CopyToClipboard(text, what)));
                return;
            }
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(text, true);
                    OnLog?.Invoke("已复制" + what + "到剪贴板");
                    return;
                }
                catch
                {
                    Thread.Sleep(60);
                }
            }
            OnLog?.Invoke("⚠ 复制" + what + "失败，请手动选择文字复制");
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action<string>? OnLog;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// No network call is made: reachability is the last readiness result combined with the
        /// tunnel state, or with direct hosting.
        /// </summary>
        private Task<bool> IsGameServerReachable(int port, CancellationToken ct)
        {
            return Task.FromResult(SvAllReady && (_frpcConnected || DirectMode && IsHosting));
        }

        public bool SvLoginGate { get => _svLoginGate; set { _svLoginGate = value; OnPropertyChanged(); } }
        public bool SvSelGate { get => _svSelGate; set { _svSelGate = value; OnPropertyChanged(); } }
        public bool SvRunGate { get => _svRunGate; set { _svRunGate = value; OnPropertyChanged(); } }
        public bool SvDBServer { get => _svDBServer; set { _svDBServer = value; OnPropertyChanged(); } }
        public bool SvEngine { get => _svEngine; set { _svEngine = value; OnPropertyChanged(); } }
        public string SvEngineName { get => _svEngineName; set { _svEngineName = value; OnPropertyChanged(); } }
        public string SvDetectedPath { get => _svDetectedPath; set { _svDetectedPath = value; OnPropertyChanged(); } }

        public string SvGameIP
        {
            get => _svGameIP;
            set { _svGameIP = value; OnPropertyChanged(); OnPropertyChanged(nameof(SvGameIPDisplay)); }
        }

        public bool SvGameIPCorrect { get => _svGameIPCorrect; set { _svGameIPCorrect = value; OnPropertyChanged(); } }
        public string SvGameIPDisplay => "游戏IP: " + _svGameIP;
        public bool SvPort7000 { get => _svPort7000; set { _svPort7000 = value; OnPropertyChanged(); } }
        public bool SvPort7100 { get => _svPort7100; set { _svPort7100 = value; OnPropertyChanged(); } }
        public bool SvPort7200 { get => _svPort7200; set { _svPort7200 = value; OnPropertyChanged(); } }
        /// <summary>
        /// Both flags are computed and have no setter, so RaiseReadinessChanged announces them only
        /// when their values flip.
        /// </summary>
        public bool SvAllPortsOpen => SvPort7000 && SvPort7100 && SvPort7200;
        public bool SvAllReady => SvLoginGate && SvSelGate && SvRunGate && SvDBServer && SvEngine && SvAllPortsOpen && SvGameIPCorrect;
        public string SvStatusText { get => _svStatusText; set { _svStatusText = value; OnPropertyChanged(); } }
        public string SvDetectionMessage { get => _svDetectionMessage; set { _svDetectionMessage = value; OnPropertyChanged(); } }
        public bool ShowDetectionMessage { get => _showDetectionMessage; set { _showDetectionMessage = value; OnPropertyChanged(); } }

        /// <summary>
        /// Created on first use; closing hides the message and empties it so the next check starts
        /// clean.
        /// </summary>
        public ICommand CloseDetectionMessageCommand =>
            _closeDetectionMessageCommand ??= new RelayCommand(_ =>
            {
                ShowDetectionMessage = false;
                SvDetectionMessage = "";
            }, null);

        /// <summary>
        /// Shows the panel and appends a line, joining lines with newlines.
        /// </summary>
        private void AppendDetectionMessage(string msg)
        {
            ShowDetectionMessage = true;
            if (string.IsNullOrEmpty(_svDetectionMessage))
            {
                SvDetectionMessage = msg;
                return;
            }
            SvDetectionMessage = _svDetectionMessage + "\n" + msg;
        }

        public bool IsDetectionRunning
        {
            get => _isDetectionRunning;
            set { _isDetectionRunning = value; OnPropertyChanged(); OnPropertyChanged(nameof(CheckButtonText)); }
        }

        public bool HasDetectionRun
        {
            get => _hasDetectionRun;
            set { _hasDetectionRun = value; OnPropertyChanged(); OnPropertyChanged(nameof(CheckButtonText)); }
        }

        /// <summary>
        /// The running state takes priority over the finished state when choosing the label.
        /// </summary>
        public string CheckButtonText => IsDetectionRunning ? "检测中…" : HasDetectionRun ? "重新检测" : "检测";

        public bool FrpcConnected { get => _frpcConnected; set { _frpcConnected = value; OnPropertyChanged(); } }
        public bool ShowInstructions { get => _showInstructions; set { _showInstructions = value; OnPropertyChanged(); } }

        /// <summary>
        /// Outside server mode the flag is always false; in it, a running tunnel or an active
        /// direct session counts as connected.
        /// </summary>
        private void RefreshFrpcStatus()
        {
            if (!IsServerMode)
            {
                FrpcConnected = false;
                return;
            }
            FrpcConnected = _tunnel.IsRunning || DirectMode && IsHosting;
        }

        public string InstructionsToggleText => _showInstructions ? "收起说明 ▲" : "展开说明 ▼";

        /// <summary>
        /// Runs once until StopGameCore resets the detected flag. It first reads !Setup.txt from
        /// the configured folder, then from its Mir200 or GameServer subfolder, then from each
        /// running engine's folder, locating the executable through the process module or WMI. As a
        /// last resort the engine window title becomes GameName, not ServerName.
        /// </summary>
        private void DetectGameNameFromFiles(bool recordMessages = false)
        {
            if (_gameNameDetected) return;
            try
            {
                if (!string.IsNullOrWhiteSpace(GameFolderPath))
                {
                    SvDetectedPath = GameFolderPath;
                    string? name = null;
                    foreach (var sub in new[] { "", "Mir200", "GameServer" })
                    {
                        name = ReadServerNameFromSetup(sub.Length > 0
                            ? Path.Combine(GameFolderPath, sub, "!Setup.txt")
                            : Path.Combine(GameFolderPath, "!Setup.txt"));
                        if (!string.IsNullOrWhiteSpace(name)) break;
                    }
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        ServerName = name;
                        _gameNameDetected = true;
                        OnLog?.Invoke("自动读取游戏名称: " + name);
                        return;
                    }
                }

                OnLog?.Invoke("[检测] 正在搜索引擎进程路径...");
                if (recordMessages)
                    AppendDetectionMessage("正在搜索引擎进程路径...");

                foreach (var engine in MainEngines)
                {
                    var procs = Process.GetProcessesByName(engine);
                    if (procs.Length == 0) continue;

                    string? engineDir = null;
                    try
                    {
                        var exePath = procs[0].MainModule?.FileName;
                        if (!string.IsNullOrWhiteSpace(exePath))
                        {
                            engineDir = Path.GetDirectoryName(exePath);
                            if (recordMessages)
                                AppendDetectionMessage("进程路径: " + exePath);
                        }
                    }
                    catch { }

                    if (string.IsNullOrWhiteSpace(engineDir))
                    {
                        try
                        {
                            using var searcher = new ManagementObjectSearcher("SELECT ExecutablePath FROM Win32_Process WHERE Name='" + engine + ".exe'");
                            foreach (var obj in searcher.Get())
                            {
                                var path = obj["ExecutablePath"]?.ToString();
                                if (!string.IsNullOrWhiteSpace(path))
                                {
                                    engineDir = Path.GetDirectoryName(path);
                                    if (recordMessages)
                                        AppendDetectionMessage("WMI路径: " + path);
                                    break;
                                }
                            }
                        }
                        catch { }
                    }

                    if (string.IsNullOrWhiteSpace(engineDir) || !Directory.Exists(engineDir))
                    {
                        if (recordMessages)
                            AppendDetectionMessage("引擎目录无效: " + (engineDir ?? "(null)"));
                        continue;
                    }

                    var setupPath = Path.Combine(engineDir, "!Setup.txt");
                    // The detected path is the parent of the engine folder, and CheckPortsAsync
                    // and EffectiveEngine use it.
                    SvDetectedPath = Path.GetDirectoryName(engineDir) ?? engineDir;
                    if (recordMessages)
                        AppendDetectionMessage("!Setup.txt: " + (File.Exists(setupPath) ? "存在" : "不存在"));

                    var serverName = ReadServerNameFromSetup(setupPath);
                    if (!string.IsNullOrWhiteSpace(serverName))
                    {
                        ServerName = serverName;
                        _gameNameDetected = true;
                        if (recordMessages)
                            AppendDetectionMessage("游戏名: " + serverName);
                        OnLog?.Invoke("自动读取游戏名称: " + serverName);
                        return;
                    }

                    try
                    {
                        var title = procs[0].MainWindowTitle;
                        if (!string.IsNullOrWhiteSpace(title))
                        {
                            GameName = title;
                            _gameNameDetected = true;
                            if (recordMessages)
                                AppendDetectionMessage("游戏名(窗口标题): " + title);
                            return;
                        }
                    }
                    catch { }
                }

                if (recordMessages)
                    AppendDetectionMessage("未找到 !Setup.txt 中的游戏名");
                OnLog?.Invoke("[检测] 未找到匹配的引擎进程，无法自动读取游戏名");
            }
            catch { }
        }

        /// <summary>
        /// GBK comes first. If that read throws, for example because the code page is not
        /// available, the file is read with default detection and will be written back as UTF-8.
        /// </summary>
        private static (string[] lines, Encoding encoding) ReadGameIni(string iniPath)
        {
            try
            {
                var gbk = Encoding.GetEncoding("GBK");
                return (File.ReadAllLines(iniPath, gbk), gbk);
            }
            catch
            {
                return (File.ReadAllLines(iniPath), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Scans only the [Server] section and stops at the next section header. Example:
        /// "[Server]" followed by "ServerName=Foo" returns "Foo". A blank value is skipped, and a
        /// missing file returns null.
        /// </summary>
        private static string? ReadServerNameFromSetup(string setupPath)
        {
            if (!File.Exists(setupPath)) return null;
            try
            {
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(setupPath, Encoding.GetEncoding("GBK"));
                }
                catch
                {
                    lines = File.ReadAllLines(setupPath);
                }

                var inServerSection = false;
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    if (line.Equals("[Server]", StringComparison.OrdinalIgnoreCase))
                    {
                        inServerSection = true;
                        continue;
                    }
                    if (inServerSection && line.StartsWith("[", StringComparison.Ordinal))
                        break;
                    if (inServerSection && line.StartsWith("ServerName=", StringComparison.OrdinalIgnoreCase))
                    {
                        var name = line.Substring("ServerName=".Length).Trim();
                        if (!string.IsNullOrWhiteSpace(name))
                            return name;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Locates the DBServer folder the same way engines are located. A U2 layout is treated as
        /// correct with the loopback address. Otherwise the first line of !serverinfo.txt is split
        /// on spaces and must have at least two tokens, and only the tokens that parse as IP
        /// addresses are checked.
        /// </summary>
        private void DetectGameIP(bool recordMessages = false)
        {
            var dbProcs = Process.GetProcessesByName("DBServer");
            if (dbProcs.Length == 0)
            {
                SvGameIP = "未检测";
                SvGameIPCorrect = false;
                return;
            }

            string? dbDir = null;
            try
            {
                var exePath = dbProcs[0].MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(exePath))
                    dbDir = Path.GetDirectoryName(exePath);
            }
            catch { }

            if (string.IsNullOrWhiteSpace(dbDir))
            {
                try
                {
                    using var searcher = new ManagementObjectSearcher("SELECT ExecutablePath FROM Win32_Process WHERE Name='DBServer.exe'");
                    foreach (var obj in searcher.Get())
                    {
                        var path = obj["ExecutablePath"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            dbDir = Path.GetDirectoryName(path);
                            break;
                        }
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(dbDir) || !Directory.Exists(dbDir))
            {
                if (recordMessages)
                    AppendDetectionMessage("无法获取 DBServer 目录");
                SvGameIP = "未检测";
                SvGameIPCorrect = false;
                return;
            }

            if (ServerController.IsU2Root(Directory.GetParent(dbDir)?.FullName ?? ""))
            {
                SvGameIP = "127.0.0.1";
                SvGameIPCorrect = true;
                if (recordMessages)
                    AppendDetectionMessage("U2 引擎：游戏 IP 固定为 127.0.0.1 ✅");
                return;
            }

            var infoPath = Path.Combine(dbDir, "!serverinfo.txt");
            if (!File.Exists(infoPath))
            {
                if (recordMessages)
                    AppendDetectionMessage("!serverinfo.txt 不存在: " + infoPath);
                SvGameIP = "未检测";
                SvGameIPCorrect = false;
                return;
            }

            try
            {
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(infoPath, Encoding.GetEncoding("GBK"));
                }
                catch
                {
                    lines = File.ReadAllLines(infoPath);
                }

                if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0]))
                {
                    if (recordMessages)
                        AppendDetectionMessage("!serverinfo.txt 内容为空");
                    SvGameIP = "未检测";
                    SvGameIPCorrect = false;
                    return;
                }

                var parts = lines[0].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    if (recordMessages)
                        AppendDetectionMessage("!serverinfo.txt 格式异常: " + lines[0]);
                    SvGameIP = "格式异常";
                    SvGameIPCorrect = false;
                    return;
                }

                var publicIp = SettingsHelper.Current.PublicHostIp;
                var ips = parts.Where(t => IPAddress.TryParse(t, out _)).ToList();
                var hasLoopback = ips.Contains("127.0.0.1");
                var hasPublic = !string.IsNullOrWhiteSpace(publicIp) && ips.Contains(publicIp);
                // Loopback takes priority, then the configured public IP, then the first IP found.
                // Example: a line whose only IP is a LAN address displays that address, and
                // SvGameIPCorrect is false.
                SvGameIP = hasLoopback ? "127.0.0.1" : hasPublic ? publicIp : ips.FirstOrDefault() ?? "未检测";
                SvGameIPCorrect = hasLoopback | hasPublic;
                if (recordMessages)
                {
                    AppendDetectionMessage(SvGameIPCorrect
                        ? "游戏IP: " + string.Join(" ", ips) + " ✅"
                        : "⚠ 游戏IP (" + string.Join(" ", ips) + ") 未配置为本机(127.0.0.1)，架设可能不成功");
                }
            }
            catch (Exception ex)
            {
                if (recordMessages)
                    AppendDetectionMessage("读取 !serverinfo.txt 失败: " + ex.Message);
                SvGameIP = "读取失败";
                SvGameIPCorrect = false;
            }
        }

        /// <summary>
        /// Takes one snapshot of every process name, matched without regard to case, and disposes
        /// each Process object whether or not its name could be read.
        /// </summary>
        private static HashSet<string> SnapshotProcessNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var proc in Process.GetProcesses())
                {
                    try
                    {
                        try { names.Add(proc.ProcessName); } catch { }
                    }
                    finally
                    {
                        try { proc.Dispose(); } catch { }
                    }
                }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Gate flags come from one process snapshot. The engine is the first MainEngines name that
        /// is running, and the game IP is checked only when DBServer is running. The readiness used
        /// here includes port flags from the previous probe, which is why CheckPortsAsync updates
        /// the text again when ports change.
        /// </summary>
        public bool CheckGameServerStatus(bool recordMessages = false)
        {
            try
            {
                if (recordMessages)
                    AppendDetectionMessage("正在检测网关进程...");
                var running = SnapshotProcessNames();
                var loginGate = running.Contains("LoginGate");
                var selGate = running.Contains("SelGate");
                var runGate = running.Contains("RunGate");
                var dbServer = running.Contains("DBServer");

                if (recordMessages)
                    AppendDetectionMessage("正在搜索引擎进程...");
                var engineName = "";
                foreach (var engine in MainEngines)
                {
                    if (running.Contains(engine))
                    {
                        engineName = engine;
                        break;
                    }
                }
                var engineFound = !string.IsNullOrEmpty(engineName);
                if (recordMessages)
                    AppendDetectionMessage(engineFound ? "检测到引擎: " + engineName : "未找到引擎进程");
                if (engineFound)
                    DetectGameNameFromFiles(recordMessages);

                SvLoginGate = loginGate;
                SvSelGate = selGate;
                SvRunGate = runGate;
                SvDBServer = dbServer;
                SvEngine = engineFound;
                SvEngineName = engineFound ? engineName : "未检测到";

                if (dbServer)
                {
                    DetectGameIP(recordMessages);
                }
                else
                {
                    SvGameIP = "未检测";
                    SvGameIPCorrect = false;
                }

                RaiseReadinessChanged();
                var ready = SvAllReady;
                if (ready)
                {
                    var label = !string.IsNullOrWhiteSpace(ServerName) ? ServerName : !string.IsNullOrWhiteSpace(GameName) ? GameName : null;
                    SvStatusText = label != null ? "游戏服务器运行中 (" + label + ")" : "游戏服务器运行中";
                }
                else
                {
                    var missing = new List<string>();
                    if (!loginGate) missing.Add("LoginGate");
                    if (!selGate) missing.Add("SelGate");
                    if (!runGate) missing.Add("RunGate");
                    if (!dbServer) missing.Add("DBServer");
                    if (!engineFound) missing.Add("主引擎");
                    if (!SvGameIPCorrect && !string.IsNullOrWhiteSpace(_svGameIP) && _svGameIP != "未检测" && _svGameIP != "读取失败")
                        missing.Add("游戏IP(" + _svGameIP + ")≠127.0.0.1");
                    SvStatusText = "缺失: " + string.Join(", ", missing);
                }
                return ready;
            }
            catch
            {
                SvStatusText = "检测失败（权限不足）";
                return false;
            }
        }

        /// <summary>
        /// Gate ports are read from the detected or configured server folder, so the flags named
        /// 7000/7100/7200 hold the login, select and run gate results whatever their numbers. All
        /// three are probed in parallel with a 200 ms limit, and nothing is raised when the results
        /// are unchanged.
        /// </summary>
        public async Task CheckPortsAsync()
        {
            var (loginPort, selPort, runPort) = ServerController.GatePorts(!string.IsNullOrWhiteSpace(SvDetectedPath) ? SvDetectedPath : GameFolderPath);
            var t7000 = ProbeTcpPortAsync(loginPort, 200);
            var t7100 = ProbeTcpPortAsync(selPort, 200);
            var t7200 = ProbeTcpPortAsync(runPort, 200);
            var p7000 = await t7000;
            var p7100 = await t7100;
            var p7200 = await t7200;
            if (p7000 == SvPort7000 && p7100 == SvPort7100 && p7200 == SvPort7200)
                return;
            SvPort7000 = p7000;
            SvPort7100 = p7100;
            SvPort7200 = p7200;
            RaiseReadinessChanged();
            UpdateSvStatusText();
        }

        private void UpdateSvStatusText()
        {
            if (SvLoginGate && SvSelGate && SvRunGate && SvDBServer && SvEngine && SvAllPortsOpen && SvGameIPCorrect)
            {
                var label = !string.IsNullOrWhiteSpace(ServerName) ? ServerName : !string.IsNullOrWhiteSpace(GameName) ? GameName : "传奇世界";
                SvStatusText = "游戏服务器运行中 (" + label + ")";
                return;
            }
            var missing = new List<string>();
            if (!SvLoginGate) missing.Add("LoginGate");
            if (!SvSelGate) missing.Add("SelGate");
            if (!SvRunGate) missing.Add("RunGate");
            if (!SvDBServer) missing.Add("DBServer");
            if (!SvEngine) missing.Add("主引擎");
            if (!SvPort7000) missing.Add("LoginGate 端口未监听");
            if (!SvPort7100) missing.Add("SelGate 端口未监听");
            if (!SvPort7200) missing.Add("RunGate 端口未监听");
            if (!SvGameIPCorrect && !string.IsNullOrWhiteSpace(_svGameIP) && _svGameIP != "未检测")
                missing.Add("游戏IP(" + _svGameIP + ")≠127.0.0.1");
            SvStatusText = "缺失: " + string.Join(", ", missing);
        }

        private async Task<bool> ProbeTcpPortAsync(int port, int timeoutMs = 1000)
        {
            return await ProbeTcpHostAsync("127.0.0.1", port, timeoutMs);
        }

        /// <summary>
        /// Races the connect against a delay; on timeout it returns false, and the using block
        /// disposes the socket. Any connect error also returns false.
        /// </summary>
        private static async Task<bool> ProbeTcpHostAsync(string host, int port, int timeoutMs = 1000)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
                var connectTask = client.ConnectAsync(host, port);
                var timeoutTask = Task.Delay(timeoutMs);
                if (await Task.WhenAny(connectTask, timeoutTask) == timeoutTask)
                    return false;
                await connectTask;
                return client.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Probes the fixed public ports 7000/7100/7200 in parallel with one-second limits.
        /// Unreachable ports trigger a warning dialog on the UI thread, and the hosting session is
        /// left running.
        /// </summary>
        private async Task CheckPublicPortsAsync(string host)
        {
            var ports = new[] { 7000, 7100, 7200 };
            var results = await Task.WhenAll(ports.Select(p => ProbeTcpHostAsync(host, p, 1000)).ToArray());
            var bad = new List<string>();
            for (int i = 0; i < ports.Length; i++)
            {
                if (!results[i])
                    bad.Add(ports[i].ToString());
            }
            if (bad.Count == 0)
            {
                OnLog?.Invoke("[直连] 公网端口检测通过：" + host + " 的 7000/7100/7200 均可访问");
                return;
            }
            OnLog?.Invoke("[直连] ⚠ 公网端口不可达：" + host + " 的 " + string.Join("/", bad));
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                DarkDialog.ShowWarning($"公网端口检测：以下端口从本机无法访问\n\n{host} → {string.Join("、", bad)}\n\n" + "请检查路由器端口映射、云服务器安全组或本机防火墙，否则玩家可能无法进入游戏。\n\n（开服状态不受影响）", "公网端口提醒");
            });
        }

        /// <summary>
        /// Cancelling the wake token ends the current 5-second wait early. Because the loop's
        /// filter swallows that cancellation, it goes straight to the next check.
        /// </summary>
        public void RequestImmediateStatusCheck()
        {
            try { _serverCheckWake?.Cancel(); } catch { }
        }

        private void RaiseReadinessChanged()
        {
            var allPortsOpen = SvAllPortsOpen;
            if (allPortsOpen != _lastAllPortsOpen)
            {
                _lastAllPortsOpen = allPortsOpen;
                OnPropertyChanged(nameof(SvAllPortsOpen));
            }
            var allReady = SvAllReady;
            if (allReady != _lastAllReady)
            {
                _lastAllReady = allReady;
                OnPropertyChanged(nameof(SvAllReady));
            }
        }

        /// <summary>
        /// An error counts as visible, so checks continue rather than stopping for good.
        /// </summary>
        private static bool IsUiVisible()
        {
            try
            {
                var win = Application.Current?.MainWindow;
                return win != null && win.IsVisible && win.WindowState != WindowState.Minimized;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Restarts cleanly by cancelling any previous loop. It runs one check right away, then
        /// repeats every 5 seconds, skipping rounds while the window is hidden or minimized.
        /// Cancelling the main token makes the delay throw past the filter and ends the loop.
        /// </summary>
        private async Task StartServerStatusCheckLoop()
        {
            StopServerStatusCheckLoop();
            _serverCheckCts = new CancellationTokenSource();
            var ct = _serverCheckCts.Token;
            await Task.Run(() => CheckGameServerStatus());
            await CheckPortsAsync();
            HasDetectionRun = true;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using (var wake = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        _serverCheckWake = wake;
                        try
                        {
                            await Task.Delay(TimeSpan.FromSeconds(5), wake.Token);
                        }
                        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                        {
                        }
                        finally
                        {
                            _serverCheckWake = null;
                        }
                    }
                    if (ct.IsCancellationRequested) break;
                    if (!IsUiVisible()) continue;
                    await Task.Run(() => CheckGameServerStatus());
                    await CheckPortsAsync();
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private void StopServerStatusCheckLoop()
        {
            _serverCheckCts?.Cancel();
            _serverCheckCts?.Dispose();
            _serverCheckCts = null;
        }

        /// <summary>
        /// A re-entry guard keeps clicks during a check from starting a second one. The verbose
        /// check records each step in the message panel, and the final status text includes port
        /// results.
        /// </summary>
        private async Task RunCheckServerAsync()
        {
            if (IsDetectionRunning) return;
            IsDetectionRunning = true;
            SvDetectionMessage = "检测开始...";
            try
            {
                await Task.Run(() => CheckGameServerStatus(true));
                AppendDetectionMessage("正在检测端口...");
                await CheckPortsAsync();
                HasDetectionRun = true;
                UpdateSvStatusText();
                if (SvAllReady)
                    AppendDetectionMessage("全部检测通过 ✅");
            }
            catch { }
            finally
            {
                IsDetectionRunning = false;
            }
        }

        public void ToggleInstructions()
        {
            ShowInstructions = !ShowInstructions;
            OnPropertyChanged(nameof(InstructionsToggleText));
        }

        /// <summary>
        /// Order matters: CheckGameServerStatus reports the first running name in this list, and
        /// DetectGameNameFromFiles tries the names in this order.
        /// </summary>
        private static readonly string[] RequiredGateways = new[] { "LoginGate", "SelGate", "RunGate", "DBServer" };
        private static readonly string[] MainEngines = new[] { "M2Server", "MirServer", "Mir3Server", "GS", "WolServer", "GameServer", "NewGs", "A.F.T.Engine", "Rainbow", "CQ", "U2Server", "U2", "PiaoYi", "PYEngine", "PiaoYiServer", "XingHe", "XingHeServer", "XingHeEngine" };
    }
}
