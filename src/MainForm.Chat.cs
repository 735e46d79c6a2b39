/*
 * Draws and drives a whisper panel with one tab per open conversation. Server messages for the
 * selected peer are merged by time with locally kept system notes, then wrapped, measured and
 * drawn bottom-anchored inside a clipped box. DrawChat measures the content and clamps the scroll
 * so that ChatWheel can use the bounds. Lines received from others get a right-click area that
 * opens a report menu. OpenChat, SelectChat and SetChat keep the selected peer, the unread counts
 * and the input box's enabled state and placeholder in step.
 */
using System.Drawing.Drawing2D;

namespace AlmeRen;

public sealed partial class MainForm : Form
{
    static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(5);
    static readonly string[] StatusOrder = { "ok", "busy", "full", "maint", "down" };

    readonly Auth auth;

    bool chatOpen;
    ulong chatSel, selFriend;
    SocialNet net = null!;
    Social social = null!;
    /// <summary>
    /// chatScroll is the distance scrolled up from the newest line; 0 shows the bottom. DrawChat
    /// clamps it to chatMax, the overflow height.
    /// </summary>
    float chatScroll, chatMax;
    /// <summary>
    /// Set on each DrawChat pass so that ChatWheel can hit-test against the last drawn message box.
    /// </summary>
    RectangleF chatMsgsR;
    float W;
    readonly RoundInput chatIn;
    /// <summary>
    /// Open conversation tabs, newest first, since OpenChat inserts at index 0.
    /// </summary>
    readonly List<ulong> chatTabs = new();
    /// <summary>
    /// Per-peer system notes kept on the client and merged into the server conversation when drawn.
    /// </summary>
    readonly Dictionary<ulong, List<ChatLine>> chatSys = new();
    readonly Dictionary<ulong, int> chatUnread = new();

    /// <summary>
    /// System notes have an empty Who, Me false and Id 0, so they never get a report area.
    /// </summary>
    sealed record ChatLine(DateTime At, string Who, bool Me, string Text, bool Sys, ulong Id = 0);

    /// 설정 창의 체크 상자 한 줄.
    internal static CheckBox CheckRow(string t, bool v, int y)
        => new() { Text = t, Checked = v, ForeColor = Theme.Tx, Font = Fonts.Medium(12.5f),
                   AutoSize = false, Bounds = new Rectangle(28, y, 364, 26) };

    void AddSys(ulong peer, string text)
    {
        // Creates the peer's list on first use.
        if (!chatSys.TryGetValue(peer, out var l)) chatSys[peer] = l = new();
        l.Add(new ChatLine(DateTime.Now, "", false, text, true));
        // Keeps only the 20 most recent notes per peer.
        if (l.Count > 20) l.RemoveAt(0);
        Invalidate();
    }

    List<ChatLine> ChatLines(ulong peer)
    {
        // A message's display name falls back to Tag when Char is empty.
        var all = social.Conv(peer).Select(m => new ChatLine(MsgTime(m.Id),
            m.Char != "" ? m.Char : m.Tag, social.Mine(m), m.Text, false, m.Id)).ToList();
        if (chatSys.TryGetValue(peer, out var sys)) all.AddRange(sys);
        // OrderBy is stable, so a server message and a note with the same time keep server-first
        // order.
        return all.OrderBy(x => x.At).ToList();
    }

    /// <summary>
    /// Input is usable only while connected and with a peer selected; chatSel 0 means no peer is
    /// selected.
    /// </summary>
    bool ChatReady => net.Now == SocialNet.State.Ready && chatSel != 0;

    void UpdateChatInput()
    {
        chatIn.InputEnabled = ChatReady;
        // If a peer is selected but the state isn't Ready, the placeholder is the connecting text
        // whatever the state.
        chatIn.Placeholder = ChatReady ? L.T("귓속말을 입력하세요")
            : chatSel == 0 ? L.T("친구를 누르면 대화가 열립니다")
                           : L.T("대화 서버에 연결하고 있습니다");
        chatIn.Invalidate();
    }

