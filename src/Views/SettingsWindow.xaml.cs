/*
 * Settings dialog that edits the run mode, per-version client folders and the deploy drive,
 * writing each change to the shared MainViewModel and to the object from SettingsHelper.Load().
 * SyncOnlineModeUi copies the stored mode into the two radio buttons, and OnlineMode_Changed
 * copies a user click back; the _syncingMode flag keeps the first from triggering the second.
 * UpdateAdminRow runs after both to show or hide the admin-login row.
 */
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using ObbeLix.Client.ViewModels;
using System;
using System.IO;
using System.Windows.Controls.Primitives;

namespace ObbeLix.Client.Views;

public partial class SettingsWindow : Window
{
    private readonly MainViewModel _vm;
    // 程序化同步两个模式单选框时抑制其 Click 事件的二次处理
    private bool _syncingMode;

    public SettingsWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Owner = Application.Current.MainWindow;

        // Loaded 之后再同步，避免构造期 InitializeComponent 触发的 Checked 事件抢先跑
        Loaded += (_, _) => SyncOnlineModeUi();
        // 模式被外部修改（如管理员登录完成）时同步本窗口的两个单选框
        _vm.PropertyChanged += (_, e) =>
        {
            // 访客登录（IsLoggedIn）也会顶掉设置，需一并跟随刷新
            if (e.PropertyName is nameof(_vm.OfflineModeOption)
                or nameof(_vm.OnlineFeaturesEnabled) or nameof(_vm.IsLoggedIn))
                Dispatcher.BeginInvoke(SyncOnlineModeUi);
        };
    }

    /// <summary>把两个运行模式单选框对齐到当前设置。</summary>
    private void SyncOnlineModeUi()
    {
        _syncingMode = true;
        try
        {
            // Value 2 checks Online and any other value, e.g. 0 or 1, checks Offline, so exactly
            // one button ends up checked.
            int opt = SettingsHelper.Load().OfflineModeOption;
            RbOnline.IsChecked = (opt == 2);
            RbOffline.IsChecked = (opt != 2);
        }
        finally
        {
            _syncingMode = false;
        }
        UpdateAdminRow();
    }

    /// <summary>玩家切换了模式：写入设置并重评全局联网禁用。</summary>
    private void OnlineMode_Changed(object sender, RoutedEventArgs e)
    {
        // Clicks raised while syncing or before Loaded are ignored, so initialisation and
        // programmatic checks never write settings.
        if (_syncingMode || !IsLoaded) return;
        // Only 2 (online) or 0 (offline) is ever written from here.
        _vm.OfflineModeOption = RbOnline.IsChecked == true
            ? 2 : 0;
        _vm.NotifyOnlineGateChanged();
        UpdateAdminRow();
    }

    /// <summary>「屏蔽线上功能」开启时显示管理员登录入口，并反映当前登录状态。</summary>
    private void UpdateAdminRow()
    {
        bool offline = AccountRoles.IsOfflineOption(SettingsHelper.Load().OfflineModeOption);
        PanelAdminLogin.Visibility = offline ? Visibility.Visible : Visibility.Collapsed;
        if (!offline) return;

        var s = SettingsHelper.Load();
        // Admin state needs both a non-blank AuthToken and an admin LastUsername; a token for a
        // non-admin user still shows the login button.
        if (!string.IsNullOrWhiteSpace(s.AuthToken) && AccountRoles.IsAdmin(s.LastUsername))
        {
            TxtAdminState.Text = $"✅ 管理员已登录：{s.LastUsername}，线上功能已放行";
            BtnAdminLogin.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtAdminState.Text = "管理员登录后可继续使用线上功能：";
            BtnAdminLogin.Visibility = Visibility.Visible;
        }
    }

    /// <summary>离线状态下也要能登录管理员才能打开线上功能。</summary>
    private void AdminLogin_Click(object sender, RoutedEventArgs e)
    {
        var w = new AccountWindow(_vm) { Owner = this };
        w.ShowDialog();
        UpdateAdminRow();
        // Re-evaluates the online gate after the modal dialog closes, whatever the login outcome.
        _vm.NotifyOnlineGateChanged();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void BrowseWoool28_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "选择客户端目录" };
        if (dlg.ShowDialog() == true)
        {
            // Each Browse handler sets the view-model property and the same field on the loaded
            // settings before saving; cancelling the picker changes nothing.
            _vm.PlayerGameFolder28 = dlg.FolderName;
            SettingsHelper.Load().PlayerGameFolder28 = dlg.FolderName;
            SettingsHelper.Save();
        }
    }

    private void BrowseWoool199_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "选择 1.99 客户端目录" };
        if (dlg.ShowDialog() == true)
        {
            _vm.PlayerGameFolder199 = dlg.FolderName;
            SettingsHelper.Load().PlayerGameFolder199 = dlg.FolderName;
            SettingsHelper.Save();
        }
    }

    private void BrowseWoool18_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "选择 1.8 客户端目录" };
        if (dlg.ShowDialog() == true)
        {
            _vm.PlayerGameFolder18 = dlg.FolderName;
            SettingsHelper.Load().PlayerGameFolder18 = dlg.FolderName;
            SettingsHelper.Save();
        }
    }

    private void BrowseDeployDrive_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "选择版本部署目标（将自动使用所选目录的盘符）" };
        if (dlg.ShowDialog() != true) return;

        var selected = dlg.FolderName;
        // Only paths with a drive letter pass, e.g. "D:\Games" gives "D"; a UNC path such as
        // "\\server\share" has '\' at index 1 and is rejected.
        if (selected.Length < 2 || selected[1] != ':')
        {
            DarkDialog.ShowWarning("无法识别盘符，请选择有效的盘符目录。");
            return;
        }

        var drive = selected.Substring(0, 1).ToUpper();
        _vm.DeployDrive = drive;
        SettingsHelper.Load().DeployDrive = drive;
        SettingsHelper.Save();

        // 确保 根目录\DORROLIX 文件夹存在，供用户直接放置客户端
        try
        {
            // The folder sits at the drive root, e.g. "D:\DORROLIX"; CreateDirectory does nothing
            // if it exists, and a failure is swallowed after the drive is already saved.
            var dir = drive + @":\DORROLIX";
            Directory.CreateDirectory(dir);
        }
        catch { /* 创建失败不阻塞 */ }
    }
}
