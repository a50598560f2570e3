/*
 * Builds the dashboard's main panel: window mode switching, a left navigation column, a machine
 * detail area and a work column with queue, history, alerts and hourly agent tabs. DrawPanel220
 * lays out the columns from the logical size LW/LH and records their bounds, then DrawWork and
 * DrawAgentsHourly paint rows from dashboardData. While painting, each clickable area is added to
 * hits and each hover text to tips. HandlePanelClick later reads a hit's Kind string to flip state
 * such as workView, workScroll, workFocused or graph24h and then calls Invalidate, so the next
 * paint shows the change. The remaining helpers turn telemetry values into short localized text
 * for machines, GPUs and services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex
{
    internal sealed partial class Dashboard : Form
    {
        // Task-report rows by id, rebuilt on every paint of the history cards.
        private readonly Dictionary<string, object> reportRows = new Dictionary<string, object>();
        /// <summary>
        /// Switches between strip, panel and full-screen dashboard, then saves settings and
        /// repaints. The order matters: fullscreen is left before entering a new mode, and the
        /// window is un-maximized before its bounds are captured.
        /// </summary>
        private void SetPanelMode(string mode)
        {
            bool leftFullscreen = false;
            // Any mode other than dashboard becomes "panel", unless the legacy layout is on and
            // "strip" was asked for. For example, "strip" without qaLegacyLayout becomes "panel".
            if (mode != "dashboard")
            {
                if (!qaLegacyLayout || mode != "strip") mode = "panel";
            }
            if (mode != "dashboard" && WindowState == FormWindowState.Maximized)
                WindowState = FormWindowState.Normal;
            // Leaving fullscreen puts back the bounds saved on entry. changingBounds stays set
            // only while Bounds is assigned, and the try/finally clears it even if that assignment
            // throws.
            if (dashboardFullscreen && mode != "dashboard")
            {
                dashboardFullscreen = false;
                changingBounds = true;
                try { Bounds = dashboardRestore; }
                finally { changingBounds = false; }
                leftFullscreen = true;
            }
            // Entering fullscreen from strip first sets the panel size, so the saved restore
            // bounds are a panel window rather than a strip.
            if (mode == "dashboard" && !dashboardFullscreen)
            {
                if (compact)
                {
                    compact = false;
                    ResizeDashboard();
                }
                // Bounds is read only after un-maximizing, so dashboardRestore holds the
                // normal-state rectangle.
                if (WindowState == FormWindowState.Maximized)
                    WindowState = FormWindowState.Normal;
                dashboardRestore = Bounds;
                dashboardFullscreen = true;
                compact = false;
                panelMode = mode;
                // The window fills the working area of the screen it is on, which leaves the
                // taskbar uncovered. SWP_NOZORDER and SWP_NOACTIVATE keep its stacking order and
                // focus unchanged.
                Rectangle area = Screen.FromHandle(Handle).WorkingArea;
                SetWindowPos(Handle, IntPtr.Zero, area.X, area.Y, area.Width,
                             area.Height, SWP_NOZORDER | SWP_NOACTIVATE);
            }
            else
            {
                // This branch also runs when "dashboard" is chosen while already fullscreen. In
                // that case compact becomes false and ResizeDashboard still runs.
                compact = mode == "strip";
                panelMode = mode;
                // After leaving fullscreen for a panel, the restored bounds are already right, so
                // the resize is skipped. A strip still resizes because it must shrink.
                if (!leftFullscreen || compact) ResizeDashboard();
            }
            RoundedRegion();
            SaveSettings();
            Invalidate();
        }

        /// <summary>
        /// Opens the mode menu at the clicked rectangle. Each entry calls SetPanelMode, which saves
        /// and repaints.
        /// </summary>
        private void ChoosePanelMode(RectangleF anchor)
        {
            ContextMenuStrip m = NewMenu(false);
            // Strip exists only in the legacy layout; elsewhere SetPanelMode would give a panel.
            if (qaLegacyLayout) AddMenu(m, T("Faixa", "Strip", "コンパクト"),
                    delegate { SetPanelMode("strip"); });
            AddMenu(m, T("Painel", "Panel", "パネル"),
                    delegate { SetPanelMode("panel"); });
            AddMenu(m, T("Tela cheia / Dashboard", "Full screen / Dashboard", "全画面 / ダッシュボード"),
                    delegate { SetPanelMode("dashboard"); });
            ShowMenu(m, anchor);
        }

        private bool HomeDashboard
        {
            // Only the "all" and "home" source filters count as the home view. The Claude warning
            // and the work column show their content only there.
            get { return sourceFilter == "all" || sourceFilter == "home"; }
        }

        /// <summary>
        /// For "cpu", it first tries the cores in use over the total, with the localized " of "
        /// joiner replaced by "/". For any other metric, it first tries used/total RAM. It falls
        /// back to the whole-number percent when the absolute form comes back as the "—"
        /// placeholder.
        /// </summary>
        private string NavigationValue(Machine machine, string metric)
        {
            if (metric == "cpu")
            {
                string cores = Absolute(Get(machine.Data, "cpu_nucleos_usados"),
                                        Get(machine.Data, "cpu_nucleos_total"), "")
                    .Replace(T(" de ", " of ", " / "), "/");
                if (cores != "—") return cores;
            }
            else
            {
                string memory = ShortMemory(Get(machine.Data, "ram_usada_gb"),
                                            Get(machine.Data, "ram_total_gb"));
                if (memory != "—") return memory;
            }
            return Number(Get(machine.Data, metric == "cpu" ? "cpu_pct" : "ram_pct"), "%");
        }

        private bool MeasuredGpuValue(object value)
        {
            // N gets NaN as its fallback, so a value it cannot read counts as unmeasured, and so
            // do null and infinities.
            double number = N(value, double.NaN);
            return value != null && !double.IsNaN(number) && !double.IsInfinity(number);
        }

        /// <summary>
        /// Joins the measured GPU facts with " · ". The full form keeps decimals and a temperature
        /// label; the short form rounds, so a gpu_pct of 37.6 gives "GPU 38%". When only one of
        /// used or total VRAM is known, that one is shown with its own suffix. When nothing is
        /// measured, a single "not measured" text is returned instead of an empty string.
        /// </summary>
        private string GpuMetaLine(Machine machine, bool full)
        {
            object gpuPercent = Get(machine.Data, "gpu_pct");
            object used = Get(machine.Data, "gpu_vram_usada_gb");
            object total = Get(machine.Data, "gpu_vram_total_gb");
            object temperature = Get(machine.Data, "gpu_c");
            List<string> parts = new List<string>();
            if (MeasuredGpuValue(gpuPercent))
                parts.Add("GPU " + (full ? DecimalNumber(gpuPercent) : Number(gpuPercent, "")) + "%");
            bool hasUsed = MeasuredGpuValue(used);
            bool hasTotal = MeasuredGpuValue(total);
            if (hasUsed && hasTotal)
                parts.Add(full ? VramAbsolute(machine) : "VRAM " + ShortMemory(used, total));
            else if (hasUsed)
                parts.Add("VRAM " + (full ? DecimalNumber(used) : Number(used, "")) +
                          T(" GB em uso", " GB used", " GB 使用中"));
            else if (hasTotal)
                parts.Add("VRAM " + (full ? DecimalNumber(total) : Number(total, "")) +
                          T(" GB total", " GB total", " GB 合計"));
            if (MeasuredGpuValue(temperature))
                parts.Add((full ? T("Temperatura ", "Temperature ", "温度 ") : "") +
                          (full ? DecimalNumber(temperature) : Number(temperature, "")) + " °C");
            return parts.Count == 0
                ? T("GPU · sem medição", "GPU · not measured", "GPU · 未計測")
                : string.Join(" · ", parts.ToArray());
        }

        private string Number(object value, string unit)
        {
            // A missing value is the "—" placeholder. Others are whole numbers in the invariant
            // culture plus the unit: 36.4 with "%" gives "36%".
            if (value == null) return "—";
            return N(value, 0).ToString("0", CultureInfo.InvariantCulture) + unit;
        }

        /// <summary>
        /// Rounds both values to whole numbers: used 7.6 and total 31.8 give "8/32 GB". If either
        /// one is missing, the result is "—".
        /// </summary>
        private string ShortMemory(object used, object total)
        {
            if (used == null || total == null) return "—";
            double u = N(used, 0), t = N(total, 0);
            return u.ToString("0", CultureInfo.InvariantCulture) + "/" +
                   t.ToString("0", CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>
        /// Turns an epoch into a return time, adding the day only when it is not today. For
        /// example, "back today 14:30" or "back 03/05 14:30". The "/" in the format is a custom
        /// date separator, so the current culture's separator is used.
        /// </summary>
        private string ResetText(object epochValue)
        {
            DateTime? reset = LocalReset(N(epochValue, 0));
            if (reset == null)
                return T("volta sem previsão", "return unknown", "再開時刻不明");
            DateTime local = reset.Value;
            string day = local.Date == DateTime.Now.Date ? T("volta hoje ", "back today ", "本日再開 ")
                         : T("volta ", "back ", "再開 ") + reset.Value.ToString("dd/MM ");
            return day + reset.Value.ToString("HH:mm");
        }

        /// <summary>
        /// Returns an empty string unless the home view is active and every Claude account is
        /// limited. When queued work is being sent to Codex, a routing note is added.
        /// </summary>
        private string ClaudeWarning()
        {
            object claude = Get(dashboardData, "claude");
            if (!HomeDashboard || !B(Get(claude, "all_limited"))) return "";
            return T("Claude: todas no limite · ", "Claude: all accounts limited · ",
                     "Claude: 全アカウント上限 · ") + ResetText(Get(claude, "reset_epoch")) +
                   (B(Get(claude, "codex_routed")) ? T(" · fila → Codex", " · queue → Codex",
                                                  " · キュー → Codex") : "");
        }

        // Columns of the last legacy paint in logical units; the wheel routing reads them. The work
        // column shows workView (queue, history, alerts or agents_hourly) with its filters and
        // scroll, and workFocused puts it in place of the detail. graph24h switches the history
        // graphs from 30 minutes to 24 hours.
        private RectangleF navBounds, detailBounds, workBounds;
        private string workView = "queue", queueFilter = "all", queueEngine = "all";
        private int workScroll;
        private bool workFocused, graph24h;

        private void DrawPanel220(Graphics g)
        {
            // The tab strip starts at x=408 and runs to the right padding. The focus button needs
            // more than 120 units, and the mode menu needs at least 274, so narrow windows drop
            // the menu first.
            RectangleF views = new RectangleF(408, 130, Math.Max(0f, LW - Pad * 2 - 396), 26);
            if (views.Width > 120)
            {
                RectangleF work = new RectangleF(views.X, views.Y, Math.Min(146, views.Width), 26);
                Fill(g, work, workFocused ? Color.FromArgb(46, 73, 86) : Color.FromArgb(36, 49, 67), 6);
                CenterLabel(g, T("Fila e atividades", "Queue and activity", "キュー・履歴"), small, cyan, work);
                hits.Add(new Hit { Bounds = work, Kind = "work-focus" });
                if (views.Width >= 274)
                {
                    RectangleF mode = new RectangleF(views.Right - 120, views.Y, 120, 26);
                    Fill(g, mode, Color.FromArgb(36, 49, 67), 6);
                    CenterLabel(g, panelMode == "dashboard" ? "Dashboard ▾" : T("Painel ▾", "Panel ▾", "パネル ▾"), small, ink, mode);
                    hits.Add(new Hit { Bounds = mode, Kind = "mode-menu" });
                }
            }
            // The navigation column is a quarter of the width, held between 230 and 350. For
            // example, LW 1200 gives 294.
            float navWanted = Math.Max(230f, Math.Min(350f, LW * 0.245f));
            navBounds = new RectangleF(Pad, 164, navWanted, Math.Max(80, LH - 164 - Pad));
            DrawNavigation(g, navBounds);

            float detailWidth = LW - navBounds.Right - 16 - Pad;
            // The work column appears beside the detail only when the detail would be at least 950
            // wide. It takes 34% of that width, held between 330 and 460: 1000 gives 340.
            // Otherwise, a focused work view takes over the detail rectangle, and workBounds is
            // empty when it is not focused.
            bool splitWork = detailWidth >= 950;
            float workWanted = splitWork ? Math.Max(330f, Math.Min(460f, detailWidth * 0.34f)) : 0f;
            detailBounds = new RectangleF(navBounds.Right + 16, navBounds.Y,
                detailWidth - (splitWork ? workWanted + 16 : 0), navBounds.Height);
            workBounds = splitWork ? new RectangleF(detailBounds.Right + 16, navBounds.Y, workWanted,
                navBounds.Height) : workFocused ? detailBounds : RectangleF.Empty;
            if (machines.Count > 0 || GroupSummarySelected)
            {
                // The selected machine is looked up by id, falling back to the first machine. m
                // can be null when a group summary is selected and there are no machines.
                Machine m = machines.Find(delegate(Machine item)
                { return S(Get(item.Data, "id")) == selected; }) ??
                    (machines.Count > 0 ? machines[0] : null);
                // In single-column mode a focused work view replaces the detail, so the detail is
                // not drawn underneath it.
                if (splitWork || !workFocused) DrawDetail(g, m, detailBounds);
            }
            else if (!workFocused)
                LabelVar(g, T("Nenhuma máquina disponível neste grupo", "No machines available in this group", "このグループにマシンはありません"), normal, muted, detailBounds.X + 12, detailBounds.Y + 16, detailBounds.Width - 24);
            if (splitWork || workFocused) DrawWork(g, workBounds);
        }

        /// <summary>
        /// Any key that is not queue, history or alerts is titled as the hourly agents view.
        /// </summary>
        private string WorkTitle(string key)
        {
            switch (key)
            {
                case "queue": return T("Fila", "Queue", "キュー");
                case "history": return T("Hoje", "Today", "本日");
                case "alerts": return T("Alertas", "Alerts", "警告");
                default: return T("Agentes/h", "Agents/h", "時間別");
            }
        }

        private string TaskState(string key)
        {
            switch (key)
            {
                case "running": return T("Rodando", "Running", "実行中");
                case "queued": return T("Na fila", "Queued", "待機中");
                case "paused": return T("Pausada", "Paused", "一時停止");
                case "quota": return T("Esperando cota", "Quota wait", "使用枠待ち");
                case "publishing": return T("Publicando", "Publishing", "公開中");
                case "completed": return T("Concluída", "Completed", "完了");
                case "published": return T("Publicada", "Published", "公開済み");
                case "review": return T("Em revisão", "In review", "レビュー中");
                case "error": return T("Erro", "Error", "エラー");
                case "cancelled": return T("Cancelada", "Cancelled", "キャンセル");
                default: return T("Desconhecido", "Unknown", "不明");
            }
        }

        private string AlertTitle(object row)
        {
            switch (S(Get(row, "type")))
            {
                case "no_heartbeat": return T("Sem pulso recente", "No recent heartbeat", "最近の応答なし");
                case "brake": return T("Freio ativo", "Brake active", "ブレーキ有効");
                case "quota": return T("Esperando cota", "Waiting for quota", "使用枠待ち");
                case "long_task": return T("Tarefa longa · mais de 8 horas", "Long task · over 8 hours", "長時間タスク · 8時間超");
            }
            string label = S(Get(row, "label"));
            return label.Length > 0 ? label : T("Alerta", "Alert", "警告");
        }

        private string AlertMetadata(object row)
        {
            string kind = S(Get(row, "type"));
            string label = S(Get(row, "label"));
            // Quota and long-task alerts, or any alert carrying a task_id, are task alerts, and
            // their label is put before the machine name. For example, a quota alert labelled
            // "build" on "vps" with no reset gives "build · VPS".
            bool taskAlert = kind == "quota" || kind == "long_task" ||
                             S(Get(row, "task_id")).Length > 0;
            return (taskAlert && label.Length > 0 ? label + " · " : "") + MachineName(Get(row, "machine")) +
                   (Get(row, "reset_epoch") == null ? "" : " · " + ResetText(Get(row, "reset_epoch")));
        }

        /// <summary>
        /// Summaries arrive with Portuguese status prefixes. A known prefix, matched ordinally, is
        /// replaced with the localized one, and the rest is kept. For example, in English
        /// "Cancelada · timeout" becomes "Cancelled · timeout". Unknown summaries pass through
        /// unchanged.
        /// </summary>
        private string TaskSummary(object row)
        {
            string summary = S(Get(row, "summary"));
            string[] prefixes = { "Concluída · ", "Cancelada · ",
                                  "Encerrada com erro · " };
            string[] localized = { T("Concluída · ", "Completed · ", "完了 · "),
                                   T("Cancelada · ", "Cancelled · ", "キャンセル · "),
                                   T("Encerrada com erro · ", "Ended with error · ", "エラーで終了 · ") };
            for (int i = 0; i < prefixes.Length; i++)
                if (summary.StartsWith(prefixes[i], StringComparison.Ordinal))
                    return localized[i] + summary.Substring(prefixes[i].Length);
            return summary;
        }

        /// <summary>
        /// Two internal machine ids get display names, and "vps" is shown in capitals. Other names
        /// pass through, and an empty name becomes a localized "location unknown".
        /// </summary>
        private string MachineName(object value)
        {
            string name = S(value);
            if (name == "desktop") return "Atlas";
            if (name == "msi") return "Kumo";
            if (name == "vps") return "VPS";
            return name.Length > 0 ? name : T("Local desconhecido", "Location unknown", "場所不明");
        }

        /// <summary>
        /// Quota and paused share amber. Any state not listed, including running or queued, is
        /// drawn cyan.
        /// </summary>
        private Color TaskColor(string state)
        {
            switch (state)
            {
                case "completed": return green;
                case "quota":
                case "paused": return amber;
                case "error": return red;
                default: return cyan;
            }
        }

        /// <summary>
        /// Only the queue view is filtered. A row is kept when its status matches queueFilter and
        /// its engine matches queueEngine, and "all" matches anything. History and alerts rows come
        /// back as stored.
        /// </summary>
        private List<object> WorkRows()
        {
            var rows = Arr(Get(dashboardData, workView));
            if (workView == "queue")
                rows = rows.FindAll(delegate(object row)
                {
                    return (queueFilter == "all" || S(Get(row, "status")) == queueFilter) &&
                           (queueEngine == "all" || S(Get(row, "engine")) == queueEngine);
                });
            return rows;
        }

        /// <summary>
        /// Accepts only absolute https URLs on port 443 with no user info, on one of three fixed
        /// hosts, whose path starts with "/relatorios/". Both painting and clicking check it.
        /// </summary>
        private bool SafeReport(string value)
        {
            Uri u; if (!Uri.TryCreate(value, UriKind.Absolute, out u)) return false;
            if (u.Scheme != "https" || u.UserInfo.Length != 0 || u.Port != 443) return false;
            if (u.Host != "status.example" && u.Host != "dash.reports.example" && u.Host != "reports.example")
                return false;
            return u.AbsolutePath.StartsWith("/relatorios/", StringComparison.Ordinal);
        }

        private void WorkFilter(RectangleF anchor)
        {
            ContextMenuStrip m = NewMenu(false);
            // Changing a filter resets scroll so the shorter list starts at the top.
            foreach (string state in new[] { "all", "running", "queued", "paused", "quota", "publishing" })
            { AddMenu(m, state == "all" ? T("Todos os estados", "All states", "全状態") : TaskState(state),
                      delegate { queueFilter = state; workScroll = 0; Invalidate(); }); }
            m.Items.Add(new ToolStripSeparator());
            foreach (string engine in new[] { "all", "claude", "codex" })
            { AddMenu(m, engine == "all" ? T("Todos os motores", "All engines", "全エンジン") : engine,
                      delegate { queueEngine = engine; workScroll = 0; Invalidate(); }); }
            ShowMenu(m, anchor);
        }
        private void DrawWork(Graphics g, RectangleF b)
        {
            Fill(g, b, Color.FromArgb(22, 31, 45), 12);
            if (!HomeDashboard)
            {
                LabelVar(g, T("Selecione Casa para ver sua fila", "Select Home to see your queue", "自宅を選択してキューを表示"),
                         normal, muted, b.X + 12, b.Y + 18, b.Width - 24); return;
            }
            string[] views = { "queue", "history", "alerts", "agents_hourly" };
            // Four tabs share the width minus 12-unit side margins and three 6-unit gaps. For
            // example, a width of 400 gives tabs of 89.5.
            float tw = (b.Width - 24 - 6 * 3) / 4;
            for (int i = 0; i < views.Length; i++)
            {
                RectangleF t = new RectangleF(b.X + 12 + i * (tw + 6), b.Y + 12, tw, 28);
                Fill(g, t, workView == views[i] ? Color.FromArgb(38, 72, 88) : Color.FromArgb(32, 43, 59), 6);
                CenterLabel(g, WorkTitle(views[i]), small, workView == views[i] ? cyan : ink, t);
                hits.Add(new Hit { Bounds = t, Kind = "work-tab:" + views[i] });
            }
            LabelVar(g, T("SOMENTE LEITURA", "READ ONLY", "読み取り専用"), small, muted, b.X + 12, b.Y + 50, b.Width - 24);
            // reportRows is rebuilt from the rows painted in this pass, so ids from an earlier
            // view or scroll are dropped. The hourly view returns right after the clear, which
            // leaves the map empty.
            reportRows.Clear();
            if (workView == "agents_hourly")
            {
                DrawAgentsHourly(g, new RectangleF(b.X + 12, b.Y + 80, b.Width - 24, b.Height - 92));
                return;
            }
            List<object> rows = WorkRows();
            if (workView == "queue")
            {
                RectangleF filter = new RectangleF(b.Right - 156, b.Y + 45, 144, 27);
                Fill(g, filter, Color.FromArgb(37, 50, 69), 6);
                CenterLabel(g, T("Filtrar", "Filter", "絞り込み") + " ▾ · " + rows.Count, small, cyan, filter);
                hits.Add(new Hit { Bounds = filter, Kind = "work-filter" });
            }
            RectangleF body = new RectangleF(b.X + 8, b.Y + 80, b.Width - 16,
                                             Math.Max(16, b.Height - 88));
            // Each view has a fixed row height: 86 for the queue, 84 for history and 72 for
            // alerts. The scroll math and the scrollbar both use it.
            int rowPitch = workView == "queue" ? 86 : (workView == "history" ? 84 : 72);
            // Scroll is clamped between 0 and the list height minus the body height. For example,
            // 10 queue rows make 860, and a 500-high body allows 0 to 360. The clamp also handles
            // a list that shrank since the last paint.
            workScroll = Math.Max(0, Math.Min(workScroll, Math.Max(0, rows.Count * rowPitch - (int)body.Height)));
            if (rows.Count == 0)
                LabelVar(g, dashboardData == null ? T("Aguardando telemetria…", "Waiting for telemetry…", "情報を待機中…")
                         : T("Nenhum registro neste filtro", "No entries for this filter", "この条件の記録はありません"),
                         normal, muted, body.X + 8, body.Y + 12, body.Width - 16);
            else
            {
                // The whole body is a hit, so clicks between rows are still taken by the work
                // column. HandlePanelClick reports "work-body" as handled.
                hits.Add(new Hit { Bounds = body, Kind = "work-body" });
                // Rows are clipped to the body so partly scrolled rows do not spill over the tabs.
                // The state is restored before the scrollbar is drawn.
                var old = g.Save(); g.SetClip(body, System.Drawing.Drawing2D.CombineMode.Intersect);
                for (int i = 0; i < rows.Count; i++)
                {
                    RectangleF r = new RectangleF(body.X, body.Y + i * rowPitch - workScroll, body.Width, rowPitch - 7);
                    // Rows entirely outside the visible body are skipped, so they add no hits or
                    // tips.
                    if (!r.IntersectsWith(body)) continue;
                    object row = rows[i]; string state = S(Get(row, "status")); Color c = TaskColor(state);
                    Fill(g, r, Color.FromArgb(29, 40, 57), 7); Fill(g, new RectangleF(r.X, r.Y, 3, r.Height), c, 2);
                    if (workView == "alerts")
                    {
                        string title = AlertTitle(row);
                        string meta = AlertMetadata(row);
                        // Only a severity of "error" is drawn red; any other or missing severity
                        // is drawn amber.
                        LabelVar(g, title, bold, Get(row, "severity") != null && S(Get(row, "severity")) == "error" ? red : amber,
                                 r.X + 10, r.Y + 8, r.Width - 20);
                        LabelVar(g, meta, small, muted, r.X + 10, r.Y + 31, r.Width - 20);
                        tips.Add(new TipHit { Bounds = RectangleF.Intersect(r, body), Text = title + " · " + meta });
                        continue;
                    }
                    LabelVar(g, S(Get(row, "name")), bold, ink, r.X + 10, r.Y + 7, r.Width - 20);
                    string taskMeta = S(Get(row, "engine")) + " · " + S(Get(row, "account")) + " · " + MachineName(Get(row, "machine"));
                    LabelVar(g, taskMeta, small, muted, r.X + 10, r.Y + 27, r.Width - 20);
                    if (workView == "queue")
                    {
                        double secs = N(Get(row, "elapsed_s"), 0);
                        // Durations of an hour or more show in hours with one optional decimal, so
                        // 5400 s gives "1.5 h". Shorter ones show whole minutes, so 1500 s gives
                        // "25 min". No culture is passed, so the decimal mark follows the current
                        // culture.
                        string duration = secs >= 3600 ? (secs / 3600).ToString("0.#") + " h" : (secs / 60).ToString("0") + " min";
                        string detail = TaskState(state) + " · " + duration + (state == "quota" ? " · " + ResetText(Get(row, "reset_epoch")) : "");
                        LabelVar(g, detail, small, c, r.X + 10, r.Y + 48, r.Width - 20);
                    }
                    else
                    {
                        DateTime? finished = LocalReset(N(Get(row, "finished_epoch"), 0));
                        // The width is reduced by 112 to leave room for the report label placed 92
                        // units from the row's right edge.
                        LabelVar(g, (finished != null ? finished.Value.ToString("HH:mm") + " · " : "") +
                                 TaskState(state) + " · " + TaskSummary(row), small, c, r.X + 10, r.Y + 48, r.Width - 112);
                        string report = S(Get(row, "report_url"));
                        string rowId = S(Get(row, "id"));
                        // The report label shows when the row has an id or a URL that passes
                        // SafeReport. Hovering shows one tip for each of these.
                        if (rowId.Length > 0 || SafeReport(report)) LabelVar(g, T("Relatório ↗", "Report ↗", "詳細 ↗"), small, cyan, r.Right - 92, r.Y + 48, 82);
                        if (rowId.Length > 0)
                        {
                            // The row is stored under its id so the "task-report:" click can find
                            // it after painting. That hit covers only the visible part of the row.
                            reportRows[rowId] = row;
                            hits.Add(new Hit { Bounds = RectangleF.Intersect(r, body),
                                                Kind = "task-report:" + rowId });
                            tips.Add(new TipHit { Bounds = RectangleF.Intersect(r, body),
                                                   Text = T("Ver relatório operacional", "View operational report", "運用レポートを表示") });
                        }
                        if (SafeReport(report))
                        {
                            tips.Add(new TipHit { Bounds = RectangleF.Intersect(r, body),
                                                   Text = T("Abrir relatório", "Open report", "レポートを開く") });
                            hits.Add(new Hit { Bounds = RectangleF.Intersect(r, body), Kind = "report:" + report });
                        }
                    }
                }
                g.Restore(old);
                if (rows.Count * rowPitch > body.Height)
                {
                    // The thumb is the body height scaled by the visible fraction, with a minimum
                    // of 20. With a 500 body and 860 of rows, it is about 291. Its offset maps
                    // workScroll over the remaining track.
                    float thumb = Math.Max(20, body.Height * body.Height / (rows.Count * rowPitch));
                    Fill(g, new RectangleF(body.Right - 3, body.Y + workScroll * (body.Height - thumb) / Math.Max(1, rows.Count * rowPitch - body.Height), 3, thumb), muted, 1);
                }
            }
        }
        /// <summary>
        /// Draws stacked hourly bars for the last 24 hours, with Claude in cyan at the bottom and
        /// Codex in purple above. Each bar gets a tooltip with its hour and both counts.
        /// </summary>
        private void DrawAgentsHourly(Graphics g, RectangleF b)
        {
            List<object> rows = Arr(Get(dashboardData, "agents_hourly"));
            LabelVar(g, T("PICO OBSERVADO POR HORA · 24 H", "OBSERVED PEAK PER HOUR · 24 H", "時間別の観測ピーク · 24時間"), bold, ink, b.X, b.Y, b.Width);
            if (rows.Count == 0)
            {
                LabelVar(g, T("Histórico ainda não coletado", "History not collected yet", "履歴は未収集です"), small, muted, b.X, b.Y + 32, b.Width);
                return;
            }
            // The maximum starts at 1, so an all-zero day never divides by zero. Each bar is
            // scaled against the largest row total or stacked Claude + Codex sum.
            double max = 1;
            // A row's "total" can raise the scale above claude + codex, so stacked bars may then
            // stay below full height.
            foreach (object row in rows) max = Math.Max(max, Math.Max(N(Get(row, "total"), 0), N(Get(row, "claude"), 0) + N(Get(row, "codex"), 0)));
            float plotH = Math.Max(45, Math.Min(240, b.Height - 100));
            // There are always at least 24 slots, so a short list does not give wide bars. Extra
            // rows beyond 24 narrow the slots.
            float cell = (b.Width - 8) / Math.Max(24, rows.Count);
            foreach (object row in rows)
            {
                // Slots are counted back from the start of the current hour: that hour goes to
                // slot 23, and the hour 23 hours earlier goes to slot 0. Rows with no hour or
                // outside that window are skipped.
                double hourEpoch=N(Get(row,"hour_epoch"),0), start=Math.Floor(Now/3600)*3600;
                int idx=(int)((hourEpoch-(start-3600L*23))/3600); if(hourEpoch<=0||idx<0||idx>23)continue;
                float claudeHeight=(float)(N(Get(row,"claude"),0)/max*plotH), codexHeight=(float)(N(Get(row,"codex"),0)/max*plotH);
                float x=b.X+4+idx*cell;
                Fill(g,new RectangleF(x,b.Y+plotH+48-claudeHeight,Math.Max(2,cell-3),claudeHeight),cyan,1);
                Fill(g,new RectangleF(x,b.Y+plotH+48-claudeHeight-codexHeight,Math.Max(2,cell-3),codexHeight),purple,1);
                tips.Add(new TipHit{Bounds=new RectangleF(x,b.Y+40,cell,plotH+12),Text=(LocalReset(N(Get(row,"hour_epoch"),0))!=null?LocalReset(N(Get(row,"hour_epoch"),0)).Value.ToString("HH:mm"):"—")+" · "+T("Pico observado","Observed peak","観測ピーク")+" · Claude "+S(Get(row,"claude"))+" · Codex "+S(Get(row,"codex"))});
            }
            // The legend's x offset is the width of "Claude · Codex" minus that of "Codex". This
            // places the purple "Codex" exactly where it would fall in the joined text.
            float legend = g.MeasureString("Claude · Codex", small).Width - g.MeasureString("Codex", small).Width;
            Label(g, "Claude ·", small, cyan, b.X, b.Y + plotH + 64, legend); LabelVar(g, "Codex", small, purple, b.X + legend, b.Y + plotH + 64, b.Width - legend);
        }

        /// <summary>
        /// Returns true when the hit belongs to this panel. Hit kinds carry their argument after a
        /// prefix, which is cut off by its length: 12 for "task-report:", 9 for "work-tab:" and 7
        /// for "report:".
        /// </summary>
        private bool HandlePanelClick(Hit hit)
        {
            if (hit.Kind == "graph-range") { graph24h = !graph24h; Invalidate(); return true; }
            if (hit.Kind.StartsWith("task-report:")) { OpenTaskReport(hit.Kind.Substring(12), hit.Bounds); return true; }
            // Toggling focus or switching tabs resets the scroll, since the new list has a
            // different length.
            if (hit.Kind == "work-focus") { workFocused = !workFocused; workScroll = 0; Invalidate(); return true; }
            if (hit.Kind == "mode-menu") { ChoosePanelMode(hit.Bounds); return true; }
            if (hit.Kind.StartsWith("work-tab:")) { workView = hit.Kind.Substring(9); workScroll = 0; Invalidate(); return true; }
            if (hit.Kind == "work-filter") { WorkFilter(hit.Bounds); return true; }
            if (hit.Kind.StartsWith("report:"))
            {
                string url = hit.Kind.Substring(7);
                // The URL is checked again at click time. In test mode the click is taken but
                // nothing is started. Otherwise the URL opens through the shell, which uses the
                // default browser.
                if (!test && SafeReport(url))
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            return hit.Kind == "work-body";
        }

        /// <summary>
        /// The English "state" key is read first, with "estado" as the fallback. Sleeping and
        /// loaded win over the online flag; then a missing flag means unmeasured and false means
        /// unavailable.
        /// </summary>
        private string ServiceState(object service)
        {
            string value = S(Get(service, "state"));
            if (value.Length == 0) value = S(Get(service, "estado"));
            if (value == "sleeping") return T("Dormindo · sob demanda", "Sleeping · on demand", "スリープ · 必要時");
            if (value == "loaded") return T("Carregado", "Loaded", "ロード済み");
            if (Get(service, "online") == null)
                return T("Sem medição", "Unknown", "未計測");
            if (!B(Get(service, "online")))
                return T("Indisponível", "Unavailable", "利用不可");
            return T("Ligado", "Online", "稼働中");
        }

        /// <summary>
        /// With a known total it shows "Slots used/total", where a missing used count shows "—".
        /// With only a used count, the suffix tells whether the limit was never configured or just
        /// not measured.
        /// </summary>
        private string ServiceSlots(object service)
        {
            object used = Get(service, "slots_usados");
            object total = Get(service, "slots_total");
            if (total != null)
                return T("Vagas ", "Slots ", "枠 ") + Number(used, "") + "/" +
                       Number(total, "");
            if (used != null)
                return T("Ocupados ", "Occupied ", "使用中 ") + Number(used, "") +
                    (S(Get(service, "capacity_policy")) == "unconfigured"
                        ? T(" · sem limite configurado", " · no configured limit", " · 上限未設定")
                        : T(" · limite não medido", " · limit unknown", " · 上限未計測"));
            return T("Ocupação não medida", "Occupancy not measured", "使用数未計測");
        }

        /// <summary>
        /// Model and occupant list each fall back to a Portuguese key, and the occupants one is
        /// used only when the English key is null. Occupants may be plain strings or objects named
        /// by name, label or inquilino. At most 8 are listed, and empty names are skipped.
        /// </summary>
        private string ServiceOccupancy(object service)
        {
            string model = S(Get(service, "model"));
            if (model.Length == 0) model = S(Get(service, "modelo"));
            List<string> tenants = new List<string>();
            foreach (object item in Arr(Get(service, "occupants") ?? Get(service, "ocupantes")))
            {
                string text = item as string;
                if (text == null)
                {
                    text = S(Get(item, "name"));
                    if (text.Length == 0) text = S(Get(item, "label"));
                    if (text.Length == 0) text = S(Get(item, "inquilino"));
                }
                if (!string.IsNullOrEmpty(text) && tenants.Count < 8) tenants.Add(text);
            }
            return (model.Length == 0 ? "" : T("Modelo: ", "Model: ", "モデル: ") + model) +
                   (tenants.Count == 0 ? "" : (model.Length > 0 ? " · " : "") +
                   T("Em uso: ", "In use: ", "使用中: ") +
                   string.Join(", ", tenants.ToArray()));
        }

        /// <summary>
        /// Each service counts 62 when it has a model or occupant line and 43 otherwise.
        /// </summary>
        private int ServiceRowsHeight(Machine m)
        {
            int h = 0;
            foreach (object service in Arr(Get(m.Data, "servicos")))
                h += ServiceOccupancy(service).Length > 0 ? 62 : 43;
            return h;
        }

        private string ServicePolicy(object service)
        {
            if (S(Get(service, "policy")) == "always_hot")
                return T("Sempre quente", "Always warm", "常時待機");
            if (S(Get(service, "policy")) == "on_demand")
                return T("Sob demanda · cache RAM", "On demand · RAM cache", "必要時 · RAMキャッシュ");
            return "";
        }

        /// <summary>
        /// Works out how large a gap between samples counts as a break. It takes the median spacing
        /// of increasing positive timestamps (the upper middle one for an even count), times 2.5,
        /// with a floor of 45 s in 30-minute mode or 180 s in 24-hour mode. For example, times 100,
        /// 110, 120 and 150 give gaps 10, 10 and 30, a median of 10, 25, and so 45.
        /// </summary>
        private double HistoryGap(List<object> rows)
        {
            var gaps = new List<double>();
            double previous = 0;
            foreach (object row in rows)
            {
                double t = N(Get(row, "t"), 0);
                if (t > 0 && previous > 0 && t > previous) gaps.Add(t - previous);
                if (t > 0) previous = t;
            }
            gaps.Sort();
            // With no usable gaps, the spacing is taken as 10 s, or 300 s for 24 hours. That gives
            // 45 or 750 after the floor.
            double medianGap = gaps.Count > 0 ? gaps[gaps.Count / 2] : (graph24h ? 300 : 10);
            return Math.Max(graph24h ? 180 : 45, medianGap * 2.5);
        }
    }
}
