/*
 * Runs a self-check of the dashboard window against generated data and records a pass or fail for
 * each case. Qa220 saves the view state, swaps the dashboard feed and machine list for synthetic
 * queue, history, alert, hourly and GPU samples, renders each combination of viewport, scale and
 * panel mode through CapturePanel, and judges the resulting hit table and layout bounds. It then
 * drives resize, caption, maximize, minimize and DPI handling through WndProc and native messages,
 * checks formatting helpers, and exercises InvalidateTelemetry, whose digest decides whether a
 * repaint is issued. Every result passes through Check220 into qa220, and a finally block puts the
 * saved fields back.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex
{
    sealed partial class Dashboard : Form
    {
        // What the last history graph drew, for the self-check: its time window, and per graph the
        // line segments and the gaps that broke them. The telemetry digest of the last repaint and
        // how many repaints it asked for. MaximizeBoxStyle is WS_MAXIMIZEBOX.
        double renderedHistoryStart, renderedHistoryEnd; readonly int[] renderedHistorySegments = new int[3], renderedHistoryGaps = new int[3];
        string telemetryFingerprint; int telemetryInvalidations;
        const int MaximizeBoxStyle = 0x10000;
        // MINMAXINFO, which WM_GETMINMAXINFO points to.
        struct NativeMinMax { public NativePoint Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }
        // The home feed's dashboard section {queue, alerts, history, agents_hourly, claude}, and
        // the open task-report popover.
        object dashboardData; DesktopDropDown reportPopover;
        /// <summary>
        /// Every field it changes is saved first and restored in the outer finally, so the window
        /// returns to its prior state even when a check throws; the synthetic machines and feed
        /// exist only while this runs.
        /// </summary>
        void Qa220()
        {
            QaStage("220-matrix");
            // Snapshot of the view state that the matrix and later checks overwrite; the machine
            // list is copied into a new list so the same Machine objects can be put back
            // afterwards.
            bool oldCompact = compact, oldWork = workFocused, oldGraph = graph24h;
            string oldPanel = panelMode, oldView = workView, oldQueueFilter = queueFilter, oldEngine = queueEngine;
            float oldScale = scale;
            Size oldSize = ClientSize;
            object oldData = dashboardData;
            List<Machine> oldMachines = new List<Machine>(machines);
            string oldSelected = selected;
            try
            {
                var qaQueue = new List<object>();
                var qaHistory = new List<object>();
                var qaAlerts = new List<object>();
                var qaHourly = new List<object>();
                // Sixteen queue tasks cycle through five statuses by i % 5, so "quota" falls on i
                // = 3, 8 and 13, and engines alternate codex on even i. The queue filter checks
                // further down rely on exactly this distribution.
                for (int i = 0; i < 16; i++)
                {
                    string[] states = { "running", "queued", "paused", "quota", "publishing" };
                    string status = states[i % states.Length];
                    qaQueue.Add(new Dictionary<string, object> {{ "id", "qa" + i }, { "name", T("Homologação do painel · ", "Panel validation · ", "パネル検証 · ") + (i + 1) }, { "engine", i % 2 == 0 ? "codex" : "claude" }, { "account", "#" + (i % 4 + 1) }, { "machine", new string[]{ "vps", "desktop", "msi" }[i % 3] }, { "status", status }, { "elapsed_s", i * 2100 }, { "started_epoch", Now - i * 2100 }, { "reset_epoch", Now + 3600 }});
                }
                // Eight history entries; only index 1 ends with "error", so the history view has
                // both states to render.
                for (int i = 0; i < 8; i++)
                {
                    string name = T("Auditoria nativa ", "Native audit ", "ネイティブ監査 ") + (i + 1);
                    qaHistory.Add(new Dictionary<string, object> {{ "id", "qh" + i }, { "name", name }, { "engine", i % 2 == 0 ? "codex" : "claude" }, { "account", "#" + (i % 4 + 1) }, { "machine", "desktop" }, { "status", i == 1 ? "error" : "completed" }, { "finished_epoch", Now - i * 300 }, { "summary", (i == 1 ? "Encerrada com erro · " : "Concluída · ") + name }, { "report_text", "QA metadata" }});
                }
                // Four alerts of different types; the alerts view check later expects exactly four
                // rows.
                qaAlerts.Add(new Dictionary<string, object> {{ "id", "qaquota" }, { "type", "quota" }, { "severity", "warning" }, { "machine", "vps" }, { "task_id", "qa3" }, { "label", "QA: publicar painel" }, { "reset_epoch", Now + 3600 }});
                qaAlerts.Add(new Dictionary<string, object> {{ "id", "qalonga" }, { "type", "long_task" }, { "machine", "desktop" }, { "task_id", "qa4" }, { "label", "QA: verificar histórico" }});
                qaAlerts.Add(new Dictionary<string, object> {{ "id", "qafreio" }, { "type", "brake" }, { "machine", "msi" }, { "label", "Freio ativo" }});
                qaAlerts.Add(new Dictionary<string, object> {{ "id", "qapulso" }, { "type", "no_heartbeat" }, { "machine", "desktop" }, { "label", "Sem pulso recente" }});
                // Twenty-four hourly buckets ending at the current hour, e.g. i = 23 gives
                // hour_epoch = Now, with total equal to claude plus codex.
                for (int i = 0; i < 24; i++)
                {
                    qaHourly.Add(new Dictionary<string, object> {{ "hour_epoch", Now - (23 - i) * 3600 }, { "claude", i % 7 }, { "codex", i % 5 }, { "total", i % 7 + i % 5 }});
                }
                dashboardData = new Dictionary<string, object> {{ "schema", 1 }, { "queue", qaQueue }, { "history", qaHistory }, { "alerts", qaAlerts }, { "agents_hourly", qaHourly }, { "claude", new Dictionary<string, object> {{ "all_limited", true }, { "reset_epoch", Now + 3600 }, { "codex_routed", true }}}};
                var gpu = new Machine();
                gpu.Data = new Dictionary<string, object> { { "id", "qa220gpu" }, { "nome", "RTX PRO 6000 · Chat / Código" }, { "tipo", "gpu" }, { "online", true }, { "estado", "trabalhando" }, { "gpu_pct", 72 }, { "gpu_c", 61 }, { "gpu_vram_usada_gb", 93.3 }, { "gpu_vram_total_gb", 95.8 }, { "servicos", new object[]{ new Dictionary<string, object> { { "id", "chat" }, { "online", true }, { "state", "loaded" }, { "policy", "always_hot" }, { "slots_total", 20 }, { "slots_usados", 3 } }, new Dictionary<string, object> { { "id", "comfyui" }, { "online", true }, { "state", "sleeping" }, { "policy", "on_demand" }, { "slots_total", 1 }, { "slots_usados", 0 } } } }, { "atividades", new object[0] } };
                var gpuHistory = new List<object>();
                // 289 samples five minutes apart cover exactly 24 hours (288 × 300 = 86400 s)
                // including both endpoints, which is what the full-window axis check measures.
                for (int i = 0; i < 289; i++)
                    gpuHistory.Add(new Dictionary<string, object> { { "t", Now - (288 - i) * 300 }, { "cpu", 20 + i % 50 }, { "ram", 40 + i % 20 }, { "gpu", 25 + i % 60 }, { "gpu_c", 45 + i % 20 }, { "vram_used_gb", 50 + i % 40 }, { "vram_total_gb", 95.8 } });
                gpu.Data["history_24h"] = gpuHistory;
                var gpuShortHistory = new List<object>();
                // 181 samples ten seconds apart span 30 minutes (180 × 10 = 1800 s).
                for (int i = 0; i < 181; i++)
                    gpuShortHistory.Add(new Dictionary<string, object> { { "t", Now - (180 - i) * 10 }, { "cpu", i % 100 }, { "ram", 40 + i % 20 }, { "gpu", i % 80 }, { "gpu_c", 40 + i % 20 }, { "vram_used_gb", 40 + i % 50 }, { "vram_total_gb", 95.8 } });
                gpu.Data["history_30m"] = gpuShortHistory;
                machines.Clear();
                foreach (Machine old in oldMachines)
                {
                    // Each existing machine is deep-copied by a JSON serialize and deserialize
                    // round trip, so replacing its history here leaves the saved Machine objects
                    // untouched for the restore.
                    var copy = new Machine { Data = Map(Program.Json.DeserializeObject(Program.Json.Serialize(old.Data))) };
                    copy.Data["history_24h"] = Program.Json.DeserializeObject(Program.Json.Serialize(gpuHistory));
                    copy.Data["history_30m"] = Program.Json.DeserializeObject(Program.Json.Serialize(gpuShortHistory));
                    machines.Add(copy);
                }
                machines.Add(gpu);
                // Pads the list to at least five machines with clones of the GPU data. For
                // example, with no existing machines the GPU sits at index 0 and clones
                // qa220media1 to qa220media4 are added.
                while (machines.Count < 5)
                {
                    var media = new Machine { Data = Map(Program.Json.DeserializeObject(Program.Json.Serialize(gpu.Data))) };
                    media.Data["id"] = "qa220media" + machines.Count; media.Data["nome"] = "RTX PRO 5000 · " + T("Mídia", "Media", "メディア");
                    machines.Add(media);
                }
                selected = "qa220gpu";
                // Three viewports × two scales × three modes gives 18 captures. For 1920x1080 at
                // 1.5 in panel mode the window becomes 1896x1032 and the file is
                // 220-panel-1920x1080-dpi150.
                Size[] sizes = { new Size(1366, 768), new Size(1920, 1080), new Size(2560, 1440) };
                foreach (Size dpiSize in sizes)
                foreach (float dpiScale in new[] { 1.0f, 1.5f })
                foreach (string mode in new[] { "strip", "panel", "dashboard" })
                {
                    scale = dpiScale; panelMode = mode; compact = mode == "strip";
                    workFocused = mode == "panel"; workView = mode == "panel" ? "queue" : "history";
                    int width = dpiSize.Width - 24;
                    // The strip has a fixed height scaled by DPI (120 or 180 px); the other modes
                    // take the viewport height minus 48.
                    int height = compact ? (int)(120 * dpiScale) : dpiSize.Height - 48;
                    Size = new Size(width, height);
                    string file = "220-" + mode + "-" + dpiSize.Width + "x" + dpiSize.Height + "-dpi" + (int)(dpiScale * 100);
                    CapturePanel(file);
                    // Every hit rectangle must have non-negative size and lie within LW by LH,
                    // with one pixel of slack on each edge.
                    bool targetsInBounds = hits.TrueForAll(delegate(Hit hit) { return hit.Bounds.Width >= 0 && hit.Bounds.Height >= 0 && hit.Bounds.X >= -1 && hit.Bounds.Right <= LW + 1 && hit.Bounds.Bottom <= LH + 1; });
                    // In strip mode, one title per machine up to four must have been laid out;
                    // otherwise navigation must exist, the detail area must be wider than 300 px,
                    // and a mode-menu or work-focus target must be present.
                    bool expectedDetails = compact && titleBounds.Count == Math.Min(4, machines.Count)
                        || !compact && !navBounds.IsEmpty && detailBounds.Width > 300 && hits.Exists(delegate(Hit hit) { return hit.Kind == "mode-menu" || hit.Kind == "work-focus"; });
                    bool pass = targetsInBounds && expectedDetails; qa220 &= pass;
                    qa220Cases.Add(new
                    {
                        mode,
                        viewport_width = dpiSize.Width,
                        viewport_height = dpiSize.Height,
                        scale_percent = (int)(dpiScale * 100),
                        pass,
                        capture = file + ".png",
                        native_draw_to_bitmap = true,
                        synthetic_data = true,
                        dpi_renderer_scaled = true,
                        window_width_px = Width,
                        window_height_px = Height,
                        columns = compact ? 1 : !workBounds.IsEmpty && workBounds.X > detailBounds.X + 1 ? 3 : 2
                    });
                    // Forces collection between captures so bitmaps from the 18 renders do not
                    // pile up.
                    GC.Collect(); GC.WaitForPendingFinalizers();
                }
                // Known baseline for the native checks that follow: panel mode, queue view, scale
                // 1, 1250x720.
                scale = 1; compact = false; panelMode = "panel"; workFocused = true; Size = new Size(1250, 720); workView = "queue";
                CapturePanel("220-fila");

                // Native dispositions are preserved while the WinForms side receives
                // manual resize still, full drag/double-click, monitor limits and
                // active DPI suggested geometry.
                Check220("native_resize_style", (GetWindowLong(Handle, GWL_STYLE) & 0x40000) != 0 && (GetWindowLong(Handle, GWL_STYLE) & MaximizeBoxStyle) != 0);
                // The probe points must map to the Win32 hit-test codes for the top-left,
                // top-right, bottom-left and bottom-right corners and for the left and right
                // edges, so Windows runs the resize itself.
                Check220("native_resize_edges_and_corners", ResizeHit(new Point(1, 1)) == 13
                    && ResizeHit(new Point(ClientSize.Width - 1, 1)) == 14
                    && ResizeHit(new Point(1, ClientSize.Height - 1)) == 16
                    && ResizeHit(new Point(ClientSize.Width - 1, ClientSize.Height - 1)) == 17
                    && ResizeHit(new Point(1, 100)) == 10 && ResizeHit(new Point(ClientSize.Width - 1, 100)) == 11);
                // A zeroed MINMAXINFO is placed in unmanaged memory and WM_GETMINMAXINFO (0x24) is
                // passed to WndProc directly, so the handler fills the struct the way Windows
                // would read it. The memory is freed even if the check throws.
                IntPtr minMaxMemory = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMinMax)));
                try
                {
                    Marshal.StructureToPtr(new NativeMinMax(), minMaxMemory, false);
                    Message minMaxMessage = Message.Create(Handle, 0x24, IntPtr.Zero, minMaxMemory);
                    WndProc(ref minMaxMessage);
                    var limits = (NativeMinMax)Marshal.PtrToStructure(minMaxMemory, typeof(NativeMinMax));
                    // The minimum track size must equal LegacyMinWindowWidth by
                    // NormalMinWindowHeight, and the maximum width must equal the working area of
                    // the window's current monitor.
                    Check220("native_minimum_and_monitor_workarea", limits.MinTrackSize.X == LegacyMinWindowWidth && limits.MinTrackSize.Y == NormalMinWindowHeight
                        && limits.MaxSize.X == Screen.FromHandle(Handle).WorkingArea.Width);
                }
                finally { Marshal.FreeHGlobal(minMaxMemory); }
                var beforeResize = ClientSize;
                // The outer size grows by 90 and 40. The client area must grow by
                // exactly the same amounts.
                Size = new Size(beforeResize.Width + 90, beforeResize.Height + 40);
                Check220("resize_changes_client_area", ClientSize.Width == beforeResize.Width + 90 && ClientSize.Height == beforeResize.Height + 40);
                // The client point is converted to screen coordinates and packed with Y in the
                // high 16 bits and X in the low 16 bits, the layout WM_NCHITTEST reads.
                Point captionPoint = PointToScreen(new Point(200, 22));
                IntPtr captionLParam = new IntPtr(((captionPoint.Y & 0xffff) << 16) | (captionPoint.X & 0xffff));
                Message captionMessage = Message.Create(Handle, WM_NCHITTEST, IntPtr.Zero, captionLParam);
                WndProc(ref captionMessage);
                // Result 2 is HTCAPTION, which hands dragging and double-click to Windows.
                bool startedNativePlacement = captionMessage.Result.ToInt32() == 2;
                Check220("native_caption_supports_drag_and_double_click", startedNativePlacement);
                QaNativeResizeVisibleRegion();
                QaNativeMaxPrivateDesktop();
                QaStage("220-dashboard");

                // Windowed Dashboard fills the active monitor now, without taking the
                // real Windows maximized/restore state or replacing the saved window
                // bounds. Maximize/minimize/restore are therefore exercised with a
                // native Windows message path instead of direct bounds mutation.
                Rectangle monitor = Screen.FromHandle(Handle).WorkingArea;
                // Places the window at the working area's top-left corner plus Pad before
                // switching modes, so there is a normal position to come back to.
                Bounds = ClampNativeRestoreRect(new Rectangle(monitor.Left + Pad, monitor.Top + Pad, Width, Height));
                // The actual window rectangle and lastNormal are captured before the switch; the
                // restore check compares against both.
                Rectangle beforeDashboardMaximize = ActualWindowRect();
                Point lastNormalBefore = lastNormal;
                SetPanelMode("dashboard");
                Check220("dashboard_fills_monitor_without_changing_saved_position", dashboardFullscreen
                    && Bounds == Screen.FromHandle(Handle).WorkingArea && lastNormal == lastNormalBefore);
                Rectangle dashboardRect = Bounds;
                SendMessage(Handle, WM_SYSCOMMAND, new IntPtr(0xf010), IntPtr.Zero); // SC_MOVE
                Check220("dashboard_native_move_command_stays_in_monitor", Bounds == dashboardRect);
                // ShowWindow 7 minimizes without activating. Iconic is read before ShowWindow 4
                // restores the window, and the check then requires the full monitor bounds and
                // dashboard mode to have survived.
                ShowWindow(Handle, 7); bool minimizedWithoutStateReset = Iconic;
                ShowWindow(Handle, 4);
                Check220("dashboard_minimize_restore_preserves_full_bounds", minimizedWithoutStateReset
                    && !Iconic && Bounds == dashboardRect && dashboardFullscreen);

                // The outer double click restores the exact previous window
                // and returns to the work panel.
                Point dashboardDrag = new Point(200, 22);
                captionPoint = PointToScreen(dashboardDrag);
                captionLParam = new IntPtr(((captionPoint.Y & 0xffff) << 16) | (captionPoint.X & 0xffff));
                // The hit code comes from the window's own client-to-native mapping. It is sent
                // with WM_NCLBUTTONDBLCLK (0xA3), the message Windows produces for a double-click
                // on the frame.
                int dashboardHit = NativeHitForClient(dashboardDrag);
                SendMessage(Handle, 0xA3, new IntPtr(dashboardHit), captionLParam);
                // Passes only if the point is the caption, the saved rectangle lay inside the
                // monitor, dashboard mode has ended back in panel mode, and both Bounds and the
                // actual window rectangle match the saved rectangle exactly.
                Check220("dashboard_double_click_restores_exact_bounds", dashboardHit == 2
                    && monitor.Contains(beforeDashboardMaximize) && !dashboardFullscreen
                    && panelMode == "panel" && Bounds == beforeDashboardMaximize && ActualWindowRect() == beforeDashboardMaximize);

                // The rectangle suggested by a per-monitor DPI change is applied as
                // sent; the previous frame is restored afterwards.
                QaStage("220-dpi");
                // Bounds, lastNormal and scale are saved because the DPI message changes all
                // three; the finally puts them back even if the check throws.
                Rectangle beforeDpi = Bounds; Point beforeDpiDesktop = lastNormal; float beforeDpiScale = scale;
                IntPtr dpiRect = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeRect)));
                try
                {
                    // The suggested rectangle keeps the current origin and asks for 1200x700.
                    var suggested = new NativeRect { Left = beforeDpi.Left, Top = beforeDpi.Top, Right = beforeDpi.Left + 1200, Bottom = beforeDpi.Top + 700 };
                    Marshal.StructureToPtr(suggested, dpiRect, false);
                    // wParam carries the new DPI in both words; 144 is expected to become scale
                    // 1.5 (144 / 96).
                    var dpiMessage = Message.Create(Handle, WM_DPICHANGED, new IntPtr((144 << 16) | 144), dpiRect);
                    WndProc(ref dpiMessage);
                    Check220("native_per_monitor_dpi_uses_suggested_bounds", scale == 1.5f && Bounds.Width == 1200 && Bounds.Height == 700);
                }
                finally { Marshal.FreeHGlobal(dpiRect); scale = beforeDpiScale; Bounds = beforeDpi; lastNormal = beforeDpiDesktop; }
                Qa220Persistence();
                QaStartupWithoutNetwork();
                // The saved settings must hold the monitor layout and panel size and mode keys.
                var qaSettings = SettingsData();
                Check220("monitor_and_size_settings_schema", qaSettings.ContainsKey("monitor_layouts") && qaSettings.ContainsKey("panel_width") && qaSettings.ContainsKey("panel_height") && qaSettings.ContainsKey("panel_mode"));
                // A machine with only cpu_pct and ram_pct must still show those values as
                // percentages; after the data is cleared, both must fall back to "—" instead of
                // 0%.
                var fallbackMachine = new Machine { Data = new Dictionary<string, object> { { "cpu_pct", 36 }, { "ram_pct", 48 } } };
                Check220("legacy_navigation_known_percent_fallback", NavigationValue(fallbackMachine, "cpu") == "36%" && NavigationValue(fallbackMachine, "ram") == "48%");
                fallbackMachine.Data.Clear();
                Check220("legacy_navigation_missing_metric_stays_unknown", NavigationValue(fallbackMachine, "cpu") == "—" && NavigationValue(fallbackMachine, "ram") == "—");
                Check220("history_cancelled_is_translated", TaskState("cancelled") == T("Cancelada", "Cancelled", "キャンセル"));
                // 93.3 of 95.8 GB must appear rounded as "VRAM 93/96 GB" in the detailed line,
                // while the compact line keeps both decimals through DecimalNumber. The GPU data
                // has no disk field, and the line must contain no "—" placeholder.
                string detailedGpu = GpuMetaLine(gpu, false), compactGpu = GpuMetaLine(gpu, true);
                Check220("gpu_detail_metrics_without_disk", Get(gpu.Data, "disco_livre_gb") == null
                    && detailedGpu.Contains("GPU 72%") && detailedGpu.Contains("VRAM 93/96 GB") && detailedGpu.Contains("61 °C") && !detailedGpu.Contains("—")
                    && compactGpu.Contains(DecimalNumber(93.3)) && compactGpu.Contains(DecimalNumber(95.8)));
                // NaN load and infinite temperature must both count as unmeasured, so the line
                // collapses to the "not measured" text.
                var incompleteGpu = new Machine { Data = new Dictionary<string, object> { { "tipo", "gpu" }, { "gpu_pct", double.NaN }, { "gpu_c", double.PositiveInfinity } } };
                Check220("gpu_detail_missing_metrics_stay_unknown", GpuMetaLine(incompleteGpu, false) == T("GPU · sem medição", "GPU · not measured", "GPU · 未計測"));
                // Zero is a real measurement: with gpu_pct 0 the line must read "GPU 0%", and the
                // infinite temperature is left out rather than shown.
                incompleteGpu.Data["gpu_pct"] = 0;
                Check220("gpu_detail_partial_metrics_omit_missing", GpuMetaLine(incompleteGpu, false) == "GPU 0%");
                // Both values are rounded, e.g. 26.3 and 185.4 give "26/185 GB"; a null used value
                // yields "—" whatever the total.
                Check220("short_ram_vram_units", ShortMemory(26.3, 185.4) == "26/185 GB"
                    && ShortMemory(93.3, 95.8) == "93/96 GB" && ShortMemory(null, 32) == "—");
                // The all-limited warning must name both engines and include the reset text
                // computed from the feed's claude.reset_epoch.
                Check220("claude_all_limited_and_codex_route", ClaudeWarning().Contains("Claude")
                    && ClaudeWarning().Contains("Codex") && ClaudeWarning().Contains(ResetText(Get(Get(dashboardData, "claude"), "reset_epoch"))));
                // With the queue built above, "quota" matches i = 3, 8 and 13, giving three rows;
                // restricting to codex (even i) leaves only i = 8, giving one row.
                queueFilter = "quota"; queueEngine = "all";
                Check220("queue_state_filter", WorkRows().Count == 3);
                queueEngine = "codex";
                Check220("queue_engine_filter", WorkRows().Count == 1);
                queueFilter = "all"; queueEngine = "all"; QaStage("220-report-popover");

                // History opens reports in a read-only popover. QA cannot click
                // externally, so it activates the internal control through its
                // hit table and then closes the popover again.
                workView = "history"; CapturePanel("220-historico");
                // The report link is located through the hit table and activated with ClickHit,
                // because the self-check cannot click the screen.
                Hit reportLink = hits.Find(delegate(Hit h) { return h.Kind.StartsWith("task-report:"); });
                Check220("history_internal_report_link", reportLink != null);
                if (reportLink != null)
                {
                    ClickHit(reportLink);
                    Check220("operational_report_read_only_popover", reportPopover != null && reportPopover.Visible);
                    reportPopover.Dispose(); reportPopover = null;
                }
                QaStage("220-graphs");
                // Graph state is set before capture; each of the three history graphs must have
                // drawn at least one line segment from the 30-minute and then the 24-hour samples.
                graph24h = false; workFocused = false; CapturePanel("220-gpu-30min");
                Check220("gpu_30m_renders_measured_segments", renderedHistorySegments[0] > 0
                    && renderedHistorySegments[1] > 0 && renderedHistorySegments[2] > 0);
                graph24h = true; CapturePanel("220-gpu-24h");
                Check220("gpu_24h_five_minute_samples_form_lines", renderedHistorySegments[0] > 0
                    && renderedHistorySegments[1] > 0 && renderedHistorySegments[2] > 0);
                // The 24-hour axis must span 86400 s to within one second, whatever the first and
                // last sample times are.
                Check220("history_axis_keeps_full_24h_window", Math.Abs(renderedHistoryEnd - renderedHistoryStart - 86400) < 1.0);

                // Real collector holes must not become synthetic lines. NaN behaves
                // like a decoded JSON null and splits the stroke on each axis.
                object preservedHistory = gpu.Data["history_24h"];
                try
                {
                    // Three samples with the middle one missing: no two neighboring points are
                    // measured on the first two graphs, so zero segments and at least one gap are
                    // expected there. The third graph is not checked. The 24-hour history is put
                    // back in the finally.
                    gpu.Data["history_24h"] = new object[] {
                        new Dictionary<string, object> { { "t", Now - 600 }, { "gpu", 20 }, { "gpu_c", 50 }, { "vram_used_gb", 40 } },
                        new Dictionary<string, object> { { "t", Now - 300 }, { "gpu", double.NaN }, { "gpu_c", null }, { "vram_used_gb", null } },
                        new Dictionary<string, object> { { "t", Now }, { "gpu", 40 }, { "gpu_c", 60 }, { "vram_used_gb", 50 } }
                    };
                    CapturePanel("220-gpu-lacuna");
                    Check220("history_nan_and_null_break_lines", renderedHistorySegments[0] == 0 && renderedHistoryGaps[0] > 0
                        && renderedHistorySegments[1] == 0 && renderedHistoryGaps[1] > 0);
                }
                finally { gpu.Data["history_24h"] = preservedHistory; }

                // The first machine is a copy of an existing one, or the GPU when there were none;
                // its 24-hour CPU and RAM lines must draw segments.
                selected = S(Get(machines[0].Data, "id")); CapturePanel("220-cpu-ram-24h");
                Check220("cpu_ram_24h_renders_measured_segments", renderedHistorySegments[0] > 0 && renderedHistorySegments[1] > 0);
                // The alerts view must list all four synthetic alerts.
                selected = "qa220gpu"; workFocused = true; workView = "alerts"; CapturePanel("220-alertas");
                Check220("alerts_quota_and_long_task", WorkRows().Count == 4);
                QaBackendLabelLanguages(); workView = "agents_hourly"; CapturePanel("220-agentes-hora");
                Check220("agents_hourly_24_buckets", Arr(Get(dashboardData, "agents_hourly")).Count == 24);
                // Confirms the synthetic data survived the earlier checks: 289 and 181 samples and
                // at least five machines.
                Check220("history_24h_and_30m_present", Arr(Get(gpu.Data, "history_24h")).Count == 289
                    && Arr(Get(gpu.Data, "history_30m")).Count == 181 && machines.Count >= 5);
                // Measured zero with no total must read as occupied without a limit, while a
                // service with no slot fields at all must read as unmeasured rather than zero.
                Check220("whisper_measured_zero_without_invented_capacity", ServiceSlots(new Dictionary<string,object>{{"slots_usados",0},{"slots_total",null},{"capacity_policy","unconfigured"}}) == T("Ocupados 0 · sem limite configurado", "Occupied 0 · no configured limit", "使用中 0 · 上限未設定"));
                Check220("unknown_service_occupancy_is_not_zero", ServiceSlots(new Dictionary<string,object>()) == T("Ocupação não medida", "Occupancy not measured", "使用数未計測"));
                Check220("gpu_service_sleeping_not_offline", ServiceState(new Dictionary<string,object>{{"state","sleeping"},{"online",true}}).Contains(T("Dormindo", "Sleeping", "スリープ")));
                // Report URLs must reject a file scheme, an external host, and a host followed by
                // an @ part.
                Check220("report_url_rejects_shell_and_external", !SafeReport("file:///C:/Windows/cmd.exe")
                    && !SafeReport("https://example.org/relatorios/test") && !SafeReport("https://reports.example/@evil"));
                // Realtime invalidation: the first digest paints, equal digests stay
                // quiet, while service/queue/stale/DPI changes repaint.
                string oldFingerprint = telemetryFingerprint; int oldInvalidations = telemetryInvalidations;
                try
                {
                    // Clearing the stored digest makes the first call differ and repaint; an
                    // immediate second call sees the same digest and must return false.
                    telemetryFingerprint = "";
                    Check220("telemetry_first_change_repaints", InvalidateTelemetry());
                    Check220("telemetry_same_data_does_not_repaint", !InvalidateTelemetry());
                    object serviceForChange = Arr(Get(gpu.Data, "servicos"))[0];
                    object oldOccupied = Get(serviceForChange, "slots_usados");
                    // Each change below is checked, reverted, and followed by an unchecked call
                    // that settles the digest, so the next check starts from unchanged data.
                    Map(serviceForChange)["slots_usados"] = 7;
                    Check220("telemetry_service_delta_repaints", InvalidateTelemetry());
                    Map(serviceForChange)["slots_usados"] = oldOccupied;
                    InvalidateTelemetry();
                    object taskForChange = qaQueue[0];
                    Map(taskForChange)["status"] = "paused";
                    Check220("telemetry_queue_delta_repaints", InvalidateTelemetry());
                    Map(taskForChange)["status"] = "running";
                    InvalidateTelemetry();
                    // Moves epoch back 500 seconds, which the check expects to change the stale
                    // part of the digest.
                    double oldEpoch = epoch; epoch = Now - 500;
                    Check220("telemetry_stale_delta_repaints", InvalidateTelemetry());
                    epoch = oldEpoch; InvalidateTelemetry();
                    // Scale is part of the digest, so a DPI change alone must repaint.
                    float telemetryScale = scale; scale = 1.5f;
                    Check220("telemetry_monitor_dpi_delta_repaints", InvalidateTelemetry());
                    scale = telemetryScale;
                }
                finally { telemetryFingerprint = oldFingerprint; telemetryInvalidations = oldInvalidations; }
                // The hit table left by the last capture must hold no cancel, run or delete
                // targets.
                Check220("work_views_have_no_queue_mutation_actions", !hits.Exists(delegate(Hit h) { return h.Kind == "cancel-task" || h.Kind == "run-task" || h.Kind == "delete-task"; }));
            }
            finally
            {
                // Disposes a popover left open when a check threw before the history block closed
                // it.
                if (reportPopover != null) { reportPopover.Dispose(); reportPopover = null; }
                dashboardData = oldData; machines.Clear(); machines.AddRange(oldMachines); selected = oldSelected;
                compact = oldCompact; panelMode = oldPanel; workFocused = oldWork; workView = oldView;
                queueFilter = oldQueueFilter; queueEngine = oldEngine; graph24h = oldGraph; scale = oldScale;
                // Resets scrolling and relayouts at the restored size, then collects the synthetic
                // data and capture bitmaps.
                Size = oldSize; workScroll = 0; ResizeDashboard(); GC.Collect(); GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Wraps a value in a VisualTelemetryValue before it goes into the digest.
        /// </summary>
        object VisualTelemetry(object value)
        {
            return new VisualTelemetryValue(value);
        }

        /// <summary>
        /// The hasher is disposed after each call; the flag passed to it is false here and true for
        /// the reference variant below.
        /// </summary>
        string TelemetryFingerprint(object value)
        {
            using (TelemetryHasher hasher = new TelemetryHasher(false))
                return hasher.Fingerprint(value);
        }
        // Reference hash, available only in isolated QA.
        string ReferenceTelemetryFingerprint232(object value)
        {
            // Throws outside isolated QA, so the reference hash is used only there.
            if (!test) throw new InvalidOperationException("Reference hash requires isolated QA");
            using (TelemetryHasher hasher = new TelemetryHasher(true))
                return hasher.Fingerprint(value);
        }

        // Return labels count down from this clock, which QA can move.
        double ReturnNow { get { return qaReturnNow ?? Now; } }

        /// <summary>
        /// The minute the return countdowns show, or 0 while no account shows one, so the digest
        /// changes with the countdowns only when they are on screen.
        /// </summary>
        long AccountClockKey(double now) { return Arr(Get(flow, "contas")).Exists(ShowAccountReturn) ? (long)(now / 60) : 0; }

        /// <summary>
        /// Builds a description of what would be drawn, hashes it, and repaints only when the hash
        /// changes. It returns true and bumps telemetryInvalidations on a change, false otherwise.
        /// </summary>
        bool InvalidateTelemetry()
        {
            var page = new List<object>(); bool activity = false;
            // The full view hashes each machine's whole data; the strip hashes only id, name,
            // agents and builds, so changes to other fields do not repaint the strip. Activity is
            // set only for current machines that have activities.
            foreach (Machine machine in machines)
                if (!compact) { page.Add(new Dictionary<string, object> { { "current", Current(machine) }, { "data", VisualTelemetry(machine.Data) } }); if (Current(machine) && Activities(machine).Count > 0) activity = true; }
                else page.Add(new Dictionary<string, object> { { "current", Current(machine) }, { "id", Get(machine.Data, "id") }, { "nome", Get(machine.Data, "nome") }, { "agentes", Get(machine.Data, "agentes") }, { "builds", Get(machine.Data, "builds") } });
            // Running or publishing queue tasks also count as activity, but only on the home
            // dashboard outside the strip.
            if (!compact && HomeDashboard)
                foreach (object item in Arr(Get(dashboardData, "queue")))
                    if (S(Get(item, "status")) == "running" || S(Get(item, "status")) == "publishing") activity = true;
            // The clock fields change the digest every 30 s while there is activity, and every
            // minute while the house is shown and a home machine is not current. In test mode both
            // are fixed at 0 so digests stay repeatable.
            string fingerprint = TelemetryFingerprint(new {
                machines = page, flow = VisualTelemetry(flow), groups = compact ? null : SummaryVisualTelemetry(), dashboard = HomeDashboard && !compact ? VisualTelemetry(dashboardData) : null, stale = Stale, scale,
                width = Width, height = Height, mode = compact ? "strip" : panelMode, selected, filter = sourceFilter,
                clock = activity && !test ? (long)(Now / 30) : 0L,
                house = ShowHouse, offline_clock = ShowHouse && !test && homeMachines.Exists(delegate(Machine m) { return !Current(m); }) ? (long)(Now / 60) : 0L,
                account_clock = AccountClockKey(ReturnNow)
            });
            // An equal digest means nothing visible changed, so no repaint is requested.
            if (fingerprint == telemetryFingerprint) return false;
            telemetryFingerprint = fingerprint; telemetryInvalidations++; Invalidate();
            return true;
        }

        // The current self-test stage, stamped on focus events; qa220 starts true because Check220
        // only ever clears it.
        string qaFocusStage = ""; bool qa220 = true;
        /// <summary>
        /// Each stage is also logged with the tick count cast to unsigned, so the value stays
        /// positive after Environment.TickCount wraps.
        /// </summary>
        void QaStage(string value) { qaFocusStage = value; qaFocusStages.Add(new { stage = value, tick = unchecked((uint)Environment.TickCount) }); }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int capacity);
        /// <summary>
        /// Reads the window class name into a 160-character buffer.
        /// </summary>
        string OwnWindowClass(IntPtr hwnd) { var sb = new StringBuilder(160); GetClassName(hwnd, sb, sb.Capacity); return sb.ToString(); }
        /// <summary>
        /// Folds the result into qa220 and records it by name, so one failure fails the whole run
        /// while every check stays listed.
        /// </summary>
        void Check220(string name, bool pass) { qa220 &= pass; qa220Checks.Add(new { name, pass }); }
        /// <summary>
        /// Reports the stage only when a checkpoint callback has been set.
        /// </summary>
        void TraceNativeLifecycle(string stage) { if (qaNativeLifecycleCheckpoint != null) qaNativeLifecycleCheckpoint(stage); }
    }
}
