/*
 * Asks the user whether closing the main window should minimize it to the tray or exit the app.
 * Either choice stores that decision plus the remember checkbox state and sets DialogResult true;
 * Cancel sets it false.
 */
using System.Windows;

namespace ObbeLix.Client.Views
{
    public partial class CloseConfirmDialog : Window
    {
        public bool MinimizeToTray { get; private set; }
        public bool RememberChoice { get; private set; }

        public CloseConfirmDialog()
        {
            InitializeComponent();
        }

        private void MinimizeToTray_Click(object sender, RoutedEventArgs e)
        {
            MinimizeToTray = true;
            // IsChecked is nullable, so comparing with true treats both unchecked and null as
            // false.
            RememberChoice = RememberCheckBox.IsChecked == true;
            DialogResult = true;
        }

        private void ExitApp_Click(object sender, RoutedEventArgs e)
        {
            MinimizeToTray = false;
            RememberChoice = RememberCheckBox.IsChecked == true;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
