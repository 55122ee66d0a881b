/*
 * Collects an old and a new password without sending anything; the caller reads OldPassword and
 * NewPassword after ShowDialog returns true.
 */
using System.Windows;

namespace ObbeLix.Client.Views
{
    public partial class ChangePasswordDialog : Window
    {
        public string OldPassword { get; private set; } = "";
        public string NewPassword { get; private set; } = "";

        public ChangePasswordDialog()
        {
            InitializeComponent();
            // The owner defaults to the main window, and a caller may assign a different owner
            // before showing the dialog.
            Owner = Application.Current.MainWindow;
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// All three entries are trimmed. The old and new passwords must not be blank and the
        /// confirmation must equal the new one; otherwise a warning shows and the dialog stays
        /// open. The properties are set only when every check passes.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            var old = TxtOld.Password?.Trim();
            var nw = TxtNew.Password?.Trim();
            var confirm = TxtConfirm.Password?.Trim();

            if (string.IsNullOrWhiteSpace(old)) { DarkDialog.ShowWarning("请输入原密码"); return; }
            if (string.IsNullOrWhiteSpace(nw)) { DarkDialog.ShowWarning("请输入新密码"); return; }
            if (nw != confirm) { DarkDialog.ShowWarning("两次输入的密码不一致"); return; }

            OldPassword = old;
            NewPassword = nw;
            DialogResult = true;
            Close();
        }
    }
}
