/*
 * A short notice inside the main window: a small card near the bottom centre with an accent bar
 * in the given colour. Show places it over the other controls and a timer hides it again.
 */
namespace AlmeRen;

/// <summary>
/// A child control of the main form: create it once, add it to the form's Controls, then call
/// Show(text, accent) whenever there is something to say.
/// </summary>
sealed class Toast : Control
{
    readonly System.Windows.Forms.Timer life = new() { Interval = 3500 };
    Color accent = Theme.Gold;

    public Toast()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        Visible = false;
        Font = Fonts.Medium(13);
        life.Tick += (_, _) => { life.Stop(); Visible = false; };
    }

    /// <summary>Shows text for a few seconds, marked with accent; a new call replaces the old notice.</summary>
    public void Show(string text, Color accent)
    {
        if (Parent is not { } p) return;
        Text = text;
        this.accent = accent;
        int w;
        using (var g = CreateGraphics()) w = (int)Gfx.Width(g, text, Font) + 52;
        var c = p.ClientSize;
        w = Math.Min(w, c.Width - 40);
        // 아래 가운데, 바닥에서 조금 띄운다
        SetBounds((c.Width - w) / 2, c.Height - 48 - 72, w, 48);
        BackColor = p.BackColor;
        Visible = true;
        BringToFront();
        Invalidate();
        life.Stop();
        life.Start();
    }

    protected override void OnMouseClick(MouseEventArgs e) { base.OnMouseClick(e); life.Stop(); Visible = false; }
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var r = new RectangleF(0, 0, Width, Height);
        Gfx.VGrad(g, r, Theme.RPanel, Color.FromArgb(0x2C, 0x27, 0x21), Color.FromArgb(0x16, 0x14, 0x11));
        Gfx.Border(g, r, Theme.RPanel, Theme.Edge2);
        using (var b = new SolidBrush(accent)) g.FillRectangle(b, 1, 10, 3, Height - 20);
        Gfx.Text(g, Text, Font, Theme.Tx, 20, 0, Width - 32, Height);
    }

    protected override void Dispose(bool disposing) { if (disposing) life.Dispose(); base.Dispose(disposing); }
}
