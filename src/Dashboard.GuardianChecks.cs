/*
 * Runs scripted QA checks on the dashboard's house view and records each result through Check230,
 * plus handlers for the startup setting and download progress. The main QA routine saves view
 * state, resizes the window and replaces the dashboard payload step by step, captures after each
 * change, and reads back hits and signals. Its finally block restores the saved state. Midway it
 * awaits the idle resource check, which forces every machine to idle and restores them afterwards.
 * Startup refresh guards itself against overlapping calls, and download progress ignores reports
 * from any cancellation source other than the current one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex {
 internal sealed partial class Dashboard : Form {
  // Repaints made as house animation frames; the paint routine counts them.
  private int qaHouseAnimationPaints;
  /// <summary>
  /// The atlas machine is only used at the end, to open its profile. The fields saved below are put
  /// back in finally, even if a step throws.
  /// </summary>
  private async Task Production400GuardianResponsiveInnerAsync(Machine atlas) {
   QaStage("400-guardian-responsive");
   object previousData=dashboardData;
   double previousEpoch=epoch;
   Size previousSize=ClientSize;
   bool previousReduceEffects=reduceHouseEffects;
   bool previousAnimateInQa=houseAnimateInQa;
   try {
    HouseSignal signal;
    scale=1f;
    houseAnimateInQa=true;
    reduceHouseEffects=false;
    NavigateHouse("machines");
    // At index i the first row must hold i+1 equal cards: one column at the minimum width, then
    // two, three, and four at 1920.
    int[] widths=new[]{HouseMinWindowWidth,800,1280,1920};
    bool gridOk=PanelMinWindowWidth==HouseMinWindowWidth;
    for(int i=0;i<widths.Length;i++) {
     ClientSize=new Size(widths[i],768); CaptureHouseQA("400-grade-"+widths[i]);
     var machineCards=hits.FindAll(h2=>h2.Kind=="machine");
     // The first row is the cards sharing the first card's Y. With no cards, top is 0 and the row
     // count check fails.
     float top=machineCards.Count>0?machineCards[0].Bounds.Y:0;
     var firstRow=machineCards.FindAll(h2=>h2.Bounds.Y==top);
     // Widths may differ by under .01, but heights must match exactly, and each card must lie
     // inside the viewport.
     gridOk&=firstRow.Count==i+1&&firstRow.TrueForAll(h2=>Math.Abs(h2.Bounds.Width-firstRow[0].Bounds.Width)<.01f&&h2.Bounds.Height==firstRow[0].Bounds.Height&&houseViewport.Contains(h2.Bounds)); }
    // These hits come from the last capture, at 1920, before the click changes the view.
    List<Hit> machineHits=hits.FindAll(h=>h.Kind=="machine");
    Hit atlasHit=hits.Find(h=>h.Id=="atlas");
    ClickHit(atlasHit); CapturePanel("400-grid-open");
    gridOk&=houseOpen=="desktop"&&machineHits.Count>=4&&machineHits.GetRange(0,4).TrueForAll(h=>h.Observation!=null);
    // Clears the open desktop so the later alert steps start with no panel open.
    houseOpen="";
    Check230("400_grid_four_three_two_one_equal_cards",gridOk);
    Check230("400_idle_and_working_animate_without_pointer",houseHovered.Length==0&&houseTimer.Enabled&&houseAnimated.Exists(f=>f.Id=="idle")&&houseAnimated.Exists(f=>f.Id=="working")&&!houseAnimated.Exists(f=>f.Id=="alert"));
   await Production400IdleResourceAsync();
   var queueTask=new Dictionary<string,object>();
   queueTask["id"]="qa-guardian-task"; queueTask["name"]="QA · leitura de telemetria"; queueTask["status"]="queued"; queueTask["machine"]="desktop";
   var alert=new Dictionary<string,object>();
   alert["id"]="qa-guardian-alert"; alert["type"]="long_task"; alert["task_id"]="qa-guardian-task"; alert["severity"]="critical"; alert["machine"]="desktop"; alert["label"]="QA · leitura de telemetria";
   // Replaces the payload with one critical alert pointing at one queued task, so the alert's
   // signal starts in the Queued phase.
   dashboardData=new Dictionary<string,object>{{"alerts",new object[]{alert}},{"queue",new object[]{queueTask}},{"history",new object[0]}};
   NavigateHouse("alerts");
   ClientSize=new Size(HouseMinWindowWidth,768);
   CaptureHouseQA("400-guardiao-640");
   signal=houseSignals["home:qa-guardian-alert"];
   bool guardianOk=signal.Phase==AlertPhase.Queued&&HouseAlertTone(alert)==red;
   Hit alertHit=hits.Find(h=>h.Kind=="house-alert:"+signal.Key&&houseAlertScene.Contains(h.Bounds));
   ClickHit(alertHit); guardianOk&=alertHit!=null&&sourcePopover!=null&&sourcePopover.Visible;
   if(sourcePopover!=null) { sourcePopover.Close(); sourcePopover.Dispose(); sourcePopover=null; }
   // The queue array holds this same dictionary, so changing it here is what the next capture
   // sees.
   queueTask["status"]="running"; queueTask["machine"]="msi"; ClientSize=new Size(1920,768);
   if(alertHit!=null) TrackHouseAlertPointer(new PointF(alertHit.Bounds.X,alertHit.Bounds.Y));
   CaptureHouseQA("400-guardiao-1920");
   guardianOk&=signal.Phase==AlertPhase.Assigned&&signal.Place=="Kumo";
   // With the alert list emptied, the signal must stay Assigned and not depart while its task is
   // still in the queue.
   Map(dashboardData)["alerts"]=new object[0]; CapturePanel("400-guardian-continues-on-assignment");
   guardianOk&=signal.Phase==AlertPhase.Assigned&&signal.Departed<0&&HouseListRows().Exists(h=>h.AlertKey==signal.Key&&h.Place=="Kumo");
   // Moving epoch 500 back makes the data count as stale: the alert becomes unknown but the signal
   // must not depart.
   epoch=Now-500;CapturePanel("400-guardian-stale");
   guardianOk&=!houseAlertKnown&&signal.Departed<0;
   epoch=previousEpoch;Map(dashboardData)["queue"]=new object[0]; CapturePanel("400-guardian-missing-task");
   guardianOk&=signal.Phase==AlertPhase.Linked&&signal.Departed<0;
   // A completed task in history is what moves the signal to Resolved and sets Departed.
   queueTask["status"]="completed"; Map(dashboardData)["history"]=new object[]{queueTask}; CaptureHouseQA("400-guardiao-resolvido");
   guardianOk&=signal.Phase==AlertPhase.Resolved&&signal.Departed>=0;
   // Pruning one past Departed must drop the resolved signal, which the check below confirms.
   PruneHouseSignals(signal.Departed+1);
   Check230("400_guardian_tracks_real_queue_slot_and_resolution",guardianOk&&!houseSignals.ContainsKey(signal.Key));
   ClientSize=new Size(HouseMinWindowWidth,768); CapturePanel("400-guardian-motion-controls");
    ClickHit(hits.Find(h=>h.Id=="atlas:reduce-motion")); Check230("400_guardian_motion_can_pause",HouseReduceMotion&&!houseTimer.Enabled);
    QaHouseAlertSource(); OpenHouseProfile(atlas); houseProfileTab="charts"; ClientSize=new Size(HouseMinWindowWidth,768); houseScroll=275; CaptureHouseQA("400-ficha-640");
   Check230("400_profile_chart_reflows_at_window_minimum",houseScrollMax>0&&hits.Exists(h=>h.Id=="atlas:schedule")&&hits.TrueForAll(h=>houseViewport.Contains(h.Bounds)));
   } finally {
    houseSignals.Clear(); houseSignalOrder.Clear(); houseAlertScope=""; houseAlertScene=RectangleF.Empty;
    dashboardData=previousData; epoch=previousEpoch; ClientSize=previousSize; houseOpen=""; reduceHouseEffects=previousReduceEffects; houseAnimateInQa=previousAnimateInQa;
   }
  }

  private async Task Production400IdleResourceAsync() {
    var previous=new Dictionary<Machine,object>();
    // Saves each machine's value, including a missing one, so finally can write it back.
    foreach(var machine in HouseViewMachines) { previous.Add(machine,Get(machine.Data,"estado_visual")); machine.Data["estado_visual"]="idle"; }
    try {
      ClientSize=new Size(1120,768); CapturePanel("400-idle-live"); await Task.Delay(500);
      int before=qaHouseAnimationPaints; var countersBefore=Memory232ReadCounters(); var clock=Stopwatch.StartNew(); await Task.Delay(5000); var countersAfter=Memory232ReadCounters();
      // CPU share of the whole machine, e.g. 400 ms CPU over 5000 ms on 4 processors gives
      // 400/5000/4*100 = 2, which fails the under-2 budget. Math.Max avoids dividing by zero.
      double cpu=(countersAfter.CPUTime-countersBefore.CPUTime).TotalMilliseconds/Math.Max(1,clock.Elapsed.TotalMilliseconds)/Environment.ProcessorCount*100;
      // Needs at least 8 animation frames in about five seconds and a working set under 500 MiB.
      int paints=qaHouseAnimationPaints-before; Check230("400_visible_idle_motion_stays_below_cpu_budget",paints>=8&&cpu<2&&countersAfter.WorkingSet<500L*1048576);
      File.WriteAllText(Path.Combine(qaDirectory,"400-idle-resource.json"),Program.Json.Serialize(new{version=Program.VersionString,frames=paints,machine_cpu_pct=cpu,seconds=clock.Elapsed.TotalSeconds,working_set_bytes=countersAfter.WorkingSet}),Encoding.UTF8);
    } finally { foreach(var item in previous) item.Key.Data["estado_visual"]=item.Value; }
  }

  private async Task RefreshSettingsStartup(bool toggle,Nullable<bool> target) {
    // Returns at once if a change is already running. Invalidate lets the view redraw while it
    // works.
    if(startupChanging) return; startupChanging=true; settingsStartupError=false; Invalidate();
    try {
      // In test mode the cached value is used, and it counts as enabled when unknown.
      bool current=test?(settingsStartup??true):await ReadStartupEnabled();
      // Writes only when there is no target or the target differs. Afterwards it reads the state
      // again, so the shown value is the actual one.
      if(toggle&&!disposed&&(!target.HasValue||target!=current)) { bool next=target??!current; await SetStartupEnabled(next); current=test?next:await ReadStartupEnabled(); }
      settingsStartup=current; if(!disposed&&startupItem!=null) startupItem.Checked=current;
    } catch { settingsStartup=null; settingsStartupError=true; }
    finally { startupChanging=false; if(!disposed)Invalidate(); }
  }

  private async void RetrySettingsStartup() { settingsScroll=0; await RefreshSettingsStartup(false,null); }
  /// <summary>
  /// After an error, a click only re-reads the setting instead of toggling it.
  /// </summary>
  private async void ToggleSettingsStartup(object sender,EventArgs e) { await RefreshSettingsStartup(!settingsStartupError,null); }

  private void UpdateDownloadProgress(CancellationTokenSource cancel,AtualizacaoMedicao estado) {
   // Drops progress from a download that was replaced or cancelled.
   if(disposed||!object.ReferenceEquals(updateCancel,cancel)||cancel.IsCancellationRequested) return;
   updateMeasurement=estado; ShowUpdateStatus(estado.Etapa==EtapaTransferencia.Verificando?UpdateStatus.Verifying:UpdateStatus.Downloading);
  }
 }
}
