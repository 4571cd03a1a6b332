/*
 * Draws the fader bank and the stereo level meters, keeps the multi-band selection with its
 * frequency limits, toggles per-band bypass, and runs self-tests that drive the window through its
 * own mouse, wheel and keyboard handlers. Faders are placed by DisplayBandOrder, so a band keeps
 * its index (and with it its gain, Q and bypass bit) while its slot on screen follows its
 * frequency. Every edit first calls EnsureBandSelection so the primary band is inside
 * bandSelection. FrequencyLimits and SetBandFrequency then move the whole selected set by one
 * factor in parametric mode, or hand the work to EqEdits in graphic mode. Each test stage replaces
 * model and resets channel and selection, and TestSlopeMenus runs last because it enters the
 * message loop.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal partial class RackWindow : Form {
    void DrawFaders(Graphics g) {
        for (int i = 0; i <= 12; i++) {
            float y = 397 + i * 13;
            using (Pen p = new Pen(i == 6 ? Color.FromArgb(132, 139, 133) : Color.FromArgb(77, 85, 82)))
                g.DrawLine(p, 102, y, 1395, y);
        }
        using (Pen edge = new Pen(Muted)) {
            g.DrawLine(edge, 102, 388, 102, 563);
        }
        using (Pen edge = new Pen(Muted)) {
            g.DrawLine(edge, 1395, 388, 1395, 563);
        }
        // The same dB scale is labelled on both sides, at x 77 and x 1404.
        foreach (float x in new float[] { 77, 1404 }) {
            TextAt(g, "+" + BandGainRange, x - 9, 389, 16, White);
            TextAt(g, "0", x, 468, 16, White);
            TextAt(g, "−" + BandGainRange, x - 9, 546, 16, White);
            TextAt(g, "dB", x - 3, 567, 14, White);
        }

        // Faders are drawn in frequency order, so n is the screen slot and i is the band index;
        // after a parametric crossing they differ.
        int[] bandOrder = DisplayBandOrder();
        for (int n = 0; n < 31; n++) {
            int i = bandOrder[n];
            // Slot 0 sits at x 126 and slot 30 at 126 + 30 × 41.6 = 1374.
            float x = 126f + n * 41.6f;
            // Gain maps linearly to height: 0 dB gives y 479, +BandGainRange gives 401 and
            // −BandGainRange gives 557, so the cap rides 78 units either side of the centre.
            float y = 479 - (float)Gains[i] * 78 / BandGainRange;
            Color c = BandColor(i);
            using (Pen track = new Pen(Color.FromArgb(5, 7, 7), 9)) {
                track.StartCap = track.EndCap = LineCap.Round;
                g.DrawLine(track, x, 390, x, 560);
            }
            using (Pen grooves = new Pen(Color.FromArgb(84, 90, 84)))
                g.DrawLine(grooves, x + 4, 391, x + 4, 561);
            // The translucent wide stroke under the 1-pixel stroke gives the lit section a glow;
            // both start at the bottom of the track and end at the cap.
            using (Pen glow = new Pen(Color.FromArgb(75, c), 4))
                g.DrawLine(glow, x, 555, x, y);
            using (Pen fill = new Pen(c, 1))
                g.DrawLine(fill, x, 555, x, y);
            RectangleF thumb = new RectangleF(x - 7, y - 12, 14, 24);
            // A black rectangle 2 units larger on every side is drawn first so the gradient cap
            // reads as raised.
            using (SolidBrush shade = new SolidBrush(Color.Black))
                g.FillRectangle(shade, thumb.X - 2, thumb.Y - 2, 18, 28);
            using (LinearGradientBrush cap = new LinearGradientBrush(
                thumb, Color.FromArgb(178, 188, 176), Color.FromArgb(37, 49, 49),
                90f)) {
                g.FillRectangle(cap, thumb);
            }
            using (Pen mark = new Pen(Color.FromArgb(100, c), 7))
                g.DrawLine(mark, x - 5, y, x + 5, y);
            using (Pen mark = new Pen(c, 3))
                g.DrawLine(mark, x - 5, y, x + 5, y);
            // Drawn after the cap so per-band feature marks sit on top of it.
            DrawFeatureFader(g, i, x, y);
            string label = BandLabel(i);
            // The label is looked up by band index, so it moves with the band when the band
            // changes slot.
            Center(g, label, x, 574, 14, BandLabelColor(i));
        }
    }

    void DrawMeters(Graphics g) {
        Center(g, "L", 1495, 112, 16, White);
        Center(g, "R", 1578, 112, 16, White);
        Center(g, "CLIP", 1537, 143, 12, White);
        // Index 0 is the left channel and index 1 the right; the side index also picks the bit
        // tested in clipBits.
        float[] peaks = { left, right };
        for (int side = 0; side < 2; side++) {
            float x = side == 0 ? 1483f : 1568f;
            // Bit 0 of clipBits lights the left CLIP lamp and bit 1 the right.
            bool over = (clipBits & (1 << side)) != 0;
            using (SolidBrush lamp = new SolidBrush(over ? Color.FromArgb(251, 35, 26) : Color.FromArgb(58, 13, 10)))
                g.FillEllipse(lamp, x + 4, 144, 10, 10);
            if (over) {
                using (Pen halo = new Pen(Color.FromArgb(50, 255, 42, 22), 7))
                    g.DrawEllipse(halo, x + 4, 144, 10, 10);
            }
            // The peak is floored at 1e-8 so a silent channel yields −160 dB instead of the −∞
            // that Log10(0) gives.
            double db = 20 * Math.Log10(Math.Max(1e-8, peaks[side]));
            // Block i lights when the level reaches −60 + 2i dB, so the 36 blocks cover −60 to +10
            // dB; e.g. a peak of 0.5 is −6.02 dB and lights blocks 0–26.
            for (int i = 0; i < 36; i++) {
                float y = 554 - i * 10.45f;
                double threshold = -60 + i * 2;
                // Blocks 30 and above have thresholds of 0 dB or more and are drawn yellow.
                Color on = i >= 30 ? Color.FromArgb(255, 213, 72) : Cyan;
                using (SolidBrush block = new SolidBrush(db >= threshold ? on : Color.FromArgb(16, 46, 48)))
                    g.FillRectangle(block, x, y, 18, 7);
            }
        }
        // Labels run from −60 to +12 in 6 dB steps; y = 550 − (db + 60) × 5.42 puts −60 at 550 and
        // 0 at about 225.
        for (int db = -60; db <= 12; db += 6) {
            // Positive values get an explicit plus sign; negative ones already carry a minus from
            // ToString.
            Center(g, db > 0 ? "+" + db : db.ToString(), 1535, 550 - (db + 60) * 5.42f, 14, White);
        }
        Center(g, "dB", 1535, 576, 14, White);
    }

    /// <summary>
    /// Turns a point in drawing units into a client pixel, so tests can give the same coordinates
    /// the drawing code uses.
    /// </summary>
    Point TestPoint(float x, float y) {
        PointF p = ModuleDisplay(new PointF(x, y));
        x = p.X;
        y = p.Y;
        // E.g. with scale 0.5 and ox 10, an x of 100 after ModuleDisplay becomes pixel 60.
        return new Point((int)Math.Round(ox + x * scale), (int)Math.Round(oy + y * scale));
    }

    /// <summary>
    /// A press and release at one pixel with no move between, so handlers see a click rather than a
    /// drag.
    /// </summary>
    void TestClick(float x, float y) {
        Point p = TestPoint(x, y);
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
    }

    /// <summary>
    /// Runs the subtests in a fixed order; each later block resets model and channel itself,
    /// because earlier blocks leave edited settings and a changed selection behind.
    /// </summary>
    internal void TestInteractions() {
        parametricMode = false;
        TestParametricMode();
        TestFeatureEdits();
        TestBandFrequencyEntry();
        TestChannelControls();
        TestInlineReadouts();
        TestNeighbourLimits();
        // For knob k, its low limit must map to 0, its high limit to 1 and scaleMidpoints[k] to
        // exactly 0.5, within 1e-8.
        double[] scaleMidpoints = {
            447.2135955, 632.455532, 0d, 1d, 692.820323, -6d
        };
        for (int k = 0; k < scaleMidpoints.Length; k++) {
            if (Math.Abs(KnobPosition(k, KnobLow(k))) > 1e-9
                    || Math.Abs(KnobPosition(k, KnobHigh(k)) - 1) > 1e-9
                    || Math.Abs(KnobPosition(k, scaleMidpoints[k]) - 0.5) > 1e-8) {
                throw new Exception("Knob scale calibration failed.");
            }
        }
        // A regression check: on knob 0 the value 1410 must land between 0.65 and 0.652.
        if (KnobPosition(0, 1410) < 0.65 || KnobPosition(0, 1410) > 0.652) {
            throw new Exception("High-pass 1.41 kHz calibration failed.");
        }
        Console.WriteLine("PASS: all six knob scale endpoints and midpoints, plus high-pass 1.41 kHz regression.");
        TestBandSelection();
        model = new EqSettings();
        bypassed = false;
        model.Preamp = 0;
        UpdateResponse();
        // The curve is copied before the preamp changes so that every point can be compared
        // afterwards.
        double[] before = (double[])response.Clone();
        model.Preamp = -9;
        UpdateResponse();
        // The preamp must leave the drawn curve unchanged and move only the dB axis, by exactly
        // the −9 set above.
        for (int i = 0; i < response.Length; i++)
            if (Math.Abs(response[i] - before[i]) > 0.00001) throw new Exception("Preamp moved graph line.");
        if (graphDbOffset != -9) throw new Exception("Preamp did not shift dB axis.");
        model = new EqSettings();
        selected = 17;
        // With stereo link on, these Q, frequency and gain knobs on band 17 must also write the
        // right-channel arrays.
        SetKnob(3, 0.65, true);
        SetKnob(1, 1100, true);
        SetKnob(2, -3, true);
        if (model.Q[17] != 0.65 || model.RightFrequency[17] != 1100 || model.RightGain[17] != -3)
            throw new Exception("Linked selected-band controls failed.");
        // Edits made after switching to the second bank must not show up once the first bank is
        // restored.
        SwitchBank(true);
        SetKnob(2, 5, true);
        SwitchBank(false);
        if (model.Gain[17] != -3) throw new Exception("A/B recall failed.");
        model.StereoLink = false;
        channel = 1;
        // With link off and channel 1, a gain edit must reach RightGain only and leave the left
        // value at −3.
        SetKnob(2, 7, true);
        if (model.Gain[17] != -3 || model.RightGain[17] != 7) throw new Exception("Unlinked editing failed.");
        SetKnob(0, 70, true);
        SetKnob(4, 12000, true);
        SetKnob(5, 3, true);
        if (model.HPFrequency != 70 || model.LPFrequency != 12000 || model.Preamp != 3)
            throw new Exception("Filter/preamp controls failed.");

        model = new EqSettings();
        channel = 0;
        // A fresh model means both filters start off; the two clicks must switch HPF and LPF on.
        TestClick(441, 633);
        TestClick(1383, 633);
        if (!model.HPEnabled || !model.LPEnabled) throw new Exception("HPF/LPF switch hit regions failed.");
        Point p = TestPoint(988, 769);
        // A wheel delta of 120 is one notch; with link on, the new Q must reach both channels.
        OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 120));
        if (Math.Abs(model.Q[17] - 4.42) > 0.001 || model.RightQ[17] != model.Q[17])
            throw new Exception("Q wheel binding failed.");
        // On the fader drawing, y 440 is 39 of the 78 units above the zero line, which is half of
        // BandGainRange; the test wants about 6 dB.
        TestClick(125, 440);
        if (Math.Abs(model.Gain[0] - 6) > 0.5) throw new Exception("Fader hit region failed.");
        p = TestPoint(811, 240);
        // Pressing on the graph must select band 17 without changing its gain; only the move after
        // it may edit.
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        if (selected != 17 || model.Gain[17] != 0) throw new Exception("Graph selection jumps gain.");
        p = TestPoint(851, 220);
        // Dragging up and right must raise both the gain and the frequency of band 17.
        OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        if (model.Gain[17] < 2 || model.Frequency[17] < 1100)
            throw new Exception("Graph frequency/gain dragging failed.");
        PresetName("Test snapshot");
        // Selecting another entry first makes the switch back to the snapshot a real change, so
        // the snapshot has to be reloaded.
        preset.SelectedIndex = 0;
        preset.SelectedIndex = preset.Items.IndexOf("Test snapshot");
        if (model.Gain[17] < 2 || model.Frequency[17] < 1100)
            throw new Exception("Preset dropdown recall failed.");
        // The next two clicks must turn stereo link off and pick the right channel; the assertion
        // below checks both.
        TestClick(180, 660);
        TestClick(1071, 631);
        double leftGain = model.Gain[17];
        p = TestPoint(831, 479);
        OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 120));
        // The wheel over the fader body must raise only the right gain of band 17 and leave the
        // left value at its earlier level.
        if (model.StereoLink || channel != 1 || model.Gain[17] != leftGain || model.RightGain[17] <= leftGain)
            throw new Exception("Stereo link and body-channel editing failed.");
        TestClick(848, 1122);
        if (!bypassed) throw new Exception("Bypass hit region failed.");
        model.StereoLink = true;
        // Relinking before the flat reset lets the gain checks below read the left arrays.
        model.Link();
        TestClick(742, 1122);
        if (model.Gain[17] != 0 || !model.HPEnabled || !model.LPEnabled) throw new Exception("Flat reset failed.");
        // Up raises the selected band by 0.5 dB, and Right selects the next band.
        OnKeyDown(new KeyEventArgs(Keys.Up));
        if (model.Gain[17] != 0.5) throw new Exception("Keyboard band gain failed.");
        OnKeyDown(new KeyEventArgs(Keys.Right));
        if (selected != 18) throw new Exception("Keyboard band selection failed.");
        Console.WriteLine("PASS: mouse/wheel/keyboard fader, graph, Q, HPF/LPF, preset recall, A/B, stereo link/channel selection, bypass and flat control paths.");
        TestSlopeMenus();
    }

    /// <summary>
    /// Checks that frequency labels and graph dots only select, then drags band 17 against each
    /// neighbour in turn.
    /// </summary>
    void TestBandSelection() {
        model = new EqSettings();
        channel = 0;
        bypassed = false;
        UpdateResponse();
        for (int i = 0; i < 31; i++) {
            // With default frequencies, slot equals band index, so labels sit at 125 + 41.5·i.
            TestClick(125f + i * 41.5f, 585);
            if (selected != i || Gains[i] != 0)
                throw new Exception("Frequency-label selection changed gain or selected wrong band.");
        }
        // Band 0 is left out; only bands 1 to 30 are clicked on the graph.
        for (int i = 1; i < 31; i++) {
            PointF point = BandPoint(i);
            TestClick(point.X, point.Y);
            if (selected != i)
                throw new Exception("Graph dot selected wrong fader: " + i);
        }

        selected = 17;
        model.Gain[17] = 4;
        Changed();
        PointF previous = BandPoint(17);
        Point start = TestPoint(previous.X, previous.Y);
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, start.X, start.Y, 0));
        // Moves the pointer right by log(2.5) / log(1500) × 1305 units, a frequency move far
        // enough to reach band 18.
        float targetX = (float)(previous.X + Math.Log(2.5) / Math.Log(1500) * 1305);
        Point rightTarget = TestPoint(targetX, previous.Y);
        OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, rightTarget.X, rightTarget.Y, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, rightTarget.X, rightTarget.Y, 0));
        // The drag must stop below band 18 with at least 9.5 units between the dots, and the label
        // must show the real frequency rather than "1k"; band 21 must keep zero gain.
        if (selected != 17 || Frequencies[17] < 1100 || Frequencies[17] >= Frequencies[18]
            || BandPoint(18).X - BandPoint(17).X < 9.5 || BandLabel(17) == "1k" || model.Gain[21] != 0)
            throw new Exception("Retuned dot crossed its right neighbour or lost its selection.");

        // Clearing the selection first proves that the dot is found at its new place, not chosen
        // by default.
        selected = 0;
        PointF moved = BandPoint(17);
        TestClick(moved.X, moved.Y);
        if (selected != 17)
            throw new Exception("Retuned dot cannot be reselected.");
        start = TestPoint(moved.X, moved.Y);
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, start.X, start.Y, 0));
        // x 110 is far left of band 16, so the drag has to be stopped by the left limit.
        Point leftTarget = TestPoint(110, moved.Y);
        OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, leftTarget.X, leftTarget.Y, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, leftTarget.X, leftTarget.Y, 0));
        if (selected != 17 || Frequencies[17] <= Frequencies[16]
            || BandPoint(17).X - BandPoint(16).X < 9.5)
            throw new Exception("Dot crossed its left neighbour.");
        Console.WriteLine("PASS: all 31 frequency-label selections, graph dots, left/right drag limits, actual-frequency labels and moved-dot reselection.");
    }

    /// <summary>
    /// In graphic mode each band is pushed to both ends; it must stop before its neighbours, and
    /// bands 0 and 30 must stay within 20 Hz to 20 kHz.
    /// </summary>
    void TestNeighbourLimits() {
        for (int i = 0; i < 31; i++) {
            model = new EqSettings();
            channel = 0;
            selected = i;
            SetKnob(1, 20000, true);
            if (i < 30 && Frequencies[i] >= Frequencies[i + 1])
                throw new Exception("Frequency entry crossed right neighbour.");
            SetKnob(1, 20, true);
            if (i > 0 && Frequencies[i] <= Frequencies[i - 1])
                throw new Exception("Frequency entry crossed left neighbour.");
            if (Frequencies[0] < 20 || Frequencies[30] > 20000)
                throw new Exception("Edge band escaped frequency range.");
        }
        // Unlinked right-channel edits must leave the left band 17 at 1000 Hz and stay below the
        // right band 18.
        model = new EqSettings();
        model.StereoLink = false;
        channel = 1;
        selected = 17;
        SetKnob(1, 20000, true);
        if (model.Frequency[17] != 1000 || model.RightFrequency[17] >= model.RightFrequency[18])
            throw new Exception("Unlinked frequency limit changed other channel.");
        Console.WriteLine("PASS: frequency entry limits for all 31 bands, outer bounds and independent stereo.");
    }

    /// <summary>
    /// Runs the window's message loop, so the popup menus are driven from a delegate posted once
    /// the window is shown; it must run after the other tests.
    /// </summary>
    void TestSlopeMenus() {
        Exception failure = null;
        // An exception thrown on the UI thread reaches this handler instead of the throw sites.
        // Only the latest one is kept, and the slope loop checks it after each DoEvents.
        System.Threading.ThreadExceptionEventHandler exceptionHandler
            = delegate(object sender, System.Threading.ThreadExceptionEventArgs args) {
                failure = args.Exception;
            };
        Application.ThreadException += exceptionHandler;
        using (Timer closeTimer = new Timer()) {
            closeTimer.Interval = 150;
            closeTimer.Tick += delegate {
                // The timer is stopped first so that a later tick cannot close the window a second
                // time.
                closeTimer.Stop();
                Close();
            };
            EventHandler opened = delegate {
                // BeginInvoke queues the run until the current message has finished.
                BeginInvoke((MethodInvoker)delegate {
                    try {
                        // There are three rounds, each doing the low popup and then the high one.
                        // Item i must set slope 6, 12, 24 or 48, and the same popup object must
                        // survive between uses.
                        for (int round = 0; round < 3; round++)
                            foreach (bool high in new[] { false, true }) {
                                for (int i = 0; i < 4; i++) {
                                    SlopeMenu(high, TestPoint(high ? 300 : 1240, 735));
                                    ContextMenuStrip popup = high ? highSlopeMenu : lowSlopeMenu;
                                    popup.Items[i].PerformClick(); popup.Close(ToolStripDropDownCloseReason.ItemClicked);
                                    Application.DoEvents(); if (failure != null) throw new Exception("Slope popup raised a UI exception.", failure);
                                    if (popup.IsDisposed || (high ? model.HPSlope : model.LPSlope) != new[] { 6, 12, 24, 48 }[i]) throw new Exception("Slope popup lifetime or selection failed.");
                                    // The menu is reopened at the same point, and the chosen item
                                    // must now show the checkmark.
                                    SlopeMenu(high, TestPoint(high ? 300 : 1240, 735)); if (!((ToolStripMenuItem)popup.Items[i]).Checked) throw new Exception("Slope menu checkmark is stale."); popup.Close(ToolStripDropDownCloseReason.AppClicked); Application.DoEvents();
                                }
                            }
                    } catch (Exception ex) { failure = ex; } finally { closeTimer.Start(); }
                });
            };
            Shown += opened;
            try {
                Application.Run(this);
            } finally {
                Shown -= opened;
                Application.ThreadException -= exceptionHandler;
            }
        }
        if (failure != null)
            throw failure;
        Console.WriteLine("PASS: repeated HPF/LPF popup open/select/close/reopen for every slope, current checkmarks and clean window shutdown.");
    }

    /// <summary>
    /// Band indices sorted by frequency. Equal frequencies fall back to index order, so two bands
    /// both at 1000 Hz always show 7 before 17. A new array is built and sorted on every call.
    /// </summary>
    int[] DisplayBandOrder() {
        int[] order = new int[31];
        for (int i = 0; i < 31; i++) {
            order[i] = i;
        }
        Array.Sort(order, delegate(int a, int b) {
            int comparison = Frequencies[a].CompareTo(Frequencies[b]);
            return comparison == 0 ? a.CompareTo(b) : comparison;
        });
        return order;
    }

    /// <summary>
    /// Slots outside 0–30 are clamped, so slot −1 yields the band in slot 0 and slot 31 the band in
    /// slot 30.
    /// </summary>
    int BandAtSlot(int slot) {
        return DisplayBandOrder()[Math.Max(0, Math.Min(30, slot))];
    }

    /// <summary>
    /// Cancels any audition and drag and releases the mouse, so nothing begun under the old mode
    /// carries over. It then sets the mode, clears the snapped frequency, shows the limit marks,
    /// saves the preference and repaints.
    /// </summary>
    void SetEditingMode(bool parametric) {
        StopAudition();
        dragging = false;
        Capture = false;
        drag = -1;
        parametricMode = parametric;
        snappedFrequency = 0;
        TouchBoundaries();
        SaveDesktopPreferences();
        Invalidate();
    }

    void DrawEditingMode(Graphics g) {
        // The dark backing panel is painted only when no skin is loaded; the logo is drawn in both
        // cases.
        if (skin == null) {
            using (SolidBrush backing = new SolidBrush(
                    Color.FromArgb(18, 22, 23))) {
                g.FillRectangle(backing, 96, 5, 392, 80);
            }
        }
        Branding.DrawLogo(g, new RectangleF(102, 17.5f, 377, 55));
    }

    /// <summary>
    /// Moves band 7 past its neighbours in parametric mode. Its index must keep its gain, Q and
    /// bypass, and the right channel must not change.
    /// </summary>
    void TestParametricMode() {
        model = new EqSettings();
        model.StereoLink = false;
        channel = 0;
        selected = 7;
        Array.Clear(bandSelection, 0, 31);
        bandSelection[7] = true;
        model.Gain[7] = 4;
        model.Q[7] = 0.7;
        model.BandBypass = 1u << 7;
        parametricMode = true;
        string error;
        if (!TrySetBandFrequencyText("300", out error) || Math.Abs(Frequencies[7] - 300) > 1e-8
                || Gains[7] != 4 || Qs[7] != 0.7 || !BandBypassed(7) || model.RightFrequency[7] != 100)
            throw new Exception("Parametric crossing lost band identity, gain, Q, bypass or stereo isolation.");
        // Band 7 at 300 Hz must now sit in a higher slot, and both the label and the fader in that
        // slot must map back to band 7.
        int crossedSlot = Array.IndexOf(DisplayBandOrder(), 7);
        float crossedLabel = 125 + crossedSlot * 41.5f;
        if (crossedSlot <= 7 || FrequencyLabelAt(new PointF(crossedLabel, 580)) != 7
                || Fader(new PointF(126 + crossedSlot * 41.6f, 479)) != 7)
            throw new Exception("Sorted fader and numeric entry do not address moved band.");
        // Right moves to the next visible slot, not to band 8.
        OnKeyDown(new KeyEventArgs(Keys.Right));
        if (selected != BandAtSlot(crossedSlot + 1))
            throw new Exception("Arrow selection ignored visible order.");
        SelectBand(7, false);

        PointF marker = BandPoint(7);
        Point start = TestPoint(marker.X, marker.Y);
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, start.X, start.Y, 0));
        // A horizontal drag for a ratio of 2.333…; from 300 Hz this targets 700 Hz, and the test
        // accepts 650–750.
        Point shifted = TestPoint(marker.X + (float)(Math.Log(2.3333333333333335)
                / Math.Log(1500) * 1305), marker.Y);
        OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, shifted.X, shifted.Y, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, shifted.X, shifted.Y, 0));
        if (selected != 7 || Frequencies[7] < 650 || Frequencies[7] > 750
                || Qs[7] != 0.7 || !BandBypassed(7))
            throw new Exception("Graph drag crossing lost the original band.");
        // Both values are just outside 20 Hz to 20 kHz, so both must be rejected.
        if (TrySetBandFrequencyText("20001", out error)
                || TrySetBandFrequencyText("19", out error))
            throw new Exception("Parametric numeric entry accepted out-of-range values.");

        selected = 17;
        Array.Clear(bandSelection, 0, 31);
        bandSelection[17] = true;
        // Band 17 moving down to 75 Hz must land in a lower slot, between the bands it now falls
        // between.
        SetKnob(1, 75, true);
        int downSlot = Array.IndexOf(DisplayBandOrder(), 17);
        if (downSlot >= 17 || Frequencies[BandAtSlot(downSlot - 1)] > 75
                || Frequencies[BandAtSlot(downSlot + 1)] < 75)
            throw new Exception("Downward crossing left faders unordered.");
        double lockableFrequency = Frequencies[17];
        // Back in graphic mode, the current frequency neighbours become the limits: a request for
        // 300 Hz must stop below band 6 and must not pull band 17 lower.
        SetEditingMode(false);
        SetKnob(1, 300, true);
        if (Frequencies[17] >= Frequencies[6] || Frequencies[17] < lockableFrequency)
            throw new Exception("Graphic mode failed to lock current neighbours after a crossing.");
        SetEditingMode(true);
        selected = 7;
        Array.Clear(bandSelection, 0, 31);
        // Bands 7 and 8 are edited as a group; pushing them to 20 kHz must keep their ratio and
        // keep every band within range.
        bandSelection[7] = bandSelection[8] = true;
        double ratio = Frequencies[7] / Frequencies[8];
        SetKnob(1, 20000, true);
        if (Math.Abs(Frequencies[7] / Frequencies[8] - ratio) > 1e-8)
            throw new Exception("Parametric group edit changed frequency ratios.");
        for (int i = 0; i < 31; i++) {
            if (Frequencies[i] < 20 || Frequencies[i] > 20000)
                throw new Exception("Parametric group escaped global limits.");
        }
        selected = 7;
        Array.Clear(bandSelection, 0, 31);
        bandSelection[7] = true;
        // Both bands go to 1000 Hz, so the tie rule must place the lower index first.
        SetKnob(1, 1000, true);
        selected = 17;
        Array.Clear(bandSelection, 0, 31);
        bandSelection[17] = true;
        SetKnob(1, 1000, true);
        int[] tiedOrder = DisplayBandOrder();
        if (Array.IndexOf(tiedOrder, 7) >= Array.IndexOf(tiedOrder, 17))
            throw new Exception("Equal-frequency ordering is unstable.");
        SetEditingMode(false);
        // Switching mode must change only the editing rules, never gain, Q or frequency.
        if (Frequencies[17] != 1000 || model.Gain[7] != 4 || model.Q[7] != 0.7)
            throw new Exception("Mode change altered audio settings.");

        // Leaves a fresh model and a single selection of band 17 for the tests that follow.
        model = new EqSettings();
        channel = 0;
        selected = 17;
        Array.Clear(bandSelection, 0, 31);
        bandSelection[17] = true;
        UpdateResponse();
        Console.WriteLine("PASS: free upward/downward crossings, stable band identity, gain/Q/bypass/channel isolation, sorted fader and label hits, equal-frequency ties, group limits and non-destructive Graphic relocking.");
    }

    /// <summary>
    /// Makes sure the primary band is in the set; if it is not, the set becomes just that band.
    /// </summary>
    void EnsureBandSelection() {
        if (!bandSelection[selected]) {
            Array.Clear(bandSelection, 0, 31);
            bandSelection[selected] = true;
        }
    }

    /// <summary>
    /// A toggle flips one band in the set. A plain select keeps the group when the band is already
    /// in it and replaces the group when it is not.
    /// </summary>
    void SelectBand(int band, bool toggle) {
        if (toggle) {
            EnsureBandSelection();
            bandSelection[band] = !bandSelection[band];
            if (bandSelection[band]) {
                selected = band;
            } else if (band == selected) {
                // Removing the primary band passes that role to the lowest index still selected.
                int selectedBand = Array.FindIndex(bandSelection, delegate(bool value) { return value; });
                // If nothing is left, the band is added back, so the set is never empty.
                if (selectedBand < 0) {
                    bandSelection[band] = true;
                    selected = band;
                } else {
                    selected = selectedBand;
                }
            }
        } else {
            EnsureBandSelection();
            // E.g. with {7, 8} selected, choosing 8 keeps both and makes 8 primary; choosing 3
            // leaves only {3}.
            if (!bandSelection[band]) {
                Array.Clear(bandSelection, 0, 31);
            }
            bandSelection[band] = true;
            selected = band;
        }
        TouchBoundaries();
        UpdateResponse();
        Invalidate();
    }

    /// <summary>
    /// Keeps the limit marks visible for 2.5 seconds after the last edit or selection.
    /// </summary>
    void TouchBoundaries() {
        boundaryUntil = DateTime.UtcNow.AddSeconds(2.5);
    }

    /// <summary>
    /// Returns absolute limits for the primary band, found as factors that the whole selected set
    /// can move by.
    /// </summary>
    void FrequencyLimits(out double low, out double high) {
        EnsureBandSelection();
        double relativeLow;
        double relativeHigh;
        if (parametricMode) {
            relativeLow = 0;
            relativeHigh = double.MaxValue;
            for (int i = 0; i < 31; i++) {
                if (!bandSelection[i]) {
                    continue;
                }
                // Each selected band bounds the shared factor. With bands at 100 and 5000 Hz the
                // factor lies in 0.2–4, so a primary at 100 Hz may move to 20–400 Hz.
                relativeLow = Math.Max(relativeLow, 20 / Frequencies[i]);
                relativeHigh = Math.Min(relativeHigh, 20000 / Frequencies[i]);
            }
        } else {
            EqEdits.RatioLimits(Frequencies, bandSelection, out relativeLow, out relativeHigh);
        }
        low = Frequencies[selected] * relativeLow;
        high = Frequencies[selected] * relativeHigh;
    }

    /// <summary>
    /// Going past either limit records the side (−1 below, +1 above) and flashes it for 250 ms; the
    /// value returned is always within the limits.
    /// </summary>
    double LimitedFrequency(double requested) {
        double low;
        double high;
        FrequencyLimits(out low, out high);
        if (requested < low || requested > high) {
            boundaryHit = requested < low ? -1 : 1;
            limitUntil = DateTime.UtcNow.AddMilliseconds(250);
        }
        TouchBoundaries();
        return Clamp(requested, low, high);
    }

    void SetBandFrequency(double requested) {
        EnsureBandSelection();
        double frequency = LimitedFrequency(requested);
        if (parametricMode) {
            // Every selected band gets the same factor. Primary 300 → 600 doubles the band at 400
            // Hz to 800 Hz.
            double relativeMove = frequency / Frequencies[selected];
            for (int i = 0; i < 31; i++) {
                if (bandSelection[i]) {
                    // Each band is also held to 20–20000 Hz.
                    Frequencies[i] = Clamp(Frequencies[i] * relativeMove, 20, 20000);
                }
            }
        } else {
            EqEdits.Frequency(Frequencies, bandSelection, selected, frequency);
        }
    }

    void SetBandGain(double requested) {
        EnsureBandSelection();
        EqEdits.Gain(Gains, bandSelection, selected, requested, BandGainRange);
    }

    /// <summary>
    /// Uses the right-channel mask only while editing channel 1 unlinked; bit n stands for band n,
    /// so band 7 is 0x80.
    /// </summary>
    bool BandBypassed(int band) {
        return (((channel == 1 && !model.StereoLink)
            ? model.RightBandBypass : model.BandBypass) & (1u << band)) != 0;
    }

    /// <summary>
    /// Order of precedence: bypass grey, then primary gold, then group blue, then the normal
    /// colour.
    /// </summary>
    Color BandColor(int band) {
        if (BandBypassed(band)) return Color.FromArgb(105, 119, 119);
        if (band == selected) return Gold;
        if (bandSelection[band]) return Color.FromArgb(130, 196, 255);
        return Cyan;
    }

    /// <summary>
    /// Unlike the fader colour, selection wins over bypass here; the bypass shade only applies to
    /// unselected labels.
    /// </summary>
    Color BandLabelColor(int band) {
        if (band == selected) return Gold;
        if (bandSelection[band]) return Color.FromArgb(130, 196, 255);
        return BandBypassed(band) ? Muted : White;
    }

    void ToggleBandBypass() {
        // Refused only for a live engine that lacks feature support; preview mode and a null
        // engine go ahead.
        if (!preview && audio != null && !audio.SupportsFeatures) {
            Notice("The installed audio engine must be updated before per-band bypass is available.");
            return;
        }
        EnsureBandSelection();
        uint mask = 0;
        for (int i = 0; i < 31; i++) {
            if (bandSelection[i]) mask |= 1u << i;
        }
        // The primary band sets the direction for the group. If band 3 is primary and bypassed,
        // with {3, 5} selected, the mask 0x28 clears both bits.
        bool wantsBypass = !BandBypassed(selected);
        if (channel == 1 && !model.StereoLink) {
            model.RightBandBypass = wantsBypass
                ? model.RightBandBypass | mask
                : model.RightBandBypass & ~mask;
        } else {
            model.BandBypass = wantsBypass
                ? model.BandBypass | mask
                : model.BandBypass & ~mask;
        }
        Changed();
    }
}
