/*
 * Talks to a server over TCP. ConnectAsync opens the socket, resets the receive buffer and
 * sequence counter, and sends a '$$'-prefixed encrypted session key before any request. Each
 * account method validates its input, builds a packet with AftPackets and hands it to ExecuteAsync
 * along with the reply Idents it accepts. SendOnceAsync encrypts, frames and writes the packet,
 * then ReadFrameAsync reads frames until TryParse yields a result or the timeout fires. The
 * receive buffer persists across calls, so a frame left over from one request is examined by the
 * next.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>
/// 协议客户端：发送 '#'+序号位+密文+'!'，接收时按 '#' / '!' 成帧。
/// </summary>
public sealed class AftProtocolClient : IAsyncDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly Action<string>? _log;

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private string _rx = "";                   // 未成帧的接收缓冲
    private string _sessionKey = "";
    private byte _seq = 1;                     // 1..9 循环
    /// <summary>
    /// Set on connect; throttled requests measure their delay from this moment.
    /// </summary>
    private DateTime _connectedAt;

    /// <summary>握手后延时（ms）。</summary>
    private const int HandshakeGapMs = 300;

    /// <summary>本次会话的握手密钥。</summary>
    public string SessionKey => _sessionKey;

    /// <summary>
    /// Applies to each send attempt separately, so a retried request can wait up to twice this plus
    /// RetryDelayMs.
    /// </summary>
    public int TimeoutMs { get; init; } = 15000;
    /// <summary>账号类报文距连接建立的最短间隔。</summary>
    public int ThrottleMs { get; init; }
    /// <summary>超时后的补发等待。</summary>
    public int RetryDelayMs { get; init; } = 3000;

    /// <summary>
    /// Only stores settings; nothing connects until ConnectAsync is called.
    /// </summary>
    public AftProtocolClient(string host, int port = 7000, Action<string>? log = null)
    {
        _host = host;
        _port = port;
        _log = log;
    }

    // ---------- 会话 ----------

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        _tcp = new TcpClient { NoDelay = true };
        await _tcp.ConnectAsync(_host, _port, ct);
        _stream = _tcp.GetStream();
        // Clearing the buffer and restarting the counter at 1 keeps a reconnect from mixing bytes
        // or sequence digits from the previous socket.
        _rx = "";
        _seq = 1;
        _connectedAt = DateTime.UtcNow;

        // A fresh key per connection; SendOnceAsync encrypts every later packet with it.
        _sessionKey = AftCrypto.NewSessionKey();
        var handshake = "$$" + AftCrypto.EncryptHandshake(_sessionKey) + "!";
        Log($"[握手] txLen={handshake.Length}");

        await _stream.WriteAsync(Encoding.ASCII.GetBytes(handshake), ct);
        await _stream.FlushAsync(ct);

        // Pauses before returning so the first request does not immediately follow the handshake.
        await Task.Delay(HandshakeGapMs, ct);
    }

    public async Task<AftResult> RegisterAsync(AftRegisterInfo info, CancellationToken ct = default)
    {
        ValidateAccount(info.Account, info.Password);
        // 504 means success and 505 failure; any other reply Ident is skipped while waiting.
        return await ExecuteAsync(AftPackets.Register(info),
            new ushort[] { 504, 505 }, throttle: true, ct);
    }

    public async Task<AftResult> LoginAsync(string account, string password, CancellationToken ct = default)
    {
        ValidateAccount(account, password);
        // Login accepts 529 or 503 and skips both throttling and the timeout retry.
        return await ExecuteAsync(AftPackets.Login(account, password),
            new ushort[] { 529, 503 }, throttle: false, ct);
    }

    public async Task<AftResult> ChangePasswordAsync(string account, string oldPassword, string newPassword, CancellationToken ct = default)
    {
        ValidateAccount(account, oldPassword);
        // The new password is checked here because ValidateAccount only covers the old one.
        if (string.IsNullOrEmpty(newPassword) || newPassword.Length > 10)
            throw new ArgumentException("新密码长度必须在 1-10 位之间");
        return await ExecuteAsync(AftPackets.ChangePassword(account, oldPassword, newPassword),
            new ushort[] { 506, 507 }, throttle: true, ct);
    }

    public async Task<AftResult> GetBackPasswordAsync(string account, string quiz1, string answer1,
        string quiz2, string answer2, string birthDay, CancellationToken ct = default)
    {
        // Only the account is checked; the recovery answers and birthday are sent as given.
        if (string.IsNullOrWhiteSpace(account)) throw new ArgumentException("请输入账号");
        return await ExecuteAsync(AftPackets.GetBackPassword(account, quiz1, answer1, quiz2, answer2, birthDay),
            new ushort[] { 508, 509 }, throttle: true, ct);
    }

    // ---------- 核心：发包 + 收网 + 等应答 ----------

    /// <param name="plainPacket">未加密的完整报文（报文头 + 正文）。</param>
    /// <param name="expected">认可的应答 Ident，收到不认可的 Ident 直接忽略继续等。</param>
    /// <param name="throttle">账号类请求应用节流与超时补发。</param>
    public async Task<AftResult> ExecuteAsync(string plainPacket, ushort[] expected, bool throttle, CancellationToken ct = default)
    {
        // Throws if ConnectAsync has not run or the client has been disposed.
        var stream = _stream ?? throw new InvalidOperationException("尚未连接");

        if (throttle)
        {
            // Remaining wait is ThrottleMs minus the time since connecting: with ThrottleMs 2000
            // and 500 ms elapsed, the wait is 1500 ms; zero or negative skips the delay.
            var wait = ThrottleMs - (int)(DateTime.UtcNow - _connectedAt).TotalMilliseconds;
            if (wait > 0) await Task.Delay(wait, ct);
        }

        var result = await SendOnceAsync(plainPacket, expected, TimeoutMs, ct);

        // Retries at most once, only for throttled requests that timed out and not when the caller
        // cancelled; the retry uses a new sequence digit.
        if (throttle && result.Outcome == AftOutcome.Timeout && !ct.IsCancellationRequested)
        {
            Log($"[重试] {RetryDelayMs}ms 后补发（可能是旧版 LoginSrv 防刷窗口）");
            await Task.Delay(RetryDelayMs, ct);
            return await SendOnceAsync(plainPacket, expected, TimeoutMs, ct);
        }
        return result;
    }

    /// <summary>加密 → 成帧 → 发送，随后收帧直到拿到期望应答或超时。</summary>
    private async Task<AftResult> SendOnceAsync(string plainPacket, ushort[] expected, int timeoutMs, CancellationToken ct)
    {
        var stream = _stream!;
        var enc = AftCrypto.EncryptPacket(_sessionKey, plainPacket);
        // The sequence is a single digit, so the frame is '#', that digit, the ciphertext and '!'.
        var framed = "#" + _seq + enc + "!";
        // Advanced before the write, so a failed send still uses up a digit; 9 wraps back to 1.
        _seq = (byte)(_seq >= 9 ? 1 : _seq + 1);

        // The first 16 characters are the encoded header, so the packet must be at least that
        // long.
        Log($"[发送] ident={AftDefaultMessage.Decode(plainPacket.Substring(0, 16)).Ident} plainLen={plainPacket.Length} b64Len={enc.Length}");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(framed), ct);
        await stream.FlushAsync(ct);

        // The timeout and the caller's token share one linked token; the catch filters tell them
        // apart, so caller cancellation is rethrown while a timeout becomes a Timeout result.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        try
        {
            return await ReadFrameAsync(expected, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new AftResult(AftOutcome.Timeout, 0, 0, null, $"超时（{timeoutMs}ms 未收到应答）");
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
            // Socket and stream failures become a Closed result instead of an exception.
            return new AftResult(AftOutcome.Closed, 0, 0, null, "连接已断开: " + e.Message);
        }
    }

    /// <summary>收帧状态机。</summary>
    private async Task<AftResult> ReadFrameAsync(ushort[] expected, CancellationToken ct)
    {
        var buf = new byte[4096];
        var wanted = new HashSet<ushort>(expected);

        while (true)
        {
            // 先把缓冲里已有的完整帧取光（按头 '#' / 尾 '!' 成帧），再等下一批字节。
            var sharp = _rx.IndexOf('#');
            // Anything before the first '#' cannot belong to a frame and is dropped; with no '#'
            // the whole buffer is cleared.
            if (sharp < 0) _rx = "";
            else if (sharp > 0) _rx = _rx[sharp..];

            if (_rx.Length > 0)
            {
                // Searching from index 1 skips the opening '#'; the payload excludes both
                // delimiters.
                var bang = _rx.IndexOf('!', 1);
                if (bang > 0)
                {
                    var payload = _rx[1..bang];
                    _rx = _rx[(bang + 1)..];
                    if (TryParse(payload, wanted) is { } matched)
                        return matched;
                    // A frame that is not the awaited reply is consumed, and the buffer is checked
                    // again before reading more.
                    continue;
                }
            }

            // Reads only once no complete frame is left in the buffer; a zero-byte read means the
            // peer closed.
            var read = await _stream!.ReadAsync(buf, ct);
            if (read <= 0) return new AftResult(AftOutcome.Closed, 0, 0, null, "服务器关闭了连接");

            var chunk = Encoding.ASCII.GetString(buf, 0, read);
            Log($"[接收] {read}B {chunk}");
            _rx += chunk;

            // 安全截断：丢弃远超单帧上限的垃圾，避免收不到 '!' 时无界增长。
            if (_rx.Length > 65536)
                _rx = _rx[^4096..];
        }
    }

    private AftResult? TryParse(string payload, HashSet<ushort> wanted)
    {
        // Empty payloads and payloads starting with '+' are not parsed as messages and are
        // skipped.
        if (payload.Length == 0 || payload[0] == '+') return null;
        if (payload.Length < 16) return null;

        var message = AftDefaultMessage.Decode(payload[..16]);
        var ident = message.Ident;
        var recog = message.Recog;
        // Characters after the 16-character header are the six-bit-encoded body; a bare header
        // gives an empty body.
        var body = payload.Length > 16 ? AftSixBit.DecodeString(payload[16..]) : "";

        switch (ident)
        {
            // These three Idents are handled before the expected-Ident check: 531 and 2814 are
            // only logged, while 2810 ends the wait with an Info result even if it was not
            // requested.
            case 531:
                Log("[提示] 531 账号资料不完整");
                return null;
            case 2810:
                Log("[提示] 2810 " + body);
                return new AftResult(AftOutcome.Info, ident, recog, body, "服务器提示: " + body);
            case 2814:
                Log("[忽略] 2814 P2P 服务器信息");
                return null;
            default:
                if (!wanted.Contains(ident))
                {
                    Log($"[忽略] 未预期应答 ident={ident} recog={recog} body={body}");
                    return null;
                }
                // Only these four Idents count as success; any other accepted Ident, such as 503,
                // 505, 507 or 509, yields Fail.
                var success = ident == 504 || ident == 506
                    || ident == 508 || ident == 529;
                var text = Describe(ident, recog, body);
                Log($"[应答] ident={ident} recog={recog} body={body} => {text}");
                return new AftResult(success ? AftOutcome.Success : AftOutcome.Fail, ident, recog, body, text);
        }
    }

    /// <summary>
    /// Turns Ident and Recog into readable text; 508 includes the returned body, and unlisted
    /// Idents fall back to the raw numbers.
    /// </summary>
    private static string Describe(ushort ident, int recog, string body) => ident switch
    {
        504 => "注册成功",
        505 => "注册失败: " + (recog == -2 ? "该账号已被禁止注册" : recog == 0 ? "账号已存在" : $"未知原因({recog})"),
        506 => "密码修改成功",
        507 => "修改密码失败: " + recog switch
        {
            0 => "账号不存在",
            -1 => "原密码不正确",
            -2 => "账号被锁定",
            -3 => "新密码长度不足",
            -4 => "新密码含非法字符",
            _ => $"未知原因({recog})"
        },
        508 => "密码找回成功，密码为: " + body,
        509 => "找回密码失败: " + recog switch
        {
            -1 => "账号或密保问题不正确",
            -2 => "账号被锁定",
            -3 => "密保答案或生日不正确",
            _ => $"未知原因({recog})"
        },
        529 => "登录成功" + (string.IsNullOrEmpty(body) ? "" : "，账号 " + body),
        503 => "登录失败: " + recog switch
        {
            0 => "账号不存在",
            -1 => "密码错误",
            -2 => "错误次数过多，请稍后再试",
            -3 => "该账号已在线",
            _ => $"未知原因({recog})"
        },
        _ => $"ident={ident} recog={recog}" + (string.IsNullOrEmpty(body) ? "" : " " + body)
    };

    /// <summary>
    /// Rejects a blank account, an empty password, or either one longer than 10 characters before
    /// anything is sent.
    /// </summary>
    private static void ValidateAccount(string account, string password)
    {
        if (string.IsNullOrWhiteSpace(account)) throw new ArgumentException("请输入账号");
        if (account.Length > 10) throw new ArgumentException("账号长度不能超过 10 位");
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("请输入密码");
        if (password.Length > 10) throw new ArgumentException("密码长度不能超过 10 位");
    }

    /// <summary>
    /// Prefixes local time with milliseconds; without a log callback the message is never
    /// formatted.
    /// </summary>
    private void Log(string msg) => _log?.Invoke(DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg);

    /// <summary>
    /// Errors while closing are swallowed and both fields are cleared, so a later ExecuteAsync
    /// reports not connected.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_stream is not null) await _stream.DisposeAsync();
        }
        catch
        {
            // 释放阶段吞掉一切后续异常。
        }
        try
        {
            _tcp?.Dispose();
        }
        catch
        {
        }
        _stream = null;
        _tcp = null;
    }
}
