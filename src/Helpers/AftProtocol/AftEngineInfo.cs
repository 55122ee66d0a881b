using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>Recognises A.F.T engine builds by name.</summary>
public static class AftEngineInfo
{
    /// <summary>Does the engine display name indicate a A.F.T build?</summary>
    public static bool IsAft(string engineDisplayName) =>
        string.Equals(engineDisplayName?.Trim(), "AFT3", StringComparison.OrdinalIgnoreCase)
        || string.Equals(engineDisplayName?.Trim(), "AFT", StringComparison.OrdinalIgnoreCase)
        || string.Equals(engineDisplayName?.Trim(), "A.F.T", StringComparison.OrdinalIgnoreCase);

    /// <summary>Does the engine executable file name indicate a A.F.T build?</summary>
    public static bool IsAftExe(string exeName) =>
        string.Equals(exeName?.Trim(), "A.F.T.Engine",        StringComparison.OrdinalIgnoreCase)
        || string.Equals(exeName?.Trim(), "X.Y.Engine",            StringComparison.OrdinalIgnoreCase)
        || string.Equals(exeName?.Trim(), "AFTEngine",             StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Terminates foreign launcher processes running from the game client folder, or matching known
/// malicious launcher hashes anywhere, and reports known malicious executables left in the client folder.
/// </summary>
public static class AftLauncherGuard
{
    /// <summary>SHA-256 hashes of known malicious launchers.</summary>
    private static readonly HashSet<string> KnownBadSha256 = new(StringComparer.OrdinalIgnoreCase)
    {
        "A47D21344E5667F413C0952F52F2D8DC96AB0762873CECCB4F00122B45D0172D",
        "9E0349D7F7FE58EA121D5581AFE1725429C6F3DF08DF5F328D0DC61E2EBE8D4F",
    };
    /// <summary>SHA-1 hashes of known malicious launchers.</summary>
    private static readonly HashSet<string> KnownBadSha1 = new(StringComparer.OrdinalIgnoreCase)
    {
        "5AC0C3D63329D3F5AE1A92F486A0D6009187A737",
    };

    /// <summary>Process names of the game client and of this launcher; these are never terminated.</summary>
    private static readonly string[] GameClientNames =
    {
        "woool.dat", "woool.dat.update", "woool.exe", "wooolII.exe", "wooolcfg.exe", "wooolcfg",
        "DORROLIX", "DORROLIXLauncher", "DORROLIX_Free",
    };

    /// <summary>Terminates processes that run from inside the client root but are not game files,
    /// and processes whose image matches a known malicious hash.
    /// Returns the terminated processes as name plus path.</summary>
    public static List<string> KillForeignLaunchers(string clientRoot, Action<string>? log = null)
    {
        var killed = new List<string>();
        // A blank root becomes "", which turns off the folder rule and the disk scan. The hash
        // check still runs.
        string root = Normalize(clientRoot);

        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            string? path = null;
            // MainModule throws for processes without access or of another bitness. path then
            // stays null and the process is skipped, since both checks need a path.
            try { path = p.MainModule?.FileName; } catch { /* no access */ }
            string procName = SafeName(p);
            // knownGame only exempts a process from the folder rule. A listed name whose file
            // matches a known hash is still terminated.
            bool knownGame = GameClientNames.Contains(procName, StringComparer.OrdinalIgnoreCase);

            bool suspicious = false;
            if (path != null)
            {
                string full = Normalize(path);
                // Runs from inside the client folder but is not a game file: most likely foreign.
                if (root.Length > 0 && !knownGame && full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && !IsGameClientFile(full) && !IsUnderOurOwnFolder(full))
                    suspicious = true;
                // Hash matches a known trojan: terminate even if outside the client folder.
                if (!suspicious && IsKnownMalicious(full))
                    suspicious = true;
            }

            if (!suspicious) continue;
            string desc = procName + (path != null ? " (" + path + ")" : "");
            try
            {
                // Kill(true) ends the whole process tree. The wait is capped at 3 seconds so one
                // stuck process cannot stall the loop.
                p.Kill(true);
                p.WaitForExit(3000);
                killed.Add(desc);
                log?.Invoke("[安全] 已终止残留登录器进程: " + desc);
            }
            catch (Exception ex) { log?.Invoke("[安全] 无法终止 " + desc + ": " + ex.Message); }
        }

        // Also check executables on disk that are not running.
        if (root.Length > 0 && Directory.Exists(root))
        {
            // Only the top folder is scanned, and matches are only logged, never deleted.
            foreach (var f in Directory.EnumerateFiles(root, "*.exe", SearchOption.TopDirectoryOnly))
            {
                try { if (IsKnownMalicious(f)) log?.Invoke("[安全] 检测到已知木马登录器（未运行）: " + f + "，建议删除"); }
                catch { }
            }
        }

        return killed;
    }

    public static bool IsKnownMalicious(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // Missing files and files over 32 MiB (33,554,432 bytes) count as not malicious, which
            // bounds the hashing cost per file.
            if (!fi.Exists || fi.Length > 32 * 1024 * 1024) return false;
            using var fs = File.OpenRead(path);
            // ToHexString gives uppercase hex, and the sets compare case-insensitively anyway.
            string sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
            if (KnownBadSha256.Contains(sha256)) return true;
            // SHA256.HashData read the stream to its end, so rewind so SHA-1 hashes the same
            // bytes.
            fs.Position = 0;
            string sha1 = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(fs));
            return KnownBadSha1.Contains(sha1);
        }
        catch { return false; }
    }

    private static bool IsGameClientFile(string fullPath)
    {
        string n = Path.GetFileName(fullPath);
        return n.Equals("woool.dat", StringComparison.OrdinalIgnoreCase)
            || n.Equals("woool.dat.update", StringComparison.OrdinalIgnoreCase)
            || n.Equals("woool.exe", StringComparison.OrdinalIgnoreCase)
            || n.Equals("wooolII.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Files below a publish folder belong to our own launcher and are never terminated.</summary>
    private static bool IsUnderOurOwnFolder(string fullPath)
    {
        string dir = Path.GetDirectoryName(fullPath) ?? "";
        // Separators are unified first so both slash styles match. Any ancestor folder named
        // publish counts.
        return (dir.Replace('\\', '/') + "/").Contains("/publish/", StringComparison.OrdinalIgnoreCase);
    }

    private static string SafeName(System.Diagnostics.Process p)
    {
        // ProcessName throws once the process has exited. The empty name then matches no game
        // name.
        try { return p.ProcessName; } catch { return ""; }
    }

    private static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // If GetFullPath rejects the path, the trimmed input is compared as is.
        try { return Path.GetFullPath(path).TrimEnd('\\', '/'); } catch { return path.TrimEnd('\\', '/'); }
    }
}
