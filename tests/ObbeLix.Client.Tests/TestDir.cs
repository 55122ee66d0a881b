namespace ObbeLix.Client.Tests;

/// <summary>A temporary folder that a test fills with made-up files; deleted on Dispose.</summary>
public sealed class TestDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("obbelix-test-").FullName;

    public string File(string relative, string content = "")
    {
        var p = System.IO.Path.Combine(Path, relative.Replace('\\', System.IO.Path.DirectorySeparatorChar));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
        System.IO.File.WriteAllText(p, content);
        return p;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}

/// <summary>
/// The app keeps its settings and pack cache under LocalApplicationData (on Linux $XDG_DATA_HOME):
/// for the whole run that is a temp folder, so no test touches the user's files or another run's.
/// </summary>
internal static class TestDataHome
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        var dir = Directory.CreateTempSubdirectory("obbelix-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
    }
}
