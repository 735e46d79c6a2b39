/*
 * Stand-in for the game company's login server (/auth/...): password and refresh grants with
 * rotating refresh tokens, service-scoped access tokens (account, social, game per server),
 * handoff codes for the game, the Steam link (PKCE S256) through a stand-in Steam sign-in,
 * password reset codes and the realm directory. All tokens and codes live in memory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Keeps all tokens, sessions and codes in four dictionaries guarded by one lock, and the endpoints
/// act on accounts only through those dictionaries and Store. A Sess is shared by its refresh token
/// and the access tokens issued with it, so marking it Dead makes UserOf refuse those tokens at
/// once; logout and password reset end sessions that way. Answer stores a new refresh token for the
/// same session each time it grants, and a presented refresh token is removed before anything else
/// is checked. Handoff, Steam and reset codes share one table, told apart by What and bounded by
/// Exp: handoff and Steam codes are removed when presented, valid or not, while a reset code is
/// removed only when the reset succeeds. Failed password logins are counted per client address and
/// lowercased name over a five-minute window.
/// </summary>
static class Login
{
    public const int AccessSec = 900, SocialSec = 900, GameSec = 900;
    /// <summary>The Steam user that the stand-in Steam sign-in reports (one browser, one Steam account).</summary>
    const string SteamUser = "76561198000000001";

    sealed record Sess(string User, DateTime AuthAt) { public bool Dead; }
    sealed record Tok(string User, string Aud, Sess S, DateTime Exp, string Server = "");
    sealed record Code(string User, string What, DateTime Exp, string Extra = "");

    static readonly object gate = new();
    static readonly Dictionary<string, Tok> access = new();
    static readonly Dictionary<string, Sess> refresh = new();
    static readonly Dictionary<string, Code> codes = new();          // handoff, steam, reset
    static readonly Dictionary<string, List<DateTime>> fails = new();  // "ip|name" → failed logins

    static string New(int n = 24) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(n)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string S(JsonElement b, string k) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static IResult Err(int st, string code, string msg = "", long until = 0)
        => until > 0 ? Results.Json(new { error = code, msg, until }, statusCode: st) : Results.Json(new { error = code, msg }, statusCode: st);

    /// <summary>The account id behind a live token of that audience (and server, for game tokens), else null.</summary>
    public static string? UserOf(string? token, string aud, string server = "")
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (gate)
            return access.TryGetValue(token, out var t) && t.Aud == aud && !t.S.Dead && t.Exp > DateTime.UtcNow
                   && (aud != "game" || t.Server == server) ? t.User : null;
    }

    public static string? Bearer(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ") ? h[7..].Trim() : null;
    }

    static object Issue(string aud, string user, Sess s, int sec, string server = "")
    {
        var t = New();
        access[t] = new Tok(user, aud, s, DateTime.UtcNow.AddSeconds(sec), server);
        return new { access_token = t, expires_in = sec };
    }

    static object UserJson(Account a) => new { id = a.Id, email = a.Email, nick = a.Nick, social_id = a.SocialId, char_name = a.CharName };

    /// <summary>banned / banned_machine / email_unverified checks shared by both grants.</summary>
    static IResult? Refuse(Account a, bool password)
    {
        if (a.BannedMachine) return Err(403, "banned_machine", "", a.BanUntil);
        if (a.Banned) return Err(403, "banned", "");
        if (password && !a.Verified) return Err(403, "email_unverified");
        return null;
    }

    /// <summary>The answer to a grant: the audience's token(s), a rotated refresh token, the user for account.</summary>
    static IResult Answer(Account a, Sess s, string aud, JsonElement body)
    {
        lock (gate)
        {
            var rt = New(32);
            refresh[rt] = s;
            var tokens = new Dictionary<string, object>();
            Dictionary<string, string>? servers = null;
            if (aud == "social") tokens["social"] = Issue("social", a.Id, s, SocialSec);
            else if (aud == "game")
            {
                // One token per asked server, each good only at that server's meta.
                servers = new();
                if (body.TryGetProperty("servers", out var sv) && sv.ValueKind == JsonValueKind.Array)
                    foreach (var x in sv.EnumerateArray())
                        if (x.GetString() is { } id && Realms.Find(id) != null)
                        {
                            var t = New();
                            access[t] = new Tok(a.Id, "game", s, DateTime.UtcNow.AddSeconds(GameSec), id);
                            servers[id] = t;
                        }
                tokens["game"] = Issue("game", a.Id, s, GameSec);
            }
            else tokens["account"] = Issue("account", a.Id, s, AccessSec);
            return Results.Json(new { tokens, servers, refresh_token = rt, user = aud == "account" ? UserJson(a) : null });
        }
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/auth/token", (HttpContext c, JsonElement b) =>
        {
            var aud = S(b, "audience") is { Length: > 0 } au ? au : "account";
            if (aud is not ("account" or "social" or "game")) return Err(400, "invalid_request", "unknown audience");
            if (S(b, "grant_type") == "refresh_token")
            {
                Sess? s;
                lock (gate)
                {
                    // single use: the presented token is gone whatever happens next
                    if (!refresh.Remove(S(b, "refresh_token"), out s) || s.Dead) return Err(401, "invalid_grant");
                }
                var acct = Store.ById(s.User);
                if (acct == null) return Err(401, "invalid_grant");
                if (Refuse(acct, false) is { } no) { s.Dead = true; return no; }
                return Answer(acct, s, aud, b);
            }
            if (S(b, "grant_type") != "password") return Err(400, "unsupported_grant_type");
            var name = S(b, "username").Trim();
            var key = c.Connection.RemoteIpAddress + "|" + name.ToLowerInvariant();
            lock (gate)
            {
                var f = fails.TryGetValue(key, out var l) ? l : fails[key] = new();
                f.RemoveAll(t => t < DateTime.UtcNow.AddMinutes(-5));
                if (f.Count >= 5) return Err(429, "too_many_attempts", "5 failed logins in 5 minutes");
            }
            var a = Store.Find(name);
            if (a == null || a.Password != S(b, "password"))
            {
                lock (gate) fails[key].Add(DateTime.UtcNow);
                return Err(401, "invalid_grant");
            }
            lock (gate) fails.Remove(key);
            if (Refuse(a, true) is { } refused) return refused;
            Console.WriteLine($"login {a.Email} device={S(b, "device")} machine={S(b, "machine")}");
            return Answer(a, new Sess(a.Id, DateTime.UtcNow), aud, b);
        });

        app.MapPost("/auth/logout", (JsonElement b) =>
        {
            lock (gate)
                if (refresh.Remove(S(b, "refresh_token"), out var s)) s.Dead = true;   // its access tokens die with it
            return Results.Json(new { });
        });

        // The account token, or an error answer. Returns (account, session).
        static (Account?, IResult?) Me(HttpContext c)
        {
            var t = Bearer(c);
            if (t == null) return (null, Err(401, "no_auth"));
            var id = UserOf(t, "account");
            return id != null && Store.ById(id) is { } a ? (a, null) : (null, Err(401, "bad_token"));
        }

        app.MapPost("/auth/handoff", (HttpContext c) =>
        {
            var (a, e) = Me(c);
            if (a == null) return e!;
            var code = New(18);
            lock (gate) codes[code] = new Code(a.Id, "handoff", DateTime.UtcNow.AddSeconds(120));
            return Results.Json(new { code, expires_in = 120 });
        });

        app.MapPost("/auth/handoff/redeem", (JsonElement b) =>
        {
            Code? k;
            lock (gate)
                if (!codes.Remove(S(b, "code"), out k) || k.What != "handoff" || k.Exp < DateTime.UtcNow) return Err(400, "invalid_grant", "code unknown, used or expired");
            var a = Store.ById(k.User)!;
            if (Refuse(a, false) is { } no) return no;
            lock (gate)
                return Results.Json(new { tokens = new { game = Issue("game", a.Id, new Sess(a.Id, DateTime.UtcNow), GameSec) }, user = new { id = a.Id, nick = a.Nick, char_name = a.CharName } });
        });

        app.MapGet("/auth/me", (HttpContext c) =>
        {
            var (a, e) = Me(c);
            if (a == null) return e!;
            var ids = new List<object> { new { provider = "email", sub = a.Email } };
            if (a.Steam != null) ids.Add(new { provider = "steam", sub = a.Steam });
            return Results.Json(new { id = a.Id, email = a.Email, nick = a.Nick, social_id = a.SocialId, char_name = a.CharName, identities = ids });
        });

        // Stand-in for Steam's sign-in page: the browser is sent straight back to the launcher's loopback.
        app.MapGet("/auth/steam/begin", (string? challenge, int? port, string? game) =>
        {
            if (string.IsNullOrEmpty(challenge) || port is not (>= 1024 and <= 65535)) return Results.BadRequest("challenge and port needed");
            var code = New(18);
            lock (gate) codes[code] = new Code(SteamUser, "steam", DateTime.UtcNow.AddMinutes(5), challenge);
            return Results.Redirect($"http://127.0.0.1:{port}/steam?code={code}");
        });

        app.MapPost("/auth/link/steam", (HttpContext c, JsonElement b) =>
        {
            var (a, e) = Me(c);
            if (a == null) return e!;
            Code? k;
            lock (gate)
                if (!codes.Remove(S(b, "code"), out k) || k.What != "steam" || k.Exp < DateTime.UtcNow) return Err(400, "invalid_grant", "code unknown, used or expired");
            var hash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(S(b, "verifier")))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (hash != k.Extra) return Err(400, "invalid_grant", "verifier does not match the challenge");
            lock (gate)
            {
                var sess = access[Bearer(c)!].S;
                if (sess.AuthAt < DateTime.UtcNow.AddMinutes(-10)) return Err(403, "reauth", "password login older than 10 minutes");
            }
            lock (Store.Gate)
            {
                if (Store.Accounts.Any(x => x.Steam == k.User && x.Id != a.Id)) return Err(409, "linked_elsewhere");
                a.Steam = k.User;
            }
            return Results.Json(new { provider = "steam", sub = k.User });
        });

        app.MapDelete("/auth/link/steam", (HttpContext c) =>
        {
            var (a, e) = Me(c);
            if (a == null) return e!;
            lock (Store.Gate)
            {
                if (a.Steam == null) return Err(409, "no_link");
                a.Steam = null;
            }
            return Results.Json(new { });
        });

        app.MapPost("/auth/password/forgot", (JsonElement b) =>
        {
            var email = S(b, "email").Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Err(400, "bad_email");
            var a = Store.Find(email);
            if (a == null || !string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)) return Results.Json(new { });
            var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            lock (gate) codes[code] = new Code(a.Id, "reset", DateTime.UtcNow.AddMinutes(15));
            Console.WriteLine($"reset code for {a.Email}: {code}");   // the mail this stand-in does not send
            return Results.Json(new { dev_code = code });
        });

        app.MapPost("/auth/password/reset", (JsonElement b) =>
        {
            var pw = S(b, "password");
            lock (gate)
            {
                if (!codes.TryGetValue(S(b, "code"), out var k) || k.What != "reset" || k.Exp < DateTime.UtcNow) return Err(400, "bad_code");
                if (pw.Length is < 8 or > 64) return Err(400, "bad_password");
                codes.Remove(S(b, "code"));
                lock (Store.Gate) Store.ById(k.User)!.Password = pw;
                foreach (var s in refresh.Values.Where(s => s.User == k.User)) s.Dead = true;   // every session ends
            }
            return Results.Json(new { });
        });

        app.MapGet("/auth/servers", (string? game) => game == "dw"
            ? Results.Json(Realms.Directory())
            : Err(404, "unknown_game"));
    }
}
