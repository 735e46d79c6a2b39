/*
 * Drives a borderless, hand-painted installer window through splash, folder, work, done and fail
 * screens, all chosen by the single step field. A 30 ms timer repaints continuously and leaves the
 * splash after 1.8 s. Every paint clears and rebuilds the list of clickable rectangles, and the
 * mouse handlers search that list in logical coordinates, so only what the last paint drew can be
 * clicked. Start runs the install on a worker thread and sends progress back through a Progress
 * callback, ending in Done or Fail. Launch runs the returned executable path and closes the
 * window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using static AlmeRen.Gfx;
using static AlmeRen.Theme;

namespace AlmeRen;

/// <summary>
/// 설치 프로그램.
/// 스플래시 → 폴더 → 진행 → 완료. 실패는 진행 도중에만 온다.
/// </summary>
sealed class SetupForm : Form
{
    /// <summary>
    /// Logical canvas size; every drawing and hit rectangle uses these coordinates, which are
    /// scaled by S.
    /// </summary>
    const int W = 560, H = 360;

    enum Step { Splash, Folder, Work, Done, Fail }

    /// <summary>
    /// OnPaint, OnKeyDown, OnFormClosing and Start all branch on this. Only the timer, Start and
    /// the fail-screen buttons change it.
    /// </summary>
    Step step = Step.Splash;
    /// <summary>
    /// Null when the resource is missing or unreadable; OnPaint then skips it and draws only the
    /// black fill and overlays.
    /// </summary>
    readonly Image? bg = Res("bg.jpg");
    readonly System.Windows.Forms.Timer anim = new() { Interval = 30 };
    /// <summary>
    /// Never reset, so the splash fade and the 1.8 s switch are both measured from construction.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Keyed by weight code and pixel size, so paints every 30 ms reuse the same Font objects
    /// instead of creating new ones.
    /// </summary>
    readonly Dictionary<(int k, float px), Font> fonts = new();
    /// <summary>
    /// Later entries are drawn on top, so lookups take the last match.
    /// </summary>
    readonly List<(RectangleF r, string k, Action act)> hits = new();
    string dir = Setup.DefaultDir();
    /// <summary>
    /// hover is "" when nothing is under the mouse; installed stays "" until an install succeeds,
    /// and Launch checks for that.
    /// </summary>
    string stepText = "", failText = "", hover = "", installed = "";
    bool running;          // 실패 사유가 "런처가 켜져 있다"
    /// <summary>
    /// Written by progress reports and clamped to 0..1 only when drawn.
    /// </summary>
    double frac;
    float S = 1;

    // 캡션 밖은 누를 곳이 없는 창이라 어디를 잡아도 끈다
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern nint SendMessage(nint h, int msg, nint w, nint l);

    public SetupForm()
    {
        Fonts.Init();
        Text = "VALVINIX";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Black;                 // 바탕 그림이 덮지 못하는 변두리가 밝게 남지 않게
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        // Uses the running executable's own icon; on failure the default form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch (Exception ex) when (ex is ArgumentException or IOException) { }

        S = 1f;
        ClientSize = new((int)(W * S), (int)(H * S));

        anim.Tick += (_, _) =>
        {
            // Checked only while still on the splash, so later steps are never overridden by the
            // timer.
            if (step == Step.Splash && clock.ElapsedMilliseconds > 1800) step = Step.Folder;
            Invalidate();
        };
        anim.Start();
    }

    // 테두리 없는 창에도 그림자, 시스템 메뉴와 최소화를 준다
    protected override CreateParams CreateParams
    { get { var p = base.CreateParams; p.Style |= 0x000A0000; p.ClassStyle |= 0x00020000; return p; } }

    /// manifest 리소스. 잘못된 파일이면 null 로 두고 그리지 않는다.
    static Image? Res(string name)
    {
        try
        {
            using var s = typeof(SetupForm).Assembly.GetManifestResourceStream(name);
            if (s == null) return null;
            using var src = Image.FromStream(s);
            return new Bitmap(src);                 // 원본 스트림을 놓아도 남도록 복사
        }
        catch (ArgumentException) { return null; }  // 손상된 파일
    }
    Font F(int k, float px)
    {
        // k picks the weight: 1 gives Fonts.Bold, 2 gives Fonts.Black, and anything else gives
        // Fonts.Medium. For example, F(1, 24) and F(1, 18) are two separate cache entries.
        if (!fonts.TryGetValue((k, px), out var f)) fonts[(k, px)] = f = k switch { 1 => Fonts.Bold(px), 2 => Fonts.Black(px), _ => Fonts.Medium(px) };
        return f;
    }
    /// <summary>
    /// With S = 1, a mouse point (100, 50) maps to (100, 50).
    /// </summary>
    PointF Logical(Point p) => new(p.X / S, p.Y / S);   // 마우스를 논리 좌표로

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = Logical(e.Location);
        // With no hit, the default tuple has a null key, which ?? turns into "". The form repaints
        // only when the key actually changes.
        var h = hits.LastOrDefault(h => h.r.Contains(p)).k ?? "";        // 나중에 그린 것이 위
        if (h != hover)
        {
            hover = h;
            Cursor = h != "" ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var p = Logical(e.Location);
        // Only presses outside every hit rectangle start a window drag, so buttons still receive
        // their click.
        if (e.Button == MouseButtons.Left && !hits.Any(h => h.r.Contains(p)))
        { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
    }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var p = Logical(e.Location);
        // With no hit, h is the default tuple whose act is null, so the ?. below makes the click
        // do nothing.
        var h = hits.LastOrDefault(h => h.r.Contains(p));
        // 단추는 마우스 왼쪽으로만 누른다
        if (e.Button == MouseButtons.Left) h.act?.Invoke();
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Enter)
        {
            // Enter 는 그 단계의 주 단추를 누르는 것과 같다
            if (step == Step.Folder) Start();
            else if (step == Step.Done) Launch();
        }
        else if (e.KeyCode == Keys.Escape && step != Step.Work)
            Close();
    }
    // 파일을 쓰는 도중에는 닫지 않는다
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Any close request during Work is refused here, including the system menu, not only
        // Escape.
        if (step == Step.Work) e.Cancel = true;
        base.OnFormClosing(e);
    }
    /// <summary>
    /// Left empty because OnPaint clears the whole surface itself, which avoids a separate erase
    /// pass.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    // ════════════════════════════════════════════════════════════════════
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Black);
        g.ScaleTransform(S, S);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;   // 버튼 모서리가 튀지 않게
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // Cleared first so a screen's buttons stop being clickable as soon as another step is
        // painted.
        hits.Clear();

        // 비율 유지로 채운다. 본문이 올 가운데 아래 띠를 늘 어둡게 덮으니 글자가 묻히지 않는다.
        if (bg != null)
        {
            // Cover scaling uses the larger ratio. For a 1280×720 image, z = max(0.4375, 0.5) =
            // 0.5, giving 640×360. The x offset is (560 − 640) × 0.35 = −28, so 28 px are cut on
            // the left and 52 px on the right.
            float z = Math.Max((float)W / bg.Width, (float)H / bg.Height);
            float bw = bg.Width * z, bh = bg.Height * z;                // 가운데는 높이, 좌우는 넘친다
            g.DrawImage(bg, (W - bw) * 0.35f, (H - bh) / 2f, bw, bh);
        }
        // The splash gets a lighter overlay value (0.45) than the other screens (0.62).
        using (var b = new SolidBrush(Blk(step == Step.Splash ? 0.45f : 0.62f))) g.FillRectangle(b, 0, 0, W, H);
        using (var vb = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(0, 161, W, 200), Blk(0), Blk(0.85f), 90))
            g.FillRectangle(vb, 0, 162, W, 198);
        using (var p = new Pen(Edge)) g.DrawRectangle(p, 0, 0, W - 1, H - 1);

        // The splash draws no close button and registers no hit regions, so a press anywhere drags
        // the window.
        if (step == Step.Splash) { DrawSplash(g); return; }

        Logo(g, 28, 22, 24);
        // Work has no close button, matching the refusal in OnFormClosing.
        if (step != Step.Work) DrawX(g);

        switch (step)
        {
            case Step.Folder: DrawFolder(g); break;
            case Step.Work: DrawWork(g); break;
            case Step.Done: DrawDone(g); break;
            case Step.Fail: DrawFail(g); break;
        }
    }

    // 스플래시 — 로고가 또렷해지고, 가는 선과 흐르는 띠가 나온다.
    void DrawSplash(Graphics g)
    {
        // k ramps from 0 to 1. At 300 ms, k = 0.5, so the logo is drawn at half opacity and the
        // caption alpha is 127.
        float k = Math.Min(1f, clock.ElapsedMilliseconds / 600f);     // 600ms 에 또렷해진다

        var logo = Brand.Wide;
        // Unlike Logo's text fallback, a missing image here leaves the splash without any logo.
        if (logo != null)
        {
            float lh = 52, lw = lh * logo.Width / logo.Height;
            Logo(g, (W - lw) / 2, 130, lh, k);
        }

        // 가운데가 진하고 좌우 끝으로 사라지는 금빛 선
        const float lx = 160f, rx = 400f, ly = 200f;
        using (var vb = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(lx - 1, 0, rx - lx + 2, 1),
            Color.FromArgb(0, 201, 163, 107), Color.FromArgb(0, 201, 163, 107), 0f))
        {
            // Three stops make the line transparent at both ends, with alpha 170·k at the centre.
            vb.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
            {
                Colors = new[] { Color.FromArgb(0, 201,163,107), Color.FromArgb((int)(170 * k), 201,163,107), Color.FromArgb(0, 201,163,107) },
                Positions = new[] { 0f, .5f, 1f }
            };
            g.FillRectangle(vb, lx, ly, rx - lx, 1);
        }
        Gfx.Text(g, L.T("게임 런처"), F(0, 13), Color.FromArgb((int)(255 * k), Tx2), 0, 212, W, 18, StringAlignment.Center);
        var track = new RectangleF(220, 314, 120, 2);                 // 가운데 띠
        using (var b = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillRectangle(b, track);
        // tt cycles from 0 to 1. The 36 px slider travels 84 px, so at 600 ms it starts at x = 220
        // + 42 = 262.
        float tt = (clock.ElapsedMilliseconds % 1200) / 1200f;         // 1.2초 주기
        using (var b = new SolidBrush(GoldHi)) g.FillRectangle(b, track.X + (track.Width - 36) * tt, track.Y, 36f, 2f);
    }

    static void Logo(Graphics g, float x, float y, float h, float a = 1)
    {
        var img = Brand.Wide;
        // Without an image, the fixed name is drawn as text with the same fade alpha.
        if (img == null) { Gfx.Text(g, "VALVINIX", Fonts.Bold(h * .7f), Color.FromArgb((int)(255 * a), Tx), x, y, 300, h, StringAlignment.Near); return; }
        float w = h * img.Width / img.Height;
        var r = new RectangleF(x, y, w, h);
        // At full opacity the image is drawn directly; the attribute path is used only while
        // fading.
        if (a >= 1) { g.DrawImage(img, r); return; }
        // Matrix33 scales only the alpha channel, leaving the colour channels untouched.
        var m = new System.Drawing.Imaging.ColorMatrix { Matrix33 = a };      // 불투명도를 알파에만
        using var attr = new System.Drawing.Imaging.ImageAttributes();
        attr.SetColorMatrix(m);
        g.DrawImage(img, Rectangle.Round(r), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, attr);
    }

    /// <summary>닫기. 캡션 밖은 끌기에 먹혀 OS 것이 통하지 않는다</summary>
    void DrawX(Graphics g)
    {
        var r = new RectangleF(W - 46, 0, 46, 34);
        bool hov = hover == "x";
        if (hov) using (var b = new SolidBrush(Theme.Red)) g.FillRectangle(b, r);              // 붉음은 닫기에만
        Gfx.Icon(g, Ico.Close, r.X + 23, r.Y + 17, 13, hov ? Color.White : Tx3, 1.8f);
        // The key "x" is what the hover comparison above matches.
        hits.Add((r, "x", () => Close()));
    }

    void Title(Graphics g, string t, string sub)
    {
        TextShadow(g, t, F(1, 24), Tx, 28, 92, 504, 30, 2, 10, 0.8f);
        Gfx.Text(g, sub, F(0, 13), Tx2, 28, 130, 504, 18);
    }

    /// <summary>ACTION + PLAY 레드 단추 하나</summary>
    RectangleF Red(Graphics g, RectangleF r, string label, string key, Action act)
    {
        // The button is registered under its key, so hover brightens it and the click runs act.
        // Callers ignore the returned rectangle.
        bool hov = hover == key;
        Shadow(g, r, 3, 6, 20, Color.FromArgb(115, 120, 20, 14));
        VGrad(g, r, 3, PlayTop, PlayBot);
        if (hov) Fill(g, r, 3, Color.FromArgb(26, 255, 255, 255));
        Border(g, r, 3, PlayEdge, 1, System.Drawing.Drawing2D.DashStyle.Solid);
        Spaced(g, label, F(1, 18), Color.White, r, 7);
        hits.Add((r, key, act));
        return r;
    }

    // 폴더
    void DrawFolder(Graphics g)
    {
        Title(g, L.T("설치할 폴더를 고르세요"), L.T("런처를 깐 뒤 게임 파일은 런처가 받습니다."));

        var path = new RectangleF(28, 176, 504, 44);
        Fill(g, path, 3, Blk(0.55f));
        Border(g, path, 3, hover == "chg" ? Color.FromArgb(153, 201, 163, 107) : Edge2);
        // The text width is cut by 110 so long paths stop before the change button.
        Gfx.Text(g, dir, F(0, 13), Tx, path.X + 14, path.Y, path.Width - 110, path.Height, StringAlignment.Near);

        var ch = new RectangleF(path.Right - 82, path.Y + 7, 74, 30);
        Fill(g, ch, 3, hover == "chg" ? Color.FromArgb(15, 255, 255, 255) : Well);
        Border(g, ch, 3, Edge);
        Gfx.Text(g, L.T("바꾸기"), F(0, 12), hover == "chg" ? Tx : Tx2, ch.X, ch.Y, ch.Width, ch.Height, StringAlignment.Center);
        // The whole path box is the hit area, not just the small button, so clicking the path text
        // also opens the picker.
        hits.Add((path, "chg", Pick));

        // Recomputed on every paint, so it follows dir as soon as Pick changes it.
        Gfx.Text(g, FreeText(), F(0, 11.5f), Tx3, 30, path.Bottom + 10, 500, 16);

        Red(g, new RectangleF(352, 278, 180, 54), L.T("시작"), "go", () => Start());
    }

    string FreeText()
    {
        try
        {
            // For example, dir "D:\Games\X" gives the root "D:\", shown as "D:". Dividing by
            // 1,073,741,824 turns 53,687,091,200 bytes into 50 GB.
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            if (string.IsNullOrEmpty(root)) return "";
            long free = new DriveInfo(root).AvailableFreeSpace;
            // Any of the caught errors leaves the line blank instead of showing an error.
            return string.Format(L.T("{0} 드라이브에 {1:0}GB 남아 있습니다."), root.TrimEnd('\\'), free / 1_073_741_824.0);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException) { return ""; }
    }

    /// <summary>폴더 선택. 고른 폴더가 VALVINIX 가 아니면 그 안에 VALVINIX 를 붙인다</summary>
    void Pick()
    {
        using var d = new FolderBrowserDialog { Description = L.T("설치할 폴더"), ShowNewFolderButton = true };
        try
        {
            // 현재 경로가 남아 있으면 그 상위에서 연다
            var up = Path.GetDirectoryName(dir);
            // Opens at the parent because dir itself may not exist before installing.
            if (up != null && Directory.Exists(up)) d.SelectedPath = up;
        }
        catch (ArgumentException) { }
        // Cancelling or returning an empty path leaves dir unchanged.
        if (d.ShowDialog(this) != DialogResult.OK || d.SelectedPath == "") return;

        var pick = d.SelectedPath;
        // TrimEnd keeps GetFileName from returning empty for a trailing backslash. A folder
        // already carrying the fixed name, in any case, is kept; otherwise that name is appended.
        dir = string.Equals(Path.GetFileName(pick.TrimEnd('\\')), "VALVINIX", StringComparison.OrdinalIgnoreCase)
            ? pick
            : Path.Combine(pick, "VALVINIX");
        Invalidate();
    }

    /// 진행
    void DrawWork(Graphics g)
    {
        Title(g, L.T("설치하고 있습니다"), dir);
        var bar = new RectangleF(28, 200, 504, 8);
        Fill(g, bar, 2, Blk(0.55f));                                   // 단색으로 비운다. 색줄무늬로 그으면 주 버튼과 닮는다
        Border(g, bar, 2, Edge);
        // frac 0.5 gives a 252 px fill. It is drawn 2 px narrower inside the border and skipped at
        // 2 px or less.
        float fill = (float)(bar.Width * Math.Clamp(frac, 0, 1));
        if (fill > 2) VGrad(g, new RectangleF(bar.X + 1, bar.Y + 1, fill - 2, 6), 1, RedHi, Theme.Red);

        Gfx.Text(g, stepText, F(0, 11.5f), Tx2, 28, 216, 440, 16);
        // The cast truncates, so 0.999 shows 99%.
        Gfx.Text(g, $"{(int)(frac * 100)}%", F(1, 11.5f), Tx, 472, 216, 60, 16, StringAlignment.Far);
    }

    /// 완료
    void DrawDone(Graphics g)
    {
        Title(g, L.T("설치를 마쳤습니다"), L.T("런처를 열면 게임 파일을 받기 시작합니다."));
        // 이것이 전부다. 계정 페이지·브라우저는 띄우지 않는다

        Gfx.Text(g, L.T("바탕 화면과 시작 메뉴에 바로 가기를 만들었습니다."), F(0, 11.5f), Tx3, 28, 156, 504, 16);

        Red(g, new RectangleF(332, 278, 200, 54), L.T("런처 열기"), "open", Launch);
    }

    /// 실패
    void DrawFail(Graphics g)
    {
        // running decides both the title and which single button is offered.
        Title(g, running ? L.T("런처나 게임이 켜져 있습니다") : L.T("설치하지 못했습니다"), "");
        var lines = Wrap(g, failText, F(0, 13), 504);
        Lines(g, lines, F(0, 13), RedTx, 28, 128, 504, 20, 4);

        // 붉은 단추는 주 동작 하나에만
        if (running)
            Red(g, new RectangleF(232, 278, 300, 54), L.T("강제 종료 및 설치"), "force", () => { step = Step.Folder; Start(force: true); });
        else
            Red(g, new RectangleF(352, 278, 180, 54), L.T("다시"), "retry", () => { step = Step.Folder; Invalidate(); });
    }

    // ════════════ 작업
    async void Start(bool force = false)
    {
        if (step != Step.Folder) return;                 // 이중 호출 방지
        // Progress is reset before the first Work paint, so a retry does not show the previous
        // value.
        step = Step.Work; frac = 0; stepText = "";
        Invalidate();

        // Created on the UI thread, so reports from the worker are posted back there, and frac and
        // stepText change only on the UI thread.
        var progress = new Progress<(double, string)>(x => { frac = x.Item1; stepText = x.Item2; Invalidate(); });
        try
        {
            // The worker reads this local copy, not the field.
            var target = dir;
            var sw = Stopwatch.StartNew();
            var exe = await Task.Run(() =>
            {
                // The cast is needed because Progress exposes Report only through the interface.
                // Force-closing runs on the same worker, before the install.
                if (force) { ((IProgress<(double, string)>)progress).Report((0.02, L.T("켜져 있는 런처와 게임을 종료하고 있습니다."))); Setup.ForceClose(target); }
                return Setup.Install(target, progress);
            });
            // Launch later runs this returned path.
            installed = exe;

            if (sw.ElapsedMilliseconds < 900)            // 아무것도 보여 주지 않는 80ms 는 오류로 읽힌다
                await Task.Delay(Math.Max(0, 900 - (int)sw.ElapsedMilliseconds));
            step = Step.Done;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Reassigned on every failure, so a flag from an earlier failure does not linger.
            running = ex is Setup.RunningException;
            // InvalidOperationException messages are shown as they are; file and access errors get
            // the prefix.
            failText = ex is InvalidOperationException ? ex.Message
                : $"{L.T("파일을 쓰지 못했습니다. ")}{ex.Message}";
            step = Step.Fail;
        }
        Invalidate();
    }

    void Launch()
    {
        // Does nothing until an install has succeeded.
        if (installed == "") return;
        // The working directory is set to the executable's own folder.
        try { Process.Start(new ProcessStartInfo(installed) { WorkingDirectory = Path.GetDirectoryName(installed), UseShellExecute = false }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        // Reached even when starting fails, because those errors are swallowed above.
        Close();
    }
}
