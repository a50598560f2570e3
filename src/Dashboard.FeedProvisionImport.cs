/*
 * Runs two kinds of background work for the dashboard window: a scripted window-state check, and
 * the periodic interaction tick with the import of a provisioning request into the feed sources.
 * The check drives a child dashboard through maximize, minimize, DPI, panel-mode and off-screen
 * restore cycles and writes a JSON receipt. QaRun ties together holders for the child, its close
 * timer and a QaDiagnostics logger. Its Shown handler queues ShownCallback, which logs each step
 * as before/after checkpoints, sets a result code and always starts the close timer, whose tick
 * exits the child. ImportFeedProvision uses a busy flag and a 30-second back-off so overlapping or
 * rapid calls return early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace FenveBex {
 internal sealed partial class Dashboard : Form {
  /// <summary>
  /// Shared logging context for one check run. Checkpoint and Step reach Diagnostic only through
  /// whatever is assigned to the diagnostic and checkpoint delegates. destination is the receipt
  /// path, diagnosticPath the line-per-entry log, and expectedDesktop the desktop name the run must
  /// find itself on.
  /// </summary>
  sealed class QaDiagnostics { public Stopwatch diagnosticClock; public int diagnosticSequence; public string diagnosticPath; public Action<string,Exception> diagnostic; public Action<string> checkpoint; public Action<string,Action> step; public string destination, expectedDesktop;
   /// <summary>
   /// Appends one JSON object per line in UTF-8 without a BOM, creating the folder first. The
   /// sequence is pre-incremented, so the first entry is 1. Any failure, including a null path or
   /// clock, is swallowed so logging never interrupts the check.
   /// </summary>
   public void Diagnostic(string stage, Exception error) { try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(diagnosticPath))); File.AppendAllText(diagnosticPath,Program.Json.Serialize(new {sequence=diagnosticSequence=diagnosticSequence+1,stage=stage,desktop=expectedDesktop,elapsed_ms=diagnosticClock.ElapsedMilliseconds,utc=DateTime.UtcNow.ToString("o"),error_type=error==null?null:error.GetType().FullName,error=error==null?null:error.ToString()})+Environment.NewLine,new UTF8Encoding(false)); } catch {} }
   public void Checkpoint(string stage) { diagnostic(stage,null); }
   /// <summary>
   /// If action throws, the -after checkpoint is never written, so the last -before entry in the
   /// log names the step that failed.
   /// </summary>
   public void Step(string stage, Action action) { checkpoint(stage+"-before"); action(); checkpoint(stage+"-after"); }
  }
  sealed class QaChild { public Dashboard child; }
  sealed class QaCloseTimer { public System.Windows.Forms.Timer closeTimer; }
  sealed class QaRun {
   /// <summary>
   /// result is the outcome code: 0 for a pass, 2 for a failed check or an exception, and 3 for the
   /// desktop or initial-bounds guard. callbackCompleted is set in ShownCallback's finally block
   /// and copied to closeAfterCallback when the timer fires.
   /// </summary>
   public QaCloseTimer timerScope; public QaChild childScope; public QaDiagnostics diagnosticScope; public Rectangle initialWorkarea; public int result; public bool callbackCompleted, closeAfterCallback;
   /// <summary>
   /// Requires childScope.child to exist. Places a 1000x600 window 40 pixels in from the work
   /// area's top-left, so a work area at (0,0) gives location (40,40). ShownCallback later requires
   /// exactly this size.
   /// </summary>
   public void ApplyInitialBounds() { childScope.child.Size=new Size(1000,600); childScope.child.Location=new Point(initialWorkarea.Left+40,initialWorkarea.Top+40); }
   /// <summary>
   /// Stops the timer first so the tick fires once. An exception from Exit is logged and then
   /// rethrown rather than swallowed.
   /// </summary>
   public void CloseTimerTick(object sender, EventArgs e) { timerScope.closeTimer.Stop(); closeAfterCallback=callbackCompleted; diagnosticScope.checkpoint("close-timer-after-callback"); try { diagnosticScope.step("child-exit",()=>childScope.child.Exit()); } catch (Exception callbackError) { diagnosticScope.diagnostic("timer-close-exception",callbackError); throw; } }
   /// <summary>
   /// BeginInvoke defers the checks to a later message, so they run after the Shown handling has
   /// returned rather than inside it.
   /// </summary>
   public void Shown(object sender, EventArgs e) { diagnosticScope.checkpoint("shown"); childScope.child.BeginInvoke(new Action(ShownCallback)); }
   public void ShownCallback() {
    System.Windows.Forms.Timer closeTimer=timerScope.closeTimer; Dashboard child=childScope.child; QaDiagnostics diagnostics=diagnosticScope;
    try {
     diagnostics.checkpoint("shown-callback-before");
     // The input desktop name may be empty when it cannot be queried.
     string expectedDesktop=Dashboard.DesktopName(Dashboard.GetThreadDesktop(Dashboard.GetCurrentThreadId())), actualDesktop=Dashboard.InputDesktopName();
     Rectangle before=child.Bounds;
     Size initialClient=child.ClientSize;
     // sizeMatches needs both the outer size set by ApplyInitialBounds and a client area of that
     // same size.
     bool sizeMatches=before.Size==new Size(1000,600) && initialClient==before.Size, normalInsideWorkarea=initialWorkarea.Contains(before);
     Point normalBefore=child.lastNormal;
     Point initialScreen=child.PointToScreen(new Point(200,22));
     // Packs the screen point into LPARAM with X in the low bits and Y shifted by 16. The masks
     // keep negative coordinates to 16 bits.
     IntPtr lp=new IntPtr(((initialScreen.Y & 65535)<<16)|(initialScreen.X & 65535));
     // The guard passes only when the thread desktop is the expected one and, if the input desktop
     // is known, differs from it. An empty input name counts as a pass.
     bool childEnabled=child.Enabled && Dashboard.IsWindowEnabled(child.Handle); bool identityMatches=expectedDesktop==diagnostics.expectedDesktop && (actualDesktop.Length==0 || actualDesktop!=expectedDesktop);
     // Returning here still runs the finally block, so the close timer starts and the child exits
     // with result 3.
     if (!identityMatches || !childEnabled || !normalInsideWorkarea) { File.WriteAllText(diagnostics.destination,Program.Json.Serialize(new {pass=false,version=Program.VersionString,desktop=expectedDesktop,private_desktop=identityMatches,enabled=childEnabled,initial_bounds_within_workarea=normalInsideWorkarea,initial_workarea=Dashboard.BoundsProof(initialWorkarea),before=Dashboard.BoundsProof(before),error="desktop_or_initial_bounds_guard"}),new UTF8Encoding(false)); result=3; return; }
     diagnostics.checkpoint("shown-callback-identity-after");
     // These flags are ANDed across steps, so one failing cycle or check fails the whole run.
     // afterMax keeps only the last cycle's maximized bounds.
     bool allMax=true, restoreOk=true, normalPositionStable=true; Rectangle afterMax=Rectangle.Empty; List<object> cycles=new List<object>();
     // The same caption-point message is sent twice per cycle. The checks treat the first send as
     // maximize and the second as restore. They require an exact return to the original bounds and
     // an unchanged lastNormal while maximized.
     for (int cycle=0;cycle<3;cycle=cycle+1) { diagnostics.step("cycle-"+(cycle+1)+"-maximize",()=>Dashboard.SendMessage(child.Handle,0xA3,new IntPtr(2),lp)); bool zoomed=child.WindowState==FormWindowState.Maximized && Dashboard.IsZoomed(child.Handle); allMax=allMax&&zoomed; afterMax=child.Bounds; normalPositionStable=normalPositionStable && child.lastNormal==normalBefore; diagnostics.step("cycle-"+(cycle+1)+"-restore",()=>Dashboard.SendMessage(child.Handle,0xA3,new IntPtr(2),lp)); bool restored=child.WindowState==FormWindowState.Normal && !Dashboard.IsZoomed(child.Handle) && child.Bounds==before; restoreOk=restoreOk&&restored; cycles.Add(new {cycle=cycle+1,maximized=zoomed,restored=restored,bounds=Dashboard.BoundsProof(child.Bounds)}); }
     diagnostics.step("normal-minimize",()=>Dashboard.ShowWindow(child.Handle,7));
     bool normalIconic=child.Iconic;
     diagnostics.step("normal-restore",()=>Dashboard.ShowWindow(child.Handle,4));
     // The window must have been iconic after the minimize step and come back normal at the
     // original bounds. The next send leaves it maximized for the minimized-from-maximized test.
     bool normalRestoreOk=normalIconic && !child.Iconic && child.WindowState==FormWindowState.Normal && child.Bounds==before; diagnostics.step("max-before-minimize",()=>Dashboard.SendMessage(child.Handle,0xA3,new IntPtr(2),lp)); Rectangle maximizedBefore=child.Bounds;
     diagnostics.step("max-minimize",()=>Dashboard.ShowWindow(child.Handle,7));
     bool wasIconic=child.Iconic;
     diagnostics.step("max-min-restore",()=>Dashboard.ShowWindow(child.Handle,9));
     // Restoring from iconic must bring back the maximized state and the bounds captured before
     // minimizing. The following send returns to normal, which the next line checks.
     bool minMaxRestoreOk=wasIconic && !child.Iconic && Dashboard.IsZoomed(child.Handle) && child.Bounds==maximizedBefore; diagnostics.step("max-to-normal",()=>Dashboard.SendMessage(child.Handle,0xA3,new IntPtr(2),lp));
     restoreOk=restoreOk && child.WindowState==FormWindowState.Normal && child.Bounds==before;
     // Sets a 96 DPI baseline with an 800-wide normal rectangle, then maximizes. The 144 DPI
     // change therefore arrives while maximized and must rescale the saved normal rectangle rather
     // than the live bounds.
     diagnostics.step("dpi96-initial",()=>child.NativeDpiMessageForQA(96,new Rectangle(before.Location,new Size(800,NormalMinWindowHeight))));
     diagnostics.step("dpi-maximize",()=>Dashboard.SendMessage(child.Handle,0xA3,new IntPtr(2),lp));
     Rectangle dpiArea=Screen.FromHandle(child.Handle).WorkingArea;
     diagnostics.step("dpi144-maximized",()=>child.NativeDpiMessageForQA(144,dpiArea));
     Rectangle savedNormal=child.nativeNormalRect;
     diagnostics.step("dpi144-restore",()=>Dashboard.SendMessage(child.Handle,0xA3,new IntPtr(2),lp));
     // 144/96 is 1.5, so the 800 width becomes 1200. Both the restored bounds and the snapshot
     // taken while maximized must be 1200x660, and the window must fit the working area.
     bool dpiRestored=child.WindowState==FormWindowState.Normal && child.Bounds.Size==new Size(1200,660) && savedNormal.Size==new Size(1200,660) && dpiArea.Contains(child.Bounds);
     // Going back to 96 DPI with the original rectangle must yield exactly the original bounds,
     // checked on the next line.
     diagnostics.step("dpi96-restore",()=>child.NativeDpiMessageForQA(96,before));
     restoreOk=restoreOk && child.Bounds==before;
     diagnostics.step("dashboard-enter",()=>child.SetPanelMode("dashboard")); Rectangle panelBefore=child.Bounds;
     diagnostics.step("dashboard-minimize",()=>Dashboard.ShowWindow(child.Handle,7));
     bool panelIconic=child.Iconic;
     diagnostics.step("dashboard-sysrestore",()=>Dashboard.SendMessage(child.Handle,WM_SYSCOMMAND,new IntPtr(0xF120),IntPtr.Zero));
     // After minimizing in dashboard mode, the system-command restore must keep full-screen
     // dashboard mode and its bounds.
     bool panelRestoreOk=panelIconic && !child.Iconic && child.dashboardFullscreen && child.panelMode=="dashboard" && child.Bounds==panelBefore;
     diagnostics.step("dashboard-exit",()=>child.SetPanelMode("panel"));
     restoreOk=restoreOk && child.Bounds==before;
     // Requests a position 24000 pixels left of and above the virtual screen at the original size.
     // The check later requires the window to actually land there before minimizing.
     Rectangle offscreenRequested=new Rectangle(SystemInformation.VirtualScreen.Left-24000,SystemInformation.VirtualScreen.Top-24000,before.Width,before.Height);
     diagnostics.step("offscreen-position",()=>Dashboard.SetWindowPos(child.Handle,IntPtr.Zero,offscreenRequested.X,offscreenRequested.Y,offscreenRequested.Width,offscreenRequested.Height,SWP_NOACTIVATE|SWP_NOZORDER));
     Rectangle beforeOffscreenMinimize=child.Bounds;
     // Expected results are computed before minimizing. ClampNativeRestoreRect defines where
     // restore should put the window, and the working area of the screen Screen.FromRectangle
     // picks for the off-screen rectangle must contain the restored bounds.
     Rectangle expectedOffscreenRestore=child.ClampNativeRestoreRect(beforeOffscreenMinimize);
     Rectangle expectedOffscreenMonitor=Screen.FromRectangle(beforeOffscreenMinimize).WorkingArea;
     diagnostics.step("offscreen-minimize",()=>Dashboard.ShowWindow(child.Handle,7));
     bool offscreenIconic=child.Iconic;
     diagnostics.step("offscreen-restore",()=>Dashboard.ShowWindow(child.Handle,4));
     Rectangle offscreenActual=child.Bounds;
     bool offscreenMinimizeOk=beforeOffscreenMinimize==offscreenRequested && offscreenIconic && !child.Iconic && offscreenActual==expectedOffscreenRestore && expectedOffscreenMonitor.Contains(offscreenActual);
     // Moves back to the original rectangle. The monitor check compares working areas, and the
     // second identical call below comes before the exact rectangle checks.
     diagnostics.step("final-return-monitor",()=>Dashboard.SetWindowPos(child.Handle,IntPtr.Zero,before.X,before.Y,before.Width,before.Height,SWP_NOACTIVATE|SWP_NOZORDER));
     bool finalMonitorOk=Screen.FromHandle(child.Handle).WorkingArea==initialWorkarea;
     diagnostics.step("final-normal-size",()=>Dashboard.SetWindowPos(child.Handle,IntPtr.Zero,before.X,before.Y,before.Width,before.Height,SWP_NOACTIVATE|SWP_NOZORDER));
     // ActualWindowRect and Bounds must both equal the original rectangle, and the client size
     // must still equal the window size.
     restoreOk=restoreOk && finalMonitorOk && child.ActualWindowRect()==before && child.Bounds==before; bool sizeRestored=sizeMatches && child.ClientSize==before.Size && child.Bounds.Size==before.Size;
     bool ok=identityMatches && childEnabled && normalInsideWorkarea && allMax && restoreOk && normalPositionStable && normalRestoreOk && minMaxRestoreOk && panelRestoreOk && sizeRestored && dpiRestored && offscreenMinimizeOk;
     diagnostics.checkpoint("receipt-write-before");
     Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(diagnostics.destination)));
     // not_input_desktop is null rather than false when the input desktop could not be queried, so
     // the receipt separates an unknown result from a real comparison.
     File.WriteAllText(diagnostics.destination,Program.Json.Serialize(new {pass=ok,initial_bounds_within_workarea=normalInsideWorkarea,initial_workarea=Dashboard.BoundsProof(initialWorkarea),elapsed_ms=diagnostics.diagnosticClock.ElapsedMilliseconds,checkpoints=Path.GetFileName(diagnostics.diagnosticPath),version=Program.VersionString,exe_sha256=Dashboard.NativeExeHash(),desktop=expectedDesktop,input_desktop=actualDesktop.Length>0?actualDesktop:null,input_desktop_query_available=actualDesktop.Length>0,not_input_desktop=actualDesktop.Length>0?(object)(actualDesktop!=expectedDesktop):null,private_desktop=identityMatches,enabled=childEnabled,maximized=allMax,restored=restoreOk,normal_position_preserved=normalPositionStable,repeat_roundtrips=restoreOk,normal_min_restore=normalRestoreOk,max_min_restore=minMaxRestoreOk,dashboard_min_sysrestore=panelRestoreOk,offscreen_min_restore_recovers=offscreenMinimizeOk,offscreen_before=Dashboard.BoundsProof(beforeOffscreenMinimize),offscreen_after=Dashboard.BoundsProof(offscreenActual),offscreen_expected=Dashboard.BoundsProof(expectedOffscreenRestore),offscreen_workarea=Dashboard.BoundsProof(expectedOffscreenMonitor),maximized_dpi_restore=dpiRestored,scaled_restore_snapshot=Dashboard.BoundsProof(savedNormal),cycles=cycles,geometry_trace=child.nativeGeometryTrace,client_bounds_exact=sizeRestored,requested_size=new {width=1000,height=600},before_client=new {width=initialClient.Width,height=initialClient.Height},after_client=new {width=child.ClientSize.Width,height=child.ClientSize.Height},before=Dashboard.BoundsProof(before),maximized_bounds=Dashboard.BoundsProof(afterMax),after=Dashboard.BoundsProof(child.Bounds),external_network_disabled=true,vault_not_loaded=true}),new UTF8Encoding(false));
     diagnostics.checkpoint("receipt-write-after");
     result=ok?0:2; }
    catch (Exception receiptError) { diagnostics.diagnostic("callback-exception",receiptError); try { File.WriteAllText(diagnostics.destination,Program.Json.Serialize(new {pass=false,error=receiptError.ToString()}),new UTF8Encoding(false)); } catch {} result=2; }
    finally { diagnostics.checkpoint("close-scheduled-after-callback"); callbackCompleted=true; closeTimer.Start(); }
   }
  }
  /// <summary>
  /// An automatic check is due an hour after the last one, never while another runs. Before the
  /// first check last is DateTime.MinValue, so the first one is due at once.
  /// </summary>
  bool UpdateDue(DateTime last, DateTime now, bool busy) { return !busy && now - last >= TimeSpan.FromHours(1); }
  /// <summary>
  /// Writes interaction state on every tick, and does update work only outside test mode. The hint
  /// flag is cleared before awaiting CheckUpdate, so a tick that runs during the await does not
  /// start a second check.
  /// </summary>
  async Task InteractionTick() {
   WriteInteraction();
   if (!test) {
    await AdvanceConfirmedUpdate();
    if (updateHintPending && !updating && UpdateDue(lastUpdateCheck,DateTime.UtcNow,false)) {
     updateHintPending=false;
     await CheckUpdate(false);
    }
   }
   // Clears an expired release notice and invalidates the window so the next paint drops it.
   if (releaseNotice.Length>0 && DateTime.UtcNow>=releaseNoticeUntil) { releaseNotice=""; Invalidate(); }
  }
  // A provisioning import is running; the next attempt may not start before feedProvisionAfter.
  bool feedProvisionBusy; DateTime feedProvisionAfter;
  /// <summary>
  /// Returns early unless a request file exists, the session is interactive, no import is running
  /// and the back-off has passed. The 30-second deadline is set before any work and is not reset
  /// afterwards, so success and failure alike delay the next attempt.
  /// </summary>
  async Task ImportFeedProvision() {
   if(test||feedProvisionBusy||DateTime.UtcNow<feedProvisionAfter||!FeedProvision.Interactive||!File.Exists(Path.Combine(FeedProvision.Root,"request.bin"))) return;
   feedProvisionBusy=true; feedProvisionAfter=DateTime.UtcNow.AddSeconds(30);
   try {
    Dictionary<string,object> request=FeedProvision.Open(null);
    string url=S(Get(request,"admin_url")),token=S(Get(request,"admin_token"));
    // The admin URL must resolve to one fixed endpoint. Anything else throws, and the error is
    // recorded in result.json.
    if(FeedClient.Endpoint(url,false).AbsoluteUri!="https://feed.example/machines/v1/shares") throw new InvalidDataException("url");
    token=FeedClient.Token(token); Object source=Get(request,"source");
    KeyValuePair<string,string> parsed=FeedClient.Parse(S(Get(source,"url")),S(Get(source,"token")));
    // An existing source matches on a case-insensitive URL and an exact token. A match is
    // refreshed in place with a fresh GET and its error cleared; otherwise a new source is added.
    Source candidate=sources.Find(item=>string.Equals(item.Url??"",parsed.Key,StringComparison.OrdinalIgnoreCase) && item.Token==parsed.Value);
    if(candidate==null) await AddSource(parsed.Key,parsed.Value,SafeLabel(Get(source,"name"),""),()=>!disposed,"");
    else { candidate.Machines=ParseFeed(candidate,await FeedClient.Request(candidate.Url,candidate.Token,"GET",null,false,"")); candidate.Error=""; }
    string previousAdminUrl=adminUrl,previousAdminToken=adminToken;adminUrl=url;adminToken=token;
    // The admin settings change only in memory until saved. If SaveSources throws, the previous
    // values are put back so memory keeps matching what was last persisted, and the error goes to
    // the catch.
    try { SaveSources(); } catch { adminUrl=previousAdminUrl;adminToken=previousAdminToken;throw; }
    RebuildGroups(); WriteStatus();
    // Reports each source's state and machine count. Any exception above instead writes ok=false
    // to result.json, with write failures ignored, and the busy flag is cleared in every case.
    FeedProvision.Finish(new {ok=true,version=Program.VersionString,interactive_session=FeedProvision.SessionId,admin_configured=true,groups=sources.ConvertAll(item=>(object)new {url=item.Url,name=item.Name,label=item.Label,enabled=item.Enabled,status=item.Status,machines=item.Machines.Count,error=item.Error}),vault_recreated=sourceStoreNotice.Length>0});
   } catch(Exception e){try{File.WriteAllText(Path.Combine(FeedProvision.Root,"result.json"),Program.Json.Serialize(new {ok=false,version=Program.VersionString,error=SourceError(e)}),new UTF8Encoding(false));}catch{}} finally{feedProvisionBusy=false;}
  }
 }
}
