/*
 * Tracks whether the player is active (mode 1) or idle (mode 2) and reports changes to the server
 * with sess.mode. Tick picks the wanted mode from idle time and starts a send only when the
 * connection is Ready, the wanted mode differs from the one last accepted, no send is in flight
 * and no retry wait is pending. Each Opened resets the accepted mode to 1, so a change is sent
 * again after each reconnect.
 */
namespace AlmeRen;

/// <summary>sess.mode — 지금 게임 중(1)인지 자리를 비웠는지(2)를 서버에 알린다.
///   Tick이 바라는 모드를 정하고, 붙어 있을 때 달라졌으면 보낸다.
///   거절되면 얼마 뒤 다시 보낸다.</summary>
public sealed class Presence
{
    /// <summary>
    /// Example: idle of 9 min 59 s gives mode 1, and 10 min gives mode 2.
    /// </summary>
    public static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan Gather = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan FailWait = TimeSpan.FromSeconds(30);

    readonly SocialNet net;
    readonly object lk = new();
    /// <summary>
    /// held is the mode the server last accepted and want is the mode Tick last chose; both start
    /// at 1, so nothing is sent until the player goes idle.
    /// </summary>
    int held = SProto.SocialMode.Shown, want = SProto.SocialMode.Shown;
    DateTime wantAt = DateTime.MinValue;
    DateTime retryAt = DateTime.MinValue;
    bool busy;

    public Action<string>? Log;

    public int Held { get { lock (lk) return held; } }
    public int Want { get { lock (lk) return want; } }

    public Presence(SocialNet net)
    {
        this.net = net;
        net.Opened += () => { lock (lk) held = SProto.SocialMode.Shown; };  // 붙을 때마다 알린 모드는 기본값으로 되돌린다
    }

    /// <summary>UI 쪽에서 주기적으로 부른다. 바라는 모드가 알린 것과 다르면 보낸다.
    ///   idle — 마지막 입력 뒤로 지난 시간. <see cref="IdleAfter"/> 넘으면 idle.</summary>
    public void Tick(TimeSpan idle)
    {
        var now = net.UtcNow();
        int d = idle >= IdleAfter ? SProto.SocialMode.Away : SProto.SocialMode.Shown;
        lock (lk)
        {
            if (d != want) { want = d; wantAt = now; }  // 바뀐 때를 적는다
            if (busy || want == held || now < retryAt || net.Now != SocialNet.State.Ready) return;
            if (want != SProto.SocialMode.Shown && now - wantAt < Gather) return;  // idle은 Gather만큼 이어져야 보낸다
            busy = true; d = want;
        }
        // Sent with the mode copied under the lock, because want may change before the request is
        // built.
        _ = SendAsync(d);
    }

    async Task SendAsync(int m)
    {
        SocialNet.Reply r;
        // busy is cleared even when the request throws, so later Ticks can send again.
        try { r = await net.RequestAsync("sess.mode", new() { ["mode"] = (long)m }); }
        finally { lock (lk) busy = false; }

        lock (lk)
        {
            // held takes the sent mode even if want changed meanwhile; the next Tick sees the
            // difference and sends again.
            if (r.Res.Ok) { held = m; return; }
            if (r.Res.Rsn is SocialNet.NotConnected or SocialNet.LostCode) return;  // 끊김 — 다시 붙으면 Tick이 다시 보낸다
            // Reason 3 waits Arg milliseconds clamped to 100–5000 (Arg 20 gives 100 ms, Arg 8000
            // gives 5 s); any other refusal waits 30 s.
            retryAt = net.UtcNow() + (r.Res.Rsn == SProto.Reason.BUSY ? TimeSpan.FromMilliseconds(Math.Clamp(r.Res.Arg, 100, 5000)) : FailWait);
        }
        Log?.Invoke($"social sess.mode {m} 거절 {r.Res.Rsn}");
    }
}
