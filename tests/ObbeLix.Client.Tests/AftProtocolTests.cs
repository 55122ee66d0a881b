/*
 * Drives the AFT3 account client and the classic game-packet helpers against fake LoginGate
 * servers on loopback ports, and also checks the GOST cipher against a reference and the launcher
 * guard against real processes. Each fake gate accepts one connection, reads '!'-terminated
 * frames, writes a scripted reply and returns what it read. On the AFT3 path it first decrypts the
 * GOST-encrypted hello with the fixed handshake key to get the session key, then decrypts the
 * MARS-encrypted request under that key. Tests await the client call first and the gate's task
 * after, so the assertions see everything the client sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Helpers.AftProtocol;

namespace ObbeLix.Client.Tests;

public class AftProtocolTests
{
    /// <summary>
    /// Registers the code-page provider so GBK can be obtained; without this provider .NET Core
    /// ships only a few built-in encodings.
    /// </summary>
    public AftProtocolTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>A fake LoginGate on a loopback port serving one connection.</summary>
    private static (int Port, Task<T> Served) Gate<T>(Func<NetworkStream, Task<T>> serve)
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint once
        // Start has run.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        async Task<T> Run()
        {
            // Only one client is ever accepted; the finally block frees the port whether serve
            // returns or throws.
            try { using var c = await listener.AcceptTcpClientAsync(); return await serve(c.GetStream()); }
            finally { listener.Stop(); }
        }
        // Run() starts here, before the client connects, and runs until it awaits the accept, so
        // the returned task is already pending.
        return (((IPEndPoint)listener.LocalEndpoint).Port, Run());
    }

    /// <summary>Text up to the next '!' (not included).</summary>
    private static async Task<string> ReadFrame(NetworkStream s)
    {
        var sb = new StringBuilder();
        var b = new byte[1];
        while (await s.ReadAsync(b) == 1 && b[0] != '!') sb.Append((char)b[0]);
        return sb.ToString();
    }

    /// <summary>CFB decryption as the gate does it: P_i = C_i ^ E(C_{i-1}), with encryption only.</summary>
    private static string CfbDecrypt(IBlockCipher cipher, string key, string base64)
    {
        cipher.SetKey(Encoding.ASCII.GetBytes(key));
        var data = Convert.FromBase64String(base64);
        var feedback = new byte[cipher.BlockSize];
        var stream = new byte[cipher.BlockSize];
        for (int pos = 0; pos < data.Length; pos += cipher.BlockSize)
        {
            // The keystream for each block is the encryption of the previous ciphertext block,
            // which is why only EncryptBlock is needed.
            cipher.EncryptBlock(feedback, stream);
            int n = Math.Min(cipher.BlockSize, data.Length - pos);
            // Saves the ciphertext as the next feedback before the XOR below overwrites it in
            // place. Reversing these two lines would feed plaintext back instead. A final short
            // block uses only n keystream bytes: 20 bytes with an 8-byte block are handled as 8, 8
            // and 4.
            data.AsSpan(pos, n).CopyTo(feedback);
            for (int i = 0; i < n; i++) data[pos + i] ^= stream[i];
        }
        return Encoding.ASCII.GetString(data);
    }

    /// <summary>
    /// Frame layout: '#', the encoded header carrying recog and ident, the six-bit encoded body,
    /// then '!'.
    /// </summary>
    private static byte[] Reply(int recog, ushort ident, string body = "")
        => Encoding.ASCII.GetBytes("#" + new AftDefaultMessage(recog, ident).Encode() + AftSixBit.EncodeString(body) + "!");

    /// <summary>
    /// A fake LoginGate that answers one account request, on the AFT3 path after the handshake, and
    /// returns the request as it reads it: the 16-character header, then the body.
    /// </summary>
    private static (int Port, Task<string> Served) AccountGate(bool aft, int reply, int recog = 0, string body = "")
        => Gate(async s =>
        {
            // The [2..] drops the two-character frame prefix. On the AFT3 path the first frame is
            // the handshake, and it yields the session key used for the request.
            var key = aft ? CfbDecrypt(new GostBlockCipher(), AftCrypto.HandshakeKey, (await ReadFrame(s))[2..]) : "";
            var frame = (await ReadFrame(s))[2..];
            await s.WriteAsync(Reply(recog, (ushort)reply, body));
            // Drains until the client closes, so the gate never hangs up first and the client
            // reads the reply.
            while (await s.ReadAsync(new byte[256]) > 0) { }
            return aft ? CfbDecrypt(new MarsBlockCipher(), key, frame) : frame;
        });

    [Theory]
    [InlineData(504, AftOutcome.Success)]
    [InlineData(505, AftOutcome.Fail)]
    [InlineData(0, AftOutcome.Timeout)]   // the gate stays silent
    [InlineData(-1, AftOutcome.Closed)]   // the gate hangs up
    public async Task RegisterAgainstFakeLoginGate(int reply, AftOutcome expected)
    {
        var (port, served) = Gate(async s =>
        {
            var hello = await ReadFrame(s);
            var sessionKey = CfbDecrypt(new GostBlockCipher(), AftCrypto.HandshakeKey, hello[2..]);
            var frame = await ReadFrame(s);
            var plain = CfbDecrypt(new MarsBlockCipher(), sessionKey, frame[2..]);
            if (reply > 0) await s.WriteAsync(Reply(0, (ushort)reply));
            // With reply 0 nothing is written but the connection stays open, so the client waits
            // out its TimeoutMs. With reply -1 the drain is skipped, and returning disposes the
            // connection, which the client sees as Closed.
            if (reply >= 0) while (await s.ReadAsync(new byte[256]) > 0) { }
            return (hello, frame, plain);
        });

        // The short timeout and retry delay keep the Timeout case to well under a second.
        var client = new AftProtocolClient("127.0.0.1", port) { TimeoutMs = 400, RetryDelayMs = 50 };
        await client.ConnectAsync();
        var result = await client.RegisterAsync(new AftRegisterInfo("tester", "secret", "名字", "q", "a", "2000-01-01"));
        await client.DisposeAsync();
        // Awaited only after DisposeAsync, because the gate's drain loop ends only when the client
        // closes.
        var (hello, frame, plain) = await served;

        Assert.Equal(expected, result.Outcome);
        Assert.StartsWith("$$", hello);
        Assert.StartsWith("#1", frame);
        Assert.Equal(2002, AftDefaultMessage.Decode(plain[..16]).Ident);
        var entry = AftSixBit.Decode(plain.Substring(16, 215));   // the 161-byte user entry
        // The entry begins with a length byte, followed by that many ASCII bytes of the account
        // name.
        Assert.Equal("tester", Encoding.ASCII.GetString(entry, 1, entry[0]));
    }

    [Fact]
    public void RegisterCutsALongGbkNameAtACharacterBoundary()
    {
        // "a" and ten 中 are 21 GBK bytes: the 20-byte slot keeps nine whole characters.
        var packet = AftPackets.Register(new AftRegisterInfo("tester", "secret", "a中中中中中中中中中中", "q", "a", "2000-01-01"));
        var entry = AftSixBit.Decode(packet.Substring(16, 215));
        // Byte 22 holds the name's byte count and the name starts at byte 23. 'a' plus nine 中 is 1
        // + 18 = 19 bytes, so the count is 19, not the 20 that would split a character.
        Assert.Equal("a中中中中中中中中中", AftCrypto.Gbk.GetString(entry, 23, entry[22]));
    }

    [Fact]
    public void LauncherGuardEndsOnlyForeignProgramsRunningInsideTheClientFolder()
    {
        using var d = new TestDir();
        System.Diagnostics.Process Run(string relative)
        {
            var exe = d.File(relative);
            // A copy of sleep is placed under the test folder so that each process's executable
            // path lies where the guard looks; the argument 30 keeps it alive during the check.
            File.Copy("/bin/sleep", exe, true);
            return System.Diagnostics.Process.Start(exe, "30");
        }
        var foreign = Run("client/helper");
        var configTool = Run("client/wooolcfg");
        var own = Run("client/publish/launcher");
        var sibling = Run("client2/helper");
        try
        {
            // Only the helper in client/ may end. The config tool, the program under
            // client/publish and client2/helper (whose path also begins with "client") must keep
            // running.
            var killed = AftLauncherGuard.KillForeignLaunchers(Path.Combine(d.Path, "client"));

            Assert.Single(killed);
            Assert.True(foreign.WaitForExit(3000));
            Assert.False(configTool.HasExited);
            Assert.False(own.HasExited);
            Assert.False(sibling.HasExited);
        }
        finally
        {
            // Ends all four processes whatever the assertions found, ignoring errors, so no sleep
            // outlives the test.
            foreach (var p in new[] { foreign, configTool, own, sibling }) { try { p.Kill(); } catch { } }
        }
    }

    [Fact]
    public void GostEngineWithExpandedTableMatchesThePublishedCipher()
    {
        // A fixed 32-byte key and one 8-byte block, the key and block sizes of GOST 28147-89.
        var key = Enumerable.Range(1, 32).Select(i => (byte)(i * 7)).ToArray();
        var block = "AFT-GOST"u8.ToArray();
        var ours = new GostBlockCipher();
        ours.SetKey(key);
        var actual = new byte[8];
        ours.EncryptBlock(block, actual);

        // BouncyCastle's engine, given its "Default" S-box explicitly, serves as the reference
        // result.
        var reference = new Org.BouncyCastle.Crypto.Engines.Gost28147Engine();
        reference.Init(true, new Org.BouncyCastle.Crypto.Parameters.ParametersWithSBox(
            new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key),
            Org.BouncyCastle.Crypto.Engines.Gost28147Engine.GetSBox("Default")));
        var expected = new byte[8];
        reference.ProcessBlock(block, 0, expected, 0);
        Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData(504, "SUCCESS")]
    [InlineData(505, "FAIL(-2)")]
    public async Task GamePacketRegisterAgainstFakeLoginGate(int reply, string expected)
    {
        var (port, served) = Gate(async s =>
        {
            var frame = await ReadFrame(s);
            // Answers with recog -2, which the helper's failure text carries: reply 505 must give
            // "FAIL(-2)".
            await s.WriteAsync(Reply(-2, (ushort)reply));
            return frame;
        });

        var result = await GamePacketHelper.SendRegisterPacket("tester", "secret", "名字", "q", "a", "q2", "a2",
            "2000-01-01", "127.0.0.1", port);
        var frame = await served;

        Assert.Equal(expected, result);
        // The classic path sends no handshake. The header is decoded from after the two-character
        // prefix, and its ident is read as a UInt16 at byte 4.
        Assert.Equal(2002, BitConverter.ToUInt16(AftSixBit.Decode(frame.Substring(2, 16)), 4));
    }

    // As QuickChangePasswordWindow asks: the AFT3 client, or the classic LoginGate packet.
    [Theory]
    [InlineData(false, 506, 0, "SUCCESS")]
    [InlineData(true, 506, 0, "密码修改成功")]
    [InlineData(true, 507, -1, "修改密码失败: 原密码不正确")]   // the gate refuses the old password
    public async Task ChangePasswordAgainstFakeLoginGate(bool aft, int reply, int recog, string expected)
    {
        // The same kind of fake gate serves both paths; aft tells it whether to expect the
        // handshake first.
        var (port, served) = AccountGate(aft, reply, recog);
        string detail;
        if (aft)
        {
            await using var client = new AftProtocolClient("127.0.0.1", port);
            await client.ConnectAsync();
            detail = (await client.ChangePasswordAsync("tester", "old", "new")).Detail;
        }
        else detail = await GamePacketHelper.SendChangePasswordPacket("tester", "old", "new", "127.0.0.1", port);
        var request = await served;

        Assert.Equal(expected, detail);
        Assert.Equal(2003, AftDefaultMessage.Decode(request[..16]).Ident);
        // The request body holds the account, old password and new password, separated by tabs.
        Assert.Equal("tester\told\tnew", AftSixBit.DecodeString(request[16..]));
    }

    // As QuickGetBackPasswordWindow asks and reads the password from the answer.
    [Theory]
    [InlineData(false, 3004, 3042)]
    [InlineData(true, 508, 2005)]
    public async Task GetBackPasswordAgainstFakeLoginGate(bool aft, int reply, int ident)
    {
        // The gate's body "密码9" is what each path must hand back as the recovered password; reply
        // and ident differ between the classic and AFT3 paths.
        var (port, served) = AccountGate(aft, reply, body: "密码9");
        string? password = null;
        if (aft)
        {
            await using var client = new AftProtocolClient("127.0.0.1", port);
            await client.ConnectAsync();
            var r = await client.GetBackPasswordAsync("tester", "q1", "a1", "q2", "a2", "2000-01-01");
            if (r.Ok) password = r.Text;
        }
        else
        {
            var resp = await GamePacketHelper.SendGetBackPasswordPacket("tester", "q1", "a1", "q2", "a2", "2000-01-01", "127.0.0.1", port);
            // The classic helper reports success as "SUCCESS:" followed by the password.
            if (resp.StartsWith("SUCCESS:", StringComparison.Ordinal)) password = resp["SUCCESS:".Length..];
        }
        var request = await served;

        Assert.Equal("密码9", password);
        Assert.Equal(ident, AftDefaultMessage.Decode(request[..16]).Ident);
        // The body carries the account, both questions and answers and the date, separated by
        // tabs, in the order they were passed.
        Assert.Equal("tester\tq1\ta1\tq2\ta2\t2000-01-01", AftSixBit.DecodeString(request[16..]));
    }
}
