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
