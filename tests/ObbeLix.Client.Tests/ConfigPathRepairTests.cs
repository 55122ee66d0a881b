using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Tests;

public class ConfigPathRepairTests
{
    [Fact]
    public void OldRootPathsBecomeRelativeToTheNewRoot()
    {
        using var dir = new TestDir();
        Directory.CreateDirectory(Path.Combine(dir.Path, "Envir"));
        Directory.CreateDirectory(Path.Combine(dir.Path, "Custom"));
        var setup = dir.File("Mir200/!Setup.txt",
            "[Server]\r\nEnvirDir=D:\\OldSrv\\Envir\\\r\nCustomDir=D:\\Custom\\\r\nLogDir=.\\Log\\\r\n");

        Assert.Equal(1, ConfigPathRepair.Repair(dir.Path));

        // The separator the relative path is built with depends on the OS; the config keeps '\'.
        var lines = File.ReadAllText(setup).Replace('/', '\\').Split("\r\n");
        Assert.Equal("EnvirDir=..\\Envir\\", lines[1]);
        // A bare tail that is no known server folder is left alone, as is a relative path.
        Assert.Equal("CustomDir=D:\\Custom\\", lines[2]);
        Assert.Equal("LogDir=.\\Log\\", lines[3]);
    }
}
