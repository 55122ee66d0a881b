using System;
using System.Windows;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Helpers.AftProtocol;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views;

/// <summary>修改游戏账号密码：AFT 引擎走 AftProtocolClient，其它引擎走 LoginGate 修改密码封包。</summary>
public partial class QuickChangePasswordWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly EngineProfile? _profile;

    public QuickChangePasswordWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        _profile = string.IsNullOrWhiteSpace(vm.EffectiveEngine) ? null : EngineProfile.FromDisplayName(vm.EffectiveEngine);
        TxtAccount.Text = vm.GameLoginAccount ?? "";
        TxtOldPassword.Text = vm.GameLoginPassword ?? "";
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void Change_Click(object sender, RoutedEventArgs e)
    {
        var account = TxtAccount.Text?.Trim() ?? "";
        var oldPassword = TxtOldPassword.Text?.Trim() ?? "";
        var newPassword = TxtNewPassword.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(account)) { DarkDialog.ShowWarning("请输入游戏账号"); return; }
        if (string.IsNullOrWhiteSpace(oldPassword)) { DarkDialog.ShowWarning("请输入原密码"); return; }
        if (string.IsNullOrWhiteSpace(newPassword)) { DarkDialog.ShowWarning("请输入新密码"); return; }
        if (newPassword != TxtNewPasswordConfirm.Text?.Trim()) { DarkDialog.ShowWarning("两次输入的新密码不一致"); return; }

        ChangeBtn.IsEnabled = false;
        LoadingOverlay.Visibility = Visibility.Visible;
        try
        {
            bool ok;
            string detail;
            if (AftEngineInfo.IsAft(_profile?.Name))
            {
                StatusText.Text = "连接服务器并修改...";
                await using var aftClient = new AftProtocolClient("127.0.0.1", 7000, null);
                await aftClient.ConnectAsync();
                var r = await aftClient.ChangePasswordAsync(account, oldPassword, newPassword);
                ok = r.Ok;
                detail = r.Outcome == AftOutcome.Timeout ? "TIMEOUT" : r.Detail;
            }
            else
            {
                var resp = await GamePacketHelper.SendChangePasswordPacket(account, oldPassword, newPassword, "127.0.0.1", 7000);
                ok = resp == "SUCCESS";
                detail = resp;
            }

            if (ok)
            {
                // 新密码写回最近账号与自动登录设置。
                _vm.AddRecentAccount(account, newPassword, _vm.ConnectedServerName);
                if (string.Equals(_vm.GameLoginAccount, account, StringComparison.Ordinal))
                    _vm.GameLoginPassword = newPassword;
                _vm.SaveSettingsCommand.Execute(null);
                DarkDialog.ShowInfo($"游戏账号 {account} 密码已修改。");
                Close();
            }
            else if (detail.Contains("TIMEOUT"))
                DarkDialog.ShowWarning("修改超时，请稍后用新密码尝试登录。");
            else
                DarkDialog.ShowWarning($"修改失败: {detail}");
        }
        catch (Exception ex)
        {
            DarkDialog.ShowWarning($"修改错误: {ex.Message}");
        }
        finally
        {
            ChangeBtn.IsEnabled = true;
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }
}
