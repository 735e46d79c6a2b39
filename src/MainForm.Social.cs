/*
 * Draws the right-hand friends panel and builds the menus and dialogs behind it. DrawSocial paints
 * the panel plate, a header with an online count, then either a status message with a login or
 * retry button or the scrollable friend list, and finally the chat bar with its unread badge.
 * DrawFriendList reads the shared roster, filters it by the search text and lays out sections top
 * to bottom, keeping friendScroll and friendMax consistent for later frames. Menus are built fresh
 * on each open, and every friend action is passed through FriendDo. The preferences and add-friend
 * dialogs are modal and disable their submit button while the request is pending.
 */
using System.Drawing.Drawing2D;

namespace AlmeRen;

/// <summary>The friend panel: the right column, its plates, sorted rows, the
/// add-friend flow, account actions, and right-click menus.</summary>
public sealed partial class MainForm
{
    /// <summary>A class's Korean name by its id, or "" when unknown.</summary>
    static string ClsKo(string c) => c switch
    {
        "warrior" => L.T("전사"), "paladin" => L.T("성기사"), "mage" => L.T("마법사"), "warlock" => L.T("흑마법사"),
        "archer" => L.T("궁수"), "rogue" => L.T("도적"), "priest" => L.T("사제"), _ => ""
    };

    /// <summary>A friend's display name in the social panel — the in-game
    /// character name when known, otherwise the account tag.</summary>
    static string FName(Social.Friend f) => f.Char != "" ? f.Char : f.Tag;

    // ---------- social panel (right) ----------

