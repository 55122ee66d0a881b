/*
 * Tests ServerController, EngineNetConfig and SelfHeal against version folders built with TestDir.
 * They cover finding the server root below a picked folder, the preflight list of component
 * executables, gate ports read from Config.ini with defaults of 7000, 7100 and 7200, the U2 MySQL
 * target and the TCP probe, and writing, reverting and verifying an external IP. They also cover
 * SelfHeal's repair of port, account-creation and IP settings. Two tests hold a file open with
 * FileShare.None to show that a locked file is reported or skipped instead of being written.
 */
using System.Net;
using System.Net.Sockets;
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Tests;

/// <summary>Local game-server control on made-up version folders.</summary>
public class ServerControlTests
{
    private static string P(string root, string rel) => Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar));

    [Fact]
    public void RootsAreFoundBelowThePickedFolderAndBlankWithoutServer()
    {
        using var d = new TestDir();
        // Mir200\!Setup.txt is what sets v1 apart from the other folder, which has none and yields
        // "".
        d.File(@"pack\v1\Mir200\!Setup.txt", "");
        d.File(@"pack\v1\DBServer\DBServer.exe");
        d.File(@"other\readme.txt");
        var root = P(d.Path, @"pack\v1");
        // From its parent pack, ResolveVersionRoot descends to v1, and FindServerRoot reaches it
        // from the temp root two levels up.
        Assert.Equal(root, ServerController.ResolveVersionRoot(P(d.Path, "pack")));
        Assert.Equal(root, ServerController.FindServerRoot(d.Path));
        // A folder with no server files gives an empty string, not null.
        Assert.Equal("", ServerController.ResolveVersionRoot(P(d.Path, "other")));
        Assert.Equal("", ServerController.FindServerRoot(P(d.Path, "other")));
    }

    [Fact]
    public void PreflightListsPresentAndMissingComponents()
    {
        using var d = new TestDir();
        // Six components exist and RunGate is left out, so exactly one is reported missing.
        foreach (var exe in new[] { @"DBServer\DBServer.exe", @"LoginSrv\LoginSrv.exe", @"LogServer\LogDataServer.exe", @"Mir200\M2Server.exe", @"LoginGate\LoginGate.exe", @"SelGate\SelGate.exe" })
            d.File(@"srv\" + exe, "MZ");
        // Preflight searches below the given folder, so the root it reports is srv.
        var r = ServerController.Preflight(d.Path);
        Assert.Equal(P(d.Path, "srv"), r.Root);
        Assert.False(r.Ok);
        var run = Assert.Single(r.Components, c => !c.Exists);
        Assert.Equal("RunGate", run.Def.Key);
        Assert.Equal(new[] { run.Display }, r.Missing);
        // M2Server.exe is the engine found, and its size 2 is the byte count of "MZ".
        Assert.Equal("M2Server.exe", r.EngineExe);
        Assert.Equal(2, r.EngineSize);
        // A folder that does not exist still returns a result, with a non-empty Missing list.
        Assert.True(ServerController.Preflight(Path.Combine(d.Path, "none")).Missing.Count > 0);
    }

    [Fact]
    public void GatePortsReadConfigAndDefault()
    {
        using var d = new TestDir();
        d.File(@"Mir200\!Setup.txt");
        // With no Config.ini files present, the defaults 7000, 7100 and 7200 come back.
        Assert.Equal((7000, 7100, 7200), ServerController.GatePorts(d.Path));
        // LoginGate's GatePort 7010 is used and its ServerPort ignored, RunGate's key is read from
        // a [server] section, and SelGate keeps 7100.
        d.File(@"LoginGate\Config.ini", "[LoginGate]\r\nServerPort=5500\r\nGatePort=7010\r\n");
        d.File(@"RunGate\Config.ini", "[server]\r\nGatePort=7210\r\n");
        Assert.Equal((7010, 7100, 7210), ServerController.GatePorts(d.Path));
    }

    [Fact]
    public void U2MySqlTargetAndTcpProbe()
    {
        using var d = new TestDir();
        d.File(@"GameServer\GameServer.ini");
        d.File(@"DBServer\DBopt.ini", "[MySQL]\r\nHost=127.0.0.1\r\nPort=3310\r\nDBName=u2db\r\n");
        // With GameServer\GameServer.ini present the folder counts as U2, and DBopt.ini's Port and
        // DBName give (3310, "u2db"); Host is not part of the result.
        Assert.True(ServerController.IsU2Root(d.Path));
        Assert.Equal((3310, "u2db"), ServerController.ReadU2MySqlTarget(d.Path));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // IsTcpOpen is true while the listener runs and false after Stop, each within a 2000 ms
        // timeout.
        Assert.True(ServerController.IsTcpOpen("127.0.0.1", port, 2000));
        listener.Stop();
        Assert.False(ServerController.IsTcpOpen("127.0.0.1", port, 2000));
    }

    [Fact]
    public void ExternalIpIsWrittenRevertedAndVerified()
    {
        using var d = new TestDir();
        d.File(@"Mir200\!Setup.txt");
        var info = d.File(@"DBServer\!serverinfo.txt", "Legend 127.0.0.1 7100 127.0.0.1\r\nsecond 10.0.0.5\r\n");
        var ini = d.File(@"GameServer\GameServer.ini", "[Server]\r\nGSIP=192.168.1.20\r\nGDIP=127.0.0.1\r\n");
        Assert.Equal(new[] { "192.168.1.20" }, EngineNetConfig.GetNonLocalIps(d.Path));

        // SetExternalIp rewrites both addresses on the first !serverinfo.txt line and leaves the
        // second line, after which VerifyDirectConfig finds nothing left to report.
        EngineNetConfig.SetExternalIp(d.Path, "8.8.4.4");
        Assert.Empty(EngineNetConfig.VerifyDirectConfig(d.Path, "8.8.4.4"));
        Assert.StartsWith("Legend 8.8.4.4 7100 8.8.4.4\r\nsecond 10.0.0.5", File.ReadAllText(info));

        EngineNetConfig.RevertExternalIp(d.Path);
        Assert.Empty(EngineNetConfig.GetNonLocalIps(d.Path));
        Assert.Contains("GSIP=127.0.0.1", File.ReadAllText(ini));

        // A file held open by another writer cannot be written; the check names it.
        using (new FileStream(info, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            EngineNetConfig.SetExternalIp(d.Path, "8.8.4.4");
        // The write under the lock left !serverinfo.txt unchanged, so every problem the check
        // lists names that file.
        var left = EngineNetConfig.VerifyDirectConfig(d.Path, "8.8.4.4");
        Assert.NotEmpty(left);
        Assert.All(left, e => Assert.Contains("!serverinfo.txt", e));

        Assert.True(EngineNetConfig.IsPublicIpv4("8.8.4.4"));
        Assert.False(EngineNetConfig.IsPublicIpv4("172.20.1.1"));
        Assert.False(EngineNetConfig.IsPublicIpv4("7100"));
    }

    [Fact]
    public void SelfHealMendsBrokenSettingsAndLeavesSoundOnes()
    {
        using var d = new TestDir();
        d.File(@"Mir200\!Setup.txt");
        var lg = d.File(@"LoginGate\Config.ini", "[LoginGate]\r\nGatePort=7001\r\n");
        const string sel = "[SelGate]\r\nGatePort=7100\r\nTitle=x\r\n";
        var sg = d.File(@"SelGate\Config.ini", sel);
        var ls = d.File(@"LoginSrv\Logsrv.ini", "[Server]\r\nEnableMakingID=FALSE\r\n");
        var info = d.File(@"DBServer\!serverinfo.txt", "name 1.2.3.4 7100\r\n");
        var log = new List<string>();

        SelfHeal.Apply(d.Path, "", log.Add);

        // Three files change and three lines are logged, while SelGate's file stays byte for byte
        // the same.
        Assert.Contains("GatePort=7000", File.ReadAllText(lg));
        Assert.Equal(sel, File.ReadAllText(sg));
        Assert.Contains("EnableMakingID=TRUE", File.ReadAllText(ls));
        Assert.Equal("name 127.0.0.1 7100\r\n", File.ReadAllText(info));
        Assert.Equal(3, log.Count);

        // A locked !serverinfo.txt is not written, so no IP change is logged.
        File.WriteAllText(info, "name 1.2.3.4 7100\r\n");
        log.Clear();
        // The log stays empty because the IP fix cannot be written and LoginGate and LoginSrv were
        // already mended by the first run.
        using (new FileStream(info, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            SelfHeal.Apply(d.Path, "", log.Add);
        Assert.Empty(log);
    }
}
