/*
 * Builds the launcher's fact rows, status line and news panel on each paint from shared form
 * state: manifest, update info, realm directory, news list and config. Facts and StatusLine choose
 * rows and messages by Phase. RealmFact, RealmTip, RealmClick and LoadDirAsync share dir,
 * dirFailed and dirBusy, so a failed directory load turns the realm row into a retry control.
 * DrawNews lays out the tabs and hands off to DrawNewsPane or DrawPatchPane. Those register hit
 * areas through Add under the keys that Hov later checks, then clamp their scroll offsets against
 * the content height they just measured.
 */
using System.Drawing.Drawing2D;

namespace AlmeRen;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Each row is (label, value, text colour, accent colour), with Color.Empty meaning no accent.
    /// The Update phase shows three version and size rows and leaves out the realm row.
    /// </summary>
    List<(string, string, Color, Color)> Facts(Phase ph)
    {
        // An empty version shows the placeholder text; otherwise all leading 'v' characters are
        // stripped and one is added back, so "1.2", "v1.2" and "vv1.2" all become "v1.2".
        string V(string v) => v == "" ? L.T("확인 중") : "v" + v.TrimStart('v');
        var realm = RealmFact();
        // man is null until the manifest loads, and the resulting empty version is shown as the
        // placeholder.
        var ver = man?.Version ?? "";
        return ph switch
        {
            Phase.Checking or Phase.Install => new() { (L.T("상태"), L.T("설치되지 않음"), Theme.Tx, Color.Empty), (L.T("필요 공간"), todo == null ? L.T("확인 중") : Bytes(todoBytes), Theme.Tx, Color.Empty), realm },
            Phase.Down => new() { (L.T("상태"), File.Exists(upd.GameExe(man!)) ? L.T("업데이트 중") : L.T("설치 중"), Theme.Tx, Color.Empty), (L.T("받을 판본"), V(ver), Theme.Tx, Color.Empty), realm },
            Phase.Update => new() { (L.T("지금 판본"), V(upd.InstalledVersion), Theme.Tx, Color.Empty), (L.T("새 판본"), V(ver), Theme.GoldHi, Color.Empty), (L.T("받을 크기"), Bytes(todoBytes), Theme.Tx, Color.Empty) },
            _ => new() { (L.T("판본"), V(upd.InstalledVersion != "" ? upd.InstalledVersion : ver), Theme.Tx, Color.Empty), realm, (L.T("마지막 플레이"), LastPlayText(), Theme.Tx, Color.Empty) },
        };
    }

    (string, string, Color, Color) RealmFact()
    {
        var label = L.T("렐름");
        // Maintenance wins over any directory state.
        if (st?.Maintenance == true) return (label, L.T("점검 중"), Theme.Tx, Theme.Busy);
        var realm = dir?.Find(cfg.Realm);
        if (realm == null)
        {
            // With no matching realm, the row shows the placeholder until a fetch has failed, then
            // red failure text.
            if (!dirFailed) return (label, L.T("확인 중"), Theme.Tx, Color.Empty);
            return (label, L.T("서버 목록을 받지 못했습니다"), Theme.RedTx, Color.Empty);
        }
        // The accent colour comes from the realm's healthiest server.
        return (label, ServerNames.RealmLabel(realm.Id, L.T), Theme.Tx, StatusColor(BestStatus(realm)));
    }

    /// <summary>
    /// Statuses rank by their index in StatusOrder, and unlisted ones rank 9; First throws
    /// InvalidOperationException when Servers is empty.
    /// </summary>
    static string BestStatus(ServerDir.Realm r) => r.Servers.Select(x => x.Status).OrderBy(x =>
    { var i = Array.IndexOf(StatusOrder, x); return i < 0 ? 9 : i; }).First();

    /// <summary>
    /// Any status outside the listed ones falls to red, matching StatusText's default case.
    /// </summary>
    static Color StatusColor(string s) => s switch
    {
        "ok" => Theme.Ok, "busy" or "full" => Theme.Busy, "maint" => Theme.Tx3, _ => Theme.RedHi
    };

    static string StatusText(string s) => s switch
    {
        "ok" => L.T("원활"), "busy" => L.T("혼잡"), "full" => L.T("포화"), "maint" => L.T("점검"), _ => L.T("내림")
    };

    static string Summary(ServerDir.Realm r) =>
        string.Join(", ", r.Servers.Select(x => ServerNames.Label(x.Id, L.T) + " " + StatusText(x.Status)));

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the row is clickable when the saved realm is found or
    /// when the last fetch failed, which enables a retry.
    /// </summary>
    bool RealmClickable() => dir != null && dir.Find(cfg.Realm) != null || dirFailed;

    void RealmClick()
    {
        if (!RealmClickable()) return;
        var d0 = dir;
        // d0 is a snapshot, so a concurrent LoadDirAsync replacing dir cannot swap data under the
        // dialog; a missing realm starts a fire-and-forget refetch, and dirBusy guards it against
        // overlap.
        if (d0 == null || d0.Find(cfg.Realm) == null) { _ = LoadDirAsync(); return; }
        using var dlg = NewRealmDialog(d0);
        // Cancel, no pick, or re-picking the current realm leaves config unsaved and skips the
        // repaint.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Picked == null || dlg.Picked == cfg.Realm) return;
        cfg.Realm = dlg.Picked;
        Config.SaveField("realm", dlg.Picked);
        Invalidate();
    }

    RealmDialog NewRealmDialog(ServerDir d0) =>
        new(d0.Realms, cfg.Realm, api.PingAsync);

    /// <summary>
    /// Returns null without a directory or with zero realms; the caller owns disposal of the
    /// dialog.
    /// </summary>
    internal RealmDialog? RealmDialogForShot() =>
        dir is { Realms.Count: > 0 } d0 ? NewRealmDialog(d0) : null;

    string RealmTip()
    {
        var realm = dir?.Find(cfg.Realm);
        // While the first load is still pending the tooltip is empty.
        if (realm == null) return dirFailed ? L.T("눌러서 다시 받기") : "";
        return Summary(realm);
    }

    async Task LoadDirAsync()
    {
        // Re-entry guard; the finally block clears dirBusy even when the fetch throws or is
        // cancelled.
        if (dirBusy) return;
        dirBusy = true;
        // nextDir is stamped 30 seconds ahead before awaiting, whatever the outcome.
        nextDir = DateTime.Now.AddSeconds(30);
        try
        {
            var d = await api.FetchDirAsync(cfg.LoginUrl, cts.Token);
            // The form can close during the await, so form state is no longer touched after that.
            if (IsDisposed) return;
            if (d == null)
            {
                // Logs only the first failure in a row, because dirFailed stays set until a
                // success.
                if (!dirFailed) Log.W("명부를 받지 못함");
                // dirFailed is set only when no earlier directory exists, so a stale good
                // directory keeps being shown.
                dirFailed = dir == null;
                Invalidate();
                return;
            }
            // Server names are fetched once, from the directory's metadata address, before dir is
            // replaced.
            if (!ServerNames.Loaded && d.AnyMeta != "")
            {
                await api.FetchServerNamesAsync(d.AnyMeta, cts.Token);
                if (IsDisposed) return;
            }
            // Compared before dir is overwritten; a changed social endpoint while signed in drops
            // the roster and restarts net.
            var newSocial = (dir?.Social ?? "") != d.Social;
            dir = d; dirFailed = false;
            // Pick may return another realm when the saved one is gone, and it is persisted only
            // if it differs.
            var picked = d.Pick(cfg.Realm);
            if (picked != cfg.Realm) { cfg.Realm = picked; Config.SaveField("realm", picked); }
            if (newSocial && auth.Me != null) { roster = null; net.Stop(); net.Start(); }
            Invalidate();
        }
        finally { dirBusy = false; }
    }

    /// <summary>
    /// Under 1 MiB shows whole KB with a minimum of 1 (500 → 1KB), under 1 GiB shows whole MB
    /// (5,500,000 → 5MB), and anything larger shows GB to one decimal (3,221,225,472 → 3.0GB).
    /// </summary>
    static string Bytes(long b) => b < 1L << 30 ? (b < 1L << 20 ? $"{Math.Max(1L, b / 1024)}KB" : $"{b / 1048576.0:0}MB") : $"{b / 1073741824.0:0.0}GB";

    string LastPlayText()
    {
        if (cfg.LastPlay <= 0) return L.T("기록 없음");
        // Compares local calendar dates, not elapsed time: a session at 23:50 counts as yesterday
        // ten minutes later, and a zero or negative day count shows the today text.
        var d = (DateTime.Today - DateTimeOffset.FromUnixTimeSeconds(cfg.LastPlay).LocalDateTime.Date).Days;
        return d > 0 ? d == 1 ? L.T("어제") : string.Format(L.T("{0}일 전"), d) : L.T("오늘");
    }

    (string, bool) StatusLine(Phase ph)
    {
        // A note set through SetNote overrides everything, maintenance included; the bool is the
        // warning flag.
        if (note != "") return (note, noteWarn);
        if (st?.Maintenance == true)
            return (string.IsNullOrWhiteSpace(st.MaintenanceMsg) ? L.T("서버 점검 중입니다.") : st.MaintenanceMsg, true);
        // In Update the line warns unless the download is paused.
        return ph switch
        {
            Phase.Checking => (reached == false ? L.T("업데이트 서버에 닿지 않습니다. 잠시 뒤 다시 확인합니다.") : L.T("업데이트 정보를 확인하고 있습니다."), reached == false),
            Phase.Install => (paused ? L.T("받기를 멈췄습니다. 설치를 누르면 이어 받습니다.") : L.T("설치를 누르면 게임 파일을 받습니다."), false),
            Phase.Down => (L.T("받는 동안 소식과 친구 목록을 볼 수 있습니다."), false),
            Phase.Update => (pending && GameRunning ? L.T("게임을 끄면 업데이트를 받습니다.") : paused ? L.T("받기를 멈췄습니다. 업데이트를 누르면 이어 받습니다.") : L.T("새 판본이 나왔습니다. 업데이트 뒤에 들어갈 수 있습니다."), !paused),
            Phase.Running => (pending ? L.T("게임을 끄면 업데이트를 받습니다.") : L.T("게임이 실행 중입니다."), false),
            _ => ("", false),
        };
    }

    void SetNote(string s, bool warn = false)
    {
        note = s; noteWarn = warn;
        var t = "VALVINIX" + (s == "" ? "" : " " + s);
        // The tray text is cut to at most 63 characters.
        tray.Text = t.Length > 63 ? t[..63] : t;
        Invalidate();
    }

    // ─── 소식 ─────────────────────────────────────────────
    void DrawNews(Graphics g)
    {
        // Width follows the form width W; below NewsMin only a site link is drawn, and the list
        // and patch rectangles are cleared so rectangles from an earlier, wider layout are not
        // reused.
        var R = new RectangleF(500, 136, W - 892, 674);
        if (R.Width < NewsMin)
        {
            newsListR = patchR = RectangleF.Empty;
            Btn(g, R.X, R.Y, L.T("홈페이지에서 보기"), 36, 13, "n_site", () => Open(api.Page("/news")));
            return;
        }
        Gfx.Plate(g, R, null, null, 10, 34, 0.55f);
        // Registers the whole panel as a hit area with no click action.
        Add(R, "news");
        const float pad = 20;
        var x0 = R.X + pad; var x1 = R.Right - pad;

        Gfx.Text(g, "Dreadwend · News", BL(20), Theme.Bone, x0, R.Y + 18, 300, 20);
        Gfx.Text(g, L.T("소식"), GMB(26), Theme.Tx, x0, R.Y + 44, 300, 31);
        Gfx.HLine(g, R.X, R.Right, R.Y + 86, Theme.Rule);
        Btn(g, R.Right - 16, R.Y + 18, L.T("홈페이지에서 보기"), 30, 12, "n_site", () => Open(api.Page("/news")), true);

        // 탭
        var ver = man?.Version is { Length: > 0 } v ? "v" + v.TrimStart('v')
                 : upd.InstalledVersion is { Length: > 0 } iv ? "v" + iv.TrimStart('v') : "";
        var ty = R.Y + 87 + 14;
        var tx = x0;
        // Tab returns its width, so the second tab starts 6 px after the first.
        tx += Tab(g, tx, ty, L.T("공지와 이벤트"), news.Count > 0 ? news.Count.ToString() : "", newsTab == "news", "nt_news",
            () => { newsTab = "news"; Invalidate(); }) + 6;
        Tab(g, tx, ty, L.T("패치 내용"), ver, newsTab == "patch", "nt_patch", () => { newsTab = "patch"; Invalidate(); });

        // The pane runs from 12 px below the 32 px tabs to 8 px above the 46 px footer rule.
        var pane = new RectangleF(x0, ty + 32 + 12, x1 - x0, R.Bottom - 46 - (ty + 32 + 12) - 8);
        if (newsTab == "news") DrawNewsPane(g, x0, x1, pane.Y, pane.Bottom);
        else DrawPatchPane(g, x0, x1, pane.Y, pane.Bottom);

        Gfx.HLine(g, R.X, R.Right, R.Bottom - 46, Theme.Rule);
        // ky is the footer's vertical centre, and text boxes 16 px high are drawn from ky - 8.
        var ky = R.Bottom - 46 + 23;
        var kx = x0;
        kx += Gfx.Key(g, L.T("클릭"), kx, ky, GMB(11)) + 6;
        Gfx.Text(g, L.T("자세히 보기"), GM(11.5f), Theme.Tx2, kx, ky - 8, 100, 16); kx += Gfx.Width(g, L.T("자세히 보기"), GM(11.5f)) + 18;
        kx += Gfx.Key(g, "F5", kx, ky, GMB(11)) + 6;
        Gfx.Text(g, L.T("새로 고침"), GM(11.5f), Theme.Tx2, kx, ky - 8, 100, 16); kx += Gfx.Width(g, L.T("새로 고침"), GM(11.5f));
        if (lastCheck != default)
        {
            // Converts to a 12-hour clock: hour 0 becomes 12 AM and hour 13 becomes 1 PM.
            var hh = lastCheck.Hour; var h12 = hh % 12 == 0 ? 12 : hh % 12;
            var last = string.Format(L.T("마지막 확인 {0} {1}시 {2}분"), hh < 12 ? L.T("오전") : L.T("오후"), h12, lastCheck.Minute);
            var w = Gfx.Width(g, last, GM(11));
            // The timestamp appears only if it fits right of the key hints with a 16 px gap,
            // right-aligned in a 240 px box.
            if (x1 - w > kx + 16) Gfx.Text(g, last, GM(11), Theme.Tx3, x1 - 240, ky - 8, 240, 16, StringAlignment.Far);
        }
    }

    /// <summary>
    /// Width is 12 px padding + label + an optional 8 px gap and count + 12 px padding, returned so
    /// callers can chain tabs.
    /// </summary>
    float Tab(Graphics g, float x, float y, string text, string n, bool on, string key, Action click)
    {
        var w1 = Gfx.Width(g, text, GM(13));
        var w2 = n == "" ? 0 : Gfx.Width(g, n, GM(10.5f));
        var w = 12 + w1 + (n == "" ? 0 : 8 + w2) + 12;
        var r = new RectangleF(x, y, w, 32);
        var h = Hov(key);
        Gfx.Fill(g, r, 2, on ? Color.FromArgb(18, 255, 255, 255) : Theme.Well);
        Gfx.Border(g, r, 2, on ? Color.FromArgb(56, 255, 255, 255) : h ? Theme.Edge2 : Theme.Edge);
        if (on) using (var b = new SolidBrush(Theme.GoldHi)) g.FillRectangle(b, r.X + 1, r.Bottom - 3, r.Width - 2, 2);
        Gfx.Text(g, text, GM(13), on || h ? Theme.Tx : Theme.Tx2, r.X + 12, r.Y, w1 + 4, 32);
        if (n != "") Gfx.Text(g, n, GM(10.5f), Theme.Tx3, r.X + 12 + w1 + 8, r.Y, w2 + 4, 32);
        Add(r, key, click);
        return w;
    }

    (string, Color, Color) KindTag(string kind) => kind switch
    {
        "restart" => (L.T("점검"), Color.FromArgb(115, 224, 71, 61), Theme.RedTx),
        "update" => (L.T("업데이트"), Color.FromArgb(115, 224, 71, 61), Theme.RedTx),
        "event" or "launcher" => (kind == "event" ? L.T("이벤트") : L.T("안내"), Color.FromArgb(128, 201, 163, 107), Theme.GoldHi),
        "devlog" => (L.T("개발 일지"), Color.FromArgb(46, 255, 255, 255), Theme.Tx2),
        _ => (L.T("공지"), Color.FromArgb(46, 255, 255, 255), Theme.Tx2),
    };

    /// <summary>
    /// Text without an offset is parsed as UTC and shown as a local month and day; unparsable text
    /// falls back to its first ten characters, and empty stays empty.
    /// </summary>
    static string DateText(string at)
    {
        if (!DateTime.TryParse(at, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var d))
            return at.Length >= 10 ? at[..10] : at;
        d = d.ToLocalTime();
        return string.Format(L.T("{0}월 {1}일"), d.Month, d.Day);
    }

    void DrawNewsPane(Graphics g, float x0, float x1, float y, float bottom)
    {
        var feat = new RectangleF(x0, y, x1 - x0, 210);
        var recent = news.Take(4).ToList();
        // The featured card cycles through the first four items; featIdx resets if the list
        // shrank, and an empty list leaves cur null.
        if (featIdx >= recent.Count) featIdx = 0;
        var cur = recent.Count > 0 ? recent[featIdx] : null;
        using (var clip = Gfx.Round(feat, 2))
        {
            // Clipping to the rounded card keeps the banner and fade inside its corners, and Save
            // and Restore undo the clip.
            var s = g.Save(); g.SetClip(clip, CombineMode.Intersect);
            using (var b = new SolidBrush(Color.FromArgb(14, 13, 11))) g.FillRectangle(b, feat);
            if (banner != null)
            {
                // The banner is scaled to 130% of the card width at its aspect ratio and shifted
                // left by 10% of the overflow; at width 400, w is 520 and the x offset is -12.
                var w = feat.Width * 1.30f; var ih = w * banner.Height / banner.Width;
                g.DrawImage(banner, feat.X + (feat.Width - w) * 0.10f, feat.Y + (feat.Height - ih) * 0.3f, w, ih);
            }
            using (var fade = new LinearGradientBrush(new RectangleF(feat.X - 1, feat.Y, feat.Width + 2, feat.Height),
                Color.Black, Color.Black, 0f))
            {
                // A horizontal gradient that is nearly opaque at the left, under the text, and
                // fully transparent from 80% onward, leaving the banner visible on the right.
                fade.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Color.FromArgb(247, 14, 13, 11), Color.FromArgb(209, 14, 13, 11),
                                     Color.FromArgb(0, 14, 13, 11), Color.FromArgb(0, 14, 13, 11) },
                    Positions = new[] { 0f, .45f, .80f, 1f }
                };
                g.FillRectangle(fade, feat);
            }
            g.Restore(s);
        }
        Gfx.Border(g, feat, 2, Theme.Edge);
        // The card is clickable only when the featured item has a URL.
        Add(feat, "feat", cur is { Url.Length: > 0 } ? () => Open(cur.Url) : null);

        var fx = feat.X + 22; var fy = feat.Y + 22;
        if (cur == null)
        {
            Gfx.Text(g, L.T("새 소식이 없습니다."), GMB(22), Theme.Tx, fx, fy + 10, 330, 27);
            Gfx.Text(g, reached == false && lastCheck == default ? L.T("소식을 불러오지 못했습니다. F5 를 눌러 다시 불러올 수 있습니다.")
                                                      : L.T("새 공지와 이벤트가 올라오면 여기에 보입니다."),
                GM(12.5f), Theme.Tx2, fx, fy + 45, 330, 20);
        }
        else
        {
            var (t, bg, fc) = KindTag(cur.Kind);
            Gfx.Tag(g, new RectangleF(fx, fy, Gfx.Width(g, t, GM(11)) + 14, 20), t, GM(11), bg, fc);
            var tl = Gfx.Wrap(g, cur.Title, GMB(22), 330);
            Gfx.Lines(g, tl, GMB(22), Theme.Tx, fx, fy + 30, 330, 27, 1);
            var bl = Gfx.Wrap(g, cur.Body, GM(12.5f), 330);
            Gfx.Lines(g, bl, GM(12.5f), Theme.Tx2, fx, fy + 65, 330, 20, 3);
            // The button sits below the body, whose line count is clamped to 1–3 like the drawn
            // lines: two lines put it at fy + 65 + 40 + 12.
            if (cur.Url != "") Btn(g, fx, fy + 65 + Math.Min(3, Math.Max(1, bl.Count)) * 20 + 12, L.T("자세히 보기"), 30, 12, "feat_more", () => Open(cur.Url));
            if (recent.Count > 1)
                for (int i = 0; i < recent.Count; i++)
                {
                    // Bars are right-aligned with a 23 px pitch; with four items, bar 3 spans from
                    // Right - 32 to Right - 14.
                    var bar = new RectangleF(feat.Right - 14 - (recent.Count - i) * 23 + 5, feat.Bottom - 15, 18, 3);
                    using (var b = new SolidBrush(i == featIdx ? Theme.GoldHi : Color.FromArgb(51, 255, 255, 255))) g.FillRectangle(b, bar);
                    // The copy is needed because a for-loop variable is shared, so every lambda
                    // would otherwise see the final i.
                    int i2 = i;
                    // The hit area is inflated so the 3 px bar is easier to click; picking a bar
                    // also resets the rotate counter.
                    Add(RectangleF.Inflate(bar, 2, 6), "pg" + i, () => { featIdx = i2; rotate = 0; Invalidate(); });
                }
        }

        newsListR = new RectangleF(x0, feat.Bottom + 12, x1 - x0, bottom - feat.Bottom - 12);
        // The featured item is excluded by reference, so the other top-four items still list here;
        // row keys follow position and shift when the feature changes.
        var rest = news.Where(n => n != cur).ToList();
        var sv = g.Save(); g.SetClip(newsListR, CombineMode.Intersect);
        float yy = newsListR.Y - newsScroll;
        if (rest.Count == 0 && cur != null)
            Gfx.Text(g, L.T("다른 소식은 아직 없습니다."), GM(12), Theme.Tx3, x0 + 6, yy + 12, 300, 16);
        int n0 = 0;
        foreach (var n in rest)
        {
            var r = new RectangleF(x0, yy, x1 - x0, 42);
            var key = "row" + n0++;
            if (Hov(key)) using (var b = new SolidBrush(Color.FromArgb(10, 255, 255, 255))) g.FillRectangle(b, r);
            var (t, bg, fc) = KindTag(n.Kind);
            Gfx.Tag(g, new RectangleF(r.X + 6, r.Y + 11, 52, 20), t, GM(11), bg, fc);
            var ds = DateText(n.At); var dw = ds == "" ? 0 : Gfx.Width(g, ds, GM(11)) + 4;
            Gfx.Text(g, n.Title, GM(13.5f), Theme.Tx, r.X + 6 + 52 + 12, r.Y, r.Width - 12 - 52 - 12 - 12 - dw, 42);
            Gfx.Text(g, ds, GM(11), Theme.Tx3, r.Right - 6 - dw, r.Y, dw, 42, StringAlignment.Far);
            Gfx.HLine(g, r.X, r.Right, r.Bottom - 1, Color.FromArgb(15, 255, 255, 255));
            // Only the visible part of a row is registered, so rows scrolled outside the list
            // cannot be clicked.
            if (r.IntersectsWith(newsListR))
                Add(RectangleF.Intersect(r, newsListR), key, n.Url != "" ? () => Open(n.Url) : null);
            yy += 42;
        }
        g.Restore(sv);
        // Overflow is content height minus viewport: 10 rows of 420 px in a 300 px list give 120,
        // and the scroll is clamped in case the list shrank.
        newsMax = Math.Max(0, yy + newsScroll - newsListR.Y - newsListR.Height);
        newsScroll = Math.Min(newsScroll, newsMax);
    }

    void DrawPatchPane(Graphics g, float x0, float x1, float y, float bottom)
    {
        patchR = new RectangleF(x0, y, x1 - x0, bottom - y);
        // Only items of kind "update" appear here.
        var patches = news.Where(n => n.Kind == "update").ToList();
        var s = g.Save(); g.SetClip(patchR, CombineMode.Intersect);
        float yy = patchR.Y - patchScroll;
        if (patches.Count == 0)
            Gfx.Text(g, L.T("아직 올라온 패치 내용이 없습니다."), GM(13), Theme.Tx3, x0, yy + 12, 400, 18);
        int i = 0;
        foreach (var n in patches)
        {
            var r = new RectangleF(x0, yy, x1 - x0, 38);
            var key = "patch" + i++;
            // Unlike the news rows, an empty date still reserves 4 px.
            var ds = DateText(n.At); var dw = Gfx.Width(g, ds, GM(11)) + 4;
            Gfx.Text(g, n.Title, GMB(15), Hov(key) ? Theme.GoldHi : Theme.Tx, x0, yy + 12, r.Width - dw - 10, 18);
            Gfx.Text(g, ds, GM(11), Theme.Tx3, x1 - dw, yy + 12, dw, 18, StringAlignment.Far);
            Gfx.HLine(g, x0, x1, r.Bottom - 1, Theme.Rule);
            if (n.Url != "" && r.IntersectsWith(patchR))
                Add(RectangleF.Intersect(r, patchR), key, () => Open(n.Url));
            // The body starts 8 px below the 38 px header, shows at most six wrapped lines of 19.5
            // px with a gold bullet on the first, and ends with a 12 px gap.
            yy = r.Bottom + 8;
            foreach (var (t, j) in Gfx.Wrap(g, n.Body, GM(13), x1 - x0 - 14).Take(6).Select((t, j) => (t, j)))
            {
                if (j == 0) using (var b = new SolidBrush(Theme.Gold)) g.FillRectangle(b, x0 + 2, yy + 4 + 7.5f, 4, 4);
                Gfx.Text(g, t, GM(13), Theme.Tx, x0 + 14, yy + 4, x1 - x0 - 14, 19.5f);
                yy += 19.5f;
            }
            yy += 12;
        }
        g.Restore(s);
        // Clamped the same way as the news list.
        patchMax = Math.Max(0, yy + patchScroll - patchR.Y - patchR.Height);
        patchScroll = Math.Min(patchScroll, patchMax);
    }
}
