/*
 * Encrypts zip archives into the ggmz container and decrypts them back, using AES with a 32-byte
 * key from GetDorrolixKey and a random 16-byte IV stored as the first bytes of the output.
 * Encryption and decryption each come in an in-memory form over byte arrays and a streamed form
 * over files with 80 KB buffers. After the ciphertext a container may carry an extra bundle
 * followed by an ASCII footer giving its length. TryReadExtra and StripExtra find that footer in
 * the last 64 bytes so decryption stops before the bundle, and WriteExtra replaces the bundle in
 * place. LimitedReadStream caps how much of the file the decryptor may read.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ObbeLix.Client.Helpers
{
    /// <summary>
    /// GGMZ 加解密辅助类。
    ///
    /// 文件末尾的「扩展包」footer 在解密时会被自动剥离（详见 StripExtra）。
    /// </summary>
    internal static class DorrolixCrypto
    {
        /// <summary>
        /// Both footer parsers search only the last 64 bytes of the data for this marker, so the
        /// whole footer must fit in that window.
        /// </summary>
        private const string FooterPrefix = "\n[GGMZ_EXTRA:";

        /// <summary>
        /// Builds the 32-byte key by repeating the UTF-8 bytes of the key string; a 10-byte string
        /// fills bytes 0..9, 10..19 and 20..29, and its first two bytes fill 30..31, while a string
        /// longer than 32 bytes is cut to its first 32.
        /// </summary>
        public static byte[] GetDorrolixKey()
        {
            var keyStr = "REPLACE_WITH_DEPLOY_KEY";
            var key = new byte[32];
            var k32 = System.Text.Encoding.UTF8.GetBytes(keyStr);
            for (int i = 0; i < 32; i++)
                key[i] = k32[i % k32.Length];
            return key;
        }

        // 加密 zip 字节为 ggmz 字节（轻量路径）
        public static byte[] EncryptDorrolix(byte[] zipData)
        {
            // Output is the 16-byte IV followed by the ciphertext of the whole input, the layout
            // that DecryptDorrolix and DecryptDorrolixToTempZip read; input and result are both
            // held in memory.
            using (Aes aes = Aes.Create())
            {
                // A fresh IV on each call makes two encryptions of the same zip produce different
                // bytes.
                aes.GenerateIV();
                aes.Key = GetDorrolixKey();

                using (MemoryStream ms = new MemoryStream())
                {
                    // Write IV
                    ms.Write(aes.IV, 0, 16);

                    // Disposing cs writes the final padded block and also closes ms; ms.ToArray
                    // still works on a closed MemoryStream, so it runs after this block to include
                    // that last block.
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(zipData, 0, zipData.Length);
                    }
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// 流式加密：直接读取 zip 文件，AES-CBC 加密后写到 ggmz 文件。
        /// 解决大文件（如网游客户端 1.5GB+）导致的内存溢出问题。
        /// </summary>
        /// <param name="onProgress">可选：回调 (已写入字节, 总字节)，百分比每变化一次回调一次</param>
        public static void EncryptFileToGgmz(string zipPath, string ggmzPath, Action<long, long>? onProgress = null)
        {
            // Streams the file through the encryptor with 80 KB buffers, so memory use does not
            // grow with file size; FileMode.Create overwrites any existing ggmz, and the layout
            // matches EncryptDorrolix.
            using (Aes aes = Aes.Create())
            {
                aes.GenerateIV();
                aes.Key = GetDorrolixKey();

                using (FileStream zipFs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024))
                using (FileStream ggmzFs = new FileStream(ggmzPath, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024))
                {
                    // 先写 IV
                    ggmzFs.Write(aes.IV, 0, 16);

                    // leaveOpen keeps ggmzFs open when the CryptoStream is disposed; ggmzFs is
                    // closed by its own using block.
                    using (var encStream = aes.CreateEncryptor())
                    using (var cs = new CryptoStream(ggmzFs, encStream, CryptoStreamMode.Write, leaveOpen: true))
                    {
                        if (onProgress == null)
                        {
                            zipFs.CopyTo(cs, 80 * 1024);
                        }
                        else
                        {
                            long total = zipFs.Length;
                            byte[] buf = new byte[80 * 1024];
                            long done = 0;
                            int lastPct = -1;
                            int n;
                            while ((n = zipFs.Read(buf, 0, buf.Length)) > 0)
                            {
                                cs.Write(buf, 0, n);
                                done += n;
                                // Integer percentage on long values, so the callback fires at most
                                // 101 times (0..100) however many chunks there are; after 81,920
                                // of 1,000,000 bytes, pct is 8.
                                int pct = total > 0 ? (int)(done * 100L / total) : 0;
                                if (pct != lastPct)
                                {
                                    lastPct = pct;
                                    try { onProgress(done, total); } catch { /* 纯 UI 回调失败不影响打包 */ }
                                }
                            }
                        }
                        // Writes the final padded block while ggmzFs is still open; the later
                        // dispose of cs does not write it again.
                        cs.FlushFinalBlock();
                    }
                }
            }
        }

        /// <summary>解密 ggmz 字节为 zip 字节</summary>
        public static byte[] DecryptDorrolix(byte[] ggmzData)
        {
            // 末尾的 extra-bundle footer 在 AES-CBC 密文之外，
            // 须先剥掉，否则 FlushFinalBlock 解密会因填充校验失败而抛
            // 「输入数据未带正确的填充」。
            int len = StripExtra(ggmzData);
            using (MemoryStream ms = new MemoryStream(ggmzData, 0, len, writable: false))
            {
                byte[] iv = new byte[16];
                // Takes the first 16 bytes as the IV and leaves the position at 16, so the
                // CryptoStream below starts reading at the ciphertext.
                ms.Read(iv, 0, 16);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = GetDorrolixKey();
                    aes.IV = iv;

                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (MemoryStream outMs = new MemoryStream())
                    {
                        // The whole plaintext is buffered in outMs, so peak memory is about the
                        // input plus the output size.
                        cs.CopyTo(outMs);
                        return outMs.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// 把 .ggmz 解密为一份临时 zip 文件（落盘到 %TEMP%），返回临时文件路径。
        /// 与 DecryptDorrolix（全量读进内存）不同：用固定 80KB 缓冲流式解密，峰值内存与文件大小无关。
        /// 调用方负责在解压完成后删除返回的临时文件。
        /// 末尾 extra-bundle footer 通过 TryReadExtra 排除。
        /// </summary>
        public static string DecryptDorrolixToTempZip(string ggmzPath)
        {
            // cipherEnd starts as the file length and moves back to the bundle start when a footer
            // parses; a 1,000-byte file with a 100-byte bundle and the 18-byte footer for it gives
            // extraStart 882, so only bytes 16..881 are decrypted.
            long cipherEnd = new FileInfo(ggmzPath).Length;
            // 若存在 footer，仅解密到 footer 之前的密文段（其后为单独实体，需另行读取）
            if (TryReadExtra(ggmzPath, out long extraStart, out _))
                cipherEnd = extraStart;

            // A new GUID in N format (32 hex digits) gives each call its own temp file name, so
            // concurrent extractions do not collide.
            string tempZip = Path.Combine(Path.GetTempPath(), "dorrolix-deploy-tmp-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                // FileShare.ReadWrite lets this open succeed while other handles have the file
                // open for writing.
                using (FileStream fs = new FileStream(ggmzPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] iv = new byte[16];
                    // Files shorter than 16 bytes are rejected before any key setup.
                    if (fs.Read(iv, 0, 16) != 16)
                        throw new InvalidDataException("ggmz 文件过短");

                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = GetDorrolixKey();
                        aes.IV = iv;
                        // The limit is cipherEnd - 16 because the IV has already been read from
                        // fs, so the decryptor sees exactly the ciphertext segment.
                        using (FileStream outFs = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024))
                        using (LimitedReadStream limited = new LimitedReadStream(fs, cipherEnd - 16))
                        using (CryptoStream cs = new CryptoStream(limited, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            cs.CopyTo(outFs, 80 * 1024);
                        }
                    }
                }
                return tempZip;
            }
            catch
            {
                // On any failure the partial temp zip is deleted before rethrowing, so the caller
                // receives a file only on success.
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
                throw;
            }
        }

        // ---------------------------------------------------------------
        // 「扩展包」：footer / 独立实体辅助
        //
        // ggmz 布局：
        //   [0..16)                    ：IV
        //   [16..mainEnd)              ：AES-CBC 密文
        //   [mainEnd..extraEnd)        ：extra-bundle（任意字节）
        //   [extraEnd..EOF)            ：ASCII footer "\n[GGMZ_EXTRA:<len>]\n"
        // ---------------------------------------------------------------

        // 读取 footer，得到 extra-bundle 的起始偏移与长度。
        public static bool TryReadExtra(string ggmzPath, out long extraStart, out long extraLen)
        {
            extraStart = 0;
            extraLen = 0;
            // Any I/O error is reported as false with both outputs 0, the same result as a file
            // with no footer.
            try
            {
                using (var fs = new FileStream(ggmzPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return TryReadExtra(fs, out extraStart, out extraLen);
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the last 64 bytes, finds the last ']', then the last marker before it, and parses
        /// the text between them as the bundle length; files under 64 bytes never have a recognized
        /// footer.
        /// </summary>
        private static bool TryReadExtra(FileStream fs, out long extraStart, out long extraLen)
        {
            extraStart = 0;
            extraLen = 0;
            long fileLen = fs.Length;
            if (fileLen < 64) return false;
            fs.Seek(fileLen - 64, SeekOrigin.Begin);
            byte[] footer = new byte[64];
            int n = fs.Read(footer, 0, 64);
            string s = System.Text.Encoding.ASCII.GetString(footer, 0, n);
            // 先找最后一个 "]"，再从它向前找 FooterPrefix。
            int closeBracket = s.LastIndexOf(']');
            int openBracket = s.LastIndexOf(FooterPrefix, closeBracket, StringComparison.Ordinal);
            // At least one character must lie between the marker and ']', so an empty length field
            // is rejected.
            if (openBracket < 0 || closeBracket < 0 || closeBracket <= openBracket + FooterPrefix.Length) return false;
            string lenStr = s.Substring(openBracket + FooterPrefix.Length, closeBracket - openBracket - FooterPrefix.Length).Trim();
            if (!long.TryParse(lenStr, out long parsedLen)) return false;
            if (parsedLen < 0 || parsedLen > fileLen) return false;
            // footer 位于文件末尾 64 字节内，extra 实体紧贴在 footer 之前
            extraLen = parsedLen;
            // openBracket is the footer's offset inside the 64-byte tail, so fileLen - 64 +
            // openBracket is the footer's absolute start, and the bundle ends exactly there.
            extraStart = fileLen - 64 + openBracket - parsedLen;
            if (extraStart < 16) return false; // 至少要 IV
            return true;
        }

        // 返回去掉 extra-bundle 与 footer 后的长度（无 footer 时为原长度）。
        private static int StripExtra(byte[] data)
        {
            // Repeats TryReadExtra's parse on an in-memory array but returns a length; a missing
            // or malformed footer, or any exception, gives the full length, so data without a
            // footer decrypts unchanged.
            try
            {
                if (data.Length < 64) return data.Length;
                string tail = System.Text.Encoding.ASCII.GetString(data, data.Length - 64, 64);
                int closeBracket = tail.LastIndexOf(']');
                int openBracket = tail.LastIndexOf(FooterPrefix, closeBracket, StringComparison.Ordinal);
                if (openBracket < 0 || closeBracket < 0 || closeBracket <= openBracket + FooterPrefix.Length) return data.Length; // 无 footer
                string lenStr = tail.Substring(openBracket + FooterPrefix.Length, closeBracket - openBracket - FooterPrefix.Length).Trim();
                if (!long.TryParse(lenStr, out long extraLen)) return data.Length;
                if (extraLen < 0 || extraLen > data.Length) return data.Length;
                long extraStart = data.Length - 64 + openBracket - extraLen;
                // A start below 16 would cut into the IV, so it is treated as no footer.
                return extraStart < 16 ? data.Length : (int)extraStart;
            }
            catch
            {
                return data.Length;
            }
        }

        // 读取 extra-bundle 原始字节（不解密主体、不落盘）。
        public static bool TryReadExtraBytes(string ggmzPath, out byte[] extraZip)
        {
            extraZip = Array.Empty<byte>();
            if (!TryReadExtra(ggmzPath, out long extraStart, out long extraLen)) return false;
            // A footer that declares length 0 counts as no bundle.
            if (extraLen == 0) return false;
            try
            {
                using (var fs = new FileStream(ggmzPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(extraStart, SeekOrigin.Begin);
                    byte[] buf = new byte[extraLen];
                    // A single Read must return the whole bundle; a short read makes the method
                    // return false instead of a partial buffer.
                    if (fs.Read(buf, 0, (int)extraLen) != (int)extraLen) return false;
                    extraZip = buf;
                    return true;
                }
            }
            catch { extraZip = Array.Empty<byte>(); return false; }
        }

        // 「扩展包」：把 extra-bundle 字节追加到 ggmz 文件末尾。
        // 自动探测既有 main 长度（footer 反推或 FileInfo.Length 退化），
        // 先 SetLength 截到 main 大小，再写入新的 extra 段与 footer；幂等。
        public static void WriteExtra(string ggmzPath, byte[] extraZip)
        {
            // mainEnd is where the existing bundle starts, or the file end when no footer parses,
            // so a second call replaces the old bundle instead of stacking a new one after it.
            long mainEnd;
            if (TryReadExtra(ggmzPath, out long oldExtraStart, out _))
                mainEnd = oldExtraStart;
            else
                mainEnd = new FileInfo(ggmzPath).Length;

            // The footer is the marker, the decimal length and "]\n"; a 100-byte bundle gives an
            // 18-byte footer, well inside the 64-byte window the readers scan.
            byte[] footer = System.Text.Encoding.ASCII.GetBytes(FooterPrefix + extraZip.Length + "]\n");
            using (var fs = new FileStream(ggmzPath, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                fs.SetLength(mainEnd); // 截到主体末
                fs.Seek(mainEnd, SeekOrigin.Begin);
                fs.Write(extraZip, 0, extraZip.Length);
                fs.Write(footer, 0, footer.Length);
                fs.Flush();
            }
        }

        /// <summary>限长可读流：用于把密文文件的某段当作独立 Stream 喂给 CryptoStream</summary>
        private sealed class LimitedReadStream : Stream
        {
            private readonly Stream _inner;
            /// <summary>
            /// Counts the bytes still allowed and drops by what the inner stream actually returned,
            /// so short inner reads do not end the segment early.
            /// </summary>
            private long _remaining;

            public LimitedReadStream(Stream inner, long length)
            {
                _inner = inner;
                _remaining = length;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_remaining <= 0) return 0;
                // Requests are clamped to the remaining count, so once it reaches 0 the stream
                // reports end of data even though the inner file continues; this is how decryption
                // stops before the extra bundle.
                if (count > _remaining) count = (int)_remaining;
                int n = _inner.Read(buffer, offset, count);
                _remaining -= n;
                return n;
            }

            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
