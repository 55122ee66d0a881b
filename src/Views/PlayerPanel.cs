/*
 * Turns clicks and list gestures in the player panel into calls on the MainViewModel held in its
 * DataContext, and most handlers return early when the context is some other type. Connecting
 * takes a four-character share code, and the same button disconnects when a connection is already
 * open. Other handlers copy the current code with retries, send votes and show the returned
 * counts, launch the game with a saved account, and manage the recent-games and recent-accounts
 * lists. Account dialogs are owned by the containing window. The lobby detail overlay can be
 * hidden locally, and each new connection clears that override.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views;

public partial class PlayerPanel : UserControl
{
    private CancellationTokenSource? _searchCts;
    private bool _isConnecting = false;
    private bool _detailHidden;
    /// <summary>
    /// Cached from the named overlay element so the hide handler and the connection callback act on
    /// the same element.
    /// </summary>
    private Border? _lobbyDetailOverlay;

    public PlayerPanel()
    {
        InitializeComponent();
        _lobbyDetailOverlay = LobbyDetailOverlay;

        // Runs on every DataContext change, and each MainViewModel assigned here gets its own
        // PropertyChanged subscription.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
            {
                vm.PropertyChanged += (_, e) =>
                {
                    // Reacts only when IsConnected turns true, so a disconnect leaves the overlay
                    // as it was.
                    if (e.PropertyName == nameof(vm.IsConnected) && vm.IsConnected)
                    {
                        _detailHidden = false;
                        // HideDetail_Click 设的本地值会压住样式触发器；新的连接要重新显示详情。
                        Dispatcher.BeginInvoke(() => _lobbyDetailOverlay?.ClearValue(VisibilityProperty));
                    }
                };
            }
        };

        Loaded += (_, _) =>
        {
        };
    }

    private void HideDetail_Click(object sender, RoutedEventArgs e)
    {
        // The local Collapsed value stays in force until the next connection clears it.
        _detailHidden = true;
        if (_lobbyDetailOverlay != null)
            _lobbyDetailOverlay.Visibility = Visibility.Collapsed;
    }

    private async void QuickConnect_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // The button toggles: while connected, a click disconnects, and the string passed only
        // names the caller.
        if (vm.IsConnected)
        {
            vm.DisconnectClient("QuickConnect_Click");
            return;
        }

        // Trim then ToUpper, so " ab1c " becomes "AB1C" and is accepted, while "AB-1" fails
        // because '-' is neither letter nor digit; a null ManualGameID yields a null code that
        // IsNullOrWhiteSpace rejects.
        var code = vm.ManualGameID?.Trim().ToUpper();
        if (string.IsNullOrWhiteSpace(code) || code.Length != 4 || !code.All(char.IsLetterOrDigit))
        {
            DarkDialog.ShowWarning("请输入有效的4位分享码");
            return;
        }

        _isConnecting = true;
        await vm.ConnectToGameById(code);
        _isConnecting = false;
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no game code is current.
        if (DataContext is MainViewModel vm && !string.IsNullOrWhiteSpace(vm.CurrentGameId))
        {
            var code = vm.CurrentGameId;
            // 剪贴板可能被其他程序短暂占用，带几次重试，失败时不抛异常。
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    // Passing true asks the clipboard to keep the text after this application
                    // exits.
                    Clipboard.SetDataObject(code, true);
                    return;
                }
                catch
                {
                    // Each failed attempt blocks the UI thread for 60 ms, so five failures wait
                    // 300 ms in total before the warning.
                    System.Threading.Thread.Sleep(60);
                }
            }
            DarkDialog.ShowWarning("复制失败，剪贴板被其他程序占用，请手动选择分享码复制。");
        }
    }

    private async void Vote_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || DataContext is not MainViewModel vm) return;
        if (!vm.IsLoggedIn) { DarkDialog.ShowWarning("请先登录GGM账号后再投票"); return; }

        var gameId = vm.CurrentGameId;
        if (string.IsNullOrWhiteSpace(gameId)) return;

        // A missing Tag becomes "0" and the click is ignored; any nonzero value from the button's
        // Tag is sent as the vote.
        var vote = int.Parse(btn.Tag?.ToString() ?? "0");
        if (vote == 0) return;

        // A new ApiService is built for each vote and aimed at the view model's current ServerUrl.
        var api = new ApiService(vm.ServerUrl);
        var counts = await api.VoteGame(gameId, vote);

        // Matches only when VoteGame returns a pair of counts; otherwise both button labels keep
        // their previous text.
        if (counts is (int likes, int dislikes))
        {
            BtnLike.Content = $"👍 赞 {likes}";
            BtnDislike.Content = $"👎 踩 {dislikes}";
        }
    }

    private void VoteLogin_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        var window = new AccountWindow(vm)
        {
            Owner = Window.GetWindow(this),
        };
        DialogDimmer.ShowDimmed(window);
    }

    private void LaunchGame_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.LaunchGameCommand.Execute(null);
    }

    private void QuickRegister_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // A blank engine name passes a null profile to the register window instead of parsing the
        // name.
        var ep = string.IsNullOrWhiteSpace(vm.EffectiveEngine) ? null : EngineProfile.FromDisplayName(vm.EffectiveEngine);
        var win = new QuickRegisterWindow(vm, ep) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var win = new QuickChangePasswordWindow(vm) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    private void GetBackPassword_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var win = new QuickGetBackPasswordWindow(vm) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }


    private async void RecentAccount_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // A direct cast, so this handler expects to be attached to a ListBox.
        var listBox = (System.Windows.Controls.ListBox)sender;
        if (listBox.SelectedItem is not RecentAccountEntry entry) return;

        // The chosen credentials are put on the view model and saved to settings before the launch
        // starts.
        vm.GameLoginAccount = entry.Account;
        vm.GameLoginPassword = entry.Password;
        vm.SaveSettings();
        // The auto-login call below starts only after LaunchGame's task has completed.
        await vm.LaunchGame();

        // Auto-login to game server (runs in background)
        _ = Helpers.AutoLoginHelper.TryAutoLogin(entry.Account, entry.Password);
    }

    private void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Here the button's Tag carries the RecentAccountEntry object itself.
        if (sender is Button btn && btn.Tag is RecentAccountEntry entry)
        {
            if (DarkDialog.ShowConfirm("Delete account " + entry.Account + "?"))
                vm.RemoveRecentAccount(entry);
        }
    }


    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (DarkDialog.ShowConfirm("Disconnect from game?"))
            vm.DisconnectClient("Disconnect_Click");
    }

    private void RecentTag_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (sender is not FrameworkElement border) return;
        // The clicked element's own DataContext is the RecentGameInfo item from the template, not
        // the panel's view model.
        if (border.DataContext is not RecentGameInfo info) return;

        // The connection task is not awaited, so the handler returns at once.
        _ = vm.ConnectToGameById(info.GameId);
    }

    private void RemoveRecent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (DataContext is not MainViewModel vm) return;

        // Unlike account deletion, this Tag holds the game id as text.
        var gameId = btn.Tag?.ToString();
        if (string.IsNullOrWhiteSpace(gameId)) return;

        // Only the first entry with a matching id is removed, and later duplicates stay in the
        // list.
        var item = vm.RecentGames.FirstOrDefault(g => g.GameId == gameId);
        if (item != null)
            vm.RecentGames.Remove(item);
    }

    private void RefreshRecentTags(System.Windows.Controls.ItemsControl items)
    {
    }

    private void AddAccountBtns()
    {
    }

    private async void SearchWooolPath_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // Disabling the button stops repeat clicks from starting a second search, and the finally
        // block turns it back on even if the search throws.
        if (sender is Button btn) btn.IsEnabled = false;
        try
        {
            // 目录查找放到后台线程；搜到一个就直接用。
            var path = await System.Threading.Tasks.Task.Run(GameFolderDialog.SearchGameFolder);

            // A null result means the search found no folder.
            if (path != null)
            {
                vm.PlayerGameFolderPath = path;
                // Save takes no argument, so the path is set on the object returned by Load before
                // saving.
                var s = Helpers.SettingsHelper.Load();
                s.PlayerGameFolderPath = path;
                Helpers.SettingsHelper.Save();
                DarkDialog.ShowInfo("已找到: " + path);
            }
            else
            {
                DarkDialog.ShowWarning("未找到传奇世界客户端，请手动浏览选择。");
            }
        }
        finally
        {
            if (sender is Button btn2) btn2.IsEnabled = true;
        }
    }

    private void BrowseMirPath_Click(object sender, RoutedEventArgs e)
    {

    }

    private void SearchMirPath_Click(object sender, RoutedEventArgs e)
    {

    }

    private void DeployDrive_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {

    }

    private void EditDeployDrive_Click(object sender, RoutedEventArgs e)
    {

    }

    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // A null log or a busy clipboard is ignored, with a single attempt and no retry.
            try { Clipboard.SetText(vm.LogText); } catch { }
        }
    }
}
