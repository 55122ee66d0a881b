/*
 * Relays local connections: Start binds the loopback listener and launches an accept loop that is
 * not awaited. Each accepted client gets its own PipeAsync task, which connects upstream and
 * copies bytes both ways. The _open list, guarded by a lock together with _disposed, lets
 * DisposeAsync close every live socket.
 */
using System.Net;
using System.Net.Sockets;

namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>
/// 本地中转：在 127.0.0.1 上监听，把每个连入的客户端原样转发到上游网关，双向，任一方向结束即关闭两端。
/// key 是客户端 Hook 与本中转配对用的共享内存名（见 AftSharedMemory），字节流本身不做改动。
/// 也用作玩家端的本地端口转发（TunnelService）。
/// </summary>
public sealed class AftRelayServer : IAsyncDisposable
{
    private readonly string _upstreamHost;
    private readonly int _upstreamPort;
    private readonly int _listenPort;
    private readonly Action<string>? _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<TcpClient> _open = new();
    private TcpListener? _listener;
    private Task? _acceptLoop;
    private bool _disposed;

    /// <param name="listenPort">0 = 由系统分配，启动后见 ListenPort。</param>
    public AftRelayServer(string upstreamHost, int upstreamPort, int listenPort, string key, Action<string>? log)
    {
        _upstreamHost = upstreamHost;
        _upstreamPort = upstreamPort;
        _listenPort = listenPort;
        _log = log;
    }

    /// <summary>实际监听的端口。</summary>
    public int ListenPort { get; private set; }

    /// <summary>端口无法监听时抛出，调用方据此中止启动。</summary>
    public void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, _listenPort);
        listener.Start();
        _listener = listener;
        // With port 0, the port the system actually picked is read back here.
        ListenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        _acceptLoop = AcceptLoopAsync(listener, _cts.Token);
        _log?.Invoke($"[中转] 127.0.0.1:{ListenPort} → {_upstreamHost}:{_upstreamPort}");
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            // Any accept failure, including the one caused by Stop or cancellation in
            // DisposeAsync, ends the loop.
            try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch { break; }
            // Connections are not awaited, so a slow upstream does not hold up later clients.
            _ = PipeAsync(client, ct);
        }
    }

    private async Task PipeAsync(TcpClient client, CancellationToken ct)
    {
        var upstream = new TcpClient { NoDelay = true };
        client.NoDelay = true;
        lock (_open)
        {
            // The check happens under the same lock as the snapshot in DisposeAsync, so a
            // connection accepted during disposal is closed rather than left out of the list.
            if (_disposed) { client.Dispose(); upstream.Dispose(); return; }
            _open.Add(client);
            _open.Add(upstream);
        }
        try
        {
            await upstream.ConnectAsync(_upstreamHost, _upstreamPort, ct).ConfigureAwait(false);
            var down = client.GetStream();
            var up = upstream.GetStream();
            // Once either direction ends, this returns and the finally block closes both sockets,
            // which also stops the other copy.
            await Task.WhenAny(down.CopyToAsync(up, ct), up.CopyToAsync(down, ct)).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log?.Invoke($"[中转] 连接 {_upstreamHost}:{_upstreamPort} 失败: {ex.Message}");
        }
        catch { }
        finally
        {
            lock (_open) { _open.Remove(client); _open.Remove(upstream); }
            client.Dispose();
            upstream.Dispose();
        }
    }

    /// <summary>
    /// 关闭监听与所有转发中的连接；可重复调用。端口在第一次 await 之前就已释放，不等待也可立即重用。
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        TcpClient[] open;
        lock (_open)
        {
            if (_disposed) return;
            _disposed = true;
            // The snapshot is taken under the lock and the sockets are disposed outside it. Each
            // PipeAsync finally also takes the lock to remove its own entries.
            open = _open.ToArray();
        }
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
        foreach (var c in open)
            try { c.Dispose(); } catch { }
        if (_acceptLoop != null)
            try { await _acceptLoop.ConfigureAwait(false); } catch { }
    }
}
