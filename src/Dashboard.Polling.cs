/*
 * Polls the dashboard's data and watches for requests from other processes, and runs the self-test
 * that checks the window and writes the result. One timer calls FetchFeed, and then checks for an
 * update when one is due. The other timer services the panel, account clock, provisioning and
 * interaction, and then polls the stop and capture events in a fixed priority. FetchFeed uses the
 * fetching flag to refuse overlapping runs, applies the home feed, and then refreshes shared
 * sources before it updates status and layout. QaTimerTick spreads the self-test stages over
 * successive ticks, samples memory and CPU, and finally writes qa.json and sets ExitCode.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace FenveBex
{
 internal sealed partial class Dashboard:Form
 {
  /// <summary>
  /// One alert signal for a house. Row, Task and Wrapper are typed object, so readers must cast
  /// them, and Departed starts at -1 instead of 0.
  /// </summary>
  private sealed class HouseSignal
  {
   internal string Key;
   internal string Place;
   internal object Row;
   internal object Task;
   internal object Wrapper;
   internal AlertPhase Phase;
   internal double Arrived;
   internal double LastEvidence;
   internal double Departed=-1;
  }
  /// <summary>
  /// A queued notice: its kind, the task it belongs to, its text, and the time it was raised.
  /// </summary>
  private sealed class QueueNotice
  {
   public string Kind;
   public string Task;
   public string Body;
   public double At;
  }
  private sealed partial class HouseModelPainter
  {
   /// <summary>
   /// Picks the model by kind, and any kind other than tower, laptop or mini draws the three-unit
   /// stack. The body is darker when live is false, and LED brightness pulses with elapsed.
   /// </summary>
   internal void Draw(string kind,float angle,double elapsed)
   {
    var dark=live?Color.FromArgb(18,31,48):Color.FromArgb(23,30,40);
    using(var rim=new Pen(edge,1)) switch(kind)
    {
     case "tower":
      // The second fan's angle is offset by 39 so the two fans never line up.
      Box(-22,-29,-21,43,64,42);FrontPanel(-19,-24,21.1f,37,54,dark);Fan(-1,15,21.3f,10,angle);Fan(-1,-9,21.3f,10,angle+39);Led(12,-19,21.3f,177);break;
     case "laptop":
      Box(-39,-17,-23,78,5,52);Box(-39,-12,-25,78,43,4);FrontPanel(-35,-8,-20.9f,70,35,dark);
      using(var keys=new Pen(Color.FromArgb(live?141:34,accent),1.15f)){Line(keys,-28,0f,-20.8f,-8,14f,-20.8f);Line(keys,-8,14f,-20.8f,3,8f,-20.8f);Line(keys,3,8f,-20.8f,28,17f,-20.8f);}
      // The LED brightness is 151+49·sin(4·elapsed), so it swings between 102 and 200.
      for(var i=0;i<4;i++)Line(rim,-31,-11.9f,-16+i*6,31,-11.9f,-16+i*6);Led(26,-15,29.2f,(int)(151+49*Math.Sin(elapsed*4)));break;
     case "mini":
      Box(-32,-12,-25,64,18,50);FrontPanel(-28,-9,25.1f,55,11,dark);
      for(var i=0;i<4;i++)Line(rim,-19+i*10,-7,25.2f,-14+i*10,-7,25.2f);Led(24,-5,25.2f,(int)(154+49*Math.Sin(elapsed*3)));break;
     default:
      // Three units stacked at z = -23, -5 and 13, with each one offset by 18.
      for(var i=0;i<3;i++)
      {
       var z=-23+i*18;
       Box(-37,z,-22,74,14,44);FrontPanel(-33,z+2,22.1f,66,10,dark);
       for(var v=0;v<5;v++)Line(rim,-27+v*7,z+5,22.3f,-27+v*7,z+9,22.3f);
       // Adding i*2 to the phase puts the units' first LEDs out of step, and the second LED stays
       // fixed at 94.
       Led(24,z+7,22.2f,(int)(154+49*Math.Sin(elapsed*4+i*2)));Led(30,z+7,22.2f,94);
      }
      break;
    }
   }
  }
  // refresh fetches the feeds every settingsInterval seconds (ApplyRefreshInterval); stopTimer
  // polls the named events once a second. Both start in DashboardShown, outside test mode only.
  private readonly System.Windows.Forms.Timer refresh=new System.Windows.Forms.Timer(),stopTimer=new System.Windows.Forms.Timer();
  // The named events other processes set: stop, capture, capture the taskbar, capture the shell.
  private EventWaitHandle stopEvent,captureEvent,taskbarCaptureEvent,shellCaptureEvent;
  // failed is set when the last home fetch failed. ExitCode is the process exit code Program
  // returns after a self-test run. MinimizeStyle is WS_MINIMIZEBOX.
  private bool failed;
  internal int ExitCode;
  private const int MinimizeStyle=0x20000;
  /// <summary>
  /// Every refresh also refreshes the shared sources. The update check is skipped in test mode and
  /// runs only when UpdateDue allows it.
  /// </summary>
  private async void RefreshTick(object sender,EventArgs e)
  {
   await FetchFeed(true);
   if(!test&&UpdateDue(lastUpdateCheck,DateTime.UtcNow,updating))await CheckUpdate(false);
  }
  private async void StopTimerTick(object sender,EventArgs e)
  {
   PainelTick();
   RefreshAccountClock();
   await ImportFeedProvision();
   await InteractionTick();
   // Because of short-circuit evaluation, the stop event is not waited on at all while
   // UpdateInteractionSafe is false.
   if(stopEvent!=null&&UpdateInteractionSafe&&stopEvent.WaitOne(0)){Exit();return;}
   // A capture writes the panel image (only when the panel is on) and the form preview into the
   // settings folder, and then captures the house profile and source views. Errors are swallowed,
   // and the return means the taskbar and shell events are left for the next tick.
   if(captureEvent!=null&&captureEvent.WaitOne(0))
   {
    try
    {
     var dir=Path.GetDirectoryName(settingsPath);
     Directory.CreateDirectory(dir);
     if(painelOn)PainelCall("Capture",new object[]{Path.Combine(dir,"widget-painel.png")});
     using(var bitmap=new Bitmap(Width,Height))
     {
      DrawToBitmap(bitmap,new Rectangle(0,0,Width,Height));
      bitmap.Save(Path.Combine(dir,"widget-preview.png"),ImageFormat.Png);
     }
     CaptureLocalHouseProfile(dir);
     CaptureSourceViews(dir);
    }
    catch{}
    return;
   }
   // If both events are set, the taskbar capture wins and the shell capture waits for a later
   // tick.
   if(taskbarCaptureEvent!=null&&taskbarCaptureEvent.WaitOne(0))CaptureTaskbar();
   else if(shellCaptureEvent!=null&&shellCaptureEvent.WaitOne(0))
   {
    try
    {
     var dir=Path.Combine(Path.GetDirectoryName(settingsPath),"shell-"+Program.VersionString);
     var shell=ShellCapture.Capture(Handle,dir);
     Directory.CreateDirectory(dir);
     // The JSON is written as UTF-8 without a byte-order mark.
     File.WriteAllText(Path.Combine(dir,"shell.json"),Program.Json.Serialize(shell),new UTF8Encoding(false));
    }
    catch{}
   }
  }
  /// <summary>
  /// Test mode returns at once, so neither timer starts. The second timer starts before the first
  /// fetch, while the refresh timer starts only after that fetch finishes and the form is still
  /// alive.
  /// </summary>
  private async void DashboardShown(object sender,EventArgs e)
  {
   if(test)return;
   InitializeInteraction();
   if(windowPreferencesMigrated){ResizeDashboard();SaveSettings();}
   ShowReleaseNotice();
   stopTimer.Start();
   StartPainelSoon();
   await BeginShownLoad(() => FetchFeed(true));
   if(disposed)return;
   if(sourceStoreNotice.Length>0&&tray!=null)tray.ShowBalloonTip(8000,"GeControl",sourceStoreNotice,ToolTipIcon.Warning);
   refresh.Start();
   RegisterUninstall();
  }
  // A home fetch is running; the last applied home JSON, when it was taken and how long it took.
  private bool fetching;private string homeRaw;private double homeAt;private long homeApiMs;
  /// <summary>
  /// The tray tooltip carries the status after every fetch and provisioning: how many machines are
  /// shown and whether the home feed is live. Tooltips take at most 63 characters.
  /// </summary>
  private void WriteStatus()
  {
   if(tray==null)return;
   string text="GeControl · "+StatusMachineCount+T(" máquinas"," machines"," 台")+" · "+(failed||Stale?T("Casa offline","Home offline","ホームはオフライン"):T("ao vivo","live","ライブ"));
   // The text is cut to 63 characters, so a long translation loses its tail instead of throwing.
   tray.Text=text.Length>63?text.Substring(0,63):text;
  }
  /// <summary>
  /// Returns at once if a fetch is already running, so overlapping timer ticks never fetch twice.
  /// </summary>
  private async Task FetchFeed(bool refreshSharedSources)
  {
   if(fetching||disposed||test)return;
   fetching=true;
   try
   {
    RefreshLocalWsl();
    var endpoint=File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"endpoint.txt")).Trim();
    Uri uri;
    // Any endpoint that is not an absolute https URL on feeds.example under
    // /emulador-desktop/widget/ throws. The catch below turns that into failed=true.
    if(!Uri.TryCreate(endpoint,UriKind.Absolute,out uri)||uri.Scheme!="https"||uri.Host!="feeds.example"||!uri.AbsolutePath.StartsWith("/emulador-desktop/widget/",StringComparison.Ordinal))throw new InvalidDataException();
    var clock=Stopwatch.StartNew();
    var raw=Encoding.UTF8.GetString(await Program.Download(endpoint,1048576,5000));
    // The form can close while the download is awaited, so nothing is applied after disposal.
    if(disposed)return;
    // This time covers only the download, not ApplyHomeFeed.
    homeApiMs=clock.ElapsedMilliseconds;
    ApplyHomeFeed(raw);
    // The raw JSON and its time are stored only after ApplyHomeFeed returns without throwing, so a
    // rejected feed keeps the previous snapshot.
    homeRaw=raw;
    homeAt=Now;
   }
   catch{failed=true;}
   // The status is written now and again after the shared sources, so the tooltip reflects the
   // home result without waiting for them.
   if(!disposed){WriteStatus();UpdateAlertNotifications();}
   try
   {
    if(refreshSharedSources)await RefreshSources();
   }
   finally{fetching=false;}
   if(!disposed)
   {
    WriteStatus();
    ApplyRefreshInterval();
    ResizeDashboard();
    InvalidateTelemetry();
    PushPainel();
   }
  }
  // Self-test state. qaMemoryOnly and qaFull come from SetupQA; the pass flags below are written
  // to qa.json, and qa211 and qaFeeds start true because their checks only ever clear them.
  private bool qaMemoryOnly,qaFull,qaLegacyLayout,qaLayout,qa211=true,qaFeeds=true,qaTaskbar,qaMinimize,qaHide,qaStaleVerified,qaInvalidPreserved,qaFocusNegative;
  /// <summary>
  /// qaClock and qaCpu are the baseline taken at tick 3, and the CPU figure is measured from there.
  /// </summary>
  private int qaTicks;private Stopwatch qaClock;private TimeSpan qaCpu;
  private IntPtr qaForeground,qaFocusHook;
  private long qaMaxMemory,qaSteadyMaxMemory;private readonly List<object> qaMemorySamples=new List<object>();private float layoutCardHeight;
  private readonly List<string> qaFeedChecks=new List<string>();
  private readonly List<object> qaFocusEvents=new List<object>(),qaFocusStages=new List<object>(),qa211Checks=new List<object>(),qa220Checks=new List<object>(),qa220Cases=new List<object>(),qa230Checks=new List<object>(),qa230Cases=new List<object>(),alignmentCases=new List<object>();
  // House capture file name → SHA-256 of the PNG.
  private readonly Dictionary<string,string> qaHouseCaptures=new Dictionary<string,string>();
  /// <summary>
  /// While a native child wait is active, each tick only counts itself and returns. In memory-only
  /// mode the first tick runs Qa232Memory and closes the form. Otherwise, tick 1 runs the layout
  /// and feed checks with the timer stopped, tick 2 switches to compact mode, and tick 3 resets the
  /// baselines.
  /// </summary>
  private async void QaTimerTick(object sender,EventArgs e)
  {
   if(qaNativeChildWait){qaNativeReentrantTicks++;return;}
   try
   {
    if(qaMemoryOnly)
    {
     if(qaTicks!=0)return;
     qaTicks=1;
     qaTimer.Stop();
     await Qa232Memory();
     Close();
     return;
    }
    qaTicks++;
    if(qaTicks==1)
    {
     qaLegacyLayout=true;
     QaStage("legacy-matrix");
     QaMatrix();
     qaLayout=qaAlignment;
     QaStage("legacy-master-detail");
     QaMasterDetail();
     QaStage("legacy-211");
     QaQueueNotices();
     Qa220();
     // Each later stage can only clear qaLayout, never set it again.
     qaLayout&=qaMaster&&qaFlow&&qa211&&qa220;
     qaTimer.Stop();
     QaStage("feed-groups");
     await QaFeed210();
     await QaCore();
     QaGroupSummary231();
     QaLifecycle231();
     // The house stage runs with qaLegacyLayout false, and the flag is set back afterwards.
     qaLegacyLayout=false;
     await QaHouseAsync();
     qaLegacyLayout=true;
     qaLayout&=qa230;
     QaStage("idle");
     qaTimer.Start();
    }
    if(qaTicks==2){compact=true;ResizeDashboard();CapturePanel("compacto");}
    if(qaTicks==3)
    {
     if(qaFull)QaWindowControls();
     // Collecting garbage before taking the baseline keeps earlier stages out of the steady
     // measurements.
     GC.Collect();
     GC.WaitForPendingFinalizers();
     qaClock.Restart();
     qaCpu=Memory232ReadCounters().CPUTime;
    }
    var counters=Memory232ReadCounters();
    qaMaxMemory=Math.Max(qaMaxMemory,counters.WorkingSet);
    if(qaTicks>=3)qaSteadyMaxMemory=Math.Max(qaSteadyMaxMemory,counters.WorkingSet);
    qaMemorySamples.Add(new{tick=qaTicks,bytes=counters.WorkingSet,warm=qaTicks>=3});
    // Full mode runs until 12 ticks; otherwise it stops after tick 3.
    if(qaTicks<(qaFull?12:3))return;
    qaTimer.Stop();
    var final=Memory232ReadCounters();
    // CPU is measured as a share of the whole machine. For example, 200 ms of CPU over 10,000 ms
    // on 4 processors gives 200/10000/4·100 = 0.5, which is under the limit of 1.
    var cpu=(final.CPUTime-qaCpu).TotalMilliseconds/Math.Max(1d,qaClock.Elapsed.TotalMilliseconds)/Environment.ProcessorCount*100d;
    var withinWorkArea=Width<=WorkArea.Width&&Height<=WorkArea.Height;
    var foregroundUnchanged=qaForeground==GetForegroundWindow();
    var mutexFree=false;
    // The probe runs on a new thread because a mutex lets its owning thread acquire it again. The
    // probe succeeds only if no thread holds the mutex, and it releases the mutex straight away
    // when it does.
    var probe=new Thread(()=>
    {
     using(var mutex=new Mutex(false,"Local\\FenveBex-Widget-QA"))
     {
      mutexFree=mutex.WaitOne(0);
      if(mutexFree)mutex.ReleaseMutex();
     }
    });
    probe.Start();
    probe.Join();
    var singleton=!mutexFree;
    // The shown taskbar ex-style must carry 0x40000 and lack ToolWindow, the hidden ex-style must
    // carry ToolWindow, the window style must include MinimizeStyle, and an icon must be set.
    qaTaskbar=(ExStyleFor(0,true)&0x40000)!=0&&(ExStyleFor(0,true)&ToolWindow)==0&&(ExStyleFor(0,false)&ToolWindow)!=0&&(CreateParams.Style&MinimizeStyle)!=0&&Icon!=null;
    var windowControls=!qaFull||qaMinimize&&qaTopmost&&qaHide;
    var focusNotStolen=qaFocusNegative&&qaFocusHook!=IntPtr.Zero&&!qaFocusStolen&&!OwnsWindow(GetForegroundWindow());
    // 78643200 bytes is 75·1024·1024, which matches the 75 MiB budgets reported below.
    var pass=ExitCode==0&&withinWorkArea&&focusNotStolen&&singleton&&ShowWithoutActivation&&qaTaskbar&&windowControls&&qaStaleVerified&&qaInvalidPreserved&&qaOfflineDuration&&qaLayout&&qaFeeds&&qaMaxMemory<78643200L&&qaSteadyMaxMemory<78643200L&&cpu<1d;
    if(!pass)ExitCode=2;
    string hash;
    // The executable is hashed as lowercase hex without separators.
    using(var sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Application.ExecutablePath))).Replace("-","").ToLowerInvariant();
    File.WriteAllText(Path.Combine(qaDirectory,"qa.json"),Program.Json.Serialize(new
    {
     version=Program.VersionString,
     exe_sha256=hash,
     language=Lang,
     process_id=qaProcessId,
     pass,
     memory232_separate_phase=true,
     error=qaError,
     working_set_peak_bytes=qaMaxMemory,
     working_set_steady_peak_bytes=qaSteadyMaxMemory,
     memory_samples=qaMemorySamples,
     stress_budget_mib=75,
     steady_budget_mib=75,
     cpu_pct_machine=cpu,
     duration_s=qaClock.Elapsed.TotalSeconds,
     within_workarea=withinWorkArea,
     foreground_unchanged=foregroundUnchanged,
     focus_not_stolen=focusNotStolen,
     focus_events=qaFocusEvents,
     focus_stages=qaFocusStages,
     focus_negative_proof=qaFocusNegative,
     external_foreground_changed=!foregroundUnchanged&&focusNotStolen,
     singleton,
     stale_verified=qaStaleVerified,
     invalid_json_preserves_snapshot=qaInvalidPreserved,
     offline_activity_duration_frozen=qaOfflineDuration,
     no_activate=ShowWithoutActivation&&focusNotStolen,
     taskbar_button=qaTaskbar,
     minimize_restore=qaMinimize,
     topmost_toggle=qaTopmost,
     close_to_tray=qaHide,
     window_steps=qaWindowSteps,
     feed_groups_pass=qaFeeds,
     feed_group_checks=qaFeedChecks,
     alignment=qaAlignment,
     alignment_negative_proof=true,
     alignment_cases=alignmentCases,
     widget211_pass=qa211,
     widget211_checks=qa211Checks,
     widget220_pass=qa220,
     widget220_checks=qa220Checks,
     widget220_cases=qa220Cases,
     gecontrol230_pass=qa230,
     gecontrol230_checks=qa230Checks,
     gecontrol230_cases=qa230Cases,
     house300_captures=qaHouseCaptures,
     master_detail_selection_persisted=qaMaster,
     account_strip_scroll_and_anchored_popover=qaFlow,
     external_network_disabled=test,
     external_feed_network_disabled=test,
     private_endpoints_disabled=test,
     public_manifest_tls_warmup=false,
     loopback_feed_server_used=true,
     qa_captures_use_fixture=true,
     qa_captures_use_gradient=true,
     dwm_material_hresult=materialResult,
     dwm_frame_hresult=frameResult,
     dwm_frame_extended=glass,
     card_height=layoutCardHeight,
     machines=machines.Count
    }),Encoding.UTF8);
    Close();
   }
   catch(Exception ex)
   {
    ExitCode=2;
    try{File.WriteAllText(Path.Combine(qaDirectory,"qa.json"),Program.Json.Serialize(new{pass=false,error=ex.ToString()}));}
    catch{}
    Close();
   }
  }
 }
}
