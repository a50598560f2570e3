/*
 * Runs a group-summary QA pass and provides the helpers behind the source popover. The QA method
 * snapshots the dashboard's lists, caches, filters, flags and window size. It then fills the
 * dashboard with one remote source and four machines and checks resource sums, partial counts,
 * activity filtering, queue and alert merging, telemetry-driven repaints, layout at two sizes and
 * two scales, scrolling, and cache pruning. Each check is passed to Check230 as a name and a
 * boolean, and the finally block puts the snapshot back. The remaining methods build rounded input
 * frames, labels and buttons, size the popover, parse pasted feed settings, and remove a source
 * with rollback.
 */
using System; using System.Collections.Generic; using System.Collections; using System.Diagnostics; using System.Drawing; using System.Drawing.Drawing2D; using System.Globalization; using System.IO; using System.Net; using System.Runtime.InteropServices; using System.Security.Principal; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Windows.Forms;
namespace FenveBex{
internal sealed partial class Dashboard:Form{
// Per source id, the queue and alert telemetry of its last feed; per group, a stand-in Machine that
// only holds the scroll position of that group's summary.
readonly Dictionary<string,object> summarySourceTelemetry=new Dictionary<string,object>();readonly Dictionary<string,Machine> summaryScrollStates=new Dictionary<string,Machine>();
/// <summary>
/// Each check name is prefixed "231_", and sizes and scales are appended as width and percent, so a
/// 1120-wide pass at 1.5 becomes "..._1120_150".
/// </summary>
void QaGroupSummary231(){
// Every step below mutates live dashboard state, so it refuses to run outside test mode.
if(!test)throw new InvalidOperationException("QA requires isolated test mode");
// The lists and dictionaries are copied, but the Machine and Source objects inside them are
// shared, so the finally block restores membership, not edits made to those objects.
var originalMachines=new List<Machine>(machines);
var originalHome=new List<Machine>(homeMachines);
var originalSources=new List<Source>(sources);
var originalTelemetry=new Dictionary<string,object>(summarySourceTelemetry);
var originalScrollStates=new Dictionary<string,Machine>(summaryScrollStates);
string originalSourceFilter=sourceFilter,originalSelected=selected,originalAccountFilter=lastAccountFilter,originalMode=panelMode;
object originalFlow=flow,originalHomeFlow=homeFlow,originalData=dashboardData;
bool originalFailed=failed,originalCompact=compact,originalWorkFocused=workFocused,originalHomeCollapsed=homeCollapsed;
double originalEpoch=epoch;
int originalNavScroll=navScroll,originalFlowScroll=flowScroll;
float originalScale=scale;
Size originalSize=this.Size;
try{
QaStage("group-summary-231");
QaTelemetryFingerprint232();
// These are fixed starting values so the checks do not depend on whatever mode the dashboard was
// in.
failed=false;epoch=Now;compact=false;panelMode="panel";workFocused=false;homeCollapsed=false;
// All collections are emptied so only the machines and sources built below feed the summaries.
sources.Clear();homeMachines.Clear();machines.Clear();summarySourceTelemetry.Clear();summaryScrollStates.Clear();
var remote=new Source{Id="1234567890abcdef1234567890abcdef",Name="Remote QA",Stamp=Now,Error=""};
sources.Add(remote);
// Remote machine ids carry the source id plus a colon, which the group-scoped identity check below
// relies on.
var home=QaSummaryMachine("qa-home","Home QA",null,8,4,16,200,false);
var remoteMachine=QaSummaryMachine(remote.Id+":qa-remote","Remote QA",remote,4,2,8,100,false);
var homeGpu=QaSummaryMachine("qa-gpu","GPU A",null,0,0,0,0,true);
var remoteGpu=QaSummaryMachine(remote.Id+":qa-gpu","GPU B",remote,0,0,0,0,true);
// For the GPU check to pass, the home GPU must supply 10 of the 30 GiB used and 24 of the 72 GiB
// total, and 40 of the 110 gpu_pct.
remoteGpu.Data["gpu_pct"]=70;remoteGpu.Data["gpu_vram_total_gb"]=48;remoteGpu.Data["gpu_vram_usada_gb"]=20;remoteGpu.Data["gpu_c"]=78;
homeMachines.Add(home);homeMachines.Add(homeGpu);remote.Machines.Add(remoteMachine);remote.Machines.Add(remoteGpu);
// The home group contributes two queue rows here, and the remote waiting list below adds a third.
dashboardData=new Dictionary<string,object>{{"queue",new object[]{new Dictionary<string,object>{{"name","Synthetic queue A"}},new Dictionary<string,object>{{"name","Synthetic queue B"}}}},{"alerts",new object[0]}};
homeFlow=new Dictionary<string,object>{{"contas",new object[0]}};
RememberSummaryTelemetry(remote,"{\"schema\":1,\"waiting\":[{\"title\":\"Synthetic queue C\",\"engine\":\"codex\",\"target\":\"qa-remote\"}],\"dashboard\":{\"alerts\":[]}}");
// "missing" is not a valid selection, so EnsureSummarySelection(false) has to fall back to the
// "all" summary.
sourceFilter="all";selected="missing";
RebuildGroups();EnsureSummarySelection(false);
Check230("231_summary_default_all",selected==SummarySelection("all"));

var all=SummaryMachines("all");
var cpu=SummaryPair(all,"cpu_nucleos_usados","cpu_nucleos_total",true,false);
var ram=SummaryPair(all,"ram_usada_gb","ram_total_gb",false,false);
var disk=SummaryPair(all,"disco_livre_gb","disco_total_gb",false,false);
var gpu=SummaryPair(all,"gpu_vram_usada_gb","gpu_vram_total_gb",false,true);
// Only two of the four machines report cores, so the 6 of 12 total must be flagged partial rather
// than shown as complete.
Check230("231_cpu_sum_and_honest_partial",cpu.Used==6&&cpu.Total==12&&cpu.Known==2&&cpu.Expected==4&&cpu.Partial);
Check230("231_ram_disk_sums",ram.Used==12&&ram.Total==24&&disk.Used==150&&disk.Total==300);
Check230("231_gpu_vram_sum_not_average",gpu.Used==30&&gpu.Total==72&&gpu.Known==2&&gpu.Expected==2&&N(Get(homeGpu.Data,"gpu_pct"),0)+N(Get(remoteGpu.Data,"gpu_pct"),0)==110);
// With the home core count removed, the check still expects 6 of 12, so the used value must be
// derived from total and percent; the original is put back right after.
var originalCores=home.Data["cpu_nucleos_usados"];home.Data["cpu_nucleos_usados"]=null;
cpu=SummaryPair(all,"cpu_nucleos_usados","cpu_nucleos_total",true,false);
Check230("231_derive_core_use_only_with_total_and_percent",cpu.Used==6&&cpu.Total==12);
home.Data["cpu_nucleos_usados"]=originalCores;
// With the remote machine offline, only home counts: 4 of 8 cores, one known of four expected, and
// one activity.
remoteMachine.Data["online"]=false;
cpu=SummaryPair(all,"cpu_nucleos_usados","cpu_nucleos_total",true,false);
Check230("231_offline_excluded_not_zero_or_current",cpu.Used==4&&cpu.Total==8&&cpu.Known==1&&cpu.Expected==4&&SummaryActivities(all).Count==1);
remoteMachine.Data["online"]=true;
// The first call consumes any pending change, so the second call must report false when nothing
// changed.
InvalidateTelemetry();
Check230("231_summary_unchanged_does_not_repaint",!InvalidateTelemetry());
// The stored telemetry object is saved, replaced by a feed whose only change is the waiting list,
// and then put back.
var telemetryBefore=summarySourceTelemetry[remote.Id];
RememberSummaryTelemetry(remote,"{\"schema\":1,\"waiting\":[{\"title\":\"Changed synthetic queue\"}],\"dashboard\":{\"alerts\":[]}}");
Check230("231_summary_queue_only_delta_repaints",InvalidateTelemetry());
summarySourceTelemetry[remote.Id]=telemetryBefore;
Check230("231_agents_builds_emulators_summed",SummaryCapacity(all,"agentes","claude").Used==6&&SummaryCapacity(all,"agentes","codex").Used==2&&SummaryCapacity(all,"builds","").Used==2&&SummaryCapacity(all,"emuladores","").Used==0);
// The remote machine temporarily ends in "qa-home". A queue row from the remote source naming
// "qa-home" must resolve to "Remote QA", not to the home machine with the same local name.
var machineId=S(Get(remoteMachine.Data,"id"));
remoteMachine.Data["id"]=remote.Id+":qa-home";
Check230("231_queue_machine_identity_is_scoped_to_its_group",SummaryRowMachine(new Dictionary<string,object>{{"source",remote.Id},{"row",new Dictionary<string,object>{{"machine","qa-home"}}}})=="Remote QA");
remoteMachine.Data["id"]=machineId;
bool complete;var rows=SummaryGroupRows("all","queue",out complete);
Check230("231_waiting_schema1_preserved_and_groups_merged",complete&&rows.Count==3&&S(Get(Get(rows[2],"row"),"name"))=="Synthetic queue C");
var activities=SummaryActivities(all);
// Home activities come before remote ones, and each carries the Machine object it came from.
Check230("231_running_list_carries_machine_identity",activities.Count==2&&object.ReferenceEquals(activities[0].Machine,home)&&object.ReferenceEquals(activities[1].Machine,remoteMachine));
var originalActivities=remoteMachine.Data["atividades"];
bool stoppedStatesExcluded=true,activeSynonyms=true;
// With one activity on the remote machine, any stopped state must leave only the home activity, so
// the count is 1.
foreach(string state in new[]{"paused","pausado","pausada","completed","concluido","concluída","queued","waiting","quota","stale","cancelled","error","offline","failed"}){
remoteMachine.Data["atividades"]=new object[]{new Dictionary<string,object>{{"nome","Synthetic state proof"},{"estado",state}}};
stoppedStatesExcluded&=SummaryActivities(all).Count==1;
}
// Active synonyms and an empty estado must count the remote activity, so the count is 2.
foreach(string state in new[]{"rodando","running","active","trabalhando","building",""}){
remoteMachine.Data["atividades"]=new object[]{new Dictionary<string,object>{{"nome","Synthetic state proof"},{"estado",state}}};
activeSynonyms&=SummaryActivities(all).Count==2;
}
// An activity with no estado field at all still counts as running.
remoteMachine.Data["atividades"]=new object[]{new Dictionary<string,object>{{"nome","Synthetic no-state legacy"}}};
activeSynonyms&=SummaryActivities(all).Count==2;
// The stale and paused flags, and a "state" key used instead of estado, must also exclude the
// activity.
remoteMachine.Data["atividades"]=new object[]{new Dictionary<string,object>{{"nome","Synthetic stale"},{"stale",true}},new Dictionary<string,object>{{"nome","Synthetic paused flag"},{"paused",true}},new Dictionary<string,object>{{"nome","Synthetic state alias"},{"state","paused"}}};
stoppedStatesExcluded&=SummaryActivities(all).Count==1;
remoteMachine.Data["atividades"]=originalActivities;
Check230("231_running_excludes_paused_finished_queued_stale",stoppedStatesExcluded);
Check230("231_running_keeps_current_legacy_and_active_states",activeSynonyms);

// Telemetry with no waiting list makes the remote queue unknown. Only the two home rows remain and
// the result is not complete.
RememberSummaryTelemetry(remote,"{}");
rows=SummaryGroupRows("all","queue",out complete);
Check230("231_absent_remote_queue_is_partial_not_zero",!complete&&rows.Count==2);
// The remote group is returned to an empty but known waiting list.
RememberSummaryTelemetry(remote,"{\"waiting\":[],\"dashboard\":{\"alerts\":[]}}");

// The feed is "basic" level yet carries detail fields. The remote group must yield no rows and be
// incomplete, and the stored telemetry must not contain the marker text, so detail is dropped on
// intake.
RememberSummaryTelemetry(remote,"{\"version\":\"fenvebex-machines-feed/1\",\"level\":\"basic\",\"waiting\":[{\"title\":\"PRIVATE_SYNTHETIC_BASIC_DETAIL\"}],\"dashboard\":{\"queue\":[{\"name\":\"PRIVATE_SYNTHETIC_BASIC_DETAIL\"}],\"alerts\":[{\"label\":\"PRIVATE_SYNTHETIC_BASIC_DETAIL\"}]}}");
rows=SummaryGroupRows(remote.Id,"queue",out complete);
Check230("231_basic_summary_never_consumes_private_details",!complete&&rows.Count==0&&!Program.Json.Serialize(summarySourceTelemetry[remote.Id]).Contains("PRIVATE_SYNTHETIC_BASIC_DETAIL"));
// The remote machines are set aside so the next three checks see an empty group.
var remoteMachines=new List<Machine>(remote.Machines);
remote.Machines.Clear();
Check230("231_basic_empty_group_is_unknown_not_idle",!SummaryActivitiesKnown(remote.Id,SummaryMachines(remote.Id)));
// A detailed feed with an "offline" error has never measured the group, so empty stays unknown;
// clearing the error lets the same empty group count as idle.
RememberSummaryTelemetry(remote,"{\"version\":\"fenvebex-machines-feed/1\",\"level\":\"detailed\"}");remote.Error="offline";
Check230("231_offline_never_measured_empty_group_is_unknown",!SummaryActivitiesKnown(remote.Id,SummaryMachines(remote.Id)));
remote.Error="";
Check230("231_current_detailed_empty_group_can_be_idle",SummaryActivitiesKnown(remote.Id,SummaryMachines(remote.Id)));
// The machines and a current, empty schema-1 feed are restored before the alert checks.
remote.Machines.AddRange(remoteMachines);
RememberSummaryTelemetry(remote,"{\"schema\":1,\"waiting\":[],\"dashboard\":{\"alerts\":[]}}");

// Home is offline and already has a no_heartbeat row, so AddSummaryMachineAlerts must not add a
// second offline alert for it.
home.Data["online"]=false;
var alertRows=new List<object>{new Dictionary<string,object>{{"group",HomeName},{"row",new Dictionary<string,object>{{"type","no_heartbeat"},{"machine","qa-home"}}}}};
AddSummaryMachineAlerts(all,alertRows);
Check230("231_offline_alert_not_counted_twice",alertRows.Count==1);
home.Data["online"]=true;
QaHomePollGroupScope231(remote,remoteMachine);

// Fourteen running activities make the remote summary body overflow, so the wheel step below has
// room to scroll.
var manyActivities=new List<object>();
for(int index=0;index<14;index++)manyActivities.Add(new Dictionary<string,object>{{"nome","Synthetic task "+index},{"motor","codex"},{"estado","rodando"}});
remoteMachine.Data["atividades"]=manyActivities;

// Two logical sizes times two scales gives four layout passes.
foreach(Size size in new[]{new Size(1120,680),new Size(LegacyMinWindowWidth,NormalMinWindowHeight)})foreach(float factor in new[]{1f,1.5f}){
scale=factor;sourceFilter="all";selected=SummarySelection("all");navScroll=0;RebuildGroups();
// ClientSize is set in device pixels, for example 1120x680 at 1.5 gives 1680x1020, and LW/LH must
// map back to within one unit of the logical size.
ClientSize=new Size((int)(size.Width*factor),(int)(size.Height*factor));
CapturePanel("231-summary-"+size.Width+"-"+(int)(factor*100));
bool fits;
// The fixed labels are measured against the detail panel's actual width with the form's own
// Graphics.
using(var measure=this.CreateGraphics())fits=SummaryFixedLabelsFit(measure,detailBounds.Width);
Check230("231_real_viewport_and_fixed_labels_"+size.Width+"_"+(int)(factor*100),Math.Abs(LW-size.Width)>=1||Math.Abs(LH-size.Height)>=1?false:fits);
// Slim machine rows, found by Kind "select", must exist and fit SlimMachineHeight with a nonzero
// width, and both the "all" and "home" summary rows must be present.
var slimHits=hits.FindAll(h=>h.Kind=="select");
bool slimRowsFit=slimHits.Count>0&&slimHits.TrueForAll(h=>h.Bounds.Height<=SlimMachineHeight&&h.Bounds.Width>0);
bool hasHome=hits.Exists(h=>h.Kind==SummarySelection("all"))&&hits.Exists(h=>h.Kind==SummarySelection("home"));
Check230("231_slim_and_summary_rows_"+size.Width+"_"+(int)(factor*100),slimRowsFit&&hasHome);
// Clicking the home row through ClickHit must select the home summary, as a user click would.
var homeHit=hits.Find(h=>h.Kind==SummarySelection("home"));
if(homeHit!=null)ClickHit(homeHit);
Check230("231_home_click_selects_summary_"+size.Width+"_"+(int)(factor*100),selected==SummarySelection("home"));
// EnsureSummarySelection(true) moves the selection to the remote group's summary. ClientSize is
// reapplied after the rebuild before checking sizes again.
sourceFilter=remote.Id;EnsureSummarySelection(true);RebuildGroups();
ClientSize=new Size((int)(size.Width*factor),(int)(size.Height*factor));
CapturePanel("231-summary-remote-"+size.Width+"-"+(int)(factor*100));
Check230("231_any_group_owns_summary_"+size.Width+"_"+(int)(factor*100),selected==SummarySelection(remote.Id)&&SummaryMachines(remote.Id).Count==2&&Math.Abs(LW-size.Width)<1&&Math.Abs(LH-size.Height)<1);
// The wheel point is three units inside the body, converted to pixels with scale. A delta of -120
// is one notch down, so the stored scroll must grow.
var body=hits.Find(h=>h.Kind=="activity-body");
int beforeScroll=SummaryScrollMachine(remote.Id).Scroll;
if(body!=null)OnMouseWheel(new MouseEventArgs(MouseButtons.None,0,(int)((body.Bounds.X+3)*scale),(int)((body.Bounds.Y+3)*scale),-120));
CapturePanel("231-summary-remote-scrolled-"+size.Width+"-"+(int)(factor*100));
Check230("231_summary_scroll_"+size.Width+"_"+(int)(factor*100),body!=null&&SummaryScrollMachine(remote.Id).Scroll>beforeScroll);
}
// With no external sources, the home filter must still show its own summary row.
sources.Clear();sourceFilter="home";EnsureSummarySelection(true);RebuildGroups();
CapturePanel("231-summary-home-no-external-sources");
Check230("231_summary_even_without_external_sources",hits.Exists(h=>h.Kind==SummarySelection("home")));
// Only "all" and "home" get scroll entries, then 16 sources each get telemetry and a scroll entry.
summarySourceTelemetry.Clear();summaryScrollStates.Clear();
SummaryScrollMachine("all");SummaryScrollMachine("home");
for(int index=0;index<16;index++){var cacheSource=new Source{Name="Synthetic cache "+index};sources.Add(cacheSource);RememberSummaryTelemetry(cacheSource,"{\"waiting\":[]}");SummaryScrollMachine(cacheSource.Id);}
// "removed-source" is in both caches but not in sources, so pruning must drop it, leaving 16
// telemetry entries and 18 scroll entries (16 plus all and home).
summarySourceTelemetry["removed-source"]=new Dictionary<string,object>();SummaryScrollMachine("removed-source");PruneSummaryCaches();
Check230("231_summary_caches_bounded_by_sixteen_sources",summarySourceTelemetry.Count==16&&summaryScrollStates.Count==18&&!summarySourceTelemetry.ContainsKey("removed-source")&&!summaryScrollStates.ContainsKey("removed-source"));
// With no sources left, pruning keeps only the "home" and "all" scroll entries.
sources.Clear();PruneSummaryCaches();
Check230("231_removed_sources_prune_telemetry_and_scroll",summarySourceTelemetry.Count==0&&summaryScrollStates.Count==2&&summaryScrollStates.ContainsKey("home")&&summaryScrollStates.ContainsKey("all"));
}catch(Exception ex){Check230("231_summary_exception_"+ex.GetType().Name,false);qa230Checks.Add(new{name="231_summary_exception_location",location=ex.StackTrace,pass=false});}
finally{
// The lists are cleared and refilled in place, so anything holding the same list objects sees the
// restored content.
machines.Clear();machines.AddRange(originalMachines);homeMachines.Clear();homeMachines.AddRange(originalHome);
sources.Clear();sources.AddRange(originalSources);
summarySourceTelemetry.Clear();foreach(var pair in originalTelemetry)summarySourceTelemetry[pair.Key]=pair.Value;
summaryScrollStates.Clear();foreach(var pair in originalScrollStates)summaryScrollStates[pair.Key]=pair.Value;
sourceFilter=originalSourceFilter;selected=originalSelected;lastAccountFilter=originalAccountFilter;panelMode=originalMode;
flow=originalFlow;homeFlow=originalHomeFlow;dashboardData=originalData;
failed=originalFailed;epoch=originalEpoch;compact=originalCompact;workFocused=originalWorkFocused;homeCollapsed=originalHomeCollapsed;
navScroll=originalNavScroll;flowScroll=originalFlowScroll;scale=originalScale;
// Layout and the telemetry state are recomputed for the restored data and size.
this.Size=originalSize;ResizeDashboard();InvalidateTelemetry();
}}
/// <summary>
/// The diameter is capped by the shorter side and floored at 2. A 100x20 rect with radius 6 gets
/// 12, while radius 20 gets 20, producing a pill. The arcs run clockwise from the top-left corner.
/// </summary>
static GraphicsPath SourceRound(Rectangle rect,int radius){var path=new GraphicsPath();int diameter=Math.Max(2,Math.Min(radius*2,Math.Min(rect.Width,rect.Height)));path.AddArc(rect.Left,rect.Top,diameter,diameter,180,90);path.AddArc(rect.Right-diameter,rect.Top,diameter,diameter,270,90);path.AddArc(rect.Right-diameter,rect.Bottom-diameter,diameter,diameter,0,90);path.AddArc(rect.Left,rect.Bottom-diameter,diameter,diameter,90,90);path.CloseFigure();return path;}
/// <summary>
/// A 300-wide panel with 12 padding on each side gives 276; anything under 120 is raised to 120.
/// </summary>
int SourceWidth(FlowLayoutPanel panel){return Math.Max(120,panel.ClientSize.Width-panel.Padding.Horizontal);}
Label SourceLabel(FlowLayoutPanel panel,string value,Color?color=null){var item=new Label{Text=value,AutoSize=true,MaximumSize=new Size(SourceWidth(panel),0),ForeColor=color??ink,Margin=new Padding(0,0,0,(int)(7f*scale)),UseMnemonic=false};panel.Controls.Add(item);return item;}
/// <summary>
/// The inset is at least 4, so scale 1 gives 6 and scale 0.5 gives 4. The field loses both insets
/// from its width and keeps them as margin so the painted frame fits around it. Enter and Leave
/// repaint the panel so the border colour follows focus.
/// </summary>
TextBox SourceInput(FlowLayoutPanel panel,string name,bool password,bool multiline=false){int inset=Math.Max(4,(int)(6f*scale));var field=new TextBox{Name=name,Multiline=multiline,UseSystemPasswordChar=password,AutoSize=false,Width=SourceWidth(panel)-inset*2,Height=(int)((multiline?54:20)*scale),BorderStyle=BorderStyle.None,BackColor=Color.FromArgb(34,46,63),ForeColor=ink,Margin=new Padding(inset,inset,inset,inset+(int)(8f*scale)),AcceptsReturn=multiline,WordWrap=true};panel.Controls.Add(field);field.Enter+=delegate{panel.Invalidate();};field.Leave+=delegate{panel.Invalidate();};
// Every call adds another Paint handler to the panel. The handler skips disposed or hidden fields
// and draws the rounded fill and border inflated by the inset around the borderless field.
panel.Paint+=delegate(object sender,PaintEventArgs e){if(field.IsDisposed||!field.Visible)return;Rectangle bounds=field.Bounds;bounds.Inflate(inset,inset);bounds.Height-=(int)(1f*scale);using(GraphicsPath path=SourceRound(bounds,Math.Max(3,(int)(6f*scale))))using(var fill=new SolidBrush(field.BackColor))using(var border=new Pen(field.Focused?cyan:Color.FromArgb(61,77,98))){e.Graphics.FillPath(fill,path);e.Graphics.DrawPath(border,path);}};
return field;}
/// <summary>
/// The primary button is two scaled pixels taller than the others.
/// </summary>
Button SourceButton(FlowLayoutPanel panel,string text,bool primary=false){var button=new SourceAction{Text=text,Primary=primary,ForeColor=cyan,Width=SourceWidth(panel),Height=(int)((primary?32:30)*scale),Margin=new Padding(0,(int)(3f*scale),0,(int)(5f*scale)),AutoSize=false};panel.Controls.Add(button);return button;}
/// <summary>
/// The height is the padding plus each visible control's height and margins, clamped between
/// 140*scale and max(160, work-area height minus 24). At scale 1, 90 of content gives 140, and 1200
/// with a 1040 work area gives 1016.
/// </summary>
void FitSourcePopover(FlowLayoutPanel panel,ToolStripDropDown popup){if(panel.IsDisposed||popup.IsDisposed)return;panel.PerformLayout();int height=panel.Padding.Vertical;foreach(Control control in panel.Controls){if(!control.Visible)continue;height+=control.Height+control.Margin.Vertical;}height=Math.Min(Math.Max((int)(140f*scale),height),Math.Max(160,WorkArea.Height-24));panel.Height=height;if(popup.Items.Count>0&&popup.Items[0]is ToolStripControlHost host)host.Size=panel.Size;popup.PerformLayout();panel.Invalidate();}
/// <summary>
/// Only a "token" failure with no token supplied is retried. Quoted or "URL:"-prefixed http(s)
/// links are stripped, and if text remains, a token is read from it and the full paste is parsed
/// again. Every other failure is rethrown unchanged.
/// </summary>
KeyValuePair<string,string>ParseSourcePaste(string text,string token){try{return FeedClient.Parse(text,token);}catch(InvalidDataException error){if(error.Message!="token"||!string.IsNullOrWhiteSpace(token))throw;string withoutUrls=Regex.Replace(text??"","(?:URL\\s*:\\s*)?[\"']?https?://[^\\s<>\"']+[\"']?","",RegexOptions.IgnoreCase).Trim();if(withoutUrls.Length==0)throw;return FeedClient.Parse(text,FeedClient.Token(withoutUrls));}}
/// <summary>
/// A source not in the list is ignored. If the active filter pointed at this source, it falls back
/// to "all".
/// </summary>
void RemoveSourceTransactional(Source source,Action persist){int index=sources.IndexOf(source);if(index<0)return;string previousFilter=sourceFilter;sources.RemoveAt(index);if(sourceFilter==source.Id)sourceFilter="all";
// If persisting fails, the source goes back at its old index with the old filter, and the
// exception propagates.
try{persist();}catch{sources.Insert(index,source);sourceFilter=previousFilter;throw;}
// Groups are rebuilt only after persistence succeeded.
RebuildGroups();}
/// <summary>
/// Converts the control's rectangle into form client pixels via screen coordinates, then divides by
/// scale, so at 1.5 an X of 300 becomes 200.
/// </summary>
RectangleF SourceControlAnchor(Control control){Rectangle bounds=RectangleToClient(control.RectangleToScreen(control.ClientRectangle));return new RectangleF(bounds.X/scale,bounds.Y/scale,bounds.Width/scale,bounds.Height/scale);}
}
}
