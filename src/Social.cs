/*
 * Keeps the launcher's friend lists, party invitations and whisper conversations in memory, fed
 * once by a full fill when the SocialNet session opens and after that by the server's pushes.
 * FillAsync reads the four standings, then the whisper headers, then history only for
 * conversations that moved on. Each fill takes a generation number and drops its answers once that
 * number has moved on, whether to a newer fill, a close or a stop. OnPush runs on the reader
 * thread against the same maps, and the window only ever gets copies. The writes send a request
 * and change nothing held here, except declining an invitation, and every event is raised after
 * the lock is left.
 */
namespace AlmeRen;

using static SCodec;
using static SProto;

// The launcher's window onto the social plane.
//
// Shape: the session is owned by SocialNet. This class owns only what
// is drawn: the friends by standing, the invitations, the conversations.
//
// The friends arrive when the session opens and then only on what the
// server pushes: a change of standing, an invitation, a whisper. The
// whispers are filled once per session, and only for the conversations
// that moved on since what is held here.
//
// The rosters and the conversations are touched by two threads — the
// reader writes while the window enumerates. Every touch of them is a
// lock; what the window draws is copied inside it and drawn outside.
public sealed class Social
{
    /// <summary>
    /// Both are false while a fill is in flight; only a finished fill sets one of them.
    /// </summary>
    public bool Loaded { get; private set; }
    public bool Failed { get; private set; }
    public SocialNet Net => net;
    public Card? Me => net.Me;

    public event System.Action? Changed;
    public event System.Action<ChatMsg>? Whisper; // one arrived
    public event System.Action<int, int, Card>?         Relation; // one's standing moved
    public event System.Action<Invite>?                 Invited;  // he has asked us in

    // A player asking us into his party: his card, the party key he sent,
    // and when the invitation runs out.
    public sealed record Invite(Card From, string Key, long Until);

    private readonly object lk = new(); // people, convs, invites — enumerated by the
                              // window while the reader writes
    private readonly Dictionary<ulong, Person> people = [];
        // conversations, one list per peer, each one's messages ascending by id
    private readonly Dictionary<ulong, SortedList<ulong, ChatMsg>> convs = [];
        // the conversation a message belongs to, so an edit or a delete that
        // arrives without the peer can still be found
    private readonly Dictionary<ulong, ulong> msgPeer = [];
    private readonly Dictionary<ulong, Invite> invites = []; // who's asked us in, by uid
    private readonly SocialNet net;
    /// <summary>
    /// Every fill takes ++gen as its own, and a close or a stop bumps it too, so any older fill
    /// finds it changed and writes nothing.
    /// </summary>
    private int gen; // the interest the current people list belongs to

    public Social(SocialNet net)
    {
        this.net = net;
        // An invitation from the old session is dropped before the fill, which is started and not
        // awaited; the fill takes its own generation.
        net.Opened += () => { lock (lk) invites.Clear(); FillAsync(); };
        net.Pushed += OnPush;
        net.Changed += () =>
        {
            // Off forgets everything held, while Stopped keeps the rows for the window but
            // marks them no longer loaded.
            if (net.Now is SocialNet.State.Off or SocialNet.State.Stopped)
                lock (lk)
                {
                    if (net.Now == SocialNet.State.Off) { people.Clear(); convs.Clear(); msgPeer.Clear(); invites.Clear(); }
                    Loaded = false; ++gen;
                }
                    // gen moves on the reader thread: whatever fill was in flight
                    // was made for the session that is gone, and its answers have
                    // to find the generation moved rather than be written
            Changed?.Invoke();
        };
    }

    public List<Person> Of(int rel) { lock (lk) return people.Values.Where(p => p.Rel == rel).ToList(); }
    public Person? Find(ulong uid) { lock (lk) return people.TryGetValue(uid, out Person? r) ? r : null; }
    /// <summary>
    /// A copy in ascending id order, so the window can enumerate it while the reader keeps filing.
    /// </summary>
    public List<ChatMsg> Conv(ulong peer) { lock (lk) return convs.TryGetValue(peer, out SortedList<ulong, ChatMsg>? c) ? [.. c.Values] : []; }
    public List<ulong> Peers() { lock (lk) return [.. convs.Keys]; }

