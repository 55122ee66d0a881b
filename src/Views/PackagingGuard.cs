/*
 * Finds running engine roots on a background thread, asks the user to close them, then stops all
 * engines. It returns true only when nothing was running or nothing is left after the stop; a
 * declined prompt, a thrown error or any leftover process returns false.
 */
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Views;

/// <summary>
/// 制作单机包前确保游戏引擎已关闭：
/// 若检测到引擎正在运行 → 提示一键关闭 → 停止全部引擎 → 返回可以继续。
/// </summary>
internal static class PackagingGuard
{
    /// <summary>确保没有引擎在跑；false 表示用户取消或未能关闭。</summary>
    public static async Task<bool> EnsureNoEngineRunningAsync()
    {
        // The scan runs through Task.Run so the dialog thread stays responsive while it searches.
        var running = await Task.Run(ServerController.FindRunningServerRoots);
        if (running.Count == 0) return true;

        var names = string.Join("\n", running.Select(r => "· " + r));
        if (!DarkDialog.ShowConfirm(
            $"检测到引擎正在运行，制作单机包前需要先关闭它。\n\n{names}\n\n" +
            "打包会读取并压缩版本目录里的文件，引擎运行中文件被占用会导致打包失败或包内数据不一致。\n\n" +
            "是否现在一键关闭所有正在运行的引擎？", "单机包制作"))
            return false;

        List<string> remaining;
        try
        {
            remaining = await ServerController.StopAllEnginesForPackagingAsync(null);
        }
        catch (Exception ex)
        {
            DarkDialog.ShowWarning($"关闭引擎失败：{ex.Message}", "单机包制作");
            return false;
        }

        // Leftover entries are deduplicated before listing.
        if (remaining.Count > 0)
        {
            DarkDialog.ShowWarning(
                $"以下引擎进程未能关闭：\n\n{string.Join("、", remaining.Distinct())}\n\n请手动结束后再制作单机包。",
                "单机包制作");
            return false;
        }

        return true;
    }
}
