/*
 * A dialog that collects a package file, an engine name and a version, then hands them, with an
 * optional title and description, to ApiService.UploadEnginePack. One check method runs again
 * whenever the engine text, engine selection, version text or chosen file changes. It enables the
 * upload button and shows the file size. While an upload is running, a flag stops that check so
 * the button stays disabled. On success the dialog sets DialogResult to true; on failure the
 * status line shows the returned message.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ObbeLix.Client.Services;
using ObbeLix.Client.Helpers;
using Microsoft.Win32;

namespace ObbeLix.Client.Views;

public partial class EngineUploadDialog : Window
{
    /// <summary>
    /// Rebuilt from CategoryCatalog.Engines on each read, so the constructor reads it once into a
    /// local.
    /// </summary>
    private static string[] Engines => CategoryCatalog.Engines.ToArray();
    private readonly ApiService _api;
    private string _filePath = "";
    /// <summary>
    /// While this is true, UpdateUploadEnabled returns early, so edits made during the upload
    /// cannot re-enable the button.
    /// </summary>
    private bool _uploading;

    public EngineUploadDialog(ApiService api)
    {
        InitializeComponent();
        _api = api;
        Owner = Application.Current?.MainWindow;

        var engines = Engines;
        CmbEngine.ItemsSource = engines;
        // Preselecting the first engine fills in the engine text; an empty catalog leaves it
        // blank.
        if (engines.Length > 0)
            CmbEngine.Text = engines[0];
        // The routed TextChanged handler catches typing in the combo box's text, which
        // SelectionChanged alone does not report.
        CmbEngine.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new System.Windows.Controls.TextChangedEventHandler((_, _) => UpdateUploadEnabled()));
        CmbEngine.SelectionChanged += (_, _) => UpdateUploadEnabled();
        TxtVersion.TextChanged += (_, _) => UpdateUploadEnabled();
        // Sets the starting state: with no file chosen, the button starts disabled.
        UpdateUploadEnabled();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择完整版本包",
            Filter = "DORROLIX 完整版本包|*.ggmz"
        };
        // Cancelling keeps the previously chosen path.
        if (dlg.ShowDialog() != true) return;
        _filePath = dlg.FileName;
        TxtFile.Text = _filePath;
        UpdateUploadEnabled();
    }

    private void UpdateUploadEnabled()
    {
        if (_uploading) return;
        var sizeGb = GetSizeGb(_filePath);
        BtnUpload.IsEnabled = !string.IsNullOrWhiteSpace(_filePath)
            && File.Exists(_filePath)
            && !string.IsNullOrWhiteSpace(CmbEngine.Text)
            && !string.IsNullOrWhiteSpace(TxtVersion.Text);
        // Once a file is chosen, any edit outside an upload replaces the status text with this size line.
        if (sizeGb > 0)
            TxtStatus.Text = $"文件大小约 {sizeGb:F2} GB，大文件上传可能需要较长时间。";
    }

    private static double GetSizeGb(string path)
    {
        // Divides by 1024 three times, so 3,221,225,472 bytes gives 3.00 GB; an empty or missing
        // path throws inside this try and yields 0.
        try { return new FileInfo(path).Length / 1024.0 / 1024 / 1024; }
        catch { return 0; }
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        // The checks are repeated here because the button state can be out of date, for example
        // when the file was deleted after it was chosen.
        var engine = CmbEngine.Text?.Trim() ?? "";
        var version = TxtVersion.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(engine))
        {
            DarkDialog.ShowWarning("请选择或填写引擎名。");
            return;
        }
        if (string.IsNullOrWhiteSpace(version))
        {
            DarkDialog.ShowWarning("请填写小版本号（例如 2.3.1）。");
            return;
        }
        if (string.IsNullOrWhiteSpace(_filePath) || !File.Exists(_filePath))
        {
            DarkDialog.ShowWarning("请先选择 .ggmz 完整版本包。");
            return;
        }

        // Set before the await so that UpdateUploadEnabled stays inert for the whole upload.
        _uploading = true;
        BtnUpload.IsEnabled = false;
        Bar.Visibility = Visibility.Visible;
        TxtStatus.Text = "正在上传，请勿关闭…";

        try
        {
            var (ok, msg) = await _api.UploadEnginePack(
                _filePath, engine, version, TxtTitle.Text?.Trim() ?? "", TxtDesc.Text?.Trim() ?? "");
            if (ok)
            {
                Bar.Visibility = Visibility.Collapsed;
                TxtStatus.Text = "✅ 已提交审核";
                DialogResult = true;
            }
            else
            {
                Bar.Visibility = Visibility.Collapsed;
                TxtStatus.Text = "上传失败: " + msg;
                DarkDialog.ShowWarning("上传失败：" + msg);
            }
        }
        catch (Exception ex)
        {
            // An exception updates only the status line and shows no warning popup.
            Bar.Visibility = Visibility.Collapsed;
            TxtStatus.Text = "上传失败: " + ex.Message;
        }
        finally
        {
            _uploading = false;
            BtnUpload.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }
}
