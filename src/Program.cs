/*
 * Starts the launcher, checks its arguments in a fixed order, and either runs one of several
 * self-contained test or maintenance modes or opens the main window as the only running copy.
 * Setup, uninstall, headless update, account test, S codec test and input-watch test all return
 * before the named mutex is taken, so they never block on a running launcher. The windowed path
 * owns the mutex until the form closes, listens on a named event so later launches can bring it
 * forward, and only then finishes any pending launcher swap. Optional screenshot flags capture the
 * main, account and realm windows, then close the app.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AlmeRen;

static class Program
{
    /// <summary>
    /// Named mutex held by the windowed launcher from startup until after Application.Run returns;
    /// only its holder shows a main window.
    /// </summary>
    public const string MutexName = "VALVINIX.Launcher.SingleInstance";
    /// <summary>
    /// Auto-reset event signalled by a later launch; each Set wakes the listener thread once.
    /// </summary>
    const string ShowEvent = "VALVINIX.Launcher.Show";

    [STAThread]
    static int Main(string[] args)
    {
        // Returns 0 before cleanup or logging when either a managed or a native debugger is
        // attached.
        if (Debugger.IsAttached || IsDebuggerPresent()) return 0;

        // On an update run only ".bad" next to the executable is removed; a normal start removes
        // ".old", ".bad" and ".ok". IO or access errors are ignored so a locked leftover never
        // stops startup.
        bool afterUpdate = args.Contains("--after-update");
        // 갈아 끼운 쌍의 찌꺼기를 치운다
        foreach (var tail in afterUpdate ? new[] { ".bad" } : new[] { ".old", ".bad", ".ok" })
            try { var p = Environment.ProcessPath + tail; if (File.Exists(p)) File.Delete(p); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        Log.HookUnhandled();
        Updater.Trace = Log.W; // 받기·공개키 흔적이 로그로 간다
        // "--authtest" is followed by an id and password, so in that case the whole argument list
        // is logged as a mask instead of the real values.
        Log.W($"런처 시작 판={typeof(Program).Assembly.GetName().Version} 인자=[{(args.Contains("--authtest") ? "--authtest ***" : string.Join(' ', args))}] os={Environment.OSVersion} 폴더={Config.InstallDir}");
        var cfg = Config.Load();
        // The value must follow the flag; a trailing "--shotlang" with nothing after it is
        // ignored.
        int slang = Array.IndexOf(args, "--shotlang");
        if (slang >= 0 && slang + 1 < args.Length)
            L.Load(args[slang + 1], Path.Combine(Config.InstallDir, "game", "i18n"),
                Updater.I18nPublicKeyPem, L.BuildCopy);
        // Setup and uninstall are checked first, so they win over every other flag on the command
        // line.
        if (Setup.IsSetup(args))
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new SetupForm());
            return 0;
        }
        if (args.Contains("--uninstall"))
        {
            ApplicationConfiguration.Initialize();
            return Setup.Uninstall();
        }
        if (args.Contains("--headless")) return Headless(cfg);
        int at = Array.IndexOf(args, "--authtest");
        // Needs both an id and a password after the flag; with fewer values it falls through to
        // the later modes.
        if (at >= 0 && at + 2 < args.Length) return AuthTest(cfg, args[at + 1], args[at + 2]); // 계정 시험

        int spt = Array.IndexOf(args, "--sproto-test"); // S 패킷 단위 시험
        if (spt >= 0)
        {
            // VectorTest returns the list of failures; a missing path becomes a single failure, so
            // the exit code is 1 in that case too.
            var bad = spt + 1 < args.Length ? SCodec.VectorTest(args[spt + 1])
                                            : new List<string> { "벡터 파일 경로가 없음" };
            File.AppendAllText(Path.Combine(Config.InstallDir, "launcher.log"),
                $"{DateTime.Now:HH:mm:ss} sproto-test {(bad.Count == 0 ? "통과" : $"실패 {bad.Count}건")}{Environment.NewLine}"
                + string.Concat(bad.Select(f => "  " + f + Environment.NewLine)));
            return bad.Count == 0 ? 0 : 1;
        }

        if (args.Contains("--inputwatch-test")) { ApplicationConfiguration.Initialize(); return InputWatchTest(); } // 입력 잠금 표본 점검

        bool tray = args.Contains("--tray");

        // The mutex is created unowned; ownership comes only from the WaitOne below.
        using var mutex = new Mutex(false, MutexName); // 같은 줄의 유일함은 여기
        bool first;
        // A normal launch waits 0 ms and fails at once if another copy holds it; an update run
        // waits up to 10 000 ms.
        try { first = mutex.WaitOne(afterUpdate ? 10000 : 0); } // 갈아 끼우는 동안의 런처는 기다린다 — 옛 판이 곧 놓고 간다
        catch (AbandonedMutexException) { first = true; }
        if (!first)                                             // 떠 있는 판에 나타나 달라고 부탁한다
        {
            try { using var show = EventWaitHandle.OpenExisting(ShowEvent); show.Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
            return 0;
        }
        // Created only after the mutex is won, so the event belongs to the copy that will answer
        // it.
        using var showEvt = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEvent);

        ApplicationConfiguration.Initialize();
        var form = new MainForm(cfg, tray);
        if (afterUpdate)
            form.Shown += (_, _) =>
            {
                // Written only once the new window has actually appeared, so the marker records a
                // launcher version that reached its UI.
                try { File.WriteAllText(Updater.OkMarker(Environment.ProcessPath!), Config.LauncherVersion.ToString()); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { Log.W($"새 런처 표식을 남기지 못함 {e.Message}"); }
            };
        // Background thread so it never keeps the process alive; a disposed form or a failed
        // BeginInvoke ends the loop.
        new Thread(() => // 다른 줄의 부탁 — BeginInvoke 만
        {
            while (showEvt.WaitOne())
            {
                if (form.IsDisposed) return;
                try { form.BeginInvoke(form.ShowFromTray); }
                catch (InvalidOperationException) { return; }
            }
        }) { IsBackground = true }.Start();

        // 그림 찍고 내리기: --shot <png> 를 받으면 잠시 기다린 뒤 찍는다 (미리보기·헤드리스)
        int shot = Array.IndexOf(args, "--shot");
        if (shot >= 0 && shot + 1 < args.Length)
            form.Shown += async (_, _) =>
            {
                // The delay lets the window finish loading before it is drawn into the bitmap.
                await Task.Delay(6000);
                using var bmp = Snap(form);
                bmp.Save(args[shot + 1], System.Drawing.Imaging.ImageFormat.Png);
                if (args.Contains("--shotacct")) // 계정 대화상자도 같이 찍는다 (미리보기)
                {
                    // Placed at x = -4000 so the dialog renders off-screen and does not cover the
                    // main window in the capture.
                    var ad = new AccountDialog(new Auth(cfg), AccountDialog.Mode.Login,
                        cfg.SiteUrl.TrimEnd('/') + "/signup") { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, 0) };
                    ad.Show();
                    await Task.Delay(800);
                    using var abmp = Snap(ad);
                    // ChangeExtension with null strips the extension, so "out.png" gives
                    // "out_acct.png".
                    abmp.Save(Path.ChangeExtension(args[shot + 1], null) + "_acct.png", System.Drawing.Imaging.ImageFormat.Png);
                    ad.Close();
                }
                if (args.Contains("--shotrealm")) // 대상 고르기 대화상자
                    if (form.RealmDialogForShot() is { } rd)
                    {
                        rd.StartPosition = FormStartPosition.Manual;
                        rd.Location = new Point(-4000, 0);
                        rd.Show();
                        await Task.Delay(4000);
                        using var rbmp = Snap(rd);
                        rbmp.Save(Path.ChangeExtension(args[shot + 1], null) + "_realm.png", System.Drawing.Imaging.ImageFormat.Png);
                        rd.Close();
                        rd.Dispose();
                    }
                // Closes the app after the captures, so a screenshot run ends without user input.
                form.ExitApp(true);
            };
        Application.Run(form);
        Log.W("런처 끝");
        // Released on the same thread that took it; ApplicationException, thrown when this thread
        // does not own it, is ignored. A launcher waiting the 10 s on an update run can take over
        // from here.
        try { mutex.ReleaseMutex(); } catch (ApplicationException) { }  // 표식 지우기 전에 놓는다
        // Non-null only when an update staged a launcher swap during this run.
        if (Updater.Swapped is { } sw)                                  // 창이 닫힌 뒤
        {
            Updater.AwaitSwap(sw);
        }
        return 0;
    }

    /// <summary>
    /// The control drawn into a bitmap with its children over it, last child first: Mono's
    /// DrawToBitmap paints the control alone.
    /// </summary>
    static Bitmap Snap(Control c)
    {
        var b = new Bitmap(c.Width, c.Height);
        c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
        using var g = Graphics.FromImage(b);
        foreach (var k in c.Controls.Cast<Control>().Reverse().Where(k => k.Visible))
            using (var kb = Snap(k)) g.DrawImage(kb, k.Left, k.Top);
        return b;
    }

    /// <summary>저수준 후크 표본 시험 — 주입한 클릭을 넣고, 기준넘음·점프·주입·장치없음을 센다.</summary>
    static int InputWatchTest()
    {
        // A small borderless topmost target placed 160 px in from the bottom-right of the working
        // area.
        var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            TopMost = true, ShowInTaskbar = false, BackColor = Color.DarkRed, Size = new Size(120, 120) };
        var wa = Screen.PrimaryScreen!.WorkingArea;
        f.Location = new Point(wa.Right - 160, wa.Bottom - 160);
        int overs = 0; long jumps = 0, inj = 0, raw = 0;
        // This local function hides the Log class inside this method, so everything here writes
        // straight to launcher.log.
        void Log(string s) => File.AppendAllText(Path.Combine(Config.InstallDir, "launcher.log"), $"{DateTime.Now:HH:mm:ss} {s}{Environment.NewLine}");
        f.Shown += async (_, _) =>
        {
            f.Activate();
            using var w = new InputWatch(Environment.ProcessId);
            var back = Cursor.Position;
            var center = new Point(f.Left + 60, f.Top + 60);
            // Each round moves the cursor far away, jumps it onto the target, and sends one
            // synthetic click. The loop stops early once two threshold crossings have been seen.
            for (int i = 0; i < 20 && overs < 2; i++)
            {
                SetCursorPos(wa.Left + 40, wa.Top + 40);
                await Task.Delay(250);
                SetCursorPos(center.X, center.Y);
                SendInput(2, new[] { new INPUT { type = 0, mi = new MOUSEINPUT { dwFlags = 2 } },    // LEFTDOWN
                                     new INPUT { type = 0, mi = new MOUSEINPUT { dwFlags = 4 } } }, // LEFTUP
                          Marshal.SizeOf<INPUT>());
                await Task.Delay(150);
                w.Drain(Log);
                // Take is read after each round, so each call can add at most one crossing.
                if (w.Take().over) overs++;
            }
            await Task.Delay(300);
            w.Drain(Log);
            // One last read after the settle delay can add a crossing; with the loop already at 2
            // that makes 3, which fails the exact check below.
            if (w.Take().over) overs++;
            jumps = w.Jumps; inj = w.Injected; raw = w.RawNoDevice;
            Log(w.Summary());
            Cursor.Position = back;
            f.Close();
        };
        Application.Run(f);
        // Passes only with exactly two crossings and at least 16 jumps, injected events and events
        // with no device. For example, 2/18/18/18 passes and 2/15/18/18 fails.
        bool ok = overs == 2 && jumps >= 16 && inj >= 16 && raw >= 16;
        Log($"inputwatch-test {(ok ? "통과" : "실패")} 기준넘음={overs} 점프={jumps} 주입={inj} 장치없음={raw}");
        return ok ? 0 : 1;
    }

    /// <summary>계정 시험 — 로그인·넘김 코드·이어받기·로그아웃을 한 번씩 돌려 로그에 남긴다.</summary>
    static int AuthTest(Config cfg, string id, string pw)
    {
        string log = Path.Combine(Config.InstallDir, "launcher.log");
        void W(string s) => File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} authtest {s}{Environment.NewLine}");
        var auth = new Auth(cfg);
        var r = auth.LoginAsync(id, pw, true).GetAwaiter().GetResult();
        W($"login {r} 계정 {auth.Me?.Id} {auth.Me?.Email} 저장 {auth.HasSaved} {(r == Auth.Result.Ok ? "" : auth.LastMessage)}");
        if (r != Auth.Result.Ok) return 1;
        // 게임으로 넘기는 말 — --handoff 면 두 번 돌려 본다 (두 번째는 막혀야 맞다)
        var ga = auth.GameArgsAsync().GetAwaiter().GetResult() ?? "(없음)";
        // The handoff code, the second token, is replaced in the log; the tokens after it are
        // kept.
        W("game args " + (ga.StartsWith("--handoff ") ? "--handoff <코드> " + string.Join(' ', ga.Split(' ').Skip(2)) : ga));
        if (ga.StartsWith("--handoff "))
        {
            var code = ga.Split(' ')[1];
            var r1 = auth.PostAsync("/auth/handoff/redeem", new { code, game = "dw", audience = "game" }).GetAwaiter().GetResult();
            var r2 = auth.PostAsync("/auth/handoff/redeem", new { code, game = "dw", audience = "game" }).GetAwaiter().GetResult();
            W($"redeem 1번째 ok={r1.Ok} · 2번째 ok={r2.Ok} err={r2.Error}");
        }
        // A fresh Auth checks that the session saved by the login above can be resumed without a
        // password.
        var auth2 = new Auth(cfg); W("resume " + auth2.ResumeAsync().GetAwaiter().GetResult() + " 계정 " + auth2.Me?.Id);
        auth2.LogoutAsync().GetAwaiter().GetResult(); W($"logout 저장 {auth2.HasSaved}");
        return 0;
    }

    /// <summary>창 없는 전체 한 바퀴 시험 — 목록을 받아 필요한 파일을 받고 결과를 로그에 남긴다.</summary>
    static int Headless(Config cfg)
    {
        string log = Path.Combine(Config.InstallDir, "launcher.log");
        void W(string m) => File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} {m}\n");
        try
        {
            var u = new Updater(cfg);
            var man = u.FetchAsync().GetAwaiter().GetResult();
            W($"manifest {man.Version} 파일 {man.Files.Count}");
            // Plan returns the files to fetch and their total byte size; Apply runs only when the
            // list is not empty, and its progress is discarded.
            var (todo, size) = u.Plan(man);
            W($"받을 것 {todo.Count} · {size} B : {string.Join(", ", todo.Select(x => x.Path))}");
            if (todo.Count > 0)
                u.ApplyAsync(man, todo, new Progress<(string, double)>(_ => { })).GetAwaiter().GetResult();
            W("끝 — 설치 판 " + u.InstalledVersion);
            return 0;
        }
        catch (Exception e) { W("실패: " + e.Message); return 1; }
    }

    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("kernel32.dll")] static extern bool IsDebuggerPresent();
    [StructLayout(LayoutKind.Sequential)] struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }
    [StructLayout(LayoutKind.Sequential)] struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; public uint a, b; }
    /// <summary>
    /// The mouse and keyboard members share offset 8 after the 4-byte type. Marshal.SizeOf of this
    /// struct is passed to SendInput as the size of each entry.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] struct INPUT { [FieldOffset(0)] public uint type; [FieldOffset(8)] public MOUSEINPUT mi; [FieldOffset(8)] private KEYBDINPUT pad; }
}
