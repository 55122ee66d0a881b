using System.Text;
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Tests;

/// <summary>Database kind detection, A3DB seeding and the direct DBName fix on made-up version folders.</summary>
public class DbcHelperTests
{
    public DbcHelperTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static string P(string root, string rel) => Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar));
    /// <summary>
    /// Files are told apart by these first 16 bytes, the SQLite file header, and not by name.
    /// </summary>
    private const string Sqlite = "SQLite format 3\0";

    [Fact]
    public void DbKindFollowsTheFilesContentNotOnlyTheirNames()
    {
        using var d = new TestDir();
        var a3 = d.File(@"sq\DB\A3DB.db", Sqlite);
        var sq = P(d.Path, "sq");
        Assert.Equal(DbcHelper.DbKind.Sqlite, DbcHelper.DetectDbKind(sq));
        Assert.Equal(a3, DbcHelper.FindA3Db(sq));
        Assert.Equal(P(sq, "DB"), DbcHelper.FindDataDir(sq));
        Assert.False(DbcHelper.NeedsDbcInstall(sq));

        foreach (var t in new[] { "Monster", "StdItems", "Magic" }) d.File($@"px\DB\{t}.DB", "x");
        var px = P(d.Path, "px");
        Assert.Equal(DbcHelper.DbKind.Paradox, DbcHelper.DetectDbKind(px));
        Assert.True(DbcHelper.NeedsHeroDbConfig(px));
        Assert.True(DbcHelper.HasDbcFiles(px));
        // All three tables must be present, and removing one means the DBC files are no longer
        // found.
        File.Delete(P(px, @"DB\Magic.DB"));
        Assert.False(DbcHelper.HasDbcFiles(px));

        d.File(@"aft\DBServer\Hum.DB", "\0A.FT db");
        Assert.Equal(DbcHelper.DbKind.Aft, DbcHelper.DetectDbKind(P(d.Path, "aft")));

        // 名字对但不是 SQLite 的 A3DB.db 不算库；U2 版本（DBopt.ini）用 MySQL，一律不走 DBC
        d.File(@"fake\Data\A3DB.db", "not a database");
        Assert.Null(DbcHelper.FindA3Db(P(d.Path, "fake")));
        Assert.Equal(DbcHelper.DbKind.None, DbcHelper.DetectDbKind(P(d.Path, "fake")));
        d.File(@"sq\DBServer\DBopt.ini", "[MySQL]\r\nPort=3306\r\n");
        // The same folder that was Sqlite above turns into None once DBopt.ini is added, so this
        // step has to come after those checks.
        Assert.Equal(DbcHelper.DbKind.None, DbcHelper.DetectDbKind(sq));
    }

    [Fact]
    public void A3DbIsSeededFromTemplateOnceAndNeverOverwritten()
    {
        using var d = new TestDir();
        d.File(@"DB\A3DB_template.db", Sqlite + "schema");
        var seeded = DbcHelper.SeedA3DbFromTemplate(d.Path);
        Assert.Equal(P(d.Path, @"DB\A3DB.db"), seeded);
        Assert.Equal(Sqlite + "schema", File.ReadAllText(seeded!));
        File.WriteAllText(seeded!, Sqlite + "data");
        // A second seeding returns null and leaves the data written since untouched.
        Assert.Null(DbcHelper.SeedA3DbFromTemplate(d.Path));
        Assert.Equal(Sqlite + "data", File.ReadAllText(seeded!));
    }

    [Fact]
    public void FixDbPathPointsDbNameAtThisVersionsDataDir()
    {
        using var d = new TestDir();
        foreach (var t in new[] { "Monster", "StdItems", "Magic" }) d.File($@"srv\DB\{t}.DB", "x");
        var root = P(d.Path, "srv");
        var data = P(root, "DB");
        // The old folder exists, so the path is judged wrong because it is not this version's data
        // folder, not because it is missing.
        var old = Directory.CreateDirectory(P(d.Path, @"old\DB")).FullName;
        var setup = d.File(@"srv\Mir200\!Setup.txt", $"[Server]\r\nServerName=x\r\nDBName={old}\r\n");
        // Only HeroDBName under [GameConf] and DBName under [DBServer] are rewritten. DBName under
        // [Other] must stay as it is.
        var cfg = d.File(@"srv\Config.ini", $"[GameConf]\r\nHeroDBName={old}\r\n[Other]\r\nDBName=keep\r\n[DBServer]\r\nDBName={old}\r\n");

        Assert.False(DbcHelper.IsDbPathCorrect(root, out var detail));
        Assert.Contains("应为 " + data, detail);

        Assert.True(DbcHelper.FixDbPath(root));
        Assert.Equal($"[Server]\r\nServerName=x\r\nDBName={data}\r\n", File.ReadAllText(setup));
        Assert.Equal($"[GameConf]\r\nHeroDBName={data}\r\n[Other]\r\nDBName=keep\r\n[DBServer]\r\nDBName={data}\r\n", File.ReadAllText(cfg));
        Assert.True(DbcHelper.IsDbPathCorrect(root, out detail));
        Assert.Equal(data, DbcHelper.GetAliasName(root));
        // 每次启动都会再修一遍：已指向本版本时算就绪，不去改 BDE 别名
        Assert.True(DbcHelper.FixDbPath(root));
    }
}
