/*
 * Runs the launcher side of the main window: account display and login, the tray and exit
 * behaviour, starting the game, periodic update checks and downloads, and watching the running
 * game. A timer drives TickAsync, which rotates the news, collects a finished game and calls
 * CheckAsync when nextCheck passes. CheckAsync fetches status, news and the manifest, may
 * self-update the launcher, then plans the file list that ApplyAsync downloads. PlayAsync launches
 * the game and WatchGame attaches an InputWatch and a Guard, whose reports arrive through
 * OnGuardAct. The flags checking, applying, loggingIn, reinstall, paused and pending are shared by
 * these methods and keep them from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlmeRen;

public sealed partial class MainForm
{
    /// <summary>
    /// Display name for the signed-in account: the nick if set, otherwise the part of the email
    /// before the first '@', otherwise the id; empty when nobody is signed in.
    /// </summary>
    private string AccName
    {
        get
        {
            var a = auth.Me;
            if (a == null) return "";
            if (a.Nick != "") return a.Nick;
            return a.Email != "" ? a.Email.Split('@')[0] : a.Id;
        }
    }

    /// <summary>
    /// Shows the login dialog modally and returns whether a login succeeded; why, when not empty,
    /// is shown as a prompt in the dialog.
    /// </summary>
    private bool ShowLogin(IWin32Window owner = null, string why = "")
    {
        using (var d = new AccountDialog(auth, AccountDialog.Mode.Login, api.Page("/signup"),
            auth.SavedId))
        {
            if (why != "") d.Prompt(why);

            d.ShowDialog(owner ?? this);
            // Login state is refreshed only on success; cancelling the dialog leaves the state
            // untouched.
            if (d.LoggedIn) OnLoginChanged();
            return d.LoggedIn;
        }
    }

    private void OnLoginChanged()
    {
        // After a logout, chat tabs and selections are reset so no previous account's
        // conversations stay on screen.
        if (auth.Me == null)
        {
            chatTabs.Clear();
            chatSel = selFriend = 0;
            SetChat(false);
        }
        SocialLogin(auth.Me != null);
        RefreshFriendsAsync();

        Invalidate();
    }

    private async Task ResumeLoginAsync()
    {
        // 시작할 때: 서버에 아이디·비밀번호로 보낸 적은 없다. 저장해 둔 표만 확인한다.
        var r = await auth.ResumeAsync(cts.Token);
        if (r == Auth.Result.Ok) OnLoginChanged();
    }

    private void SetLang(string lang)
    {
        // Choosing the current language does nothing, which avoids a needless restart.
        if (lang == L.Code) return;

        Config.SaveField("lang", lang);

        // 새 인스턴스는 저장된 언어로 처음 시작한다.
        var si = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            WorkingDirectory = Config.InstallDir,
            Arguments = "--after-update"
        };
        // The new process is started before this one exits, and ExitApp(true) skips the
        // game-running confirmation.
        Process.Start(si);
        ExitApp(true);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // 엑스는 끄지 않고 트레이로 숨긴다.
        if (!exiting && e.CloseReason == CloseReason.UserClosing)
        {
            // A user close is cancelled and turned into hiding; a real close happens only when
            // exiting was set first, as ExitApp and a successful self-update do.
            e.Cancel = true;
            HideToTray(trayHintShown
                ? null
                : L.T("런처는 트레이에서 계속 실행됩니다. 끄려면 트레이 아이콘의 메뉴에서 종료를 누르세요."));
            // The balloon hint is shown only on the first hide.
            trayHintShown = true;
            return;
        }

        // Shutdown order: stop the timer, stop the guard and wait up to three seconds for it,
        // cancel background work, then remove the tray icon so no stale icon remains.
        tick.Stop();
        StopWatch(wait: true);
        cts.Cancel();
        net?.Stop();
        tray.Visible = false;
        tray.Dispose();

        base.OnFormClosing(e);
    }

    /// <summary>창을 숨기고, 알림 글이 있으면 트레이 풍선으로 띄운다.</summary>
    private void HideToTray(string? hint)
    {
        Hide();
        if (hint != null)
            tray.ShowBalloonTip(4000, "VALVINIX", hint, ToolTipIcon.Info);
    }

    /// <summary>트레이 아이콘을 누르거나 게임이 끝났을 때 창을 다시 보인다.</summary>
    public void ShowFromTray()
    {
        // Background callbacks can arrive after the form is gone, so a disposed form is left
        // alone.
        if (IsDisposed) return;
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
    }

    private void Notify(string msg)
    {
        // While visible the message goes to the note line; while hidden it goes to a tray balloon
        // instead.
        if (Visible) SetNote(msg, false);
        else tray.ShowBalloonTip(5000, "VALVINIX", msg, ToolTipIcon.Info);
    }

    public void ExitApp(bool force = false)
    {
        // Without force, a running game asks for confirmation, with No as the default button.
        if (!force && GameRunning)
        {
            var r = MessageBox.Show(this,
                L.T("게임이 실행 중입니다. 런처를 끄면 게임이 끝난 뒤 업데이트를 자동으로 받지 못합니다. 끌까요?"),
                "VALVINIX", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;
        }
        exiting = true;
        Close();
    }

    private static void Open(string url)
    {
        // When the shell cannot open the URL, xdg-open is tried next.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { OpenXdg(url); }
    }

    // Mono 6.6+ opens no URL through the shell (mono/mono#19836): its own handler, xdg-open, is run directly
    internal static void OpenXdg(string url)
    {
        // A missing xdg-open is ignored, so opening a URL never throws.
        try { Process.Start("xdg-open", url); } catch (Win32Exception) { }
    }

    private bool GameRunning => game is { HasExited: false };

    // ---- 실행 ----

    private void RefreshTray()
    {
        if (IsDisposed) return;     // 달리던 백그라운드 작업이 나중에 불러도 이미 없어진 메뉴를 건드리지 않는다
        // The same conditions that PlayAsync checks, so the tray Play item is enabled only when a
        // launch would really go ahead.
        trayPlay.Enabled = CurPhase == Phase.Play && !loggingIn && !reinstall
                           && st?.Maintenance != true;
        Invalidate();
    }

    /// <summary>토큰을 받고 게임을 띄운 뒤 트레이로 숨긴다.
    /// party: 파티 초대 수락으로 실행할 때 붙이는 인자
    /// partyServer: 그 초대의 서버. 그 서버의 realm을 알면 그곳으로, 모르면 기본 realm으로 실행한다</summary>
    private async Task PlayAsync(string party = null, string partyServer = null)
    {
        var path = upd.GameExe(man);
        // Quietly does nothing unless the phase is Play, no launch or reinstall is pending, the
        // server is not in maintenance and the game executable exists.
        if (CurPhase != Phase.Play || loggingIn || reinstall
            || st?.Maintenance == true || !File.Exists(path)) return;
        loggingIn = true;
        SetNote("", false);
        RefreshTray();
        try
        {
            var lang = L.Code;
            var args = man?.Args ?? "--scene maps --map town --charsel";
            // Arguments containing --meta mark a test run: login, token and realm are skipped.
            var dev = args.Contains("--meta");

            string realm = cfg.Realm;       // +realm 으로 실을 값
            if (!dev)
            {
                // Returning here still runs the finally, so loggingIn is cleared and the tray is
                // refreshed.
                if (auth.Me == null && !ShowLogin()) return;

                var t = await auth.GameArgsAsync(cts.Token);
                // A null result means the session is no longer valid, so the user is logged out
                // instead of the game being started without a token.
                if (t == null)                          // 서버가 토큰을 거절했다
                {
                    await auth.LogoutAsync();
                    OnLoginChanged();
                    SetNote(L.T("로그인이 끝났습니다. 다시 로그인해 주세요."), true);
                    return;
                }
                args = $"{args} {t}";
                // 초대받은 서버의 realm을 알면 그곳으로, 모르면 기본 realm으로 실행한다
                realm = (partyServer != null ? dir?.RealmOf(partyServer) : null) ?? cfg.Realm;
                if (realm != "") args = $"{args} +realm {realm}";
            }
            if (party != null) args = $"{args} {party}";

            // Failing to create the log folder is ignored; the game is still started.
            try { Directory.CreateDirectory(Log.GameLogDir); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            var gameLog = $"--log-file \"{Path.Combine(Log.GameLogDir, "game.log")}\"";
            // The arguments carry the login token, so only the redacted form is written to the
            // log.
            Log.W($"게임 실행 {path} {gameLog} -- {Log.Redact(args)} --lang {lang}");
            var psi = new ProcessStartInfo(path)
            {
                WorkingDirectory = Path.GetDirectoryName(path),
                UseShellExecute = false,
                Arguments = $"{gameLog} -- {args} --lang {lang}"
            };
            game = Process.Start(psi);
            Log.W($"게임 pid={game?.Id}");
            // Test runs guard the servers that use their --meta value; normal runs guard the
            // servers of the chosen realm.
            WatchGame(realm, dev ? MetaOf(args) : "");
            cfg.LastPlay = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Config.SaveField("last_play", cfg.LastPlay.ToString());
        }
        finally { loggingIn = false; RefreshTray(); }

        // Runs after the finally and waits 1.5 seconds, so a game that crashes at once keeps the
        // window visible.
        await Task.Delay(1500);
        if (!IsDisposed && GameRunning)
        {
            HideToTray(trayHintShown
                ? null
                : L.T("게임을 실행했습니다. 런처는 트레이에 있습니다."));
            trayHintShown = true;
        }
    }

    // ---- 업데이트 ----

    /// <summary>지금 런처로는 못 받는다는 걸 드러낸다 — 조용히 다운로드만 재시도하지 않는다.</summary>
    private void NeedReinstall(string why)
    {
        // Only the first call logs the reason; later calls just refresh the note.
        if (!reinstall) Log.W("런처 다시 받기 필요 사유=" + why);
        reinstall = true;
        SetNote(L.T("이 런처로는 업데이트할 수 없습니다. 홈페이지에서 런처를 새로 받아 주세요."), true);
    }

    /// <summary>주기적으로 하는 일: 새 판본이 있는지, 공지가 바뀌었는지 본다.</summary>
    private async Task CheckAsync(bool full = false)
    {
        // Skipped while a check or download is running, so only one of them uses the updater at a
        // time.
        if (checking || applying) return;
        checking = true;
        RefreshTray();
        var ct = cts.Token;
        var autoApply = false;
        try
        {
            // 상태와 소식을 함께 받는다
            var stTask = api.FetchAsync(ct);
            // The status request is already in flight, so status and news are fetched at the same
            // time.
            var nw = await api.FetchNewsAsync(ct);
            st = await stTask;

            // 런처 공지를 앞에 두고, 그 뒤에 소식을 잇는다
            var ann = (st?.Notices ?? new()).Where(n => n.Kind == "launcher").ToList();
            // Launcher notices always come first; the fetched news follows, or, when news came
            // back null, the status notices that are not launcher notices.
            ann.AddRange(nw ?? (st?.Notices ?? new()).Where(n => n.Kind != "launcher"));
            news = ann;
            lastCheck = DateTime.Now;
            Invalidate();
            RefreshFriendsAsync();

            Updater.Manifest m;
            try
            {
                m = await upd.FetchAsync(ct);
            }
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException)
                                      && !ct.IsCancellationRequested)
            {
                // reached records whether the update server answered at all, separately from
                // whether its data was usable.
                reached = false;
                if (File.Exists(upd.GameExe(man)))
                    SetNote(L.T("업데이트 서버에 닿지 않습니다. 설치된 판본으로 실행할 수 있습니다."), true);
                return;
            }
            catch (InvalidDataException e)
            {
                // 서버에는 닿았지만 목록을 확인하지 못했다. 이때는 서버가 아니라 자료가 문제다.
                reached = true;
                Log.W("업데이트 목록 확인 실패 " + e.Message);
                SetNote(L.T("업데이트 정보를 확인하지 못했습니다. 다음 확인 때 다시 봅니다."), true);
                return;
            }
            reached = true;
            man = m;

            // i18n은 판본 생각 없이 덮어쓴다
            try
            {
                // The linked source stops the i18n sync after 30 seconds, while launcher-wide
                // cancellation still applies.
                using var ic = CancellationTokenSource.CreateLinkedTokenSource(ct);
                ic.CancelAfter(TimeSpan.FromSeconds(30));   // 자료가 걸리면 대기 줄을 붙잡지 않는다
                await upd.SyncI18nAsync(cfg.DlUrl, ic.Token);
            }
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException
                or IOException or UnauthorizedAccessException) && !ct.IsCancellationRequested)
            {
                // 설치본 폴백 그대로
            }

            string selfFail = null;             // 새 런처 받기가 끝내 되지 않은 사유(짧은 값)
            // An unparsable minimum version counts as not below the minimum.
            var belowMin = Version.TryParse(m.MinLauncher, out var req) && req > Config.LauncherVersion;
            if (Version.TryParse(m.LauncherVersion, out var lv) && lv > Config.LauncherVersion
                                                                && m.Launcher != null)
            {
                // With the game running, the swap is postponed and the method returns before the
                // minimum-version check; TickAsync checks again when the game ends.
                if (GameRunning)
                {
                    pending = true;
                    Notify(string.Format(L.T("새 런처 {0} 판본은 게임을 끄면 바꿉니다."), m.LauncherVersion));
                    return;
                }
                SetNote(string.Format(L.T("새 런처 {0} 판본을 받고 있습니다."), m.LauncherVersion), false);
                try
                {
                    if (await upd.SelfUpdateAsync(m, ct))
                    {
                        // exiting lets OnFormClosing really close instead of hiding to the tray.
                        exiting = true;
                        Close();
                        return;
                    }
                    // 교체하지 못했다(지난번에 뜨지 않은 판이거나 해시가 맞지 않는 파일)
                    selfFail = Updater.IsBad(m.LauncherVersion) ? "지난번에 뜨지 않은 판" : "교체 해시 불일치";
                }
                catch (HttpRequestException) { selfFail = "받기 망"; }
                catch (TimeoutException) { selfFail = "받기 시한"; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    selfFail = "교체 " + e.GetType().Name;
                }
                if (selfFail != null)
                {
                    // A failed self-update blocks the game only when this launcher is below the
                    // required minimum; otherwise play continues with the current launcher.
                    if (belowMin) { NeedReinstall(selfFail + " · 최소 판 " + m.MinLauncher); return; }
                    Log.W($"새 런처 {m.LauncherVersion} 교체 실패 사유={selfFail} — 지금 런처로 계속");
                }
            }
            if (belowMin) { NeedReinstall("최소 판 " + m.MinLauncher); return; }
            // Only a check that reached the server and passed the version rules clears reinstall,
            // so network failures never clear it.
            reinstall = false;      // 서버에 닿은 확인에서만 내린다

            if (GameRunning)
            {
                // 게임이 돌고 있으면 끝난 뒤 받는다
                if (m.Version != upd.InstalledVersion)
                {
                    pending = true;
                    Notify(string.Format(L.T("게임 {0} 업데이트가 있습니다. 게임을 끄면 받습니다."), m.Version));
                }
                return;
            }

            // Progress is shown only while the check is still running, so late reports cannot
            // overwrite later notes.
            var prog = new Progress<(string, double)>(x => { if (checking) SetNote(x.Item1, false); });
            var (todoNext, bytes) = await Task.Run(() =>
                upd.Plan(m, full || m.Version != upd.InstalledVersion ? prog : null, full), ct);
            todo = todoNext;
            todoBytes = bytes;
            // A full check that finds nothing shows an all-files-correct note; otherwise a failed
            // self-update is reported as an error, and in other cases the note is cleared.
            SetNote(full && todo.Count == 0 ? L.T("모든 파일이 맞습니다.")
                : selfFail != null ? L.T("새 런처로 바꾸지 못했습니다. 지금 런처로 플레이하고 다음 확인 때 다시 시도합니다.")
                : "",
                selfFail != null && !(full && todo.Count == 0));
            pending = false;
            // Downloading starts by itself only when there is work, the new manifest's game
            // executable is already present, and the user has not paused it, unless this is a full
            // check.
            autoApply = todo.Count > 0 && File.Exists(upd.GameExe(m))
                        && (!paused || full);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Ex("", e);
            SetNote(L.T("업데이트를 확인하지 못했습니다. ") + e.Message, true);
        }
        finally
        {
            checking = false;
            nextCheck = DateTime.Now + CheckEvery;
            RefreshTray();
        }

        // Runs after the finally has cleared checking; otherwise ApplyAsync's guard would return
        // at once.
        if (autoApply) await ApplyAsync();
    }

    private async Task ApplyAsync()
    {
        // Needs a manifest, a non-empty file list and no running game; it returns at once while a
        // check or another download is running.
        if (applying || checking || man is not { } m || todo is not { Count: > 0 } || GameRunning) return;

        applying = true;
        paused = false;
        frac = 0;
        progText = "";
        SetNote("", false);
        // A separate linked source lets a pause cancel only this download, while closing the
        // launcher still cancels it through cts.
        applyCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
        var token = applyCts.Token;
        RefreshTray();
        // 받기가 오래 걸리므로 숨겨져 있으면 한 번 알린다
        if (!Visible) Notify(string.Format(L.T("게임 {0} 판본을 받습니다({1})."), m.Version, Bytes(todoBytes)));

        var prog = new Progress<(string, double)>(x =>
        {
            progText = x.Item1;
            // A negative fraction means the message has no progress value, so the bar keeps its
            // previous position.
            if (x.Item2 >= 0) frac = x.Item2;
            Invalidate();
        });
        try
        {
            await Task.Run(() => upd.ApplyAsync(m, todo, prog, token), token);
            // The list is cleared only after success; a pause or error keeps it so the download
            // can resume.
            todo = new();
            todoBytes = 0;
            if (!Visible) Notify(string.Format(L.T("게임 {0} 판본을 다 받았습니다."), m.Version));
        }
        catch (OperationCanceledException) when (!cts.IsCancellationRequested)
        {
            // Cancellation while cts is still live can only come from the download's own source,
            // which is read as a user pause.
            paused = true;              // 사용자가 잠시 멈춤: 남은 일을 보여 두고 누르기를 기다린다
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Ex("", e);
            SetNote(L.T("받지 못했습니다. ") + e.Message, true);
        }
        finally
        {
            applying = false;
            applyCts.Dispose();
            applyCts = null;
            RefreshTray();
        }
    }

    private async Task TickAsync()
    {
        // 여섯 번째 틱마다 다음 소식으로 넘긴다 — 소식을 가리키고 있을 때는 넘기지 않는다
        if (++rotate >= 6 && hover != "feat" && !hover.StartsWith("pg")
                          && hover != "feat_more" && news.Count > 1 && Visible && newsTab == "news")
        {
            rotate = 0;
            // Only the first four items rotate: with ten news items the index goes 0, 1, 2, 3, 0.
            featIdx = (featIdx + 1) % Math.Min(4, news.Count);
            Invalidate();
        }

        GuardGame();

        if (game is { HasExited: true })
        {
            string code;
            // ExitCode is shown in hex and decimal with the run time; if the process data cannot
            // be read the code is recorded as unknown.
            try { code = $"0x{game.ExitCode:X8}({game.ExitCode}) 돈 시간={(game.ExitTime - game.StartTime).TotalSeconds:0}초"; }
            catch (InvalidOperationException) { code = "모름"; }
            Log.W("게임 끝 종료코드=" + code + (blockNote != null ? " 런처가 끝냄" : ""));
            StopWatch();
            game.Dispose();
            game = null;
            ShowFromTray();
            // A guard kick sets blockNote, so its reason is shown as an error instead of the plain
            // game-ended note.
            SetNote(blockNote ?? L.T("게임이 끝났습니다."), blockNote != null);
            RefreshTray();
            // 게임을 끄기 기다리던 받기: 이제 받는다
            if (pending) await CheckAsync();
            return;
        }
        // Outside the game-ended path, social entries expire, the server directory reloads when
        // due and an update check runs when nextCheck has passed.
        social.Expire();
        if (DateTime.Now >= nextDir) LoadDirAsync();
        if (DateTime.Now >= nextCheck) await CheckAsync();
    }

    // ---- 게임 지키기 ----

    /// <summary>실행 인자에서 --meta 뒤의 값을 꺼낸다. 없으면 빈 값이다.</summary>
    private static string MetaOf(string args)
    {
        // Example: "--scene maps --meta x" gives "x"; a trailing "--meta" with no value gives "".
        var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var i = Array.IndexOf(parts, "--meta");
        if (i < 0 || i + 1 >= parts.Length) return "";
        return parts[i + 1];
    }

    /// <summary>띄운 게임의 입력 감시와 지킴이를 새로 건다. 전에 걸던 것은 먼저 거둔다.</summary>
    private void WatchGame(string realm, string devMeta)
    {
        StopWatch();
        blockNote = null;
        // Cleared per launch so each warning reason is shown at most once per game.
        guardToasted.Clear();       // 한 판마다 한 번씩만 알린다
        if (game == null) return;

        watch = new InputWatch(game.Id);
        // The target list is passed as a lambda, so the guard reads the current directory each
        // time instead of a copy taken at launch.
        guard = new Guard(auth, () => GuardTargets(realm, devMeta), Path.Combine(Config.InstallDir, "game"),
            game.Id, watch, OnGuardAct, Log.W);
        guard.Start();
    }

    /// <summary>지키는 목록: 실행한 곳의 서버 중 점검·중단이 아니고 meta가 있는 것.
    /// 서버 안내를 아직 받지 못했으면 null이다.</summary>
    private IReadOnlyList<Guard.Target> GuardTargets(string realm, string devMeta)
    {
        var d = dir;
        if (d == null) return null;
        // 시험 실행이면 그 meta를 쓰는 서버를, 평소에는 실행한 realm의 서버를 고른다
        var servers = devMeta != ""
            ? d.Realms.SelectMany(r => r.Servers).Where(s => s.Meta == devMeta.TrimEnd('/'))
            : d.Find(realm)?.Servers ?? Enumerable.Empty<ServerDir.Server>();
        // Servers in maintenance or down, or without a meta value, are never guarded.
        return servers.Where(s => s.Status is not ("maint" or "down") && s.Meta != "")
                      .Select(s => new Guard.Target(s.Id, s.Meta)).ToList();
    }

    private void StopWatch(bool wait = false)
    {
        var stopping = guard;                       // 지킴이를 꺼내고 자리를 비운다
        if (stopping != null)
        {
            // The field is cleared first, so a second call does not stop the same guard twice; the
            // stop runs off the UI thread and is waited for only on close.
            guard = null;
            var task = Task.Run(stopping.StopAsync);
            if (wait) task.Wait(3000);              // 닫을 때는 잠시 기다린다
        }
        if (watch == null) return;
        // Pending input records are drained to the log before the summary is written and the watch
        // disposed.
        watch.Drain(Log.W);
        Log.W(watch.Summary());
        watch.Dispose();
        watch = null;
    }

    /// <summary>지킴이가 알린 일: 끝내라는 명령이면 게임을 끝내고, 같은 까닭으로는 한 판에 한 번만 경고를 띄운다.</summary>
    private void OnGuardAct(int act, int why)
    {
        // Guard reports come from another thread; BeginInvoke moves the work to the UI thread and
        // needs a live handle.
        if (!IsHandleCreated || IsDisposed) return;
        BeginInvoke(() =>
        {
            // blockNote being set means this game has already been killed, so later reports are
            // ignored.
            if (game == null || game.HasExited || blockNote != null) return;
            var msg = GuardWhy(why);
            // The screen is taken before a kick, while the game window still exists.
            var screen = WarnToast.Of(game);
            // A kick happens every time; only the warning toast is limited to one per reason.
            if (act == Guard.ActKick) StopGame(msg, "guard " + why);
            if (!guardToasted.Add(why)) return;                 // 같은 까닭으로는 한 판에 한 번만
            System.Media.SystemSounds.Exclamation.Play();
            new WarnToast(msg, screen).Show();
        });
    }

    /// <summary>지킴이가 알린 까닭을 사용자에게 보일 글로 바꾼다.</summary>
    private static string GuardWhy(int why) => why switch
    {
        1810 => L.T("허용되지 않은 프로그램이 감지되어 접속이 종료되었습니다. 메모리 도구나 디버깅 도구를 끄고 다시 실행해 주세요."),
        1811 => L.T("디버거가 감지되어 접속이 종료되었습니다. 디버깅 도구를 끄고 다시 실행해 주세요."),
        1812 => L.T("게임 파일이 올바르지 않습니다. 런처에서 검사를 눌러 파일을 다시 받아 주세요."),
        1813 => L.T("자동 입력이 감지되어 접속이 종료되었습니다."),
        1814 => L.T("런처와의 연결이 끊겨 접속이 종료되었습니다. 런처를 켠 채로 게임을 실행해 주세요."),
        _ => L.T("게임 보호 검사에 걸려 접속이 종료되었습니다."),
    };

    private void GuardGame()
    {
        if (watch == null) return;
        if (game == null || game.HasExited) return;
        // Input records are drained each tick only while a watched game is alive.
        watch.Drain(Log.W);
    }

    private void StopGame(string note, string why)
    {
        blockNote = note;       // 게임이 끝난 뒤 보일 글
        Log.W("게임 강제 종료 사유=" + why);
        // Kill(true) ends the whole process tree; a game that already exited or cannot be killed
        // is ignored, and TickAsync sees the exit later.
        try { game?.Kill(true); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
    }

    /// <summary>설치된 게임 파일에서 실행 중인 게임 프로세스를 찾는다.</summary>
    private Process FindRunningGame()
    {
        // 파일 이름만이 아니라 경로까지 같은 것만 데려온다
        var path = upd.GameExe(man);
        // Processes are matched by name first, then by full executable path ignoring case, so a
        // same-named program elsewhere is not picked up.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
        {
            try
            {
                if (string.Equals(p.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase)) return p;
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                // 경로를 읽지 못하는 프로세스는 건너뛴다
            }
            // Processes that don't match are disposed here; the returned one belongs to the
            // caller.
            p.Dispose();
        }
        return null;
    }
}
