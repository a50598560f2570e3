/*
 * Turns the dashboard's alert data into an animated scene for the house view, with a guardian
 * figure and up to four signal cells per page. PrepareHouseAlertScene merges active alerts with
 * queue and history rows into HouseSignal objects, which live on across refreshes and are keyed so
 * each alert keeps its arrival time. A signal stays live while an alert or a queued or running
 * task backs it. Otherwise it gets a Departed time and fades out until PruneHouseSignals removes
 * it. DrawHouseAlertScene reads the scene bounds and signals that Prepare left behind, and
 * registers the hits that TrackHouseAlertPointer and HandleHouseAlertClick use for hover, paging
 * and the detail popover. The QA methods run the signal lifecycle and the list filters against
 * these same members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace FenveBex
{
    sealed partial class Dashboard : Form
    {
        // The outer margin of the layouts.
        const int Pad = 12;
        // Seconds a departing signal takes to fade out.
        const double SignalTransition = .6;
        /// <summary>
        /// houseAlertScope is the scope whose signals are currently held. A change of scope wipes
        /// them. houseAlertHovered is the key of the signal under the pointer, or "" when there is
        /// none.
        /// </summary>
        string houseAlertScope = "", houseAlertHovered = "";
        /// <summary>
        /// Scene bounds in unscaled layout units, as set by the last PrepareHouseAlertScene. When
        /// empty, drawing and pointer tracking do nothing.
        /// </summary>
        RectangleF houseAlertScene;
        /// <summary>
        /// Zero-based page of signals, four per page. PruneHouseSignals clamps it after every
        /// reconcile.
        /// </summary>
        int houseAlertPage;
        // The pointer across the scene, -1..1 on each axis.
        PointF houseAlertPointer;
        /// <summary>
        /// Whether alert state is known. When false, the scene shows "Waiting for data" instead of
        /// "No active alerts".
        /// </summary>
        bool houseAlertKnown;
        /// <summary>
        /// Popover opened from a signal click. It is closed when a basic or expired feed drops
        /// signals it might describe.
        /// </summary>
        ToolStripDropDown houseAlertPopover;
        /// <summary>
        /// Both collections hold the same HouseSignal objects. The dictionary gives lookup by key
        /// and the list gives drawing order (order of arrival), so every add and remove must touch
        /// both.
        /// </summary>
        readonly Dictionary<string, HouseSignal> houseSignals = new Dictionary<string, HouseSignal>();
        readonly List<HouseSignal> houseSignalOrder = new List<HouseSignal>();
        /// <summary>
        /// Detected and Linked describe an alert with no task row found. The other phases come from
        /// the linked task's status.
        /// </summary>
        enum AlertPhase { Detected, Linked, Queued, Assigned, Resolved, Ended }
        Color HouseAlertTone(object row)
        {
            // Severity "critical" or "error" gives red and "info" gives blue. Any other severity
            // is red only for type "overload", so a row with no severity and no type gets amber.
            switch (S(Get(row, "severity")))
            {
                case "critical": case "error": return red;
                case "info": return HouseBlue;
                default: return S(Get(row, "type")) == "overload" ? red : amber;
            }
        }
        /// <summary>
        /// Localized caption for a phase. Assigned is shown as "Running", and Detected (and
        /// anything unmatched) uses the default branch.
        /// </summary>
        string HouseAlertPhase(AlertPhase value) { switch (value) { case AlertPhase.Linked: return T("Vinculado", "Linked", "関連付け済み"); case AlertPhase.Queued: return T("Na fila", "Queued", "待機中"); case AlertPhase.Assigned: return T("Em execução", "Running", "実行中"); case AlertPhase.Resolved: return T("Resolvido", "Resolved", "解決済み"); case AlertPhase.Ended: return T("Encerrado", "Closed", "終了"); default: return T("Detectado", "Detected", "検出済み"); } }
        /// <summary>
        /// The task's status decides first, e.g. "paused" gives Queued. With no task or an unlisted
        /// status, the result depends on whether the alert row carries a link: Linked if it does,
        /// otherwise Detected.
        /// </summary>
        static AlertPhase HouseAlertTaskPhase(object row, object task)
        {
            switch (S(Get(task, "status")))
            {
                case "queued": case "paused": case "quota": return AlertPhase.Queued;
                case "publishing": case "running": return AlertPhase.Assigned;
                case "completed": return AlertPhase.Resolved;
                case "error": case "cancelled": return AlertPhase.Ended;
            }
            return HouseAlertHasLink(row) ? AlertPhase.Linked : AlertPhase.Detected;
        }
        /// <summary>
        /// A row counts as linked when its has_link flag is set or its task_id is non-empty.
        /// </summary>
        static bool HouseAlertHasLink(object row) { return B(Get(row, "has_link")) || S(Get(row, "task_id")).Length > 0; }
        /// <summary>
        /// Reconciles the held signals with the latest feed for the selected scope. It creates or
        /// refreshes signals for the current alerts, then decides for each missing one whether to
        /// keep it, relabel it or start its fade-out. It ends by pruning finished fades.
        /// </summary>
        void PrepareHouseAlertScene(RectangleF bounds)
        {
            houseAlertScene = bounds;
            // The scope is the selected source id when a house source is selected, otherwise
            // "home".
            var scope = HouseSourceSelected ? sourceFilter : "home";
            // Signals from one scope must never show under another, so switching scope discards
            // them all and resets the page and hover.
            if (houseAlertScope != scope)
            {
                houseAlertScope = scope;
                houseSignals.Clear();
                houseSignalOrder.Clear();
                houseAlertPage = 0;
                houseAlertHovered = "";
            }
            bool activeComplete, queueComplete, historyComplete;
            var activeAlerts = HouseAlerts(out activeComplete, true);
            var source = scope == "home" ? null : sources.Find(s => s.Id == scope);
            // For "home", freshness is the global Stale flag. For a source, the source must exist
            // and be current.
            var current = scope == "home" ? !Stale : source != null && SourceCurrent(source);
            object telemetry;
            summarySourceTelemetry.TryGetValue(scope, out telemetry);
            // An expired source drops every signal. Basic-level telemetry on a current source
            // drops every signal not marked "derived".
            if (source != null && (source.Error == "expired" || (current && B(Get(telemetry, "basic")))))
            {
                // Iterates backwards so RemoveAt does not shift entries that are still to be
                // checked.
                for (var index = houseSignalOrder.Count - 1; index >= 0; index--)
                {
                    var removed = houseSignalOrder[index];
                    if (source.Error == "expired" || !B(Get(removed.Wrapper, "derived")))
                    {
                        houseSignalOrder.RemoveAt(index);
                        houseSignals.Remove(removed.Key);
                    }
                }
                // The open popover may describe a signal that was just removed, so it is closed.
                if (houseAlertPopover != null && !houseAlertPopover.IsDisposed) houseAlertPopover.Close();
            }
            // Known when the active list is complete, or when the data is current and at least one
            // alert arrived.
            houseAlertKnown = activeComplete || (current && activeAlerts.Count > 0);
            // Maps row id to a history or queue row. Queue rows are added after history rows, so a
            // queue entry replaces a history entry with the same id.
            var rows = new Dictionary<string, object>();
            var historyRows = SummaryGroupRows(scope, "history", out historyComplete);
            foreach (var wrapper in historyRows)
            {
                var row = Get(wrapper, "row"); var id = S(Get(row, "id")); if (id.Length > 0) rows[id] = row;
            }
            // The home scope reads the "queue" group, while a single source reads "alert_queue".
            var queueRows = SummaryGroupRows(scope, scope == "home" ? "queue" : "alert_queue", out queueComplete);
            foreach (var wrapper in queueRows)
            {
                var task = Get(wrapper, "row"); var id = S(Get(task, "id")); if (id.Length > 0) rows[id] = task;
            }
            // All signal timestamps use this clock, in seconds.
            var now = houseClock.Elapsed.TotalSeconds;
            var seen = new HashSet<string>();
            // Only current data creates or refreshes signals. While stale, both loops are skipped
            // and signals only change through pruning.
            if (current) foreach (var wrapper in activeAlerts)
                {
                    var key = HouseAlertKey(wrapper);
                    // If the same key appears twice in one refresh, only the first wrapper is
                    // used.
                    if (!seen.Add(key)) continue;
                    var row = Get(wrapper, "row"); object task = null; rows.TryGetValue(S(Get(row, "task_id")), out task);
                    HouseSignal signal;
                    // New signals are appended with Arrived = now. A signal that was fading out is
                    // revived, and its arrival time is reset so it fades in again.
                    if (!houseSignals.TryGetValue(key, out signal)) { signal = new HouseSignal { Key = key, Arrived = now }; houseSignals.Add(key, signal); houseSignalOrder.Add(signal); }
                    else if (signal.Departed >= 0) signal.Arrived = now;
                    // Departed = -1 marks the signal live. Row, task, wrapper, place and phase are
                    // all refreshed from this refresh's data.
                    signal.Departed = -1; signal.LastEvidence = now; signal.Row = row; signal.Task = task; signal.Wrapper = wrapper; signal.Place = HouseAlertPlace(task, SummaryRowMachine(wrapper)); signal.Phase = HouseAlertTaskPhase(row, task);
                }
            // Second pass: signals that had no alert in this refresh and are not already
            // departing.
            if (current) foreach (var signal in houseSignalOrder)
                {
                    if (seen.Contains(signal.Key) || signal.Departed >= 0) continue;
                    var taskId = S(Get(signal.Row, "task_id")); object task = null; rows.TryGetValue(taskId, out task);
                    var phase = HouseAlertTaskPhase(signal.Row, task);
                    // A task that is still queued or running keeps the signal alive without its
                    // alert and counts as fresh evidence.
                    if (phase == AlertPhase.Queued || phase == AlertPhase.Assigned) { signal.Phase = phase; signal.Task = task; signal.LastEvidence = now; signal.Place = HouseAlertPlace(task, signal.Place); continue; }
                    // With no task row and an incomplete active list, the alert may simply be
                    // missing from a partial list, so a non-derived signal is left as is.
                    if (task == null && !activeComplete && !B(Get(signal.Wrapper, "derived"))) continue;
                    // The alert is linked but its task is absent. The signal shows Linked only
                    // once queue and history are both complete. It departs only after 900 s
                    // without evidence, and only when the active list is complete.
                    if (HouseAlertHasLink(signal.Row) && task == null)
                    {
                        if (queueComplete && historyComplete) { signal.Phase = AlertPhase.Linked; signal.Task = null; }
                        // Backdating Departed by SignalTransition means the PruneHouseSignals call
                        // below sees 0.6 ≥ 0.6 and removes the signal at once, with no fade.
                        if (activeComplete && now - signal.LastEvidence > 900) signal.Departed = now - SignalTransition;
                        continue;
                    }
                    // An unlinked alert, or one whose task completed, leaves as Resolved. A linked
                    // one whose task errored, was cancelled or has no usable status leaves as
                    // Ended. Departed = now starts the 0.6 s fade.
                    signal.Phase = !HouseAlertHasLink(signal.Row) || phase == AlertPhase.Resolved ? AlertPhase.Resolved : AlertPhase.Ended;
                    signal.Task = task; signal.Departed = now;
                }
            PruneHouseSignals(now);
        }
        /// <summary>
        /// Uses the task's machine when it has one, wrapping the task in the same source/row shape
        /// as feed wrappers before asking SummaryRowMachine. Otherwise it returns the fallback
        /// place.
        /// </summary>
        string HouseAlertPlace(object task, string otherwise)
        {
            var machine = S(Get(task, "machine"));
            return machine.Length == 0 ? otherwise : SummaryRowMachine(new Dictionary<string, object> { { "source", houseAlertScope }, { "row", task } });
        }
        /// <summary>
        /// Removes departing signals whose fade has finished, or all departing ones at once under
        /// reduced motion.
        /// </summary>
        void PruneHouseSignals(double time)
        {
            for (var index = houseSignalOrder.Count - 1; index >= 0; index--)
            {
                var signal = houseSignalOrder[index];
                if (signal.Departed >= 0 && (HouseReduceMotion || time - signal.Departed >= SignalTransition)) { houseSignalOrder.RemoveAt(index); houseSignals.Remove(signal.Key); }
            }
            // Clamps the page to the last one. With 9 signals, (9-1)/4 = 2, so pages 0..2 are
            // valid. With none, (0-1)/4 truncates to 0.
            houseAlertPage = Math.Max(0, Math.Min(houseAlertPage, (houseSignalOrder.Count - 1) / 4));
        }
        /// <summary>
        /// The scene needs animation frames only while the alerts view is visible and holds
        /// signals.
        /// </summary>
        bool HouseAlertAnimation { get { return houseView == "alerts" && !houseAlertScene.IsEmpty && houseSignalOrder.Count > 0; } }
        void TrackHouseAlertPointer(PointF point)
        {
            if (houseView != "alerts" || houseAlertScene.IsEmpty || !ShowHouse) return;
            // Maps the pointer to -1..1 across the scene, e.g. the left edge gives -1. Outside the
            // scene it becomes (0,0), so the guardian's eyes return to center.
            var normalized = houseAlertScene.Contains(point) ? new PointF((point.X - houseAlertScene.Left) / houseAlertScene.Width * 2 - 1, (point.Y - houseAlertScene.Top) / houseAlertScene.Height * 2 - 1) : PointF.Empty;
            // FindLast picks the most recently registered hit, i.e. the one drawn on top.
            var hover = hits.FindLast(h => h.Kind.StartsWith("house-alert:", StringComparison.Ordinal) && h.Bounds.Contains(point));
            // 12 is the length of "house-alert:", so the rest is the signal key.
            var id = hover == null ? "" : hover.Kind.Substring(12);
            // Skips the repaint when the hover is unchanged and the pointer moved less than .025
            // on both normalized axes.
            if (houseAlertHovered == id && Math.Abs(houseAlertPointer.X - normalized.X) < .025f && Math.Abs(houseAlertPointer.Y - normalized.Y) < .025f) return;
            // The scene is in layout units, so it is multiplied by scale before being invalidated
            // in pixels.
            houseAlertHovered = id; houseAlertPointer = normalized; var area = houseAlertScene; Invalidate(Rectangle.Ceiling(new RectangleF(area.X * scale, area.Y * scale, area.Width * scale, area.Height * scale)));
        }
        /// <summary>
        /// Paints the backdrop grid, the guardian, the status text, the current page of signals and
        /// the pager, all clipped to the scene. When interactive is false, no hits are registered
        /// for signals or enabled pager buttons.
        /// </summary>
        void DrawHouseAlertScene(Graphics g, bool interactive)
        {
            var area = houseAlertScene; if (area.IsEmpty) return; var time = houseClock.Elapsed.TotalSeconds;
            // Fraction of the width given to the text column on the left. It is narrower on wide
            // scenes.
            var gutter = area.Width >= 780 ? .245f : .29f;
            // The clip keeps the grid and figure inside the scene. The saved state is restored at
            // the end.
            var state = g.Save(); g.SetClip(area, CombineMode.Intersect);
            using (var brush = new LinearGradientBrush(area, Color.FromArgb(11, 21, 39), Color.FromArgb(25, 47, 67), 28)) g.FillRectangle(brush, area);
            using (var line = new Pen(Color.FromArgb(24, 101, 177, 203)))
            {
                for (var x = area.X + 16; x < area.Right; x += 30) g.DrawLine(line, x, area.Y, x, area.Bottom);
                for (var y = area.Y + 12; y < area.Bottom; y += 24) g.DrawLine(line, area.X, y, area.Right, y);
            }
            // The guardian width is capped at 2.1 times the height and by the space between the
            // gutter and the 69% mark. The figure is right-aligned to that mark.
            var height = area.Height; var width = Math.Min(height * 2.1f, area.Width * (.69f - gutter));
            // DrawHouseGuardian works in a 310×180 design space, scaled here to the chosen size.
            var guardian = g.Save(); g.TranslateTransform(area.X + area.Width * .69f - width, area.Y); g.ScaleTransform(width / 310, height / 180); DrawHouseGuardian(g, time); g.Restore(guardian);
            Label(g, T("Guardião FenveBex", "FenveBex Guardian", "FenveBex ガーディアン"), bold, Color.FromArgb(205, 235, 248), area.X + 12, area.Y + 16, area.Width * gutter - 14);
            var message = !houseAlertKnown ? T("Aguardando leitura", "Waiting for data", "計測待ち") : houseSignalOrder.Count == 0 ? T("Sem alertas ativos", "No active alerts", "アクティブな警告はありません") : T("Sinais ativos", "Active signals", "アクティブな信号");
            Label(g, message, small, muted, area.X + 12, area.Y + 39, area.Width * gutter - 14);
            var first = houseAlertPage * 4;
            for (var index = first; index < Math.Min(first + 4, houseSignalOrder.Count); index++)
            {
                var signal = houseSignalOrder[index]; var offset = index - first;
                // Cells form a 2×2 grid right of the 69% line. For example, offset 3 is column 3%2
                // = 1 (x at .843) and row 3/2 = 1 (y at .50).
                var x = area.X + area.Width * (.69f + offset % 2 * .153f); var y = area.Y + area.Height * (.15f + offset / 2 * .35f); var cellWidth = area.Width * .15f;
                var cell = new RectangleF(x, y, cellWidth, Math.Min(34, area.Height * .25f));
                DrawHouseSignal(g, area, cell, offset, signal, time, interactive);
            }
            if (houseSignalOrder.Count > 4)
            {
                // Page count rounded up: 9 signals give (9+3)/4 = 3.
                var pages = (houseSignalOrder.Count + 4 - 1) / 4; var y = area.Bottom - 26;
                var previous = new RectangleF(area.Right - 118, y, 25, 20); var next = new RectangleF(area.Right - 32, y, 25, 20);
                // Buttons that cannot move are still drawn but register no hit.
                CenterLabel(g, houseAlertPage + 1 + " / " + pages, small, ink, new RectangleF(area.Right - 91, y, 56, 20)); DrawHouseSignalPager(g, previous, "‹", -1, interactive && houseAlertPage > 0); DrawHouseSignalPager(g, next, "›", 1, interactive && houseAlertPage + 1 < pages);
            }
            g.Restore(state);
        }
        /// <summary>
        /// The hit kind ends in ":-1" or ":1". HandleHouseAlertClick checks only for the "-1"
        /// suffix.
        /// </summary>
        void DrawHouseSignalPager(Graphics g, RectangleF bounds, string caption, int step, bool enabled)
        { HouseFrame(g, bounds, HouseCard, HouseBorder, 5); CenterLabel(g, caption, bold, ink, bounds); if (enabled) hits.Add(new Hit { Bounds = bounds, Kind = "house-alert-page:" + step }); }
        /// <summary>
        /// The eyes follow the pointer by up to 8 units across and 4 down. The raised limb bobs ±3
        /// units only while signals exist, and reduced motion stills both.
        /// </summary>
        void DrawHouseGuardian(Graphics g, double time)
        {
            var dark = Color.FromArgb(57, 101, 129); var light = Color.FromArgb(98, 185, 206); var outline = Color.FromArgb(30, 59, 81); var beacon = Color.FromArgb(79, 228, 238);
            var tracking = HouseReduceMotion ? 0f : houseAlertPointer.X * 8; var looking = HouseReduceMotion ? 0f : houseAlertPointer.Y * 4;
            HouseGlow(g, beacon, 59, 160, 70, 137, 83);
            GuardianPlate(g, outline, dark, 29, 129, 53, 92, 108, 83, 224, 79, 268, 104, 282, 148);
            GuardianPlate(g, dark, light, 68, 39, 108, 10, 203, 10, 244, 40, 229, 112, 190, 141, 113, 137, 77, 105);
            GuardianPlate(g, Color.FromArgb(80, 132, 151), dark, 68, 39, 108, 10, 203, 10, 220, 23, 107, 29, 84, 49);
            GuardianPlate(g, outline, light, 88, 53, 115, 38, 201, 38, 226, 53, 213, 104, 189, 122, 117, 118, 95, 97);
            GuardianPlate(g, Color.FromArgb(12, 25, 44), dark, 98, 64, 122, 57, 198, 57, 215, 65, 208, 93, 199, 98, 112, 98, 101, 90);
            GuardianPlate(g, beacon, light, 158, 19, 168, 29, 158, 40, 148, 29);
            for (var eye = 0; eye < 2; eye++)
            {
                var x = 128 + eye * 59 + tracking; var y = 77 + looking;
                HouseGlow(g, beacon, 155, x, y, 24, 15); GuardianPlate(g, beacon, Color.FromArgb(176, 255, 255), x - 13, y - 3, x + 12, y - 7, x + 13, y + 2, x - 10, y + 6);
            }
            for (var toe = 0; toe < 5; toe++)
            {
                var x = 8 + toe * 59;
                GuardianPlate(g, dark, light, x, 127, x + 8, 116, x + 53, 116, x + 56, 127); GuardianPlate(g, outline, dark, x, 127, x + 56, 127, x + 56, 168, x, 168);
                using (var detail = new Pen(Color.FromArgb(92, beacon))) g.DrawLines(detail, new[] { new PointF(x + 9, 158), new PointF(x + 22, 158), new PointF(x + 35, 146), new PointF(x + 47, 146) });
            }
            var lift = HouseReduceMotion || houseSignalOrder.Count == 0 ? 0 : (float)Math.Sin(time * 2) * 3;
            GuardianPlate(g, outline, light, 192, 148, 205, 125, 242, 112 + lift, 258, 118 + lift, 292, 101 + lift, 297, 107 + lift, 264, 130, 238, 131, 218, 151);
            GuardianPlate(g, dark, beacon, 211, 127, 249, 116 + lift, 253, 124 + lift, 227, 137, 207, 141);
            HouseGlow(g, beacon, 128, 293, 105 + lift, 14, 13);
        }
        /// <summary>
        /// Coordinates are flat x,y pairs. A trailing odd value is dropped by the integer division.
        /// </summary>
        static void GuardianPlate(Graphics g, Color fill, Color stroke, params float[] coordinates)
        {
            var points = new PointF[coordinates.Length / 2];
            for (var index = 0; index < points.Length; index++) points[index] = new PointF(coordinates[2 * index], coordinates[2 * index + 1]);
            using (var brush = new SolidBrush(fill)) g.FillPolygon(brush, points);
            using (var line = new Pen(stroke, .8f)) g.DrawPolygon(line, points);
        }
        void DrawHouseSignal(Graphics g, RectangleF scene, RectangleF cell, int index, HouseSignal signal, double time, bool interactive)
        {
            // An arriving cell starts at .35 opacity and reaches full after .325 s (.35 + .325×2 =
            // 1). A departing cell falls from 1 to 0 over SignalTransition. Reduced motion shows
            // it fully opaque.
            var departing = signal.Departed >= 0; var progress = HouseReduceMotion ? 1 : departing ? 1 - (time - signal.Departed) / SignalTransition : .35 + (time - signal.Arrived) * 2;
            var opacity = (int)(255 * Math.Max(0, Math.Min(1, progress))); if (opacity <= 0) return;
            // A resolved departure turns cyan. Every other cell keeps the alert's tone.
            var color = departing && signal.Phase == AlertPhase.Resolved ? cyan : HouseAlertTone(signal.Row);
            var markerX = cell.X + 13; var markerY = cell.Y + cell.Height / 2f;
            // Dotted tether from a point on the guardian (.67, .58 of the scene) to the cell's
            // marker.
            using (var line = new Pen(Color.FromArgb(opacity / 4, color), 1) { DashStyle = DashStyle.Dot }) g.DrawLine(line, scene.X + scene.Width * .67f, scene.Y + scene.Height * .58f, markerX, markerY);
            if (!HouseReduceMotion) HouseGlow(g, color, (int)(opacity * (.15 + .08 * Math.Sin(time * 5 + index))), markerX, markerY, 17, 15);
            HouseFrame(g, cell, Color.FromArgb(opacity / 3, color), Color.FromArgb(opacity * 2 / 3, color), 6);
            GuardianPlate(g, Color.FromArgb(opacity, color), Color.FromArgb(opacity, ink), markerX, markerY - 5, markerX + 5, markerY, markerX, markerY + 5, markerX - 5, markerY);
            // A departing cell shows its final phase instead of the machine.
            var place = departing ? HouseAlertPhase(signal.Phase) : signal.Place;
            Label(g, place, small, Color.FromArgb(opacity, ink), cell.X + 22, cell.Y + (cell.Height - small.Height) / 2, cell.Width - 25);
            if (!departing && signal.Key == houseAlertHovered) using (var line = new Pen(color, 1.5f)) using (var path = Round(cell, 6)) g.DrawPath(line, path);
            // Only live cells become clickable or get a tooltip, so a fading signal cannot open a
            // popover.
            if (interactive && !departing) { hits.Add(new Hit { Bounds = cell, Kind = "house-alert:" + signal.Key }); tips.Add(new TipHit { Bounds = cell, Text = HouseIncidentType(signal.Row) + " · " + signal.Place + " · " + HouseAlertPhase(signal.Phase) }); }
        }
        /// <summary>
        /// Returns true when the hit belongs to the alert scene. A page step is not bounds-checked
        /// here, because buttons register only when the move is valid and pruning clamps the page.
        /// </summary>
        bool HandleHouseAlertClick(Hit hit)
        {
            if (hit.Kind.StartsWith("house-alert-page:", StringComparison.Ordinal)) { houseAlertPage += hit.Kind.EndsWith("-1", StringComparison.Ordinal) ? -1 : 1; Invalidate(); return true; }
            if (!hit.Kind.StartsWith("house-alert:", StringComparison.Ordinal)) return false;
            HouseSignal signal;
            // The signal may have been pruned since it was drawn. The click is still consumed,
            // with no popover.
            if (!houseSignals.TryGetValue(hit.Kind.Substring(12), out signal)) return true;
            // Keeps the popover that sourcePopover holds after Popover returns, so
            // PrepareHouseAlertScene can close it later.
            var panel = Popover(hit.Bounds, Math.Min(398, (int)LW - 70), 440); houseAlertPopover = sourcePopover;
            Caption(panel, HouseIncidentType(signal.Row)); Caption(panel, signal.Place + " · " + HouseAlertPhase(signal.Phase));
            // The task name is preferred over the alert's own label.
            var label = SafeLabel(Get(signal.Task, "name"), SafeLabel(Get(signal.Row, "label"), "")); if (label.Length > 0) Caption(panel, label);
            var activity = S(Get(signal.Row, "task_id")); if (activity.Length > 0) Caption(panel, T("Tarefa ", "Task ", "タスク ") + activity);
            if (Get(signal.Row, "reset_epoch") != null) Caption(panel, ResetText(Get(signal.Row, "reset_epoch")));
            // The task's machine takes precedence over the alert row's.
            var machineId = S(Get(signal.Task, "machine") ?? Get(signal.Row, "machine"));
            // Matches a machine by bare id, by scope-prefixed id, or by a title equal to the shown
            // place.
            var machine = HouseViewMachines.Find(m => S(Get(m.Data, "id")) == machineId || S(Get(m.Data, "id")) == houseAlertScope + ":" + machineId || HouseMachineTitle(m) == signal.Place);
            if (machine != null) ActionButton(panel, T("Abrir ficha da máquina", "Open machine profile", "マシンの詳細を開く"), delegate { if (sourcePopover != null) sourcePopover.Close(); OpenHouseProfile(machine); });
            // Only running and queued signals offer a jump to the matching view.
            var destination = signal.Phase == AlertPhase.Assigned ? "activities" : signal.Phase == AlertPhase.Queued ? "queue" : null;
            if (destination != null) ActionButton(panel, RailLabel(destination), delegate { if (sourcePopover != null) sourcePopover.Close(); NavigateHouse(destination); });
            return true;
        }
        void CaptureHouseQA(string name)
        {
            // Records each capture's file name with the SHA-256 of its PNG as lowercase hex
            // without dashes.
            CapturePanel(name); var file = name + ".png"; using (var sha = SHA256.Create()) using (var stream = File.OpenRead(Path.Combine(qaDirectory, file))) qaHouseCaptures.Add(file, BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant());
        }
        /// <summary>
        /// Runs a temporary source through a detailed feed, a basic feed, a detailed feed again and
        /// then a completed task. It checks that the alert's signal is keyed "sourceId:alertId", is
        /// Assigned, red and placed on its worker, and is gone after the basic feed and after
        /// completion. The finally block removes the source and restores the "all" filter.
        /// </summary>
        void QaHouseAlertSource()
        {
            var qaSource = new Source { Id = "qa-guardian-source", Name = "QA Guardian", Stamp = Now, Error = "" };
            var taskId = new string('t', 82) + "-token";
            var task = new Dictionary<string, object> { { "id", taskId }, { "status", "running" }, { "machine", "qa-worker" } };
            var alert = new Dictionary<string, object> { { "id", "qa-assigned" }, { "type", "overload" }, { "severity", "critical" }, { "task_id", taskId }, { "machine", "qa-worker" } };
            sources.Add(qaSource); sourceFilter = qaSource.Id; RebuildGroups();
            try
            {
                RememberSummaryTelemetry(qaSource, Program.Json.Serialize(new { version = "fenvebex-machines-feed/1", level = "detailed", dashboard = new { queue = new[] { task }, alerts = new[] { alert }, history = new object[0] } }));
                PrepareHouseAlertScene(houseAlertScene);
                HouseSignal signal;
                // Red is expected because the alert's severity is "critical".
                var linked = houseSignals.TryGetValue(qaSource.Id + ":qa-assigned", out signal) && signal.Phase == AlertPhase.Assigned && signal.Place == "qa-worker" && HouseAlertTone(signal.Row) == red;
                RememberSummaryTelemetry(qaSource, "{\"version\":\"fenvebex-machines-feed/1\",\"level\":\"basic\"}");
                PrepareHouseAlertScene(houseAlertScene);
                linked &= !houseSignals.ContainsKey(qaSource.Id + ":qa-assigned") && !houseAlertKnown;
                RememberSummaryTelemetry(qaSource, Program.Json.Serialize(new { version = "fenvebex-machines-feed/1", level = "detailed", dashboard = new { queue = new[] { task }, alerts = new[] { alert }, history = new object[0] } }));
                PrepareHouseAlertScene(houseAlertScene);
                // The completed task now appears only in history, with no alert, so the second
                // pass of the reconcile treats the signal as resolved.
                task["status"] = "completed"; RememberSummaryTelemetry(qaSource, Program.Json.Serialize(new { version = "fenvebex-machines-feed/1", level = "detailed", dashboard = new { queue = new object[0], history = new[] { task } } })); PrepareHouseAlertScene(houseAlertScene); Check230("400_guardian_external_source_keeps_scoped_lifecycle", linked && !houseSignals.ContainsKey(qaSource.Id + ":qa-assigned"));
            }
            finally { sources.Remove(qaSource); summarySourceTelemetry.Remove(qaSource.Id); sourceFilter = "all"; RebuildGroups(); }
        }
        /// <summary>
        /// For each filter key, Atlas must match its own field value and fail on "No match", and
        /// the same goes for search. The list is then grouped by machine and the Atlas group folded
        /// through its hit, and the folded capture must not show the hidden row's tooltip.
        /// </summary>
        void QaHouseListActions()
        {
            var options = HouseListPreference(); var atlas = HouseListRows().Find(row => row.Place == "Atlas"); var filtered = atlas != null;
            if (atlas != null) foreach (var key in HouseFilterKeys)
                {
                    var value = atlas.Field(key); options.Filters[key] = value; filtered &= value.Length > 0 && HouseListMatches(atlas, options, ""); options.Filters[key] = "No match"; filtered &= !HouseListMatches(atlas, options, ""); options.Filters.Remove(key);
                }
            options.Search = "pacote"; filtered &= atlas != null && HouseListMatches(atlas, options, ""); options.Search = "No match"; filtered &= atlas != null && !HouseListMatches(atlas, options, ""); options.Search = ""; options.Group = "machine";
            CapturePanel("304-list-group");
            var fold = hits.Find(h => h.Kind == "house-list-fold:Atlas"); ClickHit(fold); CapturePanel("304-list-folded");
            Check230("304_list_filters_and_groups", filtered && fold != null && options.Collapsed.Contains("Atlas") && !tips.Exists(t => t.Text.Contains("Verificar pacote")));
            houseListOptions.Remove("queue");
        }
        /// <summary>
        /// True when the house shell shows in full size with a rail hit for every view, and no
        /// compact, menu, legacy, select, group or summary hits and no group or ring bounds remain.
        /// </summary>
        bool QaOnlyCurrentHouseShell() { return ShowHouse && !compact && Array.TrueForAll(RailViews, view => hits.Exists(h => h.Kind == "rail:" + view)) && !hits.Exists(h => h.Kind == "compact" || h.Kind == "mode-menu" || h.Kind == "house-legacy" || h.Kind == "select" || h.Kind.StartsWith("group:", StringComparison.Ordinal) || h.Kind.StartsWith("summary:", StringComparison.Ordinal)) && groupBounds.Count == 0 && ringBounds.Count == 0; }
    }
}
