using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using AlmeRen;

namespace AlmeRen.Tests;

/// Guard against a tiny in-test login + meta responder (beats every second); InputWatch with injected input
/// through the Windows API stand-in. Logins with remember write launcher_auth.bin in InstallDir (each test logs
/// out), and the pointer is shared: InstallDir collection.
[Collection("InstallDir")]
public sealed class GuardTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vx-guard-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly List<(int, int)> acts = [];
    readonly List<string> log = [];
    Process? proc;
    Auth? auth;
    Fake? fake;

    public void Dispose()
    {
        try { if (proc is { HasExited: false }) proc.Kill(); } catch (InvalidOperationException) { }
        auth?.LogoutAsync().GetAwaiter().GetResult();
        fake?.Dispose();
        Directory.Delete(dir, true);
    }

    /// Login (/auth/token: account grants get "a", game grants a fresh "g<n>" for server s1) and meta: every
    /// /v1/guard request is kept in Got and answered by On(path, body, n-th of that path), null = a plain answer.
    sealed class Fake : IDisposable
    {
        readonly HttpListener l = new();
        public readonly string Url;
        public readonly List<(string Path, string Tok, JsonElement B)> Got = [];
        public Func<string, JsonElement, int, (int, string)?> On = (_, _, _) => null;
        int games;
        public Fake()
        {
            var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}"; t.Stop();
            l.Prefixes.Add(Url + "/"); l.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await l.GetContextAsync(); } catch (Exception) { return; }
                    _ = Task.Run(() => Serve(c));
                }
            });
        }
        void Serve(HttpListenerContext c)
        {
            var p = c.Request.Url!.AbsolutePath;
            var text = new StreamReader(c.Request.InputStream).ReadToEnd();
            var b = JsonDocument.Parse(text == "" ? "{}" : text).RootElement;
            (int, string)? r = null;
            if (p == "/auth/token")
            {
                var game = Str(b, "audience") == "game";
                var n = game ? Interlocked.Increment(ref games) : 0;
                r = (200, game ? $$$"""{"tokens":{"game":{"access_token":"g{{{n}}}","expires_in":900}},"servers":{"s1":"g{{{n}}}"},"refresh_token":"r{{{n}}}"}"""
                               : """{"tokens":{"account":{"access_token":"a","expires_in":900}},"refresh_token":"r0","user":{"id":"u1"}}""");
            }
            else if (p.StartsWith("/v1/guard/"))
            {
                int n;
                lock (Got) { Got.Add((p, (c.Request.Headers["Authorization"] ?? "").Replace("Bearer ", ""), b)); n = Got.Count(x => x.Path == p); }
                r = On(p, b, n) ?? (p.EndsWith("open") ? (200, """{"gid":"G1","nonce":"N0","every_sec":1}""")
                    : p.EndsWith("beat") ? (200, $$"""{"nonce":"N{{Seq(b)}}"}""") : (200, "{}"));
            }
            var bytes = Encoding.UTF8.GetBytes(r?.Item2 ?? "{}");
            c.Response.StatusCode = r?.Item1 ?? 200; c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close();
        }
        public void Dispose() => l.Close();
    }

    static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
    static int Seq(JsonElement e) => e.GetProperty("seq").GetInt32();
    static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    static string Sha(string s) { using var h = SHA256.Create(); return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s))); }
    /// The proof as the guard protocol states it: HMAC-SHA256(nonce) over gid \n seq \n (path \t sum \n)*.
    static string Proof(string nonce, string gid, int seq, params (string, string)[] rows)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(nonce));
        return Hex(h.ComputeHash(Encoding.UTF8.GetBytes($"{gid}\n{seq}\n" + string.Concat(rows.Select(r => $"{r.Item1}\t{r.Item2}\n")))));
    }
    static (int, string)? Do(Action a) { a(); return null; }
    List<(string Path, string Tok, JsonElement B)> Reqs(string p) { lock (fake!.Got) return fake.Got.Where(x => x.Path == "/v1/guard/" + p).ToList(); }
    bool Logged(string s) { lock (log) return log.Any(x => x.Contains(s)); }
    static void Until(Func<bool> ok, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!ok()) { Assert.True(sw.ElapsedMilliseconds < ms, "timed out"); Thread.Sleep(50); }
    }

    /// Guard joined as MainForm.WatchGame joins it: the signed-in Auth, the target list, the game folder and pid.
    async Task<Guard> Run(Func<string, JsonElement, int, (int, string)?> on, InputWatch? w = null, string metaEnd = "")
    {
        fake = new Fake { On = on };
        auth = new Auth(AuthTests.Cfg(fake.Url));
        Assert.Equal(Auth.Result.Ok, await auth.LoginAsync("u", "p", true));
        proc = Process.Start("sleep", "60")!;
        var g = new Guard(auth, () => [new Guard.Target("s1", fake.Url + metaEnd)], dir, proc.Id, w,
            (a, y) => { lock (acts) acts.Add((a, y)); }, s => { lock (log) log.Add(s); });
        g.Start();
        return g;
    }

    [Fact]
    public void StreakFlagsOnlyTheSecondSightingInARow()
    {
        var s = new Streak();
        Assert.Equal([false, false, false, true, true, false], new[] { true, false, true, true, true, false }.Select(s.See));
    }

    [Theory]
    [InlineData("x64dbg", true)]                    // equal
    [InlineData("CheatEngine.EXE", true)]           // any case, without its ending
    [InlineData("notepad.exe", false)]
    public void ScanHit(string name, bool hit) => Assert.Equal(hit, GuardScan.Hit(name, ["cheatengine", "x64dbg"]));

    // Open (version, launcher, game token), beats with seq and proof, Sum's cache, Tune → Apply, final beat + close.
    [Fact]
    public async Task BeatsCarrySeqAndProof_SumsCachedBySizeAndTime_StopSendsFinalBeatAndClose()
    {
        File.WriteAllText(Path.Combine(dir, "version.json"), """{"app":"7.1"}""");
        var dat = Path.Combine(dir, "game.dat");
        File.WriteAllText(dat, "aaaa");
        Directory.CreateDirectory(Path.Combine(dir, "d"));
        File.WriteAllText(Path.Combine(dir, "d", "x.txt"), "x");
        var t0 = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);     // whole seconds: Mono sets times in µs
        File.SetLastWriteTimeUtc(dat, t0);
        using var w = new InputWatch(Process.GetCurrentProcess().Id);
        var g = await Run((p, b, n) => p.EndsWith("open")
            ? (200, """{"gid":"G1","nonce":"N0","every_sec":1,"files":["game.dat","d/x.txt"],"watch":{"path_ms":80,"jump_px":200,"win_sec":5,"jump_min":3,"jump_pct":40}}""")
            : !p.EndsWith("beat") ? null : Seq(b) switch
            {
                1 => Do(() => { File.WriteAllText(dat, "bbbb"); File.SetLastWriteTimeUtc(dat, t0); }),  // same size and time
                2 => Do(() => File.SetLastWriteTimeUtc(dat, t0.AddSeconds(10))),                          // a new time
                3 => Do(() => File.Delete(dat)),                                                           // unreadable
                _ => null,
            }, w);
        Until(() => Reqs("beat").Count >= 4);
        await Task.Delay(300);
        int k;
        lock (fake!.Got) k = fake.Got.Count;
        await g.StopAsync();

        var open = Reqs("open").Single();
        Assert.Equal(("g1", "7.1", Config.LauncherVersion.ToString(3)), (open.Tok, Str(open.B, "ver"), Str(open.B, "launcher")));
        var beats = Reqs("beat");
        (string, string) A = ("game.dat", Sha("aaaa")), B = ("game.dat", Sha("bbbb")), X = ("d/x.txt", Sha("x"));
        Assert.Equal([(1, Proof("N0", "G1", 1, A, X)), (2, Proof("N1", "G1", 2, A, X)), (3, Proof("N2", "G1", 3, B, X)), (4, "")],
            beats.Take(4).Select(x => (Seq(x.B), Str(x.B, "proof"))));
        List<(string Path, string Tok, JsonElement B)> tail;
        lock (fake.Got) tail = fake.Got.Skip(k).ToList();
        Assert.Equal(["/v1/guard/beat", "/v1/guard/close"], tail.Select(x => x.Path));
        Assert.Equal((Seq(beats[^2].B) + 1, "G1"), (Seq(tail[0].B), Str(tail[1].B, "gid")));
        var lines = new List<string>();
        w.Drain(lines.Add);
        Assert.Contains("입력 감시 기준 경로=80ms 점프=200px 창=5초 최소=3 비율=40%", lines);
    }

    // A failed beat stays pending (same seq and proof) and takes the next pass's signals; a listed program
    // seen once does not flag, twice in a row does; a 404 "gone" reopens and starts again from seq 1.
    [Fact]
    public async Task FailedBeatStaysPendingAndFolds_GoneBeatReopens()
    {
        var g = await Run((p, b, n) => (p, n) switch
        {
            ("/v1/guard/open", _) => (200, $$"""{"gid":"G{{n}}","nonce":"N0","every_sec":1,"mods":[" Sleep "]}"""),
            ("/v1/guard/beat", 1) => (500, ""),
            ("/v1/guard/beat", 2) => (404, """{"reason":1815}"""),
            _ => null,
        });
        Until(() => Reqs("beat").Count >= 3);
        await g.StopAsync();
        Assert.Equal([("G1", 1, 0u, Proof("N0", "G1", 1)), ("G1", 1, 1u, Proof("N0", "G1", 1)), ("G2", 1, 1u, Proof("N0", "G2", 1))],
            Reqs("beat").Take(3).Select(x => (Str(x.B, "gid"), Seq(x.B), x.B.GetProperty("bits").GetUInt32(), Str(x.B, "proof"))));
    }

    // act 1 warns and beats go on; act 2 (kick) reaches onAct and ends the session: no more beats, no reopen, no close.
    // The meta address ends with a slash: the session is kept from pass to pass all the same.
    [Fact]
    public async Task WarnAndKickReachOnAct_KickEndsTheSession()
    {
        var g = await Run((p, b, n) => p.EndsWith("beat")
            ? (200, Seq(b) == 1 ? """{"nonce":"N1","act":1,"why":1816}""" : """{"act":2,"why":1813}""") : null, metaEnd: "/");
        Until(() => { lock (acts) return acts.Count >= 2; });
        await Task.Delay(2500);
        await g.StopAsync();
        Assert.Equal([(1, 1816), (2, 1813)], acts);
        lock (fake!.Got) Assert.Equal(["/v1/guard/open", "/v1/guard/beat", "/v1/guard/beat"], fake.Got.Select(x => x.Path));
    }

    // An auth refusal (1800) is retried once with a fresh game token; a second refusal is not retried.
    [Fact]
    public async Task AuthRefusalRetriesOnceWithAFreshToken()
    {
        var g = await Run((p, b, n) => p.EndsWith("open") ? (401, """{"reason":1800}""") : null);
        Until(() => Logged("감시 열기 실패 s1 401"));
        await Task.Delay(1500);
        await g.StopAsync();
        Assert.Equal(["g1", "g2"], Reqs("open").Select(x => x.Tok));
    }

    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern uint SendInput(uint n, In[] i, int size);
    [StructLayout(LayoutKind.Sequential)] struct Mi { public int Dx, Dy; public uint Data, Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Sequential)] struct In { public uint Type; public Mi M; }

    // A crossing needs jumpMin jump clicks that are at least jumpPct of the window's clicks; Apply's values take
    // effect (0 keeps the one in use).
    [Fact]
    public void InputWatchCrossings_ApplyChangesThresholds()
    {
        var wa = Screen.PrimaryScreen!.WorkingArea;
        Point far = new(wa.Left + 40, wa.Top + 40), at = new(wa.Right - 100, wa.Bottom - 100);
        Form? f = null;
        using var up = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, TopMost = true,
                ShowInTaskbar = false, Location = new Point(at.X - 60, at.Y - 60), Size = new Size(120, 120) };
            f.Shown += (_, _) => up.Set();
            Application.Run(f);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(up.Wait(10000));
        try
        {
            using var w = new InputWatch(Process.GetCurrentProcess().Id);
            (uint clicks, uint injected, uint jumps, uint maxPx, bool over) Click(bool jump)
            {
                if (jump) { SetCursorPos(far.X, far.Y); Thread.Sleep(200); }
                SetCursorPos(at.X, at.Y);
                SendInput(2, [new In { M = new Mi { Flags = 2 } }, new In { M = new Mi { Flags = 4 } }], Marshal.SizeOf<In>());
                Thread.Sleep(120);
                return w.Take();
            }
            bool[] Overs(int n, bool jump) => Enumerable.Range(0, n).Select(_ => Click(jump).over).ToArray();

            SetCursorPos(at.X, at.Y);                                                           // no jump into the first click
            Thread.Sleep(200);
            w.Apply(0, 0, 0, 3, 0);
            Assert.Equal([false, false, false, false], Overs(4, false));                      // plain clicks: no jumps
            Assert.Equal([false, false, false, true], Overs(4, true));                        // 3/7 < 50%, 4/8 crosses
            w.Apply(0, 5000, 0, 0, 0);
            var c = Click(true);
            Assert.Equal((0u, false), (c.jumps, c.over));
        }
        finally
        {
            f!.Invoke(new Action(f.Close));
            ui.Join(5000);
        }
    }

    // Job --inputwatch-test, run as the user runs it from an install folder.
    [Fact]
    public void InputWatchTestMode_Passes()
    {
        File.Copy(Path.Combine(Config.InstallDir, "VALVINIX.exe"), Path.Combine(dir, "VALVINIX.exe"));
        using var p = Process.Start(new ProcessStartInfo("mono", "VALVINIX.exe --inputwatch-test") { WorkingDirectory = dir, UseShellExecute = false })!;
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("inputwatch-test 통과", File.ReadAllText(Path.Combine(dir, "launcher.log")));
    }
}
