using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views;

/// <summary>
/// 发布本地版本：选一个本地 .ggmz，按包内元数据预填表单，
/// 然后与版本制作的「提交审核」相同：保存草稿 → 上传图片 → 上传安装包 → 保存 → 提交。
/// </summary>
public partial class PublishPanel : UserControl
{
    public sealed record PackOption(string Path)
    {
        public string Name => System.IO.Path.GetFileName(Path);
    }

    private readonly MainViewModel _vm;
    private readonly ObservableCollection<PackOption> _packs = new();
    private DorrolixArchive.Info? _info;

    public PublishPanel(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        CmbEngine.ItemsSource = CategoryCatalog.CreatorEngines;
        CmbStyle.ItemsSource = CategoryCatalog.Styles;
        CmbPack.ItemsSource = _packs;
        // 游戏仓里的安装包作为候选。
        try
        {
            var dir = DorrolixPackager.NewPackDir;
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.ggmz").OrderByDescending(File.GetLastWriteTime))
                    _packs.Add(new PackOption(f));
        }
        catch { }
        if (_packs.Count > 0) CmbPack.SelectedIndex = 0;
    }

    /// <summary>选中指定路径的安装包（不在列表里则加入），并按其元数据预填表单。</summary>
    public void SelectPackByPath(string packPath)
    {
        if (string.IsNullOrWhiteSpace(packPath)) return;
        var full = Path.GetFullPath(packPath);
        var item = _packs.FirstOrDefault(p => string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase));
        if (item == null) { item = new PackOption(full); _packs.Insert(0, item); }
        CmbPack.SelectedItem = item;
    }

    private void BrowsePack_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "DORROLIX 安装包 (*.ggmz)|*.ggmz", Title = "选择要发布的安装包" };
        if (dlg.ShowDialog() == true) SelectPackByPath(dlg.FileName);
    }

    private void CmbPack_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _info = null;
        if (CmbPack.SelectedItem is not PackOption pack || !File.Exists(pack.Path)) { LblPackInfo.Text = ""; return; }
        _info = DorrolixArchive.ReadInfo(pack.Path);
        var meta = _info?.HasMeta == true ? _info.Meta : null;
        TxtName.Text = !string.IsNullOrWhiteSpace(meta?.Name) ? meta!.Name : Path.GetFileNameWithoutExtension(pack.Path);
        CmbEngine.SelectedItem = CmbEngine.Items.Contains(meta?.Engine ?? "") ? meta!.Engine : null;
        CmbStyle.SelectedItem = CmbStyle.Items.Contains(meta?.Style ?? "") ? meta!.Style : null;
        TxtTags.Text = meta?.Tags != null ? string.Join(", ", meta.Tags) : "";
        TxtDescription.Text = meta?.Description ?? "";
        var sizeMb = new FileInfo(pack.Path).Length / 1024.0 / 1024.0;
        LblPackInfo.Text = $"{sizeMb:0.#} MB · {_info?.Images.Count ?? 0} 张预览图" + (meta == null ? " · 无版本信息" : "");
        LblStatus.Text = "";
    }

    private async void Publish_Click(object sender, RoutedEventArgs e)
    {
        if (CmbPack.SelectedItem is not PackOption pack || !File.Exists(pack.Path)) { DarkDialog.ShowWarning("请选择要发布的 .ggmz 安装包"); return; }
        if (!AccountRoles.OnlineEnabled() || string.IsNullOrEmpty(_vm.Api.Token)) { DarkDialog.ShowWarning("请先登录 DORROLIX 账号后再发布。"); return; }
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(TxtName.Text)) missing.Add("· 版本名称不能为空");
        if (CmbEngine.SelectedIndex < 0) missing.Add("· 请选择引擎");
        if (CmbStyle.SelectedIndex < 0) missing.Add("· 请选择风格");
        if (string.IsNullOrWhiteSpace(TxtDescription.Text) || TxtDescription.Text.Trim().Length < 10) missing.Add("· 详细介绍至少10个字");
        if (missing.Count > 0) { DarkDialog.ShowWarning("请完善以下内容后再发布：\n\n" + string.Join("\n", missing)); return; }

        var api = _vm.Api;
        var meta = _info?.HasMeta == true ? _info.Meta : null;
        var page = new GamePage
        {
            Id = "",
            Name = TxtName.Text.Trim(),
            Engine = CmbEngine.SelectedItem?.ToString() ?? "",
            Style = CmbStyle.SelectedItem?.ToString() ?? "",
            Tags = (TxtTags.Text ?? "").Split(',', '，').Select(t => t.Trim()).Where(t => t.Length > 0).ToList(),
            Price = 0m,
            Description = TxtDescription.Text.Trim(),
            PackId = meta?.PackId ?? "",
            SizeMb = (long)Math.Round(new FileInfo(pack.Path).Length / 1024.0 / 1024.0),
            Images = new List<string>(),
        };

        BtnPublish.IsEnabled = false;
        UploadProgress.Visibility = Visibility.Visible;
        UploadProgress.Value = 0;
        var tempDir = Path.Combine(Path.GetTempPath(), "dorrolix-publish-" + Guid.NewGuid().ToString("N"));
        try
        {
            LblStatus.Text = "正在保存草稿…";
            var (id, error) = await api.SaveDraft(page);
            if (id == null) { LblStatus.Text = $"❌ 保存失败：{error ?? "未知错误"}"; return; }
            page.Id = id;

            // 包内预览图写到临时目录后随草稿上传。
            if (_info != null && _info.Images.Count > 0)
            {
                LblStatus.Text = "正在上传预览图…";
                Directory.CreateDirectory(tempDir);
                var files = new List<string>();
                foreach (var (fileName, data) in _info.Images)
                {
                    var path = Path.Combine(tempDir, $"{files.Count}_{Path.GetFileName(fileName)}");
                    File.WriteAllBytes(path, data);
                    files.Add(path);
                }
                page.Images = await api.UploadDraftImages(id, files);
            }

            LblStatus.Text = "正在上传安装包…";
            var (zipUrl, zipErr) = await api.UploadPageZip(pack.Path, null, (sent, total) =>
                Dispatcher.BeginInvoke(() => { if (total > 0) UploadProgress.Value = sent * 100.0 / total; }));
            if (string.IsNullOrWhiteSpace(zipUrl)) { LblStatus.Text = $"❌ 上传失败{(string.IsNullOrWhiteSpace(zipErr) ? "" : "：" + zipErr)}"; return; }
            page.ZipFile = api.BaseUrl.TrimEnd('/') + zipUrl;

            var (savedId, saveError) = await api.SaveDraft(page);
            if (savedId == null) { LblStatus.Text = $"❌ 保存失败：{saveError ?? "未知错误"}"; return; }
            var (ok, msg) = await api.SubmitDraft(id);
            if (!ok) { LblStatus.Text = $"❌ 提交失败：{msg ?? "未知错误"}"; return; }
            LblStatus.Text = "✅ 已提交审核";
            DarkDialog.ShowInfo("已提交审核！\n\n版本中心将自动展示该版本。");
            Window.GetWindow(this)?.Close();
        }
        catch (Exception ex) { LblStatus.Text = $"❌ 发布错误：{ex.Message}"; }
        finally
        {
            BtnPublish.IsEnabled = true;
            UploadProgress.Visibility = Visibility.Collapsed;
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }
}
