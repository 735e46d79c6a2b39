/*
 * Connects the main form to the social service: it builds the connection, the friend and chat
 * model and presence reporting, and turns their events into UI updates. Each Changed event
 * rebuilds the roster snapshot and repaints. Whispers and invites update unread counts and show
 * tray balloons when the window is hidden. SocialLogin and RefreshFriendsAsync start or stop the
 * connection, and FriendsState reads auth, roster and connection state to pick what the friends
 * panel shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlmeRen;

// ---- 친구·채팅 ----

public sealed partial class MainForm
{
    private void InitSocial()
    {
        // The address is read through a lambda, so each use sees the current dir, or "" while dir
        // is null.
        net = new SocialNet(() => dir?.Social ?? "", auth.SocialTokenAsync) { Log = Log.W };
        social = new Social(net);
        // Every change rebuilds the whole roster instead of patching it, then refreshes the chat
        // line and repaints.
        social.Changed += () => { roster = MakeRoster(); UpdateChatInput(); Invalidate(); };
        social.Whisper += OnWhisper;
        social.Invited += OnInvited;

        presence = new Presence(net) { Log = Log.W };
        // Each tick reports how long the user has been idle, so presence can mark them as away.
        presenceTick.Tick += (_, _) => presence.Tick(IdleTime());
        presenceTick.Start();

        // 채팅줄: Enter는 보내고 Esc는 접는다
        chatIn.InputKeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = e.SuppressKeyPress = true;
                SendChat();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.Handled = e.SuppressKeyPress = true;
                SetChat(false);
            }
        };
    }

    /// <summary>마지막 입력 뒤 지난 시간</summary>
    private static TimeSpan IdleTime()
    {
        var li = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
        // If the call fails, idle time is zero, so the user counts as active.
        if (!GetLastInputInfo(ref li)) return TimeSpan.Zero;
        // Unchecked uint subtraction survives TickCount wrapping: after a wrap, (uint)100 -
        // 4294967000 gives 396 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - li.Time));
    }

    /// <summary>
    /// Until Social has loaded, the previous roster is kept, which may be null.
    /// </summary>
    private Roster MakeRoster() =>
        social.Loaded ? new Roster(FriendsOf(SProto.SocialRel.Friend), FriendsOf(SProto.SocialRel.Recv), FriendsOf(SProto.SocialRel.Sent),
                                   FriendsOf(SProto.SocialRel.Blocked), social.Invites()) : roster;

    private static string InviteName(Social.Invite i) => i.From.Char != "" ? i.From.Char : i.From.Tag;

    private void OnInvited(Social.Invite i)
    {
        if (!Visible)
            tray.ShowBalloonTip(5000, "VALVINIX", string.Format(L.T("{0} 님이 파티에 초대했습니다."), InviteName(i)), ToolTipIcon.Info);
        Invalidate();
    }

    private static string InviteWhere(Social.Invite i)
    {
        var parts = new List<string>();
        if (i.From.Server != "") parts.Add(string.Format(L.T("{0} 서버"), ServerNames.Label(i.From.Server, L.T)));
        var where = WhereText(i.From.Where);
        if (where is { Length: > 0 }) parts.Add(where);
        return string.Join(", ", parts);
    }

    /// <summary>받은 초대 한 건의 메뉴: 수락(실행할 수 있을 때만), 거절(항상)</summary>
    private void InviteMenu(Social.Invite i)
    {
        var menu = Menu();
        // 제목 한 줄은 누르지 않는 글이다
        menu.Items.Add(new ToolStripMenuItem(string.Format(L.T("{0} 님이 파티에 초대했습니다"), InviteName(i))) { Enabled = false });
        var args = Social.InviteArgs(i);
        // Accept works only with valid launch args, no game running and the form in the Play
        // phase.
        var accept = new ToolStripMenuItem(L.T("수락")) { Enabled = args != null && !GameRunning && CurPhase == Phase.Play };
        // The discarded task lets the click return at once while PlayAsync runs.
        accept.Click += (_, _) => { if (args != null) _ = PlayAsync(args, i.From.Server); };
        menu.Items.Add(accept);
        if (GameRunning)
            menu.Items.Add(new ToolStripMenuItem(L.T("게임에서 캐릭터를 고르면 초대를 다시 받을 수 있습니다.")) { Enabled = false });
        menu.Items.Add(L.T("거절"), null, (_, _) => FriendDo(social.DeclineInviteAsync(i.From.Uid)));
        menu.Show(Cursor.Position);
    }

    private FState FriendsState
    {
        get
        {
            if (auth.Me == null) return FState.Out;
            if (roster == null || net.Now == SocialNet.State.Stopped)
                return net.Now != SocialNet.State.Stopped && !social.Failed ? FState.Loading : FState.Error;
            return FState.Ok;
        }
    }

    private void SocialLogin(bool on)
    {
        if (!on)
        {
            net.Stop();
            roster = null;
            chatSys.Clear();
            chatUnread.Clear();
            UpdateChatInput();
            return;
        }
        // Stopping before starting resets a stopped link; a link already connecting or ready is
        // left alone.
        if (net.Now is SocialNet.State.Off or SocialNet.State.Stopped)
        {
            net.Stop();
            net.Start();
        }
    }

    private Task RefreshFriendsAsync()
    {
        // 연결이 꺼졌거나 멈췄으면 목록을 비우고 다시 잇는다
        if (auth.Me != null && net.Now is SocialNet.State.Off or SocialNet.State.Stopped)
        {
            // Clearing the roster makes FriendsState show Loading until the new connection
            // rebuilds it.
            roster = null;
            net.Stop();
            net.Start();
        }
        Invalidate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The top 42 bits of the id are Unix milliseconds; for example, an id of 1000 &lt;&lt; 22 is
    /// one second after the epoch.
    /// </summary>
    private static DateTime MsgTime(ulong id) => DateTimeOffset.FromUnixTimeMilliseconds((long)(id >> 22)).LocalDateTime;

    private void OnWhisper(SProto.ChatMsg m)
    {
        // A new peer's tab goes first, while existing tabs keep their place.
        if (!chatTabs.Contains(m.Peer)) chatTabs.Insert(0, m.Peer);
        // 보고 있는 탭이 그 사람이면 안 읽은 수를 올리지 않는다
        if (!(Visible && chatOpen && chatSel == m.Peer))
            chatUnread[m.Peer] = chatUnread.GetValueOrDefault(m.Peer) + 1;
        var name = m.Char != "" ? m.Char : m.Tag;
        if (!Visible && !GameRunning)
            tray.ShowBalloonTip(5000, string.Format(L.T("{0} 님의 귓속말"), name), m.Text, ToolTipIcon.Info);
        // Resetting the scroll shows the new message when that chat is the selected one.
        if (chatSel == m.Peer) chatScroll = 0;
        Invalidate();
    }

}
