using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ObbeLix.Client.Models;

// Ask：关闭时弹 CloseConfirmDialog，勾选「记住我的选择」后改存为前两项之一
public enum CloseAction { MinimizeToTray, Exit, Ask }

// 本地设置，由 SettingsHelper 以 JSON 存在 LocalApplicationData\DORROLIX\settings.json
public class AppSettings
{
    // 账号 / 连接
    public string RelayServerUrl { get; set; } = "http://localhost:9000";
    public string AuthToken { get; set; } = "";
    public string? LastUsername { get; set; }
    public string? LastDorrolixPassword { get; set; }
    public bool RememberDorrolixPassword { get; set; }
    public string LastPermanentGameId { get; set; } = "";
    public string LastVipExpiresAt { get; set; } = "";
    public bool AutoLoginEnabled { get; set; }
    public bool IsPlayerMode { get; set; } = true;
    // 只有 2 算联网，其余都是离线
    public int OfflineModeOption { get; set; } = 2;
    public int ThemeIndex { get; set; }
    public CloseAction CloseAction { get; set; } = CloseAction.Ask;
    public string? SkippedUpdateVersion { get; set; }
    public string? HardwareId { get; set; }
    public string? ShareCode { get; set; }
    public long? SelectedRelayServerId { get; set; }
    public string? PublicHostIp { get; set; }
    public int DirectPatchPort { get; set; }

    // 开服
    public string LastGameName { get; set; } = "";
    public string? LastAnnouncement { get; set; }
    public string LastPatchUrl { get; set; } = "";
    public string GameFolderPath { get; set; } = "";
    public string PlayerGameFolderPath { get; set; } = "";
    public string PlayerGameFolder28 { get; set; } = "";
    public string PlayerGameFolder199 { get; set; } = "";
    public string PlayerGameFolder18 { get; set; } = "";
    public string? DeployDrive { get; set; } = "D";
    public string? GameLibraryDir { get; set; }
    public string? LastCreatorRoot { get; set; }
    public string? LastStartPageId { get; set; }
    public List<DeployedVersionEntry>? DeployedVersions { get; set; }
    public List<string>? HiddenDeployIds { get; set; }

    // 游戏登录
    public string GameLoginAccount { get; set; } = "";
    public string GameLoginPassword { get; set; } = "";
    public string GameLoginEngine { get; set; } = "";
    public int GameScreenWidth { get; set; }
    public int GameScreenHeight { get; set; }
    public bool GameFullScreen { get; set; }

    // 最近账号 / 最近游戏（平行列表）
    public List<string> RecentAccounts { get; set; } = new();
    public List<string> RecentAccountPasswords { get; set; } = new();
    public List<string> RecentAccountServerNames { get; set; } = new();
    public List<string> RecentGameIds { get; set; } = new();
    public List<string> RecentGameNames { get; set; } = new();

    // 注册资料（过户用）
    public string RegRealName { get; set; } = "";
    public string RegQuestion1 { get; set; } = "";
    public string RegAnswer1 { get; set; } = "";
    public string RegQuestion2 { get; set; } = "";
    public string RegAnswer2 { get; set; } = "";
    public string RegBirthDate { get; set; } = "";

    // 服务端下发数据的本地缓存
    public string? EngineRulesJson { get; set; }
    public string EngineRulesFetchedAt { get; set; } = "";
    public string? CategoryCatalogJson { get; set; }
    public string CategoryCatalogFetchedAt { get; set; } = "";
    public Dictionary<string, string>? EngineSignatures { get; set; }

    // 导入工具
    public string? ImportOldSiteApiUrl { get; set; }
    public string? ImportResourceRoot { get; set; }
    // 旧站按年/月存放服务端的共享目录（本机共享）
    public string ImportShareRoot { get; set; } = @"\\127.0.0.1\welrinia_com\web\gm\files";
    public string ImportLocalWorkDir { get; set; } = @"C:\DORROLIX_Import";
    public List<string>? ImportedVersionIds { get; set; }
    public List<ImportedVersionRecord>? ImportedVersionRecords { get; set; }
    public List<string>? BlockedVersionIds { get; set; }
    public List<string>? DownloadedVersionIds { get; set; }
    public List<DownloadedVersionRecord>? DownloadedVersionRecords { get; set; }
}

// 已部署版本的登记，存在 AppSettings.DeployedVersions，也绑定到部署列表
public class DeployedVersionEntry : INotifyPropertyChanged
{
    public string PageId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Engine { get; set; } = "";
    public string Style { get; set; } = "";
    public string DeployPath { get; set; } = "";
    public string ZipFile { get; set; } = "";
    public string PatchUrl { get; set; } = "";
    public string LauncherFile { get; set; } = "";
    public long SizeMb { get; set; }
    public string PackId { get; set; } = "";
    // "yyyy-MM-dd HH:mm"
    public string DeployedAt { get; set; } = "";
    public bool IsImported { get; set; }
    public bool IsLocal { get; set; }
    public bool IsDownloadedOnly { get; set; }
    public bool StandardEngineReplaced { get; set; }

    private bool _isSelected;
    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected == value) return; _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
    }

    // 列表上显示的编号：有包身份显示「包 #PackId」，否则页面 id
    [JsonIgnore]
    public string DisplayId => !string.IsNullOrWhiteSpace(PackId) ? "包 #" + PackId
        : string.IsNullOrWhiteSpace(PageId) ? "—" : PageId;

    public event PropertyChangedEventHandler? PropertyChanged;
}

// 从详情页 / 创作者 / 游戏仓交给部署面板的待部署信息（仅内存）
public class DeployPendingInfo
{
    public string PageId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Engine { get; set; } = "";
    public string Style { get; set; } = "";
    public string ZipPath { get; set; } = "";
    public string PatchUrl { get; set; } = "";
    public string LauncherFile { get; set; } = "";
    public string LaunchExe { get; set; } = "";
    public long SizeMb { get; set; }
    public string PackId { get; set; } = "";
    public bool AutoDeploy { get; set; }
    public bool ResumeOnly { get; set; }
}

public class RecentAccountEntry
{
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
    public string ServerName { get; set; } = "";
}

public class RecentGameInfo
{
    public string GameId { get; set; } = "";
    public string GameName { get; set; } = "";
    public bool IsActive { get; set; }
}
