/*
 * Lets the host edit a game announcement and manage one patch archive, in one of two modes picked
 * when the window opens. When a public host IP is saved in settings, the patch is kept on this
 * machine through DirectPatchStore and served by DirectPatchServer. Otherwise it is uploaded
 * through ApiService under the view model's share code, and the URL that comes back is stored.
 * PatchUrl, the view model's PatchUrl and the saved settings are kept in step after each upload or
 * delete. UpdatePatchUi redraws the buttons and labels from that state. The caller reads
 * Announcement after the dialog returns true.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ObbeLix.Client.Helpers;
using Microsoft.Win32;
using ObbeLix.Client.Services;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views
{
    public partial class GameSettingsWindow : Window
    {
        /// <summary>
        /// Checked against the folder before zipping, counting every file, including the ones the
        /// zip step later leaves out.
        /// </summary>
        private const int MaxPatchFiles = 50;                     // 补丁文件数上限
        /// <summary>
        /// 200 × 1024 × 1024 = 209,715,200 bytes, compared with the total uncompressed size of the
        /// files, not with the zip.
        /// </summary>
        private const long MaxPatchSize = 200L * 1024 * 1024;     // 补丁大小上限 200MB

        private readonly MainViewModel _vm;
        private readonly ApiService _api;
        private bool _isReadOnly;
        /// <summary>
        /// Fixed for the life of the window; every handler branches on it.
        /// </summary>
        private readonly bool _direct;

        public string Announcement { get; private set; } = "";
        public string PatchUrl { get; private set; } = "";

        public GameSettingsWindow(MainViewModel vm, string? currentAnnouncement, string? currentPatchUrl, bool isReadOnly = false)
        {
            InitializeComponent();
            _vm = vm;
            _isReadOnly = isReadOnly;
            Owner = Application.Current.MainWindow;

            var settings = SettingsHelper.Load();
            _api = new ApiService(settings.RelayServerUrl);
            var token = settings.AuthToken;
            if (!string.IsNullOrWhiteSpace(token))
                _api.SetToken(token);

            // Direct mode depends only on a saved public host IP being present, not on anything
            // the caller passes in.
            _direct = !string.IsNullOrWhiteSpace(SettingsHelper.Load().PublicHostIp);

            TxtAnnouncement.Text = currentAnnouncement ?? "";
            Announcement = currentAnnouncement ?? "";
            PatchUrl = currentPatchUrl ?? "";
            // In direct mode the patch URL passed in is discarded, and the local patch path is
            // used as the non-empty marker.
            if (_direct) PatchUrl = DirectPatchStore.PatchPath;

            if (_direct)
            {
                TxtPatchHint.Text = "选择补丁 Data 文件夹（≤50 个文件，≤200MB），保存在本机，登录器通过公网IP直接下载。";
                LblLocalHint.Visibility = Visibility.Visible;
            }

            UpdatePatchUi();

            if (isReadOnly)
            {
                TxtAnnouncement.IsReadOnly = true;
                BtnSave.IsEnabled = false;
                BtnSave.Content = "只读模式";
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Fire-and-forget refinement of the status label. In direct mode the size comes from the
        /// local store. Otherwise a HEAD request asks for Content-Length. A missing length, an
        /// error status or any exception leaves the label as it was.
        /// </summary>
        private async Task LoadPatchSizeAsync()
        {
            if (string.IsNullOrWhiteSpace(PatchUrl)) return;
            if (_direct)
            {
                // Bytes to megabytes, shown with one decimal, e.g. 5,767,168 bytes gives 5.5 M.
                var mb = DirectPatchStore.Size / 1048576.0;
                LblPatchStatus.Text = $"✅ 本机补丁（{mb:F1} M）";
                return;
            }
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                using var req = new HttpRequestMessage(HttpMethod.Head, PatchUrl);
                using var resp = await http.SendAsync(req);
                if (resp.IsSuccessStatusCode && resp.Content.Headers.ContentLength is > 0)
                {
                    var mb = resp.Content.Headers.ContentLength!.Value / 1048576.0;
                    LblPatchStatus.Text = $"✅ 已上传补丁（{mb:F1} M）";
                }
            }
            catch { }
        }

        /// <summary>
        /// The select and delete buttons are shown mutually exclusively, so at most one patch
        /// exists at a time and a new one can only be chosen after deleting. The status label first
        /// gets plain text, and LoadPatchSizeAsync may replace it later with the size.
        /// </summary>
        private void UpdatePatchUi()
        {
            if (_direct)
            {
                var exists = DirectPatchStore.Exists;
                BtnSelectPatch.Visibility = exists ? Visibility.Collapsed : Visibility.Visible;
                BtnDeletePatch.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
                BtnDeletePatch.IsEnabled = exists;
                LblPatchFile.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
                if (exists)
                {
                    LblPatchFile.Text = "补丁文件：" + DirectPatchStore.PatchPath;
                    LblPatchStatus.Text = "已保存到本机";
                    _ = LoadPatchSizeAsync();
                }
                else LblPatchStatus.Text = "未上传补丁";
                var ip = SettingsHelper.Load().PublicHostIp;
                // Shows the externally reachable address only when an IP is set, using the
                // configured port.
                LblLocalHint.Text = string.IsNullOrWhiteSpace(ip) ? ""
                    : $"对外地址：http://{ip}:{DirectPatchServer.ConfiguredPort}/dorrolix/direct/（需放行该端口）";
                return;
            }

            var hasPatch = !string.IsNullOrWhiteSpace(PatchUrl);
            BtnSelectPatch.Visibility = hasPatch ? Visibility.Collapsed : Visibility.Visible;
            BtnDeletePatch.Visibility = hasPatch ? Visibility.Visible : Visibility.Collapsed;
            BtnDeletePatch.IsEnabled = hasPatch;
            LblPatchFile.Visibility = hasPatch ? Visibility.Visible : Visibility.Collapsed;
            if (hasPatch)
            {
                var trimmed = PatchUrl.TrimEnd('/');
                var idx = trimmed.LastIndexOf('/');
                LblPatchFile.Text = "补丁文件：" + (idx >= 0 ? trimmed[(idx + 1)..] : trimmed);
                LblPatchStatus.Text = "已上传补丁";
                _ = LoadPatchSizeAsync();
            }
            else LblPatchStatus.Text = "未上传补丁";
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void ShowPatchHelp_Click(object sender, RoutedEventArgs e)
        {
            DarkDialog.ShowInfo(_direct
                ? "【补丁使用说明】\n\n" +
                  "1. 点击「选择补丁文件夹」，选择补丁 Data 文件夹\n" +
                  "2. 客户端自动打包并保存到本机 direct\\patch.zip（≤50 个文件，≤200MB）\n" +
                  "3. DORROLIX 在本机提供公告/补丁接口，导出的登录器通过公网IP直接下载\n\n" +
                  "上传新补丁会自动覆盖旧补丁；可随时删除补丁。"
                : "【补丁使用说明】\n\n" +
                  "1. 点击「选择补丁文件夹」，选择补丁 Data 文件夹\n" +
                  "2. 客户端自动打包为 zip 并上传到服务器（≤50 个文件，≤200MB）\n" +
                  "3. 玩家连接游戏后自动下载补丁并解压覆盖到客户端 Data 目录\n\n" +
                  "上传新补丁会自动覆盖旧补丁；可随时删除补丁。");
        }

        /// <summary>
        /// Runs validate, then zip, then a zero-entry check, then either a local save or an upload.
        /// Each failure returns early, and the finally block still re-enables Save and Select.
        /// </summary>
        private async void SelectPatchFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "选择补丁 Data 文件夹" };
            var result = dlg.ShowDialog();
            if (result != true) return;

            var folder = dlg.FolderName;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;

            // 前端拦截：校验文件数量和大小，超过 50 文件 / 200MB 拒绝上传
            try
            {
                // Walks every subfolder; an unreadable folder throws here and is reported by the
                // catch below.
                var allFiles = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                if (allFiles.Length == 0)
                {
                    DarkDialog.ShowWarning("所选文件夹为空，请选择包含补丁文件的 Data 文件夹。");
                    return;
                }
                if (allFiles.Length > MaxPatchFiles)
                {
                    DarkDialog.ShowWarning(
                        $"补丁文件数量 {allFiles.Length} 超过上限 {MaxPatchFiles} 个，已拒绝。");
                    return;
                }
                var totalSize = allFiles.Sum(f => new FileInfo(f).Length);
                if (totalSize > MaxPatchSize)
                {
                    DarkDialog.ShowWarning(
                        $"补丁总大小超过 200MB（当前 {totalSize / 1024 / 1024}MB），已拒绝。");
                    return;
                }
                if (totalSize == 0)
                {
                    DarkDialog.ShowWarning("补丁文件夹内文件总大小为 0，请确认补丁内容。");
                    return;
                }
            }
            catch (Exception ex)
            {
                DarkDialog.ShowWarning("校验补丁文件夹失败: " + ex.Message);
                return;
            }

            // Disabled so the same patch cannot be started twice or saved while packing and
            // uploading.
            BtnSave.IsEnabled = false;
            BtnSelectPatch.IsEnabled = false;
            LblPatchStatus.Text = "正在打包补丁...";

            try
            {
                // 打包过程中不上传 woool.dat / woool.dat.update，避免登录器文件误入补丁包
                var zipPath = await Task.Run(() =>
                {
                    // A GUID in "N" format gives each run its own temp file name.
                    var zip = Path.Combine(Path.GetTempPath(), $"dorrolix_patch_{Guid.NewGuid():N}.zip");
                    using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    {
                        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        {
                            var name = Path.GetFileName(file);
                            if (name.Equals("woool.dat", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("woool.dat.update", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // Entries keep their path relative to the chosen folder with forward
                            // slashes, e.g. "…\Data\map\a.bin" becomes "map/a.bin".
                            var entryName = Path.GetRelativePath(folder, file).Replace('\\', '/');
                            archive.CreateEntryFromFile(file, entryName);
                        }
                    }
                    return zip;
                });

                // Needed because the excluded launcher files can leave a folder that passed
                // validation with nothing to pack. The reader is disposed before the zip is handed
                // on.
                using (var zipCheck = ZipFile.OpenRead(zipPath))
                {
                    if (zipCheck.Entries.Count == 0)
                    {
                        LblPatchStatus.Text = "打包失败：补丁文件夹为空或仅包含登录器文件";
                        DarkDialog.ShowWarning("打包失败：补丁文件夹为空，或只包含 woool.dat/woool.dat.update 等被排除的文件。");
                        return;
                    }
                }

                if (_direct)
                {
                    DirectPatchStore.Save(zipPath);
                    DirectPatchServer.EnsureForCurrentMode();
                    PatchUrl = DirectPatchStore.PatchPath;
                    var publicHost = SettingsHelper.Load().PublicHostIp;
                    // The view model gets the public download URL built from the configured port,
                    // while PatchUrl keeps the local path.
                    _vm.PatchUrl = string.IsNullOrWhiteSpace(publicHost) ? ""
                        : $"http://{publicHost}:{DirectPatchServer.ConfiguredPort}/dorrolix/direct/patch.zip";
                    UpdatePatchUi();
                    var mb = new FileInfo(zipPath).Length / 1048576.0;
                    LblPatchStatus.Text = $"✅ 补丁已保存到本机（{mb:F1} M）";
                    // This message uses the server's actual Port and reports LastError when the
                    // server is not running.
                    DarkDialog.ShowInfo(DirectPatchServer.IsRunning
                        ? $"补丁已保存（{mb:F1} M）。\n\n登录器将通过 http://{publicHost}:{DirectPatchServer.Port}/dorrolix/direct/patch.zip 下载。"
                        : $"补丁已保存（{mb:F1} M），但公告补丁服务未启动：\n{DirectPatchServer.LastError}");
                    return;
                }

                // A remote upload is keyed by the share code, so it is refused until one exists.
                if (string.IsNullOrWhiteSpace(_vm.ShareCode))
                {
                    DarkDialog.ShowWarning("尚未获取分享码，请先开启联机后再上传补丁。");
                    return;
                }

                LblPatchStatus.Text = "正在上传补丁...";
                var (publicUrl, error) = await _api.UploadPatch(zipPath, _vm.ShareCode);

                // An empty URL counts as failure, whatever the error value is.
                if (string.IsNullOrWhiteSpace(publicUrl))
                {
                    LblPatchStatus.Text = "补丁上传失败";
                    DarkDialog.ShowWarning("补丁上传失败: " + (error ?? "未知错误"));
                    return;
                }

                PatchUrl = publicUrl;
                _vm.PatchUrl = publicUrl;
                // Persisted as well as set on the view model, so the last patch URL survives
                // restarts.
                SettingsHelper.Load().LastPatchUrl = publicUrl;
                SettingsHelper.Save();

                var sizeMb = new FileInfo(zipPath).Length / 1048576.0;
                // UpdatePatchUi runs before the label is set, so this success text replaces its
                // generic text. A later HEAD size result may still overwrite it.
                UpdatePatchUi();
                LblPatchStatus.Text = $"✅ 补丁已上传（{sizeMb:F1} M）";
                DarkDialog.ShowInfo($"补丁已上传（{sizeMb:F1} M），玩家连接后会自动下载安装。");
            }
            catch (Exception ex)
            {
                LblPatchStatus.Text = "补丁上传失败";
                DarkDialog.ShowWarning("补丁上传错误: " + ex.Message);
            }
            finally
            {
                BtnSave.IsEnabled = true;
                BtnSelectPatch.IsEnabled = true;
            }
        }

        /// <summary>
        /// The direct branch deletes locally with no network call. The remote branch calls the
        /// server and changes local state only when the call reports ok.
        /// </summary>
        private async void DeletePatch_Click(object sender, RoutedEventArgs e)
        {
            if (_direct)
            {
                if (!DarkDialog.ShowConfirm("确定删除本机补丁？", "删除补丁")) return;
                DirectPatchStore.Delete();
                PatchUrl = "";
                _vm.PatchUrl = "";
                UpdatePatchUi();
                DarkDialog.ShowInfo("补丁已删除。");
                return;
            }

            if (string.IsNullOrWhiteSpace(_vm.ShareCode))
            {
                DarkDialog.ShowWarning("尚未获取分享码。");
                return;
            }

            if (!DarkDialog.ShowConfirm("确定删除该分享码的补丁？", "删除补丁"))
                return;

            // Re-enabled only on failure; on success UpdatePatchUi hides and disables it because
            // no patch remains.
            BtnDeletePatch.IsEnabled = false;

            try
            {
                var (ok, error) = await _api.DeletePatch(_vm.ShareCode);
                if (ok)
                {
                    PatchUrl = "";
                    _vm.PatchUrl = "";
                    SettingsHelper.Load().LastPatchUrl = "";
                    SettingsHelper.Save();
                    UpdatePatchUi();
                    DarkDialog.ShowInfo("补丁已删除。");
                }
                else
                {
                    DarkDialog.ShowWarning("删除补丁失败: " + (error ?? "未知错误"));
                    BtnDeletePatch.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                DarkDialog.ShowWarning("删除补丁错误: " + ex.Message);
                BtnDeletePatch.IsEnabled = true;
            }
        }

        /// <summary>
        /// In remote mode nothing is saved here; the owner is expected to read Announcement once
        /// DialogResult is true.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Announcement = TxtAnnouncement.Text ?? "";

            if (_direct)
            {
                // 直连模式：保存公告并刷新本机公告补丁服务
                SettingsHelper.Load().LastAnnouncement = Announcement;
                SettingsHelper.Save();
                // Called after saving so the local announcement/patch service is refreshed with
                // the new text.
                DirectPatchServer.EnsureForCurrentMode();
            }

            DialogResult = true;
            Close();
        }
    }
}
