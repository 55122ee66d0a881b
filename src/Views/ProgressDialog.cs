using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObbeLix.Client.Views;

/// <summary>
/// 非模态进度窗口：一行状态、一个逐行追加的日志框；Finish 后停止进度条并启用「关闭」。
/// </summary>
public class ProgressDialog : Window
{
    private readonly TextBlock _status;
    private readonly ProgressBar _bar;
    private readonly TextBox _log;
    private readonly Button _close;

    public ProgressDialog(string title)
    {
        Title = title;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Brush("#FFFBF5");

        var panel = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brush("#4A3828") });
        _status = new TextBlock { Margin = new Thickness(0, 10, 0, 8), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#5A4A3A") };
        _bar = new ProgressBar { Height = 6, IsIndeterminate = true };
        _log = new TextBox
        {
            Margin = new Thickness(0, 10, 0, 0), Height = 140, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed
        };
        _close = new Button { Content = "关闭", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(16, 4, 16, 4), HorizontalAlignment = HorizontalAlignment.Right, IsEnabled = false };
        _close.Click += (_, _) => Close();
        panel.Children.Add(_status);
        panel.Children.Add(_bar);
        panel.Children.Add(_log);
        panel.Children.Add(_close);
        Content = panel;
    }

    public void SetStatus(string text) => _status.Text = text;

    public void Append(string line)
    {
        _log.Visibility = Visibility.Visible;
        _log.AppendText((_log.Text.Length > 0 ? "\n" : "") + line);
        _log.ScrollToEnd();
    }

    public void Finish(string text)
    {
        _status.Text = text;
        _bar.IsIndeterminate = false;
        _bar.Value = _bar.Maximum;
        _close.IsEnabled = true;
    }

    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}
