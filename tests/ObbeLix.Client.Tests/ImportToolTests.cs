using System.Text.Json;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;
using ObbeLix.Client.ViewModels;
using ObbeLix.StubServer;

namespace ObbeLix.Client.Tests;

/// <summary>The import tool's job through ImportViewModel against the stand-in's old-site API, as far as it runs off Windows.</summary>
public sealed class ImportToolTests
{
    [Fact]
    public async Task OldSiteListDetailAndTheImportersDraft()
    {
        using var dir = new TestDir();
        dir.File("old/1000/version.json", """{ "name": "复古传奇", "engine": "龙腾", "style": "复古", "description": "<p>经典</p><p>三职业</p>" }""");
        dir.File("old/1000/server.zip", "zip");
        dir.File("old/1001/version.json", """{ "name": "沉默", "engine": "U2" }""");
        await using var server = await Backend.StartAsync(Path.Combine(dir.Path, "data"), Path.Combine(dir.Path, "old"));
        var api = new ApiService(server.BaseUrl);
        Assert.NotNull(await api.Register("importer", "pw"));
        var (own, _) = await api.SaveDraft(new GamePage { Name = "自己的版本" });
        Assert.True(await CategoryCatalog.RefreshAsync(api));
        var vm = new ImportViewModel(api) { OldSiteApiUrl = server.BaseUrl + "/oldsite/api.php" };
        Assert.Contains(vm.SelectedStyle, vm.StyleOptions);

        // RefreshVersionsAsync logs through the WPF application before it asks: the test asks the same
        // URL and fills the pending list as it does.
        using var http = new HttpClient();
        var list = JsonSerializer.Deserialize<List<OldSiteVersion>>(await http.GetStringAsync(vm.OldSiteApiUrl + "?action=list"))!;
        Assert.Equal(new[] { "1000", "1001" }, list.Select(v => v.Id));
        foreach (var v in list) vm.Versions.Add(new ImportListItem { Version = v });

        await vm.SelectVersionAsync("1000");
        Assert.Equal(("复古传奇", "经典 三职业", "/1000/server.zip"), (vm.VersionName, vm.VersionDescription, vm.VersionUrl));
        // An unknown id is refused: FetchDetailAsync ends in its catch, whose log line needs the WPF application.
        await Assert.ThrowsAnyAsync<Exception>(() => vm.FetchDetailAsync("999"));

        // PublishSelectedAsync logs and packs through the WPF application; its first step as it takes it:
        // the draft sent with the old-site id as page id is a new page, the importer's own one stays.
        var page = new GamePage { Id = "1000", Name = vm.VersionName, Engine = vm.SelectedEngine, Style = vm.SelectedStyle, Description = vm.VersionDescription };
        var (draft, error) = await api.SaveDraft(page);
        Assert.Null(error);
        Assert.True((await api.SubmitDraft(draft!)).ok);
        Assert.Contains(await api.GetPublishedPages(), p => p.Id == draft && p.Name == "复古传奇" && p.Style == vm.SelectedStyle);
        Assert.Contains(await api.GetDrafts(), p => p.Id == own && p.Name == "自己的版本");
    }
}
