/*
 * Holds per-engine byte limits for the fields of a registration record, and turns a set of field
 * values into the framed ASCII request those limits describe. Built-in profiles live in the static
 * Profiles table. FromDisplayName and FromExeName first ask CategoryCatalog, then fall back to
 * that table and finally to Default. BuildRegisterPacket writes the fields into two zero-filled
 * buffers sized from the limits and adds a 12-byte header. It passes each of the three buffers
 * through Encode and joins the results between '#' plus a check digit and '!'. Because every field
 * has a fixed width, changing a limit moves every later offset in its buffer.
 */
using System.Text;
namespace ObbeLix.Client.Helpers;

/// <summary>
/// 引擎编码 Profile —— 不同引擎对同一注册协议使用不同的字段长度上限，
/// 必须按目标引擎的上限拼注册包。
///
/// 字段大小单位是字节，不是字符——中文按 GBK 编码后的字节计数。
/// </summary>
public class EngineProfile
{
    /// <summary>
    /// Encode XORs every input byte with this key and adds BASE_CHAR to every 6-bit output value,
    /// so each produced character lies between 59 and 122 and passes through the final ASCII
    /// conversion unchanged.
    /// </summary>
    private const byte XOR_KEY  = 235;
    private const byte BASE_CHAR = 59;

    public string Name { get; init; } = "";        // 引擎代码名，如 "Default" / "XingHe" / "LongTeng"
    public string DisplayName { get; init; } = ""; // 用户可见名：星河/轮回、龙腾、彩虹3、U2、彩虹、飘逸、星河、AFT3

    /// <summary>把内置/自定义显示名解释成引擎 Profile；未知名字回退到 Default。</summary>
    public static EngineProfile FromDisplayName(string displayName)
    {
        // A profile returned by CategoryCatalog wins; otherwise the normalized name is matched
        // case-insensitively against each built-in DisplayName.
        var profile = CategoryCatalog.Profile(displayName);
        if (profile != null) return profile;

        var normalized = CategoryCatalog.Normalize(displayName);
        foreach (var item in Profiles.Values)
            if (string.Equals(item.DisplayName, normalized, StringComparison.OrdinalIgnoreCase))
                return item;

        // The Profiles lookup is case-sensitive because the dictionary uses the default comparer;
        // any name still unmatched gets Default.
        var key = CategoryCatalog.EngineKey(normalized);
        return Profiles.TryGetValue(key, out var stored) ? stored : Default;
    }

    /// <summary>从引擎 exe 名猜 profile（如 "RM2018*.exe" → Rainbow3）。</summary>
    public static EngineProfile FromExeName(string exeName)
    {
        // Unrecognized exe names fall back to Default rather than null.
        var profile = CategoryCatalog.Profile(CategoryCatalog.NameForExe(exeName));
        if (profile != null) return profile;
        return Default;
    }

    /// <summary>把内部代码名转回显示名（兜底）。</summary>
    public static string ToDisplayName(string profileName) => CategoryCatalog.DisplayName(profileName);

    // ── 各字段长度上限（字节）─────────────────────────────────────────────
    public int AccountMax { get; init; } = 16;
    /// <summary>
    /// Every limit counts GBK bytes, and WriteDelphiString gives each field one length byte plus
    /// exactly this many bytes; among the built-ins, only LongTeng and U2 change any of these
    /// values from the Default set.
    /// </summary>
    public int PasswordMax { get; init; } = 10;
    public int UserNameMax { get; init; } = 20;
    public int SSNOMax { get; init; } = 14;
    public int PhoneMax { get; init; } = 14;
    public int QuizMax { get; init; } = 20;
    public int AnswerMax { get; init; } = 12;
    public int EmailMax { get; init; } = 40;
    public int Quiz2Max { get; init; } = 20;
    public int Answer2Max { get; init; } = 12;
    public int BirthDayMax { get; init; } = 10;
    public int MobilePhoneMax { get; init; } = 13;
    public int MemoMax { get; init; } = 20;
    public int Memo2Max { get; init; } = 20;