    // Who a single whisper came from, by its id; 0 if that message is not
    // here now.
    public ulong PeerOfMsg(ulong id) { lock (lk) return msgPeer.TryGetValue(id, out ulong p) ? p : 0; }

    /// <summary>
    /// False whenever there is no own card yet, so every message counts as someone else's then.
    /// </summary>
    public bool Mine(ChatMsg m) => net.Me is { } me && m.From == me.Uid;

    // Who has asked us in and is still in time, the soonest to run out at
    // the top — a copy built under the same lock everything else uses.
    public List<Invite> Invites()
    {
        long now = Now();
        // An invitation is shown only while Until is strictly past now; Expire drops the same
        // rows, those with Until at or before now.
        lock (lk) return [.. invites.Values.Where(i => i.Until > now).OrderBy(i => i.Until)];
    }

    /// <summary>
    /// Unix seconds from net's clock rather than the machine's, the same scale as an invitation's
    /// Until.
    /// </summary>
    private long Now() => new DateTimeOffset(net.UtcNow(), System.TimeSpan.Zero).ToUnixTimeSeconds();

    // Nothing arrives when an invitation runs out, so the rows past their
    // time are dropped here, and the window told if any went.
    public void Expire()
    {
        long now = Now();
        int left;
        lock (lk)
        {
            List<ulong> dead = [.. invites.Where(kv => kv.Value.Until <= now).Select(kv => kv.Key)];
            foreach (ulong u in dead) invites.Remove(u);
            left = dead.Count;
        }
        if (left > 0) Changed?.Invoke();
    }

    // the word the art is keyed by, for a class number counted from 1;
    // empty for a number this table doesn't know
    public static readonly string[] Classes = ["warrior", "mage", "archer", "priest", "warlock", "paladin", "rogue"];
    /// <summary>
    /// For example, 1 gives "warrior" and 7 gives "rogue", while 0 or 8 gives "".
    /// </summary>
    public static string ClassKey(int cls) => cls >= 1 && cls <= Classes.Length ? Classes[cls - 1] : "";

    // ---- reads ----

    // A read tried three times, and then nothing. "Busy" is an answer
    // too, not a silence — it goes out when the server will not take
    // another, and a second look a moment on is all there was to wait for.
    private async Task<SocialNet.Reply> ReadAsync(string line, Dictionary<string, object?> args)
    {
        SocialNet.Reply r = SocialNet.Reply.NotSent;
        for (int i = 0; i < ReadTries; ++i)
        {
            r = await net.RequestAsync(line, args);
            if (r.Res.Rsn != Reason.BUSY) return r;
            // The wait is the server's Arg in milliseconds, held between 100 and 5000: an Arg of
            // 20 waits 100 ms and one of 9000 waits 5 s.
            await Task.Delay(System.TimeSpan.FromMilliseconds(System.Math.Clamp(r.Res.Arg, 100, 5000)));
        }
        // After three busy answers the last busy reply is returned, so a caller sees Busy rather
        // than NotSent.
        return r;
    }

