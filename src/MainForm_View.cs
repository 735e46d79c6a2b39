/*
 * Paints the launcher's top bar and left pane each frame from the form's current state. Every
 * drawn control is passed to Add with a key, and Hov reads the same key back, so hover styling and
 * clicks line up with what was painted. DrawTop lays out controls from both ends toward the
 * middle: the logo and game tabs from the left, the icon buttons, account card and language button
 * from the right. It also stores langBtn, which DrawLangList uses to place the open list, so the
 * list must be drawn after DrawTop. DrawLeft gets the install, update or play state from CurPhase,
 * which drives the facts row, the progress bar and the main button.
 */
using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;

namespace AlmeRen;

public sealed partial class MainForm {
    /// <summary>
    /// Draws the top bar. The tab strip stops before the language button, so the right-side
    /// controls are placed first and the tabs fill whatever width remains.
    /// </summary>
    void DrawTop(Graphics g) {
        var top = new RectangleF(0, 30, W, 76);
        using (var b = new Drawing2D.LinearGradientBrush(new RectangleF(0, 29, W, 78), Color.FromArgb(247, 38, 34, 29), Color.FromArgb(240, 19, 17, 15), 90f))
            g.FillRectangle(b, top);
        // Adds a faint warm glow over the dark gradient, and a gold rule on the bar's bottom edge.
        Gfx.Glow(g, top, 0, 0.18f, 0, 0.5f, 1.2f, 0.7f, Color.FromArgb(18, 255, 219, 158));
        Gfx.HLine(g, 0, W, 105, Theme.RuleGold);
        Add(top, "top");

        float x = 26;
        float irTop = 47;
        float logoW = 0;
        // The logo is scaled to 30 px high and keeps its aspect ratio, so a 300×100 image is drawn
        // 90 wide. Without a logo image, the brand text is drawn instead, and its measured width
        // replaces the logo width.
        var lg = Brand.Wide;
        if (lg is not null) {
            var lh = 30f;
            logoW = lh * lg.Width / lg.Height;
            g.DrawImage(lg, x, irTop - 2, logoW, lh);
        }
        else {
            Gfx.Text(g, "VALVINIX", GMB(26), Theme.Tx, x, irTop - 2, 220, 30);
            logoW = Gfx.Width(g, "VALVINIX", GMB(26));
        }
        Gfx.Text(g, L.T("게임 런처"), GM(11.5f), Theme.Tx2, x, irTop + 33, 220, 13);
        // Moves x past the logo plus a 22 px gap, which is where the game tabs start.
        x += logoW + 22;

        // 우측 아이콘 — 렌더 순서: 로그아웃 → 설정 → 알림 → 계정 → 언어.
        float right = W - 22;
        // The icon buttons are placed right to left, 42 wide with an 8 px gap, so each one sits 50
        // px left of the previous one. Logout gets a null click when signed out, which IconBtn
        // draws as disabled.
        bool logged = auth.Me is not null;
        var outR = new RectangleF(right - 42, irTop, 42, 42);
        IconBtn(g, outR, Gfx.Ico.Power, "t_out", logged ? async () => await AskLogoutAsync() : null, L.T("로그아웃"));
        var setR = new RectangleF(outR.X - 50, irTop, 42, 42);
        IconBtn(g, setR, Gfx.Ico.Gear, "t_set", () => TopMenu(setR), L.T("설정"));
        var bellR = new RectangleF(setR.X - 50, irTop, 42, 42);
        IconBtn(g, bellR, Gfx.Ico.Bell, "t_bell", () => BellMenu(bellR), L.T("알림"));
        // The red dot appears only if the roster has incoming requests. It counts as zero while
        // roster is null.
        int nInbox = roster?.Incoming.Count ?? 0;
        if (nInbox > 0) {       // 받은 요청이 있으면 알림 점
            Gfx.Fill(g, new RectangleF(bellR.Right - 11, bellR.Y + 5, 6, 6), 1, Theme.RedHi);
        }

        // 계정 프로필 카드 — 로그인 전에는 "로그인" 텍스트 버튼으로 낮춘다.
        string who = logged ? AccName : L.T("로그인");
        // When signed in, the card holds a 48 px avatar slot, the name (capped at 140 px), a 14 px
        // gap, then the dot and status, and 14 px padding. For example, an 80 px name and a 40 px
        // status give 48+80+14+52+14 = 208. When signed out it is a centered label at least 96
        // wide.
        string online = logged ? L.T("온라인") : "";
        float nameW = Math.Min(140, Gfx.Width(g, who, GMB(13)));
        float onW = online == "" ? 0 : 12f + Gfx.Width(g, online, GM(11));
        float acctW = logged ? 48 + nameW + (online == "" ? 0 : 14 + onW) + 14 : Math.Max(96, 22 + nameW + 22);
        var acctR = new RectangleF(bellR.X - 8 - acctW, irTop, acctW, 42);
        bool hAcct = Hov("t_acct");
        Gfx.Fill(g, acctR, 3, hAcct ? Color.FromArgb(15, 255, 255, 255) : Theme.Well);
        Gfx.Border(g, acctR, 3, hAcct ? Color.FromArgb(153, 201, 163, 107) : Theme.Edge);
        if (logged) {
            Gfx.Portrait(g, null, new RectangleF(acctR.X + 6, irTop + 5, 32, 32), Theme.GoldHi, Initial(who));
            Gfx.Text(g, who, GMB(13), Theme.Tx, acctR.X + 48, irTop + 12, nameW + 4, 18);
        }
        else Gfx.Text(g, who, GMB(13), Theme.Tx, acctR.X, irTop + 12, acctR.Width, 18, StringAlignment.Center);
        if (online != "") {
            float nx = acctR.X + 48 + nameW + 14;
            Gfx.Fill(g, new RectangleF(nx, irTop + 17.5f, 7, 7), 1, Theme.Ok);
            Gfx.Text(g, online, GM(11), Theme.Ok, nx + 12, irTop + 13, onW, 16);
        }
        Add(acctR, "t_acct", logged ? () => AcctMenu(acctR) : () => ShowLogin());

        // 언어 선택 카드 — 사각 깃발과 언어 이름
        var cur = L.Langs.First(la => la.Code == L.Code);
        // First throws if L.Code matches no entry in L.Langs. Width is padding, flag, gap, name,
        // and room for the chevron. With the ko flag (24 wide at 16 high) and a 40 px name, that
        // is 12+24+8+40+32 = 116.
        float fw = FlagW(cur.Code, 16);
        float langTw = Gfx.Width(g, cur.Name, GM(12));
        float langW = 12 + fw + 8 + langTw + 10 + 12 + 10;
        // langBtn is kept in a field so DrawLangList can hang the dropdown below it. langOpen
        // keeps the button highlighted while the list is shown.
        langBtn = new RectangleF(acctR.X - 8 - langW, irTop, langW, 42);
        bool hLang = Hov("lang_btn") || langOpen;
        Gfx.Fill(g, langBtn, 3, hLang ? Color.FromArgb(15, 255, 255, 255) : Theme.Well);
        Gfx.Border(g, langBtn, 3, langOpen ? Theme.GoldHi : hLang ? Color.FromArgb(153, 201, 163, 107) : Theme.Edge);
        Flag(g, new RectangleF(langBtn.X + 12, irTop + 13, fw, 16), cur.Code, 1f);
        Gfx.Text(g, cur.Name, GM(12), hLang ? Theme.Tx : Theme.Tx2, langBtn.X + 12 + fw + 8, irTop + 13, langTw + 4, 16);
        Gfx.Icon(g, langOpen ? Gfx.Ico.ChevronUp : Gfx.Ico.ChevronDown, langBtn.Right - 16, irTop + 21, 12, hLang ? Theme.Tx : Theme.Tx2);
        Add(langBtn, "lang_btn", () => { langOpen = !langOpen; Invalidate(); }, L.T("언어"));

        // 게임 탭
        float tabX = x;
        // The only real game tab is drawn selected: a gold gradient fill, a border, and a 3 px
        // accent bar on its left edge.
        float tabY = 42;
        var g0 = new RectangleF(tabX, tabY, 140, 52);
        using (var gg = new Drawing2D.LinearGradientBrush(new RectangleF(g0.X, g0.Y - 1, g0.Width, g0.Height + 2),
            Color.FromArgb(41, 201, 163, 107), Color.FromArgb(10, 201, 163, 107), 90f))
        using (var gp = Gfx.Round(g0, 3)) { g.FillPath(gg, gp); }
        Gfx.Border(g, g0, 3, Theme.GoldHi);
        using (var gb = new SolidBrush(Theme.GoldHi))
            g.FillRectangle(gb, g0.X - 1, g0.Y + 8, 3, g0.Height - 16);
        Gfx.Text(g, "Dreadwend", BL(20), Theme.GoldHi, g0.X + 14, g0.Y + 8, 120, 21);
        Gfx.Text(g, L.T("드레드웬드"), GM(10.5f), Theme.Tx2, g0.X + 14, g0.Y + 33, 120, 12);
        Add(g0, "g_dw");

        x = tabX + 146;
        // 다른 게임 자리 — 점선 빈 칸
        float maxR = langBtn.X - 16;
        // Adds up to three dashed placeholder tabs, 146 px apart. One is added only if the tab, a
        // 6 px gap and the 52 px add button still fit before maxR. Each holds three small dots
        // centered on the tab.
        for (int i = 0; i < 3 && x + 140 + 6 + 52 <= maxR; i++) {
            var r = new RectangleF(x, tabY, 140, 52);
            Gfx.Fill(g, r, 3, Gfx.Blk(0.20f));
            Gfx.Border(g, r, 3, Color.FromArgb(36, 255, 255, 255), 1f, Drawing2D.DashStyle.Dash);
            using (var dot = new SolidBrush(Color.FromArgb(46, 255, 255, 255)))
                for (int d = -1; d <= 1; d++)
                    g.FillEllipse(dot, r.X + 70 + d * 8.25f - 1.83f, tabY + 24.17f, 3.66f, 3.66f);
            x += 146;
        }
        // If even the add button no longer fits, it is left out.
        if (x + 52 > maxR) return;

        var plus = new RectangleF(x, tabY, 52, 52);
        Gfx.Fill(g, plus, 3, Theme.Well);
        Gfx.Border(g, plus, 3, Theme.Edge);
        Gfx.Icon(g, Gfx.Ico.Plus, plus.X + 26, tabY + 26, 16, Theme.Tx2);
        // The add button gets a null action, so it has a tooltip but is never clickable.
        Add(plus, "g_add", null, L.T("게임 추가"));
    }

