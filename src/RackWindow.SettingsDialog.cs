/*
 * Draws the loudness meter and lets it be dragged from its top band, and builds the modal settings
 * dialog with its tabbed pages. The dialog's state lives in local variables shared by delegates.
 * run wraps every button action, keeps any failure message for six seconds, then repaints the rack
 * and calls the current refresh delegate. showPage disposes the old page's controls, builds the
 * new page, and swaps refresh for one that matches button highlights and status text to the rack's
 * fields. A 300 ms timer calls refresh while the dialog is open, so status and error text stay
 * current without clicks.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

internal partial class RackWindow : Form
{
    private sealed partial class LoudnessWindow : Form
    {
        /// <summary>
        /// Layout uses fixed 1140×350 units, and rack.scale turns them into pixels. In demo mode
        /// the readings come from sample. Otherwise they come from session.Tracks indexed by
        /// source, where 0 is the input per the footer text.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // The transform is set before any drawing, so panels, text and bars all scale
            // together.
            g.ScaleTransform(rack.scale, rack.scale);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            GraphiteSurface(g, new RectangleF(0, 0, 1140, 350));
            Panel(g, 1, 1, 1138, 348, false);
            Branding.DrawLogo(g, new RectangleF(20, 12, 265, 54));
            TextAt(g, "LOUDNESS", 318, 27, 22, White, false);
            LoudnessTrack track = demo ? sample : session.Tracks[source];
            // An error wins over the preview label, and the preview label wins over session.State.
            string status = error ?? (demo ? "PREVIEW · SAMPLE READINGS" :
                session.State);
            // The status turns Gold for an error, for demo mode, or when the session reports
            // Incomplete. Otherwise it is Muted.
            TextAt(g, status, 280, 91, 12,
                error != null || demo || (session != null && session.Incomplete) ? Gold : Muted,
                false);
            // titles, values and notes are parallel arrays, and index i fills the i-th of the five
            // panels.
            string[] titles = { "MOMENTARY / LUFS", "SHORT-TERM / LUFS",
                "INTEGRATED / LUFS", "LOUDNESS RANGE / LU", "TRUE PEAK / dBTP" };
            // The true-peak cell packs both channels into one string, with Peak[0] as L and
            // Peak[1] as R.
            string[] values = { Number(track.Momentary), Number(track.ShortTerm),
                Number(track.Integrated), Number(track.Range),
                "L " + Peak(track.Peak[0]) + "   R " + Peak(track.Peak[1]) };
            string[] notes = { "400 ms", "3 seconds", "Start / Pause",
                "10th–95th percentile", "Held maximum · L / R" };
            // While a live session runs but is not Connected, momentary and short-term show a dash
            // and an empty bar instead of their last readings. Integrated, range and peak still
            // show values.
            bool disconnected = !demo && session.Running && !session.Connected;
            for (int i = 0; i < 5; i++)
            {
                // Panels are 212 wide on a 220 pitch, leaving 8-unit gaps. The last panel spans
                // 900 to 1112, inside the 1138-wide frame.
                float x = 20 + i * 220;
                Panel(g, x, 130, 212, 133, true);
                // x + 106 is the horizontal centre of the 212-wide panel.
                Center(g, titles[i], x + 106, 141, 13, White, false);
                Center(g, notes[i], x + 106, 161, 12, Muted, false);
                // The peak cell uses a smaller size because it carries two numbers. It turns
                // OrangeRed when either channel's Peak exceeds 1, and is Cyan otherwise.
                Center(g, disconnected && i < 2 ? "—" : values[i], x + 106, 191,
                    i == 4 ? 24 : 32, i == 4 && (track.Peak[0] > 1 || track.Peak[1] > 1) ?
                    Color.OrangeRed : Cyan, false);
                // Only momentary and short-term get a level bar.
                if (i < 2)
                {
                    // Negative infinity is passed while the session is disconnected, so the bar
                    // draws at its floor.
                    Bar(g, x + 14, disconnected ? double.NegativeInfinity :
                        (i == 0 ? track.Momentary : track.ShortTerm));
                }
            }
            // Seconds are shown as hours, minutes and seconds, so 3725 reads 01:02:05.
            TextAt(g, "MEASURED " + TimeSpan.FromSeconds(track.Seconds).ToString(@"hh\:mm\:ss"),
                458, 279, 13, Muted, false);
            // Only source 0 is labelled as input, and any other value is labelled as output.
            TextAt(g, source == 0 ? "INPUT · BEFORE EQ" : "OUTPUT · FINAL SIGNAL",
                700, 279, 13, Muted, false);
            TextAt(g, "Bars −60…0 LUFS · gold marker −23 LUFS · Reset clears both input and output measurements",
                22, 329, 12, Muted, false);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // e.Y is in pixels while 70 is a layout unit, so the threshold is scaled. At scale
            // 1.5, presses above 105 pixels qualify.
            if (e.Button == MouseButtons.Left && e.Y < 70 * rack.scale)
            {
                RackWindow.ReleaseCapture();
                RackWindow.SendMessage(Handle, 0xA1, new IntPtr(0x2),
                    IntPtr.Zero);
            }
        }
        /// <summary>
        /// The timer, the session and ownedFont are released only on the disposing path. session is
        /// null-checked because demo mode may have none.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { timer.Dispose(); if (session != null) session.Dispose(); ownedFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// Opens on the page initialSection. It blocks until the dialog closes and then disposes the
    /// feedback timer and the dialog.
    /// </summary>
    private void ShowSettingsDialog(int initialSection)
    {
        var dialog = new SettingsWindow(Font);
        // refresh starts as a no-op, so run and the timer can call it before any page sets its
        // own.
        Action refresh = () => { };
        SettingsButton[] tabs = new SettingsButton[8];
        string[] titles = { "Spectrum", "Matching", "Movement", "Hardware",
            "Output", "About", "Open / Quick", "Licensing" };
        SettingsPage page = new SettingsPage(scale);
        dialog.Controls.Add(page);
        // The error message is shared by every page. Pages show it only while UtcNow is before
        // errorUntil, so it expires by itself.
        string actionError = "";
        DateTime errorUntil = DateTime.MinValue;
        // A failed action's exception stops here and is never rethrown, so a button click cannot
        // crash the dialog. Success clears any earlier error at once.
        Action<Action> run = delegate(Action action)
        {
            try { action(); actionError = ""; errorUntil = DateTime.MinValue; }
            catch (Exception failure) { actionError = failure.Message;
                errorUntil = DateTime.UtcNow.AddSeconds(6); }
            // Invalidate repaints the rack window, not the dialog, so changed settings show in the
            // rack straight away.
            Invalidate(); refresh();
        };
        // Positions are unscaled page units. Every button is scaled later in showPage, and every
        // click goes through run.
        Func<string, string, int, int, int, Action, SettingsButton> addButton =
            delegate(string name, string text, int x, int y, int width, Action action)
        {
            SettingsButton b = new SettingsButton { Name = name, Text = text,
                Bounds = new Rectangle(x, y, width, 40), Font = dialog.Font };
            b.Click += delegate { run(action); };
            page.Controls.Add(b); return b;
        };
        // AutoSize is off, so multi-line text wraps inside the height given.
        Action<string, int, int, int> label = delegate(string text, int y, int height, int width)
        {
            Label l = new Label { BackColor = Color.Transparent, Text = text,
                ForeColor = White, Bounds = new Rectangle(12, y, width, height), AutoSize = false };
            page.Controls.Add(l);
        };
        // Starting at −1 makes the first showPage build a page, whichever section it asks for.
        int shownSection = -1;
        Action<int> showPage = delegate(int section)
        {
            // Clicking the active tab does not rebuild it, so page-local state such as a pending
            // shortcut capture survives.
            if (shownSection == section) return;
            shownSection = section;
            page.SuspendLayout();
            try
            {
                // Capture and refresh are reset before the controls are disposed, so a key press
                // or timer tick never reaches the disposed controls of the old page.
                dialog.CaptureShortcut = null; refresh = delegate { };
                // Disposing a control removes it from its parent's collection, so always taking
                // index 0 empties the page.
                while (page.Controls.Count > 0)
                {
                    page.Controls[0].Dispose();
                }
                for (int tab = 0; tab < tabs.Length; tab++)
                {
                    tabs[tab].Active = tab == section;
                }
                // Every page starts with its tab title in capitals at the top.
                label(titles[section].ToUpperInvariant(), 2, 30, 580);
                if (section == 0)
                {
                    label("Choose what the spectrum shows", 45, 28, 580);
                    var views = new SettingsButton[4];
                    string[] names = { "INPUT", "OUTPUT", "OVERLAY", "OFF" };
                    for (int i = 0; i < 4; i++)
                    {
                        // Each iteration gets its own copy, so each button's lambda keeps its own
                        // mode instead of the shared loop variable.
                        int mode = i;
                        // Buttons sit on a 146 pitch, so OVERLAY (i = 2) starts at x = 304 and is
                        // 136 wide.
                        views[i] = addButton("View" + names[i], names[i],
                            12 + i * 146, 79, 136,
                            () => { analyserMode = mode; SaveDesktopPreferences(); });
                    }
                    label("Averaging · longer times give a steadier trace", 141, 28, 580);
                    // times drives both the buttons and the highlight test. An averageMs value not
                    // in this list highlights none of them.
                    int[] times = { 100, 400, 1500 };
                    var averages = new SettingsButton[3];
                    for (int i = 0; i < 3; i++)
                    {
                        int time = times[i];
                        averages[i] = addButton("Average" + time, time + " ms",
                            12 + i * 195, 175, 183,
                            () => { averageMs = time; SaveDesktopPreferences(); });
                    }
                    // Turning hold on or off also clears the held trace, so a new hold period
                    // starts empty.
                    SettingsButton hold = addButton("SpectrumHold", "PEAK HOLD",
                        12, 241, 280,
                        () => { analyserHold = !analyserHold; ClearAnalyserHold(); SaveDesktopPreferences(); });
                    addButton("SpectrumReset", "RESET HELD SPECTRUM",
                        307, 241, 280, ClearAnalyserHold);
                    label("Input is gold. Final output is cyan.\r\n" +
                        "Spectrum peak hold is separate from the gain-meter holds.\r\n" +
                        "Graph: Alt-drag a range; Ctrl-wheel to zoom; Ctrl+0 resets.",
                        304, 70, 580);
                    // refresh reads the rack's fields, not local copies, so changes made elsewhere
                    // show within one timer tick.
                    refresh = delegate
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            views[i].Active = analyserMode == i;
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            averages[i].Active = averageMs == times[i];
                        }
                        hold.Active = analyserHold;
                    };
                }
                else if (section == 1)
                {
                    label("Compare settings at a similar RMS level", 45, 28, 580);
                    // When the guard below throws, run catches the message and the status label
                    // shows it for six seconds.
                    SettingsButton match = addButton("MatchEnable", "RMS MATCH",
                        12, 83, 184, delegate
                    {
                        // RMS MATCH needs an attached processor that reports SupportsLevelMatch.
                        // FREEZE and RELEARN only need the processor.
                        if (audio == null || !audio.SupportsLevelMatch)
                        {
                            throw new InvalidOperationException(
                                "Play audio on an attached device before enabling RMS matching.");
                        }
                        ToggleMatch();
                    });
                    SettingsButton freeze = addButton("MatchFreeze", "FREEZE",
                        208, 83, 184, delegate
                    {
                        if (audio == null)
                        {
                            throw new InvalidOperationException("No processing device is attached.");
                        }
                        // FREEZE toggles by passing the inverse of the current MatchFrozen state.
                        audio.HoldMatch(!audio.MatchFrozen);
                    });
                    addButton("MatchRelearn", "RELEARN", 404, 83, 184, delegate
                    {
                        if (audio == null)
                        {
                            throw new InvalidOperationException("No processing device is attached.");
                        }
                        audio.RelearnMatch();
                    });
                    Label statusLabel = new Label { BackColor = Color.Transparent,
                        Name = "MatchingStatus", ForeColor = Cyan,
                        Bounds = new Rectangle(12, 143, 574, 64) };
                    page.Controls.Add(statusLabel);
                    label("PREAMP sets the level entering EQ.\r\n" +
                        "WARMTH COMP balances the colour stage only.\r\n" +
                        "RMS MATCH calibrates before output limiting, against a −6 dB reference.\r\n" +
                        "Disable the limiter for level-matched comparisons.", 225, 84, 580);
                    label("Matching is not a limiter or perceptual loudness matching.\r\n" +
                        "Pre-compensation overload warnings remain latched.", 326, 60, 580);
                    refresh = delegate
                    {
                        match.Active = audio != null && audio.LevelMatch;
                        freeze.Active = audio != null && audio.MatchFrozen;
                        // The status label shows the last error in Gold until it expires, then
                        // goes back to ComparisonState in Cyan.
                        statusLabel.ForeColor = DateTime.UtcNow < errorUntil ? Gold : Cyan;
                        statusLabel.Text = DateTime.UtcNow < errorUntil ? actionError : ComparisonState();
                    };
                }
                else if (section == 2)
                {
                    label("Band movement", 45, 27, 580);
                    // GRAPHIC calls SetEditingMode(false) and PARAMETRIC calls
                    // SetEditingMode(true). refresh highlights them from parametricMode, not from
                    // which button was clicked.
                    SettingsButton graphic = addButton("GraphicMode",
                        "GRAPHIC · NEIGHBOUR LOCK", 12, 77, 280,
                        delegate { SetEditingMode(false); });
                    SettingsButton parametric = addButton("ParametricMode",
                        "PARAMETRIC · FREE MOVEMENT", 307, 77, 280,
                        delegate { SetEditingMode(true); });
                    label("Band identity, gain and Q survive crossings.", 121, 25, 580);
                    label("BAND GAIN RANGE", 156, 27, 180);
                    var ranges = new SettingsButton[3];
                    // Buttons sit on a 130 pitch from x = 200, so ±24 spans 460 to 582.
                    int[] limits = { 12, 18, 24 };
                    for (int i = 0; i < 3; i++)
                    {
                        int limit = limits[i];
                        ranges[i] = addButton("GainRange" + limit, "±" + limit + " dB",
                            200 + i * 130, 150, 122, delegate { SetGainRange(limit, null); });
                    }
                    SettingsButton slopes = addButton("SlopeSnap",
                        "SNAP SLOPES AT 6 / 12 / 24 / 48", 12, 200, 575,
                        delegate { slopeSnap = !slopeSnap; SaveDesktopPreferences(); });
                    SettingsButton peaks = addButton("PeakSnap",
                        "SNAP FREQUENCY TO SPECTRAL PEAKS", 12, 250, 575,
                        delegate { snapPeaks = !snapPeaks; snappedFrequency = 0; SaveDesktopPreferences(); });
                    SettingsButton startup = addButton("SignIn",
                        "LAUNCH MINIMISED AT SIGN-IN", 12, 300, 575,
                        delegate
                        {
                            // In a design preview this throws before touching the setting, and run
                            // shows the message in the label below.
                            if (preview) throw new InvalidOperationException(
                                "Startup changes are unavailable in a design preview.");
                            // The toggle reads the current sign-in state from DesktopIntegration
                            // each time, so it stays right if that state was changed elsewhere.
                            DesktopIntegration.SetStartAtSignIn(!DesktopIntegration.StartsAtSignIn);
                        });
                    Label message = new Label { BackColor = Color.Transparent,
                        ForeColor = Muted, Bounds = new Rectangle(12, 350, 580, 44) };
                    page.Controls.Add(message);
                    refresh = delegate
                    {
                        graphic.Active = !parametricMode;
                        parametric.Active = parametricMode;
                        for (int i = 0; i < 3; i++)
                        {
                            ranges[i].Active = BandGainRange == limits[i];
                        }
                        slopes.Active = slopeSnap;
                        peaks.Active = snapPeaks;
                        // The sign-in button is never highlighted in a preview, whatever
                        // DesktopIntegration reports.
                        startup.Active = !preview && DesktopIntegration.StartsAtSignIn;
                        message.ForeColor = DateTime.UtcNow < errorUntil ? Gold : Muted;
                        message.Text = DateTime.UtcNow < errorUntil ? actionError :
                            "Gold: frequency. Cyan: other knobs. Shift bypasses snapping.\r\n" +
                            "LISTEN: hold, or use LATCH. Escape / focus loss stops listening.";
                    };
                }
                else if (section == 3)
                {
                    Label details = new Label { BackColor = Color.Transparent,
                        Name = "DeviceDetails", ForeColor = White,
                        Bounds = new Rectangle(12, 46, 580, 90) };
                    page.Controls.Add(details);
                    addButton("Rescan", "RESCAN DEVICES", 12, 158, 280, delegate { Devices(); });
                    addButton("RemoveHook", "REMOVE DEVICE HOOK", 307, 158, 280,
                        delegate
                        {
                            if (preview) throw new InvalidOperationException(
                                "Device changes are unavailable in a design preview.");
                            RemoveHook();
                        });
                    addButton("WindowsSound", "WINDOWS SOUND SETTINGS", 12, 218, 575, delegate { DesktopIntegration.OpenSound(); });
                    addButton("SoundPanel", "SOUND CONTROL PANEL", 12, 278, 575,
                        delegate { DesktopIntegration.OpenControlPanel(); });
                    label("Choose the input/output device and Hook on the main rack.\r\nAttached and Processing are distinct states.", 342, 50, 580);
                    refresh = delegate
                    {
                        // The details show the last error, then the preview note, then the device,
                        // path and rate. N0 adds group separators, so 48000 shows as 48,000 Hz in
                        // English cultures.
                        details.Text = DateTime.UtcNow < errorUntil ? actionError :
                            preview ? "Design preview · no live device" :
                            "" + device.SelectedItem + "\r\n" + CurrentPathLabel() + "\r\n" + rate.ToString("N0") + " Hz";
                    };
                }
                else if (section == 4)
                {
                    // The output page is built by BuildOutputSettings, which returns the refresh
                    // delegate to use.
                    refresh = BuildOutputSettings(page, dialog.Font);
                }
                else if (section == 5)
                {
                    // The About page sets no refresh, so it keeps the no-op set when the page was
                    // switched.
                    Branding.LogoPanel logo = new Branding.LogoPanel { Bounds = new Rectangle(12, 63, 560, 100) };
                    page.Controls.Add(logo);
                    label("Graphic + Parametric Equalizer\r\n\r\nVersion " + Application.ProductVersion +
                        "\r\n\r\n© Jordan Ellis 2026 -", 193, 190, 580);
                }
                else if (section == 6)
                {
                    label("OPEN OR RESTORE QURVATURE", 48, 28, 580);
                    // In a preview the local values start as enabled with Ctrl+Alt+Q, and no
                    // stored desktop setting is read.
                    bool shortcutEnabled = preview || DesktopIntegration.LaunchShortcutEnabled;
                    Keys shortcutChord = preview ?
                        Keys.Control | Keys.Alt | Keys.Q : DesktopIntegration.LaunchChord;
                    // saveShortcut writes both local values at once and then updates the
                    // controller's registration. It throws in a preview, so callers must restore
                    // their changed value.
                    Action saveShortcut = delegate
                    {
                        if (preview) throw new InvalidOperationException(
                            "Shortcut changes are unavailable in a design preview.");
                        DesktopIntegration.SetLaunchShortcut(shortcutEnabled, shortcutChord);
                        RefreshControllerShortcut();
                    };
                    // The local value is flipped first and put back if saving throws. The
                    // exception is rethrown, so run still shows it.
                    SettingsButton enabledButton = addButton("LaunchShortcutEnable",
                        "", 12, 93, 180,
                        delegate { bool before = shortcutEnabled;
                            shortcutEnabled = !shortcutEnabled;
                            try { saveShortcut(); } catch { shortcutEnabled = before; throw; } });
                    SettingsButton capture = addButton("LaunchShortcutChange",
                        "CHANGE SHORTCUT", 208, 93, 379, delegate
                    {
                        // While CaptureShortcut is set the dialog is listening for a shortcut, and
                        // the handler returns true in every branch.
                        dialog.CaptureShortcut = delegate(Keys keys)
                        {
                            // Escape cancels listening, and refresh puts the current chord text
                            // back on the button.
                            if ((keys & Keys.KeyCode) == Keys.Escape)
                            {
                                dialog.CaptureShortcut = null; refresh(); return true;
                            }
                            // An invalid chord leaves listening on and sets a six-second error
                            // directly without run, so another chord can be tried at once.
                            if (!DesktopIntegration.ValidShortcut(keys))
                            {
                                actionError = "Use Ctrl+Alt with a letter, number or F1–F11.";
                                errorUntil = DateTime.UtcNow.AddSeconds(6); refresh(); return true;
                            }
                            // A valid chord is saved through run. Listening is cleared only after
                            // a save succeeds, so a failure puts back the old chord and keeps
                            // listening.
                            Keys previous = shortcutChord;
                            shortcutChord = keys;
                            run(delegate { try { saveShortcut(); dialog.CaptureShortcut = null; }
                                catch { shortcutChord = previous; throw; } });
                            return true;
                        };
                        refresh();
                    });
                    // The default follows the same pattern: change, save, and put the old value
                    // back if the save throws.
                    addButton("LaunchShortcutDefault", "RESTORE CTRL+ALT+Q", 12, 158, 575,
                        delegate { Keys previous = shortcutChord;
                            shortcutChord = Keys.Control | Keys.Alt | Keys.Q;
                            try { saveShortcut(); } catch { shortcutChord = previous; throw; } });
                    label("Windows launches the controller if it is closed, or restores the\r\n" +
                        "existing rack from the tray. Audio processing is unchanged.\r\n\r\n" +
                        "Use Ctrl+Alt plus a letter, number or F1–F11. Shift is optional.\r\n" +
                        "Press Escape to cancel shortcut entry.", 224, 120, 580);
                    Label status = new Label { Name = "LaunchShortcutStatus",
                        BackColor = Color.Transparent, ForeColor = Cyan,
                        Bounds = new Rectangle(12, 350, 580, 44) };
                    page.Controls.Add(status);
                    refresh = delegate
                    {
                        enabledButton.Text = shortcutEnabled ? "SHORTCUT ON" : "SHORTCUT OFF";
                        enabledButton.Active = shortcutEnabled;
                        // While listening, the button shows a prompt instead of the chord.
                        capture.Text = dialog.CaptureShortcut != null ?
                            "PRESS NEW SHORTCUT…" : DesktopIntegration.ShortcutText(shortcutChord);
                        status.ForeColor = DateTime.UtcNow < errorUntil ? Gold : Cyan;
                        status.Text = DateTime.UtcNow < errorUntil ? actionError :
                            dialog.CaptureShortcut != null ? "Listening for a shortcut. Escape cancels." :
                            preview ? "Design preview · changes are disabled." :
                            "Uses the Windows desktop shortcut.";
                    };
                }
                else if (section == 7)
                {
                    // The licensing builder gets addButton, so its clicks also go through run. It
                    // also gets a function that returns the live error text, or an empty string
                    // once expired.
                    refresh = BuildLicensingSettings(page, dialog.Font, addButton,
                        delegate { return DateTime.UtcNow < errorUntil ? actionError : ""; });
                }
                // Scaling happens after building, so every page, including those built elsewhere,
                // is laid out in unscaled units.
                foreach (Control control in page.Controls)
                {
                    control.Scale(new SizeF(dialog.RackScale, dialog.RackScale));
                }
                // One immediate refresh sets highlights and text before the first timer tick.
                refresh();
            }
            finally { page.ResumeLayout(true); page.Invalidate(true); }
        };
        // The tabs are created before the first showPage, because showPage sets Active on every
        // entry of tabs.
        for (int tab = 0; tab < titles.Length; tab++)
        {
            int section = tab;
            tabs[tab] = new SettingsButton { Name = "SettingsTab" + titles[tab],
                Text = titles[tab].ToUpperInvariant(), Size = new Size(72, 40),
                Font = dialog.Font, TabStop = false };
            tabs[tab].Click += delegate { showPage(section); };
            dialog.TabStrip.Controls.Add(tabs[tab]);
        }
        showPage(initialSection);
        Button close = new Button { Text = "×", Size = new Size(34, 34), BackColor = Color.Transparent, ForeColor = Silver, Font = new Font("Segoe UI", 12), Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = new Padding(0) };
        close.FlatAppearance.BorderSize = 0;
        close.Location = new Point(dialog.ClientSize.Width - close.Width - (int)(12 * dialog.RackScale), (int)(12 * dialog.RackScale));
        close.Click += delegate { dialog.Close(); };
        dialog.Controls.Add(close);
        // Each 300 ms tick calls the current page's refresh, so an error disappears within one
        // tick after its six seconds end.
        System.Windows.Forms.Timer feedback = new System.Windows.Forms.Timer { Interval = 300 };
        feedback.Tick += delegate { refresh(); };
        feedback.Start();
        // ShowDialog blocks here, and the timer keeps ticking through the dialog's message loop.
        dialog.ShowDialog(this);
        feedback.Dispose();
        dialog.Dispose();
    }
}
