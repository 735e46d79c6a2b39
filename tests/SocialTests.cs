/*
 * Drives SocialNet, Social and Presence through an in-memory socket with two queues. The test
 * reads what the client sends, decoded with SCodec.DecodeC2S, and feeds back server frames that
 * SCodec encodes. Rig wires one SocialNet to these sockets, a settable clock and a recorded Delay,
 * so reconnect, expiry and idle timing are checked without real waiting; Ready runs the
 * hello/welcome handshake that most tests start from. The job tests sign in through Auth against a
 * local HTTP server and exchange friend requests, whispers and party invites between live
 * sessions. Until and Within bound every wait at about 15 s.
 */
using System.Collections.Concurrent;
using static AlmeRen.SProto;

namespace AlmeRen.Tests;

/// SocialNet, Social and Presence over a fake socket (the test plays the server with SCodec),
/// then the friends/whisper and party invite jobs against the stand-in social server. Those logins
/// (remember) write launcher_auth.bin in the output folder, hence the InstallDir collection.
[Collection("InstallDir")]
public class SocialTests
{
    // ── fake socket ──
    sealed class Q<T>
    {
        /// <summary>
        /// The semaphore counts queued items, one Release per Put, so a successful wait in Take
        /// always has an item to dequeue.
        /// </summary>
        readonly ConcurrentQueue<T> q = new(); readonly SemaphoreSlim n = new(0);
        public int Count => q.Count;
        public void Put(T x) { q.Enqueue(x); n.Release(); }
        public async Task<T> Take(int ms = 10000, CancellationToken ct = default)
        {
            // WaitAsync returns false on timeout, which becomes TimeoutException; a timeout of -1
            // (used by ReceiveAsync) waits until an item arrives or ct is cancelled.
            if (!await n.WaitAsync(ms, ct)) throw new TimeoutException();
            q.TryDequeue(out var x); return x!;
        }
    }
    sealed class Sock : ISocialSocket
    {
        public readonly Q<byte[]> In = new(), Out = new();   // S2C fed by the test / C2S sent by the client
        public Task ConnectAsync(Uri url, CancellationToken ct) => Task.CompletedTask;
        public Task SendAsync(byte[] msg, CancellationToken ct) { Out.Put(msg); return Task.CompletedTask; }
        public Task<byte[]> ReceiveAsync(CancellationToken ct) => In.Take(-1, ct);
        /// <summary>
        /// Abort feeds the same null frame that tests push to mean a lost link, so a reader blocked
        /// in ReceiveAsync wakes up.
        /// </summary>
        public void Abort() => In.Put(null!);
        public void Dispose() { }
    }
    /// One SocialNet on fake sockets: tokens "t1", "t2"…, a settable clock, waits recorded (the ping
    /// wait, 120 s, never ends; reconnect waits end at once).
    sealed class Rig : IDisposable
    {
        public readonly SocialNet Net;
        public readonly Q<Sock> Socks = new();
        public readonly List<bool> Fresh = new();
        public readonly List<TimeSpan> Waits = new();
        public DateTime Now = new(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public int Opened;
        public Rig(bool noToken = false)
        {
            // The token source records its first argument in Fresh and numbers tokens by call
            // count, so the first call yields "t1" and the second "t2"; with noToken every call
            // yields null. The lock matters because calls may come from the client's reader as
            // well as the test thread.
            Net = NoCtx(() => new SocialNet(() => "wss://hub.chat-relay.example/social", (f, _) =>
            {
                lock (Fresh) { Fresh.Add(f); return Task.FromResult(noToken ? null : new SocialNet.Token("t" + Fresh.Count, DateTime.MaxValue)); }
            }));
            Net.Opened += () => Interlocked.Increment(ref Opened);
            // Every connection attempt queues its own Sock, so a test sees each reconnect as one
            // more Socks.Take.
            Net.NewSocket = () => { var s = new Sock(); Socks.Put(s); return s; };
            Net.UtcNow = () => Now;
            // Waits of 100 s or more, such as the 120 s ping interval from Welcome, never finish
            // unless cancelled, which keeps pings out of the exchange. Shorter waits, such as
            // reconnect backoff, complete at once. Every requested wait is recorded so tests can
            // compare backoff lengths.
            Net.Delay = (t, ct) => { lock (Waits) Waits.Add(t); return t >= TimeSpan.FromSeconds(100) ? Task.Delay(-1, ct) : Task.CompletedTask; };
            Net.Start();
        }
        /// <summary>
        /// Unix seconds of the fake clock, used to build invite expiry times relative to Now.
        /// </summary>
        public long Unix => new DateTimeOffset(Now).ToUnixTimeSeconds();
        /// Connected, hello read, welcomed, Opened raised (it comes just after Ready).
        public async Task<Sock> Ready()
        {
            // The order matters: the hello must be read before Welcome is pushed, and Opened is
            // polled because it is raised after the state becomes Ready.
            var s = await Socks.Take(); await Read(s); Welcome(s);
            await Until(() => Opened == 1);
            return s;
        }
        public void Dispose() => Net.Stop();
    }