    /// <summary>
    /// A square icon button. A null click disables it: there is no hover state and the icon is
    /// dimmed to Tx3.
    /// </summary>
    void IconBtn(Graphics g, RectangleF r, Gfx.Ico ico, string key, Action? click, string t) {
        bool hot = Hov(key) && click != null;
        Gfx.Fill(g, r, 3, hot ? Color.FromArgb(15, 255, 255, 255) : Theme.Well);
        Gfx.Border(g, r, 3, hot ? Color.FromArgb(153, 201, 163, 107) : Theme.Edge);
        Gfx.Icon(g, ico, r.X + r.Width / 2, r.Y + r.Height / 2, 16, click == null ? Theme.Tx3 : hot ? Theme.Tx : Theme.Tx2);
        Add(r, key, click, t);
    }

    /// <summary>
    /// Flag width for a given height: 1.5× for ko and 1.9× for every other code. At 16 high that is
    /// 24 or 30.4.
    /// </summary>
    static float FlagW(string lang, float h) => lang == "ko" ? h * 1.5f : h * 1.9f;

    // 깃발은 줄이지 않고 전부 칠한 뒤 바깥만 클립
    static void Flag(Graphics g, RectangleF r, string lang, float a) {
        int A(int du) => (int)(du * a);

        var save = g.Save();
        g.SetClip(r, Drawing2D.CombineMode.Intersect);
        float fh = r.Height;
        if (lang == "ko") {
            // 흰 바탕 + 빨강·파랑 태극 + 네 귀 괘
            using (var b = new SolidBrush(Color.FromArgb(A(0xFF), 0xFA, 0xFA, 0xFA))) g.FillRectangle(b, r);
            float fcx = r.X + r.Width / 2, fcy = r.Y + r.Height / 2;
            // The ko branch works in a frame centered on the flag and rotated by atan(2/3) ≈
            // 33.7°, the diagonal of a 3:2 box, which matches FlagW's 1.5 ratio. Two half-discs of
            // radius R are drawn, red on top and blue below. Then two circles of radius R/2 are
            // drawn side by side across the middle, red at the right and blue at the left.
            float R = fh / 4;                        // 태극 반지름 = fh/4
            var red = Color.FromArgb(A(0xFF), 0xCD, 0x2E, 0x3A);
            var blue = Color.FromArgb(A(0xFF), 0x00, 0x47, 0xA0);
            using var rb = new SolidBrush(red); using var bb = new SolidBrush(blue);
            double ang = Math.Atan2(2, 3) * 180 / Math.PI;
            var old = g.Save();
            g.TranslateTransform(fcx, fcy);
            g.RotateTransform((float)ang);
            g.FillPie(rb, -R, -R, R * 2, R * 2, 180, 180);
            g.FillPie(bb, -R, -R, R * 2, R * 2, 0, 180);
            g.FillEllipse(rb, 0, -R / 2, R, R);
            g.FillEllipse(bb, -R, -R / 2, R, R);
            g.Restore(old);
            using (var bk = new Pen(Color.FromArgb(A(0xFF), 0x14, 0x14, 0x14), Math.Max(0.8f, fh * 0.045f)))
                foreach (var (sx, sy) in new[] { (-1, -1), (1, 1), (1, -1), (-1, 1) }) {
                    // Each corner group sits 0.43·fh from the center along the diagonal, with the
                    // signs choosing the quadrant. Its bars are rotated to ±ang depending on
                    // whether sx and sy agree. Each group is three vertical bars 2·blk long,
                    // spaced barGap apart.
                    float off = fh * 0.43f;
                    var gs = g.Save();
                    g.TranslateTransform(fcx + sx * off * (float)Math.Cos(Math.Atan2(2, 3)), fcy + sy * off * (float)Math.Sin(Math.Atan2(2, 3)));
                    g.RotateTransform(sx * sy > 0 ? (float)ang : -(float)ang);
                    float blk = fh * 0.125f, barGap = fh * 0.065f;
                    for (int qi = -1; qi <= 1; qi++)
                        g.DrawLine(bk, qi * barGap, -blk, qi * barGap, blk);
                    g.Restore(gs);
                }
        }
        else {                                       // 성조기: 빨간·흰 열세 줄 + 좌상단 남색 사각
            // Draws 13 stripes of fh/13 each, alternating red and white and starting with red.
            // Each is 0.5 px taller so fractional heights leave no seam, and the next stripe
            // paints over the overlap.
            float bh = fh / 13;
            for (int i = 0; i < 13; i++)
                using (var b = new SolidBrush(i % 2 == 0 ? Color.FromArgb(A(0xFF), 0xB2, 0x22, 0x34) : Color.FromArgb(A(0xFF), 0xFA, 0xFA, 0xFA))) g.FillRectangle(b, r.X, r.Y + i * bh, r.Width, bh + 0.5f);
            // The canton covers 40% of the width and the top seven stripes. It holds a 4×3 grid of
            // white dots at fixed fractions of its size, each at least 1 px wide.
            var cb = new RectangleF(r.X, r.Y, r.Width * 0.4f, bh * 7);
            using (var b = new SolidBrush(Color.FromArgb(A(0xFF), 0x3C, 0x3B, 0x6E))) g.FillRectangle(b, cb);
            using var st = new SolidBrush(Color.FromArgb(A(0xFF), 0xFA, 0xFA, 0xFA));
            float s = Math.Max(1, fh * 0.060f);
            for (int rw = 0; rw < 4; rw++)
                for (int cl = 0; cl < 3; cl++)
                    g.FillEllipse(st, cb.X + cb.Width * (0.14f + 0.24f * rw) - s / 2, cb.Y + cb.Height * (0.20f + 0.30f * cl) - s / 2, s, s);
        }
        g.Restore(save);
        using var fb = new Pen(Color.FromArgb(A(0x46), 0, 0, 0), 1f);
        g.DrawRectangle(fb, r.X, r.Y, r.Width, r.Height);
    }

