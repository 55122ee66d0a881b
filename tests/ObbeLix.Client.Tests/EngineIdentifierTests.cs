using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Tests;

/// <summary>Which engine a made-up server folder holds: its own record, the server's rules, the catalog.</summary>
public class EngineIdentifierTests
{
    private const string Catalog = """{ "engines": [ { "name": "龙腾", "engine_key": "LongTeng", "exe_names": [ "LTServer", "GS" ] }, { "name": "彩虹3", "engine_key": "Rainbow3", "exe_names": [ "RM2018" ] } ], "styles": [] }""";

    [Fact]
    public void VersionRecordWinsOverTheExeFoundInsideTheServer()
    {
        CategoryCatalog.Load(Catalog);
        using var d = new TestDir();
        d.File(@"v\srv\Mir200\!Setup.txt");
        d.File(@"v\srv\Mir200\LTServer.exe", "MZ");
        var record = d.File(@"v\dorrolix.config", """{ "engine": "Rainbow3" }""");
        var v = Path.Combine(d.Path, "v");
        Assert.Equal("彩虹3", ServerController.IdentifyEngineName(v));
        File.Delete(record);
        Assert.Equal("龙腾", ServerController.IdentifyEngineName(v));
    }

    [Fact]
    public void ServerRulesNameTheExeIgnoringCaseAndBrokenRulesLeaveTheCatalog()
    {
        CategoryCatalog.Load(Catalog);
        using var d = new TestDir();
        d.File(@"srv\Mir200\GS.exe", "MZ");
        var srv = Path.Combine(d.Path, "srv");
        var s = SettingsHelper.Current;
        var old = s.EngineRulesJson;
        try
        {
            // 与 ApiService 缓存服务端规则时一样：写入设置后清空缓存。
            s.EngineRulesJson = """{ "version": 2, "match": [], "exe_fallback": { "gs": "飘逸" } }""";
            EngineIdentifier.InvalidateCache();
            Assert.Equal("飘逸", EngineIdentifier.IdentifyFromDir(srv));
            s.EngineRulesJson = """{ "match": [ """;
            EngineIdentifier.InvalidateCache();
            Assert.Equal("龙腾", EngineIdentifier.IdentifyFromDir(srv));
        }
        finally
        {
            s.EngineRulesJson = old;
            EngineIdentifier.InvalidateCache();
        }
    }
}
