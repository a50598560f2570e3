/*
 * Runs a scripted self-test of the home ("house") dashboard on synthetic data, then puts the form
 * back as it was. QaHouseAsync snapshots the form's view, filter, data, size and machine lists. It
 * builds six fake machines and pushes them through ApplyHomeFeed. It then drives the UI through
 * hovers, filters, accordion, activities, queue, quota, motion and DPI states, recording each
 * outcome with Check230 and saving screenshots through CaptureHouseQA or CapturePanel. The finally
 * block restores the snapshot, so later checks depend on the order of the earlier clicks and view
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex {
sealed partial class Dashboard : Form {
 // The status counts the machines shown, or the home ones while the chosen view shows none.
 int StatusMachineCount{get{return machines.Count>0?machines.Count:homeMachines.Count;}}
 /// <summary>
 /// houseOpen holds the id of the expanded card, and "" means none is open. houseSystemMotion set
 /// to false is enough to make HouseReduceMotion true. houseAnimateInQa lets animation run while
 /// the test is capturing.
 /// </summary>
 string houseOpen="";bool houseSystemMotion,houseAnimateInQa,houseFeedV3;
 /// <summary>
 /// A tooltip point (logical units) the pointer can reach: inside the window's client area.
 /// </summary>
 bool SafePoint(PointF p){return p.X>=0&&p.Y>=0&&p.X*scale<ClientSize.Width&&p.Y*scale<ClientSize.Height;}
 /// <summary>
 /// Snapshots every field the test overwrites so the finally block can put them back.
 /// savedHomeMachines is a copy of homeMachines and savedMachines is a copy of this.machines.
 /// </summary>
 async Task QaHouseAsync(){var savedHomeMachines=new List<Machine>(homeMachines);var savedMachines=new List<Machine>(this.machines);var oldData=dashboardData;var oldFlow=flow;var oldHomeFlow=homeFlow;bool oldCompact=compact,savedHouseFeedV3=this.houseFeedV3,oldFailed=failed;
  bool savedReduceEffects=reduceHouseEffects,savedSystemMotion=houseSystemMotion;
  string oldView=houseView,oldOpen=houseOpen,oldSource=sourceFilter,oldSelected=selected;var oldEpoch=epoch;var oldScale=scale;var oldSize=ClientSize;var oldScroll=houseScroll;
  // Everything below runs inside try, so the finally block restores state even when a capture or
  // click throws partway through.
  try{
   QaStage("house-300");
   // The three arrays are parallel: index i gives one machine's id, display name and injected
   // visual state.
   string[]ids={"vps","desktop","msi","mac-mini","gpu-chat","gpu-midia"},names={"VPS FenveBex","Atlas","Kumo","Mac mini","Vast · Chat","Vast · Mídia"},states={"working","idle","braked","offline","hot","error"};
   var house=new List<Machine>();double now=Now;
   var qaJob=new Dictionary<string,object>{["tipo"]="build",["rotulo"]="Windows release",["projeto"]="GeControl",["conta"]="Codex KK",["motor"]="codex",["etapa"]="Empacotando",["progresso_pct"]=63,["id_job"]="qa-job-300",["estado"]="rodando",["inicio"]=now-157,["eta_epoch"]=now+420};
   for(int i=0;i<ids.Length;i++){
    // Only "desktop" passes 64 instead of 32, and only the two Vast machines (i>=4) pass true as
    // the last argument.
    var machine=QaSummaryMachine(ids[i],names[i],null,24,9,ids[i]=="desktop"?64:32,2000,i>=4);
    // Per-index overrides: i==1 (Atlas) has an active user and 17% GPU, i==2 (Kumo) is braked for
    // "wsl" at 85 °C, i==3 (Mac mini) is offline and was last seen 1500 s ago, and i==4 is hot.
    machine.Data["cpu_pct"]=23;machine.Data["cpu_nucleos_total"]=24;machine.Data["cpu_nucleos_usados"]=5.5;machine.Data["ram_pct"]=25;machine.Data["ram_usada_gb"]=ids[i]=="desktop"?16:8;machine.Data["ram_total_gb"]=ids[i]=="desktop"?64:32;machine.Data["gpu_pct"]=i==1?17:74;machine.Data["gpu_vram_usada_gb"]=i>=4?21:5;machine.Data["gpu_vram_total_gb"]=i>=4?48:12;machine.Data["gpu_c"]=i==2?85:64;machine.Data["gpu_w"]=123;machine.Data["rede_rx_bps"]=1250000;machine.Data["rede_tx_bps"]=45600;machine.Data["uptime_s"]=36000;machine.Data["quente"]=i==4;machine.Data["pausa_pessoal"]=false;machine.Data["usuario_ativo"]=i==1;machine.Data["online"]=i!=3;machine.Data["visto_epoch"]=i==3?now-1500:now;machine.Data["offline_motivo"]=i==3?"ssh_indisponivel":null;machine.Data["estado_visual"]=states[i];machine.Data["freio_motivo"]=i==2?"wsl":null;
    // Only the VPS (i==0) and Kumo (i==2) carry qaJob, so two running activities are expected
    // later.
    machine.Data["atividades"]=i==0||i==2?new object[]{qaJob}:new object[0];
    // The oldest sample is 1500 s old and has only cpu; the three newer ones add ram, gpu and
    // network, and only the last adds disk reads.
    machine.Data["history_30m"]=new object[]{new Dictionary<string,object>{["t"]=now-1500,["cpu"]=35},new Dictionary<string,object>{["t"]=now-96,["cpu"]=18,["ram"]=19,["gpu"]=21,["rede_rx_bps"]=1300000},new Dictionary<string,object>{["t"]=now-45,["cpu"]=27,["ram"]=26,["gpu"]=24,["rede_rx_bps"]=1500000},new Dictionary<string,object>{["t"]=now-5,["cpu"]=23,["ram"]=25,["gpu"]=17,["rede_rx_bps"]=1100000,["disk_read_bps"]=42000}};
    // Adds a 24-point sine curve at x = 0, 4, …, 92, with y staying within 40 ± 20.
    for(int j=0;j<24;j++)machine.History.Add(new PointF(j*4,40+(float)Math.Sin(j*.45)*20));house.Add(machine);
   }
   house[1].Data["hostname"]="DESKTOP-QA4R8TZ";
   house[1].Data["network"]=new Dictionary<string,object>{["tunnel"]=true,["lan"]=false,["tailscale"]=null};
   house[1].Data["disk_read_bps"]=20000;house[1].Data["disk_write_bps"]=13000;
   // Atlas gets a lowercase hex SHA-256 of the lowercased local machine name. This is what later
   // lets LocalHouseMachine resolve to house[1] on whatever computer runs the test.
   using(var sha=SHA256.Create())house[1].Data["host_hash"]=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToLowerInvariant()))).Replace("-","").ToLowerInvariant();
   var qaSource=new Source{Id="qa-identified-source",Name="Synthetic source",Stamp=now,Error=""};
   // The three extra machines belong to a separate Source, and their ids are prefixed with that
   // source's id.
   var atlasHostAlias=QaSummaryMachine("qa-identified-source:desktop-qa4r8tz","desktop-qa4r8tz",qaSource,24,9,64,2000,false);
   var kumoHostAlias=QaSummaryMachine("qa-identified-source:limanotemsi","limanotemsi",qaSource,24,9,64,2000,false);
   var atlasSourceCopy=QaSummaryMachine("qa-identified-source:desktop","Atlas",qaSource,24,9,64,2000,false);
   var distinct=DistinctHouseCards(new List<Machine>(house){atlasHostAlias,kumoHostAlias,atlasSourceCopy});
   // Seven cards are expected: the six home cards plus atlasSourceCopy. atlasHostAlias and
   // kumoHostAlias must fold into existing home cards and not appear on their own.
   Check230("400_physical_aliases_collapse_without_cross_source_data",distinct.Count==house.Count+1&&distinct.Contains(house[1])&&distinct.Contains(house[2])&&distinct.Contains(atlasSourceCopy)&&!distinct.Contains(atlasHostAlias)&&!distinct.Contains(kumoHostAlias));
   var task=new Dictionary<string,object>{["name"]="Verificar pacote",["status"]="queued",["engine"]="claude",["account"]="Bia",["machine"]="desktop",["product"]="GeControl",["requester"]="dono",["elapsed_s"]=150};
   // Of the two claude accounts only Bia is "ok", which is why one available claude account is
   // expected later.
   var accounts=new object[]{Qa230Account("Bia","ok",64,52,now+3600,now+86400,null,now,1,false,"claude"),Qa230Account("Davi","estourada",0,33,now+3600,now+86400,null,now,2,false,"claude"),Qa230Account("Codex Lima","ok",84,88,now+3600,now+86400,null,now,null,false,"codex"),Qa230Account("Codex KK","ok",70,82,now+3600,now+86400,null,now,null,false,"codex")};
   // The feed is serialized to JSON and applied. It carries the six machines' Data, the four
   // accounts and one queued task.
   ApplyHomeFeed(Program.Json.Serialize(new{casa_ui=3,gerado_epoch=now,maquinas=house.ConvertAll(m=>m.Data),fluxo_ia=new{contas=accounts},dashboard=new{queue=new[]{task},alerts=new object[0]}}));
   // After the feed, homeMachines is replaced with the exact house instances, so later lookups and
   // ReferenceEquals compare against these objects.
   homeMachines.Clear();homeMachines.AddRange(house);sourceFilter="all";selected=SummarySelection("all");compact=false;houseOpen="";RebuildGroups();
   // Baseline layout: scale 1 in a 1120×768 client area, with effects and system motion both
   // allowed.
   houseView="summary";houseScroll=0;reduceHouseEffects=false;houseSystemMotion=true;scale=1.0F;ClientSize=new Size(1120,768);CaptureHouseQA("300-casa");
   Check230("300_home_marker_and_six_cards",ShowHouse&&hits.FindAll(h=>h.Kind=="house").Count==6);
   // Each card's HouseState must equal the estado_visual value injected for it.
   bool statesMatch=true;for(int i=0;i<states.Length;i++)statesMatch&=HouseState(house[i])==states[i];Check230("300_five_operating_states",statesMatch);
   Check230("400_real_age_network_disk_and_history_visible",HouseDevice(house[1]).Contains("DESKTOP-QA4R8TZ")&&HouseDiskSpeed(house[1].Data).Contains("KiB/s")&&HouseReadAge(house[1]).Length>0&&tips.Exists(t=>SafePoint(t.Point)&&t.Help.Contains("IP externo/SSH"))&&tips.Exists(t=>SafePoint(t.Point)&&t.Help.Contains("última leitura")));
   var qaHover=hits.Find(h=>h.Kind=="house"&&h.Machine.Id=="desktop");
   // Offsets 12 and 17 place the pointer inside the Atlas card's bounds.
   if(qaHover!=null)TrackHouseHover(new PointF(qaHover.Bounds.X+12,qaHover.Bounds.Y+17));
   CaptureHouseQA("400-atlas-hover");
   // The hover capture must differ from the plain summary capture, while the Atlas hit must still
   // exist.
   Check230("400_pointer_highlights_card_without_moving_it",qaHover!=null&&houseHovered=="desktop"&&hits.Exists(h=>h.Kind=="house"&&h.Machine.Id=="desktop")&&qaHouseCaptures["400-atlas-hover.png"]!=qaHouseCaptures["300-casa.png"]);
   // (-1,-1) lies outside the client area, so this clears the hover before the next step.
   TrackHouseHover(new PointF(-1,-1));
   ClickHit(hits.Find(h=>h.Kind=="house-filter"&&h.Text=="freada"));CaptureHouseQA("400-filter-freada");
   // Under the "freada" filter, a brake hit must exist and no button may belong to the hot
   // gpu-chat machine. Kumo's brake text must carry "WSL", taken from freio_motivo.
   Check230("400_status_filter_keeps_brake_and_overload",hits.Exists(h=>h.Kind=="house")&&hits.Exists(h=>h.Kind=="brake")&&!hits.Exists(h=>h.Kind=="button"&&h.Machine!=null&&h.Machine.Id=="gpu-chat")&&HouseBrake(house[2]).Contains("WSL"));
   ClickHit(hits.Find(h=>h.Kind=="house-clear"));CapturePanel("400-clear-filter");
   var modelHashes=new HashSet<string>();
   // Each of the four models is painted alone on a 182×104 bitmap and hashed as PNG bytes.
   using(var sha=SHA256.Create())foreach(string model in new[]{"tower","laptop","mini","server"}){
    using(Bitmap canvas=new Bitmap(182,104))using(Graphics g=Graphics.FromImage(canvas)){
     using(MemoryStream buffer=new MemoryStream()){new HouseModelPainter(g,HouseBlue,true,0,0).Draw(model,0,0);canvas.Save(buffer,ImageFormat.Png);modelHashes.Add(BitConverter.ToString(sha.ComputeHash(buffer.ToArray())));}
    }
   }
   // Four distinct hashes mean no two models render identically.
   Check230("300_original_perspective_models",modelHashes.Count==4);
   // The Mac mini was last seen 1500 s ago, which is 25 minutes and gives the expected "25m".
   Check230("300_offline_age_and_reason",HouseStateText(house[3],"offline").Contains("25m")&&HouseOfflineReason(house[3]).Contains(T("respondeu","answer","応答"))&&HouseActivities(house[3]).Count==0);
   var hit=hits.Find(h=>h.Kind=="house"&&h.Machine.Id=="desktop");ClickHit(hit);CaptureHouseQA("300-atlas");
   // Clicking Atlas must expand it, and its RAM reads 16 of 64 GB as injected on the desktop row.
   Check230("300_atlas_capacity_and_accordion",houseOpen=="desktop"&&HouseSize(Get(house[1].Data,"ram_usada_gb"),Get(house[1].Data,"ram_total_gb")," GB")=="16/64 GB");
   ClickHit(hits.Find(h=>h.Kind=="house-collapse"));CaptureHouseQA("300-collapse");
   Check230("300_collapse_reversible",houseOpen.Length==0);
   ClickHit(hits.Find(h=>h.Kind=="house-work"));CaptureHouseQA("300-atividades");
   // Two running jobs match the two machines given qaJob, and the detail joins project, stage and
   // job id.
   Check230("300_job_project_stage_elapsed_progress",houseView=="activities"&&HouseRunning().Count==2&&HouseJobDetail(house[0],qaJob).Contains("GeControl · Empacotando · qa-job-300")&&tips.Exists(t=>SafePoint(t.Point)&&t.Help.Contains("GeControl · Empacotando")));
   Check230("400_running_grouped_by_machine_and_eta",hits.Exists(h=>h.Kind=="house-work-machine")&&tips.Exists(t=>SafePoint(t.Point)&&t.Text.Contains("00:21"))&&HouseJobEta(qaJob).Length>0);
   // Different running task identifiers reporting the same name are distinct.
   var jobA=new{task_id="task-qa-vps",tipo="agente",rotulo="GeControl · Monitoramento",tarefa="gecontrol-v4-monitoramento",motor="codex"};
   var jobB=new{id="task-qa-vps",name="GeControl · Monitoramento",engine="codex"};
   var jobC=new{id="task-qa-peer",name="GeControl · Monitoramento",engine="codex"};
   // Each object is round-tripped through Program.Json so HouseActivityMatches sees deserialized
   // feed-shaped objects. jobA uses task_id while jobB uses id, and they are expected to match.
   Check230("400_running_tasks_match_by_identity",HouseActivityMatches(Program.Json.DeserializeObject(Program.Json.Serialize(jobA)),Program.Json.DeserializeObject(Program.Json.Serialize(jobB)))&&!HouseActivityMatches(Program.Json.DeserializeObject(Program.Json.Serialize(jobA)),Program.Json.DeserializeObject(Program.Json.Serialize(jobC))));
   ClickHit(hits.Find(h=>h.Kind=="house-nav"&&h.Text=="fila"));CaptureHouseQA("300-fila");
   Check230("300_queue_account_avatar_metadata",houseView=="queue"&&tips.Exists(t=>SafePoint(t.Point)&&t.Help.Contains("SDK (Agente"))&&tips.Exists(t=>SafePoint(t.Point)&&t.Text.Contains("Bia"))&&houseListMarks!=null);
   QaHouseListActions();
   ClickHit(hits.Find(h=>h.Kind=="house-return-summary"));CapturePanel("302-return-summary");
   ClickHit(hits.Find(h=>h.Kind=="house-nav"&&h.Text=="conta"));CaptureHouseQA("300-cota");
   // The expected 12% and 18% equal 100 minus the fourth argument given to those accounts (88 and
   // 82).
   Check230("300_both_codex_quota_readings",houseView=="codex-kk"&&HouseQuotaUse(accounts[2])=="12%"&&HouseQuotaUse(accounts[3])=="18%"&&HouseAccountAvailable(HouseAccounts("claude"))==1);
   ClickHit(hits.Find(h=>h.Kind=="house-nav"&&h.Text=="agentes"));
   houseAnimateInQa=true;CapturePanel("300-motion-live");
   // Animation state is read before the preference click, because that click is expected to stop
   // the timer.
   bool live=houseTimer.Enabled&&houseAnimated.Count>0;
   ClickHit(hits.Find(h=>h.Kind=="button"&&h.Setting!=null&&h.Setting.Key=="reduzir_efeitos"));
   Check230("300_reduced_effects_preference",live&&HouseReduceMotion&&B(Get(SettingsData(),"reduzir_efeitos"))&&!houseTimer.Enabled);
   // With the app preference off, only the system motion setting is turned off, so that flag alone
   // must make HouseReduceMotion true.
   houseAnimateInQa=false;reduceHouseEffects=false;houseSystemMotion=false;
   Check230("300_windows_reduced_motion",HouseReduceMotion);
   houseSystemMotion=true;scale=1.5F;ClientSize=new Size(1350,1050);CaptureHouseQA("300-casa-dpi150");
   // At 150% scale every card must end within the client width, and the content must need
   // scrolling.
   Check230("300_card_clip_and_scroll_dpi_150",houseScrollMax>0&&hits.FindAll(h=>h.Kind=="house").TrueForAll(h=>h.Bounds.Right<=ClientSize.Width));
   scale=1.0F;ClientSize=new Size(LegacyMinWindowWidth,NormalMinWindowHeight);CaptureHouseQA("300-casa-minimo");
   Check230("300_full_card_at_minimum",hits.Exists(h=>h.Kind=="house")&&houseScrollMax>0);
   // The baseline size is restored before the sub-suites, which rely on the standard layout.
   scale=1.0F;ClientSize=new Size(1120,768);CapturePanel("302-rail-for-test");
   QaSettingsPreferences();QaHouseShell();QaHouseRoutes(house[1]);
   NavigateHouse("local");CaptureHouseQA("400-esta-maquina");
   // Atlas counts as the local machine because of the host_hash set earlier.
   Check230("400_local_machine_using_host_identity",ReferenceEquals(LocalHouseMachine(),house[1])&&houseProfileTab=="running"&&hits.Exists(h=>h.Kind=="house-profile-back")&&HouseFinishedToday(house[1]).Count==1);
   await Production400GuardianResponsiveInnerAsync(house[1]);
   // A selected status can be zero while the home summary is non-empty.
   NavigateHouse("summary");selected=SummarySelection("remote-fixture");this.machines.Clear();
   // The stale flag must be off, and with this.machines empty, StatusMachineCount falls back to
   // the six home machines.
   Check230("302_status_counts_casa_when_external_view_empty",!Stale&&StatusMachineCount==house.Count);
  }finally{
   // Restores the snapshot; houseProfileId had no saved copy and is cleared to "" instead.
   compact=oldCompact;this.houseFeedV3=savedHouseFeedV3;failed=oldFailed;reduceHouseEffects=savedReduceEffects;houseSystemMotion=savedSystemMotion;
 houseView=oldView;houseProfileId="";houseOpen=oldOpen;sourceFilter=oldSource;selected=oldSelected;dashboardData=oldData;flow=oldFlow;homeFlow=oldHomeFlow;
   epoch=oldEpoch;scale=oldScale;ClientSize=oldSize;houseScroll=oldScroll;
   // savedHomeMachines is the copy of homeMachines; savedMachines is the copy of this.machines.
   homeMachines.Clear();homeMachines.AddRange(savedHomeMachines);this.machines.Clear();this.machines.AddRange(savedMachines);
   // The machine filter and hover id are cleared rather than restored.
   houseMachineFilter=houseHovered="";
   // Stops the animation timer and empties the animated set, then calls InvalidateTelemetry.
   houseAnimateInQa=false;houseTimer.Stop();houseAnimated.Clear();InvalidateTelemetry();
  }
 }
}
}
