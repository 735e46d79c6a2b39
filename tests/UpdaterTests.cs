/*
 * Tests Updater against an HttpListener on a free loopback port. The listener serves a dictionary
 * of files under /dl/live/ and logs every path it is asked for. Publish builds each manifest in
 * the test, signs it with the repository's private key through BouncyCastle, serves it beside its
 * .sig and fetches it. Tests cover signature refusal, cheap and full install plans, apply with
 * hash checks, pause and resume, launcher self-update and swap rollback, then run the built
 * launcher headless and check Config and L. These tests write under Config.InstallDir and change
 * the global language, so Dispose restores the user's launcher.json, deletes the game folder and
 * state file, and reloads Korean.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Security;
using PemReader = Org.BouncyCastle.Utilities.IO.Pem.PemReader;

namespace AlmeRen.Tests;

/// For classes that write under InstallDir (the test output folder), switch the global language or hold the
/// launcher's mutex: the collection runs alone, after the parallel ones.
[CollectionDefinition("InstallDir", DisableParallelization = true)]
public sealed class InstallDirCollection { }

[Collection("InstallDir")]
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The nearest ancestor of the output folder that contains .ci; Sign reads its key file from
    /// there.
    /// </summary>
    internal static readonly string Root = Up(AppContext.BaseDirectory);
    /// <summary>
    /// TrimEnd drops a trailing slash so GetDirectoryName moves up a level instead of returning the
    /// same folder.
    /// </summary>
    static string Up(string d) => Directory.Exists(Path.Combine(d, ".ci")) ? d : Up(Path.GetDirectoryName(d.TrimEnd('/'))!);
    static string Game => Path.Combine(Config.InstallDir, "game");
    static string UserJson => Path.Combine(Config.InstallDir, "launcher.json");
    static string Bad => Path.Combine(Config.InstallDir, "launcher_state.json");

    readonly Srv srv = new();
    /// <summary>
    /// Read before any test writes launcher.json, so Dispose can put the user's file back, or
    /// delete it if there was none.
    /// </summary>
    readonly string? userJson = File.Exists(UserJson) ? File.ReadAllText(UserJson) : null;

    public void Dispose()
    {
        srv.Dispose();
        if (Directory.Exists(Game)) Directory.Delete(Game, true);
        File.Delete(Bad);
        if (userJson != null) File.WriteAllText(UserJson, userJson); else File.Delete(UserJson);
        // Undoes language switches such as the "en" saved in
        // LoadOverlaysAndSaveFieldKeepsOtherFieldsAndLanguage.
        L.Load("ko", "", "", L.BuildCopy);
    }

    /// A tiny download server: /dl/live/&lt;key&gt; from Files, every request path in Hits.
    sealed class Srv : IDisposable
    {
        readonly HttpListener l = new();
        public readonly Dictionary<string, byte[]> Files = new();
        public readonly List<string> Hits = new();
        public readonly string Url;
        public Srv()
        {
            // Port 0 lets the OS pick a free port; the TcpListener is stopped again so
            // HttpListener can take that port.
            var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}/";
            t.Stop();
            l.Prefixes.Add(Url); l.Start();
            _ = Loop();
        }
        async Task Loop()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { c = await l.GetContextAsync(); } catch (Exception) { return; }
                // Removing "/dl/live/" leaves keys such as "manifest.json" or "files/data/a.txt",
                // matching Cfg's DlUrl ending in "dl" and branch "live".
                var p = c.Request.Url!.AbsolutePath.Replace("/dl/live/", "");
                lock (Hits) Hits.Add(p);
                // Paths not in Files get a 404, which FetchAsync reports as HttpRequestException
                // in the first test.
                if (Files.TryGetValue(p, out var b)) { c.Response.ContentLength64 = b.Length; await c.Response.OutputStream.WriteAsync(b, 0, b.Length); }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }
        public void Dispose() => l.Close();
    }

    /// <summary>
    /// Passes on only the text of each progress report; the pause test uses it to cancel when a
    /// given file name appears.
    /// </summary>
    sealed class P(Action<string> a) : IProgress<(string, double)> { public void Report((string, double) v) => a(v.Item1); }
    static readonly P None = new(_ => { });

    internal static string Sign(byte[] d)
    {
        var pem = File.ReadAllText(Path.Combine(Root, "stubs/server/data/sign_private.pem"));
        var s = SignerUtilities.GetSigner("SHA256withRSA");
        // The PEM body is parsed into the private key for SHA256withRSA; the signature covers the
        // exact bytes given, and its result is returned as base64 text.
        s.Init(true, PrivateKeyFactory.CreateKey(new PemReader(new StringReader(pem)).ReadPemObject().Content));
        s.BlockUpdate(d, 0, d.Length);
        return Convert.ToBase64String(s.GenerateSignature());
    }
    /// <summary>
    /// Lowercase hex without dashes, the form the manifest lists.
    /// </summary>
    static string Sha(byte[] d) { using var h = SHA256.Create(); return BitConverter.ToString(h.ComputeHash(d)).Replace("-", "").ToLowerInvariant(); }
    static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    /// Config as loaded, pointed at the in-test server (its addresses have private init: reflection, only here).
    Config Cfg()
    {
        var c = Config.Load();
        // With DlUrl ending in "dl" and branch "live", every request lands under /dl/live/ on the
        // in-test server.
        typeof(Config).GetProperty("DlUrl")!.SetValue(c, srv.Url + "dl");
        typeof(Config).GetProperty("Branch")!.SetValue(c, "live");
        return c;
    }

    /// Serves a signed manifest of version v listing files (whose listed hashes are of `listed` when given) and a launcher entry.
    Task<Updater.Manifest> Publish(Updater u, string v, Dictionary<string, byte[]> files, Dictionary<string, byte[]>? listed = null, object? launcher = null, string lv = "1.0.0")
    {
        // Files are served under files/. The manifest's size and sha256 are taken from listed when
        // given, so listed hashes can disagree with the served bytes.
        foreach (var f in files) srv.Files["files/" + f.Key] = f.Value;
        var m = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["version"] = v, ["min_launcher"] = "1.0.0", ["launcher_version"] = lv, ["launcher"] = launcher, ["args"] = null,
            ["files"] = (listed ?? files).Select(f => new Dictionary<string, object> { ["path"] = f.Key, ["size"] = f.Value.Length, ["sha256"] = Sha(f.Value) }).ToList(),
        });
        srv.Files["manifest.json"] = m;
        // The signature covers the exact manifest bytes, so editing them after this point makes
        // the fetch fail verification.
        srv.Files["manifest.json.sig"] = B(Sign(m));
        return u.FetchAsync();
    }

    /// <summary>
    /// "game 1" is 6 bytes and "alpha 1" is 7, so a full install of Two("1") plans 13 bytes.
    /// </summary>
    static Dictionary<string, byte[]> Two(string tag) => new() { ["Dreadwend.exe"] = B("game " + tag), ["data/a.txt"] = B("alpha " + tag) };
    static string Local(string p) => Path.Combine(Game, p.Replace('/', Path.DirectorySeparatorChar));

    [Fact]
    public async Task FetchRefusesBadSignatureAndTellsTransportApart()
    {
        var u = new Updater(Cfg());
        // With nothing served the 404 surfaces as HttpRequestException; a bad signature or an
        // undecodable .sig surfaces as InvalidDataException instead.
        await Assert.ThrowsAsync<HttpRequestException>(() => u.FetchAsync());          // nothing served
        var m = await Publish(u, "1", Two("1"));
        Assert.Equal(["Dreadwend.exe", "data/a.txt"], m.Files.Select(f => f.Path));
        srv.Files["manifest.json"] = B(Encoding.UTF8.GetString(srv.Files["manifest.json"]).Replace("\"1\"", "\"2\""));
        await Assert.ThrowsAsync<InvalidDataException>(() => u.FetchAsync());
        srv.Files["manifest.json.sig"] = B("not base64!");
        await Assert.ThrowsAsync<InvalidDataException>(() => u.FetchAsync());
    }

    [Fact]
    public async Task PlanCheapTrustsRecordFullFindsDamageAndApplyRepairs()
    {
        var c = Cfg();
        var u = new Updater(c);
        var m = await Publish(u, "1", Two("1"));
        Assert.Equal("", u.InstalledVersion);
        var (todo, bytes) = u.Plan(m);
        Assert.Equal((2, 13L), (todo.Count, bytes));
        await u.ApplyAsync(m, todo, None);
        var a = Local("data/a.txt");
        var t0 = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // An mtime unlike the recorded one makes the next plan hash the file again.
        File.SetLastWriteTimeUtc(a, t0);
        u = new Updater(c);                                             // a new start reads the recorded state
        Assert.Equal("1", u.InstalledVersion);
        Assert.Empty(u.Plan(m).todo);                                   // new mtime: hashed again, still good
        File.WriteAllBytes(a, B("ALPHA 1")); File.SetLastWriteTimeUtc(a, t0);
        // New content of the same 7 bytes with the recorded mtime passes the cheap plan.
        Assert.Empty(u.Plan(m).todo);                                   // same size and mtime: cheap trusts the record
        File.Delete(Local("Dreadwend.exe"));
        Assert.Equal(["Dreadwend.exe"], u.Plan(m).todo.Select(f => f.Path));      // a missing file: found by cheap
        // The third argument asks for a full plan, which hashes every file and so also finds the
        // altered a.txt.
        todo = u.Plan(m, null, true).todo;
        Assert.Equal(["Dreadwend.exe", "data/a.txt"], todo.Select(f => f.Path));
        await u.ApplyAsync(m, todo, None);
        Assert.Equal("alpha 1", File.ReadAllText(a));
        Assert.Empty(new Updater(c).Plan(m, null, true).todo);
    }

    [Fact]
    public async Task ApplyWithBadHashKeepsOldFile()
    {
        var u = new Updater(Cfg());
        var m = await Publish(u, "1", Two("1"));
        await u.ApplyAsync(m, u.Plan(m).todo, None);
        m = await Publish(u, "2", Two("2"), listed: Two("X"));          // served bytes differ from the listed hashes
        var todo = u.Plan(m).todo;
        // The hash mismatch fails the apply; the old file stays, no .part file is left, and the
        // installed version is unchanged.
        await Assert.ThrowsAsync<InvalidDataException>(() => u.ApplyAsync(m, todo, None));
        Assert.Equal("alpha 1", File.ReadAllText(Local("data/a.txt")));
        Assert.False(File.Exists(Local("data/a.txt") + ".part"));
        Assert.Equal("1", u.InstalledVersion);
    }

    /// Resume as MainForm does it: the same Updater and the same todo list after the pause. The game exe, listed
    /// first, is fetched last: a paused first install has none, so the window still offers to install.
    [Fact]
    public async Task PauseKeepsFinishedFilesAndNextApplyResumes()
    {
        var u = new Updater(Cfg());
        var m = await Publish(u, "3", Two("3"));
        var todo = u.Plan(m).todo;
        using var cts = new CancellationTokenSource();
        // Cancels when a progress report names the game exe, after data/a.txt is already written.
        var pause = new P(t => { if (t.Contains("Dreadwend.exe")) cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => u.ApplyAsync(m, todo, pause, cts.Token));
        Assert.Equal("alpha 3", File.ReadAllText(Local("data/a.txt")));
        Assert.False(File.Exists(Local("Dreadwend.exe")));
        Assert.Equal("", u.InstalledVersion);
        await u.ApplyAsync(m, todo, None);
        Assert.Equal("3", u.InstalledVersion);
        Assert.Equal("game 3", File.ReadAllText(Local("Dreadwend.exe")));
        // data/a.txt was fetched once in total: the resumed apply skips files finished before the
        // pause.
        Assert.Single(srv.Hits, "files/data/a.txt");
    }

    [Fact]
    public async Task SelfUpdateWithBadHashKeepsRunningExe()
    {
        var exe = Path.Combine(Config.InstallDir, "VALVINIX.exe");         // the launcher's ProcessPath
        var before = File.ReadAllBytes(exe);
        var u = new Updater(Cfg());
        srv.Files["launcher/VALVINIX.exe"] = B("new launcher");
        // The served launcher is 12 bytes, matching the listed size, but the listed hash is of
        // other bytes, so it is downloaded and then refused.
        var m = await Publish(u, "1", Two("1"), launcher: new { path = "VALVINIX.exe", size = 12, sha256 = Sha(B("other bytes!")) }, lv: "9.9.1");
        Assert.False(await u.SelfUpdateAsync(m, default));
        Assert.Contains("launcher/VALVINIX.exe", srv.Hits);
        Assert.Equal(before, File.ReadAllBytes(exe));
        Assert.False(File.Exists(exe + ".new") || File.Exists(exe + ".old"));
        // Swapped stays null: nothing is staged for after close.
        Assert.Null(Updater.Swapped);
    }

    /// Program's after-close wait: without the new launcher's .ok marker the old exe comes back and starts, the
    /// new one is left as .bad, and its version is never fetched again.
    [Fact]
    public async Task AwaitSwapRollsBackWithoutOkMarker()
    {
        var d = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "upd_swap_" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            string exe = Path.Combine(d, "launcher"), started = Path.Combine(d, "started");
            // The new launcher script exits at once without writing an .ok marker; the .old script
            // touches started so its restart can be seen. The test needs sh and chmod.
            File.WriteAllText(exe, "#!/bin/sh\nexit 0\n");
            File.WriteAllText(exe + ".old", $"#!/bin/sh\ntouch '{started}'\n");
            Process.Start("chmod", $"+x '{exe}' '{exe}.old'")!.WaitForExit();
            var p = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false })!;
            // After AwaitSwap the exe is no longer the new script, the new one is kept as .bad,
            // and version 9.9.2 is marked bad.
            Updater.AwaitSwap(new Updater.Swap(p, exe, "9.9.2"));
            Assert.DoesNotContain("exit 0", File.ReadAllText(exe));
            Assert.True(File.Exists(exe + ".bad"));
            Assert.True(Updater.IsBad("9.9.2"));
            // Polls up to about 5 s for the restarted old launcher to create started.
            for (int i = 0; i < 50 && !File.Exists(started); i++) await Task.Delay(100);
            Assert.True(File.Exists(started));
            var u = new Updater(Cfg());
            var m = await Publish(u, "1", Two("1"), launcher: new { path = "VALVINIX.exe", size = 1, sha256 = "00" }, lv: "9.9.2");
            Assert.False(await u.SelfUpdateAsync(m, default));
            // Version 9.9.2 is marked bad, so SelfUpdateAsync returns false without requesting the
            // launcher file.
            Assert.DoesNotContain("launcher/VALVINIX.exe", srv.Hits);
        }
        finally { Directory.Delete(d, true); }
    }

    /// Job "headless update": the built launcher against the stand-in download server, twice.
    [Fact]
    public void HeadlessInstallsThenPlansNothing()
    {
        var dir = Install();
        try
        {
            // The first run installs and the second finds nothing to fetch; both must exit with 0.
            Assert.Equal(0, Run(dir, "--headless"));
            Assert.Equal(0, Run(dir, "--headless"));
            var log = File.ReadAllText(Path.Combine(dir, "launcher.log"));
            // Exactly two log lines must hold the marker with text after its last word, one line
            // for each run.
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("끝 — 설치 판 ") && !l.TrimEnd().EndsWith("판")));
            Assert.Contains("받을 것 0 ", log);
            Assert.True(File.Exists(Path.Combine(dir, "game", "Dreadwend.exe")));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// A fresh install folder: the built launcher and a launcher.json pointing at the stand-ins.
    internal static string Install()
    {
        var d = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vx_inst_" + Guid.NewGuid().ToString("N"))).FullName;
        // The launcher.json written below points every URL at the local server with branch live.
        File.Copy(Path.Combine(Config.InstallDir, "VALVINIX.exe"), Path.Combine(d, "VALVINIX.exe"));
        const string s = "http://127.0.0.1:18080";
        File.WriteAllText(Path.Combine(d, "launcher.json"),
            $$"""{"site_url":"{{s}}","api_url":"{{s}}","login_url":"{{s}}","dl_url":"{{s}}/dl","branch":"live"}""");
        return d;
    }

    /// Runs `mono VALVINIX.exe args` in dir (the environment passes on MONO_CONFIG and LD_LIBRARY_PATH); its exit code.
    internal static int Run(string dir, string args, int ms = 120000)
    {
        using var p = Process.Start(new ProcessStartInfo("mono", "VALVINIX.exe " + args) { WorkingDirectory = dir, UseShellExecute = false })!;
        // A timeout kills the process and returns -1, which no successful run returns.
        if (!p.WaitForExit(ms)) { p.Kill(); p.WaitForExit(); return -1; }
        return p.ExitCode;
    }

    // ─── Config and L ────────────────────────────────────
    [Fact]
    public void SetupJsonTakesTheEmbeddedDefaultOverABrokenFile()
    {
        const string emb = """{"site_url":"https://game.example","realm":"","lang":""}""";
        // A broken user file is ignored, and the embedded default's empty realm comes through.
        Assert.Equal("", JsonDocument.Parse(Config.SetupJson("{broken", emb)).RootElement.GetProperty("realm").GetString());
    }

    [Fact]
    public void LoadOverlaysAndSaveFieldKeepsOtherFieldsAndLanguage()
    {
        File.WriteAllText(UserJson, """{"dl_url":"http://dl.test/dl","realm":"r1"}""");
        // The user file overrides dl_url and realm, site_url comes from the embedded default, and
        // the missing last_play reads as 0.
        var c = Config.Load();
        Assert.Equal(("http://dl.test/dl", "https://game.example", "r1", 0L), (c.DlUrl, c.SiteUrl, c.Realm, c.LastPlay));
        Config.SaveField("last_play", "1700000000");
        Config.SaveField("lang", "en");
        c = Config.Load();
        // SaveField changes only the given key; lang "en" takes effect at Load, so L.T gives the
        // English copy.
        Assert.Equal(("http://dl.test/dl", "r1", 1700000000L, "en"), (c.DlUrl, c.Realm, c.LastPlay, L.Code));
        Assert.Equal("Install", L.T("설치"));
    }

    /// L takes the i18n file only when its signature verifies, else the built-in copy; unknown text stays.
    [Theory, InlineData("good"), InlineData("tampered"), InlineData("nosig")]
    public void LanguageFileOnlyWithGoodSignature(string sig)
    {
        var d = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "l_" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var f = Path.Combine(d, "en.json");
            var json = B("""{"설치":"INSTALL-X"}""");
            File.WriteAllBytes(f, json);
            // good signs the file as written, tampered changes the file after signing, and nosig
            // writes no .sig.
            if (sig != "nosig") File.WriteAllText(f + ".sig", Sign(json));
            if (sig == "tampered") File.WriteAllText(f, """{"설치":"INSTALL-Y"}""");
            // Verified with Updater.I18nPublicKeyPem, the public half of the key Sign uses.
            L.Load("en", d, Updater.I18nPublicKeyPem, L.BuildCopy);
            Assert.Equal(("en", sig == "good" ? "INSTALL-X" : "Install"), (L.Code, L.T("설치")));
            // Text with no translation is returned unchanged.
            Assert.Equal("없는 글 xyz", L.T("없는 글 xyz"));
        }
        finally { Directory.Delete(d, true); }
    }
}
