/*
 * The borderless dialog that holds the rack's settings: a strip of tabs across the top and, below
 * it, the page that fills the rest. Its layout is in units of one pixel at the rack's 10-point
 * font, and RackScale is the factor a larger font gives; a caller lays its page's controls out in
 * those units and scales them by RackScale, and tabs added to the strip are scaled here. While
 * CaptureShortcut is set, the dialog hands it every key chord before any control sees it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

sealed class SettingsWindow : Form
{
    /// <summary>Unscaled layout: a 576×40 tab strip above a 608×395 page, 12 from each edge.</summary>
    const int Inset = 12, StripHeight = 40, PageTop = 64, PageWidth = 608, PageHeight = 395;
    readonly FlowLayoutPanel strip;

    internal SettingsWindow(Font font)
    {
        Name = "QurvatureSettings"; Text = "Qurvature · Settings";
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false; AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(31,34,34); ForeColor = RackWindow.Cyan; Font = font;
        RackScale = font.SizeInPoints / 10f;
        // The tabs sit edge to edge, so eight 72-wide tabs fill the strip and leave the top right
        // corner free.
        strip = new FlowLayoutPanel { Name = "SettingsTabs", WrapContents = false,
            Bounds = Scaled(new Rectangle(Inset, Inset, 576, StripHeight)) };
        strip.ControlAdded += delegate(object sender, ControlEventArgs e)
        {
            e.Control.Margin = Padding.Empty;
            e.Control.Scale(new SizeF(RackScale, RackScale));
        };
        Controls.Add(strip);
        // The page docks to fill what this padding leaves.
        Padding = new Padding(Scaled(Inset), Scaled(PageTop), Scaled(Inset), Scaled(Inset));
        ClientSize = new Size(Scaled(Inset + PageWidth + Inset), Scaled(PageTop + PageHeight + Inset));
    }

    internal float RackScale { get; private set; }
    internal Control TabStrip { get { return strip; } }
    /// <summary>Gets each key chord first while set; returning true consumes the chord.</summary>
    internal Func<Keys, bool> CaptureShortcut { get; set; }

    int Scaled(int units) { return (int)Math.Round(units * RackScale); }
    Rectangle Scaled(Rectangle units)
    {
        return new Rectangle(Scaled(units.X), Scaled(units.Y), Scaled(units.Width), Scaled(units.Height));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // A modifier pressed on its own is part of a chord still being made, not a chord.
        Keys key = keyData & Keys.KeyCode;
        bool modifier = key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu ||
            key == Keys.LWin || key == Keys.RWin;
        if (CaptureShortcut != null && !modifier && CaptureShortcut(keyData)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
