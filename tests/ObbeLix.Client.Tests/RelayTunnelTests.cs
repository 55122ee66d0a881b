/*
 * Checks that traffic crosses each forwarding layer in both directions and that ports are released
 * on shutdown. AssertCarriesBothWays connects to a local port, sends "ping" and expects it at an
 * upstream listener, then sends "pong" back to the client. The tests run it through an
 * AftRelayServer, through TunnelService's player side on the fixed local ports 7000, 7100 and
 * 7200, and through its host side. On the host side an frpc process from the app's data folder
 * links a StubServer backend's relay ports to listeners on those gate ports.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ObbeLix.Client.Helpers.AftProtocol;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;
using ObbeLix.StubServer;

namespace ObbeLix.Client.Tests;

public class RelayTunnelTests
{
    private static TcpListener Listen()
    {
        // Port 0 lets the system choose a free port, which Port reads back once the listener has
        // started.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return l;
    }

    private static int Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;

    private static bool PortFree(int port)
    {
        // A port counts as free when it can be bound and released; a SocketException means
        // something still holds it.
        try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>Client → localPort → upstream carries "ping"; upstream → client carries "pong".</summary>
    private static async Task AssertCarriesBothWays(int localPort, TcpListener upstream)
    {
        // The accept is started first and awaited only after the client has written, with a
        // five-second cap.
        var accepted = upstream.AcceptTcpClientAsync();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, localPort);
        await client.GetStream().WriteAsync("ping"u8.ToArray());
        using var far = await accepted.WaitAsync(TimeSpan.FromSeconds(5));
        var buf = new byte[4];
        await far.GetStream().ReadExactlyAsync(buf);
        Assert.Equal("ping", Encoding.ASCII.GetString(buf));
        await far.GetStream().WriteAsync("pong"u8.ToArray());
        // ReadExactlyAsync waits for all four bytes, and the five-second WaitAsync turns a stalled
        // pipe into a failure instead of a hang.
        await client.GetStream().ReadExactlyAsync(buf).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("pong", Encoding.ASCII.GetString(buf));
    }

    [Fact]
    public async Task AftRelayPipesBothWaysRefusesBusyPortAndFreesItsPort()
    {
        var upstream = Listen();
        // Listen port 0 makes the relay pick a free port, which ListenPort exposes after Start.
        var relay = new AftRelayServer("127.0.0.1", Port(upstream), 0, "678678678", null);
        relay.Start();
        await AssertCarriesBothWays(relay.ListenPort, upstream);

        // A second relay on the port already taken must fail at Start with a SocketException.
        Assert.ThrowsAny<SocketException>(new AftRelayServer("127.0.0.1", Port(upstream), relay.ListenPort, "", null).Start);

        // Disposing twice must not throw, and afterwards the relay's port can be bound again.
        await relay.DisposeAsync();
        await relay.DisposeAsync();
        Assert.True(PortFree(relay.ListenPort));
        upstream.Stop();
    }

    [Fact]
    public async Task TunnelPlayerListenersPipeToRelayPortsAndStop()
    {
        var upstreams = new[] { Listen(), Listen(), Listen() };
        // StartClientAsync opens player listeners on 7000, 7100 and 7200, each piped to the
        // matching upstream port.
        var tunnel = new TunnelService("http://127.0.0.1:9000", true);
        await tunnel.StartClientAsync("127.0.0.1", Port(upstreams[0]), Port(upstreams[1]), Port(upstreams[2]), CancellationToken.None);
        Assert.True(tunnel.IsRunning);
        int[] local = { 7000, 7100, 7200 };
        for (int i = 0; i < 3; i++)
            await AssertCarriesBothWays(local[i], upstreams[i]);

        // Stop is called twice to show that a repeated stop is harmless; then all three local
        // ports must be bindable.
        tunnel.Stop();
        tunnel.Stop();
        Assert.False(tunnel.IsRunning);
        Assert.All(local, p => Assert.True(PortFree(p)));
        foreach (var u in upstreams) u.Stop();
    }

    /// <summary>The host side runs data/frpc (the stand-in the build puts there) with create-game's configuration.</summary>
    [Fact]
    public async Task TunnelHostRunsFrpcToTheGatePortsAndStops()
    {
        using var dir = new TestDir();
        // A StubServer backend in the temp folder answers the share-code, game and connect-info
        // calls.
        await using var server = await Backend.StartAsync(Path.Combine(dir.Path, "server"));
        var api = new ApiService(server.BaseUrl);
        // The host registers a share code and then creates a three-port game; the reply carries
        // the frpc configuration and game id used below.
        var code = (await api.RegisterShareCode("HW-HOST"))!.ShareCode;
        var (game, _) = await api.CreateGameAsync(new CreateGameRequest { HWID = "HW-HOST", ShareCode = code, PortCount = 3, GameName = "热血" });
        // Listeners on 7000, 7100 and 7200 act as the host's gates that frpc forwards to.
        var gates = new[] { 7000, 7100, 7200 }.Select(p => { var l = new TcpListener(IPAddress.Loopback, p); l.Start(); return l; }).ToArray();

        var tunnel = new TunnelService(server.BaseUrl, true);
        await tunnel.StartHostAsync(game!.FrpcConfig, game.GameID);
        // Waits up to 10000 ms for frpc to report a connection.
        Assert.True(await tunnel.WaitForFrpcConnectedAsync(10000));
        var exe = Path.Combine(AppContext.BaseDirectory, "data", OperatingSystem.IsWindows() ? "frpc.exe" : "frpc");
        // Exactly one running frpc process must come from data/frpc next to the test binaries;
        // using disposes only the Process handle.
        using var frpc = Assert.Single(Process.GetProcessesByName("frpc"), p => p.MainModule?.FileName == exe);
        // A player's connect info lists the relay ports, and relay port i is expected to reach
        // gate i.
        var relayPorts = (await new ApiService(server.BaseUrl).GetGameConnectInfoWithError(code, "client", "HW-PLAYER")).data!.RelayPorts;
        for (int i = 0; i < gates.Length; i++)
            await AssertCarriesBothWays(relayPorts[i].RemotePort, gates[i]);

        tunnel.Stop();
        // After Stop the frpc process must exit within five seconds, and its relay ports must
        // become bindable.
        await frpc.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(tunnel.IsRunning);
        Assert.All(relayPorts, p => Assert.True(PortFree(p.RemotePort)));
        foreach (var g in gates) g.Stop();
    }
}