    /// Built with no SynchronizationContext, so SocialNet raises its events inline on the reader.
    static T NoCtx<T>(Func<T> make)
    {
        // The previous context is restored in finally, so a failing constructor does not leave the
        // test thread without it.
        var c = SynchronizationContext.Current; SynchronizationContext.SetSynchronizationContext(null);
        try { return make(); } finally { SynchronizationContext.SetSynchronizationContext(c); }
    }
    static async Task Until(Func<bool> ok, int ms = 15000)
    {
        // Polls every 25 ms, so the default 15000 ms gives up to 600 checks; the final assert
        // fails the test if the condition never held.
        for (int i = 0; i < ms / 25 && !ok(); i++) await Task.Delay(25);
        Assert.True(ok());
    }
    static async Task<T> Within<T>(Task<T> t)
    {
        // Awaiting t a second time returns its result or rethrows its exception.
        if (await Task.WhenAny(t, Task.Delay(15000)) != t) throw new TimeoutException();
        return await t;
    }
    static async Task<SCodec.Frame> Read(Sock s, string? only = null)
    {
        // With only set, frames of other line names are read and thrown away, so a test cannot
        // later Read a frame skipped here.
        while (true) { var f = SCodec.DecodeC2S(await s.Out.Take()); if (only == null || f.Line.Name == only) return f; }
    }
    static void Push(Sock s, string line, Dictionary<string, object?> a) => s.In.Put(SCodec.EncodePush(line, a));
    static void Reply(Sock s, SCodec.Frame f, Dictionary<string, object?>? body = null, int rsn = 0, long arg = 0)
        => s.In.Put(SCodec.EncodeReply(f.Line, f.Seq, new(rsn, arg, ""), rsn == 0 ? body ?? new() : SCodec.NoArgs));
    static void Refuse(Sock s, int code, int wait = 0, string text = "")
        => Push(s, "conn.deny", new() { ["code"] = code, ["wait_sec"] = wait, ["text"] = text });
    const string Sid = "00112233445566778899aabbccddeeff";
    static readonly Card MeCard = new(1003, "carol#1003", "캐롤", 1, 10, 1, false, "", "", 0);
    static readonly Card Dan = new(7, "dan#7", "단", 2, 5, 1, false, "", "", 0);
    static void Welcome(Sock s, string sid = Sid)
        => Push(s, "sess.welcome", new() { ["ver"] = SProto.Version, ["sid"] = sid, ["me"] = MeCard, ["now"] = 0, ["ping_sec"] = 120, ["resume_sec"] = 300 });
    static Dictionary<string, object?> Rows(params Card[] cs)
        => new() { ["rows"] = cs.Select(c => (object?)new Dictionary<string, object?> { ["card"] = c, ["since"] = 5 }).ToList() };

    // ── SocialNet ──

