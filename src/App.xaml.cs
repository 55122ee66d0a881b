/*
 * Starts the client in a fixed order: it saves the command-line arguments, registers the GBK code
 * pages, and runs the minimum-version check, which on failure shows a message and exits before any
 * window exists. Only after that does it create MainViewModel and MainWindow and show the window,
 * then call DirectPatchServer. The silent update check runs last, so its network calls happen
 * while the window is already visible.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.ViewModels;
using ObbeLix.Client.Views;

namespace ObbeLix.Client
{
    public partial class App : Application
    {
        /// <summary>命令行参数（--host、--connect=CODE、--game-name=NAME、--code=CODE），由 MainViewModel 读取。</summary>
        public static string[] StartupArgs { get; private set; } = Array.Empty<string>();

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The arguments are stored before the version check, so MainViewModel can always read
            // them; a null array becomes an empty one.
            StartupArgs = e.Args ?? Array.Empty<string>();
            // GBK 读写（配置、封包、客户端文件）都依赖代码页提供程序。
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // 最低版本检查：低于服务器要求时提示下载新版并退出。
            if (!await FreeEditionHelper.CheckVersionAsync())
            {
                var url = string.IsNullOrWhiteSpace(FreeEditionHelper.FreeDownloadUrl) ? "" : "\n\n下载地址：" + FreeEditionHelper.FreeDownloadUrl;
                // 主窗口尚未创建，用系统消息框（DarkDialog 会把自己当作主窗口的 Owner）。
                MessageBox.Show($"当前版本 v{FreeEditionHelper.FreeAppVersion} 过低，服务器要求最低 v{FreeEditionHelper.FreeVersionMin}，请下载新版本后再使用。{url}",
                    "DORROLIX", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Shutdown does not stop this method, so the return is what keeps the main window
                // from being created.
                Shutdown();
                return;
            }

            var vm = new MainViewModel();
            var main = new MainWindow { DataContext = vm };
            // MainWindow is assigned before Show, so dialogs opened later have an owner window.
            MainWindow = main;
            main.Show();

            DirectPatchServer.EnsureForCurrentMode();
            await CheckUpdateSilentlyAsync(vm);
        }

        /// <summary>启动期静默检查更新：有新版本时弹出 UpdatePromptDialog，出错不打扰用户；同时取工具下载地址。</summary>
        private static async Task CheckUpdateSilentlyAsync(MainViewModel vm)
        {
            // If online features are off, neither the download address nor the update info is
            // requested.
            if (!AccountRoles.OnlineEnabled()) return;
            // 分享码文案里附带的工具下载地址。
            _ = vm.FetchToolDownloadUrlAsync();
            try
            {
                var (version, url) = await vm.Api.GetUpdateInfo();
                // The dialog appears only when the server returns both a version and a URL; if
                // either is blank, nothing is shown.
                if (!string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace(url))
                    vm.ShowUpdateDialog(version, url);
            }
            catch { }
        }
    }
}
