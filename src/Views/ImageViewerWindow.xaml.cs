/*
 * Shows a list of image sources one at a time in a modal window. Open filters the list, sets the
 * start index and sizes the window. The first load starts once the window handle exists. Buttons,
 * arrow keys and the mouse wheel all go through Step, which changes _index and calls LoadCurrent.
 * Loaded bitmaps are cached by list index. A load that finishes after the user has moved on is
 * dropped by comparing its index with _index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Views
{
    /// <summary>
    /// 无边框图片查看窗口，用于查看公告里的图片。
    /// 使用：ImageViewerWindow.Open(this, sources, index, title);
    /// </summary>
    public partial class ImageViewerWindow : Window
    {
        private readonly List<string>                             _sources = new();
        /// <summary>
        /// Keyed by index in the filtered list. Failed loads are not stored, so revisiting an image
        /// retries it.
        /// </summary>
        private readonly Dictionary<int, BitmapImage>             _cache   = new();
        private int                                               _index;

        private ImageViewerWindow() { InitializeComponent(); }

        public static void Open(Window? owner, IEnumerable<string> sources, int index = 0, string? title = null)
        {
            // Blank entries are removed first, so index refers to the filtered list. An
            // out-of-range index falls back to 0, e.g. index 5 with 3 images opens the first.
            var list = (sources ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (list.Count == 0) return;
            if (index < 0 || index >= list.Count) index = 0;

            var win = new ImageViewerWindow { Owner = owner ?? Application.Current?.MainWindow };
            win._sources.AddRange(list);
            win._index   = index;
            win.TxtTitle.Text = title ?? "";
            win.SizeToWorkArea();
            win.ShowDialog();
        }

        /// <summary>
        /// Takes 88% of the work area, capped at 1400×900, and centers it. On a 1920×1040 area that
        /// gives 1400×900 at left 260, top 70.
        /// </summary>
        private void SizeToWorkArea()
        {
            var area = SystemParameters.WorkArea;
            Width  = Math.Min(area.Width  * 0.88, 1400);
            Height = Math.Min(area.Height * 0.88, 900);
            Left   = area.Left + (area.Width  - Width)  / 2;
            Top    = area.Top  + (area.Height - Height) / 2;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Deferred to here so the first load starts only once the window exists.
            _ = LoadCurrent();
        }

        // —— 按钮 ——————————————————————————————
        private void Prev_Click(object sender, RoutedEventArgs e) => Step(-1);
        private void Next_Click(object sender, RoutedEventArgs e) => Step(1);

        // —— 键盘 ——————————————————————————————
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Left:  Step(-1); break;
                case Key.Right: Step(1);  break;
                case Key.Escape: Close(); break;
            }
        }

        protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            // A positive delta (wheel up) goes to the previous image.
            Step(e.Delta > 0 ? -1 : 1);
            e.Handled = true;
        }

        /// <summary>
        /// Moves nothing at either end; there is no wrap-around.
        /// </summary>
        private void Step(int delta)
        {
            var next = _index + delta;
            if (next < 0 || next >= _sources.Count) return;
            _index = next;
            _ = LoadCurrent();
        }

        // —— 点击关闭 ——————————————————————————
        private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e) => Close();

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only clicks that land on the background panels close the window; clicks on the image
            // itself do not.
            if (e.OriginalSource is Border or Grid) Close();   // 点背景关闭
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        // —— 加载当前图片（异步 ） ———————————————————————
        private async Task LoadCurrent()
        {
            var total = _sources.Count;
            // The counter and the arrows are shown only when there is more than one image.
            TxtCounter.Text = total > 1 ? $"{_index + 1} / {total}" : "";
            BtnPrev.Visibility = total > 1 ? Visibility.Visible : Visibility.Collapsed;
            BtnNext.Visibility = total > 1 ? Visibility.Visible : Visibility.Collapsed;

            if (_cache.TryGetValue(_index, out var cached))
            {
                ImgMain.Source = cached;
                TxtLoading.Visibility = Visibility.Collapsed;
                TxtError.Visibility   = Visibility.Collapsed;
                return;
            }

            ImgMain.Source      = null;
            TxtError.Visibility = Visibility.Collapsed;
            TxtLoading.Visibility = Visibility.Visible;

            // A snapshot of the index; after the await, a mismatch means the user navigated away
            // and this result is discarded.
            var myIndex = _index;
            var source  = Resolve(_sources[myIndex]);

            try
            {
                var bmp = await Task.Run(() => LoadBitmap(source));
                if (myIndex != _index || bmp == null) return;   // 已经切到另一张了
                _cache[myIndex]       = bmp;
                ImgMain.Source        = bmp;
                TxtLoading.Visibility = Visibility.Collapsed;
            }
            catch
            {
                if (myIndex != _index) return;
                TxtLoading.Visibility = Visibility.Collapsed;
                TxtError.Visibility   = Visibility.Visible;
            }
        }

        /// <summary>解析图片地址：http 开头原样返回；/ 开头拼接服务器地址；否则视为本地绝对路径。</summary>
        private static string Resolve(string src)
        {
            if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return src;
            if (src.StartsWith("/"))
            {
                var baseUrl = SettingsHelper.Load().RelayServerUrl?.TrimEnd('/');
                return string.IsNullOrWhiteSpace(baseUrl) ? src : baseUrl + src;
            }
            return src;
        }

        /// <summary>从地址加载位图（按工作区宽度下采样，省内存）。</summary>
        private static BitmapImage LoadBitmap(string src)
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes everything during EndInit, so the memory stream or file is no longer
            // needed afterwards.
            bmp.CacheOption     = BitmapCacheOption.OnLoad;
            // 按工作区宽度下采样，上限 2400 像素
            bmp.DecodePixelWidth = (int)Math.Min(SystemParameters.WorkArea.Width * 1.6, 2400);
            if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var data = http.GetByteArrayAsync(src).GetAwaiter().GetResult();
                bmp.StreamSource = new MemoryStream(data);
            }
            else
            {
                bmp.UriSource = new Uri(src, UriKind.Absolute);
            }
            bmp.EndInit();
            // Freezing is what lets a bitmap created on the worker thread be assigned to ImgMain
            // on the UI thread.
            if (bmp.CanFreeze) bmp.Freeze();
            return bmp;
        }
    }
}
