/*
 * Drives MySqlHelper through three states of a U2 version folder. With no DBServer\DBopt.ini it
 * reports ready. While a local listener holds the configured port, it reports ready and describes
 * the port and database. Once that listener stops, it tries the bundled mysqld.exe, writes
 * dorrolix-my.ini with the port and the unpacked data folder, logs the start and returns false.
 */
using System.Net;
using System.Net.Sockets;
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Tests;

/// <summary>The U2 versions' MySQL: readiness before the engines start, and the bundled server's settings.</summary>
public class MySqlHelperTests
{
    private static string P(string root, string rel) => Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar));

    [Fact]
    public async Task U2StartWaitsForItsMySqlAndWritesTheBundledServersSettings()
    {
        using var d = new TestDir();
        // An empty folder without DBopt.ini counts as ready for both the start and the readiness
        // check.
        Assert.True(await MySqlHelper.EnsureRunningAsync(d.Path));
        Assert.True(MySqlHelper.IsReady(d.Path));

        // Port 0 lets the system pick a free port, and this listener plays the running MySQL that
        // IsReady probes.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        d.File(@"DBServer\DBopt.ini", $"[MySQL]\r\nPort={port}\r\nDBName=woooldb\r\n");
        var mysqld = d.File(@"MySQL\bin\mysqld.exe", "MZ");
        // 备份解包后 data 落在 MySQL 目录之外
        Directory.CreateDirectory(P(d.Path, @"data\woooldb"));
        // Describe gives the port from DBopt.ini and a database path MySQL\data\woooldb built from
        // DBName.
        Assert.Equal($"MySQL {port} · 数据库 {P(d.Path, @"MySQL\data\woooldb")}", MySqlHelper.Describe(d.Path));
        Assert.True(MySqlHelper.IsReady(d.Path));
        Assert.True(await MySqlHelper.EnsureRunningAsync(d.Path));

        listener.Stop();
        Assert.False(MySqlHelper.IsReady(d.Path));
        var log = new List<string>();
        // With the port closed a start is attempted with the two-byte mysqld.exe, which never
        // opens the port, so the result is false while the ini and log line are still produced.
        Assert.False(await MySqlHelper.EnsureRunningAsync(d.Path, log.Add));
        var ini = File.ReadAllText(P(d.Path, @"MySQL\dorrolix-my.ini"));
        // datadir uses forward slashes and points at the data folder created beside MySQL above.
        Assert.Contains("datadir=" + P(d.Path, "data").Replace('\\', '/') + "\r\n", ini);
        Assert.Contains($"port={port}\r\n", ini);
        Assert.Contains(log, m => m.StartsWith("启动自带 MySQL: mysqld.exe"));
    }
}