    void DrawLangList(Graphics g) {
        float w = Math.Max(langBtn.Width, 168);
        const float itemH = 38;

        // Width is at least 168, right-aligned with the language button, 6 px below it. The height
        // works out to 8 + 38 per language, for example 84 with two languages.
        var wrap = new RectangleF(langBtn.Right - w, langBtn.Bottom + 6, w, 8 + itemH * L.Langs.Length);
        Gfx.Plate(g, wrap, null, null, 8, 24, 0.6f);
        Add(wrap, "lang_list");
        float ly = wrap.Y + 4;
        // Each row is 34 px tall on a 38 px pitch. The current language gets a gold left bar and a
        // bold gold name. Clicking a row closes the list and calls SetLang only if the code
        // changes; otherwise it just repaints.
        foreach (var (code, name) in L.Langs) {
            var r = new RectangleF(wrap.X + 4, ly, wrap.Width - 8, itemH - 4);
            bool sel = code == L.Code;
            string key = "lang_" + code;
            bool hOpt = Hov(key);
            if (hOpt)
                Gfx.Fill(g, r, 2, Color.FromArgb(18, 255, 255, 255));
            if (sel)
                using (var gb = new SolidBrush(Theme.GoldHi))
                    g.FillRectangle(gb, r.X, r.Y + 7, 2, r.Height - 14);
            float fw = FlagW(code, 16);
            Flag(g, new RectangleF(r.X + 12, r.Y + (r.Height - 16) / 2, fw, 16), code, 1f);
            Gfx.Text(g, name, sel ? GMB(13) : GM(13), sel ? Theme.GoldHi : hOpt ? Theme.Tx : Theme.Tx2,
                r.X + 12 + 34, r.Y, r.Width - 60, r.Height);
            Add(r, key, () => { langOpen = false; if (code != L.Code) SetLang(code); else Invalidate(); });
            ly += itemH;
        }
    }

