using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Tests;

public class DeployerTests
{
    // The app registers the code pages at start; the deployer reads configs as GBK.
    public DeployerTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static string Pack(TestDir dir, string oldRoot, string setup)
    {
        dir.File("server/Mir200/!Setup.txt", setup);
        dir.File("server/Mir200/Envir/Map.txt", "0");
        return DorrolixPackager.PackToGgmz(Path.Combine(dir.Path, "server"), Path.Combine(dir.Path, "out"), "v.ggmz", oldRoot);
    }

    private static string Setup(string target) => File.ReadAllText(Path.Combine(target, "Mir200", "!Setup.txt"));

    [Fact]
    public void DeployedPackPointsOldRootPathsAtTheNewFolder()
    {
        using var dir = new TestDir();
        var ggmz = Pack(dir, @"D:\Srv", "EnvirDir=D:\\Srv\\Mir200\\Envir\\\r\nRoot=D:\\Srv\r\n");
        var target = Path.Combine(dir.Path, "deploy");

        Assert.Null(DorrolixDeployer.ExtractAndFix(ggmz, target));
        Assert.Equal("0", File.ReadAllText(Path.Combine(target, "Mir200", "Envir", "Map.txt")));
        Assert.Equal($"EnvirDir={target}\\Mir200\\Envir\\\r\nRoot={target}\r\n", Setup(target));
        Assert.False(File.Exists(Path.Combine(target, ".dorrolix")));
        var cfg = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(target, "dorrolix.config")))!;
        Assert.Equal(target, cfg["deploy_root"]);
        Assert.Equal("安装包不存在", DorrolixDeployer.ExtractAndFix(Path.Combine(dir.Path, "none.ggmz"), target));
    }

    [Fact]
    public void CreatorPackDeployedFromTheLibraryPointsIntoTheDeployFolder()
    {
        // The creator packs its version folder as the deploy root; the library deploys with ExtractAndFix.
        using var dir = new TestDir();
        var src = Path.Combine(dir.Path, "server");
        dir.File("server/Mir200/!Setup.txt", $"EnvirDir={src}\\Mir200\\Envir\\\r\n");
        dir.File("server/Mir200/Envir/Map.txt", "0");
        var ggmz = DorrolixPackager.Pack(src, "GOM", Path.Combine(dir.Path, "out", "v.ggmz"),
            VersionMetaStore.ToJson(new VersionMeta { PackId = "P7" }), null);
        var target = Path.Combine(dir.Path, "deploy");

        Assert.Null(DorrolixDeployer.ExtractAndFix(ggmz, target));
        Assert.Equal($"EnvirDir={target}\\Mir200\\Envir\\\r\n", Setup(target));
        Assert.True(VersionMetaStore.TryLoad(target, out var meta));
        Assert.Equal("P7", meta!.PackId);
    }

    [Fact]
    public void NewRootThatExtendsTheOldOneIsWrittenOnce()
    {
        // Redeploying into "<old>_2": the new root starts with the old one.
        using var dir = new TestDir();
        var old = Path.Combine(dir.Path, "dep");
        var ggmz = Pack(dir, old, $"EnvirDir={old}\\Mir200\\Envir\\\r\n");
        Assert.Null(DorrolixDeployer.ExtractAndFix(ggmz, old + "_2"));
        Assert.Equal($"EnvirDir={old}_2\\Mir200\\Envir\\\r\n", Setup(old + "_2"));
    }

    [Fact]
    public void LegacyPackTakesOldRootFromDotDorrolix()
    {
        using var dir = new TestDir();
        var zip = Path.Combine(dir.Path, "old.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in new[] { (".dorrolix", @"E:\Old"), ("Mir200/!Setup.txt", "EnvirDir=E:\\Old\\Mir200\\Envir\\") })
                using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write(text);
        }
        var ggmz = Path.Combine(dir.Path, "old.ggmz");
        DorrolixCrypto.EncryptFileToGgmz(zip, ggmz);
        var target = Path.Combine(dir.Path, "deploy");

        Assert.Null(DorrolixDeployer.ExtractAndFix(ggmz, target));
        Assert.Equal($"EnvirDir={target}\\Mir200\\Envir\\", Setup(target));
        Assert.False(File.Exists(Path.Combine(target, ".dorrolix")));
    }
}
