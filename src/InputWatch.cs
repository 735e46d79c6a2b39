/*
 * Counts the mouse input that reaches the watched game, on a thread of its own that pumps
 * messages: a low-level mouse hook sees every event with its injected flag, raw input shows the
 * events that came from no device, and the cursor, sampled every few milliseconds, shows the clicks
 * that land right after a jump. Only input while a window of the watched process is in the
 * foreground counts.
 * A click is a jump when the cursor was at least jumpPx away from the click point pathMs before.
 * A crossing ("over") is jumpMin jump clicks within winSec seconds making at least jumpPct percent
 * of that window's clicks; the window then starts afresh, so steady jumps cross every jumpMin.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace AlmeRen;

sealed class InputWatch : IDisposable {
    const int WhMouseLl = 14, HwndMessage = -3, WmInput = 0xFF, RimTypeMouse = 0;
    const int WmLButtonDown = 0x201, WmRButtonDown = 0x204, WmMButtonDown = 0x207, WmXButtonDown = 0x20B;
    const uint RidevInputSink = 0x100, PmRemove = 1, RidHeader = 0x10000005, LlmhfInjected = 1;

    readonly int pid;
    readonly Thread thread;
    readonly HookProc proc;     // the hook calls it until unhooked, so it stays referenced here
    readonly ManualResetEventSlim ready = new();
    readonly ConcurrentQueue<string> lines = new();
    readonly object gate = new();
    volatile bool stop;
    nint hook;
    /// <summary>Defaults until Apply brings the server's values.</summary>
    int pathMs = 60, jumpPx = 300, winSec = 10, jumpMin = 8, jumpPct = 50;
    /// <summary>Since the last Take.</summary>
    uint clicks, injected, jumps, maxPx;
    bool over;
    long allClicks, allInjected, allJumps, allRaw, overs;
    /// <summary>Cursor positions, each held from its time on; the first is where it was pathMs ago.</summary>
    readonly List<(int T, Point P)> path = [];
    /// <summary>The clicks of the current window, each marked when it was a jump.</summary>
    readonly Queue<(int T, bool Jump)> win = new();

    /// <summary>Returns once the hook is set, so the next input already counts.</summary>
    public InputWatch(int pid) {
        this.pid = pid;
        proc = OnHook;
        thread = new Thread(Run) { IsBackground = true, Name = "InputWatch" };
        thread.Start();
        ready.Wait(2000);
    }

    /// <summary>원격 데스크톱 세션에서 도는지.</summary>
    public bool Remote => SystemInformation.TerminalServerSession;
    public long Jumps { get { lock (gate) return allJumps; } }
    public long Injected { get { lock (gate) return allInjected; } }
    public long RawNoDevice { get { lock (gate) return allRaw; } }

    /// <summary>The counts since the last Take; over tells a crossing since then.</summary>
    public (uint clicks, uint injected, uint jumps, uint maxPx, bool over) Take() {
        lock (gate) {
            var r = (clicks, injected, jumps, maxPx, over);
            clicks = injected = jumps = maxPx = 0;
            over = false;
            return r;
        }
    }

    /// <summary>The server's thresholds; a value of 0 or less keeps the one in use.</summary>
    public void Apply(int pathMs, int jumpPx, int winSec, int jumpMin, int jumpPct) {
        lock (gate) {
            if (pathMs > 0) this.pathMs = pathMs;
            if (jumpPx > 0) this.jumpPx = jumpPx;
            if (winSec > 0) this.winSec = winSec;
            if (jumpMin > 0) this.jumpMin = jumpMin;
            if (jumpPct > 0) this.jumpPct = jumpPct;
            lines.Enqueue($"입력 감시 기준 경로={this.pathMs}ms 점프={this.jumpPx}px 창={this.winSec}초 최소={this.jumpMin} 비율={this.jumpPct}%");
        }
    }

    /// <summary>Hands over the lines the watch thread gathered.</summary>
    public void Drain(Action<string> log) {
        while (lines.TryDequeue(out var s)) log(s);
    }

    public string Summary() {
        lock (gate) return $"입력 감시 합계 pid={pid} 클릭={allClicks} 주입={allInjected} 점프={allJumps} 장치없음={allRaw} 기준넘음={overs} 원격={Remote}";
    }

    public void Dispose() {
        stop = true;
        if (thread != Thread.CurrentThread) thread.Join(1000);
    }

    // 감시 줄: 후크와 원시 입력은 이 줄의 메시지 처리 안에서 불린다.
    void Run() {
        nint wnd = 0;
        try {
            wnd = CreateWindowExW(0, "Message", null, 0, 0, 0, 0, 0, HwndMessage, 0, 0, 0);
            var dev = new RAWINPUTDEVICE { UsagePage = 1, Usage = 2, Flags = RidevInputSink, Target = wnd };
            var raw = wnd != 0 && RegisterRawInputDevices([dev], 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
            hook = SetWindowsHookExW(WhMouseLl, proc, Marshal.GetHINSTANCE(typeof(InputWatch).Module), 0);
            lines.Enqueue($"입력 감시 시작 pid={pid} 후크={(hook != 0 ? "켬" : "실패")} 원시입력={(raw ? "켬" : "실패")}");
            ready.Set();
            while (!stop) {
                while (PeekMessageW(out var m, 0, 0, 0, PmRemove)) {
                    if (m.Message == WmInput) OnRaw(m.LParam);
                    DispatchMessageW(ref m);
                }
                if (GetCursorPos(out var p)) lock (gate) Track(Environment.TickCount, new Point(p.X, p.Y));
                Thread.Sleep(8);
            }
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
            lines.Enqueue("입력 감시 못 함 " + e.Message);
        } finally {
            if (hook != 0) UnhookWindowsHookEx(hook);
            if (wnd != 0) DestroyWindow(wnd);
            ready.Set();
        }
    }

    nint OnHook(int code, nint wp, nint lp) {
        if (code >= 0 && Foreground()) {
            var e = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lp);
            var now = Environment.TickCount;
            lock (gate) {
                if ((e.Flags & LlmhfInjected) != 0) { injected++; allInjected++; }
                var pt = new Point(e.X, e.Y);
                if ((int)wp is WmLButtonDown or WmRButtonDown or WmMButtonDown or WmXButtonDown) Click(now, pt);
                else Track(now, pt);
            }
        }
        return CallNextHookEx(hook, code, wp, lp);
    }

    void OnRaw(nint h) {
        var size = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
        if (GetRawInputData(h, RidHeader, out var hd, ref size, size) == uint.MaxValue) return;
        if (hd.Type == RimTypeMouse && hd.Device == 0 && Foreground()) lock (gate) allRaw++;
    }

    bool Foreground() {
        GetWindowThreadProcessId(GetForegroundWindow(), out var p);
        return p == pid;
    }

    // gate 를 쥔 채로: 새 자리면 적고, pathMs 전의 자리 하나만 남기고 앞을 버린다.
    void Track(int now, Point p) {
        if (path.Count == 0 || path[^1].P != p) path.Add((now, p));
        while (path.Count > 1 && now - path[1].T >= pathMs) path.RemoveAt(0);
    }

    // gate 를 쥔 채로: 누른 자리와 pathMs 전 자리의 거리로 점프를 가리고, 창 안의 몫으로 기준넘음을 본다.
    void Click(int now, Point pt) {
        Track(now, pt);
        var from = path[0].P;
        var d = (uint)Math.Sqrt((double)(from.X - pt.X) * (from.X - pt.X) + (double)(from.Y - pt.Y) * (from.Y - pt.Y));
        var jump = d >= jumpPx;
        maxPx = Math.Max(maxPx, d);
        clicks++; allClicks++;
        if (jump) { jumps++; allJumps++; }
        win.Enqueue((now, jump));
        while (now - win.Peek().T > winSec * 1000) win.Dequeue();
        var n = win.Count(c => c.Jump);
        if (!jump || n < jumpMin || n * 100 < jumpPct * win.Count) return;
        over = true;
        overs++;
        win.Clear();
        lines.Enqueue($"입력 감시 기준넘음 점프={n}/{winSec}초 거리={d}px 합계={allJumps}");
    }

    delegate nint HookProc(int code, nint wParam, nint lParam);
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct MSLLHOOKSTRUCT { public int X, Y; public uint MouseData, Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Sequential)] struct MSG { public nint Wnd; public uint Message; public nint WParam, LParam; public uint Time; public int X, Y; public uint Private; }
    [StructLayout(LayoutKind.Sequential)] struct RAWINPUTDEVICE { public ushort UsagePage, Usage; public uint Flags; public nint Target; }
    [StructLayout(LayoutKind.Sequential)] struct RAWINPUTHEADER { public uint Type, Size; public nint Device, WParam; }

    [DllImport("user32.dll")] static extern nint SetWindowsHookExW(int id, HookProc proc, nint mod, uint thread);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateWindowExW(uint ex, string cls, string? name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] static extern bool DestroyWindow(nint wnd);
    [DllImport("user32.dll")] static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devs, uint n, uint size);
    [DllImport("user32.dll")] static extern uint GetRawInputData(nint raw, uint cmd, out RAWINPUTHEADER data, ref uint size, uint header);
    [DllImport("user32.dll")] static extern bool PeekMessageW(out MSG m, nint wnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] static extern nint DispatchMessageW(ref MSG m);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint wnd, out int pid);
}
