/*
 * Signs the launcher in against the login server and keeps the resulting tokens. Password logins
 * and refresh-token grants both go through Call, which posts to /auth/token, stores each
 * service-scoped access token it recognises and, when remembering, writes the rotated refresh
 * token to a DPAPI-encrypted file. Every path that spends the single-use refresh token
 * (ResumeAsync, SocialTokenAsync, GameTokenAsync) runs under one semaphore and rechecks freshness
 * inside it. Account-authenticated calls (handoff codes, identity listing, Steam link and unlink)
 * first pass AccountReadyAsync, then send the account token as a bearer header. Server error codes
 * are mapped onto Result or LinkResult, with the server's message left in LastMessage.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlmeRen;

/// <summary>
/// Core auth client. Keeps the account tokens and the service-scoped ones.
/// </summary>
public sealed class Auth
{
    /// <summary>Matches GAME_KEY on the server. The game is designated here, never by a token.</summary>
    public const string Game = "dw";

    /// <summary>
    /// Returned by password logins and by every refresh grant; Call derives it from the response's
    /// "error" code, falling back to the HTTP status when the code is unknown.
    /// </summary>
    public enum Result
    {
        /// <summary>Signed in (or already signed in).</summary>
        Ok,

        /// <summary>Login or password wrong. The message is deliberately generic.</summary>
        BadCredentials,

        /// <summary>Correct password, email address not yet verified.</summary>
        Unverified,

        /// <summary>Account banned.</summary>
        Banned,

        /// <summary>This machine is banned.</summary>
        BannedMachine,

        /// <summary>Too many attempts from this address.</summary>
        TooMany,

        /// <summary>Server unreachable — DNS, TLS, timeout.</summary>
        Unreachable,

        /// <summary>Server or internal error (HTTP 5xx, etc.).</summary>
        Error
    }

    /// <summary>
    /// Outcome of account-authenticated calls other than login; LinkErr builds it from the server's
    /// error code, and the link, unlink and identity methods add the transport and no-session
    /// cases.
    /// </summary>
    public enum LinkResult
    {
        /// <summary>
        /// Also returned for an unlink the server answers with "no_link".
        /// </summary>
        Ok,
        /// <summary>
        /// No usable account token could be obtained before the call, or the server answered
        /// "no_auth" or "bad_token".
        /// </summary>
        NeedLogin,
        Reauth,
        Denied,
        /// <summary>
        /// Mapped from "invalid_grant" on a link request.
        /// </summary>
        BadProof,
        LinkedElsewhere,
        LastLogin,
        TooMany,
        NotConfigured,
        TimedOut,
        Canceled,
        /// <summary>
        /// Transport failure or timeout, any 5xx, or a 404 whose body carries no error code.
        /// </summary>
        Unreachable,
        Error
    }

    /// <summary>Service target account.</summary>
    public const string TargetAccount = "account";
    /// <summary>Target social.</summary>
    public const string TargetSocial = "social";
    /// <summary>Target game.</summary>
    public const string TargetGame = "game";

    /// <summary>
    /// Exactly these three keys exist for the object's lifetime; Call only updates entries whose
    /// names appear here, so a response carrying an unknown target name is ignored rather than
    /// added.
    /// </summary>
    private readonly Dictionary<string, Tok> toks = new()
    {
        [TargetAccount] = new(),
        [TargetSocial] = new(),
        [TargetGame] = new(),
    };
    /// <summary>
    /// An empty V means no token is held; Exp of MinValue makes every freshness check fail, and
    /// Forget resets both to these values.
    /// </summary>
    private sealed class Tok { public string V = ""; public DateTime Exp = DateTime.MinValue; }

    /// <summary>
    /// Shortcut to the account entry, which gates every bearer-authenticated request.
    /// </summary>
    private Tok AccountTok => toks[TargetAccount];

    // The refresh token is kept on disk as user-scoped DPAPI ciphertext.
    private string refresh = "";
    /// <summary>
    /// Holds only the DPAPI ciphertext, which can be decrypted only under the same Windows user
    /// profile.
    /// </summary>
    private readonly string file = Path.Combine(Config.InstallDir, "launcher_auth.bin");

    /// <summary>
    /// The machine fingerprint, handed in by the caller. Empty means the launcher
    /// could not identify the machine.
    /// </summary>
    public string Machine { get; init; } = "";

    /// <summary>
    /// Set only after a successful account-target grant whose response includes a "user" object;
    /// cleared by Forget.
    /// </summary>
    public Account? Me { get; private set; }
    public long BanUntil { get; private set; }
    /// <summary>
    /// Overwritten by each failing call with the server's "msg" text or the exception message, so
    /// it describes only the latest failure.
    /// </summary>
    public string LastMessage { get; private set; } = "";
    /// <summary>
    /// Written only by LinkErr, which lets LinkCall inspect the raw code of the response it just
    /// received.
    /// </summary>
    public string LastError { get; private set; } = "";
    private readonly string baseUrl;
    public string BaseUrl => baseUrl;

    /// <summary>
    /// A request that exceeds the ten seconds surfaces as TaskCanceledException, which every caller
    /// below reports as unreachable.
    /// </summary>
    readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    // The refresh token is single-use (rotated on every consume), so any
    // path that may consume it queues here.
    readonly SemaphoreSlim refreshGate = new(1, 1);

    public Auth(Config c)
    {
        // Trailing slashes are trimmed so that appending paths like "/auth/token" never yields a
        // double slash.
        baseUrl = c.LoginUrl.TrimEnd('/');
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"AlmeRen/{Config.LauncherVersion}");
        try
        {
            // DPAPI failures surface from Run as ExternalException, so a file from another user
            // profile lands in the catch below along with read errors.
            if (File.Exists(file)) refresh = Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(file)));
        }
        catch (Exception ex) when (ex is IOException or ExternalException or ArgumentException)
        {
            // corrupted file or different profile — just have to log in
            refresh = "";
        }
    }

    /// <summary>
    /// True once a refresh token was loaded from disk or kept by a remembered sign-in; it does not
    /// say whether that token is still valid on the server.
    /// </summary>
    public bool HasSaved => refresh != "";

    /// <summary>The remembered identifier, for the login form to prefill.</summary>
    public string SavedId
    {
        get
        {
            try
            {
                // The file is trimmed, so a trailing newline written by hand does not leak into
                // the form.
                var p = Path.Combine(Config.InstallDir, "launcher_id.txt");
                return File.Exists(p) ? File.ReadAllText(p).Trim() : "";
            }
            catch (IOException) { return ""; }
        }
    }

    public void SaveId(string id)
    {
        // Write failures are swallowed; remembering the identifier is a convenience, not a
        // requirement.
        try { File.WriteAllText(Path.Combine(Config.InstallDir, "launcher_id.txt"), id); }
        catch (IOException) { }
    }

    /// <summary>
    /// Sent with every grant so the server can label the session with launcher version and machine
    /// name.
    /// </summary>
    static string Device => "AlmeRen " + Config.LauncherVersion.ToString(3) + " · " + Environment.MachineName;

    /// <summary>
    /// With remember false, a refresh token in the response is neither kept in memory nor written
    /// to disk, so the session cannot be resumed later.
    /// </summary>
    public Task<Result> LoginAsync(string id, string pw, bool remember, CancellationToken ct = default)
        => Call(new { grant_type = "password", client_id = Game, client = "launcher", audience = TargetAccount,
                      username = id, password = pw, device = Device, machine = Machine },
                remember, isRefresh: false, ct, TargetAccount);

    /// <summary>
    /// Session resume: renews the access token using the saved refresh token.
    /// The stored value is replaced — the server rotates it on every use.
    /// </summary>
    public async Task<Result> ResumeAsync(CancellationToken ct = default, bool force = false)
    {
        await refreshGate.WaitAsync(ct);
        try
        {
            // Re-checked under the gate: a caller that queued behind another
            // refresh must not send the single-use token a second time.
            if (!force && AccountTok.V != "" && DateTime.UtcNow < AccountTok.Exp.AddMinutes(-5)) return Result.Ok;
            // Returns without any network call when no refresh token is held.
            if (refresh == "") return Result.Error;
            // Remember follows the file's existence, so a session saved to disk keeps saving each
            // rotated token while a session that was never saved stays off disk.
            return await Call(Grant(refresh, TargetAccount), remember: File.Exists(file), isRefresh: true, ct, TargetAccount);
        }
        finally { refreshGate.Release(); }
    }

    /// <summary>
    /// Builds the refresh grant body; only the audience differs between account and social
    /// refreshes.
    /// </summary>
    static object Grant(string rt, string target)
        => new { grant_type = "refresh_token", client_id = Game, audience = target, refresh_token = rt, device = Device };

    async Task<Result> Call(object body, bool remember, bool isRefresh, CancellationToken ct, string target)
    {
        try
        {
            // Every grant shares this endpoint; the body's grant_type and audience decide what the
            // server issues.
            using var res = await http.PostAsJsonAsync(baseUrl + "/auth/token", body, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            // An empty body is parsed as an empty object, so the error lookups below return empty
            // strings instead of throwing.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            var root = doc.RootElement;

            // On success, every token the response carries is stored, so one exchange can refresh
            // several targets at once.
            if (res.IsSuccessStatusCode)
            {
                // Tokens are service-scoped; they arrive as a map keyed by target.
                if (root.TryGetProperty("tokens", out var ts) && ts.ValueKind == JsonValueKind.Object)
                    foreach (var p in ts.EnumerateObject())
                        if (toks.TryGetValue(p.Name, out var t))
                        {
                            t.V = p.Value.GetProperty("access_token").GetString() ?? "";
                            // Expiry is computed from the client's clock at receipt; for example,
                            // expires_in 900 received at 12:00 UTC gives 12:15.
                            t.Exp = DateTime.UtcNow.AddSeconds(p.Value.GetProperty("expires_in").GetDouble());
                        }
                // Game tokens come one per server; they share the game token's expiry.
                if (root.TryGetProperty("servers", out var sv) && sv.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in sv.EnumerateObject()) gameToks[p.Name] = p.Value.GetString() ?? "";
                    gameExp = toks[TargetGame].Exp;
                }
                // The server rotates the refresh token on each use, so the new value replaces both
                // the in-memory copy and the file.
                if (remember && root.TryGetProperty("refresh_token", out var rt) && rt.ValueKind == JsonValueKind.String)
                {
                    refresh = rt.GetString()!;
                    try { File.WriteAllBytes(file, Protect(Encoding.UTF8.GetBytes(refresh))); }
                    catch (IOException) { }
                }

                // Only account-target grants update Me; social and game exchanges leave it as it
                // was.
                if (target == TargetAccount && root.TryGetProperty("user", out var u))
                    Me = new Account(u.GetProperty("id").GetString() ?? "",
                                     u.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "",
                                     u.TryGetProperty("nick",  out var n) ? n.GetString() ?? "" : "");
                return Result.Ok;
            }

            // Kept even when the error code is unknown, so the form can show the server's own
            // wording.
            LastMessage = Str(root, "msg");
            BanUntil = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("until", out var until) && until.ValueKind == JsonValueKind.Number ? until.GetInt64() : 0;
            // For example, a login answered with 503 and no code gives Error, while 400 and no
            // code gives BadCredentials; the same 400 on a refresh gives Error.
            return Str(root, "error") switch
            {
                // 401 under a refresh means the chain is dead — revoked remotely or expired.
                // 401 during login means credentials; both lead back to the login form.
                "invalid_grant"     => isRefresh ? Result.Error : Result.BadCredentials,
                "email_unverified"  => Result.Unverified,
                "banned_machine"    => Result.BannedMachine,
                "banned"            => Result.Banned,
                "too_many_attempts" => Result.TooMany,
                _ => (int)res.StatusCode >= 500 ? Result.Error : (isRefresh ? Result.Error : Result.BadCredentials)
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LastMessage = ex.Message;
            return Result.Unreachable;
        }
        catch (JsonException)
        {
            return Result.Error;
        }

        // Returns empty for a non-object root or a missing or non-string property, so a malformed
        // body never throws here.
        static string Str(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    /// <summary>
    /// A short-lived account code for the game's <c>--handoff</c> flag,
    /// or null on any failure. The account access token never reaches the game process.
    /// </summary>
    public async Task<string?> GameArgsAsync(CancellationToken ct = default)
    {
        // Fails without a request when no fresh account token can be obtained.
        if (!await AccountReadyAsync(ct)) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/auth/handoff");
            req.Content = JsonContent.Create(new { game = Game });
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccountTok.V);
            using var res = await http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            // The result is a ready-made argument string, for example "--handoff abc123 --login"
            // followed by the base URL; an empty or missing code gives null.
            return doc.RootElement.TryGetProperty("code", out var c) && c.GetString() is { Length: > 0 } code
                ? $"--handoff {code} --login {baseUrl}" : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            LastMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Shared guard for every account-authenticated launcher call: a fresh
    /// enough access token, renewed from the saved refresh token if needed.
    /// </summary>
    private async Task<bool> AccountReadyAsync(CancellationToken ct)
    {
        // A token within five minutes of expiry counts as stale so it cannot lapse mid-request.
        if (AccountTok.V != "" && DateTime.UtcNow < AccountTok.Exp.AddMinutes(-5)) return true;
        // ResumeAsync takes the refresh gate and rechecks freshness, so concurrent callers that
        // all find the token stale cause at most one refresh.
        return refresh != "" && await ResumeAsync(ct, force: false) == Result.Ok;
    }

    /// <summary>The Steam authorize URL: Steam → the server's callback → our loopback.</summary>
    public string SteamBeginUrl(string challenge, int port)
        => $"{baseUrl}/auth/steam/begin?game={Uri.EscapeDataString(Game)}&back=launcher"
         + $"&challenge={Uri.EscapeDataString(challenge)}&port={port}";

    /// <summary>The account's identities, read back from <c>/auth/me</c>.</summary>
    public async Task<(LinkResult, IReadOnlyList<Identity>)> IdentitiesAsync(CancellationToken ct)
    {
        // With no usable session the list is empty and the result asks the caller to log in.
        if (!await AccountReadyAsync(ct)) return (LinkResult.NeedLogin, Array.Empty<Identity>());
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/auth/me");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccountTok.V);
            using var res = await http.SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            // Failures carry the server's error through LinkErr, which also fills LastError and
            // LastMessage.
            if (!res.IsSuccessStatusCode) return (LinkErr(res.StatusCode, text), Array.Empty<Identity>());
            using var doc = JsonDocument.Parse(text);
            var list = new List<Identity>();
            // Entries that are not objects or lack "provider" or "sub" are skipped rather than
            // failing the whole list.
            if (doc.RootElement.TryGetProperty("identities", out var arr)
                && arr.ValueKind == JsonValueKind.Array)
                foreach (var x in arr.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.Object
                        && x.TryGetProperty("provider", out var p) && x.TryGetProperty("sub", out var s))
                        list.Add(new Identity(p.GetString() ?? "", s.GetString() ?? ""));
            return (LinkResult.Ok, list);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LastMessage = ex.Message;
            return (LinkResult.Unreachable, Array.Empty<Identity>());
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            LastMessage = ex.Message;
            return (LinkResult.Error, Array.Empty<Identity>());
        }
    }

    public Task<LinkResult> LinkSteamAsync(string code, string verifier, CancellationToken ct)
        => LinkCall(HttpMethod.Post, "/auth/link/steam",
                    JsonContent.Create(new { game = Game, code, verifier }), ct);

    public Task<LinkResult> UnlinkSteamAsync(CancellationToken ct)
        => LinkCall(HttpMethod.Delete, "/auth/link/steam", null, ct);

    /// <summary>Account access token, renewed first when close to expiry.</summary>
    private async Task<LinkResult> LinkCall(HttpMethod m, string path, HttpContent? body, CancellationToken ct)
    {
        // Every link operation goes through the same guard, so an expired session becomes
        // NeedLogin before the request is sent.
        if (!await AccountReadyAsync(ct)) return LinkResult.NeedLogin;
        try
        {
            using var req = new HttpRequestMessage(m, baseUrl + path);
            req.Content = body;
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccountTok.V);
            using var res = await http.SendAsync(req, ct);
            if (res.IsSuccessStatusCode) return LinkResult.Ok;
            // LinkErr sets LastError from this response, which the next line relies on.
            var r = LinkErr(res.StatusCode, await res.Content.ReadAsStringAsync(ct));
            // Repeating an unlink is the same success shape as repeating
            // a link: the desired state already holds.
            return m == HttpMethod.Delete && LastError == "no_link" ? LinkResult.Ok : r;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LastMessage = ex.Message;
            return LinkResult.Unreachable;
        }
    }

    private LinkResult LinkErr(System.Net.HttpStatusCode st, string txt)
    {
        // Both stay empty when the body is empty, not JSON or not an object, leaving the status
        // code to decide the result.
        string code = "", msg = "";
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(txt) ? "{}" : txt);
            var r = doc.RootElement;
            if (r.ValueKind == JsonValueKind.Object)
            {
                if (r.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) code = e.GetString() ?? "";
                if (r.TryGetProperty("msg", out var m2) && m2.ValueKind == JsonValueKind.String) msg = m2.GetString() ?? "";
            }
        }
        catch (JsonException) { }              // the code below admits unknown ones
        // Overwrites the previous values even when nothing was parsed, so stale codes never
        // survive into the next check.
        LastError = code; LastMessage = msg;
        // For example, 502 with no code gives Unreachable, 404 with no code gives Unreachable, and
        // 404 with an unrecognised code gives Error.
        return code switch
        {
            "invalid_grant"    => LinkResult.BadProof,
            "linked_elsewhere" => LinkResult.LinkedElsewhere,
            "last_login"       => LinkResult.LastLogin,
            "too_many"         => LinkResult.TooMany,
            "reauth"           => LinkResult.Reauth,
            "not_configured"   => LinkResult.NotConfigured,
            "no_auth" or "bad_token" => LinkResult.NeedLogin,
            _ => (int)st >= 500 || (st == System.Net.HttpStatusCode.NotFound && code == "")
                 ? LinkResult.Unreachable : LinkResult.Error
        };
    }

    // ── service targets ──────────────────

    /// <summary>The social token; <paramref name="fresh"/> demands one a server has not yet rejected.</summary>
    public async Task<SocialNet.Token?> SocialTokenAsync(bool fresh, CancellationToken ct)
    {
        // Same gate as ResumeAsync, because a social refresh also spends the single-use refresh
        // token.
        await refreshGate.WaitAsync(ct);
        try
        {
            var soc = toks[TargetSocial];
            // A two-minute margin applies here, tighter than the five minutes used for the account
            // token; fresh bypasses it entirely.
            if (!fresh && soc.V != "" && DateTime.UtcNow < soc.Exp.AddMinutes(-2))
                return new SocialNet.Token(soc.V, soc.Exp);
            if (refresh == "") return null;
            // Null unless the exchange succeeded and actually left a non-empty social token.
            return await Call(Grant(refresh, TargetSocial), remember: File.Exists(file), isRefresh: true, ct, TargetSocial) == Result.Ok
                && soc.V != "" ? new SocialNet.Token(soc.V, soc.Exp) : null;
        }
        finally { refreshGate.Release(); }
    }

    /// <summary>
    /// The token for <paramref name="server"/>, bound to this account, forcing a refresh
    /// when the caller says the one it holds was rejected <paramref name="stale"/>.
    /// The other servers' tokens ride the same exchange while one is being refreshed.
    /// </summary>
    public async Task<string?> GameTokenAsync(string server, IReadOnlyCollection<string> servers,
                                              string stale, CancellationToken ct)
    {
        // Held for the whole check-and-refresh, like the other refresh paths.
        await refreshGate.WaitAsync(ct);
        try
        {
            // The held token is reused only if it is not the rejected one, still outside the
            // two-minute margin, and every requested server already has an entry.
            if (gameToks.TryGetValue(server, out var t) && t != stale
                && DateTime.UtcNow < gameExp.AddMinutes(-2)
                && servers.All(gameToks.ContainsKey))
                return t;
            // Refuses without a request when there is no refresh token, no servers, or the
            // requested server is not among those asked for.
            if (refresh == "" || servers.Count == 0 || !servers.Contains(server)) return null;
            // The full server list is sent so one exchange covers all of them; the result is null
            // unless the call succeeds and the requested server then has a non-empty entry.
            return await Call(new { grant_type = "refresh_token", client_id = Game, audience = TargetGame,
                                    refresh_token = refresh, device = Device, servers = servers.ToArray() },
                              File.Exists(file), isRefresh: true, ct, TargetGame) == Result.Ok
                && gameToks.TryGetValue(server, out var g) && g != "" ? g : null;
        }
        finally { refreshGate.Release(); }
    }
    /// <summary>
    /// Keyed by server name; a single expiry below is shared by all entries.
    /// </summary>
    readonly Dictionary<string, string> gameToks = new();
    /// <summary>
    /// MinValue keeps the freshness check failing until an expiry is set; Forget restores it.
    /// </summary>
    DateTime gameExp = DateTime.MinValue;

    /// <summary>A plain POST; only the server's error code matters for the caller.</summary>
    public async Task<Reply> PostAsync(string path, object body, CancellationToken ct = default)
    {
        try
        {
            // No bearer header is attached; this is for calls that need no session.
            using var res = await http.PostAsJsonAsync(baseUrl + path, body, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            var ok = res.IsSuccessStatusCode;
            // Error is empty on success, otherwise the server's "error" code or the bare status
            // number, for example "429" when the body has none; dev_code is read either way.
            return new Reply(ok, ok ? "" : Field("error") is { Length: > 0 } e ? e : ((int)res.StatusCode).ToString(),
                             Field("dev_code"));

            string Field(string k) => doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Transport failures and malformed bodies get fixed codes so callers can branch
            // without parsing messages.
            return new Reply(false, "unreachable", "");
        }
        catch (JsonException) { return new Reply(false, "bad_response", ""); }
    }

    /// <summary>
    /// Revokes the refresh token server-side, then forgets everything locally.
    /// Local cleanup is unconditional; a failed revocation is silently swallowed.
    /// </summary>
    public async Task LogoutAsync()
    {
        // Copied before Forget blanks the field, so the server still receives the token to revoke.
        var rt = refresh;
        // Local state is cleared before the network call, so a hung or failed revocation cannot
        // leave the account signed in here.
        Forget();
        try
        {
            using var _ = await http.PostAsJsonAsync(baseUrl + "/auth/logout", new { refresh_token = rt });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>Forgets the account locally — in-memory as well as on disk.</summary>
    void Forget()
    {
        refresh = "";
        // Tokens are reset in place because the dictionary keys must stay for Call to fill.
        foreach (var t in toks.Values) { t.V = ""; t.Exp = DateTime.MinValue; }
        gameToks.Clear();
        gameExp = DateTime.MinValue;
        Me = null;
        // Removes the ciphertext so the next start finds no saved session.
        DeleteFile();
    }

    void DeleteFile()
    {
        try { File.Delete(file); }
        catch (IOException) { }
    }

    // ── DPAPI, CurrentUser ──
    // CRYPTPROTECT_UI_FORBIDDEN (0x1): no prompt may block the call.
    // The output buffer is allocated by the DLL with LocalAlloc, so it is freed with LocalFree.
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob i, string d, nint e, nint r, nint p, int f, ref Blob o);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob i, nint d, nint e, nint r, nint p, int f, ref Blob o);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint h);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Blob { public int cb; public nint pb; }
    /// <summary>
    /// Wraps the DPAPI call both ways: copies the input into unmanaged memory, calls protect or
    /// unprotect, and copies the output back into a managed array.
    /// </summary>
    static byte[] Run(byte[] data, bool protect)
    {
        // The input buffer is allocated here and freed in the finally block even when the call
        // fails.
        var i = new Blob
        {
            cb = data.Length,
            pb = Marshal.AllocHGlobal(data.Length)
        };
        var o = new Blob();
        try
        {
            Marshal.Copy(data, 0, i.pb, data.Length);
            // Both directions pass flag 1, so no prompt can block; unprotect passes no description
            // pointer, and any failure throws with the Win32 error code.
            if (!(protect
                ? CryptProtectData(ref i, "VALVINIX", 0, 0, 0, 1, ref o)
                : CryptUnprotectData(ref i, 0, 0, 0, 0, 1, ref o)))
                throw new ExternalException("dpapi", Marshal.GetLastWin32Error());
            // The output length comes from DPAPI, not from the input, since ciphertext is larger
            // than plaintext.
            var r = new byte[o.cb];
            Marshal.Copy(o.pb, r, 0, o.cb);
            return r;
        }
        finally
        {
            Marshal.FreeHGlobal(i.pb);
            // The output buffer is freed only when DPAPI filled it; a failed call leaves pb at
            // zero.
            if (o.pb != 0) LocalFree(o.pb);
        }
    }
    /// <summary>
    /// Protect and Unprotect are the only entry points, used for writing and reading the
    /// refresh-token file.
    /// </summary>
    static byte[] Protect(byte[] d) => Run(d, true);
    static byte[] Unprotect(byte[] d) => Run(d, false);

    /// <summary>
    /// Fields are empty strings when the server omitted them; Id alone is read with GetProperty.
    /// </summary>
    public sealed record Account(string Id, string Email, string Nick);

    /// <summary>
    /// Provider and Sub are taken verbatim from /auth/me, empty when a value is null.
    /// </summary>
    public sealed record Identity(string Provider, string Sub);

    /// <summary>
    /// DevCode is taken from the "dev_code" field whether or not the request succeeded.
    /// </summary>
    public record Reply(bool Ok, string Error, string DevCode);
}
