/*
 * Checks that LauncherCfg.Encode changes JSON text, that Decode restores it exactly with non-ASCII
 * text included, and that Decode gives null for malformed input.
 */
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Tests;

public class LauncherCfgTests
{
    [Fact]
    public void EncodeDecodeRoundTripAndBadBlob()
    {
        const string json = "{\"server\":\"127.0.0.1\",\"名称\":\"测试\"}";
        var blob = LauncherCfg.Encode(json);
        Assert.NotEqual(json, blob);
        Assert.Equal(json, LauncherCfg.Decode(blob));
        Assert.Null(LauncherCfg.Decode("not base64 !!"));
    }
}
