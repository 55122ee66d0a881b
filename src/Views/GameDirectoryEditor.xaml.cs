/*
 * Lets the user browse a directory tree rooted at the constructor's path and edit text files whose
 * extensions are in ConfigExtensions. LoadTree builds the root node. Each directory node starts
 * with a placeholder child so it shows an expander, and PopulateNode replaces that placeholder
 * with real entries the first time the node is expanded. Selecting a file first runs
 * PromptSaveCurrent, then LoadFile reads the file as GBK if its bytes survive a GBK round trip, or
 * as UTF-8 otherwise. The fields _currentFilePath, _currentEncoding and _textChanged tie loading,
 * editing and saving together, and closing the window runs the same save prompt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObbeLix.Client.Views;

/// <summary>游戏目录文本编辑器</summary>
public partial class GameDirectoryEditor : Window
{
    private readonly string _rootPath;
    private string? _currentFilePath;
    /// <summary>
    /// Set by LoadFile to GBK or to BOM-less UTF-8, and stays null until a file has been read
    /// successfully.
    /// </summary>
    private Encoding? _currentEncoding;
    /// <summary>
    /// _suppressTextChanged is raised while LoadFile assigns the text, so a programmatic load does
    /// not mark the file as modified; _textChanged is the dirty flag that Save_Click and
    /// PromptSaveCurrent check.
    /// </summary>
    private bool _suppressTextChanged;
    private bool _textChanged;

    /// <summary>主题切换</summary>
    private bool _isDark;

    /// <summary>
    /// Maps each resource key to its light and dark color strings, which ColorConverter parses,
    /// including named colors such as Transparent.
    /// </summary>
    private static readonly Dictionary<string, (string Light, string Dark)> ThemeKeys = new()
    {
        ["EdBg"] = ("#F8F4EC", "#1E1C1C"),
        ["EdTitleBarBg"] = ("#F0EDE4", "#161414"),
        ["EdTitleFg"] = ("#4A3828", "#D0B878"),
        ["EdBodyFg"] = ("#5A4A3A", "#C0B0A0"),
        ["EdHintFg"] = ("#A09080", "#706050"),
        ["EdBorder"] = ("#E0D8CC", "#2A2828"),
        ["EdTreeBg"] = ("#FDFAF4", "#181616"),
        ["EdEditorBg"] = ("#FFFEF8", "#141212"),
        ["EdEditorFg"] = ("#3A2A1A", "#D0C0A0"),
        ["EdToolbarBg"] = ("#F5F1E8", "#1A181C"),
        ["EdTreeSelBg"] = ("#E8D8B0", "#2A2828"),
        ["EdTreeSelFg"] = ("#4A3020", "#F0D080"),
        ["EdBtnSaveBg"] = ("#C8A040", "#C8A040"),
        ["EdBtnSaveHover"] = ("#D4B050", "#D4B050"),
        ["EdTbBtnBg"] = ("Transparent", "#1A181C"),
        ["EdTbBtnFg"] = ("#5A4A3A", "#B0A090"),
        ["EdTbBtnBorder"] = ("#E0D8CC", "#3A3838"),
        ["EdTbBtnHoverBg"] = ("#E0D8CC", "#2A2828"),
        ["EdScrollThumb"] = ("#D0C8B8", "#3A3838"),
        ["EdScrollTrack"] = ("Transparent", "Transparent"),
    };

    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        _isDark = !_isDark;
        foreach (var kvp in ThemeKeys)
        {
            var (lightVal, darkVal) = kvp.Value;
            var val = _isDark ? darkVal : lightVal;
            // Every toggle puts a newly created brush under each key rather than changing the
            // existing brush.
            Resources[kvp.Key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(val));
        }
        // The glyph and tooltip flip with _isDark, so the button describes the theme the next
        // click switches to.
        BtnThemeToggle.Content = _isDark ? "\u2600" : "\uD83C\uDF19";
        BtnThemeToggle.ToolTip = _isDark ? "切换浅色主题" : "切换深色主题";
    }

    /// <summary>可编辑的文本文件扩展名</summary>
    private static readonly HashSet<string> ConfigExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".ini", ".cfg", ".conf", ".setup", ".csv", ".log", ".xml", ".json",
        ".lua", ".sql", ".bat", ".cmd", ".sh", ".env",
    };

    public GameDirectoryEditor(string directoryPath)
    {
        InitializeComponent();
        _rootPath = directoryPath;
        // If Application.Current is null, the null-conditional leaves Owner null instead of
        // throwing.
        Owner = Application.Current?.MainWindow;
        TxtDirPath.Text = directoryPath;
        LoadTree(directoryPath);
    }

    private void LoadTree(string root)
    {
        try
        {
            // Errors from reading the root, such as an invalid path, are shown in the file name
            // label instead of propagating out of the constructor.
            var rootNode = CreateDirNode(new DirectoryInfo(root));
            DirTree.Items.Add(rootNode);
            // 预加载一级目录
            PopulateNode(rootNode);
            // PopulateNode has already set Loaded, so the Expanded event this may trigger returns
            // early in its own PopulateNode call.
            rootNode.IsExpanded = true;
        }
        catch (Exception ex)
        {
            TxtFileName.Text = $"加载失败: {ex.Message}";
        }
    }

    /// <summary>
    /// The single placeholder child gives the node an expander before its contents are read.
    /// </summary>
    private static TreeNode CreateDirNode(DirectoryInfo dir) => new()
    {
        Name = dir.Name,
        Path = dir.FullName,
        Icon = "\U0001F4C1",
        IsDir = true,
        Children = { new TreeNode { Name = "…" } }, // placeholder for lazy loading
    };

    private void PopulateNode(TreeNode node)
    {
        // Each node is populated once, so later expansions reuse the children built on the first
        // expand and do not reread the disk.
        if (node.Loaded) return;
        node.Loaded = true;
        // Removes the placeholder added by CreateDirNode before adding real entries.
        node.Children.Clear();
        // If enumeration fails partway, the entries already added stay and the node remains marked
        // Loaded, so it is not retried.
        try
        {
            var dir = new DirectoryInfo(node.Path);
            foreach (var sub in dir.GetDirectories())
            {
                // Directories are skipped when they are hidden or system, but files are skipped
                // only when hidden (see the file loop).
                if ((sub.Attributes & FileAttributes.Hidden) != 0 || (sub.Attributes & FileAttributes.System) != 0)
                    continue;
                node.Children.Add(CreateDirNode(sub));
            }
            // Directories are added before files, so subfolders are listed first.
            foreach (var f in dir.GetFiles())
            {
                if ((f.Attributes & FileAttributes.Hidden) != 0) continue;
                node.Children.Add(new TreeNode
                {
                    Name = f.Name,
                    Path = f.FullName,
                    Icon = GetFileIcon(f.Extension),
                    IsDir = false,
                });
            }
        }
        catch { }
    }

    /// <summary>展开目录时按需加载子目录</summary>
    private void TreeItem_Expanded(object sender, RoutedEventArgs e)
    {
        // Expects a TreeViewItem whose DataContext is a TreeNode; file nodes are ignored.
        if (sender is TreeViewItem { DataContext: TreeNode node } && node.IsDir)
        {
            PopulateNode(node);
        }
    }

    /// <summary>
    /// Lower-cases the extension first, so ".INI" matches ".ini"; any extension not listed,
    /// including an empty one, gets the default icon.
    /// </summary>
    private static string GetFileIcon(string ext) => ext.ToLowerInvariant() switch
    {
        ".txt" or ".ini" or ".cfg" or ".log" => "\U0001F4C4",
        ".cmd" or ".bat" or ".sh" => "⚡",
        ".zip" or ".rar" or ".7z" => "\U0001F4E6",
        ".bmp" or ".png" or ".jpg" or ".gif" => "\U0001F5BC",
        ".exe" or ".dll" => "⚙",
        _ => "\U0001F4C3",
    };

    // ─── 文件浏览器事件 ───

    private void DirTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        // Ignores directories and anything that is not a TreeNode.
        if (e.NewValue is not TreeNode node || node.IsDir) return;

        var ext = Path.GetExtension(node.Path);
        // The set's comparer ignores case, so "Game.CFG" opens; a file with no extension yields ""
        // and is ignored.
        if (!ConfigExtensions.Contains(ext))
            return; // non-config file, ignore

        // 切换文件前先保存当前
        PromptSaveCurrent();

        // _currentFilePath changes only after PromptSaveCurrent, so pending edits are saved to the
        // previous file, not the new one.
        _currentFilePath = node.Path;
        TxtFileName.Text = node.Name;
        LoadFile(node.Path);
    }

    private void LoadFile(string path)
    {
        try
        {
            // Suppressing change tracking and turning off undo keeps the loaded text from counting
            // as an edit or as an undoable step.
            _suppressTextChanged = true;
            TxtEditor.IsUndoEnabled = false;

            var bytes = File.ReadAllBytes(path);
            string text;

            // 尝试 GBK 解码
            try
            {
                var gbk = Encoding.GetEncoding("GBK");
                text = gbk.GetString(bytes);
                // 验证能否正确往返
                var verify = gbk.GetBytes(text);
                // GBK decoding is accepted only if re-encoding gives back the same bytes; a
                // mismatch throws into the UTF-8 fallback, as does a failure to get the GBK
                // encoding. A pure ASCII file passes, because its bytes are the same in both
                // encodings.
                if (!bytes.SequenceEqual(verify)) throw new Exception("not GBK");
                _currentEncoding = gbk;
            }
            catch
            {
                // fallback UTF-8
                text = Encoding.UTF8.GetString(bytes);
                _currentEncoding = new UTF8Encoding(false);
            }

            TxtEditor.Text = text;
            // Turning undo back on after the text is set gives each loaded file an empty undo
            // history.
            TxtEditor.IsUndoEnabled = true;
            TxtEditor.IsReadOnly = false;
            _suppressTextChanged = false;
            _textChanged = false;
            BtnSave.Content = "\U0001F4BE 保存";
            // The dimmed, unstarred Save button marks a clean document until TxtEditor_TextChanged
            // restores it.
            BtnSave.Opacity = 0.5;
            BtnUndo.IsEnabled = false;
            BtnRedo.IsEnabled = false;
        }
        catch (Exception ex)
        {
            TxtEditor.Text = $"读取失败: {ex.Message}";
        }
    }

    private void TxtEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips the change raised by LoadFile's own assignment.
        if (_suppressTextChanged) return;
        _textChanged = true;
        BtnSave.Content = "\U0001F4BE 保存 *";
        BtnSave.Opacity = 1;
        // Undo and Redo also raise TextChanged, so these buttons are refreshed after those actions
        // too.
        BtnUndo.IsEnabled = TxtEditor.CanUndo;
        BtnRedo.IsEnabled = TxtEditor.CanRedo;
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (TxtEditor.CanUndo) TxtEditor.Undo();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (TxtEditor.CanRedo) TxtEditor.Redo();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no file is open or nothing has changed since the last load or save.
        if (string.IsNullOrWhiteSpace(_currentFilePath) || !_textChanged) return;

        try
        {
            // GBK is used only when no encoding was recorded.
            var encoding = _currentEncoding ?? Encoding.GetEncoding("GBK");
            // Saving writes the file in the encoding it was read with.
            File.WriteAllText(_currentFilePath, TxtEditor.Text, encoding);
            _textChanged = false;
            BtnSave.Content = "\U0001F4BE 保存";
            BtnSave.Opacity = 0.5;
        }
        catch (Exception ex)
        {
            DarkDialog.ShowWarning($"保存失败: {ex.Message}");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The prompt runs before base.OnClosing and does not set e.Cancel, so the window closes
        // whether or not the user saves.
        PromptSaveCurrent();
        base.OnClosing(e);
    }

    /// <summary>
    /// Shared by file switching and closing. Save_Click is called with null arguments because it
    /// does not read its sender or event args.
    /// </summary>
    private void PromptSaveCurrent()
    {
        if (_textChanged && !string.IsNullOrWhiteSpace(_currentFilePath))
        {
            var result = DarkDialog.ShowConfirm(
                $"文件 {Path.GetFileName(_currentFilePath)} 已修改，是否保存？",
                "保存更改");
            if (result)
                Save_Click(null!, null!);
        }
    }

    private void TitleBarLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click toggles between maximized and normal, and any other left-button press
        // starts a window drag.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == System.Windows.WindowState.Maximized
                ? System.Windows.WindowState.Normal
                : System.Windows.WindowState.Maximized;
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}

/// <summary>TreeView 节点模型（支持展开绑定）</summary>
public class TreeNode : INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Icon { get; set; } = "";
    public bool IsDir { get; set; }
    /// <summary>
    /// Observable, so the tree view updates when PopulateNode clears the placeholder and adds
    /// entries.
    /// </summary>
    public ObservableCollection<TreeNode> Children { get; set; } = new();

    /// <summary>
    /// Set by PopulateNode to mark that the placeholder has already been replaced.
    /// </summary>
    public bool Loaded { get; set; }

    private bool _isExpanded;
    /// <summary>
    /// Only this property raises PropertyChanged, so LoadTree setting it in code reaches the bound
    /// tree item.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set { _isExpanded = value; Notify(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, here "IsExpanded".
    /// </summary>
    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
