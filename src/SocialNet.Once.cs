/*
 * One connection round of SocialNet: takes a token, opens the socket, says hello (or resume), then
 * reads frames until the link is lost or the server denies it. Replies complete their parked
 * requests by sequence number, pushes go to Pushed, and the result tells RunAsync what to do next.
 */
using System.Net.WebSockets;
using static AlmeRen.SProto;

namespace AlmeRen;

public sealed partial class SocialNet
{
    /// <summary>한 판 붙기. 잃으면 resume_sec 안에서는 이어 붙고, 넘으면 새 세션</summary>
    async Task<(Next next, int wait, bool wasReady)> OnceAsync(bool freshToken, bool newSession, CancellationToken ct)
    {
        var tok = await token(freshToken, ct);
        if (tok == null) return DenyNext(Deny.TOKEN, 0, "", false);   // 토큰이 없으면 거절받은 것과 같다
        string s; uint recv;
        lock (lk) { tokenExp = tok.ExpUtc; if (newSession) sid = ""; s = sid; }
        if (s == "") DropPending();   // 새 세션 — 전 세션의 답은 오지 않는다
        lock (lk) recv = received;
        var sock = NewSocket();
        lock (lk) ws = sock;
        // The loops of this socket end with the round, through their own token.
        using var round = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bool wasReady = false;
        try
        {
            await sock.ConnectAsync(new Uri(url()), ct);
            var hi = s == ""
                ? SCodec.Notify("sess.hello", new() { ["magic"] = Magic, ["min_ver"] = MinVersion, ["ver"] = SProto.Version, ["token"] = tok.Value, ["client"] = SocialKind.Launcher, ["server"] = "" })
                : SCodec.Notify("sess.resume", new() { ["magic"] = Magic, ["min_ver"] = MinVersion, ["ver"] = SProto.Version, ["token"] = tok.Value, ["sid"] = s, ["recv"] = recv });
            await SendGated(sock, hi);
            // 핑 두 번이 지나도록 아무것도 오지 않으면 끊긴 것으로 본다
            while (await ReadAsync(sock, TimeSpan.FromSeconds(pingSec * 2 + 5), ct) is { } msg)
                foreach (var raw in SCodec.Split(msg))
                {
                    var f = SCodec.DecodeS2C(raw);
                    if (SCodec.Counted(raw[0] | raw[1] << 8)) lock (lk) received++;
                    if (f.Reply)
                    {
                        TaskCompletionSource<Reply>? t = null;
                        lock (lk) if (pending.TryGetValue(f.Seq, out var p)) { t = p.t; pending.Remove(f.Seq); }
                        t?.TrySetResult(new(f.Res!, f.Args));
                        continue;
                    }
                    var a = f.Args;
                    switch (f.Line.Op)
                    {
                        case OpS2C.ConnDeny:
                            return DenyNext((int)(long)a["code"]!, (int)(long)a["wait_sec"]!, (string)a["text"]!, wasReady);
                        case OpS2C.ConnPong: break;
                        case OpS2C.SessWelcome:
                            Me = Card.Of((Dictionary<string, object>)a["me"]!);
                            lock (lk) { sid = (string)a["sid"]!; pingSec = (int)(long)a["ping_sec"]!; resumeSec = (int)(long)a["resume_sec"]!; ready = true; }
                            wasReady = true;
                            Set(State.Ready);
                            Post(() => Opened?.Invoke());
                            StartLoops(sock, round.Token);
                            break;
                        case OpS2C.SessResumed:
                        {
                            // 서버가 받지 못한 요청만 다시 보낸다
                            List<byte[]> again; long last = (long)a["last_seq"]!;
                            lock (lk) again = pending.Where(p => p.Key > last).Select(p => p.Value.f).ToList();
                            foreach (var b in again) await SendGated(sock, b);
                            lock (lk) ready = true;
                            wasReady = true;
                            Set(State.Ready);
                            StartLoops(sock, round.Token);
                            break;
                        }
                        default: Post(() => Pushed?.Invoke(f)); break;
                    }
                }
        }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException or InvalidOperationException or SCodec.FormatError) { }
        finally
        {
            round.Cancel();
            lock (lk) { ready = false; if (ws == sock) ws = null; }
            sock.Dispose();
        }
        // 끊겼다 — resume_sec 안이면 이어 붙는다
        lock (lk)
        {
            if (wasReady) lostAt = UtcNow();
            if (sid != "" && UtcNow() - lostAt < TimeSpan.FromSeconds(resumeSec)) return (Next.Resume, 0, wasReady);
        }
        DropPending();
        return (Next.Hello, 0, wasReady);
    }

    /// <summary>세션을 버린다 — 걸린 요청은 Lost로 끝나고 번호는 1부터 다시</summary>
    void DropPending()
    {
        List<TaskCompletionSource<Reply>> orphans;
        lock (lk) { sid = ""; received = 0; lastSeq = 0; orphans = pending.Values.Select(p => p.t).ToList(); pending.Clear(); }
        foreach (var t in orphans) t.TrySetResult(Reply.Lost);
    }
}