    void DrawSocial(Graphics g)
    {
        // === friends panel ===
        var pnl = new RectangleF(W - 370, 136, 330, 674);
        Gfx.Plate(g, pnl);
        Add(pnl, "social", null);
        Gfx.Text(g, L.T("친구"), GMB(14), Theme.Tx, pnl.X + 16, pnl.Y + 16, 150, 17, StringAlignment.Near);
        if (FriendsState == FState.Ok && roster is not null)
        {
            // The header count only appears once the roster is loaded; it shows the total number
            // of friends and how many of them have Online set.
            int on = roster.Friends.Count(f => f.Online);
            int all = roster.Friends.Count;
            Gfx.Text(g, string.Format(L.T("{0}명 중 {1}명 접속"), all, on), GM(11), Theme.Tx3,
                pnl.Right - 166, pnl.Y + 16, 150, 17, StringAlignment.Far);
        }
        Gfx.HLine(g, pnl.X, pnl.Right, pnl.Y + 45, Theme.Rule);
        // The search box is visible only in the Ok state, so a query typed earlier cannot filter
        // anything while the list is hidden.
        search.Visible = FriendsState == FState.Ok;
        // The list viewport always ends at 756, the top of the chat bar. With pnl.Y = 136 it
        // starts at 231 and is 525 tall in the Ok state. The other states start 40 higher, at 191,
        // and are 565 tall.
        friendR = new RectangleF(pnl.X + 14, pnl.Y + 95, 302, 756 - (pnl.Y + 95));
        if (FriendsState != FState.Ok)
        {
            friendR = new RectangleF(pnl.X + 14, pnl.Y + 55, 302, 756 - (pnl.Y + 55));
            // Loading and any state other than Out fall through to the generic failure text. Only
            // Out and Error get a button below; Loading shows the message alone.
            string msg = FriendsState switch
            {
                FState.Out => L.T("로그인하면 친구 목록이 보입니다."),
                FState.Loading => L.T("친구 목록을 불러오고 있습니다."),
                _ => L.T("친구 목록을 불러올 수 없습니다. 잠시 뒤 다시 시도해 주세요.")
            };
            var msgLines = Gfx.Wrap(g, msg, GM(12.5f), 260);
            const float stepY = 20;
            // The first wrapped line is placed 40 above the viewport's vertical centre, so a short
            // message sits slightly above the middle. The button goes 14 below the last line.
            float top = friendR.Y + friendR.Height / 2 - 40;
            for (int n = 0; n < msgLines.Count; n++)
                Gfx.Text(g, msgLines[n], GM(12.5f), Theme.Tx2, friendR.X, top + n * stepY, friendR.Width, 20, StringAlignment.Center);
            float btnY = top + msgLines.Count * stepY + 14;
            if (FriendsState == FState.Out)
                BtnCenter(g, friendR.X + friendR.Width / 2, btnY, L.T("로그인"), "f_login", () => ShowLogin(null, ""));
            else if (FriendsState == FState.Error)
                BtnCenter(g, friendR.X + friendR.Width / 2, btnY, L.T("다시 불러오기"), "f_retry", () => _ = RefreshFriendsAsync());
        }
        else
        {
            DrawFriendList(g);
        }

        // === chat bar (opens the floating chat window) ===
        var inp = new RectangleF(pnl.X + 14, 756, 302, 40);
        bool cHov = Hov("chatbar");
        Gfx.Fill(g, inp, 3, Gfx.Blk(0.45f));
        Gfx.Border(g, inp, 3, cHov ? Theme.Edge2 : Theme.Edge);
        float cx = inp.X + 14;
        cx += Gfx.Key(g, "Enter", cx, inp.Y + 20, GMB(11)) + 10;
        Gfx.Text(g, L.T("대화와 그룹"), GM(12.5f), Theme.Tx2, cx, inp.Y, 200, inp.Height, StringAlignment.Near);

        // unread chat badge
        int chatUnread = ChatUnreadTotal;
        // The badge only appears with at least one unread message. Counts above 99 are shown as
        // "99+". The badge is its text width plus 12, at least 20 wide, and right-aligned 14 in
        // from the bar's edge.
        if (chatUnread > 0)
        {
            var bdg = Gfx.Width(g, chatUnread > 99 ? "99+" : chatUnread.ToString(), GMB(11)) + 12;
            var br = new RectangleF(inp.Right - 14 - Math.Max(20, bdg), inp.Y + 10, Math.Max(20, bdg), 20);
            Gfx.Fill(g, br, 2, Theme.Red);
            Gfx.Text(g, chatUnread > 99 ? "99+" : chatUnread.ToString(), GMB(11), Theme.Tx, br.X, br.Y, br.Width, br.Height, StringAlignment.Center);
        }
        Add(inp, "chatbar", () => SetChat(!chatOpen));
    }

    /// <summary>A centered wide text button for the social panel's empty/error states.</summary>
    void BtnCenter(Graphics g, float cx, float y, string text, string key, Action click)
    {
        // The button is as wide as its label plus 16 on each side, so the label stays centred on
        // cx.
        float w = Gfx.Width(g, text, GM(13)) + 32;
        Btn(g, cx - w / 2, y, text, 34, 13, key, click);
    }

