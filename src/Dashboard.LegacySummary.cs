/*
 * Draws the legacy dashboard's fleet summary strip, the account quota card and its popover, and
 * the scrolling machine list with small metric bars. DrawSummary walks sources and machines: used
 * counts come only from machines that pass Current, while totals and alerts take in every machine.
 * The account helpers work out one state from the stale check, then the exhausted check, then the
 * "estado" field. PaintQuota, AccountDetails and OpenQuota all reuse them, so the card, its text
 * and its size agree. Every drawing method appends TipHit or Hit records to the shared tips and
 * hits lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace FenveBex {
    internal sealed partial class Dashboard : Form {
        // Height of the account strip, the band from y 64 to 124 in the legacy layout.
        private const int FlowHeight = 60;
        /// <summary>
        /// Fills the bounds with six tiles, or with a single warning banner instead when
        /// ClaudeWarning returns any text.
        /// </summary>
        private void DrawSummary(Graphics g, RectangleF bounds) {
            string claudeWarning = ClaudeWarning();
            // With a warning showing, the method returns before any counting, and the whole bounds
            // becomes one tooltip.
            if (claudeWarning.Length > 0) {
                Fill(g, bounds, Color.FromArgb(66, 45, 43), 7); LabelVar(g, claudeWarning, bold, amber, bounds.X + 10, bounds.Y + 12, bounds.Width - 20);
                tips.Add(new TipHit { Bounds = bounds, Text = claudeWarning }); return;
            }
            // Each any* flag stays false until some machine actually reports that value. The tile
            // then shows "—" rather than a misleading 0: with no machine reporting "builds", the
            // tile reads "Builds —/—".
            int claude = 0, claudeTotal = 0, codex = 0, codexTotal = 0, builds = 0, buildTotal = 0, queue = 0, emulators = 0, emulatorTotal = 0, alerts;
            alerts = 0; bool anyClaude = false, anyCodex = false, anyBuild = false, anyEmu = false, anyQueue = false, anyClaudeTotal = false, anyCodexTotal = false, anyBuildTotal = false, anyEmuTotal = false;
            // The machine selector changes card detail only; the visible group summary remains a fleet aggregate.
            if (sourceFilter == "all" || sourceFilter == "home") alerts += Stale ? 1 : 0;
            // Sources that have no machines and fail SourceCurrent each add one alert, within the
            // source filter.
            foreach (var entry in sources) {
                if (sourceFilter != "all" && sourceFilter != entry.Id) continue;
                if (entry.Machines.Count == 0 && !SourceCurrent(entry)) alerts++;
            }
            // Totals accumulate from every machine, but used counts and their any* flags only from
            // machines that pass Current.
            foreach (var item in machines) {
                object agents = Get(item.Data, "agentes");
                bool currentMachine = Current(item);
                // The dictionary form reports each engine separately; any other form takes the
                // legacy path below.
                if (agents is Dictionary<string, object>) {
                // Engines are reported independently; used and total slots are aggregated separately.
                List<object> claudeSlots = Arr(Get(agents, "claude")), codexSlots = Arr(Get(agents, "codex"));
                // A slot list needs at least two entries: index 0 is used and index 1 is total. A
                // current machine with claude [2,4] adds 2 and 4; a non-current one adds only 4 to
                // the total.
                if (claudeSlots.Count > 1) { anyClaudeTotal |= claudeSlots[1] != null; anyClaude |= currentMachine && claudeSlots[0] != null; if (currentMachine) claude += (int)N(claudeSlots[0], 0); claudeTotal += (int)N(claudeSlots[1], 0); }
                if (codexSlots.Count > 1) { anyCodexTotal |= codexSlots[1] != null; anyCodex |= currentMachine && codexSlots[0] != null; if (currentMachine) codex += (int)N(codexSlots[0], 0); codexTotal += (int)N(codexSlots[1], 0); }
                } else {
                    // Stale or old jobs are ownerless and must not look like available Claude or Codex work.
                    if (currentMachine && item.Source == null) { anyClaude = true; anyCodex = true; }
                    // Legacy machines have no used slot count, so running agents are counted from
                    // activities instead. Activities that are not current, are not of type
                    // "agente", or are paused are skipped.
                    foreach (var activity in Activities(item)) {
                        if (!ActivityCurrent(item, activity) || S(Get(activity, "tipo")) != "agente" || B(Get(activity, "pausado"))) continue;
                        if (S(Get(activity, "motor")) == "codex") codex++;
                        else if (S(Get(activity, "motor")) == "claude") claude++;
                    }
                    // The legacy list carries one shared total, which is added to both engine
                    // totals. [1,3] adds 3 to Claude and 3 to Codex, which is why the first two
                    // tooltips carry the shared-slot note.
                    var legacy = Arr(agents);
                    if (legacy.Count > 1) { anyClaudeTotal |= legacy[1] != null; anyCodexTotal |= legacy[1] != null; claudeTotal += (int)N(legacy[1], 0); codexTotal += (int)N(legacy[1], 0); }
                }
                List<object> buildSlots = Arr(Get(item.Data, "builds")), emulatorSlots = Arr(Get(item.Data, "emuladores"));
                // Builds and emulators follow the same used/total pattern as the engine slots.
                if (buildSlots.Count > 1) { anyBuildTotal |= buildSlots[1] != null; anyBuild |= currentMachine && buildSlots[0] != null; if (currentMachine) builds += (int)N(buildSlots[0], 0); buildTotal += (int)N(buildSlots[1], 0); }
                if (emulatorSlots.Count > 1) { anyEmuTotal |= emulatorSlots[1] != null; anyEmu |= currentMachine && emulatorSlots[0] != null; if (currentMachine) emulators += (int)N(emulatorSlots[0], 0); emulatorTotal += (int)N(emulatorSlots[1], 0); }
                // A present "fila" sets anyQueue even when its value is zero, so the tile shows 0
                // instead of "—".
                if (currentMachine && Get(item.Data, "fila") != null) { anyQueue = true; queue += (int)N(Get(item.Data, "fila"), 0); }
                // Each machine that fails Current or has config.freio_ativo set adds one alert.
                if (!currentMachine || B(Get(Get(item.Data, "config"), "freio_ativo"))) alerts++;
            }
            // The order is fixed, and the code below relies on it: index 5 is the alerts tile,
            // which reads Live when alerts is zero.
            string[] values = { "Claude " + (anyClaude ? claude.ToString() : "—") + "/" + (anyClaudeTotal ? claudeTotal.ToString() : "—"), "Codex " + (anyCodex ? codex.ToString() : "—") + "/" + (anyCodexTotal ? codexTotal.ToString() : "—"), T("Builds ", "Builds ", "ビルド ") + (anyBuild ? builds.ToString() : "—") + "/" + (anyBuildTotal ? buildTotal.ToString() : "—"), T("Fila ", "Queue ", "待機 ") + (anyQueue ? queue.ToString() : "—"), T("Emu ", "Emu ", "エミュ ") + (anyEmu ? emulators.ToString() : "—") + "/" + (anyEmuTotal ? emulatorTotal.ToString() : "—"), alerts > 0 ? T("Alertas ", "Alerts ", "警告 ") + alerts : T("Ao vivo", "Live", "ライブ") };
            // Six tiles share the width after five 6-pixel gaps. A width of 630 gives 100-pixel
            // tiles at offsets 0, 106, …, 530, and the last one ends exactly at 630.
            float tileWidth = (bounds.Width - 30) / 6;
            for (int i = 0; i < values.Length; i++) {
                RectangleF rect = new RectangleF(bounds.X + i * (tileWidth + 6), bounds.Y + 5, tileWidth, 30);
                // Only the last tile is tinted: amber with alerts, green when live.
                Fill(g, rect, Color.FromArgb(33, 44, 61), 7); CenterLabel(g, values[i], small, i == 5 ? (alerts > 0 ? amber : green) : ink, rect);
                tips.Add(new TipHit { Bounds = rect, Text = i < 2 ? values[i] + " · " + T("PCs compartilham vagas entre motores", "PC slots are shared between engines", "PC枠はエンジン間で共有") : values[i] });
            }
        }

        /// <summary>
        /// The precedence is stale, then exhausted, then the reported estado. "ok" turns green only
        /// when the measurement is fresh, and anything unrecognised stays muted; QuotaState uses
        /// the same chain.
        /// </summary>
        private Color AccountColor(object account) { string s = AccountStale(account) ? "desatualizado" : AccountExhausted(account) ? "estourada" : NormalizeAccountState(S(Get(account, "estado"))); return s == "estourada" ? red : s == "perto_limite" ? amber : s == "creditos" ? purple : s == "ok" && AccountMeasurementFresh(account) ? green : muted; }
        /// <summary>
        /// Known provider ids map to fixed display names; any other id goes through SafeLabel with
        /// an AI fallback.
        /// </summary>
        private string ProviderName(object account) { string provider = S(Get(account, "provedor")); return provider == "claude" ? "Claude" : provider == "codex" ? "Codex / ChatGPT" : provider == "cortex" ? "Cortex · GPU" : provider == "gemini" ? "Gemini" : provider == "glm" ? "GLM" : provider == "qwen" ? "Qwen" : provider == "muse" ? "Muse" : SafeLabel(Get(account, "provedor"), T("IA", "AI", "AI")); }
        // Stale quota data can keep an old depleted percentage; it must never look current.
        private string QuotaState(object account) { string s = AccountStale(account) ? "desatualizado" : AccountExhausted(account) ? "estourada" : NormalizeAccountState(S(Get(account, "estado"))); return s == "estourada" ? T("Estourada", "Limit reached", "上限到達") : s == "perto_limite" ? T("Perto do limite", "Near limit", "上限間近") : s == "creditos" ? T("Créditos", "Credits", "クレジット") : s == "ok" && AccountMeasurementFresh(account) ? "OK" : s == "desatualizado" ? T("Dados antigos", "Stale data", "古い情報") : T("Sem medição", "Not measured", "未計測"); }
        // Providers report reset instants as Unix epoch seconds. Keep unsupported magnitudes unavailable.
        private static DateTime? LocalReset(object value) { double seconds = N(value, 0); if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return null; try { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime(); } catch (ArgumentOutOfRangeException) { return null; } }
        /// <summary>
        /// Shows the local reset as day/month hour:minute in the invariant culture, or "—" when
        /// LocalReset rejects the value.
        /// </summary>
        private string ResetTime(object value) { DateTime? reset = LocalReset(value); return reset.HasValue ? reset.Value.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) : "—"; }
        /// <summary>
        /// Returns an epoch second. Windows whose restante_pct is present and not above zero count
        /// as exhausted, and the result is their latest renova_epoch. If any exhausted window has
        /// an unusable reset, the result is 0, meaning unknown. Without exhausted windows it falls
        /// back to volta_epoch, and then to the latest valid reset among windows with no
        /// percentage. Example: h5 at 0% resetting at 1000 and d7 at 0% resetting at 5000 gives
        /// 5000, while a window at 30% is ignored.
        /// </summary>
        private double BlockingReset(object account) { double until = 0; bool unknown = false, measured = false; foreach (string id in AccountWindows(account)) { object window = Get(Get(account, "janelas"), id); if (Get(window, "restante_pct") == null || N(Get(window, "restante_pct"), 0) > 0) continue; measured = true; double reset = N(Get(window, "renova_epoch"), 0); DateTime? local = LocalReset(reset); if (!local.HasValue) unknown = true; else until = Math.Max(until, reset); } if (unknown) return 0; if (measured) return until; double best = N(Get(account, "volta_epoch"), 0); DateTime? bestLocal = LocalReset(best); if (bestLocal.HasValue) return best; foreach (string id in AccountWindows(account)) { object window = Get(Get(account, "janelas"), id); if (Get(window, "restante_pct") == null && LocalReset(Get(window, "renova_epoch")).HasValue) until = Math.Max(until, N(Get(window, "renova_epoch"), 0)); } return until; }
        /// <summary>
        /// Reserve accounts may carry an "#n · " prefix. Non-reserve accounts show their cascade
        /// position when present, otherwise service-only when fora_cascata_agentes is set,
        /// otherwise independent engine.
        /// </summary>
        private string CascadeLabel(object account) { return IsReserve(account) ? (Get(account, "posicao_cascata") == null ? "" : "#" + N(Get(account, "posicao_cascata"), 0) + " · ") + T("dono · reserva", "owner · reserve", "オーナー · 予備") : Get(account, "posicao_cascata") != null ? "#" + N(Get(account, "posicao_cascata"), 0) + T(" na cascata", " in cascade", " カスケード") : B(Get(account, "fora_cascata_agentes")) ? T("só atendimento", "customer service only", "接客専用") : T("motor independente", "independent engine", "独立エンジン"); }
        /// <summary>
        /// Ids without a fixed symbol use their first letter in upper case; an empty id gives "AI".
        /// </summary>
        private string ProviderGlyph(object account) { string id = S(Get(account, "provedor")); return id == "claude" ? "✳" : id == "codex" ? "◎" : id == "gemini" ? "✦" : id == "cortex" ? "G" : (id.Length > 0 ? id.Substring(0, 1).ToUpperInvariant() : "AI"); }
        /// <summary>
        /// Builds a plain-text version of the card's content. Windows with no percentage are
        /// skipped, and used is 100 minus remaining, so 35% left shows 65% used. Any window id
        /// other than h5 or mes is labelled 7d. The last line uses Append, so the text has no
        /// trailing line break.
        /// </summary>
        private string AccountDetails(object account) { var text = new System.Text.StringBuilder(); text.AppendLine(ProviderName(account) + " · " + S(Get(account, "apelido"))); text.AppendLine(CascadeLabel(account) + " · " + QuotaState(account)); if (ShowAccountReturn(account)) text.AppendLine(ReturnLabel(account)); foreach (string id in AccountWindows(account)) { object window = Get(Get(account, "janelas"), id); object left = Percent(Get(window, "restante_pct")); if (left == null) continue; text.AppendLine((id == "h5" ? "5h" : id == "mes" ? T("Mês", "Month", "月") : "7d") + T(" · usado ", " · used ", " · 使用 ") + Number(100 - N(left, 0), "%") + T(" · resta ", " · remaining ", " · 残り ") + Number(left, "%") + T(" · renova ", " · resets ", " · 更新 ") + ResetTime(Get(window, "renova_epoch"))); } text.AppendLine(T("Motores: ", "Engines: ", "エンジン: ") + EngineNames(account)); text.AppendLine(T("Agentes: ", "Agents: ", "エージェント: ") + N(Get(account, "agentes_rodando"), 0) + T(" · fila por cota: ", " · quota queue: ", " · 枠待ち: ") + N(Get(account, "fila_cota"), 0)); text.AppendLine(T("Último limite: ", "Last limit: ", "最終制限: ") + ResetTime(Get(account, "ultimo_limite_epoch"))); text.Append(T("Medição: ", "Measured: ", "計測: ") + ResetTime(Get(account, "medido_epoch"))); return text.ToString(); }
        /// <summary>
        /// The windows read for the account's provider: the week for codex, the week and 5 hours
        /// for glm, else 5 hours, 7 days, then the month.
        /// </summary>
        private IEnumerable<string> AccountWindows(object account) { string provider = S(Get(account, "provedor")); Dictionary<string, object> windows = Map(Get(account, "janelas")); return Array.FindAll(provider == "codex" ? WeeklyWindow : provider == "glm" ? GlmWindows : new[] { "h5", "d7", "mes" }, windows.ContainsKey); }
        /// <summary>
        /// Joins the "motores" entries with commas, or returns "—" when there are none.
        /// </summary>
        private string EngineNames(object account) { var list = Arr(Get(account, "motores")); var names = list.ConvertAll(item => S(item)); string joined = string.Join(", ", names.ToArray()); return joined.Length > 0 ? joined : "—"; }

        /// <summary>
        /// Paints at fixed offsets with y running downward. The return banner (38) and long engine
        /// names (42 instead of 24) add exactly the 38 and 18 that OpenQuota adds to cardHeight, so
        /// those two parts must change together.
        /// </summary>
        private void PaintQuota(Graphics g, object account, float width, float height) {
            Color color = AccountColor(account); float x = 16; float innerWidth = width - 32;
            Fill(g, new RectangleF(16, 16, 32, 32), Color.FromArgb(40, 55, 75), 9); CenterLabel(g, ProviderGlyph(account), title, color, new RectangleF(16, 16, 32, 32));
            Label(g, ProviderName(account) + " · " + S(Get(account, "apelido")), bold, ink, 58, 15, width - 76); Label(g, QuotaState(account) + " · " + CascadeLabel(account), small, color, 58, 34, width - 76);
            float y = 62; if (ShowAccountReturn(account)) { Fill(g, new RectangleF(x, y, innerWidth, 28), Color.FromArgb(64, 36, 48), 6); Label(g, ReturnLabel(account), bold, red, x + 10, y + 6, innerWidth - 20); y += 38; }
            // Array.FindAll in AccountWindows keeps the provider order and only the windows
            // present. Each window takes 65 pixels. The bar is clamped to 0–100, so on a 380-wide
            // card (inner width 348) 25% left fills 87 pixels.
            foreach (string id in AccountWindows(account)) { object window = Get(Get(account, "janelas"), id); if (Percent(Get(window, "restante_pct")) == null) continue; Label(g, id == "h5" ? T("Janela de 5 horas", "5 hour window", "5時間枠") : id == "mes" ? T("Mês", "Month", "月") : T("Semana", "Weekly window", "週間枠"), normal, ink, x, y, innerWidth - 140); TextAt(g, Number(Get(window, "restante_pct"), "%") + T(" restante", " remaining", " 残り"), bold, color, new RectangleF(width - 154, y, 138, 20)); Fill(g, new RectangleF(x, y + 24, innerWidth, 6), Color.FromArgb(47, 60, 78), 3); if (Get(window, "restante_pct") != null) Fill(g, new RectangleF(x, y + 24, innerWidth * (float)Math.Max(0, Math.Min(100, N(Get(window, "restante_pct"), 0))) / 100, 6), color, 3); Label(g, T("Renova em ", "Resets ", "更新 ") + ResetTime(Get(window, "renova_epoch")), small, muted, x, y + 37, innerWidth); y += 65; }
            using (var divider = new Pen(Color.FromArgb(49, 64, 83))) g.DrawLine(divider, x, y, width - x, y); y += 13;
            // The names wrap inside a 40-pixel box. Over 48 characters they are assumed to take
            // two lines, and y advances 42 instead of 24.
            Label(g, T("MODELOS / MOTORES", "MODELS / ENGINES", "モデル / エンジン"), small, muted, x, y, innerWidth); y += 20; string names = EngineNames(account); using (var brush = new SolidBrush(ink)) g.DrawString(names, normal, brush, new RectangleF(x, y, innerWidth, 40)); y += names.Length > 48 ? 42 : 24;
            Label(g, T("Agentes rodando", "Running agents", "実行エージェント"), normal, muted, x, y, innerWidth - 58); Label(g, Number(Get(account, "agentes_rodando"), ""), bold, ink, width - 58, y, 42); y += 24;
            Label(g, T("Fila esperando cota", "Waiting for quota", "使用枠待ち"), normal, muted, x, y, innerWidth - 58); Label(g, Number(Get(account, "fila_cota"), ""), bold, ink, width - 58, y, 42); y += 29;
            Label(g, T("Último limite: ", "Last limit: ", "最終制限: ") + ResetTime(Get(account, "ultimo_limite_epoch")), small, muted, x, y, innerWidth); y += 21;
            Label(g, T("Medição: ", "Measured: ", "計測: ") + ResetTime(Get(account, "medido_epoch")), small, muted, x, y, innerWidth); y += 20;
            Label(g, T("Horário local · Esc para fechar", "Local time · Esc to close", "現地時間 · Escで閉じる"), small, muted, x, y, innerWidth);
        }

        /// <summary>
        /// Unknown ids fall back to the first ordered account, and the method does nothing when
        /// there are no accounts.
        /// </summary>
        private void OpenQuota(RectangleF anchor, string id) {
            var records = OrderedAccounts(); object account = records.Find(item => S(Get(item, "id")) == id); if (account == null && records.Count > 0) account = records[0]; if (account == null) return;
            // The previous popover is closed and disposed first, so only one is ever open.
            if (quotaPopover != null) { quotaPopover.Close(); quotaPopover.Dispose(); quotaPopover = null; }
            quotaPopover = new QuotaDropDown(); if (test) quotaPopover.Opacity = 0; quotaPopover.AutoClose = true; quotaPopover.Padding = Padding.Empty; quotaPopover.BackColor = Color.FromArgb(23, 32, 47); quotaPopover.DropShadowEnabled = true;
            // The width is fixed at 380, and the two height extras must match how far PaintQuota
            // advances y.
            int cardHeight = 370 + (ShowAccountReturn(account) ? 38 : 0) + (EngineNames(account).Length > 48 ? 18 : 0);
            var card = new QuotaCard(this, account, 380, cardHeight);
            // The height is capped to the work area less 32, with a floor of 120.
            // Taller cards scroll instead of leaving the screen.
            var host = new Panel { Size = new Size(card.Width, Math.Min(card.Height, Math.Max(120, WorkArea.Height - 32))), AutoScroll = true, BackColor = card.BackColor };
            // When the card overflows, the host grows by the scroll bar's width so the bar does
            // not cover the card's content.
            host.Controls.Add(card); if (card.Height > host.Height) host.Width += SystemInformation.VerticalScrollBarWidth;
            quotaPopover.Items.Add(new ToolStripControlHost(host) { AutoSize = false, Size = host.Size, Margin = Padding.Empty, Padding = Padding.Empty });
            // The anchor is in logical units, so it is multiplied by scale before conversion to
            // screen coordinates. X is clamped 4 pixels inside the working area. If the popover
            // would pass the bottom, it flips above the anchor's top, and is never placed above
            // area.Top + 4.
            var point = PointToScreen(new Point((int)(anchor.X * scale), (int)((anchor.Bottom) * scale) + 6)); var area = Screen.FromPoint(point).WorkingArea; point.X = Math.Max(area.Left + 4, Math.Min(point.X, area.Right - host.Width - 4)); if (point.Y + host.Height > area.Bottom - 4) point.Y = Math.Max(area.Top + 4, PointToScreen(new Point(0, (int)(anchor.Y * scale))).Y - host.Height - 6); quotaPopover.Show(point);
        }

        /// <summary>
        /// When DrawGroups reports it drew, this view is skipped. Otherwise rows are 88 high on a
        /// 96-pixel pitch, shifted up by navScroll: with navScroll 100, row 1 sits at bounds.Y + 2.
        /// </summary>
        private void DrawNavigation(Graphics g, RectangleF bounds) {
            if (DrawGroups(g, bounds)) return;
            Fill(g, bounds, Color.FromArgb(20, 28, 41), 12);
            // Clipping keeps partly scrolled rows inside the panel; the saved state is restored
            // after the loop.
            var state = g.Save(); g.SetClip(bounds, CombineMode.Intersect);
            for (int i = 0; i < machines.Count; i++) {
                Machine item = machines[i]; RectangleF row = new RectangleF(bounds.X + 6, bounds.Y + 6 + i * 96 - navScroll, bounds.Width - 12, 88);
                // Rows entirely outside the bounds get no drawing and no hit.
                if (!row.IntersectsWith(bounds)) continue;
                bool picked = S(Get(item.Data, "id")) == selected;
                Fill(g, row, picked ? Color.FromArgb(34, 65, 79) : Color.FromArgb(28, 38, 54), 8);
                // The dot and the status text share one precedence: offline red, then freio amber,
                // then green. Working versus Idle depends on whether the machine has any
                // activities.
                Color dot = !Current(item) ? red : B(Get(Get(item.Data, "config"), "freio_ativo")) ? amber : green;
                IconAt(g, IsGpu(item) ? "gpu" : "machine", row.X + 10, row.Y + 12, picked ? cyan : muted); LabelVar(g, S(Get(item.Data, "nome")), bold, ink, row.X + 34, row.Y + 10, row.Width - 70);
                using (SolidBrush b = new SolidBrush(dot)) g.FillEllipse(b, row.Right - 17, row.Y + 15, 6, 6); string text = !Current(item) ? T("Offline", "Offline", "オフライン") : B(Get(Get(item.Data, "config"), "freio_ativo")) ? T("Freio", "Throttled", "制限中") : Activities(item).Count > 0 ? T("Trabalhando", "Working", "稼働中") : T("Ocioso", "Idle", "待機中");
                Label(g, IsGpu(item) ? "GPU · " + text : text, small, dot, row.X + 10, row.Y + 32, row.Width - 20);
                NavigationMetrics(g, item, row);
                // Tooltip and hit bounds are intersected with the panel, so the clipped part of a
                // row never answers the pointer.
                object agents = Get(item.Data, "agentes"); string engineAgents = agents is Dictionary<string, object> ? "C " + Ratio(Get(agents, "claude")) + " · X " + Ratio(Get(agents, "codex")) : Ratio(agents); tips.Add(new TipHit { Bounds = RectangleF.Intersect(row, bounds), Text = T("Agentes: ", "Agents: ", "エージェント: ") + engineAgents });
                hits.Add(new Hit { Bounds = RectangleF.Intersect(row, bounds), Kind = "select", Machine = item });
            }
            g.Restore(state);
        }

        /// <summary>
        /// One line right-aligned in the box and cut with an ellipsis.
        /// </summary>
        private void TextAt(Graphics g, string text, Font f, Color c, RectangleF box) {
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Far, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter })
            using (SolidBrush brush = new SolidBrush(c)) g.DrawString(text, f, brush, box, format);
        }
        // Minimal notation for plan credits ("162.19" → "162.2").
        private string DecimalNumber(object value) {
            // Null shows as "—", while any other value is formatted as a number.
            if (value == null) return "—";
            double number = N(value, 0);
            // Formats with at most one decimal in the chosen UI culture, so 162.19 reads "162,2"
            // in pt-BR and 12.0 reads "12".
            return number.ToString("0.#", CultureInfo.GetCultureInfo(Lang == "pt" ? "pt-BR" : Lang == "ja" ? "ja-JP" : "en-US"));
        }
        /// <summary>
        /// The type comparison ignores case.
        /// </summary>
        private bool IsGpu(Machine machine) { return S(Get(machine.Data, "tipo")).Equals("gpu", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// A missing used or total value gives "—" rather than a partial text.
        /// </summary>
        private string Absolute(object used, object total, string unit) { return used == null || total == null ? "—" : DecimalNumber(used) + T(" de ", " of ", " / ") + DecimalNumber(total) + unit; }
        private string CpuAbsolute(Machine m) { return Absolute(Get(m.Data, "cpu_nucleos_usados"), Get(m.Data, "cpu_nucleos_total"), T(" núcleos", " cores", " コア")); }
        private string RamAbsolute(Machine m) { return Absolute(Get(m.Data, "ram_usada_gb"), Get(m.Data, "ram_total_gb"), " GB"); }
        private string VramAbsolute(Machine m) { return Absolute(Get(m.Data, "gpu_vram_usada_gb"), Get(m.Data, "gpu_vram_total_gb"), " GB VRAM"); }
        /// <summary>
        /// Free space is required. A total of 1000 GB or more is shown as TB divided by 1000, so
        /// 2000 becomes "2 TB" and 512 stays "512 GB".
        /// </summary>
        private string DiskAbsolute(Machine m) { object free = Get(m.Data, "disco_livre_gb"), total = Get(m.Data, "disco_total_gb"); if (free == null) return "—"; return DecimalNumber(free) + T(" GB livres", " GB free", " GB 空き") + (total == null ? "" : T(" de ", " of ", " / ") + (N(total,0) >= 1000 ? DecimalNumber(N(total,0)/1000) + " TB" : DecimalNumber(total) + " GB")); }
        private void MiniMetric(Graphics g, float x, float y, float width, string name, object value, Color color) { MiniMetric(g, x, y, width, name, value, color, null); }
        /// <summary>
        /// The label prefers the absolute text and falls back to the percentage. The bar is drawn
        /// only for a non-null value, clamped to 0–100, and the tooltip always leads with the
        /// percentage.
        /// </summary>
        private void MiniMetric(Graphics g, float x, float y, float width, string name, object value, Color color, string absolute) { string label = name + " " + (absolute ?? Number(value, "%")); LabelVar(g, label, small, muted, x, y, width); Fill(g, new RectangleF(x, y + 15, width, 2), Color.FromArgb(47, 60, 78), 1); if (value != null) Fill(g, new RectangleF(x, y + 15, width * (float)Math.Max(0, Math.Min(100, N(value, 0))) / 100, 2), color, 1); tips.Add(new TipHit { Bounds = new RectangleF(x, y, width, 18), Text = name + " " + Number(value, "%") + (absolute == null ? "" : " · " + absolute) }); }
        private void NavigationMetrics(Graphics g, Machine m, RectangleF row) {
            // Two columns with a 12-pixel gap share the row less its margins; a 240-wide row gives
            // 102-pixel columns.
            float width = (row.Width - 36) / 2, x = row.X + 12, y = row.Y + 50; bool gpu = IsGpu(m);
            string cpuLabel = NavigationValue(m, "cpu"), ramLabel = NavigationValue(m, "ram"), vramLabel = ShortMemory(Get(m.Data, "gpu_vram_usada_gb"), Get(m.Data, "gpu_vram_total_gb"));
            // A machine that fails Current passes a null value, so its bar stays empty while the
            // label text still shows.
            MiniMetric(g, x, y, width, gpu ? "GPU" : "CPU", Current(m) ? Get(m.Data, gpu ? "gpu_pct" : "cpu_pct") : null, cyan, gpu ? Number(Get(m.Data, "gpu_pct"), "%") : cpuLabel);
            // A null percentage when the total is not positive avoids dividing by zero; 6 GB used
            // of 24 GB gives 25.
            double vramTotal = N(Get(m.Data, "gpu_vram_total_gb"), 0); object vramPct = vramTotal > 0 ? (object)(100 * N(Get(m.Data, "gpu_vram_usada_gb"), 0) / vramTotal) : null;
            MiniMetric(g, x + width + 12, y, width, gpu ? "VRAM" : "RAM", Current(m) ? (gpu ? vramPct : Get(m.Data, "ram_pct")) : null, purple, gpu ? vramLabel : ramLabel);
            // Adds a second tooltip over the memory metric, which falls back to the percentage
            // when the absolute text is "—".
            string memoryAbsolute = gpu ? VramAbsolute(m) : RamAbsolute(m); if (memoryAbsolute == "—") memoryAbsolute = Number(gpu ? vramPct : Get(m.Data, "ram_pct"), "%"); tips.Add(new TipHit { Bounds = new RectangleF(x + width + 12, y, width, 18), Text = memoryAbsolute });
            // GPU machines show their temperature on the third line, and other machines show disk
            // space.
            string secondary = gpu ? T("Temperatura · ", "Temperature · ", "温度 · ") + Number(Get(m.Data, "gpu_c"), " °C") : DiskAbsolute(m);
            LabelVar(g, secondary, small, muted, x, row.Y + 70, row.Width - 24);
        }
    }
}
