/*
 * Runs the browser half of Steam linking. It makes a random verifier and its SHA-256 challenge,
 * starts a loopback listener on a system-chosen port, and opens the begin URL built from the
 * challenge and port. It accepts connections until one sends GET /steam, skipping broken or
 * unrelated requests, then redeems the code query value with the verifier through auth and answers
 * the browser with a small result page. Text gives the shared wording for every result, so the
 * dialog and the page say the same thing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeRen;

public static class SteamLink
{
    /// <summary>
    /// Upper bound on request-head bytes read; a head not finished within it is parsed as far as it
    /// got.
    /// </summary>
    const int HeadMax = 8192;
    /// <summary>
    /// Default total wait for the browser to return; the dialog passes it in as wait.
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Caps each connection's read so a silent client cannot hold the single accept loop.
    /// </summary>
    static readonly TimeSpan ReadLimit = TimeSpan.FromSeconds(5);

    public static (string verifier, string challenge) NewProof()
    {
        // 32 random bytes give a 43-character verifier: base64 of 32 bytes is 44 characters ending
        // in one '=' pad, which B64Url drops.
        string verifier = B64Url(RandomNumberGenerator.GetBytes(32));
        // The challenge is the base64url SHA-256 of the verifier's ASCII text, as in the PKCE S256
        // method; only the challenge goes into the URL, and the verifier is sent only at
        // redemption.
        return (verifier, B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))));
    }

    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' are removed.
    /// </summary>
    static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Runs the whole Steam account link flow: listens once on the loopback,
    /// opens the browser, waits for it to come back, then redeems the code
    /// with the verifier and returns the result.
    /// </summary>
    public static async Task<Auth.LinkResult> LinkAsync(Auth auth,
        Action<string> openBrowser, TimeSpan wait, CancellationToken ct)
    {
        var (verifier, challenge) = NewProof();
        // Port 0 lets the OS pick a free port, and the loopback address keeps the listener off
        // other interfaces.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try
        {
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // Any port below 1024 ends the attempt as Error before the browser opens.
            if (port < 1024)
                return Auth.LinkResult.Error;

            openBrowser(auth.SteamBeginUrl(challenge, port));

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // cts carries both the caller's cancel and the timeout; ct is checked on its own in
            // the catch to tell them apart.
            cts.CancelAfter(wait);
            while (true)
            {
                TcpClient c;
                try { c = await l.AcceptTcpClientAsync(cts.Token); }
                catch (OperationCanceledException)
                {
                    // Canceled when the caller backed out, TimedOut when the wait ran out.
                    return ct.IsCancellationRequested
                        ? Auth.LinkResult.Canceled : Auth.LinkResult.TimedOut;
                }
                using (c)
                {
                    var s = c.GetStream();
                    Dictionary<string, string>? q;
                    try { q = await ReadSteamQueryAsync(s, cts.Token); }
                    catch (Exception e) when (e is IOException or SocketException or OperationCanceledException)
                    { // A caller that hung up; keep waiting for the real one.
                        continue;
                    }
                    // Answers 404 with an empty body, for example a GET for /favicon.ico or a
                    // POST, and goes back to accepting.
                    if (q == null) { await ReplyAsync(s, 404, ""); continue; }

                    // A missing or empty code counts as Denied without calling auth; the exchange
                    // uses ct rather than cts, so the wait timeout cannot cut it short.
                    Auth.LinkResult r = q.TryGetValue("code", out var code) && code != ""
                        ? await auth.LinkSteamAsync(code, verifier, ct)
                        : Auth.LinkResult.Denied;
                    // A cancel during the exchange is reported as such, not as a failure.
                    if (ct.IsCancellationRequested)
                        r = Auth.LinkResult.Canceled;
                    // Stops accepting before replying, so no later connection is taken once a
                    // result exists; the finally calls Stop again.
                    l.Stop();
                    await ReplyAsync(s, 200, Page(r));
                    return r;
                }
            }
        }
        finally { l.Stop(); }
    }

    /// <summary>
    /// Only GET /steam is answered; any other path, method or shape gets a 404
    /// and the wait goes on.
    /// </summary>
    static async Task<Dictionary<string, string>?> ReadSteamQueryAsync(
        NetworkStream s, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ReadLimit);
        byte[] buf = new byte[HeadMax];
        int n = 0;
        while (n < buf.Length)
        {
            int k = await s.ReadAsync(buf.AsMemory(n), cts.Token);
            if (k == 0) break;
            n += k;
            // The whole buffer is decoded again after each read to look for the blank line that
            // ends the head; bytes after it are never inspected.
            if (Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
        }
        string head = Encoding.ASCII.GetString(buf, 0, n);
        int eol = head.IndexOf("\r\n", StringComparison.Ordinal);
        // Example: "GET /steam?code=abc HTTP/1.1" splits into exactly three parts; a target
        // containing a space or a missing version gives another count and returns null.
        string[] rl = (eol < 0 ? head : head[..eol]).Split(' ');
        if (rl.Length != 3 || rl[0] != "GET" || !rl[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) return null;
        string target = rl[1];
        int q = target.IndexOf('?');
        string path = q < 0 ? target : target[..q];
        if (path != "/steam") return null;
        // Trace: target "/steam?code=a%2Bb" gives path "/steam" and query "code=a%2Bb".
        return ParseQuery(q < 0 ? "" : target[(q + 1)..]);
    }

    /// <summary>
    /// The first occurrence of an argument wins.
    /// </summary>
    public static Dictionary<string, string> ParseQuery(string q)
    {
        // '+' turns into a space before percent-decoding, so "a+b" reads "a b" while "a%2Bb" reads
        // "a+b".
        static string Dec(string x) => Uri.UnescapeDataString(x.Replace('+', ' '));
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // A part without '=' maps to an empty value, so "code" alone becomes "" and later
            // counts as Denied.
            int e = kv.IndexOf('=');
            string k = Dec(e < 0 ? kv : kv[..e]);
            // Example: "code=1&code=2" keeps "1".
            if (!d.ContainsKey(k)) d[k] = e < 0 ? "" : Dec(kv[(e + 1)..]);
        }
        return d;
    }

    static async Task ReplyAsync(NetworkStream s, int status, string html)
    {
        byte[] body = Encoding.UTF8.GetBytes(html);
        // Content-Length counts UTF-8 bytes, not characters, since the page holds non-ASCII text.
        string head =
            $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\n" +
            $"Content-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
        // Write failures are dropped because the browser may already have gone; the result has
        // been decided either way.
        try
        {
            await s.WriteAsync(Encoding.ASCII.GetBytes(head));
            await s.WriteAsync(body);
            await s.FlushAsync();
        }
        catch (Exception e) when (e is IOException or SocketException) { }
    }

    /// <summary>
    /// The result text is HTML-encoded before insertion, and the heading takes the green colour
    /// only for Ok, the error colour otherwise.
    /// </summary>
    static string Page(Auth.LinkResult r) =>
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>VALVINIX</title></head>" +
        "<body style=\"background:#1a1714;color:#ece4d6;font-family:sans-serif;text-align:center;padding-top:18vh\">" +
        $"<h2 style=\"color:{(r == Auth.LinkResult.Ok ? "#7fb36a" : "#e58a7f")}\">{WebUtility.HtmlEncode(Text(r))}</h2>" +
        $"<p style=\"color:#a39b8e\">{WebUtility.HtmlEncode(L.T("이 창을 닫고 런처로 돌아가세요."))}</p></body></html>";

    /// <summary>
    /// The message for each result, shown in the dialog and on the browser page.
    /// </summary>
    public static string Text(Auth.LinkResult r) => r switch
    {
        Auth.LinkResult.Ok => L.T("스팀 계정을 연결했습니다."),
        Auth.LinkResult.Denied => L.T("스팀 확인을 마치지 못했습니다. 다시 해 주세요."),
        Auth.LinkResult.BadProof => L.T("스팀 확인이 맞지 않거나 시간이 지났습니다. 다시 해 주세요."),
        Auth.LinkResult.LinkedElsewhere => L.T("이 스팀 계정은 이미 다른 계정에 연결되어 있습니다."),
        Auth.LinkResult.LastLogin => L.T("이 계정의 마지막 로그인 수단이라 해제할 수 없습니다. 홈페이지에서 이메일과 비밀번호를 먼저 붙여 주세요."),
        Auth.LinkResult.TooMany => L.T("시도가 너무 많습니다. 잠시 뒤 다시 해 주세요."),
        Auth.LinkResult.NotConfigured => L.T("아직 스팀 연결을 받지 않습니다."),
        Auth.LinkResult.TimedOut => L.T("스팀 확인을 기다리다 시간이 지났습니다. 다시 해 주세요."),
        Auth.LinkResult.Canceled => L.T("스팀 연결을 멈췄습니다."),
        Auth.LinkResult.NeedLogin => L.T("로그인이 끝났습니다. 다시 로그인해 주세요."),
        Auth.LinkResult.Reauth => L.T("로그인한 지 10분이 지났습니다. 계정을 지키기 위해 다시 로그인한 뒤 이어서 해 주세요."),
        Auth.LinkResult.Unreachable => L.T("로그인 서버에 닿지 않습니다."),
        _ => L.T("처리하지 못했습니다."),
    };
}
