/*
 * Two borderless, DPI-scaled dialogs nested in RackWindow. SignalWindow builds a fixed layout of
 * pickers, five rotary values and 31 band shortcuts. It turns their state into a TestSignal for
 * its own player, and a timer mirrors the player's running state and status back into the
 * controls. LoudnessWindow wraps a LoudnessSession supplied by the caller, polling it every 100 ms
 * and repainting. In demo mode it has fixed sample readings to show instead. Both windows own
 * their fonts and dispose them, and SignalWindow also detaches from the rack's device list when
 * disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal partial class RackWindow : Form
{
    private sealed partial class SignalWindow : Form
    {
        private readonly Font ownedFont = new Font("Segoe UI", 11f);
        private readonly RackComboBox outputs = new RackComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly RackComboBox source = new RackComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly RackComboBox route = new RackComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Frequency, sweep end, sweep length, level and noise width, in that order.
        /// </summary>
        private readonly RackValue[] values = new RackValue[5];
        private readonly SettingsButton start = new SettingsButton { Name = "SignalStart", Text = "START" };
        private readonly SettingsButton stop = new SettingsButton { Name = "SignalStop", Text = "STOP" };
        private readonly SettingsButton loop = new SettingsButton { Name = "SignalLoop" };
        private readonly Label status = new Label { Name = "SignalStatus" };
        private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// The window's own player; the rack's engine is never used for test signals.
        /// </summary>
        private readonly TestSignalPlayer player = new TestSignalPlayer();
        /// <summary>
        /// Set when a close was deferred until the player stops.
        /// </summary>
        private bool closing;
        private bool sweepLoop;
        private bool continuous;
        private RackWindow rackOwner;
        private EventHandler deviceChanged;
        private float dialogScale;
        private Font scaledFont;
        private Bitmap surface;
        internal SignalWindow(RackWindow rack)
        {
            // Test Signals owns its dedicated session. Closing or losing it cannot affect Rack or Monitoring.
            Name = "QurvatureTestSignals"; Text = "Qurvature · Test signals";
            ClientSize = new Size(980, 690); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent; BackColor = Ink; ForeColor = White; Font = ownedFont;
            DoubleBuffered = true; AutoScaleMode = AutoScaleMode.None; KeyPreview = true;

            AddLabel("OUTPUT DEVICE", 24, 90, 450);
            outputs.SetBounds(24, 120, 932, 32); outputs.AccessibleName = "Test signal output device"; Controls.Add(outputs);
            outputs.ForeColor = Cyan; source.ForeColor = Cyan; route.ForeColor = Cyan;
            outputs.BackColor = source.BackColor = route.BackColor = Ink;
            // In preview no devices are enumerated; a plain string is listed instead, so
            // SelectedItem never casts to a device and START reports an error.
            if (!rack.preview)
            {
                try
                {
                    foreach (CoreAudio.Device device in CoreAudio.Devices(true)) outputs.Items.Add(device);
                    // The rack's current device is preselected only when the rack is in output
                    // mode, matched by Id because the two lists hold separately enumerated
                    // objects.
                    CoreAudio.Device selected = rack.output ? rack.device.SelectedItem as CoreAudio.Device : null;
                    for (int index = 0; index < outputs.Items.Count; index++)
                        if (selected != null && ((CoreAudio.Device)outputs.Items[index]).Id == selected.Id) outputs.SelectedIndex = index;
                }
                catch (Exception failure) { status.Text = failure.Message; }
            }
            else outputs.Items.Add("Design preview — no audio output");

            AddLabel("SIGNAL", 24, 167, 370);
            source.SetBounds(24, 195, 450, 32);
            source.Items.AddRange(new object[] { "SINE · CUSTOM / BAND TONE", "LOGARITHMIC SWEEP", "LINEAR SWEEP",
                "31-BAND STEPPED SWEEP", "PINK NOISE", "WHITE NOISE", "BAND-LIMITED PINK NOISE", "31-TONE MULTITONE" });
            source.SelectedIndex = 0; source.AccessibleName = "Test signal type"; Controls.Add(source);
            AddLabel("CHANNEL ROUTING", 498, 167, 450);
            route.SetBounds(498, 195, 458, 32);
            route.Items.AddRange(new object[] { "STEREO · IDENTICAL L + R", "LEFT ONLY", "RIGHT ONLY", "POLARITY · L / INVERTED R" });
            route.SelectedIndex = 0; route.AccessibleName = "Test signal channels"; Controls.Add(route);

            string[] names = { "FREQUENCY / START · Hz", "SWEEP END · Hz", "SWEEP LENGTH · seconds", "LEVEL · dBFS PEAK MAX", "NOISE WIDTH · octaves" };
            decimal[] minima = { 20m, 20m, 1m, -90m, 0.1m };
            decimal[] maxima = { 20000m, 20000m, 180m, -6m, 4m };
            decimal[] defaults = { 1000m, 20000m, 10m, -30m, 0.333m };
            for (int index = 0; index < 5; index++)
            {
                AddLabel(names[index], 24 + index * 188, 253, 180);
                // Indices 0 and 1 are logarithmic frequencies in 10 Hz steps, 2 is seconds in 0.1
                // steps, 3 is dBFS in 1 dB steps, and 4 is octaves shown to three decimals.
                values[index] = new RackValue { Name = "SignalValue" + index, AccessibleName = names[index], Owner = rack,
                    Bounds = new Rectangle(24 + index * 188, 285, 180, 160), Rotary = true,
                    Minimum = minima[index], Maximum = maxima[index], DecimalPlaces = index == 4 ? 3 : 1,
                    Increment = index < 2 ? 10m : index == 3 ? 1m : 0.1m, Logarithmic = index < 2,
                    Unit = index == 0 || index == 1 ? "Hz" : index == 2 ? "s" : index == 3 ? "dBFS" : "oct",
                    Font = ownedFont, Value = defaults[index], BackColor = Color.Transparent };
                // Every value edit is pushed to a running player at once; while stopped it does
                // nothing.
                values[index].ValueChanged += delegate { UpdateRunningPlayer(); }; Controls.Add(values[index]);
            }
            AddLabel("31-BAND FREQUENCY SHORTCUTS", 24, 456, 900);
            for (int band = 0; band < 31; band++)
            {
                double hz = Engine.Frequencies[band];
                // Labels use "0.#" below 1 kHz and kilohertz above, so 12500 Hz reads "12.5k" and
                // 1000 Hz reads "1k". Buttons wrap at 16 per row: band 17 sits in column 1 of row
                // 1, at x=82, y=521.
                SettingsButton choice = new SettingsButton
                {
                    Text = hz < 1000 ? hz.ToString("0.#") : (hz / 1000).ToString("0.##") + "k",
                    Bounds = new Rectangle(24 + band % 16 * 58, 486 + band / 16 * 35, 53, 30),
                    AccessibleName = "Test tone " + hz + " Hz"
                };
                // A shortcut only sets the frequency value, so its ValueChanged handler updates a
                // running tone.
                choice.Click += delegate { values[0].Value = (decimal)hz; };
                Controls.Add(choice);
            }

            start.SetBounds(24, 588, 180, 44); stop.SetBounds(218, 588, 180, 44); loop.SetBounds(412, 588, 180, 44);
            SettingsButton close = new SettingsButton { Text = "CLOSE", Bounds = new Rectangle(776, 588, 180, 44) };
            Controls.AddRange(new Control[] { start, stop, loop, close });
            status.SetBounds(24, 646, 932, 35); status.BackColor = Color.Transparent; status.ForeColor = Cyan;
            // A failure to list the outputs keeps its message in place of the prompt.
            if (status.Text.Length == 0) status.Text = "STOPPED · Select an output and press START. Nothing plays automatically."; Controls.Add(status);
            start.Click += delegate
            {
                try
                {
                    CoreAudio.Device device = outputs.SelectedItem as CoreAudio.Device;
                    // The device check comes before the preview check, so in preview, where no
                    // device can be selected, the device message is the one shown.
                    if (device == null) throw new InvalidOperationException("Select a playback device first.");
                    if (rack.preview) throw new InvalidOperationException("Playback is disabled in design preview.");
                    player.Start(device.Id, SignalConfiguration());
                }
                catch (Exception failure) { status.Text = failure.Message; }
            };
            stop.Click += delegate { player.Stop(); };
            // One button toggles two independent flags: sweep modes flip sweepLoop, other modes
            // flip continuous, so each keeps its own setting across source changes.
            loop.Click += delegate { if (IsSweep) sweepLoop = !sweepLoop; else continuous = !continuous; RefreshFields(); UpdateRunningPlayer(); };
            close.Click += delegate { Close(); };
            source.SelectedIndexChanged += delegate { RefreshFields(); UpdateRunningPlayer(); };
            route.SelectedIndexChanged += delegate { UpdateRunningPlayer(); };
            // Changing device stops playback rather than updating it, because the player was
            // opened on a specific device Id.
            outputs.SelectedIndexChanged += delegate { player.Stop(); };
            refresh.Tick += delegate
            {
                start.Enabled = !player.Running; stop.Active = player.Running; outputs.Enabled = !player.Running;
                // While the player is idle with status "STOPPED", status text from failures or
                // start-up messages stays in place, and only transient playback messages are reset
                // to "STOPPED".
                if (player.Running || player.Status != "STOPPED") status.Text = player.Status;
                else if (status.Text.StartsWith("PLAYING") || status.Text == "STOPPING" || status.Text == "OPENING OUTPUT") status.Text = "STOPPED";
                // Completes a close that FormClosing deferred, once the player reports it has
                // stopped.
                if (closing && !player.Running) { closing = false; Close(); }
            };
            refresh.Start();
            // Escape stops playback but, unlike the loudness window, does not close the form.
            KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { player.Stop(); e.Handled = true; e.SuppressKeyPress = true; } };

            // No native frame or system menu.
            FormBorderStyle = FormBorderStyle.None;
            SettingsButton minimise = new SettingsButton { Name = "SignalMinimise", Text = "−", AccessibleName = "Minimise window",
                Bounds = new Rectangle(888, 3, 34, 26) };
            SettingsButton closeControl = new SettingsButton { Name = "SignalWindowClose", Text = "×", AccessibleName = "Close test signals",
                Bounds = new Rectangle(930, 3, 34, 26) };
            minimise.Click += delegate { WindowState = FormWindowState.Minimized; };
            closeControl.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { minimise, closeControl });
            // The owner may close or lose this form at any moment, so its event is retained for
            // lifecycle cleanup. Playback itself touches only this dedicated engine.
            rackOwner = rack; deviceChanged = delegate { player.Stop(); }; rack.device.SelectedIndexChanged += deviceChanged;
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Closing while playing is cancelled and retried from the refresh tick once the
                // player has stopped, so the form is never torn down mid-playback.
                if (player.Running) { player.Stop(); closing = true; e.Cancel = true; status.Text = "STOPPING"; }
            };
            RefreshFields();
            // Its fixed layout is deliberately scaled as one graphical/control surface.
            dialogScale = rack.scale;
            // Scale moves every control by the rack's factor; the client size and font are then
            // set explicitly because AutoScaleMode is None.
            Scale(new SizeF(dialogScale, dialogScale));
            ClientSize = new Size((int)Math.Round(980f * dialogScale), (int)Math.Round(690f * dialogScale));
            scaledFont = new Font(ownedFont.FontFamily, ownedFont.Size * dialogScale, ownedFont.Style);
            Font = scaledFont;
            foreach (Control child in Controls) child.Font = scaledFont;
        }
        /// <summary>
        /// Indices 1–3 are the logarithmic, linear and stepped sweeps.
        /// </summary>
        private bool IsSweep { get { return source.SelectedIndex >= 1 && source.SelectedIndex <= 3; } }
        private TestSignal SignalConfiguration()
        {
            // Loop applies only to sweeps and Timed only to non-sweeps, so each flag reaches the
            // player only in the modes whose button shows it.
            return new TestSignal { Mode = source.SelectedIndex, Channel = route.SelectedIndex,
                Frequency = (double)values[0].Value, End = (double)values[1].Value, Seconds = (double)values[2].Value,
                Level = (double)values[3].Value, Octaves = (double)values[4].Value, Loop = IsSweep && sweepLoop,
                Timed = !IsSweep && !continuous };
        }
        private void UpdateRunningPlayer() { if (player.Running) player.Update(SignalConfiguration()); }
        private void RefreshFields()
        {
            int mode = source.SelectedIndex;
            // Frequency is live for the sine, logarithmic and linear sweeps and band-limited pink
            // noise (6); the stepped sweep, mode 3, leaves it disabled.
            values[0].Enabled = mode <= 2 || mode == 6;
            values[1].Enabled = mode == 1 || mode == 2;
            // Length matters for any sweep and for a non-sweep signal only when it is timed rather
            // than continuous.
            values[2].Enabled = IsSweep || !continuous;
            values[4].Enabled = mode == 6;
            loop.Enabled = true;
            loop.Active = IsSweep ? sweepLoop : continuous;
            loop.Text = IsSweep ? (sweepLoop ? "LOOP SWEEP" : "ONE SHOT") : continuous ? "CONTINUOUS" : "TIMED";
        }
        private void AddLabel(string text, int x, int y, int width)
        {
            Controls.Add(new Label { Text = text, Bounds = new Rectangle(x, y, width, 27), BackColor = Color.Transparent,
                ForeColor = White, Font = ownedFont });
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The drag strip is the top 77 logical units, multiplied by dialogScale, matching the
            // top of the painted panel.
            if (e.Button == MouseButtons.Left && e.Y < 77 * dialogScale) { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); }
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The background is drawn once into a bitmap the size of the scaled client area; the
            // layout is fixed, so the cache is reused on every paint.
            if (surface == null)
            {
                surface = new Bitmap(ClientSize.Width, ClientSize.Height);
                using (Graphics graphics = Graphics.FromImage(surface))
                {
                    // Drawing uses the 980×690 logical layout, and the transform maps it onto the
                    // scaled bitmap.
                    graphics.ScaleTransform(dialogScale, dialogScale);
                    GraphiteSurface(graphics, new Rectangle(0, 0, 980, 690));
                    Panel(graphics, 10, 77, 960, 500, false);
                    Branding.DrawLogo(graphics, new RectangleF(24, 14, 278, 53));
                    TextAt(graphics, "TEST SIGNALS", 345, 27, 25, White, true);
                    TextAt(graphics, "Level is a source peak ceiling, not RMS. EQ boosts can increase the final output level.", 24, 558, 12, Muted, false);
                }
            }
            // `surface` remains inside its physical canvas at any DPI. Drawing it without scaling
            // prevents the foreground from doubling while the already scaled controls stay aligned.
            e.Graphics.DrawImageUnscaled(surface, 0, 0);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The player is stopped before the base dispose so no audio outlives the form, and
                // the rack handler is removed so the rack's list no longer calls into a disposed
                // window.
                player.Stop(); refresh.Dispose();
                if (rackOwner != null) { rackOwner.device.SelectedIndexChanged -= deviceChanged; rackOwner = null; }
            }
            base.Dispose(disposing);
            if (disposing)
            {
                if (surface != null) { surface.Dispose(); surface = null; }
                // The scaled font is disposed only after base disposal, once no control uses it.
                if (scaledFont != null) scaledFont.Dispose();
                ownedFont.Dispose();
            }
        }
    }
    private sealed partial class LoudnessWindow : Form
    {
        private readonly RackWindow rack;
        /// <summary>
        /// Supplied by the caller and may be null; every use checks for null first.
        /// </summary>
        private readonly LoudnessSession session;
        /// <summary>
        /// Demo mode enables START and has the fixed sample readings for display instead of a live
        /// session.
        /// </summary>
        private readonly bool demo;
        private readonly System.Windows.Forms.Timer timer;
        private readonly Font ownedFont;
        private readonly SettingsButton input;
        private readonly SettingsButton output;
        private readonly SettingsButton start;
        private readonly SettingsButton pause;
        /// <summary>
        /// Source 0 is input and 1 is output; output starts selected.
        /// </summary>
        private int source = 1;
        private readonly LoudnessTrack sample = new LoudnessTrack();
        /// <summary>
        /// Holds the message of the last Poll failure; polling is not restarted afterwards.
        /// </summary>
        private string error;
        internal LoudnessWindow(RackWindow owner, LoudnessSession measurement, bool preview)
        {
            rack = owner; session = measurement; demo = preview;
            Name = "QurvatureLoudness"; Text = "Qurvature · Loudness"; FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None; StartPosition = FormStartPosition.CenterParent; KeyPreview = true;
            // Unlike SignalWindow, this form does not call Scale; each size is multiplied by
            // rack.scale and truncated as it is set.
            BackColor = Ink; DoubleBuffered = true; ClientSize = new Size((int)(1140 * rack.scale), (int)(350 * rack.scale));
            ownedFont = new Font("Segoe UI", 11f * rack.scale);
            Font = ownedFont;
            input = Add("LoudnessInput", "INPUT", 20, 80, 115, 34, delegate() { source = 0; });
            output = Add("LoudnessOutput", "OUTPUT", 141, 80, 115, 34, delegate() { source = 1; });
            start = Add("LoudnessStart", "START", 20, 275, 130, 38, delegate() { if (session != null) session.Start(); });
            pause = Add("LoudnessPause", "PAUSE", 162, 275, 130, 38, delegate() { if (session != null) session.Pause(); });
            Add("LoudnessReset", "RESET", 304, 275, 130, 38, delegate() { if (session != null) session.Reset(); });
            Add("LoudnessClose", "CLOSE", 990, 275, 130, 38, delegate() { Close(); });
            Add("LoudnessX", "×", 1084, 17, 35, 29, delegate() { Close(); });
            if (demo)
            {
                sample.Momentary = -18.4; sample.ShortTerm = -18.1; sample.Integrated = -18.7; sample.Range = 4.6;
                // The peaks are linear amplitudes: 10^-0.06 ≈ 0.871 and 10^-0.055 ≈ 0.881, which
                // Peak shows as -1.2 and -1.1 dBFS.
                sample.Peak[0] = (float)Math.Pow(10, -0.06); sample.Peak[1] = (float)Math.Pow(10, -0.055); sample.Seconds = 84;
            }
            timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // A Poll failure stops the timer and pauses the session, so a broken session is
                // not polled again; the buttons still refresh and the form repaints once more.
                try { if (session != null) session.Poll(); }
                catch (Exception failure) { timer.Stop(); if (session != null) session.Pause(); error = failure.Message; }
                RefreshButtons(); Invalidate();
            };
            RefreshButtons(); timer.Start();
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
        }
        private SettingsButton Add(string name, string text, int x, int y, int width, int height, Action action)
        {
            float scale = rack.scale;
            // Bounds are given in the same logical units as the layout and truncated after
            // scaling, so a width of 115 at scale 1.5 becomes 172.
            SettingsButton button = new SettingsButton { Name = name, Text = text, AccessibleName = text, Font = this.Font,
                Bounds = new Rectangle((int)(x * scale), (int)(y * scale), (int)(width * scale), (int)(height * scale)) };
            // After each action the button states refresh and the form repaints at once, instead
            // of waiting for the next tick.
            button.Click += delegate { action(); RefreshButtons(); Invalidate(); };
            Controls.Add(button);
            return button;
        }
        private void RefreshButtons()
        {
            input.Active = source == 0; output.Active = source == 1;
            // With no session, both START and PAUSE are inactive; otherwise exactly one is active.
            start.Active = session != null && session.Running; pause.Active = session != null && !session.Running;
            // START is enabled while the session is not Incomplete, or always in demo mode.
            start.Enabled = demo || (session != null && !session.Incomplete);
        }
        private static string Number(double value)
        {
            // NaN and positive infinity show as a dash, while negative infinity shows as minus
            // infinity, the reading for silence.
            if (double.IsNaN(value)) return "—";
            if (double.IsNegativeInfinity(value)) return "−∞";
            if (double.IsInfinity(value)) return "—";
            // One decimal in the invariant culture, so -18.74 shows as "-18.7" whatever the system
            // locale.
            return value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
        private static string Peak(float value)
        {
            // The negated test also catches NaN, so zero, negative and NaN peaks all show as minus
            // infinity instead of reaching Log10.
            if (!(value > 0)) return "−∞";
            return Number(20 * Math.Log10(value));
        }
        private void Bar(Graphics g, float x, double value)
        {
            // Maps -60..0 LUFS onto 0..1 of a 184-unit bar: -23 gives 37/60 ≈ 0.617, a fill of
            // about 113.5 units; values outside the range are clamped to an empty or full bar.
            float width = 184; float ratio = (float)Clamp((value + 60) / 60, 0, 1);
            using (SolidBrush well = new SolidBrush(Ink)) g.FillRectangle(well, x, 232, width, 8);
            if (ratio > 0) using (SolidBrush level = new SolidBrush(Cyan)) g.FillRectangle(level, x, 232, width * ratio, 8);
            using (Pen line = new Pen(Muted))
                for (int major = 0; major <= 6; major++) g.DrawLine(line, x + width * major / 6, 239, x + width * major / 6, 243);
            // The gold marker is drawn at 37/60 of the width, the position -23 LUFS takes on this
            // scale.
            using (Pen line = new Pen(Gold)) g.DrawLine(line, x + width * 37 / 60, 229, x + width * 37 / 60, 244);
            TextAt(g, "−60", x, 246, 10, Muted, false); TextAt(g, "0 LUFS", x + 149, 246, 10, Muted, false);
        }
    }
}
