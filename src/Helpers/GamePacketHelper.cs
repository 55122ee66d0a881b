/*
 * Builds, sends and decodes text-framed LoginGate packets for account registration, password
 * change and password recovery. Each public Send method builds a packet, using EngineProfile for
 * registration and BuildStringPacket for the others, and writes it over TCP. It then reads until a
 * '!' terminator with ReadResponse and resends once after a pause when no terminated reply
 * arrives. The reply is mapped to SUCCESS, FAIL(code), UNKNOWN(ident), TIMEOUT, ERROR: text or the
 * raw reply text. Frames built here are '#', one check digit, a 16-character encoded 12-byte
 * header, the encoded GBK payload and '!', written by Encode and read back by DecodeBuf. Every
 * message goes through Log, which feeds both callbacks and a lazily located log file shared by all
 * calls.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObbeLix.Client.Helpers
{
    public static class GamePacketHelper
    {
        // 日志透传，方便UI调试
        public static Action<string> OnLog;
        public static Action<string> OnChatLog; // 专门给聊天室/控制台的回调
        /// <summary>
        /// Chosen on the first Log call and reused for the rest of the process; it is never probed
        /// again after that.
        /// </summary>
        private static string _logPath;

        private const ushort CM_IDPASSWORD = 2001;
        private const ushort CM_ADDNEWUSER = 2002;
        private const ushort CM_CHANGEPASSWORD = 2003;
        private const ushort CM_GETBACKPASSWORD = 3042;
        private const ushort SM_CHGPASSWD_SUCCESS = 506;
        private const ushort SM_CHGPASSWD_FAIL = 507;
        private const ushort SM_GETBACKPASSWD_SUCCESS = 3004;
        private const ushort SM_GETBACKPASSWD_FAIL = 3005;

        /// <summary>
        /// The callbacks run before the file write, so they still receive the message when the file
        /// cannot be written.
        /// </summary>
        public static void Log(string msg)
        {
            OnLog?.Invoke(msg);
            OnChatLog?.Invoke(msg);
            try
            {
                if (_logPath == null)
                {
                    string dir = AppDomain.CurrentDomain.BaseDirectory;
                    try
                    {
                        // 探针：测试当前 exe 所在目录是否具备写入权限
                        _logPath = Path.Combine(dir, "auto_login.log");
                        // Appending an empty string creates the file if needed and throws when the
                        // folder is not writable, which switches the path to the desktop.
                        File.AppendAllText(_logPath, ""); 
                    }
                    catch
                    {
                        // 如果当前目录没有权限 (比如处于只读状态)，无缝重定向至 Windows 桌面
                        _logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "auto_login.log");
                    }
                }
                // If the desktop location is not writable either, each write fails and is silently
                // dropped.
                File.AppendAllText(_logPath, $"[{DateTime.Now:HH:mm:ss}] {msg}\n");
            }
            catch { /* 忽略日志写入错误 */ }
        }

        #region 注册封包 (LoginGate ident=2002)

        /// <summary>发送 LoginGate 注册封包 ident=2002。</summary>
        public static async Task<string> SendRegisterPacket(
            string account, string password,
            string userName, string quiz1, string answer1,
            string quiz2, string answer2, string birthDay,
            string serverIP = "127.0.0.1", int serverPort = 7000,
            TcpClient? preClient = null)
        {
            // Forwards with no engine profile, so EngineProfile.Default is used, and with no
            // status callback.
            return await SendRegisterPacket(account, password, userName, quiz1, answer1, quiz2, answer2,
                birthDay, serverIP, serverPort, preClient, null, null);
        }

        public static async Task<string> SendRegisterPacket(
            string account, string password,
            string userName, string quiz1, string answer1,
            string quiz2, string answer2, string birthDay,
            string serverIP, int serverPort,
            TcpClient? preClient, EngineProfile? profile,
            Action<string>? onStatus = null)
        {
            var engineProfile = profile ?? EngineProfile.Default;
            Log($"[注册] 账号={account} 引擎={engineProfile.DisplayName}");

            byte[] packet;
            try
            {
                // Errors while building are reported as ERROR: text before any connection is
                // opened.
                packet = engineProfile.BuildRegisterPacket(
                    account, password, userName, "00000000000000",
                    quiz1, answer1, quiz2, answer2, birthDay);
            }
            catch (Exception ex)
            {
                Log($"[注册] 构建封包失败: {ex}");
                return $"ERROR: {ex.Message}";
            }

            // A caller-supplied client is expected to be connected already and is not disposed in
            // finally; only a client created here is connected and disposed by this method.
            bool ownClient = preClient == null;
            var client = preClient ?? new TcpClient();
            try
            {
                if (ownClient)
                {
                    await client.ConnectAsync(serverIP, serverPort);
                    client.NoDelay = true;
                    onStatus?.Invoke("正在连接服务器...");
                }

                using var stream = client.GetStream();

                // 复用同一条 LoginGate 连接，先丢弃服务端问候包，再发 2002 注册包。
                if (!ownClient)
                {
                    try
                    {
                        var discardBuffer = new byte[4096];
                        // The greeting gets at most 2 seconds. If nothing arrives, the read is
                        // cancelled and registration goes ahead without waiting longer.
                        using var greetCts = new CancellationTokenSource(2000);
                        int greetLen = await stream.ReadAsync(discardBuffer, 0, discardBuffer.Length, greetCts.Token);
                        Log($"[注册] 已丢弃 LoginGate 问候 ({greetLen} 字节)");
                    }
                    catch { /* 问候丢弃失败不影响注册 */ }
                }

                onStatus?.Invoke("正在发送注册信息...");
                // The first read waits 2.5 s; without a '!'-terminated reply, the same packet is
                // sent a second time after 4 s and the read waits up to 15 s, so the server can
                // receive the request twice.
                var response = await SendAndRead(stream, packet, 2500);
                if (!HasReply(response))
                {
                    onStatus?.Invoke("等待服务器响应...");
                    await Task.Delay(4000);
                    response = await SendAndRead(stream, packet, 15000);
                }
                // A partial reply without '!' passes this check and reaches DecodeSimpleResponse,
                // which returns it unchanged because no frame can be parsed.
                if (string.IsNullOrWhiteSpace(response) || response.Contains("TIMEOUT"))
                {
                    Log("[注册] 超时"); return "TIMEOUT";
                }
                // Registration passes its reply idents 504 and 505 directly as the success and
                // failure values.
                var result = DecodeSimpleResponse(response, 504, 505);
                Log($"[注册] 结果={result}");
                return result;
            }
            catch (Exception ex)
            {
                Log($"[注册] 错误: {ex.Message}"); return $"ERROR: {ex.Message}";
            }
            finally
            {
                if (ownClient) client.Dispose();
            }
        }

        /// <summary>
        /// The packet is written and flushed in full before reading starts, so the reply timeout
        /// only begins after the send completes.
        /// </summary>
        private static async Task<string> SendAndRead(NetworkStream stream, byte[] packet, int timeoutMs)
        {
            await stream.WriteAsync(packet, 0, packet.Length);
            await stream.FlushAsync();
            return await ReadResponse(stream, timeoutMs);
        }

        private static bool HasReply(string response)
        {
            // Only a reply containing the '!' terminator counts; partial data or TIMEOUT makes the
            // caller resend.
            return !string.IsNullOrWhiteSpace(response) && response != "TIMEOUT" && response.Contains('!');
        }

        #endregion

        #region 修改密码封包 (LoginGate ident=2003)

        /// <summary>发送 LoginGate 修改密码封包 ident=2003 (账号+老密码+新密码)。</summary>
        public static async Task<string> SendChangePasswordPacket(
            string account, string oldPassword, string newPassword,
            string serverIP = "127.0.0.1", int serverPort = 7000)
        {
            Log($"[修改密码] 账号={account}");

            // Account, old password and new password are joined with tabs in that order and sent
            // as GBK text.
            var data = $"{account}\t{oldPassword}\t{newPassword}";
            var packet = BuildStringPacket(CM_CHANGEPASSWORD, data);

            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(serverIP, serverPort);
                client.NoDelay = true;

                using var stream = client.GetStream();
                // Same send, pause and resend pattern as registration; this method always opens
                // and disposes its own connection.
                var response = await SendAndRead(stream, packet, 2500);
                if (!HasReply(response))
                {
                    await Task.Delay(4000);
                    response = await SendAndRead(stream, packet, 15000);
                }
                if (string.IsNullOrWhiteSpace(response) || response.Contains("TIMEOUT"))
                {
                    Log("[修改密码] 超时"); return "TIMEOUT";
                }

                var result = DecodeSimpleResponse(response, SM_CHGPASSWD_SUCCESS, SM_CHGPASSWD_FAIL);
                Log($"[修改密码] 结果={result}");
                return result;
            }
            catch (Exception ex)
            {
                Log($"[修改密码] 错误: {ex.Message}"); return $"ERROR: {ex.Message}";
            }
            finally
            {
                client.Dispose();
            }
        }

        #endregion

        #region 找回密码封包 (LoginGate ident=3042)

        /// <summary>发送 LoginGate 找回密码封包 ident=3042 (账号+密保+出生日)。</summary>
        public static async Task<string> SendGetBackPasswordPacket(
            string account, string quest1, string answer1,
            string quest2, string answer2, string birthDay,
            string serverIP = "127.0.0.1", int serverPort = 7000)
        {
            Log($"[找回密码] 账号={account}");

            // Six fields joined with tabs in this order, encoded as GBK by BuildStringPacket.
            var data = $"{account}\t{quest1}\t{answer1}\t{quest2}\t{answer2}\t{birthDay}";
            var packet = BuildStringPacket(CM_GETBACKPASSWORD, data);

            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(serverIP, serverPort);
                client.NoDelay = true;

                using var stream = client.GetStream();
                var response = await SendAndRead(stream, packet, 2500);
                if (!HasReply(response))
                {
                    await Task.Delay(4000);
                    response = await SendAndRead(stream, packet, 15000);
                }
                if (string.IsNullOrWhiteSpace(response) || response.Contains("TIMEOUT"))
                {
                    Log("[找回密码] 超时"); return "TIMEOUT";
                }

                // Uses DecodeStringResponse because a successful recovery reply carries a text
                // body after its header.
                var result = DecodeStringResponse(response, SM_GETBACKPASSWD_SUCCESS, SM_GETBACKPASSWD_FAIL);
                Log($"[找回密码] 结果={result}");
                return result;
            }
            catch (Exception ex)
            {
                Log($"[找回密码] 错误: {ex.Message}"); return $"ERROR: {ex.Message}";
            }
            finally
            {
                client.Dispose();
            }
        }

        #endregion

        #region 封包编码/解码

        private static byte[] BuildStringPacket(ushort command, string data)
        {
            // Only the command is written, at offset 4 in the machine's byte order; the other ten
            // bytes, including the Int32 at offset 0 that replies use as a data value, stay zero.
            var dataBuf = new byte[12];
            BitConverter.GetBytes(command).CopyTo(dataBuf, 4);
            // Twelve bytes encode to exactly 16 characters, since Encode turns each 3 bytes into 4
            // characters; DecodeStringResponse splits replies on that same 16-character header
            // length.
            var dataEncoded = Encode(dataBuf);
            var contentEncoded = Encode(Encoding.GetEncoding("GBK").GetBytes(data));
            // Second % 9 + 1 is always one digit from 1 to 9; at second 45 it is 0 + 1, so the
            // frame starts "#1".
            byte checkByte = (byte)((DateTime.Now.Second % 9) + 1);
            // Every character here is ASCII, because Encode output stays in that range, and the
            // closing '!' is what ReadResponse waits for.
            return Encoding.ASCII.GetBytes("#" + checkByte + dataEncoded + contentEncoded + "!");
        }

        private static string DecodeSimpleResponse(string response, ushort successIdent, ushort failIdent)
        {
            try
            {
                if (response.Contains("#") && response.Contains("!"))
                {
                    // Only the first '#' and the first '!' after it delimit the frame; text
                    // outside them, including any further frames, is ignored.
                    int startIdx = response.IndexOf('#');
                    int endIdx = response.IndexOf('!', startIdx);
                    if (endIdx > startIdx + 1)
                    {
                        // The whole text between the delimiters is decoded at once; at least 16
                        // characters are needed to yield the 12 bytes checked below.
                        var encoded = response.Substring(startIdx + 1, endIdx - startIdx - 1);
                        var decoded = DecodeBuf(Encoding.ASCII.GetBytes(encoded));
                        if (decoded.Length >= 12)
                        {
                            // The ident is read at offset 4, where BuildStringPacket places the
                            // command, and the Int32 at offset 0 is what FAIL(...) reports.
                            int ident = BitConverter.ToUInt16(decoded, 4);
                            int data = BitConverter.ToInt32(decoded, 0);
                            if (ident == successIdent) return "SUCCESS";
                            if (ident == failIdent) return $"FAIL({data})";
                            return $"UNKNOWN({ident})";
                        }
                    }
                }
            }
            catch { /* 解码失败时直接返回原始响应 */ }

            // Short or unparseable replies are returned unchanged, so callers can receive strings
            // that are none of SUCCESS, FAIL or UNKNOWN.
            return response;
        }

        private static string DecodeStringResponse(string response, ushort successIdent, ushort failIdent)
        {
            try
            {
                if (response.Contains("#") && response.Contains("!"))
                {
                    int startIdx = response.IndexOf('#');
                    int endIdx = response.IndexOf('!', startIdx);
                    if (endIdx > startIdx + 1)
                    {
                        var encoded = response.Substring(startIdx + 1, endIdx - startIdx - 1);
                        // Frames longer than 16 characters are split into the 16-character header
                        // and a content part decoded separately as GBK text; 16 characters or
                        // fewer take the header-only branch.
                        if (encoded.Length > 16)
                        {
                            var headerEncoded = encoded.Substring(0, 16);
                            var contentEncoded = encoded.Substring(16);
                            var dataBytes = DecodeBuf(Encoding.ASCII.GetBytes(headerEncoded));
                            if (dataBytes.Length >= 12)
                            {
                                int ident = BitConverter.ToUInt16(dataBytes, 4);
                                int data = BitConverter.ToInt32(dataBytes, 0);
                                if (ident == successIdent && !string.IsNullOrEmpty(contentEncoded))
                                {
                                    var contentBytes = DecodeBuf(Encoding.ASCII.GetBytes(contentEncoded));
                                    var content = Encoding.GetEncoding("GBK").GetString(contentBytes);
                                    return $"SUCCESS:{content}";
                                }
                                if (ident == failIdent) return $"FAIL({data})";
                                return $"UNKNOWN({ident})";
                            }
                        }
                        else
                        {
                            var decoded = DecodeBuf(Encoding.ASCII.GetBytes(encoded));
                            if (decoded.Length >= 12)
                            {
                                int ident = BitConverter.ToUInt16(decoded, 4);
                                int data = BitConverter.ToInt32(decoded, 0);
                                if (ident == successIdent) return "SUCCESS";
                                if (ident == failIdent) return $"FAIL({data})";
                                return $"UNKNOWN({ident})";
                            }
                        }
                    }
                }
            }
            catch { /* 解码失败时直接返回原始响应 */ }

            return response;
        }

        /// <summary>
        /// The timeout covers the whole loop rather than each read, so a peer that keeps sending
        /// data without '!' is cut off once timeoutMs elapses.
        /// </summary>
        private static async Task<string> ReadResponse(NetworkStream stream, int timeoutMs)
        {
            var buffer = new byte[4096];
            var response = "";
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                // Stops at the first chunk that brings a '!', when the peer closes the connection
                // (a read of 0), or on cancellation; data gathered so far is kept either way.
                while (!response.Contains("!"))
                {
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token);
                    if (read == 0) break;
                    string chunk = Encoding.ASCII.GetString(buffer, 0, read);
                    response += chunk;

                    // 处理 LoginGate 的心跳检测 (低级探针)
                    if (chunk.Contains("*") && !chunk.Contains("!"))
                    {
                        byte[] ack = Encoding.ASCII.GetBytes("*");
                        await stream.WriteAsync(ack, 0, ack.Length, cts.Token);
                        await stream.FlushAsync(cts.Token);
                    }
                }
            }
            catch (OperationCanceledException) { }

            // TIMEOUT is returned only when nothing at all was read; partial data goes back as is.
            return string.IsNullOrWhiteSpace(response) ? "TIMEOUT" : response;
        }

        #endregion

        #region 编解码 (Delphi FDL 单元)
        private const byte XOR_KEY = 235;
        private const byte BASE_CHAR = 59;

        /// <summary>
        /// Reverses Encode. Each group of 4 characters yields 3 bytes, a trailing group of 2 or 3
        /// characters yields 1 or 2 bytes, and a single leftover character yields nothing, so 16
        /// characters give 12 bytes and 7 give 5.
        /// </summary>
        internal static byte[] DecodeBuf(byte[] data)
        {
            int chunks = data.Length / 4;
            int remainder = data.Length % 4;
            var result = new byte[chunks * 3 + (remainder >= 2 ? remainder - 1 : 0)];
            int resultIdx = 0;

            for (int i = 0; i < chunks; i++)
            {
                int idx = i * 4;
                // The fourth character of a group carries the extra bits: bits 3..2 of the first
                // byte in its bits 3..2, those of the second byte in bits 1..0, and bits 7..6 of
                // the third byte in bits 5..4.
                int tmp1 = data[idx + 3] - BASE_CHAR;
                int tmp2 = data[idx] - BASE_CHAR;
                // The first two characters hold bits 7..4 of their byte in bits 5..2 and bits 1..0
                // in place; a left shift by 2 restores the high nibble, and XOR_KEY is removed
                // last.
                result[resultIdx++] = (byte)((((tmp2 << 2) & 0xF0) | (tmp1 & 0x0C) | (tmp2 & 3)) ^ XOR_KEY);
                tmp2 = data[idx + 1] - BASE_CHAR;
                result[resultIdx++] = (byte)((((tmp2 << 2) & 0xF0) | ((tmp1 << 2) & 0x0C) | (tmp2 & 3)) ^ XOR_KEY);
                tmp2 = data[idx + 2] - BASE_CHAR;
                // The third character holds its byte's low six bits directly, and the top two come
                // from the carrier.
                result[resultIdx++] = (byte)((tmp2 | (tmp1 << 2) & 0xC0) ^ XOR_KEY);
            }

            // In a partial group the carrier is the last character, because Encode appends it
            // after the data characters.
            if (remainder == 2)
            {
                int tmp1 = data[data.Length - 1] - BASE_CHAR;
                int tmp2 = data[data.Length - 2] - BASE_CHAR;
                result[resultIdx++] = (byte)((((tmp2 << 2) & 0xF0) | ((tmp1 << 2) & 0x0C) | (tmp2 & 3)) ^ XOR_KEY);
            }
            else if (remainder == 3)
            {
                int tmp1 = data[data.Length - 1] - BASE_CHAR;
                int tmp2 = data[data.Length - 3] - BASE_CHAR;
                result[resultIdx++] = (byte)((((tmp2 << 2) & 0xF0) | (tmp1 & 0x0C) | (tmp2 & 3)) ^ XOR_KEY);
                tmp2 = data[data.Length - 2] - BASE_CHAR;
                result[resultIdx++] = (byte)((((tmp2 << 2) & 0xF0) | ((tmp1 << 2) & 0x0C) | (tmp2 & 3)) ^ XOR_KEY);
            }

            return result;
        }

        /// <summary>
        /// Each byte is XORed with XOR_KEY and split into 6-bit values offset by BASE_CHAR, so each
        /// character lies between 59 and 122. Three bytes give 4 characters, 1 or 2 leftover bytes
        /// give 2 or 3, and null or empty input gives an empty string.
        /// </summary>
        internal static string Encode(byte[] data)
        {
            if (data == null || data.Length == 0) return "";
            int length = data.Length;
            int resultIdx = 0;
            // Sized above the real need; 12 bytes use 16 of the 20 characters allocated.
            char[] resultChars = new char[(length * 4 / 3) + 4];

            byte buf = 0;
            int ctrl = 0;
            int pos = 0;

            while (pos < length)
            {
                byte inputByte = (byte)(data[pos] ^ XOR_KEY);
                pos++;

                // ctrl is the position inside a group of three bytes, so positions 0 and 1 emit
                // one character each and position 2 emits two.
                if (ctrl < 2)
                {
                    byte tmp = (byte)(inputByte >> 2);
                    byte save = tmp;
                    tmp &= 0x3C;
                    inputByte &= 3;
                    tmp |= inputByte;
                    tmp += BASE_CHAR;
                    resultChars[resultIdx++] = (char)tmp;
                    // buf gathers bits 3..2 of the first and second bytes; after the second byte
                    // the first byte's pair sits in bits 3..2 and the second's in bits 1..0.
                    buf = (byte)(((save & 3) | (buf << 2)));
                }
                else
                {
                    byte tmp = (byte)(inputByte & 0x3F);
                    tmp += BASE_CHAR;
                    resultChars[resultIdx++] = (char)tmp;
                    inputByte >>= 2;
                    inputByte &= 0x30;
                    inputByte |= buf;
                    inputByte += BASE_CHAR;
                    resultChars[resultIdx++] = (char)inputByte;
                    // buf is cleared once emitted with the third byte, so each group starts empty.
                    buf = 0;
                }
                ctrl++;
                ctrl %= 3;
            }
            if (ctrl != 0)
            {
                // With 1 or 2 leftover bytes the buffered bits become a final carrier character,
                // giving 2 characters for 1 byte and 3 for 2 bytes.
                resultChars[resultIdx++] = (char)(buf + BASE_CHAR);
            }

            return new string(resultChars, 0, resultIdx);
        }
        #endregion
    }
}