    /// <summary>The friend list: group sections, rows, and the add-friend row,
    /// all scrolled within <see cref="friendR"/>.</summary>
    void DrawFriendList(Graphics g)
    {
        var r = roster!;
        // Matching is a trimmed, case-insensitive substring test on FName, and an empty query
        // matches everyone. Party invites are never filtered; requests, friends, sent requests and
        // blocked players all are.
        string q = search.Text.Trim();
        bool match(Social.Friend f) => q == "" || FName(f).Contains(q, StringComparison.OrdinalIgnoreCase);

        var reqs = r.Incoming.Where(match).ToList();
        // by status, then alphabetical
        var friends = r.Friends.Where(match).OrderByDescending(f => f.St).ThenBy(FName, StringComparer.OrdinalIgnoreCase).ToList();
        var sent = r.Outgoing.Where(match).ToList();

        // Everything below scrolls within the clipped viewport.
        var inv = r.Invites;
        var state = g.Save();
        // The clip keeps rows from drawing outside the viewport. It is undone by g.Restore at the
        // end, so the chat bar drawn after this call is not clipped.
        g.SetClip(friendR, CombineMode.Intersect);
        // Rows are laid out in content coordinates shifted up by friendScroll. Each Section and
        // Row call advances y by its own height.
        float y = friendR.Y - friendScroll;
        int idx = 0;

        // party invites come first so they never sit behind the whole friend list.
        if (inv.Count > 0)
        {
            Section(g, ref y, ref idx, L.T("파티 초대"), inv.Count);
            foreach (var i in inv)
            {
                string where = InviteWhere(i);
                // The invite's location is added only when InviteWhere returns text. The first
                // action accepts the invite and the second declines it.
                Row(g, ref y, Social.Friend.Of(i.From), L.T("파티에 초대했습니다") + (where != "" ? ", " + where : ""), Theme.GoldHi, Theme.Gold, false,
                    () => Accept(i), () => Decline(i));
            }
        }

        if (reqs.Count > 0)
        {
            Section(g, ref y, ref idx, L.T("받은 친구 요청"), reqs.Count);
            foreach (var f in reqs)
                Row(g, ref y, f, L.T("친구가 되고 싶어 합니다"), Theme.GoldHi, Color.Empty, false,
                    () => _ = FriendDo(social.AcceptAsync(f.Uid), false),
                    () => _ = RemoveConfirmAsync(L.T("{0} 님의 친구 요청을 거절할까요?"), f));
        }

        Section(g, ref y, ref idx, L.T("친구"), friends.Count);
        // The Friends section is always drawn, even when empty. The placeholder text tells "no
        // friends yet" (empty query) apart from "no match for the search", and takes 28 units.
        if (friends.Count == 0)
        {
            Gfx.Text(g, q == "" ? L.T("아직 친구가 없습니다.") : L.T("찾는 친구가 없습니다."), GM(12), Theme.Tx3, friendR.X + 2, y, 280, 20, StringAlignment.Near);
            y += 28;
        }
        foreach (var f in friends)
        {
            // "141레벨 사제": level and class in one run.
            string info = f.Lvl > 0 ? string.Format(L.T("{0}레벨 {1}"), f.Lvl, ClsKo(f.Cls)).Trim() : ClsKo(f.Cls);
            string area = WhereText(f.Where);
            // St 2, 1 and 3 each get their own status line and accent colour and pass f.Away. Any
            // other St is drawn as an offline row using the level/class text, or the "not
            // connected" text when that is empty.
            if (f.St == SProto.CardSt.Game)
                Row(g, ref y, f, (f.Server != "" ? string.Format(L.T("{0} 서버에서 게임 중"), ServerNames.Label(f.Server, L.T)) : L.T("게임 접속 중"))
                    + (area != "" ? ", " + area : ""),
                    Theme.Tx3, Theme.Ok, false, () => _ = Whisper(f), () => FriendMenu(f), f.Away);
            else if (f.St == SProto.CardSt.Launcher)
                Row(g, ref y, f, L.T("런처 접속 중"), Theme.Tx3, Theme.Gold, false,
                    () => _ = Whisper(f), () => FriendMenu(f), f.Away);
            else if (f.St == SProto.CardSt.Web)
                Row(g, ref y, f, L.T("웹 접속 중"), Theme.Tx3, Theme.Gold, false,
                    () => _ = Whisper(f), () => FriendMenu(f), f.Away);
            else
                Row(g, ref y, f, info != "" ? info : L.T("접속하지 않음"), Theme.Tx3, Color.Empty, true,
                    () => _ = Whisper(f), () => FriendMenu(f));
        }

        if (sent.Count > 0)
        {
            Section(g, ref y, ref idx, L.T("보낸 친구 요청"), sent.Count);
            foreach (var f in sent)
                Row(g, ref y, f, L.T("수락을 기다리고 있습니다"), Theme.Tx3, Color.Empty, true,
                    null, () => OutgoingMenu(f));
        }

        var blocked = r.Blocked.Where(match).ToList();
        if (blocked.Count > 0)
        {
            Section(g, ref y, ref idx, L.T("차단"), blocked.Count);
            foreach (var f in blocked)
                Row(g, ref y, f, L.T("차단했습니다"), Theme.Tx3, Color.Empty, true,
                    () => _ = UnblockAsync(f), () => BlockedMenu(f));
        }

        y += 2;
        var addR = new RectangleF(friendR.X, y, friendR.Width, 46);
        bool addH = Hov("f_add");
        // The add-friend row is a dashed outline whose colour brightens while the f_add key is
        // hovered.
        Gfx.Border(g, addR, 3, addH ? Color.FromArgb(153, 201, 163, 107) : Color.FromArgb(0x24, 255, 255, 255), 1, DashStyle.Dash);
        string addText = L.T("친구 추가");
        // The icon and label are centred as one group: 20 units of icon space plus the text width,
        // split evenly across the row.
        float tw = Gfx.Width(g, addText, GM(12.5f)), ax = addR.X + (addR.Width - tw - 20) / 2;
        Gfx.Icon(g, Gfx.Ico.Plus, ax + 7, addR.Y + 23, 14, Theme.Tx2, 1.8f);
        Gfx.Text(g, addText, GM(12.5f), Theme.Tx2, ax + 20, addR.Y, tw + 4, addR.Height, StringAlignment.Near);
        // Only the part of the row inside the viewport is passed to Add. A row scrolled out of
        // view contributes no clickable area outside the clip, and a row fully out of view is not
        // registered at all.
        var vis = RectangleF.Intersect(addR, friendR);
        if (vis.Height > 0) Add(vis, "f_add", AddFriend);
        y += 54;

        g.Restore(state);
        // friendMax is how far the content's unscrolled end extends past the viewport bottom. If
        // content would end at friendR.Y + 700 in a 525-tall viewport, friendMax is 175. Clamping
        // friendScroll afterwards keeps a shrinking list from staying scrolled past its end.
        friendMax = Math.Max(0, y + friendScroll - friendR.Y - friendR.Height);
        friendScroll = Math.Min(friendScroll, friendMax);
    }

