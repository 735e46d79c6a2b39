/*
 * The base of the launcher's own dialogs: a borderless dark window whose top 44 px strip carries
 * the brand name, drags the dialog and closes it with the X at its right. Content starts below
 * the strip (the dialogs place theirs from y 66). OnPaint draws the frame; a subclass paints over
 * it after base.OnPaint.
 */
namespace AlmeRen;

/// <summary>A dark, borderless dialog frame with a drag strip and a close button.</summary>
public class DarkDialog : Form
{
    const int Strip = 44;
    /// <summary>The dialog's face; children use it as their BackColor so they sit flat on it.</summary>
    protected Color Bg { get; } = Color.FromArgb(0x1A, 0x17, 0x14);
    readonly Font brand;
    bool hotX;
    Point? grab;    // 끌기 시작점 (창 안 좌표)

    RectangleF XRect => new(ClientSize.Width - 46, 0, 46, Strip);

    public DarkDialog(int width, int height)
    {
        Fonts.Init();
        brand = Fonts.Black(18);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        BackColor = Bg;
        ForeColor = Theme.Tx;
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        ClientSize = new Size(width, height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && e.Y < Strip && !XRect.Contains(e.Location)) grab = e.Location;
    }

    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); grab = null; }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // 화면 좌표로 옮겨야 창이 움직이는 동안에도 떨리지 않는다
        if (grab is { } p && e.Button == MouseButtons.Left)
        {
            var c = Cursor.Position;
            Location = new Point(c.X - p.X, c.Y - p.Y);
        }
        bool h = XRect.Contains(e.Location);
        if (h != hotX) { hotX = h; Invalidate(Rectangle.Ceiling(XRect)); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hotX) { hotX = false; Invalidate(Rectangle.Ceiling(XRect)); }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left && XRect.Contains(e.Location)) Close();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        int w = ClientSize.Width, h = ClientSize.Height;
        // 머리 띠: 카드 윗색에서 바탕으로, 아래에 금빛 선
        using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, -1, w, Strip + 2), Theme.PlateTop, Bg, 90f))
            g.FillRectangle(b, 0, 0, w, Strip);
        Gfx.Glow(g, new RectangleF(0, 0, w, Strip), 0, 0.2f, 0, 0.6f, 1f, 1.6f, Color.FromArgb(14, 255, 219, 158));
        Gfx.HLine(g, 0, w, Strip - 1, Theme.RuleGold);
        Gfx.Text(g, Brand.Name, brand, Theme.Gold, 18, 0, w - 80, Strip);
        var x = XRect;
        if (hotX) using (var b = new SolidBrush(Theme.Red)) g.FillRectangle(b, x.X, x.Y, x.Width, x.Height - 1);
        Gfx.Icon(g, Gfx.Ico.Close, x.X + x.Width / 2, Strip / 2f, 12, hotX ? Color.White : Theme.Tx3, 1.8f);
        using (var p = new Pen(Theme.Edge2)) g.DrawRectangle(p, 0, 0, w - 1, h - 1);
    }

    protected override void Dispose(bool disposing) { if (disposing) brand.Dispose(); base.Dispose(disposing); }
}
