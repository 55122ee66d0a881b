using System.Text;
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Tests;

public class ClientPathResolverTests
{
    [Fact]
    public void ResolvesClientRootFromParentAndReadsVersion()
    {
        // The program registers the code pages that Version.dat (GBK) needs at start-up.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var dir = new TestDir();
        dir.File("传奇/woool/Data/woool.dat");
        dir.File("传奇/woool/Version.dat", "[Setup]\r\nVersionVal=1.95\r\n");
        var parent = Path.Combine(dir.Path, "传奇");

        Assert.Equal(Path.Combine(parent, "woool"), ClientPathResolver.Resolve(parent));
        // DetectVersion is given the parent folder and reads Version.dat from the client root it
        // resolves there.
        Assert.Equal("传奇世界1.999", ClientPathResolver.DetectVersion(parent));
    }

    [Fact]
    public void SingleClientChildIsTakenButTwoAreAmbiguous()
    {
        using var dir = new TestDir();
        // A woool.dat.update file marks a client folder as well, while notes has no marker and is
        // not counted.
        dir.File("games/a/Data/woool.dat.update");
        dir.File("games/notes/readme.txt");
        var games = Path.Combine(dir.Path, "games");
        Assert.Equal(Path.Combine(games, "a"), ClientPathResolver.Resolve(games));

        dir.File("games/b/Data/woool.dat");
        // Once there are two candidates nothing is picked, and the version cannot be read either.
        Assert.Null(ClientPathResolver.Resolve(games));
        Assert.Null(ClientPathResolver.DetectVersion(games));
    }
}
