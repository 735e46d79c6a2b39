using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AlmeRen.Tests;

/// The launcher's jobs that no other test file covers, run as the program runs them: in-process through the classes
/// Program and MainForm join, or as `mono VALVINIX.exe …` in a temp install folder against the stand-ins.
/// Writes InstallDir/launcher.json (stand-in addresses), switches L and holds the launcher's mutex: runs alone.
[Collection("InstallDir")]
public sealed class JobTests : IDisposable
{
    const string Stand = "http://127.0.0.1:18080";
    const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VALVINIX";
    static string UserJson => Path.Combine(Config.InstallDir, "launcher.json");
    static string SelfExe => Path.Combine(Config.InstallDir, "VALVINIX.exe");
    readonly string? userJson = File.Exists(UserJson) ? File.ReadAllText(UserJson) : null;
    readonly string tag = Guid.NewGuid().ToString("N");          // in the environment of every launcher started here
    readonly List<string> dirs = new();

    public void Dispose()
    {
        KillTagged();
        foreach (var d in dirs) try { Directory.Delete(d, true); } catch (IOException) { }
        if (userJson != null) File.WriteAllText(UserJson, userJson); else File.Delete(UserJson);
        L.Load("ko", "", "", L.BuildCopy);
    }

    internal static string Json(string dl = Stand + "/dl") =>
        $$"""{"site_url":"{{Stand}}","api_url":"{{Stand}}","login_url":"{{Stand}}","dl_url":"{{dl}}","branch":"live"}""";
    static Config Cfg() { File.WriteAllText(UserJson, Json()); return Config.Load(); }

