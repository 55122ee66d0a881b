// Stand-in for the platform backend: accounts, sessions, the points ledger and orders (in memory).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObbeLix.StubServer;

public sealed partial class Backend
{
    private sealed class User
    {
        public string Name = "", Salt = "", Hash = "", Profile = "", PermanentGameId = "";
        public DateTime CreatedAt = DateTime.UtcNow;
        public DateTime? LastLoginAt;
        public long Balance;
        public int GamesHosted;
        public HashSet<string> Pages = new(), Packs = new();
        public List<object> Ledger = new(), Orders = new();
    }

    private readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _tokens = new();    // live token → user name
    private readonly Dictionary<string, string> _replaced = new();  // token replaced by a later login

    private static string HashPassword(string salt, string password)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + password)));

    private string NewSession(User u)
    {
        // One live token per user: the previous one now answers "session_replaced".
        foreach (var old in _tokens.Where(t => t.Value == u.Name).Select(t => t.Key).ToList())
        {
            _tokens.Remove(old);
            _replaced[old] = u.Name;
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _tokens[token] = u.Name;
        u.LastLoginAt = DateTime.UtcNow;
        return token;
    }

    /// <summary>The signed-in user of the request, or null with the error text the client parses.</summary>
    private User? Who(HttpContext ctx, out string error)
    {
        error = "player authentication required";
        var h = ctx.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        var token = h[7..].Trim();
        lock (_lock)
        {
            if (_tokens.TryGetValue(token, out var name)) return _users[name];
            if (_replaced.ContainsKey(token)) error = "session_replaced";
        }
        return null;
    }

    private static object Login(User u, string token) => new
    {
        token,
        username = u.Name,
        permanent_game_id = u.PermanentGameId,
        vip_expires_at = "",
    };

    private void AddLedger(User u, string type, string reference, long amount)
        => u.Ledger.Add(new { type, @ref = reference, amount, balance = u.Balance, created_at = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") });

    private void MapAccounts(RouteGroupBuilder api)
    {
        api.MapPost("/player/register", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var name = Str(b, "username").Trim();
            var password = Str(b, "password");
            if (name.Length == 0 || password.Length == 0) return Fail("username and password required");
            // The optional transfer fields are kept as the JSON string PlayerInfo.profile carries.
            var profile = JsonSerializer.Serialize(new[] { "real_name", "q1", "a1", "q2", "a2", "birth" }.ToDictionary(k => k, k => Str(b, k)));
            IResult res;
            lock (_lock)
            {
                // The client gives its admin tools to this name (AccountRoles); the stand-in has no admin account.
                if (_users.ContainsKey(name) || name.Equals("admin_user", StringComparison.OrdinalIgnoreCase)) res = Fail("username already exists");
                else
                {
                    var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                    var u = new User { Name = name, Salt = salt, Hash = HashPassword(salt, password), Profile = profile };
                    _users[name] = u;
                    res = Ok(Login(u, NewSession(u)));
                }
            }
            return res;
        });

        api.MapPost("/player/login", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            IResult res;
            lock (_lock)
            {
                res = _users.TryGetValue(Str(b, "username").Trim(), out var u) && u.Hash == HashPassword(u.Salt, Str(b, "password"))
                    ? Ok(Login(u, NewSession(u)))
                    : Fail("invalid credentials", 401);
            }
            return res;
        });

        api.MapGet("/player/me", (HttpContext ctx) =>
        {
            var u = Who(ctx, out var err);
            if (u == null) return Fail(err, 401);
            lock (_lock)
                return Ok(new
                {
                    username = u.Name,
                    permanent_game_id = u.PermanentGameId,
                    vip_expires_at = "",
                    vip_recharge_url = "",
                    spirit_stones = u.Balance,
                    profile = u.Profile,
                    created_at = u.CreatedAt,
                    last_login_at = u.LastLoginAt,
                    total_games_hosted = u.GamesHosted,
                    total_traffic_bytes = 0L,
                });
        });

        api.MapPost("/player/change-password", async (HttpContext ctx) =>
        {
            var u = Who(ctx, out var err);
            var b = await Body(ctx);
            IResult res;
            lock (_lock)
            {
                if (u == null) res = Fail(err, 401);
                else if (u.Hash != HashPassword(u.Salt, Str(b, "old_password"))) res = Fail("invalid credentials");
                else if (Str(b, "new_password").Length == 0) res = Fail("new password required");
                else { u.Hash = HashPassword(u.Salt, Str(b, "new_password")); res = Ok(); }
            }
            return res;
        });

        // The stand-in sends no mail: it only tells whether the account exists (status code is read).
        api.MapPost("/player/forgot-password", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            bool known;
            lock (_lock) known = _users.ContainsKey(Str(b, "username").Trim());
            return known ? Ok() : Fail("user not found", 404);
        });

        api.MapGet("/player/stone-ledger", (HttpContext ctx) =>
        {
            var u = Who(ctx, out var err);
            if (u == null) return Fail(err, 401);
            lock (_lock) return Ok(u.Ledger.ToList());
        });

        api.MapGet("/pages/my-orders", (HttpContext ctx) =>
        {
            var u = Who(ctx, out var err);
            if (u == null) return Fail(err, 401);
            lock (_lock) return Ok(u.Orders.ToList());
        });
    }
}
