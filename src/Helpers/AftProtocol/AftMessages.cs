/*
 * AftDefaultMessage packs a 12-byte header of a signed 32-bit Recog and four unsigned 16-bit
 * fields, all little-endian, and turns it into a 16-character string with AftSixBit and back.
 * Decode yields the all-zero default when the decoded bytes are fewer than 12. AftRegisterInfo
 * carries account and password fields and the maximum lengths for a fixed-size entry.
 */
using System;
using System.Buffers.Binary;

namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>A.F.T TDefaultMessage: 12 bytes Recog(int32) Ident(u16) Param(u16) Tag(u16) Series(u16)</summary>
public readonly struct AftDefaultMessage
{
    public AftDefaultMessage(int recog, ushort ident, ushort param = 0, ushort tag = 0, ushort series = 0)
    {
        Recog = recog; Ident = ident; Param = param; Tag = tag; Series = series;
    }

    public int Recog { get; }
    public ushort Ident { get; }
    public ushort Param { get; }
    public ushort Tag { get; }
    public ushort Series { get; }

    /// <summary>
    /// Layout: Recog at offset 0, Ident at 4, Param at 6, Tag at 8 and Series at 10.
    /// </summary>
    public byte[] ToBytes()
    {
        byte[] buf = new byte[12];
        BinaryPrimitives.WriteInt32LittleEndian(buf, Recog);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(4), Ident);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(6), Param);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(8), Tag);
        BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(10), Series);
        return buf;
    }

    /// <summary>
    /// Reads the same offsets that ToBytes writes. It needs at least 12 bytes, since
    /// BinaryPrimitives throws on a shorter span, and it ignores any bytes after the twelfth.
    /// </summary>
    public static AftDefaultMessage FromBytes(ReadOnlySpan<byte> b) => new(
        BinaryPrimitives.ReadInt32LittleEndian(b),
        BinaryPrimitives.ReadUInt16LittleEndian(b[4..]),
        BinaryPrimitives.ReadUInt16LittleEndian(b[6..]),
        BinaryPrimitives.ReadUInt16LittleEndian(b[8..]),
        BinaryPrimitives.ReadUInt16LittleEndian(b[10..]));

    /// <summary>12 bytes -> 16 character A.F.T 6bit string</summary>
    public string Encode() => AftSixBit.Encode(ToBytes());

    /// <summary>16 character string -> AftDefaultMessage (default when too short)</summary>
    public static AftDefaultMessage Decode(string encoded16)
    {
        byte[] raw = AftSixBit.Decode(encoded16);
        // Checking the length first keeps FromBytes from throwing on short or damaged input. Such
        // input gives a message with every field zero.
        return raw.Length >= 12 ? FromBytes(raw) : default;
    }
}

/// <summary>A.F.T register / change password info.</summary>
/// <remarks>
/// Each field is a fixed length of Max+1 bytes (null termination).
/// </remarks>
public sealed record AftRegisterInfo(
    string Account, string Password, string UserName,
    string Quiz1, string Answer1, string BirthDay, string Quiz2 = "123", string Answer2 = "123")
{
    /// <summary>
    /// The maximum character counts per field. Each field takes Max+1 bytes, so Account takes 11.
    /// </summary>
    public const int AccountMax = 10;
    public const int PasswordMax = 10;
    public const int UserNameMax = 20;
    public const int SsNoMax = 19;
    public const int PhoneMax = 14;
    public const int QuizMax = 20;
    public const int AnswerMax = 20;
    public const int EmailMax = 40;
    public const int Quiz2Max = 20;
    public const int Answer2Max = 20;
    public const int BirthDayMax = 10;
    public const int MobilePhoneMax = 13;
    public const int MemoMax = 20;
    public const int Memo2Max = 20;
    public const int UserEntrySize = 161;
    public const int UserEntryAddSize = 109;
}
