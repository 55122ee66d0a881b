using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ObbeLix.Client.Models;

// POST /games 的请求体
public class CreateGameRequest
{
    [JsonPropertyName("hwid")] public string HWID { get; set; } = "";
    [JsonPropertyName("share_code")] public string ShareCode { get; set; } = "";
    [JsonPropertyName("port_count")] public int PortCount { get; set; }
    [JsonPropertyName("game_name")] public string GameName { get; set; } = "";
    [JsonPropertyName("server_name")] public string ServerName { get; set; } = "";
    [JsonPropertyName("announcement")] public string Announcement { get; set; } = "";
    [JsonPropertyName("is_public")] public bool IsPublic { get; set; }
    [JsonPropertyName("relay_server_id")] public long? RelayServerID { get; set; }
    [JsonPropertyName("patch_url")] public string PatchUrl { get; set; } = "";
    [JsonPropertyName("engine")] public string Engine { get; set; } = "";
    [JsonPropertyName("direct")] public bool Direct { get; set; }
    [JsonPropertyName("game_host")] public string? GameHost { get; set; }
}

public class CreateGameResponse
{
    [JsonPropertyName("game_id")] public string GameID { get; set; } = "";
    [JsonPropertyName("frpc_config")] public string FrpcConfig { get; set; } = "";
    [JsonPropertyName("relay_host")] public string RelayHost { get; set; } = "";
}

// 中转端口映射：本地 7000/7100/7200 → 中转机 remote_port
public class RelayPortMapping
{
    [JsonPropertyName("local_port")] public int LocalPort { get; set; }
    [JsonPropertyName("remote_port")] public int RemotePort { get; set; }
}

public class GameConnectInfo
{
    [JsonPropertyName("game_name")] public string? GameName { get; set; }
    [JsonPropertyName("server_name")] public string? ServerName { get; set; }
    [JsonPropertyName("announcement")] public string? Announcement { get; set; }
    [JsonPropertyName("patch_url")] public string? PatchUrl { get; set; }
    [JsonPropertyName("engine")] public string? Engine { get; set; }
    [JsonPropertyName("relay_host")] public string RelayHost { get; set; } = "";
    [JsonPropertyName("relay_ports")] public List<RelayPortMapping> RelayPorts { get; set; } = new();
}

public class PublicGameInfo
{
    [JsonPropertyName("game_id")] public string GameID { get; set; } = "";
    [JsonPropertyName("game_name")] public string GameName { get; set; } = "";
    [JsonPropertyName("announcement")] public string? Announcement { get; set; }
    [JsonPropertyName("game_reachable")] public bool GameReachable { get; set; }
    [JsonPropertyName("latency_ms")] public int LatencyMs { get; set; }
    [JsonPropertyName("popularity")] public int Popularity { get; set; }
    // 运行时长文本，如 "3d 4h"、"12h 5m"
    [JsonPropertyName("uptime")] public string Uptime { get; set; } = "";
    [JsonPropertyName("is_pinned")] public bool IsPinned { get; set; }
}

public class ConnectionData
{
    [JsonPropertyName("count")] public int Count { get; set; }
    [JsonPropertyName("is_guest")] public bool IsGuest { get; set; }
    [JsonPropertyName("guest_max_limit")] public int GuestMaxLimit { get; set; }
}

// 中转服务器；延迟与离线状态由客户端自己 ping 后写入，再 NotifyDisplayChanged 刷新界面
public class RelayServerInfo : INotifyPropertyChanged
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("frp_port")] public int FrpPort { get; set; }
    [JsonPropertyName("is_default")] public bool IsDefault { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonIgnore] public int LatencyMs { get; set; } = -1;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void NotifyDisplayChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
