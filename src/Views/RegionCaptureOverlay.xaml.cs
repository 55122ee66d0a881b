/*
 * A borderless overlay spans the whole virtual screen. The user drags out a rectangle while four
 * shade rectangles darken everything outside it. On release, the selection is converted from WPF
 * units to physical pixels using the window's real screen rectangle. The overlay is then hidden,
 * that screen area is copied into a PNG in a temp folder, SavedPath is set and DialogResult
 * becomes true. Escape, a right-click, a selection under 8 units, or a capture error all close the
 * window without setting DialogResult.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Point = System.Windows.Point;

namespace ObbeLix.Client.Views;
public partial class RegionCaptureOverlay : Window
{
    /// <summary>保存后的截图文件全路径。</summary>
    public string SavedPath { get; private set; }

    public RegionCaptureOverlay()
    {
        InitializeComponent();
        // The virtual screen covers every monitor, so a selection can start on any of them.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        // With an empty rectangle only BottomShade is visible, from y 0 at full height, so the
        // whole screen is shaded before any drag begins.
        Loaded += (_, _) => UpdateShades(new Rect(0, 0, 0, 0));
    }

    private Point _start;
    private bool _dragging;
    private Rect _selection;

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        _start = e.GetPosition(RootCanvas);
        _dragging = true;
        // Capturing the mouse keeps move and release events coming to this window until the button
        // is released.
        CaptureMouse();
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        Point p = e.GetPosition(RootCanvas);
        // The rectangle is normalised so any drag direction works: a start at (300,200) and a
        // pointer at (100,50) give Rect(100,50,200,150).
        _selection = new Rect(Math.Min(_start.X, p.X), Math.Min(_start.Y, p.Y), Math.Abs(p.X - _start.X), Math.Abs(p.Y - _start.Y));
        UpdateShades(_selection);
        Canvas.SetLeft(SelBorder, _selection.X); Canvas.SetTop(SelBorder, _selection.Y);
        SelBorder.Width = _selection.Width; SelBorder.Height = _selection.Height;
        SelBorder.Visibility = Visibility.Visible;
        TxtSize.Text = $"{(int)_selection.Width} × {(int)_selection.Height}";
        SizeTag.Visibility = Visibility.Visible;
        // The size tag stays at least 120 units from the right edge and sits 34 units above the
        // selection, but never closer than 6 units to the top.
        Canvas.SetLeft(SizeTag, Math.Min(_selection.X + 6, Width - 120));
        Canvas.SetTop(SizeTag, Math.Max(_selection.Y - 34, 6));
        TipPanel.Visibility = Visibility.Collapsed;
    }

    private async void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        if (_selection.Width < 8 || _selection.Height < 8) { Cancel(); return; }

        try
        {
            var helper = new WindowInteropHelper(this);
            GetWindowRect(helper.Handle, out RECT wr);
            // These are physical pixels per WPF unit; Math.Max avoids dividing by zero. At 150%
            // scaling a 1920-unit-wide window measures 2880 pixels, giving 1.5, so a selection X
            // of 100 maps to wr.Left + 150.
            double scaleX = (wr.Right - wr.Left) / Math.Max(ActualWidth, 1.0);
            double scaleY = (wr.Bottom - wr.Top) / Math.Max(ActualHeight, 1.0);

            int screenX = wr.Left + (int)Math.Round(_selection.X * scaleX);
            int screenY = wr.Top + (int)Math.Round(_selection.Y * scaleY);
            int captureW = (int)Math.Round(_selection.Width * scaleX);
            int captureH = (int)Math.Round(_selection.Height * scaleY);
            if (captureW <= 0 || captureH <= 0) { Cancel(); return; }

            // The overlay is made fully transparent and given 120 ms to leave the screen, so its
            // shading isn't copied into the shot.
            Opacity = 0;
            await Task.Delay(120);

            // The folder is created if it is missing, and the millisecond timestamp separates
            // shots taken in quick succession.
            string shotDir = Path.Combine(Path.GetTempPath(), "DORROLIX", "shots");
            Directory.CreateDirectory(shotDir);
            string fullPath = Path.Combine(shotDir, $"DORROLIX_shot_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");

            using (var bmp = new Bitmap(captureW, captureH))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(screenX, screenY, 0, 0, bmp.Size, System.Drawing.CopyPixelOperation.SourceCopy);
                }
                bmp.Save(fullPath, System.Drawing.Imaging.ImageFormat.Png);
            }

            SavedPath = fullPath;
        }
        catch (Exception ex)
        {
            // On failure the window closes without DialogResult, so SavedPath stays null.
            MessageBox.Show("截图失败：" + ex.Message);
            Close();
            return;
        }

        // Setting DialogResult closes a window opened with ShowDialog, which then returns true to
        // the caller.
        DialogResult = true;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    private void Cancel()
    {
        Close();
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

    /// <summary>
    /// Negative sizes are clamped to 0, and a shade with no area is collapsed rather than drawn.
    /// </summary>
    private static void Place(System.Windows.Shapes.Rectangle r, double x, double y, double cw, double ch)
    {
        Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
        r.Width = Math.Max(cw, 0); r.Height = Math.Max(ch, 0);
        r.Visibility = (cw > 0 && ch > 0) ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// The top and bottom shades span the full width, while the left and right shades cover only
    /// the selection's height, so together the four tile everything outside the selection.
    /// </summary>
    private void UpdateShades(Rect sel)
    {
        double w = ActualWidth, h = ActualHeight;
        Place(TopShade, 0, 0, w, sel.Y);
        Place(BottomShade, 0, sel.Bottom, w, h - sel.Bottom);
        Place(LeftShade, 0, sel.Y, sel.X, sel.Height);
        Place(RightShade, sel.Right, sel.Y, w - sel.Right, sel.Height);
    }
}
