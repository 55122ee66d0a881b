using System.Diagnostics;
using System.IO.Compression;
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Tests;

/// <summary>Extracting a version's engine and gate exes into a component pack.</summary>
public class EnginePackTests
{
    private static string P(string root, string rel) => Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar));

    [Fact]
    public void ExtractPacksTheFixedExesAndLabelsThemByTheEngine()
    {
        using var d = new TestDir();
        var engine = d.File(@"Mir200\M2Server.exe", "engine");
        d.File(@"Mir200\Monitor.exe");
        d.File(@"GameSvr2\Monitor.EXE");
        d.File(@"LogServer\LogServer.exe");
        d.File(@"LogServer\LogDataServer.exe", "log");
        // 网关带文件版本且更新；引擎本身无版本号：版本号取网关的，日期取引擎的
        var gate = P(d.Path, @"RunGate\RunGate.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(gate)!);
        File.Copy(typeof(FactAttribute).Assembly.Location, gate);
        var gateVersion = FileVersionInfo.GetVersionInfo(gate).FileVersion;
        File.SetLastWriteTime(engine, new DateTime(2024, 1, 2, 12, 0, 0));
        File.SetLastWriteTime(gate, new DateTime(2025, 5, 6, 12, 0, 0));

        var files = EnginePackExtractor.Collect(d.Path);
        Assert.Equal(new[] { "LogServer/LogDataServer.exe", "RunGate/RunGate.exe", "Mir200/M2Server.exe" }, files.Select(f => f.rel));

        var pack = EnginePackExtractor.BuildZip(d.Path, "My Engine", files, P(d.Path, "out"));
        Assert.Equal($"{gateVersion}-20240102", pack.VersionLabel);
        Assert.Equal("My Engine " + pack.VersionLabel, pack.DisplayName);
        Assert.Equal(P(d.Path, $@"out\My_Engine_{gateVersion}-20240102.zip"), pack.ZipPath);
        using var zip = ZipFile.OpenRead(pack.ZipPath);
        Assert.Equal(pack.Files, zip.Entries.Select(e => e.FullName));
        using var r = new StreamReader(zip.GetEntry("Mir200/M2Server.exe")!.Open());
        Assert.Equal("engine", r.ReadToEnd());
    }

    [Fact]
    public void VersionWithoutExesGivesNoPack()
    {
        using var d = new TestDir();
        d.File(@"Mir200\Envir\readme.txt");
        var files = EnginePackExtractor.Collect(d.Path);
        Assert.Empty(files);
        Assert.Equal("", EnginePackExtractor.BuildZip(d.Path, "AFT3", files, P(d.Path, "out")).ZipPath);
        Assert.False(Directory.Exists(P(d.Path, "out")));
        Assert.Empty(EnginePackExtractor.Collect(P(d.Path, "none")));
    }
}