    // 默认大小（Default Profile）
    // UserEntry: 1+16+1+10+1+20+1+14+1+14+1+20+1+12+1+40 = 151
    public int UserEntrySize => 1 + AccountMax + 1 + PasswordMax + 1 + UserNameMax + 1 + SSNOMax + 1 + PhoneMax + 1 + QuizMax + 1 + AnswerMax + 1 + EmailMax;
    // UserEntryAdd: 1+20+1+12+1+10+1+13+1+20+1+20 = 101
    public int UserEntryAddSize => 1 + Quiz2Max + 1 + Answer2Max + 1 + BirthDayMax + 1 + MobilePhoneMax + 1 + MemoMax + 1 + Memo2Max;

    // ── 静态 Profile 池 ──
    public static readonly Dictionary<string, EngineProfile> Profiles = new()
    {
        ["Default"] = new EngineProfile
        {
            Name = "Default",   DisplayName = "星河/轮回",
            AccountMax = 16, PasswordMax = 10, UserNameMax = 20, SSNOMax = 14,
            PhoneMax = 14, QuizMax = 20, AnswerMax = 12, EmailMax = 40,
            Quiz2Max = 20, Answer2Max = 12, BirthDayMax = 10,
            MobilePhoneMax = 13, MemoMax = 20, Memo2Max = 20,
        },
        // ── 龙腾 ──
        ["LongTeng"] = new EngineProfile
        {
            Name = "LongTeng",  DisplayName = "龙腾",
            AccountMax = 10, PasswordMax = 10, UserNameMax = 20,
            SSNOMax = 19, PhoneMax = 14, QuizMax = 20, AnswerMax = 20,
            EmailMax = 40, Quiz2Max = 20, Answer2Max = 20, BirthDayMax = 10,
            MobilePhoneMax = 13, MemoMax = 20, Memo2Max = 20,
        },
        // ── 彩虹3 ──
        ["Rainbow3"] = new EngineProfile
        {
            Name = "Rainbow3",  DisplayName = "彩虹3",
            AccountMax = 16, PasswordMax = 10, UserNameMax = 20, SSNOMax = 14,
            PhoneMax = 14, QuizMax = 20, AnswerMax = 12, EmailMax = 40,
            Quiz2Max = 20, Answer2Max = 12, BirthDayMax = 10,
            MobilePhoneMax = 13, MemoMax = 20, Memo2Max = 20,
        },
        // ── U2 ──
        ["U2"] = new EngineProfile
        {
            Name = "U2",        DisplayName = "U2",
            AccountMax = 10, PasswordMax = 10, UserNameMax = 20, SSNOMax = 14,
            PhoneMax = 14, QuizMax = 20, AnswerMax = 12, EmailMax = 40,
            Quiz2Max = 20, Answer2Max = 12, BirthDayMax = 10,
            MobilePhoneMax = 13, MemoMax = 20, Memo2Max = 20,
        },
        // ── 彩虹 ──
        ["Rainbow"] = new EngineProfile
        {
            Name = "Rainbow",   DisplayName = "彩虹",
            AccountMax = 16, PasswordMax = 10, UserNameMax = 20, SSNOMax = 14,
            PhoneMax = 14, QuizMax = 20, AnswerMax = 12, EmailMax = 40,
            Quiz2Max = 20, Answer2Max = 12, BirthDayMax = 10,
            MobilePhoneMax = 13, MemoMax = 20, Memo2Max = 20,
        },
        // ── 飘逸 ──
        ["PiaoYi"] = new EngineProfile
        {
            Name = "PiaoYi",    DisplayName = "飘逸",
            AccountMax = 16, PasswordMax = 10, UserNameMax = 20, SSNOMax = 14,
            PhoneMax = 14, QuizMax = 20, AnswerMax = 12, EmailMax = 40,
            Quiz2Max = 20, Answer2Max = 12, BirthDayMax = 10,
            MobilePhoneMax = 13, MemoMax = 20, Memo2Max = 20,
        },
        // ── 星河 ──
        ["XingHe"] = new EngineProfile
        {
            Name = "XingHe",    DisplayName = "星河",
            AccountMax = 16, PasswordMax = 10, UserNameMax = 20, SSNOMax = 14,
            PhoneMax = 14, QuizMax = 20, AnswerMax = 12, EmailMax = 40,
            Quiz2Max = 20, Answer2Max = 12, BirthDayMax = 10,
            MobilePhoneMax = 13, MemoMax = 20, Memo2Max = 20,
        },
        // ── AFT3 ──
        ["AFT3"] = new EngineProfile
        {
            Name = "AFT3",      DisplayName = "AFT3",
            AccountMax = 16, PasswordMax = 10, UserNameMax = 20, SSNOMax = 14,
            PhoneMax = 14, QuizMax = 20, AnswerMax = 12, EmailMax = 40,
            Quiz2Max = 20, Answer2Max = 12, BirthDayMax = 10,
            MobilePhoneMax = 13, MemoMax = 20, Memo2Max = 20,
        },
    };