    private async Task FillAsync()
    {
        int my; lock (lk) { my = ++gen; Loaded = false; Failed = false; }

        // a person's standing is one row, so no delta is missable: four
        // reads, and a miss is known rather than invented
        var got = new Dictionary<ulong, Person>();
        bool ok = true;
        // The rows go into a local map first, so a failed read leaves the held lists as they were;
        // a uid seen under two standings keeps the later one.
        for (int rel = SocialRel.Friend; rel <= SocialRel.Blocked; ++rel)
        {
            var rr = await ReadAsync("friend.list", new() { ["rel"] = rel });
            if (!rr.Res.Ok) { ok = false; break; }
            foreach (Dictionary<string, object?> r in (object?[])rr.Body["rows"]!)
            {
                var c = Card.Of((Dictionary<string, object?>)r["card"]!);
                // "rel" and "since" are boxed as long, so they are unboxed as long before any
                // narrowing.
                got[c.Uid] = new(rel, c, (long)r["since"]!);
            }
        }
        lock (lk)
        {
            // A newer fill, close or stop took over while this one read; it leaves without
            // touching the lists or raising Changed.
            if (my != gen) return;
            if (ok) { people.Clear(); foreach (var (u, p) in got) people[u] = p; }
            Loaded = ok; Failed = !ok;
        }
        Changed?.Invoke();
        if (!ok) return;

        var whispers = await ReadAsync("chat.whispers", new());
        if (!whispers.Res.Ok) return;

        // asking every conversation again would fetch things already held;
        // only the ones moved on, and the ones the server no longer lists
        List<ulong> todo = [];
        lock (lk)
        {
            if (my != gen) return;
            var said = new HashSet<ulong>();
            foreach (Dictionary<string, object?> h in (object?[])whispers.Body["convs"]!)
            {
                ulong who = (ulong)h["uid"]!, last = (ulong)h["last_msg"]!;
                said.Add(who);
                // Skipped when the newest id held is at least the server's last one: held up to
                // 120 with last_msg 120 is skipped, while last_msg 125 is fetched.
                if (convs.TryGetValue(who, out SortedList<ulong, ChatMsg>? have) && have.Count > 0
                    && have.Keys[^1] >= last) continue;
                todo.Add(who);
            }
            // A conversation held here that the server no longer lists is asked for again too.
            foreach (ulong u in convs.Keys) if (!said.Contains(u)) todo.Add(u);
        }
        foreach (ulong who in todo)
        {
            var ar = await ReadAsync("chat.hist", new(){ ["conv"] = new Conv(SocialConv.Whisper, who), ["before"] = 0UL, ["count"] = HistMax });
            // A failed history read skips that one peer and goes on with the rest.
            if (!ar.Res.Ok) continue;
            lock (lk)
            {
                if (my != gen) return;
                // Put ignores ids already held, so a history overlapping what is here files only
                // the new messages.
                foreach (var w in (object?[])ar.Body["msgs"]!) Put(ChatMsg.Of((Dictionary<string, object?>)w!));
            }
            Changed?.Invoke();
        }
    }

    private const int ReadTries = 3;
    private const int HistMax = 50;
    /// <summary>
    /// Public so the window knows that no more than 300 messages per peer are ever held.
    /// </summary>
    public const int Keep = 300; // each conversation holds this many, no matter how large its history

    // files a whisper under its peer, ordered by id, the oldest dropped
    // past Keep; true only when it was not already held
    private bool Put(ChatMsg m)
    {
        if (m.Kind != SocialConv.Whisper || m.Peer == 0) return false; // a channel has no list here, and neither does a thread
        if (!convs.TryGetValue(m.Peer, out SortedList<ulong, ChatMsg>? l)) convs[m.Peer] = l = [];
        // The id is mapped even when the message is already held, which keeps PeerOfMsg answering
        // for it.
        msgPeer[m.Id] = m.Peer;
        if (l.ContainsKey(m.Id)) return false;
        l[m.Id] = m;
        // The oldest ids go first, and their msgPeer rows go with them, so PeerOfMsg gives 0 for a
        // trimmed message.
        while (l.Count > Keep) { msgPeer.Remove(l.Keys[0]); l.RemoveAt(0); }
        return true;
    }

    // ---- pushes ----

