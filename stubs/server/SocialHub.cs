/*
 * Stand-in for the social server (wss://<name>.chat-relay.example:18443/social) that SocialNet,
 * Social and Presence talk to: sessions (hello, resume, deny, ping, ack, reauth, mode), friends
 * (search, request, accept, remove, block, prefs), whispers with their history, reports and party
 * invitations, between the accounts signed in, all in memory. Frames go through src/SCodec.cs.
 * Test knobs over HTTP, since only a game sends invitations and only a network drops links:
 *   POST /stub/invite?to=<acct>&from=<acct>[&server=ember1&kind=1|2&key=&ttl=300]
 *   POST /stub/social/drop?to=<acct>[&next=1]   (now, or right after answering its next request)
 *   POST /stub/social/deny?to=<acct>&code=2[&count=1&wait=0&text=]   (this link and count-1 hellos)
 * <acct> is an account id, email, social id or character name.
 */
using System.Net.WebSockets;
using System.Threading.Channels;
using AlmeRen;
using static AlmeRen.SProto;

public static class SocialHub
{
    /// <summary>Social access token → account id, or null. Set by Program.</summary>
    public static Func<string, string?> UserOfToken = _ => null;

    const int PingSec = 15, ResumeSec = 30, Keep = 300;
    static readonly object gate = new();   // everything below
    static readonly Dictionary<string, Sess> sessions = new();
    static readonly Dictionary<ulong, Who> people = new();
    static readonly Dictionary<(ulong, ulong), List<ChatMsg>> talks = new();   // Peer = to whom
    static ulong lastMsg;

    /// <summary>One socket; a writer task empties Q into it, in order.</summary>
    sealed class Link
    {
        public required WebSocket Ws;
        public readonly Channel<byte[]> Q = Channel.CreateUnbounded<byte[]>();
        public readonly CancellationTokenSource Cts = new();
        public Sess? S; public bool Closing, DropNext;
    }
    /// <summary>Out holds the counted frames not yet acked: Out[0] is number Base + 1.</summary>
    sealed class Sess
    {
        public required string Sid; public required Who Who; public int Kind; public string Server = "";
        public Link? L; public readonly List<byte[]> Out = new(); public uint Base, LastSeq;
        public bool Gone; public DateTime LostAt;
    }
    sealed class Who
    {
        public required Account A; public ulong Uid;
        public readonly Dictionary<ulong, (int Rel, long Since)> Rel = new();
        public readonly Dictionary<ulong, (string Key, long Until)> Invites = new();   // by inviter
        public bool Email = true, Hidden, Near; public int Requests, Mode = SocialMode.Shown;
        public Sess? S;
        public int DenyLeft, DenyCode, DenyWait; public string DenyText = "";
    }

