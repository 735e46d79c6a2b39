/*
 * Keeps one social-server connection alive and carries request/reply traffic over it. Start runs
 * RunAsync on the thread pool, which repeats: set Connecting, make one connection attempt, then
 * use its (next, wait, wasReady) result to resume, open a new session, retry with a renewed token,
 * or stop, waiting between attempts. RequestAsync encodes each request under lk with the next
 * sequence number and parks its completion in pending, while sendGate orders every write on the
 * socket, including the ping and ack frames from the per-socket loops. Stop cancels the run,
 * aborts the socket, clears session state and completes every parked request with Reply.Lost.
 */
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using static AlmeRen.SProto;

namespace AlmeRen;

/// <summary>소셜 서버 클라이언트.
///   한 가닥의 WebSocket. 끊기면 여기가 다시 붙고, 위는 Changed만 본다.
///   결과는 UI 컨텍스트로만 전달.</summary>
public sealed partial class SocialNet : IDisposable
{
    /// <summary>
    /// Set ignores Connecting while Stopped, so a denial stays visible until Stop (Off) or Ready
    /// replaces it.
    /// </summary>
    public enum State { Off, Connecting, Ready, Stopped }
    public sealed record Token(string Value, DateTime ExpUtc);

    public event Action? Changed;     // UI 컨텍스트. 상태는 Now로 묻는다.
    public event Action? Opened;      // Ready 되는 순간
    public event Action<SCodec.Frame>? Pushed;  // UI 컨텍스트

    public State Now { get; private set; } = State.Off;
    public Card? Me { get; private set; }
    public int StopCode { get; private set; }
    public string StopText { get; private set; } = "";

    /// <summary>
    /// These are local result codes for replies the server never gave; Presence checks them to tell
    /// a dropped link from a refusal.
    /// </summary>
    public const int LostCode = -1, NotConnected = -2;

    /// <summary>RequestAsync의 답 — Lost는 답을 못 받음, NotSent는 보내지 못함</summary>
    public sealed record Reply(SCodec.Res Res, Dictionary<string, object?> Body)
    {
        public static readonly Reply Lost = new(new(LostCode, 0, ""), SCodec.NoArgs);
        public static readonly Reply NotSent = new(new(NotConnected, 0, ""), SCodec.NoArgs);
    }
    public Action<string>? Log;

    // 시험 끼움새 — 기본값은 그대로 쓰는 것
    public Func<ISocialSocket> NewSocket = () => new WsSocket();
    public Func<DateTime> UtcNow = () => DateTime.UtcNow;
    /// <summary>토큰을 청한다 — true면 새로 받는다. null이면 받지 못한 것</summary>
    readonly Func<bool, CancellationToken, Task<Token?>> token;
    /// <summary>
    /// Used for the reconnect waits and both per-socket loops, so cancelling their token ends any
    /// pending wait.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay = Task.Delay;
    /// <summary>
    /// Example: with a token expiring at 12:00:00, renewal starts at 11:59:00.
    /// </summary>
    public static readonly TimeSpan ReauthLead = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Captured when the object is constructed, so Changed and Pushed reach the UI only if it is
    /// built on the UI thread; when it is null, Post runs handlers inline.
    /// </summary>
    readonly SynchronizationContext? ui = SynchronizationContext.Current;

    public SocialNet(Func<string> url, Func<bool, CancellationToken, Task<Token?>> token)
    { this.url = url; this.token = token; }

    readonly Func<string> url;
    CancellationTokenSource? cts;
    ISocialSocket? ws;

    // 공유 상태 — 읽기 쓰기는 lk
    readonly object lk = new();
    string sid = "";      // 다시 붙을 때 쓰는 세션 — 비우면 새로 접속
    bool ready;           // 요청을 보내도 되는가
    /// <summary>
    /// Keyed by request sequence number; the encoded frame is kept next to the completion so it
    /// stays available after the first send.
    /// </summary>
    readonly SortedDictionary<uint, (byte[] f, TaskCompletionSource<Reply> t)> pending = new();
    readonly SemaphoreSlim sendGate = new(1, 1);  // 인코드+보내기 묶음 — await라서 SemaphoreSlim
    /// <summary>
    /// received is the count reported in sess.ack; lastSeq is the last sequence number given to a
    /// request; Stop resets both to 0.
    /// </summary>
    uint received, lastSeq;
    int pingSec = 15, resumeSec = 300;
    DateTime lostAt;
    DateTime tokenExp = DateTime.MaxValue;  // 만료 추적 — 모르면 재서명 안 한다
    /// <summary>
    /// Compared by reference against the socket passed to StartLoops.
    /// </summary>
    object? loopsFor;     // ping/재서명 판 식별 — 소켓마다 한 번

