/*
 * Main window for the equaliser. It draws a scaled faceplate, lists audio devices, and connects
 * the chosen device's processing hook to an EqSettings model. Every edit goes through Changed,
 * which links stereo data if needed, records undo history, pushes the settings to the DeviceEffect
 * engine and recomputes the response curve. A 33 ms timer polls the engine's heartbeat, peaks,
 * clip flags and sample rate. The `loading` flag is set around every programmatic change to a
 * combo box, so their change handlers don't reopen the device or reload a preset.
 */
using System;
using System.Drawing;
using System.IO;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Reflection;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

internal partial class RackWindow : Form {
 readonly RackComboBox device=new RackComboBox(), preset=new RackComboBox();
 readonly Timer timer=new Timer();
 readonly ToolTip tips=new ToolTip();
 readonly ContextMenuStrip context=new ContextMenuStrip();
 readonly Dictionary<string,EqSettings> presetStates=new Dictionary<string,EqSettings>();
 /// <summary>
 /// The working model is what the editor shows. bankA and bankB hold clones for A/B switching, and
 /// only the inactive bank is stale until the next switch.
 /// </summary>
 EqSettings model=new EqSettings(), bankA=new EqSettings(), bankB=new EqSettings();
 bool output=true, preview, loading, enabled, bypassed=false, bankIsB;
 /// <summary>
 /// Full graph range in Hz; Zoomed compares against these exact literals, so ResetZoom must
 /// restore exactly the same values.
 /// </summary>
 double zoomLow=20, zoomHigh=30000;
 float[] truePeakHold=new float[2], truePeakCurrent=new float[2];
 /// <summary>
 /// Both lists are used as stacks, with the newest snapshot at the end.
 /// </summary>
 readonly List<EditSnapshot> undoEdits=new List<EditSnapshot>(), redoEdits=new List<EditSnapshot>();
 DateTime sessionDue=DateTime.MaxValue, lastAnalyzerTick=DateTime.UtcNow;
 int analyserMode=2, averageMs=400;
 float[] inputDisplay=new float[128], inputHold=new float[128], outputHold=new float[128],
  inputBinsBuffer=new float[128], outputBinsBuffer=new float[128];
 PointF[] spectrumPoints=new PointF[128];
 float[] meterInput=new float[2], meterOutput=new float[2], meterPre=new float[2], meterInputHold=new float[2], meterOutputHold=new float[2];
 readonly RackValue[] inlineDynamic=new RackValue[5];
 DateTime noticeUntil=DateTime.MinValue;
 int[,] rememberedDynamicMode=new int[2,31];
 int channel=0;
 DeviceEffect audio;
 DateTime lastActivity=DateTime.MinValue;
 double[] response=new double[512];
 float[] spectrum=new float[128];
 string status="Select a device, then Hook.";
 float scale=1, ox=0, oy=0, left=0, right=0;
 int rate=48000, clipBits=0, heartbeat=0, drag=-1, lastGraphBand=-1;
 int selected=17;
 ToolStripMenuItem matchMenu=new ToolStripMenuItem("Level-match A/B and bypass (RMS, −6 dB reference)");
 SettingsButton minimiseButton=new SettingsButton(), closeButton=new SettingsButton();
 readonly Dictionary<int,Font> controlFonts=new Dictionary<int,Font>();
 bool parametricMode=true; bool[] bandSelection=new bool[31]; bool snapPeaks=true;
 int pendingSingleBand=-1; DateTime boundaryUntil=DateTime.MinValue, limitUntil=DateTime.MinValue;
 float[,] peakCandidates=new float[0,2]; int editedKnob=-1;
 float[] selectedBandRms=new float[2];
 int pointerModule=-1, drawingModule=-1;
 DateTime inputRetry=DateTime.MinValue, licenceChecked=DateTime.MinValue, certificatePublished=DateTime.MinValue;

