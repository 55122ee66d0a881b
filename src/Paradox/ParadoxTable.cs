using System.IO;
using System.Text;

namespace ObbeLix.Client.Paradox;

/// <summary>Paradox 字段类型（只列服务端数据表会用到的）。</summary>
public enum ParadoxFieldType : byte
{
    Alpha = 0x01,
    Date = 0x02,
    Short = 0x03,
    Long = 0x04,
    Currency = 0x05,
    Number = 0x06,
    Logical = 0x09,
    Memo = 0x0C,
    FmtMemo = 0x0E,
    AutoInc = 0x16,
    Bytes = 0x18,
}

public sealed record ParadoxField(string Name, ParadoxFieldType Type, int Size);

/// <summary>
/// 只读解析 Paradox 数据表（*.DB）：文件头 → 字段描述 → 数据块链。
/// 不依赖 BDE / DBC2000，供 AFT3 把旧 DBC 数据表（Monster.DB / StdItems.DB 等）转换为 A3DB.db。
/// 文本按 GBK 解码（服务端数据表用的是 GBK，即便表头声明了别的代码页）。
/// </summary>
public sealed class ParadoxTable
{
    public string TableName { get; private init; } = "";
    public List<ParadoxField> Fields { get; } = new();
    /// <summary>每行按 Fields 顺序给值；空值为 null。</summary>
    public List<object?[]> Rows { get; } = new();

    public int FieldIndex(string name) =>
        Fields.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    public static ParadoxTable Read(string path)
    {
        byte[] d;
        // 引擎运行时表文件可能被占用，按共享方式读取
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            d = new byte[fs.Length];
            fs.ReadExactly(d);
        }
        if (d.Length < 0x58) throw new InvalidDataException("不是 Paradox 数据表：" + Path.GetFileName(path));

        int recordSize = U16(d, 0x00), headerSize = U16(d, 0x02);
        byte fileType = d[0x04], blockKb = d[0x05], version = d[0x39];
        int firstBlock = U16(d, 0x0E), numFields = U16(d, 0x21);
        // 只接受数据表（0 = 有主键，2 = 无主键），索引文件 .PX/.Xnn 不在此列
        if ((fileType != 0 && fileType != 2) || blockKb < 1 || blockKb > 32 || version < 3 || version > 15
            || recordSize == 0 || headerSize == 0 || numFields == 0)
            throw new InvalidDataException("不是 Paradox 数据表：" + Path.GetFileName(path));
        uint crypt = (uint)I32(d, 0x25);
        if (crypt == 0xFF00FF00 && version >= 5) crypt = (uint)I32(d, 0x5C);
        if (crypt != 0) throw new InvalidDataException("数据表已加密：" + Path.GetFileName(path));

        // 4.0 起数据表头多出 0x20 字节的扩展区，字段描述随后开始
        int pos = version >= 5 ? 0x78 : 0x58;
        var types = new (byte type, int size)[numFields];
        for (int i = 0; i < numFields; i++, pos += 2) types[i] = (d[pos], d[pos + 1]);
        pos += 4 + 4 * numFields;   // tableNamePtr + 字段名指针数组
        int nameLen = version == 12 ? 261 : 79;
        var table = new ParadoxTable { TableName = CString(d, pos, nameLen, Encoding.ASCII) };
        pos += nameLen;
        var gbk = Gbk();
        for (int i = 0; i < numFields; i++)
        {
            int end = Array.IndexOf(d, (byte)0, pos);
            if (end < 0) throw new InvalidDataException("字段名不完整：" + Path.GetFileName(path));
            table.Fields.Add(new ParadoxField(gbk.GetString(d, pos, end - pos), (ParadoxFieldType)types[i].type, types[i].size));
            pos = end + 1;
        }

        // 数据块：编号从 1 开始，块头 6 字节（下一块、上一块、最后一条记录的偏移，负数 = 空块）
        int blockSize = blockKb * 0x400;
        var seen = new HashSet<int>();   // 块链成环时停止
        for (int block = firstBlock; block > 0 && seen.Add(block);)
        {
            long off = headerSize + (long)(block - 1) * blockSize;
            if (off + 6 > d.Length) break;
            int next = U16(d, (int)off);
            int lastOffset = (short)U16(d, (int)off + 4);
            int count = lastOffset < 0 ? 0 : lastOffset / recordSize + 1;
            for (int r = 0; r < count; r++)
            {
                int rec = (int)off + 6 + r * recordSize;
                if (rec + recordSize > d.Length) break;
                var row = new object?[numFields];
                for (int f = 0, fo = rec; f < numFields; fo += table.Fields[f].Size, f++)
                    row[f] = Value(d, fo, table.Fields[f], gbk);
                table.Rows.Add(row);
            }
            block = next;
        }
        return table;
    }

    private static object? Value(byte[] d, int o, ParadoxField f, Encoding gbk)
    {
        bool empty = true;
        for (int i = 0; i < f.Size; i++) if (d[o + i] != 0) { empty = false; break; }
        switch (f.Type)
        {
            case ParadoxFieldType.Alpha:
                return CString(d, o, f.Size, gbk);
            case ParadoxFieldType.Memo:
            case ParadoxFieldType.FmtMemo:
                // 备注字段前 Size-10 字节是正文开头，后 10 字节指向 .MB 文件
                return CString(d, o, Math.Max(0, f.Size - 10), gbk);
            case ParadoxFieldType.Bytes:
                return d.AsSpan(o, f.Size).ToArray();
        }
        if (empty) return null;
        switch (f.Type)
        {
            // 整数：大端序、符号位取反
            case ParadoxFieldType.Short:
                return (short)(U16BE(d, o) ^ 0x8000);
            case ParadoxFieldType.Long:
            case ParadoxFieldType.AutoInc:
                return (int)(U32BE(d, o) ^ 0x80000000);
            case ParadoxFieldType.Date:
                return new DateTime(1, 1, 1).AddDays((int)(U32BE(d, o) ^ 0x80000000) - 1);
            case ParadoxFieldType.Logical:
                return d[o] != 0x80;
            case ParadoxFieldType.Number:
            case ParadoxFieldType.Currency:
            {
                // 浮点：大端序；正数只翻符号位，负数全部按位取反
                var b = d.AsSpan(o, 8).ToArray();
                if ((b[0] & 0x80) != 0) b[0] ^= 0x80;
                else for (int i = 0; i < 8; i++) b[i] = (byte)~b[i];
                Array.Reverse(b);
                return BitConverter.ToDouble(b, 0);
            }
            default:
                return null;
        }
    }

    private static string CString(byte[] d, int o, int len, Encoding enc)
    {
        int end = Array.IndexOf(d, (byte)0, o, len);
        return enc.GetString(d, o, (end < 0 ? o + len : end) - o);
    }

    private static Encoding Gbk()
    {
        try { return Encoding.GetEncoding("GBK"); }
        catch { return Encoding.Latin1; }
    }

    private static int U16(byte[] d, int o) => d[o] | d[o + 1] << 8;
    private static int I32(byte[] d, int o) => d[o] | d[o + 1] << 8 | d[o + 2] << 16 | d[o + 3] << 24;
    private static uint U16BE(byte[] d, int o) => (uint)(d[o] << 8 | d[o + 1]);
    private static uint U32BE(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);
}
