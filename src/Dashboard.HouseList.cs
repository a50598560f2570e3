/*
 * Builds, filters, sorts, groups and paints the scrollable list views of the house dashboard, and
 * draws the per-machine profile page with its repair action. HouseListRows turns the current
 * view's source data into uniform HouseListEntry rows. HouseListMatches applies the shared
 * HouseListOptions search and filter rules, so the tool bar count, the filter menus and
 * RenderHouseRows all see the same subset. Click handlers change those options or the profile tab
 * and then reset houseScroll and call Invalidate, so the next paint rebuilds everything from the
 * current state. Drawing code records clickable regions in hits, clipped to the visible area.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex
{
    internal sealed partial class Dashboard : Form
    {
        /// <summary>
        /// Vertical scroll offset in pixels shared by the list and profile pages; handlers set it
        /// back to 0 whenever the content they show changes length.
        /// </summary>
        private int houseScroll;
        /// <summary>
        /// Id of the machine shown on the profile page and its active tab; FindHouseProfile looks
        /// the machine up again by this id on each use.
        /// </summary>
        private string houseProfileId = "", houseProfileTab = "charts";
        /// <summary>
        /// True while a repair request started from the profile page is in flight; it blocks a
        /// second click and switches the button label.
        /// </summary>
        private bool houseRepairing;
        /// <summary>
        /// Sprite sheet for DrawHouseMark, loaded on first use and then kept for the life of the
        /// form.
        /// </summary>
        private Bitmap houseListMarks;

        /// <summary>
        /// Turns a raw field value into the text shown in menus, group headers and search, so
        /// search and grouping work on the localized wording and not the stored key.
        /// </summary>
        private string HouseFilterLabel(string field, string value)
        {
            // Empty or null values all show as the shared unknown label.
            if (string.IsNullOrEmpty(value)) return HouseUnknown;
            if (field == "requester") switch (value)
                {
                    case "dono": return T("Dono", "Owner", "オーナー");
                    case "robo": return T("Robô", "Robot", "ロボット");
                    case "cliente": return T("Cliente", "Customer", "顧客");
                }
            // On the machines view both "hot" and "braked" read as Throttled, and any state other
            // than the named ones falls through to Critical.
            if (field == "state" && houseView == "machines") return value == "idle" ? T("Ocioso", "Idle", "待機中") : value == "working" ? T("Trabalhando", "Working", "稼働中") : value == "hot" || value == "braked" ? T("Freada", "Throttled", "制限中") : value == "offline" ? T("Offline", "Offline", "オフライン") : T("Crítico", "Critical", "要確認");
            if (field == "state" && houseView == "alerts") return HouseIncidentType(new Dictionary<string, object> { { "type", value } });
            if (field == "state") return TaskState(value);
            return value;
        }

        private object HouseJobValue(object row, string field, string alias)
        {
            // The alias field is read only when the primary field yields null, so rows carrying
            // either naming scheme fill the same entry.
            return Get(row, field) ?? Get(row, alias);
        }

        /// <summary>
        /// Maps one job row onto a list entry; every text field is passed through S so the filters
        /// and labels get strings rather than raw objects.
        /// </summary>
        private HouseListEntry MakeHouseListJob(object row, Machine machine, string place, bool running)
        {
            return new HouseListEntry
            {
                Row = row,
                Machine = machine,
                Name = HouseJobName(row),
                Place = place,
                Engine = S(HouseJobValue(row, "engine", "motor")),
                Account = S(HouseJobValue(row, "account", "conta")),
                Product = S(HouseJobValue(row, "product", "projeto")),
                Requester = S(HouseJobValue(row, "requester", "solicitante")),
                State = running ? "running" : S(Get(row, "status")),
                Epoch = N(Get(row, "finished_epoch") ?? HouseJobValue(row, "started_epoch", "inicio"), 0)
            };
        }

        /// <summary>
        /// Picks the data source from houseView; each branch yields entries with every text field
        /// set, so the filter code can read any field without null checks.
        /// </summary>
        private List<HouseListEntry> HouseListRows()
        {
            List<HouseListEntry> rows = new List<HouseListEntry>();
            if (houseView == "machines")
            {
                foreach (Machine machine in HouseViewMachines)
                {
                    // A machine with a non-null Source is listed even when HouseMachineVisible
                    // would hide it.
                    if (machine.Source == null && !HouseMachineVisible(machine)) continue;
                    string name = HouseMachineTitle(machine);
                    rows.Add(new HouseListEntry
                    {
                        Machine = machine,
                        Name = name,
                        Place = name,
                        State = HouseState(machine),
                        Engine = "",
                        Account = "",
                        Product = "",
                        Requester = "",
                        Epoch = N(Get(machine.Data, "visto_epoch"), 0)
                    });
                }
            }
            else if (houseView == "queue")
            {
                // Declared only to receive the out argument of SummaryGroupRows.
                bool complete;
                // Queue rows come from "home" unless a source is selected. The complete flag is
                // not used here.
                foreach (object item in SummaryGroupRows(HouseSourceSelected ? sourceFilter : "home", "queue", out complete))
                {
                    rows.Add(MakeHouseListJob(Get(item, "row"), null, SummaryRowMachine(item), false));
                }
            }
            else if (houseView == "history")
            {
                // History and agent rows exist only when no source is selected; with a source
                // chosen these views produce an empty list and show the no-records message.
                if (!HouseSourceSelected) foreach (object row in Arr(Get(dashboardData, "history")))
                    {
                        rows.Add(MakeHouseListJob(row, null, MachineName(Get(row, "machine")), false));
                    }
            }
            else if (houseView == "alerts")
            {
                foreach (HouseSignal signal in houseSignalOrder)
                {
                    // Only signals whose Departed value is negative are listed.
                    if (signal.Departed >= 0) continue;
                    object row = signal.Row;
                    // The alert name and state replace the job-derived ones, and AlertKey ties the
                    // card back to houseSignals for its phase text and click hit.
                    HouseListEntry entry = MakeHouseListJob(row, null, signal.Place, false);
                    entry.Name = HouseIncidentType(row);
                    entry.State = S(Get(row, "type"));
                    entry.AlertKey = signal.Key;
                    rows.Add(entry);
                }
            }
            else if (houseView == "agents")
            {
                if (!HouseSourceSelected) foreach (object row in Arr(Get(dashboardData, "agents_hourly")))
                    {
                        double epoch = N(Get(row, "hour_epoch"), 0);
                        // Hours for which LocalReset returns null are dropped rather than shown
                        // with a blank name.
                        DateTime? shown = LocalReset(epoch);
                        if (shown == null) continue;
                        rows.Add(new HouseListEntry
                        {
                            Row = row,
                            Name = shown.Value.ToString("dd/MM HH:mm"),
                            Epoch = epoch,
                            State = "",
                            Engine = "",
                            Account = "",
                            Place = "",
                            Product = "",
                            Requester = ""
                        });
                    }
            }
            else
            {
                // Any other view lists running activities; "build" and "emu" keep only activities
                // whose type starts with that prefix, ignoring case. For example "Build-release"
                // passes the build view.
                foreach (var item in HouseRunning())
                {
                    string type = S(Get(item.Activity, "tipo"));
                    if (houseView == "build" && !type.StartsWith("build", StringComparison.OrdinalIgnoreCase)) continue;
                    if (houseView == "emu" && !type.StartsWith("emu", StringComparison.OrdinalIgnoreCase)) continue;
                    rows.Add(MakeHouseListJob(item.Activity, item.Machine, HouseMachineTitle(item.Machine), true));
                }
            }
            return rows;
        }

        /// <summary>
        /// The skip field lets the filter menu count a field's values while ignoring that same
        /// field's own filter, so each choice shows what selecting it would return.
        /// </summary>
        private bool HouseListMatches(HouseListEntry entry, HouseListOptions options, string skip = "")
        {
            foreach (var filter in options.Filters)
            {
                // Filters compare the raw stored value, not the label, ignoring case; every active
                // filter must match.
                if (filter.Key != skip && !string.Equals(entry.Field(filter.Key), filter.Value, StringComparison.CurrentCultureIgnoreCase)) return false;
            }
            // An empty search accepts every row that passed the filters.
            if (options.Search.Length == 0) return true;
            if (entry.Name.IndexOf(options.Search, StringComparison.CurrentCultureIgnoreCase) >= 0) return true;
            foreach (string key in HouseFilterKeys)
            {
                // Search also looks at each field's displayed label. In English, typing "Own"
                // matches a requester stored as "dono" because its label is "Owner".
                if (HouseFilterLabel(key, entry.Field(key)).IndexOf(options.Search, StringComparison.CurrentCultureIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private void DrawHouseListTools(Graphics g, float left, float top, float width, List<HouseListEntry> rows)
        {
            HouseListOptions options = HouseListPreference();
            // Counts rows with the same matcher RenderHouseRows uses, so rows inside collapsed
            // groups are still included in the total.
            int count = rows.FindAll(delegate (HouseListEntry row) { return HouseListMatches(row, options); }).Count;
            // Four buttons share the width after reserving 123 px for the count. At width 600,
            // (600−123)/4 = 119.25 is capped at 106, so step is 113 and the count starts at
            // left+452.
            float buttons = Math.Min(106f, (width - 123f) / 4f), step = buttons + 7f;
            HouseButton(g, new RectangleF(left, top, buttons, 26), "house-list-search", T("Buscar", "Search", "検索") + (options.Search.Length > 0 ? " ✓" : ""), false);
            HouseButton(g, new RectangleF(left + step, top, buttons, 26), "house-list-filter", T("Filtros", "Filters", "フィルター") + " · " + options.Filters.Count, false);
            HouseButton(g, new RectangleF(left + step * 2, top, buttons, 26), "house-list-sort", T("Ordenar", "Sort", "並び替え"), false);
            HouseButton(g, new RectangleF(left + step * 3, top, buttons, 26), "house-list-group", T("Agrupar", "Group", "グループ"), false);
            Label(g, count + T(" resultados", " results", " 件"), small, muted, left + step * 4, top + 6, width - step * 4);
        }

        /// <summary>
        /// Returns false for kinds it does not own so the caller can pass the hit to other
        /// handlers.
        /// </summary>
        private bool HandleHouseListClick(Hit hit)
        {
            if (hit.Kind == "house-machine-list")
            {
                // Switching the compact machine layout changes the content height, so the scroll
                // is reset too.
                houseSlimMachines = !houseSlimMachines;
                houseScroll = 0;
                Invalidate();
                return true;
            }
            if (!hit.Kind.StartsWith("house-list-", StringComparison.Ordinal)) return false;
            HouseListOptions options = HouseListPreference();
            if (hit.Kind.StartsWith("house-list-fold:", StringComparison.Ordinal))
            {
                // The key after the 16-character "house-list-fold:" prefix is the group label.
                // Remove failing means it was not collapsed, so it is added, which toggles the
                // fold.
                string key = hit.Kind.Substring(16);
                if (!options.Collapsed.Remove(key)) options.Collapsed.Add(key);
                Invalidate();
                return true;
            }
            // Any option change can shorten the list, so redraw always returns to the top before
            // repainting.
            Action redraw = delegate
            {
                houseScroll = 0;
                Invalidate();
            };
            if (hit.Kind == "house-list-search")
            {
                // Search edits the shared options object in place on every keystroke, trimmed and
                // capped at 100 characters, so the list filters live while the popover is open.
                FlowLayoutPanel body = Popover(hit.Bounds, 305, 440);
                Caption(body, T("Buscar na lista", "Search this list", "リスト内を検索"));
                TextBox search = Input(body, options.Search, false, false);
                search.MaxLength = 100;
                search.TextChanged += delegate
                {
                    options.Search = search.Text.Trim();
                    redraw();
                };
                return true;
            }
            ContextMenuStrip menu = NewMenu(false);
            // Rows are rebuilt fresh so the menus reflect the data as it is at click time.
            List<HouseListEntry> rows = HouseListRows();
            if (hit.Kind == "house-list-filter")
            {
                foreach (string field in HouseFilterKeys)
                {
                    // Values are counted case-insensitively and listed alphabetically; spellings
                    // differing only in case merge under the first one seen.
                    SortedDictionary<string, int> counts = new SortedDictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
                    foreach (HouseListEntry row in rows)
                    {
                        string value = row.Field(field);
                        // Empty values and rows excluded by the other fields' filters or the
                        // search are not counted.
                        if (value.Length == 0 || !HouseListMatches(row, options, field)) continue;
                        int current;
                        counts.TryGetValue(value, out current);
                        counts[value] = current + 1;
                    }
                    // A field with no values is left out unless it has an active filter, so that
                    // filter can still be cleared through "All".
                    if (counts.Count == 0 && !options.Filters.ContainsKey(field)) continue;
                    ToolStripMenuItem parent = new ToolStripMenuItem(HouseFilterName(field));
                    menu.Items.Add(parent);
                    parent.DropDownItems.Add(T("Todos", "All", "すべて"), null, delegate
                    {
                        options.Filters.Remove(field);
                        redraw();
                    });
                    foreach (KeyValuePair<string, int> item in counts)
                    {
                        ToolStripMenuItem child = new ToolStripMenuItem(HouseFilterLabel(field, item.Key) + " · " + item.Value);
                        // The check mark shows the value this field is currently filtered on.
                        child.Checked = options.Filters.ContainsKey(field) && options.Filters[field] == item.Key;
                        child.Click += delegate { options.Filters[field] = item.Key; redraw(); };
                        parent.DropDownItems.Add(child);
                    }
                }
                AddMenu(menu, T("Limpar filtros", "Clear filters", "フィルターを解除"), delegate { options.Filters.Clear(); redraw(); });
            }
            else if (hit.Kind == "house-list-sort")
            {
                AddMenu(menu, T("Ordem padrão", "Default order", "標準順"), delegate { options.Sort = ""; redraw(); });
                AddMenu(menu, T("Nome A–Z", "Name A–Z", "名前順"), delegate { options.Sort = "name"; redraw(); });
                AddMenu(menu, T("Mais recentes", "Most recent", "新しい順"), delegate { options.Sort = "latest"; redraw(); });
            }
            else
            {
                // Collapsed keys are group labels of the old grouping, so every grouping change
                // clears them.
                AddMenu(menu, T("Sem grupos", "No groups", "グループなし"), delegate { options.Group = ""; options.Collapsed.Clear(); redraw(); });
                foreach (string field in HouseFilterKeys)
                {
                    // Only fields that at least one current row fills are offered for grouping.
                    if (rows.Exists(delegate (HouseListEntry row) { return row.Field(field).Length > 0; }))
                        AddMenu(menu, HouseFilterName(field), delegate { options.Group = field; options.Collapsed.Clear(); redraw(); });
                }
            }
            ShowMenu(menu, hit.Bounds);
            return true;
        }

        /// <summary>
        /// Filters, sorts and groups the rows, sizes the scroll area from them, then paints only
        /// the cards that intersect the visible area.
        /// </summary>
        private void RenderHouseRows(Graphics g, RectangleF area, List<HouseListEntry> all)
        {
            // Receives the full list before filtering.
            TrackHouseRowArrivals(all);
            HouseListOptions options = HouseListPreference();
            List<HouseListEntry> rows = all.FindAll(delegate (HouseListEntry row) { return HouseListMatches(row, options); });
            // An empty Sort keeps the order HouseListRows produced; "latest" sorts by Epoch
            // descending.
            if (options.Sort == "name") rows.Sort(delegate (HouseListEntry a, HouseListEntry b)
            {
                return StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
            });
            else if (options.Sort == "latest") rows.Sort(delegate (HouseListEntry a, HouseListEntry b) { return b.Epoch.CompareTo(a.Epoch); });
            // Groups are keyed by display label and sorted case-insensitively; without grouping
            // every row lands in the single "" group.
            SortedDictionary<string, List<HouseListEntry>> groups = new SortedDictionary<string, List<HouseListEntry>>(StringComparer.CurrentCultureIgnoreCase);
            foreach (HouseListEntry row in rows)
            {
                string key = options.Group.Length == 0 ? "" : HouseFilterLabel(options.Group, row.Field(options.Group));
                List<HouseListEntry> groupRows;
                if (!groups.TryGetValue(key, out groupRows)) groups.Add(key, groupRows = new List<HouseListEntry>());
                groupRows.Add(row);
            }
            float contentHeight = 0;
            // Each group costs a 30 px header when grouping is on plus 44 px per row unless
            // folded. Groups of 3 and 2 with the second folded give 30+132+30 = 192.
            foreach (var group in groups) contentHeight += (options.Group.Length > 0 ? 30 : 0) + (options.Collapsed.Contains(group.Key) ? 0 : 44 * group.Value.Count);
            HouseBeginScroll(contentHeight, area);
            // Clipping is saved and restored so cards partly scrolled out of view do not paint
            // over the tool bar or scrollbar.
            System.Drawing.Drawing2D.GraphicsState state = g.Save();
            g.SetClip(area, System.Drawing.Drawing2D.CombineMode.Intersect);
            float y = area.Y - houseScroll;
            foreach (var group in groups)
            {
                RectangleF headerBox = new RectangleF(area.X, y, area.Width - 6, 25);
                if (options.Group.Length > 0)
                {
                    bool folded = options.Collapsed.Contains(group.Key);
                    // Off-screen headers are skipped, but y still advances, so the layout stays in
                    // step with contentHeight.
                    if (headerBox.IntersectsWith(area))
                    {
                        Fill(g, headerBox, HouseCard, 6);
                        LabelVar(g, (folded ? "›  " : "⌄  ") + group.Key + " · " + group.Value.Count, bold, cyan, headerBox.X + 8, headerBox.Y + 4, headerBox.Width - 16);
                        // The fold hit is clipped to the area so a header half-scrolled out cannot
                        // be clicked outside the list.
                        hits.Add(new Hit { Bounds = RectangleF.Intersect(headerBox, area), Kind = "house-list-fold:" + group.Key });
                    }
                    y += 30;
                    if (folded) continue;
                }
                foreach (HouseListEntry entry in group.Value)
                {
                    // Cards are 39 px tall in a 44 px slot, leaving a 5 px gap that contentHeight
                    // already counts.
                    RectangleF box = new RectangleF(area.X, y, area.Width - 6, 39);
                    if (box.IntersectsWith(area)) DrawHouseListEntry(g, box, area, entry);
                    y += 44;
                }
            }
            // Shown when filters, search or the source remove every row.
            if (rows.Count == 0) Label(g, T("Nenhum registro encontrado", "No matching records", "該当する記録がありません"), normal, muted, area.X + 8, area.Y + 9, area.Width - 16);
            g.Restore(state);

            // Drawn after the clip is restored so the scrollbar is not cut off by the list area.
            HouseScrollbar(g, area);
        }

        private void DrawHouseListEntry(Graphics g, RectangleF box, RectangleF clip, HouseListEntry entry)
        {
            // Alerts, agents and machines use a compact two-line card; every other view uses the
            // job layout.
            if (houseView == "alerts" || houseView == "agents" || houseView == "machines")
            {
                Fill(g, box, HouseCard, 7);
                DrawHouseIcon(g, houseView == "alerts" ? "alert" : houseView == "agents" ? "agent" : "machine", box.X + 10, box.Y + 10, houseView == "alerts" ? HouseAlertTone(entry.Row) : cyan);
                string detail = entry.Place;
                if (houseView == "agents")
                {
                    detail = "Claude " + S(Get(entry.Row, "claude")) + " · Codex " + S(Get(entry.Row, "codex")) + " · " + T("Pico ", "Peak ", "ピーク ") + S(Get(entry.Row, "total"));
                }
                else if (houseView == "alerts")
                {
                    HouseSignal signal;
                    // The phase is added only while the signal is still present in houseSignals.
                    if (houseSignals.TryGetValue(entry.AlertKey, out signal)) detail += " · " + HouseAlertPhase(signal.Phase);
                    hits.Add(new Hit { Bounds = RectangleF.Intersect(box, clip), Kind = "house-alert:" + entry.AlertKey });
                }
                else if (houseView == "machines")
                {
                    detail = HouseStateText(entry.Machine, entry.State) + " · " + OsTooltip(entry.Machine);
                    // The hit carries the Machine so the click handler gets it without another
                    // lookup.
                    hits.Add(new Hit { Bounds = RectangleF.Intersect(box, clip), Kind = "house-card:" + S(Get(entry.Machine.Data, "id")), Machine = entry.Machine });
                }
                LabelVar(g, entry.Name, bold, ink, box.X + 34, box.Y + 3, box.Width - 44);
                LabelVar(g, detail, small, muted, box.X + 34, box.Y + 19, box.Width - 44);
                return;
            }
            // Entries without a Machine pass their row again in the argument DrawHouseJob receives
            // only for machine-less rows.
            DrawHouseJob(g, box, clip, entry.Machine, entry.Row, entry.Machine == null ? entry.Row : null, entry.Place);
        }

        /// <summary>
        /// Draws one 24×24 cell from a horizontal sprite strip; index 5 reads pixels 120–143.
        /// Returns false for negative indices or when the resource cannot be loaded, so callers can
        /// draw a fallback.
        /// </summary>
        private bool DrawHouseMark(Graphics g, int index, RectangleF box)
        {
            if (index < 0) return false;
            if (houseListMarks == null)
            {
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("FenveBex.Brand.Monitoramento.png"))
                {
                    // The stream-backed bitmap is copied into a new Bitmap, because GDI+ needs the
                    // stream open for the bitmap's lifetime and the stream is disposed here.
                    if (resource != null) using (Bitmap sheet = new Bitmap(resource)) houseListMarks = new Bitmap(sheet);
                }
            }
            // A missing resource leaves the field null, so loading is tried again on each call.
            if (houseListMarks == null) return false;
            g.DrawImage(houseListMarks, box, new RectangleF(index * 24, 0, 24, 24), GraphicsUnit.Pixel);
            return true;
        }

        /// <summary>
        /// Draws a tinted tile with the first letter of the name's last word; a name that is empty
        /// or only spaces gets the tile alone.
        /// </summary>
        private void HouseIdentityMark(Graphics g, RectangleF box, string name, Color tone)
        {
            Fill(g, box, Color.FromArgb(34, tone), 5);
            string[] words = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0) CenterLabel(g, words[words.Length - 1].Substring(0, 1).ToUpperInvariant(), bold, tone, box);
        }

        /// <summary>
        /// Requester, engine and state keys map to disjoint cells of the sprite strip (0–2, 3–4,
        /// 5–11); -1 means no mark.
        /// </summary>
        private int HouseRequesterMark(string key)
        {
            return key == "dono" ? 0 : key == "robo" ? 1 : key == "cliente" ? 2 : -1;
        }

        private int HouseEngineMark(string key)
        {
            return key == "claude" ? 3 : key == "codex" ? 4 : -1;
        }

        private int HouseStateMark(string key)
        {
            switch (key)
            {
                case "running":
                case "publishing": return 5;
                case "queued":
                case "quota": return 6;
                case "paused": return 7;
                case "completed":
                case "published": return 8;
                case "error": return 9;
                case "cancelled": return 10;
                // Any unrecognized state uses the last cell, 11.
                default: return 11;
            }
        }

        private Machine FindHouseProfile()
        {
            // The profile id is searched first in machines, then in homeMachines; null if neither
            // has it.
            return machines.Find(delegate (Machine m) { return S(Get(m.Data, "id")) == houseProfileId; })
                ?? homeMachines.Find(delegate (Machine m) { return S(Get(m.Data, "id")) == houseProfileId; });
        }

        private Machine LocalHouseMachine()
        {
            string id = LocalMachineId();
            // An empty local id means no match is attempted.
            return id.Length == 0 ? null : homeMachines.Find(delegate (Machine m) { return S(Get(m.Data, "id")) == id; });
        }

        // Unix epoch seconds as a UTC time; 0 gives the epoch itself.
        private static DateTime UnixUtc(double seconds) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds); }

        /// <summary>
        /// Sends the repair request, waits 3.6 s, then judges success by whether the local
        /// machine's last heartbeat is at most 90 s old.
        /// </summary>
        private async Task RepairHouseConnectionThroughApi()
        {
            await Api.Repair();
            await Task.Delay(3600);
            Machine local = LocalHouseMachine();
            double seen = local == null ? 0 : N(Get(local.Data, "visto_epoch"), 0);
            // With no local machine, seen stays 0 and the check reports still waiting.
            bool online = local != null && DateTime.UtcNow - UnixUtc(seen) <= TimeSpan.FromSeconds(90);
            houseRepairResult = online ? T("Conexão reparada; heartbeat recebido agora.", "Connection repaired; heartbeat received now.", "再接続を確認しました。") : T("Reparo enviado; aguardando novo heartbeat.", "Repair sent; waiting for a new heartbeat.", "修復情報を送信しました。応答の確認を待っています。");
            houseRepairing = false;
        }

        /// <summary>
        /// Opening a profile always starts on the charts tab with the hours selector back at 0.
        /// </summary>
        private void OpenHouseProfile(Machine machine)
        {
            NavigateHouse("profile");
            houseProfileId = S(Get(machine.Data, "id"));
            houseProfileTab = "charts";
            houseProfileHours = 0;
        }

        private string HouseProfileTabLabel(string tab)
        {
            switch (tab)
            {
                case "charts": return T("Gráficos", "Charts", "グラフ");
                case "hardware": return "Hardware";
                case "running": return T("Rodando e fila", "Running & queue", "稼働とキュー");
                case "history": return T("Histórico", "History", "履歴");
                // Any tab name not matched above reads as Incidents.
                default: return T("Incidentes", "Incidents", "インシデント");
            }
        }

        private bool HandleHouseProfileClick(Hit hit)
        {
            if (hit.Kind == "profile-back") { NavigateHouse("machines"); return true; }
            if (hit.Kind == "profile-repair") { StartHouseRepair(); return true; }
            if (hit.Kind.StartsWith("profile-tab:", StringComparison.Ordinal))
            {
                // The text after the 12-character "profile-tab:" prefix becomes the tab name as
                // is.
                houseProfileTab = hit.Kind.Substring(12);
                houseScroll = 0;
                Invalidate();
                return true;
            }
            if (hit.Kind.StartsWith("profile-hours:", StringComparison.Ordinal))
            {
                // The text after the 14-character "profile-hours:" prefix is parsed as an integer
                // hour count.
                houseProfileHours = int.Parse(hit.Kind.Substring(14));
                houseScroll = 0;
                Invalidate();
                return true;
            }
            return false;
        }

        private async void RepairHouseConnectionFromClick()
        {
            // Ignores clicks while a repair is in flight, so only one request runs at a time.
            if (houseRepairing) return;
            houseRepairing = true;
            Invalidate();
            // The 3.6 s delay gives the machine time to send a heartbeat before the check below.
            try { await Api.Repair(); await Task.Delay(3600); }
            catch (Exception ex) { PainelLog("profile-repair " + ex.Message); }
            finally
            {
                // The finally block runs on success and on failure, so the flag is always cleared
                // and a result message is always set from the heartbeat age.
                Machine local = LocalHouseMachine();
                double seen = local == null ? 0 : N(Get(local.Data, "visto_epoch"), 0);
                houseRepairing = false;
                houseRepairResult = local != null && DateTime.UtcNow - UnixUtc(seen) <= TimeSpan.FromSeconds(90)
                    ? T("Conexão reparada; heartbeat recebido agora.", "Connection repaired; heartbeat received now.", "再接続を確認しました。")
                    : T("Reparo enviado; aguardando novo heartbeat.", "Repair sent; waiting for a new heartbeat.", "修復情報を送信しました。応答の確認を待っています。");
                Invalidate();
            }
        }

        /// <summary>
        /// Lays out a hero box, a row of tab buttons and the active tab's panel inside one scroll
        /// area, sizing the total height before painting.
        /// </summary>
        private void DrawHouseProfile(Graphics g, RectangleF area, Machine machine)
        {
            float left = area.X, y = 74;
            // The local view shows this computer's identity: no back button, a rail heading and
            // the repair button in its place.
            bool localIdentity = houseView == "local";
            if (!localIdentity) HouseButton(g, new RectangleF(left, y, 105, 27), "profile-back", T("‹ Máquinas", "‹ Machines", "‹ マシン"), false);
            // Without local mode the title starts 116 px in, past the back button; local mode
            // reserves more width on the right for the repair button.
            Label(g, localIdentity ? RailLabel("local") : T("Perfil da máquina", "Machine profile", "マシンの詳細"), houseHeading, ink, left + (localIdentity ? 0 : 116), y - 1, area.Width - (localIdentity ? 325 : 235));
            DrawHouseAlertTag(g, new RectangleF(area.Right - 112, y, 112, 27), HouseAlerts(true).Count);
            if (localIdentity)
            {
                string repairLabel = T("Reparar conexão com a VPS", "Repair VPS connection", "VPS 接続を修復");
                HouseButton(g, new RectangleF(area.Right - 322, y, 200, 27), "profile-repair", houseRepairing ? T("Reconectando…", "Reconnecting…", "再接続中…") : repairLabel, houseRepairing);
                if (houseRepairResult.Length > 0) LabelVar(g, houseRepairResult, small, Stale ? amber : cyan, left + 2, y + 28, area.Width - 14);
            }
            if (machine == null)
            {
                // With no machine the scroll area is sized to zero so a previous offset cannot
                // leave the message off screen.
                HouseBeginScroll(0, area);
                string none = localIdentity ? T("A VPS ainda não identificou este computador nesta instalação.", "The VPS has not identified this computer in this installation yet.", "このインストールのマシンが VPS で未確認です。") : T("Máquina indisponível nesta fonte", "Machine unavailable from this source", "この接続先のマシンは利用できません");
                Label(g, none, normal, muted, left + 10, area.Y + 18, area.Width - 20);
                return;
            }
            // Activity, finished-today and disk data load only for the tab that shows them;
            // history is always loaded because the default panel height uses it.
            List<object> running = houseProfileTab == "running" ? HouseActivities(machine) : null;
            List<object> history = HouseProfileRows(machine);
            List<object> finished = running == null ? null : HouseFinishedToday(machine);
            List<object> disks = houseProfileTab == "hardware" ? Arr(Get(Get(machine.Data, "hardware"), "discos")) : null;
            // Chart columns follow width: 840 px or more gives 3, 620 or more gives 2, else 1.
            int chartColumns = area.Width >= 840 ? 3 : (area.Width >= 620 ? 2 : 1);
            float hero = area.Width >= 620 ? 198 : 279;
            // Charts count 6 with no hour range and 5 otherwise; 3 columns and hours 0 give
            // 38+116×2 = 270. Hardware adds 35 per disk; other tabs take 44 per history row, at
            // least one.
            float panel = houseProfileTab == "charts" ? 38 + 116 * (int)Math.Ceiling((houseProfileHours == 0 ? 6d : 5d) / chartColumns) : houseProfileTab == "hardware" ? 208 + disks.Count * 35 : 23 + Math.Max(1, history.Count) * 44;
            // The running tab stacks running and finished lists, each at least one 44 px row,
            // under a 46 px header band.
            if (running != null) panel += 46 + (Math.Max(1, running.Count) + Math.Max(1, finished.Count)) * 44;
            // Total height is hero, an 11 px gap, the 37 px tab row and the panel, matching the
            // contentY steps below.
            HouseBeginScroll(hero + 11 + 37 + panel, area);
            GraphicsState state = g.Save();
            g.SetClip(area, CombineMode.Intersect);
            float contentY = area.Y - houseScroll;
            RectangleF heroBox = new RectangleF(left, contentY, area.Width - 6, hero);
            if (heroBox.IntersectsWith(area)) DrawHouseProfileHero(g, machine, heroBox, area);
            contentY += hero + 11;
            // Tabs share the width, at most 131 px each with 5 px gaps.
            float tabWidth = Math.Min(131, (area.Width - 30) / ProfileTabs.Length);
            for (int i = 0; i < ProfileTabs.Length; i++)
            {
                string tab = ProfileTabs[i];
                RectangleF box = new RectangleF(left + i * (tabWidth + 5), contentY, tabWidth, 27);
                if (box.IntersectsWith(area))
                {
                    HouseButton(g, box, "profile-tab:" + tab, HouseProfileTabLabel(tab), tab == houseProfileTab);
                    // Replaces the bounds of the most recently added hit with the part of the tab
                    // inside the area, so a tab scrolled half out is clickable only where visible.
                    hits[hits.Count - 1].Bounds = RectangleF.Intersect(box, area);
                }
            }
            contentY += 37;
            RectangleF panelBox = new RectangleF(left, contentY, area.Width - 6, panel);
            // The panel is chosen by tab; any tab other than charts or hardware goes to the event
            // list.
            if (houseProfileTab == "charts") DrawProfileCharts(g, machine, panelBox, area, chartColumns);
            else if (houseProfileTab == "hardware") DrawProfileHardware(g, machine, panelBox, area, disks);
            else DrawProfileEvents(g, machine, panelBox, area, history, running, finished);
            g.Restore(state);
            HouseScrollbar(g, area);
        }

    }
}
