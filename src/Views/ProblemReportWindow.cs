/*
 * Lets the user pick a version folder and describe a problem, then packs the folder into a .ggmz
 * archive in a temp directory on a background thread and uploads it with the description through
 * ApiService. The upload starts only when the folder exists, the description has at least five
 * characters, and no engine is running under the folder. Progress from both stages is marshalled
 * onto the progress bar and status text. Around packing, the folder's config text is kept so it
 * can be rewritten if the file disappears, and the temp archive is deleted at the end whatever the
 * outcome.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Views;

/// <summary>选一个不能正常运行的版本目录 + 描述问题 → 打包上传。</summary>
public partial class ProblemReportWindow : Window
{
    private readonly ApiService _api;
    private readonly string _engine;

    /// <summary>
    /// A null engine becomes an empty string, and the dialog is owned by the application's main
    /// window.
    /// </summary>
    public ProblemReportWindow(ApiService api, string defaultDir, string engine)
    {
        InitializeComponent();
        _api = api;
        _engine = engine ?? "";
        Owner = System.Windows.Application.Current?.MainWindow;
        TxtPath.Text = defaultDir ?? "";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "选择版本目录" };
        // Browsing starts at the typed path only when that path is an existing folder.
        if (Directory.Exists(TxtPath.Text)) dlg.InitialDirectory = TxtPath.Text;
        if (dlg.ShowDialog() == true)
            TxtPath.Text = dlg.FolderName;
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        var dir = TxtPath.Text?.Trim() ?? "";
        var problem = TxtProblem.Text?.Trim() ?? "";
        if (!Directory.Exists(dir)) { DarkDialog.ShowWarning("请选择有效的版本目录。"); return; }
        // Length counts characters, so five Chinese characters pass.
        if (problem.Length < 5)
        {
            DarkDialog.ShowWarning("请先描述遇到的问题（至少 5 个字），管理员需要据此复现。");
            return;
        }
        // 版本的引擎还在运行时文件被占用，必须先停止。
        if (Helpers.ServerController.IsEngineRunningUnder(dir))
        {
            DarkDialog.ShowWarning("该版本的引擎还在运行，文件被占用无法打包。\n\n请先点「停止全部」再上报。");
            return;
        }

        BtnUpload.IsEnabled = false;
        Bar.Visibility = Visibility.Visible;
        Bar.IsIndeterminate = true;
        TxtStatus.Text = "正在打包版本目录…";

        // The temp folder name is fixed, and archives inside it differ only by a timestamp that
        // resolves to the second.
        var tempDir = Path.Combine(Path.GetTempPath(), "dorrolix-problem-report");
        string ggmz = "";
        // 备份版本的配置文件，打包结束后若文件不见了就按备份恢复
        string configPath = Path.Combine(dir, "dorrolix.config");
        // Stays empty when there is no config file, the read fails, or the file is empty, and in
        // each of these cases no restore is attempted.
        string configBackup = "";
        try
        {
            Directory.CreateDirectory(tempDir);
            if (File.Exists(configPath))
            {
                try { configBackup = File.ReadAllText(configPath); } catch { }
            }
            var name = "problem_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".ggmz";
            // Packing runs on a pool thread. Dispatcher.Invoke blocks that thread until each UI
            // update finishes.
            ggmz = await Task.Run(() => DorrolixPackager.PackToGgmz(
                dir, tempDir, name, dir,
                engine: _engine,
                onProgress: (done, total) => Dispatcher.Invoke(() =>
                {
                    // A total of zero is skipped, which avoids dividing by zero and leaves the bar
                    // indeterminate.
                    if (total <= 0) return;
                    Bar.IsIndeterminate = false;
                    // For example, 30 of 120 files gives 25.
                    Bar.Value = done * 100.0 / total;
                    TxtStatus.Text = $"正在打包 {done}/{total} 个文件…";
                })));

            TxtStatus.Text = "正在上传，请勿关闭…";
            Bar.IsIndeterminate = false;
            Bar.Value = 0;
            var (ok, msg) = await _api.UploadProblemVersion(ggmz, problem, dir, _engine, (sent, total) =>
                Dispatcher.Invoke(() =>
                {
                    if (total <= 0) return;
                    Bar.Value = sent * 100.0 / total;
                    // Integer division truncates to whole MB, so 5,767,168 bytes shows as 5 MB and
                    // anything under 1 MB shows 0.
                    TxtStatus.Text = $"正在上传 {sent / 1024 / 1024} MB / {total / 1024 / 1024} MB…";
                }));

            Bar.Visibility = Visibility.Collapsed;
            if (!ok)
            {
                TxtStatus.Text = "上传失败：" + msg;
                DarkDialog.ShowWarning("上传失败：" + msg);
                return;
            }
            TxtStatus.Text = "✅ 已上报，管理员会尽快排查";
            DarkDialog.ShowInfo("已上报成功。\n\n管理员会复现并定位原因，在下次更新中补充相关特征。", "上报成功");
            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Bar.Visibility = Visibility.Collapsed;
            TxtStatus.Text = "失败：" + ex.Message;
            DarkDialog.ShowWarning("打包/上传失败：" + ex.Message);
        }
        finally
        {
            // The config is rewritten only if a backup was read and the file is now missing.
            if (configBackup.Length > 0 && !File.Exists(configPath))
            {
                try { File.WriteAllText(configPath, configBackup); } catch { }
            }
            // ggmz is still empty when packing threw before returning a path.
            try { if (ggmz.Length > 0 && File.Exists(ggmz)) File.Delete(ggmz); } catch { }
            BtnUpload.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
}
