using System.Runtime.Loader;
using ObbeLix.Client.Helpers;

namespace ObbeLix.Client.Tests;

public class SettingsHelperTests
{
    // A second copy of the app assembly has its own static state, so its Load reads the file afresh.
    private static object FreshLoad()
    {
        var alc = new AssemblyLoadContext("fresh-settings", isCollectible: true);
        try
        {
            var helper = alc.LoadFromAssemblyPath(typeof(SettingsHelper).Assembly.Location)
                .GetType("ObbeLix.Client.Helpers.SettingsHelper")!;
            return helper.GetMethod("Load")!.Invoke(null, null)!;
        }
        finally { alc.Unload(); }
    }

    private static object? Prop(object o, string name) => o.GetType().GetProperty(name)!.GetValue(o);

    [Fact]
    public void SavedChangeComesBackInFreshStateAndBrokenFileGivesDefaults()
    {
        // On Windows the settings file is the user's own (TestDataHome moves it only on Linux): keep its bytes and put them back.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORROLIX", "settings.json");
        var before = File.Exists(file) ? File.ReadAllBytes(file) : null;
        var s = SettingsHelper.Load();
        var oldPage = s.LastStartPageId;
        try
        {
            var mark = Guid.NewGuid().ToString("N");
            SettingsHelper.Load().LastStartPageId = mark;
            SettingsHelper.Save();
            Assert.Equal(mark, Prop(FreshLoad(), "LastStartPageId"));

            File.WriteAllText(file, "{ broken");
            var fresh = FreshLoad();
            Assert.Equal("http://localhost:9000", Prop(fresh, "RelayServerUrl"));
            Assert.Equal("D", Prop(fresh, "DeployDrive"));
            Assert.Equal(true, Prop(fresh, "IsPlayerMode"));
        }
        finally
        {
            s.LastStartPageId = oldPage;
            if (before != null) File.WriteAllBytes(file, before); else File.Delete(file);
        }
    }
}
