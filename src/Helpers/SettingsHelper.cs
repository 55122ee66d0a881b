/*
 * Keeps one process-wide AppSettings object, loaded lazily from a JSON file under the user's local
 * application data folder and written back as indented UTF-8 JSON. Load creates the object once
 * under a lock, and Current and Save both go through Load. Callers therefore change that shared
 * object and then call Save.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 本地设置：LocalApplicationData\DORROLIX\settings.json。
/// Load() 始终返回同一份缓存对象，调用方直接改它再 Save()；Current 即这份对象，从不为 null。
/// </summary>
public static class SettingsHelper
{
    private static readonly object Sync = new();
    private static AppSettings? _current;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORROLIX", "settings.json");

    public static AppSettings Current => Load();

    public static AppSettings Load()
    {
        // This is the fast path without the lock. The second check inside the lock stops two
        // concurrent first callers from each reading the file and handing out different objects.
        if (_current != null) return _current;
        lock (Sync)
        {
            if (_current != null) return _current;
            AppSettings? loaded = null;
            try
            {
                // 文件缺失或损坏都按全新设置处理，不让启动失败
                if (File.Exists(FilePath))
                    loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch { }
            // A missing or unparsable file falls back to defaults, so _current is set to a
            // non-null object on every path through this block.
            _current = loaded ?? new AppSettings();
            return _current;
        }
    }

    /// <summary>立即写盘；先写临时文件再替换，写到一半断电也不会留下半截 JSON。</summary>
    public static void Save()
    {
        lock (Sync)
        {
            try
            {
                // Calling Load here takes Sync again on the same thread, which C# lock allows
                // because it is reentrant.
                var json = JsonSerializer.Serialize(Load(), new JsonSerializerOptions { WriteIndented = true });
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // The true argument lets the move replace an existing settings.json. Any error is
                // swallowed, so Save never throws, and a failed write reports nothing.
                File.Move(tmp, FilePath, true);
            }
            catch { }
        }
    }

    /// <summary>退出前调用：同步写盘后才返回。</summary>
    public static void SaveNow() => Save();
}
