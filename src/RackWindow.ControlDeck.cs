/*
 * Builds and drives the lower control deck of the rack window, tracing clicks and value edits into
 * the selected dynamic band, the warmth stage, the A/B banks and bypass, and feeding the model
 * back into the deck. Five RackValue dials edit the selected band; the syncingDeck flag stops
 * their ValueChanged handlers from writing back while SyncDeckDynamics loads them. The
 * remembered-mode table keeps each band's cut or boost choice while its stage is off, using row 0
 * when stereo link is on. ShowSettings opens the tabbed settings dialog that ShowSettingsDialog
 * builds, and TestPro and ProSettingsTests check undo/redo and preset storage by throwing on the
 * first failure.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

internal partial class RackWindow : Form
{
    private void InitializeControlDeck()
    {
        // Per-dial ranges in the order threshold, ratio, maximum change, attack and release; for
        // example the attack dial runs from 0.1 to 200 ms on a logarithmic scale because field 3
        // satisfies field>=3.
        double[] minimum={-72,1,0,0.1,5},maximum={0,20,12,200,2000};
        string[] roles={"Dynamic threshold dBFS","Dynamic ratio","Dynamic maximum change dB","Dynamic attack milliseconds","Dynamic release milliseconds"};
        for(int index=0;index<5;index++)
        {
            // A for-loop variable is shared by every closure made in the loop, so this copy keeps
            // each handler bound to its own dial; without it all five handlers would see index 5.
            int field=index;
            RackValue control=new RackValue{Rotary=true,ReadoutInset=3,DialOffset=-6,Logarithmic=field>=3,Unit=new[]{"dBFS",":1","dB","ms","ms"}[field],Owner=this,DecimalPlaces=1,Minimum=(decimal)minimum[field],Maximum=(decimal)maximum[field],Increment=field==1?0.1M:field==3?0.1M:1,BackColor=Ink,ForeColor=Cyan,AccessibleName=roles[field]};
            inlineDynamic[field]=control; Controls.Add(control);
            tips.SetToolTip(control,"Drag vertically or wheel to adjust. Shift: fine. Double-click or Enter to type; Enter applies, Escape cancels.");
            // Focus and drag both bracket edits with BeginEditGesture and EndEditGesture, so a
            // whole drag or typed entry is grouped as one edit; TestPro checks that a drag leaves
            // one undo record.
            control.Enter+=(a,b)=>BeginEditGesture(); control.Leave+=(a,b)=>EndEditGesture(); control.GestureStart+=(a,b)=>BeginEditGesture(); control.GestureEnd+=(a,b)=>EndEditGesture();
            // The syncingDeck guard skips the write-back when SyncDeckDynamics sets Value in code;
            // without it, loading a band would write each field back and call Changed five times.
            control.ValueChanged+=delegate { if(syncingDeck) return; DynamicBand d=SelectedDynamics; double v=(double)control.Value; if(field==0)d.Threshold=v;if(field==1)d.Ratio=v;if(field==2)d.Range=v;if(field==3)d.Attack=v;if(field==4)d.Release=v; Changed(); };
        }
        // The dials must exist before they are synced and placed, which is why this runs after the
        // loop.
        SyncDeckDynamics(); LayoutControlDeck(); InitializeSettings();
    }

    private void PlaceDeck(Control control,float x,float y,float w,float h)
    {
        // The font grows with the window scale but never drops below 10, and ControlFont reuses
        // fonts in half-point steps. Both corners are mapped through ModuleDisplay first, so width
        // and height come from the mapped corners and not from w and h directly.
        control.Font=ControlFont(Math.Max(10,12*scale)); PointF topLeft=ModuleDisplay(new PointF(x,y)),bottomRight=ModuleDisplay(new PointF(x+w,y+h));
        control.SetBounds((int)(ox+topLeft.X*scale),(int)(oy+topLeft.Y*scale),(int)((bottomRight.X-topLeft.X)*scale),(int)((bottomRight.Y-topLeft.Y)*scale));
    }

    private void LayoutControlDeck()
    {
        // Layout can be requested before the dials are created, so it returns until the array is
        // filled.
        if(inlineDynamic[0]==null) return;
        // Dials sit 190 units apart from x=615, so their centres at 615+75+i*190 line up with the
        // captions DrawDynamicModule centres at 690+i*190.
        for(int i=0;i<5;i++) PlaceDeck(inlineDynamic[i],615+i*190,925,150,160);
    }

    private void SyncDeckDynamics()
    {
        // Returns early while a sync is already running, so a ValueChanged raised during loading
        // cannot start a nested sync.
        if(inlineDynamic[0]==null||syncingDeck) return;
        syncingDeck=true;
        try
        {
            DynamicBand d=SelectedDynamics;
            // An active mode is stored in the table so that switching the stage off and on later
            // brings back the same direction.
            if(d.Mode>0) rememberedDynamicMode[model.StereoLink?0:channel,selected]=d.Mode;
            double[] values={d.Threshold,d.Ratio,d.Range,d.Attack,d.Release};
            // These assignments raise ValueChanged, which the syncingDeck flag set above turns
            // into no-ops.
            for(int i=0;i<5;i++) inlineDynamic[i].Value=(decimal)values[i];
        }
        finally { syncingDeck=false; }
    }

    /// <summary>
    /// Checks run in priority order, so an engine error hides every other state. For example,
    /// attached, enabled, bypassed and active gives "BYPASSED", not "PROCESSING".
    /// </summary>
    private static string PathLabel(bool attached,bool active,bool enabled,bool bypass,int error)
    {
        if(error!=0) return "ENGINE ERROR";
        if(!attached) return "NOT ATTACHED";
        if(!enabled) return "ATTACHED · EQ OFF";
        if(bypass) return "BYPASSED";
        return active?"PROCESSING":"ATTACHED · IDLE";
    }

    private string CurrentPathLabel()
    {
        // The licence state takes precedence over all path states and picks one of three messages
        // depending on whether a publish error exists and whether the engine supports licensing.
        if(!LicenceAllowsProcessing) return licencePublishError==null?(audio==null||audio.SupportsLicensing?"LICENCE REQUIRED · BYPASSED":"LICENCE REQUIRED · RELOAD ENGINE"):"LICENCE ERROR · SETTINGS";
        // Audio counts as live when lastActivity is under 800 ms old; these engine notices only
        // appear while audio is flowing and never in preview.
        if(!preview&&audio!=null&&DateTime.UtcNow-lastActivity<TimeSpan.FromMilliseconds(800)&&!audio.SupportsLicensing) return "RELOAD ENGINE · WINDOWS 2.0";
        if(!preview&&audio!=null&&DateTime.UtcNow-lastActivity<TimeSpan.FromMilliseconds(800)&&audio.LicenceBypassed) return "LICENCE CHECK · BYPASSED";
        return PathLabel(audio!=null,DateTime.UtcNow-lastActivity<TimeSpan.FromMilliseconds(800),enabled,bypassed,audio==null?0:audio.InitError);
    }

    /// <summary>
    /// Returns the level-match line and checks licence, match availability, EQ enable and recent
    /// audio in that order before reading the match status.
    /// </summary>
    private string ComparisonState()
    {
        if(!LicenceAllowsProcessing) return "BYPASSED · LICENCE REQUIRED";
        if(preview||audio==null||!audio.LevelMatch) return "RMS MATCH OFF";
        if(!enabled) return "EQ OFF · MATCH INACTIVE";
        if(DateTime.UtcNow-lastActivity>=TimeSpan.FromMilliseconds(800)) return "WAITING FOR AUDIO · NOT VERIFIED";
        string[] states={"OFF","SETTLING","READY","NO SIGNAL","GAIN LIMIT","FROZEN"};
        // The status is clamped into 0..5 before indexing. The gain format uses its third section
        // for values that round to zero, so 0.03 prints "0.0" and -2.46 prints "-2.5".
        return states[Math.Max(0,Math.Min(5,audio.MatchStatus))]+"  ·  "+audio.MatchGainDb.ToString("+0.0;-0.0;0.0",CultureInfo.InvariantCulture)+" dB";
    }

    /// <summary>
    /// When the stage is off (mode 0), the remembered direction is shown instead, at least 1, so
    /// CUT lights by default for a band that was never set.
    /// </summary>
    private int DynamicDirection { get { return SelectedDynamics.Mode==0?Math.Max(1,rememberedDynamicMode[model.StereoLink?0:channel,selected]):SelectedDynamics.Mode; } }

    /// <summary>
    /// Stores the direction for the current band and channel row. It changes the live mode, and
    /// calls Changed, only when the stage is on; otherwise it only repaints.
    /// </summary>
    private void SetDynamicDirection(int mode)
    {
        rememberedDynamicMode[model.StereoLink?0:channel,selected]=mode;
        if(SelectedDynamics.Mode!=0){SelectedDynamics.Mode=mode;Changed();}else Invalidate();
    }

    private void RowPanel(Graphics g,float x,float y,float w)
    {
        // Draws a 233-unit-high panel with the surface inset by 4 on each side and a screw 18
        // units in from each side edge, at 20 and 214 units down.
        Panel(g,x,y,w,233,true);
        GraphiteSurface(g,new RectangleF(x+4,y+4,w-8,225));
        foreach(float sx in new[]{x+18,x+w-18})
            foreach(float sy in new[]{y+20,y+214}) Screw(g,sx,sy);
    }

    private void ToggleDynamicStage()
    {
        // Stereo link stores all remembered modes in row 0, so both channels share one remembered
        // direction.
        int stereoChannel=model.StereoLink?0:channel;
        DynamicBand d=SelectedDynamics;
        // Turning the stage off keeps its mode in the table before zeroing it; turning it on
        // restores that mode, or 1 when none was stored.
        if(d.Mode!=0){rememberedDynamicMode[stereoChannel,selected]=d.Mode;d.Mode=0;}else d.Mode=Math.Max(1,rememberedDynamicMode[stereoChannel,selected]);
        Changed();
    }

    private void DrawControlDeck(Graphics g)
    {
        // Later calls paint over earlier ones, so the preset strip drawn after the two modules
        // stays on top.
        Panel(g,48,1093,1576,59,false);
        DrawFaderPanelJoin(g);
        DrawMappedModule(g,4,DrawWarmthModule);
        DrawMappedModule(g,5,DrawDynamicModule);
        Panel(g,64,FooterPresetY,1548,46,false);
        TextAt(g,"PRESET",80,1112,14,White);
        // The A or B face is lit from bankIsB, and the rectangles match the hit tests in
        // ControlDeckClick.
        ButtonFace(g,"SAVE",451,1103,78,34,false); ButtonFace(g,"A",539,1103,48,34,!bankIsB); ButtonFace(g,"B",597,1103,48,34,bankIsB);
        Center(g,"⇆",673,1105,24,Muted,false); ButtonFace(g,"FLAT",701,1103,82,34,false); ButtonFace(g,"BYPASS",793,1103,110,34,bypassed);
        using(Pen divider=new Pen(Color.FromArgb(70,82,82))) g.DrawLine(divider,918,1106,918,1136);
        // The status line shows a notice for its six seconds, wrapped in smaller type to fit before
        // the limiter controls, then the path label, which reads "NO LIVE DEVICE" in preview.
        if(DateTime.UtcNow<noticeUntil){GraphicsState state=NaturalText(g,938,1100);try{using(SolidBrush b=new SolidBrush(Cyan))g.DrawString(status,DrawingFont(11),b,new RectangleF(0,0,240,44));}finally{g.Restore(state);}}
        else TextAt(g,preview?"NO LIVE DEVICE":CurrentPathLabel(),938,1112,14,Cyan);
        DrawAdvanced(g);
        DrawContinuousChassis(g);
    }

    private void DrawWarmthModule(Graphics g)
    {
        TextAt(g,"WARMTH",110,866,18,model.WarmthEnabled?Gold:White);
        ButtonFace(g,model.WarmthCompensate?"COMP ON":"COMP OFF",244,863,94,29,model.WarmthCompensate);
        DrawWarmthCompMeter(g);
        StageSwitch(g,490,862,model.WarmthEnabled);
        // The readouts and knobs are drawn 253 units lower, and the knobs a further 10 units up.
        // Restore puts back the transform that was saved before these shifts.
        GraphicsState saved=g.Save(); g.TranslateTransform(0,253);
        RackReadout(g,model.WarmthDrive.ToString("0.0",CultureInfo.InvariantCulture)+" dB","DRIVE",158,130,30);RackReadout(g,model.WarmthTone.ToString("+0;-0;0",CultureInfo.InvariantCulture)+" %","TONE",314,130,30);RackReadout(g,model.WarmthMix.ToString("0",CultureInfo.InvariantCulture)+" %","MIX",470,130,30);
        // Knob ids 8, 9 and 12 are the same ids that RowTwoWarmthKnob returns for clicks in these
        // positions.
        g.TranslateTransform(0,-10);RackKnob(g,8,158,new double[]{0,18},"dB");RackKnob(g,9,314,new double[]{-100,100},"DARK / BRIGHT");RackKnob(g,12,470,new double[]{0,100},"%");g.Restore(saved);
    }

    private void DrawDynamicModule(Graphics g)
    {
        TextAt(g,"DYNAMIC / "+(selected+1).ToString("00"),620,866,18,White);
        // Uses DynamicDirection rather than the raw mode, so the remembered direction stays lit
        // while the stage is off.
        ButtonFace(g,"CUT",1035,863,110,31,DynamicDirection==1);
        ButtonFace(g,"BOOST",1155,863,110,31,DynamicDirection==2);
        DrawDynamicGainMeter(g);
        StageSwitch(g,1530,862,SelectedDynamics.Mode!=0);
        string[] labels={"THRESHOLD / dBFS","RATIO / :1","MAX CHANGE / dB","ATTACK / ms","RELEASE / ms"};
        for(int i=0;i<5;i++) Center(g,labels[i],690+i*190,904,15,White,false);
    }

    private bool ControlDeckClick(PointF p)
    {
        // Clicks in the module area return false when no button is hit, so other handlers can
        // still take them.
        if(Hit(p,64,855,1548,233))
        {
            if(WarmthClick(p)) return true;
            if(Hit(p,1035,863,110,31)){SetDynamicDirection(1);return true;}
            if(Hit(p,1155,863,110,31)){SetDynamicDirection(2);return true;}
            if(Hit(p,1530,862,53,31)){ToggleDynamicStage();return true;}
            return false;
        }
        if(Hit(p,64,FooterPresetY,1548,46))
        {
            // The swap area 653..693 covers the ⇆ glyph drawn at 673. Bypass flips the flag and
            // goes through Changed like other edits.
            if(Hit(p,451,1103,78,34))SavePreset();else if(Hit(p,539,1103,48,34))SwitchBank(false);else if(Hit(p,597,1103,48,34))SwitchBank(true);else if(Hit(p,653,1103,40,34))SwapBanks();
            else if(Hit(p,701,1103,82,34))Flat();else if(Hit(p,793,1103,110,34)){bypassed=!bypassed;Changed();}
            // Any click inside the preset strip counts as handled, including one on empty space
            // between buttons.
            return true;
        }
        return false;
    }

    private int RowTwoWarmthKnob(PointF p)
    {
        // Knob centres are 158, 314 and 470. Each knob is hit through two rectangles, its readout
        // strip and its dial face, and -1 means no warmth knob was hit.
        for(int i=0;i<3;i++)
        {
            float x=158+i*156;
            if(Hit(p,x-65,929,130,38)||Hit(p,x-52,960,104,105)) return new[]{8,9,12}[i];
        }
        return -1;
    }

    private void InitializeSettings()
    {
        // Inserted at positions 0 and 1 so both entries head the existing context menu.
        context.Items.Insert(0,new ToolStripMenuItem("Settings…",null,(a,b)=>ShowSettings()));
        context.Items.Insert(1,new ToolStripMenuItem("Test signals…",null,(a,b)=>ShowTestSignals()));
    }

    /// <summary>
    /// Opens the settings dialog that ShowSettingsDialog builds, on the page initialSection.
    /// </summary>
    private void ShowSettings(string screenshot=null,int initialSection=0)
    {
        ShowSettingsDialog(initialSection);
    }

    internal void TestPro()
    {
        // Resets the model, both banks, the undo history and the selection to band 17 alone, so
        // the checks below start from a known flat state.
        model=new EqSettings();bankA=model.Clone();bankB=model.Clone();selected=17;Array.Clear(bandSelection,0,31);bandSelection[17]=true;ResetHistory();
        // Three knob steps inside one gesture should make a single undo record ending at gain 3,
        // which undo returns to 0.
        BeginEditGesture();SetKnob(2,1,true);SetKnob(2,2,true);SetKnob(2,3,true);EndEditGesture();
        if(undoEdits.Count!=1)throw new Exception("A drag created multiple undo records.");
        History(false);if(model.Gain[17]!=0)throw new Exception("Undo did not restore start of drag.");
        History(true);if(model.Gain[17]!=3)throw new Exception("Redo did not restore drag result.");
        // Starts a drag and undoes in the middle of it. Undo must end the drag, release mouse
        // capture and keep gain 3, discarding the step to 4.
        BeginEditGesture();dragging=true;drag=2;SetKnob(2,4,true);History(false);
        if(dragging||Capture||model.Gain[17]!=3)throw new Exception("Undo during a drag retained the old gesture.");
        SelectedDynamics.Mode=1;SelectedDynamics.Threshold=-32;Changed();History(false);
        if(SelectedDynamics.Mode!=0)throw new Exception("Undo failed to restore dynamic EQ.");
        History(true);if(SelectedDynamics.Mode!=1||SelectedDynamics.Threshold!=-32)throw new Exception("Dynamic EQ redo failed.");
        // A fresh edit after an undo must clear the redo stack.
        History(false);SetKnob(2,5,true);if(redoEdits.Count!=0)throw new Exception("Editing after undo retained obsolete redo state.");
        int count=undoEdits.Count;SelectBand(18,false);if(undoEdits.Count!=count)throw new Exception("Selection changed undo history.");
        // Averaging by power: half of 10^-6 plus half of 1 is about 0.5, and 10·log10(0.5) is
        // about -3.0103 dB. Averaging the dB values would give -30.
        float damped=AverageDb(-60,0,0.5);if(Math.Abs(damped+3.0103)>0.001)throw new Exception("Analyser averages dB instead of power.");
        // ClearAnalyserHold must return both holds to the -120 floor.
        inputDisplay[0]=-20;inputHold[0]=-10;outputHold[0]=-5;ClearAnalyserHold();
        if(inputHold[0]!=-120||outputHold[0]!=-120)throw new Exception("Peak hold reset failed.");
        bool dialogOpened=false;Show();
        // The timer ticks on the message loop of the modal dialog that EditDynamics opens. It
        // finds that dialog by title, selects index 1 in its combo boxes and stops itself before
        // clicking Apply, so Apply is pressed only once.
        using(Timer apply=new Timer{Interval=80}) { apply.Tick+=delegate { foreach(Form f in Application.OpenForms) if(f.Text.StartsWith("Dynamic EQ — band")) { dialogOpened=true; foreach(Control c in f.Controls) if(c is ComboBox)((ComboBox)c).SelectedIndex=1; apply.Stop(); foreach(Control c in f.Controls) if(c is Button&&c.Text=="Apply"){((Button)c).PerformClick();break;} break; } }; apply.Start();EditDynamics(); }
        if(!dialogOpened||SelectedDynamics.Mode!=1)throw new Exception("Actual dynamic EQ dialog failed to apply.");
        // Rendering the whole window to a bitmap runs the paint code, so an exception while
        // drawing the deck fails the test.
        ProSettingsTests();Show();Application.DoEvents();using(Bitmap image=new Bitmap(Width,Height))DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));
        Console.WriteLine("PASS: whole-drag undo/redo, dynamic undo, redo invalidation, selection purity, power averaging, peak reset and pro-control repaint.");
    }

    private static void ProSettingsTests()
    {
        // A new GUID-named folder under the temp path keeps each run's presets apart from earlier
        // runs and real presets.
        string directory=Path.Combine(Path.GetTempPath(),"Qurvature-ProTests-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
        try
        {
            PresetLibrary library=new PresetLibrary(directory);
            EqSettings saved=new EqSettings();saved.Dynamic[7].Mode=1;saved.Dynamic[7].Threshold=-36;saved.RightDynamic[9].Mode=2;
            library.Save("Vocal",saved);library.Save("Bass",new EqSettings());library.Favourite("Vocal");
            // Only "Vocal" is a favourite and matches "voc", so favourites-only search must return
            // one result.
            if(library.Find("voc",true).Length!=1)throw new Exception("Preset search/favourite filtering failed.");
            library.Rename("Vocal","Voice");PresetLibrary reloaded=new PresetLibrary(directory);
            if(!reloaded.IsFavourite("Voice")||reloaded.Load("Voice").Dynamic[7].Threshold!=-36)throw new Exception("Preset rename, favourites or dynamic persistence failed.");
            // Changing the clone must leave the source's threshold at -36, so the band objects
            // must not be shared.
            EqSettings snapshot=saved.Clone();snapshot.Dynamic[7].Threshold=-10;if(saved.Dynamic[7].Threshold!=-36)throw new Exception("Dynamic snapshots share storage.");
            // After Link, changing the left band must leave the right at -36, so Link must copy
            // values rather than share objects.
            saved.Link();saved.Dynamic[7].Threshold=-35;if(saved.RightDynamic[7].Threshold!=-36)throw new Exception("Linked dynamic settings share mutable objects.");
            library.SaveSession("Test-endpoint",saved);if(library.ReadSession("Test-endpoint").Dynamic[7].Threshold!=-35)throw new Exception("Session recall failed.");
            saved.Preamp=3;reloaded.Save("Voice",saved);if(reloaded.Load("Voice").Preamp!=3)throw new Exception("Preset overwrite failed.");
            // A NaN Q must be rejected with InvalidDataException, and the stored "Voice" must
            // still load with Preamp 3.
            EqSettings invalid=saved.Clone();invalid.Q[0]=double.NaN;bool preserved=false;try{reloaded.Save("Voice",invalid);}catch(InvalidDataException){preserved=true;}
            if(!preserved||reloaded.Load("Voice").Preamp!=3)throw new Exception("Failed save damaged the original preset.");
            EqSettings aRack=saved.Clone();aRack.Gain[5]=7;
            library.SaveRackSession("Test-endpoint",new RackSession{Current=saved.Clone(),A=aRack,B=saved.Clone(),BankB=true,Bypass=true,Selected=5,Channel=1});
            RackSession session=library.ReadRackSession("Test-endpoint");if(session.A.Gain[5]!=7||!session.BankB||!session.Bypass||session.Selected!=5||session.Channel!=1)throw new Exception("Complete A/B session recall failed.");
            string legacyPath=Path.Combine(directory,"Legacy.n31");saved.Save(legacyPath);
            // Removing both dynamic nodes from a saved file mimics a preset without dynamic data.
            // Loading it must leave the bands at mode 0.
            XmlDocument legacy=new XmlDocument();legacy.Load(legacyPath);foreach(string name in new[]{"Dynamic","RightDynamic"}){XmlNode node=legacy.SelectSingleNode("/EqSettings/"+name);node.ParentNode.RemoveChild(node);}legacy.Save(legacyPath);
            if(EqSettings.Load(legacyPath).Dynamic[7].Mode!=0)throw new Exception("Legacy preset enabled dynamic EQ.");
            // A name that climbs out of the library folder must be rejected with IOException.
            bool rejected=false;try{library.Save("..\\escape",saved);}catch(IOException){rejected=true;}if(!rejected)throw new Exception("Unsafe preset filename accepted.");
            reloaded.Delete("Voice");if(reloaded.Find("Voice",false).Length!=0||new PresetLibrary(directory).IsFavourite("Voice"))throw new Exception("Preset deletion/favourite cleanup failed.");
            Console.WriteLine("PASS: atomic preset save/overwrite, persistent search/favourites/rename/delete, sessions, dynamic clone isolation, legacy defaults and filename validation.");
        }
        finally { if(Path.GetFullPath(directory).StartsWith(Path.GetTempPath(),StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(directory).StartsWith("Qurvature-ProTests-"))Directory.Delete(directory,true); }
    }

    private Font ControlFont(float size)
    {
        // Sizes are clamped to 7..36 and keyed in half points, so 15 and 15.2 both map to key 30
        // and share one 15-point font.
        int key=(int)Math.Round(Clamp(size,7,36)*2);Font font;
        if(!controlFonts.TryGetValue(key,out font)){font=new Font("Segoe UI",key/2F);controlFonts.Add(key,font);}
        return font;
    }
}
