/*
 * Runs each online feature end to end against a local Backend server, calling ApiService and the
 * static helpers rather than raw HTTP. Each test signs up its own accounts through SignedUp,
 * builds distinct .ggmz packs with Ggmz, and checks the exact tuples, error strings and status
 * codes the client returns. Balances are raised only through the server's Credit call, so a
 * refused purchase and a successful one can be checked in the same test. Tests whose helpers read
 * the process-wide settings run inside WithSettings, which points those settings at the server and
 * restores the settings file afterwards.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using ObbeLix.Client.Helpers;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;
using ObbeLix.StubServer;

// These tests and SettingsHelperTests share the one settings file of the process: one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObbeLix.Client.Tests;

/// <summary>Each online job through the client's own ApiService and helpers, against the backend stand-in.</summary>
public sealed class OnlineTests : IAsyncLifetime
{
    /// <summary>
    /// The server keeps its data under the "server" subfolder of this directory, which the
    /// component-pack test writes into directly.
    /// </summary>
    private readonly TestDir _dir = new();
    private Backend _server = null!;

    /// <summary>
    /// xUnit creates a fresh class instance for each test, so every test gets its own server and
    /// data folder.
    /// </summary>
    public async Task InitializeAsync() => _server = await Backend.StartAsync(Path.Combine(_dir.Path, "server"));

    public async Task DisposeAsync()
    {
        // The server is disposed before the directory so that its files are released before
        // deletion.
        await _server.DisposeAsync();
        _dir.Dispose();
    }

    /// <summary>
    /// The returned client keeps the session from Register, so callers can make authenticated calls
    /// with it right away.
    /// </summary>
    private async Task<ApiService> SignedUp(string name)
    {
        var api = new ApiService(_server.BaseUrl);
        Assert.NotNull(await api.Register(name, "pw"));
        return api;
    }

    /// <summary>
    /// The executable's text includes the name, so every pack differs in bytes and downloads can be
    /// compared with the right source file.
    /// </summary>
    private string Ggmz(string name)
    {
        _dir.File($"src-{name}/Mir200/M2Server.exe", "engine " + name);
        return DorrolixPackager.PackToGgmz(Path.Combine(_dir.Path, $"src-{name}"), _dir.Path, name + ".ggmz", @"D:\" + name);
    }

    [Fact]
    public async Task AccountRegisterLoginMeChangePasswordAndReplacedSession()
    {
        var api = new ApiService(_server.BaseUrl);
        Assert.Equal("alice", (await api.Register("alice", "pw1", null, "张三", "q1", "a1", "q2", "a2", "1980/01/01"))!.Username);
        // A second registration under the same username returns null, not an error tuple.
        Assert.Null(await new ApiService(_server.BaseUrl).Register("alice", "other"));
        Assert.Equal("invalid credentials", (await api.LoginWithError("alice", "wrong")).error);

        var (me, ok, _) = await api.GetPlayerInfoWithError();
        Assert.True(ok);
        Assert.Equal(0, me!.SpiritStones);
        // The profile fields sent at registration come back as a JSON string in Profile, which is
        // deserialized here.
        Assert.Equal("张三", JsonSerializer.Deserialize<ProfileData>(me.Profile!)!.RegRealName);

        // After the change, the old password is refused even on a fresh client.
        Assert.Equal((true, (string?)null), await api.ChangePlayerPassword("pw1", "pw2"));
        Assert.Equal("invalid credentials", (await new ApiService(_server.BaseUrl).LoginWithError("alice", "pw1")).error);
        var second = new ApiService(_server.BaseUrl);
        Assert.NotNull((await second.LoginWithError("alice", "pw2")).data);
        // Logging in on a second client replaces the first session: the first client now gets
        // "session_replaced", while a client that never logged in gets an authentication error.
        Assert.Equal("session_replaced", (await api.GetPlayerInfoWithError()).error);
        Assert.True((await second.GetPlayerInfoWithError()).success);
        Assert.Equal("player authentication required", (await new ApiService(_server.BaseUrl).GetPlayerInfoWithError()).error);
    }

    [Fact]
    public async Task HostListConnectAndClose()
    {
        var host = await SignedUp("host");
        var code = (await host.RegisterShareCode("HW-HOST"))!.ShareCode;
        Assert.Matches("^[A-Z0-9]{4}$", code); // the player page connects only by such a code
        var req = new CreateGameRequest { HWID = "HW-HOST", ShareCode = "NOT-MINE", PortCount = 3, GameName = "热血", ServerName = "一区" };
        // CreateGame accepts only a share code that this host registered, and the created game's
        // ID is that code.
        Assert.Contains("share_code not registered", (await host.CreateGameAsync(req)).error);
        req.ShareCode = code;
        var (created, error) = await host.CreateGameAsync(req);
        Assert.Null(error);
        Assert.Equal(code, created!.GameID);
        Assert.Contains("localPort = 7000", created.FrpcConfig);
        Assert.True(await host.Heartbeat(code));

        var player = new ApiService(_server.BaseUrl);
        Assert.Contains(await player.GetPublicGames(), g => g.GameID == code && g.GameName == "热血");
        var (info, _) = await player.GetGameConnectInfoWithError(code, "client", "HW-PLAYER");
        // Asking for three ports gives local ports 7000, 7100 and 7200, and each one gets a
        // distinct remote port.
        Assert.Equal(new[] { 7000, 7100, 7200 }, info!.RelayPorts.Select(p => p.LocalPort));
        Assert.Equal(info.RelayPorts.Count, info.RelayPorts.Select(p => p.RemotePort).Distinct().Count());
        // The player's connect-info request above is recorded as the single connection.
        Assert.Equal(1, (await host.GetConnectionData(code))!.Count);

        // Only the HWID that registered the code can close the game.
        Assert.False(await host.CloseGame(code, "HW-PLAYER"));
        Assert.True(await host.CloseGame(code, "HW-HOST"));
        Assert.Equal("game closed", (await player.GetGameConnectInfoWithError(code, "client", "HW-PLAYER")).error);
        Assert.Equal("game not found", (await player.GetGameConnectInfoWithError("NOPE", "client", "HW-PLAYER")).error);
        Assert.DoesNotContain(await player.GetPublicGames(), g => g.GameID == code);
        Assert.False(await host.Heartbeat(code));
        // Binding to port 0 and stopping at once gives a port with no listener, so Heartbeat
        // returns null there, unlike the false returned for a closed game.
        var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Assert.Null(await new ApiService($"http://127.0.0.1:{port}").Heartbeat(code)); // no answer: a network issue, not a reclaim
    }

    [Fact]
    public async Task PublishBuyAndDownloadPages()
    {
        var author = await SignedUp("author");
        var (junk, _) = await author.SaveDraft(new GamePage { Name = "废稿" });
        Assert.True(await author.DeleteDraft(junk!));
        Assert.Empty(await author.GetDrafts());
        var ggmz = Ggmz("free");
        var (id, _) = await author.SaveDraft(new GamePage { Name = "免费版", Engine = "龙腾", Style = "复古" });
        // Submitting succeeds while the draft has no images or pack yet.
        Assert.True((await author.SubmitDraft(id!)).ok); // the import tool submits before the pack is uploaded
        var images = await author.UploadDraftImages(id!, new List<string> { _dir.File("shot.png", "png") });
        // The image URL can be fetched directly, so it is absolute, and Single checks that one URL
        // comes back for the one file.
        Assert.Equal("png", await new HttpClient().GetStringAsync(Assert.Single(images)));
        var (zipUrl, zipError) = await author.UploadPageZip(ggmz);
        Assert.Null(zipError);
        // The pack URL is built by joining BaseUrl and the returned path, then saved into the same
        // draft id.
        var page = new GamePage { Id = id!, Name = "免费版", Engine = "龙腾", Style = "复古", Images = images, ZipFile = author.BaseUrl + zipUrl };
        Assert.Equal(id, (await author.SaveDraft(page)).id);
        Assert.True((await author.SubmitDraft(id!)).ok);
        var listed = Assert.Single((await new ApiService(_server.BaseUrl).GetPages(engine: "龙腾"))!.Items);
        Assert.True(listed.ZipLocalAvailable);

        // A free page: bought for 0, then fetched in two parts with a Range resume.
        var buyer = await SignedUp("buyer");
        // A free page is bought for zero, which the second tuple value shows.
        Assert.Equal((true, 0L, (string?)null), await buyer.BuyPage(id!));
        var url = await buyer.GetSlowDownloadUrl(id!);
        var bytes = await File.ReadAllBytesAsync(ggmz);
        using var http = new HttpClient();
        // The first 100 bytes come from a full GET; a Range request from byte 100 must answer 206,
        // and the joined parts must equal the pack file.
        var head = (await http.GetByteArrayAsync(url)).Take(100);
        var resume = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(100, null) } };
        var rest = await http.SendAsync(resume);
        Assert.Equal(HttpStatusCode.PartialContent, rest.StatusCode);
        Assert.Equal(bytes, head.Concat(await rest.Content.ReadAsByteArrayAsync()).ToArray());

        // A priced page: refused with a zero balance, bought once the test credits the buyer.
        // Uploaded under the free pack's file name, as the creator names every pack after the version.
        page = new GamePage { Name = "收费版", Engine = "龙腾", Price = 29, ZipFile = author.BaseUrl + (await author.UploadPageZip(Ggmz("paid"), "free.ggmz")).url };
        var (paidId, _) = await author.SaveDraft(page);
        Assert.True((await author.SubmitDraft(paidId!)).ok);
        Assert.False((await buyer.BuyPage(paidId!)).success);
        Assert.Null(await buyer.GetSlowDownloadUrl(paidId!));
        // A direct request for the stored pack URL is refused with 402, and so is the same path
        // with different casing and a doubled slash.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await http.GetAsync(page.ZipFile)).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await http.GetAsync(page.ZipFile.Replace("/static/", "/Static//"))).StatusCode);
        // Copying a paid ZipFile into the buyer's own draft gives no download URL.
        var (copyId, _) = await buyer.SaveDraft(new GamePage { Name = "搬运", ZipFile = page.ZipFile });
        Assert.Null(await buyer.GetSlowDownloadUrl(copyId!));
        _server.Credit("buyer", 29);
        // With 29 credited, the purchase succeeds and reports 29, after which the balance is back
        // to zero and the ledger has a buy_page entry for this page.
        Assert.Equal((true, 29L, (string?)null), await buyer.BuyPage(paidId!));
        Assert.NotNull(await buyer.GetSlowDownloadUrl(paidId!));
        Assert.Contains(paidId!, await buyer.GetPurchasedPages());
        Assert.Contains(await buyer.GetStoneLedger(), e => e.Type == "buy_page" && e.Ref == paidId);
        Assert.Equal(0, (await buyer.GetPlayerInfoWithError()).data!.SpiritStones);
        // The author's revenue reads as 29 with a count of 2.
        Assert.Equal((29d, 2), await author.GetRevenue());
        Assert.Equal(bytes, await http.GetByteArrayAsync(await buyer.GetSlowDownloadUrl(id!)));
    }

    [Fact]
    public async Task EnginePackUploadQuoteAndDownload()
    {
        var uploader = await SignedUp("uploader");
        var pack = Ggmz("engine"); // EngineUploadDialog uploads .ggmz packs
        Assert.Equal((true, (string?)null), await uploader.UploadEnginePack(pack, "龙腾", "1.0-20240101", "龙腾标准", "说明"));
        var item = Assert.Single((await new ApiService(_server.BaseUrl).GetEngineLibrary())!);

        var user = await SignedUp("user");
        var quote = await user.QuoteEnginePackDownload(item.Id);
        // The first quote costs 100 for a user who does not own the pack and has a zero balance.
        Assert.Equal((true, 100L, false, 0L), (quote.ok, quote.cost, quote.owned, quote.balance));
        var dest = Path.Combine(_dir.Path, "got.zip");
        // With no balance, the download fails with this message and reports zero.
        Assert.Equal((false, "贡献点不足，无法下载", 0L), await user.DownloadEnginePack(item.Id, dest));
        _server.Credit("user", 100);
        Assert.Equal((true, (string?)null, 100L), await user.DownloadEnginePack(item.Id, dest));
        Assert.Equal(await File.ReadAllBytesAsync(pack), await File.ReadAllBytesAsync(dest));
        quote = await user.QuoteEnginePackDownload(item.Id);
        // After a paid download, a new quote costs 0 and reports owned as false and price0 as
        // true.
        Assert.Equal((0L, false, true), (quote.cost, quote.owned, quote.price0));
    }

    [Fact]
    public async Task ComponentPackRepairsTheGatesAndGivesTheEngineSignature()
    {
        // Component packs are outside files: whoever runs the stand-in puts them in its data folder.
        var pack = Path.Combine(_dir.Path, "server", "static", "engine-packs", "longteng.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(pack)!);
        _dir.File("pack/LoginGate/LoginGate.exe", "standard gate");
        ZipFile.CreateFromDirectory(Path.Combine(_dir.Path, "pack"), pack);
        // The deploy root is two folders up from Mir200/!Setup.txt.
        var deploy = Path.GetDirectoryName(Path.GetDirectoryName(_dir.File("deploy/Mir200/!Setup.txt"))!)!;
        var gate = _dir.File("deploy/LoginGate/LoginGate.exe", "changed gate");
        await WithSettings(async () =>
        {
            Assert.True(await CategoryCatalog.RefreshAsync(new ApiService(_server.BaseUrl)));
            var sig = await EngineSignature.GetAsync("longteng");
            // The deployed gate has different contents, so the signature does not match before
            // replacement.
            Assert.False(sig!.Compare(deploy).AllMatched);
            // Replacement copies the pack's gate over the changed one, after which the same
            // signature matches.
            var (ok, msg) = await ServerController.ReplaceComponentsAsync(_server.BaseUrl, deploy, "龙腾", null, ServerController.ForcedOverrideDirs("龙腾"), null, null);
            Assert.True(ok, msg);
            Assert.Equal("standard gate", File.ReadAllText(gate));
            Assert.True(sig.Compare(deploy).AllMatched);
            Assert.Null(await EngineSignature.GetAsync("u2")); // no u2 pack in the data folder: signature not found
        });
    }

    [Fact]
    public async Task ClientConfigCategoriesAndProblemReport()
    {
        await WithSettings(async () =>
        {
            Assert.True(await FreeEditionHelper.CheckVersionAsync());
            _server.ClientConfig["free_version_min"] = "9.0.0";
            // Raising free_version_min above the client's version makes the check fail.
            Assert.False(await FreeEditionHelper.CheckVersionAsync());
            FreeEditionHelper.FreeVersionMin = "";

            Assert.True(await CategoryCatalog.RefreshAsync(new ApiService(_server.BaseUrl)));
            // Both lookups read the catalog that the refresh just fetched from the server.
            Assert.Equal("longteng", CategoryCatalog.PackKey("龙腾"));
            Assert.Equal("AFT3", CategoryCatalog.NameForExe("A.F.T.Engine"));
        });
        var api = await SignedUp("reporter");
        Assert.Equal((true, (string?)null), await api.UploadProblemVersion(Ggmz("problem"), "启动即崩溃", @"D:\v", "龙腾"));
    }

    /// <summary>Points the settings at the stand-in for the helpers that read them; puts the file back after.</summary>
    private async Task WithSettings(Func<Task> body)
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORROLIX", "settings.json");
        // A null snapshot means the file did not exist, so the finally block deletes the file the
        // test created.
        var before = File.Exists(file) ? await File.ReadAllBytesAsync(file) : null;
        var s = SettingsHelper.Current;
        // The current values are kept so they can be restored even when the body throws.
        var (url, online) = (s.RelayServerUrl, s.OfflineModeOption);
        (s.RelayServerUrl, s.OfflineModeOption) = (_server.BaseUrl, 2);
        try { await body(); }
        finally
        {
            (s.RelayServerUrl, s.OfflineModeOption) = (url, online);
            // The saved bytes are written back because setting the properties may have rewritten
            // the file.
            if (before != null) await File.WriteAllBytesAsync(file, before); else File.Delete(file);
        }
    }
}
