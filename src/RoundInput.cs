/*
 * A rounded text field: a borderless TextBox inside a painted well, with an optional line icon at
 * the left and a placeholder shown while the box is empty and not focused. The placeholder is a
 * Label laid over the TextBox, so the TextBox itself stays in the tab order all the time.
 */
namespace AlmeRen;

/// <summary>A one-line input in the dark look; Text, Font and Focus act on the inner TextBox.</summary>
sealed class RoundInput : Control
{
    readonly TextBox box = new() { BorderStyle = BorderStyle.None, ForeColor = Theme.Tx };
    readonly Label hint = new() { AutoSize = false, AutoEllipsis = true, ForeColor = Theme.Tx3, TextAlign = ContentAlignment.MiddleLeft };
    Gfx.Ico? lead;
    Color back;

    /// <summary>Raised for every key the TextBox gets; handlers may set Handled and SuppressKeyPress.</summary>
    public event KeyEventHandler? InputKeyDown;

    public RoundInput()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Cursor = Cursors.IBeam;
        box.KeyDown += (_, e) => InputKeyDown?.Invoke(this, e);
        box.TextChanged += (_, e) => { Sync(); OnTextChanged(e); };
        box.GotFocus += (_, _) => { Sync(); Invalidate(); };
        box.LostFocus += (_, _) => { Sync(); Invalidate(); };
        hint.MouseDown += (_, _) => box.Focus();
        Controls.Add(box);
        Controls.Add(hint);
        hint.BringToFront();
        SetColors(Color.FromArgb(14, 13, 11), Color.FromArgb(26, 23, 20));
    }

    /// <summary>Grey text shown while the box is empty.</summary>
    public string Placeholder { get => hint.Text; set => hint.Text = value; }
    /// <summary>Masks the typed text.</summary>
    public bool Password { get => box.PasswordChar != '\0'; set => box.PasswordChar = value ? '●' : '\0'; }
    /// <summary>The icon at the left; null leaves no room for one.</summary>
    public Gfx.Ico? Lead { get => lead; set { lead = value; Place(); Invalidate(); } }
    public Color LeadColor { get; set; } = Theme.Tx2;
    /// <summary>False greys the field and stops typing; the placeholder stays readable.</summary>
    public bool InputEnabled { get => box.Enabled; set { box.Enabled = value; Sync(); Invalidate(); } }

    public override string Text { get => box.Text; set => box.Text = value; }

    /// <summary>Gives the keyboard to the TextBox (a TextBox's Focus).</summary>
    public new bool Focus() => box.Focus();

    /// <summary>back fills the field; parentBack shows at the rounded corners.</summary>
    public void SetColors(Color back, Color parentBack)
    {
        this.back = back;
        BackColor = parentBack;
        box.BackColor = hint.BackColor = back;
        Invalidate();
    }

    // 비어 있고 포커스가 없을 때만 안내 글을 보인다
    void Sync() => hint.Visible = box.Text == "" && !box.Focused;

    void Place()
    {
        int x = lead != null ? 40 : 14;
        box.Font = hint.Font = Font;
        box.SetBounds(x, (Height - box.Height) / 2, Math.Max(10, Width - x - 12), box.Height);
        hint.SetBounds(x, 2, Math.Max(10, Width - x - 12), Math.Max(1, Height - 4));
    }

    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Place(); }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Place(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); box.Focus(); }
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var r = new RectangleF(0, 0, Width, Height);
        Gfx.Fill(g, r, Theme.RBtn, back);
        Gfx.Border(g, r, Theme.RBtn, box.Focused ? Color.FromArgb(153, 201, 163, 107) : Theme.Edge2);
        if (lead is { } ico) Gfx.Icon(g, ico, 22, Height / 2f, 15, box.Enabled ? LeadColor : Theme.Tx3);
    }
}
