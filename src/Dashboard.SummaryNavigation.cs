/*
 * Draws the dashboard's slim navigation column and shows the once-per-version release notice. It
 * also condenses each source's feed into the summary data that group overviews read. The selection
 * string is shared state: a machine id, or "summary:<group>" for an overview. Drawing starts in
 * DrawSummaryNavigation, which passes a running y by ref through DrawSlimGroup,
 * DrawSummaryNavigationRow and DrawSlimMachine, adding hit and tooltip regions as it goes;
 * SummaryNavigationContent must add up the same advances. RememberSummaryTelemetry fills
 * summarySourceTelemetry per source, SummaryGroupRows and SummaryVisualTelemetry read it, and
 * PruneSummaryCaches drops entries for sources that no longer exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex
{
internal sealed partial class Dashboard : Form {
    // The selected machine id, or "summary:<group>" for a group summary. Slim machine rows advance
    // SlimMachineStep.
    private string selected;
    /// <summary>
    /// Vertical pitch of every slim row, used both when drawing and when SummaryNavigationContent
    /// totals the scroll height; each row is drawn SlimMachineHeight tall within that pitch.
    /// </summary>
    private const int SlimMachineStep = 44;
    // The "Updated to X" note and its expiry (UTC).
    private string releaseNotice = "";
    /// <summary>
    /// Stays at its default until ShowReleaseNotice sets it, and releaseNotice is empty until then,
    /// so nothing is drawn before the first notice.
    /// </summary>
    private DateTime releaseNoticeUntil;
    // The feed announced a newer widget; InteractionTick consumes it.
    private bool updateHintPending;
    // Input tracking for the heartbeat: the message filter, this process and its session, and the
    // last input the app saw (epoch seconds).
    private InteractionFilter interactionFilter;
    /// <summary>
    /// Process and session ids cached by CacheInteractionIdentity; QaLifecycle231 checks that they
    /// match the running process and stay stable across calls.
    /// </summary>
    private int interactionProcessId, interactionSessionId;
    /// <summary>
    /// Compared against Now by UpdateInteractionSafe; RecordInteraction moves it forward so recent
    /// input blocks updates.
    /// </summary>
    private double lastInteractionEpoch;
    /// <summary>
    /// Shows the notice once per version: the last seen version lives in a text file next to the
    /// settings file. Any file error lands in the empty catch and no notice is shown. The method
    /// does nothing in test mode.
    /// </summary>
    private void ShowReleaseNotice() {
        if (test) return;
        try {
            string versionFile = Path.Combine(Path.GetDirectoryName(settingsPath),
                "widget-last-version.txt");
            string seen = File.Exists(versionFile)
                ? File.ReadAllText(versionFile).Trim() : "";
            // A missing file reads as no prior version, so the first run after install or upgrade
            // shows the notice.
            if (seen == Program.VersionString) return;
            // The new version is stored before the notice is set, so a later start shows nothing
            // even if the banner is never clicked; if this write throws, no notice appears.
            File.WriteAllText(versionFile, Program.VersionString);
            releaseNotice = T("Atualizado para ", "Updated to ", "更新済み ") + Program.VersionString +
                T(" · ver novidades", " · see what's new", " · 新機能を見る");
            // DrawReleaseNotice compares this expiry with the clock on each paint, so the banner
            // stops showing at the first paint after 14 seconds.
            releaseNoticeUntil = DateTime.UtcNow.AddSeconds(14);
            Invalidate();
        } catch {}
    }

    private void DrawReleaseNotice(Graphics graphics) {
        // The banner is skipped once ShowReleaseNews clears the text or the expiry has passed.
        if (releaseNotice.Length == 0 || DateTime.UtcNow >= releaseNoticeUntil) return;
        // Anchored to the right edge with a 12 pixel margin. With LW 1000 it sits at x 640 and is
        // 348 wide, ending at 988; with LW 300 it sits at x 12 and is 276 wide, ending at 288.
        // Compact layout puts it near the top instead of 40 above the bottom.
        RectangleF notice = new RectangleF(Math.Max(12, LW - 360),
            compact ? 82 : LH - 40,
            Math.Min(348, LW - 24), 28);
        Fill(graphics, notice, Color.FromArgb(34, 65, 79), 6);
        CenterLabel(graphics, releaseNotice, small, cyan, notice);
        // The whole banner is one clickable region of kind "release-news".
        hits.Add(new Hit { Bounds = notice, Kind = "release-news" });
    }

    /// <summary>
    /// Opens a 390 by 440 popover with the version title, then adds the entry of novidades.json
    /// (from the app folder) keyed by the current language. A missing or unreadable file leaves
    /// only the title.
    /// </summary>
    private void ShowReleaseNews(RectangleF anchor) {
        FlowLayoutPanel panel = Popover(anchor, 390, 440);
        Caption(panel, T("Novidades · ", "What's new · ", "新機能 · ") + Program.VersionString);
        try {
            object parsedDocument = Program.Json.DeserializeObject(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "novidades.json")));
            Caption(panel, S(Get(parsedDocument, Lang)));
        } catch {}
        // Clearing the text hides the banner right away, even before its expiry.
        releaseNotice = "";
        Invalidate();
    }

    /// <summary>
    /// Self-check of idle detection, update hints, shell identity and chip layout. Each changed
    /// field is saved first and restored in finally blocks, so the dashboard keeps its state even
    /// if a check throws.
    /// </summary>
    private void QaLifecycle231() {
        double savedInteraction = lastInteractionEpoch;
        bool savedPending = updateHintPending;
        bool savedDrag = dragging;
        string savedGroupDrag = groupDrag;
        try {
            int savedProcess = interactionProcessId;
            int savedSession = interactionSessionId;
            bool savedReady = interactionIdentityReady;
            try {
                // Called twice so the check can confirm that the second call returns the same ids
                // as the first.
                CacheInteractionIdentity();
                int firstProcess = interactionProcessId;
                int firstSession = interactionSessionId;
                CacheInteractionIdentity();
                using (Process current = Process.GetCurrentProcess()) {
                    Check230("232_interaction_cached_real_identity", interactionIdentityReady &&
                        interactionProcessId == current.Id &&
                        interactionSessionId == current.SessionId &&
                        firstProcess == interactionProcessId && firstSession == interactionSessionId);
                    // FeedProvision.SessionId is read twice to confirm it returns a stable value
                    // that equals the real session.
                    int provisionSession = FeedProvision.SessionId;
                    Check230("232_provision_cached_real_session", provisionSession ==
                        current.SessionId && FeedProvision.SessionId ==
                        provisionSession);
                    // Windows runs services in session 0, so interactive here means a
                    // user-interactive environment and a session above zero.
                    Check230("232_provision_interactive_guard_preserved", FeedProvision.Interactive ==
                        (Environment.UserInteractive && current.SessionId > 0));
                }
            } finally {
                // The real cached identity is put back so the checks cannot change what the
                // heartbeat uses.
                interactionProcessId = savedProcess;
                interactionSessionId = savedSession;
                interactionIdentityReady = savedReady;
            }
            // Each feed sample starts from a cleared hint, so one sample's result cannot carry
            // into the next assertion.
            updateHintPending = false;
            ObservePublishedWidget(Program.Json.DeserializeObject(
                "{\"widget\":{\"versao\":\"999.0.0\"}}"));
            Check230("231_summary_version_triggers_immediate_hint", updateHintPending);
            updateHintPending = false;
            // An unparsable version and an old version are both fed before the check; neither may
            // raise the hint.
            ObservePublishedWidget(Program.Json.DeserializeObject(
                "{\"widget\":{\"versao\":\"invalid\"}}"));
            ObservePublishedWidget(Program.Json.DeserializeObject(
                "{\"widget\":{\"versao\":\"1.0.0\"}}"));
            Check230("231_summary_invalid_or_old_version_ignored", !updateHintPending);
            dragging = false;
            groupDrag = "";
            // Input 11 seconds ago must count as idle and 9 seconds ago must not, which brackets
            // the ten-second idle rule.
            lastInteractionEpoch = Now - 11;
            Check230("231_update_idle_ten_seconds", UpdateInteractionSafe);
            lastInteractionEpoch = Now - 9;
            Check230("231_update_rejects_nine_seconds", !UpdateInteractionSafe);
            lastInteractionEpoch = Now - 11;
            // A drag in progress must block updates even when the idle time alone would allow
            // them.
            dragging = true;
            Check230("231_update_waits_drag", !UpdateInteractionSafe);
            dragging = false;
            groupDrag = "home";
            Check230("231_update_waits_group_drag", !UpdateInteractionSafe);
            groupDrag = "";
            // The synthetic clock is accepted only with the isolation flag set and a finite,
            // positive epoch; NaN, infinity and zero are each rejected.
            Check230("232_synthetic_clock_requires_isolated_qa",
                QaMemoryClockAllowed(true, 1700000000) &&
                !QaMemoryClockAllowed(false, 1700000000) &&
                !QaMemoryClockAllowed(true, double.NaN) &&
                !QaMemoryClockAllowed(true, double.PositiveInfinity) &&
                !QaMemoryClockAllowed(true, 0));
            Check230("231_shell_process_identity",
                AppIdentity.CurrentAppUserModelId() == "FenveBex.GeControl");
            // Taskbar count before the probe; the probe must add exactly one window, and the
            // popover menu later must add none.
            int baselineTaskbar = AppIdentity.TaskbarWindowCount();
            // Opacity 0 keeps the probe window invisible while it still counts as an ordinary
            // unowned top-level window.
            using (ShellEligibilityProbe probe = new ShellEligibilityProbe {
                Text = "QA shell eligibility", StartPosition = FormStartPosition.Manual,
                Location = Location, Size = new Size(120, 80), Opacity = 0 }) {
                probe.Show();
                Check230("231_shell_counts_ordinary_unowned_window",
                    AppIdentity.TaskbarWindowCount() == baselineTaskbar + 1);
                probe.Close();
            }
            Check230("231_legacy_observer_causal",
                LegacyInteraction.CausalQa());
            bool windowProven;
            // An idle dashboard must be proven idle by the native check, not merely reported as
            // not busy.
            bool windowBusy = LegacyInteraction.WindowBusy(Process.GetCurrentProcess().Id,
                GetThreadDesktop(GetCurrentThreadId()), Text, out windowProven);
            Check230("231_legacy_native_idle_window", windowProven && !windowBusy);
            // An open context menu must block updates, must not add a taskbar entry, and must make
            // the native check report busy with proof.
            ContextMenuStrip probeMenu = NewMenu(false);
            probeMenu.Items.Add("QA");
            probeMenu.Show(this, new Point(20, 20));
            Check230("231_update_waits_open_menu", !UpdateInteractionSafe);
            Check230("231_shell_popover_does_not_add_taskbar_entry",
                AppIdentity.TaskbarWindowCount() == baselineTaskbar);
            Check230("231_legacy_native_popover_refused",
                (LegacyInteraction.WindowBusy(Process.GetCurrentProcess().Id,
                    GetThreadDesktop(GetCurrentThreadId()), Text, out windowProven) &&
                 windowProven));
            probeMenu.Close();
            probeMenu.Dispose();
            // Long idle is set first so that a failing check shows RecordInteraction is what
            // blocks the update.
            lastInteractionEpoch = Now - 11;
            RecordInteraction();
            Check230("231_input_resets_idle", !UpdateInteractionSafe);
            // Layout state is saved because the chip check resizes the form and swaps in a
            // synthetic account list.
            Size previousSize = Size;
            float previousScale = scale;
            bool previousCompact = compact;
            string previousMode = panelMode;
            object previousFlow = flow;
            try {
                scale = 1f; compact = false; panelMode = "panel";
                Size = new Size(1120, 680);
                List<object> accounts = new List<object>();
                // Ten current, healthy accounts, more than the row is expected to fit.
                for (int index = 1; index <= 10; index++) accounts.Add(Qa230Account(
                    "Account" + index, "ok", 70, 40, Now + 3600,
                    Now + 7200, null, Now, index, false, "claude"));
                flow = new Dictionary<string, object> { { "contas", accounts } };
                flowScroll = 0;
                CapturePanel("231-compact-accounts");
                int chipsInsideRow = 0;
                // Chips must lie fully between x 12 and 54 short of LW; with LW at 1120 the limit
                // is 1066. At least eight chips must fit there.
                float rightLimit = LW - 12 - 42;
                foreach (RectangleF chip in accountChipBounds)
                    if (chip.X >= 12 && chip.Right <= rightLimit) chipsInsideRow++;
                Check230("231_eight_accounts_same_width", chipsInsideRow >= 8);
            } finally {
                Size = previousSize; scale = previousScale; compact = previousCompact;
                panelMode = previousMode; flow = previousFlow;
            }
        } finally {
            // Outer restore of the interaction, hint and drag fields saved at entry.
            lastInteractionEpoch = savedInteraction;
            updateHintPending = savedPending;
            dragging = savedDrag;
            groupDrag = savedGroupDrag;
        }
    }

    /// <summary>
    /// Unregisters the input filter; setting the field to null makes a second call do nothing.
    /// </summary>
    private void DisposeInteraction() {
        if (interactionFilter != null) {
            Application.RemoveMessageFilter(interactionFilter);
            interactionFilter = null;
        }
    }

    private bool GroupSummarySelected { get {
        // Ordinal prefix test; a null selection counts as a machine selection, not a summary.
        return selected != null && selected.StartsWith("summary:", StringComparison.Ordinal);
    }}
    private string SummarySelection(string group) { return "summary:" + group; }
    private string SummaryGroup { get {
        // Substring(8) removes the eight characters of "summary:", so "summary:home" gives "home".
        // With a machine selected, the current filter is the group.
        return GroupSummarySelected ? selected.Substring(8) : sourceFilter;
    }}
    private string SummaryName(string group) {
        if (group == "all") return T("Todos", "All", "すべて");
        if (group == "home") return HomeName;
        Source source = sources.Find(delegate(Source item) { return item.Id == group; });
        // An id with no matching source gets a generic group label instead of failing.
        return source == null ? T("Grupo", "Group", "グループ") : source.Name;
    }
    private string SummaryTitle(string group) {
        return T("Resumo · ", "Overview · ", "概要 · ") + SummaryName(group);
    }
    private bool SummaryGroupVisible(string group) {
        // && binds tighter than ||: the filtered group is always visible, and under "all" so are
        // "all", "home" and every existing source. With filter "home", group "all" is not visible.
        return group == sourceFilter || sourceFilter == "all" && (group == "all" ||
            group == "home" || sources.Exists(delegate(Source source) { return source.Id == group; }));
    }
    private void EnsureSummarySelection(bool force = false) {
        // Reads as force, or a summary whose group is hidden, or a machine id absent from the
        // filtered machines. A null selection matches no machine and so falls back to the filter's
        // summary.
        if (force || GroupSummarySelected && !SummaryGroupVisible(SummaryGroup) ||
            !GroupSummarySelected && !SummaryMachines(sourceFilter).Exists(delegate(Machine m) {
                return S(Get(m.Data, "id")) == selected;
            })) selected = SummarySelection(sourceFilter);
    }
    private bool HandleSummaryClick(Hit hit) {
        // Returns false for any other hit kind so the caller can try its other handlers.
        if (!hit.Kind.StartsWith("summary:", StringComparison.Ordinal)) return false;
        // The hit kind is already a full "summary:<group>" selection. Leaving work focus,
        // refreshing telemetry and saving settings keeps the choice across restarts.
        selected = hit.Kind; workFocused = false;
        InvalidateTelemetry(); SaveSettings(); return true;
    }
    private List<Machine> SummaryMachines(string group) {
        List<Machine> result = new List<Machine>();
        // Home machines come first, then sources in list order; an unknown group yields an empty
        // list.
        if (group == "all" || group == "home") result.AddRange(homeMachines);
        foreach (Source source in sources)
            if (group == "all" || group == source.Id) result.AddRange(source.Machines);
        return result;
    }
    private Machine SummaryScrollMachine(string group) {
        Machine holder;
        // One placeholder Machine per group is created on first use and reused later, so its Data
        // can hold that group's scroll state.
        if (!summaryScrollStates.TryGetValue(group, out holder)) {
            holder = new Machine { Data = new Dictionary<string, object>() };
            summaryScrollStates[group] = holder;
        }
        return holder;
    }
    private void PruneSummaryCaches() {
        // Keys are copied first because a Dictionary cannot be changed while it is enumerated.
        foreach (string id in new List<string>(summarySourceTelemetry.Keys))
            if (!sources.Exists(delegate(Source source) { return source.Id == id; }))
                summarySourceTelemetry.Remove(id);
        foreach (string id in new List<string>(summaryScrollStates.Keys))
            if (id != "all" && id != "home" && !sources.Exists(delegate(Source source) {
                return source.Id == id;
            })) summaryScrollStates.Remove(id);
    }
    private object SummaryVisualTelemetry() {
        List<object> result = new List<object>();
        // Home comes first and is current whenever the local feed is not stale.
        result.Add(new { id = "home", name = HomeName, collapsed = homeCollapsed, current = !Stale });
        foreach (Source source in sources) {
            object telemetry = null;
            // Per-source summary data is attached only while a group overview covering that source
            // is selected; otherwise it is null.
            if (GroupSummarySelected && (SummaryGroup == "all" || SummaryGroup == source.Id))
                summarySourceTelemetry.TryGetValue(source.Id, out telemetry);
            result.Add(new {
                id = source.Id, name = source.Name, color = source.ColorHex,
                collapsed = source.Collapsed, current = SourceCurrent(source),
                state = SourceState(source), summary = telemetry
            });
        }
        return result;
    }
    /// <summary>
    /// This must stay in step with the y advances in DrawSummaryNavigation: a 32 group header plus
    /// a 44 summary row gives 76 per group. For example, filter "all" with only home expanded and 3
    /// machines gives Pad + SlimMachineStep + SummaryGroupStep + SlimMachineStep + 3 * SlimMachineStep.
    /// </summary>
    private int SummaryNavigationContent() {
        // The extra SlimMachineStep pays for the "all" summary row drawn only under that filter.
        int height = Pad + (sourceFilter == "all" ? SlimMachineStep : 0);
        if (sourceFilter == "all" || sourceFilter == "home")
            height += SummaryGroupStep + SlimMachineStep + (homeCollapsed ? 0 : homeMachines.Count * SlimMachineStep);
        foreach (Source source in sources)
            if (sourceFilter == "all" || sourceFilter == source.Id)
                height += SummaryGroupStep + SlimMachineStep + (source.Collapsed ? 0 :
                    source.Machines.Count * SlimMachineStep);
        return height;
    }
    private void DrawSummaryNavigation(Graphics g, RectangleF bounds) {
        // The clip is saved and restored so rows scrolled past the panel cannot paint outside it,
        // and later drawing is not clipped.
        Fill(g, bounds, Color.FromArgb(20, 28, 41), 12);
        GraphicsState clipping = g.Save();
        g.SetClip(bounds, CombineMode.Intersect);
        // navScroll shifts every row up; rows above the panel get negative y and are skipped by
        // their visibility checks.
        float y = bounds.Y + 6 - navScroll;
        if (sourceFilter == "all") DrawSummaryNavigationRow(g, bounds, ref y, "all", cyan);
        if (sourceFilter == "all" || sourceFilter == "home")
            DrawSlimGroup(g, bounds, ref y, null, homeMachines);
        foreach (Source source in sources)
            if (sourceFilter == "all" || sourceFilter == source.Id)
                DrawSlimGroup(g, bounds, ref y, source, source.Machines);
        g.Restore(clipping);
    }
    private void DrawSummaryNavigationRow(Graphics g, RectangleF bounds, ref float y,
        string group, Color color) {
        RectangleF row = new RectangleF(bounds.X + 6, y, bounds.Width - 12, SlimMachineHeight);
        // y advances before the visibility test so hidden rows still take up space and the rows
        // below keep their places.
        y += SlimMachineStep;
        if (!row.IntersectsWith(bounds)) return;
        bool active = selected == SummarySelection(group);
        Fill(g, row, active ? Color.FromArgb(34, 65, 79) : Color.FromArgb(29, 42, 59), 6);
        IconAt(g, "queue", row.X + 9, row.Y + 11, color);
        LabelVar(g, SummaryTitle(group), bold, active ? color : ink, row.X + 33, row.Y + 5,
            row.Width - 42);
        List<Machine> list = SummaryMachines(group);
        // Counts machines whose feed is current; 3 live out of 5 shows "3/5 machines live".
        int live = list.FindAll(delegate(Machine m) { return Current(m); }).Count;
        Label(g, live + "/" + list.Count + T(" máquinas ao vivo", " machines live",
            " マシン接続中"), small, muted, row.X + 33, row.Y + 22, row.Width - 42);
        // Hit and tooltip use only the visible part of a row, so a half-scrolled row is clickable
        // only where it shows.
        hits.Add(new Hit { Bounds = RectangleF.Intersect(row, bounds), Kind = SummarySelection(group) });
        tips.Add(new TipHit { Bounds = RectangleF.Intersect(row, bounds),
            Text = SummaryTitle(group) });
    }
    private void DrawSlimGroup(Graphics g, RectangleF bounds, ref float y, Source source,
        List<Machine> list) {
        // A null source stands for the home group, drawn in cyan with homeCollapsed.
        string group = source == null ? "home" : source.Id;
        Color color = source == null ? cyan : GroupColor(source.ColorHex);
        bool closed = source == null ? homeCollapsed : source.Collapsed;
        RectangleF header = new RectangleF(bounds.X + 6, y, bounds.Width - 12, 26);
        // The header is 26 tall but advances SummaryGroupStep, the value SummaryNavigationContent
        // also uses.
        y += SummaryGroupStep;
        if (header.IntersectsWith(bounds)) {
            Fill(g, header, Color.FromArgb(31, 41, 57), 5);
            LabelVar(g, (closed ? "▸ " : "▾ ") + SummaryName(group), bold, color,
                header.X + 8, header.Y + 6, header.Width - 28);
            Label(g, "⋮⋮", small, color, header.Right - 20, header.Y + 6, 18);
            // A click on the header folds the group (FinishGroupDrag), so the hit names its source and
            // that action.
            hits.Add(new Hit { Bounds = RectangleF.Intersect(header, bounds), Kind = "group:" + group, Source = source, Action = "collapse" });
            tips.Add(new TipHit { Bounds = RectangleF.Intersect(header, bounds),
                Text = source == null ? (Stale ? T("Offline", "Offline", "オフライン") :
                    T("Ao vivo", "Live", "ライブ")) : SourceState(source) });
        }
        // The group's summary row is drawn even when the group is collapsed.
        DrawSummaryNavigationRow(g, bounds, ref y, group, color);
        // A collapsed group adds no y for its machines, matching the content height.
        if (closed) return;
        foreach (Machine m in list) {
            RectangleF row = new RectangleF(bounds.X + 6, y, bounds.Width - 12, SlimMachineHeight);
            y += SlimMachineStep;
            if (row.IntersectsWith(bounds)) DrawSlimMachine(g, m, row, bounds, color);
        }
    }
    private void DrawSlimMachine(Graphics g, Machine m, RectangleF row,
        RectangleF clip, Color groupColor) {
        bool on = Current(m);
        bool active = S(Get(m.Data, "id")) == selected;
        // Red when the feed is not current, amber when config.freio_ativo is set, green otherwise.
        Color dot = !on ? red : B(Get(Get(m.Data, "config"), "freio_ativo")) ? amber : green;
        Color rowColor = active ? Color.FromArgb(34, 65, 79) : Color.FromArgb(28, 38, 54);
        Fill(g, row, rowColor, 6);
        Fill(g, new RectangleF(row.X, row.Y, 2, row.Height), groupColor, 1);
        RectangleF badge = DrawOsIcon(g, m, row.X + 9, row.Y + 5, on, rowColor);
        // Each metric takes at least 52 pixels or the width of "RAM 100%" (or "VRAM 100%") plus 8,
        // but at most half of the row width minus 60. For a 300 wide row with a 50 pixel caption
        // the metric is 58 wide and the name column ends at 161.
        float available = (row.Width - 60) / 2;
        float wantedMetricWidth = 52;
        float measuredCaption = g.MeasureString((IsGpu(m) ? "VRAM" : "RAM") + " 100%", small).Width;
        float metricWidth = Math.Min(available,
            Math.Max(wantedMetricWidth, measuredCaption + 8));
        float left = row.Width - metricWidth * 2 - 23;
        LabelVar(g, S(Get(m.Data, "nome")), bold, ink, row.X + 30, row.Y + 5,
            left - 30 + 3);
        using (SolidBrush dotBrush = new SolidBrush(dot)) g.FillEllipse(dotBrush, row.X + left + 6,
            row.Y + 10, 5, 5);
        // The CPU or GPU metric sits two metric widths plus 6 from the right edge, and the memory
        // metric starts right after it.
        float cpuMetricX = row.Right - metricWidth * 2 - 6;
        SlimInlineMetric(g, cpuMetricX, row.Y + 5, metricWidth - 5,
            IsGpu(m) ? "GPU" : "CPU",
            on ? Get(m.Data, IsGpu(m) ? "gpu_pct" : "cpu_pct") : null, cyan);
        object memoryValue = on ? Get(m.Data, "ram_pct") : null;
        String metricLabel = "RAM";
        if (IsGpu(m)) {
            metricLabel = "VRAM";
            // For GPU machines memory is VRAM used over total, for example 6 of 8 GB gives 75. The
            // value is null when offline, when the total is not positive or when usage is missing,
            // which avoids dividing by zero.
            double total = N(Get(m.Data, "gpu_vram_total_gb"), 0);
            memoryValue = on && total > 0 && Get(m.Data, "gpu_vram_usada_gb") != null
                ? (object)(100 * N(Get(m.Data, "gpu_vram_usada_gb"), 0) / total) : null;
        }
        SlimInlineMetric(g, cpuMetricX + metricWidth, row.Y + 5, metricWidth - 5,
            metricLabel, memoryValue, purple);
        string absolute = IsGpu(m) ? VramAbsolute(m) : DiskAbsolute(m);
        // Offline rows say they show the last snapshot; "—" means no absolute figure, so it is not
        // appended.
        if (!on)
            absolute = T("Offline · último retrato", "Offline · last snapshot",
                "オフライン · 前回情報") + (absolute == "—" ? "" : " · " + absolute);
        // The second line is left empty only for an online machine with no absolute figure.
        if (absolute != "—")
            LabelVar(g, absolute, small, muted, row.X + 30, row.Y + 24, row.Width - 30 - 9);
        RectangleF hit = RectangleF.Intersect(row, clip);
        // Clicking a row selects the machine through the "select" hit.
        hits.Add(new Hit { Bounds = hit, Kind = "select", Machine = m });
        string detail = OsTooltip(m);
        tips.Add(new TipHit { Bounds = hit, Text = S(Get(m.Data, "nome")) + " · " +
            (on ? StateText(S(Get(m.Data, "estado"))) : T("Offline", "Offline", "オフライン")) +
            "\n" + detail + "\nCPU " + CpuAbsolute(m) + " · RAM " + RamAbsolute(m) + "\n" +
            DiskAbsolute(m) + (IsGpu(m) ? "\n" + VramAbsolute(m) : "") });
        // The OS badge gets its own shorter tooltip.
        tips.Add(new TipHit { Bounds = RectangleF.Intersect(badge, clip), Text = detail });
    }
    private void SlimInlineMetric(Graphics g, float x, float y, float width,
        string caption, object value, Color color) {
        // Null values are drawn muted; Number formats the value with a percent sign.
        Label(g, caption + " " + Number(value, "%"), small, value == null ? muted : color, x, y, width);
        Fill(g, new RectangleF(x, y + 15, width - 2, 2), Color.FromArgb(48, 61, 79), 1);
        // The bar fill is clamped to 0 to 100, so 130 draws a full bar and -5 draws none.
        if (value != null) Fill(g, new RectangleF(x, y + 15, (width - 2) *
            (float)Math.Max(0, Math.Min(100, N(value, 0))) / 100, 2), color, 1);
    }
    /// <summary>
    /// Expected counts every machine considered, Known only current machines with a usable pair.
    /// Negative, NaN, infinite or used-over-total values are skipped, and the -1 default of N makes
    /// unparsable values fail the negative test. For CPU, a missing used value comes from cpu_pct,
    /// so 16 at 25 percent gives 4.
    /// </summary>
    private SummarySum SummaryPair(List<Machine> list, string usedKey, string totalKey,
        bool cpu = false, bool gpuOnly = false) {
        SummarySum sum = new SummarySum();
        foreach (Machine m in list) {
            if (gpuOnly && !SummaryHasGpu(m)) continue;
            sum.Expected++;
            if (!Current(m)) continue;
            object total = Get(m.Data, totalKey);
            object used = Get(m.Data, usedKey);
            if (cpu && used == null && total != null && Get(m.Data, "cpu_pct") != null)
                used = N(total, 0) * N(Get(m.Data, "cpu_pct"), 0) / 100;
            if (total == null || used == null) continue;
            double usedValue = N(used, -1), totalValue = N(total, -1);
            if (usedValue < 0 || totalValue < 0 || usedValue > totalValue ||
                double.IsNaN(usedValue) || double.IsNaN(totalValue) ||
                double.IsInfinity(usedValue) || double.IsInfinity(totalValue)) continue;
            sum.Used += usedValue; sum.Total += totalValue; sum.Known++;
        }
        return sum;
    }
    private bool SummaryHasGpu(Machine m) {
        // Any GPU field in the data counts, so GPU readings from a machine not flagged by IsGpu
        // still join GPU totals.
        return IsGpu(m) || Get(m.Data, "gpu_pct") != null ||
            Get(m.Data, "gpu_vram_total_gb") != null || Get(m.Data, "gpu_c") != null;
    }
    private string SummaryCoverage(SummarySum sum) {
        // Partial coverage shows measured over expected, such as "partial · 3/5"; full coverage
        // shows only the measured count.
        return sum.Partial ? T("parcial · ", "partial · ", "一部 · ") + sum.Known + "/" +
            sum.Expected : T("medidas · ", "measured · ", "計測済み · ") + sum.Known;
    }
    private string SummaryAbsolute(SummarySum sum, string unit) {
        // "—" when no machine contributed.
        return sum.Any ? DecimalNumber(sum.Used) + " / " + DecimalNumber(sum.Total) + unit : "—";
    }
    private SummarySum SummaryCapacity(List<Machine> list, string key, string engine = "") {
        SummarySum sum = new SummarySum();
        foreach (Machine m in list) {
            // GPU machines are left out entirely, so they count neither as expected nor as
            // measured.
            if (IsGpu(m)) continue;
            sum.Expected++;
            if (!Current(m)) continue;
            object value = Get(m.Data, key);
            if (engine.Length > 0)
                // For the shared engine, only drop into the value once it actually is an object.
                if (engine != "shared" || value is Dictionary<string, object>) value = Get(value, engine);
            List<object> pair = Arr(value);
            // The value must be a list of at least two items with a non-null first item, read as
            // used then total. A null total still adds the used figure.
            if (pair.Count < 2 || pair[0] == null) continue;
            sum.Used += N(pair[0], 0);
            if (pair[1] != null) sum.Total += N(pair[1], 0);
            sum.Known++;
        }
        return sum;
    }
    private string SummaryRunningCount(SummarySum sum) {
        return sum.Any ? DecimalNumber(sum.Used) + (sum.Partial ? "*" : "") : "—";
    }
    private static string SummaryCorrelationId(object value) {
        string id = value as string;
        // \A and \z anchor the whole string, so a trailing newline fails. Only strings of up to
        // 160 letters, digits, "_", ".", ":" or "-" are kept; "task-42" stays, "a b" becomes "".
        return id != null && id.Length <= 160 && Regex.IsMatch(id, @"\A[A-Za-z0-9_.:-]+\z")
            ? id : "";
    }
    private List<object> SummaryDashboardTasks(object rows) {
        List<object> result = new List<object>();
        foreach (object row in Arr(rows)) {
            // At most 300 rows are kept; each is rebuilt with only cleaned id, name, engine,
            // machine and status fields.
            if (result.Count >= 300) break;
            result.Add(new Dictionary<string, object> {
                { "id", SummaryCorrelationId(Get(row, "id")) },
                { "name", SafeLabel(Get(row, "name"), "") },
                { "engine", SafeLabel(Get(row, "engine"), "") },
                { "machine", SafeLabel(Get(row, "machine"), "") },
                { "status", SafeLabel(Get(row, "status"), "") } });
        }
        return result;
    }
    private void RememberSummaryTelemetry(Source source, string json) {
        // Malformed JSON throws here, before anything is stored, so the source keeps its previous
        // entry.
        object root = Program.Json.DeserializeObject(json);
        object dashboard = Get(root, "dashboard");
        List<object> queue = new List<object>();
        List<object> alerts = new List<object>();
        // A version 1 feed below the detailed level stores empty lists with every known flag
        // false, so summaries treat that source as incomplete.
        if (S(Get(root, "version")) == "fenvebex-machines-feed/1" &&
            S(Get(root, "level")) != "detailed") {
            summarySourceTelemetry[source.Id] = new Dictionary<string, object> {
                { "queue", queue }, { "alerts", alerts }, { "basic", true }, { "queue_known", false },
                { "alerts_known", false }, { "details_known", false }
            };
            return;
        }
        foreach (object task in Arr(Get(root, "waiting"))) {
            // Waiting tasks are capped at 100, mapped from title, engine, target and state, with
            // "queued" as the default status.
            if (queue.Count >= 100) break;
            queue.Add(new Dictionary<string, object> {
                { "name", SafeLabel(Get(task, "title"), "") },
                { "engine", SafeLabel(Get(task, "engine"), "") },
                { "machine", SafeLabel(Get(task, "target"), "") },
                { "status", SafeLabel(Get(task, "state"), "queued") } });
        }
        List<object> dashboardQueue = SummaryDashboardTasks(Get(dashboard, "queue"));
        // When the feed has no waiting tasks, the first 100 of the dashboard queue are used
        // instead.
        if (queue.Count == 0) queue = dashboardQueue.GetRange(0, Math.Min(dashboardQueue.Count, 100));
        foreach (object alert in Arr(Get(dashboard, "alerts"))) {
            if (alerts.Count >= 350) break;
            // has_link records that the alert named a task even when the cleaned id comes out
            // empty.
            string linked = S(Get(alert, "task_id"));
            string linkedSafe = SummaryCorrelationId(linked);
            alerts.Add(new Dictionary<string, object> {
                { "id", SummaryCorrelationId(Get(alert, "id")) },
                { "label", SafeLabel(Get(alert, "label"), "") },
                { "type", SafeLabel(Get(alert, "type"), "") },
                { "machine", SafeLabel(Get(alert, "machine"), "") },
                { "severity", SafeLabel(Get(alert, "severity"), "") },
                { "task_id", linkedSafe }, { "has_link", linked.Length > 0 },
                { "reset_epoch", Positive(Get(alert, "reset_epoch")) } });
        }
        // Read as (version 1 and detailed) or (schema 1 and no level).
        bool detailed = S(Get(root, "version")) == "fenvebex-machines-feed/1" &&
            S(Get(root, "level")) == "detailed" ||
            N(Get(root, "schema"), 0) == 1 && S(Get(root, "level")).Length == 0;
        summarySourceTelemetry[source.Id] = new Dictionary<string, object> {
            { "queue", queue }, { "alerts", alerts },
            { "queue_known", Get(root, "waiting") != null || Get(dashboard, "queue") != null },
            { "alerts_known", Get(dashboard, "alerts") != null },
            { "details_known", detailed },
            // Only detailed publications surface the dashboard's own tasks
            // (dashboard.queue and dashboard.history) in the summary; other levels withhold them.
            { "alert_queue", detailed ? dashboardQueue : null },
            { "alert_queue_known", detailed && Get(dashboard, "queue") != null },
            { "history", detailed ? SummaryDashboardTasks(Get(dashboard, "history")) : null },
            { "history_known", detailed && Get(dashboard, "history") != null }
        };
    }
    /// <summary>
    /// Collects one kind of row, such as "alerts", across the group, tagging each with the group's
    /// display name and source id. complete turns false when home is stale or lacks the key, or a
    /// source is not current, has no telemetry or lacks "&lt;key&gt;_known". The other groups still
    /// add their rows.
    /// </summary>
    private List<object> SummaryGroupRows(string group, string key, out bool complete) {
        List<object> rows = new List<object>();
        complete = true;
        if (group == "all" || group == "home") {
            if (Stale || Get(dashboardData, key) == null) complete = false;
            else foreach (object row in Arr(Get(dashboardData, key)))
                rows.Add(new Dictionary<string, object> { { "group", HomeName }, { "source", "home" }, { "row", row } });
        }
        foreach (Source source in sources)
            if (group == "all" || group == source.Id) {
                object telemetry;
                if (!SourceCurrent(source) || !summarySourceTelemetry.TryGetValue(source.Id, out telemetry) ||
                    !B(Get(telemetry, key + "_known"))) complete = false;
                else foreach (object row in Arr(Get(telemetry, key)))
                    rows.Add(new Dictionary<string, object> { { "group", source.Name }, { "source", source.Id }, { "row", row } });
            }
        return rows;
    }
}
}
