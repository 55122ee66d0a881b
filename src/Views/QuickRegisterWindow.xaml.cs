/*
 * Collects a game account and password, checks their lengths against limits taken from the
 * optional engine profile, then saves the entered fields into the shared view model and persists
 * them before any network call. Registration then goes one of two ways. If the profile name is
 * recognised by AftEngineInfo.IsAft, it goes through AftProtocolClient. Otherwise it goes through
 * GamePacketHelper, which reports progress as text. Each outcome becomes a dialog. Only success
 * records the account as recent, saves settings again and closes the window. The button and
 * loading overlay are restored in every case.
 */
using System.Windows;
using ObbeLix.Client.ViewModels;
using ObbeLix.Client.Helpers;
using System.Linq;

namespace ObbeLix.Client.Views;

public partial class QuickRegisterWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly EngineProfile? _profile;

    /// <summary>
    /// The account and first question/answer are pre-filled from the view model, while both
    /// password boxes always start empty. When the user is already logged in, the question/answer
    /// boxes become read-only. A left-button press on any part of the window that doesn't handle it
    /// itself starts a drag.
    /// </summary>
    public QuickRegisterWindow(MainViewModel vm, EngineProfile? profile = null)
    {
        InitializeComponent();
        _vm = vm;
        _profile = profile;

        TxtAccount.Text = vm.GameLoginAccount ?? "";
        TxtPassword.Text = "";
        TxtPasswordConfirm.Text = "";
        TxtQuestion1.Text = vm.RegQuestion1 ?? "";
        TxtAnswer1.Text = vm.RegAnswer1 ?? "";
        if (vm.IsLoggedIn) SetReadOnly(TxtQuestion1, TxtAnswer1);
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
    }
    /// <summary>
    /// Read-only boxes are also dimmed to 70% opacity so the locked state is visible.
    /// </summary>
    private static void SetReadOnly(params System.Windows.Controls.TextBox[] boxes) { foreach (var b in boxes) { b.IsReadOnly = true; b.Opacity = 0.7; } }

    private void Close_Click(object sender, RoutedEventArgs e)
        => Close();

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        var account = TxtAccount.Text?.Trim();
        var password = TxtPassword.Text?.Trim();
        var confirm = TxtPasswordConfirm.Text?.Trim();

        // The account limit is the profile's AccountMax when `_profile?.AccountMax` gives a value,
        // otherwise 10 for this engine and 16 for any other. It is raised to at least 4 so the
        // 4-to-max range is never empty: a limit of 2 becomes 4, which allows exactly four
        // characters. The password has no upper bound unless the profile supplies one.
        bool isAftProfile = ObbeLix.Client.Helpers.AftProtocol.AftEngineInfo.IsAft(_profile?.Name);
        int aftAcctMax = _profile?.AccountMax ?? (isAftProfile ? 10 : 16);
        if (aftAcctMax < 4) aftAcctMax = 4;
        int aftPwdMax = _profile?.PasswordMax ?? int.MaxValue;

        // The checks run in order and stop at the first failure. Both passwords are trimmed before
        // being compared, so surrounding spaces never cause a mismatch.
        if (string.IsNullOrWhiteSpace(account)) { DarkDialog.ShowWarning("请输入游戏账号"); return; }
        if (account.Length < 4 || account.Length > aftAcctMax) { DarkDialog.ShowWarning($"账号长度必须在4-{aftAcctMax}位之间"); return; }
        if (string.IsNullOrWhiteSpace(password)) { DarkDialog.ShowWarning("请输入登陆密码"); return; }
        if (password.Length > aftPwdMax) { DarkDialog.ShowWarning($"密码不能超过{aftPwdMax}位"); return; }
        if (password != confirm) { DarkDialog.ShowWarning("两次输入的密码不一致"); return; }

        var q1 = TxtQuestion1.Text?.Trim() ?? "";
        var a1 = TxtAnswer1.Text?.Trim() ?? "";

        // 保存购物券问题到 ViewModel 并持久化
        _vm.GameLoginAccount = account;
        _vm.GameLoginPassword = password;
        // The real name, birth date and second question/answer are fixed values, and the same ones
        // are sent on both registration paths. Because settings are saved here, the entered values
        // persist even if registration later fails.
        _vm.RegRealName = "玩家";
        _vm.RegBirthDate = "1980/01/01";
        _vm.RegQuestion1 = q1;
        _vm.RegAnswer1 = a1;
        _vm.RegQuestion2 = "123";
        _vm.RegAnswer2 = "123";
        _vm.SaveSettingsCommand.Execute(null);

        // These are set before the try so the finally block can undo them after success, a failure
        // dialog or an exception alike.
        RegBtn.IsEnabled = false;
        LoadingOverlay.Visibility = Visibility.Visible;

        try
        {
            if (ObbeLix.Client.Helpers.AftProtocol.AftEngineInfo.IsAft(_profile?.Name))
            {
                StatusText.Text = "连接服务器并注册...";
                // `await using` disposes the client when this branch ends, which is after the
                // result dialog has been dismissed.
                await using var aftClient = new ObbeLix.Client.Helpers.AftProtocol.AftProtocolClient(
                    "127.0.0.1", 7000, null);
                await aftClient.ConnectAsync();
                // AftRegisterInfo takes the birth date before the second question/answer, while
                // SendRegisterPacket below takes it after them, so argument order differs between
                // the two paths.
                var aftResult = await aftClient.RegisterAsync(new ObbeLix.Client.Helpers.AftProtocol.AftRegisterInfo(
                    account, password, "玩家", q1, a1, "1980/01/01", "123", "123"));
                if (aftResult.Ok)
                {
                    // Recent accounts are stored together with the connected server name. Any
                    // other outcome leaves the window open so the user can retry.
                    _vm.AddRecentAccount(account, password, _vm.ConnectedServerName);
                    DarkDialog.ShowInfo($"游戏账号 {account} 注册成功！");
                    _vm.GameLoginAccount = account;
                    _vm.GameLoginPassword = password;
                    _vm.SaveSettingsCommand.Execute(null);
                    Close();
                }
                else if (aftResult.Ident == 505 && aftResult.Recog == 0)
                    DarkDialog.ShowWarning($"账号「{account}」已存在，请换一个账号名试试。");
                else if (aftResult.Outcome == ObbeLix.Client.Helpers.AftProtocol.AftOutcome.Timeout)
                    DarkDialog.ShowWarning("注册超时，请稍后在登录界面尝试登录。");
                else
                    DarkDialog.ShowWarning($"注册失败: {aftResult.Detail}");
            }
            else
            {
            // The status callback may run off the UI thread, so it updates StatusText through
            // Dispatcher.Invoke.
            string resp = await GamePacketHelper.SendRegisterPacket(
                account,
                password,
                "玩家",
                q1,         // 购物券密码问题1
                a1,          // 购物券密码答案1
                "123",      // 密码问题2
                "123",      // 密码答案2
                "1980/01/01",
                "127.0.0.1", 7000,
                null,
                _profile,
                (status) => Dispatcher.Invoke(() => StatusText.Text = status)
            );

            // Order matters here. The exact "FAIL(0)" has to be tested before the general
            // Contains("FAIL") test, or the duplicate-account message would never appear. A reply
            // containing none of the markers is treated as "sent but unconfirmed", and the window
            // stays open.
            if (resp == "SUCCESS")
            {
                _vm.AddRecentAccount(account, password, _vm.ConnectedServerName);
                DarkDialog.ShowInfo($"游戏账号 {account} 注册成功！");
                _vm.GameLoginAccount = account;
                _vm.GameLoginPassword = password;
                _vm.SaveSettingsCommand.Execute(null);
                Close();
            }
            else if (resp == "FAIL(0)")
            {
                DarkDialog.ShowWarning($"账号「{account}」已存在，请换一个账号名试试。");
            }
            else if (resp.Contains("FAIL"))
            {
                DarkDialog.ShowWarning(resp);
            }
            else if (resp.Contains("TIMEOUT"))
            {
                DarkDialog.ShowWarning("注册超时，请稍后在登录界面尝试登录。");
            }
            else if (resp.Contains("ERROR"))
            {
                DarkDialog.ShowWarning($"注册失败: {resp}");
            }
            else
            {
                DarkDialog.ShowInfo("注册请求已发送，请尝试登录验证。");
            }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from connecting or sending are shown as a warning and the window stays
            // open.
            DarkDialog.ShowWarning($"注册错误: {ex.Message}");
        }
        finally
        {
            RegBtn.IsEnabled = true;
            LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }
}
