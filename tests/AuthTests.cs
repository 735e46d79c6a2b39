using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlmeRen.Tests;

/// <summary>Auth against the stand-in login server and against a tiny in-test responder; SteamLink.
/// Logins with remember write launcher_auth.bin in the test output folder (each such test logs out), so this
/// class runs in the InstallDir collection, alone.</summary>
[Collection("InstallDir")]
public class AuthTests
{
    const string Stand = "http://127.0.0.1:18080";

    // Config has only private init setters and Load reads the shared test output folder's launcher.json,
    // so the login address is set through its setter here.
    internal static Config Cfg(string url)
    {
        var c = new Config();
        // Reflection can call the private init setter; the null-forgiving GetProperty throws if
        // LoginUrl is ever renamed away.
        typeof(Config).GetProperty(nameof(Config.LoginUrl))!.SetValue(c, url);
        return c;
    }

    /// <summary>An HTTP responder on a free loopback port; On answers "METHOD /path" + body with (status, body).</summary>
    sealed class Responder : IDisposable
    {
        readonly HttpListener l = new();
        public readonly string Url;
        /// <summary>
        /// Until a test replaces On, every request gets a 404 with an empty body.
        /// </summary>
        public Func<string, string, (int, string)> On = (_, _) => (404, "");
        public Responder()
        {
            // Binding port 0 lets the OS choose a free port; the TcpListener is stopped right away
            // so that HttpListener can take the same port.
            var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}"; t.Stop();
            l.Prefixes.Add(Url + "/"); l.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    // GetContextAsync throws once Dispose closes the listener, and that ends the
                    // accept loop.
                    try { c = await l.GetContextAsync(); } catch (Exception) { return; }
                    // Each request runs on its own task, so concurrent callers are answered in
                    // parallel and On must be thread-safe (hence Interlocked and lock in the
                    // tests).
                    _ = Task.Run(() =>
                    {
                        // The key has no query string because AbsolutePath drops it, for example
                        // "POST /auth/token".
                        var (st, text) = On(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath, new StreamReader(c.Request.InputStream).ReadToEnd());
                        var b = Encoding.UTF8.GetBytes(text);
                        c.Response.StatusCode = st; c.Response.ContentType = "application/json";
                        c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                    });
                }
            });
        }
        public void Dispose() => l.Close();
    }

    /// <summary>
    /// Grant("account", "a0", 900, "r0") gives
    /// {"tokens":{"account":{"access_token":"a0","expires_in":900}},"refresh_token":"r0"}; the
    /// values go in without escaping.
    /// </summary>
    static string Grant(string aud, string access, int sec, string rt)
        => "{\"tokens\":{\"" + aud + "\":{\"access_token\":\"" + access + "\",\"expires_in\":" + sec + "}},\"refresh_token\":\"" + rt + "\"}";
    /// <summary>
    /// Throws when the request body has no audience property.
    /// </summary>
    static string Aud(string body) => JsonDocument.Parse(body).RootElement.GetProperty("audience").GetString()!;

    // Job --authtest, run as the user runs it: login, game args, redeem twice, resume, logout.
    [Fact]
    public void AuthTestMode_RunsTheAccountSequence()
    {
        // A fresh temporary folder keeps the child's launcher.json, log and saved session away
        // from the shared test output folder.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vx-authtest-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            File.Copy(Path.Combine(Config.InstallDir, "VALVINIX.exe"), Path.Combine(dir, "VALVINIX.exe"));
            // The $$ raw string interpolates {{Stand}} and keeps single braces as literal JSON.
            File.WriteAllText(Path.Combine(dir, "launcher.json"), $$"""{"site_url":"{{Stand}}","api_url":"{{Stand}}","login_url":"{{Stand}}","dl_url":"{{Stand}}/dl","branch":"live"}""");
            using var p = Process.Start(new ProcessStartInfo("mono", "VALVINIX.exe --authtest alice@example.test alice123")
                { WorkingDirectory = dir, UseShellExecute = false })!;
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            var log = File.ReadAllText(Path.Combine(dir, "launcher.log"));
            Assert.Contains("authtest login Ok 계정 u1001 alice@example.test 저장 True", log);
            Assert.Contains($"authtest game args --handoff <코드> --login {Stand}", log);
            Assert.Contains("redeem 1번째 ok=True · 2번째 ok=False err=invalid_grant", log);
            Assert.Contains("authtest resume Ok 계정 u1001", log);
            Assert.Contains("authtest logout 저장 False", log);
            // The password given on the command line must never reach the log.
            Assert.DoesNotContain("alice123", log);
            // The run ends with a logout, which must remove the saved session file.
            Assert.False(File.Exists(Path.Combine(dir, "launcher_auth.bin")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Login_MapsTheServersRefusals()
    {
        var a = new Auth(Cfg(Stand));
        Assert.Equal(Auth.Result.BannedMachine, await a.LoginAsync("machine@example.test", "machine123", false));
        Assert.Equal(Auth.Result.Banned, await a.LoginAsync("banned@example.test", "banned123", false));
        Assert.Equal(0, a.BanUntil);
        Assert.Equal(Auth.Result.Unverified, await a.LoginAsync("new@example.test", "new123", false));
        // Nothing listens on loopback port 1, so the connection is refused and the result is
        // Unreachable.
        Assert.Equal(Auth.Result.Unreachable, await new Auth(Cfg("http://127.0.0.1:1")).LoginAsync("a", "b", false));
    }

    // The same answer means other things for a login and for a refresh.
    [Theory]
    [InlineData(401, """{"error":"invalid_grant"}""", Auth.Result.BadCredentials, Auth.Result.Error)]
    [InlineData(400, "", Auth.Result.BadCredentials, Auth.Result.Error)]
    [InlineData(503, "", Auth.Result.Error, Auth.Result.Error)]
    [InlineData(200, "<html>", Auth.Result.Error, Auth.Result.Error)]
    public async Task Call_MapsLoginAndRefreshAnswers(int st, string body, Auth.Result login, Auth.Result refresh)
    {
        using var r = new Responder();
        int n = 0;
        // Only the first request (the login) gets a grant; every later one gets the theory's
        // answer. The row 401 invalid_grant therefore yields Error for the forced refresh and
        // BadCredentials for the second login.
        r.On = (_, _) => Interlocked.Increment(ref n) == 1 ? (200, Grant("account", "a0", 900, "r0")) : (st, body);
        var a = new Auth(Cfg(r.Url));
        try
        {
            // Remember is true so that a refresh token exists for ResumeAsync to spend.
            Assert.Equal(Auth.Result.Ok, await a.LoginAsync("u", "p", true));
            Assert.Equal(refresh, await a.ResumeAsync(force: true));
            Assert.Equal(login, await a.LoginAsync("u", "p", false));
        }
        finally { await a.LogoutAsync(); }
    }

    // The single-use refresh token is spent once per target under concurrent callers.
    [Fact]
    public async Task RefreshGate_SpendsTheTokenOncePerTarget()
    {
        using var r = new Responder();
        // cur is the only refresh token the fake accepts; each spend rotates it to "r" plus the
        // new count.
        int spent = 0; string cur = "r0";
        r.On = (path, body) =>
        {
            if (path != "POST /auth/token") return (200, "{}");
            lock (r)
            {
                // A refresh that carries a token already spent gets invalid_grant, so any double
                // spend would make a caller fail.
                if (body.Contains("\"refresh_token\"") && !body.Contains($"\"refresh_token\":\"{cur}\"")) return (401, """{"error":"invalid_grant"}""");
                bool refresh = body.Contains("\"grant_type\":\"refresh_token\"");
                if (refresh) spent++;
                cur = "r" + spent;
                // the login's account token is already inside the 5-minute margin
                return (200, Grant(Aud(body), "a" + spent, refresh ? 900 : 60, cur));
            }
        };
        var a = new Auth(Cfg(r.Url));
        try
        {
            Assert.Equal(Auth.Result.Ok, await a.LoginAsync("u", "p", true));
            // Six resumes and six social-token requests race over the same token. The expected
            // count of 2 means one refresh for the account target and one for social, for example
            // r0 to r1, then r1 to r2.
            var resumes = Enumerable.Range(0, 6).Select(_ => Task.Run(() => a.ResumeAsync())).ToArray();
            var socials = Enumerable.Range(0, 6).Select(_ => Task.Run(() => a.SocialTokenAsync(false, default))).ToArray();
            Assert.All(await Task.WhenAll(resumes), x => Assert.Equal(Auth.Result.Ok, x));
            Assert.All(await Task.WhenAll(socials), Assert.NotNull);
            Assert.Equal(2, spent);
        }
        finally { await a.LogoutAsync(); }
    }

    [Fact]
    public async Task Logout_ForgetsTheSavedSession()
    {
        var a = new Auth(Cfg(Stand));
        Assert.Equal(Auth.Result.Ok, await a.LoginAsync("carol@example.test", "carol123", true));
        Assert.True(a.HasSaved);
        // b is built after a's login, so it reads the session that a saved.
        var b = new Auth(Cfg(Stand));                 // a second start finds the saved session
        Assert.True(b.HasSaved);
        await a.LogoutAsync();
        Assert.False(a.HasSaved);
        Assert.Null(a.Me);
        Assert.Null(await a.GameArgsAsync());
        Assert.False(new Auth(Cfg(Stand)).HasSaved);
        // b still holds the refresh token that a's logout revoked on the server, so resuming fails
        // with Error.
        Assert.Equal(Auth.Result.Error, await b.ResumeAsync());   // revoked on the server
    }

    [Theory]
    [InlineData(400, "invalid_grant", Auth.LinkResult.BadProof)]
    [InlineData(409, "linked_elsewhere", Auth.LinkResult.LinkedElsewhere)]
    [InlineData(409, "last_login", Auth.LinkResult.LastLogin)]
    [InlineData(429, "too_many", Auth.LinkResult.TooMany)]
    [InlineData(403, "reauth", Auth.LinkResult.Reauth)]
    [InlineData(503, "not_configured", Auth.LinkResult.NotConfigured)]  // a known code wins over the status
    [InlineData(401, "bad_token", Auth.LinkResult.NeedLogin)]
    [InlineData(502, "", Auth.LinkResult.Unreachable)]
    [InlineData(404, "", Auth.LinkResult.Unreachable)]
    [InlineData(404, "gone", Auth.LinkResult.Error)]
    [InlineData(409, "no_link", Auth.LinkResult.Ok, true)]                // unlinking twice
    public async Task LinkErr_MapsTheServersCodes(int st, string code, Auth.LinkResult want, bool unlink = false)
    {
        using var r = new Responder();
        // The token endpoint always grants; every other path gets the theory's status with
        // {"error":code,"msg":"m"}, or an empty body when code is empty.
        r.On = (path, _) => path == "POST /auth/token" ? (200, Grant("account", "a0", 900, "r0"))
            : (st, code == "" ? "" : $$"""{"error":"{{code}}","msg":"m"}""");
        var a = new Auth(Cfg(r.Url));
        Assert.Equal(Auth.Result.Ok, await a.LoginAsync("u", "p", false));
        // Unlinking an account that has no link answers 409 no_link, and that counts as Ok.
        Assert.Equal(want, await (unlink ? a.UnlinkSteamAsync(default) : a.LinkSteamAsync("c", "v", default)));
    }

    // ── SteamLink ──
    [Fact]
    public void ParseQuery_DecodesAndKeepsTheFirst()
        => Assert.Equal(new Dictionary<string, string> { ["a b"] = "c+d", ["code"] = "1", ["flag"] = "" },
            SteamLink.ParseQuery("a+b=c%2Bd&&code=1&code=2&flag"));

    /// <summary>
    /// Base64url without padding, the encoding PKCE uses for the S256 challenge.
    /// </summary>
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Sends one raw HTTP/1.1 GET, reads until the listener closes the connection, and returns the
    /// status code, the second token of the status line.
    /// </summary>
    static async Task<string> Get(int port, string target)
    {
        using var c = new TcpClient();
        await c.ConnectAsync(IPAddress.Loopback, port);
        var s = c.GetStream();
        var req = Encoding.ASCII.GetBytes($"GET {target} HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
        await s.WriteAsync(req, 0, req.Length);
        return (await new StreamReader(s).ReadToEndAsync()).Split(' ')[1];
    }

    // The browser comes back to the loopback listener: other paths get 404, /steam?code= redeems the
    // code with the verifier whose S256 hash is the challenge in the begin URL.
    [Fact]
    public async Task SteamLink_LoopbackAndPkce()
    {
        using var r = new Responder();
        string challenge = "", verifier = "";
        r.On = (path, body) =>
        {
            if (path == "POST /auth/token") return (200, Grant("account", "a0", 900, ""));
            if (path != "POST /auth/link/steam") return (404, "");
            var j = JsonDocument.Parse(body).RootElement;
            verifier = j.GetProperty("verifier").GetString()!;
            // Accepts only the code c0de and a verifier whose SHA-256, base64url-encoded, equals
            // the challenge taken from the begin URL.
            return j.GetProperty("code").GetString() == "c0de" && B64Url(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier))) == challenge
                ? (200, "{}") : (400, """{"error":"invalid_grant"}""");
        };
        var a = new Auth(Cfg(r.Url));
        Assert.Equal(Auth.Result.Ok, await a.LoginAsync("u", "p", false));
        var opened = new TaskCompletionSource<string>();
        // The opener callback receives the begin URL where a browser would be launched, letting
        // the test read it.
        var link = SteamLink.LinkAsync(a, u => opened.SetResult(u), TimeSpan.FromSeconds(30), default);
        var url = new Uri(await opened.Task);
        Assert.Equal(r.Url + "/auth/steam/begin", url.GetLeftPart(UriPartial.Path));
        var q = SteamLink.ParseQuery(url.Query.TrimStart('?'));
        // challenge is set before the redeem request reaches On, which reads it through the
        // closure.
        challenge = q["challenge"];
        Assert.Equal("404", await Get(int.Parse(q["port"]), "/favicon.ico"));
        Assert.Equal("200", await Get(int.Parse(q["port"]), "/steam?code=c0de"));
        Assert.Equal(Auth.LinkResult.Ok, await link);
        // 43 base64url characters is the unpadded length of 32 bytes.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", verifier);
    }
}
