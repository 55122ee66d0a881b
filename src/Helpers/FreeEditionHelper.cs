/*
 * Fetches the server's client config, copies its non-blank free_version_min, free_download_url and
 * free_submit_user values into the static properties, and reports whether FreeAppVersion meets the
 * minimum.
 */
using System.Net.Http;
namespace ObbeLix.Client.Helpers;

/// <summary>
/// 免费版辅助类：最低版本检查和服务器下发的相关配置。
/// </summary>
public static class FreeEditionHelper
{
    /// <summary>当前版本号。</summary>
    public const string FreeAppVersion = "1.0.0";

    /// <summary>固定为 false，保留属性兼容旧调用。</summary>
    public static bool IsFreeVersion => false;

    /// <summary>检查服务器要求的最低版本号；本地版本低于要求时返回 false。</summary>
    public static async Task<bool> CheckVersionAsync()
    {
        try
        {
            var settings = SettingsHelper.Load();
            var api = new Services.ApiService(settings.RelayServerUrl);
            var config = await api.GetClientConfig();
            // The check fails open: a null config, a blank or unparsable minimum, or any exception
            // all return true.
            if (config == null) return true;

            // A key that is absent or blank leaves the value from an earlier call or the default
            // in place.
            if (config.TryGetValue("free_version_min", out var minVer) && !string.IsNullOrWhiteSpace(minVer))
                FreeVersionMin = minVer;
            if (config.TryGetValue("free_download_url", out var dlUrl) && !string.IsNullOrWhiteSpace(dlUrl))
                FreeDownloadUrl = dlUrl;
            if (config.TryGetValue("free_submit_user", out var submitUser) && !string.IsNullOrWhiteSpace(submitUser))
                FreeSubmitUser = submitUser;

            // 版本检查
            if (!string.IsNullOrWhiteSpace(FreeVersionMin) && Version.TryParse(FreeVersionMin, out var minV))
            {
                // Versions compare part by part, e.g. a minimum of 1.2 exceeds 1.0.0 and returns
                // false, while 1.0 sorts below 1.0.0 because its missing build part counts as -1.
                if (Version.TryParse(FreeAppVersion, out var curV) && minV > curV)
                    return false; // 本地版本低于要求
            }

            return true;
        }
        catch { return true; } // 无法连接时放行
    }

    /// <summary>服务器要求的最低版本号。</summary>
    public static string FreeVersionMin { get; set; } = "";
    /// <summary>下载页链接。</summary>
    public static string FreeDownloadUrl { get; set; } = "";

    /// <summary>提交用的用户名（可由服务器配置覆盖）。</summary>
    public static string FreeSubmitUser { get; set; } = "sample_user";
}
