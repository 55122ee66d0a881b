using System.Text.Json.Serialization;

namespace ObbeLix.Client.Models;

// 后端统一信封：{"success": bool, "data": …, "error": string}
public class ApiResponse<T>
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("data")] public T? Data { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

// 公开大厅分页：外层 data 是分页包装，内层 data 才是列表
public class PaginatedResponse<T>
{
    [JsonPropertyName("data")] public List<T>? Data { get; set; }
}

public class LoginResponse
{
    [JsonPropertyName("token")] public string Token { get; set; } = "";
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("permanent_game_id")] public string PermanentGameID { get; set; } = "";
    [JsonPropertyName("vip_expires_at")] public string VipExpiresAt { get; set; } = "";
}

public class PlayerInfo
{
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("permanent_game_id")] public string? PermanentGameID { get; set; }
    [JsonPropertyName("vip_expires_at")] public string? VipExpiresAt { get; set; }
    [JsonPropertyName("vip_recharge_url")] public string? VipRechargeUrl { get; set; }
    [JsonPropertyName("spirit_stones")] public long SpiritStones { get; set; }
    // 注册资料，JSON 字符串，客户端再解析成 ProfileData
    [JsonPropertyName("profile")] public string? Profile { get; set; }
    [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
    [JsonPropertyName("last_login_at")] public DateTime? LastLoginAt { get; set; }
    [JsonPropertyName("total_games_hosted")] public int TotalGamesHosted { get; set; }
    [JsonPropertyName("total_traffic_bytes")] public long TotalTrafficBytes { get; set; }
}

// PlayerInfo.Profile 里的注册资料；键名与注册请求一致（real_name/q1/a1/q2/a2/birth）
public class ProfileData
{
    [JsonPropertyName("real_name")] public string? RegRealName { get; set; }
    [JsonPropertyName("q1")] public string? RegQuestion1 { get; set; }
    [JsonPropertyName("a1")] public string? RegAnswer1 { get; set; }
    [JsonPropertyName("q2")] public string? RegQuestion2 { get; set; }
    [JsonPropertyName("a2")] public string? RegAnswer2 { get; set; }
    [JsonPropertyName("birth")] public string? RegBirthDate { get; set; }
}

public class ShareCodeResponse
{
    [JsonPropertyName("share_code")] public string ShareCode { get; set; } = "";
    [JsonPropertyName("is_new")] public bool IsNew { get; set; }
}
