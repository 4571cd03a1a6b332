/*
 * Holds one equalizer preset for two channels: per-band gain, frequency and Q arrays, bypass bit
 * masks, cut filters, limiter, warmth and per-band dynamics. Validate checks every range and runs
 * before saving, after loading and before NativeResponse. NativeResponse packs the settings into a
 * binary block for the native library and returns decibel values at log-spaced frequencies. Load
 * reads either a plain-text legacy preset or XML, and Link and Clone copy state to the right
 * channel or into an independent snapshot. The static test methods check these paths against a
 * biquad reference and print PASS lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;
public class EqSettings{
 public bool MidSide,LimiterEnabled,HPEnabled,LPEnabled,WarmthEnabled;public double LimiterGain,WarmthTone;
 /// <summary>
 /// Bit i set means band i contributes no gain in that channel's response; only bits 0 to 30 are
 /// read, so a zero mask leaves every band active.
 /// </summary>
 public uint BandBypass,RightBandBypass;
 /// <summary>
 /// The native function fills db with one value per requested frequency and returns an HRESULT that
 /// the caller turns into an exception.
 /// </summary>
 [DllImport("Native31Apo.dll",EntryPoint="Native31GetResponse",ExactSpelling=true)]static extern int Native31GetResponse(uint bytes,byte[]settings,uint rate,uint channel,uint count,double[]frequencies,[Out]double[]db);
 public bool Limiter4x=true;public double LimiterCeiling=-1,LimiterRelease=100;void ValidateAdvanced(){Range(LimiterCeiling,-12,0);Range(LimiterRelease,10,2000);Range(LimiterGain,-12,24);}
 public DynamicBand[] Dynamic=NewDynamics(),RightDynamic=NewDynamics();
 static DynamicBand[]NewDynamics(){var d=new DynamicBand[31];for(int i=0;i<31;i++)d[i]=new DynamicBand();return d;}
 static DynamicBand[]CopyDynamics(DynamicBand[]source){var d=new DynamicBand[31];for(int i=0;i<31;i++)d[i]=source[i].Clone();return d;}
 void CloneDynamics(EqSettings copy){copy.Dynamic=CopyDynamics(Dynamic);copy.RightDynamic=CopyDynamics(RightDynamic);}
 void LinkDynamics(){RightDynamic=CopyDynamics(Dynamic);}
 /// <summary>
 /// Both channels must hold exactly 31 non-null bands, and each band validates itself, so the first
 /// bad entry throws.
 /// </summary>
 void ValidateDynamics(){foreach(DynamicBand[]set in new[]{Dynamic,RightDynamic}){if(set==null||set.Length!=31)throw new InvalidDataException("Dynamic EQ must contain 31 bands.");foreach(DynamicBand band in set){if(band==null)throw new InvalidDataException("Missing dynamic EQ band.");band.Validate();}}}
 public double[]Gain=new double[31],Frequency=new double[31],Q=new double[31],RightGain=new double[31],RightFrequency=new double[31],RightQ=new double[31];
 public double Preamp=-6,HPFrequency=35,LPFrequency=18000,HPSlope=24,LPSlope=12;public bool StereoLink=true;
 public bool WarmthCompensate=true;public double WarmthDrive=6,WarmthMix=50;public int GainRange=12;
 /// <summary>
 /// Fields are written in a fixed order without names, so reordering or resizing any of them
 /// changes what the native function receives. Frequencies run from 20 * 1500^0 = 20 Hz to 20 *
 /// 1500 = 30000 Hz; with count 127, point 63 lands near 775 Hz. Marshal.ThrowExceptionForHR only
 /// throws for a negative result.
 /// </summary>
 public double[]NativeResponse(int rate,int channel,bool bypass,int count){Validate();byte[]settings;using(var memory=new MemoryStream())using(var writer=new BinaryWriter(memory)){writer.Write(1);writer.Write(bypass?1:0);writer.Write((float)Preamp);foreach(double[] array in new[]{ResponseGains(false),Q,Frequency,ResponseGains(true),RightQ,RightFrequency})foreach(double v in array)writer.Write((float)v);writer.Write(HPEnabled?1:0);writer.Write(LPEnabled?1:0);writer.Write((float)HPFrequency);writer.Write((float)LPFrequency);writer.Write(SlopeWire(HPSlope));writer.Write(SlopeWire(LPSlope));writer.Write(StereoLink?1:0);settings=memory.ToArray();}var frequencies=new double[count];var db=new double[count];for(int i=0;i<count;i++)frequencies[i]=20*Math.Pow(1500.0,i/(double)(count-1));int error=Native31GetResponse((uint)settings.Length,settings,(uint)rate,(uint)channel,(uint)count,frequencies,db);Marshal.ThrowExceptionForHR(error);return db;}
 /// <summary>
 /// The right channel uses its own gains and mask only when StereoLink is off; otherwise both
 /// channels read the left values. For example, mask 1u&lt;&lt;17 zeroes band 17 on a copy, leaving
 /// the stored gain untouched.
 /// </summary>
 double[]ResponseGains(bool right){var values=(double[])(right&&!StereoLink?RightGain:Gain).Clone();uint mask=right&&!StereoLink?RightBandBypass:BandBypass;for(int i=0;i<31;i++)if((mask&(1u<<i))!=0)values[i]=0;return values;}
 public EqSettings(){for(int i=0;i<31;i++)Frequency[i]=RightFrequency[i]=Engine.Frequencies[i];for(int i=0;i<31;i++)Q[i]=RightQ[i]=4.318;}
 /// <summary>
 /// MemberwiseClone shares the arrays, so each one is replaced with a copy and the dynamic bands
 /// are cloned one by one; without this, editing a snapshot would change the original.
 /// </summary>
 public EqSettings Clone(){var copy=(EqSettings)MemberwiseClone();copy.Gain=(double[])Gain.Clone();copy.Frequency=(double[])Frequency.Clone();copy.Q=(double[])Q.Clone();copy.RightGain=(double[])RightGain.Clone();copy.RightFrequency=(double[])RightFrequency.Clone();copy.RightQ=(double[])RightQ.Clone();CloneDynamics(copy);return copy;}
 public static void TestNativeResponse(){int configurations=0;foreach(int rate in new[]{8000,44100,48000,96000,192000,384000})foreach(int slope in new[]{6,12,24,48})foreach(int channel in new[]{0,1}){
  var settings=new EqSettings{HPEnabled=true,LPEnabled=true,HPSlope=slope,LPSlope=slope,StereoLink=false};settings.Gain[17]=6;settings.Q[17]=.7;settings.RightGain[17]=-9;settings.RightQ[17]=8;settings.RightFrequency[17]=1700;
  var native=settings.NativeResponse(rate,channel,false,127);
  var filters=new List<Equalizer.Biquad>();for(int i=0;i<31;i++){
   var b=new Equalizer.Biquad();b.Configure(channel==0?settings.Frequency[i]:settings.RightFrequency[i],channel==0?settings.Gain[i]:settings.RightGain[i],rate,channel==0?settings.Q[i]:settings.RightQ[i]);filters.Add(b);}
  // Slopes map to 8, 4, 1 or 2 passes, and (passes+1)/2 biquads are built: 4 for 48, 2 for 24, and
  // 1 for both 6 and 12.
  int passes=slope==48?8:slope==24?4:slope==6?1:2;
  foreach(bool high in new[]{true,false})for(int pass=0;pass<(passes+1)/2;pass++){var b=new Equalizer.Biquad();b.Cut(high?settings.HPFrequency:settings.LPFrequency,rate,high,passes,pass);filters.Add(b);}
  for(int i=0;i<native.Length;i++){
   // Frequencies are clamped just below half the sample rate, so at 8000 Hz everything above 3992
   // Hz is evaluated there.
   double frequency=Math.Min(20*Math.Pow(1500.0,i/126.0),rate*.499);
   double gain=1;foreach(var b in filters)gain*=b.Magnitude(frequency,rate);
   // The 1e-10 floor caps the reference at -200 dB instead of taking the log of zero, and points
   // below -180 dB are not compared.
   double expected=settings.Preamp+20*Math.Log10(Math.Max(1e-10,gain));
   if(expected>-180&&Math.Abs(native[i]-expected)>.015)throw new Exception("Native response differs from independent reference.");
  }
  configurations++;
  // A bypassed response must be exactly zero at every point, preamp included.
  foreach(var v in settings.NativeResponse(rate,channel,true,127))if(v!=0)throw new Exception("Bypass response is not flat.");
 }
 Console.WriteLine("PASS: native response export, independent reference and bypass: "+configurations+" configurations.");}
 /// <summary>
 /// Whole slopes travel as integers, and fractional ones are scaled by 1000: 24 becomes 24, and
 /// 12.5 becomes 12500.
 /// </summary>
 internal static int SlopeWire(double value){return Math.Abs(value-Math.Round(value))<1e-6?(int)Math.Round(value):(int)Math.Round(value*1000);}
 /// <summary>
 /// Because valid slopes lie between 6 and 48, any scaled value is at least 6000, so 12500 reads
 /// back as 12.5 while 24 stays 24.
 /// </summary>
 internal static double SlopeRead(int value){return value<6000?value:value/1000.0;}
 /// <summary>
 /// The right dynamics are deep-copied so later right-channel edits do not reach the left bands.
 /// </summary>
 public void Link(){Array.Copy(Gain,RightGain,31);Array.Copy(Frequency,RightFrequency,31);Array.Copy(Q,RightQ,31);RightBandBypass=BandBypass;LinkDynamics();}
 /// <summary>
 /// NaN needs its own check because both comparisons are false for it.
 /// </summary>
 static void Range(double value,double low,double high){if(double.IsNaN(value)||double.IsInfinity(value)||value<low||value>high)throw new InvalidDataException("Preset contains an out-of-range value.");}
 static void ArrayRange(double[]values,double low,double high){if(values==null||values.Length!=31)throw new InvalidDataException("Preset must contain 31 bands.");foreach(var v in values)Range(v,low,high);}
 public void Validate(){
  // GainRange is checked before the gain arrays because their allowed bounds are plus or minus
  // GainRange.
  ValidateAdvanced();ValidateDynamics();ValidateBandRange();
  ArrayRange(Gain,-GainRange,GainRange);ArrayRange(RightGain,-GainRange,GainRange);ArrayRange(Frequency,20,20000);ArrayRange(RightFrequency,20,20000);ArrayRange(Q,.1,10);ArrayRange(RightQ,.1,10);
  Range(Preamp,-30,12);Range(HPFrequency,10,20000);Range(LPFrequency,20,24000);Range(HPSlope,6,48);Range(LPSlope,6,48);Range(WarmthDrive,0,18);Range(WarmthTone,-100,100);Range(WarmthMix,0,100);}
 public void Save(string path){Validate();using(var file=File.Create(path))new XmlSerializer(typeof(EqSettings)).Serialize(file,this);}
 public static void TestBypassPresets(){var original=new EqSettings{StereoLink=false,BandBypass=1u<<17,RightBandBypass=1u<<9};original.Gain[17]=6;original.Gain[18]=-3;original.RightGain[9]=5;
  // The test compares the bypassed preset with one whose bypassed gains are zeroed. It then
  // removes both mask elements from the saved XML to confirm that missing elements load as 0,
  // meaning all bands active.
  var path=Path.GetTempFileName();try{original.Save(path);var loaded=Load(path);if(loaded.BandBypass!=original.BandBypass||loaded.RightBandBypass!=original.RightBandBypass||loaded.Gain[17]!=6)throw new Exception("Per-band bypass preset failed.");
   var flat=original.Clone();flat.Gain[17]=0;flat.RightGain[9]=0;flat.BandBypass=flat.RightBandBypass=0;for(int c=0;c<2;c++){var a=original.NativeResponse(48000,c,false,127);var b=flat.NativeResponse(48000,c,false,127);for(int i=0;i<a.Length;i++)if(Math.Abs(a[i]-b[i])>1e-8)throw new Exception("Bypassed graph disagrees with native coefficients.");}
   var doc=new System.Xml.XmlDocument();doc.Load(path);foreach(string name in new[]{"BandBypass","RightBandBypass"}){var node=doc.SelectSingleNode("/EqSettings/"+name);node.ParentNode.RemoveChild(node);}doc.Save(path);loaded=Load(path);if(loaded.BandBypass!=0||loaded.RightBandBypass!=0)throw new Exception("Legacy preset did not default to enabled bands.");Console.WriteLine("PASS: bypass preset roundtrip, old XML compatibility and native response agreement.");}
  finally{File.Delete(path);}}
 /// <summary>
 /// The size limit applies to both formats, and the first line alone decides which parser runs.
 /// </summary>
 public static EqSettings Load(string path){if(new FileInfo(path).Length>4*1024*1024)throw new InvalidDataException("Preset file exceeds the 4 MB limit.");string firstLine;using(var reader=new StreamReader(path))firstLine=reader.ReadLine();
  // A legacy file has exactly 33 lines: the header, the preamp and 31 left gains, parsed with the
  // invariant culture. Link then copies the left channel to the right, and everything else keeps
  // its constructor default.
  if(firstLine=="Native31 preset v1"){var legacy=File.ReadAllLines(path);if(legacy.Length!=33)throw new InvalidDataException("Invalid legacy preset.");var result=new EqSettings();result.Preamp=double.Parse(legacy[1],CultureInfo.InvariantCulture);for(int i=0;i<31;i++)result.Gain[i]=double.Parse(legacy[i+2],CultureInfo.InvariantCulture);result.Link();result.Validate();return result;}
  // DTDs are refused and no external resolver is used. Elements missing from the XML keep the
  // constructor's values, which is how older presets get masks of zero.
  var settings=new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4*1024*1024};using(var reader=System.Xml.XmlReader.Create(path,settings)){var result=(EqSettings)new XmlSerializer(typeof(EqSettings)).Deserialize(reader);result.Validate();return result;}}
 public static void Test(){
  var original=new EqSettings{HPEnabled=true,LPEnabled=true,HPSlope=48,LPSlope=6,StereoLink=false,Preamp=3};
  original.Gain[17]=-2.5;original.Q[17]=.7;original.Frequency[17]=1100;original.RightGain[17]=5;
  string path=Path.GetTempFileName();try{original.Save(path);var loaded=Load(path);if(loaded.Q[17]!=.7||loaded.Frequency[17]!=1100||loaded.RightGain[17]!=5||loaded.StereoLink||loaded.HPSlope!=48||loaded.LPSlope!=6)throw new Exception("Extended preset roundtrip failed.");
   // Setting a gain on the clone must leave the original at 0, which proves the arrays are not
   // shared.
   var snapshot=original.Clone();snapshot.Gain[0]=5;if(original.Gain[0]!=0)throw new Exception("A/B snapshots share storage.");
   original.Q[0]=double.NaN;bool rejected=false;try{original.Validate();}catch(InvalidDataException){rejected=true;}if(!rejected)throw new Exception("Invalid Q accepted.");
   Console.WriteLine("PASS: extended preset roundtrip, independent A/B snapshots and invalid-value rejection.");}finally{File.Delete(path);}}
 void ValidateBandRange(){if(GainRange!=12&&GainRange!=18&&GainRange!=24)throw new InvalidDataException("Band gain range must be 12, 18 or 24 dB.");}
 /// <summary>
 /// The widest of 12, 18 or 24 covering the largest absolute gain on either channel is chosen: 12
 /// stays 12, 15 gives 18, and 19 gives 24.
 /// </summary>
 internal void InferGainRange(){double max=0;foreach(double[]g in new[]{Gain,RightGain})foreach(double v in g)max=Math.Max(max,Math.Abs(v));GainRange=max>18?24:max>12?18:12;}
}