    private void OnPush(Frame f)
    {
        switch (f.Line.Op)
        {
            case OpS2C.ChatMsg:
            {
                // the log is capped on this end, and a message already held is not announced again
                ChatMsg m = ChatMsg.Of((Dictionary<string, object?>)f.Args["msg"]!);
                bool put; lock (lk) put = Put(m);
                // Our own whispers echoed back are filed but never raised as Whisper; Changed is
                // raised even for a duplicate.
                if (put && !Mine(m)) Whisper?.Invoke(m);
                Changed?.Invoke();
                return;
            }
            case OpS2C.FriendEv:
            {
                // The wire gives integers boxed as long, and unboxing straight to int would throw,
                // hence the two casts.
                int rel = (int)(long)f.Args["rel"]!; var c = Card.Of((Dictionary<string, object?>)f.Args["card"]!);
                int was;
                lock (lk)
                {
                    // A player not held yet reports his old standing as 255, the same value a
                    // removal sends.
                    was = people.TryGetValue(c.Uid, out Person? old) ? old.Rel : SocialRel.None;
                    // 255 is not a standing: out of the lists, gone
                    if (rel == SocialRel.None) people.Remove(c.Uid);
                    else people[c.Uid] = new(rel, c, old?.Rel == rel ? old.Since : System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                }
                // Raised outside the lock, old standing first: 255 to 0 for someone new, 2 to 255
                // for someone removed.
                Relation?.Invoke(was, rel, c);
                Changed?.Invoke();
                return;
            }
            case OpS2C.FriendInvite:
            {
                // the kind is the switch — 1 asks us in, 2 withdraws,
                // anything else is left alone
                int kind = (int)(long)f.Args["kind"]!; var c = Card.Of((Dictionary<string, object?>)f.Args["card"]!);
                Invite? i = null;
                lock (lk)
                {
                    // A second invitation from the same player replaces the first and its key.
                    if (kind == SocialInvite.Got) invites[c.Uid] = i = new(c, (string)f.Args["key"]!, (long)f.Args["until"]!);
                    else if (kind == SocialInvite.Gone) invites.Remove(c.Uid);
                    else return;
                }
                if (i != null) Invited?.Invoke(i);
                Changed?.Invoke();
                return;
            }
        }
    }

    // ---- writes ----

    // turns an invitation down; its row goes only once the server agreed
    public async Task<Res> DeclineInviteAsync(ulong from)
    {
        // A single try, not ReadAsync, so a busy answer goes back to the caller as it is.
        Res r = (await net.RequestAsync("friend.invite_decline", new() { ["uid"] = from })).Res;
        if (r.Ok) { lock (lk) invites.Remove(from); Changed?.Invoke(); }
        return r;
    }

    // the launch arguments that join his party — null when the key is not
    // 32 lowercase hex digits or the server name is not a short plain word,
    // so nothing unread reaches the command line
    public static string? InviteArgs(Invite i)
    {
        // Both checks run (& rather than &&): an uppercase key, or a server name like "eu west"
        // with its space, gives null.
        bool key = i.Key.Length == 32 && i.Key.All(ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f');
        bool server = i.From.Server.Length is > 0 and <= 16
            && i.From.Server.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_');
        if (!(key & server)) return null;
        // For example a valid key with server "eu-1" gives "+party <key> +server eu-1".
        return $"+party {i.Key} +server {i.From.Server}";
    }

    public async Task<Res> RequestAsync(ulong uid, string name)
        => (await net.RequestAsync("friend.request", new() { ["uid"] = uid, ["name"] = uid == 0 ? name : "" })).Res;
    // a request by what was typed: found first — an email, a social id with '#', else a character
    // name (search_by 3, 1, 2) — then asked by uid; the friend is built from the search reply
    public async Task<(Res res, Friend? f)> RequestAsync(string query)
    {
        var (r, uid, tag, cname) = await SearchAsync(MainForm.LooksEmail(query) ? 3 : query.Contains('#') ? 1 : 2, query);
        return r.Ok ? (await RequestAsync(uid, ""), new Friend(uid, tag, cname, "", 0, 0, false, "", "")) : (r, null);
    }
    public async Task<Res> AcceptAsync(ulong uid)
        => (await net.RequestAsync("friend.accept", new() { ["uid"] = uid })).Res;
    public async Task<Res> RemoveAsync(ulong uid)
        => (await net.RequestAsync("friend.remove", new() { ["uid"] = uid })).Res;
    public async Task<Res> BlockAsync(ulong uid, string name)
        => (await net.RequestAsync("friend.block", new() { ["uid"] = uid, ["name"] = uid == 0 ? name : "" })).Res;

    public async Task<(Res res, ulong uid, string tag, string cname)> SearchAsync(int by, string q)
    {
        // 255 is the longest strin a field can carry on the wire
        var r = await net.RequestAsync("friend.search", new() { ["search_by"] = (long)by, ["query"] = q.Length > 254 ? q[..254] : q });
        // On failure the uid is 0 and both strings are empty.
        return r.Res.Ok ? (r.Res, (ulong)r.Body["uid"]!, (string)r.Body["social_id"]!, (string)r.Body["char_name"]!) : (r.Res, 0, "", "");
    }

    public async Task<(Res res, Prefs? prefs)> PrefsAsync()
    {
        // Settings are a read, so a busy answer is retried up to three times like the lists are.
        var rr = await ReadAsync("friend.prefs", new());
        return rr.Res.Ok ? (rr.Res, new((bool)rr.Body["email_search"]!, (int)(long)rr.Body["requests"]!,
            (bool)rr.Body["appear_offline"]!, (bool)rr.Body["chan_near"]!)) : (rr.Res, null);
    }

    /// <summary>
    /// A single try, so a busy answer comes back to the caller rather than being retried.
    /// </summary>
    public async Task<Res> PrefsSetAsync(Prefs p) => (await net.RequestAsync("friend.prefs_set", new()
        { ["email_search"] = p.Email, ["requests"] = (long)p.Requests, ["appear_offline"] = p.Hidden, ["chan_near"] = p.Near })).Res;

    public async Task<Res> ReportAsync(ulong msgId, int why, string note)
        => (await net.RequestAsync("chat.report", new() { ["msg_id"] = msgId, ["why"] = (long)why, ["note"] = note.Length > 120 ? note[..120] : note })).Res;

    // a friend's own place — "town" exactly or a zone number after the last colon;
    // anything else is left unread rather than guessed
    public static (bool town, int zone) WhereOf(string where)
        => where == "town" ? (true, 0)
            : where.LastIndexOf(':') is int c && c > 0 && int.TryParse(where[(c + 1)..], out int z) ? (false, z)
            : (false, 0);

    public async Task<(Res res, ulong id)> WhisperAsync(ulong peer, string name, string text)
    {
        var r = await net.RequestAsync("chat.whisper", new() { ["uid"] = peer, ["name"] = peer == 0 ? name : "", ["text"] = text });
        // A failed whisper reports id 0; the message itself is filed only when its push arrives.
        return (r.Res, r.Res.Ok ? (ulong)r.Body["msg_id"]! : 0UL);
    }

    // one person on the lists: his standing, his card, and since when
    public sealed record Person(int Rel, Card Card, long Since);

    // a site friend's card as the client reads it: class as the word the art
    // is keyed by
    public sealed record Friend(ulong Uid, string Tag, string Char, string Cls, int Lvl,
        int St, bool Away, string Server, string Where)
    {
        /// <summary>
        /// Any nonzero St counts as online, whatever Away says.
        /// </summary>
        public bool Online => St != CardSt.Offline;
        /// <summary>
        /// A class number outside 1 to 7 leaves Cls empty.
        /// </summary>
        public static Friend Of(Card c) => new(c.Uid, c.Tag, c.Char, ClassKey(c.Cls), c.Lvl, c.St, c.Away, c.Server, c.Where);
    }
    public sealed record Prefs(bool Email, int Requests, bool Hidden, bool Near);
}
