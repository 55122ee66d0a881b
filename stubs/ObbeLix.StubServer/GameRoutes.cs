// Stand-in for the platform backend: share codes, hosted games (listed while their heartbeat lives),
// connecting, votes, patches and the relay list. The relay (frps) itself is not here: create-game
// returns the frpc configuration and relay ports built from the "Relay" settings.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ObbeLix.StubServer;

public sealed partial class Backend
{
    private static readonly int[] LocalPorts = { 7000, 7100, 7200 };

    private sealed class Game
    {
        public string Id = "", Hwid = "";
        public string? Owner;
        public JsonObject Info = new();
        public bool Closed;
        public DateTime StartedAt, LastBeat;
        public bool Reachable = true;
        public HashSet<string> Players = new();
        public Dictionary<string, int> Votes = new();
    }

    private readonly Dictionary<string, string> _shareCodes = new();   // hwid → share code
    private readonly Dictionary<string, Game> _games = new();          // share code → game
    private readonly Dictionary<string, int[]> _remotePorts = new();   // share code → relay ports

    private TimeSpan HeartbeatTtl => TimeSpan.FromSeconds(_cfg.GetValue("Games:HeartbeatSeconds", 90));
    private bool Alive(Game g) => !g.Closed && DateTime.UtcNow - g.LastBeat <= HeartbeatTtl;
    private string RelayHost(HttpContext ctx) => _cfg["Relay:Host"] is { Length: > 0 } h ? h : ctx.Request.Host.Host;

    private static string Uptime(TimeSpan t)
        => t.Days > 0 ? $"{t.Days}d {t.Hours}h {t.Minutes}m" : t.Hours > 0 ? $"{t.Hours}h {t.Minutes}m" : $"{t.Minutes}m";

    private string FrpcConfig(HttpContext ctx, string code, int[] remote)
    {
        var lines = new List<string>
        {
            $"serverAddr = \"{RelayHost(ctx)}\"",
            $"serverPort = {_cfg.GetValue("Relay:FrpPort", 7001)}",
        };
        if (_cfg["Relay:Token"] is { Length: > 0 } token) lines.Add($"auth.token = \"{token}\"");
        for (var i = 0; i < LocalPorts.Length; i++)
            lines.AddRange(new[]
            {
                "", "[[proxies]]", $"name = \"{code}-{LocalPorts[i]}\"", "type = \"tcp\"",
                "localIP = \"127.0.0.1\"", $"localPort = {LocalPorts[i]}", $"remotePort = {remote[i]}",
            });
        return string.Join("\n", lines) + "\n";
    }

    private void MapGames(RouteGroupBuilder api)
    {
        api.MapPost("/sharecode", async (HttpContext ctx) =>
        {
            var hwid = Str(await Body(ctx), "hwid").Trim();
            if (hwid.Length == 0) return Fail("hwid required");
            lock (_lock)
            {
                var isNew = !_shareCodes.TryGetValue(hwid, out var code);
                while (code == null || (isNew && _shareCodes.ContainsValue(code)))
                    code = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 4);
                _shareCodes[hwid] = code;
                return Ok(new { share_code = code, is_new = isNew });
            }
        });

        api.MapPost("/games", async (HttpContext ctx) =>
        {
            var user = Who(ctx, out _);
            var b = await Body(ctx);
            var hwid = Str(b, "hwid");
            var code = Str(b, "share_code");
            lock (_lock)
            {
                if (!_shareCodes.TryGetValue(hwid, out var registered) || registered != code)
                    return Fail("share_code not registered");
                if (!_remotePorts.TryGetValue(code, out var remote))
                {
                    var first = _cfg.GetValue("Relay:PortBase", 20000) + _remotePorts.Count * LocalPorts.Length;
                    _remotePorts[code] = remote = LocalPorts.Select((_, i) => first + i).ToArray();
                }
                var now = DateTime.UtcNow;
                if (!_games.TryGetValue(code, out var g) || !Alive(g))
                    _games[code] = g = new Game { Id = code, StartedAt = now };
                g.Hwid = hwid;
                g.Info = b;
                g.Closed = false;
                g.LastBeat = now;
                // A signed-in host binds the game to the account (its permanent game id).
                if (user != null && g.Owner != user.Name)
                {
                    g.Owner = user.Name;
                    user.PermanentGameId = code;
                    user.GamesHosted++;
                }
                return Ok(new { game_id = code, frpc_config = FrpcConfig(ctx, code, remote), relay_host = RelayHost(ctx) });
            }
        });

        api.MapPost("/games/heartbeat", async (HttpContext ctx) =>
        {
            var id = Str(await Body(ctx), "game_id");
            lock (_lock)
            {
                if (!_games.TryGetValue(id, out var g) || !Alive(g)) return Fail("game not found");
                g.LastBeat = DateTime.UtcNow;
                return Ok();
            }
        });

