/*
 * Lists the realms as painted buttons on the left and draws the selected realm's server table on
 * the right, all inside OnPaint; only the two bottom buttons are child controls. The mouse
 * handlers hit-test realm rows with the same rectangle helper the painter uses, update the hover
 * index or the selection, and request a repaint. When the dialog is first shown, every server of
 * every realm is pinged at once, and each result goes into a shared dictionary and triggers a
 * repaint. Confirming sets Picked and closes with OK; closing any other way leaves Picked null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlmeRen;

public sealed class RealmDialog : DarkDialog
{
    /// <summary>
    /// Layout constants in pixels: each realm row is BtnH tall with Gap between rows, and each
    /// server table row is RowH tall.
    /// </summary>
    const int W = 880, Pad = 32, ListW = 300, BtnH = 74, Gap = 10, RowH = 40;
    readonly IReadOnlyList<ServerDir.Realm> realms;
    readonly string current;
    string sel;
    public string? Picked { get; private set; }

    readonly Func<string, CancellationToken, Task<int?>> ping;
    /// <summary>
    /// A missing key means the ping is still running, while a key holding null means the ping
    /// finished without a reply; both the painter and PingRange rely on this difference.
    /// </summary>
    readonly Dictionary<string, int?> pings = new();
    /// <summary>
    /// Cancelled when the form closes so that outstanding pings stop and any late results are
    /// dropped.
    /// </summary>
    readonly CancellationTokenSource cts = new();
    readonly GfxButton pickBtn;
    int hover = -1;
    readonly int colsY, colsH;

    public RealmDialog(IReadOnlyList<ServerDir.Realm> realms, string current,
                       Func<string, CancellationToken, Task<int?>> ping) : base(W, 400)
    {
        this.realms = realms; this.current = current; this.ping = ping;
        // Starts on the current realm if it is in the list, otherwise on the first realm, so sel
        // always names an existing realm.
        sel = realms.Any(r => r.Id == current) ? current : realms[0].Id;
        colsY = 144;
        // Column height fits every realm row but is never below 330, e.g. 4 realms give
        // 4*84-10=326, so 330 is used, and 5 realms give 410.
        colsH = Math.Max(330, realms.Count * (BtnH + Gap) - Gap);
        // With 330 columns the height is 144+330+22+44+26=566: column space, then a 22 px gap, the
        // 44 px button row and a bottom margin.
        ClientSize = new Size(W, colsY + colsH + 22 + 44 + 26);

        int by = colsY + colsH + 22;
        var close = new GfxButton { Font = Fonts.Medium(14), BackColor = Bg, Text = L.T("닫기") };
        close.SetBounds(538, by, 120, 44);
        close.Click += (_, _) => Close();

        pickBtn = new GfxButton { Action = true, Font = Fonts.Medium(14), BackColor = Bg };
        pickBtn.SetBounds(668, by, 180, 44);
        // The button is disabled when nothing changed, and this check also blocks a pick of the
        // current realm.
        pickBtn.Click += (_, _) => { if (sel != current) Pick(sel); };

        Controls.Add(close); Controls.Add(pickBtn);
        SyncPick();
        // Pinging starts only once the dialog is visible, not in the constructor.
        Shown += (_, _) => Measure();
        FormClosed += (_, _) => cts.Cancel();
    }

    /// <summary>
    /// Row i sits at colsY+i*84, e.g. row 2 starts at y=312.
    /// </summary>
    RectangleF BtnR(int i) => new(Pad, colsY + i * (BtnH + Gap), ListW, BtnH);
    /// <summary>
    /// Detail panel to the right of the list: x=32+300+20=352 and width=880-64-300-20=496.
    /// </summary>
    RectangleF DetR => new(Pad + ListW + 20, colsY, W - Pad * 2 - ListW - 20, colsH);

    int HitBtn(Point p)
    {
        for (int i = 0; i < realms.Count; i++)
            if (BtnR(i).Contains(p)) return i;
        return -1;
    }

    /// <summary>
    /// Picked must be set before Close, because the caller reads it together with the OK result.
    /// </summary>
    void Pick(string id) { Picked = id; DialogResult = DialogResult.OK; Close(); }

    void SyncPick()
    {
        // Keeps the confirm button's enabled state and label in step with sel; call it after every
        // change to sel.
        pickBtn.Enabled = sel != current;
        pickBtn.Text = sel == current ? L.T("지금 렐름") : L.T("이 렐름으로");
        pickBtn.Invalidate();
    }

    void Measure()
    {
        // Each server is started without waiting, so all pings run at the same time and finish in
        // any order.
        foreach (var s in realms.SelectMany(r => r.Servers)) _ = Measure(s);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Movement in the top 44 pixels is ignored, leaving hover and the cursor as they were.
        if (e.Y < 44) return;
        int h = HitBtn(e.Location);
        if (h != hover) { hover = h; Invalidate(); }
        Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hover >= 0) { hover = -1; Invalidate(); }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int h = HitBtn(e.Location);
        // Repaints only when the selection actually changes.
        if (h >= 0 && realms[h].Id != sel) { sel = realms[h].Id; SyncPick(); Invalidate(); }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        int h = HitBtn(e.Location);
        if (h < 0) return;
        // A double-click also fires a click first, so sel may already have changed;
        // double-clicking the current realm just closes without a result.
        if (realms[h].Id == current) { Close(); return; }
        Pick(realms[h].Id);
    }

    /// <summary>
    /// Under 80 ms is Ok, 80–149 is Busy, 150 and up is RedTx, e.g. 80 is Busy; no reply is dimmed.
    /// </summary>
    static Color PingColor(int? ms) => ms is null ? Theme.Tx3 : ms < 80 ? Theme.Ok : ms < 150 ? Theme.Busy : Theme.RedTx;

    /// <summary>
    /// Any status string not listed, including null, falls to the last label.
    /// </summary>
    static (string Text, Color Color) State(string s) => s switch
    {
        "ok" => (L.T("원활"), Theme.Ok),
        "busy" => (L.T("혼잡"), Theme.Busy),
        "full" => (L.T("포화"), Theme.RedTx),
        "maint" => (L.T("점검"), Theme.Tx3),
        _ => (L.T("내림"), Theme.Tx3)
    };

    /// <summary>
    /// Only ok and busy count as enterable; full does not.
    /// </summary>
    static bool Open(string s) => s is "ok" or "busy";

    (string Text, Color Color) PingRange(ServerDir.Realm r)
    {
        // The range waits until every server of the realm has an entry, so a partial range is
        // never shown.
        if (r.Servers.Any(s => !pings.ContainsKey(s.Id)))
            return (L.T("재는 중"), Theme.Tx3);
        var vals = r.Servers.Select(s => pings[s.Id]).OfType<int>().ToList();
        if (vals.Count == 0) return (L.T("응답 없음"), Theme.Tx3);
        int lo = vals.Min(), hi = vals.Max();
        // Values 42, no reply and 95 give "42 ~ 95 ms", coloured by the worst value 95 (Busy).
        return (lo == hi ? $"{lo} ms" : $"{lo} ~ {hi} ms", PingColor(hi));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        using var hTitle = Fonts.Bold(24);
        using var sub = Fonts.Medium(12.5f);
        using var realmName = Fonts.Bold(17);
        using var metaF = Fonts.Medium(12.5f);
        using var hdrF = Fonts.Medium(11.5f);
        using var hDet = Fonts.Bold(18);
        using var rowF = Fonts.Medium(13);
        using var legF = Fonts.Medium(11.5f);

        Gfx.Text(g, L.T("렐름 선택"), hTitle, Theme.Tx, Pad, 66, W - Pad * 2, 34);
        Gfx.Text(g, L.T("렐름을 바꿔도 캐릭터 목록만 달라집니다. 계정과 친구는 그대로입니다."),
            sub, Theme.Tx2, Pad, 100, W - Pad * 2, 24);

        // 왼쪽 렐름 목록
        for (int i = 0; i < realms.Count; i++)
        {
            var r = realms[i];
            var rc = BtnR(i);
            bool on = r.Id == sel, cur = r.Id == current, h = i == hover;
            // Selection wins over hover when picking the fill and border.
            Gfx.Fill(g, rc, 3, on ? Color.FromArgb(24, 201, 163, 107) : h ? Color.FromArgb(15, 255, 255, 255) : Theme.Well);
            Gfx.Border(g, rc, 3, on ? Theme.Gold : h ? Color.FromArgb(153, 201, 163, 107) : Theme.Edge, 1);
            // A thin stripe on the left edge marks the current realm, whatever the selection is.
            if (cur) using (var b = new SolidBrush(Theme.RedHi)) g.FillRectangle(b, rc.X + 1, rc.Y + 1, 4, rc.Height - 2);
            Gfx.Text(g, ServerNames.RealmLabel(r.Id, L.T), realmName, Theme.Tx, rc.X + 18, rc.Y + 12, rc.Width - 36, 26);
            if (cur) Gfx.Text(g, L.T("지금 렐름"), hdrF, Theme.RedTx, rc.X + 18, rc.Y + 12, rc.Width - 36, 26, StringAlignment.Far);

            var countText = string.Format(L.T("서버 {0}개"), r.Servers.Count);
            Gfx.Text(g, countText, metaF, Theme.Tx2, rc.X + 18, rc.Y + 42, rc.Width - 36, 20);
            // The ping label and value follow the measured width of the server-count text, each
            // drawn in what is left of the row.
            float left = rc.X + 18 + Gfx.Width(g, countText, metaF) + 18;
            var pingLabel = L.T("핑");
            Gfx.Text(g, pingLabel, metaF, Theme.Tx2, left, rc.Y + 42, rc.Right - 18 - left, 20);
            left += Gfx.Width(g, pingLabel, metaF) + 6;
            var (pingText, pingColor) = PingRange(r);
            Gfx.Text(g, pingText, metaF, pingColor, left, rc.Y + 42, rc.Right - 18 - left, 20);
        }

        // 오른쪽 서버 표
        var d = DetR;
        var realm = realms.First(x => x.Id == sel);
        Gfx.Fill(g, d, 3, Theme.Well);
        Gfx.Border(g, d, 3, Theme.Edge, 1);
        float ix = d.X + 18, iw = d.Width - 36, py = d.Y + 16;
        Gfx.Text(g, ServerNames.RealmLabel(realm.Id, L.T), hDet, Theme.Tx, ix, py, iw, 26);
        Gfx.Text(g, string.Format(L.T("서버 {0}개 중 {1}개 들어갈 수 있음"), realm.Servers.Count, realm.Servers.Count(s => Open(s.Status))),
            metaF, Theme.Tx2, ix, py, iw, 26, StringAlignment.Far);

        py += 40;
        // Column starts for server, mode, status and load; the ping column runs from pingX to the
        // right edge.
        float[] x = { ix + 8, ix + 100, ix + 222, ix + 314 };
        float pingX = ix + 384, pingEnd = ix + iw - 8;
        Gfx.Text(g, L.T("서버"), hdrF, Theme.Tx3, x[0], py, x[1] - x[0], 18);
        Gfx.Text(g, L.T("종류"), hdrF, Theme.Tx3, x[1], py, x[2] - x[1], 18);
        Gfx.Text(g, L.T("상태"), hdrF, Theme.Tx3, x[2], py, x[3] - x[2], 18);
        Gfx.Text(g, L.T("붐빔"), hdrF, Theme.Tx3, x[3], py, pingX - x[3], 18);
        Gfx.Text(g, L.T("핑"), hdrF, Theme.Tx3, pingX, py, pingEnd - pingX, 18, StringAlignment.Far);
        py += 26;
        Gfx.HLine(g, ix, ix + iw, py, Theme.Rule);

        foreach (var s in realm.Servers)
        {
            Gfx.Text(g, ServerNames.Label(s.Id, L.T), rowF, Theme.Tx, x[0], py, x[1] - x[0] - 6, RowH);
            Gfx.Text(g, s.Mode == "shc" ? L.T("세미하드코어") : L.T("일반 모드"), rowF, s.Mode == "shc" ? Theme.RedTx : Theme.Tx,
                x[1], py, x[2] - x[1] - 6, RowH);
            var (stateText, stateColor) = State(s.Status);
            using (var dot = new SolidBrush(stateColor)) g.FillEllipse(dot, x[2], py + RowH / 2f - 3.5f, 7, 7);
            Gfx.Text(g, stateText, rowF, stateColor, x[2] + 13, py, x[3] - x[2] - 19, RowH);

            // Servers that are full still get a load bar; other non-open states show a dimmed text
            // instead.
            if (Open(s.Status) || s.Status == "full")
            {
                var rail = new RectangleF(x[3], py + RowH / 2f - 3, Math.Min(90, pingX - x[3] - 10), 6);
                using (var b = new SolidBrush(Color.FromArgb(20, 255, 255, 255))) g.FillRectangle(b, rail);
                // The rail is min(90, 70-10)=60 px wide, so a load of 75 fills 45 px in Busy; 90
                // and up turns red.
                int pct = Math.Clamp(s.Load, 0, 100);
                using (var b = new SolidBrush(pct >= 90 ? Theme.RedHi : pct >= 70 ? Theme.Busy : Theme.Ok))
                    g.FillRectangle(b, rail.X, rail.Y, rail.Width * pct / 100, rail.Height);
            }
            else Gfx.Text(g, L.T("없음"), rowF, Theme.Tx3, x[3], py, pingX - x[3], RowH);

            // has separates "still measuring" from "measured, no reply".
            bool has = pings.TryGetValue(s.Id, out int? m);
            Gfx.Text(g, !has ? L.T("재는 중") : m is null ? L.T("응답 없음") : $"{m} ms", rowF,
                has ? PingColor(m) : Theme.Tx3, pingX - 60, py, pingEnd - pingX + 60, RowH, StringAlignment.Far);
            py += RowH;
            Gfx.HLine(g, ix, ix + iw, py, Color.FromArgb(13, 255, 255, 255));
        }

        Gfx.Text(g, L.T("서버는 게임 안 캐릭터 화면에서 고릅니다."), legF, Theme.Tx3,
            ix, d.Bottom - 16 - 40, iw, 20);
        Gfx.Text(g, L.T("핑은 이 PC 에서 잰 왕복 시간입니다."), legF, Theme.Tx3, ix, d.Bottom - 16 - 20, iw, 20);
        Gfx.Text(g, L.T("렐름을 두 번 누르면 바로 고릅니다"), sub, Theme.Tx3, Pad, colsY + colsH + 22, 380, 44);
    }

    async Task Measure(ServerDir.Server s)
    {
        var ms = await ping(s.Meta, cts.Token);
        // After the await, results that arrive once the form is disposed or closed are discarded
        // and never touch pings.
        if (IsDisposed || cts.IsCancellationRequested) return;
        pings[s.Id] = ms;
        Invalidate();
    }
}
