/*
 * Draws one metric history graph per call for a machine card, opens a scrollable read-only popover
 * for a finished task, and runs three self-checks. DrawHistoryGraph reads the current value and
 * time-stamped samples from the machine's data, plots them in a fixed time window, and records
 * segment and gap counts plus a tooltip hit for the slot. OpenTaskReport keeps at most one report
 * popover alive by disposing the previous one before building the next. Each Qa method saves the
 * window, layout or culture state it changes and restores it in a finally block, so a failed check
 * leaves the dashboard as it was.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;

namespace FenveBex {
  internal sealed partial class Dashboard : Form {
    /// <summary>
    /// Slot index 0 to 2 picks the metric: GPU machines show GPU load, VRAM in GB and GPU
    /// temperature; other machines show CPU, RAM and a third slot. The graph fills bounds, the
    /// value and detail labels take the top 47 units, and the plot uses the rest.
    /// </summary>
    void DrawHistoryGraph(Graphics g, Machine m, RectangleF bounds, int index) {
      // A non-GPU machine with no gpu_pct value switches its third slot to the gpu_c temperature
      // reading, which also changes the unit to °C.
      bool gpu = IsGpu(m), gpuTempFallback = !gpu && index == 2 && Get(m.Data, "gpu_pct") == null;
      // valueKey is the key of the current value in m.Data, and sampleKey is the key inside each
      // history sample; index must be 0 to 2.
      string valueKey = gpu?(new[] { "gpu_pct", "gpu_vram_usada_gb", "gpu_c" })[index]:(new[] { "cpu_pct", "ram_pct", gpuTempFallback ? "gpu_c" : "gpu_pct" })[index];
      string sampleKey = gpu?(new[] { "gpu", "vram_used_gb", "gpu_c" })[index]:(new[] { "cpu", "ram", gpuTempFallback ? "gpu_c" : "gpu" })[index];
      Color lineColor = index == 0 ? cyan : index == 1 ? purple : green;
      string caption = gpu?(new[] { "GPU", "VRAM", T("Temp.", "Temp.", "温度") })[index]:(new[] { "CPU", "RAM", "GPU" })[index];
      string unit = gpu&&index==2||gpuTempFallback?" °C":((gpu&&index==1)?" GB":"%");
      // The detail line shows memory used over total for the VRAM and RAM slots and an absolute
      // CPU figure for slot 0. On non-GPU machines the third slot also shows VRAM. On GPU machines
      // it is empty except for VRAM.
      string detail = gpu?(index==1?ShortMemory(Get(m.Data,"gpu_vram_usada_gb"),Get(m.Data,"gpu_vram_total_gb")):""):(index==1?ShortMemory(Get(m.Data,"ram_usada_gb"),Get(m.Data,"ram_total_gb")):index==0?CpuAbsolute(m):ShortMemory(Get(m.Data,"gpu_vram_usada_gb"),Get(m.Data,"gpu_vram_total_gb")));
      Fill(g, bounds, Color.FromArgb(19, 28, 41), 8); LabelVar(g, caption + " " + Number(Get(m.Data, valueKey), unit), bold, Current(m) ? lineColor : muted, bounds.X + 8, bounds.Y + 5, bounds.Width - 16); LabelVar(g, detail, small, ink, bounds.X + 8, bounds.Y + 5 + 20, bounds.Width - 16);
      List<object> samples = Arr(Get(m.Data, graph24h ? "history_24h" : "history_30m")); bool sideFallback = false;
      // Only the 30-minute view falls back to the older historico list when history_30m is empty.
      // That list stores VRAM samples under "vram" instead of "vram_used_gb".
      if (samples.Count == 0 && !graph24h) { samples = Arr(Get(m.Data, "historico")); sideFallback = true; }
      if (sideFallback) { if (gpu && index == 1) sampleKey = "vram"; }
      // The plot area is at least 8 wide and 12 tall, so small bounds still give a nonzero divisor
      // and a visible area.
      RectangleF r = new RectangleF(bounds.X + 8, bounds.Y + 47, Math.Max(8, bounds.Width - 16), Math.Max(12, bounds.Height - 55));
      // The window spans 86400 s (24 h) or 1800 s (30 min) ending now. Samples further apart than
      // breakGap break the line. Segment and gap counters restart for this graph index.
      double end = Now, start = end - (graph24h ? 86400 : 1800), breakGap = HistoryGap(samples); renderedHistoryStart = start; renderedHistoryEnd = end; renderedHistorySegments[index] = 0; renderedHistoryGaps[index] = 0;
      // The VRAM slot is scaled to the card's total VRAM, floored at 1 GB so a missing total
      // cannot divide by zero. Every other slot is a percentage out of 100.
      double max = gpu && index == 1 ? Math.Max(1, N(Get(m.Data, "gpu_vram_total_gb"), 1)) : 100; bool drawn = false;
      List<PointF> points = new List<PointF>(); using (Pen guide = new Pen(Color.FromArgb(38, 52, 70), 1)) { g.DrawLine(guide, r.Left, r.Bottom, r.Right, r.Bottom); g.DrawLine(guide, r.Left, r.Y + r.Height / 2, r.Right, r.Y + r.Height / 2); }
      float lastX = -1; double lastT = 0;
      for (int i = 0; i < samples.Count; i++) {
        object raw = Get(samples[i], sampleKey); double t = N(Get(samples[i], "t"), 0); double val = N(raw, double.NaN);
        // A missing, NaN or infinite value, or a jump in t larger than breakGap, ends the current
        // polyline. The line is drawn only if it has at least two points, and each break counts as
        // a gap. The gap test is skipped while lastT is 0, so samples without a timestamp never
        // break on time.
        if (raw == null || double.IsNaN(val) || double.IsInfinity(val) || (lastT > 0 && t - lastT > breakGap)) {
          if (points.Count > 1) { using (Pen linePen = new Pen(Current(m) ? lineColor : muted, 1.5f)) g.DrawLines(linePen, points.ToArray()); renderedHistorySegments[index]++; } points.Clear(); renderedHistoryGaps[index]++; lastX = -1;
          // An invalid value still advances lastT, so the next valid sample is measured from it
          // rather than from the last drawn point.
          if (raw == null || double.IsNaN(val) || double.IsInfinity(val)) { lastT = t; continue; }
        }
        // Samples older than the window are dropped without updating lastT. Samples with t of 0
        // are kept and placed by their position in the list.
        if (t > 0 && t < start) continue;
        double value = N(raw, double.NaN); if (double.IsNaN(value)) continue; drawn = true;
        // X is the sample's fraction of the time window. In the 30-minute view, t = start + 900
        // lands halfway across. Y is the value clamped to 0..max; for example, 2 GB of 8 GB VRAM
        // sits a quarter of the height above the bottom. A point in the same whole-pixel column as
        // the previous one replaces it, so dense 24-hour data keeps one point per column.
        float pointX=r.X+((end>start&&t>0)?(float)((t-start)/(end-start)):(float)i/Math.Max(1,samples.Count-1))*r.Width;PointF pt=new PointF(pointX,r.Bottom-(float)(Math.Max(0,Math.Min(max,value))/max)*r.Height);if((int)pointX==(int)lastX&&points.Count>0){points[points.Count-1]=pt;}else{points.Add(pt);}lastX=pointX;lastT=t;
      }
      // A run left with a single point cannot form a line, so it is drawn as a 3-unit dot.
      if (points.Count > 1) { using (Pen linePen = new Pen(Current(m) ? lineColor : muted, 1.5f)) g.DrawLines(linePen, points.ToArray()); renderedHistorySegments[index]++; } else if (points.Count == 1) using (SolidBrush dot = new SolidBrush(Current(m) ? lineColor : muted)) g.FillEllipse(dot, points[0].X - 1.5f, points[0].Y - 1.5f, 3, 3);
      if (!drawn) LabelVar(g, T("Sem amostras", "No samples", "サンプルなし"), small, muted, r.X, r.Y, r.Width);
      // The tooltip gives absolute memory figures for the slot-1 graphs and reuses the detail line
      // otherwise. It also shows the total sample count, including samples outside the window.
      string tipDetail = gpu && index == 1 ? VramAbsolute(m) : (!gpu && index == 1 ? RamAbsolute(m) : detail);
      tips.Add(new TipHit { Bounds = bounds, Text = caption + " " + Number(Get(m.Data, valueKey), unit) + " · " + tipDetail + " · " + (graph24h ? "24 h" : "30 min") + " · " + samples.Count + T(" amostras", " samples", " サンプル") });
    }
    void OpenTaskReport(string id, RectangleF anchor) {
      // An unknown id does nothing. Any open report is disposed first, so only one popover exists
      // at a time.
      object row; if (!reportRows.TryGetValue(id, out row)) return; if (reportPopover != null) reportPopover.Dispose();
      reportPopover = new DesktopDropDown { AutoClose = true, Padding = Padding.Empty, Opacity = test ? 0 : 1 };
      // The finish time is formatted with the invariant culture. It shows a dash when LocalReset
      // gives no value, including when finished_epoch is missing and reads as 0.
      string[] lines = { S(Get(row, "name")), TaskState(S(Get(row, "status"))), T("Motor: ", "Engine: ", "エンジン: ") + S(Get(row, "engine")), T("Conta: ", "Account: ", "アカウント: ") + S(Get(row, "account")), T("Máquina: ", "Machine: ", "マシン: ") + MachineName(Get(row, "machine")), T("Concluída: ", "Finished: ", "完了: ") + (LocalReset(N(Get(row, "finished_epoch"), 0))?.ToString("dd/MM HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "—"), TaskSummary(row), T("Relatório operacional · somente leitura", "Operational report · read only", "運用レポート · 読み取り専用") };
      var report = new ReadOnlyReportCard(this, lines, (int)Math.Min(430, LW - 40));
      // The host is widened by the scrollbar width so a vertical scrollbar does not cover the
      // card. Its height is capped at 330, or LH - 60 if smaller, scaled to pixels, and the rest
      // of the card scrolls.
      var host = new Panel { AutoScroll = true, TabStop = false, BackColor = report.BackColor, Size = new Size(report.Width + SystemInformation.VerticalScrollBarWidth, Math.Min(report.Height, (int)(Math.Min(330, LH - 60) * scale))) };
      host.Controls.Add(report);
      reportPopover.Items.Add(new ToolStripControlHost(host) { AutoSize = false, Size = host.Size, Margin = Padding.Empty, Padding = Padding.Empty });
      // The anchor is in layout units, so it is multiplied by scale to place the popover under the
      // anchor's bottom-left corner in pixels.
      reportPopover.Show(this, new Point((int)(anchor.X * scale), (int)(anchor.Bottom * scale)));
    }
    void QaStartupWithoutNetwork() {
      Rectangle oldBounds = Bounds, oldRestore = dashboardRestore; bool oldCompact = compact, oldFullscreen = dashboardFullscreen; string oldMode = panelMode; Point oldLast = lastNormal;
      try {
        foreach (string mode in new[] { "strip", "panel", "dashboard" }) {
          // Fullscreen is left first so each mode starts from a normal window at the minimum size.
          if (dashboardFullscreen) SetPanelMode("panel"); compact = mode == "strip"; panelMode = mode; Size = new Size(LegacyMinWindowWidth, NormalMinWindowHeight);
          var response = new System.Threading.Tasks.TaskCompletionSource<bool>(); bool called = false, ready = false;
          // The network callback returns a task that is still pending, and it records whether the
          // mode's geometry was already in place when it was called. Strip needs LH of 120,
          // dashboard needs fullscreen at the screen's working area, and panel needs LH of at
          // least 440.
          var load = BeginShownLoad(delegate { called = true; ready = mode=="strip"?compact&&Math.Abs(LH-120f) < 1f:mode=="dashboard"?dashboardFullscreen&&Bounds==Screen.FromHandle(Handle).WorkingArea:!compact&&!dashboardFullscreen&&LH>=440f; return response.Task; });
          // The check passes only if layout and the pin hit target exist while the network task is
          // still pending, and BeginShownLoad hands back that same task.
          CapturePanel("220-startup-" + mode + "-network-pending"); Check220("startup_geometry_ready_before_network_" + mode, called && ready && !load.IsCompleted && ReferenceEquals(load, response.Task) && hits.Exists(hit => hit.Kind == "pin"));
          response.SetResult(true); Check220("startup_network_gate_completes_" + mode, load.IsCompleted);
        }
      } finally { if (dashboardFullscreen) SetPanelMode("panel"); compact = oldCompact; panelMode = oldMode; dashboardFullscreen = oldFullscreen; dashboardRestore = oldRestore; changingBounds = true; try { Bounds = oldBounds; } finally { changingBounds = false; } lastNormal = oldLast; }
    }
    /// <summary>
    /// Round-trips window settings through a JSON serialize and deserialize for each mode. Before
    /// reloading, it resets the size, mode and compact flag to defaults, so a pass proves the
    /// values came from the saved data. It then checks clamping of a saved monitor size and
    /// migration of the legacy compact flag.
    /// </summary>
    void Qa220Persistence() {
      // The layouts are copied into a new dictionary because monitorLayouts is cleared below and
      // refilled from this copy in the finally block.
      var oldSize = normalPanelSize; var oldLast = lastNormal; bool oldCompact = compact; string oldMode = panelMode; var oldLayouts = new Dictionary<string, object>(monitorLayouts);
      try {
        normalPanelSize = new Size(1260, 710); lastNormal = new Point(2090, 140); monitorLayouts.Clear();
        monitorLayouts["QA-MONITOR-A"] = new Dictionary<string, object> { ["left"]=40, ["top"]=50, ["width"]=1260, ["height"]=710 };
        monitorLayouts["QA-MONITOR-B"] = new Dictionary<string, object> { ["left"]=20, ["top"]=30, ["width"]=980, ["height"]=620 };
        foreach (string mode in new[] { "strip", "panel", "dashboard" }) {
          panelMode = mode; compact = mode == "strip"; object s = Program.Json.DeserializeObject(Program.Json.Serialize(SettingsData()));
          normalPanelSize = new Size(LegacyMinWindowWidth, NormalMinWindowHeight); panelMode = "panel"; compact = false; LoadWindowSettings(s);
          object a = Get(monitorLayouts, "QA-MONITOR-A"), b = Get(monitorLayouts, "QA-MONITOR-B");
          Check220("monitor_position_size_mode_roundtrip_" + mode, normalPanelSize == new Size(1260, 710) && SettingsPosition(s) == new Point(2090, 140) && panelMode == mode && compact == (mode == "strip") && MonitorPanelSize(a) == new Size(1260, 710) && MonitorPanelSize(b) == new Size(980, 620) && N(Get(a, "left"), 0) == 40 && N(Get(b, "top"), 0) == 30);
        }
        // A saved size of 1 × 5 must come back as the minimum window size.
        Check220("invalid_saved_monitor_size_clamped", MonitorPanelSize(new Dictionary<string, object> { ["width"]=1, ["height"]=5 }) == new Size(LegacyMinWindowWidth, NormalMinWindowHeight));
        // Settings that hold only the old compact flag must load as strip mode.
        LoadWindowSettings(new Dictionary<string, object> { ["compact"] = true });
        Check220("legacy_compact_settings_migrate", compact && panelMode == "strip");
      } finally { normalPanelSize = oldSize; lastNormal = oldLast; compact = oldCompact; panelMode = oldMode; monitorLayouts.Clear(); foreach (var item in oldLayouts) monitorLayouts[item.Key] = item.Value; }
    }
    /// <summary>
    /// Under each UI culture, checks that AlertTitle picks its text from the alert type rather than
    /// the backend label. For the pt culture, the quota and long_task titles must not equal the
    /// labels sent in backendLabels. It also checks that the localized summary prefixes for
    /// finished tasks are translated.
    /// </summary>
    void QaBackendLabelLanguages() {
      var original = System.Threading.Thread.CurrentThread.CurrentUICulture;
      string[] keys = { "no_heartbeat", "brake", "quota", "long_task" };
      string[] backendLabels = { "Sem pulso recente", "Freio ativo", "QA: publicar painel", "QA: verificar histórico" };
      string[][] expected = {
        new[] { "Sem pulso recente", "Freio ativo", "Esperando cota", "Tarefa longa · mais de 8 horas" },
        new[] { "No recent heartbeat", "Brake active", "Waiting for quota", "Long task · over 8 hours" },
        new[] { "最近の応答なし", "ブレーキ有効", "使用枠待ち", "長時間タスク · 8時間超" }
      };
      try {
        foreach (string culture in new[] { "pt", "en", "ja" }) {
          System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(culture);
          bool titles = true, metadata = true;
          for (int i = 0; i < keys.Length; i++) {
            // Only the quota and long_task alerts carry a task id. Only quota gets a reset time,
            // one hour from now, so the metadata checks below cover each optional field.
            var alert = new Dictionary<string, object> { ["type"]=keys[i], ["label"]=backendLabels[i], ["machine"]="desktop", ["task_id"]=i>1?"qa"+i:null, ["reset_epoch"]=i==2?(object)(Now+3600):null };
            titles &= AlertTitle(alert) == expected[Array.IndexOf(new[]{"pt","en","ja"},culture)][i];
            // Every alert's metadata must contain "Atlas". Those with a task id must also carry
            // the backend label, and the quota alert must carry its reset text.
            metadata &= AlertMetadata(alert).Contains("Atlas");
            if (i > 1) metadata &= AlertMetadata(alert).Contains(backendLabels[i]);
            if (i == 2) metadata &= AlertMetadata(alert).Contains(ResetText(alert["reset_epoch"]));
          }
          Check220("backend_pt_alert_titles_localized_" + culture, titles && metadata);
          bool prefixes = TaskSummary(new Dictionary<string, object> { ["summary"]="Concluída · QA nome" })==new[]{"Concluída · QA nome","Completed · QA nome","完了 · QA nome"}[Array.IndexOf(new[]{"pt","en","ja"},culture)];
          prefixes &= TaskSummary(new Dictionary<string, object> { ["summary"]="Cancelada · QA nome" })==new[]{"Cancelada · QA nome","Cancelled · QA nome","キャンセル · QA nome"}[Array.IndexOf(new[]{"pt","en","ja"},culture)];
          prefixes &= TaskSummary(new Dictionary<string, object> { ["summary"]="Encerrada com erro · QA nome" })==new[]{"Encerrada com erro · QA nome","Ended with error · QA nome","エラーで終了 · QA nome"}[Array.IndexOf(new[]{"pt","en","ja"},culture)];
          // Summaries without a known status prefix must come back unchanged in every culture.
          prefixes &= TaskSummary(new Dictionary<string, object> { ["summary"]="Texto livre preservado" })=="Texto livre preservado";
          Check220("backend_pt_history_prefixes_localized_" + culture, prefixes);
        }
      } finally { System.Threading.Thread.CurrentThread.CurrentUICulture = original; }
    }
  }
}
