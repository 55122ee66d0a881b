/*
 * Serves a minimal HTTP/1.1 endpoint over a raw TcpListener so other machines can fetch the
 * current announcement and patch zip. Start binds the listener and runs an accept loop, and each
 * connection is handled on its own task. That task reads the request head and routes GET or HEAD:
 * the info path returns a JSON summary built from settings and DirectPatchStore, and the patch
 * path streams the stored zip. Listener, cancellation source and port are static state guarded by
 * Sync, and every response carries Connection: close.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ObbeLix.Client.Helpers;

static class DirectPatchServer
{
    public const int DefaultPort = 7003;
    public const string InfoPath = "/dorrolix/direct/info";
    public const string PatchPath = "/dorrolix/direct/patch.zip";

    private static readonly object Sync = new();
    private static TcpListener? _listener;
    private static CancellationTokenSource? _cts;
    private static Task? _acceptTask;

    public static int Port { get; private set; }           // 当前实际监听端口；未启动为 0
    public static bool IsRunning => _listener != null;
    public static string LastError { get; private set; } = "";

    /// <summary>
    /// Falls back to DefaultPort when the saved port is outside 1–65535, for example 0 or 70000.
    /// </summary>
    public static int ConfiguredPort
    {
        get
        {
            var p = SettingsHelper.Load().DirectPatchPort;
            return p is > 0 and < 65536 ? p : DefaultPort;
        }
    }

    // 依 PublicHostIp 是否填写启停：填写才监听，清空即停。
    // 供启动期与发布客户端模式切换时调用。
    public static void EnsureForCurrentMode()
    {
        var s = SettingsHelper.Load();
        if (string.IsNullOrWhiteSpace(s.PublicHostIp)) { Stop(); return; }
        Start(ConfiguredPort);
    }

    public static void Start(int port)
    {
        lock (Sync)
        {
            if (_listener != null && Port == port) return;   // 已监听且端口无需切换
            // The previous listener and its token are torn down before binding, so the old accept
            // loop is cancelled before a new one starts.
            StopLocked();
            LastError = "";
            try
            {
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                _listener = listener;
                // Port is read back from the bound endpoint rather than copied from the argument,
                // so passing 0 reports the port the OS actually chose.
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                _cts = new CancellationTokenSource();
                _acceptTask = Task.Run(() => AcceptLoopAsync(listener, _cts.Token));
            }
            catch (Exception ex)
            {
                _listener = null;
                Port = 0;
                // On failure, state is reset to not running and the message is kept in LastError
                // until the next Start clears it.
                LastError = $"公告补丁端口 {port} 启动失败：{ex.Message}";
            }
        }
    }

    public static void Stop()
    {
        lock (Sync) StopLocked();
    }

    private static void StopLocked()
    {
        // Cancelling and then stopping the listener makes a pending AcceptTcpClientAsync end with
        // OperationCanceledException or ObjectDisposedException, which the accept loop treats as
        // exit.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _cts?.Dispose();
        _cts = null;
        _acceptTask = null;
        Port = 0;
    }

    private static async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            // Any other accept error is skipped, so one failed accept does not end the loop.
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { continue; }
            // Each client is handled fire-and-forget, and the shared token lets Stop cancel
            // in-flight reads and writes.
            _ = Task.Run(() => HandleClientAsync(client, ct));
        }
    }

    private static async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 5000;
                using var stream = client.GetStream();
                var buf = new byte[8192];
                int total = 0;
                // Reads until the blank line that ends the headers, until the peer closes, or
                // until 8192 bytes are buffered. Any request body is ignored.
                while (total < buf.Length)
                {
                    int n = await stream.ReadAsync(buf.AsMemory(total), ct);
                    if (n <= 0) break;
                    total += n;
                    if (HeadComplete(buf, total)) break;
                }
                if (total == 0) return;

                var req = Encoding.ASCII.GetString(buf, 0, total);
                // Only the request line is parsed. For example, "GET /dorrolix/direct/info?x=1
                // HTTP/1.1" gives method GET and target /dorrolix/direct/info once the query is
                // cut.
                var firstLine = req.Replace("\r\n", "\n").Split('\n')[0];
                var parts = firstLine.Split(' ');
                if (parts.Length < 2) { await WriteStatusAsync(stream, 400, "Bad Request"); return; }
                var method = parts[0].ToUpperInvariant();
                var target = parts[1];
                int qi = target.IndexOf('?');
                if (qi >= 0) target = target.Substring(0, qi);   // 忽略查询串

                // HEAD gets the same headers as GET, including Content-Length, but no body.
                bool head = method == "HEAD";
                if (method != "GET" && !head) { await WriteStatusAsync(stream, 405, "Method Not Allowed"); return; }

                if (target.Equals(InfoPath, StringComparison.OrdinalIgnoreCase))
                {
                    var s = SettingsHelper.Load();
                    var exists = DirectPatchStore.Exists;
                    // When no patch is stored, url and readyAt are empty and size is 0, so clients
                    // can tell there is nothing to download.
                    var infoObj = new
                    {
                        announcement = s.LastAnnouncement ?? "",
                        url = exists ? PatchPath : "",
                        size = exists ? DirectPatchStore.Size : 0L,
                        readyAt = exists ? DirectPatchStore.UpdatedAt.ToString("o") : ""
                    };
                    var json = JsonSerializer.Serialize(infoObj);
                    await WriteBodyAsync(stream, 200, "OK", "application/json; charset=utf-8",
                        Encoding.UTF8.GetBytes(json), head, ct);
                    return;
                }

                if (target.Equals(PatchPath, StringComparison.OrdinalIgnoreCase))
                {
                    var path = DirectPatchStore.PatchPath;
                    if (!File.Exists(path)) { await WriteStatusAsync(stream, 404, "Not Found"); return; }
                    // The file is opened with FileShare.ReadWrite so other readers and writers of
                    // it are not blocked while it streams.
                    await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    await WriteFileAsync(stream, fs, head, ct);
                    return;
                }

                await WriteStatusAsync(stream, 404, "Not Found");
            }
            catch
            {
                // 单连接异常吞掉，不影响监听
            }
        }
    }

    private static bool HeadComplete(byte[] buf, int total)
    {
        // The scan starts from the beginning after every read, and i + 3 < total keeps the
        // four-byte window inside the data received so far.
        for (int i = 0; i + 3 < total; i++)
            if (buf[i] == '\r' && buf[i + 1] == '\n' && buf[i + 2] == '\r' && buf[i + 3] == '\n')
                return true;
        return false;
    }

    private static async Task WriteStatusAsync(Stream s, int code, string reason)
    {
        // Status replies send the reason phrase as a UTF-8 plain-text body and do not use the
        // connection's token.
        var body = Encoding.UTF8.GetBytes(reason);
        await WriteBodyAsync(s, code, reason, "text/plain; charset=utf-8", body, false, CancellationToken.None);
    }

    private static async Task WriteBodyAsync(Stream s, int code, string reason, string contentType,
        byte[] body, bool headOnly, CancellationToken ct)
    {
        // Content-Length is the body's byte count even for HEAD, matching what a GET would send.
        var head = $"HTTP/1.1 {code} {reason}\r\n" +
                   $"Content-Type: {contentType}\r\n" +
                   $"Content-Length: {body.Length}\r\n" +
                   "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        if (!headOnly) await s.WriteAsync(body, ct);
        await s.FlushAsync(ct);
    }

    private static async Task WriteFileAsync(Stream s, FileStream fs, bool headOnly, CancellationToken ct)
    {
        // Content-Length comes from the file length at the time it was opened, and the body is
        // copied in 80 KB chunks.
        var head = "HTTP/1.1 200 OK\r\nContent-Type: application/zip\r\n" +
                   $"Content-Length: {fs.Length}\r\n" +
                   "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        if (!headOnly)
        {
            var buf = new byte[81920];
            int n;
            while ((n = await fs.ReadAsync(buf, ct)) > 0)
                await s.WriteAsync(buf.AsMemory(0, n), ct);
        }
        await s.FlushAsync(ct);
    }
}
