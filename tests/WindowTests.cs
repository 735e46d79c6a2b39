using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace AlmeRen.Tests;

/// Jobs of the main window, driven through MainForm as Program runs it: built and run on a UI thread of its own,
/// against the stand-ins, with the test output folder as the install folder. Its buttons are painted hit areas:
/// a click runs the action of the area last painted under a key; its state is private and read by reflection.
[Collection("InstallDir")]
public sealed class WindowTests : IDisposable
{
    const string Stand = "http://127.0.0.1:18080";
    const BindingFlags BF = BindingFlags.NonPublic | BindingFlags.Instance;
    static string Game => Path.Combine(Config.InstallDir, "game");
    static string UserJson => Path.Combine(Config.InstallDir, "launcher.json");
    static string SelfExe => Path.Combine(Config.InstallDir, "VALVINIX.exe");
    readonly string? userJson = File.Exists(UserJson) ? File.ReadAllText(UserJson) : null;
    readonly long logAt = File.Exists(Log.File) ? new FileInfo(Log.File).Length : 0;
    MainForm f = null!;
    Thread? ui;

    public WindowTests()
    {
        File.WriteAllText(UserJson, JobTests.Json());
        if (Directory.Exists(Game)) Directory.Delete(Game, true);
    }

    public void Dispose()
    {
        if (ui != null)
        {
            try { On(() => f.ExitApp(true)); } catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) { }
            ui.Join(10000);
            WindowsFormsSynchronizationContext.AutoInstall = true;
            ((Auth)typeof(MainForm).GetField("auth", BF)!.GetValue(f)!).LogoutAsync().GetAwaiter().GetResult();
            try { (typeof(MainForm).GetField("game", BF)!.GetValue(f) as Process)?.Kill(); } catch (InvalidOperationException) { }
        }
        foreach (var d in new[] { Game, Log.GameLogDir }) if (Directory.Exists(d)) Directory.Delete(d, true);
        if (userJson != null) File.WriteAllText(UserJson, userJson); else File.Delete(UserJson);
        L.Load("ko", "", "", L.BuildCopy);
    }

    /// Posts to the window's thread. Mono's WindowsFormsSynchronizationContext posts to the first thread of the
    /// process that made a control, gone by now; while the window runs none is installed over this one.
    sealed class Posts(Control c) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? s) => c.BeginInvoke(d, s);
    }

    /// The window as Program.Main makes it (`tray`: started with --tray), running its message loop.
    void Open(bool tray = false)
    {
        using var up = new ManualResetEventSlim();
        WindowsFormsSynchronizationContext.AutoInstall = false;
        ui = new Thread(() =>
        {
            var pump = new Control();
            pump.CreateControl();
            SynchronizationContext.SetSynchronizationContext(new Posts(pump));
            f = new MainForm(Config.Load(), tray);
            f.HandleCreated += (_, _) => f.BeginInvoke(new Action(up.Set));     // once its loop runs, the first show done
            Application.Run(f);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(up.Wait(20000));
    }
    T On<T>(Func<T> a) => (T)f.Invoke(a);
    void On(Action a) => f.Invoke(a);
    object? Get(string n) => On(() => typeof(MainForm).GetField(n, BF)!.GetValue(f));
    string Phase => On(() => typeof(MainForm).GetProperty("CurPhase", BF)!.GetValue(f)!.ToString()!);
    bool Idle => !(bool)Get("checking")! && !(bool)Get("applying")!;
    static void Until(Func<bool> ok, int ms = 30000) => Assert.True(JobTests.Until(ok, ms), "timed out");
    /// A click on the area painted under key: the window is painted, then that area's action runs.
    void Click(string key) => On(() =>
    {
        using (var b = new Bitmap(f.Width, f.Height)) f.DrawToBitmap(b, new Rectangle(0, 0, f.Width, f.Height));
        var h = ((IEnumerable)Get("hits")!).Cast<object>().Last(x => (string)x.GetType().GetProperty("Key")!.GetValue(x)! == key);
        ((Action)h.GetType().GetProperty("Click")!.GetValue(h)!)();
    });
    /// The item with this text in the newest context menu that holds one (Mono lists every tool strip in ToolStripManager).
    ToolStripItem Item(string text) => On(() => ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)!
        .GetValue(null)!).Select(w => w.Target).OfType<ContextMenuStrip>().SelectMany(m => m.Items.Cast<ToolStripItem>()).Last(i => i.Text == text));
    string LogSince() { using var s = new FileStream(Log.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); s.Position = logAt; return new StreamReader(s).ReadToEnd(); }
    static async Task SaveSession()
    {
        var a = new Auth(Config.Load());
        Assert.Equal(Auth.Result.Ok, await a.LoginAsync("carol@example.test", "carol123", true));
    }

    /// Job "start": the saved session is resumed; status, news, server directory (the realm picked from it) and
    /// manifest are fetched into the window, and the next check is set 5 minutes on.
    [Fact]
    public async Task StartResumesSessionAndFetches()
    {
        await SaveSession();
        Open();
        Until(() => Get("man") != null && Get("dir") != null && Idle);
        Assert.Equal("carol@example.test", On(() => ((Auth)Get("auth")!).Me?.Email));
        Assert.Equal(("ember", false), (((Config)Get("cfg")!).Realm, ((Api.Status)Get("st")!).Maintenance));
        Assert.Contains((IEnumerable<Api.Notice>)Get("news")!, n => n.Kind == "launcher");
        Assert.InRange(((DateTime)Get("nextCheck")! - DateTime.Now).TotalMinutes, 4.5, 5);
    }

    /// Job "install / update game": the install button fills game/ with every file of the manifest; 검사 finds all
    /// good, then a file damaged in place (same size and time, which the cheap check trusts) and fetches it again.
    [Fact]
    public void InstallThenFileCheckRepairs()
    {
        Open();
        Until(() => Phase == "Install" && Idle);
        Click("play");
        Until(() => Phase == "Play" && Idle, 60000);
        var man = (Updater.Manifest)Get("man")!;
        Assert.All(man.Files, x => Assert.Equal(x.Size, new FileInfo(Path.Combine(Game, x.Path)).Length));
        var world = Path.Combine(Game, "data", "world.txt");
        var (text, t0) = (File.ReadAllText(world), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));   // whole seconds: Mono sets times in µs
        File.SetLastWriteTimeUtc(world, t0);
        Click("b_chk");
        Until(() => (string)Get("note")! == "모든 파일이 맞습니다." && Idle);
        File.WriteAllText(world, new string('x', text.Length));
        File.SetLastWriteTimeUtc(world, t0);
        Click("b_chk");
        Until(() => File.ReadAllText(world) == text && Idle, 60000);
    }

    /// Job "play": logged in, the play button starts the game with a handoff code, realm and language; the window
    /// hides to the tray and the guard opens on the realm's meta server. A kick from it ends the game, shows the
    /// warning and brings the window back with the kick text.
    [Fact]
    public async Task PlayStartsGameUnderGuardAndKickEndsIt()
    {
        await SaveSession();
        var u = new Updater(Config.Load());
        var m = await u.FetchAsync();
        await u.ApplyAsync(m, u.Plan(m).todo, new Progress<(string, double)>());
        Open();
        Until(() => Phase == "Play" && Idle && Get("dir") != null && On(() => ((Auth)Get("auth")!).Me) != null);
        Click("play");
        Until(() => LogSince().Contains("감시 열림 ember1") && !On(() => f.Visible));
        var game = File.ReadAllText(Path.Combine(Log.GameLogDir, "game.log"));
        Assert.Contains("handoff redeem 200 signed in", game);
        Assert.Contains("realm=ember party=- server=- lang=ko", game);
        using (var http = new HttpClient())
            (await http.PostAsync(Stand + "/stub/kick?why=1899", null)).EnsureSuccessStatusCode();
        Until(() => Get("game") == null && (string)Get("note")! == "게임 보호 검사에 걸려 접속이 종료되었습니다.", 40000);
        Assert.True(On(() => f.Visible && Application.OpenForms.Cast<Form>().Any(x => x.GetType().Name == "WarnToast")));
    }

    /// Job "language": the i18n files synced at start pass L.Load's signature check; picking English saves it,
    /// closes the window and starts the launcher again, which shows (its .ok marker) in the saved language.
    [Fact]
    public void PickingEnglishSavesAndRestarts()
    {
        Open();
        Until(() => Get("man") != null && Idle);
        L.Load("en", Path.Combine(Game, "i18n"), Updater.I18nPublicKeyPem, _ => null);
        Assert.Equal("en", L.Code);
        L.Load("ko", "", "", L.BuildCopy);
        try
        {
            Click("lang_btn");
            Click("lang_en");
            Assert.True(ui!.Join(10000));
            Until(() => File.Exists(SelfExe + ".ok"), 60000);
            Assert.Contains("인자=[--after-update]", LogSince());
            Config.Load();
            Assert.Equal(("en", "Install"), (L.Code, L.T("설치")));
        }
        finally
        {
            JobTests.KillWhere("cmdline", SelfExe + "\0--after-update");
            File.Delete(SelfExe + ".ok");
        }
    }

    /// Jobs "tray start" and "tray": started for the tray the window stays hidden; the tray menu's first item shows
    /// it, the caption's close hides it again without closing it.
    [Fact]
    public void TrayMenuShowsAndCloseHides()
    {
        Open(tray: true);
        Assert.False(On(() => f.Visible));
        var show = On(() => ((NotifyIcon)Get("tray")!).ContextMenuStrip.Items[0]);
        On(show.PerformClick);
        Assert.True(On(() => f.Visible));
        Click("cap_x");
        Assert.Equal((false, false), On(() => (f.Visible, f.IsDisposed)));
        On(show.PerformClick);
        Assert.True(On(() => f.Visible));
    }

    /// Jobs "game menu / top menu": 게임 폴더 열기 hands the game folder to the browser (xdg-open stand-in);
    /// 업데이트 확인 plans again.
    [Fact]
    public void GameMenuOpensFolderAndTopMenuChecks()
    {
        JobTests.PathHasStubs();
        var xdg = Path.Combine(UpdaterTests.Root, "stubs", ".run", "xdg-open.log");
        var seen = File.Exists(xdg) ? File.ReadAllText(xdg).Length : 0;
        Open();
        Until(() => Get("man") != null && Idle);
        Click("b_set");
        On(Item("게임 폴더 열기").PerformClick);
        Until(() => File.Exists(xdg) && File.ReadAllText(xdg).Substring(seen).Contains("open (not fetched) " + Game));
        var todo = Get("todo");
        Click("t_set");
        On(Item("업데이트 확인").PerformClick);
        Until(() => Get("todo") != todo && Idle);
    }
}
