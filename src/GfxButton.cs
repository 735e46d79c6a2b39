/*
 * An owner-painted Button in the launcher's look: Action gives the red play-style gradient, the
 * rest get the dark well with a quiet edge. Hover lightens, a press darkens, and a disabled button
 * dims its text. BackColor is the colour behind the rounded corners (the parent's).
 */
namespace AlmeRen;

/// <summary>A rounded button; everything else (Text, Font, Click, PerformClick) is a Button's own.</summary>
sealed class GfxButton : Button
{
    bool hot, down;

    /// <summary>The red action look (one per dialog, for the main step); false gives the dark one.</summary>
    public bool Action { get; set; }

    public GfxButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        var r = new RectangleF(0, 0, Width, Height);
        bool on = Enabled, h = on && hot;
        Color fore;
        if (Action && on)
        {
            if (down) Gfx.VGrad(g, r, Theme.RBtn, Theme.RedDk, Theme.PlayBot);
            else Gfx.VGrad(g, r, Theme.RBtn, Theme.PlayTop, Theme.PlayBot);
            if (h && !down) Gfx.Fill(g, r, Theme.RBtn, Color.FromArgb(26, 255, 255, 255));
            Gfx.Border(g, r, Theme.RBtn, h ? Theme.RedHi : Theme.PlayEdge);
            fore = Color.White;
        }
        else if (Action)
        {
            // 쉬는 붉은 단추: 색은 남기되 눌리지 않는 것이 보이게
            Gfx.Fill(g, r, Theme.RBtn, Color.FromArgb(0x59, Theme.RedDk));
            Gfx.Border(g, r, Theme.RBtn, Color.FromArgb(0x66, Theme.PlayEdge));
            fore = Color.FromArgb(0x99, 255, 255, 255);
        }
        else
        {
            Gfx.Fill(g, r, Theme.RBtn, Theme.Well);
            if (h) Gfx.Fill(g, r, Theme.RBtn, Color.FromArgb(down ? 8 : 15, 255, 255, 255));
            Gfx.Border(g, r, Theme.RBtn, h ? Color.FromArgb(153, 201, 163, 107) : on ? Theme.Edge2 : Theme.Edge);
            fore = !on ? Theme.Tx3 : h ? Theme.Tx : Theme.Tx2;
        }
        Gfx.Text(g, Text, Font, fore, 0, down ? 1 : 0, Width, Height, StringAlignment.Center);
    }
}
