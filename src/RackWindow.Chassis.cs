/*
 * Draws the rack chassis, slope and channel panels, and lets the user type values into rack
 * readouts, scroll slopes with optional detents, and pick which channel (L/R or mid/side) the
 * controls edit. Painting helpers share a lazily built static font cache and the form's model,
 * channel, scale and offset fields. Inline editing lays a TextBox over a readout; rackValueEditor
 * and editedKnob hold the open edit, and closingRackEditor blocks re-entry while it closes. The
 * test methods drive the real form through clicks, keys, wheel events and repaints, throw on the
 * first failed check, and print a PASS line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal partial class RackWindow:Form{
    /// <summary>
    /// Paints both rack ears, the inner rails, the screws and the mounting slots. When
    /// rackEarMaterial or skin is null, it draws vector fallbacks instead.
    /// </summary>
    private void DrawContinuousChassis(Graphics g){
        EnsureRackEarMaterial();
        foreach(float x in new[]{1f,1625f}){
            if(rackEarMaterial==null)Panel(g,x,1,46,DH-2f,false);
            else g.DrawImage(rackEarMaterial,new RectangleF(x,0,46,DH),new RectangleF(x<100?0:48,0,46,DH),GraphicsUnit.Pixel);
        }
        foreach(float x in new[]{48f,1609f}){
            GraphiteSurface(g,new RectangleF(x,1,15,DH-2f));
            // The gradient angle is 0° on the left rail and 180° on the right, so both rails are
            // darkest at their outer edge and mirror each other.
            using(var face=new LinearGradientBrush(new RectangleF(x,1,15,DH-2f),Color.FromArgb(3,5,5),Color.FromArgb(32,35,35),x==48f?0f:180f))g.FillRectangle(face,x,1,15,DH-2f);
        }
        foreach(float x in new[]{24f,1648f}){
            // Each skin screw is a 26×26 crop centred on (x,y); the source column is 11 for the
            // left ear and 1635 for the right.
            if(skin!=null)foreach(float y in new[]{118f,351f,857f,1094f})g.DrawImage(skin,new RectangleF(x-13,y-13,26,26),new RectangleF(x<100?11:1635,105,26,26),GraphicsUnit.Pixel);
            else foreach(float y in new[]{118f,351f,857f,1094f})Screw(g,x,y);
            // Each slot is a rounded 30×22 well filled near-black, then outlined with a 2 px rim
            // that runs from light at the top to dark at the bottom.
            foreach(float sy in MountingSlotY){
                using(var path=Round(new RectangleF(x-15,sy-11,30,22),11))
                {
                    using(var well=new SolidBrush(Color.FromArgb(3,5,5)))g.FillPath(well,path);
                    using(var rim=new LinearGradientBrush(new RectangleF(x-16,sy-12,32,24),Color.FromArgb(170,174,170),Color.FromArgb(35,38,37),90f))
                    using(var pen=new Pen(rim,2))g.DrawPath(pen,path);
                }
            }
        }
        Screw(g,68,12);Screw(g,1605,12);
    }
    private static void GraphiteSurface(Graphics g,RectangleF area){
        using(var panel=new SolidBrush(Color.FromArgb(31,34,34)))g.FillRectangle(panel,area);
        // Faint lines of alpha 13, drawn every 3 px, give the flat fill a brushed grain.
        using(var grain=new Pen(Color.FromArgb(13,220,220,210))){for(float y=area.Top;y<area.Bottom;y+=3f)g.DrawLine(grain,area.Left,y,area.Right,y);}
    }
    private static void DrawFaderPanelJoin(Graphics g){
        // An 11 px strip from y 600 to 611 spans x 64 to 1442. A dark line on its top edge and a
        // highlight 3 px lower make the seam between the panels.
        GraphiteSurface(g,new RectangleF(64,600,1378,11));
        using(var shadow=new Pen(Color.FromArgb(5,8,8),2))g.DrawLine(shadow,64,600,1442,600);
        using(var highlight=new Pen(Color.FromArgb(65,73,72)))g.DrawLine(highlight,64,603,1442,603);
    }
    private static void SquareButtonFace(Graphics g,RectangleF bounds,Color edge,bool highlighted){
        // Bounds under 2 px are skipped because the outline is drawn one pixel inside the width
        // and height.
        if(bounds.Width<2||bounds.Height<2)return;
        // Saving and restoring the state, even on an exception, keeps the caller's anti-aliasing
        // after SmoothingMode.None gives crisp square edges here.
        var state=g.Save();
        try{
            g.SmoothingMode=SmoothingMode.None;
            using(var face=new LinearGradientBrush(bounds,highlighted?Color.FromArgb(17,42,45):Color.FromArgb(12,19,20),Color.FromArgb(6,11,12),90f))g.FillRectangle(face,bounds);
            using(var pen=new Pen(highlighted?edge:Color.FromArgb(87,103,104)))g.DrawRectangle(pen,bounds.X,bounds.Y,bounds.Width-1,bounds.Height-1);
        }finally{g.Restore(state);}
    }
    private static void DisposeDrawingFonts(){
        // The cache is created on first use, so it may not exist yet.
        if(drawingFonts==null)return;
        foreach(Font font in drawingFonts.Values)font.Dispose();
        drawingFonts.Clear();
    }
    /// <summary>
    /// Returns a shared cached font, so callers must not dispose it. The key packs the size in
    /// 1/1024 px steps with a bold bit in bit 0. For example, 14 px regular gives 14·1024·2 =
    /// 28672, bold gives 28673, and key&gt;&gt;1 divided by 1024 gives back 14.
    /// </summary>
    private static Font DrawingFont(float size,bool bold=false){
        if(drawingFonts==null){
            drawingFonts=new Dictionary<int,Font>();
            // The exit handler is hooked only once, when the cache is first created.
            Application.ApplicationExit+=delegate{DisposeDrawingFonts();};
        }
        // NaN or infinite sizes become 14 before clamping, so the rounding and int cast always get
        // a finite number.
        if(float.IsNaN(size)||float.IsInfinity(size))size=14f;
        int key=(int)Math.Round(Clamp(size,6,48)*1024.0)*2+(bold?1:0);
        Font font;
        if(drawingFonts.TryGetValue(key,out font))return font;
        // Once 96 fonts are cached, the first entry the dictionary enumerates is removed and
        // disposed, so the count never goes past 96.
        if(drawingFonts.Count==96){
            int oldestKey=0;Font oldest=null;
            foreach(var entry in drawingFonts){oldestKey=entry.Key;oldest=entry.Value;break;}
            drawingFonts.Remove(oldestKey);oldest.Dispose();
        }
        font=new Font("Segoe UI",(key>>1)/1024f,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);
        drawingFonts.Add(key,font);
        return font;
    }
    /// <summary>
    /// Draws an arc as a polyline with segments of at most 3°. A 270° sweep gives ceil(90)+1 = 91
    /// points, and a 1° sweep gives the minimum of 2. Angles are in degrees and run clockwise from
    /// +x because y points down.
    /// </summary>
    private static void DrawKnobArc(Graphics g,Pen pen,float x,float y,float radius,float start,float sweep){
        if(sweep<=0.001f)return;
        int count=Math.Max(2,(int)Math.Ceiling(sweep/3f)+1);
        PointF[] points=new PointF[count];
        for(int i=0;i<count;i++){
            double angle=(start+sweep*i/(count-1))*Math.PI/180;
            points[i]=new PointF(x+(float)Math.Cos(angle)*radius,y+(float)Math.Sin(angle)*radius);
        }
        g.DrawLines(pen,points);
    }
    /// <summary>
    /// Catches paint exceptions through Application.ThreadException and compares the GDI object
    /// count (GetGuiResources flag 0) before and after. A growth of up to 15 objects is allowed.
    /// </summary>
    internal void TestRendering(){
        Exception paintFailure=null;
        ThreadExceptionEventHandler captureFailure=delegate(object sender,ThreadExceptionEventArgs e){paintFailure=e.Exception;};
        Application.ThreadException+=captureFailure;
        try{
        Show();Application.DoEvents();
        int before=GetGuiResources(Process.GetCurrentProcess().Handle,0);
        using(var bitmap=new Bitmap(250,60))
        using(var graphics=Graphics.FromImage(bitmap))
        for(int i=0;i<240;i++){
            // The client size cycles through 7 sizes, widths 1003 to 1213 and heights 565 to 685.
            // LayoutRack runs twice in a row to exercise layout at an unchanged size.
            ClientSize=new Size(1003+i%7*35,565+i%7*20);LayoutRack();LayoutRack();
            foreach(Control c in new Control[]{minimiseButton,closeButton,device,preset}){
                graphics.MeasureString(c.Text.Length==0?"Native31":c.Text,c.Font);
                // The snapshot is at least 1×1 because a Bitmap cannot have a zero dimension.
                using(var snapshot=new Bitmap(Math.Max(1,c.Width),Math.Max(1,c.Height)))c.DrawToBitmap(snapshot,new Rectangle(Point.Empty,snapshot.Size));
                c.Invalidate();c.Update();
            }
            Application.DoEvents();
            // A paint exception raised on the message loop is rethrown here as a test failure,
            // keeping its inner exception.
            if(paintFailure!=null)throw new Exception("Native control repaint failed.",paintFailure);
        }
        using(var knobBitmap=new Bitmap(1254,706))using(var g=Graphics.FromImage(knobBitmap))for(int i=0;i<600;i++){
            g.ResetTransform();g.Clear(Ink);g.ScaleTransform(.75f,.75f);
            // Values cycle from 0 to 1 in steps of 0.01. NaN, 0 and 1e-12 follow as edge inputs to
            // KnobFace.
            for(int j=0;j<6;j++)KnobFace(g,90+j*165,100,36,(i%101)/100.0,Cyan);
            KnobFace(g,90,220,36,double.NaN,Cyan);KnobFace(g,255,220,36,0,Cyan);KnobFace(g,420,220,36,1e-12,Cyan);
            // Every 30th of the 600 renders resizes and then minimises and restores the window,
            // which gives the 20 cycles the PASS line reports.
            if(i%30==0){ClientSize=new Size(1003+i%5,565);Application.DoEvents();WindowState=FormWindowState.Minimized;Application.DoEvents();WindowState=FormWindowState.Normal;Application.DoEvents();}
        }
        int after=GetGuiResources(Process.GetCurrentProcess().Handle,0);
        if(after-before>15)throw new Exception("Rendering leaked GDI objects: "+before+" -> "+after);
        // The window buttons must stay between design x 1457 and 1622, mapped to client pixels
        // through scale and ox.
        if(closeButton.Right>ox+1622*scale || minimiseButton.Left<ox+1457*scale)throw new Exception("Window buttons overlap rack ear.");
        if(controlFonts.Count>59)throw new Exception("Control font cache grew beyond its bound.");
        Console.WriteLine("PASS: 240 real-control resize/repaint cycles with repeated equal-size layout, 600 knob renders, 20 minimise/restore cycles; GDI objects "+before+" -> "+after+"; "+controlFonts.Count+" live control fonts, "+drawingFonts.Count+" bounded drawing fonts; buttons inside rack face.");
        Close();
        // Closing can still paint, so failures caught during shutdown are checked after Close.
        if(paintFailure!=null)throw new Exception("Control shutdown painting failed.",paintFailure);
        }finally{Application.ThreadException-=captureFailure;}
    }
    /// <summary>
    /// The third argument of SetKnob is true in the first numeric checks and false in the sweeps.
    /// </summary>
    private void TestSlopeControls(){
        model=new EqSettings();slopeSnap=false;
        SetKnob(6,18.7,true);SetKnob(7,31.2,true);
        if(model.HPSlope!=18.7||model.LPSlope!=31.2||EqSettings.SlopeRead(EqSettings.SlopeWire(18.7))!=18.7)throw new Exception("Continuous slope numeric/wire binding failed.");
        Point wheelAt=TestPoint(422,769);
        // One wheel notch is expected to move 18.7 to 19.2, the half-step that ScrolledSlope
        // samples for a step of 1.
        OnMouseWheel(new MouseEventArgs(MouseButtons.None,0,wheelAt.X,wheelAt.Y,120));
        if(model.HPSlope!=19.2)throw new Exception("Slope wheel binding failed.");
        // With detents on, 24.3 is within 0.7 of 24 and snaps to it. With detents off it stays at
        // 24.3.
        slopeSnap=true;SetKnob(6,24.3,true);
        if(model.HPSlope!=24)throw new Exception("Slope optional detent failed.");
        slopeSnap=false;SetKnob(6,24.3,true);
        if(model.HPSlope!=24.3)throw new Exception("Continuous slope is stuck to detents.");
        // The temp file is deleted even when the save/load roundtrip throws.
        string path=Path.GetTempFileName();
        try{
            model.Save(path);
            var loaded=EqSettings.Load(path);
            if(loaded.HPSlope!=24.3||loaded.LPSlope!=31.2)throw new Exception("Fractional slope preset persistence failed.");
        }finally{File.Delete(path);}
        // These loops run 16 sweeps. Each starts at the far limit (6 when rising, 48 when falling)
        // and must move one way only. At a step of 0.125 each move is at least 0.1, so 420 moves
        // cover 6 to 48, well within 900.
        foreach(bool snap in new[]{false,true})
        foreach(int knob in new[]{6,7})
        foreach(double step in new[]{-1,-.125,1,.125}){
            slopeSnap=snap;
            double value=step>0?6:48;
            for(int n=0;n<900;n++){
                double previous=value;
                value=ScrolledSlope(previous,step);
                if(step>0?value<previous:value>previous)throw new Exception("Slope wheel reversed direction.");
                if(previous>6&&previous<48&&value==previous)throw new Exception("Slope wheel stuck at detent.");
            }
            if(value!=(step>0?48:6))throw new Exception("Slope wheel did not reach boundary.");
            // A single scroll from the 24 detent must leave it, with or without snapping.
            SetKnob(knob,24,false);ScrollSlope(knob,step);
            if(step>0?KnobValue(knob)<=24:KnobValue(knob)>=24)throw new Exception("Slope control failed to leave detent.");
        }
        slopeSnap=false;model=new EqSettings();
        Console.WriteLine("PASS: continuous slope numeric/wheel controls, optional detents, fractional preset/wire roundtrip and monotonic HPF/LPF wheel sweeps with full and fractional wheel deltas.");
    }
    /// <summary>
    /// Maps a knob to its readout rectangle in design units. Indices 0, 1, 5 and 6 are 104 wide, 7
    /// to 9 are 130 wide, and the rest are 160. The last three sit on the lower row at y 929, 30
    /// high. For example, knob 2 is index 3, spanning x 718 to 878 and y 676 to 714. Unknown knobs
    /// return Empty, which contains no point.
    /// </summary>
    private RectangleF ValueReadout(int knob){
        if(knob==5)return new RectangleF(88,682,112,32);
        int[] knobs={0,6,1,2,3,4,7,8,9,12};
        float[] centers={310,422,608,798,988,1252,1364,158,314,470};
        for(int i=0;i<knobs.Length;i++){
            if(knobs[i]!=knob)continue;
            float width=i<2||i==5||i==6?104:i>=7?130:160;
            return new RectangleF(centers[i]-width/2,i>=7?929:676,width,i>=7?30:38);
        }
        return RectangleF.Empty;
    }
    private bool EditReadoutAt(PointF point){
        foreach(int knob in new[]{0,1,2,3,4,5,6,7,8,9,12}){
            // The first readout that contains the point wins, and returning true tells the caller
            // the click was consumed.
            if(ValueReadout(knob).Contains(point)){BeginRackValueEdit(knob);return true;}
        }
        return false;
    }
    private void BeginRackValueEdit(int knob){
        // Any open editor is cancelled first, and a drag in progress is dropped so the mouse no
        // longer moves a knob. BeginEditGesture is matched by EndEditGesture when the edit
        // finishes.
        FinishRackValueEdit(false);
        dragging=false;Capture=false;drag=-1;BeginEditGesture();
        editedKnob=knob;
        var bounds=ValueReadout(knob);
        // The text box is inset 4 px sideways and 3 px vertically inside the readout, then mapped
        // through ModuleDisplay, scale and ox/oy to client pixels.
        var topLeft=ModuleDisplay(new PointF(bounds.Left+4,bounds.Top+3));
        var bottomRight=ModuleDisplay(new PointF(bounds.Right-4,bounds.Bottom-3));
        // The text uses the invariant culture with up to six decimals, matching the invariant
        // parse in FinishRackValueEdit.
        var editor=new TextBox{Name="RackInlineValue",BorderStyle=BorderStyle.None,TextAlign=HorizontalAlignment.Center,BackColor=Ink,ForeColor=Cyan,Font=ControlFont(Math.Max(10,14*scale)),Text=KnobValue(knob).ToString("0.######",CultureInfo.InvariantCulture),AccessibleName="Edit value; Enter applies, Escape cancels"};
        rackValueEditor=editor;
        editor.SetBounds((int)(ox+topLeft.X*scale),(int)(oy+topLeft.Y*scale),Math.Max(24,(int)((bottomRight.X-topLeft.X)*scale)),editor.PreferredHeight);
        // Centres the box vertically inside the readout, but never moves it above the readout's
        // top.
        editor.Top+=(int)Math.Max(0,((bottomRight.Y-topLeft.Y)*scale-editor.PreferredHeight)/2);
        // Enter commits and Escape cancels; SuppressKeyPress stops the key from reaching the text
        // box.
        editor.KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Return||e.KeyCode==Keys.Escape){FinishRackValueEdit(e.KeyCode==Keys.Return);e.Handled=true;e.SuppressKeyPress=true;}};
        editor.Leave+=delegate{FinishRackValueEdit(false);};
        // Knob 1 takes its range from FrequencyLimits. FinishRackValueEdit uses the same rule, so
        // the tooltip matches what is accepted.
        double low=KnobLow(knob),high=KnobHigh(knob);if(knob==1)FrequencyLimits(out low,out high);
        tips.SetToolTip(editor,"Allowed: "+low.ToString("0.######",CultureInfo.InvariantCulture)+" to "+high.ToString("0.######",CultureInfo.InvariantCulture)+". Enter applies; Escape cancels.");
        Controls.Add(editor);editor.BringToFront();editor.Focus();editor.SelectAll();
    }
    private void FinishRackValueEdit(bool commit){
        // Removing and disposing the focused editor raises Leave, which calls this method again;
        // closingRackEditor turns that nested call into a no-op.
        if(rackValueEditor==null||closingRackEditor)return;
        var editor=rackValueEditor;
        double value=0;
        double low=KnobLow(editedKnob),high=KnobHigh(editedKnob);if(editedKnob==1)FrequencyLimits(out low,out high);
        // A rejected commit leaves the editor open, turns its text OrangeRed and selects it.
        // Accepted values lie in the inclusive range low to high.
        if(commit&&(!double.TryParse(editor.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out value)||double.IsNaN(value)||double.IsInfinity(value)||value<low||value>high)){editor.ForeColor=Color.OrangeRed;editor.SelectAll();return;}
        closingRackEditor=true;
        try{
            if(commit)SetKnob(editedKnob,value,false);
            // The fields are cleared before the control is removed, so any nested call sees no
            // open editor. The shared tooltip lets go of the editor before it is disposed.
            rackValueEditor=null;editedKnob=-1;Controls.Remove(editor);tips.SetToolTip(editor,null);editor.Dispose();EndEditGesture();Invalidate();
        }finally{closingRackEditor=false;}
    }
    /// <summary>
    /// For each of the 11 readouts it checks: a click opens the editor, 999999 is rejected and the
    /// editor stays open, a valid value applies and closes it, and a cancelled edit leaves the
    /// value alone. The finally block restores the model and mode.
    /// </summary>
    private void TestInlineReadouts(){
        var original=model.Clone();
        bool originalParametric=parametricMode;
        try{
            model=new EqSettings();selected=17;parametricMode=false;
            int[] knobs=new[]{0,1,2,3,4,5,6,7,8,9,12};
            double[] replacements=new[]{80,1100,-3,.7,14000,-4,18.7,31.2,8,-20,60};
            for(int n=0;n<knobs.Length;n++){
                int knob=knobs[n];var r=ValueReadout(knob);
                TestClick(r.X+r.Width/2,r.Y+r.Height/2);
                if(rackValueEditor==null||editedKnob!=knob)throw new Exception("Readout click did not start inline editing.");
                double old=KnobValue(knob);
                rackValueEditor.Text="999999";FinishRackValueEdit(true);
                if(rackValueEditor==null||KnobValue(knob)!=old)throw new Exception("Invalid inline value changed processing.");
                rackValueEditor.Text=replacements[n].ToString(CultureInfo.InvariantCulture);FinishRackValueEdit(true);
                if(rackValueEditor!=null||Math.Abs(KnobValue(knob)-replacements[n])>.001)throw new Exception("Inline value did not apply.");
                BeginRackValueEdit(knob);rackValueEditor.Text="0";FinishRackValueEdit(false);
                if(Math.Abs(KnobValue(knob)-replacements[n])>.001)throw new Exception("Cancelled inline value changed processing.");
            }
        }finally{FinishRackValueEdit(false);model=original;parametricMode=originalParametric;UpdateResponse();}
        Console.WriteLine("PASS: single-click inline editing, range rejection, apply and cancel across all 11 rack readouts.");
    }
    /// <summary>
    /// Clamps to 6 to 48. With detents on and Shift not held, a value within 0.7 of 6, 12, 24 or 48
    /// becomes that detent. Otherwise it rounds to 0.1, so 18.74 becomes 18.7.
    /// </summary>
    private double AdjustSlope(double value,bool allowSnap=true){
        value=Clamp(value,6,48);
        if(allowSnap&&slopeSnap&&(ModifierKeys&Keys.Shift)==0)foreach(double detent in new[]{6d,12d,24d,48d})if(Math.Abs(value-detent)<.7)return detent;
        return Math.Round(value*10)/10;
    }
    private void ScrollSlope(int knob,double step){
        if(step!=0)SetKnob(knob,ScrolledSlope(KnobValue(knob),step),false);
    }
    /// <summary>
    /// Each cut filter has one popup, built on first use and shown again afterwards. The check mark
    /// follows the current slope on every showing, and a choice is set through SetKnob like a
    /// scrolled slope.
    /// </summary>
    private void SlopeMenu(bool highPass,Point clientPoint){
        int[] slopes={6,12,24,48};
        ContextMenuStrip menu=highPass?highSlopeMenu:lowSlopeMenu;
        if(menu==null){
            menu=new ContextMenuStrip();
            foreach(int slope in slopes){menu.Items.Add(new ToolStripMenuItem(slope+" dB/octave",null,delegate{SetKnob(highPass?6:7,slope,false);}));}
            if(highPass)highSlopeMenu=menu;else lowSlopeMenu=menu;
        }
        double current=highPass?model.HPSlope:model.LPSlope;
        for(int i=0;i<slopes.Length;i++)((ToolStripMenuItem)menu.Items[i]).Checked=current==slopes[i];
        menu.Show(this,clientPoint);
    }
    /// <summary>
    /// Moves half the step, then tries to snap. If snapping does not move in the step's direction,
    /// it keeps the unsnapped half-step. If that does not move either, it nudges 0.1. Example:
    /// snapping from 24 with step 1, 24.5 snaps back to 24, so 24.5 is kept. With step 0.02 from
    /// 18.7, 18.71 rounds back to 18.7, so 18.8 is used. At 48 every option clamps to 48.
    /// </summary>
    private double ScrolledSlope(double current,double step){
        if(step==0)return current;
        // Sample the half-detent boundary so optional detents can be
        // crossed by both whole and fractional wheel deltas.
        double boundary=AdjustSlope(current+step*.5,false);
        double result=AdjustSlope(boundary,true);
        if(step>0?result<=current:result>=current)result=boundary;
        if(step>0?result<=current:result>=current)result=AdjustSlope(current+Math.Sign(step)*.1,false);
        return result;
    }
    private void DrawSlopeControls(Graphics g){
        for(int i=0;i<2;i++){
            // The high-pass panel (knob 6) is 140 wide at x 240, and the low-pass panel (knob 7)
            // is 120 wide at x 1191.
            float x=i==0?240f:1191f,width=i==0?140:120f,center=x+width/2;
            var panel=new RectangleF(x-2,655,width+4,182);
            if(skin!=null)g.DrawImage(skin,panel,new RectangleF(385,panel.Top,8,panel.Height),GraphicsUnit.Pixel);
            else using(var face=new SolidBrush(Color.FromArgb(31,34,34)))g.FillRectangle(face,panel);
            Center(g,"SLOPE",center,665,13,White,false);
            Display(g,(i==0?model.HPSlope:model.LPSlope).ToString("0.#",CultureInfo.InvariantCulture),x,691,width,35);
            KnobFace(g,center,779,27,KnobPosition(i==0?6:7,i==0?model.HPSlope:model.LPSlope),Cyan);
            foreach(double detent in new[]{6d,12d,24d,48d}){
                // Each detent label sits 46 px from the knob centre on a 270° arc that starts at
                // 135°, with 6 to 48 mapped linearly onto it. For example, 24 lands at 135 +
                // 270·18/42 ≈ 250.7°.
                float a=(float)((135+270*(detent-6)/42)*Math.PI/180);
                Center(g,detent.ToString("0"),center+(float)Math.Cos(a)*46,773+(float)Math.Sin(a)*46,10,Muted,false);
            }
            Center(g,"dB/oct",center,822,11,White,false);
        }
    }
    private void SelectChannel(int value){
        // Selection is ignored while stereo is linked. Otherwise audition stops, the snapped
        // frequency and peak candidates are cleared, and the response is recomputed for the new
        // channel.
        if(model.StereoLink)return;
        StopAudition();
        channel=value;snappedFrequency=0;peakCandidates=new float[0,2];TouchBoundaries();UpdateResponse();Invalidate();
    }
    private bool ChannelClick(PointF point){
        if(LeftChannelButton.Contains(point)){SelectChannel(0);return true;}
        if(RightChannelButton.Contains(point)){SelectChannel(1);return true;}
        return false;
    }
    private void DrawChannelControls(Graphics g){
        var panel=new RectangleF(937,615,170,32);
        if(skin!=null)g.DrawImage(skin,panel,new RectangleF(385,panel.Top,8,panel.Height),GraphicsUnit.Pixel);
        else using(var face=new SolidBrush(Color.FromArgb(31,34,34)))g.FillRectangle(face,panel);
        TextAt(g,"EDIT",939,625,10,Muted,false);
        for(int i=0;i<2;i++){
            RectangleF r=i==0?LeftChannelButton:RightChannelButton;
            // When linked, both buttons are active and cyan. Otherwise the selected button is gold
            // and the other is muted.
            bool active=model.StereoLink||channel==i;
            Color accent=active?model.StereoLink?Cyan:Gold:Muted;
            SquareButtonFace(g,r,accent,active);
            Center(g,model.MidSide?i==0?"MID":"SIDE":i==0?"L":"R",r.X+r.Width/2,r.Y+4,16,accent,true);
        }
    }
    private void TestChannelControls(){
        // Gives the left and right banks different values for band 17, then checks the values the
        // controls show after clicking the right button at (1071,631) and the left at (1001,631).
        model=new EqSettings{StereoLink=false};channel=0;selected=17;
        model.Gain[17]=-3;model.RightGain[17]=6;model.RightFrequency[17]=1100;model.RightQ[17]=.7;
        UpdateResponse();
        var before=model.Clone();
        TestClick(1071,631);
        if(channel!=1||Gains[17]!=6||Frequencies[17]!=1100||Qs[17]!=.7)throw new Exception("Right channel control did not select right parameters.");
        TestClick(1001,631);
        if(channel!=0||Gains[17]!=-3)throw new Exception("Left channel control failed.");
        // A click on the meter label area must not change the edit channel.
        TestClick(1578,119);
        if(channel!=0)throw new Exception("Meter label still changes edit channel.");
        if(model.Gain[17]!=before.Gain[17]||model.RightGain[17]!=before.RightGain[17]||model.RightFrequency[17]!=before.RightFrequency[17]||model.RightQ[17]!=before.RightQ[17])throw new Exception("Channel selection changed EQ parameters.");
        model.StereoLink=true;channel=0;TestClick(1071,631);
        if(channel!=0)throw new Exception("Linked stereo allowed independent channel selection.");
        model.StereoLink=false;
        OnKeyDown(new KeyEventArgs(Keys.R));
        if(channel!=1)throw new Exception("R keyboard selection failed.");
        OnKeyDown(new KeyEventArgs(Keys.L));
        if(channel!=0)throw new Exception("L keyboard selection failed.");
        using(var activeLeft=new Bitmap(Width,Height))using(var activeRight=new Bitmap(Width,Height)){
            channel=0;UpdateResponse();DrawToBitmap(activeLeft,new Rectangle(Point.Empty,activeLeft.Size));
            channel=1;UpdateResponse();DrawToBitmap(activeRight,new Rectangle(Point.Empty,activeRight.Size));
            // Both regions must render pixel-identical for the left and right channels; TestPoint
            // maps their design corners to bitmap pixels.
            foreach(RectangleF staticRegion in new[]{new RectangleF(1465,104,138,31),new RectangleF(388,620,173,25)}){
                Point topLeft=TestPoint(staticRegion.Left,staticRegion.Top),bottomRight=TestPoint(staticRegion.Right,staticRegion.Bottom);
                for(int y=topLeft.Y;y<bottomRight.Y;y++)for(int x=topLeft.X;x<bottomRight.X;x++)if(activeLeft.GetPixel(x,y)!=activeRight.GetPixel(x,y))throw new Exception("Channel selection overpainted the static meter/title region.");
            }
        }
        model=new EqSettings();channel=0;UpdateResponse();
        Console.WriteLine("PASS: body L/R mouse/keyboard controls, bank parameters, selection purity, stereo-link guard and pixel-identical meter/title regions across channel changes.");
    }
    private int FrequencyLabelAt(PointF p){
        // A point outside the label strip passed to Hit gives -1. Otherwise the slot is
        // round((x−125)/41.5), so x = 208 gives slot 2, which BandAtSlot maps to a band.
        if(!Hit(p,105,572,1289,28))return -1;
        return BandAtSlot((int)Math.Round((p.X-125)/41.5));
    }
    internal void RenderChannelPreview(string path,int value){
        // Unlinks stereo and sets channel directly, without SelectChannel's side effects, then
        // shows the form so DrawToBitmap captures it as a PNG before closing.
        model.StereoLink=false;channel=value;UpdateResponse();Show();Application.DoEvents();
        using(var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));bitmap.Save(path,ImageFormat.Png);}
        Close();
    }
}
