/*
 * Takes in home snapshots and draws the summary panel for a chosen machine group. ApplyHomeFeed
 * parses a home poll and hands it to ApplyHome, which swaps in the new machine list. It then
 * updates the notices and rebuilds the groups. When drawing, DrawGroupSummaryDetail asks Current,
 * SummaryActivities and AddSummaryMachineAlerts which machines are live, what is running and what
 * needs attention. It then lays out a scrolled, clipped panel of metric tiles, capacity gauges,
 * activity, queue and alert rows. The Qa helpers build synthetic machines and telemetry rows, and
 * check that a home poll keeps the chosen group, restoring all touched state afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FenveBex {
    internal sealed partial class Dashboard : Form {
        /// <summary>
        /// Live data: the machine reports online, is not flagged stale, and its feed is current. A
        /// remote machine follows its source; a home machine needs a loaded, fresh home snapshot.
        /// </summary>
        bool Current(Machine m) { return B(Get(m.Data, "online")) && !B(Get(m.Data, "stale")) && (m.Source != null ? SourceCurrent(m.Source) : !failed && !Stale); }
        /// <summary>
        /// Takes in a home snapshot {gerado_epoch, maquinas, fluxo_ia, dashboard}. Its shape is
        /// checked before anything changes, so a bad snapshot throws and leaves the previous one.
        /// Machines keep the scroll positions of the same id in the previous snapshot.
        /// </summary>
        void ApplyHome(object root) {
            // The shape check runs before anything changes. A root that is not a dictionary, or
            // has no array under "maquinas", throws here and leaves homeMachines as it was.
            if (!(root is Dictionary<string, object>) || !(Get(root, "maquinas") is object[])) throw new InvalidDataException("format:maquinas");
            var list = new List<Machine>();
            // New machines collect in a separate list. Any bad row throws before homeMachines is
            // cleared, so a half-read snapshot never replaces the old one.
            foreach (object row in Arr(Get(root, "maquinas"))) {
                var data = row as Dictionary<string, object>;
                if (data == null) throw new InvalidDataException("format:maquinas");
                // The old machine is found by id, and Find returns the first match. A new id finds
                // nothing and starts with both scroll positions at 0.
                Machine previous = homeMachines.Find(delegate(Machine m) { return m.Id == S(Get(data, "id")); });
                list.Add(new Machine { Data = data, Scroll = previous == null ? 0 : previous.Scroll, ConfigScroll = previous == null ? 0 : previous.ConfigScroll });
            }
            // The swap happens only after every row has been read.
            homeMachines.Clear(); homeMachines.AddRange(list);
            // A missing gerado_epoch is passed to N with 0 as its fallback.
            homeFlow = Get(root, "fluxo_ia"); dashboardData = Get(root, "dashboard"); epoch = N(Get(root, "gerado_epoch"), 0);
        }
        /// <summary>
        /// A home poll. The snapshot goes in while the chosen group stays, so a source filter keeps
        /// showing that source. Its history points are compacted, its queue and published version
        /// may raise notices, and a good snapshot clears the failed flag.
        /// </summary>
        void ApplyHomeFeed(string json) {
            // If the JSON or its shape is bad, the exception leaves before failed is cleared. The
            // failed flag therefore stays set after a bad poll and is reset only by a good one.
            object root = Program.Json.DeserializeObject(json);
            ApplyHome(root); failed = false;
            // These steps read the freshly parsed root and run after ApplyHome. RebuildGroups runs
            // last so the groups are built from the new home data.
            CompactHomeHistories(Get(root, "maquinas"));
            ObserveQueueNotices(root); ObservePublishedWidget(root);
            RebuildGroups();
        }
        /// <summary>
        /// Running means: the activity is current for its machine, neither pause flag is set, and
        /// its state is not one of the stopped words listed below. The state is trimmed and
        /// lower-cased first, so " Concluído" matches "concluído" and returns false. Any state not
        /// in the list, such as "rodando", counts as running.
        /// </summary>
        bool SummaryActivityRunning(Machine machine, object activity) {
            if (!ActivityCurrent(machine, activity) || B(Get(activity, "pausado")) || B(Get(activity, "paused"))) return false;
            string state = S(Get(activity, "estado") ?? Get(activity, "state")).Trim().ToLowerInvariant();
            switch (state) {
                case "paused": case "pausado": case "pausada": case "completed": case "concluido":
                case "concluida": case "concluído": case "concluída": case "finished": case "done":
                case "queued": case "waiting": case "quota": case "stale": case "desatualizado":
                case "cancelled": case "canceled": case "cancelado": case "cancelada": case "error":
                case "erro": case "offline": case "stopped": case "encerrado": case "encerrada":
                case "suspended": case "blocked": case "failed":
                    return false;
                default: return true;
            }
        }
        /// <summary>
        /// Returns false as soon as any part of the group is uncertain. That can be a stale home
        /// snapshot for "all" or "home", or a remote source in scope that is not current, has no
        /// telemetry entry, or lacks a true details_known flag. It can also be any machine in the
        /// list that is not current. A false result turns the status line amber and changes the
        /// empty-activity message.
        /// </summary>
        bool SummaryActivitiesKnown(string group, List<Machine> list) {
            if ((group == "all" || group == "home") && Stale) return false;
            foreach (Source remote in sources)
                if ((group == "all" || group == remote.Id) &&
                    (!SourceCurrent(remote) || !summarySourceTelemetry.ContainsKey(remote.Id) ||
                     !B(Get(summarySourceTelemetry[remote.Id], "details_known")))) return false;
            foreach (Machine machine in list) if (!Current(machine)) return false;
            return true;
        }
        /// <summary>
        /// Gives the machine name to show for a queue or alert wrapper. Rows from home, or with no
        /// source, go through MachineName. For a remote row the source's machines are searched by
        /// prefixed id or by nome: source "lab" with raw "pc1" matches id "lab:pc1". With no match,
        /// the raw value is shown, or "Unassigned" when it is empty.
        /// </summary>
        string SummaryRowMachine(object wrapper) {
            string raw = S(Get(Get(wrapper, "row"), "machine"));
            string group = S(Get(wrapper, "source"));
            if (group.Length == 0 || group == "home") return MachineName(raw);
            Source remote = sources.Find(delegate(Source value) { return value.Id == group; });
            Machine remoteMatch = remote == null ? null : remote.Machines.Find(delegate(Machine machine) {
                return S(Get(machine.Data, "id")) == group + ":" + raw || S(Get(machine.Data, "nome")) == raw;
            });
            if (remoteMatch != null) return S(Get(remoteMatch.Data, "nome"));
            return raw.Length > 0 ? raw : T("A definir", "Unassigned", "未割当");
        }
        /// <summary>
        /// Machines that are not current are skipped entirely. Activities are kept in machine
        /// order, then in the order Activities returns them.
        /// </summary>
        List<SummaryActivity> SummaryActivities(List<Machine> list) {
            List<SummaryActivity> activities = new List<SummaryActivity>();
            foreach (Machine machine in list) {
                if (!Current(machine)) continue;
                foreach (object activity in Activities(machine))
                    if (SummaryActivityRunning(machine, activity))
                        activities.Add(new SummaryActivity { Machine = machine, Activity = activity });
            }
            return activities;
        }
        /// <summary>
        /// Adds one derived alert for each machine that needs one. A machine that is not current
        /// gets "no_heartbeat". A current machine with the brake flag in its config gets "brake".
        /// All others are skipped. The heartbeat check comes first, so an offline braked machine is
        /// reported only as missing.
        /// </summary>
        void AddSummaryMachineAlerts(List<Machine> list, List<object> alerts) {
            foreach (Machine machine in list) {
                string type = !Current(machine) ? "no_heartbeat" : B(Get(Get(machine.Data, "config"), "freio_ativo")) ? "brake" : "";
                if (type.Length == 0) continue;
                string id = S(Get(machine.Data, "id"));
                // The source prefix is stripped for remote ids: id "lab:pc1" in source "lab" gives
                // "pc1". Home machines, and ids without the prefix, keep the full id.
                string localId = machine.Source != null && id.StartsWith(machine.Source.Id + ":", StringComparison.Ordinal) ? id.Substring(machine.Source.Id.Length + 1) : id;
                string group = machine.Source == null ? HomeName : machine.Source.Name;
                // A reported alert of the same group and type that already names this machine
                // blocks the derived one. The name can match by full id, local id or nome. The
                // alert list passed in is changed in place.
                bool exists = alerts.Exists(delegate(object wrapper) {
                    object row = Get(wrapper, "row");
                    string other = S(Get(row, "machine"));
                    return S(Get(wrapper, "group")) == group && S(Get(row, "type")) == type &&
                        (other == id || other == localId || other == S(Get(machine.Data, "nome")));
                });
                if (!exists) alerts.Add(new Dictionary<string, object>{
                    {"group", group}, {"source", machine.Source == null ? "home" : machine.Source.Id},
                    {"derived", true}, {"row", new Dictionary<string, object>{{"type", type},{"machine", localId},
                        {"label", HouseMachineTitle(machine)}, {"severity", "warning"}}}});
            }
        }
        /// <summary>
        /// Six captions in tile order: CPU, RAM, disk, GPU, VRAM and temperature. Their positions
        /// must match tileSums and tileValues in DrawGroupSummaryDetail.
        /// </summary>
        string[] SummaryMetricCaptions() {
            return new[]{T("CPU · núcleos usados / total","CPU · cores used / total","CPU · 使用 / 全コア"), T("RAM · usada / total","RAM · used / total","RAM · 使用 / 合計"),
                T("Disco · livre / total","Disk · free / total","ディスク · 空き / 合計"), T("GPU · soma do uso","GPU · combined utilization","GPU · 使用率合計"),
                T("VRAM · usada / total","VRAM · used / total","VRAM · 使用 / 合計"), T("GPU · temperatura máxima","GPU · highest temperature","GPU · 最高温度")};
        }
        /// <summary>
        /// Repeats the panel's column rule: 3 columns at 610 or more, otherwise 2. At 610 each
        /// label may be (610-32-16)/3-18 ≈ 169.3 wide, and each gauge cell (610-32)/3-3 ≈ 189.7.
        /// Gauge captions are measured with a " 99*" sample suffix, so two-digit partial counts
        /// still fit. One caption that is too wide makes the result false.
        /// </summary>
        bool SummaryFixedLabelsFit(Graphics g, float panelWidth) {
            int columns = panelWidth >= 610 ? 3 : 2;
            float labelWidth = (panelWidth - 32 - (columns - 1) * 8) / columns - 18;
            foreach (string caption in SummaryMetricCaptions())
                if (g.MeasureString(caption, small).Width > labelWidth) return false;
            float cellWidth = (panelWidth - 32) / 3 - 3;
            string[] captions = {"Claude", "Codex", T("Compartilhados","Shared","共有"), "Builds", T("Emuladores","Emulators","エミュレータ")};
            foreach (string caption in captions)
                if (g.MeasureString(caption + " 99*", small).Width > cellWidth) return false;
            return true;
        }
        /// <summary>
        /// Draws caption, value and note stacked at fixed offsets inside a rounded tile. The
        /// tooltip joins all three, so clipped text can still be read.
        /// </summary>
        void SummaryTile(Graphics g, RectangleF box, string caption, string value, string note, Color color) {
            Fill(g, box, Color.FromArgb(29, 42, 58), 6);
            Label(g, caption, small, color, box.X + 9, box.Y + 5, box.Width - 18);
            Label(g, value, bold, ink, box.X + 9, box.Y + 22, box.Width - 18);
            Label(g, note, small, muted, box.X + 9, box.Y + 40, box.Width - 18);
            tips.Add(new TipHit { Bounds = box, Text = caption + " · " + value + " · " + note });
        }
        /// <summary>
        /// Returns false without drawing when no group summary is selected. The scroll offset is
        /// stored on the machine that SummaryScrollMachine returns for the group.
        /// </summary>
        bool DrawGroupSummaryDetail(Graphics g, RectangleF bounds) {
            if (!GroupSummarySelected) return false;
            string group = SummaryGroup;
            List<Machine> list = SummaryMachines(group);
            Machine summaryScrollHolder = SummaryScrollMachine(group);
            Fill(g, bounds, Color.FromArgb(24, 32, 46), 12);
            LabelVar(g, SummaryTitle(group), title, ink, bounds.X + 16, bounds.Y + 10, bounds.Width - 32);
            int live = list.FindAll(delegate(Machine machine) { return Current(machine); }).Count;
            bool activityKnown = SummaryActivitiesKnown(group, list);
            // With no machines and nothing known, a "no information" line is shown. Otherwise it
            // shows live/total; 3 of 4 live gives "3/4 machines live". The line is muted only when
            // every machine is live and the activities are known, and amber otherwise.
            string status = list.Count == 0 && !activityKnown ? T("Sem informações atuais deste grupo","No current information for this group","このグループの最新情報はありません")
                : live + "/" + list.Count + T(" máquinas ao vivo · somas das medições atuais"," machines live · current measurement totals"," マシン接続中 · 現在の計測合計");
            Label(g, status, small, live == list.Count && activityKnown ? muted : amber, bounds.X + 16, bounds.Y + 40, bounds.Width - 32);
            SummarySum cpu = SummaryPair(list, "cpu_nucleos_usados", "cpu_nucleos_total", true, false);
            SummarySum ram = SummaryPair(list, "ram_usada_gb", "ram_total_gb", false, false);
            SummarySum disk = SummaryPair(list, "disco_livre_gb", "disco_total_gb", false, false);
            // The VRAM used/total sums fill the VRAM tile at index 4.
            SummarySum vram = SummaryPair(list, "gpu_vram_usada_gb", "gpu_vram_total_gb", false, true);
            // Each machine that SummaryHasGpu accepts adds 1 to Expected in both sums. Only
            // current machines with a reading add to Known. Utilization adds up against 100 per
            // GPU, so readings of 40 and 60 give 100 of 200. Temperature keeps the maximum, not a
            // sum.
            SummarySum gpu = new SummarySum(), tempSum = new SummarySum();
            double tempMax = 0;
            foreach (Machine machine in list) if (SummaryHasGpu(machine)) {
                gpu.Expected += 1; tempSum.Expected += 1;
                if (Current(machine) && Get(machine.Data, "gpu_pct") != null) {
                    gpu.Used += N(Get(machine.Data, "gpu_pct"), 0d); gpu.Total += 100; gpu.Known++;
                }
                if (Current(machine) && Get(machine.Data, "gpu_c") != null) {
                    tempMax = Math.Max(tempMax, N(Get(machine.Data, "gpu_c"), 0d)); tempSum.Known++;
                }
            }
                int columns = bounds.Width >= 610 ? 3 : 2;
                // Rounds 6/columns up: 3 columns give 2 rows, and 2 columns give 3.
                int rows = (6 + columns - 1) / columns;
                float gap = 8; float w = (bounds.Width - 32 - (columns - 1) * gap) / columns;
                List<object> queue = SummaryGroupRows(group, "queue", out bool queueKnown);
                List<object> alerts = SummaryGroupRows(group, "alerts", out bool alertsKnown);
                List<SummaryActivity> activities = SummaryActivities(list);
                // Derived alerts are added before the height is worked out, so they are counted in
                // it.
                AddSummaryMachineAlerts(list, alerts);
                // Estimates the scrolled height. Each tile row takes 66 and each activity 43, with
                // one slot kept for the empty message. Each queue or alert row takes 38, and the
                // rest are fixed allowances. For 2 tile rows, 2 activities, 1 queue row and no
                // alerts: 132+62+34+86+38+58 = 410.
                int contentHeight = rows * 66 + 62 + 34 + Math.Max(1, activities.Count) * 43 + queue.Count * 38 + alerts.Count * 38 + 58;
                // The panel keeps at least 16 of height even when the bounds are short.
                RectangleF panelRect = new RectangleF(bounds.X + 12, bounds.Y + 64, bounds.Width - 24, Math.Max(16, bounds.Height - 76));
                // The scroll limit is the overflow: content of 410 in a 300-high panel allows 110.
                // The clamp pulls an old offset back when the content shrinks.
                int maximum = Math.Max(0, contentHeight - (int)panelRect.Height);
                summaryScrollHolder.Scroll = Math.Max(0, Math.Min(summaryScrollHolder.Scroll, maximum));
                hits.Add(new Hit{Bounds=panelRect,Kind="activity-body",Machine=summaryScrollHolder});
                // The clip keeps the rows inside the panel. firstScrolledTip marks where this
                // panel's tooltips begin, so they can be trimmed later.
                GraphicsState state = g.Save(); g.SetClip(panelRect, CombineMode.Intersect); int firstScrolledTip = tips.Count;
                // All rows start at the panel top, shifted up by the scroll offset.
                float y = panelRect.Y - summaryScrollHolder.Scroll;
                string[] tileCaptions = SummaryMetricCaptions();
                SummarySum[] tileSums = {cpu, ram, disk, gpu, vram, tempSum};
                string[] tileValues = {SummaryAbsolute(cpu, ""), SummaryAbsolute(ram, " GB"), SummaryAbsolute(disk, " GB"),
                    SummaryAbsolute(gpu, "%"), SummaryAbsolute(vram, " GB"), tempSum.Any ? DecimalNumber(tempMax) + " °C" : "—"};
                // Tile i goes to column i % columns and row i / columns. RAM and VRAM (1 and 4)
                // are purple; the rest are cyan.
                for (int i = 0; i < 6; i++) SummaryTile(g, new RectangleF(bounds.X + 16 + i % columns * (w + gap), y + i / columns * 66, w, 60), tileCaptions[i], tileValues[i], SummaryCoverage(tileSums[i]), i == 1 || i == 4 ? purple : cyan);
                y += rows * 66 + 6;
                // The sixth gauge cell is a legend for the partial marker and has no count or
                // tooltip.
                string[] gaugeCaptions = {"Claude", "Codex", T("Compartilhados","Shared","共有"), "Builds", T("Emuladores","Emulators","エミュレータ"), "* " + T("parcial","partial","一部")};
                SummarySum[] gauges = {SummaryCapacity(list, "agentes", "claude"), SummaryCapacity(list, "agentes", "codex"), SummaryCapacity(list, "agentes", "shared"), SummaryCapacity(list, "builds", ""), SummaryCapacity(list, "emuladores", "")};
                float gaugeWidth = (panelRect.Width - 8) / 3;
                for (int i = 0; i < 6; i++) {
                    string text = gaugeCaptions[i] + (i < 5 ? " " + SummaryRunningCount(gauges[i]) : "");
                    Label(g, text, small, i < 5 ? ink : muted, panelRect.X + 4 + i % 3 * gaugeWidth, y + i / 3 * 22, gaugeWidth - 3);
                    if (i < 5) tips.Add(new TipHit {Bounds=new RectangleF(panelRect.X + 4 + i%3*gaugeWidth, y + i/3*22, gaugeWidth - 3, 20), Text=gaugeCaptions[i]+T(" rodando · "," running · "," 実行中 · ")+SummaryRunningCount(gauges[i])+" · "+SummaryCoverage(gauges[i])});
                }
                y += 48;
                // The queue shows "—" only when it is empty and not known. An unknown list is
                // marked partial, and the alert count gets a "+" since more may exist. The line is
                // amber when any alerts show.
                string queueValue = (queue.Count <= 0 && !queueKnown ? "—" : queue.Count.ToString()) + (queueKnown ? "" : T(" (parcial)"," (partial)"," (一部)"));
                string alertValue = alerts.Count.ToString() + (alertsKnown ? "" : T("+ · parcial","+ · partial","+ · 一部"));
                Label(g, T("Fila ","Queue ","キュー ") + queueValue + " · " + T("Alertas ","Alerts ","警告 ") + alertValue, small, alerts.Count > 0 ? amber : muted, panelRect.X + 4, y, panelRect.Width - 8);
                y += 28;
                Label(g, T("RODANDO AGORA · TODAS AS MÁQUINAS","RUNNING NOW · ALL MACHINES","実行中 · 全マシン"), small, cyan, panelRect.X + 4, y, panelRect.Width - 8);
                y += 24;
                if (activities.Count == 0) { Label(g, activityKnown ? T("Nenhuma atividade no momento","No activity right now","現在アクティビティなし") : T("Sem informações atuais sobre as atividades.","Current activity information is unavailable.","現在のアクティビティ情報はありません。"), small, muted, panelRect.X + 4, y, panelRect.Width - 8); y += 43; }
                foreach (SummaryActivity item in activities) {
                object activity = item.Activity;
                // The heading falls back from rotulo to tarefa, nome, projeto, and then a generic
                // text.
                string heading = S(Get(activity, "rotulo"));
                if (heading.Length == 0) heading = S(Get(activity, "tarefa"));
                if (heading.Length == 0) heading = S(Get(activity, "nome"));
                if (heading.Length == 0) heading = S(Get(activity, "projeto"));
                if (heading.Length == 0) heading = T("Tarefa em andamento","Task in progress","タスク実行中");
                string meta = S(Get(item.Machine.Data, "nome")) + " · " + (item.Machine.Source == null ? HomeName : item.Machine.Source.Name) + " · " + S(Get(activity, "motor"));
                LabelVar(g, heading, bold, ink, panelRect.X + 4, y, panelRect.Width - 8); LabelVar(g, meta, small, muted, panelRect.X + 4, y + 19, panelRect.Width - 8);
                tips.Add(new TipHit { Bounds = new RectangleF(panelRect.X + 4, y, panelRect.Width - 8, 40), Text = heading + "\n" + meta });
                y += 43;
                }
                foreach (object row in queue) {
                    object fila = Get(row, "row");
                    LabelVar(g, T("Fila · ","Queue · ","待機 · ") + S(Get(fila, "name")), normal, amber, panelRect.X + 4, y, panelRect.Width - 8);
                    LabelVar(g, S(Get(row, "group")) + " · " + SummaryRowMachine(row) + " · " + S(Get(fila, "engine")), small, muted, panelRect.X + 4, y + 17, panelRect.Width - 8);
                    y += 38;
                }
                foreach (object wrapper in alerts) {
                    object row = Get(wrapper, "row");
                    LabelVar(g, AlertTitle(row), normal, amber, panelRect.X + 4, y, panelRect.Width - 8);
                    LabelVar(g, S(Get(wrapper, "group")) + " · " + SummaryRowMachine(wrapper),
                        small, muted, panelRect.X + 4, y + 17, panelRect.Width - 8);
                    y += 38;
                }
                // Tooltips added inside the panel are cut to the panel rectangle. A row scrolled
                // fully out of view ends with empty bounds.
                for (int i = firstScrolledTip; i < tips.Count; i++) tips[i].Bounds = RectangleF.Intersect(tips[i].Bounds, panelRect);
                // The clip is restored only after every row has been drawn.
                g.Restore(state);
            if (maximum > 0) {
                // The thumb size is track²/(track+maximum), at least 16. With track 292 and
                // maximum 110 it is about 212. At full scroll its offset reaches track−thumb,
                // touching the bottom of the track.
                float track = panelRect.Height - 8, thumb = Math.Max(16, track * track / (track + maximum));
                Fill(g, new RectangleF(panelRect.Right - 2, panelRect.Y + 4 + (track - thumb) * summaryScrollHolder.Scroll / maximum, 2, thumb), muted, 1);
            }
            return true;
        }
        /// <summary>
        /// Builds a live synthetic machine. A plain machine gets CPU, RAM and disk values, with RAM
        /// used and disk free set to half, plus one activity whose state is outside the stopped
        /// list. The GPU variant sets those to null and reports 40% use, 10 of 24 GB VRAM and 68
        /// °C, with no activities. Both carry the same agent, build and emulator pairs.
        /// </summary>
        Machine QaSummaryMachine(string id, string name, Source source, double cores, double used, double ram, double disk, bool gpu = false) {
            return new Machine { Source = source, Data = new Dictionary<string, object> {
                {"id", id}, {"nome", name}, {"online", true}, {"estado", "trabalhando"},
                {"cpu_nucleos_total", gpu ? null : (object)cores}, {"cpu_nucleos_usados", gpu ? null : (object)used}, {"cpu_pct", gpu ? null : (object)(100 * used / cores)},
                {"ram_total_gb", gpu ? null : (object)ram}, {"ram_usada_gb", gpu ? null : (object)(ram / 2)}, {"ram_pct", gpu ? null : (object)50},
                {"disco_total_gb", gpu ? null : (object)disk}, {"disco_livre_gb", gpu ? null : (object)(disk / 2)},
                {"tipo", gpu ? "gpu" : "pc"}, {"gpu_pct", gpu ? (object)40 : null},
                {"gpu_vram_total_gb", gpu ? (object)24 : null}, {"gpu_vram_usada_gb", gpu ? (object)10 : null},
                {"gpu_c", gpu ? (object)68 : null}, {"agentes", new Dictionary<string, object> {
                    {"claude", new object[]{used, cores}}, {"codex", new object[]{1, 2}}}},
                {"builds", new object[]{1, 2}}, {"emuladores", new object[]{0, 2}},
                {"atividades", gpu ? new object[0] : new object[]{new Dictionary<string, object>{{"nome","Synthetic compile"},{"motor","codex"},{"estado","rodando"}}}}
            }};
        }
        void QaHomePollGroupScope231(Source remote, Machine selectedRemote) {
            // Every field the checks touch is saved, so the finally block can put it back even if
            // a check throws.
            var originalMachines = new List<Machine>(homeMachines); var originalFlow = homeFlow; var originalDashboard = dashboardData;
            var originalRemoteFlow = remote.Flow; var originalSource = sourceFilter; var originalSelection = selected;
            var originalFailed = failed; var originalEpoch = epoch;
            try {
                remote.Flow = new Dictionary<string, object> { {"contas", new object[]{new Dictionary<string, object>{{"id","remote-only"},
                    {"apelido","Remote-only"},{"provedor","codex"}}}} };
                sourceFilter = remote.Id; selected = S(Get(selectedRemote.Data, "id")); RebuildGroups();
                var raw = Program.Json.Serialize(new { gerado_epoch = Now, maquinas = new object[]{
                    new { id = "qa-new-home-poll", nome = "Home-only", online = true, atividades = new object[0] }},
                    fluxo_ia = new { contas = new object[]{new { id = "home-only", apelido = "Home-only", provedor = "codex" }} },
                    dashboard = new { queue = new object[0], alerts = new object[0] } });
                // The plain Apply path is the counterproof: it replaces the visible machines and
                // accounts with the home-only ones.
                Apply(raw);
                Check230("231_home_poll_counterproof_raw_apply_crosses_group", machines.Count == 1 &&
                    S(Get(machines[0].Data, "id")) == "qa-new-home-poll" && S(Get(Arr(Get(flow, "contas"))[0], "id")) == "home-only");
                // The home feed must leave the remote view alone: only remote machines, the same
                // selection, and one account whose id is the source id plus ":remote-only".
                ApplyHomeFeed(raw);
                var accounts = Arr(Get(flow, "contas"));
                Check230("231_home_poll_preserves_remote_machine_and_accounts", machines.Count == remote.Machines.Count &&
                    machines.TrueForAll(delegate(Machine machine) { return machine.Source == remote; }) &&
                    selected == S(Get(selectedRemote.Data, "id")) && accounts.Count == 1 &&
                    S(Get(accounts[0], "id")) == remote.Id + ":remote-only");
                selected = SummarySelection(remote.Id);
                ApplyHomeFeed(raw);
                Check230("231_home_poll_preserves_remote_summary_selection", selected == SummarySelection(remote.Id) &&
                    machines.TrueForAll(delegate(Machine machine) { return machine.Source == remote; }) && SummaryMachines(remote.Id).Count == remote.Machines.Count);
                // With the "all" filter, the home machine joins the remote ones and both accounts
                // appear.
                sourceFilter = "all"; selected = SummarySelection("all"); ApplyHomeFeed(raw);
                Check230("231_home_poll_all_group_contains_home_and_remote", machines.Count == 1 + remote.Machines.Count &&
                    machines.Exists(delegate(Machine machine) { return machine.Source == null; }) &&
                    machines.Exists(delegate(Machine machine) { return machine.Source == remote; }) && Arr(Get(flow, "contas")).Count == 2);
            } finally {
                // RebuildGroups runs after the restore so the groups show the earlier data again.
                homeMachines.Clear(); homeMachines.AddRange(originalMachines); homeFlow = originalFlow; dashboardData = originalDashboard;
                remote.Flow = originalRemoteFlow; sourceFilter = originalSource; selected = originalSelection;
                failed = originalFailed; epoch = originalEpoch; RebuildGroups();
            }
        }
        /// <summary>
        /// Makes a deep copy that drops NonVisualTelemetry keys at every dictionary level. Other
        /// sequences become List&lt;object&gt;. Strings are excluded from that branch because a
        /// string is itself enumerable and would be split into characters.
        /// </summary>
        object LegacyVisualTelemetryForQa232(object value) {
            var dict = value as Dictionary<string, object>;
            if (dict != null) {
                var clone = new Dictionary<string, object>();
                foreach (var pair in dict) if (!NonVisualTelemetry.Contains(pair.Key)) clone[pair.Key] = LegacyVisualTelemetryForQa232(pair.Value);
                return clone;
            }
            var sequence = value as IEnumerable;
            if (sequence != null && !(value is string)) {
                var clone = new List<object>();
                foreach (var item in sequence) clone.Add(LegacyVisualTelemetryForQa232(item));
                return clone;
            }
            return value;
        }
        /// <summary>
        /// A history row whose numbers use several types (long, int, decimal, double, float, ulong)
        /// and a null GPU reading. t grows by index, and cpu cycles through 0 to 99.
        /// </summary>
        Dictionary<string, object> QaHistoryMap232(int index) {
            return new Dictionary<string, object> {
                {"t", 1700000000L + index}, {"cpu", index % 100}, {"ram", 40.5m}, {"gpu", null}, {"gpu_c", 41.0d},
                {"vram_used_gb", 0.25f}, {"vram_total_gb", 8UL}
            };
        }
        /// <summary>
        /// Adds temperature, disk and network fields to the base row, including a zero and a null.
        /// </summary>
        Dictionary<string, object> QaHistoryDiskV4(int index) {
            var row = QaHistoryMap232(index);
            row.Add("cpu_c", 53.0d); row.Add("disk_read_bps", 0); row.Add("disk_write_bps", null);
            row.Add("rede_rx_bps", 512); row.Add("rede_tx_bps", 1024);
            return row;
        }
    }
}
