using System.Text;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Helpers.AftProtocol;

namespace ObbeLix.Client.Tests;

/// <summary>Per-engine register profiles and the field layout of the register packet they build.</summary>
public class EngineProfileTests
{
    public EngineProfileTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private const string Catalog = """{ "engines": [ { "name": "龙腾", "engine_key": "LongTeng", "aliases": [ "LT" ] }, { "name": "彩虹3", "engine_key": "Rainbow3", "exe_names": [ "RM2018" ], "profile": { "account_max": 12 } } ], "styles": [] }""";

    /// <summary>Characters the 6-bit encoding makes of n bytes.</summary>
    internal static int Enc(int n) => n / 3 * 4 + (n % 3 == 0 ? 0 : n % 3 + 1);

    /// <summary>The decoded UserEntry of a '#d' + head + body + add + '!' packet.</summary>
    private static byte[] Body(byte[] packet, int size) => AftSixBit.Decode(Encoding.ASCII.GetString(packet).Substring(18, Enc(size)));

    [Fact]
    public void ChosenEngineIsSavedByKeyReadBackByNameAndLaysOutTheRegisterPacket()
    {
        CategoryCatalog.Load(Catalog);
        // 游戏连接窗口：选中的引擎以 Profile.Name 写入 dorrolix.config，打开时再转回显示名。
        var saved = EngineProfile.FromDisplayName("LT").Name;
        Assert.Equal("LongTeng", saved);
        var shown = EngineProfile.ToDisplayName(saved);
        Assert.Equal("龙腾", shown);

        var p = EngineProfile.FromDisplayName(shown);
        var packet = p.BuildRegisterPacket("abcdefghijkl", "pw", "张三", "0000", "q", "a", "", "", "2000", phone: "139");
        Assert.Equal(2 + 16 + Enc(161) + Enc(109) + 1, packet.Length);
        var body = Body(packet, 161);
        Assert.Equal(161, body.Length);
        Assert.Equal("abcdefghij", Encoding.ASCII.GetString(body, 1, body[0]));   // 账号截到 10 字节
        Assert.Equal("pw", Encoding.ASCII.GetString(body, 12, body[11]));
        Assert.Equal("0000", Encoding.ASCII.GetString(body, 44, body[43]));
        Assert.Equal("139", Encoding.ASCII.GetString(body, 64, body[63]));        // 电话紧跟 19 字节的 SSNO
    }

    [Fact]
    public void CatalogProfileWinsUnknownEngineGetsDefaultAndTextIsCutByGbkBytes()
    {
        CategoryCatalog.Load(Catalog);
        var rm = EngineProfile.FromExeName("rm2018");
        Assert.Equal(("Rainbow3", 12, 10), (rm.Name, rm.AccountMax, rm.PasswordMax));
        Assert.Same(EngineProfile.Profiles["PiaoYi"], EngineProfile.FromDisplayName("飘逸"));
        Assert.Same(EngineProfile.Default, EngineProfile.FromDisplayName("无此引擎"));
        Assert.Same(EngineProfile.Default, EngineProfile.FromExeName("Unknown"));

        var body = Body(EngineProfile.Default.BuildRegisterPacket("a", "b", new string('张', 11), "", "", "", "", "", ""), 151);
        Assert.Equal(20, body[28]);
        Assert.Equal(new string('张', 10), Encoding.GetEncoding("GBK").GetString(body, 29, 20));
    }
}
