using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Tests;

public class DeployIdentityTests
{
    [Fact]
    public void IdComesFromPackIdThenPackMetaThenPageIdThenFileName()
    {
        using var dir = new TestDir();
        var ggmz = PackTests.Pack(dir);
        var missing = Path.Combine(dir.Path, "DORROLIX_abc.ggmz");

        Assert.Equal("PK", DeployIdentity.Resolve("page1", " PK ", ggmz));
        Assert.Equal("P7", DeployIdentity.Resolve("page1", "", ggmz));
        Assert.Equal("page1", DeployIdentity.Resolve("page1", "", missing));
        Assert.Equal("abc", DeployIdentity.Resolve("", "", missing));
    }

    [Fact]
    public void FindExistingTakesLatestRecordWhoseFolderStillExists()
    {
        using var dir = new TestDir();
        var old = Directory.CreateDirectory(Path.Combine(dir.Path, "old")).FullName;
        var recent = Directory.CreateDirectory(Path.Combine(dir.Path, "recent")).FullName;
        var records = new[]
        {
            new DeployedVersionEntry { PackId = "P7", DeployPath = old, DeployedAt = "2026-01-01 10:00" },
            new DeployedVersionEntry { PackId = "p7", DeployPath = recent, DeployedAt = "2026-02-01 10:00" },
            new DeployedVersionEntry { PackId = "P7", DeployPath = Path.Combine(dir.Path, "gone"), DeployedAt = "2026-03-01 10:00" },
        };
        Assert.Same(records[1], DeployIdentity.FindExisting(records, "", "P7", ""));
        Assert.Null(DeployIdentity.FindExisting(records, "other", "", ""));
    }
}
