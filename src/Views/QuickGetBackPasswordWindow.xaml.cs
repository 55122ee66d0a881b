using System;
using System.Windows;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Helpers.AftProtocol;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views;

/// <summary>找回游戏账号密码：AFT 引擎走 AftProtocolClient，其它引擎走 LoginGate 找回密码封包。</summary>
public partial class QuickGetBackPasswordWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly EngineProfile? _profile;

    public QuickGetBackPasswordWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        _profile = string.IsNullOrWhiteSpace(vm.EffectiveEngine) ? null : EngineProfile.FromDisplayName(vm.EffectiveEngine);
        // 预填快速注册时保存的密保资料。
        TxtAccount.Text = vm.GameLoginAccount ?? "";
        TxtQuestion1.Text = vm.RegQuestion1 ?? "";
        TxtAnswer1.Text = vm.RegAnswer1 ?? "";
        TxtQuestion2.Text = vm.RegQuestion2 ?? "";
        TxtAnswer2.Text = vm.RegAnswer2 ?? "";
        TxtBirthDate.Text = vm.RegBirthDate ?? "";
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void GetBack_Click(object sender, RoutedEventArgs e)
    {
        var account = TxtAccount.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(account)) { DarkDialog.ShowWarning("请输入游戏账号"); return; }
        var q1 = TxtQuestion1.Text?.Trim() ?? "";
        var a1 = TxtAnswer1.Text?.Trim() ?? "";
        var q2 = TxtQuestion2.Text?.Trim() ?? "";
        var a2 = TxtAnswer2.Text?.Trim() ?? "";
        var birth = TxtBirthDate.Text?.Trim() ?? "";

        GetBackBtn.IsEnabled = false;
        LoadingOverlay.Visibility = Visibility.Visible;
        try
        {
            string? password = null;
            string detail;
            if (AftEngineInfo.IsAft(_profile?.Name))
            {
                StatusText.Text = "连接服务器并找回...";
                await using var aftClient = new AftProtocolClient("127.0.0.1", 7000, null);
                await aftClient.ConnectAsync();
                var r = await aftClient.GetBackPasswordAsync(account, q1, a1, q2, a2, birth);
                if (r.Ok) password = r.Text ?? "";
                detail = r.Outcome == AftOutcome.Timeout ? "TIMEOUT" : r.Detail;
            }
            else
            {
                // 成功时应答为 "SUCCESS:密码"。
                var resp = await GamePacketHelper.SendGetBackPasswordPacket(account, q1, a1, q2, a2, birth, "127.0.0.1", 7000);
                if (resp.StartsWith("SUCCESS:", StringComparison.Ordinal)) password = resp.Substring("SUCCESS:".Length);
                detail = resp;
            }

            if (password != null)
            {
                _vm.AddRecentAccount(account, password, _vm.ConnectedServerName);
                _vm.SaveSettingsCommand.Execute(null);
                DarkDialog.ShowInfo($"游戏账号 {account} 的密码为：{password}");
                Close();
            }
            else if (detail.Contains("TIMEOUT"))
                DarkDialog.ShowWarning("找回超时，请稍后再试。");
            else
                DarkDialog.ShowWarning($"找回失败: {detail}");
        }
        catch (Exception ex)
        {
            DarkDialog.ShowWarning($"找回错误: {ex.Message}");
        }
        finally
        {
            GetBackBtn.IsEnabled = true;
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }
}
