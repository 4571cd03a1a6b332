/*
 * Picks one mode from the command-line arguments, runs it and returns. Setup, licensing and
 * diagnostic modes run without a window. They report failures on standard error or in a text file
 * under the common application data folder, and set exit code 1. Test and preview modes build a
 * RackWindow in design preview. With no recognised mode, a single instance is guarded by a named
 * mutex, and named events let later launches raise the window or ask it to close. Engine holds the
 * band centre frequencies and a filter self-test, Branding loads and draws embedded images, and
 * DynamicBand and RackSession hold editable settings.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
internal static class Program
{
 [STAThread] static void Main(string[] args)
 {
  if (args.Length == 1 && args[0] == "--prepare-licensing") {
   try {
    // The object from WindowsLicenseStore.Acquire is held while the certificate is published, and
    // it is disposed even when publishing throws.
    using (WindowsLicenseStore.Acquire()) {
     LicensingService service=LicensingService.Open();
     AudioLicenseCertificate.Publish(service.AudioCertificate());
    }
   } catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode=1; }
   return;
  }
  if (args.Length == 1 && args[0] == "--close-controller") {
   // Signals the exit event that a running instance polls. If no instance created the event,
   // OpenExisting throws WaitHandleCannotBeOpenedException and the command does nothing.
   try { using (EventWaitHandle request=EventWaitHandle.OpenExisting("Local\\Syrono.Desktop.Exit.v24")) request.Set(); }
   catch (WaitHandleCannotBeOpenedException) { }
   return;
  }
  if (args.Length == 1 && args[0] == "--upgrade-engine") {
   try { DeviceSetup.UpgradeExisting(); }
   catch (Exception ex) {
    // Writing the error file is best effort; its own failure is swallowed so that the exit code is
    // still set.
    try { File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),@"Syrono\EngineUpgradeError.txt"),ex.ToString()); } catch { }
    Environment.ExitCode=1;
   }
   return;
  }
  if (args.Length == 1 && args[0] == "--uninstall-engine") {
   try { DeviceSetup.RemoveAll(); }
   catch (Exception ex) { try { File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),@"Syrono\UninstallError.txt"),ex.ToString()); } catch { } Environment.ExitCode=1; }
   return;
  }
  // The mode word minus its two dashes, for example repair from --repair, goes to Apply together
  // with the other two arguments.
  if(args.Length==3 && (args[0]=="--install"||args[0]=="--remove"||args[0]=="--refresh"||args[0]=="--repair"))
  {
   try{DeviceSetup.Apply(args[0].Substring(2),args[1],args[2]);}
   catch(Exception ex)
   {
    Console.Error.WriteLine(ex);
    // The directory is created first. The file holds the message, a newline, then the full
    // exception text.
    try{string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),@"Native31");Directory.CreateDirectory(dir);File.WriteAllText(Path.Combine(dir,"LastSetupError.txt"),ex.Message+Environment.NewLine+ex);}catch{}
    Environment.ExitCode=1;
   }
   return;
  }
  if(args.Length==3 && args[0]=="--plan")
  {
   try{Console.WriteLine(DeviceSetup.Plan(args[1],args[2]));}catch(Exception ex){Console.Error.WriteLine(ex.Message);Environment.ExitCode=1;}
   return;
  }
  // Only the first argument is matched, so any extra arguments are ignored.
  if(args.Length>0&&args[0]=="--response-test")
  {
   try{EqSettings.TestNativeResponse();}catch(Exception ex){Console.Error.WriteLine(ex);Environment.ExitCode=1;}
   return;
  }
  if(args.Length>0&&args[0]=="--test")
  {
   try{
    // The tests run in order; the first one that throws stops the rest and sets exit code 1.
    Engine.Test();Equalizer.TestAdvanced();EqSettings.Test();EqEdits.Test();EqSettings.TestBypassPresets();WarmthPresetChecks.Test();EqSettings.TestNativeResponse();DeviceSetup.TestRoundTrip();
   }
   catch(Exception ex){Console.Error.WriteLine(ex);Environment.ExitCode=1;}
   return;
  }
  if(args.Length>0&&args[0]=="--devices")
  {
   try{foreach(var d in CoreAudio.Devices(false))Console.WriteLine("INPUT  "+d.Name);
    foreach(var d in CoreAudio.Devices(true))Console.WriteLine("OUTPUT "+d.Name);}
   catch(Exception ex){Console.Error.WriteLine(ex);Environment.ExitCode=1;}
   return;
  }
  if(args.Length>0&&args[0]=="--plans")
  {
   // For each output device, prints its name and then the Render plan for the GUID taken from its
   // Id.
   try{foreach(var d in CoreAudio.Devices(true)){Console.WriteLine(d.Name);Console.WriteLine(DeviceSetup.Plan("Render",DeviceSetup.EndpointGuid(d.Id)));}}
   catch(Exception ex){Console.Error.WriteLine(ex);Environment.ExitCode=1;}
   return;
  }
  // Visual styles are enabled only for the window-building modes that follow.
  Application.EnableVisualStyles();
  if(args.Length==1&&args[0]=="--pro-test"){
   try{using(RackWindow form=new RackWindow(true))form.TestPro();}
   catch(Exception ex){Console.Error.WriteLine(ex);Environment.ExitCode=1;}
   return;
  }
  if(args.Length==2&&args[0]=="--warmth-preview"){
   using(RackWindow form=new RackWindow(true))form.RenderWarmthPreview(args[1]);
   return;
  }
  if(args.Length==3&&args[0]=="--channel-preview"){
   using(RackWindow form=new RackWindow(true))form.RenderChannelPreview(args[1],args[2]=="R"?1:0);
   return;
  }
  if(args.Length==1&&args[0]=="--render-test")
  {
   try{using(RackWindow form=new RackWindow(true))form.TestRendering();}
   catch(Exception ex){Console.Error.WriteLine(ex);Environment.ExitCode=1;}
   return;
  }
  if(args.Length==1&&args[0]=="--desktop-test")
  {
   try{using(RackWindow form=new RackWindow(true))form.TestDesktop();}
   catch(Exception ex){Console.Error.WriteLine(ex);Environment.ExitCode=1;}
   return;
  }
  if(args.Length==1&&args[0]=="--ui-test")
  {
   try{using(RackWindow form=new RackWindow(true))form.TestInteractions();}
   catch(Exception ex){Console.Error.WriteLine(ex);Environment.ExitCode=1;}
   return;
  }
  if(args.Length>1&&args[0]=="--preview")
  {
   using(RackWindow form=new RackWindow(true)){
    // With four arguments the client area is resized first, so --preview out.png 1280 720 gives a
    // 1280 by 720 client area. The bitmap still covers the whole window, frame included.
    if(args.Length==4)form.ClientSize=new Size(int.Parse(args[2]),int.Parse(args[3]));
    // DoEvents lets the shown window lay out and paint before it is captured.
    form.Show();Application.DoEvents();
    using(Bitmap bitmap=new Bitmap(form.Width,form.Height)){
     form.DrawToBitmap(bitmap,new Rectangle(0,0,form.Width,form.Height));
     bitmap.Save(args[1],ImageFormat.Png);
    }
   }return;
  }
  bool created;
  using(Mutex mutex=new Mutex(true,"Local\\Syrono.Desktop.v24",out created))
  using(EventWaitHandle activate=new EventWaitHandle(false,EventResetMode.AutoReset,"Local\\Syrono.Desktop.Activate.v24"))
  using(EventWaitHandle exitRequest=new EventWaitHandle(false,EventResetMode.AutoReset,"Local\\Syrono.Desktop.Exit.v24")){
   // created is false when another instance already made the mutex; this copy signals activate and
   // exits without a window.
   if(!created){activate.Set();return;}
   using(RackWindow form=new RackWindow(false)){
    // A 300 ms UI timer polls both auto-reset events without blocking, and each successful
    // WaitOne(0) consumes the pending signal.
    using(var activator=new System.Windows.Forms.Timer{Interval=300}){
     activator.Tick+=delegate{
      // Exit is checked first, and taken only while the form is enabled, so a request made during
      // a modal dialog closes the form once it ends; otherwise the activate event is checked.
      if(form.Enabled&&exitRequest.WaitOne(0))form.Close();
      else if(activate.WaitOne(0))form.RestoreRack();
     };
     activator.Start();
     // --minimized may appear anywhere in the arguments, and the window goes to the tray once it
     // has been shown.
     if(Array.IndexOf(args,"--minimized")>=0)form.Shown+=delegate{form.MinimiseToTray();};
     Application.Run(form);
    }
   }
   
  }
 }
}
internal static class Engine
{
 /// <summary>
 /// Thirty-one band centres, from 20 Hz to 20 kHz.
 /// </summary>
 public static readonly double[] Frequencies={20,25,31.5,40,50,63,80,100,125,160,200,250,315,400,500,630,800,1000,1250,1600,2000,2500,3150,4000,5000,6300,8000,10000,12500,16000,20000};
 static void Assert(bool ok,string description){if(!ok)throw new Exception("FAIL: "+description);}
 /// <summary>
 /// Runs 4 rates × 31 frequencies × 3 gains, 372 cases in all. Each case feeds a unit sine at the
 /// band centre through one filter for two seconds of samples, and every output must be finite.
 /// </summary>
 public static void Test()
 {
  int cases=0;
  foreach(int rate in new[]{44100,48000,96000,192000}){
   foreach(double f in Frequencies){
    foreach(double gain in new[]{-12.0,0.0,12.0}){
     var filter=new Equalizer.Biquad();filter.Configure(f,gain,rate,4.318);
     double power=0;
     for(int n=0;n<rate*2;n++){
      double input=Math.Sin(2*Math.PI*f*n/rate);
      double result=filter.Run(input,0);
      Assert(!double.IsNaN(result)&&!double.IsInfinity(result),"filter stability");
      // Only the second second is summed, so the start-up transient is left out.
      if(n>=rate)power+=result*result;
     }
     // A sine of amplitude A summed over rate samples gives about rate·A²/2, so dividing by rate/2
     // and taking the root returns A. For example, at 48000 Hz and +12 dB, A ≈ 3.98, the power ≈
     // 380000, 380000/24000 ≈ 15.85, and the root 3.98 gives 12 dB.
     double measured=20*Math.Log10(Math.Sqrt(power/(rate/2.0)));
     // The measured gain must be within 0.12 dB of the request, and the analytic Magnitude within
     // 0.001 dB.
     Assert(Math.Abs(measured-gain)<0.12,"gain at "+f+" Hz / "+rate+" Hz");
     Assert(Math.Abs(20*Math.Log10(filter.Magnitude(f,rate))-gain)<0.001,"curve matches DSP");
     cases++;
    }
   }
  }
  Console.WriteLine("PASS: "+cases+" filter gain/stability/curve cases at 44.1, 48, 96 and 192 kHz.");
 }
}
internal static class Branding{
 internal const string ProductName="Qurvature";
 static Bitmap LoadLogo(){
  using(Stream stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Qurvature.Logo"))
  {
   if(stream==null)throw new InvalidOperationException("Qurvature logo resource is missing.");
   // A new Bitmap copy is returned so that the image does not depend on the stream disposed at the
   // end of the using block.
   using(Image image=Image.FromStream(stream)){return new Bitmap(image);}
  }
 }
 static Bitmap LoadMark(){
  using(Stream stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Qurvature.Mark"))
  {
   if(stream==null)throw new InvalidOperationException("Qurvature Q mark resource is missing.");
   using(Image image=Image.FromStream(stream)){return new Bitmap(image);}
  }
 }
 /// <summary>
 /// These are static initializers, so a missing or empty resource throws the first time Branding is
 /// used.
 /// </summary>
 readonly static Bitmap logo=LoadLogo();
 readonly static Bitmap mark=LoadMark();
 internal static void DrawMark(Graphics g,RectangleF area){
  // Fits uniformly and centres both ways; for example, a 100×50 mark in a 40×40 area scales by 0.4
  // to 40×20, placed 10 down.
  float scale=Math.Min(area.Width/mark.Width,area.Height/mark.Height);
  g.DrawImage(mark,new RectangleF(area.X+(area.Width-mark.Width*scale)/2,area.Y+(area.Height-mark.Height*scale)/2,mark.Width*scale,mark.Height*scale));
 }
 static Rectangle FindContent()
 {
  // Finds the bounding box of pixels with alpha above 8. Because left and top start at the image
  // size and right and bottom at -1, an image with no such pixel ends with right less than left.
  int left=logo.Width,top=logo.Height,right=-1,bottom=-1;
  for(int y=0;y<logo.Height;y++)for(int x=0;x<logo.Width;x++)
   if(logo.GetPixel(x,y).A>8){left=Math.Min(left,x);top=Math.Min(top,y);right=Math.Max(right,x);bottom=Math.Max(bottom,y);}
  if(right<left)throw new InvalidOperationException("Qurvature logo is empty.");
  // FromLTRB excludes the right and bottom edges, hence the +1.
  return Rectangle.FromLTRB(left,top,right+1,bottom+1);
 }
 readonly static Rectangle source=FindContent();
 internal static void DrawLogo(Graphics g,RectangleF area){
  float scale=Math.Min(area.Width/source.Width,area.Height/source.Height);
  // Only the trimmed content is drawn, scaled uniformly, aligned left and centred vertically.
  g.DrawImage(logo,new RectangleF(area.X,area.Y+(area.Height-source.Height*scale)/2,source.Width*scale,source.Height*scale),source,GraphicsUnit.Pixel);
 }

 internal sealed class LogoPanel:Control{
  internal LogoPanel(){SetStyle(ControlStyles.UserPaint|ControlStyles.SupportsTransparentBackColor|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
   BackColor=Color.Transparent;AccessibleName=ProductName;}
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Branding.DrawLogo(e.Graphics,ClientRectangle);}
 }
}
public sealed class DynamicBand{
 public int Mode;
 public double Threshold=-24,Ratio=2,Range=6,Attack=10,Release=150;
 /// <summary>
 /// MemberwiseClone gives an independent copy because every field is a value type.
 /// </summary>
 public DynamicBand Clone() { return (DynamicBand)MemberwiseClone(); }
 /// <summary>
 /// Mode must be 0 to 2, and each numeric field must be finite and inside its inclusive range;
 /// otherwise InvalidDataException is thrown.
 /// </summary>
 public void Validate(){if(Mode<0||Mode>2)throw new InvalidDataException("Invalid dynamic EQ mode.");
  Check(Threshold,-72,0);Check(Ratio,1,20);Check(Range,0,12);Check(Attack,.1,200);Check(Release,5,2000);}
 static void Check(double x,double low,double high){if(double.IsNaN(x)||double.IsInfinity(x)||x<low||x>high)throw new InvalidDataException("Dynamic EQ parameter is out of range.");}
}
public sealed class RackSession{
 public EqSettings Current=new EqSettings();
 public EqSettings A=new EqSettings();
 public EqSettings B=new EqSettings();
 public bool BankB;
 public bool Bypass;
 public int Channel;
 public int Selected=17;
}
