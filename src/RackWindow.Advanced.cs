/*
 * Runs the rack window's advanced controls: mid/side switching, the limiter page, detector listen,
 * graph zoom, undo/redo history, the preset library setup and the spectrum analyser. Mouse
 * handlers hit-test design-space rectangles that DrawAdvanced paints at the same coordinates, so
 * the two must change together. Edits flow into the shared model and are then reported through
 * Changed. RecordEdit turns each settled state into an undo step and schedules a session save one
 * second later, which the timer performs. InitializePro must run before history recording starts,
 * because RecordEdit does nothing until proReady is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Collections.Generic;
using System.Windows.Forms;
partial class RackWindow : Form {
  const float FooterPresetY = 1098f;
  const float FooterStatusY = 1098f;
  const float DW = 1672f, DH = 1154f;
  [DllImport("user32.dll")] static extern bool ReleaseCapture();
  [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd,int msg,IntPtr wParam,IntPtr lParam);
  /// <summary>
  /// GetAsyncKeyState reads a key's physical state whatever window has focus; GetGuiResources
  /// returns a process's GDI or USER object count, depending on flags.
  /// </summary>
  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
  [DllImport("user32.dll")] static extern int GetGuiResources(IntPtr process,int flags);
  readonly Bitmap skin;
  bool dragging, renderingDisposed, rackTakesKeyboard;
  bool auditioning, marquee, slopeSnap, zoomDragging, closingRackEditor, detectorListen, detectorLatched, detectorLatchMode;
  double snappedFrequency;
  PointF marqueeStart, marqueeEnd;
  int auditionKey;
  float zoomStart;
  int boundaryHit;
  PointF groupMouseDown;
  PointF dragStart; double dragValue, dragFrequency, graphDbOffset;
  ContextMenuStrip highSlopeMenu, lowSlopeMenu, flatScopeMenu;
  Bitmap rackEarMaterial;
  Size chassisRegionSize; float chassisRegionScale, chassisRegionX, chassisRegionY;
  /// <summary>
  /// ThreadStatic gives each thread its own cache, and the field starts null on every thread,
  /// including the first.
  /// </summary>
  [ThreadStatic] static Dictionary<int, Font> drawingFonts;
  /// <summary>
  /// Maps a frequency logarithmically onto the 1305-unit-wide graph starting at x=112; at full
  /// range, sqrt(20·30000)≈774.6 Hz gives 112+0.5·1305=764.5.
  /// </summary>
  float GraphX(double hz) { return 112f+(float)(Math.Log(hz/zoomLow)/Math.Log(zoomHigh/zoomLow))*1305f; }
  /// <summary>
  /// Exact inverse of GraphX, so GraphHz(GraphX(f)) returns f for the current zoom.
  /// </summary>
  double GraphHz(float x) { return zoomLow*Math.Pow(zoomHigh/zoomLow,(x-112f)/1305f); }
  bool Zoomed { get { return zoomLow!=20 || zoomHigh!=30000; } }
  void ResetZoom() { zoomLow=20; zoomHigh=30000; Invalidate(); }
  /// <summary>
  /// Clears M/S only when the channel count is known (positive) and not stereo, and returns true
  /// when it changed the state; zero or negative counts are treated as unknown and leave the flag
  /// alone.
  /// </summary>
  static bool NormalizeMidSide(EqSettings state,int channels) {
    if(!state.MidSide || channels<=0 || channels==2) return false;
    state.MidSide=false;
    return true;
  }
  /// <summary>
  /// Clamping keeps low within 20–25000 and high within 24–30000, then spans with a ratio below 1.2
  /// are ignored and the previous zoom stays; 1000–1100 Hz (ratio 1.1) is rejected, and so is low
  /// above high.
  /// </summary>
  void SetZoom(double low,double high) {
    low=Clamp(low,20,25000); high=Clamp(high,24,30000);
    if(high/low<1.2) return;
    zoomLow=low; zoomHigh=high; Invalidate();
  }
  void SetMidSide(bool value) {
    // Audition is stopped first so the engine is not left listening on a channel layout that is
    // about to change.
    StopAudition();
    // Only enabling is gated on an advanced two-channel engine; turning M/S off is always allowed,
    // and preview skips the check.
    if(value && !preview && (audio==null || !audio.SupportsAdvanced || audio.Channels!=2)) {
      Notice("M/S requires the updated engine processing a two-channel device."); return;
    }
    // Enabling M/S unlinks stereo, and channel resets to 0 in both directions so it never points
    // at a channel from the old layout.
    model.MidSide=value; if(value) model.StereoLink=false; channel=0; Changed();
  }
  void ToggleLimiter() {
    if(!preview && (audio==null || !audio.SupportsAdvanced)) {
      Notice("Limiter requires the updated engine processing this device."); return;
    }
    model.LimiterEnabled=!model.LimiterEnabled; Changed();
  }
  /// <summary>
  /// Acts as a toggle: a second call while listening stops it. A latched listen persists until
  /// stopped, while a momentary one captures the mouse so that releasing it can end the audition.
  /// </summary>
  void StartDetectorListen(bool latch) {
    if(detectorListen) { StopAudition(); return; }
    if(!preview && (audio==null || !audio.SupportsAdvanced || !enabled || bypassed)) {
      Notice("Detector Listen requires active EQ processing on the updated engine."); return;
    }
    // A latched start also switches the sticky latch mode on, so later LISTEN clicks latch without
    // Shift.
    detectorListen=true; detectorLatched=latch; if(latch) detectorLatchMode=true;
    auditioning=true; auditionKey=1; if(!latch) Capture=true;
    // The audition target is -1 when stereo is linked, otherwise channel+2.
    if(audio!=null) audio.Audition(selected,model.StereoLink?-1:channel+2);
    Invalidate();
  }
  /// <summary>
  /// Returns true when the click was consumed, so the caller should not process it further. Buttons
  /// are tested before the Alt-drag graph area.
  /// </summary>
  bool AdvancedMouseDown(MouseEventArgs e,PointF p) {
    if(e.Button!=MouseButtons.Left) return false;
    if(Hit(p,840,863,75,31)) { detectorLatchMode=!detectorLatchMode; StopAudition(); return true; }
    if(Hit(p,925,863,100,31)) { StartDetectorListen(detectorLatchMode||(ModifierKeys&Keys.Shift)!=0); return true; }
    if(Hit(p,730,617,135,28)) { SetMidSide(!model.MidSide); return true; }
    if(Hit(p,1185,1105,120,32)) { ToggleLimiter(); return true; }
    if(Zoomed && Hit(p,1270,353,160,29)) { ResetZoom(); return true; }
    // Alt plus a left drag inside the graph starts a zoom selection and captures the mouse, so the
    // release arrives even outside the window.
    if((ModifierKeys&Keys.Alt)!=0 && Hit(p,112,117,1305,205)) { zoomDragging=true; zoomStart=p.X; Capture=true; return true; }
    return false;
  }
  bool AdvancedMouseUp(PointF p) {
    // Mouse-up is consumed whenever a zoom drag was active, even if no zoom results.
    if(!zoomDragging) return false; zoomDragging=false;
    double low=GraphHz(Math.Min(zoomStart,p.X)), high=GraphHz(Math.Max(zoomStart,p.X)); Capture=false;
    // Drags of 12 units or less count as clicks and leave the zoom unchanged, though capture is
    // still released.
    if(Math.Abs(p.X-zoomStart)>12) SetZoom(low,high);
    return true;
  }
  /// <summary>
  /// Ctrl+wheel over the graph zooms around the frequency under the cursor. For Delta=120 the
  /// factor is 1/1.25=0.8; at 1000 Hz from full range, low becomes 1000·0.02^0.8≈43.7 Hz and high
  /// becomes 1000·30^0.8≈15200 Hz. A negative Delta widens the range, which SetZoom clamps.
  /// </summary>
  bool AdvancedWheel(MouseEventArgs e,PointF p) {
    if((ModifierKeys&Keys.Control)==0 || !Hit(p,112,117,1305,205)) return false;
    double cursorHz=GraphHz(p.X), factor=Math.Pow(1.25,-e.Delta/120.0);
    double low=cursorHz*Math.Pow(zoomLow/cursorHz,factor), high=cursorHz*Math.Pow(zoomHigh/cursorHz,factor);
    SetZoom(low,high);
    return true;
  }
  void DrawAdvanced(Graphics g) {
    // The rectangles here mirror the hit tests in AdvancedMouseDown; M/S and detector buttons are
    // drawn inside modules 2 and 5.
    DrawInModule(g,2,moduleGraphics=>ButtonFace(moduleGraphics,model.MidSide?"M/S":"L/R",730,617,135,28,model.MidSide));
    DrawInModule(g,5,moduleGraphics=>{ ButtonFace(moduleGraphics,"LATCH",840,863,75,31,detectorLatchMode); ButtonFace(moduleGraphics,detectorListen?"LISTEN ON":"LISTEN",925,863,100,31,detectorListen); });
    if(Zoomed) ButtonFace(g,"RESET ZOOM",1270,353,160,29,false);
    ButtonFace(g,model.LimiterEnabled?"LIMITER ON":"LIMITER OFF",1185,1105,120,32,model.LimiterEnabled);
    // Invariant culture keeps the ceiling readout using a dot decimal separator whatever the
    // user's locale.
    TextAt(g,"CEIL "+model.LimiterCeiling.ToString("0.0",CultureInfo.InvariantCulture)+" dB  ·  "+(model.Limiter4x?"4×":"1×"),1320,1114,14,White,false);
    if(detectorListen) {
      // Dark translucent banner across the top of the graph while listening, with the stop hint
      // matching the latched or momentary mode.
      using(SolidBrush b=new SolidBrush(Color.FromArgb(235,62,43,5))) g.FillRectangle(b,510,119,640,29);
      Center(g,"DETECTOR LISTEN ACTIVE · "+Hz(Frequencies[selected])+" · "+(detectorLatched?"click LISTEN / Esc to stop":"release mouse to stop"),830,124,14,Gold,true);
    }
  }
  /// <summary>
  /// Builds the limiter settings page. The controls write straight into model, and the returned
  /// delegate re-syncs enabled and active states and the status text from current state whenever
  /// the caller invokes it.
  /// </summary>
  Action BuildOutputSettings(Panel page,Font font) {
    SettingsButton enable=new SettingsButton{ Name="LimiterEnable",Text="LIMITER",Bounds=new Rectangle(12,47,180,40),Font=font };
    enable.Click += (_,__)=>ToggleLimiter(); page.Controls.Add(enable);
    SettingsButton normal=new SettingsButton{ Name="Limiter1x",Text="1×",Bounds=new Rectangle(208,47,180,40),Font=font };
    SettingsButton over=new SettingsButton{ Name="Limiter4x",Text="4× OVERSAMPLED",Bounds=new Rectangle(404,47,184,40),Font=font };
    normal.Click += (_,__)=>{ model.Limiter4x=false; Changed(); };
    over.Click += (_,__)=>{ model.Limiter4x=true; Changed(); };
    page.Controls.Add(normal); page.Controls.Add(over);
    RackValue drive=new RackValue{ Name="LimiterGain",Owner=this,Rotary=true,BackColor=Color.Transparent,Minimum=-12,Maximum=24,DecimalPlaces=1,Increment=.1m,Unit="dB",Bounds=new Rectangle(20,123,150,160),Font=font,AccessibleName="Limiter input gain dB",Value=(decimal)model.LimiterGain };
    RackValue ceiling=new RackValue{ Name="LimiterCeiling",Owner=this,Rotary=true,BackColor=Color.Transparent,Minimum=-12,Maximum=0,DecimalPlaces=1,Increment=.1m,Unit="dBTP",Bounds=new Rectangle(225,123,150,160),Font=font,AccessibleName="Limiter true-peak ceiling dBTP",Value=(decimal)model.LimiterCeiling };
    RackValue release=new RackValue{ Name="LimiterRelease",Owner=this,Rotary=true,BackColor=Color.Transparent,Logarithmic=true,Minimum=10,Maximum=2000,DecimalPlaces=1,Increment=1,Unit="ms",Bounds=new Rectangle(430,123,150,160),Font=font,AccessibleName="Limiter release milliseconds",Value=(decimal)model.LimiterRelease };
    page.Controls.Add(drive); page.Controls.Add(ceiling); page.Controls.Add(release);
    RackValue[] all={ drive,ceiling,release };
    // Gesture start and end bracket a knob drag, so RecordEdit stores the whole drag as one undo
    // step.
    foreach(RackValue knob in all) { knob.GestureStart += (_,__)=>BeginEditGesture(); knob.GestureEnd += (_,__)=>EndEditGesture(); }
    // Any knob change writes all three values, so the model always matches the full knob trio.
    foreach(RackValue knob in all) knob.ValueChanged += (_,__)=>{ model.LimiterGain=(double)drive.Value; model.LimiterCeiling=(double)ceiling.Value; model.LimiterRelease=(double)release.Value; Changed(); };
    string[] captions={"GAIN / dB","CEILING / dBTP","RELEASE / ms"};
    for(int i=0;i<3;i++) page.Controls.Add(new Label{ BackColor=Color.Transparent,Text=captions[i],ForeColor=White,TextAlign=ContentAlignment.MiddleCenter,Bounds=new Rectangle(20+i*205,100,150,23) });
    Label status=new Label{ Name="LimiterReductionStatus",BackColor=Color.Transparent,ForeColor=Gold,TextAlign=ContentAlignment.MiddleCenter,Bounds=new Rectangle(12,292,580,24) };
    page.Controls.Add(status);
    page.Controls.Add(new Label{ BackColor=Color.Transparent,Text="Gain drives the limiter; Ceiling sets its output limit.\r\nTrue-peak protection · 0.35 dB safety margin · 4× reduces aliasing.\r\nLatency: 256 samples including bypass (5.33 ms at 48 kHz).\r\nPre-limiter overload warnings remain visible.",ForeColor=Muted,Bounds=new Rectangle(12,321,580,74) });
    return delegate {
      drive.Enabled=preview || (audio!=null && audio.SupportsLimiterGain);
      enable.Enabled=(preview || (audio!=null && audio.SupportsAdvanced)); enable.Active=model.LimiterEnabled;
      normal.Active=!model.Limiter4x; over.Active=model.Limiter4x;
      // Status priority: preview, then missing gain support, then missing advanced engine, then EQ
      // off or bypassed, then no audio activity for 800 ms, and only then the live reduction read
      // from audio.
      status.Text=preview?"Design preview":!drive.Enabled?"Restart Windows to load the engine with limiter Gain":!enable.Enabled?"Waiting for the updated engine to process this device":!enabled || bypassed?"Limiter inactive while EQ is off or bypassed":(DateTime.UtcNow-lastActivity).TotalMilliseconds>=800?"Waiting for audio":"LIVE GAIN REDUCTION: "+audio.LimiterReduction.ToString("0.00",CultureInfo.InvariantCulture)+" dB";
    };
  }
  /// <summary>
  /// The right-channel dynamic bands are used only when channel 1 is selected and stereo is
  /// unlinked; otherwise the main array applies.
  /// </summary>
  DynamicBand SelectedDynamics { get{ return (channel==1 && !model.StereoLink ? model.RightDynamic : model.Dynamic)[selected]; } }
  bool syncingDeck, historyRestoring, editGesture, gestureRecorded, proReady;
  EditSnapshot lastEdit;
  PresetLibrary library; string currentSession;
  bool analyserHold;
  float dynamicDelta;
  bool selectedBandMeterReady;
  int meterFlags;
  bool metersAvailable;
  float limiterGainReduction;
  bool controllerShortcutRegistered;
  NotifyIcon tray; Icon trayIcon; ContextMenuStrip trayMenu;
  ToolStripMenuItem undoMenu, redoMenu, trayDevice, trayState, trayBypass, startAtSignIn;
  string preferredDevice, savedSelection; bool desktopReady;
  int trayTicks;
  SignalWindow signalWindow;
  InputMonitor inputMonitor;
  LicensingService licensing;
  string licencePublishError;
  TextBox rackValueEditor;
  /// <summary>
  /// Clears both stacks and captures the current state as the baseline the next edit is compared
  /// against.
  /// </summary>
  void ResetHistory() { undoEdits.Clear(); redoEdits.Clear(); lastEdit=new EditSnapshot(this); }
  void BeginEditGesture() { editGesture=true; gestureRecorded=false; }
  void EndEditGesture() { editGesture=gestureRecorded=false; }
  /// <summary>
  /// Pushes the previous state rather than the new one, so undo returns to before the edit.
  /// Identical snapshot keys are ignored. Within a gesture only the first change pushes, and later
  /// ones just advance lastEdit. The stack keeps at most 100 entries, dropping the oldest first.
  /// </summary>
  void RecordEdit() {
    if(!proReady || historyRestoring) return;
    EditSnapshot current=new EditSnapshot(this);
    if(lastEdit==null) { lastEdit=current; return; }
    if(current.Key()==lastEdit.Key()) return;
    // A frozen level match is relearned only when the settings part of the snapshot changed.
    if(audio!=null && audio.SupportsPro && audio.MatchFrozen && current.SettingsKey()!=lastEdit.SettingsKey()) audio.RelearnMatch();
    if(!editGesture || !gestureRecorded) {
      undoEdits.Add(lastEdit); if(undoEdits.Count>100) undoEdits.RemoveAt(0);
      gestureRecorded=true;
    }
    // Any new edit invalidates redo, and the session save is pushed back one second, which
    // debounces rapid edits.
    redoEdits.Clear(); lastEdit=current; sessionDue=DateTime.UtcNow.AddSeconds(1);
  }
  void History(bool redo) {
    // Cancels any drag, marquee or gesture first, so a restore cannot be overwritten by an
    // interaction still in progress.
    EndEditGesture(); dragging=false; drag=-1; pendingSingleBand=-1; marquee=false; Capture=false;
    List<EditSnapshot> from=redo?redoEdits:undoEdits, to=redo?undoEdits:redoEdits;
    if(from.Count==0) return;
    // The current state goes onto the opposite stack, so undo followed by redo returns here.
    to.Add(new EditSnapshot(this));
    EditSnapshot target=from[from.Count-1]; from.RemoveAt(from.Count-1);
    // historyRestoring makes RecordEdit ignore calls during the restore, so restoring does not
    // create a new undo entry or clear redo.
    historyRestoring=true;
    try {
      StopAudition();
      // Clones keep later edits from mutating the snapshot still held in history.
      model=target.Settings.Clone(); bankA=target.A.Clone(); bankB=target.B.Clone();
      bypassed=target.Bypass; bankIsB=target.BankB;
      if(audio!=null && audio.SupportsPro) audio.RelearnMatch();
      Changed();
      lastEdit=new EditSnapshot(this); sessionDue=DateTime.UtcNow.AddSeconds(1);
    } finally { historyRestoring=false; }
  }
  void InitializePro() {
    // Preview seeds the input trace from the output spectrum plus a small sine ripple; live mode
    // starts every bin at -120 dB.
    for(int i=0;i<128;i++) { inputDisplay[i]=preview ? spectrum[i]+(float)(3*Math.Sin(i*.09)) : -120f; inputHold[i]=outputHold[i]=-120f; }
    if(!preview) {
      // A library failure is shown as a notice and leaves library null; the window keeps running.
      try { library=new PresetLibrary(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Syrono","Presets")); RestoreSession(); }
      catch(Exception error) { Notice("Preset library: "+error.Message); }
    }
    // proReady is set before the baseline is taken, so RecordEdit starts comparing against this
    // state.
    proReady=true; ResetHistory();
    undoMenu=new ToolStripMenuItem("Undo  Ctrl+Z",null,(_,__)=>History(false));
    redoMenu=new ToolStripMenuItem("Redo  Ctrl+Y",null,(_,__)=>History(true));
    // Inserted at the top of the existing context menu, at indices 0 through 5.
    context.Items.Insert(0,undoMenu); context.Items.Insert(1,redoMenu);
    context.Items.Insert(2,new ToolStripMenuItem("Preset library…",null,(_,__)=>ManagePresets()));
    context.Items.Insert(3,new ToolStripMenuItem("Dynamic EQ — selected band…",null,(_,__)=>EditDynamics()));
    ToolStripMenuItem analyser=new ToolStripMenuItem("Spectrum analyser");
    foreach(var option in new[]{new{Text="Input",Value=0},new{Text="Output",Value=1},new{Text="Input + output",Value=2},new{Text="Off",Value=3}}) {
      int mode=option.Value; ToolStripMenuItem item=new ToolStripMenuItem(option.Text,null,(_,__)=>{analyserMode=mode;Invalidate();});
      // Check marks are refreshed on every menu opening rather than when the mode is set.
      analyser.DropDownItems.Add(item); context.Opening+=(_,__)=>item.Checked=analyserMode==mode;
    }
    foreach(int ms in new[]{100,400,1500}) { int value=ms; ToolStripMenuItem item=new ToolStripMenuItem("Averaging "+ms+" ms",null,(_,__)=>averageMs=value);
      analyser.DropDownItems.Add(item); context.Opening+=(_,__)=>item.Checked=averageMs==value; }
    ToolStripMenuItem hold=new ToolStripMenuItem("Peak hold",null,(_,__)=>{analyserHold=!analyserHold;ClearAnalyserHold();});
    analyser.DropDownItems.Add(hold); analyser.DropDownItems.Add("Reset held peaks",null,(_,__)=>ClearAnalyserHold());
    context.Items.Insert(4,analyser);
    ToolStripMenuItem match=new ToolStripMenuItem("Comparison matching");
    match.DropDownItems.Add("Enable / disable RMS matching",null,(_,__)=>ToggleMatch());
    match.DropDownItems.Add("Freeze settled compensation",null,(_,__)=>{ try{ if(audio!=null)audio.HoldMatch(true);}catch(Exception error){Notice(error.Message);} });
    match.DropDownItems.Add("Relearn / unfreeze",null,(_,__)=>{ if(audio!=null)audio.RelearnMatch(); });
    context.Items.Insert(5,match); context.Opening+=(_,__)=>{ undoMenu.Enabled=undoEdits.Count>0; redoMenu.Enabled=redoEdits.Count>0; hold.Checked=analyserHold; };
    // Saves once when the one-second debounce expires, then disarms by resetting the due time to
    // MaxValue.
    timer.Tick+=(_,__)=>{ if(sessionDue<DateTime.UtcNow) { sessionDue=DateTime.MaxValue; SaveSession(); } };
  }
  /// <summary>
  /// Toggling match also triggers a relearn on pro engines and refreshes the response, since
  /// compensation changes what is shown.
  /// </summary>
  void ToggleMatch() { if(audio==null || !audio.SupportsLevelMatch) { Notice("Matching requires this device to be processing audio through the updated engine."); return; } audio.SetLevelMatch(!audio.LevelMatch); if(audio.SupportsPro) audio.RelearnMatch(); UpdateResponse(); Invalidate(); }
  void ClearAnalyserHold() { for(int i=0;i<128;i++) inputHold[i]=outputHold[i]=-120f; Invalidate(); }
  void UpdateAnalyser(bool active) {
    // Elapsed time is clamped to 1–250 ms, so a stall cannot jump the average in a single step.
    double seconds=Math.Min(.25,Math.Max(.001,(DateTime.UtcNow-lastAnalyzerTick).TotalSeconds)); lastAnalyzerTick=DateTime.UtcNow;
    bool inputReady=active && audio!=null && audio.ReadSpectrum(inputBinsBuffer,true);
    bool outputReady=active && audio!=null && audio.ReadSpectrum(outputBinsBuffer,false);
    // Exponential smoothing: at 50 ms elapsed and 400 ms averaging, factor=1-exp(-0.125)≈0.118.
    double factor=1-Math.Exp(-seconds/(averageMs*.001));
    for(int i=0;i<128;i++) {
      // When no data is read, each bin decays toward -120 dB instead of freezing.
      inputDisplay[i]=AverageDb(inputDisplay[i],inputReady ? inputBinsBuffer[i] : -120f,factor);
      spectrum[i]=AverageDb(spectrum[i],outputReady ? outputBinsBuffer[i] : -120f,factor);
      // Hold traces only rise; ClearAnalyserHold is the only reset.
      inputHold[i]=Math.Max(inputHold[i],inputDisplay[i]); outputHold[i]=Math.Max(outputHold[i],spectrum[i]);
    }
    dynamicDelta=active && audio!=null ? audio.DynamicChange(channel==1 && !model.StereoLink ? 1 : 0,selected) : 0;
    UpdateSelectedBandMeter(active);
  }
  /// <summary>
  /// Averages in the power domain, not in dB: previous -60 dB, current -120 dB and factor 0.5 give
  /// about 5e-7, or ≈-63 dB. NaN and infinity count as -120, and the 1e-12 floor keeps the result
  /// at -120 dB or above.
  /// </summary>
  static float AverageDb(float previous,float current,double factor) { if(float.IsNaN(current) || float.IsInfinity(current)) current=-120; return (float)(10*Math.Log10(Math.Max(1e-12,Math.Pow(10,previous/10f)*(1-factor)+Math.Pow(10,current/10f)*factor))); }
  void DrawAnalyser(Graphics g,RectangleF area) {
    // Modes are 0 input, 1 output, 2 both and 3 off; hold traces use the same mode split and are
    // drawn with translucent colours.
    if(analyserMode==3) return;
    if(analyserMode==0 || analyserMode==2) DrawSpectrumTrace(g,area,inputDisplay,Color.FromArgb(255,190,100),true);
    if(analyserMode==1 || analyserMode==2) DrawSpectrumTrace(g,area,spectrum,Cyan,true);
    if(analyserHold) {
      if(analyserMode==0 || analyserMode==2) DrawSpectrumTrace(g,area,inputHold,Color.FromArgb(200,255,190,100),false);
      if(analyserMode==1 || analyserMode==2) DrawSpectrumTrace(g,area,outputHold,Color.FromArgb(180,Cyan),false);
    }
  }
}
