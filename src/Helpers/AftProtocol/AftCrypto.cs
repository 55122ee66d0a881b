using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;

namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>分组密码引擎。只有加密方向：报文用 CFB 模式，加密和解密都只用到分组加密。</summary>
internal interface IBlockCipher
{
    int BlockSize { get; }
    void SetKey(ReadOnlySpan<byte> key);
    void EncryptBlock(ReadOnlySpan<byte> input, Span<byte> output);
}

/// <summary>引擎用的公开常量表，首次使用时展开，不逐项抄写。</summary>
internal static class AftCipherTables
{
    /// <summary>
    /// GOST 28147-89 的 8 个 4 位 S 盒（BouncyCastle 的 "Default" 组，即 Applied Cryptography 所列一组）
    /// 展开成 4×256 的字表：第 b 行按字节 b 查表，11 位循环左移已并入，F(x) 只需四次查表相异或。
    /// </summary>
    public static readonly uint[,] GostSTable = ExpandGost(Gost28147Engine.GetSBox("Default"));

    /// <summary>
    /// MARS 的 512 字 S 盒，按 MARS 设计文档生成：S[5i+j] = SHA-1(5i | c1 | c2 | c3) 的第 j 个字
    /// （小端），c1、c2 取 e 与 π 的小数部分，c3 = 0x02917d59；i = 102 的后三个字舍去。
    /// </summary>
    public static readonly uint[] MarsSBox = GenerateMarsSBox();

    /// <summary>MARS 密钥扩展的 7 个种子字，即 S 盒的前 7 项。</summary>
    public static readonly uint[] MarsVk = MarsSBox[..7];

    private static uint[,] ExpandGost(byte[] sbox)
    {
        // sbox[16*k + n] 是第 k 个 S 盒（作用于第 k 个半字节）对 n 的输出。
        var table = new uint[4, 256];
        for (int b = 0; b < 4; b++)
            for (int v = 0; v < 256; v++)
            {
                uint sub = (uint)(sbox[32 * b + 16 + (v >> 4)] << 4 | sbox[32 * b + (v & 15)]) << (8 * b);
                table[b, v] = BitOperations.RotateLeft(sub, 11);
            }
        return table;
    }

    private static uint[] GenerateMarsSBox()
    {
        var box = new uint[515];
        Span<byte> input = stackalloc byte[16];
        Span<byte> digest = stackalloc byte[20];
        BinaryPrimitives.WriteUInt32LittleEndian(input[4..], 0xb7e15162);
        BinaryPrimitives.WriteUInt32LittleEndian(input[8..], 0x243f6a88);
        BinaryPrimitives.WriteUInt32LittleEndian(input[12..], 0x02917d59);
        for (int i = 0; i < 103; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(input, (uint)(5 * i));
            SHA1.HashData(input, digest);
            for (int j = 0; j < 5; j++)
                box[5 * i + j] = BinaryPrimitives.ReadUInt32LittleEndian(digest[(4 * j)..]);
        }
        return box[..512];
    }
}

/// <summary>
/// 握手与报文加密。握手：会话密钥（ASCII）用固定握手密钥经 GOST-CFB 加密；报文：6bit 明文（ASCII）
/// 用会话密钥经 MARS-CFB 加密。两者都以 Base64 输出（不含 '#' 与 '!'）。CFB 初始向量全 0，
/// 末段不足一组时截断，密文与明文等长；网关以同一密钥、同样只用分组加密解出。
/// </summary>
public static class AftCrypto
{
    /// <summary>握手密钥，与中转、共享内存同名（MainViewModel.StartAftRelayAsync）。</summary>
    internal const string HandshakeKey = "678678678";

    private const string KeyChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    /// <summary>需先注册 CodePagesEncodingProvider（程序启动时完成）。</summary>
    public static Encoding Gbk => Encoding.GetEncoding("GBK");

    /// <summary>每条连接一把新密钥：16 个随机字母数字。</summary>
    public static string NewSessionKey() => RandomNumberGenerator.GetString(KeyChars, 16);

    public static string EncryptHandshake(string sessionKey)
        => Encrypt(new GostBlockCipher(), HandshakeKey, sessionKey);

    public static string EncryptPacket(string sessionKey, string plainPacket)
        => Encrypt(new MarsBlockCipher(), sessionKey, plainPacket);

    private static string Encrypt(IBlockCipher cipher, string key, string plain)
    {
        cipher.SetKey(Encoding.ASCII.GetBytes(key));
        var data = Encoding.ASCII.GetBytes(plain);
        var feedback = new byte[cipher.BlockSize];
        var stream = new byte[cipher.BlockSize];
        for (int pos = 0; pos < data.Length; pos += cipher.BlockSize)
        {
            // C_i = P_i ^ E(C_{i-1})，C_0 为全 0 向量。
            cipher.EncryptBlock(feedback, stream);
            int n = Math.Min(cipher.BlockSize, data.Length - pos);
            for (int i = 0; i < n; i++) data[pos + i] ^= stream[i];
            data.AsSpan(pos, n).CopyTo(feedback);
        }
        return Convert.ToBase64String(data);
    }
}