 public RackWindow(bool designPreview){
  preview=designPreview;
  Text="Qurvature — Graphic + Parametric Equalizer";
  Font=new Font("Segoe UI",10f);
  BackColor=Color.FromArgb(17,20,21);ForeColor=White;
  AutoScaleMode=AutoScaleMode.None;
  FormBorderStyle=FormBorderStyle.None;
  MinimumSize=new Size(1100,759);
  DoubleBuffered=true;SetStyle(ControlStyles.ResizeRedraw,true);KeyPreview=true;
  // The faceplate comes from the embedded resource first and from a PNG beside the executable
  // second. Each is copied into a new Bitmap so the source stream or file can be closed straight
  // away.
  using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Native31.Faceplate"))
   if(s!=null) using(Image resource=Image.FromStream(s)) skin=new Bitmap(resource);
  if(skin==null){
   string skinPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"RackFaceplate.png");
   if(File.Exists(skinPath)) using(Image resource=Image.FromFile(skinPath))skin=new Bitmap(resource);
  }
  Rectangle usable=Screen.PrimaryScreen.WorkingArea;
  // The minimum size is capped at 24 px under the working area, so small screens can still fit the
  // window.
  MinimumSize=new Size(Math.Min(1100,usable.Width-24),Math.Min(759,usable.Height-24));
  // The starting scale never exceeds 0.8, and shrinks further if 36 px margins would not fit on
  // the primary screen.
  float startFit=Math.Min(0.8f,Math.Min((usable.Width-36)/DW,(usable.Height-36)/DH));
  ClientSize=new Size((int)(DW*startFit),(int)(DH*startFit));
  StartPosition=FormStartPosition.CenterScreen;
  foreach(RackComboBox combo in new[]{device,preset}){combo.BackColor=Ink;combo.ForeColor=White;
   combo.DropDownStyle=ComboBoxStyle.DropDownList;combo.FlatStyle=FlatStyle.Flat;
   combo.DrawMode=DrawMode.OwnerDrawFixed;combo.ItemHeight=28;
   combo.DrawItem+=delegate(object sender,DrawItemEventArgs e){
    ComboBox owner=(ComboBox)sender;
    using(SolidBrush back=new SolidBrush((e.State&DrawItemState.Selected)!=0?Color.FromArgb(25,61,64):Ink)) e.Graphics.FillRectangle(back,e.Bounds);
    if(e.Index>=0) TextRenderer.DrawText(e.Graphics,owner.Items[e.Index].ToString(),owner.Font,e.Bounds,White,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);
   };
   Controls.Add(combo);
  }
  device.AccessibleName="Audio device";preset.AccessibleName="Preset";
  // OpenSelected is skipped while Devices refills the list, so a rescan opens the device only
  // once, at its end.
  device.SelectedIndexChanged+=delegate{if(!loading)OpenSelected();};
  preset.Items.AddRange(new object[]{"Studio Reference","Load preset…"});
  preset.SelectedIndex=0;
  preset.SelectedIndexChanged+=delegate{
   if(loading)return;
   // Index 0 resets to default settings and index 1 opens the file dialog. Any later item restores
   // a clone of its stored state, so editing doesn't change the saved entry.
   if(preset.SelectedIndex==0){ model=new EqSettings(); Changed();}
   else if(preset.SelectedIndex==1)LoadPreset();
   else if(preset.SelectedItem!=null&&presetStates.ContainsKey(preset.SelectedItem.ToString())){model=presetStates[preset.SelectedItem.ToString()].Clone();Changed();}
  };
  context.Items.Add("Rescan devices",null,delegate{Devices();});
  context.Items.Add("Remove device hook",null,delegate{RemoveHook();});
  context.Items.Add(new ToolStripSeparator());
  context.Items.Add("About",null,delegate{ShowAbout();});
  context.Items.Add("Close",null,delegate{Close();});
  // Inserted at index 0 after the other items, so the level-match toggle sits at the top of the
  // menu.
  context.Items.Insert(0,matchMenu);
  matchMenu.Click+=delegate{
   if(audio==null||!audio.SupportsLevelMatch){Notice("Level matching needs the updated audio engine running on this device.");return;}
   audio.SetLevelMatch(!audio.LevelMatch);matchMenu.Checked=audio.LevelMatch;UpdateResponse();
  };
  // The check mark is refreshed on every opening, because the engine can change LevelMatch without
  // this menu.
  context.Opening+=delegate{matchMenu.Checked=audio!=null&&audio.LevelMatch;};
  foreach(Button b in new[]{minimiseButton,closeButton}){b.BackColor=Ink;b.ForeColor=Cyan;b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderColor=Color.FromArgb(74,91,92);b.FlatAppearance.MouseOverBackColor=Color.FromArgb(29,57,60);b.Cursor=Cursors.Hand;b.TabStop=true;Controls.Add(b);b.BringToFront();}
  minimiseButton.Text="−";minimiseButton.AccessibleName="Minimise window";minimiseButton.Click+=delegate{WindowState=FormWindowState.Minimized;};tips.SetToolTip(minimiseButton,"Minimise");
  closeButton.Text="×";closeButton.AccessibleName="Close window";closeButton.FlatAppearance.MouseOverBackColor=Color.FromArgb(100,35,35);closeButton.Click+=delegate{Close();};tips.SetToolTip(closeButton,"Close");
  context.Items.Insert(context.Items.Count-1,new ToolStripMenuItem("Minimise",null,delegate{WindowState=FormWindowState.Minimized;}));
  tips.SetToolTip(device,"Select the existing input or output to equalize. Right-click Hook to rescan or remove.");
  timer.Tick+=delegate{
   // Only while level matching is on, this refreshes the graph offset and sets the tooltip only
   // when its text differs, avoiding a reset on every tick.
   if(audio!=null&&audio.LevelMatch){UpdateComparisonOffset();string matchText=(audio.MatchReady?"RMS matching active":"RMS matching settling; allow several seconds of steady audio")+". See Comparison settings for compensation. RMS is not perceptual loudness.";if(tips.GetToolTip(device)!=matchText)tips.SetToolTip(device,matchText);}
  };
  Resize+=delegate{LayoutRack();};
  FormClosing+=delegate{ SaveSession(); };
  VisibleChanged+=delegate{ if(!Visible)StopInputMonitor(); };
  FormClosed+=delegate{StopInputMonitor();};
  Disposed+=delegate{StopInputMonitor();};
  device.SelectedIndexChanged+=delegate{StopInputMonitor();};
  for(int i=0;i<128;i++) spectrum[i]=-120;
  // Design preview fills a fixed 31-band curve, a synthetic spectrum and meter levels, so the
  // faceplate can be drawn without an audio device.
  if(preview){double[] demo={-4,0,2.5,4,5,6,6,5,3.5,3,2,1,0,-1,-2,-2.5,-2.5,-2.5,-1.5,0,1.5,3,4,5.5,6,5.5,4.5,3.5,2,1,0};model.Gain=demo;model.HPEnabled=model.LPEnabled=true;model.Link();for(int i=0;i<128;i++) spectrum[i]=(float)(-30-25*i/128.0+7*Math.Sin(i*.17));left=.32f;right=.27f;}
  if(!preview) InitialiseLicensing();
  if(!preview) LoadDesktopPreferences();
  LayoutRack();Devices();UpdateResponse();
  if(!preview) InitializeDesktop();
  InitializeFeatures();InitializePro();InitializeGainMeters();
  InitializeControlDeck();
  // A second Tick handler is added here, and the timer starts only after every Initialize call has
  // run.
  timer.Interval=33;timer.Tick+=delegate{ SyncInputMonitor();if(Visible&&WindowState!=FormWindowState.Minimized)TickMeters(); };timer.Start();
 }

 void ShowAbout(){
  using(Form f=new Form(){Text="About Qurvature",ClientSize=new Size(440,190),FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MaximizeBox=false,MinimizeBox=false,BackColor=Ink,ForeColor=White,Font=Font}){
   f.Controls.Add(new Branding.LogoPanel{Bounds=new Rectangle(24,12,390,54)});
   f.Controls.Add(new Label{Text="Graphic + Parametric Equalizer",AutoSize=true,Location=new Point(27,70)});
   f.Controls.Add(new Label{Name="VersionLabel",Text="Version "+Application.ProductVersion,AutoSize=true,Location=new Point(27,96)});
   f.Controls.Add(new Label{Text="© Alex Example 2026 -",AutoSize=true,Location=new Point(27,122)});
   SettingsButton ok=new SettingsButton{Text="Close",DialogResult=DialogResult.OK,Bounds=new Rectangle(316,144,98,30),BackColor=Ink,ForeColor=Cyan,FlatStyle=FlatStyle.Flat};f.Controls.Add(ok);f.AcceptButton=ok;f.CancelButton=ok;f.ShowDialog(this);
  }
 }

 void LayoutRack(){
  // The method returns early when minimised or the client size is zero, since the scale would be
  // zero and the controls would collapse.
  if(WindowState==FormWindowState.Minimized||ClientSize.Width<1||ClientSize.Height<1)return;
  // The scale is the smaller of the width and height ratios, so the whole layout fits. ox and oy
  // centre the leftover space on each axis.
  scale=Math.Min(ClientSize.Width/DW,ClientSize.Height/DH);
  ox=(ClientSize.Width-DW*scale)/2f;oy=(ClientSize.Height-DH*scale)/2f;
  Place(device,881,29,472,41);
  Place(preset,141,1103,300,34);
  PlaceWindowButton(minimiseButton,1547);
  PlaceWindowButton(closeButton,1585);
  LayoutControlDeck();
  UpdateChassisRegion();
  Invalidate();
 }
 void PlaceWindowButton(Button button,float x){button.Font=ControlFont(Math.Max(8,12*scale));button.SetBounds((int)(ox+x*scale),(int)(oy+3f*scale),(int)(34f*scale),(int)(26f*scale));}
 void Place(RackComboBox c,float x,float y,float w,float h){c.Font=ControlFont(Math.Max(10,12*scale));c.ItemHeight=Math.Max(18,(int)(h*scale)-6);c.SetBounds((int)(ox+x*scale),(int)(oy+y*scale),(int)(w*scale),(int)(h*scale));}

 void Devices(){
  // The previous device Id is kept so a rescan can reselect the same endpoint. If that device is
  // gone, the first item is chosen instead.
  object old=device.SelectedItem;
  string oldId=old is CoreAudio.Device?((CoreAudio.Device)old).Id:null;
  // The engine connection is disposed before the list is cleared, because it belongs to the old
  // selection.
  if(audio!=null){audio.Dispose();audio=null;}
  loading=true;device.Items.Clear();
  try{
   if(preview){device.Items.Add("USB AUDIO INTERFACE — SPEAKERS");device.SelectedIndex=0;}
   else{
    foreach(CoreAudio.Device d in CoreAudio.Devices(output)){device.Items.Add(d);if(d.Id==oldId)device.SelectedIndex=device.Items.Count-1;}
    if(device.SelectedIndex<0&&device.Items.Count>0)device.SelectedIndex=0;
   }
  }catch(Exception ex){Notice(ex.Message);}finally{loading=false;}
  if(!preview)OpenSelected();
 }
 void Notice(string text){
  status=text;noticeUntil=DateTime.UtcNow.AddSeconds(6);
  tips.SetToolTip(device,text);tips.SetToolTip(this,text);Invalidate();
 }
 void OpenSelected(){
  // The outgoing device's session is saved before its engine is disposed and the meters are reset.
  SaveSession();
  if(audio!=null){audio.Dispose();audio=null;}
  enabled=false;heartbeat=0;lastActivity=DateTime.MinValue;left=right=0;clipBits=0;ClearGainMeterView();
  for(int i=0;i<128;i++)spectrum[i]=-120;
  CoreAudio.Device d=device.SelectedItem as CoreAudio.Device;
  if(d==null)return;
  try{
   if(DeviceSetup.Attached(d.Id,output)){
    audio=new DeviceEffect(d,output);
    model=audio.ReadSettings(); enabled=audio.Enabled; bypassed=audio.Bypassed; heartbeat=audio.Heartbeat;
    // A reported sample rate under 8000 Hz is treated as invalid, and 48000 is used for response
    // calculations.
    rate=audio.SampleRate>=8000?audio.SampleRate:48000;
    Notice("Attached. Play audio to verify processing. Rescan and Remove Hook are below.");
   } else Notice("Select Hook to equalize this device in its existing Windows audio path.");
   // Both banks start as copies of the device's settings, with A active, so switching banks at
   // once gives no change.
   bankA=model.Clone();bankB=model.Clone();bankIsB=false;
   if(proReady){RestoreSession();ResetHistory();}
  }catch(Exception ex){Notice(ex.Message);}
  UpdateResponse();
 }

 void Hook(){
  if(preview)return;
  // Without processing permission, the settings window opens instead and no hook is touched.
  if(!LicenceAllowsProcessing){ShowSettings(null,7);return;}
  CoreAudio.Device d=device.SelectedItem as CoreAudio.Device;
  if(d==null){Notice("Choose an audio device first.");return;}
  try{
   // When the hook is already enabled, a second call turns processing off rather than
   // reinstalling.
   if(enabled){enabled=false;Changed();return;}
   if(!DeviceSetup.Attached(d.Id,output)){
    // OpenSelected replaces model with the settings read from the new hook. The user's current
    // curve is kept here and put back, so Changed sends it rather than the device's stored
    // settings.
    EqSettings committedSettings=model.Clone();
    DeviceEffect.Setup("install",d,output);
    OpenSelected();
    model=committedSettings;
   }
   if(audio==null)audio=new DeviceEffect(d,output);
   enabled=true;
   // Latched clip flags are cleared on both the engine and the display, so old overloads don't
   // show on the fresh hook.
   audio.ClearClip();clipBits=0;
   Changed();
   Notice("Hook enabled. Waiting for audio on this device.");
  }catch(Exception ex){enabled=false;Notice(ex.Message);}
 }
 void RemoveHook(){
  CoreAudio.Device d=device.SelectedItem as CoreAudio.Device;
  if(d==null||preview)return;
  try{
   if(audio!=null){audio.Dispose();audio=null;}
   DeviceEffect.Setup("remove",d,output);
   enabled=false;
   Notice("Original device effects restored.");
  }catch(Exception ex){Notice(ex.Message);}
 }
 void TickMeters(){
  if(preview)return;
  // When NormalizeMidSide reports a change, the adjusted model is pushed to the engine straight
  // away.
  if(audio!=null&&NormalizeMidSide(model,audio.Channels)){Changed();Notice("M/S requires two channels; using L/R with the same band data.");}
  bool live=false;
  if(audio!=null){
   int currentHeartbeat=audio.Heartbeat;
   // The engine counts its heartbeat while audio flows. Any change marks activity, and meters
   // count as live for 800 ms after the last change.
   if(currentHeartbeat!=heartbeat){heartbeat=currentHeartbeat;lastActivity=DateTime.UtcNow;}
   live=(DateTime.UtcNow-lastActivity).TotalMilliseconds<800;
   float targetLeft=live?audio.LeftPeak:0f, targetRight=live?audio.RightPeak:0f;
   // Peaks fall by a factor of 0.88 each tick unless a higher value arrives. At a 33 ms interval,
   // ten ticks leave about 0.28 of the level. Clip bits are OR-ed in, so they stay lit until Hook
   // clears them.
   left=Math.Max(left*.88f,targetLeft);right=Math.Max(right*.88f,targetRight);clipBits|=audio.ClipChannels;
   // A sample-rate change invalidates the analyser hold values and the rate-dependent response
   // curve.
   if(audio.SampleRate>=8000&&audio.SampleRate!=rate){rate=audio.SampleRate;ClearAnalyserHold();UpdateResponse();}
   if(audio.InitError!=0)Notice("Effect initialization error 0x"+audio.InitError.ToString("X8"));
  } else {left*=.88f;right*=.88f;}
  UpdateAnalyser(live);
  UpdateGainMeters(live);
  Invalidate();
 }
 /// <summary>
 /// The right-channel arrays are used only when channel 1 is selected and stereo link is off. Every
 /// other case edits the left or shared arrays.
 /// </summary>
 double[] Gains { get {return channel!=1||model.StereoLink?model.Gain:model.RightGain;} }
 double[] Frequencies {get {return channel!=1||model.StereoLink?model.Frequency:model.RightFrequency;}}
 double[] Qs {get {return channel!=1||model.StereoLink?model.Q:model.RightQ;}}
 void Changed(){
  if(audio!=null&&NormalizeMidSide(model,audio.Channels))Notice("M/S requires two channels; using L/R with the same band data.");
  // Linking runs before the edit is recorded and sent, so the undo history and the engine both
  // receive the linked state.
  if(model.StereoLink)model.Link();
  RecordEdit();
  // An engine error is shown as a notice, and the curve is still recomputed from the model.
  if(audio!=null)try{audio.Set(model,bypassed,enabled);}catch(Exception ex){Notice(ex.Message);}
  UpdateResponse();Invalidate();
 }
 /// <summary>
 /// Maps slope values to an order: 48 gives 8, 24 gives 4, 6 gives 1, and any other value gives 2.
 /// </summary>
 static int Order(int slope){return slope==48?8:(slope==24?4:(slope==6?1:2));}
 void UpdateResponse(){
  double[] r=model.NativeResponse(rate,channel,bypassed,response.Length);
  // With level matching on and the hook enabled, bypass uses a fixed −6 dB and processing uses the
  // engine's measured gain. Otherwise the value is 0.
  double matchGain=audio!=null && audio.LevelMatch && enabled ? (bypassed?-6.0:audio.MatchGainDb) : 0.0;
  graphDbOffset=(bypassed?0.0:model.Preamp)+matchGain;
  // matchGain cancels here, so each plotted point is r minus the preamp, or just r when bypassed.
  // For example, a preamp of −3 and a match of +2 give an offset of −1, and 5 dB plots as 8.
  // graphDbOffset carries both parts separately.
  for(int i=0;i<response.Length;i++)response[i]=r[i]+matchGain-graphDbOffset;
  SyncDeckDynamics();
 }
 void UpdateComparisonOffset(){
  double matchGain=audio!=null && audio.LevelMatch && enabled ? (bypassed?-6.0:audio.MatchGainDb) : 0.0;
  graphDbOffset=(bypassed?0.0:model.Preamp)+matchGain;
 }
 /// <summary>
 /// The live model is saved into the active bank before a clone of the target bank is loaded, so
 /// the bank objects are never edited directly.
 /// </summary>
 void SwitchBank(bool toB){if(toB==bankIsB)return;if(bankIsB)bankB=model.Clone();else bankA=model.Clone();model=(toB?bankB:bankA).Clone();bankIsB=toB;Changed();}
 /// <summary>
 /// The current edits are saved first, then the banks are exchanged. The active letter then holds
 /// what the other bank held, and the edited sound moves across.
 /// </summary>
 void SwapBanks(){if(bankIsB)bankB=model.Clone();else bankA=model.Clone();EqSettings t=bankA;bankA=bankB;bankB=t;model=(bankIsB?bankB:bankA).Clone();Changed();}
 void SavePreset(){
  using(SaveFileDialog d=new SaveFileDialog(){Filter="Qurvature preset (*.n31)|*.n31",FileName="Studio Reference.n31"}) if(d.ShowDialog(this)==DialogResult.OK){try{model.Save(d.FileName);if(library!=null)library.Save(Path.GetFileNameWithoutExtension(d.FileName),model);PresetName(Path.GetFileNameWithoutExtension(d.FileName));}catch(Exception ex){Notice(ex.Message);}}
 }
 void LoadPreset(){
  using(OpenFileDialog d=new OpenFileDialog(){Filter="Qurvature preset (*.n31)|*.n31"}) {
   if(d.ShowDialog(this)==DialogResult.OK){try{EqSettings loaded=EqSettings.Load(d.FileName);
    if(library!=null)library.Save(Path.GetFileNameWithoutExtension(d.FileName),loaded);model=loaded;PresetName(Path.GetFileNameWithoutExtension(d.FileName));Changed();
   }catch(Exception ex){Notice(ex.Message);}}
   else {loading=true;preset.SelectedIndex=0;loading=false;}
  }
 }
 void PresetName(string name){
  loading=true;
  // Names matching the two fixed entries get a suffix, since selecting those indices resets the
  // model or opens the dialog instead of restoring a state.
  if(name=="Studio Reference"||name=="Load preset…")name+=" (saved)";
  presetStates[name]=model.Clone();
  int i=preset.Items.IndexOf(name);if(i<0)i=preset.Items.Add(name);preset.SelectedIndex=i;
  loading=false;
 }
 static double Clamp(double x,double lo,double hi){return Math.Max(lo,Math.Min(hi,x));}
 static bool Hit(PointF p,float x,float y,float w,float h){return p.X>=x&&p.X<=x+w&&p.Y>=y&&p.Y<=y+h;}
 /// <summary>
 /// Inverts the offset and scale from LayoutRack to turn client pixels into unscaled layout
 /// coordinates before module mapping.
 /// </summary>
 PointF Local(Point p){return ModulePointer(new PointF((p.X-ox)/scale,(p.Y-oy)/scale));}
 int Fader(PointF p){if(!Hit(p,105,382,1289,185))return -1;
  // Slots are 41.6 units apart, starting at x=126. For example, x=209.2 gives (83.2/41.6)=2, which
  // is slot 2, and BandAtSlot turns that into a band.
  return BandAtSlot((int)Math.Round((p.X-126f)/41.6));
 }
 /// <summary>
 /// Values of 1000 Hz and above are written in kHz with up to two decimals, so 1500 becomes "1.5k"
 /// and 63 stays "63".
 /// </summary>
 string BandLabel(int band){double f=Frequencies[band];return f>=1000?(f/1000).ToString("0.##",CultureInfo.InvariantCulture)+"k":f.ToString("0.#",CultureInfo.InvariantCulture);}
 PointF BandPoint(int band){
  // The response array spans 20 Hz to 20×1500=30000 Hz on a log scale. For 1 kHz, ln 50 / ln 1500
  // ≈ 0.535, times 511 is index 273.
  float x=GraphX(Frequencies[band]);int i=(int)Clamp((Math.Log(Frequencies[band]/20)/Math.Log(1500))*(response.Length-1),0,response.Length-1);
  // Gain is clamped to ±1.5 times BandGainRange, then mapped at 94 units per BandGainRange around
  // y=211.
  return new PointF(x,211-(float)Clamp(response[i],-1.5*BandGainRange,1.5*BandGainRange)*94f/BandGainRange);
 }
 /// <summary>
 /// The band whose graph dot lies nearest p, or -1 outside the graph. The selected dot is drawn on
 /// top, so it wins a tie.
 /// </summary>
 int GraphBand(PointF p){if(!Hit(p,112,117,1305,205))return -1;
  int best=-1;double nearest=double.MaxValue;
  for(int i=0;i<31;i++){PointF dot=BandPoint(i);double d=(dot.X-p.X)*(dot.X-p.X)+(dot.Y-p.Y)*(dot.Y-p.Y);if(d<nearest||d==nearest&&i==selected){nearest=d;best=i;}}
  return best;
 }
}
