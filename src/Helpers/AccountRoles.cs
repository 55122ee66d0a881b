/*
 * Decides whether online features may run. They run when the saved option says online; when it
 * says offline, they run only for a signed-in admin account.
 */
namespace ObbeLix.Client.Helpers;

/// <summary>
/// 线上功能开关：设置里 OfflineModeOption == 2 为联网；离线时管理员登录后仍放行线上功能。
/// </summary>
public static class AccountRoles
{
    private const string AdminUsername = "admin_user";

    /// <summary>
    /// Only the value 2 means online; 0, 1 or any other value counts as offline.
    /// </summary>
    public static bool IsOfflineOption(int offlineModeOption) => offlineModeOption != 2;

    public static bool IsAdmin(string? username) =>
        !string.IsNullOrWhiteSpace(username)
        && string.Equals(username.Trim(), AdminUsername, StringComparison.OrdinalIgnoreCase);

    public static bool OnlineEnabled()
    {
        var s = SettingsHelper.Load();
        if (!IsOfflineOption(s.OfflineModeOption)) return true;
        // Offline mode needs both a saved token and the admin name as the last username.
        return !string.IsNullOrWhiteSpace(s.AuthToken) && IsAdmin(s.LastUsername);
    }
}