    /// <summary>A friend row's context menu, positioned under its avatar.</summary>
    ContextMenuStrip Menu()
    {
        // A new strip is created on every call, so items from earlier menus never carry over.
        return new ContextMenuStrip
        {
            ShowImageMargin = false,
            // ToolStrip sizes itself from its font without DPI scaling, so the
            // app font is scaled here.
            Font = Fonts.Medium(13 * Math.Max(1, S))
        };
    }

    void ShowMenu(ContextMenuStrip m, RectangleF at) =>
        m.Show(this, Point.Round(new PointF(O.X + at.X * S, O.Y + at.Bottom * S + 2)));

    void TopMenu(RectangleF at)
    {
        var m = Menu();
        m.Items.Add(L.T("업데이트 확인"), null, (_, _) => CheckAsync(false));
        m.Items.Add(L.T("홈페이지 열기"), null, (_, _) => Open(api.Page("/")));
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(L.T("런처 끄기"), null, (_, _) => ExitApp(false));
        ShowMenu(m, at);
    }

    void GameMenu(RectangleF at)
    {
        var m = Menu();
        m.Items.Add(L.T("게임 폴더 열기"), null, (_, _) =>
        {
            // If the path has no directory or the folder does not exist, Directory.Exists returns
            // false and nothing opens.
            string? folder = Path.GetDirectoryName(upd.GameExe(man!));
            if (Directory.Exists(folder)) Open(folder);
        });
        m.Items.Add(new ToolStripSeparator());
        // The version is shown with three components, such as 1.4.2. A suffix is added only on the
        // "stash" branch. The item is disabled, so it shows the version but does nothing when
        // clicked.
        string ver = string.Format(L.T("런처 {0}"), Config.LauncherVersion.ToString(3))
            + (cfg.Branch == "stash" ? L.T(", 시험판") : "");
        m.Items.Add(new ToolStripMenuItem(ver) { Enabled = false });
        ShowMenu(m, at);
    }

