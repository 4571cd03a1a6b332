/*
 * Runs the rack window's desktop side: a notification-area icon and menu, a shortcut that restores
 * the window, sign-in launch, microphone metering, the band gain range and the licence status
 * passed to the audio engine. InitializeDesktop wires tray, context menu, timer and close handlers
 * once and sets desktopReady last, so minimise-to-tray only hides the window after everything
 * exists. The shared timer drives tray refresh, device-preference saving and licence checks.
 * InitialiseLicensing and PublishLicence keep licensing, licencePublishError and the check times
 * in step, and LicenceAllowsProcessing and DisplayLicence read them. SyncInputMonitor opens,
 * replaces or retires the microphone monitor on each meter tick.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal partial class RackWindow : Form
{
    /// <summary>
    /// The form owns its font: base.Dispose runs first and the font is disposed after it, and only
    /// on the disposing path.
    /// </summary>
    private sealed class ProForm : Form { readonly Font ownedFont = new Font("Segoe UI",10f); internal ProForm() { Font=ownedFont; } protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) ownedFont.Dispose(); } }

    private sealed partial class EditSnapshot
    {
        /// <summary>
        /// Settings, A and B are taken through Clone() of the model and both banks, so a snapshot
        /// does not share those objects with the rack.
        /// </summary>
        internal EqSettings Settings,A,B;
        internal bool Bypass, BankB;
        internal EditSnapshot(RackWindow rack)
        { Settings=rack.model.Clone(); A=rack.bankA.Clone(); B=rack.bankB.Clone(); Bypass=rack.bypassed; BankB=rack.bankIsB; }
        /// <summary>
        /// Serialises all five fields in a fixed order and Base64-encodes the bytes, so two
        /// snapshots compare equal by Key only when every field wrote the same bytes.
        /// </summary>
        internal string Key() { using (MemoryStream ms=new MemoryStream()) using (BinaryWriter w=new BinaryWriter(ms)) { Write(w,Settings); Write(w,A); Write(w,B); w.Write(Bypass); w.Write(BankB); return Convert.ToBase64String(ms.ToArray()); } }
        internal string SettingsKey() { using (MemoryStream ms=new MemoryStream()) using (BinaryWriter w=new BinaryWriter(ms)) { Write(w,Settings); return Convert.ToBase64String(ms.ToArray()); } }
        /// <summary>
        /// Writes every field that undo restores, always in this order: switches, scalar values,
        /// masks and range, the six band arrays, then both dynamic sets band by band.
        /// </summary>
        static void Write(BinaryWriter w, EqSettings s)
        {
            foreach (bool flag in new[] { s.MidSide, s.StereoLink, s.HPEnabled, s.LPEnabled, s.LimiterEnabled, s.Limiter4x, s.WarmthEnabled, s.WarmthCompensate }) w.Write(flag);
            foreach (double value in new[] { s.Preamp, s.HPFrequency, s.LPFrequency, s.HPSlope, s.LPSlope, s.LimiterGain, s.LimiterCeiling, s.LimiterRelease, s.WarmthDrive, s.WarmthTone, s.WarmthMix }) w.Write(value);
            w.Write(s.BandBypass); w.Write(s.RightBandBypass); w.Write(s.GainRange);
            foreach (double[] array in new[] { s.Gain, s.Frequency, s.Q, s.RightGain, s.RightFrequency, s.RightQ }) foreach (double value in array) w.Write(value);
            foreach (DynamicBand[] set in new[] { s.Dynamic, s.RightDynamic })
                foreach (DynamicBand d in set) { w.Write(d.Mode); w.Write(d.Threshold); w.Write(d.Ratio); w.Write(d.Range); w.Write(d.Attack); w.Write(d.Release); }
        }
    }

    internal static readonly Color Cyan = Color.FromArgb(95,237,242);
    internal static readonly Color Ink = Color.FromArgb(10,15,17);
    internal static readonly Color Muted = Color.FromArgb(166,177,177);
    static readonly Color White = Color.FromArgb(232,232,218);
    static readonly Color Gold = Color.FromArgb(255,212,102);
    static readonly Color Silver = Color.FromArgb(198,204,202);
    /// <summary>
    /// Indexed by knob number together with KnobMaximum. KnobLow and KnobHigh ignore entry 2 and
    /// use the current band gain range in its place.
    /// </summary>
    static readonly double[] KnobMinimum = { 10,20,-12,.1,20,-24,6,6,0,-100,0,0,0 };
    static readonly double[] KnobMaximum = { 20000,20000,12,10,24000,12,48,48,18,100,1,1,100 };
    static readonly float[] MountingSlotY = { 39,577,1115 };
    static readonly RectangleF LeftChannelButton = new RectangleF(970,617,62,28);
    static readonly RectangleF RightChannelButton = new RectangleF(1040,617,62,28);
    /// <summary>
    /// ModuleSources and ModuleTargets are paired by index: six rectangles each, and entry i of one
    /// goes with entry i of the other.
    /// </summary>
    static readonly RectangleF[] ModuleSources = { new RectangleF(64,612,160,233), new RectangleF(234,612,264,233), new RectangleF(508,612,658,233), new RectangleF(1176,612,264,233), new RectangleF(64,855,500,233), new RectangleF(574,855,1038,233) };
    static readonly RectangleF[] ModuleTargets = { new RectangleF(64,855,180,233), new RectangleF(784,855,324,233), new RectangleF(64,612,500,233), new RectangleF(1118,855,324,233), new RectangleF(254,855,520,233), new RectangleF(574,612,868,233) };

    void InitializeDesktop()
    {
        // A design preview never registers the launch shortcut. A failure is reported through
        // Notice rather than stopping start-up.
        if (!preview)
        {
            try { DesktopIntegration.SetLaunchShortcut(DesktopIntegration.LaunchShortcutEnabled, DesktopIntegration.LaunchChord); }
            catch (Exception ex) { Notice("Launch shortcut: " + ex.Message); }
        }
        // Reselects the remembered device by matching its endpoint Id against the combo's items.
        // If nothing matches, the current selection stays.
        if (preferredDevice != null)
            for (int i = 0; i < device.Items.Count; i++)
            {
                CoreAudio.Device candidate = device.Items[i] as CoreAudio.Device;
                if (candidate != null && candidate.Id == preferredDevice) { device.SelectedIndex = i; break; }
            }
        trayMenu = new ContextMenuStrip();
        trayDevice = new ToolStripMenuItem { Enabled = false };
        trayState = new ToolStripMenuItem { Enabled = false };
        // Bypass only toggles when an audio connection exists. UpdateTray also disables the item
        // without one.
        trayBypass = new ToolStripMenuItem("Bypass EQ", null, delegate { if (audio != null) { bypassed = !bypassed; Changed(); UpdateTray(); } });
        trayMenu.Items.Add("Open rack", null, delegate { RestoreRack(); });
        trayMenu.Items.Add(trayDevice);
        trayMenu.Items.Add(trayState);
        trayMenu.Items.Add(trayBypass);
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("Open Windows Sound settings", null, delegate { OpenSoundSettings(); });
        trayMenu.Items.Add("Sound Control Panel", null, delegate { OpenSoundControlPanel(); });
        // The tray item is the single place that flips sign-in launch. The context-menu copy below
        // calls PerformClick on it, so both menus share this handler and its error box.
        startAtSignIn = new ToolStripMenuItem("Launch at sign-in (minimised)", null, delegate
        {
            try { DesktopIntegration.SetStartAtSignIn(!DesktopIntegration.StartsAtSignIn); UpdateTray(); }
            catch (Exception ex) { Notice(ex.Message); MessageBox.Show(this, ex.Message, "Sign-in launch", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        });
        trayMenu.Items.Add(startAtSignIn);
        trayMenu.Items.Add("About", null, delegate { RestoreRack(); ShowAbout(); });
        trayMenu.Items.Add("Exit controller (keep EQ running)", null, delegate { Close(); });
        trayIcon = DesktopIntegration.MakeIcon();
        Icon = (Icon)trayIcon.Clone();
        tray = new NotifyIcon { Icon = trayIcon, ContextMenuStrip = trayMenu, Visible = true, Text = "Qurvature" };
        tray.DoubleClick += delegate { RestoreRack(); };
        trayMenu.Opening += delegate { UpdateTray(); };
        // Inserted at positions 0 to 2 so these entries sit above the context menu's existing
        // items.
        context.Items.Insert(0, new ToolStripMenuItem("Open Windows Sound settings", null, delegate { OpenSoundSettings(); }));
        context.Items.Insert(1, new ToolStripMenuItem("Sound Control Panel", null, delegate { OpenSoundControlPanel(); }));
        ToolStripMenuItem startup = new ToolStripMenuItem("Launch at sign-in (minimised)", null, delegate { startAtSignIn.PerformClick(); });
        context.Items.Insert(2, startup);
        context.Opening += delegate { startup.Checked = DesktopIntegration.StartsAtSignIn; };
        // Gated on desktopReady so that minimising before the tray exists never hides the window
        // with no way back.
        Resize += delegate { if (desktopReady && WindowState == FormWindowState.Minimized) Hide(); };
        device.SelectedIndexChanged += delegate { if (!loading) SaveDesktopPreferences(); };
        timer.Tick += delegate
        {
            // Does its work on every 15th tick only. The selection string joins the output flag's
            // text with the device Id, so switching direction or device both trigger a save.
            if (++trayTicks % 15 != 0) return;
            UpdateTray();
            CoreAudio.Device current = device.SelectedItem as CoreAudio.Device;
            string selection = current == null ? null : output + current.Id;
            if (!loading && selection != null && selection != savedSelection) { SaveDesktopPreferences(); savedSelection = selection; }
        };
        FormClosed += delegate
        {
            // Visible is cleared before Dispose so the icon is removed from the notification area
            // at exit.
            tray.Visible = false; tray.Dispose(); trayMenu.Dispose(); trayIcon.Dispose();
            if (Icon != null) Icon.Dispose();
        };
        desktopReady = true;
        RefreshControllerShortcut();
        // Registered after RefreshControllerShortcut, and unregisters only when that call recorded
        // a registration.
        FormClosed += delegate { if (controllerShortcutRegistered) DesktopIntegration.UnregisterControllerShortcut(Handle); };
        UpdateTray();
    }
    void UpdateTray()
    {
        if (tray == null) return;
        CoreAudio.Device current = device.SelectedItem as CoreAudio.Device;
        string name = current == null ? "No device selected" : current.Name;
        trayDevice.Text = (output ? "Output: " : "Input: ") + name;
        trayState.Text = DeviceState();
        trayBypass.Enabled = audio != null && enabled;
        trayBypass.Checked = bypassed;
        startAtSignIn.Checked = DesktopIntegration.StartsAtSignIn;
        string text = "Qurvature — " + DeviceState() + " — " + name;
        // NotifyIcon in .NET Framework throws when Text is longer than 63 characters, so the
        // status line is cut to that length.
        tray.Text = text.Length > 63 ? text.Substring(0, 63) : text;
    }
    internal void MinimiseToTray()
    {
        WindowState = FormWindowState.Minimized;
        // Hides only when a tray icon exists. Otherwise the window stays minimised on the taskbar.
        if (tray != null) Hide();
    }
    internal void RestoreRack()
    {
        // Show comes before the state change so a window hidden by MinimiseToTray reappears, then
        // it is activated and raised.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }
    void OpenSoundSettings()
    {
        try { DesktopIntegration.OpenSound(); }
        catch (Exception ex) { Notice(ex.Message); }
    }
    void OpenSoundControlPanel()
    {
        try { DesktopIntegration.OpenControlPanel(); }
        catch (Exception ex) { Notice(ex.Message); }
    }
    /// <summary>
    /// Self-test of the tray lifecycle: initialise, minimise (which must hide but keep the icon),
    /// restore through a synthetic shortcut message, check the bypass guard and menu size, then
    /// close and require the icon gone.
    /// </summary>
    internal void TestDesktop()
    {
        InitializeDesktop();
        Show();
        Application.DoEvents();
        MinimiseToTray();
        Application.DoEvents();
        if (Visible || !tray.Visible) throw new Exception("Minimise did not retain the tray icon.");
        // Fed straight into WndProc. The checks after it require this message to restore the
        // window to Normal.
        Message hotkey = Message.Create(Handle, 0x0312, new IntPtr(0x5145), IntPtr.Zero);
        WndProc(ref hotkey);
        Application.DoEvents();
        if (!Visible || WindowState != FormWindowState.Normal) throw new Exception("Shortcut restore failed.");
        // The test runs without a device connection, so bypass must be disabled.
        if (trayBypass.Enabled) throw new Exception("Bypass offered without a device connection.");
        if (trayMenu.Items.Count < 8) throw new Exception("Tray menu incomplete.");
        Close();
        if (tray.Visible) throw new Exception("Tray icon survived controller exit.");
        Console.WriteLine("PASS: tray lifecycle, minimise/hide, restore, unavailable-device bypass guard and exit cleanup.");
    }
    void ShowTestSignals()
    {
        // Keeps one signal window: an existing live one is activated instead of opening a second.
        if (signalWindow != null && !signalWindow.IsDisposed) { signalWindow.Activate(); return; }
        signalWindow = new SignalWindow(this);
        signalWindow.Show(this);
    }
    int BandGainRange { get { return model.GainRange; } }
    /// <summary>
    /// Knob 2 follows the band gain range, so at range 18 it spans −18 to +18. Other knobs read
    /// their fixed limits by index.
    /// </summary>
    double KnobLow(int knob) { return knob == 2 ? -BandGainRange : KnobMinimum[knob]; }
    double KnobHigh(int knob) { return knob == 2 ? BandGainRange : KnobMaximum[knob]; }
    /// <summary>
    /// 0 at low and 1 at high on a log scale, so √(low·high) gives 0.5.
    /// </summary>
    static double LogPosition(double value, double low, double high) { return Math.Log(value / low) / Math.Log(high / low); }
    /// <summary>
    /// The frequency and Q knobs (0, 1, 3, 4) are logarithmic and the others linear, so knob 0
    /// puts 1410 Hz at about 0.651 and knob 2 puts 0 dB at 0.5.
    /// </summary>
    double KnobPosition(int knob, double value) { return knob == 0 || knob == 1 || knob == 3 || knob == 4 ? LogPosition(value, KnobLow(knob), KnobHigh(knob)) : (value - KnobLow(knob)) / (KnobHigh(knob) - KnobLow(knob)); }
    /// <summary>
    /// The inverse of KnobPosition: the value at position, held to 0..1, on the knob's scale.
    /// </summary>
    double KnobAt(int knob, double position) { position = Clamp(position, 0, 1); double low = KnobLow(knob), high = KnobHigh(knob); return knob == 0 || knob == 1 || knob == 3 || knob == 4 ? low * Math.Pow(high / low, position) : low + (high - low) * position; }
    /// <summary>
    /// Knobs 1 to 3 read the selected band on the edited channel; 10 and 11 hold nothing and read 0.
    /// </summary>
    double KnobValue(int knob)
    {
        switch (knob)
        {
            case 0: return model.HPFrequency; case 1: return Frequencies[selected]; case 2: return Gains[selected]; case 3: return Qs[selected];
            case 4: return model.LPFrequency; case 5: return model.Preamp; case 6: return model.HPSlope; case 7: return model.LPSlope;
            case 8: return model.WarmthDrive; case 9: return model.WarmthTone; case 12: return model.WarmthMix; default: return 0;
        }
    }
    /// <summary>
    /// Band frequency and gain go through SetBandFrequency and SetBandGain, which keep the selected
    /// group within its limits. Slopes go through AdjustSlope, where snap allows the detents. Q is
    /// kept to the two decimals its readout shows, and the other knobs are clamped to their range.
    /// Every change ends in Changed.
    /// </summary>
    void SetKnob(int knob, double value, bool snap)
    {
        if (knob == 1) SetBandFrequency(value);
        else if (knob == 2) SetBandGain(value);
        else if (knob == 6) model.HPSlope = AdjustSlope(value, snap);
        else if (knob == 7) model.LPSlope = AdjustSlope(value, snap);
        else
        {
            value = Clamp(value, KnobLow(knob), KnobHigh(knob));
            if (knob == 0) model.HPFrequency = value; else if (knob == 3) Qs[selected] = Math.Round(value, 2); else if (knob == 4) model.LPFrequency = value;
            else if (knob == 5) model.Preamp = value; else if (knob == 8) model.WarmthDrive = value; else if (knob == 9) model.WarmthTone = value; else if (knob == 12) model.WarmthMix = value;
        }
        Changed();
    }
    /// <summary>
    /// The knob under a point in source-layout coordinates, or -1. Each top-row knob answers on its
    /// readout and on a 104 × 105 dial face from y 717, as RowTwoWarmthKnob does for 8, 9 and 12.
    /// </summary>
    int Knob(PointF p)
    {
        for (int knob = 0; knob < 8; knob++)
        {
            RectangleF readout = ValueReadout(knob); float x = readout.X + readout.Width / 2;
            if (readout.Contains(p) || Hit(p, x - 52, 717, 104, 105)) return knob;
        }
        return RowTwoWarmthKnob(p);
    }
    void DrawFaderRangeLabels(Graphics g)
    {
        // Nothing is drawn at ±12. For 18 or 24 both label strips are repainted and +range, 0 and
        // −range are written at x 82 and 1420.
        if (BandGainRange == 12) return;
        GraphiteSurface(g, new RectangleF(65,385,36,182));
        GraphiteSurface(g, new RectangleF(1400,385,43,182));
        foreach (float x in new float[] { 82, 1420 })
        {
            Center(g, "+" + BandGainRange, x, 389, 16, White, false);
            Center(g, "0", x, 468, 16, White, false);
            Center(g, "−" + BandGainRange, x, 546, 16, White, false);
        }
    }
    bool SetGainRange(int range, Func<bool> confirm = null)
    {
        // Only 12, 18 and 24 are accepted. Setting the current range returns true at once without
        // touching the model.
        if (range != 12 && range != 18 && range != 24) throw new ArgumentOutOfRangeException("range");
        if (range == model.GainRange) return true;
        // Widening past 12 is refused while a connected engine reports no wide-gain support.
        // Preview and a missing engine skip this check.
        if (range > 12 && !preview && audio != null && !audio.SupportsWideGain)
            throw new InvalidOperationException("Restart Windows to load the updated ±24 dB audio engine.");
        bool exceeds = false;
        // Example: lowering to 12 with a left band at +15 dB sets exceeds. The caller's confirm,
        // or the OK/Cancel box, decides, and a refusal returns false with nothing changed.
        foreach (double[] bank in new[] { model.Gain, model.RightGain })
            foreach (double value in bank) if (Math.Abs(value) > range) exceeds = true;
        if (exceeds && !(confirm != null ? confirm() : MessageBox.Show(this,
            "Some bands exceed ±" + range + " dB. Continuing will clamp those gains on both channels. Undo can restore them.\n\nReduce the band gain range?",
            "Change band gain range", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)) return false;
        // The edit gesture is closed before the model changes, so the clamp counts as a separate
        // change.
        EndEditGesture();
        model.GainRange = range;
        foreach (double[] bank in new[] { model.Gain, model.RightGain })
            for (int i = 0; i < 31; i++) bank[i] = Clamp(bank[i], -range, range);
        Changed(); return true;
    }
    void StopInputMonitor()
    {
        if (inputMonitor != null) { inputMonitor.Dispose(); inputMonitor = null; }
        // Resetting inputRetry lets the next SyncInputMonitor open a monitor at once.
        inputRetry = DateTime.MinValue;
    }
    void SyncInputMonitor()
    {
        if (preview) return;
        CoreAudio.Device selectedDevice = device.SelectedItem as CoreAudio.Device;
        // Metering runs only for an input device with a live, enabled engine on a visible,
        // non-minimised window. Any other state closes the monitor.
        bool wanted = !renderingDisposed && !output && enabled && audio != null && selectedDevice != null && Visible && WindowState != FormWindowState.Minimized;
        if (!wanted) { StopInputMonitor(); return; }
        // A monitor opened for a different endpoint is closed, so the one opened below matches the
        // current selection.
        if (inputMonitor != null && inputMonitor.EndpointId != selectedDevice.Id) StopInputMonitor();
        if (inputMonitor != null && inputMonitor.Finished)
        {
            string error = inputMonitor.Error;
            inputMonitor.Dispose(); inputMonitor = null;
            // A finished monitor is dropped and reopening waits five seconds, whether it ended
            // with an error or not.
            inputRetry = DateTime.UtcNow.AddSeconds(5);
            if (error != null) Notice("MICROPHONE CAPTURE ERROR: " + error + ". Check Windows microphone access and other recording apps.");
        }
        if (inputMonitor == null && DateTime.UtcNow >= inputRetry)
        {
            inputMonitor = new InputMonitor(selectedDevice.Id);
            Notice("OPENING MICROPHONE · No recording or speaker playback. Speak to view the EQ meters.");
        }
    }
    void ShowLoudness()
    {
        if (!preview && audio == null) { Notice("Select an attached device before opening Loudness."); return; }
        try
        {
            // The session is built from the settings path for the connected endpoint's GUID.
            // Preview passes a null session. Any failure becomes a Notice.
            LoudnessSession session = preview ? null : new LoudnessSession(DeviceSetup.SettingsPath(DeviceSetup.EndpointGuid(audio.Device.Id)));
            using (LoudnessWindow win = new LoudnessWindow(this, session, preview)) win.ShowDialog(this);
        }
        catch (Exception ex) { Notice("Loudness: " + ex.Message); }
    }
    bool LicenceAllowsProcessing
    {
        // && binds tighter than ||: preview always allows, and otherwise it needs a loaded
        // service, an allowed status and no publish error.
        get { return preview || licensing != null && licensing.Status.Allowed && licencePublishError == null; }
    }
    LicenseStatus DisplayLicence
    {
        get
        {
            if (preview)
                return new LicenseStatus { Allowed = true, Heading = "FREE TRIAL", Detail = "Full Windows edition · 30-day free trial", DaysRemaining = 30, TrialEndUtc = DateTime.UtcNow.AddDays(30) };
            if (licensing != null) return licensing.Status;
            // Reached only outside preview when the service failed to open. Detail shows the
            // recorded error when there is one.
            return new LicenseStatus { Heading = "LICENCE NEEDS ATTENTION", Detail = licencePublishError ?? "The Installation ID could not be read." };
        }
    }
    void InitialiseLicensing()
    {
        if (preview) return;
        // If opening fails, licensing stays null and the timer handler below returns early on
        // every tick.
        try { licensing = LicensingService.Open(); PublishLicence(); }
        catch (Exception ex) { licencePublishError = ex.Message; }
        timer.Tick += delegate
        {
            if (licensing == null) return;
            // Refreshes at most every 30 seconds and republishes every five minutes. A change in
            // whether processing is allowed also republishes and updates the response, tray and
            // notice.
            if (DateTime.UtcNow - licenceChecked < TimeSpan.FromSeconds(30)) return;
            bool wasAllowed = LicenceAllowsProcessing;
            licensing.Refresh(false);
            licenceChecked = DateTime.UtcNow;
            if (DateTime.UtcNow - certificatePublished >= TimeSpan.FromMinutes(5) || wasAllowed != LicenceAllowsProcessing) PublishLicence();
            if (wasAllowed != LicenceAllowsProcessing)
            {
                UpdateResponse();
                UpdateTray();
                Notice(LicenceAllowsProcessing ? "Licence active." : "Trial expired or licence unavailable. EQ is bypassed. Open Settings > Licensing.");
            }
        };
    }
    void PublishLicence()
    {
        try
        {
            // Refresh and publish run while the store handle from Acquire is held, and it is
            // released even if either throws.
            using (WindowsLicenseStore.Acquire())
            {
                licensing.Refresh(false);
                AudioLicenseCertificate.Publish(licensing.AudioCertificate());
            }
            licencePublishError = null;
            certificatePublished = DateTime.UtcNow;
        }
        catch (Exception ex) { licencePublishError = "Could not publish the audio licence: " + ex.Message; }
        // Stamped on both paths, so a failed publish also waits 30 seconds before the next timer
        // check.
        licenceChecked = DateTime.UtcNow;
    }
    void ActivateLicence(string key)
    {
        if (preview) throw new InvalidOperationException("Activation is unavailable in a design preview.");
        if (licensing == null) throw new InvalidOperationException("This PC’s Installation ID is unavailable. Restart Qurvature and try again.");
        licensing.Activate(key);
        PublishLicence();
        // PublishLicence records errors instead of throwing, so a failed publish is rethrown here
        // for the caller.
        if (licencePublishError != null) throw new InvalidOperationException(licencePublishError);
        UpdateResponse();
        UpdateTray();
        Notice("Licence activated. The audio engine updates within one second.");
    }
    Action BuildLicensingSettings(Control page, Font font, Func<string,string,int,int,int,Action,SettingsButton> addButton, Func<string> error)
    {
        if (!preview && licensing != null) licensing.Refresh(false);
        Label heading = new Label { Name = "LicenceStatus", BackColor = Color.Transparent, ForeColor = Cyan, Bounds = new Rectangle(12,40,580,28), Font = font };
        page.Controls.Add(heading);
        Label details = new Label { Name = "LicenceDetails", BackColor = Color.Transparent, ForeColor = White, Bounds = new Rectangle(12,73,580,46) };
        page.Controls.Add(details);
        string installation = preview ? "QPC-12345678-90ABCDEF-12345678-90ABCDEF" : licensing == null ? "Unavailable" : licensing.InstallationId;
        page.Controls.Add(new Label { Text = "INSTALLATION ID · THIS PC", BackColor = Color.Transparent, ForeColor = Muted, Bounds = new Rectangle(12,123,575,22) });
        TextBox installationBox = new TextBox { Name = "InstallationId", AccessibleName = "Installation ID for this PC", Text = installation, ReadOnly = true, BackColor = Ink, ForeColor = Cyan, BorderStyle = BorderStyle.FixedSingle, Bounds = new Rectangle(12,150,433,32) };
        page.Controls.Add(installationBox);
        // Captured by both the copy handler and the returned refresher. Copying sets it three
        // seconds ahead so the button reads COPIED until then.
        DateTime copiedUntil = DateTime.MinValue;
        SettingsButton copy = addButton("CopyInstallationId", "COPY ID", 457, 147, 130, delegate
        {
            if (licensing == null && !preview) throw new InvalidOperationException("The Installation ID is unavailable.");
            Clipboard.SetText(installation);
            copiedUntil = DateTime.UtcNow.AddSeconds(3);
        });
        page.Controls.Add(new Label { Text = "LICENCE KEY · ISSUED FOR THIS INSTALLATION ID", BackColor = Color.Transparent, ForeColor = Muted, Bounds = new Rectangle(12,193,575,22) });
        TextBox keyEntry = new TextBox { Name = "LicenceKey", AccessibleName = "Licence key", BackColor = Ink, ForeColor = Cyan, BorderStyle = BorderStyle.FixedSingle, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.None, MaxLength = 16384, Bounds = new Rectangle(12,220,575,60) };
        page.Controls.Add(keyEntry);
        addButton("ActivateLicence", "ACTIVATE KEY", 12, 295, 280, delegate { ActivateLicence(keyEntry.Text); keyEntry.Clear(); });
        addButton("ImportLicence", "LOAD KEY FILE", 307, 295, 280, delegate
        {
            using (OpenFileDialog open = new OpenFileDialog { Title = "Open Qurvature licence key", Filter = "Qurvature licence (*.qlic;*.txt)|*.qlic;*.txt|All files (*.*)|*.*" })
            {
                if (open.ShowDialog(page.FindForm()) == DialogResult.OK)
                {
                    // Files over 16384 bytes are refused. That matches keyEntry's MaxLength, which
                    // does not limit text set from code.
                    if (new FileInfo(open.FileName).Length > 16384) throw new InvalidDataException("That file is too large to be a licence key.");
                    keyEntry.Text = File.ReadAllText(open.FileName);
                }
            }
        });
        page.Controls.Add(new Label { Text = "Windows only · offline activation · key locked to this PC.\r\nAfter 30 days EQ bypasses; your settings are kept.", BackColor = Color.Transparent, ForeColor = Muted, Bounds = new Rectangle(12,347,580,48) });
        // The returned refresher reapplies the status each time it is called. A non-empty error()
        // message overrides the heading and details, and otherwise a publish error or owner line
        // takes precedence over the plain detail.
        return delegate
        {
            copy.Text = DateTime.UtcNow < copiedUntil ? "COPIED" : "COPY ID";
            LicenseStatus status = DisplayLicence;
            string message = error();
            heading.ForeColor = message.Length > 0 || !status.Allowed ? Gold : Cyan;
            // Only a FREE TRIAL heading gets the remaining-days suffix, such as "FREE TRIAL · 30
            // DAYS LEFT" in preview.
            heading.Text = message.Length > 0 ? "ACTIVATION NOT COMPLETED" : status.Heading + (status.Heading == "FREE TRIAL" ? " · " + status.DaysRemaining + " DAYS LEFT" : "");
            details.Text = message.Length > 0 ? message : licencePublishError ?? (status.Owner == null ? status.Detail : "Licensed to " + status.Owner + "\r\n" + status.Detail);
        };
    }
    static void DrawDarkComboItem(object sender, DrawItemEventArgs e)
    {
        ComboBox box = (ComboBox)sender;
        // Owner-draw handler: selected rows use a teal fill, others Ink. Index −1 (no item) paints
        // the background with no text.
        using (SolidBrush fill = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(25,61,64) : Ink))
            e.Graphics.FillRectangle(fill, e.Bounds);
        if (e.Index >= 0)
            TextRenderer.DrawText(e.Graphics, box.Items[e.Index].ToString(), box.Font, e.Bounds, White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }
    void DeviceChanged(object sender, EventArgs e) { if (!loading) OpenSelected(); }
    void PresetChanged(object sender, EventArgs e)
    {
        if (loading) return;
        // Index 0 resets to fresh default settings and index 1 hands off to LoadPreset. Any other
        // entry is looked up by its text and cloned, so later edits do not alter the stored
        // preset.
        if (preset.SelectedIndex == 0) { model = new EqSettings(); Changed(); return; }
        if (preset.SelectedIndex == 1) { LoadPreset(); return; }
        if (preset.SelectedItem != null && presetStates.ContainsKey(preset.SelectedItem.ToString()))
        {
            model = presetStates[preset.SelectedItem.ToString()].Clone();
            Changed();
        }
    }
    void DevicesClick(object sender, EventArgs e) { Devices(); }
    void RemoveHookClick(object sender, EventArgs e) { RemoveHook(); }
    void AboutClick(object sender, EventArgs e) { ShowAbout(); }
    void ExitClick(object sender, EventArgs e) { Close(); }
    void LevelMatchClick(object sender, EventArgs e)
    {
        if (audio == null || !audio.SupportsLevelMatch) { Notice("Level matching needs the updated audio engine running on this device."); return; }
        // The menu check is read back from the engine after the toggle rather than assumed.
        audio.SetLevelMatch(!audio.LevelMatch);
        matchMenu.Checked = audio.LevelMatch;
        UpdateResponse();
    }
    void ContextMenuOpening(object sender, CancelEventArgs e) { matchMenu.Checked = audio != null && audio.LevelMatch; }
    void MinimiseClick(object sender, EventArgs e) { WindowState = FormWindowState.Minimized; }
    void CloseClick(object sender, EventArgs e) { Close(); }
    void TitleMinimiseClick(object sender, EventArgs e) { WindowState = FormWindowState.Minimized; }
    void MatchStatusTick(object sender, EventArgs e)
    {
        if (audio != null && audio.LevelMatch)
        {
            UpdateComparisonOffset();
            string tip = (audio.MatchReady ? "RMS matching active" : "RMS matching settling; allow several seconds of steady audio") + ". See Comparison settings for compensation. RMS is not perceptual loudness.";
            // The tooltip is replaced only when its text changes.
            if (tips.GetToolTip(device) != tip) tips.SetToolTip(device, tip);
        }
    }
    void RackResize(object sender, EventArgs e) { LayoutRack(); }
    void RackFormClosing(object sender, FormClosingEventArgs e) { SaveSession(); }
    /// <summary>
    /// Hiding, including minimise-to-tray, releases the microphone at once instead of waiting for
    /// the next meter tick.
    /// </summary>
    void RackVisibleChanged(object sender, EventArgs e) { if (!Visible) StopInputMonitor(); }
    void RackFormClosed(object sender, FormClosedEventArgs e) { StopInputMonitor(); }
    void StopInputMonitorForEvent(object sender, EventArgs e) { StopInputMonitor(); }
    void StopInputMonitorForChange(object sender, EventArgs e) { StopInputMonitor(); }
    void MeterTick(object sender, EventArgs e)
    {
        // Sync runs on every tick, so the monitor follows device, visibility and engine changes.
        // Meters are drawn only while the window is shown and not minimised.
        SyncInputMonitor();
        if (Visible && WindowState != FormWindowState.Minimized) TickMeters();
    }
}