    /// <summary>
    /// Returns the upper-cased first character, or an empty string for an empty name.
    /// </summary>
    static string Initial(string s) => s.Length > 0 ? char.ToUpperInvariant(s[0]).ToString() : "";

    // 일반 텍스트 버튼
    RectangleF Btn(Graphics g, float x, float y, string text, float h, float px, string key, Action? click, bool right = false) {
        // A text button 32 px wider than its measured label. With right set, x is taken as the
        // right edge. Returns the drawn rectangle so callers can place neighbours.
        float w = Gfx.Width(g, text, GM(px)) + 32;
        var r = new RectangleF(right ? x - w : x, y, w, h);
        bool hot = Hov(key) && click != null;
        Gfx.Fill(g, r, 3, hot ? Color.FromArgb(15, 255, 255, 255) : Theme.Well);
        Gfx.Border(g, r, 3, hot ? Color.FromArgb(153, 201, 163, 107) : Theme.Edge);
        Gfx.Text(g, text, GM(px), click == null ? Theme.Tx3 : hot ? Theme.Tx : Theme.Tx2,
            r.X, r.Y, r.Width, r.Height, StringAlignment.Center);
        Add(r, key, click);
        return r;
    }

    void DrawLeft(Graphics g) {
        var ph = CurPhase;

        // 일러스트
        if (logo is not null) {
            // The illustration is drawn 360 wide at its own aspect ratio. The colour matrix zeroes
            // RGB and scales alpha to 0.16, so each of the seven offset copies is a faint black
            // silhouette. Stacked copies darken where they overlap, mostly below, and form a soft
            // shadow under the final full-colour image.
            float lw = 360, lh = lw * logo.Height / logo.Width;
            using (var ia = new Imaging.ImageAttributes()) {
                ia.SetColorMatrix(new Imaging.ColorMatrix(new float[][] {
                    new[]{0f,0,0,0,0}, new[]{0f,0,0,0,0}, new[]{0f,0,0,0,0},
                    new[]{0f,0,0,.16f,0}, new[]{0f,0,0,0,1}}));
                (int, int)[] layers = [(0, 4), (-6, 4), (6, 4), (0, -2), (0, 10), (-10, 6), (10, 6)];
                foreach (var (dx, dy) in layers)
                    g.DrawImage(logo, Rectangle.Round(new RectangleF(40 + dx, 136 + dy, lw, lh)),
                        0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, ia);
            }
            g.DrawImage(logo, 40, 136, lw, lh);
        }

        // 좌하단 — 제목·정보·진행바·버튼·상태줄
        bool down = ph == Phase.Down;
        // Rows are stacked upward from the status line at 794. The button row is at 718 and the
        // progress row at 675. Facts, rule, subtitle and title follow at 660, 645, 612 and 558, or
        // at 617, 602, 569 and 515 while downloading, so the progress bar pushes the whole block
        // up by 43.
        float statusY = 794, buttonY = statusY - 12 - 64, barY = buttonY - 14 - 29;
        float factsY = (down ? barY : buttonY) - 22 - 36, ruleY = factsY - 14 - 1, subtitleY = ruleY - 16 - 17, titleY = subtitleY - 6 - 48;
        Gfx.TextShadow(g, "Dreadwend", GMB(40), Theme.Tx, 40, titleY, 420, 48, 2, 12, 0.9f);
        Gfx.Text(g, L.T("세션형 멀티플레이 액션 RPG"), GM(14), Theme.Tx2, 40, subtitleY, 420, 17);

        using (var ls = new Drawing2D.LinearGradientBrush(new RectangleF(39, ruleY, 382, 1),
            Color.FromArgb(153, 201, 163, 107), Color.FromArgb(0, 201, 163, 107), 0f))
            g.FillRectangle(ls, 40, ruleY, 380, 1);

        float lx = 40;
        // Facts go left to right. Each column is as wide as the wider of its key and value, plus
        // 40. A non-empty pip adds a 7 px dot and shifts the value right by 12.
        foreach (var (k, v, col, pip) in Facts(ph)) {
            float kw = Gfx.Width(g, k, GM(11)), vw = Gfx.Width(g, v, GMB(14)) + (pip != Color.Empty ? 12 : 0);
            Gfx.Text(g, k, GM(11), Theme.Tx2, lx, factsY, kw + 4, 13);
            float vx = lx;
            if (pip != Color.Empty) { Gfx.Fill(g, new RectangleF(vx, factsY + 19 + 4.5f, 7, 7), 1, pip); vx += 12; }
            Gfx.Text(g, v, GMB(14), col, vx, factsY + 19, vw + 4, 17);
            // The realm fact is found by comparing against the translated label. Its hit box
            // covers the key and value, 40 px tall. It is clickable only when RealmClickable is
            // true, but it always gets a tooltip.
            if (k == L.T("렐름")) {      // 렐름 항목은 클릭 영역과 툴팁을 둔다
                var hit = new RectangleF(lx - 4, factsY - 2, Math.Max(kw, vw) + 8, 40);
                Add(hit, "realm", RealmClickable() ? RealmClick : null, RealmTip());
            }
            lx += Math.Max(kw, vw) + 40;
        }

        // 다운로드 진행바
        if (down) {
            // frac is clamped to 0..1 for both the bar and the label. The fill is inset 1 px and
            // skipped below 3 px. The percent is truncated, so 0.999 shows 99%.
            var pb = new RectangleF(40, barY, 420, 8);
            Gfx.Fill(g, pb, 2, Gfx.Blk(0.55f));
            Gfx.Border(g, pb, 2, Theme.Edge);
            float fw = (float)(420 * Math.Clamp(frac, 0, 1));
            if (fw > 3) {
                var fill = new RectangleF(pb.X + 1, pb.Y + 1, fw - 2, 6);
                Gfx.VGrad(g, fill, 1, Theme.RedHi, Theme.Red);
            }
            Gfx.Text(g, progText, GM(11.5f), Theme.Tx2, 40, barY + 15, 360, 14);
            Gfx.Text(g, $"{(int)(Math.Clamp(frac, 0, 1) * 100)}%", GMB(11.5f), Theme.Tx,
                400, barY + 15, 60, 14, StringAlignment.Far);
        }

        // 주 버튼 + 검사
        var (label, pass, onAct, click) = PlayButton(ph);
        // pass chooses the plain dark style, used for Pause and Running. Otherwise, an enabled
        // button gets the red gradient with a shadow. Hover shows only when onAct is true, and a
        // disabled button registers no click.
        var pr = new RectangleF(40, buttonY, 300, 64);
        bool hot = Hov("play") & onAct;
        if (!pass && onAct) {
            Gfx.Shadow(g, pr, 3, 6, 20, Color.FromArgb(115, 120, 20, 14));
            Gfx.VGrad(g, pr, 3, Theme.PlayTop, Theme.PlayBot);
            if (hot) Gfx.Fill(g, pr, 3, Color.FromArgb(26, 255, 255, 255));
            Gfx.Border(g, pr, 3, Theme.PlayEdge);
        }
        else {
            Gfx.Fill(g, pr, 3, Gfx.Blk(0.45f));
            if (hot) Gfx.Fill(g, pr, 3, Color.FromArgb(15, 255, 255, 255));
            Gfx.Border(g, pr, 3, Theme.Edge2);
        }
        Gfx.Spaced(g, label, GMB(22), !onAct ? Theme.Tx3 : pass ? Theme.Tx : Color.White, pr, 11);
        Add(pr, "play", onAct ? click : null);

        // File check is enabled only when man is loaded and nothing is applying, checking or
        // running.
        SmallBtn(g, new RectangleF(350, buttonY, 50, 64), Gfx.Ico.Shield, L.T("검사"), "b_chk",
            man != null && !applying && !checking && !GameRunning ? () => _ = CheckAsync(true) : null, L.T("파일 검사"));
        var gs = new RectangleF(410, buttonY, 50, 64);
        SmallBtn(g, gs, Gfx.Ico.Gear, L.T("설정"), "b_set", () => GameMenu(gs), L.T("게임 설정"));

        var (statusText, statusAlert) = StatusLine(ph);
        Gfx.Text(g, statusText, GM(12), statusAlert ? Theme.RedTx : Theme.Tx3, 40, statusY, 420, 16);
    }

