/*
 * Renders the machine profile view of the dashboard form: a hero card with animated machine
 * artwork and live metrics, range buttons over line charts of sampled history, a hardware tile
 * grid with per-disk rows, and stacked lists of running, queued, historical, incident or finished
 * rows. While painting, DrawHouseProfileHero records each animated artwork rectangle in
 * houseAnimated. PaintHouseAnimation then repaints just those rectangles, plus the alert scene,
 * under the houseAnimationPaint flag. UpdateHouseTimer decides whether the animation timer runs
 * and at what interval. Chart data goes through ProfileHistory and ProfilePoint, which accept
 * samples either as positional lists or as keyed objects. CaptureLocalHouseProfile renders the
 * local machine's profile to a PNG and then restores the view fields it saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex {
    internal sealed partial class Dashboard : Form {
        /// <summary>
        /// Selected chart range. 0 is the 15-minute view and 168 is the 7-day view. Any other value
        /// is hours, and 24 gets its own line-gap limit in PlotProfileLine.
        /// </summary>
        private int houseProfileHours;
        // gerado_epoch of the applied home snapshot; Stale is measured from it.
        private double epoch;
        /// <summary>
        /// Its interval and enabled state are set only in UpdateHouseTimer, and it is disposed in
        /// DisposeHouse.
        /// </summary>
        private readonly System.Windows.Forms.Timer houseTimer = new System.Windows.Forms.Timer();
        // Animated art frames of the last paint, and whether the paint running now is a frame.
        private readonly List<HouseArtFrame> houseAnimated = new List<HouseArtFrame>();
        /// <summary>
        /// Set to true only around the Invalidate(dirty)/Update() pair in PaintHouseAnimation, and
        /// reset in a finally block even when that paint throws.
        /// </summary>
        private bool houseAnimationPaint;
        // Card fill, card edge and the window behind them; the heading and value fonts, in pixels
        // like the others.
        private static readonly Color HouseCard = Color.FromArgb(22, 31, 46), HouseBorder = Color.FromArgb(41, 56, 78), HouseBackground = Color.FromArgb(16, 21, 31);
        /// <summary>
        /// Both fonts are disposed in DisposeHouse, together with the timer.
        /// </summary>
        private readonly Font houseHeading = new Font("Segoe UI", 20F, FontStyle.Bold, GraphicsUnit.Pixel), houseValue = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Pixel);

        /// <summary>
        /// Below 614 px of width the artwork becomes an 80 px strip across the top with the text
        /// underneath. Otherwise it sits on the left, min(335, 41% of width) wide. For a 700 px
        /// hero that gives min(335, 287) = 287 px, and the text column starts 14 px to its right.
        /// </summary>
        private void DrawHouseProfileHero(Graphics g, Machine machine, RectangleF hero, RectangleF clip) {
            string state = HouseState(machine);
            Color tone = HouseStateColor(state);
            HouseFrame(g, hero, HouseCard, HouseBorder, 10F);
            bool narrow = hero.Width < 614F;
            RectangleF art = new RectangleF(hero.X + 1F, hero.Y + 1F,
                narrow ? hero.Width - 2F : Math.Min(335F, hero.Width * .41F),
                narrow ? 80F : hero.Height - 2F);
            DrawHouseArtwork(g, art, machine, state, tone);
            // Only states that animate, and only artwork that meets the current clip, are
            // recorded, so PaintHouseAnimation refreshes just frames that were actually drawn in
            // this paint.
            if (HouseAnimatedState(state) && art.IntersectsWith(clip)) {
                houseAnimated.Add(new HouseArtFrame { Bounds = art, Machine = machine, State = state, Tone = tone });
            }
            float infoX = narrow ? hero.X + 13F : art.Right + 14F;
            float infoW = hero.Right - infoX - 12F;
            float top = narrow ? art.Bottom : hero.Y;
            LabelVar(g, HouseMachineTitle(machine), houseHeading, ink, infoX, top + 9F, infoW);
            LabelVar(g, HouseDevice(machine), small, muted, infoX, top + 39F, infoW);
            LabelVar(g, HouseStateText(machine, state), bold, tone, infoX, top + 59F, infoW);
            // An offline machine shows a reason and read age in place of the metric tiles. Both
            // branches end with two chip rows, the second drawn with the flag set to true.
            if (state == "offline") {
                LabelVar(g, HouseOfflineReason(machine), normal, muted, infoX, top + 83F, infoW);
                LabelVar(g, HouseReadAge(machine), small, muted, infoX, top + 108F, infoW);
                DrawHouseConnectionChips(g, machine,
                    new RectangleF(infoX, top + 143F, infoW, 19F), false);
                DrawHouseConnectionChips(g, machine,
                    new RectangleF(infoX, top + 167F, infoW, 19F), true);
            } else {
                // Three tiles share the text width minus two 7 px gaps. With infoW 314, each tile
                // is (314 − 14) / 3 = 100 px wide, at offsets 0, 107 and 214.
                float tileWidth = (infoW - 14F) / 3F;
                HouseMetric(g, machine, "CPU", "cpu_pct", HouseBlue,
                    new RectangleF(infoX, top + 83F, tileWidth, 34F), false);
                HouseMetric(g, machine, "RAM", "ram_pct", purple,
                    new RectangleF(infoX + tileWidth + 7F, top + 83F, tileWidth, 34F), false);
                HouseMetric(g, machine, "GPU", "gpu_pct", cyan,
                    new RectangleF(infoX + (tileWidth + 7F) * 2F, top + 83F, tileWidth, 34F), false);
                // A missing uptime defaults to −1. When HouseAge returns empty text, the uptime
                // piece is passed as an empty string instead of a lone "Uptime " prefix.
                string age = HouseAge(N(Get(machine.Data, "uptime_s"), -1));
                LabelVar(g, string.Join(" · ", HouseText.FindAllNonEmpty(
                    HouseReadAge(machine), age.Length == 0 ? "" :
                    T("Ligado há ", "Uptime ", "稼働 ") + age, HouseBrake(machine))), small, muted,
                    infoX, top + 123F, infoW);
                DrawHouseConnectionChips(g, machine,
                    new RectangleF(infoX, top + 145F, infoW, 19F), false);
                DrawHouseConnectionChips(g, machine,
                    new RectangleF(infoX, top + 169F, infoW, 19F), true);
            }
        }

        /// <summary>
        /// A value that is present but not an IList yields null, because the cast applies to the
        /// first non-null key in each chain. If history_30m holds a non-list, historico is never
        /// tried. The 7-day range uses only profile_history_7d and returns null without it. Every
        /// other non-zero range tries profile_history_24h, then history_24h, history_30m and
        /// historico.
        /// </summary>
        private IList ProfileHistory(Machine machine, int hours) {
            object data = machine.Data;
            if (hours == 0) return (Get(data, "history_30m") ?? Get(data, "historico")) as IList;
            IList range = Get(data, hours == 168 ? "profile_history_7d" : "profile_history_24h") as IList;
            return range ?? (hours == 168 ? null : (Get(data, "history_24h") ??
                Get(data, "history_30m") ?? Get(data, "historico")) as IList);
        }

        /// <summary>
        /// Positional samples are read by index, with index 0 as the epoch. Keyed samples use
        /// ProfileShortHistoryKeys[metric], and for metric 0 they fall back to the "epoch" key.
        /// Anything missing or not numeric becomes NaN. For example, the list [t, 40, 60] read with
        /// metric 1 gives 40.
        /// </summary>
        private static double ProfilePoint(object point, int metric) {
            IList values = point as IList;
            object value = values == null ? Get(point, ProfileShortHistoryKeys[metric]) ?? (metric == 0 ? Get(point, "epoch") : null)
                : (values.Count > metric ? values[metric] : null);
            return N(value, double.NaN);
        }

        private void DrawProfileCharts(Graphics g, Machine machine, RectangleF body, RectangleF clip, int columns) {
            for (int index = 0; index < ProfileHours.Length; index++) {
                int hours = ProfileHours[index];
                // Range buttons are 54 px wide on a 59 px pitch.
                RectangleF rect = new RectangleF(body.X + index * 59, body.Y, 54, 26);
                if (!rect.IntersectsWith(clip)) continue;
                HouseButton(g, rect, "profile-hours:" + hours, hours == 0 ? "15 min" : hours == 168 ? "7 d" : hours + " h", houseProfileHours == hours);
                // This shrinks the newest entry in hits, which HouseButton is relied on to have
                // just added, to the part of the button inside the clip.
                hits[hits.Count - 1].Bounds = RectangleF.Intersect(rect, clip);
            }
            IList history = ProfileHistory(machine, houseProfileHours);
            double end = Now;
            // The window ends at Now and spans 900 s in the 15-minute view, otherwise hours ×
            // 3600. For example, the 24 h view covers the last 86,400 s.
            double start = end - (houseProfileHours == 0 ? 900 : 3600 * (double)houseProfileHours);
            string[] titles = { "CPU", "RAM", "GPU", T("Temperatura", "Temperature", "温度"), T("Rede", "Network", "ネットワーク"), T("Disco E/S", "Disk I/O", "ディスク I/O") };
            string[] units = { "%", "%", "%", "°C · CPU / GPU", T("↓ Entrada · ↑ Saída", "↓ Receive · ↑ Send", "↓ 受信 · ↑ 送信"), T("↓ Leitura · ↑ Escrita", "↓ Read · ↑ Write", "↓ 読み取り · ↑ 書き込み") };
            Color[] tones = { HouseBlue, purple, cyan, amber, cyan, green };
            float width = (body.Width - (columns - 1) * 8) / columns;
            // The sixth chart, disk I/O, appears only in the 15-minute view, so the other ranges
            // show five charts.
            int chartCount = houseProfileHours == 0 ? titles.Length : titles.Length - 1;
            for (int chart = 0; chart < chartCount; chart++) {
                // Charts fill rows of `columns` with 8 px gaps, on a 116 px row pitch starting 35
                // px below the buttons. With 3 columns, chart 4 lands in column 1 of row 1.
                RectangleF rect = new RectangleF(body.X + (chart % columns) * (width + 8),
                    body.Y + 35 + (chart / columns) * 116, width, 108);
                if (!rect.IntersectsWith(clip)) continue;
                HouseFrame(g, rect, HouseCard, HouseBorder, 8);
                Label(g, titles[chart], bold, ink, rect.X + 9, rect.Y + 5, rect.Width - 18);
                Label(g, units[chart], small, muted, rect.X + 9, rect.Y + 24, rect.Width - 18);
                RectangleF plot = new RectangleF(rect.X + 10, rect.Y + 44,
                    rect.Width - 20, rect.Height - 53);
                using (Pen grid = new Pen(HouseBorder)) {
                    g.DrawLine(grid, plot.Left, plot.Top, plot.Right, plot.Top);
                    g.DrawLine(grid, plot.Left, plot.Top + plot.Height / 2F,
                        plot.Right, plot.Top + plot.Height / 2F);
                    g.DrawLine(grid, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
                }
                // Charts 0–2 read sample fields 1–3. The paired charts read two adjacent fields:
                // temperature uses 4 and 5, network 6 and 7, and disk 8 and 9. The second field of
                // each pair is drawn in HouseBlue.
                int metric = chart < 3 ? chart + 1 : (chart - 1) * 2;
                // Percentages are scaled to 100 and temperature to 120. Network and disk scale to
                // the largest value of their pair within the window.
                double max = chart < 3 ? 100 : chart == 3 ? 120 : ProfilePairMax(history, start, end, metric);
                bool plotted = PlotProfileLine(g, history, metric, plot, start, end, max, tones[chart]);
                if (chart >= 3) {
                    plotted = PlotProfileLine(g, history, metric + 1, plot, start, end, max, HouseBlue) || plotted;
                }
                // The scale tooltip is added only for the network and disk charts, and only when
                // something was plotted.
                if (!plotted) CenterLabel(g, T("Sem amostras no período", "No samples in this period", "この期間のサンプルなし"), small, muted, plot);
                else if (chart >= 4)
                    tips.Add(new TipHit { Bounds = RectangleF.Intersect(rect, clip), Text = T("Escala até ", "Scale up to ", "最大 ") + HouseSpeed(max)});
            }
        }

        /// <summary>
        /// The maximum starts at 1, so an empty or all-zero window still gives PlotProfileLine a
        /// divisor of at least 1. Samples with an epoch outside [start, end] or NaN are skipped,
        /// and NaN or infinite values are ignored.
        /// </summary>
        private double ProfilePairMax(IList points, double start, double end, int metric) {
            double max = 1;
            if (points == null) return max;
            foreach (object point in points) {
                double epoch = ProfilePoint(point, 0);
                if (epoch < start || epoch > end || double.IsNaN(epoch)) continue;
                for (int part = metric; part <= metric + 1; part++) {
                    double value = ProfilePoint(point, part);
                    if (!double.IsNaN(value) && !double.IsInfinity(value)) max = Math.Max(max, value);
                }
            }
            return max;
        }

        /// <summary>
        /// x is placed linearly by epoch across the plot width. y rises from the bottom by
        /// value/max, capped at the top edge. Samples that are out of the window, NaN, infinite or
        /// negative reset lastEpoch, so the line breaks there. A sample is joined to the previous
        /// one only if time moved forward by at most maxGap; otherwise it is drawn as a 3 px dot.
        /// The result is true if any sample was drawn.
        /// </summary>
        private bool PlotProfileLine(Graphics g, IList points, int metric, RectangleF plot, double start, double end, double max, Color tone, double maxGap = 0) {
            if (points == null) return false;
            double lastEpoch = 0;
            PointF lastPoint = PointF.Empty;
            bool plotted = false;
            // Default gap limits are 120 s for 15 min, 3900 s for 7 d and 2100 s for 24 h, with
            // 420 s otherwise. In the 24 h view, samples 1800 s apart are joined, while samples
            // 2500 s apart each start a new dot.
            if (maxGap <= 0)
                maxGap = houseProfileHours == 0 ? 120 : houseProfileHours == 168 ? 3900 :
                    houseProfileHours == 24 ? 2100 : 420;
            using (Pen pen = new Pen(tone, 1.5f))
            using (SolidBrush dot = new SolidBrush(tone)) {
                foreach (object item in points) {
                    double epoch = ProfilePoint(item, 0);
                    double value = ProfilePoint(item, metric);
                    bool missing = epoch < start || epoch > end || double.IsNaN(epoch) ||
                        double.IsNaN(value) || double.IsInfinity(value) || value < 0;
                    if (missing) { lastEpoch = 0; continue; }
                    PointF point = new PointF(plot.X + (float)((epoch - start) / (end - start)) * plot.Width,
                        plot.Bottom - (float)Math.Min(1, value / max) * plot.Height);
                    // lastEpoch of 0 means there is no previous point to join to.
                    if (lastEpoch > 0 && epoch > lastEpoch && epoch - lastEpoch <= maxGap)
                        g.DrawLine(pen, lastPoint, point);
                    else g.FillEllipse(dot, point.X - 1, point.Y - 1, 3, 3);
                    plotted = true;
                    lastPoint = point;
                    lastEpoch = epoch;
                }
            }
            return plotted;
        }

        /// <summary>
        /// Empty text becomes HouseUnknown so a tile never shows a blank value.
        /// </summary>
        private string ProfileKnown(object value) {
            string text = S(value);
            return text.Length > 0 ? text : HouseUnknown;
        }

        /// <summary>
        /// Ten label/value tiles sit in two columns on a 38 px row pitch, so the five rows end at
        /// 186 px. Disk rows start at 192 px, full width, 35 px apart. All ten values are built
        /// before the clip test.
        /// </summary>
        private void DrawProfileHardware(Graphics g, Machine machine, RectangleF box, RectangleF clip, List<object> disks) {
            object data = machine.Data;
            object hardware = Get(data, "hardware");
            string[] labels = { "CPU", "RAM", "GPU", "VRAM", T("Driver de vídeo", "Graphics driver", "グラフィックスドライバー"), T("Sistema operacional", "Operating system", "OS"),
                T("Disco livre", "Disk free", "ディスク空き"), T("Rede ao vivo", "Live network", "ネットワーク"), T("Disco E/S", "Disk I/O", "ディスク I/O"), T("Temperatura", "Temperature", "温度") };
            string[] values = { ProfileKnown(Get(hardware, "cpu")) + " · " + HouseMeasure(Get(data, "cpu_nucleos_total"), T(" núcleos", " cores", " コア")),
                HouseSize(Get(data, "ram_usada_gb"), Get(data, "ram_total_gb"), " GB"),
                Get(data, "gpu_presente") is bool && !B(Get(data, "gpu_presente")) ? T("Sem GPU", "No GPU", "GPU なし") : ProfileKnown(Get(hardware, "gpu") ?? Get(data, "gpu_nome")),
                B(Get(data, "gpu_memoria_compartilhada")) ? T("Memória unificada", "Unified memory", "共有メモリ") :
                HouseSize(Get(data, "gpu_vram_usada_gb"), Get(data, "gpu_vram_total_gb"), " GB"), ProfileKnown(Get(hardware, "gpu_driver")),
                OsTooltip(machine), HouseSize(Get(data, "disco_livre_gb"), Get(data, "disco_total_gb"), " GB"),
                "↓ " + HouseSpeed(Get(data, "rede_rx_bps")) + " · ↑ " + HouseSpeed(Get(data, "rede_tx_bps")),
                HouseDiskSpeed(data), HouseThermal(data) };
            float width = (box.Width - 8) / 2;
            for (int index = 0; index < labels.Length; index++) {
                RectangleF rect = new RectangleF(box.X + (index % 2) * (width + 8),
                    box.Y + (index / 2) * 38, width, 34);
                if (!rect.IntersectsWith(clip)) continue;
                Fill(g, rect, HouseCard, 6);
                Label(g, labels[index], small, muted, rect.X + 8, rect.Y + 1, rect.Width - 16);
                LabelVar(g, values[index], bold, ink, rect.X + 8, rect.Y + 15,
                    rect.Width - 16);
            }
            for (int index = 0; index < disks.Count; index++) {
                object disk = disks[index];
                RectangleF rect = new RectangleF(box.X, box.Y + 192 + index * 35, box.Width, 31);
                if (!rect.IntersectsWith(clip)) continue;
                Fill(g, rect, HouseCard, 6);
                LabelVar(g, ProfileKnown(Get(disk, "nome")) + " · " + HouseSize(Get(disk, "livre_gb"), Get(disk, "total_gb"), " GB"), normal, ink, rect.X + 8, rect.Y + 7, rect.Width - 16);
            }
        }

        /// <summary>
        /// The incidents tab returns the machine's incidents and unknown tabs return an empty list.
        /// History starts from the machine's timeline, while running starts empty. Machines without
        /// a Source add dashboard history or queue rows whose machine equals the id. For sourced
        /// machines, the running tab pulls queue rows from that source's summary group, matched by
        /// name rather than id. History is then sorted newest finished first, with a missing epoch
        /// counting as 0. Running keeps only the queued, quota, paused and waiting statuses.
        /// </summary>
        private List<object> HouseProfileRows(Machine machine) {
            if (houseProfileTab == "incidents") return Arr(Get(machine.Data, "incidents"));
            if (houseProfileTab != "history" && houseProfileTab != "running") return new List<object>();
            string id = S(Get(machine.Data, "id"));
            bool history = houseProfileTab == "history";
            List<object> rows = history ? Arr(Get(machine.Data, "timeline")) : new List<object>();
            if (machine.Source == null) {
                rows.AddRange(Arr(Get(dashboardData, history ? "history" : "queue"))
                    .FindAll(row => S(Get(row, "machine")) == id));
            } else if (!history) {
                bool complete;
                foreach (var wrapper in SummaryGroupRows(machine.Source.Id, "queue", out complete))
                    if (SummaryRowMachine(wrapper) == S(Get(machine.Data, "nome"))) rows.Add(Get(wrapper, "row"));
            }
            if (history) rows.Sort((a, b) => N(Get(b, "finished_epoch"), 0).CompareTo(N(Get(a, "finished_epoch"), 0)));
            else rows.RemoveAll(row => Array.IndexOf(new[] { "queued", "quota", "paused", "waiting" }, S(Get(row, "status"))) < 0);
            return rows;
        }

        /// <summary>
        /// Timeline rows go in first, so the dedupe inside FindAll keeps the timeline copy over the
        /// history feed copy. Rows whose finish converts to a date other than today are dropped,
        /// and rows with an empty identity are never deduplicated. The result is sorted newest
        /// finished first.
        /// </summary>
        private List<object> HouseFinishedToday(Machine machine) {
            List<object> rows = Arr(Get(machine.Data, "timeline"));
            if (machine.Source == null) {
                string id = S(Get(machine.Data, "id"));
                rows.AddRange(Arr(Get(dashboardData, "history")).FindAll(row => S(Get(row, "machine")) == id));
            }
            // A task can appear once in the cached timeline and once in the
            // history feed; count each execution only once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var finished = rows.FindAll(row => {
                DateTime? end = LocalReset(Get(row, "finished_epoch"));
                string key = HouseRowIdentity(row);
                return end.HasValue && end.Value.Date == DateTime.Today &&
                    (key.Length == 0 || seen.Add(key));
            });
            finished.Sort((a, b) => N(Get(b, "finished_epoch"), 0).CompareTo(N(Get(a, "finished_epoch"), 0)));
            return finished;
        }

        private string HouseObservedState(object row) {
            // Only a non-null finished_epoch counts, and otherwise the text is empty.
            return Get(row, "finished_epoch") != null
                ? T("Execução observada", "Execution observed", "稼働記録") : "";
        }

        private string HouseIncidentType(object row) {
            switch (S(Get(row, "type"))) {
                case "temperature": return T("Temperatura alta", "High temperature", "高温");
                case "overload": return T("Sobrecarga", "Overload", "過負荷");
                case "adb_down": return T("ADB indisponível", "ADB unavailable", "ADB 接続なし");
                // Types other than the three listed fall back to AlertTitle.
                default: return AlertTitle(row);
            }
        }

        /// <summary>
        /// Sections stack vertically with 23 px headings and 39 px rows on a 44 px pitch. An
        /// empty-section placeholder also takes 44 px. y advances for off-clip rows too, so
        /// positions do not depend on the clip. Passing null for running skips that section and
        /// headings use the tab label. Passing null for finished ends drawing after the main rows.
        /// </summary>
        private void DrawProfileEvents(Graphics g, Machine machine, RectangleF body,
                RectangleF clip, List<object> rows, List<object> running, List<object> finished) {
            float y = body.Y;
            if (running != null) {
                Label(g, T("Rodando agora", "Running now", "現在実行中"), bold, cyan, body.X + 5, y, body.Width - 10);
                y += 23;
                if (running.Count == 0) {
                    Label(g, T("Sem atividade registrada", "No reported activity", "記録された稼働なし"), normal, muted,
                        body.X + 8, y + 8, body.Width - 16);
                    y += 44;
                }
                // Running rows go in DrawHouseJob's first row argument, while the other lists use
                // the second.
                foreach (object row in running) {
                    RectangleF rect = new RectangleF(body.X, y, body.Width, 39F);
                    if (rect.IntersectsWith(clip))
                        DrawHouseJob(g, rect, clip, machine, row, null, null);
                    y += 44;
                }
            }
            string heading = running != null ? T("Próximos nesta máquina", "Next on this machine", "このマシンの次のタスク") :
                HouseProfileTabLabel(houseProfileTab);
            Label(g, heading, bold, cyan, body.X + 5, y, body.Width - 10);
            y += 23;
            if (rows.Count == 0) {
                Label(g, T("Nenhum registro no momento", "No records at this time", "現在の記録なし"), normal, muted, body.X + 8,
                    y + 8, body.Width - 16);
                y += 44;
            }
            foreach (object row in rows) {
                RectangleF rect = new RectangleF(body.X, y, body.Width, 39F);
                y += 44;
                if (!rect.IntersectsWith(clip)) continue;
                if (houseProfileTab == "incidents") {
                    Fill(g, rect, HouseCard, 7); DrawHouseIcon(g, "alert", rect.X + 10, rect.Y + 10, amber);
                    LabelVar(g, HouseIncidentType(row), bold, ink, rect.X + 34, rect.Y + 3, rect.Width - 44);
                    DateTime? started = LocalReset(Get(row, "started_epoch"));
                    DateTime? ended = LocalReset(Get(row, "finished_epoch"));
                    // "g" gives the culture's short date and short time. A missing start shows
                    // HouseUnknown and a missing finish shows Ongoing.
                    string range = (started.HasValue ? started.Value.ToString("g") : HouseUnknown) + " · " +
                        (ended.HasValue ? ended.Value.ToString("g") : T("Em aberto", "Ongoing", "継続中"));
                    LabelVar(g, range, small, muted, rect.X + 34, rect.Y + 19, rect.Width - 44);
                } else DrawHouseJob(g, rect, clip, machine, null, row, null);
            }
            if (finished == null) return;
            Label(g, T("Terminados hoje", "Finished today", "本日の完了"), bold, cyan, body.X + 5, y, body.Width - 10);
            y += 23;
            if (finished.Count == 0)
                Label(g, T("Nenhum registro no momento", "No records at this time", "現在の記録なし"), normal, muted, body.X + 8, y + 8,
                    body.Width - 16);
            foreach (object row in finished) {
                RectangleF rect = new RectangleF(body.X, y, body.Width, 39F);
                if (rect.IntersectsWith(clip))
                    DrawHouseJob(g, rect, clip, machine, null, row, null);
                y += 44;
            }
        }

        /// <summary>
        /// Nothing happens unless homeMachines holds a machine whose id equals LocalMachineId. The
        /// six view fields are saved before OpenHouseProfile and restored in finally. The whole
        /// form is drawn into a Width × Height bitmap and saved as widget-machine-profile.png. The
        /// form is then invalidated, even if saving throws.
        /// </summary>
        private void CaptureLocalHouseProfile(string directory) {
            string id = LocalMachineId();
            Machine machine = homeMachines.Find(item => S(Get(item.Data, "id")) == id);
            if (machine == null) return;
            string oldView = houseView, oldProfile = houseProfileId, oldTab = houseProfileTab;
            int oldHours = houseProfileHours, oldScroll = houseScroll;
            bool oldSettings = settingsOpen;
            try {
                OpenHouseProfile(machine);
                using (Bitmap bitmap = new Bitmap(Width, Height)) {
                    DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                    bitmap.Save(Path.Combine(directory, "widget-machine-profile.png"), ImageFormat.Png);
                }
            } finally {
                houseView = oldView; houseProfileId = oldProfile; houseProfileTab = oldTab;
                houseProfileHours = oldHours; houseScroll = oldScroll; settingsOpen = oldSettings;
                Invalidate();
            }
        }

        // SystemParametersInfoW; SPI_GETCLIENTAREAANIMATION reads whether Windows animates
        // client areas.
        private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
        private static extern bool SystemParametersInfo(uint action, uint parameter, out uint value, uint update);

        /// <summary>
        /// A false return from the call leaves motion on. Otherwise, any non-zero value enables it.
        /// </summary>
        private void RefreshHouseSystemMotion() {
            // Follow the system's client-area animation preference; when it
            // cannot be read, motion stays enabled.
            uint motionEnabled;
            houseSystemMotion = !SystemParametersInfo(
                SPI_GETCLIENTAREAANIMATION, 0, out motionEnabled, 0) || motionEnabled != 0;
        }

        /// <summary>
        /// Motion is reduced when either the app's own setting or the system preference turns it
        /// off.
        /// </summary>
        private bool HouseReduceMotion { get { return reduceHouseEffects || !houseSystemMotion; } }
        /// <summary>
        /// Every state except "offline" animates.
        /// </summary>
        private bool HouseAnimatedState(string state) { return state != "offline"; }

        /// <summary>
        /// In test mode the timer runs only with houseAnimateInQa set. It also needs the form
        /// visible, not minimised and not disposed, painelOn off, ShowHouse on and motion allowed.
        /// There must be recorded artwork or an alert animation. The interval is 110 ms for alerts,
        /// 180 ms when any recorded artwork is not idle, and 250 ms otherwise. Both properties are
        /// assigned only when they change.
        /// </summary>
        private void UpdateHouseTimer() {
            bool visualTestMotion = houseAnimateInQa && test;
            bool wantsAnimation = (!test || visualTestMotion) && !disposed && !painelOn && Visible &&
                !Iconic && ShowHouse && !HouseReduceMotion &&
                (houseAnimated.Count > 0 || HouseAlertAnimation);
            int interval = HouseAlertAnimation ? 110 : houseAnimated.Exists(
                art => art.State != "idle") ? 180 : 250;
            if (houseTimer.Interval != interval) houseTimer.Interval = interval;
            if (wantsAnimation != houseTimer.Enabled) houseTimer.Enabled = wantsAnimation;
        }

        /// <summary>
        /// Update() first runs any pending paint. The enabled check is repeated because the timer
        /// may be off once that returns.
        /// </summary>
        private void PaintHouseAnimation() {
            UpdateHouseTimer();
            if (!houseTimer.Enabled) return;
            Update();
            if (!houseTimer.Enabled) return;
            using (Region dirty = new Region()) {
                dirty.MakeEmpty();
                if (HouseAlertAnimation) {
                    int before = houseSignalOrder.Count;
                    PruneHouseSignals(houseClock.Elapsed.TotalSeconds);
                    // If pruning removed a signal, the whole form is invalidated instead of only
                    // the scene region.
                    if (before != houseSignalOrder.Count) { Invalidate(); return; }
                    RectangleF scene = houseAlertScene;
                    dirty.Union(Rectangle.Ceiling(new RectangleF(scene.X * scale,
                        scene.Y * scale, scene.Width * scale, scene.Height * scale)));
                }
                foreach (HouseArtFrame art in houseAnimated) {
                    // Bounds are clipped to houseViewport, and artwork scrolled fully out of view
                    // adds nothing. Logical coordinates are multiplied by scale, then floored and
                    // ceiled so partly covered device pixels are included. X 10.4 at scale 1.5
                    // becomes 15.6 and floors to 15.
                    RectangleF bounds = RectangleF.Intersect(art.Bounds, houseViewport);
                    if (bounds.Width <= 0 || bounds.Height <= 0) continue;
                    dirty.Union(Rectangle.FromLTRB((int)Math.Floor(bounds.X * scale),
                        (int)Math.Floor(bounds.Y * scale),
                        (int)Math.Ceiling(bounds.Right * scale),
                        (int)Math.Ceiling(bounds.Bottom * scale)));
                }
                houseAnimationPaint = true;
                try { Invalidate(dirty); Update(); }
                finally { houseAnimationPaint = false; }
            }
        }

        /// <summary>
        /// The model is 182 × 104 units, scaled uniformly to fit the scene minus 2 px and centred.
        /// A 333 × 78 scene gives min(331/182, 76/104) ≈ 0.731, so the art is about 133 × 76,
        /// centred horizontally.
        /// </summary>
        private void DrawHouseArtwork(Graphics g, RectangleF area, Machine machine, string state, Color tone) {
            using (Brush cardFill = new SolidBrush(HouseCard)) g.FillRectangle(cardFill, area);
            RectangleF scene = RectangleF.Inflate(area, -1F, -1F);
            float artScale = Math.Min((scene.Width - 2) / 182F, (scene.Height - 2) / 104F);
            float artWidth = 182F * artScale, artHeight = 104F * artScale;
            RectangleF art = new RectangleF(scene.X + (scene.Width - artWidth) / 2F, scene.Y + (scene.Height - artHeight) / 2F, artWidth, artHeight);
            using (GraphicsPath backPath = Round(scene, 6F))
            using (LinearGradientBrush back = new LinearGradientBrush(scene, HouseBackground,
                state == "offline" ? Color.FromArgb(16, 24, 39) : Color.FromArgb(20, 35, 58), 40F)) {
                g.FillPath(back, backPath);
                using (Pen edge = new Pen(Color.FromArgb(38, 50, 72))) g.DrawPath(edge, backPath);
            }
            bool activeState = state != "offline";
            bool hovered = houseHovered == S(Get(machine.Data, "id"));
            // Hovered cards get a stronger glow, alpha 82 instead of 42.
            if (activeState) HouseGlow(g, tone, hovered ? 82 : 42, area.X + area.Width * .5F,
                area.Y + area.Height * .7F, area.Width * .44F, area.Height * .25F);
            // Save/Restore keeps the clip and transforms from reaching the caller's later drawing.
            GraphicsState oldState = g.Save();
            g.SetClip(scene, CombineMode.Intersect);
            g.TranslateTransform(art.X, art.Y);
            g.ScaleTransform(artScale, artScale);
            // Load is the larger of the CPU and GPU percentages clamped to 0–100, with a missing
            // value counting as 0.
            double load = Math.Min(100, Math.Max(0, Math.Max(N(Get(machine.Data, "cpu_pct"), 0),
                N(Get(machine.Data, "gpu_pct"), 0))));
            // With elapsed frozen at 0, spin is 0 and bob is sin(0) = 0, giving a still pose.
            double elapsed = HouseAnimatedState(state) && !HouseReduceMotion ? houseClock.Elapsed.TotalSeconds : 0;
            // Spin in degrees per second is 20 when idle, otherwise 65 + 2.8 × load. Load 50 gives
            // 205 °/s, wrapped to 0–360.
            float spin = (float)(elapsed * (state == "idle" ? 20 : 65 + load * 2.8) % 360);
            float bob = (float)Math.Sin(elapsed * (state == "idle" ? .72 : 1.3)) * .34F;
            new HouseModelPainter(g, tone, activeState, bob, bob * .32F)
                .Draw(HouseMachineKind(machine), spin, elapsed);
            // Hot, braked and error add a glow centred at model point (93, 48), and error uses the
            // stronger alpha and critical particles. Working gets only the normal particles.
            if (state == "hot" || state == "braked" || state == "error") {
                bool critical = state == "error";
                HouseGlow(g, tone, critical ? 92 : 52, 93, 48, 53, 31);
                if (!HouseReduceMotion) DrawHouseParticles(g, tone, elapsed, critical);
            } else if (state == "working" && !HouseReduceMotion) {
                DrawHouseParticles(g, tone, elapsed, false);
            }
            g.Restore(oldState);
        }

        /// <summary>
        /// A radial gradient runs from the given alpha at the centre to fully transparent at the
        /// ellipse edge.
        /// </summary>
        private static void HouseGlow(Graphics g, Color tone, int alpha, float x, float y, float rx, float ry) {
            using (GraphicsPath path = new GraphicsPath()) {
                path.AddEllipse(x - rx, y - ry, rx * 2F, ry * 2F);
                using (PathGradientBrush brush = new PathGradientBrush(path)) {
                    brush.CenterColor = Color.FromArgb(alpha, tone);
                    brush.SurroundColors = new[] { Color.FromArgb(0, tone) };
                    g.FillPath(brush, path);
                }
            }
        }

        /// <summary>
        /// The LED is a small soft glow with a solid dot on top.
        /// </summary>
        private static void HouseLed(Graphics g, Color tone, float x, float y, int alpha) {
            HouseGlow(g, tone, alpha, x, y, 7, 6);
            using (SolidBrush led = new SolidBrush(Color.FromArgb(alpha, tone)))
                g.FillEllipse(led, x - 1.4F, y - 1.3F, 2.8F, 2.6F);
        }

        /// <summary>
        /// The local frame is scaled so 10 units equal rx and ry. The ring has radius 9, and five
        /// 33° blade arcs at 72° steps turn with angle, at half the ring's alpha.
        /// </summary>
        private static void HouseFan(Graphics g, float x, float y, float rx, float ry,
                float angle, Color tone, int alpha) {
            GraphicsState old = g.Save();
            g.TranslateTransform(x, y); g.ScaleTransform(rx / 10F, ry / 10F);
            using (Pen ring = new Pen(Color.FromArgb(alpha, tone), 1.4F))
            using (Pen bladePen = new Pen(Color.FromArgb(alpha / 2, tone), 1.7F)) {
                g.DrawEllipse(ring, -9, -9, 18, 18); g.RotateTransform(angle);
                bladePen.StartCap = LineCap.Round;
                for (int blade = 0; blade < 5; blade++) g.DrawArc(bladePen, -7, -7, 14, 14, blade * 72, 33);
            }
            g.Restore(old);
        }

        /// <summary>
        /// Each particle's phase runs in [0, 1), offset by 0.173 per index. It rises 25 units (38
        /// when critical) while fading. At phase 0.5 a normal particle sits at y 41.5 with alpha 40
        /// and radius 7.5. Critical mode draws six, and the even ones are short strokes instead of
        /// glows.
        /// </summary>
        private static void DrawHouseParticles(Graphics g, Color tone, double elapsed, bool critical) {
            int count = critical ? 6 : 3;
            for (int index = 0; index < count; index++) {
                double phase = (elapsed * (critical ? .78 : .47) + index * .173) % 1;
                float x = 104 + (index - 2.5F) * 7 + (float)Math.Sin(index * 2.1 + phase * 4) * 8;
                float y = 54 - (float)phase * (critical ? 38 : 25);
                if (critical && index % 2 == 0) {
                    using (Pen mark = new Pen(Color.FromArgb((int)(200 * (1 - phase)), tone), 1.25F))
                        g.DrawLine(mark, x, y, x + ((index % 3) - 1) * 4, y - 5);
                } else {
                    float radius = 4 + (float)phase * 7;
                    HouseGlow(g, tone, (int)(80 * (1 - phase)), x, y, radius, radius * .72F);
                }
            }
        }

        private void DisposeHouse() {
            houseTimer.Dispose(); houseHeading.Dispose(); houseValue.Dispose();
        }

        /// <summary>
        /// The key is the source, a colon, then either the row id or type/machine/task. The
        /// composite is used when the row has no link but names a machine, or when the id is empty.
        /// Source "a" with an unlinked overload on machine pc1 and no task gives "a:overload/pc1/".
        /// </summary>
        private static string HouseAlertKey(object wrapper) {
            object row = Get(wrapper, "row");
            string rawTask = S(Get(row, "task_id"));
            string rawMachine = S(Get(row, "machine"));
            string stableId = !HouseAlertHasLink(row) && rawMachine.Length > 0 ? "" :
                S(Get(row, "id"));
            string identity = S(Get(row, "type")) + "/" + rawMachine + "/" + rawTask;
            return S(Get(wrapper, "source")) + ":" + (stableId.Length > 0 ? stableId : identity);
        }
    }
}