    /// <summary>取默认 Profile。</summary>
    public static EngineProfile Default => Profiles["Default"];
    /// <summary>
    /// Both shortcuts index Profiles on every read, so replacing an entry in the public dictionary
    /// changes what they return, and removing it makes them throw KeyNotFoundException.
    /// </summary>
    public static EngineProfile LongTeng => Profiles["LongTeng"];

    // ── 主入口 ──────────────────────────────────────────────────────────
    /// <summary>
    /// 拼一条完整 #...! 注册请求文本，返回其 ASCII 字节。
    /// Quiz2/Answer2 为第二组密保（默认留空）。
    /// </summary>
    public byte[] BuildRegisterPacket(
        string account, string password, string userName, string sSNO,
        string quiz1, string answer1,       // 第一组密保
        string quiz2, string answer2,       // 第二组密保（默认留空）
        string birthDay,
        string phone = "", string email = "",
        string mobilePhone = "", string memo = "", string memo2 = "")
    {
        var gbk = Encoding.GetEncoding("GBK");
        // Sized from this profile, e.g. LongTeng gives 8 length bytes plus
        // 10+10+20+19+14+20+20+40, which is 161 bytes; unused bytes stay zero.
        var body = new byte[UserEntrySize];
        int p = 0;
        // Fields are written in this fixed order, and p advances by 1 plus the field's limit each
        // time, so after the email field it equals UserEntrySize.
        p = WriteDelphiString(body, p, account, AccountMax, gbk);
        p = WriteDelphiString(body, p, password, PasswordMax, gbk);
        p = WriteDelphiString(body, p, userName, UserNameMax, gbk);
        p = WriteDelphiString(body, p, sSNO, SSNOMax, gbk);
        p = WriteDelphiString(body, p, phone, PhoneMax, gbk);
        p = WriteDelphiString(body, p, quiz1, QuizMax, gbk);
        p = WriteDelphiString(body, p, answer1, AnswerMax, gbk);
        p = WriteDelphiString(body, p, email, EmailMax, gbk);

        // Phone and email belong to the first buffer even though they are trailing optional
        // parameters, while the second quiz pair, birthday, mobile phone and both memos form this
        // one.
        var addUser = new byte[UserEntryAddSize];
        int q = 0;
        q = WriteDelphiString(addUser, q, quiz2, Quiz2Max, gbk);
        q = WriteDelphiString(addUser, q, answer2, Answer2Max, gbk);
        q = WriteDelphiString(addUser, q, birthDay, BirthDayMax, gbk);
        q = WriteDelphiString(addUser, q, mobilePhone, MobilePhoneMax, gbk);
        q = WriteDelphiString(addUser, q, memo, MemoMax, gbk);
        q = WriteDelphiString(addUser, q, memo2, Memo2Max, gbk);

        // 拼 ClientHead（12 字节）—— ClientHead.Ident word@4 = 2002
        var head = new byte[12];
        // Only bytes 4–5 are set, to 2002 in the machine's byte order through BitConverter; the
        // other ten header bytes stay zero.
        BitConverter.GetBytes((ushort)2002).CopyTo(head, 4);

        // checkByte (1..9) —— 由当前秒数算出
        var checkByte = (byte)((DateTime.Now.Second % 9) + 1);

        // 输出 ASCII：'#' + d0 + Encoded(head) + Encoded(body) + Encoded(addUser) + '!'
        var frame = $"#{checkByte}{Encode(head)}{Encode(body)}{Encode(addUser)}!";
        // The check digit is the current second mod 9 plus 1, so it is always one character from 1
        // to 9 (second 40 gives 5). With LongTeng limits the frame is 1+1+16+215+146+1, which is
        // 380 ASCII bytes.
        return Encoding.ASCII.GetBytes(frame);
    }