    void SmallBtn(Graphics g, RectangleF r, Gfx.Ico ico, string text, string key, Action? click, string? t) {
        bool hot = Hov(key) && click != null;
        Gfx.Fill(g, r, 3, hot ? Color.FromArgb(15, 255, 255, 255) : Theme.Well);
        Gfx.Border(g, r, 3, hot ? Color.FromArgb(153, 201, 163, 107) : Theme.Edge);
        var col = click == null ? Theme.Tx3 : hot ? Theme.Tx : Theme.Tx2;
        // Centres a 33.6 px block (16 icon + 5 gap + 12.8 label) in a fixed 64 px height rather
        // than r.Height. Both callers pass 64-high rectangles.
        float cy = r.Y + (64 - 33.6f) / 2;       // 아이콘·라벨 블록(16+5+12.8)을 버튼 높이 중앙에
        Gfx.Icon(g, ico, r.X + r.Width / 2, cy + 8, 16, col);
        Gfx.Text(g, text, GM(10.5f), col, r.X - 4, cy + 21, r.Width + 8, 13, StringAlignment.Center);
        Add(r, key, click, t);
    }

    Phase CurPhase {
        get {
            if (applying) return Phase.Down;
            if (GameRunning) return Phase.Running;
            bool installed = File.Exists(upd.GameExe(man));
            if (todo is { Count: > 0 })
                return installed ? Phase.Update : Phase.Install;
            if (installed) return Phase.Play;
            return todo is null ? Phase.Checking : Phase.Install;
        }
    }

    (string label, bool pass, bool onAct, Action? click) PlayButton(Phase ph) {
        // reinstall replaces every phase except Down and Running with a link to the download page.
        // In the other phases it also disables Install, Update and Play. Install and Update clear
        // paused before starting ApplyAsync. Pause cancels applyCts. Play is also blocked while
        // logging in or when st reports maintenance.
        if (reinstall && ph != Phase.Down && ph != Phase.Running)
            return (L.T("런처 받기"), false, true, () => Open(api.Page("/download")));
        return ph switch {
            Phase.Checking => (L.T("설치"), false, false, null),
            Phase.Install => (L.T("설치"), false, !checking && !reinstall, () => { paused = false; _ = ApplyAsync(); }),
            Phase.Down => (L.T("일시정지"), true, true, () => applyCts?.Cancel()),
            Phase.Update => (L.T("업데이트"), false, !checking && !reinstall, () => { paused = false; _ = ApplyAsync(); }),
            Phase.Running => (L.T("실행 중"), true, false, null),
            _ => (L.T("플레이"), false, !loggingIn && !reinstall && st?.Maintenance != true, () => _ = PlayAsync()),
        };
    }
}
