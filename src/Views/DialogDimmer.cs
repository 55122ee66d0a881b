/*
 * Shows a window as a modal dialog or as a modeless one. While it is open, an adorner covers the
 * owner window's content with a near-opaque dark layer. The owner is the explicit argument, then
 * the dialog's own Owner, then the active window, then the main window. If the resolved owner is
 * missing, hidden or is the dialog itself, the dialog is shown without a dim. The modal path
 * removes the adorner in a finally block. The modeless path removes it from the dialog's Closing
 * and Closed events.
 */
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObbeLix.Client.Views;

/// <summary>
/// 显示对话框时在所属窗口内容上覆盖一层半透明遮罩。
/// </summary>
public static class DialogDimmer
{
    public static bool? ShowDimmed(this Window dialog, Window? owner = null)
    {
        owner = ResolveOwner(dialog, owner);
        if (owner == null)
        {
            // With no usable owner the dialog still opens modally, just without a dim.
            return dialog.ShowDialog();
        }

        var dim = DimAdorner.Attach(owner);
        try
        {
            dialog.Owner = owner;
            return dialog.ShowDialog();
        }
        finally
        {
            dim?.Detach();
        }
    }

    public static void ShowWithDim(this Window dialog, Window? owner = null)
    {
        owner = ResolveOwner(dialog, owner);
        if (owner == null)
        {
            dialog.Show();
            return;
        }

        var dim = DimAdorner.Attach(owner);
        dialog.Owner = owner;
        // The adorner is removed on Closing, then the owner's layout is refreshed. The Closed
        // handler repeats the removal, and `_detached` makes the second call a no-op.
        dialog.Closing += (_, _) =>
        {
            dim?.Detach();
            try { owner.UpdateLayout(); } catch { }
        };
        dialog.Closed += (_, _) => dim?.Detach();
        dialog.Show();
    }

    private static Window? ResolveOwner(Window dialog, Window? owner)
    {
        owner ??= dialog.Owner
                  ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                  ?? Application.Current?.MainWindow;

        if (owner == null || !owner.IsVisible || owner == dialog)
        {
            return null;
        }
        return owner;
    }

    private sealed class DimAdorner : Adorner
    {
        /// <summary>
        /// An alpha of 230 out of 255 makes the fill about 90% opaque over RGB 16,16,16.
        /// </summary>
        private static readonly Brush Fill = new SolidColorBrush(Color.FromArgb(230, 16, 16, 16));

        private readonly AdornerLayer _layer;
        private bool _detached;

        private DimAdorner(UIElement target, AdornerLayer layer) : base(target)
        {
            _layer = layer;
            // Making the adorner hit-testable lets it take mouse input over the owner's content
            // while it is attached.
            IsHitTestVisible = true;
        }

        /// <summary>
        /// Returns null if the content is not a UIElement, has no adorner layer, or throws. Callers
        /// use `?.` so a missing dim never stops the dialog.
        /// </summary>
        public static DimAdorner? Attach(Window owner)
        {
            try
            {
                if (owner.Content is not UIElement content)
                {
                    return null;
                }
                var layer = AdornerLayer.GetAdornerLayer(content);
                if (layer == null)
                {
                    return null;
                }
                var adorner = new DimAdorner(content, layer);
                layer.Add(adorner);
                return adorner;
            }
            catch
            {
                return null;
            }
        }

        public void Detach()
        {
            if (_detached)
            {
                return;
            }
            _detached = true;
            try { _layer.Remove(this); } catch { }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The fill is sized to the adorned element when it is a FrameworkElement. Otherwise it
            // falls back to the adorner's own size.
            var width = (AdornedElement as FrameworkElement)?.ActualWidth ?? ActualWidth;
            var height = (AdornedElement as FrameworkElement)?.ActualHeight ?? ActualHeight;
            dc.DrawRectangle(Fill, null, new Rect(0, 0, width, height));
        }
    }
}
