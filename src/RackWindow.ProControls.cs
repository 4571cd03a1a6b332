/*
 * Draws and drives the rack's pro function row, spectrum traces, gain-change bars and the
 * input/output level meters, and opens the dynamic-band, preset-library and naming dialogs. Meter
 * arrays hold two entries, left then right, and are refreshed by UpdateGainMeters from the
 * engine's meter data before DrawGainMeters and HeadroomLabel read them. The dynamic editor and
 * gain readouts pick the right channel's band set only when channel is 1 and stereo link is off;
 * otherwise they use the shared set. Session save and restore key the model, both A/B banks,
 * bypass, selection and channel by the device endpoint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

internal partial class RackWindow : Form {
    /// <summary>
    /// Plots 128 spectrum bins as a polyline in the shared spectrumPoints buffer, so bins must hold
    /// at least 128 values. With fill on, it draws a faint filled area under a solid trace; with
    /// fill off, it draws only a dotted line.
    /// </summary>
    private void DrawSpectrumTrace(Graphics g, RectangleF area, float[] bins, Color color, bool fill) {
        PointF[] points = spectrumPoints;
        for (int i = 0; i < 128; i++) {
            // Bins are log-spaced from 20 to 20000: bin i sits at 20·1000^((i+0.5)/128), so bin 0
            // maps to about 20.5 and bin 127 to about 19470.
            double hz = 20.0 * Math.Pow(1000.0, (i + 0.5) / 128.0);
            float db = bins[i];
            // dB maps linearly with clamping: −90 dB or below sits on the bottom edge, 0 dB or
            // above on the top, and −45 dB at mid-height.
            points[i] = new PointF(GraphX(hz), area.Bottom - (float)Clamp((db + 90f) / 90f, 0, 1) * area.Height);
        }
        if (fill) {
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddLines(points);
                // Drops from the last point to the bottom edge and runs back under the first
                // point, so the filled shape closes along the bottom instead of cutting across the
                // trace.
                path.AddLine(points[127], new PointF(points[127].X, area.Bottom));
                path.AddLine(new PointF(points[127].X, area.Bottom), new PointF(points[0].X, area.Bottom));
                path.CloseFigure();
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(24, color))) {
                    g.FillPath(brush, path);
                }
            }
        }
        using (Pen pen = new Pen(Color.FromArgb(fill ? 135 : 210, color), fill ? 1.1f : 0.8f)) {
            if (!fill) pen.DashStyle = DashStyle.Dot;
            g.DrawLines(pen, points);
        }
    }

    private void DrawProControls(Graphics g) {
        // The last argument lights a button: undo and redo light only when their stacks have
        // entries, and test signals only while that window is open.
        ButtonFace(g, "UNDO", 105, 353, 100, 29, undoEdits.Count > 0);
        ButtonFace(g, "REDO", 215, 353, 100, 29, redoEdits.Count > 0);
        ButtonFace(g, "PRESET LIBRARY", 325, 353, 180, 29, false);
        ButtonFace(g, "SETTINGS", 535, 353, 145, 29, false);
        ButtonFace(g, "TEST SIGNALS", 710, 353, 200, 29, signalWindow != null && !signalWindow.IsDisposed);
        TextAt(g, "SPECTRUM −90…0 dBFS", 1180, 120, 10, Muted, false);
        int activeBands = 0;
        // Counts the non-off bands in the set being edited. The right set is used only when
        // channel 1 is shown unlinked.
        foreach (DynamicBand band in channel == 1 && !model.StereoLink ? model.RightDynamic : model.Dynamic)
            if ((DynamicMode)band.Mode != DynamicMode.Off) activeBands++;
        if (activeBands > 0)
            TextAt(g,
                "DYNAMIC " + activeBands + " · SELECTED Δ " + dynamicDelta.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " dB · STATIC EQ CURVE",
                440, 300, 11, Gold, false);
        ButtonFace(g, "METERING", 920, 353, 130, 29, false);
        TextAt(g, audio != null && audio.LevelMatch ? "RMS MATCH · " + ComparisonState() : "RMS MATCH OFF", 1080, 360, 14, audio != null && audio.LevelMatch ? Cyan : Muted, false);
    }

    private bool ProClick(PointF p) {
        // Rejects clicks outside the whole row first. Clicks in the gaps between buttons also
        // return false, so the caller can handle them elsewhere.
        if (!Hit(p, 100, 352, 1305, 32)) return false;
        if (Hit(p, 105, 353, 100, 29)) History(false);
        else if (Hit(p, 215, 353, 100, 29)) History(true);
        else if (Hit(p, 325, 353, 180, 29)) ManagePresets();
        else if (Hit(p, 535, 353, 145, 29)) ShowSettings(null, 0);
        else if (Hit(p, 710, 353, 200, 29)) ShowTestSignals();
        else if (Hit(p, 920, 353, 130, 29)) ShowLoudness();
        else return false;
        return true;
    }

    private bool ProKey(KeyEventArgs e) {
        // Ctrl+Z undoes and Ctrl+Shift+Z redoes, because Shift is passed as the redo flag; Ctrl+Y
        // always redoes.
        if (e.Control && e.KeyCode == Keys.Z) { History(e.Shift); return true; }
        if (e.Control && e.KeyCode == Keys.Y) { History(true); return true; }
        return false;
    }

    private void EditDynamics() {
        using (Form f = ProDialog("Dynamic EQ — band " + (selected + 1) + " / " + (channel == 1 && !model.StereoLink ? "R" : "L"), 470, 365)) {
            ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(190, 16, 250, 28) };
            // The item order must match the DynamicMode values, because the index is stored as
            // the band's mode.
            mode.Items.AddRange(new object[] { "Off", "Compress above threshold", "Boost above threshold" }); mode.SelectedIndex = SelectedDynamics.Mode;
            f.Controls.Add(mode); f.Controls.Add(new Label { Text = "MODE", Bounds = new Rectangle(20, 20, 160, 25) });
            double[] values = { SelectedDynamics.Threshold, SelectedDynamics.Ratio, SelectedDynamics.Range, SelectedDynamics.Attack, SelectedDynamics.Release };
            double[] min = { -72, 1.0, 0.0, 0.1, 5.0 }, max = { 0, 20, 12, 200, 2000 };
            string[] labels = { "THRESHOLD / dBFS RMS", "RATIO / :1", "MAXIMUM CHANGE / dB", "ATTACK / ms", "RELEASE / ms" };
            NumericUpDown[] fields = new NumericUpDown[5];
            for (int i = 0; i < 5; i++) {
                // Minimum and Maximum are set before Value in the initializer; a stored value
                // outside a range, such as a ratio below 1, makes NumericUpDown throw when the
                // dialog is built.
                fields[i] = new NumericUpDown { Bounds = new Rectangle(270, 58 + i * 43, 170, 27), DecimalPlaces = 1, Minimum = (decimal)min[i], Maximum = (decimal)max[i], Value = (decimal)values[i], BackColor = Ink, ForeColor = Cyan };
                f.Controls.Add(fields[i]); f.Controls.Add(new Label { Text = labels[i], Bounds = new Rectangle(20, 62 + i * 43, 245, 27) });
            }
            Label live = new Label { Bounds = new Rectangle(20, 278, 420, 34), ForeColor = Gold }; f.Controls.Add(live);
            // Polls the engine ten times a second for the selected band's live gain change while
            // the dialog is open. The using around ShowDialog disposes the timer when the dialog
            // closes.
            Timer liveTimer = new Timer { Interval = 100 }; liveTimer.Tick += delegate {
                live.Text = audio == null ? "Preview / offline settings" : audio.SupportsPro ? "LIVE CHANGE " + audio.DynamicChange(channel == 1 && !model.StereoLink ? 1 : 0, selected).ToString("+0.0;-0.0;0.0") + " dB" : "Waiting for the v5 engine to process this device";
            }; liveTimer.Start();
            Button apply = new SettingsButton { Text = "Apply", DialogResult = DialogResult.OK, Bounds = new Rectangle(245, 320, 90, 30) }, cancel = new SettingsButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(350, 320, 90, 30) };
            f.Controls.Add(apply); f.Controls.Add(cancel); f.AcceptButton = apply; f.CancelButton = cancel;
            // The band is written only on OK; Cancel leaves every setting as it was and skips
            // Changed.
            using (liveTimer) if (f.ShowDialog(this) == DialogResult.OK) {
                DynamicBand band = SelectedDynamics; band.Mode = mode.SelectedIndex;
                band.Threshold = (double)fields[0].Value; band.Ratio = (double)fields[1].Value; band.Range = (double)fields[2].Value; band.Attack = (double)fields[3].Value; band.Release = (double)fields[4].Value;
                Changed();
            }
        }
    }

    private static Form ProDialog(string title, int width, int height) {
        return new ProForm { Text = title, ClientSize = new Size(width, height), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Ink, ForeColor = White };
    }
    private string AskName(string title, string original) {
        using (Form f = ProDialog(title, 390, 110)) {
            TextBox box = new TextBox { Text = original ?? "", Bounds = new Rectangle(15, 16, 360, 27) };
            Button ok = new SettingsButton { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(180, 65, 90, 28) }, cancel = new SettingsButton { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(285, 65, 90, 28) };
            f.Controls.AddRange(new Control[] { box, ok, cancel }); f.AcceptButton = ok; f.CancelButton = cancel;
            // Returns the trimmed text, which may be empty, or null when cancelled; callers treat
            // only null as a cancel.
            return f.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
        }
    }

    private void ManagePresets() {
        if (library == null) { Notice("Preset library is available in the installed controller."); return; }
        using (Form f = ProDialog("Nortatra preset library", 590, 425)) {
            f.Controls.Add(new Label { Text = "Search presets", Bounds = new Rectangle(18, 5, 350, 20) });
            TextBox search = new TextBox { AccessibleName = "Search presets", Bounds = new Rectangle(18, 28, 350, 28) };
            CheckBox favs = new CheckBox { Text = "Favourites only", Bounds = new Rectangle(385, 28, 180, 28) };
            ListBox list = new ListBox { Bounds = new Rectangle(18, 70, 550, 275), BackColor = Ink, ForeColor = Cyan };
            f.Controls.AddRange(new Control[] { search, favs, list });
            // Replaced on every reload; the list rows match this array index for index, and the
            // button handlers read names from it.
            string[] entries = new string[0];
            Action reload = delegate {
                // Remembers the selected preset by name, so after a filter change the same entry
                // stays selected if it is still listed. Otherwise the first row is selected, and
                // the list stays empty with no selection when nothing matches.
                string selectedName = list.SelectedIndex >= 0 && list.SelectedIndex < entries.Length ? entries[list.SelectedIndex] : null;
                entries = library.Find(search.Text, favs.Checked);
                list.Items.Clear(); foreach (string entry in entries) list.Items.Add((library.IsFavourite(entry) ? "★  " : "    ") + entry);
                int wanted = Array.IndexOf(entries, selectedName); if (list.Items.Count > 0) list.SelectedIndex = wanted < 0 ? 0 : wanted;
            };
            search.TextChanged += delegate { reload(); }; favs.CheckedChanged += delegate { reload(); };
            string[] labels = { "Load", "Save current", "Rename", "Favourite", "Delete" };
            for (int i = 0; i < labels.Length; i++) {
                // Copies the loop index into its own variable, because the for variable is shared
                // across iterations and every click handler would otherwise see the final value.
                int action = i; Button button = new SettingsButton { Text = labels[i], Bounds = new Rectangle(18 + i * 112, 365, 105, 34) };
                button.Click += delegate {
                    try {
                        string name = list.SelectedIndex >= 0 ? entries[list.SelectedIndex] : null;
                        if (action == 1) {
                            string saved = AskName("Save current preset", name);
                            // Checks the unfiltered list for an existing name, so an overwrite is
                            // confirmed even when the current filter hides that preset.
                            if (saved != null && Array.IndexOf(library.Find("", false), saved) >= 0 && MessageBox.Show(f, "Replace this saved preset?", "Save preset", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                            if (saved != null) { library.Save(saved, model); PresetName(saved); }
                        } else if (name != null) {
                            // Loading replaces the whole model with the stored one, then Changed
                            // propagates it.
                            if (action == 0) { model = library.Load(name); PresetName(name); Changed(); }
                            if (action == 2) { string renamed = AskName("Rename preset", name); if (renamed != null) library.Rename(name, renamed); }
                            if (action == 3) library.Favourite(name);
                            if (action == 4 && MessageBox.Show(f, "Delete preset ‘" + name + "’?", "Delete preset", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) library.Delete(name);
                        }
                        // Rebuilds both the dialog list and the main preset combo after any
                        // action. Any library exception instead shows a message and leaves the
                        // dialog open.
                        reload(); RefreshPresetList();
                    } catch (Exception ex) { MessageBox.Show(f, ex.Message, "Preset library", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }; f.Controls.Add(button);
            }
            reload();
            f.ShowDialog(this);
        }
    }

    private void RefreshPresetList() {
        if (library == null) return;
        // The loading flag is raised while the combo is rebuilt and cleared in finally, even if
        // the rebuild throws.
        string current = preset.SelectedItem as string; loading = true;
        try {
            while (preset.Items.Count > 2) preset.Items.RemoveAt(2);
            presetStates.Clear();
            // A preset that fails to load is left out of both the cache and the combo, so every
            // listed name has a cached state.
            foreach (string entry in library.Find("", false)) try {
                presetStates[entry] = library.Load(entry);
                preset.Items.Add(entry);
            } catch { }
            // Reselects the previous entry by its text, or clears the selection (−1) if it no
            // longer exists.
            preset.SelectedIndex = current == null ? -1 : preset.Items.IndexOf(current);
        } finally {
            loading = false;
        }
    }

    private string SessionId() {
        CoreAudio.Device selectedDevice = device.SelectedItem as CoreAudio.Device;
        // Keys sessions by direction and endpoint GUID with its braces stripped, so render and
        // capture sessions on one device are stored apart.
        if (selectedDevice != null) return (output ? "Render-" : "Capture-") + DeviceSetup.EndpointGuid(selectedDevice.Id).Trim(new char[] { '{', '}' });
        return output ? "Output-offline" : "Input-offline";
    }
    private void SaveSession() {
        if (preview || library == null || currentSession == null) return;
        SaveDesktopPreferences();
        try {
            // The live model belongs to whichever bank is active, so that bank is stored from the
            // model and the other from its saved copy; every state is cloned.
            library.SaveRackSession(currentSession, new RackSession { Current = model.Clone(), A = bankIsB ? bankA.Clone() : model.Clone(), B = bankIsB ? model.Clone() : bankB.Clone(), BankB = bankIsB, Bypass = bypassed, Selected = selected, Channel = channel });
        } catch (Exception ex) { Notice("Could not save session: " + ex.Message); }
    }
    private void RestoreSession() {
        if (library == null) return;
        // currentSession is set before reading, so a later SaveSession writes to this device's
        // key.
        currentSession = SessionId(); ClearAnalyserHold(); RackSession session = library.ReadRackSession(currentSession);
        // Without an engine, the stored model and bypass are adopted. With one, the model is kept
        // and only its gain range is widened to the stored one, e.g. 12 and 24 give 24.
        if (audio == null) { model = session == null ? new EqSettings() : session.Current.Clone(); if (session != null) bypassed = session.Bypass; }
        if (session != null) { if (audio != null) model.GainRange = Math.Max(model.GainRange, session.Current.GainRange); bankA = session.A.Clone(); bankB = session.B.Clone(); bankIsB = session.BankB; selected = session.Selected; channel = model.StereoLink ? 0 : session.Channel; }
        else { bankA = model.Clone(); bankB = model.Clone(); bankIsB = false; }
        // The group is the restored band alone, as SelectBand leaves it.
        Array.Clear(bandSelection, 0, 31); bandSelection[selected] = true;
        UpdateResponse(); RefreshPresetList();
    }

    private static float SafeGainChange(float value, float minimum, float maximum) {
        // NaN and infinities become 0 before clamping; otherwise 50 with limits 0…40.95 gives
        // 40.95.
        if (float.IsNaN(value) || float.IsInfinity(value)) return 0;
        return Math.Max(minimum, Math.Min(maximum, value));
    }

    /// <summary>
    /// Returns null only when the stage is live; otherwise it returns the first label that applies,
    /// in this order: off, preview, EQ off, bypassed, waiting.
    /// </summary>
    private string GainChangeState(bool stageEnabled, bool supported) {
        if (!stageEnabled) return "OFF";
        if (preview) return "PREVIEW";
        if (!enabled) return "EQ OFF";
        if (bypassed) return "BYPASSED";
        // Engine activity older than 800 ms counts as waiting, so a stalled stream stops showing
        // live values.
        if (audio == null || !supported || DateTime.UtcNow - lastActivity >= TimeSpan.FromMilliseconds(800))
            return "WAITING";
        return null;
    }

    private void DrawGainChangeBar(Graphics g, RectangleF bounds, float value, float range, bool bipolar, bool live) {
        value = SafeGainChange(value, bipolar ? -range : 0, range);
        using (SolidBrush well = new SolidBrush(Color.FromArgb(6, 15, 17))) g.FillRectangle(well, bounds);
        float center = bipolar ? bounds.X + bounds.Width / 2 : bounds.X;
        if (live && value != 0) {
            // A bipolar bar grows from its centre over half its width: value −6 with range 12 and
            // width 190 ends 47.5 px left of centre, drawn in cyan because the value is negative.
            float end = center + value / range * bounds.Width / (bipolar ? 2 : 1);
            using (SolidBrush fill = new SolidBrush(value < 0 ? Cyan : Gold)) g.FillRectangle(fill, Math.Min(center, end), bounds.Y, Math.Abs(end - center), bounds.Height);
        }
        using (Pen tickPen = new Pen(Color.FromArgb(95, 115, 117), 1)) {
            // Five ticks, at both ends and at each quarter, plus a centre line for bipolar bars.
            for (int i = 0; i <= 4; i++) {
                float x = bounds.X + bounds.Width * i / 4f;
                g.DrawLine(tickPen, x, bounds.Y + bounds.Height - 2f, x, bounds.Bottom);
            }
            if (bipolar) g.DrawLine(tickPen, center, bounds.Y - 2f, center, bounds.Bottom + 2f);
            g.DrawRectangle(tickPen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }
    }

    private void DrawDynamicGainMeter(Graphics g) {
        const float change = 12;
        string state = GainChangeState((DynamicMode)SelectedDynamics.Mode != DynamicMode.Off, audio != null && audio.SupportsPro);
        // Shows zero unless the stage is live, then a value clamped to ±12 dB.
        float value = state == null ? SafeGainChange(dynamicDelta, -change, change) : 0;
        if (state != null)
            Center(g, "Δ " + state, 1377, 861, 15, Muted, false);
        else
            Center(g, "Δ " + value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " dB", 1377, 861, 15, Gold, false);
        DrawGainChangeBar(g, new RectangleF(1282, 881, 190, 12), value, change, true, state == null);
    }

    private void DrawLimiterGainMeter(Graphics g) {
        string state = GainChangeState(model.LimiterEnabled, audio != null && audio.SupportsAdvanced);
        if (state == null)
            Center(g, "LIMITER GR " + limiterGainReduction.ToString("0.0", CultureInfo.InvariantCulture) + " dB", 1535, 1009, 14, Gold, false);
        else
            Center(g, "LIMITER " + state, 1535, 1009, 14, Muted, false);
        // The text shows the full reduction, but the unipolar bar clamps it to 24 dB;
        // UpdateGainMeters already caps it at 40.95.
        DrawGainChangeBar(g, new RectangleF(1470, 1029, 130, 12), limiterGainReduction, 24, false, state == null);
    }

    private void DrawWarmthCompMeter(Graphics g) {
        string state = GainChangeState(model.WarmthEnabled && model.WarmthCompensate, audio != null && audio.SupportsWarmth);
        bool live = state == null;
        // value and live are fixed before the settling check, so while settling the bar still
        // shows the live value but the text reads SETTLING.
        float value = live && audio != null ? SafeGainChange(audio.WarmthCompDb, -12.1f, 12.1f) : 0;
        if (live && audio != null && !audio.WarmthReady) state = "SETTLING";
        Center(g, state ?? value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " dB", 397f, 863, 12, state == null ? Gold : Muted, false);
        DrawGainChangeBar(g, new RectangleF(347, 885, 100, 9), value, 12.1f, true, live);
    }

    private void ClearGainMeterView() {
        // Only the first two entries, left and right, of each meter array are cleared.
        foreach (float[] meter in new[] { meterInput, meterOutput, meterPre, meterInputHold, meterOutputHold })
            Array.Clear(meter, 0, 2);
        Array.Clear(truePeakHold, 0, 2);
        Array.Clear(truePeakCurrent, 0, 2);
        meterFlags = 0; metersAvailable = false; limiterGainReduction = 0;
    }

    private void InitializeGainMeters() {
        // The reset menu entry is always added; the fixed levels below are filled in only in
        // preview, where no engine reads meters.
        context.Items.Add("Reset gain-meter peaks and overloads", null, delegate { ResetGainMeters(); });
        if (!preview) return;
        metersAvailable = true;
        meterInput[0] = 0.31f; meterInput[1] = 0.27f;
        meterOutput[0] = 0.24f; meterOutput[1] = 0.21f;
        meterInputHold[0] = 0.50f; meterInputHold[1] = 0.44f;
        meterOutputHold[0] = 0.40f; meterOutputHold[1] = 0.35f;
    }

    private static double MeterDb(float peak) {
        // Floors the peak at 1e-6, so silence reads −120 dB instead of negative infinity.
        return 20.0 * Math.Log10(Math.Max(1.0e-6, peak));
    }

    private static string PeakLabel(float peak) {
        return peak < 1.0e-6 ? "−∞" : MeterDb(peak).ToString("0.0", CultureInfo.InvariantCulture);
    }

    private void ResetGainMeters() {
        // Clears the local holds, flags and clip bits and asks the engine to reset its own meters,
        // so held peaks do not come back on the next read.
        Array.Clear(truePeakHold, 0, 2); meterFlags = 0; clipBits = 0;
        Array.Clear(meterInputHold, 0, 2); Array.Clear(meterOutputHold, 0, 2);
        if (audio != null) audio.ResetMeters(); Invalidate();
    }

    private void UpdateGainMeters(bool active) {
        DeviceEffect.MeterData meters = audio == null ? null : audio.ReadMeters();
        metersAvailable = meters != null;
        // Limiter reduction is read only when the engine has advanced support, the EQ is on, not
        // bypassed, and the limiter is enabled; otherwise it is 0.
        limiterGainReduction = active && audio != null && audio.SupportsAdvanced && enabled && !bypassed && model.LimiterEnabled ? SafeGainChange(audio.LimiterReduction, 0, 40.95f) : 0;
        for (int i = 0; i < 2; i++) {
            // Falls back by a factor of 0.88 per call unless a new peak is higher: 1.0 reads as
            // 0.88, then 0.774, on later silent calls.
            meterInput[i] = Math.Max(meterInput[i] * 0.88f, active && meters != null ? meters.Input[i] : 0);
            meterOutput[i] = Math.Max(meterOutput[i] * 0.88f, active && meters != null ? meters.Output[i] : 0);
            // The pre level has no decay; it follows the engine directly and drops to 0 at once
            // when inactive.
            meterPre[i] = active && meters != null ? meters.Pre[i] : 0;
            truePeakCurrent[i] = Math.Max(truePeakCurrent[i] * 0.88f, active && meters != null ? meters.TruePeak[i] : 0);
            // The true-peak hold only ever rises, until ResetGainMeters clears it.
            if (active && meters != null) truePeakHold[i] = Math.Max(truePeakHold[i], meters.TruePeak[i]);
            if (meters != null) { meterInputHold[i] = meters.InputHold[i]; meterOutputHold[i] = meters.OutputHold[i]; }
        }
        // Flags are updated only when meters were read, so the last overload state stays when the
        // engine returns nothing.
        if (meters != null) meterFlags = meters.Flags;
    }

    private string HeadroomLabel() {
        // The flag checks run in a fixed priority, so when several are set only the first matching
        // label is shown.
        if ((meterFlags & 0x0C) != 0) return "PRE-COMP OVER";
        if ((meterFlags & 0x30) != 0) return "OUTPUT CLIP";
        if ((meterFlags & 0xC0) != 0) return "TRUE PEAK OVER";
        if ((meterFlags & 0x03) != 0) return "INPUT FULL SCALE";
        if (!metersAvailable && !preview) return "WAITING FOR AUDIO";
        double peak = 0;
        // Uses the loudest of input, output, pre and true-peak levels across both channels.
        for (int i = 0; i < 2; i++) peak = Math.Max(peak, Math.Max(meterInput[i], Math.Max(truePeakCurrent[i], Math.Max(meterPre[i], meterOutput[i]))));
        if (peak < 1.0e-6) return "HEADROOM —";
        // A peak of 0.5 gives about 6.0 dB headroom; a peak of 0.8 gives about 1.9 dB, which is
        // under 3 and reads LOW HEADROOM.
        double headroom = -20.0 * Math.Log10(peak);
        return headroom >= 3
            ? headroom.ToString("0.0", CultureInfo.InvariantCulture) + " dB HEADROOM"
            : "LOW HEADROOM";
    }

    private void DrawGainMeters(Graphics g) {
        Panel(g, 1457, 96, 155, 988, true);
        Center(g, "INPUT", 1497, 108, 16, Gold, false);
        Center(g, "OUTPUT", 1574, 108, 16, Cyan, false);
        Center(g, "L     R", 1497, 132, 13, White, false);
        Center(g, "L     R", 1574, 132, 13, White, false);
        Center(g, "CLIP", 1533, 152, 10, Muted, false);
        for (int db = -60; db <= 0; db += 12)
            Center(g, db.ToString(CultureInfo.InvariantCulture), 1533, 875 - (db + 60) * 698f / 60f - 3, 11, Muted, false);
        using (SolidBrush green = new SolidBrush(Color.FromArgb(65, 220, 95)), amber = new SolidBrush(Color.FromArgb(255, 190, 40)), red = new SolidBrush(Color.FromArgb(245, 55, 45)), empty = new SolidBrush(Color.FromArgb(17, 36, 37))) {
            for (int bank = 0; bank < 2; bank++) for (int channel = 0; channel < 2; channel++) {
                float x = 1473 + bank * 77 + channel * 27;
                // Input channels use bits 0 and 1 and output channels bits 4 and 5; the output
                // clip lamp also lights for bits 6 and 7.
                int bit = 1 << (bank == 0 ? channel : 4 + channel);
                bool overloaded = (meterFlags & bit) != 0 || (bank == 1 && (meterFlags & (0x40 << channel)) != 0);
                using (SolidBrush clip = new SolidBrush(overloaded ? Color.FromArgb(250, 50, 35) : Color.FromArgb(58, 20, 16))) g.FillEllipse(clip, x + 3, 151, 9, 9);
                double db = MeterDb(bank == 0 ? meterInput[channel] : meterOutput[channel]);
                for (int segment = 0; segment <= 60; segment++) {
                    float y = 875 - segment / 60f * 698;
                    double low = -60 + segment;
                    // One segment per dB: segments at 0 dB and above are red, those from −6 dB are
                    // amber, those below are green, and those above the level are drawn empty.
                    g.FillRectangle(db < low ? empty : low >= 0 ? red : low >= -6 ? amber : green, x, y, 15, 9);
                }
                float hold = (bank == 0 ? meterInputHold : meterOutputHold)[channel];
                if (hold > 1.0e-6) {
                    // The hold line is clamped to the −60…0 dB scale, so a hold above full scale
                    // sits on the top segment.
                    float holdY = 875 - (float)Math.Max(0, Math.Min(60, MeterDb(hold) + 60)) / 60 * 698;
                    using (Pen holdPen = new Pen(White, 2)) g.DrawLine(holdPen, x, holdY, x + 15, holdY);
                }
            }
        }
        for (int bank = 0; bank < 2; bank++) for (int channel = 0; channel < 2; channel++)
            Center(g, (channel == 0 ? "L " : "R ") + PeakLabel((bank == 0 ? meterInputHold : meterOutputHold)[channel]), 1497 + bank * 77, 887 + channel * 20, 15, White, false);
        Center(g, "HELD SAMPLE / dBFS", 1535, 929, 12, Muted, false);
        Center(g, "L " + PeakLabel(truePeakHold[0]) + "  R " + PeakLabel(truePeakHold[1]), 1535, 951, 15, White, false);
        Center(g, "HELD TP EST. / dBTP", 1535, 972, 12, Muted, false);
        string headroom = HeadroomLabel();
        // Any set flag colours the label red-orange, even when the label itself reports headroom.
        Color headroomColour = meterFlags != 0 ? Color.FromArgb(255, 100, 65) : headroom == "LOW HEADROOM" ? Gold : Muted;
        Center(g, headroom, 1535, 990, 12, headroomColour, false);
        DrawLimiterGainMeter(g);
        ButtonFace(g, "RESET METERS", 1470, 1048, 130, 25, false);
    }

    private bool DynamicFieldKey(KeyEventArgs e) {
        // While an inline dynamic field has focus, every key is claimed here so rack shortcuts do
        // not act on typing.
        if (Array.Exists(inlineDynamic, delegate(RackValue field) { return field != null && field.ContainsFocus; })) {
            if (e.Control && (e.KeyCode == Keys.Z || e.KeyCode == Keys.Y)) {
                // Undo and redo first drop any half-typed values, so the history step is not
                // overwritten by a pending edit.
                foreach (RackValue field in inlineDynamic) field.CancelTyping();
                if (ProKey(e)) { e.Handled = true; e.SuppressKeyPress = true; }
            }
            return true;
        }
        return false;
    }
}
