/*
 * Exercises version-folder tooling on folders made by MakeVersion. It covers VersionValidator's
 * checks and engine identification, ParadoxTable reading, and AdminFileGenerator detection. It
 * also runs VersionStandardizer, which replaces components from a zip served by a local
 * HttpListener and converts Paradox tables into an A3DB SQLite database. WriteParadox and Encode
 * build small Paradox .DB files byte by byte with two records per 1 KB block, so the reader and
 * the converter see a multi-block table. Encode writes values big-endian with the sign bit
 * flipped, which the reader must turn back into the original values.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Paradox;

namespace ObbeLix.Client.Tests;

/// <summary>Version checks, standardising, the A3DB conversion, the admin file and Pack, on made-up version folders.</summary>
public class VersionToolsTests
{
    /// <summary>
    /// Registers code-page encodings so that the Gbk property below can resolve GBK.
    /// </summary>
    public VersionToolsTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// GBK encodes the Alpha fields, field names, AdminList.txt and Command.ini written by these
    /// tests.
    /// </summary>
    private static Encoding Gbk => Encoding.GetEncoding("GBK");
    private static string P(string root, string rel) => Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar));

    /// <summary>
    /// Writes six executables containing "old" (engine, three gates, DBServer and GameCenter), a
    /// setup file, a loopback !serverinfo.txt and the admin file, which together form a version
    /// that passes validation.
    /// </summary>
    private static void MakeVersion(TestDir d, string server)
    {
        foreach (var exe in new[] { @"Mir200\A.F.T.Engine.exe", @"LoginGate\LoginGate.exe", @"SelGate\SelGate.exe", @"RunGate\RunGate.exe", @"DBServer\DBServer.exe", "GameCenter.exe" })
            d.File(server + @"\" + exe, "old");
        d.File(server + @"\Mir200\!Setup.txt", "[Server]\r\n");
        d.File(server + @"\DBServer\!serverinfo.txt", "127.0.0.1 127.0.0.1 7100\r\n");
        d.File(server + @"\后台管理.txt", "管理员：*GM 命令：@制造");
    }

    [Fact]
    public void ValidatePassesOnCompleteVersionAndNamesMissingGates()
    {
        using var d = new TestDir();
        MakeVersion(d, "srv");
        // Validate is given the temp root and reports the srv folder it found; LaunchExe comes
        // back as srv\GameCenter.exe, relative to the folder passed in.
        var r = VersionValidator.Validate(d.Path);
        Assert.Equal(P(d.Path, "srv"), r.DetectedPath);
        Assert.True(r.Passed, r.Summary);
        Assert.Equal("A.F.T.Engine.exe", r.EngineName);
        Assert.Equal(P("srv", "GameCenter.exe"), r.LaunchExe);
        Assert.Null(r.PatchDir);

        // Removing two gates and putting a non-loopback first address in !serverinfo.txt makes the
        // gate and IP checks fail, while engine, setup and admin file still pass.
        File.Delete(P(d.Path, @"srv\SelGate\SelGate.exe"));
        File.Delete(P(d.Path, @"srv\RunGate\RunGate.exe"));
        d.File(@"srv\DBServer\!serverinfo.txt", "203.0.113.9 127.0.0.1 7100\r\n");
        r = VersionValidator.Validate(d.Path);
        Assert.False(r.Passed);
        Assert.False(r.HasGates);
        Assert.False(r.IpCorrect);
        // The summary joins the missing gate names with 、.
        Assert.Contains("SelGate、RunGate", r.Summary);
        Assert.True(r.HasEngine && r.HasSetup && r.HasAdminFile);
    }

    [Fact]
    public void IdentifyEngineNamesKnownEngineElseBlank()
    {
        // The catalog maps the exe name A.F.T.Engine to AFT3, while the other folder holds only an
        // exe the catalog does not list.
        CategoryCatalog.Load("""{ "engines": [ { "name": "AFT3", "engine_key": "AFT3", "pack_key": "aft3", "exe_names": [ "A.F.T.Engine" ] } ], "styles": [] }""");
        using var d = new TestDir();
        MakeVersion(d, "srv");
        d.File(@"other\Mir200\Unknown.exe");
        Assert.Equal("AFT3", VersionValidator.IdentifyEngine(P(d.Path, "srv")));
        // 「其他」也是下拉框里的一项：认不出时必须给 ""，否则向导会把「其他」当成识别结果锁定。
        Assert.Equal("", VersionValidator.IdentifyEngine(P(d.Path, "other")));
    }

    [Fact]
    public void ParadoxReaderGivesFieldsTypesAndValuesBack()
    {
        using var d = new TestDir();
        var path = P(d.Path, "Monster.DB");
        WriteParadox(path, new[] { ("Name", ParadoxFieldType.Alpha, 14), ("Lvl", ParadoxFieldType.Short, 2), ("Exp", ParadoxFieldType.Long, 4), ("Rate", ParadoxFieldType.Number, 8), ("Boss", ParadoxFieldType.Logical, 1) },
            new[] { new object?[] { "鸡", (short)1, 10, 0.5, false }, new object?[] { "Boss", (short)-3, -70000, -2.25, true }, new object?[] { "", null, null, null, null } });
        // Fields come back in header order with their types, and null inputs read back as "" for
        // Alpha and null for the other columns.
        var t = ParadoxTable.Read(path);
        Assert.Equal(new[] { "Name", "Lvl", "Exp", "Rate", "Boss" }, t.Fields.Select(f => f.Name));
        Assert.Equal(new[] { ParadoxFieldType.Alpha, ParadoxFieldType.Short, ParadoxFieldType.Long, ParadoxFieldType.Number, ParadoxFieldType.Logical }, t.Fields.Select(f => f.Type));
        Assert.Equal(3, t.Rows.Count);
        Assert.Equal(new object?[] { "鸡", (short)1, 10, 0.5, false }, t.Rows[0]);
        Assert.Equal(new object?[] { "Boss", (short)-3, -70000, -2.25, true }, t.Rows[1]);
        Assert.Equal(new object?[] { "", null, null, null, null }, t.Rows[2]);
        // A 96-byte file of zeros is not a table, so Read throws InvalidDataException.
        File.WriteAllBytes(path, new byte[0x60]);
        Assert.Throws<InvalidDataException>(() => ParadoxTable.Read(path));
    }

    [Fact]
    public async Task StandardizeAft3ReplacesComponentsKeepsBackupsAndConvertsTables()
    {
        using var d = new TestDir();
        MakeVersion(d, "srv");
        var root = P(d.Path, "srv");
        // The old GameLoad.DB must be replaced by the zip's copy and kept as GameLoad.DB.ggmbak.
        d.File(@"srv\DB\GameLoad.DB", "old db");
        // Monster has an Unused column that the template lacks, and the template has HP, which the
        // source lacks.
        WriteParadox(P(root, @"DB\Monster.DB"), new[] { ("Name", ParadoxFieldType.Alpha, 14), ("Lvl", ParadoxFieldType.Short, 2), ("Unused", ParadoxFieldType.Long, 4) },
            new[] { new object?[] { "鸡", (short)1, 5 }, new object?[] { "鹿", (short)2, 6 } });
        WriteParadox(P(root, @"DB\StdItems.DB"), new[] { ("Idx", ParadoxFieldType.Long, 4), ("Name", ParadoxFieldType.Alpha, 14) },
            new[] { new object?[] { 0, "木剑" }, new object?[] { 1, "铁剑" }, new object?[] { 2, "布衣" } });

        // 组件包：新的引擎与网关 exe、同代 GameLoad.DB 与 A3DB 结构模板
        var template = P(d.Path, "A3DB_template.db");
        // Pooling=False makes Dispose close the file, so the template can be added to the zip
        // straight after.
        using (var c = new SqliteConnection($"Data Source={template};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // HP is NOT NULL and has no source column, so the conversion must fill it (0, as
            // checked below); Magic has no source table and stays empty.
            cmd.CommandText = "CREATE TABLE Monster (Name TEXT NOT NULL, Lvl INTEGER, HP INTEGER NOT NULL); CREATE TABLE StdItems (Idx INTEGER, Name TEXT); CREATE TABLE Magic (Name TEXT);";
            cmd.ExecuteNonQuery();
        }
        var zip = P(d.Path, "aft3.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var e in new[] { "Mir200/A.F.T.Engine.exe", "LoginGate/LoginGate.exe" })
                using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write("new");
            using (var w = new StreamWriter(z.CreateEntry("DB/GameLoad.DB").Open())) w.Write("new db");
            z.CreateEntryFromFile(template, "DB/A3DB_template.db");
        }

        // Finds a free port for the HttpListener the same way as the other tests.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Serves the zip once with an explicit length; the test awaits this task after
        // standardizing.
        var serve = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            var bytes = File.ReadAllBytes(zip);
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        });

        var log = new List<string>();
        // zipUrlOverride points the component download at the local listener.
        var res = await VersionStandardizer.StandardizeAsync(d.Path, "AFT3", log.Add, zipUrlOverride: $"http://127.0.0.1:{port}/aft3.zip");
        Assert.True(res.Ok, res.Message + "\n" + string.Join("\n", log));
        Assert.True(res.DbConverted);
        await serve;

        Assert.Equal("new", File.ReadAllText(P(root, @"Mir200\A.F.T.Engine.exe")));
        Assert.Equal("new", File.ReadAllText(P(root, @"LoginGate\LoginGate.exe")));
        Assert.Equal("new db", File.ReadAllText(P(root, @"DB\GameLoad.DB")));
        // Each replaced file keeps its old content under a .ggmbak suffix.
        Assert.Equal("old db", File.ReadAllText(P(root, @"DB\GameLoad.DB.ggmbak")));
        // Rows per A3DB table: 2 and 3 copied rows, and 0 for Magic, which had no source table.
        var counts = A3DbImporter.Counts(root);
        Assert.Equal(2, counts["Monster"]);
        Assert.Equal(3, counts["StdItems"]);
        Assert.Equal(0, counts["Magic"]);
        using (var c = new SqliteConnection($"Data Source={P(root, @"DB\A3DB.db")};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // Ordering by Lvl makes 鸡 at level 1 the first row, and its HP shows 0, the value
            // given to the NOT NULL column without a source.
            cmd.CommandText = "SELECT Name || ':' || Lvl || ':' || HP FROM Monster ORDER BY Lvl";
            using var rd = cmd.ExecuteReader();
            Assert.True(rd.Read());
            Assert.Equal("鸡:1:0", rd.GetString(0));
        }

        // 再跑一次：库已有数据，不再转换，原 A3DB.db 不动
        res = await VersionStandardizer.StandardizeAsync(d.Path, "AFT3", null, skipDownload: true);
        // skipDownload lets this run work without the listener, whose one request has already been
        // served.
        Assert.True(res.Ok);
        Assert.False(res.DbConverted);
    }

    [Fact]
    public void AdminDetectFindsFileAccountsAndCommands()
    {
        using var d = new TestDir();
        MakeVersion(d, "srv");
        File.Delete(P(d.Path, @"srv\后台管理.txt"));
        // With 后台管理.txt deleted no admin file is found, and the differently named GM命令.txt written
        // next is found instead.
        Assert.Null(AdminFileGenerator.FindExistingAdminFile(d.Path));
        var admin = P(d.Path, @"srv\GM命令.txt");
        File.WriteAllText(admin, "后台说明：GM 账号 *GM一号", Encoding.UTF8);
        // A ';' comment line, an account with a leading '*' and a tab-separated line; the expected
        // accounts are GM一号 and GM二号 without those prefixes.
        File.WriteAllText(d.File(@"srv\Mir200\Envir\AdminList.txt"), ";注释\r\n*GM一号\r\n10\tGM二号\r\n", Gbk);
        // MakeItem has a value and Mob is blank; detection pairs them with the labels 制造物品 and 刷怪,
        // giving "@制造" and "(未配置)".
        File.WriteAllText(P(d.Path, @"srv\Mir200\Command.ini"), "[Command]\r\nMakeItem=制造\r\nMob=\r\n", Gbk);

        Assert.Equal(admin, AdminFileGenerator.FindExistingAdminFile(d.Path));
        var info = AdminFileGenerator.Detect(d.Path);
        Assert.Contains(P("srv", "GM命令.txt"), info.AdminFiles);
        Assert.Equal(new[] { "GM一号", "GM二号" }, info.AdminAccounts);
        Assert.Contains(("制造物品", "@制造"), info.Commands);
        Assert.Contains(("刷怪", "(未配置)"), info.Commands);
        // Template is the admin file's text exactly as written.
        Assert.Equal("后台说明：GM 账号 *GM一号", info.Template);
    }

    /// <summary>写一个最小的 Paradox 数据表（5.0 格式、1 KB 数据块、每块 2 行，测试块链）。</summary>
    private static void WriteParadox(string path, (string Name, ParadoxFieldType Type, int Size)[] fields, object?[][] rows)
    {
        // rec is the record length, the sum of the field sizes, e.g. 14+2+4+8+1 = 29 in the reader
        // test.
        int rec = fields.Sum(f => f.Size), headerSize = 0x800, blockSize = 0x400, perBlock = 2;
        // The ceiling of rows / 2 with at least one block: 3 rows give 2 blocks and 0 rows give 1
        // empty block.
        int blocks = Math.Max(1, (rows.Length + perBlock - 1) / perBlock);
        var d = new byte[headerSize + blocks * blockSize];
        // Writes a little-endian 16-bit value into the header or a block.
        void U16(int o, int v) { d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); }
        // The header begins with the record length and the header size; bytes 4 and 5 get fixed
        // values.
        U16(0x00, rec); U16(0x02, headerSize); d[0x04] = 2; d[0x05] = 1;
        // The row count goes in as 4 little-endian bytes at 0x06 on a little-endian machine.
        BitConverter.GetBytes(rows.Length).CopyTo(d, 0x06);
        // Block counts go to 0x0C and 0x10, 1 to 0x0E, the field count to 0x21, and a fixed byte
        // to 0x39.
        U16(0x0C, blocks); U16(0x0E, 1); U16(0x10, blocks); U16(0x21, fields.Length); d[0x39] = 0x0B;
        int pos = 0x78;
        // Field descriptors start at 0x78, one type byte and one size byte per field.
        foreach (var f in fields) { d[pos++] = (byte)f.Type; d[pos++] = (byte)f.Size; }
        // Skips 4 bytes plus 4 per field, left zero, before the table name.
        pos += 4 + 4 * fields.Length;
        // The table name is the file name without extension in ASCII, e.g. Monster, with 79 bytes
        // reserved for it.
        Encoding.ASCII.GetBytes(Path.GetFileNameWithoutExtension(path)).CopyTo(d, pos);
        pos += 79;
        // Field names follow in GBK, each ended by a zero byte that the zero-filled array already
        // holds.
        foreach (var f in fields) { var n = Gbk.GetBytes(f.Name); n.CopyTo(d, pos); pos += n.Length + 1; }
        for (int b = 0; b < blocks; b++)
        {
            // n is the record count of block b, min(2, rows left): 3 rows give 2 and then 1.
            int off = headerSize + b * blockSize, n = Math.Min(perBlock, rows.Length - b * perBlock);
            // The block header holds the next block number (blocks count from 1, so b + 2) or 0 on
            // the last block, followed by b, the previous block's number or 0 for the first.
            U16(off, b + 1 < blocks ? b + 2 : 0); U16(off + 2, b);
            // This is the offset of the block's last record, (n-1)*rec, e.g. 29 for two 29-byte
            // records; an empty block gets -rec as 16 bits, 0xFFE3 for rec 29.
            U16(off + 4, n > 0 ? (n - 1) * rec : 0xFFFF & -rec);
            for (int r = 0; r < n; r++)
            {
                // Records start 6 bytes into the block, right after its header, and each field is
                // written at the running offset o.
                int o = off + 6 + r * rec;
                for (int i = 0; i < fields.Length; o += fields[i].Size, i++)
                    Encode(d, o, fields[i].Type, fields[i].Size, rows[b * perBlock + r][i]);
            }
        }
        File.WriteAllBytes(path, d);
    }

    private static void Encode(byte[] d, int o, ParadoxFieldType type, int size, object? v)
    {
        // Null leaves the zeroed bytes in place, which the reader returns as "" for Alpha and null
        // otherwise.
        if (v == null) return;
        // Reverse makes the bytes big-endian on a little-endian machine. Short and Long flip the
        // sign bit, e.g. (short)1 becomes 80 01, (short)-3 becomes 7F FD and 10 becomes 80 00 00
        // 0A. Logical is 0x80 for false and 0x81 for true.
        byte[] b = type switch
        {
            ParadoxFieldType.Alpha => Gbk.GetBytes((string)v),
            ParadoxFieldType.Short => BitConverter.GetBytes((ushort)((short)v ^ 0x8000)).Reverse().ToArray(),
            ParadoxFieldType.Long => BitConverter.GetBytes((uint)(int)v ^ 0x80000000).Reverse().ToArray(),
            ParadoxFieldType.Logical => new[] { (byte)((bool)v ? 0x81 : 0x80) },
            _ => BitConverter.GetBytes((double)v).Reverse().ToArray(),
        };
        // Non-negative doubles get the top bit set and negative ones have every byte inverted: 0.5
        // becomes BF E0 00 ..., and -2.25 (C0 02 00 ...) becomes 3F FD FF ....
        if (type == ParadoxFieldType.Number)
        {
            if ((double)v >= 0) b[0] ^= 0x80;
            else for (int i = 0; i < 8; i++) b[i] = (byte)~b[i];
        }
        // An Alpha string shorter than its field leaves the rest of the field zero.
        b.CopyTo(d, o);
    }
}
