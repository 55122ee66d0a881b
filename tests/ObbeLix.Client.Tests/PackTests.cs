/*
 * Round-trips a small server folder through DorrolixPackager.PackToGgmz and back. Pack fills the
 * folder with a setup file, 64 KB of random bytes, version meta and one image. Deploy decrypts to
 * a temporary zip, extracts it and then materializes meta and images into the target. One test
 * checks that every file, .dorrolix, dorrolix.config, the meta and the image come back, and the
 * other checks that a halved or byte-flipped pack is refused.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Tests;

public class PackTests
{
    /// <summary>
    /// Packs with engine GOM, install path D:\Srv, serialized meta and a three-byte cover image,
    /// and returns the .ggmz path that both tests read back.
    /// </summary>
    internal static string Pack(TestDir dir)
    {
        dir.File("server/Mir200/!Setup.txt", "[Server]\r\nServerName=测试\r\n");
        File.WriteAllBytes(dir.File("server/Mir200/Envir/data.bin"), RandomNumberGenerator.GetBytes(64 * 1024));
        var meta = new VersionMeta
        {
            PackId = "P7", Name = "测试版", Engine = "GOM", Tags = new() { "复古" },
            Commands = new() { new VersionCommand { Label = "刷新", Value = "@reload" } }
        };
        return DorrolixPackager.PackToGgmz(Path.Combine(dir.Path, "server"), Path.Combine(dir.Path, "out"),
            "DORROLIX_P7.ggmz", @"D:\Srv", engine: "GOM", metaJson: VersionMetaStore.ToJson(meta),
            images: new[] { ("cover.png", new byte[] { 1, 2, 3 }) });
    }

    // Unpacks as the library's deploy does: decrypt to a temp zip, extract, then materialize meta and images.
    private static void Deploy(string ggmz, string target)
    {
        var tempZip = DorrolixCrypto.DecryptDorrolixToTempZip(ggmz);
        // The temporary zip is deleted even when extraction throws, as it does in the
        // truncated-pack test.
        try { ZipFile.ExtractToDirectory(tempZip, target, true); }
        finally { File.Delete(tempZip); }
        DorrolixArchive.MaterializeInto(ggmz, target);
    }

    [Fact]
    public void PackedFolderComesBackWithSameFilesAndMeta()
    {
        using var dir = new TestDir();
        var ggmz = Pack(dir);
        var src = Path.Combine(dir.Path, "server");
        // Packing writes no dorrolix.config into the source folder; that file only shows up in the
        // deploy target.
        Assert.False(File.Exists(Path.Combine(src, "dorrolix.config")));

        // ReadInfo returns null for a truncated pack (see the next test), so the ! states that
        // this intact one is readable.
        var info = DorrolixArchive.ReadInfo(ggmz)!;
        Assert.True(info.HasMeta);
        Assert.Equal("测试版", info.Meta.Name);
        var image = Assert.Single(info.Images);
        Assert.Equal("cover.png", image.FileName);
        Assert.Equal(new byte[] { 1, 2, 3 }, image.Data);

        var target = Path.Combine(dir.Path, "deploy");
        Deploy(ggmz, target);
        // Every source file must come back byte for byte at the same relative path.
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(Path.Combine(target, Path.GetRelativePath(src, f))));
        // The install path handed to the packer comes back as the whole text of .dorrolix.
        Assert.Equal(@"D:\Srv", File.ReadAllText(Path.Combine(target, ".dorrolix")));
        Assert.Contains("\"engine\": \"GOM\"", File.ReadAllText(Path.Combine(target, "dorrolix.config")));
        Assert.True(VersionMetaStore.TryLoad(target, out var meta));
        Assert.Equal(("P7", "GOM", "复古", "@reload"), (meta!.PackId, meta.Engine, meta.Tags[0], meta.Commands[0].Value));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(target, "images", "cover.png")));
    }

    [Fact]
    public void TruncatedOrAlteredPackIsRejected()
    {
        using var dir = new TestDir();
        var ggmz = Pack(dir);
        // extraStart is the offset of the section that follows the encrypted body, so extraStart -
        // 1 addresses the body's last byte below.
        Assert.True(DorrolixCrypto.TryReadExtra(ggmz, out var extraStart, out _));
        var bytes = File.ReadAllBytes(ggmz);

        var truncated = dir.File("truncated.ggmz");
        // The range keeps the first half only, e.g. 70000 bytes become 35000; both header reading
        // and deploy must fail on it.
        File.WriteAllBytes(truncated, bytes[..(bytes.Length / 2)]);
        Assert.Null(DorrolixArchive.ReadInfo(truncated));
        Assert.ThrowsAny<Exception>(() => Deploy(truncated, Path.Combine(dir.Path, "t")));

        // The last byte of the encrypted body altered: its final block no longer decrypts.
        var altered = dir.File("altered.ggmz");
        // XOR with 0x5A flips four bits, so the byte always changes whatever its value.
        bytes[extraStart - 1] ^= 0x5A;
        File.WriteAllBytes(altered, bytes);
        Assert.ThrowsAny<Exception>(() => Deploy(altered, Path.Combine(dir.Path, "a")));
    }
}