    string Temp()
    {
        var d = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vx_job_" + Guid.NewGuid().ToString("N"))).FullName;
        dirs.Add(d);
        return d;
    }
    /// A temp install folder: the built launcher and a launcher.json pointing at the stand-ins (dl at `dl`).
    string Inst(string dl = Stand + "/dl")
    {
        var d = Temp();
        File.Copy(SelfExe, Path.Combine(d, "VALVINIX.exe"));
        File.WriteAllText(Path.Combine(d, "launcher.json"), Json(dl));
        return d;
    }
    Process Start(string dir, string args)
    {
        var i = new ProcessStartInfo("mono", "VALVINIX.exe " + args) { WorkingDirectory = dir, UseShellExecute = false };
        i.EnvironmentVariables["VX_JOB"] = tag;
        return Process.Start(i)!;
    }
    /// Every process started here or by a launcher started here (a swapped-in launcher is a grandchild).
    void KillTagged() => KillWhere("environ", "VX_JOB=" + tag);
    /// Every process whose /proc/PID/file holds text.
    internal static void KillWhere(string file, string text)
    {
        foreach (var p in Directory.GetDirectories("/proc"))
            try
            {
                if (int.TryParse(Path.GetFileName(p), out int pid) && File.ReadAllText(p + "/" + file).Contains(text))
                    Process.GetProcessById(pid).Kill();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { }
    }
    internal static bool Until(Func<bool> ok, int ms)
    {
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(200)) if (ok()) return true;
        return ok();
    }
    static string Log(string dir) => File.Exists(Path.Combine(dir, "launcher.log")) ? File.ReadAllText(Path.Combine(dir, "launcher.log")) : "";
    internal static void PathHasStubs()
    {
        var bin = Path.Combine(UpdaterTests.Root, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    }
    sealed class Prog(Action<double> a) : IProgress<(double value, string label)> { public void Report((double value, string label) v) => a(v.value); }

    // ─── setup / uninstall ───
    /// Job "setup": the exe is copied, launcher.json is the embedded default under the existing file's fields, the
    /// uninstall entry names the folder; a running launcher and an unwritable folder stop it. Shortcuts fail quietly
    /// (ole32 stand-in).
    [Fact]
    public void SetupInstallsIntoFolder()
    {
        var dir = Temp();
        try
        {
            File.WriteAllText(Path.Combine(dir, "launcher.json"), """{"realm":"frost","lang":"en"}""");
            var steps = new List<double>();
            var exe = Setup.Install(dir, new Prog(steps.Add));
            Assert.Equal(Path.Combine(dir, "VALVINIX.exe"), exe);
            Assert.Equal(File.ReadAllBytes(SelfExe), File.ReadAllBytes(exe));
            Assert.Equal([0.05, 0.3, 0.7, 1.0], steps);
            var j = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "launcher.json"))).RootElement;
            Assert.Equal(("frost", "en", "https://login.game.example"),
                (j.GetProperty("realm").GetString(), j.GetProperty("lang").GetString(), j.GetProperty("login_url").GetString()));
            using (var k = Registry.CurrentUser.OpenSubKey(RegKey)!)
                Assert.Equal(($"\"{exe}\" --uninstall", dir), (k.GetValue("UninstallString"), k.GetValue("InstallLocation")));
            Assert.Equal(dir, Setup.DefaultDir());
            var none = new Prog(_ => { });
            using (var m = new Mutex(true, Program.MutexName))
            {
                Assert.Throws<Setup.RunningException>(() => Setup.Install(dir, none));
                m.ReleaseMutex();
            }
            Assert.Throws<InvalidOperationException>(() => Setup.Install(Path.Combine(exe, "sub"), none));   // a file in the way
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); }
    }

    /// Job "uninstall", as `VALVINIX.exe --uninstall` from an installed copy. Its MessageBoxes are answered from
    /// inside: the installed exe runs in its own AppDomain (so InstallDir is the install folder) on a thread whose
    /// WinForms timer presses Yes/OK. First refused while the launcher's mutex is held, then removes the uninstall
    /// entry, game/, logs/ and the launcher's files (not others), and cmd.exe (stand-in) deletes the exe.
    [Fact]
    public void UninstallRemovesTheInstall()
    {
        var dir = Temp();
        var exe = Setup.Install(dir, new Prog(_ => { }));
        foreach (var f in new[] { "game/Dreadwend.exe", "logs/game.log", "launcher.log", "launcher_auth.bin", "VALVINIX.exe.old", "mine.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f))!);
            File.WriteAllText(Path.Combine(dir, f), "x");
        }
        File.Copy(typeof(JobTests).Assembly.Location, Path.Combine(dir, "VALVINIX.Tests.dll"));   // the answering code
        PathHasStubs();
        var ad = AppDomain.CreateDomain("uninstall", null, new AppDomainSetup { ApplicationBase = dir });
        ad.SetData("exe", exe);
        ad.SetData("bin", AppContext.BaseDirectory);
        using (var m = new Mutex(true, Program.MutexName))
        {
            ad.DoCallBack(Uninstall);
            m.ReleaseMutex();
        }
        Assert.Equal(1, ad.GetData("rc"));
        Assert.True(File.Exists(Path.Combine(dir, "launcher.json")));
        ad.DoCallBack(Uninstall);
        Assert.Equal(0, ad.GetData("rc"));
        using (var k = Registry.CurrentUser.OpenSubKey(RegKey)) Assert.Null(k);
        Assert.Equal(["VALVINIX.Tests.dll", "mine.txt"], Directory.GetFileSystemEntries(dir).Select(Path.GetFileName)
            .Where(x => x != "VALVINIX.exe").OrderBy(x => x, StringComparer.Ordinal));
        Assert.True(Until(() => !File.Exists(exe), 10000));
        AppDomain.Unload(ad);
    }

    static void Uninstall()
    {
        var d = AppDomain.CurrentDomain;
        var bin = (string)d.GetData("bin");                                // the copied exe's deps: the dlls beside the tests
        d.AssemblyResolve += (_, e) => Path.Combine(bin, new AssemblyName(e.Name).Name + ".dll") is var f && File.Exists(f) ? Assembly.LoadFrom(f) : null;
        using var t = new System.Windows.Forms.Timer { Interval = 300 };
        t.Tick += (_, _) =>
        {
            foreach (var b in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList()
                         .SelectMany(f => f.Controls.OfType<System.Windows.Forms.Button>()))
                if (b.Text is "Yes" or "OK") { b.PerformClick(); return; }
        };
        t.Start();
        d.SetData("rc", d.ExecuteAssembly((string)d.GetData("exe"), ["--uninstall"]));
    }

    // ─── modes of Program.Main ───
    /// Job "tray start": `--tray` stays up after a normal start's cleanup of the swap leftovers (WindowTests shows
    /// its window stays hidden until shown from the tray).
    [Fact]
    public void TrayStartStaysUpHidden()
    {
        var dir = Inst();
        var exe = Path.Combine(dir, "VALVINIX.exe");
        foreach (var t in new[] { ".old", ".bad", ".ok" }) File.WriteAllText(exe + t, "x");
        using var p = Start(dir, "--tray");
        Assert.True(Until(() => Log(dir).Contains("인자=[--tray]"), 30000));
        Thread.Sleep(3000);
        Assert.False(p.HasExited);
        Assert.False(File.Exists(exe + ".old") || File.Exists(exe + ".bad") || File.Exists(exe + ".ok"));
    }

    /// Job "single instance": while another copy holds the launcher's mutex, a start signals its show event and
    /// returns 0 at once. Mono's named mutexes and events are process-local, so this is seen inside one process
    /// (Program.Main run as the entry point); between two processes a second copy opens its own window.
    [Fact]
    public void SecondStartSignalsFirstAndExits()
    {
        Cfg();
        bool hadLog = File.Exists(Path.Combine(Config.InstallDir, "launcher.log"));
        using var m = new Mutex(true, Program.MutexName);
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, "VALVINIX.Launcher.Show");
        try
        {
            object? rc = null;
            var main = new Thread(() => rc = typeof(Program).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()])) { IsBackground = true };
            main.Start();
            Assert.True(main.Join(20000));
            Assert.Equal(0, rc);
            Assert.True(show.WaitOne(0));
        }
        finally
        {
            m.ReleaseMutex();
            Updater.Trace = null;
            if (!hadLog) File.Delete(Path.Combine(Config.InstallDir, "launcher.log"));
        }
    }

    /// Job "after update": `--after-update` writes the .ok marker (the running version) once the window shows, and
    /// on an update run removes only the .bad leftover (the .old exe is the way back).
    [Fact]
    public void AfterUpdateWritesOkMarker()
    {
        var dir = Inst();
        var exe = Path.Combine(dir, "VALVINIX.exe");
        File.WriteAllText(exe + ".old", "x"); File.WriteAllText(exe + ".bad", "x");
        using var p = Start(dir, "--after-update --shot x.png");
        Assert.True(p.WaitForExit(90000));
        Assert.Equal(0, p.ExitCode);
        Assert.Equal(Config.LauncherVersion.ToString(), File.ReadAllText(exe + ".ok"));
        Assert.Equal((true, false, true), (File.Exists(exe + ".old"), File.Exists(exe + ".bad"), File.Exists(Path.Combine(dir, "x.png"))));
    }

    // ─── launcher self-update ───
    sealed class Dl : IDisposable
    {
        readonly HttpListener l = new();
        public readonly string Url;
        public Func<string, byte[]?> On = _ => null;
        public Dl()
        {
            var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}/"; t.Stop();
            l.Prefixes.Add(Url); l.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await l.GetContextAsync(); } catch (Exception) { return; }
                    if (On(c.Request.Url!.AbsolutePath) is { } b) { c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            });
        }
        public void Dispose() => l.Close();
    }

    static byte[] Manifest(object? launcher, string lv) => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
    {
        ["version"] = "1", ["min_launcher"] = "1.0.0", ["launcher_version"] = lv, ["launcher"] = launcher, ["args"] = null, ["files"] = Array.Empty<object>(),
    });

    /// Job "launcher self-update": the running launcher finds a newer launcher in the signed manifest, downloads it,
    /// swaps it in (the old exe kept as .old), starts it with --after-update and closes; the new one shows and
    /// writes its .ok, so the old one exits 0 without rolling back.
    [Fact]
    public void SelfUpdateSwapsAndRestarts()
    {
        using var dl = new Dl();
        var dir = Inst(dl.Url + "dl");
        var exe = Path.Combine(dir, "VALVINIX.exe");
        var bytes = File.ReadAllBytes(exe);
        string sha; using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        var newer = Manifest(new { path = "VALVINIX.exe", size = bytes.Length, sha256 = sha }, "9.9.9");
        var same = Manifest(null, "1.0.0");
        bool fetched = false;                                           // once fetched, no newer launcher: the new one stays
        byte[] Fetch() { fetched = true; return bytes; }
        dl.On = path => path switch
        {
            "/dl/live/manifest.json" => fetched ? same : newer,
            "/dl/live/manifest.json.sig" => Encoding.ASCII.GetBytes(UpdaterTests.Sign(fetched ? same : newer)),
            "/dl/live/launcher/VALVINIX.exe" => Fetch(),
            _ => null,
        };
        using var p = Start(dir, "");
        Assert.True(p.WaitForExit(90000));
        Assert.Equal(0, p.ExitCode);
        Assert.True(fetched);
        Assert.True(File.Exists(exe + ".ok"));
        Assert.Equal((true, false, false), (File.Exists(exe + ".old"), File.Exists(exe + ".bad"), File.Exists(Path.Combine(dir, "launcher_state.json"))));
        Assert.Contains("런처 9.9.9 로 교체", Log(dir));
        Assert.Contains("인자=[--after-update]", Log(dir));
    }

    // ─── main window jobs below the UI ───
    /// Job "realm": the login server's directory (realms, social address), pings to a meta server; a failing
    /// directory or health answer reads as none.
    [Fact]
    public async Task RealmDirectoryAndPings()
    {
        var api = new Api(Cfg());
        var d = (await api.FetchDirAsync(Stand, default))!;
        Assert.Equal(["ember", "frost"], d.Realms.Select(r => r.Id));
        Assert.Equal("wss://hub.chat-relay.example:18443/social", d.Social);
        var meta = d.Find("frost")!.Servers[0].Meta;
        Assert.Equal("https://frost1.gameworld.example:18443", meta);
        Assert.InRange((await api.PingAsync(meta, default))!.Value, 0, 3000);
        Assert.Null(await api.PingAsync(meta + "/nope", default));
        Assert.Null(await api.FetchDirAsync(Stand + "/nope", default));
    }

    /// Job "news": launcher notices from the status document, the news list in the current language with article
    /// links (and the homepage link of the top menu) carrying it.
    [Fact]
    public async Task NewsInTheCurrentLanguage()
    {
        var api = new Api(Cfg());
        var st = (await api.FetchAsync(default))!;
        Assert.Equal(["launcher", "event", "realm", "client", "newsletter"], st.Notices.Select(n => n.Kind));
        Assert.True(st.Notices[0].Pinned);
        Assert.Equal("드레드웬드 시험 서버 안내", (await api.FetchNewsAsync(default))![0].Title);
        L.Load("en", "", "", L.BuildCopy);
        var n = (await api.FetchNewsAsync(default))!;
        Assert.Equal(("Dreadwend test server", Stand + "/news/1?lang=en", true), (n[0].Title, n[0].Url, n[0].Pinned));
        Assert.Equal(Stand + "/?lang=en", api.Page());
    }

    /// Job "steam": the begin URL opened with the launcher's browser call (xdg-open stand-in, which follows the
    /// stand-in's redirect to the loopback listener) links the account; unlink removes it.
    [Fact]
    public async Task SteamLinkThroughBrowserThenUnlink()
    {
        PathHasStubs();
        var a = new Auth(Cfg());
        Assert.Equal(Auth.Result.Ok, await a.LoginAsync("carol@example.test", "carol123", false));
        try
        {
            Assert.Equal(Auth.LinkResult.Ok, await SteamLink.LinkAsync(a, MainForm.OpenXdg, TimeSpan.FromSeconds(40), default));
            Assert.Contains(new Auth.Identity("steam", "76561198000000001"), (await a.IdentitiesAsync(default)).Item2);
        }
        finally { Assert.Equal(Auth.LinkResult.Ok, await a.UnlinkSteamAsync(default)); }
        Assert.DoesNotContain((await a.IdentitiesAsync(default)).Item2, i => i.Provider == "steam");
        await a.LogoutAsync();
    }

    /// Job "account": a new account from the sign-up page (as the browser sends it, then the mail's link), login,
    /// forgot password (the stand-in hands the code back as dev_code), reset with the code once, login with the new
    /// password only. A fresh account, so no other test's session of a seed account ends with the reset.
    [Fact]
    public async Task AccountForgotResetLogin()
    {
        using var http = new HttpClient();
        var id = "t" + Guid.NewGuid().ToString("N")[..10];
        var email = id + "@example.test";
        var page = await (await http.PostAsync(Stand + "/signup", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["email"] = email, ["password"] = "first-pass1", ["nick"] = id, ["char"] = id }))).Content.ReadAsStringAsync();
        await http.GetStringAsync(Stand + "/verify?code=" + Regex.Match(page, "code=([0-9a-f]{32})").Groups[1].Value);
        var a = new Auth(Cfg());
        Assert.Equal(Auth.Result.Ok, await a.LoginAsync(email, "first-pass1", false));
        var f = await a.PostAsync("/auth/password/forgot", new { email });
        Assert.True(f.Ok);
        Assert.Matches("^[0-9]{6}$", f.DevCode);
        Assert.True((await a.PostAsync("/auth/password/reset", new { code = f.DevCode, password = "second-pass2" })).Ok);
        Assert.Equal(Auth.Result.BadCredentials, await a.LoginAsync(email, "first-pass1", false));
        Assert.Equal(Auth.Result.Ok, await a.LoginAsync(email, "second-pass2", false));
        await a.LogoutAsync();
    }
}
