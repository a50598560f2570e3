/*
 * Handles three jobs: converting a machines feed of another shape into the
 * "fenvebex-machines-feed/1" shape, running a self-check that edits a feed and records pass or
 * fail results, and managing the window frame. The frame code reloads the brand icons whenever the
 * DPI or the taskbar theme changes, and handles native messages to give a borderless window
 * resizing, dragging and DPI handling. It also saves and restores the panel size and position per
 * monitor. LoadWindowSettings fills monitorLayouts and normalPanelSize, and ResizeDashboard
 * applies them at the first sizing. RememberMonitor records the layout after a move ends or the
 * DPI changes, and AddWindowSettings writes it back. Every icon swap assigns the new icon before
 * disposing the old one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
namespace FenveBex{
sealed partial class Dashboard:Form{
 // The machines of the current filter: home machines and those of the matching sources.
 readonly List<Machine> machines=new List<Machine>();
 // The tray icon (light or dark taskbar), the window's large and small icons, the header logo, the
 // DPI the icons were loaded for, and whether the theme event is hooked.
 Icon trayIcon,brandApplicationIcon,brandWindowSmallIcon;Bitmap brandHeader=BrandIcon.LoadHeader();int brandDpi=96;bool brandThemeSubscribed;
 /// <summary>
 /// Converts a feed into the normalized "fenvebex-machines-feed/1" shape. Input already in that
 /// version is returned unchanged. Otherwise it needs schema 1, at most 100 machines, and a
 /// non-empty label and unique non-empty id on every machine.
 /// </summary>
 object FeedRoot(string json){
  // Any parse failure becomes the same InvalidDataException("json"), so callers deal with one
  // exception type.
  object v;try{v=Program.Json.DeserializeObject(json);}catch{throw new InvalidDataException("json");}
  // A root that is an array or a scalar is rejected with the same message as a wrong version or
  // schema.
  var rt=v as Dictionary<string,object>;if(rt==null)throw new InvalidDataException("format:version/schema");
  // Because this returns early, the limits below on machine count, ids and labels are not applied
  // to feeds already in the normalized version.
  if(S(Get(v,"version"))=="fenvebex-machines-feed/1")return v;
  if(N(Get(v,"schema"),-1)!=1)throw new InvalidDataException("format:version/schema");
  // Checking the type first means a missing or non-array machines value fails here, before it is
  // counted.
  if(!(Get(v,"machines") is object[]))throw new InvalidDataException("format:machines");
  if(Arr(Get(v,"machines")).Count>100)throw new InvalidDataException("format:machines (max 100)");
  var convertedMachines=new List<object>();var seen=new HashSet<string>();
  foreach(var raw in Arr(Get(v,"machines"))){
   string id=SafeLabel(Get(raw,"id"),""),label=SafeLabel(Get(raw,"label"),"");
   // HashSet.Add returns false for an id already seen, so one repeated id rejects the whole feed,
   // not just the second machine.
   if(id.Length==0||!seen.Add(id))throw new InvalidDataException("format:machines.id");
   if(label.Length==0)throw new InvalidDataException("format:machines.label");
   // Only the first entry of hardware.gpus is read, and it supplies every gpu_* field except a
   // gpu_pct given directly on hardware.
   var hardware=Get(raw,"hardware");var firstGpu=Arr(Get(hardware,"gpus")).FirstOrDefault();var tasks=new List<object>();
   // The four lists are merged in this order under one cap of 50, and once the cap is hit each
   // later list stops at its first item. For example, 40 tasks and 20 build_tasks give 40 "agente"
   // entries and 10 "build" entries. Plain tasks and activities both map to "agente".
   foreach(var listKey in new[]{"tasks","build_tasks","emulator_tasks","activities"}){foreach(var task in Arr(Get(raw,listKey))){if(tasks.Count>=50)break;tasks.Add(new{type=listKey=="build_tasks"?"build":listKey=="emulator_tasks"?"emu":"agente",name=SafeLabel(Get(task,"title"),""),engine=SafeLabel(Get(task,"engine"),""),account=SafeLabel(Get(task,"account"),""),state=SafeLabel(Get(task,"state"),"")});}}
   var histories=new List<object>();
   // The first 30 points are kept in input order, with cpu_pct renamed to cpu_percent and
   // mem_used_pct to ram_percent. The values are passed through as they are.
   foreach(var point in Arr(Get(raw,"history"))){if(histories.Count>=30)break;histories.Add(new{at=Get(point,"at"),cpu_percent=Get(point,"cpu_pct"),ram_percent=Get(point,"mem_used_pct")});}
   // A positive last_seen forces offline when it is more than 150 behind Now or more than 120
   // ahead, even if online is set. For example, with Now=1000 and last_seen=800 the gap is 200, so
   // the machine is offline. A last_seen of 0 or below leaves the flag unchanged.
   bool online=B(Get(raw,"online"));double lastSeen=N(Get(raw,"last_seen"),0);if(lastSeen>0&&(Now-lastSeen>150||lastSeen-Now>120))online=false;
   // gpu_percent falls back to the first GPU's util_pct only when hardware.gpu_pct is null. Agent
   // counts nest under usage.agents.shared, while builds and emulators sit directly under usage.
   convertedMachines.Add(new{id,name=label,online,cpu_percent=Get(hardware,"cpu_pct"),ram_percent=Get(hardware,"mem_used_pct"),ram_used_gb=Get(hardware,"ram_used_gb"),ram_total_gb=Get(hardware,"ram_total_gb"),cpu_cores_total=Get(hardware,"cpu_cores"),disk_free_gb=Get(hardware,"disk_free_gb"),disk_total_gb=Get(hardware,"disk_total_gb"),gpu_percent=Get(hardware,"gpu_pct")??Get(firstGpu,"util_pct"),gpu_celsius=Get(firstGpu,"temperature_c"),gpu_vram_used_gb=Get(firstGpu,"vram_used_gb"),gpu_vram_total_gb=Get(firstGpu,"vram_total_gb"),usage=new{agents=new{shared=new{running=Get(raw,"agents_used"),slots=Get(raw,"agents_total")}},builds=new{running=Get(raw,"builds_used"),slots=Get(raw,"builds_total")},emulators=new{running=Get(raw,"emulators_used"),slots=Get(raw,"emulators_total")}},activities=tasks,history=histories});
  }
  // When source_at is present it must be positive, no more than 120 ahead of Now and no more than
  // 150 behind, or the whole feed is rejected. generated_at then takes the older of at and
  // source_at; for example, at=1000 and source_at=990 give 990.
  double at=N(Get(v,"at"),0);if(Get(v,"source_at")!=null){double source=N(Get(v,"source_at"),0);if(source<=0||source>Now+120||Now-source>150)throw new InvalidDataException("format:source_at");at=Math.Min(at,source);}
  var accounts=new List<object>();
  // Up to 24 accounts are read. A window whose id is not h5 or d7 is classified by its minutes:
  // 300 becomes h5, 10080 becomes d7, and anything else is dropped. A later window with the same
  // key overwrites an earlier one. remaining_percent is 100 minus the used value, so 35 used gives
  // 65, and it stays null when the used value is null.
  foreach(var a in Arr(Get(Get(v,"ai_usage"),"accounts"))){if(accounts.Count>=24)break;var windows=new Dictionary<string,object>();foreach(var w in Arr(Get(a,"windows"))){string id=S(Get(w,"id"));double minutes=N(Get(w,"minutes"),0);if(id!="h5"&&id!="d7")id=minutes==300?"h5":minutes==10080?"d7":"";if(id.Length==0)continue;var used=Percent(Get(w,"used_pct"));windows[id]=new{remaining_percent=used==null?null:(object)(100-N(used,0)),renews_at=Get(w,"reset_at")};}accounts.Add(new{alias=SafeLabel(Get(a,"label"),""),provider=SafeLabel(Get(a,"provider"),""),state=NormalizeAccountState(S(Get(a,"state"))),cascade_position=Get(a,"order"),returns_at=Get(a,"retry_at"),agents_running=Get(a,"running"),measured_at=Get(a,"measured_at"),windows});}
  var root=new{version="fenvebex-machines-feed/1",name=SafeLabel(Get(v,"name"),""),level="detailed",generated_at=at,machines=convertedMachines,ai_accounts=accounts};
  // The round trip turns the anonymous objects into the same dictionary and array form that parsed
  // JSON has, matching what the early return above hands back.
  return Program.Json.DeserializeObject(Program.Json.Serialize(root));
 }
 /// <summary>
 /// Once a single check fails, qaFeeds stays false for every later check, because the &amp;= never
 /// sets it back to true.
 /// </summary>
 void FeedCheck(string name,bool pass){qaFeedChecks.Add(name+":"+(pass?"pass":"FAIL"));qaFeeds&=pass;}
 /// <summary>
 /// first stays shared with root. Edits through firstMachine therefore reach every later ParseFeed call, while
 /// second is a deep copy taken before those edits.
 /// </summary>
 void QaFeed211(string original){
  // Only the first machine and the first AI account of the input are used, and First throws if
  // either list is empty.
  object root=Program.Json.DeserializeObject(original);object first=Arr(Get(root,"machines")).First();
  var firstMachine=Map(first);
  firstMachine["cpu_cores_total"]=12;firstMachine["cpu_cores_used"]=3.4;firstMachine["ram_total_gb"]=32;firstMachine["ram_used_gb"]=12.8;
  firstMachine["disk_total_gb"]=1000;firstMachine["disk_free_gb"]=244;firstMachine["gpu_vram_total_gb"]=96;firstMachine["gpu_vram_used_gb"]=62.2;
  firstMachine["type"]="gpu";
  // The extra field on the service holds a marker string, and check 75 confirms that the marker
  // never shows up in the parsed machine data.
  firstMachine["services"]=new object[]{new Dictionary<string,object>{{"id","chat"},{"name","Motor de chat"},{"online",true},{"slots_used",3},{"slots_total",20},{"secret","NEVER_EXPORT"}}};
  firstMachine["gpu_slots"]=new object[]{new Dictionary<string,object>{{"service","chat"},{"name","3 vagas ocupadas"},{"used",3},{"total",20}}};
  // The copy gets its own id and 48 GB of VRAM, so check 75 can tell the two machines apart (96
  // against 48).
  var second=Map(Program.Json.DeserializeObject(Program.Json.Serialize(first)));second["id"]="gpu-media";second["gpu_vram_total_gb"]=48;second["gpu_vram_used_gb"]=25.4;
  // Any other machines from the input are dropped, leaving exactly these two.
  Map(root)["machines"]=new object[]{first,second};
  object a=Arr(Get(root,"ai_accounts")).First();
  Map(a)["cascade_position"]=1;Map(a)["reserve"]=true;Map(a)["outside_agent_cascade"]=false;
  Map(a)["returns_at"]=Now+3600;Map(a)["engines"]=new object[]{"Opus 4.7"};
  Map(a)["agents_running"]=2;Map(a)["quota_queue"]=3;Map(a)["measured_at"]=Now;Map(a)["last_limit_at"]=Now-100;
  // One Source object is reused for every later ParseFeed call, so source.Flow always reflects the
  // most recent call.
  var source=new Source();var machines=ParseFeed(source,Program.Json.Serialize(root));
  object machineData=machines[0].Data;
  FeedCheck("211_public_absolutes_allowlist",N(Get(machineData,"cpu_nucleos_total"),0)==12&&N(Get(machineData,"cpu_nucleos_usados"),0)==3.4&&N(Get(machineData,"ram_total_gb"),0)==32&&N(Get(machineData,"ram_usada_gb"),0)==12.8&&N(Get(machineData,"disco_total_gb"),0)==1000&&N(Get(machineData,"disco_livre_gb"),0)==244);
  FeedCheck("211_public_two_gpu_services_slots",machines.Count==2&&machines.All(IsGpu)&&N(Get(machineData,"gpu_vram_total_gb"),0)==96&&N(Get(machines[1].Data,"gpu_vram_total_gb"),0)==48&&Arr(Get(machineData,"servicos")).Count==1&&Arr(Get(machineData,"gpu_slots")).Count==1&&!Program.Json.Serialize(machineData).Contains("NEVER_EXPORT"));
  object account=Arr(Get(source.Flow,"contas")).First();
  FeedCheck("211_public_account_order_and_popover_fields",N(Get(account,"posicao_cascata"),0)==1&&IsReserve(account)&&N(Get(account,"volta_epoch"),0)>Now&&N(Get(account,"agentes_rodando"),0)==2&&N(Get(account,"fila_cota"),0)==3&&EngineNames(account)=="Opus 4.7"&&N(Get(account,"medido_epoch"),0)>0);
  // The service lives inside first, which root still holds, so the next serialization carries this
  // null.
  Map(Arr(Get(first,"services")).First())["online"]=null;
  machines=ParseFeed(source,Program.Json.Serialize(root));
  FeedCheck("211_public_unknown_service_not_offline",Get(Arr(Get(machines[0].Data,"servicos")).First(),"online")==null);
  // These values exceed their totals: 13 used of 12 cores, 97 of 96 GB of VRAM and 1001 of 1000 GB
  // free. Check 82 expects each of them to come out null.
  firstMachine["cpu_cores_used"]=13;firstMachine["gpu_vram_used_gb"]=97.0;firstMachine["disk_free_gb"]=1001;machines=ParseFeed(source,Program.Json.Serialize(root));
  FeedCheck("211_public_invalid_absolutes_unknown",Get(machines[0].Data,"cpu_nucleos_usados")==null&&Get(machines[0].Data,"gpu_vram_usada_gb")==null&&Get(machines[0].Data,"disco_livre_gb")==null);
  // At basic level, the check expects no gpu_slots and no accounts in the output.
  Map(root)["level"]="basic";machines=ParseFeed(source,Program.Json.Serialize(root));
  FeedCheck("211_basic_does_not_consume_slot_identity",Arr(Get(machines[0].Data,"gpu_slots")).Count==0&&Arr(Get(source.Flow,"contas")).Count==0);
  // The level is switched back to detailed here; otherwise the history checks below would still
  // run at basic level.
  Map(root)["level"]="detailed";
  // Of the three points, only the one 300 before Now is expected to survive check 90. The other
  // two lie 90000 in the past and 900 in the future. The first point also carries the marker
  // field.
  firstMachine["history_24h"]=new object[]{new{t=Now-300,cpu=32,ram=44,gpu=76,gpu_c=61,vram_used_gb=62,vram_total_gb=96,secret="NEVER_EXPORT"},new{t=Now-90000,cpu=99},new{t=Now+900,cpu=99}};
  // cpu -1 and ram 101 are out of range, and 97 GB used exceeds the 96 GB total. Check 91 expects
  // those three fields to be null while the point itself is kept.
  firstMachine["history_30m"]=new object[]{new{t=Now-60,cpu=-1,ram=101,gpu=40,gpu_c=61,vram_used_gb=97,vram_total_gb=96}};
  // Of the three occupants, check 92 expects exactly one to remain.
  object serviceData=Arr(Get(first,"services")).First();Map(serviceData)["policy"]="on_demand";Map(serviceData)["state"]="online";Map(serviceData)["runtime_state"]="sleeping";Map(serviceData)["model"]="Modelo sintético";Map(serviceData)["occupants"]=new object[]{"Serviço sintético","private@example.test","Bearer SECRET"};
  machines=ParseFeed(source,Program.Json.Serialize(root));machineData=machines[0].Data;var history=Arr(Get(machineData,"history_24h"));var shortHistory=Arr(Get(machineData,"history_30m"));var service=Arr(Get(machineData,"servicos")).First();
  FeedCheck("220_public_histories_bounded_allowlist",history.Count==1&&N(Get(history[0],"gpu"),0)==76&&N(Get(history[0],"vram_used_gb"),0)==62&&!Program.Json.Serialize(machineData).Contains("NEVER_EXPORT"));
  FeedCheck("220_invalid_history_values_unknown",shortHistory.Count==1&&Get(shortHistory[0],"cpu")==null&&Get(shortHistory[0],"ram")==null&&Get(shortHistory[0],"vram_used_gb")==null);
  // The service's state comes out under "estado", and its runtime_state comes out under "state".
  FeedCheck("220_service_policy_and_safe_occupants",S(Get(service,"policy"))=="on_demand"&&S(Get(service,"estado"))=="online"&&S(Get(service,"state"))=="sleeping"&&S(Get(service,"model"))=="Modelo sintético"&&Arr(Get(service,"occupants")).Count==1);
  // The level is left at basic when the method ends.
  Map(root)["level"]="basic";machines=ParseFeed(source,Program.Json.Serialize(root));service=Arr(Get(machines[0].Data,"servicos")).First();
  // Basic level still keeps the 24h history but blanks the model and the occupants.
  FeedCheck("220_basic_service_identity_private",Arr(Get(machines[0].Data,"history_24h")).Count==1&&S(Get(service,"model")).Length==0&&Arr(Get(service,"occupants")).Count==0);
 }
 // SendMessageW for WM_SETICON, whose message number is written as an unsigned literal.
 [DllImport("user32.dll",EntryPoint="SendMessageW")]static extern IntPtr BrandSendMessage(IntPtr hwnd,uint message,IntPtr wParam,IntPtr lParam);
 // Form.DpiChanged came with .NET 4.7; a runtime without it (Mono) cannot even compile a method that
 // names it, so that subscription lives apart and runs only where the event exists.
 void InitializeBrandDpi(){HandleCreated+=(s,e)=>RefreshBrandDpi();if(typeof(Form).GetEvent("DpiChanged")!=null)SubscribeBrandDpiChanged();}
 /// <summary>
 /// NoInlining keeps the DpiChanged reference out of InitializeBrandDpi, so that reference is
 /// resolved only when this method is actually called.
 /// </summary>
 [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
 void SubscribeBrandDpiChanged(){DpiChanged+=(s,e)=>RefreshBrandDpi();}
 void RefreshBrandDpi(){
  if(disposed)return;
  // If GetDpiForWindow is missing, EntryPointNotFoundException falls back to the DpiX of the
  // window's graphics. Both paths keep the DPI at 96 or above, so the icons never drop below their
  // base size.
  try{brandDpi=Math.Max(96,(int)GetDpiForWindow(Handle));}catch(EntryPointNotFoundException){using(var gr=CreateGraphics())brandDpi=Math.Max(96,(int)gr.DpiX);}
  // The large icon is 32 pixels scaled by DPI: 144 DPI gives 48, and the small icon then gets 24.
  var large=BrandIcon.LoadApplication((int)Math.Round(32*brandDpi/96d));
  var oldLarge=brandApplicationIcon;brandApplicationIcon=large;Icon=large;if(oldLarge!=null)oldLarge.Dispose();
  var small=BrandIcon.LoadApplication((int)Math.Round(16*brandDpi/96d));
  var oldSmall=brandWindowSmallIcon;brandWindowSmallIcon=small;
  // WM_SETICON with wParam 0 sets the small icon and with 1 the big one. Both are sent before
  // oldSmall is disposed, so the window never points at a freed icon handle.
  BrandSendMessage(Handle,128u,IntPtr.Zero,small.Handle);BrandSendMessage(Handle,128u,new IntPtr(1),large.Handle);
  if(oldSmall!=null)oldSmall.Dispose();
  RefreshBrandTray();
 }
 /// <summary>
 /// The flag stops a double subscription. SystemEvents is static and keeps the handler alive until
 /// DisposeBrand removes it.
 /// </summary>
 void SubscribeBrandTheme(){if(brandThemeSubscribed)return;SystemEvents.UserPreferenceChanged+=BrandPreferenceChanged;brandThemeSubscribed=true;}
 void BrandPreferenceChanged(object sender,UserPreferenceChangedEventArgs e){
  if(disposed||!IsHandleCreated)return;
  // The refresh is posted to the UI thread through BeginInvoke, and disposed is checked again
  // there because the form can close before the posted call runs. An InvalidOperationException
  // from BeginInvoke, thrown if the handle has gone since the check above, is swallowed.
  try{BeginInvoke((MethodInvoker)(()=>{if(!disposed)RefreshBrandTray();}));}catch(InvalidOperationException){}
 }
 void RefreshBrandTray(){
  // The tray icon is 16 pixels scaled by DPI and never smaller than 16; for example, 120 DPI gives
  // 20.
  var next=BrandIcon.LoadTray(BrandIcon.LightTaskbar(),Math.Max(16,(int)Math.Round(16*brandDpi/96d)));
  var old=trayIcon;trayIcon=next;if(tray!=null)tray.Icon=trayIcon;if(old!=null)old.Dispose();
 }
 void DisposeBrand(){
  // Each disposal step is wrapped in a before and after trace, so a log shows which step was last
  // reached.
  TraceNativeLifecycle("brand-unsubscribe-before");
  if(brandThemeSubscribed){SystemEvents.UserPreferenceChanged-=BrandPreferenceChanged;brandThemeSubscribed=false;}
  TraceNativeLifecycle("brand-unsubscribe-after");
  TraceNativeLifecycle("brand-header-before");brandHeader.Dispose();TraceNativeLifecycle("brand-header-after");
  TraceNativeLifecycle("brand-application-icon-before");if(brandApplicationIcon!=null){brandApplicationIcon.Dispose();brandApplicationIcon=null;}TraceNativeLifecycle("brand-application-icon-after");
  TraceNativeLifecycle("brand-small-icon-before");if(brandWindowSmallIcon!=null){brandWindowSmallIcon.Dispose();brandWindowSmallIcon=null;}TraceNativeLifecycle("brand-small-icon-after");
 }
 // Window floors in logical units: width in the legacy and the house layout, and the panel height.
 const int LegacyMinWindowWidth=800,HouseMinWindowWidth=640,NormalMinWindowHeight=440;
 // scale is DPI/96, never below 1. panelMode is strip, panel or dashboard; compact is the strip,
 // and dashboardFullscreen the dashboard covering the work area, with the bounds to restore.
 // changingBounds is set while code moves the window. normalPanelSize is the logical panel size
 // (1120 x 680 until settings say otherwise), and monitorLayouts holds it with the offset per
 // monitor (at most 16). windowSized and previousCompact record the last real sizing;
 // windowPreferencesMigrated marks legacy strip settings, which DashboardShown resizes and saves.
 float scale;string panelMode="panel";bool compact,dashboardFullscreen,changingBounds,windowSized,previousCompact,windowPreferencesMigrated;
 Rectangle dashboardRestore;Size normalPanelSize=new Size(1120,680);readonly Dictionary<string,object> monitorLayouts=new Dictionary<string,object>();
 /// <summary>
 /// The working area of the screen the window is mostly on, in pixels. It is found from the
 /// bounds, so the constructor can use it before a handle exists.
 /// </summary>
 Rectangle WorkArea{get{return Screen.FromRectangle(Bounds).WorkingArea;}}
 /// <summary>
 /// Moves the window fully inside that working area. A window larger than the area keeps its
 /// left and top edges inside.
 /// </summary>
 void ClampBounds(){Rectangle work=WorkArea;Location=new Point(Math.Max(work.Left,Math.Min(Left,work.Right-Width)),Math.Max(work.Top,Math.Min(Top,work.Bottom-Height)));}
 /// <summary>
 /// The legacy layout uses the 800 width floor, and the house layout uses 640.
 /// </summary>
 int PanelMinWindowWidth{get{return qaLegacyLayout?LegacyMinWindowWidth:HouseMinWindowWidth;}}
 /// <summary>
 /// Returns WM_NCHITTEST codes: 1 for the client area, 10 and 11 for the left and right edges, 12
 /// and 15 for the top and bottom, and 13, 14, 16 and 17 for the corners. At scale 1.5 the edge
 /// band is 9 pixels and the corner square is 30. Corners are tested first, so the wider corner
 /// zone wins over the edges.
 /// </summary>
 int ResizeHit(Point point){
  if(WindowState==FormWindowState.Maximized||dashboardFullscreen)return 1;
  int edge=Math.Max(5,(int)Math.Ceiling(6f*scale)),corner=Math.Max(edge,(int)Math.Ceiling(20f*scale));
  if(point.Y<corner&&point.X<corner)return 13;
  if(point.Y<corner&&point.X>=ClientSize.Width-corner)return 14;
  if(point.Y>=ClientSize.Height-corner&&point.X<corner)return 16;
  if(point.Y>=ClientSize.Height-corner&&point.X>=ClientSize.Width-corner)return 17;
  bool left=point.X<edge,right=point.X>=ClientSize.Width-edge,top=point.Y<edge,bottom=point.Y>=ClientSize.Height-edge;
  if(top)return left?13:right?14:12;
  if(bottom)return left?16:right?17:15;
  return left?10:right?11:1;
 }
 // POINT, as MINMAXINFO holds its sizes and positions.
 struct NativePoint{public int X,Y;}
 /// <summary>
 /// Returns true when it has set message.Result itself and the message is fully handled here.
 /// </summary>
 bool NativeWindowMessage(ref Message message){
  // In the full-screen dashboard, a double-click on the caption (hit code 2) goes back to the
  // panel instead of maximizing or restoring.
  if(dashboardFullscreen&&message.Msg==0xA3&&message.WParam.ToInt32()==2){SetPanelMode("panel");message.Result=IntPtr.Zero;return true;}
  if(dashboardFullscreen&&message.Msg==WM_SYSCOMMAND){
   // Masking with 0xFFF0 drops the low four bits that Windows uses internally in WM_SYSCOMMAND
   // values.
   int command=message.WParam.ToInt32()&0xFFF0;
   // A restore command goes back to the panel unless the window is minimized. Move, size and
   // maximize commands are swallowed so the full-screen bounds stay fixed.
   if(command==0xF120&&!Iconic){SetPanelMode("panel");message.Result=IntPtr.Zero;return true;}
   if(command==0xF010||command==0xF000||command==SC_MAXIMIZE){message.Result=IntPtr.Zero;return true;}
  }
  // Answering WM_NCCALCSIZE with 0 makes the client area cover the whole window, leaving no system
  // frame.
  if(message.Msg==0x83){message.Result=IntPtr.Zero;return true;}
  if(message.Msg==WM_NCHITTEST){
   // The screen coordinates are signed 16-bit halves of lParam. The short casts keep negative
   // values for monitors to the left of or above the primary one.
   long lp=message.LParam.ToInt64();Point client=PointToClient(new Point((short)(lp&0xFFFF),(short)(lp>>16&0xFFFF)));
   int hit=ResizeHit(client);if(hit!=1){message.Result=new IntPtr(hit);return true;}
   PointF logical=Logical(client);
   // In the header band, any spot not covered by a non-card hit target reports caption (2), so
   // dragging there moves the window; dragging a card moves it too.
   if(logical.Y<Header&&!hits.Exists(x=>x.Bounds.Contains(logical)&&x.Kind!="card")){message.Result=new IntPtr(2);return true;}
  }
  if(message.Msg==0x24){
   // MINMAXINFO positions are relative to the monitor's origin, which makes a maximized window
   // fill the working area rather than the whole screen.
   var info=(NativeMinMax)Marshal.PtrToStructure(message.LParam,typeof(NativeMinMax));var screen=Screen.FromHandle(Handle);Rectangle work=screen.WorkingArea,bounds=screen.Bounds;
   info.MaxPosition=new NativePoint{X=work.Left-bounds.Left,Y=work.Top-bounds.Top};info.MaxSize=new NativePoint{X=work.Width,Y=work.Height};
   // For example, at scale 1.25 in the house layout and not compact, the minimum track size is 800
   // by 550.
   info.MinTrackSize=painelOn?new NativePoint{X=(int)(360f*scale),Y=(int)(260f*scale)}:new NativePoint{X=(int)(PanelMinWindowWidth*scale),Y=(int)((compact?120:NormalMinWindowHeight)*scale)};
   Marshal.StructureToPtr(info,message.LParam,false);message.Result=IntPtr.Zero;return true;
  }
  if(message.Msg==WM_DPICHANGED){
   // The new DPI is the low word of wParam, so 144 gives a scale of 1.5.
   float old=scale;scale=Math.Max(1f,(message.WParam.ToInt32()&0xFFFF)/96f);
   var suggested=(NativeRect)Marshal.PtrToStructure(message.LParam,typeof(NativeRect));
   ScaleNativeRestoreForDpi(old,scale,Rectangle.FromLTRB(suggested.Left,suggested.Top,suggested.Right,suggested.Bottom));
   // The full-screen restore rectangle is rescaled by new over old, capped at the working area
   // minus 16, and moved inside that area. For example, 1200 by 800 going from scale 1 to 1.5
   // becomes 1800 by 1200 before the cap.
   if(dashboardFullscreen){Rectangle work=Screen.FromHandle(Handle).WorkingArea;int width=Math.Min(work.Width-16,(int)(dashboardRestore.Width/old*scale)),height=Math.Min(work.Height-16,(int)(dashboardRestore.Height/old*scale));dashboardRestore=new Rectangle(Math.Max(work.Left,Math.Min(dashboardRestore.X,work.Right-width)),Math.Max(work.Top,Math.Min(dashboardRestore.Y,work.Bottom-height)),width,height);}
   // changingBounds makes RememberMonitor and ResizeDashboard ignore this programmatic move, and
   // the finally block clears it even if setting the bounds throws.
   changingBounds=true;try{if(dashboardFullscreen)Bounds=Screen.FromHandle(Handle).WorkingArea;else SetBounds(suggested.Left,suggested.Top,suggested.Right-suggested.Left,suggested.Bottom-suggested.Top);}finally{changingBounds=false;}
   if(WindowState==FormWindowState.Normal&&!dashboardFullscreen){lastNormal=Location;RememberMonitor();SaveSettings();}
   RefreshBrandDpi();RoundedRegion();Invalidate();message.Result=IntPtr.Zero;return true;
  }
  // Saving at the end of a move or resize writes settings once per drag instead of once per step.
  // The message is still reported as not handled.
  if(message.Msg==WM_EXITSIZEMOVE){RememberMonitor();SaveSettings();}
  return false;
 }
 /// <summary>
 /// The key comes from the monitor under the window's top-left corner, even when most of the window
 /// lies on another monitor.
 /// </summary>
 string MonitorKey{get{return Screen.FromPoint(Location).DeviceName;}}
 void RememberMonitor(){
  // Only a settled, normal, already sized window outside test mode is recorded.
  if(test||!windowSized||changingBounds||nativeRestorePending||nativeRestoreApplying||Iconic||WindowState!=FormWindowState.Normal||dashboardFullscreen)return;
  // The compact strip never overwrites the panel size.
  if(!compact)normalPanelSize=new Size((int)(ClientSize.Width/scale),(int)(ClientSize.Height/scale));
  Rectangle work=Screen.FromPoint(Location).WorkingArea;
  // The offset is kept relative to the working area and in logical units, so the saved layout
  // holds across DPI and taskbar changes.
  monitorLayouts[MonitorKey]=new Dictionary<string,object>{{"left",(Left-work.Left)/scale},{"top",(Top-work.Top)/scale},{"width",normalPanelSize.Width},{"height",normalPanelSize.Height}};
 }
 /// <summary>
 /// A missing position defaults to 38, and both coordinates are clamped to between -100000 and
 /// 100000.
 /// </summary>
 Point SettingsPosition(object data){return new Point((int)Math.Max(-100000d,Math.Min(100000d,N(Get(data,"x"),38))),(int)Math.Max(-100000d,Math.Min(100000d,N(Get(data,"y"),38))));}
 /// <summary>
 /// Width is bounded by the panel width floor and 2600, and height by 440 and 1800. Missing values
 /// fall back to the current normalPanelSize.
 /// </summary>
 Size MonitorPanelSize(object layout){return new Size((int)Math.Max(PanelMinWindowWidth,Math.Min(2600d,N(Get(layout,"width"),normalPanelSize.Width))),(int)Math.Max(NormalMinWindowHeight,Math.Min(1800d,N(Get(layout,"height"),normalPanelSize.Height))));}
 void LoadWindowSettings(object data){
  string mode=S(Get(data,"panel_mode"));
  // Compact is possible only in the legacy layout: either the mode is "strip", or the mode is
  // unrecognized and the compact flag is set.
  compact=qaLegacyLayout&&(mode=="strip"||mode!="panel"&&mode!="dashboard"&&B(Get(data,"compact")));
  panelMode=compact?"strip":mode=="dashboard"?"dashboard":"panel";
  // Outside the legacy layout, strip or compact settings only mark the preferences as migrated,
  // and the window opens as a panel.
  windowPreferencesMigrated=!qaLegacyLayout&&(mode=="strip"||B(Get(data,"compact")));
  monitorLayouts.Clear();
  // Only the first 16 entries in enumeration order are kept.
  foreach(var kv in Map(Get(data,"monitor_layouts")))if(monitorLayouts.Count<16)monitorLayouts[kv.Key]=kv.Value;
  normalPanelSize=new Size((int)Math.Max(PanelMinWindowWidth,Math.Min(2600d,N(Get(data,"panel_width"),1120))),(int)Math.Max(NormalMinWindowHeight,Math.Min(1800d,N(Get(data,"panel_height"),680))));
 }
 /// <summary>
 /// Compact wins over panelMode and is written as "strip". monitorLayouts is stored as the same
 /// dictionary, not a copy.
 /// </summary>
 void AddWindowSettings(Dictionary<string,object> data){data["panel_mode"]=compact?"strip":panelMode;data["panel_width"]=normalPanelSize.Width;data["panel_height"]=normalPanelSize.Height;data["monitor_layouts"]=monitorLayouts;}
 /// <summary>
 /// The window is sized before the first fetch starts.
 /// </summary>
 Task BeginShownLoad(Func<Task> firstFetch){ResizeDashboard();return firstFetch();}
 void ResizeDashboard(){
  if(Iconic||WindowState==FormWindowState.Maximized||changingBounds)return;
  if(test){
   // In test mode the width is capped at the working area width minus 24, but never below 640
   // logical units.
   float testWidth=Math.Min(compact?Math.Max(934,330+Math.Min(4,machines.Count)*140):1120,Math.Max(640f,(WorkArea.Width-24)/scale));
   Size=new Size((int)Math.Round(testWidth*scale),(int)Math.Round((compact?120f:Math.Min(680f,(WorkArea.Height-24)/scale))*scale));
   if(panelMode=="dashboard"&&!compact&&!dashboardFullscreen)SetPanelMode("dashboard");
   return;
  }
  // After the first sizing, only a change into or out of compact resizes the window again, so a
  // size the user chose survives later calls.
  if(windowSized&&previousCompact==compact)return;
  changingBounds=true;
  try{
   Rectangle work=WorkArea;
   // The first sizing restores the layout saved for this monitor, scaling its offsets and clamping
   // them so the window fits. For example, left 100 at scale 1.5 puts the window 150 pixels from
   // the left of the working area, at most work.Width minus w.
   if(!windowSized){object layout=Get(monitorLayouts,MonitorKey);if(layout!=null){normalPanelSize=MonitorPanelSize(layout);int w=Math.Min(work.Width-16,(int)(normalPanelSize.Width*scale)),h=Math.Min(work.Height-16,(int)(normalPanelSize.Height*scale));Location=new Point(work.Left+(int)Math.Max(0d,Math.Min((double)Math.Max(0,work.Width-w),N(Get(layout,"left"),0)*scale)),work.Top+(int)Math.Max(0d,Math.Min((double)Math.Max(0,work.Height-h),N(Get(layout,"top"),0)*scale)));}}
   int width=Math.Min(work.Width-16,(int)((compact?Math.Max(934,330+Math.Min(4,machines.Count)*140):normalPanelSize.Width)*scale));
   int height=compact?(int)(120f*scale):Math.Min(work.Height-16,(int)(normalPanelSize.Height*scale));
   // The pixel size never drops below 300 by 100.
   Size=new Size(Math.Max(300,width),Math.Max(100,height));previousCompact=compact;windowSized=true;
  }finally{changingBounds=false;}
  // Clamping runs after changingBounds is cleared, so the move it makes is treated as an ordinary
  // bounds change.
  ClampBounds();
  // The dashboard mode is applied again after sizing, so it starts from the sized panel bounds.
  if(panelMode=="dashboard"&&!compact&&!dashboardFullscreen)SetPanelMode("dashboard");
 }
}}
