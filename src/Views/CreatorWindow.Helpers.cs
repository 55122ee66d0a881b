using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.ViewModels;
using Microsoft.Win32;
using System.Windows.Threading;

namespace ObbeLix.Client.Views;

public partial class CreatorWindow : Window
{
    /// <summary>
    /// A single static client with a 30-second timeout, shared by every CreatorWindow instance.
    /// </summary>
    private static readonly HttpClient TcsdnHttp = new HttpClient(new HttpClientHandler())
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private async void CreatorWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _lastTabRefresh = DateTime.MinValue;
        // Auto-detection runs only when restoring the last creator root fails; queuing it at
        // ContextIdle lets the window finish loading and rendering before the async scan starts.
        if (!RestoreLastCreatorRoot())
        {
            Dispatcher.BeginInvoke(
                new Action(async () => await AutoDetectVersionRootAsync()),
                DispatcherPriority.ContextIdle);
        }
    }

    /// <summary>
    /// Dispatcher.Invoke runs the append on the UI thread and blocks the caller until it finishes,
    /// so background code can log without touching controls directly.
    /// </summary>
    private void Log(string m) => Dispatcher.Invoke(() =>
    {
        AppendValidateLog(m, "");
    });

    #region 工具栏赋值（左侧三 Tab）
    private static int GetTabCount(string t, ref DraftInfoCache cache)
    {
        // A missing tag and a zero or negative count both give 0, so a stored -3 is shown as 0.
        if (!cache.counts.TryGetValue(t, out var n) || n <= 0) return 0;
        return n;
    }

    /// <summary>路径是否位于 prefix 目录下</summary>
    internal static bool IsUnderPrefix(string? path, string prefix)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // GetFullPath resolves relative and ".." segments before the case-insensitive match,
            // so "C:\A\..\B\x" matches prefix "C:\B"; the prefix itself is used as given, and a
            // path that GetFullPath rejects gives false.
            return Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>左侧 Tab 高亮：选中状态走 StatusGold / SelectedFg / 无边框</summary>
    private void ApplyTabActive(Button btn, bool active)
    {
        // The active style sets the border thickness to 0, which hides the border without changing
        // BorderBrush; the inactive branch restores the 1px width and the brush.
        if (active)
        {
            btn.Background = B("StatusGold");
            btn.Foreground = B("SelectedFg");
            btn.BorderThickness = new Thickness(0);
        }
        else
        {
            btn.Background = B("InputBg");
            btn.Foreground = B("TextBody");
            btn.BorderThickness = new Thickness(1);
            btn.BorderBrush = B("BorderColor");
        }
    }

    private static string[] TagOptions = new[]
    {
        "复古", "仿盛大", "怀旧", "激情", "微变", "中变", "超变",
        "三职业", "多职业", "三无", "高爆率", "合击", "经典", "GM"
    };
    #endregion

    #region 向导步骤
    /// <summary>
    /// Holds the brushes, arrow visibility and texts that draw one wizard step.
    /// </summary>
    private class StepInfo
    {
        public Brush? CircleBg { get; set; }
        public Brush? BubbleBg { get; set; }
        public Brush? CircleFg { get; set; }
        public Brush? CircleBorder { get; set; }
        public Brush? LabelFg { get; set; }
        public Brush? StatusFg { get; set; }
        public Brush? ArrowFg { get; set; }
        public Visibility ArrowVisibility { get; set; }
        public string Number { get; set; } = "";
        public string Label { get; set; } = "";
        public string StatusText { get; set; } = "";
    }
    #endregion

    #region 引擎选择
    private void CmbEngine_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = CmbEngine.SelectedItem as string;
        // A selected item that is not a string gives null here, which also collapses the hint.
        LblEngineHint.Visibility = selected == "其他" ? Visibility.Visible : Visibility.Collapsed;
    }
    #endregion

    #region 小工具
    private static string[] ServerProcessNames = new[]
    {
        "LoginGate","SelGate","RunGate","DBServer","M2Server","MirServer","Mir3Server",
        "GS","WolServer","GameServer","A.F.T.Engine","Rainbow","CQ","U2Server","U2",
        "PiaoYi","PYEngine","PiaoYiServer","XingHe","XingHeServer","XingHeEngine","GameCenter"
    };
    #endregion
}
