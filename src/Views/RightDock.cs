/*
 * Keeps a side-panel window pinned inside the right edge of the application's main window, below a
 * 56-unit top bar and above a 28-unit input strip. It re-docks on every move or resize of the main
 * window. Attach has to run before the panel loads so its Loaded handler catches the first
 * placement. Closing the panel removes the handlers from the main window.
 */
using System.Windows;

namespace ObbeLix.Client.Views;

/// <summary>
/// 把一个纯定制的右侧侧边栏窗口贴住主窗口右侧的堆叠逻辑。
/// 为每个窗口各建一个 <see cref="RightDock"/> 实例即可。
/// </summary>
internal sealed class RightDock
{
    private readonly Window _win;
    private Window _main;

    public RightDock(Window win, double panelWidth)
    {
        _win = win;
        PanelWidth = panelWidth;
    }

    public double PanelWidth { get; }

    public void Attach()
    {
        _main = Application.Current?.MainWindow;
        // Owning the panel keeps it above the main window.
        _win.Owner = _main;
        _win.Loaded += (_, _) => Dock();
        if (_main != null)
        {
            _main.LocationChanged += Main_Moved;
            _main.SizeChanged += Main_Moved;
        }
        _win.Closed += (_, _) =>
        {
            if (_main != null)
            {
                _main.LocationChanged -= Main_Moved;
                _main.SizeChanged -= Main_Moved;
            }
        };
    }

    private void Main_Moved(object sender, EventArgs e) => Dock();

    private void Dock()
    {
        if (_main == null) return;
        const double tbH = 56;   // 隐藏式顶栏折叠伸缩条
        const double inputH = 28;
        _win.Width = PanelWidth;
        // For example, a main window at Left 100, width 1200 and height 800 with PanelWidth 300
        // gives a panel at Left 999 and Top main+57 with Height 714. The height never drops below
        // 120.
        _win.Height = Math.Max(120, _main.ActualHeight - tbH - inputH - 2);
        _win.Left = _main.Left + _main.ActualWidth - PanelWidth - 1;
        _win.Top = _main.Top + tbH + 1;
    }
}