    void AcctMenu(RectangleF at)
    {
        var m = Menu();
        // The copy item appears only when the social profile has a tag.
        string myTag = social.Me?.Tag ?? "";
        if (myTag.Length > 0)
            m.Items.Add(string.Format(L.T("내 소셜 아이디 {0} 복사"), myTag), null, (_, _) =>
            {
                // Clipboard.SetText throws ExternalException when the clipboard is held by another
                // process; here the copy is silently skipped instead.
                try { Clipboard.SetText(myTag); } catch (System.Runtime.InteropServices.ExternalException) { }
            });
        m.Items.Add(L.T("친구 설정"), null, async (_, _) => await FriendPrefsAsync());
        m.Items.Add(L.T("스팀 연결"), null, async (_, _) => await ShowSteamAsync());
        m.Items.Add(L.T("로그아웃"), null, async (_, _) => await AskLogoutAsync());
        ShowMenu(m, at);
    }

    async Task FriendPrefsAsync()
    {
        var (res, p) = await social.PrefsAsync();
        // Without preferences the dialog is not shown. The failure code is wrapped in a completed
        // task so it is reported through FriendDo, the same path as every other social result.
        if (p is null)
        {
            await FriendDo(Task.FromResult(res), false);
            return;
        }
        using var dlg = new Form
        {
            Text = L.T("친구 설정"), ClientSize = new Size(420, 226), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
            BackColor = Color.FromArgb(26, 23, 20), ForeColor = Theme.Tx, ShowInTaskbar = false
        };
        var email = CheckRow(L.T("이메일로 나를 찾을 수 있게 하기"), p.Email, 24);
        // The checkbox is ticked when Requests is 0 and saved back as 0 when ticked and 1 when
        // not, so the stored value and the ticked state are inverted.
        var reqs = CheckRow(L.T("친구 요청 받기"), p.Requests == 0, 56);
        var hide = CheckRow(L.T("오프라인으로 보이기"), p.Hidden, 88);
        var msg = new Label { ForeColor = Theme.RedTx, Font = Fonts.Medium(12), AutoSize = false, Bounds = new Rectangle(28, 124, 364, 20) };
        var ok = new GfxButton { Action = true, Text = L.T("저장"), Font = Fonts.Bold(14), BackColor = dlg.BackColor, Bounds = new Rectangle(28, 158, 178, 42) };
        var no = new GfxButton { Text = L.T("닫기"), Font = Fonts.Medium(13), BackColor = dlg.BackColor, Bounds = new Rectangle(214, 158, 178, 42) };
        no.Click += (_, _) => dlg.Close();
        ok.Click += async (_, _) =>
        {
            // Disabling Save during the await prevents a second submit while the first is pending.
            // An empty string from FriendDo closes the dialog; any other text is shown in red
            // above the buttons.
            ok.Enabled = false;
            // The with expression copies p and replaces only these three fields, leaving any other
            // preferences as loaded.
            string e = await FriendDo(social.PrefsSetAsync(p with { Email = email.Checked, Requests = reqs.Checked ? 0 : 1, Hidden = hide.Checked }), true);
            ok.Enabled = true;
            if (e == "") dlg.Close();
            else msg.Text = e;
        };
        dlg.Controls.AddRange(new Control[] { email, reqs, hide, msg, ok, no });
        dlg.ShowDialog(this);
    }

