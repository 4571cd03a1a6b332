/*
 * The flat push button of the rack and its dialogs. It starts in the rack's palette (cyan text on
 * ink, a grey-green edge and a teal hover), the same look the window buttons are given, and
 * Active lights it: a teal face with a cyan edge marks the chosen tab, mode or toggle that is on.
 */
using System.Drawing;
using System.Windows.Forms;

sealed class SettingsButton : Button
{
    static readonly Color Edge = Color.FromArgb(74,91,92);
    static readonly Color Lit = Color.FromArgb(25,61,64);
    static readonly Color Hover = Color.FromArgb(29,57,60);
    bool active;

    internal SettingsButton()
    {
        FlatStyle = FlatStyle.Flat; BackColor = RackWindow.Ink; ForeColor = RackWindow.Cyan;
        FlatAppearance.BorderColor = Edge; FlatAppearance.MouseOverBackColor = Hover;
    }

    /// <summary>The lit state. Setting it repaints the face and edge in the lit or plain colours.</summary>
    internal bool Active
    {
        get { return active; }
        set
        {
            active = value;
            BackColor = value ? Lit : RackWindow.Ink;
            FlatAppearance.BorderColor = value ? RackWindow.Cyan : Edge;
        }
    }
}