    /// <summary>
    /// url is called on every check, so this can change while the app runs.
    /// </summary>
    public bool Configured => url() != "";
    public uint Received { get { lock (lk) return received; } }

    #region 켜고 끄기

    /// <summary>앱이 돌 때 한 번. 대상 없으면 올리지 않는다</summary>
    public void Start()
    {
        // A second Start does nothing while cts is set; Stop clears cts, so Start after Stop
        // begins a fresh run.
        if (!Configured || cts != null) return;
        cts = new();
        var ct = cts.Token;
        _ = Task.Run(() => RunAsync(ct));  // 창이 서는 길을 막지 않도록 올리자마자 돌아온다
    }

    /// <summary>끄기 — 로그아웃 등</summary>
    public void Stop()
    {
        // Cancelling before the abort lets RunAsync see the cancellation and exit instead of
        // treating the abort as a drop.
        cts?.Cancel(); cts = null;
        try { ws?.Abort(); } catch (ObjectDisposedException) { }
        List<TaskCompletionSource<Reply>> orphans;
        lock (lk)
        {
            // With sid empty and lastSeq at 0, the next Start opens a new session and numbers
            // requests from 1.
            sid = ""; received = 0; lastSeq = 0; ready = false;
            orphans = pending.Values.Select(p => p.t).ToList(); pending.Clear();
        }
        // Completed outside lk; each completion was created with RunContinuationsAsynchronously,
        // so waiting callers do not run inside this loop.
        foreach (var t in orphans) t.TrySetResult(Reply.Lost);
        Me = null;
        Set(State.Off);
    }
    public void Dispose() => Stop();

    #endregion
    #region 보내고 기다리기

    /// <summary>요청 줄 한 번 보내고 답을 기다린다.
    ///   붙어 있지 않으면 NotSent.</summary>
    public async Task<Reply> RequestAsync(string line, Dictionary<string, object?> args)
    {
        // Only request lines are accepted here; notifications go through SendGated without a
        // reply.
        var ln = SCodec.C2S(line);
        if (ln.Kind != LineKind.Req) throw new ArgumentException($"{line} 은 요청 줄이 아님");
        var done = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Holding the gate across numbering and sending keeps frames in sequence order; otherwise
        // two callers could take 5 and 6 and send 6 first.
        await sendGate.WaitAsync();   // 인코드+보내기 묶음 — await라서 lock으로는 못 두른다
        try
        {
            ISocialSocket s; byte[] f;
            lock (lk)
            {
                // Nothing is parked and no number is used when the link is not ready.
                if (!ready || ws == null) return Reply.NotSent;
                // Encoding with lastSeq + 1 before incrementing means a rejected argument set uses
                // no sequence number.
                try { f = SCodec.Encode(ln, lastSeq + 1, args); }
                catch (ArgumentException) { return new(new(Reason.BAD, 0, ""), SCodec.NoArgs); }  // 잘못된 인자 — 보내지 않음
                pending[++lastSeq] = (f, done);
                s = ws;   // 보내기는 lock 밖에서 한다
            }
            // SendRaw swallows socket errors, so after a failed send the request stays in pending
            // and the await below lasts until that entry is completed, for instance with Lost by
            // Stop.
            await SendRaw(s, f);
        }
        finally
        {
            sendGate.Release();
        }
        // Awaited after the gate is released, so other senders are not blocked while this one
        // waits for its reply.
        return await done.Task;
    }

    #endregion
    #region 붙기 주인

