/*
 * Wraps the server's HTTP JSON API for the client: accounts, hosted game sessions, online pages
 * and drafts, engine packs, payments, uploads and downloads. Most public methods build a request
 * through the small GetPublic, PostPublic, GetAuth or PostAuth helpers, and all of these go
 * through Send. Send posts on the shared 30-second client, turns the body into an ApiResponse
 * envelope, and converts any thrown exception into a failed envelope with IP-like text scrubbed
 * out. The bearer token is shared instance state: Login and both Register overloads store it, and
 * every Auth helper attaches it when it is set. File uploads go through PostFileAsync on a second
 * client that has no total timeout, while large downloads and a few probes create their own
 * short-lived clients with their own limits.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Services;

/// <summary>
/// Owns two HttpClient instances and releases both in Dispose; the token and base URL are instance
/// state, so every call made on one instance shares them.
/// </summary>
public class ApiService : IDisposable
{
    /// <summary>
    /// Shared client with a 30-second limit. It serves Send and every helper built on it, and also
    /// Heartbeat, PingHealthAsync, CheckPackAsync, DeletePatch and RenamePageZip.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Only PostFileAsync uses this client; the UploadTimeout cancellation token is what bounds
    /// each upload.
    /// </summary>
    private readonly HttpClient _uploadHttp = new()
    {
        // 上传不设总超时（只靠 CancellationToken 控制），避免大文件被 30s 超时掐断
        Timeout = Timeout.InfiniteTimeSpan
    };
    /// <summary>
    /// Kept without a trailing slash so that appending paths that start with "/" yields a single
    /// slash; a base ending in "/" plus "/health" would otherwise produce "//health".
    /// </summary>
    private string _baseUrl;
    /// <summary>
    /// Null until Login, LoginWithError, a Register overload or SetToken supplies one; while it is
    /// null, the authenticated helpers send their requests with no Authorization header.
    /// </summary>
    private string? _token;
    /// <summary>
    /// HTTP status of the most recent PostFileAsync response, or 0 when no response arrived; only
    /// UploadPatch reads it, to build a fallback message.
    /// </summary>
    private int _lastUploadStatus;
    /// <summary>
    /// Despite the name, DownloadToFile also writes here, and LastError exposes it. PostFileAsync
    /// resets it at the start of each call, but DownloadToFile does not.
    /// </summary>
    private string _lastUploadError = "";

    public ApiService(string baseUrl)
    {
        // Only trailing slashes are trimmed; otherwise the base URL is used verbatim as the prefix
        // for every request path.
        _baseUrl = baseUrl.TrimEnd('/');
        // This total timeout applies to every call on _http, including calls that pass no
        // cancellation token.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Replaces the stored token without any check; authenticated helpers attach it from the next
    /// call on.
    /// </summary>
    public void SetToken(string token) => _token = token;

    public string? Token => _token;
    public string BaseUrl => _baseUrl;

    /// <summary>
    /// A successful DownloadToFile does not clear this value, so read it only right after a false
    /// or null result.
    /// </summary>
    public string LastError => _lastUploadError;

    // 上传允许的最大时长（大 zip / 慢线路）。超时前用户可继续等待，超时后明确提示
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(20);

    // multipart 表单上传通用实现：extraFields(字段名, 值) 作为表单附加字段。
    // onProgress(已发送字节, 总字节) 可选，用于上传进度反馈。
    private async Task<JsonDocument?> PostFileAsync(string path, string filePath, string fieldName,
        string fileName, System.Collections.Generic.IEnumerable<(string, string)>? extraFields, Action<long,long>? onProgress)
    {
        // Both fields are reset first so that stale state from an earlier upload never leaks into
        // this call's error or status.
        _lastUploadError = "";
        _lastUploadStatus = 0;
        // Returns before any request is built, so the status stays 0.
        if (!File.Exists(filePath)) { _lastUploadError = "文件不存在"; return null; }
        // This is the only time limit on the request because _uploadHttp has none; the same token
        // also bounds reading the response body.
        using var cts = new CancellationTokenSource(UploadTimeout);
        using var form = new MultipartFormDataContent();
        // Extra fields are added before the file part, so they come first in the body; a null
        // value is sent as an empty string.
        if (extraFields != null)
        {
            foreach (var (name, value) in extraFields)
                form.Add(new StringContent(value ?? ""), name);
        }
        try
        {
            // The file is opened inside the try so that a read failure, such as a locked file,
            // lands in the general catch and becomes the error text.
            using var fs = File.OpenRead(filePath);
            // 用带进度回调的包装流发送，其余不变
            System.IO.Stream sendStream = fs;
            // Without a callback the raw file stream is sent; with one, the wrapper receives the
            // file length as the total for its reports.
            if (onProgress != null)
                sendStream = new ObbeLix.Client.Helpers.ProgressReadStream(fs, fs.Length, onProgress);
            using var streamContent = new StreamContent(sendStream);
            // Every upload through this method is labelled application/zip, including patch files
            // and engine packs.
            streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            form.Add(streamContent, fieldName, fileName);
            // The request is built here instead of through the Auth helpers because it must go out
            // on _uploadHttp with the cancellation token.
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path) { Content = form };
            if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
            using var res = await _uploadHttp.SendAsync(req, cts.Token);
            // The status is recorded before the body is read, so UploadPatch can report it even
            // when the body carries no error text.
            _lastUploadStatus = (int)res.StatusCode;
            var body = await res.Content.ReadAsStringAsync(cts.Token);
            try
            {
                // Any parseable JSON is returned, including a body whose success is false; callers
                // inspect success and error themselves and own the document, which they dispose
                // with using.
                return JsonDocument.Parse(body);
            }
            catch (JsonException)
            {
                // Reached for a body that is not JSON, such as an HTML error page. A 404 gets a
                // message saying the server lacks this endpoint; any other status gets a generic
                // message with the numeric code.
                _lastUploadError = res.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "服务端不支持该接口（HTTP 404），可能服务端版本过旧，请等待更新后再试"
                    : $"服务端返回异常响应（HTTP {(int)res.StatusCode}）";
                return null;
            }
        }
        catch (OperationCanceledException)
        {
            // Raised when the 20-minute source cancels; the F0 format prints the limit as a whole
            // number of minutes, here 20.
            _lastUploadError = $"上传超时（超过 {UploadTimeout.TotalMinutes:F0} 分钟），请检查网络后重试";
            return null;
        }
        catch (Exception ex)
        {
            // The inner exception's message is appended in parentheses, so a wrapped cause such as
            // a socket error beneath an HttpRequestException is shown too.
            var inner = ex.InnerException != null ? $"（{ex.InnerException.Message}）" : "";
            _lastUploadError = ex.Message + inner;
            return null;
        }
        finally
        {
            // 上传期间分配了大量缓冲区，结束后触发进程瘦身，避免内存占用偏高
            _ = Task.Run(Helpers.MemoryTrim.Run);
        }
    }

    /// <summary>
    /// Changes the prefix for all later requests, including those built by GetAuthLongTimeout and
    /// DownloadEnginePack; the stored token is kept.
    /// </summary>
    public void UpdateBaseUrl(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Short overload that sends only username, password and perm_id, with a null permanent id sent
    /// as an empty string. On success the returned token replaces the current one, so the new
    /// account is signed in at once.
    /// </summary>
    public async Task<LoginResponse?> Register(string username, string password, string? permanentGameId = null)
    {
        var resp = await PostPublic<LoginResponse>("/api/v1/player/register", new { username, password, perm_id = permanentGameId ?? "" });
        if (resp?.Data != null) _token = resp.Data.Token;
        return resp?.Data;
    }

    /// <summary>注册（带房产过户可选字段：真实姓名 + 两组密保 + 生日，留空 = 不启用过户）</summary>
    public async Task<LoginResponse?> Register(string username, string password, string? permanentGameId,
        string regRealName, string regQ1, string regA1, string regQ2, string regA2, string regBirth)
    {
        // Posts to the same endpoint as the short overload; the transfer fields are sent even when
        // empty and, unlike perm_id, are not null-coalesced.
        var resp = await PostPublic<LoginResponse>("/api/v1/player/register",
            new { username, password, perm_id = permanentGameId ?? "", real_name = regRealName,
                  q1 = regQ1, a1 = regA1, q2 = regQ2, a2 = regA2, birth = regBirth });
        if (resp?.Data != null) _token = resp.Data.Token;
        return resp?.Data;
    }

    /// <summary>
    /// Returns null both for a network failure and for rejected credentials; LoginWithError tells
    /// the two apart with a message.
    /// </summary>
    public async Task<LoginResponse?> Login(string username, string password)
    {
        var resp = await PostPublic<LoginResponse>("/api/v1/player/login", new { username, password });
        if (resp?.Data != null) _token = resp.Data.Token;
        return resp?.Data;
    }

    /// <summary>
    /// The error is the server's text, "未知错误" when the server gave none, or a fixed connection
    /// message when no envelope came back.
    /// </summary>
    public async Task<(LoginResponse? data, string? error)> LoginWithError(string username, string password)
    {
        var (data, error) = await PostWithErrorPublic<LoginResponse>("/api/v1/player/login", new { username, password });
        if (data != null) _token = data.Token;
        return (data, error);
    }

    /// <summary>
    /// Get is an alias for GetAuth, so the stored token is attached.
    /// </summary>
    public async Task<PlayerInfo?> GetPlayerInfo()
    {
        var resp = await Get<PlayerInfo>("/api/v1/player/me");
        return resp?.Data;
    }

    public async Task<(PlayerInfo? data, bool success, string? error)> GetPlayerInfoWithError()
    {
        var resp = await Get<PlayerInfo>("/api/v1/player/me");
        // A failed transport still yields an envelope from Send, so this branch covers only a body
        // that deserialized to null.
        if (resp == null) return (null, false, "请求失败（无响应）");
        return (resp.Data, resp.Success, resp.Error);
    }

    public async Task<(bool success, string? error)> ChangePlayerPassword(string oldPassword, string newPassword)
    {
        // Authenticated; the result mirrors the server's success flag and error text.
        var (success, error) = await PostWithErrorRaw("/api/v1/player/change-password", new { old_password = oldPassword, new_password = newPassword });
        return (success, error);
    }

    public async Task<(CreateGameResponse? data, string? error)> CreateGameAsync(CreateGameRequest req)
    {
        // Authenticated through PostWithError, so a failure yields the server's message and a null
        // result.
        var (data, error) = await PostWithError<CreateGameResponse>("/api/v1/games", req);
        return (data, error);
    }

    public async Task<GameConnectInfo?> GetGameConnectInfo(string gameId, string role, string hwid)
    {
        // Public call with no token; role and hwid are passed through exactly as given.
        var resp = await PostPublic<GameConnectInfo>("/api/v1/games/connect", new { game_id = gameId, role, hwid });
        return resp?.Data;
    }

    public async Task<(GameConnectInfo? data, string? error)> GetGameConnectInfoWithError(string gameId, string role, string hwid)
    {
        return await PostWithErrorPublic<GameConnectInfo>("/api/v1/games/connect", new { game_id = gameId, role, hwid });
    }

    public async Task ReportGameStatus(string gameId, bool reachable)
    {
        // Fire-and-forget report: the response is ignored and any exception is swallowed, so
        // callers cannot tell whether it reached the server.
        try
        {
            await PostPublic<object>("/api/v1/games/status", new { game_id = gameId, reachable = reachable });
        }
        catch { }
    }

    /// <summary>
    /// 发送心跳，续期游戏的服务端到期时间
    /// 返回 true=服务端已接管该游戏；false=服务端已回收（入口冲突/过期）；null=网络问题
    /// </summary>
    public async Task<bool?> Heartbeat(string gameId)
    {
        try
        {
            // Send turns transport failures into a failed response; the heartbeat sends directly,
            // so they reach the catch below and give null.
            var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/v1/games/heartbeat")
                { Content = new StringContent(JsonSerializer.Serialize(new { game_id = gameId }), Encoding.UTF8, "application/json") };
            // Sent without a token and without a cancellation token, so only the shared client's
            // 30-second limit bounds it.
            using var res = await _http.SendAsync(req);
            // The HTTP status is never checked. A body that is not JSON, such as an HTML error
            // page, makes Deserialize throw and yields null, while a JSON body with success false
            // yields false.
            var resp = JsonSerializer.Deserialize<ApiResponse<object>>(await res.Content.ReadAsStringAsync());
            if (resp != null && resp.Success) return true;
            return false;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>查询公开联机游戏列表（不需登录）</summary>
    public async Task<List<PublicGameInfo>> GetPublicGames(int page = 1, int size = 50)
    {
        // For example, page 2 with size 20 requests /api/v1/games/public?page=2&size=20. The
        // result unwraps the inner Data list of the paginated envelope, and any failure gives an
        // empty list.
        var resp = await GetPublic<PaginatedResponse<PublicGameInfo>>($"/api/v1/games/public?page={page}&size={size}");
        return resp?.Data?.Data ?? new List<PublicGameInfo>();
    }

    public async Task<bool> CloseGame(string gameId, string? hwid = null)
    {
        // With a hwid, the request carries a JSON body and goes straight to Send; without one,
        // DeletePublic sends a DELETE with no body. Neither branch attaches the token, and the
        // game id is appended without escaping.
        if (!string.IsNullOrEmpty(hwid))
        {
            // DELETE with body — 用简单请求体
            var req = new HttpRequestMessage(HttpMethod.Delete, _baseUrl + "/api/v1/games/" + gameId);
            req.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { hwid }), System.Text.Encoding.UTF8, "application/json");
            var resp = await Send<object>(req);
            return resp?.Success ?? false;
        }
        var resp2 = await DeletePublic<object>("/api/v1/games/" + gameId);
        return resp2?.Success ?? false;
    }

    /// <summary>探测启动器是否存在（HEAD 请求，不下载实体，HTTP 200 即存在）</summary>
    public async Task<bool> CheckLauncherExists(string gameId)
    {
        // A separate client with a 10-second limit keeps the probe short; any 2xx status counts as
        // present, and any other status or any exception gives false.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var req = new HttpRequestMessage(HttpMethod.Head,
            _baseUrl + "/api/v1/launcher/download/" + gameId);
        try { return (await http.SendAsync(req)).IsSuccessStatusCode; }
        catch { return false; }
    }

    public async Task<List<Models.RelayServerInfo>> GetRelayServers()
    {
        // Authenticated; a failed call returns an empty list, which looks the same as having no
        // servers.
        var resp = await GetAuth<List<Models.RelayServerInfo>>("/api/v1/relay-servers");
        return resp?.Data ?? new List<Models.RelayServerInfo>();
    }

    /// <summary>
    /// A successful fetch also refreshes the cached engine rules and then the category catalog.
    /// Both helpers swallow their own errors, so a cache failure never stops the map from being
    /// returned; any other failure returns null.
    /// </summary>
    public async Task<Dictionary<string, string>?> GetClientConfig()
    {
        try
        {
            var resp = await GetPublic<Dictionary<string, string>>("/api/v1/client-config");
            if (resp?.Success == true && resp.Data != null)
            {
                CacheEngineRules(resp.Data);
                ApplyCategories(resp.Data);
                return resp.Data;
            }
        }
        catch { }
        return null;
    }

    // 把服务端下发的引擎识别规则写入本地设置，作为下次启动的离线缓存
    private static void CacheEngineRules(Dictionary<string, string> config)
    {
        try
        {
            // A missing or blank engine_rules entry leaves the existing cache untouched, so rules
            // saved earlier stay in effect offline.
            if (!config.TryGetValue("engine_rules", out var rulesJson)) return;
            if (string.IsNullOrWhiteSpace(rulesJson)) return;
            var s = Helpers.SettingsHelper.Current;
            if (s.EngineRulesJson == rulesJson) return; // 内容未变，避免无谓写盘
            s.EngineRulesJson = rulesJson;
            // The timestamp is recorded in UTC using the round-trip "o" format.
            s.EngineRulesFetchedAt = DateTime.UtcNow.ToString("o");
            Helpers.EngineIdentifier.InvalidateCache(); // 规则变了，清空指纹缓存供后续重判
            // The save runs after the in-memory update and the cache invalidation, so if it
            // throws, the new rules still apply for this session.
            Helpers.SettingsHelper.Save();
        }
        catch { }
    }

    // 把服务端下发的分类目录写入本地设置（失败不影响）
    private static void ApplyCategories(Dictionary<string, string> config)
    {
        try
        {
            if (!config.TryGetValue("categories", out var json)) return;
            if (string.IsNullOrWhiteSpace(json)) return;
            // The catalog is loaded even when the JSON matches the saved copy, so the in-memory
            // catalog is refreshed whenever the server sends a non-blank entry; only the disk
            // write is skipped when nothing changed.
            Helpers.CategoryCatalog.Load(json);
            var s = Helpers.SettingsHelper.Current;
            if (s.CategoryCatalogJson == json) return;
            s.CategoryCatalogJson = json;
            s.CategoryCatalogFetchedAt = DateTime.UtcNow.ToString("o");
            Helpers.SettingsHelper.Save();
        }
        catch { }
    }

    /// <summary>获取联机工具的直链下载地址（服务端 tool_download_url），失败返回 null</summary>
    public async Task<string?> GetToolDownloadUrl()
    {
        try
        {
            // Each of these config readers makes its own request to client-config and leaves the
            // rule and category caches alone; only GetClientConfig updates them.
            var resp = await GetPublic<Dictionary<string, string>>("/api/v1/client-config");
            if (resp?.Success == true && resp.Data != null && resp.Data.TryGetValue("tool_download_url", out var v))
                return v;
        }
        catch { }
        return null;
    }

    /// <summary>获取服务端下发的工具最新版本号，失败返回 null</summary>
    public async Task<string?> GetAppVersion()
    {
        try
        {
            var resp = await GetPublic<Dictionary<string, string>>("/api/v1/client-config");
            if (resp?.Success == true && resp.Data != null && resp.Data.TryGetValue("app_version", out var v))
                return v;
        }
        catch { }
        return null;
    }

    /// <summary>获取更新信息（版本号 + 工具下载链接），用于安全调用</summary>
    public async Task<(string? Version, string? Url)> GetUpdateInfo()
    {
        try
        {
            var resp = await GetPublic<Dictionary<string, string>>("/api/v1/client-config");
            if (resp?.Success == true && resp.Data != null)
            {
                // A missing key leaves its variable null, so a successful response that lacks
                // either key returns null for that part, the same as a failure.
                resp.Data.TryGetValue("app_version", out var ver);
                resp.Data.TryGetValue("tool_download_url", out var url);
                return (ver?.Trim(), url?.Trim());
            }
        }
        catch { }
        return (null, null);
    }

    /// <summary>获取联机页价格档（管理员可配置，内置兜底）</summary>
    public async Task<List<decimal>> GetPagePrices()
    {
        try
        {
            var resp = await GetPublic<Dictionary<string, string>>("/api/v1/client-config");
            // Entries are split on "|", and unparsable or negative ones are dropped, duplicates
            // removed and the rest sorted. For example, "49|0|x|49|29" parses to 49, 0, -1, 49,
            // 29, filters to 49, 0, 49, 29, and returns 0, 29, 49. If no entry parses, the result
            // is an empty list, not the built-in one.
            if (resp?.Success == true && resp.Data != null && resp.Data.TryGetValue("page_prices", out var raw)
                && !string.IsNullOrWhiteSpace(raw))
            {
                var nums = raw.Split('|')
                    .Select(s => decimal.TryParse(s.Trim(), out var v) ? v : -1m)
                    .Where(v => v >= 0)
                    .Distinct()
                    .OrderBy(v => v)
                    .ToList();
                return nums;
            }
        }
        catch { }
        // These built-in tiers are used only when the request fails or the key is missing or
        // blank.
        return new List<decimal> { 0, 29, 49, 99, 128, 199, 299 };
    }

    /// <summary>获取小游戏压缩包下载基础域名 IP（科学兼容办公网下载）</summary>
    public async Task<string?> GetResServerIP()
    {
        try
        {
            var resp = await GetPublic<Dictionary<string, string>>("/api/v1/client-config");
            // A blank value counts as absent and gives null.
            if (resp?.Success == true && resp.Data != null && resp.Data.TryGetValue("res_server_ip", out var ip) && !string.IsNullOrWhiteSpace(ip))
                return ip;
        }
        catch { }
        return null;
    }

    /// <summary>探测服务端连通性 + 网络延迟（ms）。成功返回 HTTP 往返耗时，失败返回 -1</summary>
    public async Task<int> PingHealthAsync()
    {
        try
        {
            // A 5-second cancellation keeps the probe well below the shared client's 30 seconds,
            // so a slower server reads as unreachable.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/health");
            using var res = await _http.SendAsync(req, cts.Token);
            // A non-2xx reply throws here and is reported as -1 too, so only a successful reply
            // yields a time.
            res.EnsureSuccessStatusCode();
            sw.Stop();
            // The measured time covers sending the request and receiving the full response, plus
            // the status check.
            return (int)sw.ElapsedMilliseconds;
        }
        catch { return -1; }
    }

    public async Task<ConnectionData?> GetConnectionData(string gameId)
    {
        try
        {
            // Public call with an unescaped game id; a failed call and a success without data both
            // give null.
            var resp = await GetPublic<ConnectionData>("/api/v1/games/" + gameId + "/connections");
            if (resp?.Success == true && resp.Data != null)
                return resp.Data;
        }
        catch { }
        return null;
    }

    #region 年鉴联机页

    /// <summary>获取联机页列表（免登录）</summary>
    public async Task<PageListResponse?> GetPages(string? engine = null, string? style = null,
        string? search = null, int page = 1, int size = 12, bool free = false)
    {
        // For example, page 2, size 12, free true, engine "abc" and no search give
        // /api/v1/pages?page=2&size=12&free=1&engine=abc. A non-blank search replaces the engine
        // and style filters entirely, and "全部" for either filter means no filter.
        var query = $"/api/v1/pages?page={page}&size={size}";
        if (free) query += "&free=1";
        if (!string.IsNullOrWhiteSpace(search))
            query += $"&search={Uri.EscapeDataString(search)}";
        else
        {
            if (!string.IsNullOrWhiteSpace(engine) && engine != "全部")
                query += $"&engine={Uri.EscapeDataString(engine)}";
            if (!string.IsNullOrWhiteSpace(style) && style != "全部")
                query += $"&style={Uri.EscapeDataString(style)}";
        }
        var resp = await GetPublic<PageListResponse>(query);
        return resp?.Data;
    }

    /// <summary>获取联机页详情（免登录）</summary>
    public async Task<GamePage?> GetPageDetail(string id)
    {
        // The id is URL-escaped, so an id containing a slash or space stays a single path segment.
        var resp = await GetPublic<GamePage>("/api/v1/pages/" + Uri.EscapeDataString(id));
        return resp?.Data;
    }

    /// <summary>获取联机页分类</summary>
    public async Task<List<PageCategory>> GetPageCategories()
    {
        var resp = await GetPublic<List<PageCategory>>("/api/v1/categories");
        return resp?.Data ?? new List<PageCategory>();
    }

    /// <summary>保存草稿（新建或编辑）</summary>
    public async Task<(string? id, string? error)> SaveDraft(GamePage page)
    {
        // Sends the page fields under snake_case keys through PostAuthRaw, so the response data
        // arrives as a string map from which the draft id is read.
        var resp = await PostAuthRaw("/api/v1/pages/draft", new
        {
            id = page.Id,
            name = page.Name,
            engine = page.Engine,
            style = page.Style,
            tags = page.Tags,
            price = page.Price,
            description = page.Description,
            excerpt = page.Excerpt,
            images = page.Images,
            zip_file = page.ZipFile,
            patch_url = page.PatchUrl,
            launcher_url = page.LauncherUrl,
            deploy_root = page.DeployRoot,
            launch_exe = page.LaunchExe,
            size_mb = page.SizeMb,
            pack_id = page.PackId,
            sub_id = page.SubId,
            revision_note = page.RevisionNote,
        });
        // The call succeeds only when the data map contains an id; a success without one falls
        // through and reports the server's error, or "无响应" when there is none.
        if (resp!.Success && resp.Data != null && resp.Data.TryGetValue("id", out var draftId))
            return (draftId, null);
        return (null, resp.Error ?? "无响应");
    }

    /// <summary>获取我的草稿列表（待提交）</summary>
    public async Task<List<GamePage>> GetDrafts()
    {
        var resp = await GetAuth<List<GamePage>>("/api/v1/pages/drafts");
        return resp?.Data ?? new List<GamePage>();
    }

    /// <summary>获取单个草稿详情</summary>
    public async Task<GamePage?> GetDraft(string id)
    {
        var resp = await GetAuth<GamePage>("/api/v1/pages/draft/" + Uri.EscapeDataString(id));
        return resp?.Data;
    }

    /// <summary>删除草稿</summary>
    public async Task<bool> DeleteDraft(string id)
    {
        // Delete is an alias for DeleteAuth, so the token is attached.
        var resp = await Delete<object>("/api/v1/pages/draft/" + Uri.EscapeDataString(id));
        return resp?.Success ?? false;
    }

    /// <summary>发布草稿（草稿 → 发布）</summary>
    public async Task<(bool ok, string? error)> SubmitDraft(string id)
    {
        // Posts an empty JSON object as the body and passes back the server's success flag and
        // error text.
        var resp = await PostAuth<object>("/api/v1/pages/draft/" + Uri.EscapeDataString(id) + "/submit", new { });
        return (resp?.Success ?? false, resp?.Error);
    }

    /// <summary>请求修改已发布的联机页（进入定向修改流程）</summary>
    public async Task<bool> RequestEditDraft(string id)
    {
        var resp = await PostAuth<object>("/api/v1/pages/draft/" + Uri.EscapeDataString(id) + "/request-edit", new { });
        return resp?.Success ?? false;
    }

    /// <summary>上传草稿图片（返回可用的图片 URL 列表）</summary>
    public async Task<List<string>> UploadDraftImages(string draftId, List<string> filePaths)
    {
        // All images go into one multipart request under the repeated field name "images". Paths
        // that no longer exist are skipped silently, and if none remain an empty form is still
        // posted.
        using var form = new MultipartFormDataContent();
        foreach (var path in filePaths)
        {
            if (!File.Exists(path)) continue;

            // 先压缩：缩放 + JPEG 重编码，防止单张图过大把压缩包撑破 100MB 导致上传失败
            var opt = Helpers.ImageOptimizer.TryOptimize(path);
            byte[] bytes;
            string fileName;
            string mime;
            // When optimization returns data, the re-encoded bytes and the optimizer's entry name
            // replace the original file, and the part is always labelled JPEG.
            if (opt is { } o)
            {
                bytes = o.Data;
                fileName = o.EntryName;
                mime = "image/jpeg";
            }
            else
            {
                // The fallback sends the file unchanged and picks the MIME type from the extension
                // alone; anything other than png, gif or bmp is labelled JPEG.
                bytes = await File.ReadAllBytesAsync(path);
                fileName = Path.GetFileName(path);
                mime = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                    ? "image/png"
                    : path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                        ? "image/gif"
                        : path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)
                            ? "image/bmp"
                            : "image/jpeg";
            }

            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(mime);
            form.Add(content, "images", fileName);
        }

        var url = _baseUrl + "/api/v1/pages/draft/" + Uri.EscapeDataString(draftId) + "/images";
        // Built by hand because the content is multipart, but it still goes through Send, so the
        // shared 30-second limit bounds the whole image upload.
        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
        // Values in a string-to-object map deserialize as JsonElement, which is why the checks
        // below test for a JsonElement array.
        var resp = await Send<Dictionary<string, object>>(req);

        // Only an array under urls is accepted; anything else, including a failed call, gives an
        // empty list. A JSON null entry becomes an empty string, so the list keeps the array's
        // length and order.
        if (resp?.Success == true && resp.Data != null && resp.Data.TryGetValue("urls", out var urlsObj)
            && urlsObj is JsonElement urlsElem && urlsElem.ValueKind == JsonValueKind.Array)
        {
            var result = new List<string>();
            foreach (var u in urlsElem.EnumerateArray())
                result.Add(u.GetString() ?? "");
            return result;
        }
        return new List<string>();
    }

    /// <summary>购买荣誉点购买年鉴联机页（消耗玩家积分）</summary>
    public async Task<(bool success, long deducted, string? error)> BuyPage(string pageId)
    {
        // The data is read as a raw JsonElement, so an absent or non-object payload still counts
        // as a successful purchase with 0 deducted.
        var resp = await PostAuth<JsonElement>("/api/v1/pages/buy", new { page_id = pageId });
        if (resp?.Success == true)
        {
            long deducted = 0;
            // deducted falls back to 0 when it is missing or is not an integer that fits in a
            // long.
            if (resp.Data.ValueKind == JsonValueKind.Object && resp.Data.TryGetProperty("deducted", out var d))
                deducted = d.TryGetInt64(out var v) ? v : 0;
            return (true, deducted, null);
        }
        return (false, 0, resp?.Error ?? "购买失败");
    }

    /// <summary>快速下载报价：不扣点、不计销量（仅返回本次费用→成人(300)/未成年(免费10/日)）</summary>
    public async Task<(bool ok, long cost, long sizeMb, long remainingFree, bool available, string? error)> QuoteFastDownload(string pageId)
    {
        // Quote mode is a GET on the download endpoint. Each number has a fallback when absent or
        // not numeric: cost and size_mb become 0 and remaining_free becomes -1; available is true
        // only for a JSON true.
        var resp = await GetAuth<Dictionary<string, JsonElement>>($"/api/v1/pages/download/{Uri.EscapeDataString(pageId)}?mode=quote");
        if (resp?.Success == true && resp.Data != null)
        {
            long cost = resp.Data.TryGetValue("cost", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt64() : 0;
            long sizeMb = resp.Data.TryGetValue("size_mb", out var sz) && sz.ValueKind == JsonValueKind.Number ? sz.GetInt64() : 0;
            long remainingFree = resp.Data.TryGetValue("remaining_free", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt64() : -1;
            bool available = resp.Data.TryGetValue("available", out var av) && av.ValueKind == JsonValueKind.True;
            return (true, cost, sizeMb, remainingFree, available, null);
        }
        // A failure returns the same fallbacks: -1 free downloads remaining and not available.
        return (false, 0, 0, -1, false, resp?.Error ?? "获取费用失败");
    }

    /// <summary>快速下载（年鉴正版）：扣点、返回高速下载 URL + 剩余免费额度。>260MB 自动降级慢速。大包下载用更长的单次超时</summary>
    public async Task<(bool success, long cost, string? url, long remainingFree, string? error)> FastDownload(string pageId)
    {
        var resp = await GetAuthLongTimeout<Dictionary<string, JsonElement>>($"/api/v1/pages/download/{Uri.EscapeDataString(pageId)}?mode=fast");
        if (resp?.Success == true && resp.Data != null)
        {
            long cost = resp.Data.TryGetValue("cost", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt64() : 0;
            // A success without a url key gives an empty string rather than null, so callers
            // should test for empty.
            string? url = resp.Data.TryGetValue("url", out var u) ? u.GetString() ?? "" : "";
            long remainingFree = resp.Data.TryGetValue("remaining_free", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt64() : -1;
            return (true, cost, url, remainingFree, null);
        }
        return (false, 0, null, -1, resp?.Error ?? "下载失败");
    }

    /// <summary>慢速下载（盗版搬运）：发放 15 分钟有效的慢速下载凭证 URL（仅暂存合并版→机器人，不记 page_download_log），失败返回 null</summary>
    public async Task<string?> GetSlowDownloadUrl(string pageId)
    {
        // A null hardware id is sent as an empty hwid parameter instead of being omitted.
        var hwid = Uri.EscapeDataString(Helpers.HardwareIdHelper.GetHardwareId() ?? "");
        var resp = await GetAuth<Dictionary<string, JsonElement>>($"/api/v1/pages/download/{Uri.EscapeDataString(pageId)}?mode=slow&hwid={hwid}");
        // Null on failure or when url is absent; a JSON null url also gives null.
        if (resp?.Success == true && resp.Data != null && resp.Data.TryGetValue("url", out var u))
            return u.GetString();
        return null;
    }

    /// <summary>查询引擎包签名（联机页描述里嵌入的 pack_key 对应这里的记录）</summary>
    public async Task<Helpers.EngineSignature?> GetEngineSignature(string packKey)
    {
        try
        {
            // Public lookup; a success with no data returns null, the same as a failure.
            var resp = await GetPublic<Helpers.EngineSignature>("/api/v1/engine-signatures?key=" + Uri.EscapeDataString(packKey));
            if (resp?.Success == true) return resp.Data;
        }
        catch { }
        return null;
    }

    /// <summary>列出引擎包库（mine=true 仅列出当前玩家自己上传的包）</summary>
    public async Task<List<EngineLibraryItem>?> GetEngineLibrary(bool mine = false)
    {
        try
        {
            // mine selects the authenticated endpoint with mine=1; otherwise the public list is
            // fetched without a token.
            var resp = mine
                ? await GetAuth<List<EngineLibraryItem>>("/api/v1/engine-packs?mine=1")
                : await GetPublic<List<EngineLibraryItem>>("/api/v1/engine-packs");
            // A success yields a list, empty when data is missing; null is returned only for
            // failures, so callers can tell an error from an empty library.
            if (resp?.Success == true) return resp.Data ?? new List<EngineLibraryItem>();
        }
        catch { }
        return null;
    }

    /// <summary>上传引擎整合包（multipart：file + engine/version_label 等）</summary>
    public async Task<(bool success, string? error)> UploadEnginePack(string filePath, string engine,
        string versionLabel, string title, string description)
    {
        // These checks run before any network work; title and description may be blank and are
        // sent as empty strings when null.
        if (!File.Exists(filePath)) return (false, "文件不存在");
        if (string.IsNullOrWhiteSpace(engine)) return (false, "请选择或填写引擎名");
        if (string.IsNullOrWhiteSpace(versionLabel)) return (false, "请填写小版本号");

        // No progress callback is passed, so the raw file stream is uploaded under the field
        // "file".
        using var doc = await PostFileAsync("/api/v1/engine-packs/upload", filePath, "file",
            Path.GetFileName(filePath), new[]
            {
                ("engine", engine),
                ("version_label", versionLabel),
                ("title", title ?? ""),
                ("description", description ?? "")
            }, null);
        // A null document means PostFileAsync failed and left its reason in _lastUploadError.
        if (doc == null) return (false, _lastUploadError);
        var root = doc.RootElement;
        // Only a success property set to true counts; otherwise the server's error text is
        // returned, or "上传失败" when it sent none.
        if (root.TryGetProperty("success", out var ok) && ok.GetBoolean()) return (true, null);
        var err = root.TryGetProperty("error", out var e) ? e.GetString() : "上传失败";
        return (false, err);
    }

    /// <summary>上传问题修改包（multipart：file + description + version_path + engine）。</summary>
    public async Task<(bool success, string? error)> UploadProblemVersion(string filePath, string description, string? versionPath, string? engine, Action<long,long>? onProgress = null)
    {
        // Description is required; version path and engine are optional and are sent as empty
        // strings when null.
        if (!File.Exists(filePath)) return (false, "文件不存在");
        if (string.IsNullOrWhiteSpace(description)) return (false, "请描述遇到的问题");

        // The progress callback is forwarded, so a given callback makes PostFileAsync send the
        // file through its progress-reporting wrapper.
        using var doc = await PostFileAsync("/api/v1/problem-versions/upload", filePath, "file",
            Path.GetFileName(filePath), new[]
            {
                ("description", description),
                ("version_path", versionPath ?? ""),
                ("engine", engine ?? "")
            }, onProgress);
        if (doc == null) return (false, _lastUploadError);
        var root = doc.RootElement;
        if (root.TryGetProperty("success", out var ok) && ok.GetBoolean()) return (true, null);
        var err = root.TryGetProperty("error", out var e) ? e.GetString() : "上传失败";
        return (false, err);
    }

    /// <summary>请求报价：不扣费，返回购包费用(cost)/是否自有(owned)/余额(balance)/是否已购买(price==0)</summary>
    public async Task<(bool ok, long cost, bool owned, long balance, bool price0, string? error)> QuoteEnginePackDownload(string id)
    {
        // Any failure or missing data collapses into the single message "获取费用失败", without the
        // server's own error text.
        var resp = await GetAuth<Dictionary<string, JsonElement>>("/api/v1/engine-packs/"
            + Uri.EscapeDataString(id) + "/download?mode=quote");
        if (resp?.Success != true || resp.Data == null) return (false, 0, false, 0, false, "获取费用失败");
        bool owned = resp.Data.TryGetValue("owned", out var oe) && oe.ValueKind == JsonValueKind.True;
        // Local helper that reads a numeric key as a long, or 0 when absent or not numeric; price0
        // is therefore also true when price is missing.
        long L(string k) => resp.Data.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
        long price = L("price");
        return (true, L("cost"), owned, L("balance"), price == 0, null);
    }

    /// <summary>把下载会话的二进制流保存到本地文件（带 .part 临时文件 + 进度回调）。
    /// 用于请求报价成功后的真正下载阶段。</summary>
    public async Task<bool> DownloadToFile(string url, string destPath,
        Action<long,long>? onProgress = null, CancellationToken ct = default)
    {
        try
        {
            // Uses its own client with a one-hour limit. Headers-only completion lets the body
            // stream to disk instead of being buffered in memory. The URL is used as given,
            // without the base URL and without a token.
            using var http = new HttpClient { Timeout = TimeSpan.FromHours(1) };
            using var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!res.IsSuccessStatusCode)
            {
                _lastUploadError = "下载失败 (HTTP " + (int)res.StatusCode + ")";
                return false;
            }
            // Without a Content-Length header, the total passed to onProgress is 0, so callers
            // must handle an unknown total.
            var total = res.Content.Headers.ContentLength ?? 0;
            var dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // Data goes to a .part file first and replaces destPath only after the whole body is
            // written, so an interrupted download never leaves a truncated file under the final
            // name.
            var tmp = destPath + ".part";
            using var stream = await res.Content.ReadAsStreamAsync(ct);
            using var fs = File.Create(tmp);
            var buf = new byte[81920];
            long read = 0; int n;
            while ((n = await stream.ReadAsync(buf, ct)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, n), ct);
                read += n;
                // Progress is reported after every chunk, each up to 81,920 bytes, with the
                // running byte count.
                onProgress?.Invoke(read, total);
            }
            // Closed explicitly because the using declaration would release the handle only at
            // method exit, and the open handle would block the rename.
            fs.Close();
            // overwrite replaces any existing file at destPath.
            File.Move(tmp, destPath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            // Cancellation through ct also lands here and is reported as a failure with its
            // message; the partial .part file is removed, and any delete error is ignored.
            _lastUploadError = ex.Message;
            try { File.Delete(destPath + ".part"); } catch { }
            return false;
        }
    }

    /// <summary>下载引擎整合包（带 Bearer，流式保存到 destPath 文件，支持进度回调/取消）</summary>
    public async Task<(bool success, string? error, long cost)> DownloadEnginePack(string id,
        string destPath, Action<long, long>? onProgress = null, CancellationToken ct = default)
    {
        try
        {
            // Works like DownloadToFile but builds the URL from the base URL, sends the token, and
            // returns errors directly instead of through LastError.
            using var http = new HttpClient { Timeout = System.TimeSpan.FromHours(1) };
            using var req = new HttpRequestMessage(HttpMethod.Get,
                _baseUrl + "/api/v1/engine-packs/" + Uri.EscapeDataString(id) + "/download");
            if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!res.IsSuccessStatusCode)
            {
                // 402 = 贡献点不足，读取返回的 error 文案向玩家展示
                string body = "";
                // Reading the body is best-effort; if it fails, the body stays empty and the
                // status-based message is used.
                try { body = await res.Content.ReadAsStringAsync(ct); } catch { }
                if (res.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        // Only a string error is shown; otherwise the fixed "贡献点不足" text follows.
                        if (doc.RootElement.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String)
                            return (false, er.GetString(), 0);
                    }
                    catch { }
                    return (false, "贡献点不足，无法下载", 0);
                }
                // A 401 gets a sign-in prompt; any other status reports its numeric code.
                return (false, res.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "请先登录 DORROLIX 账号" : "下载失败 (HTTP " + (int)res.StatusCode + ")", 0);
            }
            long cost = 0;
            // The charge comes from the X-Engine-Pack-Cost response header; when the header is
            // absent or not an integer, cost stays 0.
            if (res.Headers.TryGetValues("X-Engine-Pack-Cost", out var costHeaders)
                && long.TryParse(costHeaders.FirstOrDefault(), out var c)) cost = c;
            var total = res.Content.Headers.ContentLength ?? 0;
            var dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            var tmp = destPath + ".part";
            using var stream = await res.Content.ReadAsStreamAsync(ct);
            using var fs = File.Create(tmp);
            var buffer = new byte[81920];
            long read = 0;
            int n;
            while ((n = await stream.ReadAsync(buffer, ct)) > 0)
            {
                await fs.WriteAsync(buffer, 0, n, ct);
                read += n;
                onProgress?.Invoke(read, total);
            }
            fs.Close();
            File.Move(tmp, destPath, overwrite: true);
            return (true, null, cost);
        }
        catch (Exception ex)
        {
            // The .part file is removed on any failure, including cancellation; destPath is
            // replaced only after a complete download.
            try { File.Delete(destPath + ".part"); } catch { }
            return (false, ex.Message, 0);
        }
    }
/// <summary>获取我已购买的联机页 ID 列表</summary>
    public async Task<List<string>> GetPurchasedPages()
    {
        // Authenticated; a failure gives an empty list, the same as having no purchases.
        var resp = await GetAuth<List<string>>("/api/v1/pages/purchased");
        return resp?.Data ?? new List<string>();
    }

    /// <summary>获取我发布的已上架联机页（用于收入统计）</summary>
    public async Task<List<GamePage>> GetPublishedPages()
    {
        // Authenticated; a failure gives an empty list.
        var resp = await GetAuth<List<GamePage>>("/api/v1/pages/published");
        return resp?.Data ?? new List<GamePage>();
    }

    /// <summary>获取我的联机页（created 含草稿/待提交/已拒绝 + 已上架）</summary>
    public async Task<List<GamePage>> GetMyPages()
    {
        // Authenticated; a failure gives an empty list.
        var resp = await GetAuth<List<GamePage>>("/api/v1/pages/my-pages");
        return resp?.Data ?? new List<GamePage>();
    }

    /// <summary>获取我的累计收入（sales = 销售额，sale_count = 销量）</summary>
    public async Task<(double value, int count)> GetRevenue()
    {
        // Reads the same revenue endpoint as GetMyEarnings but keeps only sales and sale_count; a
        // missing or non-numeric value becomes 0.
        var resp = await GetAuth<Dictionary<string, System.Text.Json.JsonElement>>("/api/v1/pages/revenue");
        if (resp?.Success == true && resp.Data != null)
        {
            double value = resp.Data.TryGetValue("sales", out var v) && v.TryGetDouble(out var d) ? d : 0;
            int count = resp.Data.TryGetValue("sale_count", out var c) && c.TryGetInt32(out var i) ? i : 0;
            return (value, count);
        }
        return (0, 0);
    }

    /// <summary>我的收益（直接收入 + 引擎联机包抽成明细 + 引擎包库累计收入）</summary>
    public async Task<MyEarnings?> GetMyEarnings()
    {
        // Same endpoint as GetRevenue, deserialized into the full earnings model; null unless the
        // call succeeded.
        var resp = await GetAuth<MyEarnings>("/api/v1/pages/revenue");
        return resp?.Success == true ? resp.Data : null;
    }

    /// <summary>获取我的荣誉点资金流明细（永久；联机支出/购买支出/联机收入/短缺折扣）</summary>
    public async Task<List<StoneLedgerEntry>> GetStoneLedger()
    {
        // Authenticated; a failure gives an empty list.
        var resp = await GetAuth<List<StoneLedgerEntry>>("/api/v1/player/stone-ledger");
        return resp?.Data ?? new List<StoneLedgerEntry>();
    }

    /// <summary>获取充值档位（服务端配置；无数据时前端走硬编码兜底）</summary>
    public async Task<List<RechargeTier>> GetRechargePlans()
    {
        // Authenticated; a failure gives an empty list, the same as having no configured plans.
        var resp = await GetAuth<List<RechargeTier>>("/api/v1/player/recharge/plans");
        return resp?.Data ?? new List<RechargeTier>();
    }

    /// <summary>发起充值 → 返回支付包 pay.html 的 URL（金额单位：元）</summary>
    public async Task<(bool success, RechargeOrder? order, string? error)> CreateRecharge(double amount, string payType)
    {
        // amount is sent as a double alongside pay_type; the order is returned only when the call
        // succeeds with data.
        var resp = await PostAuth<RechargeOrder>("/api/v1/player/recharge", new { amount, pay_type = payType });
        if (resp?.Success == true && resp.Data != null)
            return (true, resp.Data, null);
        return (false, null, resp?.Error ?? "充值失败");
    }

    /// <summary>我的订单/交易记录（购买支出 + 收入）</summary>
    public async Task<List<PurchaseOrder>> GetMyOrders()
    {
        var resp = await GetAuth<List<PurchaseOrder>>("/api/v1/pages/my-orders");
        return resp?.Data ?? new List<PurchaseOrder>();
    }

    /// <summary>
    /// Result of CheckPackAsync. Fields default to false or empty strings; when the check fails,
    /// Error is set and the other fields keep those defaults.
    /// </summary>
    public sealed class PackCheckResult
    {
        public bool Exists;
        public string PageId = "";
        public string ZipUrl = "";
        public bool Revision;
        public bool OwnedByMe;
        public bool MainOwnedByMe;
        public string Status = "";
        public bool Submitted;
        public string? Error;
        public string MainOwnerName = "";
    }

    /// <summary>检查 pack_id+sub_id 是否已有记录</summary>
    public async Task<PackCheckResult> CheckPackAsync(string packId, string subId, string? pageId = null)
    {
        var r = new PackCheckResult();
        try
        {
            // Built by hand on the shared client instead of through Send, so each flag can be read
            // from the raw JSON; the token is attached when present.
            var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/v1/pages/check-pack");
            // Null ids are sent as empty strings.
            req.Content = System.Net.Http.Json.JsonContent.Create(new { pack_id = packId ?? "", sub_id = subId ?? "", page_id = pageId ?? "" });
            if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
            using var res = await _http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // A missing or false success stops here with the server's error, or "查询失败" when there
            // is none.
            if (!doc.RootElement.TryGetProperty("success", out var ok) || !ok.GetBoolean())
            {
                r.Error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "查询失败";
                return r;
            }
            // GetProperty throws when data is absent; the catch below handles that exception and
            // stores its message in Error.
            var d = doc.RootElement.GetProperty("data");
            // B is true only for a JSON true, and S returns empty for any non-string, so absent or
            // mistyped fields read as false or empty.
            bool B(string name) => d.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True;
            string S(string name) => d.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
            r.Exists = B("exists");
            r.Revision = B("revision");
            r.OwnedByMe = B("owned_by_me");
            r.MainOwnedByMe = B("main_owned_by_me");
            r.Submitted = B("submitted");
            r.PageId = S("page_id");
            r.ZipUrl = S("zip_url");
            r.Status = S("status");
            r.MainOwnerName = S("main_owner_name");
            // Submitted is also set to true when status is "submitted", so either signal counts.
            if (r.Status == "submitted") r.Submitted = true;
        }
        catch (Exception ex) { r.Error = ex.Message; }
        return r;
    }

    /// <summary>上传 zip 并返回服务端 URL</summary>
    public Task<(string? url, string? error)> UploadPageZip(string filePath, string? uploadName = null)
        => UploadPageZip(filePath, uploadName, null);

    /// <summary>上传 zip 并返回服务端 URL，支持进度回调 onProgress(已发送字节, 总字节)</summary>
    public async Task<(string? url, string? error)> UploadPageZip(string filePath, string? uploadName, Action<long,long>? onProgress)
    {
        if (!File.Exists(filePath)) return (null, "文件不存在");
        // Sent under the form field "zip"; when uploadName is given, it replaces the local file
        // name in the part's file name.
        using var doc = await PostFileAsync("/api/v1/pages/upload-zip", filePath, "zip",
            uploadName ?? Path.GetFileName(filePath), null, onProgress);
        if (doc == null) return (null, _lastUploadError);
        var root = doc.RootElement;
        // Success needs both success true and a url property; a success without url falls through
        // to the error checks and ends as "上传失败".
        if (root.TryGetProperty("success", out var ok) && ok.GetBoolean() && root.TryGetProperty("url", out var u))
            return (u.GetString(), null);
        if (root.TryGetProperty("error", out var e))
            return (null, e.GetString());
        return (null, "上传失败");
    }

    public async Task<(string? url, string? error)> UploadPatch(string filePath, string gameId)
    {
        if (!File.Exists(filePath)) return (null, "补丁文件不存在");
        // Sent under the field "patch" with game_id as the only extra field and no progress
        // reporting.
        using var doc = await PostFileAsync("/api/v1/games/patch-upload", filePath, "patch",
            Path.GetFileName(filePath), new[] { ("game_id", gameId) }, null);
        if (doc == null) return (null, _lastUploadError);
        var root = doc.RootElement;
        if (root.TryGetProperty("success", out var ok) && ok.GetBoolean() && root.TryGetProperty("url", out var u))
            return (u.GetString(), null);
        // An absent or blank error falls back to the recorded HTTP status; for example, a 413
        // reply gives "上传失败 (HTTP 413)".
        var err = root.TryGetProperty("error", out var e) ? e.GetString() : null;
        if (string.IsNullOrWhiteSpace(err))
            err = $"上传失败 (HTTP {_lastUploadStatus})";
        return (null, err);
    }

    public async Task<(bool success, string? error)> DeletePatch(string gameId)
    {
        // The game id is escaped into the query, and the DELETE goes out on the shared client with
        // the token attached when set.
        var req = new HttpRequestMessage(HttpMethod.Delete, _baseUrl + "/api/v1/games/patch-upload?game_id=" + Uri.EscapeDataString(gameId));
        if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
        try
        {
            // The HTTP status is not checked; the result rests on the JSON body, and a body that
            // is not JSON throws into the catch, which returns the exception text.
            var res = await _http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("success", out var ok) && ok.GetBoolean())
                return (true, null);
            var err = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "删除失败";
            return (false, err);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public async Task<string?> RenamePageZip(string oldUrl, string postId)
    {
        // postId is inserted into a fixed static path with a fixed prefix and the .ggmz extension;
        // the server's reply decides the final url.
        var newUrl = $"/static/zips/DORROLIX_{postId}.ggmz";
        var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/v1/pages/rename-zip");
        req.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { old_url = oldUrl, new_url = newUrl }), System.Text.Encoding.UTF8, "application/json");
        if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
        try
        {
            var res = await _http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("success", out var ok) && ok.GetBoolean())
                if (doc.RootElement.TryGetProperty("url", out var u))
                    return u.GetString();
        }
        catch { }
        // Any failure gives null, including a body that is not JSON or a success without a url.
        return null;
    }

    /// <summary>注册分享码到服务端，返回分享码信息（null 表示失败）</summary>
    public async Task<ShareCodeResponse?> RegisterShareCode(string hwid)
    {
        // Public call; a failed call returns null.
        var resp = await PostPublic<ShareCodeResponse>("/api/v1/sharecode", new { hwid });
        return resp?.Data;
    }

    /// <summary>评价推荐游戏：vote=1点赞 -1点踩 0取消。成功返回最新 (likes, dislikes)，失败（含 429 限流）返回 null。</summary>
    public async Task<(int likes, int dislikes)?> VoteGame(string gameId, int vote)
    {
        // The data deserializes as a string-to-int map, and both counts must be present; an error
        // body, such as a rate-limit reply, yields no counts and returns null.
        var resp = await PostPublic<Dictionary<string, int>>("/api/v1/games/vote", new { game_id = gameId, vote });
        if (resp?.Data != null && resp.Data.TryGetValue("likes", out var l) && resp.Data.TryGetValue("dislikes", out var d))
            return (l, d);
        return null;
    }

    /// <summary>查询推荐游戏的赞踩数（展示用）。</summary>
    public async Task<(int likes, int dislikes)?> GetGameVotes(string gameId)
    {
        // The game id is escaped into the query string; the result is null unless both counts come
        // back.
        var resp = await GetPublic<Dictionary<string, int>>("/api/v1/games/vote?game_id=" + Uri.EscapeDataString(gameId));
        if (resp?.Data != null && resp.Data.TryGetValue("likes", out var l) && resp.Data.TryGetValue("dislikes", out var d))
            return (l, d);
        return null;
    }

    #endregion

    /// <summary>
    /// Public helpers send no Authorization header even when a token is stored.
    /// </summary>
    private Task<ApiResponse<T>?> GetPublic<T>(string path)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        return Send<T>(req);
    }

    private Task<ApiResponse<T>?> PostPublic<T>(string path, object body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return Send<T>(req);
    }

    /// <summary>
    /// The token is attached only when one is set, so an unauthenticated call still goes out and
    /// the server decides how to answer.
    /// </summary>
    private Task<ApiResponse<T>?> GetAuth<T>(string path)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
        return Send<T>(req);
    }

    /// <summary>大包下载专用：5 分钟超时的单次请求（默认 _http 30s 会截断 > 某 MB 的文件）</summary>
    private async Task<ApiResponse<T>?> GetAuthLongTimeout<T>(string path)
    {
        try
        {
            // A one-off client with a 5-minute limit, disposed after the call; the path is
            // resolved against BaseAddress instead of being concatenated.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            if (_baseUrl != null) http.BaseAddress = new Uri(_baseUrl);
            using var req = new HttpRequestMessage(HttpMethod.Get, path);
            if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
            var res = await http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            // As in Send, the HTTP status is ignored and the body alone decides; exceptions become
            // a failed envelope with the scrubbed message.
            return JsonSerializer.Deserialize<ApiResponse<T>>(body);
        }
        catch (Exception ex)
        {
            return new ApiResponse<T> { Success = false, Error = CleanError(ex.Message) };
        }
    }

    private Task<ApiResponse<T>?> PostAuth<T>(string path, object body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
        return Send<T>(req);
    }

    /// <summary>
    /// Variant of PostAuth fixed to a string-to-string data map, which SaveDraft uses to read the
    /// returned id.
    /// </summary>
    private Task<ApiResponse<Dictionary<string, string>>?> PostAuthRaw(string path, object body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
        return Send<Dictionary<string, string>>(req);
    }

    private Task<ApiResponse<T>?> DeleteAuth<T>(string path)
    {
        var req = new HttpRequestMessage(HttpMethod.Delete, _baseUrl + path);
        if (_token != null) req.Headers.Add("Authorization", $"Bearer {_token}");
        return Send<T>(req);
    }

    /// <summary>Like Send but preserves the actual error message from the server</summary>
    private async Task<(T? data, string? error)> PostWithError<T>(string path, object body)
    {
        // Three outcomes: no envelope gives the connection message, an unsuccessful envelope gives
        // the server's error or "未知错误", and a success gives the data with a null error.
        var resp = await PostAuth<T>(path, body);
        if (resp == null)
            return (default, "无法连接服务器，请检查网络或服务器地址");
        if (!resp.Success)
            return (default, resp.Error ?? "未知错误");
        return (resp.Data, null);
    }

    private async Task<(T? data, string? error)> PostWithErrorPublic<T>(string path, object body)
    {
        // Same mapping as PostWithError, but without the token.
        var resp = await PostPublic<T>(path, body);
        if (resp == null)
            return (default, "无法连接服务器，请检查网络或服务器地址");
        if (!resp.Success)
            return (default, resp.Error ?? "未知错误");
        return (resp.Data, null);
    }

    private async Task<(bool success, string? error)> PostWithErrorRaw(string path, object body)
    {
        // Only the flag and error are kept; the server's error is passed through as is and may be
        // null even on failure.
        var resp = await PostAuth<object>(path, body);
        if (resp == null)
            return (false, "无法连接服务器，请检查网络或服务器地址");
        return (resp.Success, resp.Error);
    }

    private Task<ApiResponse<T>?> DeletePublic<T>(string path)
    {
        var req = new HttpRequestMessage(HttpMethod.Delete, _baseUrl + path);
        return Send<T>(req);
    }

    /// <summary>
    /// Plain aliases, so Get and Delete attach the token whenever one is stored.
    /// </summary>
    private Task<ApiResponse<T>?> Get<T>(string path) => GetAuth<T>(path);
    private Task<ApiResponse<T>?> Delete<T>(string path) => DeleteAuth<T>(path);

    // 清理错误消息中的内网/外网 IP，避免暴露服务器地址
    private static string CleanError(string? msg)
    {
        // Blank input, including null, is returned unchanged. Every run of four dot-separated
        // groups of 1 to 3 digits, plus any :port, becomes the placeholder, so the rest of the
        // message keeps its wording; version-like strings with four numeric parts are replaced as
        // well.
        if (string.IsNullOrWhiteSpace(msg)) return msg!;
        // 匹配 IPv4 地址 + 可选端口
        return System.Text.RegularExpressions.Regex.Replace(msg,
            @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}(:\d+)?\b",
            "[服务器]");
    }

    /// <summary>
    /// Main path for most API calls: one shared client, no status check, and the body deserialized
    /// into the envelope. Any exception, including a timeout or a body that is not JSON, becomes a
    /// failed envelope with the scrubbed message, so callers get null only when the body is the
    /// JSON literal null.
    /// </summary>
    private async Task<ApiResponse<T>?> Send<T>(HttpRequestMessage req)
    {
        try
        {
            // With no cancellation token, the shared client's 30-second limit is the only limit.
            var res = await _http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<ApiResponse<T>>(body);
        }
        catch (Exception ex)
        {
            return new ApiResponse<T> { Success = false, Error = CleanError(ex.Message) };
        }
    }

    // 从 HTTP 响应体里提取 { "error": "..." }。解析失败返回 null
    public static string? ParseErrorMessage(string? body)
    {
        // Static helper for callers that hold a raw body. It returns the error text only when it
        // is a non-blank string, and null for blank input, a body that is not JSON, a missing key,
        // or an error value that is not a string.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e))
            {
                var s = e.GetString();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Disposes both long-lived clients; the per-call clients in the download, probe and
    /// long-timeout methods are already disposed by their using declarations.
    /// </summary>
    public void Dispose()
    {
        _http?.Dispose();
        _uploadHttp?.Dispose();
    }
}
