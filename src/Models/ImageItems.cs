using System.ComponentModel;
using System.Windows.Media;

namespace ObbeLix.Client.Models;

// 创作者 / 导入工具的图片格；IsFirst = 封面
public class ImageItem : INotifyPropertyChanged
{
    public string FilePath { get; set; } = "";

    private ImageSource? _source;
    public ImageSource? Source
    {
        get => _source;
        set { _source = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Source))); }
    }

    private bool _isFirst;
    public bool IsFirst
    {
        get => _isFirst;
        set { if (_isFirst == value) return; _isFirst = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFirst))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

// 详情页缩略图；IsActive = 当前大图
public class ThumbItem : INotifyPropertyChanged
{
    public int Index { get; set; }
    public ImageSource? Source { get; set; }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set { if (_isActive == value) return; _isActive = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
