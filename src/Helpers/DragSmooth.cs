/*
 * Removes the window content's Effect while the window is dragged, and restores it in finally even
 * if DragMove throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace ObbeLix.Client.Helpers;

// 拖窗时关掉根元素的 Effect（如 DropShadowEffect），松手恢复。
public static class DragSmooth
{
    public static void DragMove(Window window)
    {
        FrameworkElement? root = window.Content as FrameworkElement;
        Effect? saved = root?.Effect;
        if (root != null && saved != null) root.Effect = null;
        try { window.DragMove(); }
        finally
        {
            if (root != null && saved != null) root.Effect = saved;
        }
    }
}
