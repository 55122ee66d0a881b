/*
 * Manual update check: on Loaded it asks the API for the latest version and download URL and shows
 * the result. The update button appears only when the version string differs and a URL exists.
 * Clicking it closes the dialog and hands the stored URL to MainViewModel.DownloadAndReplaceAsync.
 */
using ObbeLix.Client.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;

namespace ObbeLix.Client.Views;

/// <summary>
/// 检测更新对话框：
/// 查询服务端最新版本，若有新版本则显示「更新」按钮。
/// </summary>
public partial class UpdateDialog : Window
{
    private readonly MainViewModel _vm;
    private string? _downloadUrl;

    public UpdateDialog(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        Owner = Application.Current?.MainWindow;

        TxtCurrentVersion.Text = "v" + MainViewModel.Version;

        Loaded += async (_, _) => await CheckAsync();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private async System.Threading.Tasks.Task CheckAsync()
    {
        // With online features blocked, the server is never queried.
        if (!Helpers.AccountRoles.OnlineEnabled())
        {
            TxtStatus.Text = "已开启「屏蔽线上功能」，无法检测版本更新。\n请先在 ☰ → 设置 中关闭该选项。";
            return;
        }
        try
        {
            var (latestVersion, downloadUrl) = await _vm.Api.GetUpdateInfo();
            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                TxtStatus.Text = "服务器暂未配置新版本，请稍后再试。";
                return;
            }

            // Surrounding spaces and leading v/V are removed before comparing, e.g. " v1.2.0"
            // becomes "1.2.0".
            var normalized = latestVersion.Trim().TrimStart('v', 'V');
            TxtLatestVersion.Text = "最新版本：v" + normalized;

            // Only equality is tested: any different string, including a lower number, counts as
            // an update.
            bool isNewer = !string.Equals(normalized, MainViewModel.Version.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!isNewer)
            {
                TxtStatus.Text = "✅ 已是最新版本，无需更新。";
                return;
            }

            // Stored before the blank check; Update_Click checks it again, and the button stays
            // hidden in that case.
            _downloadUrl = downloadUrl;
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                TxtStatus.Text = $"发现新版本 v{normalized}，但服务器未配置下载地址，请联系管理员。";
                return;
            }

            // 发现新版本，显示更新按钮
            TxtStatus.Text = $"🎉 发现新版本 v{normalized}（当前 v{MainViewModel.Version}）。\n更新会关闭当前程序，下载完成后自动重启。";
            BtnUpdate.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "检测更新失败：" + ex.Message;
        }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_downloadUrl)) return;
        BtnUpdate.IsEnabled = false;
        BtnUpdate.Content = "更新中…";
        var url = _downloadUrl!;
        // The URL is copied first and the dialog closed before awaiting, so the download runs with
        // no dialog open.
        Close();
        await _vm.DownloadAndReplaceAsync(url);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