    [Fact]
    public async Task HelloWelcomeResumeResendsAndLostOnNewSession()
    {
        using var r = new Rig();
        var s1 = await r.Socks.Take();
        var h = await Read(s1);
        Assert.Equal("sess.hello", h.Line.Name);
        // Checks the hello's arguments in order: magic, minimum and current version, the first
        // token, launcher client kind and an empty server.
        Assert.Equal(new object?[] { (long)Magic, (long)MinVersion, (long)SProto.Version, "t1", (long)SocialKind.Launcher, "" },
            new[] { "magic", "min_ver", "ver", "token", "client", "server" }.Select(k => h.Args[k]));
        Welcome(s1);
        await Until(() => r.Opened == 1);
        Assert.Equal((SocialNet.State.Ready, 1003UL), (r.Net.Now, r.Net.Me!.Uid));

        var q1 = r.Net.RequestAsync("friend.accept", new() { ["uid"] = 5UL });
        var q2 = r.Net.RequestAsync("friend.remove", new() { ["uid"] = 6UL });
        var f1 = await Read(s1); var f2 = await Read(s1);
        // Request sequence numbers start at 1 and rise by one per request.
        Assert.Equal((1u, 2u), (f1.Seq, f2.Seq));
        Push(s1, "friend.ev", new() { ["rel"] = 0, ["card"] = Dan });   // counted
        Push(s1, "conn.pong", new() { ["client_ms"] = 1, ["wt"] = 2 });  // not counted
        s1.In.Put(null!);                                                // link lost

        var s2 = await r.Socks.Take();
        var rs = await Read(s2);
        // recv is 1 because only the friend.ev push counted; the sid comes back in dashed GUID
        // form, and the resume uses the next token, t2.
        Assert.Equal(("sess.resume", "00112233-4455-6677-8899-aabbccddeeff", 1L, "t2"), (rs.Line.Name, (string)rs.Args["sid"]!, (long)rs.Args["recv"]!, (string)rs.Args["token"]!));
        // last_seq 1 tells the client the server already holds request 1, so only request 2 is
        // resent.
        Push(s2, "sess.resumed", new() { ["last_seq"] = 1, ["resend"] = 0 });
        var again = await Read(s2);
        Assert.Equal(("friend.remove", 2u), (again.Line.Name, again.Seq));   // only what the server did not get
        Reply(s2, f1);
        Assert.True((await Within(q1)).Res.Ok);
        Assert.Equal(1, r.Opened);   // a resume is not a new session

        Refuse(s2, Deny.NOSESSION);  // resume refused: a new session, the unanswered request is lost
        var s3 = await r.Socks.Take();
        Assert.Equal("sess.hello", (await Read(s3)).Line.Name);
        Assert.Same(SocialNet.Reply.Lost, await Within(q2));
        // One token request per connection (first session, resume, new session), none of them with
        // the first argument true.
        Assert.Equal(new[] { false, false, false }, r.Fresh);
    }

    [Theory]
    [InlineData(Deny.NOSESSION, 0, false)]
    [InlineData(Deny.MAINT, 7, false)]
    [InlineData(Deny.MAINT, 0, true)]
    public async Task DenialByCode(int code, int wait, bool stops)
    {
        using var r = new Rig();
        var s = await r.Ready();
        Refuse(s, code, wait, "점검");
        if (stops)
        {
            await Until(() => r.Net.Now == SocialNet.State.Stopped);
            Assert.Equal((code, "점검"), (r.Net.StopCode, r.Net.StopText));
            // Gives the client time to open a socket if it were going to; none may appear after a
            // stop.
            await Task.Delay(300);
            Assert.Equal(0, r.Socks.Count);
            return;
        }
        var s2 = await r.Socks.Take();
        Assert.Equal("sess.hello", (await Read(s2)).Line.Name);   // never a resume after a denial
        Assert.Equal(new[] { false, false }, r.Fresh);
        // Filtering out waits of 100 s or more drops the endless ping waits and leaves only the
        // backoff, which must equal wait_sec.
        lock (r.Waits) Assert.Equal(wait > 0 ? new[] { TimeSpan.FromSeconds(wait) } : new TimeSpan[0], r.Waits.Where(w => w.TotalSeconds < 100));
    }

    [Fact]
    public async Task TokenRefusedTwiceStops()
    {
        using var r = new Rig();
        var s1 = await r.Socks.Take(); await Read(s1);
        // A TOKEN denial makes the client ask for a token again, this time with the first argument
        // true (Fresh's second entry), and send it straight away.
        Refuse(s1, Deny.TOKEN);
        var s2 = await r.Socks.Take();
        Assert.Equal("t2", (await Read(s2)).Args["token"]);   // renewed once, sent at once
        Welcome(s2);
        await Until(() => r.Net.Now == SocialNet.State.Ready);
        Refuse(s2, Deny.TOKEN);                                 // a Ready between does not reset the count
        await Until(() => r.Net.Now == SocialNet.State.Stopped);
        // A second TOKEN denial stops the client with StopCode 2 and no further socket.
        Assert.Equal(2, r.Net.StopCode);
        Assert.Equal(new[] { false, true }, r.Fresh);
        Assert.Equal(0, r.Socks.Count);
    }

