/*
 * Publishes the version value and launcher path in a named mapping. The mapping stays readable for
 * as long as this object holds it, and Dispose releases it.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>
/// 供 AFT 客户端 Hook 读取的命名共享内存（Windows 命名内存映射文件），保留到 Dispose。
/// 布局（小端）：0 int32 value；4 double clientVersion；12 起登录器路径，UTF-16，0 结尾，最多 260 字符。
/// </summary>
public sealed class AftSharedMemory : IDisposable
{
    private const int PathChars = 260;
    /// <summary>
    /// 12 header bytes plus 261 UTF-16 characters (the path and its terminator) gives 534 bytes.
    /// </summary>
    private const int Size = 12 + (PathChars + 1) * 2;
    private readonly MemoryMappedFile? _map;

    private AftSharedMemory(MemoryMappedFile? map) => _map = map;

    public static AftSharedMemory Publish(string name, string? launcherExePath, int value, double clientVersion)
    {
        // 命名映射只有 Windows 支持；别的系统上没有会读它的客户端，什么也不发布。
        if (!OperatingSystem.IsWindows()) return new AftSharedMemory(null);
        // CreateOrOpen opens an existing mapping of the same name instead of failing.
        var map = MemoryMappedFile.CreateOrOpen(name, Size);
        using (var view = map.CreateViewAccessor())
        {
            var path = launcherExePath ?? "";
            // The path is cut to 260 characters, so at most 520 bytes run from offset 12 to 532
            // and the 0 terminator at 532 fits exactly.
            var bytes = Encoding.Unicode.GetBytes(path.Length > PathChars ? path[..PathChars] : path);
            view.Write(0, value);
            view.Write(4, clientVersion);
            view.WriteArray(12, bytes, 0, bytes.Length);
            view.Write(12 + bytes.Length, (short)0);
        }
        return new AftSharedMemory(map);
    }

    public void Dispose() => _map?.Dispose();
}
