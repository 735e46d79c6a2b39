/*
 * Stand-in for the game world's servers: the realm directory (data/realms.json) that the login
 * server lists, and each server's meta host https://<id>.gameworld.example:18443 with health,
 * display names and the game guard (open, beat, close). Guard sessions live in memory; a beat's
 * proof is checked with GuardProof.ProofOf over the server's own copy of the game files, and the
 * bits it carries are answered with act 1 (warn) or 2 (kick) and an 18xx reason.
 * POST /stub/kick?why=1813 makes every live guard session answer its next beat with a kick.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlmeRen;

static class Realms
{
    public sealed record Server(string Id, string Ko, string Mode, string Status, int Load);
    public sealed record Realm(string Id, string Ko, List<Server> Servers);
    public static List<Realm> All { get; private set; } = new();
    public const int Port = 18443;

    public static void Load(string file)
        => All = JsonSerializer.Deserialize<List<Realm>>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public static Server? Find(string id) => All.SelectMany(r => r.Servers).FirstOrDefault(s => s.Id == id);
    public static string Meta(string id) => $"https://{id}.gameworld.example:{Port}";
    public static string Social => $"wss://hub.chat-relay.example:{Port}/social";
    /// <summary>Every host name the directory uses, for /etc/hosts.</summary>
    public static IEnumerable<string> Hosts => All.SelectMany(r => r.Servers).Select(s => s.Id + ".gameworld.example").Append("hub.chat-relay.example");

    public static object Directory() => new
    {
        ver = 1,
        social = Social,
        realms = All.Select(r => new { id = r.Id, servers = r.Servers.Select(s => new { id = s.Id, mode = s.Mode, meta = Meta(s.Id), status = s.Status, load = s.Load }) })
    };
}

static class Meta
{
    const uint BitModule = 1, BitDebug = 2, BitJump = 4, BitInject = 8, BitRemote = 16;
    const int ReasonAuth = 1800, ReasonGone = 1815;

    sealed class GSess
    {
        public string Gid = "", User = "", Server = "", Nonce = "", PrevNonce = "";
        public uint Seq;
        public DateTime Last = DateTime.UtcNow;
        public int Kick;   // a kick asked through /stub/kick
    }
    static readonly object gate = new();
    static readonly Dictionary<string, GSess> sessions = new();
    static JsonObject guardCfg = new();
    static string gameDir = "";

    static string New() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
    static string? ServerOf(HttpContext c) => c.Request.Host.Host.Split('.')[0] is var id && Realms.Find(id) != null ? id : null;

    /// <summary>The server's own sums of the files the guard asks for (null for a file it lacks).</summary>
    static List<(string, string?)> Rows(IEnumerable<string> files) => files.Select(f =>
    {
        var p = Path.Combine(gameDir, f);
        return (f, File.Exists(p) ? (string?)Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p))).ToLowerInvariant() : null);
    }).ToList();

    static IResult Refuse(int st, int reason) => Results.Json(new { reason }, statusCode: st);

    public static void Map(WebApplication app, string guardFile, string filesDir)
    {
        guardCfg = JsonNode.Parse(File.ReadAllText(guardFile))!.AsObject();
        gameDir = filesDir;
        var meta = app.MapGroup("/v1").RequireHost("*.gameworld.example:" + Realms.Port);

        meta.MapGet("/health", (HttpContext c) => ServerOf(c) is { } id && Realms.Find(id)!.Status != "down"
            ? Results.Json(new { ok = true, server = id }) : Results.StatusCode(503));

        meta.MapGet("/data/servers", () => Realms.All.SelectMany(r => r.Servers).ToDictionary(s => s.Id, s => new { ko = s.Ko }));
        meta.MapGet("/data/realms", () => Realms.All.ToDictionary(r => r.Id, r => new { ko = r.Ko }));

        meta.MapPost("/guard/open", (HttpContext c) =>
        {
            var id = ServerOf(c);
            var user = id == null ? null : Login.UserOf(Login.Bearer(c), "game", id);
            if (user == null) return Refuse(401, ReasonAuth);
            var s = new GSess { Gid = New(), User = user, Server = id!, Nonce = New() };
            lock (gate) sessions[s.Gid] = s;
            Console.WriteLine($"guard open {id} {s.Gid} user={user}");
            var r = guardCfg.DeepClone().AsObject();
            r["gid"] = s.Gid;
            r["nonce"] = s.Nonce;
            return Results.Json(r);
        });

        meta.MapPost("/guard/beat", (HttpContext c, JsonElement b) =>
        {
            var id = ServerOf(c);
            var user = id == null ? null : Login.UserOf(Login.Bearer(c), "game", id);
            if (user == null) return Refuse(401, ReasonAuth);
            GSess? s;
            lock (gate) sessions.TryGetValue(b.GetProperty("gid").GetString() ?? "", out s);
            if (s == null || s.Server != id || s.User != user) return Refuse(404, ReasonGone);
            var seq = b.GetProperty("seq").GetUInt32();
            var bits = b.GetProperty("bits").GetUInt32();
            var proof = b.GetProperty("proof").GetString() ?? "";
            var every = guardCfg["every_sec"]?.GetValue<int>() ?? 15;
            lock (gate)
            {
                // a resend of the last beat (its answer was lost) uses the nonce before the last
                if (seq < s.Seq) return Results.Json(new { error = "old_seq" }, statusCode: 409);
                var nonce = seq == s.Seq ? s.PrevNonce : s.Nonce;
                var want = GuardProof.ProofOf(Rows(guardCfg["files"]!.AsArray().Select(x => x!.GetValue<string>())), nonce, s.Gid, seq);
                var late = (DateTime.UtcNow - s.Last).TotalSeconds > every * 4;
                var (act, why) = s.Kick > 0 ? (2, s.Kick)
                    : (bits & BitDebug) != 0 ? (2, 1811)
                    : (bits & BitModule) != 0 ? (2, 1810)
                    : proof != want ? (2, 1812)
                    : (bits & BitJump) != 0 ? (2, 1813)
                    : late ? (2, 1814)
                    : (bits & BitInject) != 0 ? (1, 1813)
                    : (bits & BitRemote) != 0 ? (1, 1816)
                    : (0, 0);
                if (seq > s.Seq) { s.PrevNonce = s.Nonce; s.Nonce = New(); s.Seq = seq; }
                s.Last = DateTime.UtcNow;
                if (act == 2) sessions.Remove(s.Gid);
                Console.WriteLine($"guard beat {id} {s.Gid} seq={seq} bits={bits} input={b.GetProperty("input")} proof={(proof == want ? "ok" : "bad")} act={act} why={why}");
                return Results.Json(new { nonce = s.Nonce, act, why });
            }
        });

        meta.MapPost("/guard/close", (HttpContext c, JsonElement b) =>
        {
            lock (gate) sessions.Remove(b.TryGetProperty("gid", out var g) ? g.GetString() ?? "" : "");
            return Results.Json(new { });
        });

        app.MapPost("/stub/kick", (int? why) =>
        {
            lock (gate)
            {
                foreach (var s in sessions.Values) s.Kick = why ?? 1813;
                return Results.Json(new { sessions = sessions.Count, why = why ?? 1813 });
            }
        });
    }
}
