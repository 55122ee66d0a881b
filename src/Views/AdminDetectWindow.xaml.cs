/*
 * Shows what AdminFileGenerator.Detect finds under a version folder and lets the user edit and
 * save an admin text file. Detection runs once the window has loaded and again on Redetect. It
 * fills in the admin files found, the admin accounts, the command list and an editable template
 * preview. Save writes the preview to an existing admin file if one is found, or else to a new
 * 后台管理.txt in the resolved server root, and reports the outcome through Saved and DialogResult.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.IO;
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Views
{
    public partial class AdminDetectWindow : Window
    {
        private readonly string _versionRoot;
        private readonly ApiService _api;
        /// <summary>
        /// Bound to CmdList in the constructor; RunDetection clears and refills it, so the list
        /// updates in place.
        /// </summary>
        private readonly ObservableCollection<CmdItem> _cmdItems = new();
        public bool Saved { get; private set; }

        public AdminDetectWindow(string versionRoot, ApiService api)
        {
            InitializeComponent();
            Owner = Application.Current?.MainWindow;
            _versionRoot = versionRoot;
            _api = api;
            CmdList.ItemsSource = _cmdItems;
            // Detection waits for the Loaded event, so it runs after the window is shown.
            Loaded += (_, _) => RunDetection();
        }

        private void RunDetection()
        {
            try
            {
                var info = AdminFileGenerator.Detect(_versionRoot);

                TxtAdminFiles.Text = info.AdminFiles.Count > 0
                    ? string.Join(Environment.NewLine, info.AdminFiles.Select(f => "· " + f))
                    : "未找到疑似后台管理文件";

                // Each account is written on its own line with a "*" prefix. An empty list leaves
                // the box blank, with no placeholder like the one the files box gets.
                TxtAdminList.Text = string.Join(Environment.NewLine, info.AdminAccounts.Select(a => "*" + a));

                _cmdItems.Clear();
                foreach (var (label, value) in info.Commands)
                    _cmdItems.Add(new CmdItem { Label = label, Value = value });

                TxtPreview.Text = info.Template;
                // Clears text left by an earlier failed run, but the foreground colour stays as it
                // was last set.
                TxtStatus.Text  = "";
            }
            catch (Exception ex)
            {
                // An exception partway through leaves the outputs filled so far in place and
                // reports the message in the error colour.
                TxtStatus.Text      = $"检测出错: {ex.Message}";
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(208,80,80));
            }
        }

        private void Redetect_Click(object sender, RoutedEventArgs e) => RunDetection();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var content = TxtPreview.Text?.Trim();
            // Trimmed content under 10 characters, such as "abc", is refused before any file is
            // touched.
            if (string.IsNullOrWhiteSpace(content) || content.Length < 10)
            {
                MessageBox.Show("内容过少，请至少填写10个字符。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                var filePath = AdminFileGenerator.FindExistingAdminFile(_versionRoot);
                if (string.IsNullOrWhiteSpace(filePath))
                    filePath = Path.Combine(
                        AdminFileGenerator.ResolveServerRoot(_versionRoot), "后台管理.txt");

                // This replaces any existing content, and Encoding.UTF8 puts a byte order mark at
                // the start of the file.
                File.WriteAllText(filePath, content, Encoding.UTF8);
                Saved = true;
                TxtStatus.Text       = $"✅ 已保存到 {filePath}";
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(106,170,74));
                // Setting DialogResult closes a modal window, and Saved also lets the caller read
                // the outcome.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                TxtStatus.Text       = $"保存失败: {ex.Message}";
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(208,80,80));
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal : WindowState.Maximized;
            else
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// One Label/Value pair from info.Commands, shown as a row of CmdList.
        /// </summary>
        public class CmdItem
        {
            public string Label { get; set; } = "";
            public string Value { get; set; } = "";
        }
    }
}
