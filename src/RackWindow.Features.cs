/*
 * Adds the EQ rack's editing features on top of the window's drawing and input code: context-menu
 * entries, band grouping and marquee selection, pre-EQ audition, peak snapping, band bypass, reset
 * commands, graph overlays and the rack chassis shape. InitializeFeatures wires the menus and the
 * shared timer, which keeps audition alive while its key is held and refreshes the peak list that
 * SnapFrequency reads during drags. The Feature* mouse and key handlers return true when they
 * consume an event, so the caller skips its own handling. Selection lives in the 31-entry
 * bandSelection array, with selected as the primary band. The window's mouse, wheel and key
 * overrides, which call those handlers, sit here too: they map pixels to design space through
 * Local and try the handlers of every part in turn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

internal partial class RackWindow : Form {
  /// <summary>
  /// Each Insert at index 0 pushes earlier items down, so the top of the menu ends up as snap, band
  /// bypass, the audition hint, slope snapping, then the editing-mode submenu. The Opening handlers
  /// refresh every checkmark each time the menu is shown, so the menu never needs updating when the
  /// flags change elsewhere.
  /// </summary>
  private void InitializeFeatures() {
    var mode = new ToolStripMenuItem("Band editing mode");
    var graphic = new ToolStripMenuItem("Graphic — lock to current neighbours", null, delegate { SetEditingMode(false); });
    var parametric = new ToolStripMenuItem("Parametric — free 20 Hz–20 kHz", null, delegate { SetEditingMode(true); });
    mode.DropDownItems.Add(graphic); mode.DropDownItems.Add(parametric);
    context.Items.Insert(0, mode);
    context.Opening += delegate { graphic.Checked = !parametricMode; parametric.Checked = parametricMode; };
    var slopeSnapping = new ToolStripMenuItem("Snap slope knobs at 6 / 12 / 24 / 48 (Shift bypasses)", null, delegate { slopeSnap = !slopeSnap; });
    context.Items.Insert(0, slopeSnapping);
    context.Opening += delegate { slopeSnapping.Checked = slopeSnap; };
    EnsureBandSelection();
    var snap = new ToolStripMenuItem("Snap to spectral peaks (pre-EQ; Shift bypasses)", null, delegate { snapPeaks = !snapPeaks; snappedFrequency = 0; Invalidate(); });
    context.Items.Insert(0, snap);
    var bandBypass = new ToolStripMenuItem("Bypass selected bell band(s)", null, delegate { ToggleBandBypass(); });
    context.Items.Insert(1, bandBypass);
    context.Opening += delegate { snap.Checked = snapPeaks; bandBypass.Checked = BandBypassed(selected); };
    context.Items.Insert(2, new ToolStripMenuItem("Hold A or middle mouse to audition band (pre-EQ)") { Enabled = false });
    AddResetMenu("Zero band gains / Flat (cuts and preamp preserved)", 0);
    AddResetMenu("Restore standard 31-band frequencies", 1);
    AddResetMenu("Factory reset EQ…", 2);
    // The timer does two jobs: it keeps an active audition running or stops it, and it refreshes
    // the spectral peaks that snapping and the overlay use.
    timer.Tick += delegate {
      if (auditioning) {
        // Audition stops when there is no audio, the window is disabled or bypassed, focus has
        // left the window, or the audition key's 0x8000 state bit has cleared, unless the detector
        // latch holds it on; a linked model auditions with channel -1.
        if (audio == null || !enabled || bypassed || !ContainsFocus || (!detectorLatched && (GetAsyncKeyState(auditionKey) & 0x8000) == 0)) StopAudition();
        else audio.Audition(selected, detectorListen ? (model.StereoLink ? -1 : channel + 2) : (model.StereoLink ? -1 : channel));
      }
      // Peaks count as live only if there was activity in the last 650 ms; otherwise the list is
      // emptied and any held snap target is dropped, so stale peaks never capture a drag.
      bool live = audio != null && audio.SupportsFeatures && (DateTime.UtcNow - lastActivity).TotalMilliseconds < 650;
      peakCandidates = live ? ReadPeakCandidates() : new float[0, 2];
      if (!live || peakCandidates.GetLength(0) == 0) snappedFrequency = 0;
    };
    Deactivate += delegate { StopAudition(); marquee = false; };
    FormClosing += delegate { StopAudition(); };
    // Switching device ends audition, forgets peaks and snapping, and collapses the group to the
    // primary band alone.
    device.SelectedIndexChanged += delegate { StopAudition(); snappedFrequency = 0; peakCandidates = new float[0, 2]; Array.Clear(bandSelection, 0, 31); bandSelection[selected] = true; };
    tips.SetToolTip(this, "Ctrl-click bands to group; Ctrl-drag graph to select. Hold A or middle mouse for pre-EQ audition. Shift temporarily bypasses peak snapping.");
  }
  /// <summary>
  /// Each call inserts two slots above the end of the menu, so the three reset menus keep their
  /// call order and stay above the last two items.
  /// </summary>
  private void AddResetMenu(string name, int action) {
    var parent = new ToolStripMenuItem(name);
    parent.DropDownItems.Add("Current channel (linked: both)", null, delegate { ApplyReset(action, false); });
    parent.DropDownItems.Add("Both channels", null, delegate { ApplyReset(action, true); });
    context.Items.Insert(context.Items.Count - 2, parent);
  }
  /// <summary>
  /// When the channels are linked, peaks from both channels are merged, sorted by their second
  /// column in descending order, and thinned. A candidate is dropped if it lies within 3 Hz of one
  /// already kept, and at most 16 are kept. For example, 1000 Hz at -10 and 1002 Hz at -20 keep
  /// only 1000 Hz.
  /// </summary>
  private float[,] ReadPeakCandidates() {
    if (!model.StereoLink) return audio.Peaks(channel);
    var list = new List<Tuple<float, float>>();
    for (int ch = 0; ch < 2; ++ch) { var peaks = audio.Peaks(ch); for (int i = 0; i < peaks.GetLength(0); ++i) list.Add(Tuple.Create(peaks[i, 0], peaks[i, 1])); }
    list.Sort(delegate(Tuple<float,float> a, Tuple<float,float> b){ return b.Item2.CompareTo(a.Item2); });
    var kept = new List<Tuple<float,float>>();
    foreach (var candidate in list) { if (!kept.Exists(delegate(Tuple<float,float> value){ return Math.Abs(value.Item1 - candidate.Item1) < 3; })) { kept.Add(candidate); if (kept.Count == 16) break; } }
    var array = new float[kept.Count, 2]; for (int i = 0; i < kept.Count; ++i) { array[i, 0] = kept[i].Item1; array[i, 1] = kept[i].Item2; }
    return array;
  }
  /// <summary>
  /// The factory reset (action 2) alone asks for confirmation. Audition is stopped before the model
  /// changes, and only the factory reset clears the window bypass.
  /// </summary>
  private void ApplyReset(int action, bool both) {
    if (action == 2 && MessageBox.Show(this, "Restore factory EQ defaults? Saved presets and the device hook are retained.\n\nShared preamp, HPF/LPF and Warmth controls reset for both channels. Bell filters reset for the chosen scope.", "Factory reset EQ", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
    StopAudition(); EqEdits.Reset(model, action, channel, both); if (action == 2) bypassed = false; Changed();
    Notice(action == 1 ? "Standard frequencies restored; gains, Q, cuts and preamp preserved." : action == 0 ? "Bell gains zeroed. Active HPF/LPF filters and preamp still shape the response." : "Factory defaults restored; device attachment and saved presets retained.");
  }
  /// <summary>
  /// With stereo link the flat reset always covers both channels. Otherwise a scope menu is built
  /// on first use, reused afterwards, and shown at the cursor.
  /// </summary>
  private void Flat() { if (model.StereoLink) ApplyReset(0, true); else { if (flatScopeMenu == null) { flatScopeMenu = new ContextMenuStrip(); flatScopeMenu.Items.Add("Zero gains — current channel", null, delegate { ApplyReset(0, false); }); flatScopeMenu.Items.Add("Zero gains — both channels", null, delegate { ApplyReset(0, true); }); } flatScopeMenu.Show(this, PointToClient(Cursor.Position)); } }
  /// <summary>
  /// The key value is stored so the timer can poll it; 4 and 65 are the Keys values for the middle
  /// button and A.
  /// </summary>
  private void StartAudition(int key) {
    if (audio == null || !audio.SupportsFeatures || !enabled) { Notice("Audition requires the updated engine actively processing this device."); return; }
    auditionKey = key; auditioning = true;
    audio.Audition(selected, model.StereoLink ? -1 : channel);
    Invalidate();
  }
  /// <summary>
  /// Sending -1, -1 silences any audition, and both detector flags are cleared with it.
  /// </summary>
  private void StopAudition() { if (audio != null) audio.Audition(-1, -1); auditioning = detectorListen = detectorLatched = false; Invalidate(); }
  private bool FeatureMouseDown(MouseEventArgs e, PointF p) {
    // A left click on the mode label toggles between graphic and parametric editing.
    if (e.Button == MouseButtons.Left && Hit(p, 100, 66, 385, 22)) { SetEditingMode(!parametricMode); return true; }
    pendingSingleBand = -1; bool inGraph = Hit(p,112,117,1305,205); int hit = inGraph ? GraphBand(p) : Fader(p);
    // The bottom strip maps X to a slot at a 41.5 px pitch from x = 125; x = 208 gives (208 - 125)
    // / 41.5 = 2, slot 2.
    if (Hit(p, 105, 572, 1289, 28)) hit = BandAtSlot((int)Math.Round((p.X-125f)/41.5));
    if (e.Button == MouseButtons.Middle && inGraph) { SelectBand(hit,false); StartAudition(4); Capture = true; return true; }
    if (e.Button != MouseButtons.Left) return false;
    // A Ctrl-drag starting more than 10 px from the hit band's dot starts a marquee; nearer the
    // dot it falls through to Ctrl-click grouping.
    if ((ModifierKeys & Keys.Control) != 0 && inGraph) { var point = BandPoint(hit); if (Math.Abs(point.X-p.X) > 10 || Math.Abs(point.Y-p.Y) > 10) { marquee = true; marqueeStart = marqueeEnd = p; Capture = true; return true; } }
    // A plain click on a band that is already in a group of two or more does not collapse the
    // group at once. The band is parked in pendingSingleBand and collapses only on a release
    // without movement, so dragging still moves the whole group. Ctrl-clicks return true and are
    // fully handled here.
    if (hit >= 0) { EnsureBandSelection(); bool toggle = (ModifierKeys & Keys.Control) != 0; int count = 0; for (int i=0;i<31;++i) if (bandSelection[i]) ++count; bool wasSelected = bandSelection[hit]; SelectBand(hit, toggle); pendingSingleBand = !toggle && wasSelected && count > 1 ? hit : -1; groupMouseDown = p; return toggle; }
    return false;
  }
  private bool FeatureMouseMove(PointF p) {
    // More than 3 px of Manhattan movement turns the pending click into a drag; until then, moves
    // are swallowed so the band does not jitter.
    if (pendingSingleBand >= 0) { if (Math.Abs(p.X-groupMouseDown.X) + Math.Abs(p.Y-groupMouseDown.Y) > 3) pendingSingleBand = -1; else return true; }
    if (!marquee) return false; marqueeEnd = p; Invalidate(); return true;
  }
  /// <summary>
  /// The held snap target is cleared on every release, so the next drag starts without one.
  /// </summary>
  private void FeatureMouseUp() { if (!detectorLatched) StopAudition(); snappedFrequency = 0;
    if (pendingSingleBand >= 0) { selected = pendingSingleBand; pendingSingleBand = -1; Array.Clear(bandSelection, 0, 31); bandSelection[selected] = true; UpdateResponse(); Invalidate(); }
    // Marquee selection adds to the existing group rather than replacing it, and the last band
    // inside the rectangle becomes the primary.
    if (marquee) { var rect = MarqueeBounds(); for (int i=0;i<31;++i) if (rect.Contains(BandPoint(i))) { bandSelection[i] = true; selected = i; } marquee = false; EnsureBandSelection(); TouchBoundaries(); UpdateResponse(); Invalidate(); } }
  private RectangleF MarqueeBounds() { return RectangleF.FromLTRB(Math.Min(marqueeStart.X,marqueeEnd.X),Math.Min(marqueeStart.Y,marqueeEnd.Y),Math.Max(marqueeStart.X,marqueeEnd.X),Math.Max(marqueeStart.Y,marqueeEnd.Y)); }
  private bool FeatureKeyDown(KeyEventArgs e) {
    // Keys typed into the device or preset controls are left to those controls.
    if (device.Focused || preset.Focused) return false;
    if (e.Control && e.KeyCode == Keys.A) { for (int i=0;i<31;++i) bandSelection[i] = true; TouchBoundaries(); Invalidate(); return true; }
    // Auto-repeated A key-downs are ignored while audition is running, so it is not restarted.
    if (e.KeyCode == Keys.A) { if (!auditioning) StartAudition(65); return true; }
    if (e.KeyCode == Keys.B) { ToggleBandBypass(); return true; }
    return false;
  }
  protected override void OnKeyUp(KeyEventArgs e) { if (e.KeyCode == Keys.A) StopAudition(); base.OnKeyUp(e); }
  /// <summary>
  /// A press on the rack takes the keyboard from the lists and buttons. A press of any button goes
  /// to the advanced and feature handlers first; a left press then tries the pro row, the control
  /// deck, the channel buttons and the readouts, then the header, the meter reset, the cut and
  /// stereo-link switches, and starts a drag on the graph, a fader or a knob. A left press anywhere
  /// else in the top strip drags the window.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e) {
    base.OnMouseDown(e); rackTakesKeyboard = true; Focus(); rackTakesKeyboard = false;
    // The module under the press is kept, so a captured drag stays in that module's layout.
    pointerModule = ModuleAt(new PointF((e.X - ox) / scale, (e.Y - oy) / scale)); PointF p = Local(e.Location);
    if (AdvancedMouseDown(e, p) || FeatureMouseDown(e, p) || e.Button != MouseButtons.Left) return;
    if (ProClick(p) || ControlDeckClick(p) || ChannelClick(p) || EditReadoutAt(p)) return;
    bool graph = Hit(p, 112, 117, 1305, 205);
    if (Hit(p, 504, 29, 118, 40) || Hit(p, 625, 29, 122, 40)) { bool flow = p.X >= 625; if (flow != output) { output = flow; Devices(); } }
    else if (Hit(p, 1383, 29, 192, 40)) Hook();
    else if (Hit(p, 1470, 1048, 130, 25)) ResetGainMeters();
    else if (Hit(p, 415, 619, 53, 31)) { model.HPEnabled = !model.HPEnabled; Changed(); }
    else if (Hit(p, 1357, 619, 53, 31)) { model.LPEnabled = !model.LPEnabled; Changed(); }
    else if (Hit(p, 154, 646, 53, 31)) { model.StereoLink = !model.StereoLink; Changed(); }
    else if (graph || Fader(p) >= 0 || Knob(p) >= 0) {
      // FeatureMouseDown has already selected the band under a graph or fader press. The drag is
      // one edit gesture, so it makes a single undo step; a fader takes the gain under the pointer
      // at once.
      dragging = true; drag = Knob(p); lastGraphBand = graph ? selected : -1; dragStart = p; dragFrequency = Frequencies[selected];
      dragValue = drag >= 0 ? KnobPosition(drag, KnobValue(drag)) : Gains[selected]; BeginEditGesture(); Capture = true;
      if (drag < 0 && !graph) SetKnob(2, (479 - p.Y) * BandGainRange / 78.0, true);
    }
    else if (p.Y < 95) { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); }
  }
  /// <summary>
  /// A graph dot moves by the pointer's travel: along the zoomed log scale for frequency, which
  /// may snap to a peak, and 94 units per band gain range for gain. A knob turns its whole scale
  /// in 200 units of vertical travel, and a fader follows the pointer.
  /// </summary>
  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    PointF p = Local(e.Location);
    if (FeatureMouseMove(p) || !dragging) return;
    if (lastGraphBand >= 0) { SetBandFrequency(SnapFrequency(dragFrequency * Math.Pow(zoomHigh / zoomLow, (p.X - dragStart.X) / 1305.0))); SetKnob(2, dragValue + (dragStart.Y - p.Y) * BandGainRange / 94.0, true); }
    else if (drag >= 0) SetKnob(drag, KnobAt(drag, dragValue + (dragStart.Y - p.Y) / 200.0), true);
    else SetKnob(2, (479 - p.Y) * BandGainRange / 78.0, true);
  }
  /// <summary>
  /// Ends any drag. The right button's release opens the slope menu over a slope knob and the
  /// window's menu anywhere else.
  /// </summary>
  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e);
    PointF p = Local(e.Location);
    if (AdvancedMouseUp(p)) return;
    FeatureMouseUp();
    if (dragging) { dragging = false; drag = lastGraphBand = -1; EndEditGesture(); }
    Capture = false;
    if (e.Button == MouseButtons.Right) { int knob = Knob(p); if (knob == 6 || knob == 7) SlopeMenu(knob == 6, e.Location); else context.Show(this, e.Location); }
  }
  /// <summary>
  /// One notch scrolls a slope by one step and turns any other knob 1/200 of its scale, as one unit
  /// of drag does; over a fader it turns that band's gain.
  /// </summary>
  protected override void OnMouseWheel(MouseEventArgs e) {
    base.OnMouseWheel(e);
    PointF p = Local(e.Location);
    if (AdvancedWheel(e, p)) return;
    int knob = Knob(p), band = Fader(p);
    if (knob < 0 && band >= 0) { SelectBand(band, false); knob = 2; }
    if (knob == 6 || knob == 7) ScrollSlope(knob, e.Delta / 120.0);
    else if (knob >= 0) SetKnob(knob, KnobAt(knob, KnobPosition(knob, KnobValue(knob)) + e.Delta / 120.0 / 200), true);
  }
  protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); if (e.Button == MouseButtons.Left) EditFrequencyLabel(Local(e.Location)); }
  /// <summary>
  /// While the rack holds the keyboard, the arrow keys are its own and do not move the focus.
  /// </summary>
  protected override bool IsInputKey(Keys keyData) { return (keyData & Keys.KeyCode) >= Keys.Left && (keyData & Keys.KeyCode) <= Keys.Down || base.IsInputKey(keyData); }
  /// <summary>
  /// Keys left by the inline fields, undo and redo and the feature keys, and not typed into a list
  /// or the readout editor: Up and Down step the selected gain by 0.5 dB, Right and Left select the
  /// next or previous band on screen, R and L the channel, Escape stops any audition or listen and
  /// Ctrl+0 resets the graph zoom.
  /// </summary>
  protected override void OnKeyDown(KeyEventArgs e) {
    base.OnKeyDown(e);
    if (DynamicFieldKey(e) || rackValueEditor != null && rackValueEditor.Focused || ProKey(e) || FeatureKeyDown(e) || device.Focused || preset.Focused) return;
    if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) SetKnob(2, Gains[selected] + (e.KeyCode == Keys.Up ? .5 : -.5), true);
    else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Left) SelectBand(BandAtSlot(Array.IndexOf(DisplayBandOrder(), selected) + (e.KeyCode == Keys.Right ? 1 : -1)), false);
    else if (e.KeyCode == Keys.R || e.KeyCode == Keys.L) SelectChannel(e.KeyCode == Keys.R ? 1 : 0);
    else if (e.KeyCode == Keys.Escape) StopAudition();
    else if (e.Control && e.KeyCode == Keys.D0) ResetZoom();
  }
  /// <summary>
  /// The controller shortcut arrives as WM_HOTKEY with the id DesktopIntegration registers it
  /// under. The focus that a press on the rack gives the window (WM_SETFOCUS) stays with it rather
  /// than passing on to the list or button that held it last.
  /// </summary>
  protected override void WndProc(ref Message m) { if (m.Msg == 0x0007 && rackTakesKeyboard) { DefWndProc(ref m); return; } if (m.Msg == 0x0312 && m.WParam.ToInt64() == 0x5145) RestoreRack(); base.WndProc(ref m); }
  /// <summary>
  /// Painting stops before the controls are disposed, and the bitmaps and the controls' fonts are
  /// freed after them.
  /// </summary>
  protected override void Dispose(bool disposing) {
    renderingDisposed = true; base.Dispose(disposing);
    if (!disposing) return;
    if (skin != null) skin.Dispose(); if (rackEarMaterial != null) rackEarMaterial.Dispose();
    foreach (Font font in controlFonts.Values) font.Dispose(); controlFonts.Clear();
  }
  /// <summary>
  /// Distances are in graph pixels: the log ratio of two frequencies times 1305 over the log of the
  /// zoom span. A new peak is captured within 8 px, but a held peak is released only beyond 14 px,
  /// which gives hysteresis. With a 20 Hz–20 kHz zoom, 1007 against 1005 is about 0.38 px, so it
  /// captures. 1040 is about 6.5 px, so it stays held.
  /// </summary>
  private double SnapFrequency(double requested) {
    if (!snapPeaks || (ModifierKeys & Keys.Shift) != 0) { snappedFrequency = 0; return requested; }
    double lo, hi; FrequencyLimits(out lo, out hi);
    if (snappedFrequency >= lo && snappedFrequency <= hi && Math.Abs(Math.Log(requested / snappedFrequency)) * 1305.0 / Math.Log(zoomHigh / zoomLow) <= 14) return snappedFrequency;
    snappedFrequency = 0; double best = 8;
    // Peaks outside the band's allowed frequency limits are never candidates, and the nearest peak
    // under 8 px wins.
    for (int i=0;i<peakCandidates.GetLength(0);++i) { double f = peakCandidates[i,0]; if (f < lo || f > hi) continue; double d = Math.Abs(Math.Log(requested / f)) * 1305.0 / Math.Log(zoomHigh / zoomLow); if (d < best) { best = d; snappedFrequency = f; } }
    return snappedFrequency > 0 ? snappedFrequency : requested;
  }
  private float FrequencyX(double hz) { return GraphX(hz); }
  /// <summary>
  /// 1500 gives "1.500 kHz", 250 gives "250.0 Hz"; invariant culture keeps the dot decimal
  /// separator.
  /// </summary>
  private static string PreciseHz(double hz) { return hz >= 1000 ? (hz / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) + " kHz" : hz.ToString("0.0", CultureInfo.InvariantCulture) + " Hz"; }
  /// <summary>
  /// The short readout form: 63 gives "63 Hz", 1500 gives "1.5 kHz" and 12500 "12.5 kHz", with up
  /// to one decimal in Hz and two in kHz.
  /// </summary>
  private static string Hz(double hz) { return hz >= 1000 ? (hz / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + " kHz" : hz.ToString("0.#", CultureInfo.InvariantCulture) + " Hz"; }
  /// <summary>
  /// Shows the allowed frequency range only while dragging or until boundaryUntil. The edge named
  /// by boundaryHit (-1 lower, 1 upper) is drawn gold and thicker until limitUntil, and the label's
  /// X is capped at 1180 so it stays on the graph.
  /// </summary>
  private void DrawFeatureBackground(Graphics g, RectangleF plot) {
    if (DateTime.UtcNow > boundaryUntil && !dragging) return;
    double lo, hi; FrequencyLimits(out lo, out hi); float x0 = FrequencyX(lo), x1 = FrequencyX(hi);
    using (var brush = new SolidBrush(Color.FromArgb(25, 95, 237, 242))) g.FillRectangle(brush, x0, plot.Top, Math.Max(1f, x1 - x0), plot.Height);
    for (int i=0;i<2;++i) { bool hot = DateTime.UtcNow < limitUntil && boundaryHit == (i==0?-1:1); using (Pen pen = new Pen(hot ? Gold : Color.FromArgb(145,95,237,242), hot ? 3 : 1)) g.DrawLine(pen, i==0?x0:x1, plot.Top, i==0?x0:x1, plot.Bottom); }
    TextAt(g, PreciseHz(lo) + " — " + PreciseHz(hi), Math.Min(x0 + 5f, 1180), 122, 13, White, false);
  }
  private void DrawFeatureOverlay(Graphics g) {
    int selectedCount=0; for (int i=0;i<31;++i) if (bandSelection[i]) ++selectedCount;
    // When Warmth is enabled, the group label moves up to 278, because the Warmth banner fills y
    // 294–315.
    if (selectedCount > 1) { TextAt(g, selectedCount + " bands selected • primary " + Hz(Frequencies[selected]), 120, model.WarmthEnabled ? 278 : 295, 13, Gold, false); }
    if (model.WarmthEnabled) { using (SolidBrush shade = new SolidBrush(Color.FromArgb(195,8,13,14))) g.FillRectangle(shade,116,294,310,21); TextAt(g,"EQ CURVE • WARMTH POST-EQ",122,298,11,Muted,false); }
    if (snapPeaks) {
      TextAt(g, peakCandidates.GetLength(0) > 0 ? "PRE-EQ SPECTRAL PEAKS (estimated)" : "PRE-EQ peaks: waiting for signal", 1120, 299, 11, Muted, false);
      // Every peak gets a dotted line and a marker, but only the first six are labelled, at
      // alternating heights so neighbours do not overlap.
      int labels=0; for (int i=0;i<peakCandidates.GetLength(0);++i) { float x=FrequencyX(peakCandidates[i,0]); using (Pen pen=new Pen(Color.FromArgb(150,190,215,225),1)) { pen.DashStyle=DashStyle.Dot; g.DrawLine(pen,x,146,x,320); } using (SolidBrush brush=new SolidBrush(Color.FromArgb(210,210,225,230))) g.FillPolygon(brush,new[]{new PointF(x,143),new PointF(x-4,137),new PointF(x+4,137)}); if(labels++<6)TextAt(g,PreciseHz(peakCandidates[i,0]),x+4,147+(i%2)*15,11,Muted,false);} }
    if (auditioning && !detectorListen) { using (SolidBrush b=new SolidBrush(Color.FromArgb(225,58,43,5))) g.FillRectangle(b,510,119,520,26); Center(g, "AUDITION • PRE-EQ • " + Hz(Frequencies[selected]) + " • release A / mouse", 770, 124, 14, Gold, true); }
    if (marquee) { using (SolidBrush b=new SolidBrush(Color.FromArgb(30,130,196,255))) g.FillRectangle(b,MarqueeBounds()); using (Pen p=new Pen(Cyan,1)) g.DrawRectangle(p,Rectangle.Round(MarqueeBounds())); }
  }
  private void DrawFeatureFader(Graphics g, int band, float x, float y) {
    // Bypassed bands get a dark overlay; selected bands get an outline, gold for the primary and
    // blue for the others.
    if (BandBypassed(band)) using (SolidBrush brush=new SolidBrush(Color.FromArgb(145,5,9,10))) g.FillRectangle(brush,x-8,y-13,16,28);
    if (bandSelection[band])
      using (Pen pen=new Pen(band == selected ? Gold : Color.FromArgb(130,196,255), 1))
        g.DrawRectangle(pen,x-10,y-15,20,30);
  }
  private void DrawFeatureDot(Graphics g, int band, PointF dot) { if (bandSelection[band] || BandBypassed(band)) using (Pen pen = new Pen(band==selected?Gold:BandColor(band),1)) g.DrawEllipse(pen,dot.X-7,dot.Y-7,14,14); }
  /// <summary>
  /// Throws on the first failed check and prints PASS at the end; it replaces model, channel and
  /// selection, and leaves a fresh model with band 17 selected.
  /// </summary>
  private void TestFeatureEdits() {
    TestSlopeControls(); TestWarmthControls();
    model = new EqSettings { StereoLink = false }; channel = 1; selected = 17; Array.Clear(bandSelection,0,31); bandSelection[16] = bandSelection[17] = true;
    model.RightGain[16] = 10; model.RightGain[17] = 2; double rightQBefore = model.RightQ[17];
    // With bands 16 and 17 grouped on the right channel, the check expects both gains to move by
    // the same +2 (10 to 12, 2 to 4), while the left gain and the right Q stay unchanged.
    SetKnob(2, 12, true);
    if (model.RightGain[16] != 12 || model.RightGain[17] != 4 || model.Gain[17] != 0 || model.RightQ[17] != rightQBefore) throw new Exception("Group gain/channel isolation failed.");
    double ratioBefore = Frequencies[17] / Frequencies[16];
    // A group frequency move must keep the 17/16 ratio, keep band 17 below band 18, and leave the
    // left channel's 1000 Hz alone.
    SetKnob(1, 20000, true); double lower, upper; FrequencyLimits(out lower, out upper);
    if (Math.Abs(Frequencies[17] / Frequencies[16] - ratioBefore) > 1e-10 || Frequencies[17] >= Frequencies[18] || model.Frequency[17] != 1000) throw new Exception("Group frequency/channel isolation failed.");
    model = new EqSettings(); channel = 0; selected = 17; Array.Clear(bandSelection,0,31); bandSelection[17]=true;
    double fBefore=Frequencies[17], gBefore=Gains[17], qBefore=Qs[17]; SelectBand(17,false);
    if (Frequencies[17] != fBefore || Gains[17] != gBefore || Qs[17] != qBefore) throw new Exception("Selection changed filter parameters.");
    // These checks cover capture at 1007, holding through 1040, refusing the 2000 Hz peak outside
    // the limits, passing through when snapping is off or when no peaks exist, and leaving gain
    // and Q untouched.
    snapPeaks = true; peakCandidates = new[,] { { 1005f, -20f }, { 2000f, -10f } };
    if (SnapFrequency(1007) != 1005 || SnapFrequency(1040) != 1005) throw new Exception("Peak capture/release hysteresis failed.");
    if (SnapFrequency(1200) == 2000) throw new Exception("Out-of-bounds peak accepted.");
    snapPeaks = false; if (SnapFrequency(1007) != 1007 || Gains[17] != gBefore || Qs[17] != qBefore) throw new Exception("Snapping changed gain/Q or disabled adjustment.");
    peakCandidates = new float[0,2]; snapPeaks = true; if (SnapFrequency(1007) != 1007) throw new Exception("Silence produced a snap target.");
    snapPeaks = false;
    ToggleBandBypass(); if (!BandBypassed(17) || Gains[17] != gBefore || Qs[17] != qBefore || Frequencies[17] != fBefore) throw new Exception("Band bypass changed stored settings.");
    ToggleBandBypass(); if (BandBypassed(17)) throw new Exception("Band re-enable failed.");
    // Each release path (A key-up, losing activation through the Deactivate handler, mouse-up)
    // must end audition on its own.
    auditioning=true; OnKeyUp(new KeyEventArgs(Keys.A)); if (auditioning) throw new Exception("Audition key release latched.");
    auditioning=true; OnDeactivate(EventArgs.Empty); if (auditioning) throw new Exception("Audition focus loss latched.");
    auditioning=true; FeatureMouseUp(); if (auditioning) throw new Exception("Audition mouse release latched.");
    model = new EqSettings(); channel = 0; selected = 17; Array.Clear(bandSelection,0,31); bandSelection[17]=true;
    Console.WriteLine("PASS: group edits, shared limits, selection purity, peak snap hysteresis/bounds, bypass state and audition release paths.");
  }
  /// <summary>
  /// Frequency knobs are accented gold and all other units cyan; the unit match ignores case.
  /// </summary>
  private static Color KnobAccent(string unit) { return string.Equals(unit, "Hz", StringComparison.OrdinalIgnoreCase) ? Gold : Cyan; }
  /// <summary>
  /// Shades the graph above half the sample rate, so 44100 Hz shades from 22050 Hz upward, and
  /// draws nothing when that limit is at or beyond the zoomed top. X is clamped to the plot's
  /// 112–1417 span, and the labels appear only with more than 165 px of room.
  /// </summary>
  private void DrawNyquistLimit(Graphics g) {
    double nyquist = rate * 0.5; if (nyquist >= zoomHigh) return;
    float x = (float)Clamp(GraphX(nyquist), 112, 1417);
    using (SolidBrush shade = new SolidBrush(Color.FromArgb(150,8,12,12))) g.FillRectangle(shade, x, 117, 1417f - x, 205);
    using (Pen pen = new Pen(Color.FromArgb(100,166,177,177), 1)) { pen.DashStyle = DashStyle.Dash; g.DrawLine(pen, x, 117, x, 322); }
    if (1417f - x > 165f) { TextAt(g, "NYQUIST LIMIT " + Hz(nyquist), x + 8, 145, 13, Muted, false); TextAt(g, Hz(rate) + " SAMPLE RATE", x + 8, 163, 12, Muted, false); }
  }
  private static void StageSwitch(Graphics g, float x, float y, bool on) {
    Switch(g, x, y, on);
    // The ON/OFF text is right-aligned to end 10 px left of the transformed origin; the finally
    // block restores the graphics state even if drawing throws.
    GraphicsState state = NaturalText(g, x, y + 15.5f);
    try { Font font = DrawingFont(12, false); string text = on ? "ON" : "OFF"; SizeF size = g.MeasureString(text, font); using (SolidBrush brush = new SolidBrush(on ? Cyan : Muted)) g.DrawString(text, font, brush, -10f - size.Width, -size.Height / 2f); }
    finally { g.Restore(state); }
  }
  /// <summary>
  /// Builds the 96 × 1154 ear texture once and caches it; without a skin it returns and tries again
  /// on a later call. The left and right ears sample 46-px columns from skin X 1 and 1625 into
  /// target X 0 and 48.
  /// </summary>
  private void EnsureRackEarMaterial() {
    if (rackEarMaterial != null || skin == null) return;
    rackEarMaterial = new Bitmap(96, 1154);
    using (Graphics graphics = Graphics.FromImage(rackEarMaterial)) {
      graphics.Clear(Color.Transparent);
      for (int side = 0; side < 2; ++side) {
        float sourceX = side == 0 ? 1 : 1625, targetX = side * 48;
        for (int col = 0; col < 46; ++col) {
          double meanR = 0, meanG = 0, meanB = 0;
          // The mean colour of rows 145–274 (130 rows) per column is the base that texture detail
          // is blended around.
          for (int row = 145; row < 275; ++row) { Color pixel = skin.GetPixel((int)sourceX + col, row); meanR += pixel.R; meanG += pixel.G; meanB += pixel.B; }
          meanR /= 130; meanG /= 130; meanB /= 130;
          for (int y = 20; y < 1134; ++y) {
            // The 130-row band is tiled by reflection with a period of 258, so there is no seam:
            // phase 0–129 reads rows 145–274, then phase 130 reads 273 and phase 257 reads 146.
            int phase = (y - 20) % 258; int sourceRow = 145 + (phase < 130 ? phase : 258 - phase);
            Color sample = skin.GetPixel((int)sourceX + col, sourceRow);
            double shading = 1.8 * Math.Cos((y - 403.9) / 1154.0 * Math.PI);
            double grain = ((col * 73 + y * 151) % 17 - 8) / 17.0;
            // Detail is kept at 55% around the mean, plus a cosine shading term of at most ±1.8
            // and a fixed grain in -8/17..8/17 that depends only on column and row, so every
            // rebuild looks the same.
            double red = meanR + (sample.R - meanR) * 0.55 + shading + grain, green = meanG + (sample.G - meanG) * 0.55 + shading + grain, blue = meanB + (sample.B - meanB) * 0.55 + shading + grain;
            double edge = Math.Min(1.0, Math.Min(y - 20, 1133f - y) / 36.0);
            // Within 36 px of either end the colour fades to the skin's own rows, reading row y at
            // the top and y - 213 at the bottom (y 1133 reads 920), so the tiled middle meets the
            // end caps smoothly.
            if (edge < 1) { Color cap = skin.GetPixel((int)sourceX + col, y < 100 ? y : y - 213); red = cap.R + (red - cap.R) * edge; green = cap.G + (green - cap.G) * edge; blue = cap.B + (blue - cap.B) * edge; }
            rackEarMaterial.SetPixel((int)targetX + col, y, Color.FromArgb((int)Clamp(Math.Round(red), 0, 255), (int)Clamp(Math.Round(green), 0, 255), (int)Clamp(Math.Round(blue), 0, 255)));
          }
        }
        // The 20-px caps are copied unaltered from skin rows 0–19 and 921–940.
        graphics.DrawImage(skin, new RectangleF(targetX, 0, 46, 20), new RectangleF(sourceX, 0, 46, 20), GraphicsUnit.Pixel);
        graphics.DrawImage(skin, new RectangleF(targetX, 1134, 46, 20), new RectangleF(sourceX, 921, 46, 20), GraphicsUnit.Pixel);
      }
    }
  }
  /// <summary>
  /// Cuts the ear mounting slots out of the window region, so they show through the desktop. The
  /// cached size, scale and offset skip rebuilding when nothing has changed.
  /// </summary>
  private void UpdateChassisRegion() {
    if (ClientSize.Width < 1 || ClientSize.Height < 1 || scale <= 0f) return;
    if (chassisRegionSize == ClientSize && chassisRegionScale == scale && chassisRegionX == ox && chassisRegionY == oy) return;
    Region region = new Region(ClientRectangle);
    foreach (float earX in new[] { 24f, 1648f })
      foreach (float slotY in MountingSlotY)
        using (GraphicsPath slot = Round(new RectangleF(earX - 14f, slotY - 10f, 28f, 20f), 10f))
        using (Matrix matrix = new Matrix(scale, 0f, 0f, scale, ox, oy)) { slot.Transform(matrix); region.Exclude(slot); }
    // The new region is assigned before the old one is disposed, so the form never holds a
    // disposed region.
    Region old = Region; Region = region; if (old != null) old.Dispose();
    chassisRegionSize = ClientSize; chassisRegionScale = scale; chassisRegionX = ox; chassisRegionY = oy;
  }
}
