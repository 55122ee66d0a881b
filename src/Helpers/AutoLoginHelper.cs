/*
 * Waits for a known client process to show a main window, pauses for the login screen, then posts
 * the account, a tab, the password and Enter to that window. Messages are posted, not sent, so
 * nothing waits on the client. Progress and failures go only to OnLog.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 游戏启动后，把选中的最近账号填进正在运行的客户端登录框（Windows：向客户端窗口投递按键）。
/// 从不抛出，失败只写日志。
/// </summary>
public static class AutoLoginHelper
{
    public static event Action<string>? OnLog;

    private const uint WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_CHAR = 0x0102;
    private const int VK_RETURN = 0x0D;

    /// <summary>等待客户端窗口出现的最长秒数。</summary>
    private const int WindowWaitSeconds = 60;
    /// <summary>窗口出现后等登录界面就绪。</summary>
    private const int LoginScreenDelayMs = 5000;

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    public static async Task TryAutoLogin(string account, string password)
    {
        try
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(account)) return;
            var hwnd = IntPtr.Zero;
            // The window is polled once a second, up to 60 times; the first check comes after the
            // first one-second delay.
            for (int i = 0; i < WindowWaitSeconds && hwnd == IntPtr.Zero; i++)
            {
                await Task.Delay(1000);
                hwnd = FindClientWindow();
            }
            if (hwnd == IntPtr.Zero)
            {
                OnLog?.Invoke("[自动登录] 未找到游戏窗口，请手动登录");
                return;
            }
            await Task.Delay(LoginScreenDelayMs);
            SetForegroundWindow(hwnd);
            // 账号、Tab 切到密码框、密码、回车。
            foreach (var c in account + "\t" + password)
            {
                // Each character, including the tab, goes as WM_CHAR with a 30 ms gap between
                // them.
                PostMessage(hwnd, WM_CHAR, (IntPtr)c, IntPtr.Zero);
                await Task.Delay(30);
            }
            // Enter is sent as key down and key up rather than as a character.
            PostMessage(hwnd, WM_KEYDOWN, (IntPtr)VK_RETURN, IntPtr.Zero);
            PostMessage(hwnd, WM_KEYUP, (IntPtr)VK_RETURN, IntPtr.Zero);
            OnLog?.Invoke("[自动登录] 已填入账号 " + account);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke("[自动登录] 失败: " + ex.Message);
        }
    }

    /// <summary>游戏客户端的进程名（Windows 只去掉 .exe 扩展名）。</summary>
    private static readonly string[] ClientNames = { "woool.dat", "woool.dat.update", "woool", "wooolII" };

    private static IntPtr FindClientWindow()
    {
        // The first matching process with a main window is used; names are compared without regard
        // to case.
        foreach (var p in Process.GetProcesses().Where(p => ClientNames.Contains(SafeName(p), StringComparer.OrdinalIgnoreCase)))
        {
            try { if (p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle; } catch { }
        }
        return IntPtr.Zero;
    }

    private static string SafeName(Process p)
    {
        // Reading the name of a process that has exited throws, so it becomes "" and matches no
        // client name.
        try { return p.ProcessName; } catch { return ""; }
    }
}
