/*
 * A step-by-step creator window that takes a game version directory through selection, version
 * confirmation, a function test on an embedded server panel, and a final info form, with draft and
 * publish lists beside it. The chosen root lives in `_versionRoot` and `_packRoot`, is mirrored
 * into `TxtValidatePath`, `TxtDeployRoot` and `EmbeddedServer.SetRoot`, and is followed by
 * `ResetSteps` so the step flags start over. On `Loaded` the window first tries the root saved in
 * settings and schedules a disk auto-detect only if that fails. `OpenForRepackAsync` preloads an
 * existing deployment and blocks that restore. Engine state changes from the embedded panel
 * refresh the navigation and rerun analysis. Closing is guarded while an engine runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;
using ObbeLix.Client.ViewModels;
using Microsoft.Win32;

namespace ObbeLix.Client.Views
{
    public partial class CreatorWindow : Window
    {
        /// <summary>
        /// Its token is refreshed from settings after a login in `EnsureLogin`.
        /// </summary>
        private ApiService _api;
        private MainViewModel _vm;
        /// <summary>
        /// Null marks a new, unsaved draft; `NewDraft_Click` clears it, and `OpenForRepackAsync`
        /// sets it from `pageId`, turning blank into null.
        /// </summary>
        private string _currentDraftId;
        private string _currentDraftName;
        private List<GamePage> _drafts = new();
        private List<GamePage> _published = new();
        private ObservableCollection<ImageItem> _imageItems = new();
        private int _currentTab;
        private bool _validated;
        private bool _uploadDone;

        // 步骤式向导：1=选路径 2=确认版本 3=功能测试 4=完善信息
        private int _currentStep = STEP_SELECT;
        /// <summary>
        /// The values run in wizard order 1 to 4; `OnEmbeddedStateChanged` compares `_currentStep`
        /// with `STEP_FUNC` to decide whether the engine status needs refreshing.
        /// </summary>
        private const int STEP_SELECT = 1, STEP_VERSION = 2, STEP_FUNC = 3, STEP_FORM = 4;

        // 每步左侧导航信息
        private List<StepInfo> _stepInfos = new();

        private int _draftLoadSeq;
        private int _imagesLoadSeq;
        // 管理员标识
        private const string AdminUsername = "admin_user";
        private const string DefaultOldSiteApi = "https://oldsite.example/dorrolix-import-api.php";
        /// <summary>
        /// Static, so one client instance is shared by every window of this type.
        /// </summary>
        private static readonly HttpClient ObbeniaHttp = new();

        // OBBENIA 拉取时下载的封面截图路径
        private readonly List<string> _obbeniaImagePaths = new();
        // 标签芯片
        private readonly List<Button> _tagChips = new();

        // 已确认，允许直接关闭
        private bool _allowClose;

        // 外部指定目录时不恢复上次的制作目录
        private bool _suppressRootRestore;
        /// <summary>
        /// Previous value of `EmbeddedServer.AllSelectedRunning`, kept so `OnEmbeddedStateChanged`
        /// reacts only to a change from not-all-running to all-running.
        /// </summary>
        private bool _lastAllRunning;

        /// <summary>
        /// An empty string means no root is chosen; `RememberCreatorRoot` persists it only when it
        /// names an existing directory.
        /// </summary>
        private string _versionRoot = "";
        private string _launchExe;
        private string _packRoot = "";
        private string _launcherFile;
        private string _patchDir;
        private bool _launcherSkipped;     // 用户选择「没有单独的启动器」

        // ===== 步骤导航：跳过 / 完成状态 =====
        private bool _stepLauncherPass;    // 启动器是否已通过
        private bool _step1Pass, _step2Pass, _step3Pass, _step4Pass, _step5Pass;  // 各步是否已通过验证
        // ===== 自动化校验 & 引擎替换 =====
        private readonly List<(string desc, Func<Task<bool>> fix)> _pendingIssues = new(); // 校验发现的待修复问题
        private bool _validating;          // 正在校验（防止重入）
        private bool _versionReady;        // 当前版本目录功能测试已跑通
        private bool _engineVerified;      // 引擎签名校验已通过
        private bool _autoRunning;         // 正在自动跑步骤（BtnAutoStep）
        private bool _fixing;              // 正在自动修复问题（防止重入校验）
        private bool _analyzing;           // 正在分析（防止重入）
        private DateTime _funcTestStartedAt = DateTime.MinValue;

        private string _packedZipPath;
        ObbeLix.Client.Helpers.EngineSignature.CompareResult _lastEngineCompare;
        private bool _engineReplacing;


        private string _actionBusyText;
        private DateTime _lastTabRefresh = DateTime.MinValue;

        /// <summary>
        /// Looks the key up through the element's resource chain and casts it; `FindResource`
        /// throws when the key is not found.
        /// </summary>
        private Brush B(string key) => (Brush)FindResource(key);

        public bool AdminEditMode { get; set; }

        /// <summary>
        /// Setting `_suppressRootRestore` makes `RestoreLastCreatorRoot` return false at once, so
        /// the saved root cannot replace the deployment given here.
        /// </summary>
        public async Task OpenForRepackAsync(string deployRoot, string pageId,
            ObbeLix.Client.Models.VersionMeta meta,
            List<(string fileName, byte[] bytes)> images)
        {
            AdminEditMode = true;
            _suppressRootRestore = true;
            // A missing or blank `deployRoot` leaves the current root and the path boxes as they
            // were.
            if (!string.IsNullOrWhiteSpace(deployRoot) && System.IO.Directory.Exists(deployRoot))
            {
                _versionRoot = deployRoot;
                _packRoot = deployRoot;
                TxtValidatePath.Text = deployRoot;
                TxtDeployRoot.Text = deployRoot;
                EmbeddedServer.SetRoot(deployRoot);
            }
            if (meta != null)
            {
                if (!string.IsNullOrWhiteSpace(meta.Name)) TxtName.Text = meta.Name;
                if (!string.IsNullOrWhiteSpace(meta.Description)) TxtDescription.Text = meta.Description;
                // Tags are joined with ", ", the same comma format the chip code splits, so the
                // matching chips show as selected right away.
                if (meta.Tags != null && meta.Tags.Count > 0) { TxtTags.Text = string.Join(", ", meta.Tags); UpdateTagChips(); }
                // An engine or style missing from the combo's list is ignored and the prior
                // selection stays.
                if (!string.IsNullOrWhiteSpace(meta.Engine) && CmbEngine.Items.Contains(meta.Engine)) CmbEngine.SelectedItem = meta.Engine;
                if (!string.IsNullOrWhiteSpace(meta.Style) && CmbStyle.Items.Contains(meta.Style)) CmbStyle.SelectedItem = meta.Style;
            }
            if (images != null && images.Count > 0)
            {
                try
                {
                    // Each call gets its own temp folder named with the first 8 of the 32 hex
                    // characters of a GUID in "N" format.
                    var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorrolix-repack", System.Guid.NewGuid().ToString("N").Substring(0, 8));
                    System.IO.Directory.CreateDirectory(tempDir);
                    var paths = new List<string>();
                    int idx = 0;
                    foreach (var (fileName, bytes) in images)
                    {
                        try
                        {
                            // `GetFileName` keeps only the last path segment, so every image is
                            // written directly inside `tempDir`.
                            var name = string.IsNullOrWhiteSpace(fileName) ? null : System.IO.Path.GetFileName(fileName);
                            // Empty names and "." or ".." fall back to a name built from the list
                            // position, e.g. the third entry (`idx` 2) becomes img_2.png.
                            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..") name = $"img_{idx}.png";
                            var p = System.IO.Path.Combine(tempDir, name);
                            System.IO.File.WriteAllBytes(p, bytes);
                            paths.Add(p);
                        }
                        catch { }
                        idx++;
                    }
                    // The image list is replaced only if at least one file was written.
                    if (paths.Count > 0) LoadImagesFromPaths(paths);
                }
                catch { }
            }
            _currentDraftId = string.IsNullOrWhiteSpace(pageId) ? null : pageId;
            ResetSteps();
            ShowStep(STEP_SELECT);
            ShowBasicInfo();
            UpdateNavButtons();
            // Analysis runs only when a usable root was applied above.
            if (!string.IsNullOrWhiteSpace(_versionRoot))
                await AnalyzeVersionAsync();
        }

        public CreatorWindow(ApiService api, MainViewModel? vm = null)
        {
            InitializeComponent();
            Owner = System.Windows.Application.Current?.MainWindow;
            _api = api;
            _vm = vm;

            CmbEngine.ItemsSource = CategoryCatalog.CreatorEngines;
            // The engine hint is shown only while the catch-all entry 其他 is selected.
            CmbEngine.SelectionChanged += (_, __) => LblEngineHint.Visibility = (CmbEngine.SelectedItem as string) == "其他" ? Visibility.Visible : Visibility.Collapsed;
            CmbStyle.ItemsSource = CategoryCatalog.Styles;
            ImageList.ItemsSource = _imageItems;

            // OBBENIA 导入「数字ID」仅管理员可见
            PanelObbenia.Visibility = IsAdminUser() ? Visibility.Visible : Visibility.Collapsed;

            // 标签芯片按钮组
            InitTagChips();

            // 步骤向导：构建进度点
            InitStepIndicator();
            ShowStep(STEP_SELECT);


            // Shrinks the window to fit the screen's work area before it first appears.
            ClampToWorkArea();
            EmbeddedServer.ShowPublicIp = false;
            EmbeddedServer.ShowStandardCheck = false;
            EmbeddedServer.CompactMode = true;
            // 内嵌服务端面板的「提取组件包」从 DataContext 取视图模型。
            EmbeddedServer.DataContext = vm;
            EmbeddedServer.StateChanged += OnEmbeddedStateChanged;
            Closing += OnWindowClosingCheck;
            // Clearing `_lastTabRefresh` to `DateTime.MinValue` makes the next list refresh treat
            // the data as stale.
            Loaded += async (_, _) =>
            {
                // 每次打开制作中心都要重新拉取最新的草稿 / 已发布列表
                _lastTabRefresh = DateTime.MinValue;

                // 优先尝试恢复上次的制作目录——直接从 Settings 读，不碰磁盘扫描
                if (!RestoreLastCreatorRoot())
                {
                    // 只有在没有可恢复目录时才做全盘磁盘扫描
                    _ = Dispatcher.BeginInvoke(new Action(async () => await AutoDetectVersionRootAsync()),
                        System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            };
        }

        /// <summary>
        /// The window closes without a prompt unless some engine is running. Otherwise the close is
        /// cancelled first; if the user confirms, a modal dimmed closing dialog runs, then
        /// `_allowClose` is set and `Close` is queued. WPF does not allow `Close` to be called from
        /// inside `Closing`, which is why the call is deferred.
        /// </summary>
        private void OnWindowClosingCheck(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowClose) return;
            // 引擎没在运行就直接关，不弹确认
            var anyRunning = EmbeddedServer.AllSelectedRunning
                || ServerController.IsEngineRunningUnder(_versionRoot)
                || ServerController.IsEngineRunning();
            if (!anyRunning) return;

            e.Cancel = true;

            // Declining leaves `e.Cancel` true, so the window stays open.
            if (!DarkDialog.ShowConfirm("关闭此窗口将同时关闭正在运行的游戏引擎和网关。\n\n确定要关闭吗？", "引擎运行中"))
                return;

            DialogDimmer.ShowDimmed(new ClosingEngineWindow { Owner = this }, this);

            _versionReady = false;
            _allowClose = true;
            Dispatcher.BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Returns true only when a saved root was applied. The stored path is replaced by whatever
        /// `ResolveVersionRoot` returns. A blank result, a missing directory, or a path equal to
        /// the current root (ignoring case) changes nothing.
        /// </summary>
        private bool RestoreLastCreatorRoot()
        {
            if (_suppressRootRestore) return false;
            var settings = SettingsHelper.Load();
            var last = settings.LastCreatorRoot;
            if (string.IsNullOrWhiteSpace(last) || !Directory.Exists(last)) return false;
            // 只在该目录仍是有效版本根时恢复
            var validated = ServerController.ResolveVersionRoot(last);
            if (string.IsNullOrWhiteSpace(validated)) return false;
            last = validated;
            if (string.Equals(_versionRoot, last, StringComparison.OrdinalIgnoreCase)) return false;
            _versionRoot = last;
            _packRoot = last;
            TxtValidatePath.Text = last;
            TxtDeployRoot.Text = last;
            ResetSteps();
            EmbeddedServer.SetRoot(last);
            ShowBasicInfo();
            AppendValidateLog($"📂 已恢复上次制作中的版本目录: {last}", "");
            return true;
        }

        /// <summary>
        /// Writes settings only when the root exists and differs, ignoring case, from the one
        /// already saved.
        /// </summary>
        private void RememberCreatorRoot()
        {
            if (string.IsNullOrWhiteSpace(_versionRoot) || !Directory.Exists(_versionRoot)) return;
            var s = SettingsHelper.Load();
            if (string.Equals(s.LastCreatorRoot, _versionRoot, StringComparison.OrdinalIgnoreCase)) return;
            s.LastCreatorRoot = _versionRoot;
            SettingsHelper.Save();
        }

        private void ClampToWorkArea()
        {
            var wa = SystemParameters.WorkArea;
            // Keeps a 32-pixel margin without going below the minimum size. For example, a work
            // area 1040 high gives a cap of 1008, so a window 1100 high shrinks to 1008.
            double maxW = Math.Max(MinWidth, wa.Width - 32);
            double maxH = Math.Max(MinHeight, wa.Height - 32);
            if (Width > maxW) Width = maxW;
            if (Height > maxH) Height = maxH;
        }

        /// <summary>
        /// Runs whenever the embedded panel reports a change.
        /// </summary>
        private void OnEmbeddedStateChanged()
        {
            UpdateNavButtons();
            if (_currentStep == STEP_FUNC) UpdateFuncEngineStatus();

            // 引擎全部运行中 = 功能测试通过
            bool allRunning = EmbeddedServer.AllSelectedRunning;
            // Analysis starts once per rise to all-running and is held back while a fix or a
            // validation is in progress, so a self-triggered engine restart does not start a
            // second pass.
            if (allRunning && !_lastAllRunning && !_fixing && !_validating)
                _ = AnalyzeVersionAsync();      // 测试刚通过：立即刷新
            _lastAllRunning = allRunning;
        }

        // ===== 标签芯片 =====
        private void InitTagChips()
        {
            TagPanel.Children.Clear();
            _tagChips.Clear();
            foreach (var t in TagOptions)
            {
                var btn = new Button
                {
                    Content = t,
                    Tag = t,
                    Height = 26,
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(10, 0, 10, 0),
                    FontSize = 12,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Template = MakeTagChipTemplate(),
                };
                btn.Click += TagChip_Click;
                TagPanel.Children.Add(btn);
                _tagChips.Add(btn);
            }
            UpdateTagChips();
        }

        /// <summary>
        /// The template binds `Background`, `BorderBrush` and `BorderThickness` from the button, so
        /// the colours set in `UpdateTagChips` show through the rounded `Border`.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate MakeTagChipTemplate()
        {
            // 圆角 3 的胶囊外观：Background/BorderBrush/Foreground 都通过模板绑定让代码控制
            var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(3));
            border.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(10, 3, 10, 3));
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty,
                new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
            border.SetValue(System.Windows.Controls.Border.BorderBrushProperty,
                new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BorderBrushProperty));
            border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty,
                new System.Windows.TemplateBindingExtension(System.Windows.Controls.Control.BorderThicknessProperty));

            var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            content.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(content);

            var tmpl = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            tmpl.VisualTree = border;
            return tmpl;
        }

        /// <summary>
        /// Toggles the clicked tag in the comma-separated text, ignoring case, and writes the list
        /// back normalized. For example, "A,b ,," clicking "B" becomes "A"; clicking "C" instead
        /// gives "A, b, C". `RemoveAll` also drops duplicates of the tag.
        /// </summary>
        private void TagChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.Tag is not string tag) return;
            var cur = (TxtTags.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            if (cur.Contains(tag, StringComparer.OrdinalIgnoreCase))
                cur.RemoveAll(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase));
            else
                cur.Add(tag);
            TxtTags.Text = string.Join(", ", cur);
            UpdateTagChips();
        }

        /// <summary>
        /// Selected chips take the gold fill and border, and the rest the input colours. The
        /// colours are re-read from resources on every call, so a theme change shows on the next
        /// update.
        /// </summary>
        private void UpdateTagChips()
        {
            var cur = (TxtTags.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            var gold = B("StatusGold");
            var selectedFg = B("SelectedFg");
            var unselBg = B("InputBg");
            var unselFg = B("TextHeading");
            foreach (var b in _tagChips)
            {
                if (b.Tag is not string tag) continue;
                bool sel = cur.Contains(tag, StringComparer.OrdinalIgnoreCase);
                b.Background = sel ? gold : unselBg;
                b.Foreground = sel ? selectedFg : unselFg;
                b.BorderThickness = new Thickness(1);
                b.BorderBrush = sel ? gold : B("BorderColor");
            }
        }

        // ===== 引擎锁定辅助 =====
        private void SetEngineLocked(bool locked)
        {
            CmbEngine.IsEnabled = !locked;
            CmbEngine.ToolTip = locked ? $"已自动识别引擎「{CmbEngine.SelectedItem}」，不可修改" : "未识别到引擎，可手动选择";
        }

        // ===== 登录引导 =====
        private void EnsureLogin()
        {
            if (!DarkDialog.ShowConfirm("发布版本需要登录GGM账号，是否现在登录？", "需要登录")) return;
            // 复用主窗口的 MainViewModel，登录后从设置刷新 token
            var vm = System.Windows.Application.Current.MainWindow?.DataContext as ObbeLix.Client.ViewModels.MainViewModel;
            if (vm != null)
            {
                var win = new AccountWindow(vm) { Owner = this };
                win.ShowDialog();
                var settings = ObbeLix.Client.Helpers.SettingsHelper.Load();
                _api.SetToken(settings.AuthToken);
                // The draft reload inside this lambda is not awaited by `EnsureLogin`, which
                // returns before the list finishes loading.
                Dispatcher.Invoke(async () =>
                {
                    LeftSectionTitle.Text = "📋 草稿箱"; await LoadDrafts();
                });
            }
        }

        private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                try { DragMove(); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        #region 标签页

        /// <summary>
        /// Resets the form to a new draft. It clears the draft identity, the launcher and patch
        /// picks, the packed zip path, the images and the validation flags. It fills sample
        /// defaults, unlocks every field and the engine combo, and hides delete.
        /// </summary>
        private void NewDraft_Click(object sender, RoutedEventArgs e)
        {
            _currentDraftId = null;
            _currentDraftName = null;
            FormTitle.Text = "追加版本信息备忘";
            TxtName.Text = "";
            TxtDescription.Text = "";
            TxtTags.Text = "复古, 三职业, 高爆率";
            UpdateTagChips();
            TxtZipFile.Text = "";
            TxtPatchUrl.Text = "";
            TxtLauncherUrl.Text = "";
            TxtDeployRoot.Text = @"C:\Games\Woool";
            TxtInitScript.Text = "init.bat";
            TxtLaunchScript.Text = "start.bat";
            CmbEngine.SelectedIndex = -1;
            CmbStyle.SelectedIndex = -1;
            LblPackSize.Text = "";
            _launchExe = null;
            _launcherFile = null; _patchDir = null;
            _imageItems.Clear();
            UpdateImageLabels();
            BtnDelete.Visibility = Visibility.Collapsed;
            BtnSubmit.Content = "提交审核";
            TxtName.IsReadOnly = false;
            TxtDescription.IsReadOnly = false;
            TxtTags.IsReadOnly = false;
            TxtZipFile.IsReadOnly = false;
            TxtPatchUrl.IsReadOnly = false;
            TxtLauncherUrl.IsReadOnly = false;
            TxtDeployRoot.IsReadOnly = false;
            TxtInitScript.IsReadOnly = false;
            TxtLaunchScript.IsReadOnly = false;
            SetEngineLocked(false);
            CmbStyle.IsEnabled = true;
            BtnSave.IsEnabled = BtnSubmit.IsEnabled = true;
            _validated = false;
            _uploadDone = false;
            _launcherSkipped = false;
            _packedZipPath = null;
            ShowStep(STEP_SELECT);
            ResetSteps();
        }

        /// <summary>
        /// The clicked button's `Tag` carries the `GamePage` to open; any other sender is ignored.
        /// </summary>
        private async void Draft_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not GamePage page) return;
            await ApplyDraftAsync(page);
        }
        #endregion
    }
}
