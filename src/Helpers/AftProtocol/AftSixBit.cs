using System.Text;

namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>
/// A.F.T 6bit 文本编码：每 3 字节编成 4 个字符（12 字节 → 16 字符），字符落在 59..122，
/// 不会出现成帧用的 '#'、'!' 和 '+'。与 GamePacketHelper 的 LoginGate 编解码是同一套。
/// </summary>
public static class AftSixBit
{
    public static string Encode(byte[] data) => GamePacketHelper.Encode(data);

    /// <summary>短输入或残缺输入只解出能解的字节（可能为空），从不抛出。</summary>
    public static byte[] Decode(string encoded) => GamePacketHelper.DecodeBuf(Encoding.ASCII.GetBytes(encoded ?? ""));

    /// <summary>正文：GBK 字节再编码。</summary>
    public static string EncodeString(string text) => Encode(AftCrypto.Gbk.GetBytes(text ?? ""));

    public static string DecodeString(string encoded) => AftCrypto.Gbk.GetString(Decode(encoded));
}
