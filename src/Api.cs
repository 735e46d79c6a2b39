/*
 * Reads the launcher's website and world servers over one shared HttpClient, which has a 10-second
 * default timeout and a launcher user-agent. Each failure becomes a null or false result rather
 * than an exception. FetchAsync reads the status document, FetchNewsAsync builds news notices
 * whose links go through Page, PingAsync times health checks, FetchServerNamesAsync fills
 * ServerNames once, and FetchDirAsync parses the game-server list. JSON strings are read through
 * ReadString and ReadField, which fall back to an empty string for missing or non-string values.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace AlmeRen;

/// <summary>
/// Website client. The launcher only reads the site's content and turns items into links.
/// Always degrades to "no data" without failing.
/// </summary>
public sealed class Api
{
    private readonly string baseUrl;
    private readonly string siteUrl;
    /// <summary>
    /// One client serves every call; ping, names and directory shorten the timeout with their own
    /// linked tokens.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public Api(Config c)
    {
        // Trimming the trailing slash lets paths that begin with "/" be appended directly without
        // doubling the slash.
        baseUrl = c.ApiUrl.TrimEnd('/');
        siteUrl = c.SiteUrl.TrimEnd('/');
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"AlmeRen/{Config.LauncherVersion}");
    }

    /// <summary>GET /launcher.json.</summary>
    public async Task<Status?> FetchAsync(CancellationToken ct)
    {
        try
        {
            string s = await http.GetStringAsync(baseUrl + "/launcher.json", ct);
            using JsonDocument d = JsonDocument.Parse(s);
            JsonElement r = d.RootElement;
            // Only a JSON true turns maintenance on; a string "true" or the number 1 leaves it
            // off.
            bool maint = r.TryGetProperty("maintenance", out JsonElement m) && m.ValueKind == JsonValueKind.True;
            List<Notice> notices = new List<Notice>();
            if (r.TryGetProperty("notices", out JsonElement ns))
            {
                // EnumerateArray throws InvalidOperationException when notices is not an array,
                // and that is caught below, so the whole status becomes null.
                foreach (JsonElement item in ns.EnumerateArray())
                {
                    string kind = Api.ReadString(item, "type");
                    // Items of any other type, including a missing type read as "", are dropped
                    // silently.
                    if (kind is "launcher" or "client" or "realm" or "newsletter" or "event")
                    {
                        notices.Add(new Notice(kind,
                            Api.ReadString(item, "title"),
                            Api.ReadString(item, "summary"),
                            item.TryGetProperty("pin", out JsonElement pp) && pp.ValueKind == JsonValueKind.True,
                            Api.ReadString(item, "url"),
                            Api.ReadString(item, "at")));
                    }
                }
            }
            return new Status(maint, Api.ReadString(r, "maintenanceMsg"),
                Api.ReadString(r, "minClient"), Api.ReadString(r, "latestClient"), Api.ReadString(r, "minLauncher"),
                Api.ReadString(r, "updateMsg"), notices);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException or ArgumentException)
        {
            return null; // website unreachable
        }
    }

    /// <summary>
    /// Latest announcements from the site's news API, each linked to its article page.
    /// null when the API is down.
    /// </summary>
    public async Task<List<Notice>?> FetchNewsAsync(CancellationToken ct)
    {
        try
        {
            // Because this path already contains '?', Page appends "&lang=" rather than "?lang=".
            string json = await http.GetStringAsync(Page("/api/news?page=1"), ct);
            using JsonDocument d = JsonDocument.Parse(json);
            List<Notice> list = new List<Notice>();
            // GetProperty throws KeyNotFoundException when items is absent, which is caught, so
            // the result is null rather than an empty list.
            foreach (JsonElement item in d.RootElement.GetProperty("items").EnumerateArray())
            {
                // A missing id becomes "", which still yields a link to "/news/" plus the lang
                // query.
                string id = Api.ReadField(item, "id");
                // Unlike FetchAsync, every item is kept whatever its type string is.
                list.Add(new Notice(Api.ReadField(item, "type"),
                    Api.ReadField(item, "title"),
                    Api.ReadField(item, "summary"),
                    item.TryGetProperty("pin", out JsonElement pp) && pp.ValueKind == JsonValueKind.True,
                    Page("/news/" + Uri.EscapeDataString(id)),
                    Api.ReadField(item, "at")));
            }
            return list;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>An article URL that carries the launcher's current language.</summary>
    public string Page(string path = "/") =>
        siteUrl + path + (path.Contains('?') ? "&" : "?") + "lang=" + Uri.EscapeDataString(L.Code);

    /// <summary>GET /v1/health on a world login server; round-trip ms (best of 3), or null.</summary>
    public async Task<int?> PingAsync(string? meta, CancellationToken ct)
    {
        // Without a meta server address there is nothing to time.
        if (string.IsNullOrWhiteSpace(meta))
        {
            return null;
        }
        string url = meta.TrimEnd('/') + "/v1/health";
        int? best = null;
        // Three attempts; best keeps the lowest successful time, so 40 ms, a failure, then 35 ms
        // gives 35.
        for (int i = 0; i < 3; i++)
        {
            try
            {
                using CancellationTokenSource c = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each attempt gets at most 3 seconds, and the caller's token can still cancel it
                // sooner.
                c.CancelAfter(TimeSpan.FromSeconds(3));
                Stopwatch t = Stopwatch.StartNew();
                using HttpResponseMessage r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, c.Token);
                // Timing stops when headers arrive, because of ResponseHeadersRead; the body is
                // never read.
                int ms = (int)t.ElapsedMilliseconds;
                // A non-success status is timed but not counted, so three such replies return
                // null.
                if (r.IsSuccessStatusCode)
                {
                    best = Math.Min(best ?? ms, ms);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // A 3-second timeout only skips that attempt; cancellation by the caller ends the
                // loop and returns the best time so far.
                if (ct.IsCancellationRequested)
                {
                    return best;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Loads the served display names for servers and realms from the meta server
    /// (/v1/data/servers and /v1/data/realms) into ServerNames.
    /// Returns false when already loaded, when there is no meta server, or when the fetch fails.
    /// </summary>
    public async Task<bool> FetchServerNamesAsync(string? meta, CancellationToken ct)
    {
        // False here cannot be told apart from a failed fetch by the return value alone.
        if (ServerNames.Loaded || string.IsNullOrWhiteSpace(meta))
        {
            return false; // already loaded or no meta to fetch from
        }
        try
        {
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One 5-second budget covers both requests together.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
            string raw = meta.TrimEnd('/');
            Dictionary<string, string> servers = ServerNames.Parse(await http.GetStringAsync(raw + "/v1/data/servers", timeoutCts.Token));
            Dictionary<string, string> realms = ServerNames.Parse(await http.GetStringAsync(raw + "/v1/data/realms", timeoutCts.Token));
            // Set is reached only when both requests and both parses returned; a failure on
            // servers means realms is never requested and nothing is stored.
            ServerNames.Set(servers, realms);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The game-server directory the login server serves, or null when it can't be reached.</summary>
    public async Task<ServerDir?> FetchDirAsync(string? login, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(login))
        {
            return null;
        }
        try
        {
            using CancellationTokenSource c = CancellationTokenSource.CreateLinkedTokenSource(ct);
            c.CancelAfter(TimeSpan.FromSeconds(5));
            using HttpResponseMessage r = await http.GetAsync(login.TrimEnd('/') + "/auth/servers?game=dw", c.Token);
            // A non-success status returns null without reading the body.
            if (!r.IsSuccessStatusCode)
            {
                return null;
            }
            return ServerDir.Parse(await r.Content.ReadAsStringAsync(c.Token), true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing key, a JSON null or a number all give "", so {"title": 5} reads as "".
    /// </summary>
    internal static string ReadString(JsonElement e, string k) =>
        e.TryGetProperty(k, out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    /// <summary>
    /// Same rule as ReadString: any non-string value gives "".
    /// </summary>
    internal static string ReadField(JsonElement e, string k) =>
        e.TryGetProperty(k, out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    /// <summary>
    /// Url and At default to "" when a notice carries no link or time.
    /// </summary>
    public sealed record Notice(string Kind, string Title, string Body, bool Pinned, string Url = "", string At = "");
    public sealed record Status(bool Maintenance, string MaintenanceMsg, string MinClient, string LatestClient, string MinLauncher, string UpdateMsg, List<Notice> Notices);
}
