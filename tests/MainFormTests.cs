using System.Diagnostics;
using System.Drawing;
using System.Reflection;

namespace AlmeRen.Tests;

/// The window's phase, play button, status line and fact rows are private members of MainForm: the form is
/// built as Program builds it, its startup fetches cancelled, and the members reached by reflection (no other way).
[Collection("InstallDir")]
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// Private instance members only; if a named field or method is renamed, GetField or GetMethod
    /// returns null and the `!` lets it fail as a NullReferenceException.
    /// </summary>
    const BindingFlags BF = BindingFlags.NonPublic | BindingFlags.Instance;
    static string Game => Path.Combine(Config.InstallDir, "game");
    readonly MainForm f;
    /// <summary>
    /// A `sleep 30` process stored in the form's game field, so the phase reads as Running.
    /// </summary>
    Process? sleeper;

    public MainFormTests()
    {
        Directory.CreateDirectory(Game);
        File.WriteAllText(Path.Combine(Game, "install_state.txt"), "1.0\n");       // the installed version Updater reads
        var sc = SynchronizationContext.Current;                          // the form installs its own; no pump here
        f = new MainForm(Config.Load(), true);
        // Put back after construction, so the test's own code keeps running on the context it
        // started with rather than the form's.
        SynchronizationContext.SetSynchronizationContext(sc);
        ((CancellationTokenSource)Get("cts")!).Cancel();
        // Its "2.0" is the new version that Facts shows as v2.0, against the installed 1.0.
        Set("man", new Updater.Manifest("2.0", "1.0.0", "1.0.0", null, null, new()));
        Set("checking", false);
    }

    public void Dispose()
    {
        // The pattern skips both a null sleeper and one that has already exited; Kill on an exited
        // process throws InvalidOperationException.
        if (sleeper is { HasExited: false }) sleeper.Kill();
        f.Dispose();
        // Recursive, so the Dreadwend.exe written by theory rows goes too.
        Directory.Delete(Game, true);
    }

    object? Get(string n) => typeof(MainForm).GetField(n, BF)!.GetValue(f);
    void Set(string n, object? v) => typeof(MainForm).GetField(n, BF)!.SetValue(f, v);
    object? Call(string n, params object[] a) => typeof(MainForm).GetMethod(n, BF)!.Invoke(f, a);
    /// <summary>
    /// Phase is a private nested enum reached by name; Enum.Parse throws ArgumentException on an
    /// unknown name in the test data.
    /// </summary>
    static object Ph(string n) => Enum.Parse(typeof(MainForm).GetNestedType("Phase", BindingFlags.NonPublic)!, n);
    (string label, bool pass, bool onAct, Action? click) Button(string ph) => ((string, bool, bool, Action?))Call("PlayButton", Ph(ph))!;
    (string, bool) Status(string ph) => ((string, bool))Call("StatusLine", Ph(ph))!;
    /// <summary>
    /// Rows are (label, value, colour, colour); the tests compare Item3 with Theme.RedTx and Item4
    /// with Theme.Busy.
    /// </summary>
    List<(string, string, Color, Color)> Facts(string ph) => (List<(string, string, Color, Color)>)Call("Facts", Ph(ph))!;
    void Todo(int n) => Set("todo", n < 0 ? null : Enumerable.Range(0, n).Select(i => new Updater.FileEntry("f" + i, 1, "00")).ToList());

    /// Phase from (downloading, planned files: -1 not yet planned, game exe present, game running), and its button.
    [Theory]
    [InlineData(false, -1, false, false, "Checking", "설치", false)]
    [InlineData(false, 0, false, false, "Install", "설치", true)]
    [InlineData(false, 2, false, false, "Install", "설치", true)]
    [InlineData(false, 2, true, false, "Update", "업데이트", true)]
    [InlineData(false, 0, true, false, "Play", "플레이", true)]
    [InlineData(true, 2, true, true, "Down", "일시정지", true)]
    [InlineData(false, 2, true, true, "Running", "실행 중", false)]
    public void PhaseAndPlayButton(bool applying, int todo, bool exe, bool running, string phase, string label, bool onAct)
    {
        Set("applying", applying);
        Todo(todo);
        if (exe) File.WriteAllText(Path.Combine(Game, "Dreadwend.exe"), "x");
        if (running) Set("game", sleeper = Process.Start("sleep", "30"));
        // Trace: the row (false, 2, true, false) has no download, two planned files and the exe
        // present, so the phase is Update and the label is 업데이트.
        Assert.Equal(Ph(phase), typeof(MainForm).GetProperty("CurPhase", BF)!.GetValue(f));
        var b = Button(phase);
        Assert.Equal((label, onAct), (b.label, b.onAct));
    }

    [Fact]
    public void PlayButtonBlockersAndPause()
    {
        // A Status whose first argument is true stands for maintenance, as the 점검 texts below
        // show.
        Set("st", new Api.Status(true, "", "", "", "", "", new()));
        Assert.False(Button("Play").onAct);                                 // maintenance
        Set("st", null); Set("checking", true);
        Assert.False(Button("Update").onAct);
        // With reinstall set, both Play and Update become the clickable launcher-download button.
        Set("checking", false); Set("reinstall", true);
        Assert.Equal(("런처 받기", true), (Button("Play").label, Button("Play").onAct));
        Assert.Equal("런처 받기", Button("Update").label);
        var pause = Button("Down");                                         // the launcher-download link never hides a running download
        Assert.Equal("일시정지", pause.label);
        using var cts = new CancellationTokenSource();
        // The pause action cancels whatever source sits in applyCts, so the test plants its own
        // and checks it.
        Set("applyCts", cts);
        pause.click!();
        Assert.True(cts.IsCancellationRequested);
    }

    [Fact]
    public void StatusLineByPhaseNoteAndMaintenance()
    {
        // When the server has not been reached, Checking shows the unreachable text with the
        // warning flag set.
        Set("reached", false);
        Assert.Equal(("업데이트 서버에 닿지 않습니다. 잠시 뒤 다시 확인합니다.", true), Status("Checking"));
        Set("reached", true);
        Assert.False(Status("Checking").Item2);
        Assert.True(Status("Update").Item2);
        // Once paused, the line names the button of its phase (업데이트 or 설치) and drops the warning.
        Set("paused", true);
        Assert.Equal(("받기를 멈췄습니다. 업데이트를 누르면 이어 받습니다.", false), Status("Update"));
        Assert.Equal("받기를 멈췄습니다. 설치를 누르면 이어 받습니다.", Status("Install").Item1);
        Set("st", new Api.Status(true, "", "", "", "", "", new()));
        Assert.Equal(("서버 점검 중입니다.", true), Status("Play"));
        Set("note", "알림"); Set("noteWarn", false);
        Assert.Equal(("알림", false), Status("Play"));                      // a note wins over maintenance
    }

    [Fact]
    public void FactsByPhaseAndRealmRow()
    {
        // 5,500,000 bytes shows as "5MB", a whole number of megabytes.
        Set("todoBytes", 5_500_000L);
        Assert.Equal([("지금 판본", "v1.0"), ("새 판본", "v2.0"), ("받을 크기", "5MB")], Facts("Update").Select(r => (r.Item1, r.Item2)));
        var cfg = (Config)Get("cfg")!;
        // LastPlay 0 reads as "기록 없음"; with no directory yet and no failure, the realm row reads
        // "확인 중".
        cfg.LastPlay = 0;
        Set("dirFailed", false);
        Assert.Equal([("판본", "v1.0"), ("렐름", "확인 중"), ("마지막 플레이", "기록 없음")], Facts("Play").Select(r => (r.Item1, r.Item2)));
        Set("dirFailed", true);
        Assert.Equal(("서버 목록을 받지 못했습니다", Theme.RedTx), Facts("Play").Select(r => (r.Item2, r.Item3)).ElementAt(1));
        Set("dir", new ServerDir { Realms = [new("ember", [new("s1", "", "", "down", 0), new("s2", "", "", "busy", 0)])] });
        cfg.Realm = "ember";
        Assert.Equal((ServerNames.RealmLabel("ember", L.T), Theme.Busy), Facts("Play").Select(r => (r.Item2, r.Item4)).ElementAt(1));   // healthiest server's colour
        Set("st", new Api.Status(true, "", "", "", "", "", new()));
        Assert.Equal(("점검 중", Theme.Busy), Facts("Install").Select(r => (r.Item2, r.Item4)).Last());    // maintenance wins
    }

    /// Job "screenshots": the built launcher captures its window and the account and realm dialogs, in English.
    [Fact]
    public void ShotCapturesWindowAndDialogsInEnglish()
    {
        // A temp install folder; the finally removes it whatever the run returns.
        var d = UpdaterTests.Install();
        try
        {
            // The dialog shots take the base name plus _acct and _realm.
            Assert.Equal(0, UpdaterTests.Run(d, "--shotlang en --shot out.png --shotacct --shotrealm"));
            foreach (var n in new[] { "out.png", "out_acct.png", "out_realm.png" })
            {
                using var png = new Bitmap(Path.Combine(d, n));
                // The 300-pixel and 10,000-byte floors make an empty or tiny capture fail.
                Assert.True(png.Width >= 300 && png.Height >= 300 && new FileInfo(Path.Combine(d, n)).Length > 10_000);
            }
        }
        finally { Directory.Delete(d, true); }
    }
}
