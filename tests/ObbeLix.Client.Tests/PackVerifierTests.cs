/*
 * Covers component replacement and server-pack verification. The first test serves a component zip
 * from a local HttpListener and loads a catalog whose md5 matches the zip's LoginGate.exe. It then
 * checks that ReplaceComponentsAsync installs the zip, reuses the cached copy on a second call
 * without a new request, and refuses, leaving the file alone, when the given file list disagrees.
 * The second test packs a LongTeng folder, registers it as a deployed version, and lets a fake
 * LoginGate on port 7000 answer the register frame so that PackVerifier.VerifyAsync reports
 * success.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Helpers.AftProtocol;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Tests;

/// <summary>Component packs checked against the catalog and cached; server packs verified by a real register.</summary>
public class PackVerifierTests
{
    /// <summary>
    /// Registers code-page encodings, which .NET does not include by default, before each test of
    /// the class runs.
    /// </summary>
    public PackVerifierTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static string P(string root, string rel) => Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar));

    [Fact]
    public async Task ComponentPackIsCheckedAgainstCatalogCachedAndRefusedWhenItDiffers()
    {
        var zip = new MemoryStream();
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(z.CreateEntry("LoginGate/LoginGate.exe").Open())) w.Write("new gate");
        // MD5 of the entry's exact bytes as upper-case hex; the catalog below is given the
        // lower-case form.
        var md5 = Convert.ToHexString(MD5.HashData("new gate"u8.ToArray()));
        // Loads one engine whose single variant points at packs/lt.zip and lists
        // LoginGate\LoginGate.exe with that md5.
        CategoryCatalog.Load($$"""{ "engines": [ { "name": "龙腾", "pack_key": "longteng", "variants": [ { "key": "v1", "components_zip": "packs/lt.zip", "files": [ { "path": "LoginGate\\LoginGate.exe", "md5": "{{md5.ToLowerInvariant()}}" } ] } ] } ], "styles": [] }""");

        using var d = new TestDir();
        d.File(@"srv\Mir200\!Setup.txt");
        var gate = d.File(@"srv\LoginGate\LoginGate.exe", "old");
        // Snapshot of the pack cache before the run, so that the finally block deletes only files
        // this test added.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORROLIX", "cache", "packs");
        var cached = Directory.Exists(cache) ? Directory.GetFiles(cache) : Array.Empty<string>();
        // Binding port 0 and stopping again yields a free port for the HttpListener prefix, which
        // needs an explicit port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var relay = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add(relay + "/");
        http.Start();
        int served = 0;
        // Answers every request with the same zip and counts requests, which shows later whether a
        // call downloaded again.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                served++;
                await ctx.Response.OutputStream.WriteAsync(zip.ToArray());
                ctx.Response.Close();
            }
        });
        try
        {
            // First call with nothing cached yet: the zip comes from the relay and LoginGate.exe
            // is overwritten.
            var (ok, msg) = await ServerController.ReplaceComponentsAsync(relay, d.Path, "龙腾", null, null, null, null);
            Assert.True(ok, msg);
            Assert.Equal("new gate", File.ReadAllText(gate));

            File.WriteAllText(gate, "old");
            var log = new List<string>();
            (ok, msg) = await ServerController.ReplaceComponentsAsync(relay, d.Path, "龙腾", log.Add, null, null, null);
            Assert.True(ok, msg);
            Assert.Equal("new gate", File.ReadAllText(gate));
            // Still one request: the second install came from the cache, as the log line confirms.
            Assert.Equal(1, served);
            Assert.Contains("使用已缓存的组件包", log);

            File.WriteAllText(gate, "old");
            // An md5 of "00" can never match the downloaded LoginGate.exe, so the call with this
            // list and another zip path fails and the file stays "old".
            var other = new[] { new CategoryCatalog.VariantFile { Path = "LoginGate/LoginGate.exe", Md5 = "00" } };
            (ok, msg) = await ServerController.ReplaceComponentsAsync(relay, d.Path, "龙腾", null, null, "packs/other.zip", other);
            Assert.False(ok);
            Assert.Equal("组件包与清单不一致，已放弃替换", msg);
            Assert.Equal("old", File.ReadAllText(gate));
        }
        finally
        {
            http.Stop();
            // Only cache files absent from the snapshot are deleted; entries that existed before
            // stay.
            foreach (var f in Directory.GetFiles(cache).Except(cached)) File.Delete(f);
        }
    }

    [Fact]
    public async Task ServerPackIsUnpackedStartedAndPassesWhenTheGateRegisters()
    {
        // Maps the display name to engine key LongTeng, the key the pack below is built with.
        CategoryCatalog.Load("""{ "engines": [ { "name": "龙腾", "engine_key": "LongTeng" } ], "styles": [] }""");
        using var d = new TestDir();
        foreach (var exe in new[] { @"Mir200\M2Server.exe", @"LoginGate\LoginGate.exe", @"DBServer\DBServer.exe" })
            d.File(@"srv\" + exe, "MZ");
        d.File(@"srv\Mir200\!Setup.txt", "[Server]\r\n");
        // Three two-byte executables plus !Setup.txt are enough for Pack, which returns the .ggmz
        // path.
        var pack = DorrolixPackager.Pack(P(d.Path, "srv"), "LongTeng", P(d.Path, @"out\lt.ggmz"), null, null);
        var deploy = P(d.Path, "deploy");
        // SettingsHelper.Current is shared state, so the entry added here is removed again in
        // finally.
        var versions = SettingsHelper.Current.DeployedVersions ??= new List<DeployedVersionEntry>();
        var entry = new DeployedVersionEntry { ZipFile = pack, DeployPath = deploy };
        versions.Add(entry);

        // 假 LoginGate 占 7000：就绪探测的空连接跳过，收到注册包回 504（注册成功）。
        var listener = new TcpListener(IPAddress.Loopback, 7000);
        listener.Start();
        var frame = Task.Run(async () =>
        {
            while (true)
            {
                using var c = await listener.AcceptTcpClientAsync();
                var s = c.GetStream();
                var sb = new StringBuilder();
                // Reads one byte at a time up to the '!' that ends a frame or until the peer
                // closes; an empty result is a bare connect and is skipped.
                var b = new byte[1];
                while (await s.ReadAsync(b) == 1 && b[0] != '!') sb.Append((char)b[0]);
                if (sb.Length == 0) continue;
                // Replies with AftDefaultMessage(-2, 504) framed as '#' + encoded + '!', then
                // hands the received text to the length check.
                await s.WriteAsync(Encoding.ASCII.GetBytes("#" + new AftDefaultMessage(-2, 504).Encode() + "!"));
                return sb.ToString();
            }
        });
        try
        {
            // A pack path that does not exist fails with its own message.
            Assert.Equal("版本包不存在", (await PackVerifier.VerifyAsync(P(d.Path, "none.ggmz"), "龙腾", null)).Message);
            var log = new List<string>();
            var r = await PackVerifier.VerifyAsync(pack, "龙腾", log.Add);
            Assert.True(r.Ok, r.Message + "\n" + string.Join("\n", log));
            Assert.Equal("注册验证通过", r.Message);
            // The verified pack was unpacked into the deploy folder registered above.
            Assert.Equal("MZ", File.ReadAllText(P(deploy, @"Mir200\M2Server.exe")));
            // 注册包按龙腾的字段上限拼：正文 161 字节、附加 109 字节。
            Assert.Equal(2 + 16 + EngineProfileTests.Enc(161) + EngineProfileTests.Enc(109), (await frame).Length);
        }
        finally
        {
            listener.Stop();
            // Removing the entry leaves the shared settings list as it was before the test.
            versions.Remove(entry);
        }
    }
}
