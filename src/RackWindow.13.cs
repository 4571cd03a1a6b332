/*
 * Shortcut handlers and the state holders for the rack window's UI self-tests. Each shortcut
 * handler changes a field, tries to save it with saveShortcut, and puts the old value back before
 * rethrowing if saving fails, so the field always matches what was saved. The slope test runs both
 * slope popups from a posted delegate. It stores any UI-thread exception in a shared holder and
 * always starts a close timer at the end. The frequency-entry handlers share one holder: one feeds
 * bad and then good text into the open dialog, and the other types a value and cancels.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Runtime.Versioning;
internal partial class RackWindow : Form
{
 sealed partial class ah {
  internal sealed partial class aq {
   public void mi () {
     // The flag is flipped before saving so that saveShortcut sees the new value; if saving
     // throws, the flag is restored and the exception still reaches the caller.
     bool old=shortcutEnabled; shortcutEnabled=!old; try{saveShortcut();}catch{shortcutEnabled=old;throw;}
   }
   public void mj () {
     // The handler returns true for every key. Escape clears the handler and keeps the old chord.
     // A chord that ValidShortcut rejects shows the message for six seconds and keeps listening.
     // An accepted chord is saved through mf.run, and the handler is cleared only if saving
     // succeeds; otherwise the previous chord comes back.
     mg.dialog.CaptureShortcut=keys=>{ if((keys&Keys.KeyCode)==Keys.Escape){mg.dialog.CaptureShortcut=null;mf.refresh();return true;} if(!DesktopIntegration.ValidShortcut(keys)){mf.actionError="Use Ctrl+Alt with a letter, number or F1–F11.";mf.errorUntil=DateTime.UtcNow.AddSeconds(6);mf.refresh();return true;} Keys previous=shortcutChord;shortcutChord=keys;mf.run(delegate{try{saveShortcut();mg.dialog.CaptureShortcut=null;}catch{shortcutChord=previous;throw;}});return true; }; mf.refresh();
   }
   public void mk () {
     // Resets the chord to Ctrl+Alt+Q, with the same restore-on-failure rule as the toggle.
     Keys old=shortcutChord; shortcutChord=Keys.Q|Keys.Control|Keys.Alt; try{saveShortcut();}catch{shortcutChord=old;throw;}
   }
   public void ml () {
     // The status uses the first case that applies: the error text until errorUntil passes, then
     // the listening prompt while a capture handler is set, then the preview notice, then the
     // default note. Gold marks only the error case.
     enabledButton.Text=shortcutEnabled?"SHORTCUT ON":"SHORTCUT OFF"; enabledButton.Active=shortcutEnabled; capture.Text=mg.dialog.CaptureShortcut!=null?"PRESS NEW SHORTCUT…":DesktopIntegration.ShortcutText(shortcutChord); status.ForeColor=DateTime.UtcNow<mf.errorUntil?Gold:Cyan; status.Text=DateTime.UtcNow<mf.errorUntil?mf.actionError:mg.dialog.CaptureShortcut!=null?"Listening for a shortcut. Escape cancels.":mf.ke.preview?"Design preview · changes are disabled.":"Uses the Windows desktop shortcut.";
   }
  }
 }
 sealed class at {
  public ah mr;
  public ag mt; public int section;
  public void mu (object param0, EventArgs param1) {
   mr.showPage(section);
  }
 }
 sealed class bd {
  public Exception failure;
  public RackWindow na;
  /// <summary>
  /// Keeps only the latest UI-thread exception, which the slope loop checks after each DoEvents.
  /// </summary>
  public void nb(object sender,ThreadExceptionEventArgs e){failure=e.Exception;}
 }
 sealed class be {
  public bd nc;
  public System.Windows.Forms.Timer closeTimer;
  public void nd(object param0,EventArgs param1){
    // The timer is stopped first so that a later tick cannot close the window a second time.
    closeTimer.Stop();
    nc.na.Close();
  }
  public void ne(object param0,EventArgs param1) {
   // BeginInvoke queues the run until the current message has finished.
   nc.na.BeginInvoke((MethodInvoker)delegate{
    try{
     // There are three rounds, each doing the low popup and then the high one. Item i must set
     // slope 6, 12, 24 or 48, and the same popup object must survive between uses.
     for(int round=0;round<3;round++)
      foreach(bool high in new[]{false,true}){
       for(int i=0;i<4;i++){
        nc.na.SlopeMenu(high,nc.na.TestPoint(high?300:1240,735));
        ContextMenuStrip popup=high?nc.na.highSlopeMenu:nc.na.lowSlopeMenu;
        popup.Items[i].PerformClick(); popup.Close(ToolStripDropDownCloseReason.ItemClicked);
        Application.DoEvents(); if(nc.failure!=null)throw new Exception("Slope popup raised a UI exception.",nc.failure);
        if(popup.IsDisposed||(high?nc.na.model.HPSlope:nc.na.model.LPSlope)!=new[]{6,12,24,48}[i])throw new Exception("Slope popup lifetime or selection failed.");
        // The menu is reopened at the same point, and the chosen item must now show the checkmark.
        nc.na.SlopeMenu(high,nc.na.TestPoint(high?300:1240,735)); if(!((ToolStripMenuItem)popup.Items[i]).Checked)throw new Exception("Slope menu checkmark is stale."); popup.Close(ToolStripDropDownCloseReason.AppClicked); Application.DoEvents();
       }}
    }catch(Exception ex){nc.failure=ex;}finally{closeTimer.Start();}
   }); 
  }
 }
 sealed class bo {
  public Exception failure;
  public bool opened;
  public RackWindow nt;
 }
 sealed class bp {
  public bo nu;
  public System.Windows.Forms.Timer timer;
  public void nv (object param0, EventArgs param1) {
   timer.Stop();
   // If several open forms have this name, the last one found is used.
   Form dialog=null; foreach(Form f in Application.OpenForms) if(f.Name=="BandFrequencyEntry")dialog=f;
   try{
    if(dialog==null)throw new Exception("Frequency-label dialog did not open.");nu.opened=true;
    TextBox value=(TextBox)dialog.Controls["BandFrequencyHz"];Button apply=(Button)dialog.Controls["ApplyBandFrequency"];
    if(dialog.Controls["BandFrequencyRange"].Text.Length==0)throw new Exception("Frequency limits missing.");
    // Each rejected entry must leave the dialog open, leave Frequencies[7] at 100 and show error
    // text.
    foreach(string rejected in new[]{"300","NaN","-5","abc"}){
     value.Text=rejected;apply.PerformClick();
     if(dialog.DialogResult!=DialogResult.None||nu.nt.Frequencies[7]!=100||dialog.Controls["BandFrequencyError"].Text.Length==0)throw new Exception("Invalid frequency accepted or dialog dismissed.");
    }
    // The valid value is applied last, and its effect is not checked in this handler.
    value.Text="110";apply.PerformClick();
   }catch(Exception ex){nu.failure=ex;if(dialog!=null)dialog.DialogResult=DialogResult.Cancel;}
  }
 }
 sealed class bq {
  public bo nw;
  public System.Windows.Forms.Timer timer;
  public void nx (object param0, EventArgs param1) {
   // Only the first matching dialog is edited and cancelled.
   timer.Stop(); foreach(Form dialog in Application.OpenForms) if(dialog.Name=="BandFrequencyEntry"){dialog.Controls["BandFrequencyHz"].Text="112";((Button)dialog.Controls["CancelBandFrequency"]).PerformClick();break;}
  }
 }
}
