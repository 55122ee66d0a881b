/*
 * Shows a dark-themed modal message or confirmation dialog owned by the application's main window
 * and displayed through `ShowDimmed`. The static helpers build the dialog, block until it closes,
 * and then read `_confirmed`. `_confirmed` is set only by the OK button, the Cancel button or the
 * Enter and Escape keys. Info and warning dialogs hide the Cancel button, while confirm dialogs
 * show it.
 */
using System.Windows;
using System.Windows.Input;

namespace ObbeLix.Client.Views;

/// <summary>
/// 深色风格的提示 / 确认对话框，显示时遮罩所属窗口。
/// </summary>
public partial class DarkDialog : Window
{
    /// <summary>
    /// Starts as false, so closing the dialog any way other than OK or Enter reports "not
    /// confirmed".
    /// </summary>
    private bool _confirmed;

    private DarkDialog(string title, string message, bool showCancel)
    {
        InitializeComponent();
        TxtTitle.Text = title;
        TxtMessage.Text = message;
        if (!showCancel)
        {
            BtnCancel.Visibility = Visibility.Collapsed;
            // When OK is the only button its margin is cleared.
            BtnOK.Margin = new Thickness(0);
        }
        else
        {
            BtnCancel.Visibility = Visibility.Visible;
        }

        // Enter confirms and Escape cancels, in info dialogs as well as confirm dialogs.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                _confirmed = false;
                Close();
            }
            if (e.Key == Key.Enter)
            {
                _confirmed = true;
                Close();
            }
        };
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
        _confirmed = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        _confirmed = false;
        Close();
    }

    /// <summary>
    /// May be null. If it is, `ShowDimmed` falls back to the active window or shows the dialog with
    /// no dim at all.
    /// </summary>
    private static Window? GetOwner() => Application.Current?.MainWindow;

    /// <summary>
    /// Info and warning dialogs are built the same way here and differ only in the text passed in.
    /// </summary>
    public static void ShowInfo(string message)
    {
        new DarkDialog("DORROLIX", message, false) { Owner = GetOwner(), WindowStartupLocation = WindowStartupLocation.CenterOwner }
            .ShowDimmed(GetOwner());
    }

    public static void ShowInfo(string message, string title)
    {
        new DarkDialog(title, message, false) { Owner = GetOwner(), WindowStartupLocation = WindowStartupLocation.CenterOwner }
            .ShowDimmed(GetOwner());
    }

    public static void ShowWarning(string message)
    {
        new DarkDialog("DORROLIX", message, false) { Owner = GetOwner(), WindowStartupLocation = WindowStartupLocation.CenterOwner }
            .ShowDimmed(GetOwner());
    }

    public static void ShowWarning(string message, string title)
    {
        new DarkDialog(title, message, false) { Owner = GetOwner(), WindowStartupLocation = WindowStartupLocation.CenterOwner }
            .ShowDimmed(GetOwner());
    }

    public static bool ShowConfirm(string message)
    {
        var dialog = new DarkDialog("DORROLIX", message, true) { Owner = GetOwner(), WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // `ShowDimmed` blocks in `ShowDialog`, so `_confirmed` is read only after the dialog has
        // closed.
        dialog.ShowDimmed(GetOwner());
        return dialog._confirmed;
    }

    public static bool ShowConfirm(string message, string title)
    {
        var dialog = new DarkDialog(title, message, true) { Owner = GetOwner(), WindowStartupLocation = WindowStartupLocation.CenterOwner };
        dialog.ShowDimmed(GetOwner());
        return dialog._confirmed;
    }

    /// <summary>带复选项的确认框；仅在确认时返回复选项的勾选状态。</summary>
    public static bool ShowConfirmWithCheck(string message, string title, string checkText, bool checkDefault, out bool optionChecked)
    {
        var dialog = new DarkDialog(title, message, true) { Owner = GetOwner(), WindowStartupLocation = WindowStartupLocation.CenterOwner };
        dialog.ChkOption.Content = checkText;
        dialog.ChkOption.IsChecked = checkDefault;
        dialog.ChkOption.Visibility = Visibility.Visible;
        dialog.ShowDimmed(GetOwner());
        // A ticked box is reported as false when the user cancels, and a null `IsChecked` also
        // counts as false.
        optionChecked = dialog._confirmed && dialog.ChkOption.IsChecked.GetValueOrDefault();
        return dialog._confirmed;
    }
}
