/*
 * Runs the account window, where a login form, a registration form and a user panel share one
 * window; only one panel is shown at a time and the window height changes to match. Login and
 * registration go through MainViewModel, and on success LoginSuccess switches to the user panel,
 * which loads the VIP state and the stone ledger into the order grid. Saved settings fill in the
 * user name, and also the password when the remember box was ticked, and are written back after
 * each successful login. A separate ApiService, built from the saved relay URL and token, is used
 * only for the published-page lookup behind ledger double-clicks.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.ViewModels;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Views
{
    public partial class AccountWindow : Window
    {
        private readonly MainViewModel _vm;
        /// <summary>
        /// Built from settings rather than shared with the view model; it is used only by
        /// OpenPageDetail and passed on to PageDetailWindow.
        /// </summary>
        private readonly ApiService _api;

        public AccountWindow(MainViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _api = new ApiService(SettingsHelper.Load().RelayServerUrl);

            var saved = SettingsHelper.Load().AuthToken;
            if (!string.IsNullOrWhiteSpace(saved)) _api.SetToken(saved);
            Owner = Application.Current?.MainWindow;
            DataContext = vm;

            var settings = SettingsHelper.Load();
            TxtUsername.Text = settings.LastUsername ?? "";

            // The password box is filled only when the remember flag is set; otherwise the box
            // stays empty and the checkbox is unticked.
            if (settings.RememberDorrolixPassword)
            {
                ChkRememberPass.IsChecked = true;
                TxtPassword.Password = settings.LastDorrolixPassword ?? "";
            }
            else
            {
                ChkRememberPass.IsChecked = false;
            }

            // When the window opens while already logged in, it skips the login form and goes
            // straight to the user panel.
            if (vm.IsLoggedIn)
                ShowUserPanel();
        }

        /// <summary>
        /// This is async void, so callers cannot await it and their code runs on before the account
        /// refresh and ledger load finish. The panel switch and the height change happen first, so
        /// the panel shows with the loading label while the awaits run.
        /// </summary>
        private async void ShowUserPanel()
        {
            AccountTitle.Text     = "用户面板";
            PanelLogin.Visibility     = Visibility.Collapsed;
            PanelRegister.Visibility  = Visibility.Collapsed;
            PanelUser.Visibility      = Visibility.Visible;
            Height                    = 620;

            LblLoading.Visibility     = Visibility.Visible;
            await _vm.RefreshAccountInfo();
            UserDisplayName.Text = _vm.Username;
            // A blank id is shown as "-", but the tooltip still carries the raw value.
            UserPermanentId.Text = string.IsNullOrWhiteSpace(_vm.PermanentGameId)
                ? "-" : _vm.PermanentGameId;
            UserPermanentId.ToolTip = _vm.PermanentGameId;

            if (_vm.IsVipValid)
            {
                UserVipStatus.Text       = "VIP 会员";
                UserVipStatus.Foreground = StatusBrushes.Gold;
                VipExpiryText.Text       = "到期 " + _vm.VipExpiresAt;
                VipExpiryText.Visibility = Visibility.Visible;
                // The recharge link appears only for a VIP with a non-blank recharge URL, and
                // VipRecharge_Click checks the URL again.
                VipRechargeLink.Visibility = string.IsNullOrWhiteSpace(_vm.VipRechargeUrl)
                    ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                UserVipStatus.Text       = "普通用户";
                // FindResource throws if the LiteTextSecondary key cannot be found.
                UserVipStatus.Foreground = (Brush)FindResource("LiteTextSecondary");
                VipExpiryText.Visibility = Visibility.Collapsed;
                VipRechargeLink.Visibility = Visibility.Collapsed;
            }

            LblLoading.Visibility    = Visibility.Visible;
            // The ledger loads after the account refresh, and LoadOrders then reads
            // _vm.StoneLedger and hides the loading label.
            await _vm.LoadStoneLedger();
            LoadOrders();
        }

        /// <summary>
        /// Binds the stone ledger to the grid. With 3 entries the grid shows and the count reads "共
        /// 3 条". With none, the empty label shows and the count is cleared, while the grid's
        /// ItemsSource and visibility stay as they were.
        /// </summary>
        private void LoadOrders()
        {
            var orders = _vm.StoneLedger;
            LblLoading.Visibility    = Visibility.Collapsed;

            if (orders.Count > 0)
            {
                OrderGrid.ItemsSource = orders;
                OrderGrid.Visibility  = Visibility.Visible;
                LblEmpty.Visibility   = Visibility.Collapsed;
                LblOrderCount.Text    = $"共 {orders.Count} 条";
            }
            else
            {
                LblEmpty.Visibility = Visibility.Visible;
                LblOrderCount.Text  = "";
            }
        }

        /// <summary>
        /// Refreshes account info and then switches to the user panel, which also runs its own
        /// refresh before it reads the fields.
        /// </summary>
        private async void LoginSuccess()
        {
            await _vm.RefreshAccountInfo();
            ShowUserPanel();
        }

        /// <summary>
        /// The dialog only collects and checks input. The change is sent through the view model
        /// after the dialog returns true, and a null message falls back to "修改失败".
        /// </summary>
        private async void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ChangePasswordDialog();
            // This replaces the main-window owner set in the dialog's constructor, so the dialog
            // belongs to this account window.
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                var (ok, msg) = await _vm.ChangePlayerPassword(dlg.OldPassword, dlg.NewPassword);
                if (ok)
                    DarkDialog.ShowInfo("密码修改成功");
                else
                    DarkDialog.ShowWarning(msg ?? "修改失败");
            }
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            _vm.LogoutCommand.Execute(null);
            Close();
        }

        private void VipRecharge_Click(object sender, MouseButtonEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_vm.VipRechargeUrl))
            {
                // UseShellExecute lets the shell open the URL with its default handler; any
                // failure to launch is ignored.
                try { Process.Start(new ProcessStartInfo(_vm.VipRechargeUrl) { UseShellExecute = true }); }
                catch { }
            }
        }

        /// <summary>
        /// The title bar and the content area both drag the window, but only on the left button.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Content_DragMove(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Switching panels carries the typed user name across so it need not be typed again, and
        /// SwitchToLogin copies it back.
        /// </summary>
        private void SwitchToRegister_Click(object sender, RoutedEventArgs e)
        {
            AccountTitle.Text            = "账号注册";
            PanelLogin.Visibility        = Visibility.Collapsed;
            PanelRegister.Visibility     = Visibility.Visible;
            PanelUser.Visibility         = Visibility.Collapsed;
            Height                       = 510;
            RegUsername.Text             = TxtUsername.Text;
        }

        private void SwitchToLogin_Click(object sender, RoutedEventArgs e)
        {
            AccountTitle.Text            = "账号登录";
            PanelLogin.Visibility        = Visibility.Visible;
            PanelRegister.Visibility     = Visibility.Collapsed;
            PanelUser.Visibility         = Visibility.Collapsed;
            Height                       = 510;
            TxtUsername.Text             = RegUsername.Text;
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // Both fields are trimmed, so spaces around the user name or password are dropped
            // before they are checked and sent.
            var user = TxtUsername.Text?.Trim();
            var pass = TxtPassword.Password?.Trim();

            if (string.IsNullOrWhiteSpace(user))
            {
                DarkDialog.ShowWarning("请输入用户名");
                return;
            }
            if (string.IsNullOrWhiteSpace(pass))
            {
                DarkDialog.ShowWarning("请输入密码");
                return;
            }

            try
            {
                // A null result means failure, with an optional error text; exceptions are
                // reported separately by the catch.
                var (result, error) = await _vm.LoginUser(user, pass);
                if (result != null)
                {
                    // Settings change only after a successful login. Unticking the box writes an
                    // empty string, which removes any password remembered before.
                    var settings = SettingsHelper.Load();
                    settings.LastUsername = user;
                    settings.RememberDorrolixPassword = ChkRememberPass.IsChecked == true;
                    if (settings.RememberDorrolixPassword)
                    {
                        settings.LastDorrolixPassword = pass;
                    }
                    else
                    {
                        settings.LastDorrolixPassword = "";
                    }
                    SettingsHelper.Save();

                    // This is not awaited: LoginSuccess is async void, so Login_Click returns
                    // while the panel loads.
                    LoginSuccess();
                }
                else
                {
                    DarkDialog.ShowWarning(error ?? "登录失败");
                }
            }
            catch (Exception ex)
            {
                DarkDialog.ShowWarning("登录错误: " + ex.Message);
            }
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            // ForgotPassword reads the user name from LoginUsername.
            _vm.LoginUsername = TxtUsername.Text?.Trim() ?? "";
            _vm.ForgotPasswordCommand.Execute(null);
        }

        /// <summary>
        /// Registers with only a user name and password. The real name is empty, the birth date is
        /// fixed at "1980/01/01", and both recovery questions and answers are new RandomToken
        /// values.
        /// </summary>
        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            var user    = RegUsername.Text?.Trim();
            var pass    = RegPassword.Password?.Trim();
            var passCon = RegPasswordConfirm.Password?.Trim();

            if (string.IsNullOrWhiteSpace(user))
            {
                DarkDialog.ShowWarning("请输入用户名");
                return;
            }
            if (string.IsNullOrWhiteSpace(pass))
            {
                DarkDialog.ShowWarning("请输入密码");
                return;
            }
            // Equality is checked after trimming, so "abc " and "abc" count as a match.
            if (pass != passCon)
            {
                DarkDialog.ShowWarning("两次输入的密码不一致");
                return;
            }

            try
            {
                var q1 = RandomToken(); var a1 = RandomToken(); var q2 = RandomToken(); var a2 = RandomToken();
                var (result, error) = await _vm.RegisterUser(user, pass, "", q1, a1, q2, a2, "1980/01/01");
                if (result != null)
                {
                    // The generated values passed to RegisterUser are placed on the view model
                    // before SaveSettingsCommand runs, so the command sees the same data.
                    _vm.RegRealName    = "";
                    _vm.RegBirthDate   = "1980/01/01";
                    _vm.RegQuestion1   = q1;
                    _vm.RegAnswer1     = a1;
                    _vm.RegQuestion2   = q2;
                    _vm.RegAnswer2     = a2;
                    _vm.SaveSettingsCommand.Execute(null);
                    LoginSuccess();
                }
                else
                    DarkDialog.ShowWarning(error ?? "注册失败");
            }
            catch (Exception ex)
            {
                DarkDialog.ShowWarning("注册错误: " + ex.Message);
            }
        }

        // A recovery question or answer for a new account: 3 characters drawn from the 62-character
        // alphabet; GetInt32(62) yields 0..61, which exactly covers the indexes. That gives 62^3 =
        // 238,328 possible values.
        internal static string RandomToken()
        {
            var chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return new string(new[]
            {
                chars[RandomNumberGenerator.GetInt32(62)],
                chars[RandomNumberGenerator.GetInt32(62)],
                chars[RandomNumberGenerator.GetInt32(62)]
            });
        }

        /// <summary>
        /// Each row's text uses the TextPrimary resource, and the as-cast gives null if that
        /// resource is not a Brush.
        /// </summary>
        private void OrderGrid_LoadingRow(object sender, DataGridRowEventArgs e)
            => e.Row.Foreground = FindResource("TextPrimary") as Brush;

        private void OrderGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a selected entry of type "fast_download" with a non-blank Ref opens anything,
            // and its Ref is used as the page id.
            if (OrderGrid.SelectedItem is not StoneLedgerEntry entry) return;
            if (entry.Type != "fast_download" || string.IsNullOrWhiteSpace(entry.Ref)) return;
            OpenPageDetail(entry.Ref);
        }

        /// <summary>
        /// Fetches the full list of published pages and looks up the id locally. An unknown id, or
        /// any exception from the fetch or the window, ends quietly with no message.
        /// </summary>
        private async void OpenPageDetail(string pageId)
        {
            try
            {
                var pages = await _api.GetPublishedPages();
                var page = pages.FirstOrDefault(p => p.Id == pageId);
                if (page == null) return;
                var dlg = new PageDetailWindow(page, _api);
                // On close, account info is refreshed without awaiting, so the task is discarded
                // and any error from it goes unobserved.
                dlg.Closed += (_, _) => { _ = _vm.RefreshAccountInfo(); };
                dlg.ShowDialog();
            }
            catch { }
        }
    }
}
