using System.Windows.Media;

namespace ObbeLix.Client.Views;

/// <summary>状态文字用的固定画刷（与 App.xaml 的 Status* 同色）。</summary>
public static class StatusBrushes
{
    public static Brush Gold { get; } = Make("#C8A040");
    public static Brush Gray { get; } = Make("#A09080");
    public static Brush Green { get; } = Make("#22C55E");
    public static Brush Red { get; } = Make("#EF4444");

    private static Brush Make(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Frozen so these shared static brushes can be used from any thread and cannot be
        // modified.
        b.Freeze();
        return b;
    }
}
