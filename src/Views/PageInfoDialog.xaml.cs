/*
 * Shows a dialog owned by the main window that displays "v" plus MainViewModel.Version in two text
 * fields, can be dragged by its title bar and closes on a button.
 */
using System.Windows;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views;

public partial class PageInfoDialog : Window
{
    public PageInfoDialog()
    {
        InitializeComponent();
        Owner = Application.Current?.MainWindow;
        var ver = "v" + MainViewModel.Version;
        TxtVersion1.Text = ver;
        TxtVersion2.Text = ver;
    }

    private void TitleBar_Drag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so other buttons are ignored.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
