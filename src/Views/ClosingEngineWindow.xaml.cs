/*
 * Runs during app shutdown, owned by the main window. When it loads, it stops managed components
 * and shows progress messages as they arrive, then the number stopped. After a short pause it
 * closes itself, even if stopping threw.
 */
using ObbeLix.Client.Helpers;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ObbeLix.Client.Views
{
    public partial class ClosingEngineWindow : Window
    {
        public ClosingEngineWindow()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Progress messages go through Dispatcher.Invoke so the callback can update
                // TxtStatus from any thread. ConfigureAwait(true) resumes on the UI thread for the
                // direct update below.
                int stopped = await ServerController.StopManagedAsync(
                    msg => Dispatcher.Invoke(() => TxtStatus.Text = msg),
                    1500).ConfigureAwait(true);
                TxtStatus.Text = stopped > 0
                    ? $"已关闭 {stopped} 个组件，正在退出…"
                    : "没有正在运行的组件，正在退出…";
            }
            catch { /* 即便关引擎失败也要退出，不卡死 */ }

            // 给托盘图标做最后一刻隐藏的时间
            await Task.Delay(250);
            Close();
        }
    }
}