    /// <summary>Delphi 字符串字段写入 [len][bytes...][pad]，总长 len(1)+Max。</summary>
    private static int WriteDelphiString(byte[] buffer, int offset, string value, int maxLen, Encoding gbk)
    {
        // A null value is written as an empty field: length byte 0 followed only by padding.
        var bytes = gbk.GetBytes(value ?? "");
        // Values longer than the limit keep only their first maxLen bytes, e.g. a 20-byte account
        // with AccountMax 16 keeps 16.
        int copyLen = Math.Min(bytes.Length, maxLen);
        buffer[offset] = (byte)copyLen;
        offset++;
        // The return value ignores the real length, so each field always takes 1 + maxLen bytes:
        // "abc" with a limit of 16 writes 3, the three bytes and 13 zeros, and returns offset +
        // 17.
        Array.Copy(bytes, 0, buffer, offset, copyLen);
        // 剩余字节保持 0（padding）
        return offset + maxLen;
    }

    /// <summary>
    /// 每字节先与 XOR_KEY 异或，每 3 字节输入产出 4 个字符（字符值加 BASE_CHAR 偏移）。
    /// </summary>
    private static string Encode(byte[] data)
    {
        // Null or empty input gives an empty string.
        if (data == null || data.Length == 0) return "";
        int count = data.Length;
        // Every three input bytes become four characters, and a partial group adds at most three,
        // so count*4/3+4 always has room; the 12-byte header becomes exactly 16 characters.
        var outBuf = new char[count * 4 / 3 + 4];
        byte outByte = 0;
        int k = 0;        // step
        int inIdx = 0;    // i (1-based logical, 0-based physical)
        int outIdx = 0;   // count

        while (inIdx < count)
        {
            byte src = (byte)(data[inIdx] ^ XOR_KEY);
            inIdx++;
            byte d1, d2, d3;

            // k is the position within a group of three: positions 0 and 1 each emit one character
            // and park two bits in outByte, and position 2 emits two characters.
            if (k < 2)
            {
                d1 = (byte)(src >> 2);
                d2 = d1;            // to.remember
                d1 &= 0b00111100;
                src &= 0b00000011;
                // The emitted value carries bits 7–4 of the XORed byte in its bits 5–2 and keeps
                // bits 1–0 in place; bits 3–2 are the ones shifted into outByte.
                d1 |= src;
                d1 += BASE_CHAR;
                outBuf[outIdx++] = (char)d1;
                outByte = (byte)((d2 & 0b00000011) | (outByte << 2));
            }
            else
            {
                // The third byte's low six bits form one character, and its top two bits go to
                // bits 5–4 of the next character, joined with the four bits parked from the first
                // two bytes.
                d1 = (byte)(src & 0b00111111);
                d1 += BASE_CHAR;
                outBuf[outIdx++] = (char)d1;
                src >>= 2;
                src &= 0b00110000;
                src |= outByte;
                src += BASE_CHAR;
                outBuf[outIdx++] = (char)src;
                // Cleared so that the next group starts with no parked bits.
                outByte = 0;
            }
            k++;
            k %= 3;
        }

        // 残留 < 6 bit 数据尾巴 → DCode(outbyte)
        if (k != 0)   // step <> 0
            outBuf[outIdx++] = (char)(outByte + BASE_CHAR);

        // When the input ends mid-group, the parked bits are emitted as one more character, so 161
        // bytes (53 groups plus 2) give 212+2+1 = 215 characters.
        return new string(outBuf, 0, outIdx);
    }
}
