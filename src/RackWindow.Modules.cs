/*
 * Draws the window's bottom rack as four modules. Each module is laid out in its own source
 * rectangle and drawn scaled into a target rectangle on screen. Pointer positions are mapped back
 * from target to source, so hit tests written against the source layout still work. DrawInModule
 * sets the clip and transform and records which module is being drawn; ModulePointer reverses that
 * mapping and stays on the captured module while the mouse is captured. Around this sit the
 * selected-band frequency dialog, the warmth toggles, the registry-backed desktop preferences, the
 * device status text, the selected-band meter and self-tests that drive the real dialog and hit
 * regions.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

internal partial class RackWindow : Form {
    /// <summary>
    /// Maps each axis linearly: offset from from's origin, scale by to/from size, then offset into
    /// to. For example, from (0,0,100,50) to (200,0,50,25) maps point (40,10) to (220,5). A from
    /// rectangle with zero width or height yields infinite or NaN coordinates.
    /// </summary>
    private static PointF RemapModule(PointF point, RectangleF from, RectangleF to) {
        return new PointF(to.X + (point.X - from.X) * to.Width / from.Width, to.Y + (point.Y - from.Y) * to.Height / from.Height);
    }
    /// <summary>
    /// Returns the index of the first target rectangle containing the point, or -1. Where targets
    /// overlap, the lower index wins.
    /// </summary>
    private static int ModuleAt(PointF point) {
        for (int index = 0; index < ModuleTargets.Length; index++) {
            if (ModuleTargets[index].Contains(point)) return index;
        }
        return -1;
    }
    private PointF ModulePointer(PointF point) {
        // While the mouse is captured and a module was recorded, that module's mapping is kept
        // even after the pointer leaves its target, so a drag continues in the same source
        // coordinates.
        int index = Capture && pointerModule >= 0 ? pointerModule : ModuleAt(point);
        if (index >= 0) {
            return RemapModule(point, ModuleTargets[index], ModuleSources[index]);
        }
        // Points inside the rack shell but in no module target are sent to (-1000,-1000), away
        // from every source-layout control, so gaps between modules never hit an old control. The
        // self-test expects this for (569,720). Points outside the shell pass through unchanged.
        if (new RectangleF(63, 611, 1388, 478).Contains(point)) {
            return new PointF(-1000f, -1000f);
        }
        return point;
    }
    /// <summary>
    /// Maps in the opposite direction to ModulePointer, from source to display, searching source
    /// rectangles. Points in no source pass through. TestWarmthControls checks that this and
    /// ModulePointer round-trip at each module's centre.
    /// </summary>
    private static PointF ModuleDisplay(PointF point) {
        for (int index = 0; index < ModuleSources.Length; index++) {
            if (ModuleSources[index].Contains(point)) {
                return RemapModule(point, ModuleSources[index], ModuleTargets[index]);
            }
        }
        return point;
    }
    /// <summary>
    /// The transforms are applied in this order so that source.X lands on target.X: translate to
    /// the target origin, scale by target/source, then shift by minus the source origin. The clip
    /// is intersected, so it can only narrow an existing clip. The finally block restores
    /// drawingModule and the graphics state even if draw throws, so later modules start from the
    /// untransformed state.
    /// </summary>
    private void DrawInModule(Graphics g, int index, Action<Graphics> draw) {
        GraphicsState state = g.Save();
        int oldModule = drawingModule;
        RectangleF source = ModuleSources[index], target = ModuleTargets[index];
        try {
            drawingModule = index;
            g.SetClip(target, CombineMode.Intersect);
            g.TranslateTransform(target.X, target.Y);
            g.ScaleTransform(target.Width / source.Width, target.Height / source.Height);
            g.TranslateTransform(-source.X, -source.Y);
            draw(g);
        } finally {
            drawingModule = oldModule;
            g.Restore(state);
        }
    }
    private void DrawMappedModule(Graphics g, int index, Action<Graphics> draw) {
        // Paints the row panel across the module's full source width before the module's own
        // drawing, so every module sits on the same background.
        DrawInModule(g, index, delegate(Graphics moduleGraphics) {
            RectangleF source = ModuleSources[index];
            RowPanel(moduleGraphics, source.X, source.Y, source.Width);
            draw(moduleGraphics);
        });
    }
    /// <summary>
    /// Draws a panel at the fixed rack height (y 612, 233 high). When a skin bitmap is loaded, an
    /// 8-pixel-wide strip of it is stretched across the 4-pixel-inset interior. Four screws are
    /// placed 18 px in from each side, at y 632 and 826.
    /// </summary>
    private void RackPanel(Graphics g, float x, float w) {
        Panel(g, x, 612, w, 233, true);
        if (skin != null) g.DrawImage(skin, new RectangleF(x + 4, 616, w - 8, 225), new RectangleF(385, 616, 8, 225), GraphicsUnit.Pixel);
        foreach (float sx in new[] {x + 18, x + w - 18})
            foreach (float sy in new[] {632f, 826f}) Screw(g, sx, sy);
    }
    /// <summary>
    /// Centres the label at y 651 and a value display of the given width and height beneath it at y
    /// 676, both on center.
    /// </summary>
    private void RackReadout(Graphics g, string value, string label, float center, float width = 120, float height = 38) {
        Center(g, label, center, 651, 15, White); Display(g, value, center - width / 2, 676, width, height);
    }
    /// <summary>
    /// Only the first and last entries of labels reach the knob as its range. For {10, 100, 1000,
    /// 20000} the knob gets 10 to 20000, and the middle values are ignored.
    /// </summary>
    private void RackKnob(Graphics g, int knob, float center, double[] labels, string unit) {
        DrawCalibratedKnob(g, knob, center, 777, 36, new RectangleF(center - 60, 717, 120, 126), new double[] { labels[0], labels[labels.Length - 1] }, unit);
    }
    /// <summary>
    /// The dark shell fill goes first so that gaps between modules show it. Each index passed to
    /// DrawMappedModule selects that module's source/target pair, so the order 0–3 must match those
    /// arrays.
    /// </summary>
    private void DrawBottomRack(Graphics g) {
        using (SolidBrush shell = new SolidBrush(Color.FromArgb(10, 13, 14))) g.FillRectangle(shell, 63, 611, 1548, 478);
        DrawMappedModule(g, 0, DrawPreampModule);
        DrawMappedModule(g, 1, DrawHighPassModule);
        DrawMappedModule(g, 2, DrawSelectedModule);
        DrawMappedModule(g, 3, DrawLowPassModule);
    }
    /// <summary>
    /// The preamp knob (index 5) is drawn directly with a fixed −24 to +12 dB range rather than
    /// through RackKnob. The format shows an explicit sign, and zero as 0.0.
    /// </summary>
    private void DrawPreampModule(Graphics g) {
        TextAt(g, "PREAMP", 100, 625, 16, White);
        TextAt(g, "STEREO LINK", 80, 654, 12, White); Switch(g, 154, 646, model.StereoLink);
        Display(g, model.Preamp.ToString("+0.0;-0.0;0.0") + " dB", 88, 682, 112, 32);
        DrawCalibratedKnob(g, 5, 144, 777, 36, new RectangleF(84, 717, 120, 126), new double[] { -24, 12 }, "dB");
    }
    /// <summary>
    /// Knob indices 0 (frequency) and 6 (slope) are also what Knob returns at these positions in
    /// TestWarmthControls.
    /// </summary>
    private void DrawHighPassModule(Graphics g) {
        TextAt(g, "HIGH PASS", 280, 623, 18, White); StageSwitch(g, 415, 619, model.HPEnabled);
        RackReadout(g, Hz(model.HPFrequency), "FREQUENCY", 310, 104);
        RackReadout(g, model.HPSlope.ToString("0.#", CultureInfo.InvariantCulture), "SLOPE", 422, 104);
        RackKnob(g, 0, 310, new double[] { 10, 100, 1000, 20000 }, "Hz");
        RackKnob(g, 6, 422, new double[] { 6, 12, 24, 48 }, "dB/oct");
    }
    /// <summary>
    /// selected is zero-based but shown one-based with two digits, so selected 6 reads "07". Knobs
    /// 1, 2 and 3 are the band's frequency, gain (±BandGainRange) and Q.
    /// </summary>
    private void DrawSelectedModule(Graphics g) {
        TextAt(g, "SELECTED / " + (selected + 1).ToString("00"), 558, 623, 18, White);
        DrawChannelControls(g);
        RackReadout(g, Hz(Frequencies[selected]), "FREQUENCY", 608, 160);
        RackReadout(g, Gains[selected].ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " dB", "GAIN", 798, 160);
        RackReadout(g, Qs[selected].ToString("0.0#", CultureInfo.InvariantCulture), "Q", 988, 160);
        RackKnob(g, 1, 608, new double[] { 20, 200, 2000, 20000 }, "Hz");
        RackKnob(g, 2, 798, new double[] { -BandGainRange, BandGainRange }, "dB");
        RackKnob(g, 3, 988, new double[] { .1, 10 }, "Q");
        DrawSelectedBandMeter(g);
    }
    private void DrawLowPassModule(Graphics g) {
        TextAt(g, "LOW PASS", 1222, 623, 18, White); StageSwitch(g, 1357, 619, model.LPEnabled);
        RackReadout(g, Hz(model.LPFrequency), "FREQUENCY", 1252, 104);
        RackReadout(g, model.LPSlope.ToString("0.#", CultureInfo.InvariantCulture), "SLOPE", 1364, 104);
        RackKnob(g, 4, 1252, new double[] { 20, 200, 2000, 24000 }, "Hz");
        RackKnob(g, 7, 1364, new double[] { 6, 12, 24, 48 }, "dB/oct");
    }
    /// <summary>
    /// The error text is built before parsing, so every rejected path returns it. Invariant culture
    /// makes "110.5" parse the same in every locale. NaN and infinities, which can parse as text,
    /// are rejected explicitly. The limits are inclusive, and only an accepted value reaches
    /// SetKnob(1, …), after which error is cleared to null.
    /// </summary>
    private bool TrySetBandFrequencyText(string text, out string error) {
        double min, max; FrequencyLimits(out min, out max);
        error = "Enter a frequency between " + min.ToString("0.######", CultureInfo.InvariantCulture) + " and " + max.ToString("0.######", CultureInfo.InvariantCulture) + " Hz.";
        double value;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max) return false;
        SetKnob(1, value, true);
        error = null;
        return true;
    }
    /// <summary>
    /// The self-test finds these controls by Name, so renaming any of them breaks it. The text
    /// starts in "R" round-trip format, so pressing Apply without editing reapplies exactly the
    /// current value.
    /// </summary>
    private void EditBandFrequency() {
        double min, max; FrequencyLimits(out min, out max);
        using (Form dialog = new Form { Name="BandFrequencyEntry", Text="Band " + (selected + 1) + " frequency / Hz",
          FormBorderStyle=FormBorderStyle.FixedDialog, StartPosition=FormStartPosition.CenterParent,
          ClientSize=new Size(390,166), MinimizeBox=false, MaximizeBox=false,
          BackColor=Ink, ForeColor=White, Font=this.Font }) {
            Label range=new Label { Name="BandFrequencyRange",
              Text="Allowed: " + min.ToString("0.######", CultureInfo.InvariantCulture) + " – " + max.ToString("0.######", CultureInfo.InvariantCulture) + " Hz",
              Bounds=new Rectangle(15,12,360,24) };
            TextBox input=new TextBox { Name="BandFrequencyHz", Text=Frequencies[selected].ToString("R", CultureInfo.InvariantCulture),
              Bounds=new Rectangle(15,41,360,26), BackColor=Ink, ForeColor=Cyan };
            Label error=new Label { Name="BandFrequencyError", Bounds=new Rectangle(15,75,360,40), ForeColor=Color.FromArgb(255,171,117) };
            SettingsButton apply=new SettingsButton { Name="ApplyBandFrequency", Text="Apply", Bounds=new Rectangle(185,125,90,28) };
            SettingsButton cancel=new SettingsButton { Name="CancelBandFrequency", Text="Cancel", DialogResult=DialogResult.Cancel, Bounds=new Rectangle(285,125,90,28) };
            // Setting DialogResult closes the modal dialog. Apply has no DialogResult of its own,
            // so a rejected value keeps the dialog open, shows the message and reselects the text
            // for retyping. Because Apply is the AcceptButton, Enter runs this same handler.
            apply.Click += delegate { string message; if (TrySetBandFrequencyText(input.Text, out message)) dialog.DialogResult=DialogResult.OK; else { error.Text=message; input.Focus(); input.SelectAll(); } };
            dialog.Controls.AddRange(new Control[] { range, input, error, apply, cancel });
            dialog.AcceptButton=apply; dialog.CancelButton=cancel;
            // Focus is set on Shown because the text box cannot take focus before the dialog is
            // visible.
            dialog.Shown += delegate { input.Focus(); input.SelectAll(); };
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// The band frequency is typed into its own dialog, which shows the neighbour limits; every
    /// other knob is typed into its readout.
    /// </summary>
    private void EditNumber(int knob) {
        if (knob==1) EditBandFrequency(); else BeginRackValueEdit(knob);
    }
    /// <summary>
    /// Returns false when p is on no frequency label, so the caller can try other handling.
    /// Otherwise it ends any audition, drag or capture and narrows the selection to this single
    /// band (31 entries cleared), so the edit affects only that band.
    /// </summary>
    private bool EditFrequencyLabel(PointF p) {
        int band=FrequencyLabelAt(p);
        if (band<0) return false;
        StopAudition(); dragging=false; Capture=false; drag=-1; pendingSingleBand=-1;
        Array.Clear(bandSelection,0,31); bandSelection[band]=true; SelectBand(band,false);
        // The self-test expects this call to open the BandFrequencyEntry dialog for the band just
        // selected.
        EditNumber(1);
        return true;
    }
    /// <summary>
    /// Sets up channel 1 with stereo link off and bands 7 and 8 selected. The double-click must
    /// narrow the selection to band 7, reject bad input, accept 110 Hz and leave gain, Q, band 8
    /// and model.Frequency untouched.
    /// </summary>
    private void TestBandFrequencyEntry() {
        model = new EqSettings { StereoLink=false };
        channel=1; selected=7; model.RightGain[7]=4; model.RightQ[7]=0.7;
        Array.Clear(bandSelection,0,31); bandSelection[7]=bandSelection[8]=true;
        EqSettings modelBefore=model.Clone();
        Exception failure=null; bool opened=false;
        // A Windows Forms timer ticks on the UI thread, and ShowDialog's message loop dispatches
        // it. The handler can therefore drive the dialog while OnMouseDoubleClick is blocked
        // inside ShowDialog.
        using (Timer timer=new Timer { Interval=80 }) {
            timer.Tick += delegate {
                timer.Stop(); Form dialog=null;
                foreach (Form form in Application.OpenForms) if (form.Name=="BandFrequencyEntry") dialog=form;
                try {
                    if (dialog==null) throw new Exception("Frequency-label dialog did not open.");
                    opened=true;
                    TextBox input=(TextBox)dialog.Controls["BandFrequencyHz"];
                    Button apply=(Button)dialog.Controls["ApplyBandFrequency"];
                    if (dialog.Controls["BandFrequencyRange"].Text.Length==0) throw new Exception("Frequency limits missing.");
                    string[] rejected={"300","NaN","-5","abc"};
                    foreach (string value in rejected) {
                        input.Text=value; apply.PerformClick();
                        // After each rejected entry the dialog must still be open, with a
                        // non-empty error and band 7 still at its starting 100 Hz.
                        if (dialog.DialogResult!=DialogResult.None || Frequencies[7]!=100
                            || dialog.Controls["BandFrequencyError"].Text.Length==0) throw new Exception("Invalid frequency accepted or dialog dismissed.");
                    }
                    // A valid entry closes the dialog with OK, which returns control to the
                    // double-click call below.
                    input.Text="110"; apply.PerformClick();
                } catch (Exception ex) { failure=ex; if (dialog!=null) dialog.DialogResult=DialogResult.Cancel; }
            };
            timer.Start();
            // Double-clicks at layout point (415.5,585), which this test expects to land on band
            // 7's frequency label.
            Point p=TestPoint(415.5f,585); OnMouseDoubleClick(new MouseEventArgs(MouseButtons.Left,2,p.X,p.Y,0));
            timer.Stop();
        }
        if (failure!=null) throw failure;
        // Frequencies[7] becoming 110 while model.Frequency[7] stays 100 shows the edit went only
        // to channel 1's data. bandSelection[8] being cleared shows the selection was narrowed.
        if (!opened || selected!=7 || Math.Abs(Frequencies[7]-110)>1e-8 || model.Frequency[7]!=100
            || model.RightGain[7]!=4 || model.RightQ[7]!=.7 || Frequencies[8]!=modelBefore.RightFrequency[8] || bandSelection[8])
            throw new Exception("Frequency-label edit changed the wrong band, channel, gain or Q.");
        // The second pass types 112 and then cancels; the frequency must remain 110.
        using (Timer timer=new Timer { Interval=80 }) {
            timer.Tick += delegate {
                timer.Stop();
                foreach (Form dialog in Application.OpenForms) if (dialog.Name=="BandFrequencyEntry") {
                    ((TextBox)dialog.Controls["BandFrequencyHz"]).Text="112";
                    ((Button)dialog.Controls["CancelBandFrequency"]).PerformClick();
                    break;
                }
            };
            timer.Start(); EditNumber(1); timer.Stop();
        }
        if (Math.Abs(Frequencies[7]-110)>1e-8)
            throw new Exception("Cancelling frequency entry changed EQ.");
        // Resets the model, channel and selection to band 17, so later tests start from defaults.
        model=new EqSettings(); channel=0; selected=17;
        Array.Clear(bandSelection,0,31); bandSelection[17]=true; UpdateResponse();
        Console.WriteLine("PASS: actual frequency-label double-click dialog, visible limits, invalid/out-of-range rejection, valid entry, cancel, single-band gain/Q and stereo isolation.");
    }
    /// <summary>
    /// A click on the enable switch (490,862, 53×31) normally toggles warmth. Turning warmth on is
    /// refused with a notice when a live engine lacks warmth support, while turning it off is
    /// always allowed. Both outcomes return true, so the click is treated as consumed.
    /// </summary>
    private bool WarmthClick(PointF p) {
        if (Hit(p, 490, 862, 53, 31)) {
            if (!model.WarmthEnabled && !preview && audio!=null && !audio.SupportsWarmth) {
                Notice("Warmth needs the updated engine processing this device.");
                return true;
            }
            model.WarmthEnabled = !model.WarmthEnabled; Changed(); return true;
        }
        if (Hit(p, 244, 863, 94, 29)) { model.WarmthCompensate = !model.WarmthCompensate; Changed(); return true; }
        return false;
    }
    /// <summary>
    /// Checks that module mapping round-trips at each source centre, that the panel gap is
    /// neutralised, and that dynamic fields stay in the top row. It then exercises the warmth knobs
    /// 8, 9 and 12, the two warmth switches, both cut switches, every relocated knob hit region and
    /// the stereo link switch.
    /// </summary>
    private void TestWarmthControls() {
        for (int module=0; module<ModuleSources.Length; module++) {
            RectangleF sourceArea=ModuleSources[module];
            PointF centre=new PointF(sourceArea.X+sourceArea.Width/2, sourceArea.Y+sourceArea.Height/2),
                mapped=ModulePointer(ModuleDisplay(centre));
            if (Math.Abs(mapped.X-centre.X)>.01 || Math.Abs(mapped.Y-centre.Y)>.01)
                throw new Exception("Module drawing/pointer coordinates disagree.");
        }
        if (ModulePointer(new PointF(569, 720)).X!=-1000)
            throw new Exception("Panel gap activates a legacy control.");
        LayoutControlDeck();
        foreach (RackValue value in inlineDynamic) {
            // Undoes the layout transform by subtracting the client offset and dividing by scale,
            // giving layout coordinates comparable to the 612–845 panel band.
            float y=(value.Top-oy)/scale, x=(value.Right-ox)/scale;
            if (y<612 || y>=845 || x>1453) throw new Exception("Dynamic field escaped its top-row panel.");
        }
        model=new EqSettings(); channel=0;
        SetKnob(8,12,true); SetKnob(9,-30,true); SetKnob(12,65,true);
        TestClick(515,875); TestClick(291,875);
        if (!model.WarmthEnabled || model.WarmthCompensate || model.WarmthDrive!=12
            || model.WarmthTone!=-30 || model.WarmthMix!=65) throw new Exception("Warmth controls failed.");
        TestClick(440,633); TestClick(1383,633);
        if (!model.HPEnabled || !model.LPEnabled) throw new Exception("Relocated cut switches failed.");
        if (Knob(new PointF(310,769))!=0 || Knob(new PointF(422,769))!=6
            || Knob(new PointF(144,777))!=5 || Knob(new PointF(1252,769))!=4
            || Knob(new PointF(1364,769))!=7 || Knob(new PointF(158,1020))!=8
            || Knob(new PointF(314,1020))!=9 || Knob(new PointF(470,1020))!=12)
            throw new Exception("New rack knob hit regions failed.");
        bool linkBefore=model.StereoLink; double preampBefore=model.Preamp;
        // A click near the STEREO LINK switch must toggle the link without touching the preamp.
        // The second click below restores the link before the model is reset.
        TestClick(180,660);
        if (model.StereoLink==linkBefore || model.Preamp!=preampBefore)
            throw new Exception("Top-of-preamp stereo link hit target failed.");
        TestClick(180,660); model=new EqSettings(); channel=0; UpdateResponse();
        Console.WriteLine("PASS: compact cut controls, right-side switches, Warmth enable/drive/tone/mix/compensation and all relocated hit regions.");
    }
    /// <summary>
    /// Leaves warmth enabled with drive 9, tone −20 and mix 55 in the model. Show and DoEvents let
    /// the window lay out and paint before DrawToBitmap captures the whole window as a PNG, and the
    /// form is closed afterwards.
    /// </summary>
    internal void RenderWarmthPreview(string path) {
        model.WarmthEnabled=true;
        model.WarmthDrive=9; model.WarmthTone=-20; model.WarmthMix=55; UpdateResponse();
        Show(); Application.DoEvents();
        using (Bitmap bitmap=new Bitmap(Width,Height))
        { DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(path,ImageFormat.Png); }
        Close();
    }
    /// <summary>
    /// The old registration is removed first, so a changed chord replaces the previous shortcut.
    /// The flag records whether registration succeeded, so unregistering happens only for a
    /// shortcut that was actually registered. Preview never registers one.
    /// </summary>
    private void RefreshControllerShortcut() {
        if (preview) return;
        if (controllerShortcutRegistered) { DesktopIntegration.UnregisterControllerShortcut(Handle); controllerShortcutRegistered=false; }
        if (DesktopIntegration.LaunchShortcutEnabled) controllerShortcutRegistered=DesktopIntegration.RegisterControllerShortcut(Handle, DesktopIntegration.LaunchChord);
    }
    /// <summary>
    /// Defaults are ensured first; if the key is still missing, the fields keep their current
    /// values. Values are clamped, so a stored AverageMs of 50 loads as 100 and AnalyserMode 7
    /// loads as 3. Output is true only for a nonzero integer value. A non-numeric string makes
    /// Convert throw, which leaves the remaining fields unread and shows a notice.
    /// </summary>
    private void LoadDesktopPreferences() {
        try
        {
            DesktopIntegration.EnsureDefaultPreferences();
            using (RegistryKey key=Registry.CurrentUser.OpenSubKey(DesktopIntegration.PreferencesKey))
            if (key!=null)
            {
                analyserMode=Math.Max(0,Math.Min(3,Convert.ToInt32(key.GetValue("AnalyserMode",2)))); averageMs=Math.Max(100,Math.Min(1500,Convert.ToInt32(key.GetValue("AverageMs",400)))); analyserHold=Convert.ToInt32(key.GetValue("PeakHold",0))!=0;
                parametricMode=Convert.ToInt32(key.GetValue("ParametricMode",1))!=0; slopeSnap=Convert.ToInt32(key.GetValue("SlopeSnap",0))!=0; snapPeaks=Convert.ToInt32(key.GetValue("SnapPeaks",1))!=0; preferredDevice=key.GetValue("Device") as string;
                output=key.GetValue("Output",1) is int && (int)key.GetValue("Output",1)!=0;
            }
        }
        catch (Exception ex) { Notice("Could not read desktop preferences: " + ex.Message); }
    }
    /// <summary>
    /// Nothing is written in preview or when no device is selected. Integer values are stored as
    /// DWORDs, which is the form LoadDesktopPreferences' integer test on Output recognises.
    /// </summary>
    private void SaveDesktopPreferences() {
        if (preview) return;
        CoreAudio.Device selectedDevice = device.SelectedItem as CoreAudio.Device;
        if (selectedDevice == null) return;
        try
        {
            using (RegistryKey key=Registry.CurrentUser.CreateSubKey(DesktopIntegration.PreferencesKey))
            {
                key.SetValue("AnalyserMode",analyserMode); key.SetValue("AverageMs",averageMs); key.SetValue("PeakHold",analyserHold?1:0);
                key.SetValue("ParametricMode",parametricMode?1:0); key.SetValue("SlopeSnap",slopeSnap?1:0); key.SetValue("SnapPeaks",snapPeaks?1:0);
                key.SetValue("Device",selectedDevice.Id); key.SetValue("Output",output?1:0);
            }
        }
        catch (Exception ex) { Notice("Could not save desktop preferences: " + ex.Message); }
    }
    /// <summary>
    /// The order of checks decides the message. Licence problems come first, then recent activity
    /// (under 800 ms) on an engine without licensing support, then missing audio, initialization
    /// error, disabled EQ, stale activity and finally bypass. For example, audio present, InitError
    /// 0, enabled and last activity 1 s ago gives "Waiting".
    /// </summary>
    private string DeviceState() {
        if (!LicenceAllowsProcessing)
            return licencePublishError == null
                ? "Licence required — " + ((audio != null && !audio.SupportsLicensing) ? "reload the audio engine" : "EQ bypassed")
                : "Licence error — check Settings";
        if (audio != null && DateTime.UtcNow - lastActivity < TimeSpan.FromMilliseconds(800)
            && !audio.SupportsLicensing)
            return "Restart Windows to load the licensing engine";
        if (audio == null) return "Not installed / unavailable";
        if (audio.InitError != 0) return "Error — effect initialization failed";
        if (!enabled) return "Installed — EQ disabled";
        if (DateTime.UtcNow - lastActivity >= TimeSpan.FromMilliseconds(800)) return "Waiting — processing not verified";
        return bypassed ? "Processing — bypassed" : "Processing — EQ active";
    }
    private string HookLabel() {
        if (preview) return "IMAGE PREVIEW";
        if (audio == null) return "HOOK DEVICE";
        return CurrentPathLabel();
    }
    /// <summary>
    /// Each channel has 31 two-dB segments from −60 to 0 dBFS, stacked 3.8 px apart upwards from y
    /// 794. A segment is lit when db ≥ its level; 0 is clip colour, −6 to −2 amber, lower green. At
    /// −5 dB the −6 segment is lit and the −4 segment is not. Scale labels at 678 − level·1.9 sit
    /// beside matching segments: 0 at 678, −24 at about 724, −48 at about 769. Preview shows fixed
    /// levels instead of measurements.
    /// </summary>
    private void DrawSelectedBandMeter(Graphics g) {
        Panel(g,1098,650,62,163,true);
        Center(g,"L",1112,654,12,White); Center(g,"R",1145,654,12,White);
        using (SolidBrush low=new SolidBrush(Color.FromArgb(65,220,95)), high=new SolidBrush(Color.FromArgb(255,190,40)), clip=new SolidBrush(Color.FromArgb(245,55,45)), empty=new SolidBrush(Color.FromArgb(17,36,37)))
        for (int ch=0; ch<2; ch++) {
            double db=MeterDb(preview ? (ch==0 ? .18f : .12f) : selectedBandRms[ch]);
            for (int i=0;i<=30;i++) { int level=-60+i*2;
                g.FillRectangle(db<level ? empty : level>=0 ? clip : level>=-6 ? high : low,1108+ch*33,794-i*3.8f,8,3);
            }
        }
        foreach (int level in new[]{0,-24,-48}) Center(g,level.ToString(CultureInfo.InvariantCulture),1128,678-level*1.9f,9,Muted);
        Center(g,"dBFS",1128,800,10,Muted);
        if (!preview && !selectedBandMeterReady) Center(g,"WAIT",1128,735,10,Gold);
    }
    private void UpdateSelectedBandMeter(bool active) {
        // The meter counts as ready only when active and the engine returned levels. Otherwise
        // both channels are zeroed, so stale levels are not shown.
        float left=0, right=0; bool ready=audio!=null && audio.BandLevels(selected,out left,out right);
        selectedBandMeterReady=active && ready; selectedBandRms[0]=selectedBandMeterReady ? left : 0;
        selectedBandRms[1]=selectedBandMeterReady ? right : 0;
    }
}