    async Task RunAsync(CancellationToken ct)
    {
        // Seconds; doubles after each plain retry and is capped at 30, giving waits of 1, 2, 4, 8,
        // 16, 30, 30.
        int backoff = 1;
        bool tokenRetried = false, quickHello = false;  // 새 토큰 재시도는 한 번뿐 / hello는 첫 번만 곧장
        Next next = Next.Resume;
        while (!ct.IsCancellationRequested)
        {
            lock (lk) { if (ct.IsCancellationRequested) break; Set(State.Connecting); }
            (Next next, int wait, bool wasReady) r;
            // The first flag is true only for FreshHello and the second for anything except
            // Resume; any other exception counts as a plain drop that resumes after a backoff
            // wait.
            try { r = await OnceAsync(next == Next.FreshHello, next != Next.Resume, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) when (e is not OperationCanceledException)
            { r = (Next.Resume, 0, false); }
            if (ct.IsCancellationRequested) return;
            // tokenRetried is cleared only when a ready round ended for a reason other than token
            // refusal, so two token refusals in a row stop the run even with a Ready in between.
            if (r.wasReady) { backoff = 1; quickHello = false; if (r.next != Next.FreshHello) tokenRetried = false; }
            if (r.next == Next.FreshHello && tokenRetried) { Stopped(Deny.TOKEN, ""); return; }  // 새 토큰으로도 거절 — 재시도 않음
            if (r.next == Next.FreshHello) tokenRetried = true;
            if (r.next == Next.Stop) return;
            next = r.next;
            int delay;
            // A wait supplied by a denial overrides backoff without doubling it; the first Hello
            // after a denial goes at once, and later ones use backoff.
            if (r.wait > 0) delay = r.wait;
            else if ((next is Next.Hello or Next.FreshHello) && !quickHello) { delay = 0; quickHello = true; }
            else { delay = backoff; backoff = Math.Min(backoff * 2, 30); }
            Log?.Invoke($"social 다시 붙기 {next} · {delay}초 뒤");
            // Cancellation during the wait leaves the loop without setting Connecting again.
            try { if (delay > 0) await Delay(TimeSpan.FromSeconds(delay), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Resume reuses sid; Hello and FreshHello start a new session, and FreshHello also asks for a
    /// renewed token; Stop ends RunAsync.
    /// </summary>
    enum Next { Resume, Hello, FreshHello, Stop }

    #endregion
    #region 거절받음
    (Next next, int wait, bool wasReady) DenyNext(int code, int wait, string text, bool wasReady)
    {
        // Every branch clears sid, so no denial is followed by a resume; codes 8 and 9 without a
        // positive wait fall to the default and stop the run.
        switch (code)
        {
            case Deny.TOKEN:   // 토큰 거절 — 새 토큰으로 다시
                lock (lk) sid = "";
                return (Next.FreshHello, 0, wasReady);
            case Deny.NOSESSION:
                lock (lk) sid = "";
                return (Next.Hello, 0, wasReady);
            case Deny.MAINT or Deny.ADMIN when wait > 0:  // wait를 싣고 오면 기다렸다 새로 붙기
                lock (lk) sid = "";
                return (Next.Hello, wait, wasReady);
            default:
                lock (lk) sid = "";
                Stopped(code, text);
                return (Next.Stop, 0, wasReady);
        }
    }

    #endregion
    #region ping·재서명 — ready 후 판 하나. 닫히면 같이 멎는다
    /// <summary>
    /// Both loops run unobserved and end through ct; ReauthLoop can also end by itself.
    /// </summary>
    void StartLoops(ISocialSocket sock, CancellationToken ct)
    {
        if (Interlocked.Exchange(ref loopsFor, sock) == sock) return;  // 한 소켓에 한 번만
        _ = PingLoop(sock, ct);
        _ = ReauthLoop(ct);
    }

    /// <summary>
    /// Each period sends a ping and then an ack to the socket the loop was started for, not to
    /// whatever ws holds later.
    /// </summary>
    async Task PingLoop(ISocialSocket sock, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Delay(TimeSpan.FromSeconds(pingSec), ct);
                // Read under lk before the ping, so the ack reports a count taken at that moment.
                uint r; lock (lk) r = received;
                // The cast keeps only the low 32 bits of the tick count.
                await SendGated(sock, SCodec.Notify("conn.ping", new() { ["client_ms"] = (uint)Environment.TickCount64 }));
                await SendGated(sock, SCodec.Notify("sess.ack", new() { ["recv"] = r }));
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Sleeps until ReauthLead before tokenExp, then asks for a new token and sends sess.reauth; on
    /// success the loop repeats using the new expiry.
    /// </summary>
    async Task ReauthLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                DateTime exp; lock (lk) exp = tokenExp;
                if (exp == DateTime.MaxValue) return;   // 만료를 모르면 재서명하지 않는다
                // Example: expiry 12:00, lead 60 s, now 11:50 gives a 9-minute wait; if already
                // within the lead, renewal starts at once.
                var wait = exp - ReauthLead - UtcNow();
                if (wait > TimeSpan.Zero) await Delay(wait, ct);
                bool done = false;
                // At most two attempts, and the second happens only when the first was refused
                // with reason 4007; each attempt asks for a new token.
                for (int i = 0; i < 2 && !done; i++)
                {
                    var tok = await token(true, ct);
                    if (tok == null) return;   // 토큰을 못 받으면 그만둔다 — 끊지는 않는다
                    var replyAuth = await RequestAsync("sess.reauth", new() { ["token"] = tok.Value });
                    if (replyAuth.Res.Ok) { lock (lk) tokenExp = tok.ExpUtc; done = true; }
                    else if (replyAuth.Res.Rsn != Reason.SOCIAL_TOKEN) return;  // 4007이면 한 번 더
                }
                // After two failed attempts the run is stopped and the socket aborted; cts is not
                // cleared, so Start does nothing until Stop is called.
                if (!done) { Stopped(Deny.TOKEN, ""); cts?.Cancel(); try { ws?.Abort(); } catch (ObjectDisposedException) { } return; }
            }
        }
        catch (OperationCanceledException) { }
    }

    // 보내기는 sendGate로 한 번에 하나씩
    async Task SendGated(ISocialSocket s, byte[] f) { await sendGate.WaitAsync(); try { await SendRaw(s, f); } finally { sendGate.Release(); } }

    #endregion

    // 보내기 중의 소켓 오류는 삼킨다
    static async Task SendRaw(ISocialSocket? s, byte[] f) { if (s == null) return; try { await s.SendAsync(f, CancellationToken.None); } catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException) { } }
    /// <summary>
    /// Returns null either when the socket gives null or when nothing arrives within idle;
    /// cancellation of the outer ct is rethrown.
    /// </summary>
    static async Task<byte[]?> ReadAsync(ISocialSocket s, TimeSpan idle, CancellationToken ct)
    {
        using var cc = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cc.CancelAfter(idle);
        try { return await s.ReceiveAsync(cc.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }  // idle 동안 잠잠했다 — 닫힌 것으로 본다
    }

    /// <summary>
    /// Code and text are stored before Set, so Changed handlers read the current values.
    /// </summary>
    void Stopped(int code, string text) { StopCode = code; StopText = text; Set(State.Stopped); }

    // 바뀌면 알림 — Changed는 UI 컨텍스트
    void Set(State s) { if (Now == s && s != State.Ready) return; if (Now == State.Stopped && s == State.Connecting) return; Now = s; Post(() => Changed?.Invoke()); }
    /// <summary>
    /// Set drops repeated states except Ready, so every Ready raises Changed; Post queues handlers
    /// on the UI context when there is one.
    /// </summary>
    void Post(Action a) { if (ui is not null) ui.Post(_ => a(), null); else a(); }

    /// <summary>
    /// Wraps ClientWebSocket with one reused 64 KiB receive buffer.
    /// </summary>
    sealed class WsSocket : ISocialSocket, IDisposable
    {
        readonly ClientWebSocket s = new();
        readonly byte[] buf = new byte[65536];

        public Task ConnectAsync(Uri url, CancellationToken ct) => s.ConnectAsync(url, ct);

        public async Task SendAsync(byte[] msg, CancellationToken ct)
        {
            // A send on a socket that is not open does nothing and raises no error.
            if (s.State == WebSocketState.Open)
                await s.SendAsync(new ArraySegment<byte>(msg), WebSocketMessageType.Binary, true, ct);
        }

        // 2바이트 이상인 바이너리 메시지 하나 — 닫힘이나 버퍼를 넘는 메시지는 null
        public async Task<byte[]?> ReceiveAsync(CancellationToken ct)
        {
            int len;
            WebSocketReceiveResult r;
            do
            {
                len = 0;
                do
                {
                    // A message that fills the whole buffer without ending is treated like a
                    // close, so a message can be at most 65536 bytes.
                    if (len >= buf.Length) return null;
                    r = await s.ReceiveAsync(new ArraySegment<byte>(buf, len, buf.Length - len), ct);
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    len += r.Count;
                } while (!r.EndOfMessage);
            } while (r.MessageType != WebSocketMessageType.Binary || len < 2);
            // Copied so the next receive cannot overwrite the returned bytes.
            return buf.AsSpan(0, len).ToArray();
        }

        public void Abort() => s.Abort();

        public void Dispose() => s.Dispose();
    }
}
