/*
 * Keeps one monitoring session per game server listed by the targets callback, and drives them all
 * from one background loop started by Start. Each pass syncs the session list, opens sessions that
 * are due, then gathers input and process signals once into every live session's accumulator and
 * sends heartbeats for sessions whose interval has passed. A heartbeat that fails stays pending
 * and absorbs later signals until a send succeeds, so counts are kept. Every request goes through
 * PostAsync, which gets a game token from auth. StopAsync cancels the loop, sends one last
 * heartbeat per live session and closes every open one.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;

namespace AlmeRen;

sealed partial class Guard {
    /// <summary>
    /// Meta is the server's base address, and request paths are appended to it. Entries with an
    /// empty Id or Meta are ignored.
    /// </summary>
    public sealed record Target(string Id, string Meta);

    /// <summary>
    /// Values of the reply's "act" field, passed with "why" to onAct. A kick also stops the session
    /// for good.
    /// </summary>
    public const int ActWarn = 1, ActKick = 2;
    /// <summary>
    /// Flags ORed into Beat.Bits. Beat.Add merges them by OR, so a flag set by any pass stays set
    /// until that beat is sent.
    /// </summary>
    const uint BitModule = 1u << 0, BitDebug = 1u << 1, BitJump = 1u << 2, BitInject = 1u << 3, BitRemote = 1u << 4;
    /// <summary>
    /// Compared with the reply's "reason" field. ReasonAuth makes PostAsync retry once with a
    /// refreshed token, and ReasonGone on a 404 heartbeat makes the session reopen.
    /// </summary>
    const int ReasonAuth = 1800, ReasonGone = 1815;
    /// <summary>
    /// RetrySec is the delay before retrying a failed open and also the longest sleep of the loop.
    /// MaxServers caps how many targets are taken.
    /// </summary>
    const int RetrySec = 30, MaxServers = 16;

    readonly Auth auth;
    readonly Func<IReadOnlyList<Target>?> targets;
    readonly string gameDir, ver;
    readonly int pid;
    readonly InputWatch? watch;
    readonly Action<int, int> onAct;
    readonly Action<string> log;
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
    readonly CancellationTokenSource cts = new();
    readonly Dictionary<string, (long Size, DateTime Mtime, string Sum)> sums = [];
    readonly List<Session> sessions = [];
    Task? loop;
    /// <summary>
    /// ids holds every current session Id and is sent with each token request. mods is the module
    /// list from the first live session, set once by Tune.
    /// </summary>
    string[] ids = [], mods = [];
    bool tuned;
    string? modLogged;
    readonly Streak dbgSeen = new(), modSeen = new();
    bool unread;

    [DllImport("kernel32.dll")] static extern bool CheckRemoteDebuggerPresent(nint h, out bool present);

    /// <summary>
    /// An empty Gid means not open. Off marks a session the server opened with a zero or negative
    /// interval, and Kicked marks a kicked session. Either one keeps the loop from reopening the
    /// session or sending beats for it. Due is the next time to open or to beat.
    /// </summary>
    sealed class Session {
        public string Id = "", Meta = "", Gid = "", Nonce = "", Tok = "";
        public int Every;
        public uint Seq;
        public string[] Files = [];
        public Beat Acc = new();
        public bool Kicked, Off;
        public DateTime Due;
        public string[] Mods = [];
        public Beat? Pending;
        public JsonElement? Watch;
        public bool Live => Gid != "" && Every > 0;
    }

    /// <summary>
    /// One heartbeat's payload. Add sums the counters, keeps the larger MaxPx and ORs the bits, so
    /// several passes fold into one beat.
    /// </summary>
    sealed class Beat {
        public uint Seq, Bits, Clicks, Injected, Jumps, MaxPx;
        public string Proof = "";
        public void Add(Beat d) {
            Bits |= d.Bits;
            Clicks += d.Clicks;
            Injected += d.Injected;
            Jumps += d.Jumps;
            MaxPx = Math.Max(MaxPx, d.MaxPx);
        }
    }

    /// <summary>
    /// The game version is read once here and sent with every open.
    /// </summary>
    public Guard(Auth auth, Func<IReadOnlyList<Target>?> targets, string gameDir, int pid, InputWatch? watch,
           Action<int, int> onAct, Action<string> log) {
        this.auth = auth;
        this.targets = targets;
        this.gameDir = gameDir;
        this.pid = pid;
        this.watch = watch;
        this.onAct = onAct;
        this.log = log;
        ver = GameVersion(gameDir);
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"AlmeRen/{Config.LauncherVersion}");
    }

    /// <summary>
    /// Call once. StopAsync awaits the task stored in loop.
    /// </summary>
    public void Start() => loop = Task.Run(() => RunAsync(cts.Token));

    /// <summary>
    /// The loop is cancelled and awaited first, so the sessions list is no longer changed while the
    /// final beats and closes run. Those use their own 5-second token because cts is already
    /// cancelled. SendBeatAsync skips onAct once cts is cancelled.
    /// </summary>
    public async Task StopAsync() {
        cts.Cancel();
        try {
            if (loop is not null) await loop;
        } catch (OperationCanceledException) { }
        using var end = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try {
            var notify = sessions.Where(s => s.Live).ToList();
            if (notify.Count > 0) {
                Gather(notify);
                foreach (var s in notify) Prepare(s);
                await Task.WhenAll(notify.Select(s => SendBeatAsync(s, end.Token)));
            }
            // Off sessions still hold a Gid, so they are closed here even though they never beat.
            await Task.WhenAll(sessions.Where(s => s.Gid != "").Select(s => CloseAsync(s, end.Token)));
        } catch (OperationCanceledException) { }
        log("감시 끝 " + string.Join(" ", sessions.Select(s => $"{s.Id}:seq={s.Seq}")));
        http.Dispose();
        cts.Dispose();
    }

    /// <summary>
    /// The sleep runs until the earliest due session, clamped to 1 to 30 seconds. A due time 12.4 s
    /// away waits 12.4 s, one already past waits 1 s, one 90 s away waits 30 s, and no candidate
    /// waits 30 s.
    /// </summary>
    async Task RunAsync(CancellationToken ct) {
        try {
            while (!ct.IsCancellationRequested) {
                await SyncAsync(ct);
                var now = DateTime.UtcNow;

                // New sessions carry Due = MinValue, so they open on the first pass after they
                // appear.
                var opening = sessions.Where(s => s.Gid == "" && !s.Kicked && !s.Off && now >= s.Due).ToList();
                if (opening.Count > 0) {
                    await Task.WhenAll(opening.Select(s => OpenAsync(s, ct)));
                    Tune();
                    // Computes Sum once for each distinct file named by the sessions just opened.
                    foreach (var f in opening.Where(s => s.Live).SelectMany(s => s.Files).Distinct()) Sum(f);
                }

                now = DateTime.UtcNow;
                var beat = sessions.Where(s => s.Live && now >= s.Due).ToList();
                if (beat.Count > 0) {
                    // Signals go into every live session, not only the due ones, so a session that
                    // is not due keeps accumulating until its own beat.
                    Gather(sessions.Where(s => s.Live));
                    foreach (var s in beat) {
                        Prepare(s);
                        // Due is set before sending, so a failed send waits a full interval before
                        // its pending beat is tried again.
                        s.Due = now.AddSeconds(s.Every);
                    }
                    await Task.WhenAll(beat.Select(s => SendBeatAsync(s, ct)));
                }

                // Unopened sessions count through their retry time. Off and kicked sessions are
                // left out.
                var next = sessions.Where(s => !s.Kicked && !s.Off && (s.Gid == "" || s.Every > 0))
                    .Select(s => s.Due).DefaultIfEmpty(DateTime.MaxValue).Min();
                var wait = next == DateTime.MaxValue ? RetrySec
                    : Math.Clamp((next - DateTime.UtcNow).TotalSeconds, 1, RetrySec);
                await Task.Delay(TimeSpan.FromSeconds(wait), ct);
            }
        } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A null from targets leaves the sessions unchanged, while an empty list drops them all.
    /// Duplicate Ids keep their first entry.
    /// </summary>
    async Task SyncAsync(CancellationToken ct) {
        var val = targets();
        if (val is null) return;
        var want = val.Where(x => x.Id != "" && x.Meta != "")
            .GroupBy(x => x.Id).Select(g => g.First()).Take(MaxServers)
            .Select(x => x with { Meta = x.Meta.TrimEnd('/') }).ToList();
        // A session is dropped when its Id and Meta pair is no longer wanted. A fresh session for
        // the same Id can be added in the same pass.
        var gone = sessions.Where(s => !want.Any(w => w.Id == s.Id && w.Meta == s.Meta)).ToList();
        foreach (var s in gone) sessions.Remove(s);
        foreach (var w in want.Where(w => !sessions.Any(s => s.Id == w.Id))) {
            sessions.Add(new Session { Id = w.Id, Meta = w.Meta, Due = DateTime.MinValue });
            log("감시 대상 " + w.Id + " 듦");
        }
        // Updated before the closes below, so their token requests already carry the new Id set.
        ids = sessions.Select(s => s.Id).ToArray();
        foreach (var s in gone) log("감시 대상 " + s.Id + " 빠짐");
        await Task.WhenAll(gone.Where(s => s.Gid != "").Select(s => CloseAsync(s, ct)));
    }

    async Task OpenAsync(Session s, CancellationToken ct) {
        var (st, doc) = await PostAsync(s, "/v1/guard/open",
            new { ver, launcher = Config.LauncherVersion.ToString(3) }, ct);
        using (doc) {
            if (st != 200 || doc is null) {
                s.Due = DateTime.UtcNow.AddSeconds(RetrySec);
                log($"감시 열기 실패 {s.Id} {st}");
                return;
            }
            var r = doc.RootElement;
            s.Gid = Str(r, "gid");
            s.Nonce = Str(r, "nonce");
            s.Every = Int(r, "every_sec");
            s.Files = Strs(r, "files");
            s.Mods = [.. Strs(r, "mods").Select(m => m.Trim().ToLowerInvariant()).Where(m => m != "")];
            s.Watch = r.TryGetProperty("watch", out var w) && w.ValueKind == JsonValueKind.Object ? w.Clone() : null;
            s.Seq = 0;
            s.Pending = null;
            // A reopen starts from zero sequence, with no pending beat and an empty accumulator.
            s.Acc = new Beat();
            // 답에 gid 가 없으면 등록이 받아들여진 게 아니다 — 감시 없이 켜진 게임으로 보이지 않게 재시도.
            if (s.Gid == "") {
                s.Due = DateTime.UtcNow.AddSeconds(RetrySec);
                log("감시 열기 답에 gid 없음 " + s.Id);
                return;
            }
            // every_sec 가 0 이하면 이 세션의 감시는 꺼진 것이다.
            if (s.Every <= 0) s.Off = true;
            // At least one second, even for an Off session.
            s.Due = DateTime.UtcNow.AddSeconds(Math.Max(1, s.Every));
            log($"감시 열림 {s.Id} 주기={s.Every}초 파일={s.Files.Length} 모듈={s.Mods.Length}");
        }
    }

    // 서버에서 받은 표는 모든 세션이 같으니 살아 있는 첫 세션 것으로 한 번만 맞춘다.
    void Tune() {
        // If no session is live yet, tuned stays false and a later open tries again.
        if (tuned) return;
        var live = sessions.FirstOrDefault(x => x.Live);
        if (live is null) return;
        tuned = true;
        mods = live.Mods;
        if (watch is not null && live.Watch is { } w)
            watch.Apply(Int(w, "path_ms"), Int(w, "jump_px"), Int(w, "win_sec"), Int(w, "jump_min"), Int(w, "jump_pct"));
    }

    async Task CloseAsync(Session s, CancellationToken ct) {
        var gid = s.Gid;
        // Gid is cleared before awaiting, so the loop already treats the session as closed. The
        // reply is discarded.
        s.Gid = "";
        (await PostAsync(s, "/v1/guard/close", new { gid }, ct)).Doc?.Dispose();
    }

    void Prepare(Session s) {
        // ??= keeps an unsent beat's Seq and Proof. Seq is raised before ProofNow runs, so the
        // proof covers the new number. If seq 4 fails, the next Prepare folds new counts into seq
        // 4, which is sent again with the same proof.
        var pending = s.Pending ??= new Beat { Seq = ++s.Seq, Proof = ProofNow(s) };
        pending.Add(s.Acc);
        s.Acc = new Beat();
    }

    async Task SendBeatAsync(Session s, CancellationToken ct) {
        if (s.Pending is not { } beat) return;
        var (st, doc) = await PostAsync(s, "/v1/guard/beat",
            new { gid = s.Gid, seq = beat.Seq, proof = beat.Proof, bits = beat.Bits,
                  input = new { clicks = beat.Clicks, injected = beat.Injected, jumps = beat.Jumps, max_px = beat.MaxPx } }, ct);
        using (doc) {
            // The server no longer knows this gid. The pending beat is dropped and Due = MinValue
            // reopens the session on the next pass.
            if (st == 404 && doc is not null && Int(doc.RootElement, "reason") == ReasonGone) {
                s.Gid = "";
                s.Pending = null;
                s.Due = DateTime.MinValue;
                log("감시 세션 없음 " + s.Id + " — 다시 연다");
                return;
            }
            // The beat stays pending and is merged with later signals.
            if (st != 200 || doc is null) {
                log($"감시 하트비트 실패 {s.Id} {st} seq={beat.Seq}");
                return;
            }
            s.Pending = null;
            // The new nonce feeds the next ProofNow.
            s.Nonce = Str(doc.RootElement, "nonce");
            var act = Int(doc.RootElement, "act");
            var why = Int(doc.RootElement, "why");
            // No close is sent. Kicked keeps the session from reopening.
            if (act == ActKick) { s.Gid = ""; s.Kicked = true; }
            if (act > 0 && !cts.IsCancellationRequested) {
                log($"감시 조치 {s.Id} ={act} 사유={why}");
                onAct(act, why);
            }
        }
    }

    // 입력·프로그램 신호를 모아 살아 있는 세션 모두에 싣는다.
    void Gather(IEnumerable<Session> live) {
        var f = new Beat();
        // Take's five values fill the counters and bits. Injected input always sets BitInject.
        if (watch is { } w) {
            var (c, i, j, m, over) = w.Take();
            f.Clicks = c;
            f.Injected = i;
            f.Jumps = j;
            f.MaxPx = m;
            if (over) f.Bits |= BitJump;
            if (i > 0) f.Bits |= BitInject;
            if (w.Remote) f.Bits |= BitRemote;
        }

        try {
            // If the game process is gone or cannot be queried, only the input values are sent.
            using var p = Process.GetProcessById(pid);
            if (!p.HasExited) {
                // The raw debugger answer goes through dbgSeen.See, and only its result sets the
                // bit.
                if (dbgSeen.See(CheckRemoteDebuggerPresent(p.Handle, out var d) && d)) f.Bits |= BitDebug;
                // Modules are checked first. Running programs are scanned only when no module
                // matched, and nothing is scanned while mods is empty.
                var hit = mods.Length == 0 ? null : ModuleHit(p) ?? ProgramHit();
                if (modSeen.See(hit is not null)) {
                    f.Bits |= BitModule;
                    // 걸린 이름이 바뀔 때만 한 줄 남긴다.
                    if (hit != modLogged) {
                        modLogged = hit;
                        log("감시 신호 프로그램=" + hit);
                    }
                }
            }
        } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) {
        }

        foreach (var s in live) s.Acc.Add(f);
    }

    // 로드된 모듈 이름만 본다.
    string? ModuleHit(Process p) {
        foreach (ProcessModule m in p.Modules) {
            // Returns the first matching module name. Every module object is disposed.
            using (m) if (GuardScan.Hit(m.ModuleName, mods)) return m.ModuleName;
        }
        return null;
    }

    // 실행 중인 프로세스 이름도 본다.
    string? ProgramHit() {
        string? hit = null;
        foreach (var p in Process.GetProcesses()) {
            using (p) {
                // The loop goes on after a hit, so every Process object still gets disposed.
                if (hit is not null) continue;
                try {
                    if (GuardScan.Hit(p.ProcessName, mods)) hit = p.ProcessName;
                } catch (InvalidOperationException) { }
            }
        }
        return hit;
    }

    // 증명은 그 시점의 파일 합으로 만든다.
    string ProofNow(Session s) {
        // Each Sum result is either a value or null for an unreadable file.
        var rows = s.Files.Select(f => (f, Sum(f))).ToList();
        var bad = rows.Any(g => g.Item2 is null);
        if (bad && cts.IsCancellationRequested) log("감시 증명 파일을 다 세기 전에 끝남 — 증명을 비워 보냄");
        // 읽힘 여부가 바뀔 때만 로그를 남긴다.
        else if (bad != unread) {
            unread = bad;
            log(bad
                ? "감시 증명 파일을 읽지 못함 " + string.Join(",", rows.Where(g => g.Item2 is null).Select(g => g.Item1)) + " — 증명을 비워 보냄"
                : "감시 증명 파일을 다시 읽음");
        }
        return GuardProof.ProofOf(rows, s.Nonce, s.Gid, s.Seq);
    }

    /// <summary>
    /// At most two attempts. The first passes no old token, and the second passes the token just
    /// refused. Status 0 means no token, or a transport or parse failure. The caller owns and
    /// disposes the returned document.
    /// </summary>
    async Task<(int Status, JsonDocument? Doc)> PostAsync(Session s, string path, object body, CancellationToken ct) {
        for (int attempt = 0; attempt < 2; attempt++) {
            // A session already removed from ids, such as one being closed after removal, still
            // adds its own Id.
            var tok = await auth.GameTokenAsync(s.Id, ids.Contains(s.Id) ? ids : [.. ids, s.Id], attempt > 0 ? s.Tok : null, ct);
            if (tok is null) return (0, null);
            s.Tok = tok;
            try {
                using var req = new HttpRequestMessage(HttpMethod.Post, s.Meta + path) { Content = JsonContent.Create(body) };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);
                using var resp = await http.SendAsync(req, ct);
                var data = await resp.Content.ReadAsStringAsync(ct);
                // An empty body is parsed as an empty object, so callers' field reads return
                // defaults.
                var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(data) ? "{}" : data);
                // Only the first refusal is retried. A second auth refusal is returned as is.
                if (attempt == 0 && !resp.IsSuccessStatusCode && Int(doc.RootElement, "reason") == ReasonAuth) {
                    doc.Dispose();
                    continue;
                }
                return ((int)resp.StatusCode, doc);
            } catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException { } &&
                                        (ex is not TaskCanceledException || !ct.IsCancellationRequested)) {
                return (0, null);
            }
        }
        return (0, null);
    }

    /// <summary>
    /// Missing fields or wrong types give "", 0 or an empty array. A number that is not an Int32
    /// also gives 0, which reads as no action.
    /// </summary>
    static string Str(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
    static int Int(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n : 0;
    static string[] Strs(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
            ? [.. v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "")]
            : [];

    /// <summary>
    /// Reads the "app" field of version.json in the game folder. A missing or malformed file gives
    /// "".
    /// </summary>
    static string GameVersion(string gameDir) {
        try {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(gameDir, "version.json")));
            return Str(doc.RootElement, "app");
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            return "";
        }
    }

    // 이 PC 를 가리키는 값은 이 기계의 MachineGuid 와 이름으로 만든다.
    public static string MachineValue() {
        try {
            // The 64-bit registry view makes a 32-bit process read the same key. A missing value
            // passes "" to GuardProof.Machine.
            using var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = reg.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return GuardProof.Machine(k?.GetValue("MachineGuid") as string ?? "", Environment.MachineName);
        } catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) {
            return "";
        }
    }

}
