/*
 * One page of the settings dialog: the inset panel below the tab strip that fills the rest of the
 * dialog and holds the page's labels, buttons and values. Its edge is drawn at the rack's scale.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

sealed class SettingsPage : Panel
{
    readonly float scale;

    internal SettingsPage(float scale)
    {
        this.scale = scale;
        Dock = DockStyle.Fill; BackColor = RackWindow.Ink; DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        float width = Math.Max(1, scale);
        using (Pen edge = new Pen(Color.FromArgb(74,91,92), width))
            e.Graphics.DrawRectangle(edge, width / 2, width / 2, Width - width, Height - width);
    }
}