    [Fact]
    public async Task NoTokenStopsWithoutConnecting()
    {
        using var r = new Rig(noToken: true);
        await Until(() => r.Net.Now == SocialNet.State.Stopped);
        Assert.Equal((2, 0), (r.Net.StopCode, r.Socks.Count));
        // With no token the client asks twice, the second time with true, then stops with code 2
        // without opening any socket.
        Assert.Equal(new[] { false, true }, r.Fresh);
    }

    // ── Social ──

    [Fact]
    public async Task StaleFillIsDropped()
    {
        using var r = new Rig();
        // Social is attached before the welcome, so each welcome starts a full fill: four
        // friend.list calls (rel 0 to 3), then chat.whispers and one chat.hist per conversation.
        var so = new Social(r.Net);
        var s = await r.Socks.Take(); await Read(s);
        Welcome(s);
        var old = await Read(s);            // fill 1: friend.list rel 0, left unanswered
        Welcome(s);                         // a new session: fill 2
        var b = await Read(s);
        Assert.Equal((0L, 0L), ((long)old.Args["rel"]!, (long)b.Args["rel"]!));
        Reply(s, b, Rows(Dan));
        // Relations 1 to 3 of the newer fill are answered empty.
        for (int rel = 1; rel <= 3; rel++) Reply(s, await Read(s), Rows());
        Reply(s, await Read(s, "chat.whispers"), new() { ["convs"] = new List<object?> { new Dictionary<string, object?> { ["uid"] = 7UL, ["last_msg"] = 9UL } } });
        var hist = await Read(s, "chat.hist");
        Reply(s, hist, new() { ["more"] = false, ["msgs"] = new List<object?> { new ChatMsg(9, SocialConv.Whisper, 7, 7, "dan#7", "단", "hi") } });
        await Until(() => so.Loaded && so.Conv(7).Count == 1);

        var carl = Dan with { Uid = 8, Tag = "carl#8" };
        Reply(s, old, Rows(carl));          // the stale fill gets its answers now
        for (int rel = 1; rel <= 3; rel++) Reply(s, await Read(s, "friend.list"), Rows());
        await Task.Delay(300);
        // The older fill's late answers must not replace data from the newer fill: uid 8 never
        // appears, and Dan stays a friend.
        Assert.Null(so.Find(8));
        Assert.Equal(SocialRel.Friend, so.Find(7)?.Rel);
        Assert.Equal(0, s.Out.Count);       // and it reads no whispers
    }

    [Fact]
    public async Task PushesWhisperStandingInviteExpiry()
    {
        using var r = new Rig();
        var s = await r.Ready();
        var so = new Social(r.Net);
        var got = new List<ChatMsg>(); so.Whisper += got.Add;
        var rels = new List<(int, int)>(); so.Relation += (was, now, _) => rels.Add((was, now));
        Social.Invite? inv = null; so.Invited += i => inv = i;
        var m = new ChatMsg(10, SocialConv.Whisper, 7, 7, "dan#7", "단", "안녕");
        Push(s, "chat.msg", new() { ["msg"] = m });
        Push(s, "chat.msg", new() { ["msg"] = m });                                       // same id again
        Push(s, "chat.msg", new() { ["msg"] = m with { Id = 11, From = 1003, Text = "응" } }); // our own echo
        Push(s, "friend.ev", new() { ["rel"] = SocialRel.Recv, ["card"] = Dan });
        Push(s, "friend.ev", new() { ["rel"] = SocialRel.None, ["card"] = Dan });
        Push(s, "friend.invite", new() { ["kind"] = SocialInvite.Got, ["card"] = Dan with { Server = "ember1" }, ["key"] = new string('a', 32), ["until"] = r.Unix + 60 });
        await Until(() => inv != null);
        // The repeated id 10 is stored once, and the echo of our own message (id 11) joins the
        // conversation, but the Whisper event fires only for Dan's message.
        Assert.Equal(new ulong[] { 10, 11 }, so.Conv(7).Select(x => x.Id));
        Assert.Equal(10UL, Assert.Single(got).Id);
        // Relation reports 255 as the previous value when Dan first appears and as the new value
        // when he is removed; after the None push, Find returns null.
        Assert.Equal(new[] { (255, SocialRel.Recv), (SocialRel.Recv, 255) }, rels);
        Assert.Null(so.Find(7));
        Assert.Same(inv, Assert.Single(so.Invites()));
        // Moving the clock 60 s forward reaches the invite's until time; Expire then drops it and
        // raises Changed exactly once.
        r.Now = r.Now.AddSeconds(60);
        int ch = 0; so.Changed += () => ch++;
        so.Expire();
        Assert.Equal(1, ch);
        Assert.Empty(so.Invites());
    }

