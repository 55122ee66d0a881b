/*
 * Builds the plaintext account-control packets. Each packet starts with a 16-character encoded
 * default-message header carrying an Ident: 2001 login, 2002 register, 2003 change password, 2005
 * password recovery. A six-bit-encoded body follows the header. Login, change-password and
 * recovery bodies are single delimited strings, while registration appends two fixed-layout byte
 * records that WriteShortString fills.
 */
using System.Text;

namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>
/// 账号类控制报文：TDefaultMessage 头 + 可选正文。
/// </summary>
public static class AftPackets
{
    /// <summary>登录：2001 的 Recog 固定 20110322。</summary>
    public static string Login(string account, string password)
        => new AftDefaultMessage(20110322, 2001, 0, 0, 0).Encode()
         + AftSixBit.EncodeString(account + "/" + password);

    /// <summary>
    /// The two records are encoded independently and joined directly after the header with no
    /// separator between them.
    /// </summary>
    public static string Register(AftRegisterInfo i)
        => new AftDefaultMessage(0, 2002, 0, 0, 0).Encode()
         + BuildUserEntry(i) + BuildUserEntryAdd(i);

    /// <summary>改密：账号、原密码、新密码以 '\t' 分隔。</summary>
    public static string ChangePassword(string account, string oldPassword, string newPassword)
        => new AftDefaultMessage(0, 2003, 0, 0, 0).Encode()
         + AftSixBit.EncodeString(account + "\t" + oldPassword + "\t" + newPassword);

    /// <summary>找回密码。</summary>
    public static string GetBackPassword(string account, string quiz1, string answer1,
        string quiz2, string answer2, string birthDay)
        => new AftDefaultMessage(0, 2005, 0, 0, 0).Encode()
         + AftSixBit.EncodeString(account + "\t" + quiz1 + "\t" + answer1 + "\t"
                                  + quiz2 + "\t" + answer2 + "\t" + birthDay);

    // 以下两段按定长 161 字节与 109 字节填充，未写入部分保持 0。

    private static string BuildUserEntry(AftRegisterInfo i)
    {
        // 161 is the sum of each slot's length byte plus its maxLen: 11+11+21+20+15+21+21+41.
        var buf = new byte[161];
        var o = 0;
        o = WriteShortString(buf, o, i.Account,  10);
        o = WriteShortString(buf, o, i.Password, 10);
        o = WriteShortString(buf, o, i.UserName, 20);
        o = WriteShortString(buf, o, "", 19);
        o = WriteShortString(buf, o, "", 14);
        o = WriteShortString(buf, o, i.Quiz1,  20);
        o = WriteShortString(buf, o, i.Answer1, 20);
        _ = WriteShortString(buf, o, "",  40);
        return AftSixBit.Encode(buf);
    }

    private static string BuildUserEntryAdd(AftRegisterInfo i)
    {
        // 109 = 21+21+11+14+21+21, one length byte plus maxLen for each slot.
        var buf = new byte[109];
        var o = 0;
        o = WriteShortString(buf, o, i.Quiz2,  20);
        o = WriteShortString(buf, o, i.Answer2, 20);
        o = WriteShortString(buf, o, i.BirthDay, 10);
        o = WriteShortString(buf, o, "", 13);
        o = WriteShortString(buf, o, "", 20);
        _ = WriteShortString(buf, o, "", 20);
        return AftSixBit.Encode(buf);
    }

    /// <summary>按 GBK 字节数截断后写成长度前缀串，返回下一字段的偏移。</summary>
    private static int WriteShortString(byte[] buffer, int offset, string value, int maxLen)
    {
        // A null value is written as an empty slot, with a length byte of 0.
        var bytes = AftCrypto.Gbk.GetBytes(value ?? "");
        var len = 0;
        while (len < bytes.Length)
        {
            // A byte of 0x81 or more that has a successor counts as a two-byte GBK character, so
            // truncation never splits one; with maxLen 10 and six such characters (12 bytes), len
            // stops at 10.
            var step = bytes[len] >= 0x81 && len + 1 < bytes.Length ? 2 : 1;
            if (len + step > maxLen) break;
            len += step;
        }
        buffer[offset] = (byte)len;
        Array.Copy(bytes, 0, buffer, offset + 1, len);
        // The offset always advances by the full slot whatever was written, so short values leave
        // the rest of the slot zero.
        return offset + 1 + maxLen;
    }
}
