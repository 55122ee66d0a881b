/*
 * Holds the single patch zip that DirectPatchServer serves, in a folder chosen on first use and
 * then cached. Save copies a zip to a temporary file and moves it over patch.zip. Size and
 * UpdatedAt report on that file and return 0 or DateTime.MinValue on errors.
 */
using System.IO;

namespace ObbeLix.Client.Helpers;

static class DirectPatchStore
{
    public const string FileName = "patch.zip";
    private static string? _dir;

    public static string Dir
    {
        get
        {
            // Resolved once and cached. It is the folder beside the program if a test write
            // succeeds, otherwise LocalAppData\DORROLIX\direct, which is used even if its own test
            // fails.
            if (_dir != null) return _dir;
            var primary = Path.Combine(AppContext.BaseDirectory, "direct");
            if (TryEnsureWritable(primary)) { _dir = primary; return _dir; }
            var fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORROLIX", "direct");
            TryEnsureWritable(fallback);
            _dir = fallback;
            return _dir;
        }
    }

    public static string PatchPath => Path.Combine(Dir, FileName);
    public static bool Exists => File.Exists(PatchPath);

    public static long Size
    {
        get
        {
            try
            {
                var fi = new FileInfo(PatchPath);
                return fi.Exists ? fi.Length : 0;
            }
            catch { return 0; }
        }
    }

    public static DateTime UpdatedAt
    {
        get
        {
            try { return File.GetLastWriteTime(PatchPath); }
            catch { return DateTime.MinValue; }
        }
    }

    // 复制 zip 成静态文件
    public static void Save(string zipPath)
    {
        // Copying to a .tmp file and then moving it over the target means patch.zip is replaced by
        // one move rather than being rewritten in place.
        Directory.CreateDirectory(Dir);
        var tmp = PatchPath + ".tmp";
        File.Copy(zipPath, tmp, true);
        File.Move(tmp, PatchPath, true);
    }

    public static void Delete()
    {
        try { if (File.Exists(PatchPath)) File.Delete(PatchPath); } catch { }
    }

    private static bool TryEnsureWritable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // A throwaway file is written and then deleted because a folder can exist yet still
            // refuse writes.
            var f = Path.Combine(dir, ".write-test");
            File.WriteAllText(f, "1");
            File.Delete(f);
            return true;
        }
        catch { return false; }
    }
}
