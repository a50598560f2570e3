/*
 * Draws and handles the dashboard's scrollable settings page, raises Windows balloon alerts for
 * new Home alerts, draws the update banner, writes the panel log, and loads and saves the web
 * panel's preferences. DrawSettings runs on each paint. It sets settingsViewport and the scroll
 * range, and it records clickable hits and tips clipped to that viewport. Each hit kind starts
 * with "settings:", and HandleSettingsClick parses it, changes state, then saves and repaints.
 * UpdateAlertNotifications compares alert keys against the set from its previous call. Its filters
 * and quiet hours read painelPrefs, which LoadPainelPreferences fills.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenveBex {
    internal sealed partial class Dashboard : Form {
        // The last download measurement for the banner. Desktop alerts (notificacoes) and the alert
        // keys already announced; null means no baseline yet.
        private AtualizacaoMedicao updateMeasurement;
        private bool desktopAlerts;
        private HashSet<string> previousDesktopAlerts;
        // Start with Windows as Task Scheduler last reported it (null until read), and whether
        // that read failed.
        private bool? settingsStartup;
        private bool settingsStartupError;
        // The painel theme (dark, light or system) and its preferences (painel_prefs).
        private string painelTheme = "dark";
        /// <summary>
        /// Holds only the keys LoadPainelPreferences accepts. The values are bools, or the strings
        /// for density and the quiet-hour bounds.
        /// </summary>
        private readonly Dictionary<string, object> painelPrefs = new Dictionary<string, object>();
        private void UpdateAlertNotifications() {
            // Returns before touching previousDesktopAlerts, so a skipped or stale pass leaves the
            // old baseline in place.
            if (test || disposed || !desktopAlerts || tray == null || Stale) return;
            var current = new HashSet<string>(StringComparer.Ordinal);
            int newCount = 0;
            object first = null;
            // Alerts of a disabled kind are left out of the key set. If that kind is enabled
            // later, its open alerts are not in the baseline and are counted as new.
            foreach (var item in HouseAlerts(false)) {
                var row = Get(item, "row");
                if (!AlertKindEnabled(S(Get(row, "type")))) continue;
                string id = S(Get(row, "id"));
                // With no id, a composite key stands in, for example "quota/pc1/42" from type,
                // machine and task_id.
                if (id.Length == 0) id = S(Get(row, "type")) + "/" + S(Get(row, "machine")) + "/" + S(Get(row, "task_id"));
                // The source prefix keeps equal ids from different sources apart, as HouseAlertKey
                // does.
                id = S(Get(item, "source")) + ":" + id;
                // A key seen twice in one pass is counted once.
                if (!current.Add(id)) continue;
                // On the first pass after startup, or after the alerts toggle, the baseline is
                // null. That pass only records the keys and announces nothing.
                if (previousDesktopAlerts != null && !previousDesktopAlerts.Contains(id)) {
                    newCount++;
                    if (first == null) first = item;
                }
            }
            // The baseline is replaced before the quiet-hours check. Alerts that arrive during
            // quiet hours are therefore absorbed and never announced later. An alert that clears
            // and comes back counts as new again.
            previousDesktopAlerts = current;
            if (newCount == 0 || QuietAlerts()) return;
            // One new alert shows its own title and machine; two or more show only the count.
            string text = newCount == 1
                ? AlertTitle(Get(first, "row")) + " · " + SummaryRowMachine(first)
                : T("Há " + newCount + " novos alertas da Casa.", newCount + " new Home alerts.", "ホームに新しい警告が " + newCount + " 件あります。");
            try {
                // A failed balloon raises Win32Exception, which is dropped so the check cannot
                // fail a refresh.
                tray.ShowBalloonTip(5000, "IxvoMex · " + T("Alertas", "Alerts", "警告"), text, ToolTipIcon.Warning);
            } catch (System.ComponentModel.Win32Exception) { }
        }
        // The settings page's scrolling viewport from the last paint, and its scroll and range.
        private RectangleF settingsViewport;
        private int settingsScroll, settingsScrollMax;
        /// <summary>
        /// The graphite theme uses fixed colors; otherwise these fall back to the shared theme
        /// colors.
        /// </summary>
        private Color SettingsMuted { get { return graphiteTheme ? Color.FromArgb(182, 172, 204) : muted; } }
        private Color SettingsTrack { get { return graphiteTheme ? Color.FromArgb(57, 50, 76) : HouseTrack; } }
        private void DrawSettings(Graphics g, RectangleF area) {
            // The two preference cards sit side by side from 852 px. Separately, the machine grid
            // uses 3 columns from 790 px, 2 from 480 px, and 1 below that.
            bool twoColumns = area.Width >= 852f;
            int columns = area.Width >= 790 ? 3 : area.Width >= 480 ? 2 : 1;
            // Ceiling division with a floor of one row. For example, 5 machines in 3 columns gives
            // 2 rows, and 0 machines still reserves 1 row for the waiting message.
            int rows = Math.Max(1, (homeMachines.Count + columns - 1) / columns);
            // 253 is the taller card (241) plus a 12 px gap. Stacked, it is 191 + 12 + 241 + 12 =
            // 456.
            int preferencesHeight = 253 + (twoColumns ? 0 : 203);
            // The machines card needs a 41 px header plus 47 px per row, with 8 px of bottom
            // margin. For example, a width of 400 with 4 machines gives 456 + 41 + 188 + 8 = 693.
            int bodyHeight = preferencesHeight + 41 + rows * 47 + 8;
            // The top 61 px hold the fixed title and subtitle; only the area below them scrolls.
            settingsViewport = new RectangleF(area.X, area.Y + 61, area.Width, Math.Max(1, area.Height - 61));
            // Continuing the example, a 380 px viewport gives a maximum scroll of 693 − 380 = 313.
            // Content that fits gives 0.
            settingsScrollMax = Math.Max(0, (int)Math.Ceiling(bodyHeight - settingsViewport.Height));
            // The offset is clamped on every paint, so a resize that shrinks the range cannot
            // leave the page scrolled past its end.
            settingsScroll = Math.Max(0, Math.Min(settingsScrollMax, settingsScroll));
            RectangleF body = new RectangleF(area.X + 1, settingsViewport.Y + 1 - settingsScroll, area.Width - 9, bodyHeight);
            // The heading and subtitle use area.Y, not body.Y. They are drawn before the clip and
            // do not move with the scroll.
            Label(g, T("Configurações", "Settings", "設定"), houseHeading, ink, body.X, area.Y + 1, body.Width - 126);
            Label(g, T("Preferências deste dispositivo", "Preferences for this device", "この端末の環境設定"), normal, SettingsMuted, body.X + 1, area.Y + 31, body.Width - 2);
            var saved = g.Save();
            g.SetClip(settingsViewport, System.Drawing.Drawing2D.CombineMode.Intersect);
            // Marks where this frame's tips begin, so that only they are clipped afterwards.
            int firstTip = tips.Count;
            float columnWidth = twoColumns ? (body.Width - 12) / 2 : body.Width;
            // Side by side, the Appearance card is stretched to 241, the height of the four-row
            // Behavior card. Stacked, it keeps its own three rows: 41 + 3 × 50 = 191.
            var appearance = new RectangleF(body.X, body.Y, columnWidth, twoColumns ? 241 : 191);
            var behavior = new RectangleF(twoColumns ? appearance.Right + 12 : body.X, twoColumns ? appearance.Y : appearance.Bottom + 12, columnWidth, 241);
            SettingsCard(g, appearance, T("Aparência", "Appearance", "外観"));
            SettingsCard(g, behavior, T("Comportamento", "Behavior", "動作"));

            var row = SettingsRow(appearance, 0);
            // The last argument reserves room on the right for the control: two 74 px buttons plus
            // 3 px gaps take 154, leaving 7 spare. The same rule gives 189 for four 42 px buttons,
            // 132 for three 38 px buttons, and 49 for a toggle.
            SettingsCaption(g, row, T("Tema", "Theme", "テーマ"), T("Paleta da interface", "Interface palette", "画面の配色"), 161);
            DrawSettingsChoice(g, row, "theme", new string[] {"midnight", "graphite"}, new string[] {T("Meia-noite", "Midnight", "ミッドナイト"), T("Grafite", "Graphite", "グラファイト")}, graphiteTheme ? "graphite" : "midnight", 74);
            row = SettingsRow(appearance, 1);
            SettingsCaption(g, row, T("Reduzir efeitos", "Reduce effects", "効果を抑える"), houseSystemMotion ? T("Animações das máquinas", "Machine animations", "マシンのアニメーション") : T("O Windows já reduz as animações", "Windows already reduces animation", "Windows がアニメーションを抑えています"), 49);
            DrawSettingsToggle(g, row, "settings:effects", reduceHouseEffects, true);
            row = SettingsRow(appearance, 2);
            SettingsCaption(g, row, T("Idioma", "Language", "言語"), T("Automático segue o Windows", "Auto follows Windows", "自動は Windows に従います"), 189);
            // An empty preferredLanguage marks the automatic choice.
            DrawSettingsChoice(g, row, "language", new string[] {"auto", "pt", "en", "ja"}, new string[] {T("Auto", "Auto", "自動"), "PT", "EN", "日本語"}, preferredLanguage.Length == 0 ? "auto" : preferredLanguage, 42);

            row = SettingsRow(behavior, 0);
            SettingsCaption(g, row, T("Sempre no topo", "Always on top", "常に手前に表示"), T("Mantém o painel visível sobre outras janelas", "Keep above other windows", "ほかのウィンドウより手前に表示"), 49);
            DrawSettingsToggle(g, row, "settings:pin", pinned, true);
            row = SettingsRow(behavior, 1);
            // While a startup change is running, the row reports the check in progress and its
            // toggle gets no hit area. After a failed read, the row invites a retry.
            var startupDetail = startupChanging
                ? T("Consultando o Agendador…", "Checking Task Scheduler…", "タスク スケジューラを確認中…")
                : settingsStartupError
                    ? T("Indisponível · clique para tentar de novo", "Unavailable · click to retry", "取得できません · クリックして再試行")
                    : T("Abre o IxvoMex ao entrar na sessão", "Open IxvoMex on sign-in", "サインイン時に IxvoMex を開く");
            SettingsCaption(g, row, T("Iniciar com o Windows", "Start with Windows", "Windows 起動時に開始"), startupDetail, 49);
            // Only a known true shows as on; an unread (null) state draws as off.
            DrawSettingsToggle(g, row, "settings:startup", settingsStartup == true, !startupChanging);
            row = SettingsRow(behavior, 2);
            SettingsCaption(g, row, T("Intervalo da telemetria", "Telemetry interval", "計測の更新間隔"), T("Frequência com o painel aberto", "Refresh rate with the panel open", "パネル表示中の更新頻度"), 132);
            DrawSettingsChoice(g, row, "interval", new string[] {"5", "10", "30"}, new string[] {"5 s", "10 s", "30 s"}, settingsInterval.ToString(), 38);
            row = SettingsRow(behavior, 3);
            SettingsCaption(g, row, T("Notificações", "Notifications", "通知"), T("Novos alertas da Casa no Windows", "New Home alerts in Windows", "ホームの新しい警告を Windows に表示"), 49);
            DrawSettingsToggle(g, row, "settings:alerts", desktopAlerts, true);

            // The machines card always starts below the full preferences block, whether the cards
            // are stacked or side by side.
            RectangleF machinesCard = new RectangleF(body.X, body.Y + preferencesHeight, body.Width, 41 + rows * 47);
            SettingsCard(g, machinesCard, T("Máquinas visíveis", "Visible machines", "表示するマシン"));
            if (homeMachines.Count == 0) Label(g, T("Aguardando telemetria da Casa", "Waiting for Home telemetry", "ホームからの計測を待機中"), small, SettingsMuted, machinesCard.X + 14, machinesCard.Y + 48, machinesCard.Width - 28);
            // Subtracts the 14 px side insets and the 8 px gaps between columns, then splits the
            // rest evenly.
            float machineWidth = (machinesCard.Width - 28 - (columns - 1) * 8) / columns;
            for (int index = 0; index < homeMachines.Count; index++) {
                var machine = homeMachines[index];
                // Calculate from the full, unclipped list: a neighbor clipped
                // by the viewport must not shift this row.
                var box = new RectangleF(machinesCard.X + 14 + (index % columns) * (machineWidth + 8),
                    machinesCard.Y + 41 + (index / columns) * 47, machineWidth, 38);
                // Off-screen machines are skipped, but their index still fixes where the next
                // visible one lands.
                if (!box.IntersectsWith(settingsViewport)) continue;
                Fill(g, box, Color.FromArgb(85, SettingsTrack), 6);
                DrawOsIcon(g, machine, box.X + 9, box.Y + 11, Current(machine), HouseCard);
                LabelVar(g, S(Get(machine.Data, "nome")), bold, ink, box.X + 30, box.Y + 11, box.Width - 82);
                // The toggle covers the whole machine box, and its kind carries the machine id for
                // HandleSettingsClick.
                DrawSettingsToggle(g, box, "settings:machine:" + S(Get(machine.Data, "id")), HouseMachineVisible(machine), true);
            }
            // Tooltips added this frame are clipped to the viewport.
            for (int index = firstTip; index < tips.Count; index++) tips[index].Bounds = RectangleF.Intersect(tips[index].Bounds, settingsViewport);
            // Restores the clip before the scrollbar is drawn, so the thumb is not cut at the
            // viewport's edge.
            g.Restore(saved);
            if (settingsScrollMax > 0) {
                // Thumb length is track² / (track + max), at least 16 and at most the
                // track. For example, 380² / 443 ≈ 326.
                float track = settingsViewport.Height, thumb = Math.Min(track, Math.Max(16, track * track / (track + settingsScrollMax)));
                // The thumb moves over track − thumb pixels, so at the maximum scroll its bottom
                // meets the viewport's bottom.
                Fill(g, new RectangleF(settingsViewport.Right - 3, settingsViewport.Y + settingsScroll * (track - thumb) / settingsScrollMax, 3, thumb), SettingsTrack, 2);
            }
        }
        /// <summary>
        /// Rows are 50 px apart, below the card's 41 px header and inside 14 px side insets.
        /// </summary>
        private RectangleF SettingsRow(RectangleF card, int index) { return new RectangleF(card.X + 14, card.Y + 41 + index * 50, card.Width - 28, 50); }
        private void SettingsCard(Graphics g, RectangleF card, string caption) {
            // Cards scrolled wholly out of view are not drawn. The same test guards every row
            // helper below.
            if (!card.IntersectsWith(settingsViewport)) return;
            HouseFrame(g, card, HouseCard, HouseBorder, 10);
            Fill(g, new RectangleF(card.X + 14, card.Y + 15, 3, 13), SettingsAccent, 1);
            Label(g, caption, bold, ink, card.X + 24, card.Y + 13, card.Width - 38);
        }
        private void SettingsCaption(Graphics g, RectangleF row, string label, string detail, int reserve) {
            if (!row.IntersectsWith(settingsViewport)) return;
            Fill(g, new RectangleF(row.X, row.Y, Math.Max(1, row.Width), 1), Color.FromArgb(130, SettingsTrack), 0);
            LabelVar(g, label, bold, ink, row.X, row.Y + 8, Math.Max(10, row.Width - reserve));
            LabelVar(g, detail, small, SettingsMuted, row.X, row.Y + 25, Math.Max(10, row.Width - reserve));
        }
        private void DrawSettingsChoice(Graphics g, RectangleF row, string key, string[] values, string[] labels, string selection, int width) {
            if (!row.IntersectsWith(settingsViewport)) return;
            // Buttons are right-aligned: n buttons of width w take n × (w + 3) px ending at the
            // row's right edge.
            float x = row.Right - values.Length * (width + 3);
            for (int index = 0; index < values.Length; index++) {
                var box = new RectangleF(x + index * (width + 3), row.Y + 12, width, 26);
                // Plain string equality, so a selection that matches no value leaves every button
                // inactive.
                bool active = values[index] == selection;
                HouseFrame(g, box, active ? Color.FromArgb(38, SettingsAccent) : Color.FromArgb(100, SettingsTrack), active ? SettingsAccent : SettingsTrack, 5);
                CenterLabel(g, labels[index], small, active ? SettingsAccent : ink, box);
                // Each button's kind is "settings:" + key + ":" + value, for example
                // "settings:interval:30".
                SettingsHit(box, "settings:" + key + ":" + values[index], labels[index]);
            }
        }
        private void DrawSettingsToggle(Graphics g, RectangleF row, string kind, bool active, bool enabled) {
            if (!row.IntersectsWith(settingsViewport)) return;
            // A 36 × 20 track is centered vertically at the row's right edge. The knob sits 19 px
            // in when on and 5 px in when off.
            var track = new RectangleF(row.Right - 38, row.Y + (row.Height - 20) / 2, 36, 20);
            HouseFrame(g, track, active ? Color.FromArgb(45, SettingsAccent) : SettingsTrack, active ? SettingsAccent : HouseBorder, 10);
            using (var brush = new SolidBrush(active ? SettingsAccent : SettingsMuted)) g.FillEllipse(brush, track.X + (active ? 19 : 5), track.Y + 4, 12, 12);
            // The click target is the whole row, not just the track. A disabled toggle is drawn
            // but cannot be clicked.
            if (enabled) SettingsHit(row, kind, active ? T("Ligado", "On", "オン") : T("Desligado", "Off", "オフ"));
        }
        private void SettingsHit(RectangleF box, string kind, string tip) {
            // Only the visible part of a control becomes clickable. Fully clipped controls add
            // nothing, so clicks in the header or outside the page never reach scrolled-away
            // settings.
            var visible = RectangleF.Intersect(box, settingsViewport);
            if (visible.Width <= 0 || visible.Height <= 0) return;
            hits.Add(new Hit { Kind = kind, Bounds = visible });
            tips.Add(new TipHit { Bounds = visible, Text = tip });
        }
        private bool ScrollSettings(PointF point, int delta) {
            // Returns false outside the viewport, so the wheel event is not taken by the settings
            // page.
            if (!settingsViewport.Contains(point)) return false;
            // Half the wheel delta moves the page, and the offset is clamped to the range from the
            // last paint. For example, a delta of −120 scrolls down 60 px.
            settingsScroll = Math.Max(0, Math.Min(settingsScrollMax, settingsScroll - delta / 2));
            Invalidate(); return true;
        }
        private bool HandleSettingsClick(Hit hit) {
            if (!hit.Kind.StartsWith("settings:", StringComparison.Ordinal)) return false;
            // Drops the 9-character "settings:" prefix.
            string value = hit.Kind.Substring(9);
            int split = value.IndexOf(':');
            // Splits at the first colon only. "machine:a:b" gives the category "machine" and the
            // setting "a:b"; "pin" gives an empty setting.
            string setting = split < 0 ? "" : value.Substring(split + 1);
            switch (split < 0 ? value : value.Substring(0, split)) {
                case "theme": graphiteTheme = setting == "graphite"; break;
                case "language": SetPreferredLanguage(setting); break;
                case "interval":
                    int seconds;
                    // Values not listed in SettingsIntervals are ignored without saving.
                    if (!int.TryParse(setting, out seconds) || Array.IndexOf(SettingsIntervals, seconds) < 0) break;
                    settingsInterval = seconds; ApplyRefreshInterval(); break;
                case "pin": SetPinned(!pinned); break;
                // These two cases return before the shared save and repaint below.
                case "effects": ToggleHouseEffects(); return true;
                case "startup": ToggleSettingsStartup(this, EventArgs.Empty); return true;
                case "alerts":
                    desktopAlerts = !desktopAlerts;
                    // Clearing the baseline makes the next alert pass record current alerts
                    // silently, so switching notifications on does not announce everything already
                    // open.
                    previousDesktopAlerts = null;
                    break;
                case "machine":
                    // Remove fails when the id is not hidden, so the same click hides it instead.
                    // houseScroll is then reset because the visible list changed.
                    if (!hiddenHouseMachines.Remove(setting)) hiddenHouseMachines.Add(setting);
                    houseScroll = 0;
                    break;
                // Unknown categories return false, and nothing is saved.
                default: return false;
            }
            SaveSettings(); Invalidate(); return true;
        }
        private void SetPreferredLanguage(string value) {
            // Other values are ignored, leaving the current preference unchanged.
            if (value != "auto" && value != "pt" && value != "en" && value != "ja") return;
            string previous = Lang;
            preferredLanguage = value == "auto" ? "" : value;
            // The tray is rebuilt only when the effective language changes. Switching from auto to
            // a language that Lang already reports rebuilds nothing.
            if (previous != Lang) RebuildLocalizedTray();
        }
        /// <summary>
        /// Opens the settings page at a fixed size and clicks every control. It checks the
        /// resulting state, a save-and-reload round trip, legacy defaults, the automatic language
        /// and scrolling at the minimum window size. The finally block puts back the earlier
        /// preferences and view state.
        /// </summary>
        private void QaSettingsPreferences() {
            // Takes the preferences snapshot before any click, for the restore in finally.
            var snapshot = SettingsData();
            Size oldSize = ClientSize;
            float oldScale = scale;
            bool oldSettingsOpen = settingsOpen;
            bool oldStartupError = settingsStartupError;
            bool? oldStartup = settingsStartup;
            int oldSettingsScroll = settingsScroll;
            int oldHouseScroll = houseScroll;
            string oldLanguage = Lang;
            try {
                QaStage("settings-302");
                NavigateHouse("settings");
                scale = 1; ClientSize = new Size(1120, 680);
                CaptureHouseQA("302-configuracoes");
                // Looks up a hit by its kind without the "settings:" prefix, for example
                // "interval:30". It returns null when that control was not drawn.
                Func<string, Hit> find = key => hits.Find(h => h.Kind == "settings:" + key);
                Check230("302_settings_controls_visible", settingsOpen && find("theme:graphite") != null
                    && find("language:auto") != null && find("language:pt") != null && find("language:en") != null && find("language:ja") != null
                    && find("effects") != null && find("pin") != null && find("startup") != null && find("interval:30") != null && find("alerts") != null
                    && homeMachines.Count > 0 && hits.FindAll(h => h.Kind.StartsWith("settings:machine:", StringComparison.Ordinal)).Count == homeMachines.Count);
                var machine = homeMachines[0]; string machineHit = "machine:" + S(Get(machine.Data, "id"));
                bool previousPinned = pinned, previousEffects = reduceHouseEffects, previousAlerts = desktopAlerts, previousMachine = HouseMachineVisible(machine);
                bool? previousStartup = settingsStartup;
                // Startup is clicked last. Every other listed click saves settings before it.
                foreach (var kind in new[] { "theme:graphite", "effects", "pin", "interval:30", "alerts", machineHit, "startup" }) ClickHit(find(kind));
                // Picks a language different from the current one, so the click is sure to change
                // Lang.
                string nextLanguage = oldLanguage == "ja" ? "en" : "ja";
                ClickHit(find("language:" + nextLanguage));
                Check230("302_settings_live_actions", IsGraphiteTheme && Lang == nextLanguage && pinned != previousPinned
                    && reduceHouseEffects != previousEffects && desktopAlerts != previousAlerts && refresh.Interval == 30000
                    && HouseMachineVisible(machine) != previousMachine && settingsStartup != previousStartup);

                // Passes SettingsData through Program.Json to get the object form that
                // LoadPreferences reads.
                object saved = Program.Json.DeserializeObject(Program.Json.Serialize(SettingsData()));
                // Loading null checks the defaults: midnight theme, automatic language, a 5 s
                // interval, notifications off, and every machine visible.
                LoadPreferences(null);
                Check230("302_settings_legacy_defaults", !IsGraphiteTheme && PreferredLanguage.Length == 0 && settingsInterval == 5
                    && !desktopAlerts && HouseMachineVisible(machine));
                LoadPreferences(saved);
                Check230("302_settings_json_roundtrip", IsGraphiteTheme && PreferredLanguage == nextLanguage && settingsInterval == 30
                    && desktopAlerts != previousAlerts && HouseMachineVisible(machine) != previousMachine);
                ClickHit(find("language:auto"));
                Check230("302_settings_language_auto", PreferredLanguage.Length == 0 && Lang == oldLanguage);
                CaptureHouseQA("302-configuracoes-grafite");

                // The exact supported floor keeps every setting reachable.
                ClientSize = new Size(LegacyMinWindowWidth, NormalMinWindowHeight);
                CapturePanel("302-configuracoes-minimo");
                // −2400 asks for 1200 px of scroll, past any range this layout makes, so the
                // offset ends clamped at the maximum.
                bool scrolled = settingsScrollMax > 0 && ScrollSettings(new PointF(settingsViewport.X + 2, settingsViewport.Y + 2), -2400);
                CapturePanel("302-configuracoes-rolagem");
                Check230("302_settings_scroll_and_hit_clip", scrolled && settingsScroll == settingsScrollMax
                    && find(machineHit) != null && hits.FindAll(h => h.Kind.StartsWith("settings:", StringComparison.Ordinal)).TrueForAll(h => settingsViewport.Contains(h.Bounds)));
            } finally {
                LoadPreferences(snapshot);
                // The pin and effects states are reapplied from the snapshot's own keys, and the
                // effects menu check is kept in step.
                SetPinned(B(Get(snapshot, "sempre_na_frente")));
                reduceHouseEffects = B(Get(snapshot, "reduzir_efeitos"));
                if (reduceEffectsItem != null) reduceEffectsItem.Checked = reduceHouseEffects;
                settingsOpen = oldSettingsOpen; settingsStartup = oldStartup; settingsStartupError = oldStartupError;
                settingsScroll = oldSettingsScroll; houseScroll = oldHouseScroll;
                // Size and scale are restored last, then the Home timer is updated for the
                // restored view.
                scale = oldScale; ClientSize = oldSize; UpdateHouseTimer();
            }
        }
        /// <summary>
        /// Kept in the same folder as the settings file.
        /// </summary>
        private string UpdatePackage { get { return Path.Combine(Path.GetDirectoryName(settingsPath), "widget-update.zip"); } }
        /// <summary>
        /// Once the form is disposed, the status is still recorded but nothing is repainted.
        /// </summary>
        private void ShowUpdateStatus(UpdateStatus status) { updateStatus = status; if (!disposed) Invalidate(); }
        private void DrawUpdateBanner(Graphics g) {
            // Nothing to report before a check, nor after one that found this version current.
            if (updateStatus == UpdateStatus.None || updateStatus == UpdateStatus.Current) return;
            string text; string action = "";
            switch (updateStatus) {
                case UpdateStatus.Available:
                    text = T("Atualização disponível", "Update available", "更新があります") + " · " + updateVersion;
                    if (!updating) action = T("Baixar", "Download", "ダウンロード");
                    break;
                // A resumed transfer gets its own wording, and the remaining amount is added once
                // some bytes are known.
                case UpdateStatus.Downloading: text = (updateMeasurement != null && updateMeasurement.Etapa == EtapaTransferencia.Retomando
                        ? T("Retomando o download", "Resuming download", "ダウンロードを再開")
                        : T("Baixando", "Downloading", "ダウンロード中"));
                    if (updateMeasurement != null && updateMeasurement.Bytes > 0)
                        text += " · " + updateMeasurement.Texto(T("restam", "remaining", "残り"));
                    // Cancel is offered only while a cancellation source exists.
                    if (updateCancel != null) action = T("Cancelar", "Cancel", "キャンセル"); break;
                case UpdateStatus.Verifying: text = T("Verificando o arquivo", "Verifying the file", "ファイルを確認中"); break;
                case UpdateStatus.Ready: text = T("Versão pronta", "Update ready", "更新の準備完了") + " · " + updateVersion;
                    action = T("Reiniciar e atualizar", "Restart and update", "再起動して更新"); break;
                case UpdateStatus.Waiting: text = T("Pronta · aguardando o fim da interação", "Ready · waiting for you to finish", "操作の終了を待っています"); break;
                case UpdateStatus.Installing: text = T("Atualizando e reiniciando…", "Updating and restarting…", "更新して再起動しています…"); break;
                // Error and any status without its own case share this wording and offer a retry.
                default: text = T("Não foi possível atualizar", "Could not update", "更新できませんでした");
                    action = T("Tentar de novo", "Try again", "もう一度試す"); break;
            }
            // The banner is taller on the Home or settings view and thinner in the normal layout.
            // In compact mode it sits lower down.
            bool house = !compact && (ShowHouse || settingsOpen);
            float x = compact ? 160f : 157f;
            // The width leaves 197 px at the right and never drops below 1 px.
            var banner = new RectangleF(x, compact ? 100f : house ? 17f : 46f, Math.Max(1f, LW - x - 197f), house ? 30f : 17f);
            Color stateColor = updateStatus == UpdateStatus.Error ? amber : SettingsAccent;
            HouseFrame(g, banner, Color.FromArgb(24, stateColor), Color.FromArgb(90, stateColor), 6);
            // The action button gets its measured width plus 16 px, capped at 52% of the banner.
            // The text keeps the rest.
            float actionWidth = action.Length > 0 ? Math.Min(banner.Width * 0.52f, g.MeasureString(action, small).Width + 16) : 0f;
            float textY = banner.Y + (house ? 7 : 1);
            LabelVar(g, text, small, ink, banner.X + 9, textY, Math.Max(1f, banner.Width - actionWidth - 18));
            if (actionWidth > 0f) {
                var buttonBounds = new RectangleF(banner.Right - actionWidth, banner.Y, actionWidth, banner.Height);
                CenterLabel(g, action, bold, stateColor, buttonBounds);
                // The button is hit-tested as "update-action"; its meaning follows updateStatus.
                hits.Add(new Hit { Bounds = buttonBounds, Kind = "update-action" });
                tips.Add(new TipHit { Bounds = buttonBounds, Text = action });
            }
            // The progress rail needs both a known total and received bytes. Fracao scales the
            // filled part, so 0.25 fills a quarter of the rail.
            if ((updateStatus == UpdateStatus.Downloading || updateStatus == UpdateStatus.Verifying)
                && updateMeasurement != null && updateMeasurement.Total > 0 && updateMeasurement.Bytes > 0) {
                var rail = new RectangleF(banner.X + 5, banner.Bottom - 4, banner.Width - 10, 2);
                Fill(g, rail, HouseTrack, 1); Fill(g, new RectangleF(rail.X, rail.Y, rail.Width * (float)updateMeasurement.Fracao, rail.Height), stateColor, 1);
            }
        }
        private static bool UpdateTransactionOpen {
            // Any failure while checking for the rollback marker counts as an open transaction.
            get { try { return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rollback-pending.json")); } catch { return true; } }
        }
        private string LogPath { get { return Path.Combine(Path.GetDirectoryName(settingsPath), "ixvomex.log"); } }
        private Color PainelBack {
            get { return painelTheme == "light" ? Color.FromArgb(243, 246, 250) : Color.FromArgb(10, 17, 31); }
        }
        private void PainelLog(string text) {
            if (test) return;
            try {
                var info = new FileInfo(LogPath);
                // Past 256 KiB, the log is copied over the single ".1" backup and emptied, which
                // keeps at most two files.
                if (info.Exists && info.Length > 256 * 1024) {
                    File.Copy(LogPath, LogPath + ".1", true);
                    File.WriteAllText(LogPath, "");
                }
                // Each entry is one line: a UTC timestamp in "u" format, then the text with line
                // feeds turned into spaces. Write failures are dropped.
                File.AppendAllText(LogPath, DateTime.UtcNow.ToString("u") + " " + text.Replace('\n', ' ') + "\r\n");
            } catch { }
        }
        private void LoadPainelPreferences(object data) {
            string saved = S(Get(data, "tema_painel"));
            // Only "light" and "system" are kept; any other value, including a missing one,
            // becomes "dark".
            painelTheme = saved == "light" || saved == "system" ? saved : "dark";
            // Clearing first means keys missing from the saved data fall back to each Pref call's
            // default.
            painelPrefs.Clear();
            object raw = Get(data, "painel_prefs");
            foreach (var key in PainelBools)
                if (Get(raw, key) is bool) painelPrefs[key] = Get(raw, key);
            string density = S(Get(raw, "density"));
            // An explicit "compact" wins. Otherwise the older density_compact flag counts unless
            // density says "comfortable". Comfortable is stored as no key at all.
            if (density == "compact" || (density != "comfortable" && B(Get(raw, "density_compact"))))
                painelPrefs["density"] = "compact";
            foreach (var key in QueueNoticeTypes)
                if (Get(raw, key) is bool) painelPrefs[key] = Get(raw, key);
            foreach (var key in new [] { "quiet_start", "quiet_end" })
                if (QuietClock(S(Get(raw, key)))) painelPrefs[key] = Get(raw, key);
        }
        private void AddPainelPreferences(Dictionary<string, object> data) {
            data["painel"] = "web"; data["tema_painel"] = painelTheme;
            // The dictionary is copied, so later edits to painelPrefs do not change data already
            // handed out.
            data["painel_prefs"] = new Dictionary<string, object>(painelPrefs);
        }
        private bool Pref(string key, bool fallback) {
            object value;
            // A missing key, or a value that is not a bool, yields the fallback.
            return painelPrefs.TryGetValue(key, out value) && value is bool ? (bool)value : fallback;
        }
        private bool AlertKindEnabled(string type) {
            // Each of the four known alert types follows its own preference and is on by default.
            // Any other type is always notified.
            if (type == "no_heartbeat") return Pref("notify_offline", true);
            if (type == "quota") return Pref("notify_quota", true);
            if (type == "brake") return Pref("notify_brake", true);
            if (type == "long_task") return Pref("notify_long", true);
            return true;
        }
        private static bool QuietClock(string value) {
            // Matches only two-digit hours 00–23 and minutes 00–59. This fixed width is what lets
            // QuietAlerts compare times as strings.
            return System.Text.RegularExpressions.Regex.IsMatch(value, @"\A(?:[01]\d|2[0-3]):[0-5]\d\z");
        }
        private bool QuietAlerts() {
            if (!Pref("quiet", false)) return false;
            string start = painelPrefs.ContainsKey("quiet_start") ? S(painelPrefs["quiet_start"]) : "22:00";
            string end = painelPrefs.ContainsKey("quiet_end") ? S(painelPrefs["quiet_end"]) : "07:00";
            // The clock is UTC minus three hours, with no daylight-saving adjustment.
            string local = DateTime.UtcNow.AddHours(-3).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            bool afterStart = String.CompareOrdinal(local, start) >= 0, beforeEnd = String.CompareOrdinal(local, end) < 0;
            // Equal bounds never mute. When start ≥ end the window wraps midnight: with
            // 22:00–07:00, 23:15 and 06:59 are quiet, while 07:00 and 12:00 are not. With
            // 09:00–17:00, both conditions must hold.
            return start == end ? false : (String.CompareOrdinal(start, end) >= 0 ? afterStart || beforeEnd : afterStart && beforeEnd);
        }
    }
}
