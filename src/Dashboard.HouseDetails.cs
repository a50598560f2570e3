/*
 * Draws the machine cards, their expanded details, job rows and the account list of the
 * dashboard's house section, and routes clicks and context menus on what was drawn. Drawing
 * methods read loosely typed machine and job data through Get, S and N, then push Hit and TipHit
 * records into the shared hits and tips lists; HandleHouseClick and HouseContext later pick from
 * those records by Kind prefix and bounds. DrawHouseJob is shared by the card details and the list
 * views. New-row highlighting runs in three steps: TrackHouseRowArrivals stamps new row ids with
 * houseClock time and starts houseRowTimer, DrawHouseArrival fades a bar for 375 ms, and the tick
 * handler that InitializeHouseRows installs drops expired ids and stops the timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace FenveBex
{
internal sealed partial class Dashboard : Form
{
    /// <summary>
    /// Only differences between its readings are used, so arrival ages are measured on a monotonic
    /// clock and do not jump when the wall clock changes.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch houseClock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Per-view list preferences keyed by houseView; entries are created on demand by
    /// HouseListPreference.
    /// </summary>
    private readonly Dictionary<string, HouseListOptions> houseListOptions = new Dictionary<string, HouseListOptions>();
    // Row-arrival highlight: the new row ids with the houseClock time they arrived, and the ids
    // seen on the last pass of houseSeenView.
    private readonly System.Windows.Forms.Timer houseRowTimer = new System.Windows.Forms.Timer();
    private readonly Dictionary<string, long> houseNewRows = new Dictionary<string, long>();
    private readonly HashSet<string> houseSeenRows = new HashSet<string>();
    /// <summary>
    /// Empty means no view has been recorded yet, so the first tracking pass always counts as a
    /// view change and marks no row as new.
    /// </summary>
    private string houseSeenView = "";

    /// <summary>
    /// Explicit ids win when both sides have one, and then only an exact match counts; for example
    /// task_id "7" against id "8" is false even if the names agree. Otherwise the activity must be
    /// of tipo "agente" with a motor equal to the task's engine, and the task's non-empty name must
    /// equal its rotulo or tarefa.
    /// </summary>
    private static bool HouseActivityMatches(object activity, object task)
    {
        string activityTaskId = S(Get(activity, "task_id")), taskId = S(Get(task, "id"));
        if (activityTaskId.Length > 0 && taskId.Length > 0) return activityTaskId == taskId;
        if (S(Get(activity, "tipo")) != "agente" || S(Get(activity, "motor")) != S(Get(task, "engine"))) return false;
        string name = S(Get(task, "name")); return name.Length > 0 && (name == S(Get(activity, "rotulo")) || name == S(Get(activity, "tarefa")));
    }

    /// <summary>
    /// Lays out the collapsed card at fixed offsets from box, with baseline as the collapsed height
    /// and the footer strip starting 39 px above it. Hit regions are clipped to clip, so only the
    /// visible part of a card can be clicked.
    /// </summary>
    private void DrawHouseCard(Graphics g, Machine machine, RectangleF box, RectangleF clip, float baseline)
    {
        object data = machine.Data;
        string id = S(Get(data, "id"));
        string state = HouseState(machine);
        Color tone = HouseStateColor(state);
        // Every state other than "offline" counts as live; open and hovered compare this card's id
        // with houseOpen and houseHovered.
        bool live = state != "offline", open = houseOpen == id, hovered = houseHovered == id;
        HouseFrame(g, box, hovered ? Color.FromArgb(28, 47, 70) : HouseCard, open || hovered ? tone : HouseBorder, 10);
        Fill(g, new RectangleF(box.X + 1, box.Y + 11, 2, 29), tone);
        // The state pill is 132 px wide and sits 12 px from the right edge, which is why the title
        // is limited to box.Width - 162.
        RectangleF stateBox = new RectangleF(box.Right - 144, box.Y + 13, 132, 22);
        Fill(g, stateBox, Color.FromArgb(25, tone), 6);
        CenterLabel(g, HouseStateText(machine, state), small, tone, stateBox);
        LabelVar(g, HouseMachineTitle(machine), houseValue, ink, box.X + 12, box.Y + 10, box.Width - 162);
        string reading = HouseReadAge(machine);
        // When a reading age exists, the device line narrows to leave room for it, drawn 83 px
        // wide at Right - 96.
        LabelVar(g, HouseDevice(machine), small, muted, box.X + 12, box.Y + 32, box.Width - (reading.Length > 0 ? 112 : 24));
        if (reading.Length > 0) LabelVar(g, reading, small, muted, box.Right - 96, box.Y + 32, 83);
        // Artwork takes 46% of the card, up to 157 px; a 300 px card gives 138 px.
        float artWidth = Math.Min(157, box.Width * .46f);
        RectangleF art = new RectangleF(box.X + 11, box.Y + 53, artWidth, 94);
        DrawHouseArtwork(g, art, machine, state, tone);
        // Only animated states whose artwork overlaps the clip are queued in houseAnimated, so
        // cards outside the clip add no animation work.
        if (HouseAnimatedState(state) && art.IntersectsWith(clip)) houseAnimated.Add(new HouseArtFrame { Bounds = art, Machine = machine, State = state, Tone = tone });
        float metricX = art.Right + 10, textWidth = box.Right - 11 - metricX;
        // Two metric columns share the space right of the art; a textWidth of 120 gives (120 - 9)
        // / 2 = 55.5 px each.
        float metricGap = 9, metricWidth = (textWidth - metricGap) / 2;
        if (live)
        {
            HouseMetric(g, machine, "CPU", "cpu_pct", HouseBlue, new RectangleF(metricX, box.Y + 55, metricWidth, 38), true);
            HouseMetric(g, machine, "RAM", "ram_pct", purple, new RectangleF(metricX + metricWidth + metricGap, box.Y + 55, metricWidth, 38), true);
            HouseMetric(g, machine, "GPU", "gpu_pct", cyan, new RectangleF(metricX, box.Y + 99, metricWidth, 38), true);
            HouseMetric(g, machine, "VRAM", "gpu_vram_usada_gb", tone, new RectangleF(metricX + metricWidth + metricGap, box.Y + 99, metricWidth, 38), false);
            // Braked or hot machines show brake details instead of temperatures, and an unknown
            // result is drawn muted instead of in the state tone.
            string stress = state == "braked" || state == "hot" ? HouseBrake(machine) : HouseThermal(data);
            LabelVar(g, stress, small, stress == HouseUnknown ? muted : tone, metricX, box.Y + 138, textWidth);
        }
        else
        {
            string reason = HouseOfflineReason(machine);
            using (SolidBrush b = new SolidBrush(muted)) g.DrawString(reason, normal, b, new RectangleF(metricX, box.Y + 68, textWidth, 60));
            double offlineSeen = N(Get(data, "visto_epoch"), 0);
            if (offlineSeen > 0) LabelVar(g, T("Último sinal ", "Last signal ", "最終応答 ") + LocalReset(offlineSeen).GetValueOrDefault().ToString("HH:mm"), small, muted, metricX, box.Y + 133, textWidth);
        }
        string[] lower = live ? new[] {
            T("Disco livre ", "Disk free ", "空き容量 ") + HouseSize(Get(data, "disco_livre_gb"), Get(data, "disco_total_gb"), " GB"),
            T("Disco E/S", "Disk I/O", "ディスク I/O") + " " + HouseDiskSpeed(data)
        } : new[] { HouseUnknown, HouseUnknown };
        float lowerWidth = (box.Width - 24) / 2;
        if (live) { LabelVar(g, lower[0], small, muted, box.X + 12, box.Y + 155, lowerWidth - 4); LabelVar(g, lower[1], small, muted, box.X + 12 + lowerWidth, box.Y + 155, lowerWidth - 4); }
        DrawHouseConnectionChips(g, machine, new RectangleF(box.X + 12, box.Y + 171, box.Width - 24, 19), false);
        DrawHouseConnectionChips(g, machine, new RectangleF(box.X + 12, box.Y + 193, box.Width - 24, 19), true);
        List<object> activities = HouseActivities(machine);
        // The footer names the first activity and counts the rest, so three activities show the
        // first name followed by "+2".
        string activity = activities.Count > 0 ? HouseJobName(activities[0]) : (live ? T("Sem atividade registrada", "No reported activity", "記録された稼働なし") : T("Último estado indisponível", "No live data", "リアルタイム情報なし"));
        if (activities.Count > 1) activity += " +" + (activities.Count - 1);
        float footerY = box.Y + baseline - 39;
        using (Pen separator = new Pen(HouseBorder)) g.DrawLine(separator, box.X + 11, footerY, box.Right - 11, footerY);
        IconAt(g, activities.Count > 0 ? "agent" : "machine", box.X + 12, footerY + 10, activities.Count > 0 ? tone : muted);
        LabelVar(g, activity, small, ink, box.X + 33, footerY + 11, box.Width - 78);
        Label(g, open ? "⌃" : "⌄", houseValue, tone, box.Right - 25, footerY + 6, 18);
        // The main hit covers the card down to baseline - 3; the quick hit covers only the footer
        // strip from footerY to that same bottom, and both are clipped.
        RectangleF mainBounds = RectangleF.Intersect(new RectangleF(box.X, box.Y, box.Width, baseline - 3), clip);
        if (!mainBounds.IsEmpty)
        {
            hits.Add(new Hit { Bounds = mainBounds, Kind = "house-card:" + id, Machine = machine });
            RectangleF quickBounds = RectangleF.Intersect(new RectangleF(box.X, footerY, box.Width, baseline - 3 - (footerY - box.Y)), clip);
            if (quickBounds.Height > 0) { hits.Add(new Hit { Bounds = quickBounds, Kind = "house-quick:" + id, Machine = machine }); tips.Add(new TipHit { Bounds = quickBounds, Text = T("Resumo rápido", "Quick details", "クイック詳細") }); }
        }
    }
    /// <summary>
    /// Arrows are shown when either counter exists; only when both are missing does the whole value
    /// become unknown.
    /// </summary>
    private string HouseDiskSpeed(object data)
    {
        object read = Get(data, "disk_read_bps"), write = Get(data, "disk_write_bps");
        return read != null || write != null ? "↓ " + HouseSpeed(read) + " · ↑ " + HouseSpeed(write) : HouseUnknown;
    }
    /// <summary>
    /// Draws three equal chips with 5 px gaps; bounds 276 px wide give (276 - 10) / 3 ≈ 88.7 px
    /// each. When the machine is not Current, every value is null, so every chip shows "—". Network
    /// chips read from the nested "network" object and count as up or down only for a bool value,
    /// drawn cyan or amber. Tooltips are clipped to houseViewport.
    /// </summary>
    private void DrawHouseConnectionChips(Graphics g, Machine machine, RectangleF bounds, bool networking)
    {
        object data = machine.Data;
        bool live = Current(machine);
        string[] labels = networking ? new[] { T("Túnel", "Tunnel", "トンネル"), "LAN", "Tailscale" } : new[] { T("Vagas", "Slots", "実行枠"), "Build", T("Emulador", "Emulator", "エミュレータ") };
        string[] keys = networking ? new[] { "tunnel", "lan", "tailscale" } : new[] { "agentes", "builds", "emuladores" };
        float gap = 5, width = (bounds.Width - gap * 2) / 3;
        for (int i = 0; i < keys.Length; i++)
        {
            RectangleF chip = new RectangleF(bounds.X + i * (width + gap), bounds.Y, width, bounds.Height);
            object value = live ? Get(networking ? Get(data, "network") : data, keys[i]) : null;
            // An agents dictionary is merged by CombinedAgents before HouseCapacity formats it.
            if (!networking && value is IDictionary) value = CombinedAgents(value);
            string state = networking ? value is bool ? (B(value) ? T("Ativo", "Up", "有効") : T("Inativo", "Down", "無効")) : HouseUnknown : HouseCapacity(value);
            string chipText = labels[i] + " " + (state == HouseUnknown ? "—" : state);
            Color color = networking && value is bool ? (B(value) ? cyan : amber) : muted;
            Fill(g, chip, Color.FromArgb(23, color), 5); CenterLabel(g, chipText, small, color, chip);
            // The first network chip's tooltip calls it the ADB tunnel, while the chip text stays
            // short.
            string title = (networking && i == 0 ? T("Túnel ADB", "ADB tunnel", "ADB トンネル") : labels[i]) + " · " + state;
            RectangleF visibleChip = RectangleF.Intersect(chip, houseViewport);
            if (visibleChip.Width > 0 && visibleChip.Height > 0) tips.Add(new TipHit { Bounds = visibleChip, Text = title });
        }
    }

    /// <summary>
    /// Picks the reading text, draws the label and value, then draws either a 15-minute trend line
    /// or a fill bar, never both. GPU readings become "No GPU" only when gpu_presente is an
    /// explicit false bool; a missing flag keeps the reading. Values ending in "%" use the larger
    /// value font.
    /// </summary>
    private void HouseMetric(Graphics g, Machine machine, string label, string key, Color color, RectangleF box, bool showTrend)
    {
        object data = machine.Data, value = Get(data, key);
        string presentation = HouseMeasure(value, "%");
        if (key == "gpu_vram_usada_gb") presentation = HouseSize(value, Get(data, "gpu_vram_total_gb"), " GB");
        // RAM switches from a percentage to used/total GB only when the machine reports
        // ram_total_gb.
        if (key == "ram_pct" && Get(data, "ram_total_gb") != null) presentation = HouseSize(Get(data, "ram_usada_gb"), Get(data, "ram_total_gb"), " GB");
        if (key == "gpu_pct" || key == "gpu_vram_usada_gb")
        {
            if (Get(data, "gpu_presente") is bool && !B(Get(data, "gpu_presente"))) presentation = T("Sem GPU", "No GPU", "GPU なし");
            else if (key == "gpu_vram_usada_gb" && B(Get(data, "gpu_memoria_compartilhada"))) presentation = T("Unificada", "Unified", "共有");
        }
        Label(g, label, small, muted, box.X, box.Y, box.Width);
        LabelVar(g, presentation, presentation.EndsWith("%", StringComparison.Ordinal) ? houseValue : small, value == null ? muted : ink, box.X, box.Y + 13, box.Width);
        // Column of the history points plotted for this metric; VRAM maps to 0 and so never draws
        // a trend.
        int index = key == "cpu_pct" ? 1 : key == "ram_pct" ? 2 : key == "gpu_pct" ? 3 : 0;
        if (showTrend && index > 0)
        {
            RectangleF spark = new RectangleF(box.X, box.Bottom - 8, box.Width, 7);
            // history_30m is preferred over historico; the plot covers the last 900 s on a 0–100
            // scale, and a successful plot adds a tooltip and returns before the fill bar.
            IList points = (Get(data, "history_30m") ?? Get(data, "historico")) as IList;
            if (PlotProfileLine(g, points, index, spark, Now - 900, Now, 100, color, 120))
            {
                tips.Add(new TipHit { Bounds = box, Text = label + " · " + presentation + " · 15 min" });
                return;
            }
        }
        if (value != null)
        {
            float fill = key == "gpu_vram_usada_gb" ? (float)(N(value, 0) / Math.Max(1, N(Get(data, "gpu_vram_total_gb"), 0))) : (float)(N(value, 0) / 100);
            Fill(g, new RectangleF(box.X, box.Bottom - 3, box.Width, 2), HouseTrack);
            Fill(g, new RectangleF(box.X, box.Bottom - 3, box.Width * Math.Max(0, Math.Min(1, fill)), 2), color);
        }
    }

    /// <summary>
    /// Draws the expanded area under a card, starting at y. Offline machines get a single
    /// last-signal line. Live ones get six readings in two columns 34 px apart, so i = 3 lands in
    /// the right column at y + 34. Below them come the brake line at y + 104 and capacities at y +
    /// 119, then one 42 px job row per activity from y + 132. Rows are drawn only where they meet
    /// the clip.
    /// </summary>
    private void DrawHouseDetails(Graphics g, Machine machine, RectangleF box, float y, List<object> activities, RectangleF clip)
    {
        object data = machine.Data;
        if (!Current(machine))
        {
            DateTime? seen = LocalReset(Get(data, "visto_epoch"));
            string offline = seen.HasValue ? T("Último sinal ", "Last signal ", "最終応答 ") + seen.Value.ToString("g") : T("Aguardando o primeiro sinal", "Waiting for the first signal", "初回応答を待機中");
            Label(g, offline, normal, muted, box.X + 12, y + 8, box.Width - 24); return;
        }
        float colWidth = box.Width - 24, half = colWidth / 2;
        // A missing uptime becomes -1, and an empty age text is shown as unknown.
        string ageText = HouseAge(N(Get(data, "uptime_s"), -1));
        string[] readings = {
            HouseSize(Get(data, "cpu_nucleos_usados"), Get(data, "cpu_nucleos_total"), ""),
            HouseSize(Get(data, "ram_usada_gb"), Get(data, "ram_total_gb"), " GB"),
            HouseSize(Get(data, "disco_livre_gb"), Get(data, "disco_total_gb"), " GB"),
            "↓ " + HouseSpeed(Get(data, "rede_rx_bps")) + " · ↑ " + HouseSpeed(Get(data, "rede_tx_bps")),
            HouseThermal(data), ageText.Length > 0 ? ageText : HouseUnknown
        };
        string[] headings = { T("CPU · núcleos", "CPU · cores", "CPU · コア"), "RAM", T("Disco livre", "Disk free", "ディスク空き"), T("Tráfego de rede", "Network traffic", "ネットワーク"), T("Temperatura / consumo", "Temperature / power", "温度 / 電力"), T("Ligado há", "Uptime", "稼働時間") };
        for (int i = 0; i < headings.Length; i++)
        {
            float x = box.X + 12 + i % 2 * half, rowY = y + i / 2 * 34;
            Label(g, headings[i], small, muted, x, rowY, half - 3);
            LabelVar(g, readings[i], normal, ink, x, rowY + 14, half - 3);
        }
        LabelVar(g, HouseBrake(machine), small, amber, box.X + 12, y + 104, colWidth);
        object agents = Get(data, "agentes");
        if (agents is Dictionary<string, object>) agents = CombinedAgents(agents);
        string capacityLine = T("Agentes ", "Agents ", "エージェント ") + HouseCapacity(agents) + " · Builds " + HouseCapacity(Get(data, "builds")) + " · Emu " + HouseCapacity(Get(data, "emuladores"));
        LabelVar(g, capacityLine, small, cyan, box.X + 12, y + 119, colWidth);
        if (activities.Count == 0) Label(g, T("Sem atividade registrada", "No reported activity", "記録された稼働なし"), small, muted, box.X + 12, y + 137, colWidth);
        int row = 0;
        foreach (object activity in activities)
        {
            RectangleF entry = new RectangleF(box.X + 10, y + 132 + row++ * 42, colWidth + 4, 39);
            if (entry.IntersectsWith(clip)) DrawHouseJob(g, entry, clip, machine, activity, null);
        }
    }
    /// <summary>
    /// Joins only the temperature and power readings that are present, with " · "; when none are
    /// present the result is the unknown marker.
    /// </summary>
    private string HouseThermal(object data)
    {
        List<string> parts = new List<string>();
        if (Get(data, "cpu_c") != null) parts.Add("CPU " + HouseMeasure(Get(data, "cpu_c"), " °C"));
        if (Get(data, "gpu_c") != null) parts.Add("GPU " + HouseMeasure(Get(data, "gpu_c"), " °C"));
        if (Get(data, "gpu_w") != null) parts.Add(HouseMeasure(Get(data, "gpu_w"), " W"));
        return parts.Count > 0 ? string.Join(" · ", parts.ToArray()) : HouseUnknown;
    }
    /// <summary>
    /// Returns the first non-empty field in this order, so rotulo beats tarefa, nome, name and
    /// projeto.
    /// </summary>
    private string HouseJobName(object job)
    {
        foreach (string key in new[] { "rotulo", "tarefa", "nome", "name", "projeto" })
        {
            string value = S(Get(job, key));
            if (value.Length > 0) return value;
        }
        return T("Tarefa em andamento", "Task in progress", "実行中のタスク");
    }
    /// <summary>
    /// Collects project, stage and job id, skipping duplicates and any value equal to the job's own
    /// name, then appends elapsed time and ETA when they are non-empty.
    /// </summary>
    private string HouseJobDetail(Machine machine, object activity)
    {
        List<string> parts = new List<string>();
        foreach (string key in new[] { "projeto", "etapa", "id_job" })
        {
            string value = S(Get(activity, key));
            if (value.Length > 0 && !parts.Contains(value) && value != HouseJobName(activity)) parts.Add(value);
        }
        string elapsed = HouseAge(ActivityElapsed(machine, activity, Now)); if (elapsed.Length > 0) parts.Add(elapsed);
        string eta = HouseJobEta(activity);
        if (eta.Length > 0) parts.Add(eta);
        return string.Join(" · ", parts.ToArray());
    }
    private string HouseJobEta(object activity)
    {
        DateTime? eta = LocalReset(Get(activity, "eta_epoch"));
        // An ETA already in the past yields an empty string, which drops it from the joined detail
        // lines.
        return eta.HasValue && eta.Value > DateTime.Now ? T("Previsão ", "ETA ", "予定 ") + eta.Value.ToString("t") : "";
    }
    /// <summary>
    /// Draws one job row for either a running activity or a queued task; fields come from whichever
    /// one is present, and HouseJobValue accepts an English or a Portuguese key for each field.
    /// Marks sit at fixed x offsets (7, 36, 60, 84, 103, 123) and text starts at 151. A right
    /// column for the progress percentage reserves 52 px.
    /// </summary>
    private void DrawHouseJob(Graphics g, RectangleF row, RectangleF clip, Machine machine, object activity, object queued, string location = null)
    {
        // An activity that carries a status is drawn as a queued item, so status text and queued
        // fields apply to it.
        if (queued == null && S(Get(activity, "status")).Length > 0) { queued = activity; activity = null; }
        object source = queued != null ? queued : activity;
        string engine = S(HouseJobValue(source, "engine", "motor")), account = S(HouseJobValue(source, "account", "conta"));
        string requester = S(HouseJobValue(source, "requester", "solicitante")), name = HouseJobName(source);
        string state = queued == null ? "running" : S(Get(queued, "status"));
        string identity = string.Join(" · ", HouseText.FindAllNonEmpty(new[] { engine, account }));
        Color toneJob = TaskColor(state);
        Fill(g, row, Color.FromArgb(23, 36, 56), 6);
        DrawHouseArrival(g, row, source);
        RectangleF requesterMark = new RectangleF(row.X + 7, row.Y + 7, 24, 24);
        // Without a requester mark, a muted round disc with the accounts icon stands in.
        if (!DrawHouseMark(g, HouseRequesterMark(requester), requesterMark)) { Fill(g, requesterMark, Color.FromArgb(33, muted), 12); ChromeIcon(g, "accounts", requesterMark.X + 12, requesterMark.Y + 12, muted); }
        RectangleF engineMark = new RectangleF(row.X + 36, row.Y + 10, 19, 19);
        // The generated identity mark replaces the engine mark only when an engine is named.
        if (!DrawHouseMark(g, HouseEngineMark(engine), engineMark) && engine.Length > 0) HouseIdentityMark(g, engineMark, engine, toneJob);
        if (account.Length > 0) HouseIdentityMark(g, new RectangleF(row.X + 60, row.Y + 10, 19, 19), account, toneJob);
        DrawHouseMark(g, HouseStateMark(state), new RectangleF(row.X + 84, row.Y + 12, 15, 15));
        string kind = S(HouseJobValue(source, "type", "tipo")), product = S(HouseJobValue(source, "product", "projeto"));
        if (kind.Length > 0) IconAt(g, kind.StartsWith("build", StringComparison.Ordinal) ? "build" : kind.StartsWith("emu", StringComparison.Ordinal) ? "emu" : "queue", row.X + 103, row.Y + 11, toneJob);
        if (product.Length > 0) HouseIdentityMark(g, new RectangleF(row.X + 123, row.Y + 10, 19, 19), product, HouseBlue);
        string line2;
        if (queued != null)
        {
            // The location label uses the explicit location first, then the owning machine's name,
            // then the machine referenced by the queued item.
            string label = location ?? (machine != null ? S(Get(machine.Data, "nome")) : MachineName(Get(queued, "machine")));
            string elapsed = HouseAge(N(Get(queued, "elapsed_s"), -1)), estimate = HouseAge(N(Get(queued, "estimated_s"), -1));
            line2 = string.Join(" · ", HouseText.FindAllNonEmpty(new[] { identity, label, state.Length > 0 ? TaskState(state) : HouseObservedState(queued), S(Get(queued, "product")), S(Get(queued, "stage")), elapsed + (estimate.Length > 0 ? " / " + estimate : ""), HouseJobEta(queued) }));
        }
        else line2 = string.Join(" · ", HouseText.FindAllNonEmpty(new[] { identity, S(Get(machine.Data, "nome")), TaskState(state), HouseJobDetail(machine, activity) }));
        object percent = Get(source, "progresso_pct") ?? Get(source, "progress_pct");
        // Text is narrowed by 52 px instead of 8 px when a percentage column is drawn.
        float textRight = percent == null ? 8 : 52;
        LabelVar(g, name, bold, ink, row.X + 151, row.Y + 3, row.Width - 151 - textRight);
        LabelVar(g, line2, small, muted, row.X + 151, row.Y + 19, row.Width - 151 - textRight);
        if (percent != null)
        {
            Label(g, HouseMeasure(percent, "%"), small, toneJob, row.Right - 46, row.Y + 5, 40);
            Fill(g, new RectangleF(row.Right - 46, row.Y + 24, 38, 2), HouseTrack);
            Fill(g, new RectangleF(row.Right - 46, row.Y + 24, 38 * (float)Math.Max(0, Math.Min(1, N(percent, 0) / 100)), 2), toneJob);
        }
        // The tooltip covers only the visible part of the row and adds the requester and
        // percentage to the two text lines.
        tips.Add(new TipHit { Bounds = RectangleF.Intersect(row, clip), Text = name + "\n" + line2 + " · " + HouseFilterName("requester") + " " + HouseFilterLabel("requester", requester) + (percent == null ? "" : " · " + HouseMeasure(percent, "%")) });
    }
    /// <summary>
    /// Draws the account list with a 46 px row pitch and 41 px tall rows, passing count × 46 as the
    /// scroll height. Rows outside the area are skipped but still advance y, so scrolling stays
    /// consistent. Only accounts with an id get a click hit.
    /// </summary>
    private void DrawHouseList(Graphics g, RectangleF area)
    {
        // The quota view lists claude accounts and other views list codex accounts; the accounts
        // view then puts the claude accounts before the codex ones.
        List<object> accounts = HouseAccounts(houseView == "quota" ? "claude" : "codex");
        if (houseView == "accounts") { List<object> claude = HouseAccounts("claude"); accounts.InsertRange(0, claude); }
        // The suffix after "codex-" (6 characters) filters codex accounts by nickname, ignoring
        // case; "codex-work" keeps a nickname such as "Work laptop".
        if (houseView.StartsWith("codex-", StringComparison.Ordinal)) accounts = accounts.FindAll(a => S(Get(a, "apelido")).IndexOf(houseView.Substring(6), StringComparison.OrdinalIgnoreCase) >= 0);
        HouseBeginScroll(accounts.Count * 46, area);
        // The clip is intersected for the rows and restored before drawing the scrollbar, which
        // lies outside the clipped drawing.
        GraphicsState state = g.Save();
        g.SetClip(area, CombineMode.Intersect);
        float y = area.Y - houseScroll;
        foreach (object account in accounts)
        {
            RectangleF row = new RectangleF(area.X, y, area.Width - 6, 41);
            y += 46;
            if (!row.IntersectsWith(area)) continue;
            Fill(g, row, HouseCard, 7); IconAt(g, "agent", row.X + 10, row.Y + 11, purple);
            LabelVar(g, S(Get(account, "apelido")), bold, ink, row.X + 34, row.Y + 5, row.Width - 140);
            LabelVar(g, QuotaState(account), small, muted, row.X + 34, row.Y + 21, row.Width - 140);
            Label(g, HouseQuotaUse(account), houseValue, purple, row.Right - 102, row.Y + 10, 94);
            string accountId = S(Get(account, "id")); if (accountId.Length > 0) hits.Add(new Hit { Bounds = RectangleF.Intersect(row, area), Kind = "account:" + accountId });
        }
        if (accounts.Count == 0) Label(g, HouseUnknown, normal, muted, area.X + 8, area.Y + 9, area.Width - 16);
        g.Restore(state);
        HouseScrollbar(g, area);
    }

    /// <summary>
    /// Dispatches by Kind prefix, and the order matters: fixed kinds come first, then the alert,
    /// profile and list handlers, then the card and quick-detail kinds. The Substring offsets equal
    /// the prefix lengths: 12 for "house-state:" and "house-quick:", 11 for "house-view:".
    /// </summary>
    private bool HandleHouseClick(Hit hit)
    {
        if (hit.Kind == "house-effects") { ToggleHouseEffects(); return true; }
        if (hit.Kind == "house-home-source") { SelectFilter("home"); return true; }
        if (hit.Kind.StartsWith("house-state:", StringComparison.Ordinal)) { houseMachineFilter = hit.Kind.Substring(12); houseScroll = 0; Invalidate(); return true; }
        // Hit bounds are in logical units, so they are multiplied by scale to place the menu in
        // control pixels.
        if (hit.Kind == "house-source-menu") { GroupMenu(sourceFilter, new Point((int)(hit.Bounds.X * scale), (int)(hit.Bounds.Bottom * scale))); return true; }
        if (hit.Kind.StartsWith("house-view:", StringComparison.Ordinal)) { NavigateHouse(hit.Kind.Substring(11)); return true; }
        if (HandleHouseAlertClick(hit) || HandleHouseProfileClick(hit) || HandleHouseListClick(hit)) return true;
        if (hit.Kind.StartsWith("house-card:", StringComparison.Ordinal)) { OpenHouseProfile(hit.Machine); return true; }
        if (hit.Kind.StartsWith("house-quick:", StringComparison.Ordinal))
        {
            string id = hit.Kind.Substring(12);
            houseOpen = houseOpen == id ? "" : id;
            // When a card opens with less than 100 px left below its footer, the scroll moves by
            // the distance from the viewport top to the footer top; a footer at 500 with the
            // viewport top at 80 adds 420.
            if (houseOpen.Length > 0 && hit.Bounds.Bottom + 100 > houseViewport.Bottom) houseScroll += Math.Max(0, (int)(hit.Bounds.Top - houseViewport.Top));
            Invalidate(); return true;
        }
        return false;
    }
    // The tray's "reduce effects" check item, null until the tray menu exists.
    private ToolStripMenuItem reduceEffectsItem;
    /// <summary>
    /// With reduced motion on, the hover is cleared so no hover styling stays stuck. The tray item
    /// is synced, then the timer, saved settings and a repaint follow.
    /// </summary>
    private void ToggleHouseEffects()
    {
        reduceHouseEffects = !reduceHouseEffects;
        if (HouseReduceMotion) houseHovered = "";
        if (reduceEffectsItem != null) reduceEffectsItem.Checked = reduceHouseEffects;
        UpdateHouseTimer(); SaveSettings(); Invalidate();
    }
    /// <summary>
    /// Returns false when the house is hidden or the point is not on a card, so the caller can
    /// handle the right-click another way.
    /// </summary>
    private bool HouseContext(PointF point, Point location)
    {
        if (!ShowHouse) return false;
        Hit hit = hits.Find(h => h.Machine != null && h.Kind.StartsWith("house-card:", StringComparison.Ordinal) && h.Bounds.Contains(point));
        if (hit == null) return false;
        ContextMenuStrip strip = NewMenu(false);
        AddMenu(strip, T("Abrir painel da máquina", "Open machine panel", "マシンパネルを開く"), () => OpenHouseProfile(hit.Machine));
        strip.Show(this, location);
        return true;
    }

    /// <summary>
    /// Must run once for the row timer to do anything. Keys are copied before removal because the
    /// dictionary cannot change while it is being enumerated. The 375 ms lifetime matches the fade
    /// in DrawHouseArrival. After stopping, the handler still invalidates once, so the last faded
    /// frame is cleared.
    /// </summary>
    private void InitializeHouseRows()
    {
        houseRowTimer.Tick += (sender, e) => {
            long elapsed = houseClock.ElapsedMilliseconds;
            foreach (string id in new List<string>(houseNewRows.Keys))
                if (elapsed - houseNewRows[id] >= 375) houseNewRows.Remove(id);
            if (houseNewRows.Count == 0 || !Visible || Iconic || HouseReduceMotion || !HouseIsList) houseRowTimer.Stop();
            Invalidate();
        };
    }

    /// <summary>
    /// The id field is preferred, with id_job as the fallback for rows without one.
    /// </summary>
    private string HouseRowIdentity(object row) { return S(Get(row, "id") ?? Get(row, "id_job")); }

    /// <summary>
    /// Any condition that hides or disables motion resets all tracking. The view key is
    /// sourceFilter plus houseView, and a changed key resets the sets, so switching views does not
    /// flash the whole new list. Empty and repeated ids are ignored, and only ids absent from the
    /// previous pass are stamped. The seen set is then replaced by this pass's ids, so a row that
    /// leaves and returns later flashes again.
    /// </summary>
    private void TrackHouseRowArrivals(List<HouseListEntry> rows)
    {
        if (test || !Visible || Iconic || HouseReduceMotion)
        {
            houseSeenView = ""; houseSeenRows.Clear(); houseNewRows.Clear(); houseRowTimer.Stop(); return;
        }
        string view = sourceFilter + ":" + houseView;
        bool comparable = houseSeenView == view;
        if (!comparable) { houseSeenView = view; houseSeenRows.Clear(); houseNewRows.Clear(); }
        HashSet<string> visible = new HashSet<string>();
        foreach (HouseListEntry entry in rows)
        {
            string id = HouseRowIdentity(entry.Row);
            if (id.Length == 0 || !visible.Add(id) || !comparable || houseSeenRows.Contains(id)) continue;
            houseNewRows[id] = houseClock.ElapsedMilliseconds;
        }
        houseSeenRows.Clear(); houseSeenRows.UnionWith(visible);
        if (houseNewRows.Count > 0 && !houseRowTimer.Enabled) houseRowTimer.Start();
    }

    private void DrawHouseArrival(Graphics g, RectangleF row, object entry)
    {
        if (!houseRowTimer.Enabled || HouseReduceMotion) return;
        long started;
        if (!houseNewRows.TryGetValue(HouseRowIdentity(entry), out started)) return;
        // Fades linearly over 375 ms: 150 ms after arrival leaves 0.6, which gives an alpha of 175
        // × 0.6 = 105.
        double remaining = Math.Max(0, 1 - (houseClock.ElapsedMilliseconds - started) / 375d);
        if (remaining <= 0) return;
        Fill(g, new RectangleF(row.X + 1, row.Y + 6, 2, row.Height - 12), Color.FromArgb((int)(175 * remaining), SettingsAccent), 1);
    }

    /// <summary>
    /// True when the current view draws row lists, which is the only case where the arrival timer
    /// keeps running.
    /// </summary>
    private bool HouseIsList
    {
        get
        {
            return RailSelection == "queue" || houseView == "activities" || houseView == "alerts" ||
                (houseView == "machines" && houseSlimMachines);
        }
    }

    /// <summary>
    /// Creates the preferences for a view on first use; the activities view starts grouped by
    /// machine and every other view starts ungrouped.
    /// </summary>
    private HouseListOptions HouseListPreference()
    {
        HouseListOptions options;
        if (!houseListOptions.TryGetValue(houseView, out options))
            houseListOptions[houseView] = options = new HouseListOptions { Group = houseView == "activities" ? "machine" : "" };
        return options;
    }

    /// <summary>
    /// Any field other than the five named ones, including "requester", falls to the "Requested by"
    /// label.
    /// </summary>
    private string HouseFilterName(string field)
    {
        switch (field)
        {
            case "state": return T("Estado", "State", "状態");
            case "engine": return T("Motor", "Engine", "エンジン");
            case "account": return T("Conta", "Account", "アカウント");
            case "machine": return T("Máquina", "Machine", "マシン");
            case "product": return T("Produto", "Product", "製品");
            default: return T("Quem pediu", "Requested by", "依頼者");
        }
    }
}
}
