/*
 * Prompt built from a version and download URL supplied by the caller; it makes no network query
 * itself. The update button appears only when a URL is given, and Later can record this version as
 * skipped.
 */
using ObbeLix.Client.Helpers;
using ObbeLix.Client.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;

namespace ObbeLix.Client.Views;

/// <summary>
/// 启动期静默检查到新版本时弹出：提示当前/最新版本，支持「稍后更新」与「不再提示此版本」。
/// 点击「更新」按钮时触发下载并替换程序。
/// </summary>
public partial class UpdatePromptDialog : Window
{
    private readonly MainViewModel _vm;
    private readonly string _latestVersion;
    private readonly string? _downloadUrl;

    public UpdatePromptDialog(MainViewModel vm, string latestVersion, string? downloadUrl)
    {
        InitializeComponent();
        _vm = vm;
        _latestVersion = latestVersion;
        _downloadUrl = downloadUrl;
        Owner = Application.Current?.MainWindow;

        TxtCurrentVersion.Text = "v" + MainViewModel.Version;
        // The version is shown exactly as passed, prefixed with "v"; no trimming happens here.
        TxtLatestVersion.Text = "最新版本：v" + latestVersion;

        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            TxtStatus.Text = $"发现新版本 v{latestVersion}，但服务器尚未配置下载地址，请联系管理员获取。";
            return;
        }

        TxtStatus.Text = $"发现新版本 v{latestVersion}。更新会关闭当前程序，下载完成后自动重启。";
        BtnUpdate.Visibility = Visibility.Visible;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // The skip is recorded only when Later is clicked with the box ticked; Update_Click never
        // sets it, and nothing here saves the settings.
        if (ChkSkip.IsChecked == true)
            SettingsHelper.Current.SkippedUpdateVersion = _latestVersion;
        Close();
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_downloadUrl)) return;

        BtnUpdate.IsEnabled = false;
        BtnUpdate.Content = "更新中…";

        var url = _downloadUrl!;
        // As in UpdateDialog, the URL is copied and the dialog closed before the download is
        // awaited.
        Close();
        await _vm.DownloadAndReplaceAsync(url);
    }
}
