using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The main window's self-tests of its mouse, wheel and keyboard input and of its desktop side, run
// as a user runs them, and the live window driven by mouse and key messages as the system sends
// them.
[Collection("licence store")]
public class InteractionTests
{
    [Fact]
    public void InteractionSelfTestPrintsEveryPassLine()
    {
        var run = Controller.Run("--ui-test");
        Assert.Equal(0, run.Code);
        Assert.Equal(12, run.Output.Split('\n').Count(line => line.StartsWith("PASS: ")));
    }

    [Fact]
    public void DesktopSelfTestRestoresTheRackOnItsShortcut()
    {
        var run = Controller.Run("--desktop-test");
        Assert.Equal(0, run.Code);
        Assert.StartsWith("PASS: tray lifecycle", run.Output);
    }

    // Opens the main window as Program does, in a trial that the test leaves no trace of.
    static void LiveWindow(Action<RackWindow> use)
    {
        if (Directory.Exists(WindowsLicenseStore.Folder)) Directory.Delete(WindowsLicenseStore.Folder, true);
        try
        {
            using (var form = new RackWindow(false)) { form.Show(); Application.DoEvents(); use(form); form.Close(); }
        }
        finally { Directory.Delete(WindowsLicenseStore.Folder, true); }
    }

    static object Call(object owner, string name, params object[] args)
    {
        return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
    }

    // The client pixel of a point of the faceplate's design, through the window's own mapping.
    static Point At(RackWindow form, float x, float y) { return (Point)Call(form, "TestPoint", x, y); }

    // A left press and release as the window's own messages.
    static void Click(Control control, Point p)
    {
        foreach (int msg in new[] { 0x201, 0x202 })
        {
            var m = Message.Create(control.Handle, msg, new IntPtr(msg == 0x201 ? 1 : 0), new IntPtr(p.Y << 16 | p.X));
            control.WindowTarget.OnMessage(ref m);
        }
    }

    // A key as the keyboard sends it: to the focused control, through its pre-processing, then to
    // its window procedure. Modifiers ride in the key code, as KeyEventArgs reads them.
    static void Key(Control form, Keys key)
    {
        Control target = Focused(form) ?? form;
        var m = Message.Create(target.Handle, 0x100, new IntPtr((int)key), IntPtr.Zero);
        if (target.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed) target.WindowTarget.OnMessage(ref m);
    }

    static Control Focused(Control parent)
    {
        foreach (Control child in parent.Controls) { if (child.Focused) return child; Control inner = Focused(child); if (inner != null) return inner; }
        return null;
    }

    static double SelectedGain(RackWindow form)
    {
        var gains = (double[])form.GetType().GetProperty("Gains", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        return gains[(int)ProgramTests.Field(form, "selected")];
    }

    [Fact]
    public void KeysReachTheRackAfterAPressAndStayInTheReadoutEditor()
    {
        LiveWindow(form =>
        {
            // A press in the gap between two modules hits no control, and the device list held the
            // keyboard until then.
            Assert.True(((Control)ProgramTests.Field(form, "device")).Focused);
            float scale = (float)ProgramTests.Field(form, "scale"), ox = (float)ProgramTests.Field(form, "ox"), oy = (float)ProgramTests.Field(form, "oy");
            Click(form, new Point((int)(ox + 569 * scale), (int)(oy + 720 * scale)));
            double gain = SelectedGain(form);
            Key(form, Keys.Up);
            Assert.Equal(gain + .5, SelectedGain(form), 3);

            var readout = (RectangleF)Call(form, "ValueReadout", 3);
            Click(form, At(form, readout.X + readout.Width / 2, readout.Y + readout.Height / 2));
            Assert.True(((Control)ProgramTests.Field(form, "rackValueEditor")).Focused);
            var selection = (bool[])((bool[])ProgramTests.Field(form, "bandSelection")).Clone();
            Key(form, Keys.Control | Keys.A);
            Assert.Equal(selection, (bool[])ProgramTests.Field(form, "bandSelection"));
        });
    }

    static Color[] StatusLine(RackWindow form)
    {
        Point from = At(form, 938, 1098), to = At(form, 1180, 1144);
        using (var image = new Bitmap(form.Width, form.Height))
        {
            form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            return Enumerable.Range(from.Y, to.Y - from.Y).SelectMany(y => Enumerable.Range(from.X, to.X - from.X).Select(x => image.GetPixel(x, y))).ToArray();
        }
    }

    [Fact]
    public void NoticeShowsOnTheStatusLineForItsTime()
    {
        LiveWindow(form =>
        {
            // The start-up notice (the launch shortcut fails here) is let run out first.
            FieldInfo until = form.GetType().GetField("noticeUntil", BindingFlags.Instance | BindingFlags.NonPublic);
            until.SetValue(form, DateTime.UtcNow);
            Color[] pathLabel = StatusLine(form);
            // METERING on an output that is not attached refuses with a notice.
            Click(form, At(form, 985, 367));
            Assert.Equal("Select an attached device before opening Loudness.", ProgramTests.Field(form, "status"));
            Assert.NotEqual(pathLabel, StatusLine(form));
            until.SetValue(form, DateTime.UtcNow);
            Assert.Equal(pathLabel, StatusLine(form));
        });
    }
}
