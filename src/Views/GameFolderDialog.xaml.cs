/*
 * Dialog that collects a game directory and a relay server address. The path can be typed, chosen
 * with the system folder picker, or found by AutoSearch_Click, which runs SearchGameFolder on a
 * worker thread and keeps the search button disabled until it finishes. SearchGameFolder first
 * probes a fixed list of likely folders with the depth-limited QuickFindFile, then scans each
 * fixed drive, and a hit in either phase yields the directory two levels above the matched file.
 * OK_Click requires a non-blank path and stores both values before closing with a true result.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Views;

/// <summary>游戏目录选择对话框</summary>
public partial class GameFolderDialog : Window
{
    /// <summary>选中的游戏目录</summary>
    public string SelectedPath { get; private set; } = "";

    /// <summary>中继服务器地址</summary>
    public string RelayServerUrl { get; set; } = "http://localhost:9000";

    /// <summary>初始化</summary>
    /// <param name="currentPath">当前路径(可为空)</param>
    /// <param name="relayUrl">当前中继地址</param>
    public GameFolderDialog(string currentPath, string relayUrl = "")
    {
        InitializeComponent();
        PathTextBox.Text = currentPath;
        RelayUrlTextBox.Text = relayUrl;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择游戏目录",
        };
        if (dialog.ShowDialog() == true)
        {
            PathTextBox.Text = dialog.FolderName;
            StatusText.Text = "";
        }
    }

    private async void AutoSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchButton.IsEnabled = false;
        SearchButton.Content = "搜索中...";
        StatusText.Text = "正在搜索特征文件...";
        StatusText.Foreground = StatusBrushes.Gray;

        try
        {
            // The search runs off the UI thread; after the await, execution resumes on the UI
            // thread, so the controls can be updated directly.
            var result = await Task.Run(() => SearchGameFolder());
            if (result != null)
            {
                PathTextBox.Text = result;
                StatusText.Text = $"已找到: {result}";
                StatusText.Foreground = StatusBrushes.Green;
            }
            else
            {
                StatusText.Text = "未找到特征文件（woool.dat.update / woool.dat），请手动选择目录";
                StatusText.Foreground = StatusBrushes.Red;
            }
        }
        finally
        {
            // In finally, so the button is re-enabled even if the search throws.
            SearchButton.IsEnabled = true;
            SearchButton.Content = "自动搜索";
        }
    }

    /// <summary>搜索游戏文件夹 — 已知路径有界扫描 + 驱动器递归扫描</summary>
    public static string? SearchGameFolder()
    {
        var featureFiles = new[] { "woool.dat.update", "woool.dat" };
        var searchRoots = new[]
        {
            @"D:\woool", @"D:\", @"C:\woool", @"C:\Program Files\woool",
            @"C:\Program Files (x86)\woool", @"E:\woool", @"E:\", @"F:\woool", @"F:\", @"C:\Legend of Mir", @"D:\Legend of Mir", @"C:\Games\woool", @"D:\Games\woool", @"C:\Games", @"D:\Games",
        };

        // 第一阶段：已知路径有界层级查找
        foreach (var feature in featureFiles)
        {
            // The outer loop is over file names, so "woool.dat.update" in any listed root wins
            // over "woool.dat" in an earlier root.
            foreach (var root in searchRoots)
            {
                if (!Directory.Exists(root)) continue;
                // For example, a match at D:\woool\data\woool.dat makes the return below
                // "D:\woool", the grandparent of the file.
                var found = QuickFindFile(root, feature, depth: 5);
                if (found != null)
                    return Path.GetDirectoryName(Path.GetDirectoryName(found));
            }
        }

        // 第二阶段：驱动器根目录递归扫描
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            MatchCasing = MatchCasing.CaseInsensitive,
            MaxRecursionDepth = 8,
        };

        // Runs only if every known root failed. Options skip folders that cannot be accessed and
        // limit recursion to 8 levels.
        foreach (var feature in featureFiles)
        {
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed))
            {
                try
                {
                    // GetFiles collects every match on the drive before FirstOrDefault takes one,
                    // and a drive that throws is skipped.
                    var match = Directory.GetFiles(drive.RootDirectory.FullName, feature, options).FirstOrDefault();
                    if (match != null)
                        return Path.GetDirectoryName(Path.GetDirectoryName(match));
                }
                catch { }
            }
        }
        return null;
    }

    /// <summary>有界层级快速文件查找</summary>
    private static string? QuickFindFile(string rootDir, string fileName, int depth)
    {
        try
        {
            // Checks the current folder before descending, then searches subfolders depth-first
            // and returns the first hit.
            var file = Directory.GetFiles(rootDir, fileName, SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (file != null) return file;
        }
        catch { }

        // A depth of 5 covers the root and four levels below it; at depth 1 only the folder itself
        // is checked.
        if (depth <= 1) return null;

        try
        {
            // If listing subfolders fails, only this branch is abandoned and the caller moves on
            // to its next sibling.
            foreach (var subDir in Directory.GetDirectories(rootDir))
            {
                var result = QuickFindFile(subDir, fileName, depth - 1);
                if (result != null) return result;
            }
        }
        catch { }

        return null;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // The path is trimmed, so input that is only whitespace is rejected below.
        var path = PathTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            MessageBox.Show(this, "请选择游戏目录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SelectedPath = path;
        RelayServerUrl = RelayUrlTextBox.Text.Trim();
        // A blank relay address falls back to the same default as the property initializer.
        if (string.IsNullOrWhiteSpace(RelayServerUrl))
            RelayServerUrl = "http://localhost:9000";
        // Setting DialogResult closes a dialog shown with ShowDialog and returns true to the
        // caller.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