    /// <summary>Needs app.UseWebSockets() before it (Program does that).</summary>
    public static void Map(WebApplication app)
    {
        app.Map("/social", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            await Serve(await ctx.WebSockets.AcceptWebSocketAsync());
        });
        app.MapPost("/stub/invite", (string to, string from, string? server, int? kind, string? key, int? ttl) =>
        {
            lock (gate)
            {
                if (Acc(to) is not { } t || Acc(from) is not { } f) return Results.NotFound();
                Invite(f, t, kind ?? SocialInvite.Got, key ?? Guid.NewGuid().ToString("N"), server ?? "ember1", ttl ?? 300);
                return Results.Ok(new { online = t.S != null });
            }
        });
        app.MapPost("/stub/social/drop", (string to, int? next) =>
        {
            lock (gate)
            {
                if (Acc(to)?.S?.L is not { } l) return Results.NotFound();
                if (next == 1) l.DropNext = true; else { Detach(l); l.Ws.Abort(); }
                return Results.Ok();
            }
        });
        app.MapPost("/stub/social/deny", (string to, int code, int? count, int? wait, string? text) =>
        {
            lock (gate)
            {
                if (Acc(to) is not { } w) return Results.NotFound();
                (w.DenyCode, w.DenyWait, w.DenyText, w.DenyLeft) = (code, wait ?? 0, text ?? "", count ?? 1);
                if (w.S?.L is { } l) { w.DenyLeft--; Refuse(l, code, w.DenyWait, w.DenyText); }
                return Results.Ok();
            }
        });
    }

    // ---- links ----

    static async Task Serve(WebSocket ws)
    {
        var l = new Link { Ws = ws };
        var writer = Task.Run(async () =>
        {
            try
            {
                await foreach (var f in l.Q.Reader.ReadAllAsync())
                    await ws.SendAsync(f, WebSocketMessageType.Binary, true, CancellationToken.None);
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException or OperationCanceledException) { }
            l.Cts.CancelAfter(2000);   // a link told to close stops reading soon after
        });
        try
        {
            var buf = new byte[16384];
            while (await Receive(ws, buf, l.Cts.Token) is { } msg)
                lock (gate)
                {
                    try { foreach (var raw in SCodec.Split(msg)) if (!l.Closing) OnFrame(l, raw); }
                    catch (SCodec.FormatError) { Refuse(l, Deny.BAD, 0, ""); }
                }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (gate) Detach(l);
            l.Q.Writer.TryComplete();
            await writer;
        }
    }

    /// <summary>One message, or null on close; a client silent for three pings counts as gone.</summary>
    static async Task<byte[]?> Receive(WebSocket ws, byte[] buf, CancellationToken link)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(link);
        idle.CancelAfter(TimeSpan.FromSeconds(PingSec * 3));
        var ct = idle.Token;
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) return ms.ToArray();
        }
    }

    static void OnFrame(Link l, byte[] raw)
    {
        var f = SCodec.DecodeC2S(raw);
        var a = f.Args; var s = l.S;
        switch (f.Line.Name)
        {
            case "conn.ping": l.Q.Writer.TryWrite(SCodec.EncodePush("conn.pong", new() { ["client_ms"] = a["client_ms"], ["wt"] = (uint)Environment.TickCount })); return;
            case "sess.ack": if (s != null) Ack(s, (uint)(long)a["recv"]!); return;
            case "sess.hello" or "sess.resume": Hello(l, f); return;
        }
        if (s == null) { Refuse(l, Deny.BAD, 0, ""); return; }
        if (f.Seq <= s.LastSeq) return;   // answered already; a resent answer covers it
        s.LastSeq = f.Seq;
        var (rsn, body) = f.Line.Grade == Grade.Game && s.Kind != SocialKind.Game ? (Reason.NOT_HERE, new()) : Handle(s, f);
        if (l.DropNext) { l.DropNext = false; Detach(l); l.Ws.Abort(); }   // the answer waits in Out for the resume
        Send(s, SCodec.EncodeReply(f.Line, f.Seq, new(rsn, 0, ""), rsn == 0 ? body : SCodec.NoArgs));
    }

    static void Hello(Link l, SCodec.Frame f)
    {
        var a = f.Args;
        if (l.S != null || (long)a["magic"]! != Magic) { Refuse(l, Deny.BAD, 0, ""); return; }
        if ((long)a["ver"]! < MinVersion || (long)a["min_ver"]! > SProto.Version) { Refuse(l, Deny.VERSION, 0, ""); return; }
        var id = UserOfToken((string)a["token"]!);
        if ((id == null ? null : Store.ById(id)) is not { } acc) { Refuse(l, Deny.TOKEN, 0, ""); return; }
        var me = Of(acc);
        if (me.DenyLeft > 0) { me.DenyLeft--; Refuse(l, me.DenyCode, me.DenyWait, me.DenyText); return; }
        if (acc.Banned) { Refuse(l, Deny.BAN, 0, ""); return; }
        if (f.Line.Name == "sess.resume")
        {
            uint recv = (uint)(long)a["recv"]!;
            if (!sessions.TryGetValue((string)a["sid"]!, out var rs) || rs.Who != me || recv < rs.Base || recv > rs.Base + rs.Out.Count)
            { Refuse(l, Deny.NOSESSION, 0, ""); return; }
            if (rs.L is { } old) { Detach(old); old.Ws.Abort(); }
            Ack(rs, recv); rs.L = l; l.S = rs;
            l.Q.Writer.TryWrite(SCodec.EncodePush("sess.resumed", new() { ["last_seq"] = rs.LastSeq, ["resend"] = rs.Out.Count }));
            foreach (var b in rs.Out) l.Q.Writer.TryWrite(b);
            return;
        }
        if (me.S is { } was) { if (was.L != null) Refuse(was.L, Deny.DUP, 0, ""); else End(was); }
        var s = new Sess { Sid = Guid.NewGuid().ToString(), Who = me, Kind = (int)(long)a["client"]!, Server = (string)a["server"]!, L = l };
        sessions[s.Sid] = s; me.S = s; l.S = s; me.Mode = SocialMode.Shown;   // a new session starts shown, as Presence assumes
        l.Q.Writer.TryWrite(SCodec.EncodePush("sess.welcome", new() { ["ver"] = SProto.Version, ["sid"] = s.Sid, ["me"] = CardOf(me, me),
            ["now"] = Now(), ["ping_sec"] = PingSec, ["resume_sec"] = ResumeSec }));
        Show(me);
    }

    /// <summary>conn.deny, then the link closes and its session ends.</summary>
    static void Refuse(Link l, int code, int wait, string text)
    {
        l.Q.Writer.TryWrite(SCodec.EncodePush("conn.deny", new() { ["code"] = code, ["wait_sec"] = wait, ["text"] = text }));
        l.Q.Writer.TryComplete(); l.Closing = true;
        if (l.S is { } s) End(s);
    }

    /// <summary>The link is gone but its session waits ResumeSec for a resume.</summary>
    static void Detach(Link l)
    {
        if (l.S is not { } s || s.L != l) return;
        s.L = null; var at = s.LostAt = DateTime.UtcNow;
        _ = Task.Delay(TimeSpan.FromSeconds(ResumeSec)).ContinueWith(_ => { lock (gate) if (s.L == null && s.LostAt == at) End(s); });
    }

    static void End(Sess s)
    {
        if (s.Gone) return;
        s.Gone = true; sessions.Remove(s.Sid);
        if (s.L != null) { s.L.S = null; s.L = null; }
        if (s.Who.S == s) { s.Who.S = null; Show(s.Who); }
    }

    static void Ack(Sess s, uint recv)
    {
        int n = (int)Math.Min(recv > s.Base ? recv - s.Base : 0, (uint)s.Out.Count);
        s.Out.RemoveRange(0, n); s.Base += (uint)n;
    }

    /// <summary>Counted frames are kept for a resume; every frame goes out while a link is up.</summary>
    static void Send(Sess s, byte[] f)
    {
        if (SCodec.Counted(f[0] | f[1] << 8)) s.Out.Add(f);
        s.L?.Q.Writer.TryWrite(f);
    }

    static void Push(Who w, string line, Dictionary<string, object?> args) { if (w.S != null) Send(w.S, SCodec.EncodePush(line, args)); }

    // ---- requests ----

    static (int, Dictionary<string, object?>) Handle(Sess s, SCodec.Frame f)
    {
        var me = s.Who; var a = f.Args; var ok = new Dictionary<string, object?>();
        (int, Dictionary<string, object?>) R(int rsn) => (rsn, ok);
        switch (f.Line.Name)
        {
            case "sess.reauth": return R(UserOfToken((string)a["token"]!) == me.A.Id ? Reason.OK : Reason.SOCIAL_TOKEN);
            case "sess.mode":
                if ((long)a["mode"]! is < SocialMode.Shown or > SocialMode.Hidden) return R(Reason.BAD);
                me.Mode = (int)(long)a["mode"]!; Show(me); return R(0);
            case "friend.list":
                return (0, new() { ["rows"] = me.Rel.Where(p => p.Value.Rel == (long)a["rel"]!).Select(p => (object?)new Dictionary<string, object?>
                    { ["card"] = CardOf(people[p.Key], me), ["since"] = p.Value.Since }).ToList() });
            case "friend.search":
            {
                // search_by: 1 social id ("name#1234"), 2 character name, 3 email (if its owner allows)
                string q = ((string)a["query"]!).Trim(); long by = (long)a["search_by"]!;
                if (by is < 1 or > 3) return R(Reason.BAD);
                var t = All().Select(Of).FirstOrDefault(w => by == 1 ? Eq(w.A.SocialId, q) : by == 2 ? Eq(w.A.CharName, q) : w.Email && Eq(w.A.Email, q));
                if (t == null || Rel(t, me) == SocialRel.Blocked) return R(Reason.NONE);
                return (0, new() { ["uid"] = t.Uid, ["social_id"] = t.A.SocialId, ["char_name"] = t.A.CharName });
            }
            case "friend.request":
            {
                var t = Target(a);
                if (t == null || Rel(t, me) == SocialRel.Blocked) return R(Reason.NONE);
                if (t == me) return R(Reason.BAD);
                switch (Rel(me, t))
                {
                    case SocialRel.Friend or SocialRel.Sent: return R(Reason.SOCIAL_ALREADY);
                    case SocialRel.Blocked: return R(Reason.STATE);
                    case SocialRel.Recv: Both(me, t, SocialRel.Friend, SocialRel.Friend); return R(0);   // he asked first
                }
                if (t.Requests != 0) return R(Reason.STATE);
                Both(me, t, SocialRel.Sent, SocialRel.Recv); return R(0);
            }
            case "friend.accept":
            {
                var t = ByUid((ulong)a["uid"]!);
                if (t == null || Rel(me, t) != SocialRel.Recv) return R(Reason.NONE);
                Both(me, t, SocialRel.Friend, SocialRel.Friend); return R(0);
            }
            case "friend.remove":   // a friend, a request either way, or a block (unblock)
            {
                var t = ByUid((ulong)a["uid"]!); int r = t == null ? SocialRel.None : Rel(me, t);
                if (r == SocialRel.None) return R(Reason.NONE);
                Both(me, t!, SocialRel.None, r == SocialRel.Blocked ? Rel(t!, me) : SocialRel.None); return R(0);
            }
            case "friend.block":
            {
                var t = Target(a);
                if (t == null) return R(Reason.NONE);
                if (t == me) return R(Reason.BAD);
                if (Rel(me, t) == SocialRel.Blocked) return R(Reason.SOCIAL_ALREADY);
                Both(me, t, SocialRel.Blocked, Rel(t, me) == SocialRel.Blocked ? SocialRel.Blocked : SocialRel.None); return R(0);
            }
            case "friend.prefs":
                return (0, new() { ["email_search"] = me.Email, ["requests"] = me.Requests, ["appear_offline"] = me.Hidden, ["chan_near"] = me.Near });
            case "friend.prefs_set":
            {
                bool was = me.Hidden;
                (me.Email, me.Requests, me.Hidden, me.Near) = ((bool)a["email_search"]!, (int)(long)a["requests"]!, (bool)a["appear_offline"]!, (bool)a["chan_near"]!);
                if (was != me.Hidden) Show(me);
                return R(0);
            }
            case "friend.invite":   // from a game
            {
                var t = ByUid((ulong)a["uid"]!);
                if (t == null || Rel(t, me) == SocialRel.Blocked) return R(Reason.NONE);
                Invite(me, t, SocialInvite.Got, (string)a["key"]!, s.Server, 300); return R(0);
            }
            case "friend.invite_decline":
            {
                ulong u = (ulong)a["uid"]!;
                if (!me.Invites.Remove(u, out var inv)) return R(Reason.NONE);
                if (people.TryGetValue(u, out var from))
                    Push(from, "friend.invite", new() { ["kind"] = SocialInvite.Declined, ["card"] = CardOf(me, from), ["key"] = inv.Key, ["until"] = inv.Until });
                return R(0);
            }
            case "chat.whisper":
            {
                var t = Target(a); string text = (string)a["text"]!;
                if (text.Trim() == "") return R(Reason.SOCIAL_TEXT);
                if (t == null || t == me || Rel(t, me) == SocialRel.Blocked) return R(Reason.NONE);
                if (t.S == null) return R(Reason.SOCIAL_OFFLINE);
                lastMsg = Math.Max(lastMsg + 1, (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() << 22);   // ms << 22, as MainForm.MsgTime reads it
                var m = new ChatMsg(lastMsg, SocialConv.Whisper, t.Uid, me.Uid, me.A.SocialId, me.A.CharName, text);
                var key = Key(me.Uid, t.Uid);
                if (!talks.TryGetValue(key, out var l)) talks[key] = l = new();
                l.Add(m); if (l.Count > Keep) l.RemoveAt(0);
                Push(me, "chat.msg", new() { ["msg"] = View(m, me) });
                Push(t, "chat.msg", new() { ["msg"] = View(m, t) });
                return (0, new() { ["msg_id"] = m.Id });
            }
            case "chat.whispers":
                return (0, new() { ["convs"] = talks.Where(p => p.Key.Item1 == me.Uid || p.Key.Item2 == me.Uid).Select(p => (object?)new Dictionary<string, object?>
                    { ["uid"] = p.Key.Item1 == me.Uid ? p.Key.Item2 : p.Key.Item1, ["last_msg"] = p.Value[^1].Id }).ToList() });
            case "chat.hist":
            {
                var c = Conv.Of((Dictionary<string, object>)a["conv"]!); ulong before = (ulong)a["before"]!; int n = (int)Math.Min((long)a["count"]!, 50);
                if (c.Kind != SocialConv.Whisper) return R(Reason.SOCIAL_NOT_MEMBER);
                var l = talks.TryGetValue(Key(me.Uid, c.Peer), out var x) ? x.Where(m => before == 0 || m.Id < before).ToList() : new();
                return (0, new() { ["more"] = l.Count > n, ["msgs"] = l.Skip(Math.Max(0, l.Count - n)).Select(m => (object?)View(m, me)).ToList() });
            }
            case "chat.report":
            {
                ulong id = (ulong)a["msg_id"]!;
                var m = talks.Where(p => p.Key.Item1 == me.Uid || p.Key.Item2 == me.Uid).SelectMany(p => p.Value).FirstOrDefault(m => m.Id == id);
                if (m == null || m.From == me.Uid) return R(Reason.NONE);
                Console.WriteLine($"social: {me.A.Id} reports message {id} from uid {m.From} (why {a["why"]}): {a["note"]}");
                return R(0);
            }
        }
        return R(Reason.CLOSED);   // a line this stand-in has no use for (groups, steam, channels)
    }

    // ---- people ----

    static List<Account> All() { lock (Store.Gate) return Store.Accounts.ToList(); }
    static Who Of(Account a)
    {
        var digits = new string(a.Id.Where(char.IsAsciiDigit).ToArray());
        ulong uid = ulong.TryParse(digits, out var u) ? u : (ulong)(uint)a.Id.GetHashCode();
        if (!people.TryGetValue(uid, out var w)) people[uid] = w = new Who { A = a, Uid = uid };
        return w;
    }
    static Who? Acc(string q) => (Store.ById(q) ?? Store.Find(q)) is { } a ? Of(a) : null;
    static Who? ByUid(ulong uid) => people.TryGetValue(uid, out var w) ? w : All().Select(Of).FirstOrDefault(x => x.Uid == uid);
    /// <summary>By uid, or by name (social id or character name) when uid is 0.</summary>
    static Who? Target(Dictionary<string, object?> a)
    {
        ulong uid = (ulong)a["uid"]!; string n = ((string)a["name"]!).Trim();
        return uid != 0 ? ByUid(uid) : All().Where(x => Eq(x.SocialId, n) || Eq(x.CharName, n)).Select(Of).FirstOrDefault();
    }
    static bool Eq(string x, string y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    static int Rel(Who a, Who b) => a.Rel.TryGetValue(b.Uid, out var r) ? r.Rel : SocialRel.None;
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static (ulong, ulong) Key(ulong x, ulong y) => x < y ? (x, y) : (y, x);
    static ChatMsg View(ChatMsg m, Who v) => m.From == v.Uid ? m : m with { Peer = m.From };

    /// <summary>a's card as v sees it: presence only between friends, and not while hidden.</summary>
    static Card CardOf(Who a, Who v)
    {
        bool seen = v == a || Rel(v, a) == SocialRel.Friend && !a.Hidden && a.Mode != SocialMode.Hidden;
        int st = seen && a.S != null ? a.S.Kind switch { SocialKind.Game => CardSt.Game, SocialKind.Web => CardSt.Web, _ => CardSt.Launcher } : CardSt.Offline;
        return new(a.Uid, a.A.SocialId, a.A.CharName, 0, 0, st, st != 0 && a.Mode == SocialMode.Away, st == CardSt.Game ? a.S!.Server : "", "", 0);
    }

    /// <summary>Tells a's friends how a looks now.</summary>
    static void Show(Who a)
    {
        foreach (var (u, r) in a.Rel)
            if (r.Rel == SocialRel.Friend && people.TryGetValue(u, out var f)) Push(f, "friend.ev", new() { ["rel"] = SocialRel.Friend, ["card"] = CardOf(a, f) });
    }

    /// <summary>Sets a's row about b and b's about a, then tells each one whose row moved.</summary>
    static void Both(Who a, Who b, int ra, int rb)
    {
        bool ma = Set(a, b, ra), mb = Set(b, a, rb);
        if (ma) Push(a, "friend.ev", new() { ["rel"] = ra, ["card"] = CardOf(b, a) });
        if (mb) Push(b, "friend.ev", new() { ["rel"] = rb, ["card"] = CardOf(a, b) });
    }
    static bool Set(Who a, Who b, int rel)
    {
        if (Rel(a, b) == rel) return false;
        if (rel == SocialRel.None) a.Rel.Remove(b.Uid); else a.Rel[b.Uid] = (rel, Now());
        return true;
    }

    /// <summary>from, playing on server, asks to into his party (kind 1), or takes it back (kind 2).</summary>
    static void Invite(Who from, Who to, int kind, string key, string server, int ttl)
    {
        long until = Now() + ttl;
        if (kind == SocialInvite.Got) to.Invites[from.Uid] = (key, until); else to.Invites.Remove(from.Uid);
        Push(to, "friend.invite", new() { ["kind"] = kind, ["card"] = CardOf(from, to) with { St = CardSt.Game, Server = server }, ["key"] = key, ["until"] = until });
    }
}