        api.MapPost("/games/status", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            lock (_lock)
            {
                if (!_games.TryGetValue(Str(b, "game_id"), out var g)) return Fail("game not found");
                g.Reachable = b["reachable"]?.GetValue<bool>() ?? true;
                return Ok();
            }
        });

        api.MapGet("/games/{id}/connections", (string id) =>
        {
            lock (_lock)
            {
                if (!_games.TryGetValue(id, out var g)) return Fail("game not found");
                return Ok(new
                {
                    count = Alive(g) ? g.Players.Count : 0,
                    is_guest = g.Owner == null,
                    guest_max_limit = g.Owner == null ? _cfg.GetValue("Games:GuestMaxPlayers", 0) : 0,
                });
            }
        });

        api.MapDelete("/games/{id}", async (HttpContext ctx, string id) =>
        {
            var hwid = Str(await Body(ctx), "hwid");
            lock (_lock)
            {
                if (!_games.TryGetValue(id, out var g)) return Fail("game not found");
                if (hwid.Length == 0 || hwid != g.Hwid) return Fail("not the host of this game", 403);
                g.Closed = true;
                return Ok();
            }
        });

        api.MapGet("/games/public", (HttpContext ctx) =>
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                var list = _games.Values.Where(Alive).OrderBy(g => g.StartedAt).Select(g => new
                {
                    game_id = g.Id,
                    game_name = Str(g.Info, "game_name"),
                    server_name = Str(g.Info, "server_name"),
                    announcement = Str(g.Info, "announcement"),
                    engine = Str(g.Info, "engine"),
                    game_reachable = g.Reachable,
                    latency_ms = 0,
                    popularity = g.Players.Count + g.Votes.Values.Sum(),
                    uptime = Uptime(now - g.StartedAt),
                    is_pinned = false,
                }).ToList();
                return Ok(new { data = list });
            }
        });

        api.MapPost("/games/connect", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            lock (_lock)
            {
                if (!_games.TryGetValue(Str(b, "game_id"), out var g)) return Fail("game not found", 404);
                if (!Alive(g)) return Fail("game closed", 410);
                if (Str(b, "hwid") is { Length: > 0 } player) g.Players.Add(player);
                // Direct mode: players reach the host itself on the same ports.
                var direct = g.Info["direct"]?.GetValue<bool>() == true && Str(g.Info, "game_host").Length > 0;
                var remote = _remotePorts[g.Id];
                return Ok(new
                {
                    game_name = Str(g.Info, "game_name"),
                    server_name = Str(g.Info, "server_name"),
                    announcement = Str(g.Info, "announcement"),
                    patch_url = Str(g.Info, "patch_url"),
                    engine = Str(g.Info, "engine"),
                    relay_host = direct ? Str(g.Info, "game_host") : RelayHost(ctx),
                    relay_ports = LocalPorts.Select((p, i) => new { local_port = p, remote_port = direct ? p : remote[i] }),
                });
            }
        });

        // One vote per caller address and game: 1 like, -1 dislike, 0 withdraws.
        api.MapPost("/games/vote", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var vote = Math.Clamp(b["vote"]?.GetValue<int>() ?? 0, -1, 1);
            var voter = ctx.Connection.RemoteIpAddress?.ToString() ?? "";
            lock (_lock)
            {
                if (!_games.TryGetValue(Str(b, "game_id"), out var g)) return Fail("game not found");
                if (vote == 0) g.Votes.Remove(voter); else g.Votes[voter] = vote;
                return Ok(new { likes = g.Votes.Values.Count(v => v > 0), dislikes = g.Votes.Values.Count(v => v < 0) });
            }
        });

        api.MapPost("/games/patch-upload", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var id = form["game_id"].ToString();
            var file = form.Files["patch"];
            lock (_lock)
                if (!_games.ContainsKey(id)) return Fail("game not found");
            if (file == null) return Fail("patch file required");
            var rel = SaveFile(file, "static/patches", id + ".zip");
            return Results.Json(new { success = true, url = $"{Root(ctx)}/{rel}" });
        });

        api.MapDelete("/games/patch-upload", (string game_id) =>
        {
            var path = Path.Combine(_staticDir, "patches", Path.GetFileName(game_id) + ".zip");
            if (!File.Exists(path)) return Fail("patch not found");
            File.Delete(path);
            return Ok();
        });

        api.MapGet("/relay-servers", (HttpContext ctx) => Ok(new[]
        {
            new { id = 1L, name = "relay", host = RelayHost(ctx), frp_port = _cfg.GetValue("Relay:FrpPort", 7001), is_default = true, status = "online" },
        }));
    }
}