    [Theory]
    [InlineData("ember1", "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", null)]
    [InlineData("eu west", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", null)]
    [InlineData("", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", null)]
    public void InviteArgs(string server, string key, string? args)
        => Assert.Equal(args, Social.InviteArgs(new(Dan with { Server = server }, key, 0)));

    [Theory]
    [InlineData("town", true, 0)]
    [InlineData("dun:1:7", false, 7)]
    [InlineData(":5", false, 0)]
    [InlineData("dun:x", false, 0)]
    public void WhereOf(string where, bool town, int zone) => Assert.Equal((town, zone), Social.WhereOf(where));

    [Theory]
    [InlineData("dan@mail.test", 3L, true)]
    [InlineData("단", 2L, false)]
    public async Task RequestSearchesByShape(string query, long by, bool found)
    {
        using var r = new Rig();
        var s = await r.Ready();
        var so = new Social(r.Net);
        var t = so.RequestAsync(query);
        var f = await Read(s);
        Assert.Equal(("friend.search", by, query), (f.Line.Name, (long)f.Args["search_by"]!, (string)f.Args["query"]!));
        if (!found)
        {
            // A NONE reason ends the search: no friend.request follows, and the result carries
            // that reason with a null friend.
            Reply(s, f, rsn: Reason.NONE);
            var (res0, f0) = await Within(t);
            Assert.Equal(Reason.NONE, res0.Rsn);
            Assert.Null(f0);
            return;
        }
        Reply(s, f, new() { ["uid"] = 7UL, ["social_id"] = "dan#7", ["char_name"] = "단" });
        var q = await Read(s);
        // After a hit, the client requests the found uid, sending an empty name.
        Assert.Equal(("friend.request", 7UL, ""), (q.Line.Name, (ulong)q.Args["uid"]!, (string)q.Args["name"]!));
        Reply(s, q);
        var (res, fr) = await Within(t);
        Assert.True(res.Ok);
        Assert.Equal((7UL, "dan#7", "단"), (fr!.Uid, fr.Tag, fr.Char));
    }

    // ── Presence ──

    [Theory]
    [InlineData(Reason.NOT_HERE, 0, 30000)]
    [InlineData(Reason.BUSY, 20, 100)]
    public async Task PresenceIdleActiveRetry(int rsn, long arg, int waitMs)
    {
        using var r = new Rig();
        var s = await r.Ready();
        var p = new Presence(r.Net);
        bool refused = false; p.Log = _ => refused = true;
        // Tick takes the time since the last activity; reaching IdleAfter alone sends nothing yet.
        p.Tick(Presence.IdleAfter - TimeSpan.FromSeconds(1));
        p.Tick(Presence.IdleAfter);            // idle must last Gather before it is sent
        Assert.Equal(0, s.Out.Count);
        // Once the clock has moved by Gather, the next idle tick sends mode 2.
        r.Now += Presence.Gather;
        p.Tick(Presence.IdleAfter);
        var m2 = await Read(s);
        Assert.Equal(("sess.mode", 2L), (m2.Line.Name, (long)m2.Args["mode"]!));
        Reply(s, m2);
        // Held changes only after the server accepts the mode.
        await Until(() => p.Held == 2);
        p.Tick(TimeSpan.Zero);                 // activity: 1 at once
        var m1 = await Read(s);
        Assert.Equal(1L, m1.Args["mode"]);
        Reply(s, m1, rsn: rsn, arg: arg);
        await Until(() => refused);
        // One millisecond short of the retry wait nothing is sent; the next millisecond releases
        // mode 1 again.
        r.Now += TimeSpan.FromMilliseconds(waitMs - 1);
        p.Tick(TimeSpan.Zero);
        Assert.Equal(0, s.Out.Count);
        r.Now += TimeSpan.FromMilliseconds(1);
        p.Tick(TimeSpan.Zero);
        Assert.Equal(1L, (await Read(s)).Args["mode"]);
    }

    // ── jobs against the stand-in social server ──

    const string Site = "http://127.0.0.1:18080";

    /// Signs in and connects as MainForm.InitSocial does: the social URL from the directory, tokens from Auth.
    static async Task<(Auth a, SocialNet n, Social s)> Join(string id, string pw)
    {
        var cfg = new Config();   // LoginUrl has a private init; launcher.json in the shared output folder is not ours to write
        typeof(Config).GetProperty(nameof(Config.LoginUrl))!.SetValue(cfg, Site);
        var a = new Auth(cfg);
        Assert.Equal(Auth.Result.Ok, await a.LoginAsync(id, pw, remember: true));
        var dir = await new Api(cfg).FetchDirAsync(cfg.LoginUrl, default);
        // The social URL is read from the directory fetched after login, or an empty string when
        // none came back; tokens come from Auth.SocialTokenAsync.
        var n = NoCtx(() => new SocialNet(() => dir?.Social ?? "", a.SocialTokenAsync));
        var s = new Social(n);
        n.Start();
        // Join returns only after the first fill, so Find and Me are ready for use.
        await Until(() => s.Loaded);
        return (a, n, s);
    }
    static async Task Leave((Auth a, SocialNet n, Social s) j) { j.n.Stop(); await j.a.LogoutAsync(); }

    [Fact]
    public async Task JobFriendsWhisper()
    {
        var c = await Join("carol@example.test", "carol123");
        var b = await Join("bob@example.test", "bob123");
        ulong cu = c.n.Me!.Uid, bu = b.n.Me!.Uid;
        try
        {
            // Clears any friendship left from an earlier run, and waits until Bob's side sees it
            // gone, so the request starts from no relation.
            if (c.s.Find(bu) != null) { await c.s.RemoveAsync(bu); await Until(() => b.s.Find(cu) == null); }
            var (res, f) = await c.s.RequestAsync("bob#1002");
            Assert.True(res.Ok, res.ToString());
            Assert.Equal(bu, f!.Uid);
            await Until(() => b.s.Find(cu)?.Rel == SocialRel.Recv);
            Assert.True((await b.s.AcceptAsync(cu)).Ok);
            await Until(() => c.s.Find(bu)?.Rel == SocialRel.Friend);

            // TrySetResult keeps a second whisper event from throwing.
            var got = new TaskCompletionSource<ChatMsg>(); b.s.Whisper += m => got.TrySetResult(m);
            var (wr, id) = await c.s.WhisperAsync(bu, "", "밥, 안녕");
            Assert.True(wr.Ok, wr.ToString());
            var m = await Within(got.Task);
            // The receiver sees the id that the sender's WhisperAsync returned, our uid as sender,
            // and the text unchanged.
            Assert.Equal((id, cu, "밥, 안녕"), (m.Id, m.From, m.Text));
            Assert.Contains(b.s.Conv(cu), x => x.Id == id);
        }
        finally
        {
            // The finally removes the friendship and logs out both users even when an assert
            // failed, so the next run starts clean.
            if (c.s.Find(bu) != null) await c.s.RemoveAsync(bu);
            await Leave(c); await Leave(b);
        }
    }

    [Fact]
    public async Task JobPartyInvite()
    {
        var c = await Join("carol@example.test", "carol123");
        try
        {
            var got = new TaskCompletionSource<Social.Invite>(); c.s.Invited += i => got.TrySetResult(i);
            // A fresh key for each run keeps this invite apart from any earlier one.
            var key = Guid.NewGuid().ToString("N");
            using (var http = new HttpClient())
                (await http.PostAsync($"{Site}/stub/invite?to=carol@example.test&from=bob@example.test&server=ember2&key={key}", null)).EnsureSuccessStatusCode();
            var inv = await Within(got.Task);
            Assert.Equal("bob#1002", inv.From.Tag);
            // A lowercase 32-character key and a plain server name give launch arguments in this
            // form.
            Assert.Equal($"+party {key} +server ember2", Social.InviteArgs(inv));
            Assert.Single(c.s.Invites());
            // Declining by the sender's uid removes the invite from the list.
            Assert.True((await c.s.DeclineInviteAsync(inv.From.Uid)).Ok);
            Assert.Empty(c.s.Invites());
        }
        finally { await Leave(c); }
    }
}
