/*
 * Turns a served JSON directory into realms holding servers, dropping malformed entries and, when
 * trust is on, any address outside the allowed domains. HostOk is the domain check Parse applies
 * to each address. Find, Pick, RealmOf and AnyMeta then read the parsed Realms. Log is a static
 * sink for skip messages shared by every parse, and it stays silent while null.
 */
using System.Text.Json;

namespace AlmeRen;

/// <summary>The served directory of realms and servers. Parsed tolerantly: malformed input yields null,
/// and entries whose addresses fall outside the allowed domains are dropped.</summary>
public sealed class ServerDir
{
    public long Ver { get; init; }
    public string Social { get; init; } = "";
    public List<Realm> Realms { get; init; } = new();

    /// <summary>The hosts a directory entry may name. Unknown entries are dropped.</summary>
    public static readonly string[] GameDomains = { "gameworld.example" };
    public static readonly string[] SocialDomains = { "chat-relay.example" };

    public const bool Trust = true;

    /// <summary>Whether the url is absolute, uses the given scheme, carries no user info and names
    /// one of the domains or a subdomain of one.</summary>
    public static bool HostOk(string url, string scheme, string[] domains)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != scheme || u.UserInfo != "") return false;
        var h = u.Host.ToLowerInvariant();
        // match the domain itself or a subdomain of it — never a mere suffix of a foreign host
        return domains.Any(d => h == d || h.EndsWith("." + d));
    }

    /// <summary>
    /// Null comes back only for invalid JSON or a root without a "realms" array; below that level,
    /// bad entries are skipped one by one. Host checks run only when trust is true, and an empty
    /// address is never absolute, so it fails them.
    /// </summary>
    public static ServerDir? Parse(string json, bool trust = true)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("realms", out var rs)
                || rs.ValueKind != JsonValueKind.Array) return null;

            var realms = new List<Realm>();
            foreach (var r in rs.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                var id = S(r, "id");
                if (id == "") continue;
                if (!r.TryGetProperty("servers", out var ss) || ss.ValueKind != JsonValueKind.Array) continue;

                var servers = new List<Server>();
                foreach (var s in ss.EnumerateArray())
                {
                    if (s.ValueKind != JsonValueKind.Object) continue;
                    var sid = S(s, "id");
                    if (sid == "") continue;
                    var meta = S(s, "meta").TrimEnd('/');
                    if (trust && !HostOk(meta, "https", GameDomains)) { Log?.Invoke($"명부의 서버 {sid} 주소가 게임 도메인 밖 — 건너뜀"); continue; }
                    // A missing status becomes "down", and a missing, non-numeric or out-of-range
                    // load becomes 0.
                    var status = S(s, "status");
                    servers.Add(new Server(
                        sid,
                        S(s, "mode"),
                        meta,
                        status == "" ? Down : status,
                        s.TryGetProperty("load", out var ld) && ld.ValueKind == JsonValueKind.Number && ld.TryGetInt32(out var n) ? n : 0));
                }
                // A realm whose servers were all dropped is itself dropped, so every kept realm
                // has at least one server.
                if (servers.Count > 0) realms.Add(new Realm(id, servers));
            }

            var social = S(root, "social");
            // An empty social address is kept without a check, and a rejected one is blanked
            // instead of failing the parse.
            if (social != "" && trust && !HostOk(social, "wss", SocialDomains))
            { Log?.Invoke("명부의 소셜 주소가 소셜 도메인 밖 — 소셜 없이 감"); social = ""; }

            return new ServerDir
            {
                Ver = root.TryGetProperty("ver", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var vv) ? vv : 0,
                Social = social,
                Realms = realms,
            };
        }
        catch (JsonException) { return null; }
    }

    internal static string ReadString(JsonElement e, string k) { return e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : ""; }

    const string Down = "down";

    /// <summary>
    /// Gives "" for a missing key or a non-string value, which is why the id checks test for "".
    /// </summary>
    static string S(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";

    /// <summary>
    /// Exact, case-sensitive match returning the first realm, or null. Pick builds on it: a
    /// remembered "x" with realms [a, b] gives "a", and no realms gives "".
    /// </summary>
    public Realm? Find(string id) => Realms.FirstOrDefault(r => r.Id == id);

    /// <summary>The realm to launch: the remembered one if it still exists, else the first.</summary>
    public string Pick(string remembered) => Find(remembered)?.Id ?? (Realms.Count > 0 ? Realms[0].Id : "");

    /// <summary>
    /// The first realm listing that server id wins; null when none does.
    /// </summary>
    public string RealmOf(string server) => Realms.FirstOrDefault(r => r.Servers.Any(s => s.Id == server))?.Id;

    /// <summary>The first non-empty published server address, or empty when none exists.</summary>
    public string AnyMeta => Realms.SelectMany(r => r.Servers).Select(s => s.Meta).FirstOrDefault(m => m != "") ?? "";

    public sealed record Server(string Id, string Mode, string Meta, string Status, int Load);
    public sealed record Realm(string Id, List<Server> Servers);

    public static Action<string>? Log;
}
