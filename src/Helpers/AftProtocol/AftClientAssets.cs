/*
 * Manages AftWidget.dll in the client's Data folder. It is put in place before an AFT client
 * starts and renamed to ".parked" for other engines, so each method leaves exactly one of the two
 * names in place. Both methods log their result and never throw.
 */
using System.IO;

namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>
/// AFT 客户端的 Hook 组件（data\AftWidget.dll，随程序发布）：启动 AFT 客户端前放进客户端的 Data 目录；
/// 其他引擎的客户端不能加载它，启动前改名移开（.parked），下次 AFT 启动时再放回。
/// </summary>
public static class AftClientAssets
{
    public const string WidgetDllName = "AftWidget.dll";
    private const string ParkedSuffix = ".parked";

    /// <summary>clientRoot 为空时不做任何事；从不抛出。</summary>
    public static void EnsureWidgetDll(string? clientRoot, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(clientRoot)) return;
        try
        {
            var target = Path.Combine(clientRoot, "Data", WidgetDllName);
            var source = Path.Combine(AppContext.BaseDirectory, "data", WidgetDllName);
            // The order is: the bundled copy wins and removes any parked copy; otherwise a parked
            // copy is restored; otherwise an existing target is kept as is.
            if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, true);
                // File.Delete does nothing when the file is absent, so this is safe when there is
                // no parked copy.
                File.Delete(target + ParkedSuffix);
            }
            else if (File.Exists(target + ParkedSuffix))
                File.Move(target + ParkedSuffix, target, true);
            else if (!File.Exists(target))
            {
                // Logged and returned early only when there is no bundled copy, no parked copy and
                // no DLL already in place.
                log?.Invoke("[AFT3] 未找到 Hook 组件: " + source);
                return;
            }
            log?.Invoke("[AFT3] Hook 组件已就位: " + target);
        }
        catch (Exception ex)
        {
            log?.Invoke("[AFT3] 放置 Hook 组件失败: " + ex.Message);
        }
    }

    /// <summary>把客户端 Data 目录里的 Hook 组件改名移开；从不抛出。</summary>
    public static void ParkHookWidgetDll(string? clientRoot, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(clientRoot)) return;
        try
        {
            var target = Path.Combine(clientRoot, "Data", WidgetDllName);
            if (!File.Exists(target)) return;
            // The overwrite flag replaces an older parked copy left from a previous run.
            File.Move(target, target + ParkedSuffix, true);
            log?.Invoke("[AFT3] 非 AFT 引擎，已移开 Hook 组件: " + target);
        }
        catch (Exception ex)
        {
            log?.Invoke("[AFT3] 移开 Hook 组件失败: " + ex.Message);
        }
    }
}
