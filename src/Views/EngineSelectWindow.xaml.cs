/*
 * A modal picker over a fixed list of engine names; clicking a button whose Tag is a string
 * records it in Selected and closes, while Escape or the close button leave Selected null.
 */
using System.Windows;

namespace ObbeLix.Client.Views;

public partial class EngineSelectWindow : Window
{
    private static readonly string[] Engines = { "彩虹3", "星河", "龙腾", "U2", "飘逸", "轮回", "AFT3" };

    public string? Selected { get; private set; }

    public EngineSelectWindow()
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        List.ItemsSource = Engines;
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) Close();
        };
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn && btn.Tag is string tag)
        {
            Selected = tag;
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Shows the picker modally under the given owner, or under the main window when owner is null,
    /// and returns the chosen name or null.
    /// </summary>
    public static string? Pick(Window? owner)
    {
        var win = new EngineSelectWindow { Owner = owner ?? Application.Current.MainWindow };
        win.ShowDialog();
        return win.Selected;
    }
}
