/*
 * A number the rack edits as a dial: a knob (when Rotary) above a readout of the value and its
 * unit, drawn in the control's ForeColor. Dragging up or down turns it, the whole range in 200
 * pixels or ten times finer with Shift, along a logarithmic scale when Logarithmic; the wheel
 * steps it by Increment. A digit, Enter or a double-click starts typing: Enter applies the typed
 * number, and Escape, leaving the control or CancelTyping discards it. The value stays inside
 * Minimum..Maximum, rounded to DecimalPlaces, and every change, by the user or by code, raises
 * ValueChanged. GestureStart and GestureEnd bracket a drag, so its steps can make one edit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

sealed class RackValue : Control
{
    /// <summary>Pixels of vertical drag that cross the whole range.</summary>
    const float Travel = 200;
    static readonly Color Edge = Color.FromArgb(74,91,92);
    decimal minimum, maximum = 100, current, increment = 1;
    int decimals;
    string unit = "";
    /// <summary>The half-typed entry, or null while not typing.</summary>
    string typed;
    bool dragging;
    int dragY;
    /// <summary>The drag's place on the 0..1 scale, kept unrounded so slow drags still add up.</summary>
    double dragPosition;

    internal RackValue()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
    }

    internal event EventHandler ValueChanged;
    internal event EventHandler GestureStart;
    internal event EventHandler GestureEnd;

    /// <summary>The rack this value belongs to.</summary>
    internal RackWindow Owner { get; set; }
    internal bool Rotary { get; set; }
    internal bool Logarithmic { get; set; }
    internal int ReadoutInset { get; set; }
    /// <summary>Moves the knob's centre down (or up, when negative) from the middle of its area.</summary>
    internal int DialOffset { get; set; }
    internal decimal Increment { get { return increment; } set { increment = value; } }
    internal string Unit { get { return unit; } set { unit = value ?? ""; Invalidate(); } }

    /// <summary>A new range pulls the value inside it without raising ValueChanged.</summary>
    internal decimal Minimum { get { return minimum; } set { minimum = value; current = Fit(current); Invalidate(); } }
    internal decimal Maximum { get { return maximum; } set { maximum = value; current = Fit(current); Invalidate(); } }
    internal int DecimalPlaces { get { return decimals; } set { decimals = value; current = Fit(current); Invalidate(); } }

    /// <summary>Clamped and rounded on the way in; ValueChanged follows whenever the result differs.</summary>
    internal decimal Value
    {
        get { return current; }
        set
        {
            decimal next = Fit(value);
            if (next == current) return;
            current = next; Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }
    }

    /// <summary>Drops a half-typed entry and shows the value again.</summary>
    internal void CancelTyping()
    {
        if (typed == null) return;
        typed = null; Invalidate();
    }

    decimal Fit(decimal value)
    {
        value = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    /// <summary>A logarithmic scale needs a positive range; otherwise the scale is linear.</summary>
    bool LogScale { get { return Logarithmic && minimum > 0 && maximum > minimum; } }

    /// <summary>Where value sits on the 0..1 scale.</summary>
    double Position(decimal value)
    {
        double low = (double)minimum, high = (double)maximum, x = (double)value;
        if (high <= low) return 0;
        double p = LogScale ? Math.Log(x / low) / Math.Log(high / low) : (x - low) / (high - low);
        return Math.Max(0, Math.Min(1, p));
    }

    /// <summary>The value at place p of the 0..1 scale.</summary>
    decimal At(double p)
    {
        double low = (double)minimum, high = (double)maximum;
        p = Math.Max(0, Math.Min(1, p));
        return (decimal)(LogScale ? low * Math.Pow(high / low, p) : low + (high - low) * p);
    }

    void StartTyping()
    {
        typed = ""; Invalidate();
    }

    /// <summary>A number that does not parse is discarded like Escape.</summary>
    void CommitTyping()
    {
        decimal parsed;
        bool valid = decimal.TryParse(typed, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out parsed);
        typed = null; Invalidate();
        if (valid) Value = parsed;
    }

    void EndDrag()
    {
        // Cleared first, because releasing capture below comes back through OnMouseCaptureChanged.
        dragging = false; Capture = false;
        if (GestureEnd != null) GestureEnd(this, EventArgs.Empty);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left || dragging) return;
        // Capture is taken before dragging is set, so its change cannot end this drag.
        Capture = true;
        dragging = true; dragY = e.Y; dragPosition = Position(current);
        if (GestureStart != null) GestureStart(this, EventArgs.Empty);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging || e.Y == dragY) return;
        // A drag that moves replaces any half-typed entry; a click or double-click leaves it.
        CancelTyping();
        // Each move is added from the last one, so pressing or releasing Shift mid-drag changes
        // the rate from there on without a jump.
        float travel = (ModifierKeys & Keys.Shift) != 0 ? Travel * 10 : Travel;
        dragPosition = Math.Max(0, Math.Min(1, dragPosition + (dragY - e.Y) / travel));
        dragY = e.Y;
        Value = At(dragPosition);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (dragging && e.Button == MouseButtons.Left) EndDrag();
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        if (dragging) EndDrag();
    }

    protected override void OnDoubleClick(EventArgs e)
    {
        base.OnDoubleClick(e);
        StartTyping();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        CancelTyping();
        // One notch is 120; a finer wheel steps by its share of Increment.
        Value = current + increment * e.Delta / 120;
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Enter, and Escape while typing, belong to the entry, not to a dialog's accept and cancel
        // buttons.
        Keys key = keyData & Keys.KeyCode;
        if (key == Keys.Return || (key == Keys.Escape && typed != null)) return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        if (e.KeyCode == Keys.Return)
        {
            if (typed == null) StartTyping(); else CommitTyping();
        }
        else if (e.KeyCode == Keys.Escape && typed != null) CancelTyping();
        else if (e.KeyCode == Keys.Back && typed != null)
        {
            if (typed.Length > 0) typed = typed.Substring(0, typed.Length - 1);
            Invalidate();
        }
        else return;
        e.Handled = true; e.SuppressKeyPress = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (e.Handled) return;
        char c = e.KeyChar;
        if (!char.IsDigit(c) && c != '-' && c != '.' && c != ',') return;
        // A comma is taken as the decimal point, so both ways of writing one work.
        typed = (typed ?? "") + (c == ',' ? '.' : c);
        Invalidate(); e.Handled = true;
    }

    protected override void OnEnter(EventArgs e)
    {
        base.OnEnter(e);
        Invalidate();
    }

    protected override void OnLeave(EventArgs e)
    {
        CancelTyping();
        base.OnLeave(e);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color accent = Enabled ? ForeColor : RackWindow.Muted;
        int inset = ReadoutInset, height = Font.Height + 8;
        Rectangle readout = Rotary ? new Rectangle(inset, Height - inset - height, Width - 2 * inset, height) :
            new Rectangle(inset, inset, Width - 2 * inset, Height - 2 * inset);
        if (Rotary) DrawKnob(g, readout.Top, accent);
        if (readout.Width < 2 || readout.Height < 2) return;
        using (SolidBrush face = new SolidBrush(RackWindow.Ink)) g.FillRectangle(face, readout);
        using (Pen edge = new Pen(Focused ? RackWindow.Cyan : Edge))
            g.DrawRectangle(edge, readout.X, readout.Y, readout.Width - 1, readout.Height - 1);
        // A unit that starts with a letter is spaced from the number; ":1" follows it directly.
        string number = typed != null ? typed + "_" : current.ToString("F" + decimals, CultureInfo.InvariantCulture);
        string text = unit.Length > 0 && char.IsLetter(unit[0]) ? number + " " + unit : number + unit;
        using (SolidBrush ink = new SolidBrush(accent))
        using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            g.DrawString(text, Font, ink, readout, centre);
    }

    /// <summary>
    /// The knob fills the area above the readout: a 270° track from lower left to lower right, the
    /// part up to the value lit in accent, and a dark cap with a pointer at the value.
    /// </summary>
    void DrawKnob(Graphics g, int bottom, Color accent)
    {
        // The margin leaves room for the track's width, so the ring is never cut at the top.
        float radius = Math.Min(Width, bottom) * .42f;
        if (radius < 4) return;
        float x = Width / 2f, y = bottom / 2f + DialOffset, width = Math.Max(2, radius * .12f);
        float sweep = (float)(270 * Position(current));
        RectangleF ring = new RectangleF(x - radius, y - radius, 2 * radius, 2 * radius);
        using (Pen track = new Pen(Edge, width)) g.DrawArc(track, ring, 135, 270);
        if (sweep > .5f) using (Pen lit = new Pen(accent, width)) g.DrawArc(lit, ring, 135, sweep);
        float cap = radius * .72f;
        RectangleF body = new RectangleF(x - cap, y - cap, 2 * cap, 2 * cap);
        using (LinearGradientBrush fill = new LinearGradientBrush(body, Color.FromArgb(52,58,58), Color.FromArgb(12,16,17), 90f))
            g.FillEllipse(fill, body);
        using (Pen rim = new Pen(Edge)) g.DrawEllipse(rim, body);
        double angle = (135 + sweep) * Math.PI / 180;
        float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
        using (Pen pointer = new Pen(accent, width) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(pointer, x + cos * cap * .3f, y + sin * cap * .3f, x + cos * cap * .85f, y + sin * cap * .85f);
    }
}
