/*
 * The guard's warning over the game: a topmost borderless card at the top of the screen that holds
 * the game's window, in the action red, that closes itself after a few seconds or on a click. It
 * never takes the focus away from the game. Of finds that screen from the game's main window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AlmeRen;

public sealed partial class MainForm
{
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hWnd, out RECT r);

    /// <summary>A self-closing, topmost warning shown on the game's screen.</summary>
    sealed class WarnToast : Form
    {
        const int Wd = 560, Pad = 22;
        readonly System.Windows.Forms.Timer life = new() { Interval = 7000 };
        readonly Font body = Fonts.Medium(14), head = Fonts.Bold(13);
        readonly List<string> lines;

        /// <summary>The screen holding the game's main window; the primary screen when that is unknown.</summary>
        public static Screen Of(Process game)
        {
            try
            {
                var h = game.MainWindowHandle;
                if (h != IntPtr.Zero && GetWindowRect(h, out var r))
                    return Screen.FromRectangle(Rectangle.FromLTRB(r.L, r.T, r.R, r.B));
            }
            // 창 API 가 없는 곳이거나 게임이 막 끝났다
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException) { }
            return Screen.PrimaryScreen;
        }

        public WarnToast(string message, Screen screen)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(0x1A, 0x17, 0x14);
            DoubleBuffered = true;
            Text = Brand.Name;
            using (var g = CreateGraphics()) lines = Gfx.Wrap(g, message, body, Wd - Pad * 2 - 30);
            var wa = screen.WorkingArea;
            Bounds = new Rectangle(wa.X + (wa.Width - Wd) / 2, wa.Y + 48, Wd, 58 + lines.Count * 22 + Pad);
            life.Tick += (_, _) => Close();
            Shown += (_, _) => life.Start();
        }

        // 게임에서 입력을 빼앗지 않는다
        protected override bool ShowWithoutActivation => true;

        protected override void OnMouseClick(MouseEventArgs e) { base.OnMouseClick(e); Close(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            var r = new RectangleF(0, 0, Width, Height);
            Gfx.VGrad(g, r, 0, Color.FromArgb(0x2A, 0x16, 0x13), Color.FromArgb(0x14, 0x0E, 0x0C));
            using (var b = new SolidBrush(Theme.Red)) g.FillRectangle(b, 0, 0, 4, Height);
            Gfx.Border(g, r, 0, Color.FromArgb(0x99, Theme.RedHi));
            Gfx.Icon(g, Gfx.Ico.Shield, Pad + 10, Pad + 11, 20, Theme.RedHi, 1.8f);
            Gfx.Text(g, Brand.Name, head, Theme.RedTx, Pad + 30, Pad, Width - Pad * 2 - 30, 22);
            Gfx.Lines(g, lines, body, Theme.Tx, Pad + 30, Pad + 30, Width - Pad * 2 - 30, 22, lines.Count);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            life.Dispose();
            base.OnFormClosed(e);
            body.Dispose(); head.Dispose();
        }
    }
}