    async Task AskLogoutAsync()
    {
        // Button2, No, is the default, so pressing Enter on the prompt does not log out.
        if (MessageBox.Show(this, L.T("로그아웃할까요?"), "VALVINIX", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The session is cleared before OnLoginChanged so the UI refreshes against the logged-out
        // state.
        await auth.LogoutAsync();
        OnLoginChanged();
    }

    async Task ShowSteamAsync()
    {
        bool relogin;
        using (var dlg = new SteamDialog(auth, Open, (owner, why) => ShowLogin(owner, why)))
        {
            dlg.ShowDialog(this);
            // NeedLogin is read inside the using block, before the dialog is disposed.
            relogin = dlg.NeedLogin;
        }
        if (!relogin) return;
        await auth.LogoutAsync();
        OnLoginChanged();
        SetNote(L.T("로그인이 끝났습니다. 다시 로그인해 주세요."), true);
    }

    /// <summary>The friend-request bell: pending requests with accept/decline.</summary>
    void BellMenu(RectangleF at)
    {
        var m = Menu();
        var reqs = roster?.Incoming ?? new List<Social.Friend>();
        // With no requests, a single disabled line is shown. Its text depends on whether auth.Me
        // is set.
        if (reqs.Count == 0) m.Items.Add(new ToolStripMenuItem(auth.Me == null ? L.T("로그인하면 알림이 보입니다.") : L.T("새 알림이 없습니다.")) { Enabled = false });
        foreach (var f in reqs)
        {
            var item = new ToolStripMenuItem(string.Format(L.T("{0} 님의 친구 요청"), FName(f)));
            item.DropDownItems.Add(L.T("수락"), null, (_, _) => _ = FriendDo(social.AcceptAsync(f.Uid), false));
            // Declining from the bell removes the request immediately, without the confirmation
            // used by the list row.
            item.DropDownItems.Add(L.T("거절"), null, (_, _) => _ = FriendDo(social.RemoveAsync(f.Uid), false));
            m.Items.Add(item);
        }
        ShowMenu(m, at);
    }

    /// <summary>Right-click on a friend-request row.</summary>
    void RequestMenu(Social.Friend f)
    {
        var m = Menu();
        m.Items.Add(L.T("친구 요청 수락"), null, (_, _) => _ = FriendDo(social.AcceptAsync(f.Uid), false));
        m.Items.Add(L.T("거절"), null, (_, _) => _ = FriendDo(social.RemoveAsync(f.Uid), false));
        // Row menus open at the screen cursor position rather than being anchored to a rectangle
        // through ShowMenu.
        m.Show(Cursor.Position);
    }

    /// <summary>Right-click on a sent request, which is still yours to withdraw.</summary>
    void OutgoingMenu(Social.Friend f)
    {
        var m = Menu();
        // Withdrawing needs no confirmation.
        m.Items.Add(L.T("요청 취소"), null, (_, _) => _ = FriendDo(social.RemoveAsync(f.Uid), false));
        m.Show(Cursor.Position);
    }

    /// <summary>Right-click on a blocked row: unblock.</summary>
    void BlockedMenu(Social.Friend f)
    {
        var m = Menu();
        m.Items.Add(L.T("차단 풀기"), null, (_, _) => _ = FriendDo(social.RemoveAsync(f.Uid), false));
        m.Show(Cursor.Position);
    }

    /// <summary>Right-click on a friend row: whisper, delete, block.</summary>
    void FriendMenu(Social.Friend f)
    {
        var m = Menu();
        // The account tag is shown as a disabled header, so even when a character name is
        // displayed the exact tag is visible.
        m.Items.Add(new ToolStripMenuItem(f.Tag) { Enabled = false });
        m.Items.Add(L.T("귓속말"), null, (_, _) => OpenChat(f.Uid));
        m.Items.Add(L.T("친구 끊기"), null, (_, _) =>
        {
            // Removing and blocking both ask first with No as the default. Declining the prompt
            // sends nothing.
            if (MessageBox.Show(this, string.Format(L.T("{0} 님을 친구에서 뺄까요?"), FName(f)), "VALVINIX",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                _ = FriendDo(social.RemoveAsync(f.Uid), false);
        });
        m.Items.Add(L.T("차단"), null, (_, _) =>
        {
            if (MessageBox.Show(this, string.Format(L.T("{0} 님을 차단할까요? 친구에서도 빠집니다."), FName(f)), "VALVINIX",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                _ = FriendDo(social.BlockAsync(f.Uid, ""), false);
        });
        m.Show(Cursor.Position);
    }

    /// <summary>Add-friend dialog: sends a request to a social id, character
    /// name, or email.</summary>
    void AddFriend()
    {
        using var dlg = new Form
        {
            Text = L.T("친구 추가"), ClientSize = new Size(420, 190), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
            BackColor = Color.FromArgb(26, 23, 20), ForeColor = Theme.Tx, ShowInTaskbar = false
        };
        var hint = new Label { Text = L.T("상대의 소셜 아이디, 캐릭터 이름, 이메일을 넣어 주세요."), ForeColor = Theme.Tx2,
            Font = Fonts.Medium(12.5f), AutoSize = false, Bounds = new Rectangle(28, 24, 364, 22) };
        var box = new RoundInput { Font = Fonts.Medium(14), Placeholder = L.T("예시 이름#1234"),
            Bounds = new Rectangle(28, 56, 364, 36) };
        box.SetColors(Color.FromArgb(14, 13, 11), dlg.BackColor);
        var msg = new Label { ForeColor = Theme.RedTx, Font = Fonts.Medium(12), AutoSize = false, Bounds = new Rectangle(28, 98, 364, 20) };
        var ok = new GfxButton { Action = true, Text = L.T("요청 보내기"), Font = Fonts.Bold(14), BackColor = dlg.BackColor,
            Bounds = new Rectangle(28, 126, 178, 42) };
        var no = new GfxButton { Text = L.T("닫기"), Font = Fonts.Medium(13), BackColor = dlg.BackColor,
            Bounds = new Rectangle(214, 126, 178, 42) };
        no.Click += (_, _) => dlg.Close();

        ok.Click += async (_, _) =>
        {
            ok.Enabled = false;
            // The button stays disabled until the server answers, which stops duplicate requests
            // when Enter is pressed repeatedly.
            var (res, f) = await social.RequestAsync(box.Text);
            ok.Enabled = true;
            // Success needs both a returned friend and Ok. Success closes the dialog, shows a
            // toast with that friend's name and reloads the roster. Any other outcome keeps the
            // dialog open and shows the result's text.
            if (f != null && res.Ok) { dlg.Close(); toast.Show(string.Format(L.T("{0} 님에게 친구 요청을 보냈습니다."), FName(f)), Theme.Ok); _ = RefreshFriendsAsync(); }
            else msg.Text = SocialText.Result(res);
        };
        // Enter in the box acts like the send button. Handled stops the key from being processed
        // further by the input.
        box.InputKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { ok.PerformClick(); e.Handled = true; } };
        dlg.Controls.AddRange(new Control[] { hint, box, msg, ok, no });
        // Focus is set once the dialog is shown, because the box cannot take focus before its
        // window is visible.
        dlg.Shown += (_, _) => box.Focus();
        dlg.ShowDialog(this);
    }

    /// <summary>Whether the text has the shape of an email address.</summary>
    internal static bool LooksEmail(string q)
    {
        int at = q.IndexOf('@');
        return at > 0 && q.IndexOf('.', at) > at + 1 && !q.EndsWith('.');
    }

    /// <summary>A friend's in-game location: the town, a dungeon floor, or "".</summary>
    static string WhereText(string where)
    {
        var (town, floor) = Social.WhereOf(where);
        // Being in town takes precedence over the floor number. A floor of 0 or less with no town
        // gives "", which callers treat as "no location".
        if (town) return L.T("마을");
        return floor > 0 ? string.Format(L.T("던전 {0}층"), floor) : "";
    }
}