    async void SendChat()
    {
        var text = chatIn.Text.Trim();
        // The peer is captured before the await, so a failure note goes to the conversation it was
        // sent in, even if the tab changed meanwhile.
        var peer = chatSel;
        if (text == "" || peer == 0) return;
        // The box is cleared and the view snapped to the newest line before the server answers.
        chatIn.Text = ""; chatScroll = 0;
        var (ok, _) = await social.WhisperAsync(peer, "", text);
        if (!ok.Ok) AddSys(peer, SocialText.Result(ok));
    }

    /// 서버 결과를 알립니다. 조용함이 필요할 때만 실패를 삼킵니다.
    async Task<string> FriendDo(Task<SCodec.Res> op, bool quiet = false)
    {
        // An empty result text is the success signal that callers such as MsgMenu test for.
        var msg = SocialText.Result(await op);
        if (msg != "" && !quiet && !IsDisposed)
            MessageBox.Show(this, msg, "VALVINIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return msg;
    }

    string ChatName(ulong peer)
    {
        var p = social.Find(peer);
        // A known friend's name comes from the friend card. Otherwise the last incoming message's
        // name is used, then a generic label.
        if (p != null) return FName(Social.Friend.Of(p.Card));
        var quoted = social.Conv(peer).LastOrDefault(m => !social.Mine(m));
        return quoted != null ? (quoted.Char != "" ? quoted.Char : quoted.Tag) : L.T("상대");
    }

    int ChatUnreadTotal => chatUnread.Values.Sum();

    /// <summary>
    /// Fixed 600×470 box placed from the right edge; for example, W = 1600 gives X 608 to 1208.
    /// </summary>
    RectangleF ChatRect => new(W - 992, 340, 600, 470);

    void DrawChat(Graphics g)
    {
        var r = ChatRect;
        Gfx.Plate(g, r, Color.FromArgb(38, 34, 29), Color.FromArgb(14, 13, 11), 20, border: 0.8f);
        Add(r, "chat");
        float x = r.X + 20, x2 = r.Right - 20;

        Gfx.Text(g, "Dreadwend · Chat", BL(20), Theme.Bone, x, r.Y + 18, 300, 20);
        Gfx.Text(g, L.T("대화"), GMB(26), Theme.Tx, x, r.Y + 44, 300, 31);
        Gfx.HLine(g, r.X, r.Right, r.Y + 86, Theme.Rule);
        IconBtn(g, new RectangleF(r.Right - 16 - 34, r.Y + 18, 34, 34), Gfx.Ico.Close, "chat_x",
            () => SetChat(false), L.T("닫기"));

        // 상대별 과거 대화는 항상 남아 있고, 여는 대상만 탭으로 붙는다.
        float tx = x, ty = r.Y + 87 + 12;
        // Iterates a copy. Tabs that would start past x2 − 80 are not drawn.
        foreach (var peer in chatTabs.ToList())
        {
            int u = chatUnread.GetValueOrDefault(peer);
            tx += Tab(g, tx, ty, ChatName(peer), u > 0 ? u.ToString() : "",
                      peer == chatSel, "ct_" + peer, () => SelectChat(peer)) + 6;
            if (tx > x2 - 80) break;
        }

        // The box's bottom is always y 746. With r.Y = 340, ty is 439, so msgs starts at 481 and
        // is 265 high.
        var msgs = new RectangleF(x, ty + 32 + 10, x2 - x, 746 - (ty + 42));
        chatMsgsR = msgs;
        Gfx.Fill(g, msgs, 2, Gfx.Blk(0.4f));
        Gfx.Border(g, msgs, 2, Theme.Edge);
        // Only the first wrapped line of the note is drawn, and it takes 30 px at the top of the
        // box.
        string? note = auth.Me == null ? L.T("로그인하면 친구와 귓속말을 주고받을 수 있습니다.")
            : net.Now == SocialNet.State.Stopped ? SocialText.Stop(net.StopCode, net.StopText)
            : net.Now == SocialNet.State.Connecting ? L.T("대화 서버에 연결하고 있습니다.")
            : net.Now != SocialNet.State.Ready ? L.T("로그인하면 친구와 귓속말을 주고받을 수 있습니다.")
            : null;
        if (note == null && chatSel == 0) note = L.T("친구 목록에서 친구를 누르면 귓속말 대화가 열립니다.");
        var lines = chatSel != 0 ? ChatLines(chatSel) : new List<ChatLine>();
        if (note == null && lines.Count == 0) note = L.T("아직 주고받은 귓속말이 없습니다.");

        var sv = g.Save();
        g.SetClip(msgs, CombineMode.Intersect);
        float lx = msgs.X + 14, lw = msgs.Width - 28, lh = 19.5f;

        // First pass: wrap every line and total the height, so the scroll bounds are known before
        // drawing.
        var prep = new List<(ChatLine L, List<string> W, float Name)>();
        float contentH = 0;
        foreach (var l in lines)
        {
            if (l.Sys)
            {
                var w0 = Gfx.Wrap(g, l.Text, GM(12), lw);
                prep.Add((l, w0, 0)); contentH += w0.Count * lh + 7;
            }
            else
            {
                string st = l.At.ToString("HH:mm");
                // The text column starts after the time, the name and two 8 px gaps, and it is
                // never narrower than 60 px.
                float nameW = Gfx.Width(g, st, GM(11)) + 8
                            + Gfx.Width(g, l.Who, GMB(13)) + 8;
                var w0 = Gfx.Wrap(g, l.Text, GM(13), Math.Max(60, lw - nameW));
                prep.Add((l, w0, nameW)); contentH += w0.Count * lh + 7;
            }
        }
        float shownH = msgs.Height - 24 - (note != null ? 30 : 0);
        // For example, contentH 400 and shownH 241 give chatMax 159. At scroll 0 the first line
        // starts 159 px above the top, which leaves the newest line at the bottom.
        chatMax = Math.Max(0, contentH - shownH);
        chatScroll = Math.Clamp(chatScroll, 0, chatMax);
        float ly = msgs.Y + 12 + (note != null ? 30 : 0) - chatMax + chatScroll;
        if (note != null)
        {
            var w0 = Gfx.Wrap(g, note, GM(12), lw);
            Gfx.Text(g, w0[0], GM(12), Theme.RedTx, lx, msgs.Y + 12, lw, lh);
        }
        foreach (var (l, wrapped, who) in prep)
        {
            if (l.Sys)
            {
                for (int i = 0; i < wrapped.Count; i++)
                    Gfx.Text(g, wrapped[i], GM(12), Theme.RedTx, lx, ly + i * lh, lw, lh);
                ly += wrapped.Count * lh + 7;
                continue;
            }
            string hm = l.At.ToString("HH:mm");
            float hw = Gfx.Width(g, hm, GM(11));
            Gfx.Text(g, hm, GM(11), Theme.Tx3, lx, ly + 1, hw + 4, lh);
            Gfx.Text(g, l.Who, GMB(13), l.Me ? Theme.Tx2 : Theme.GoldHi, lx + hw + 8, ly, who, lh);
            for (int i = 0; i < wrapped.Count; i++)
                Gfx.Text(g, wrapped[i], GM(13), Theme.Tx, lx + who, ly + i * lh, lw - who, lh);
            // The report area is clipped to the visible message box, so lines scrolled out of view
            // get none.
            var hl = RectangleF.Intersect(new RectangleF(lx, ly, lw, wrapped.Count * lh), msgs);
            if (!l.Me && l.Id != 0 && hl.Height > 0)
            {
                var id = l.Id;
                Add(hl, "cm_" + id, right: () => MsgMenu(id));
            }
            ly += wrapped.Count * lh + 7;
        }
        g.Restore(sv);

        var send = new RectangleF(x2 - 76, 758, 76, 36);
        // The send button is registered only when ready, so it can't be clicked or highlighted
        // otherwise.
        bool ready = ChatReady, hot = ready && Hov("chat_send");
        Gfx.Fill(g, send, 3, hot ? Color.FromArgb(18, 255, 255, 255) : Gfx.Blk(0.45f));
        Gfx.Border(g, send, 3, hot ? Theme.Edge2 : Theme.Edge);
        Gfx.Text(g, L.T("보내기"), GMB(13), ready ? Theme.Tx : Theme.Tx3,
                 send.X, send.Y, send.Width, send.Height, StringAlignment.Center);
        if (ready) Add(send, "chat_send", SendChat);
    }

    /// 글 신고 메뉴.
    void MsgMenu(ulong id)
    {
        var m = new ContextMenuStrip { ShowImageMargin = false };
        var r = new System.Windows.Forms.ToolStripMenuItem(L.T("이 글 신고"));
        // Reason codes 1 to 4 are sent with an empty detail. FriendDo shows any failure text, and
        // the confirmation appears only when the result text is empty.
        foreach (var (why, txt) in new (int, string)[] { (1, L.T("욕설, 괴롭힘")), (2, L.T("도배, 광고")),
            (3, L.T("사기")), (4, L.T("기타")) })
            r.DropDownItems.Add(txt, null, async (_, _) =>
            {
                if (await FriendDo(social.ReportAsync(id, why, "")) == "")
                    MessageBox.Show(this, L.T("신고를 받았습니다."), "VALVINIX",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        m.Items.Add(r);
        m.Show(Cursor.Position);
    }

    bool ChatWheel(PointF p, float d)
    {
        // Returns false so that the caller can handle wheel events outside the open message box.
        if (!chatOpen || !chatMsgsR.Contains(p)) return false;
        // A positive d moves toward the newest lines. The value stays within 0 and chatMax from
        // the last draw.
        chatScroll = Math.Clamp(chatScroll - d, 0, chatMax);
        return true;
    }

    void SelectChat(ulong peer)
    {
        // Selecting a tab also sets selFriend, clears that peer's unread count and snaps to the
        // newest line.
        chatSel = selFriend = peer;
        chatUnread.Remove(peer);
        chatScroll = 0;
        UpdateChatInput();
        Invalidate();
    }

    void SetChat(bool open)
    {
        chatOpen = open;
        chatIn.Visible = open;
        if (open)
        {
            chatIn.BringToFront();
            // Opening the panel counts the current tab as read.
            if (chatSel != 0) chatUnread.Remove(chatSel);
            UpdateChatInput();
        }
        // Closing drops focus from the hidden input box.
        if (!open) ActiveControl = null;
        Invalidate();
    }

    void OpenChat(ulong peer)
    {
        if (peer == 0) return;
        if (!chatTabs.Contains(peer)) chatTabs.Insert(0, peer);
        SelectChat(peer);
        SetChat(true);
        // Focus is given only when ready, because the input is disabled otherwise.
        if (ChatReady) chatIn.Focus();
    }

    /// 창에서 누를 수 있는 영역.
    sealed record Hit(RectangleF R, string Key, Action? Click, string Tip = "", Action? Right = null);

    sealed partial record Roster(List<Social.Friend> Friends, List<Social.Friend> Incoming,
                                 List<Social.Friend> Outgoing, List<Social.Friend> Blocked,
                                 List<Social.Invite> Invites);

    /// <summary>
    /// Maps social.Of(rel) entries to Friend objects built from their cards.
    /// </summary>
    List<Social.Friend> FriendsOf(int rel) => social.Of(rel).Select(p => Social.Friend.Of(p.Card)).ToList();
}
