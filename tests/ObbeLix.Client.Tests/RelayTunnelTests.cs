using System.Net;
using System.Net.Sockets;
using System.Text;
using ObbeLix.Client.Helpers.AftProtocol;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Tests;

public class RelayTunnelTests
{
    private static TcpListener Listen()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return l;
    }

    private static int Port(TcpListener l) => ((IPEndPoint)l.LocalEndpoint).Port;

    private static bool PortFree(int port)
    {
        try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>Client → localPort → upstream carries "ping"; upstream → client carries "pong".</summary>
    private static async Task AssertCarriesBothWays(int localPort, TcpListener upstream)
    {
        var accepted = upstream.AcceptTcpClientAsync();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, localPort);
        await client.GetStream().WriteAsync("ping"u8.ToArray());
        using var far = await accepted.WaitAsync(TimeSpan.FromSeconds(5));
        var buf = new byte[4];
        await far.GetStream().ReadExactlyAsync(buf);
        Assert.Equal("ping", Encoding.ASCII.GetString(buf));
        await far.GetStream().WriteAsync("pong"u8.ToArray());
        await client.GetStream().ReadExactlyAsync(buf).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("pong", Encoding.ASCII.GetString(buf));
    }

    [Fact]
    public async Task AftRelayPipesBothWaysRefusesBusyPortAndFreesItsPort()
    {
        var upstream = Listen();
        var relay = new AftRelayServer("127.0.0.1", Port(upstream), 0, "678678678", null);
        relay.Start();
        await AssertCarriesBothWays(relay.ListenPort, upstream);

        Assert.ThrowsAny<SocketException>(new AftRelayServer("127.0.0.1", Port(upstream), relay.ListenPort, "", null).Start);

        await relay.DisposeAsync();
        await relay.DisposeAsync();
        Assert.True(PortFree(relay.ListenPort));
        upstream.Stop();
    }

    [Fact]
    public async Task TunnelPlayerListenersPipeToRelayPortsAndStop()
    {
        var upstreams = new[] { Listen(), Listen(), Listen() };
        var tunnel = new TunnelService("http://127.0.0.1:9000", true);
        await tunnel.StartClientAsync("127.0.0.1", Port(upstreams[0]), Port(upstreams[1]), Port(upstreams[2]), CancellationToken.None);
        Assert.True(tunnel.IsRunning);
        int[] local = { 7000, 7100, 7200 };
        for (int i = 0; i < 3; i++)
            await AssertCarriesBothWays(local[i], upstreams[i]);

        tunnel.Stop();
        tunnel.Stop();
        Assert.False(tunnel.IsRunning);
        Assert.All(local, p => Assert.True(PortFree(p)));
        foreach (var u in upstreams) u.Stop();
    }
}
