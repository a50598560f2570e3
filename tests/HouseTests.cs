/*
 * These tests reach the Dashboard's private members by name. House serializes one home feed and
 * passes it to ApplyHomeFeed on a 1280 by 820 window. Each test then paints to collect hits, picks
 * hits by their Kind strings, and presses the centre of a hit to move between views. Assertions
 * read private fields and call private methods through string names, so renaming any of them in
 * Dashboard breaks these tests only at run time. A few tests build nested Machine and Source
 * objects directly to exercise static helpers and lookups without clicking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

using static FenveBex.Tests.Harness;

namespace FenveBex.Tests
{
    /// <summary>
    /// The house page, the machine profile, the alerts scene and the legacy panel layout, each
    /// driven as a user drives it: a home feed through ApplyHomeFeed, a paint, and clicks on the
    /// hits the paint left; then the rules they rest on.
    /// </summary>
    public class HouseTests
    {
        /// <summary>
        /// A home feed of four machines (one of them offline), a queue, three alerts, a history and
        /// agents per hour, read through the program's own feed path.
        /// </summary>
        static Dashboard House()
        {
            // Unix seconds for now, so every timestamp in the feed is relative: the offline
            // machine was last seen 1500 seconds ago and the 30-minute points sit 60 and 5 seconds
            // back.
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            // Builds one machine record in which the state sets online, last-seen time and visual
            // state. Only the vps id gets a running activity. The profile rows are positional
            // arrays of eight numbers, unlike the keyed 30-minute points.
            Func<string, string, string, Dictionary<string, object>> machine = (id, name, state) => new Dictionary<string, object> {
                { "id", id }, { "nome", name }, { "online", state != "offline" }, { "estado_visual", state }, { "visto_epoch", state == "offline" ? now - 1500 : now },
                { "cpu_pct", 31 }, { "ram_pct", 40 }, { "gpu_pct", 12 }, { "cpu_nucleos_total", 16 }, { "ram_total_gb", 32 }, { "ram_usada_gb", 12 },
                { "atividades", id == "vps" ? new object[] { new Dictionary<string, object> { { "tipo", "build" }, { "rotulo", "Windows release" }, { "id_job", "j1" }, { "inicio", now - 100 } } } : new object[0] },
                { "history_30m", new object[] { new Dictionary<string, object> { { "t", now - 60 }, { "cpu", 30 }, { "ram", 40 } }, new Dictionary<string, object> { { "t", now - 5 }, { "cpu", 32 }, { "ram", 41 } } } },
                { "profile_history_24h", new object[] { new object[] { now - 3000, 20, 30, 10, 50, 60, 1000, 2000 }, new object[] { now - 60, 25, 35, 15, 52, 61, 1500, 2500 } } } };
            // q1 and q2 spell their engine in different case, which the filter-count test relies
            // on. a3 has no id or task, so the alerts test expects a key made from its type and
            // machine. hour_epoch floors now to the start of its hour, so 7250 gives 7200.
            var feed = new Dictionary<string, object> {
                { "casa_ui", 3 }, { "gerado_epoch", now },
                { "maquinas", new object[] { machine("vps", "VPS FenveBex", "working"), machine("desktop", "Atlas", "idle"), machine("msi", "Kumo", "braked"), machine("mac-mini", "Mac mini", "offline") } },
                { "fluxo_ia", new Dictionary<string, object> { { "contas", new object[0] } } },
                { "dashboard", new Dictionary<string, object> {
                    { "queue", new object[] {
                        new Dictionary<string, object> { { "id", "q1" }, { "name", "Verificar pacote" }, { "status", "running" }, { "engine", "claude" }, { "machine", "vps" } },
                        new Dictionary<string, object> { { "id", "q2" }, { "name", "Teste Android" }, { "status", "quota" }, { "engine", "Claude" }, { "machine", "msi" } },
                        new Dictionary<string, object> { { "id", "q3" }, { "name", "Traduzir" }, { "status", "queued" }, { "engine", "codex" }, { "machine", "desktop" } } } },
                    { "alerts", new object[] {
                        new Dictionary<string, object> { { "id", "a1" }, { "type", "quota" }, { "severity", "warning" }, { "machine", "msi" }, { "task_id", "q2" } },
                        new Dictionary<string, object> { { "id", "a2" }, { "type", "overload" }, { "severity", "critical" }, { "machine", "vps" }, { "task_id", "q1" } },
                        new Dictionary<string, object> { { "id", "a3" }, { "type", "no_heartbeat" }, { "severity", "error" }, { "machine", "mac-mini" } } } },
                    { "history", new object[] { new Dictionary<string, object> { { "id", "h1" }, { "name", "Publicar" }, { "status", "completed" }, { "machine", "vps" }, { "finished_epoch", now - 600 } } } },
                    { "agents_hourly", new object[] { new Dictionary<string, object> { { "hour_epoch", Math.Floor(now / 3600) * 3600 }, { "claude", 5 }, { "codex", 5 }, { "total", 5 } } } } } } };
            Dashboard dashboard = Window(1280, 820);
            // Serializing first makes ApplyHomeFeed parse the feed as text rather than receive
            // ready-made objects.
            Call(dashboard, "ApplyHomeFeed", Json.Serialize(feed));
            return dashboard;
        }

        /// <summary>Paints, then presses the left button inside the last hit of that kind.</summary>
        static void Click(Dashboard dashboard, string kind)
        {
            // When a paint leaves several hits of one kind, the last one is used. A missing kind
            // fails with its name in the message.
            object hit = Paint(dashboard).LastOrDefault(h => Of<string>(h, "Kind") == kind);
            Assert.True(hit != null, "no hit " + kind);
            RectangleF bounds = Of<RectangleF>(hit, "Bounds");
            float scale = (float)Field(dashboard, "scale");
            // Hit bounds are unscaled, so the centre is multiplied by scale to get the press
            // point. For example, x 100 with width 40 at scale 1.5 presses at x 180.
            var press = new MouseEventArgs(MouseButtons.Left, 1, (int)((bounds.X + bounds.Width / 2) * scale), (int)((bounds.Y + bounds.Height / 2) * scale), 0);
            // OnMouseDown is looked up by its (object, MouseEventArgs) signature and invoked
            // directly, so no real window message is involved.
            typeof(Dashboard).GetMethod("OnMouseDown", Member, null, new[] { typeof(object), typeof(MouseEventArgs) }, null).Invoke(dashboard, new object[] { dashboard, press });
        }

        /// <summary>
        /// Home machines in these tests have a null Source. The hostname is set only when given,
        /// because the card-folding test depends on whether it is present.
        /// </summary>
        static object NewMachine(string id, object source = null, string hostname = null)
        {
            object machine = New("Machine");
            var data = new Dictionary<string, object> { { "id", id }, { "nome", id } };
            if (hostname != null) data["hostname"] = hostname;
            SetField(machine, "Data", data);
            SetField(machine, "Source", source);
            return machine;
        }
        static IList MachineList(params object[] items)
        {
            // Machine is a nested type of Dashboard, so the list is built as List of Machine
            // through reflection to match the parameter type the helpers expect.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(Dashboard).GetNestedType("Machine", Member)));
            foreach (object item in items) list.Add(item);
            return list;
        }
        static string Id(object machine) { return Of<string>(machine, "Id"); }

        [Fact]
        public void HousePage_TilesStateFiltersCardsDetailsAndLists()
        {
            using (Dashboard house = House())
            {
                List<string> kinds = Kinds(house);
                // Nine tiles and the two queue shortcuts.
                Assert.Equal(11, kinds.Count(k => k.StartsWith("house-view:")));
                // Five state filters. The empty state kind is the one clicked below to clear the
                // filter.
                Assert.Equal(5, kinds.Count(k => k.StartsWith("house-state:")));
                Assert.Subset(new HashSet<string>(kinds), new HashSet<string> { "house-card:vps", "house-card:desktop", "house-card:msi", "house-card:mac-mini", "house-quick:desktop" });
                Click(house, "house-state:braked");
                Assert.Equal(new[] { "house-card:msi" }, Kinds(house).Where(k => k.StartsWith("house-card:")));
                // Clearing the braked filter first brings the vps card back, so its quick action
                // can be found.
                Click(house, "house-state:");
                Click(house, "house-quick:vps");
                Assert.Equal("vps", Field(house, "houseOpen"));
                Paint(house);
                // The animated set is read only after a repaint with vps open.
                Assert.Equal(3, ((IList)Field(house, "houseAnimated")).Count);
                Click(house, "house-view:queue");
                Assert.Equal("queue", Field(house, "houseView"));
                kinds = Kinds(house);
                Assert.Subset(new HashSet<string>(kinds), new HashSet<string> { "house-list-search", "house-list-filter", "house-list-sort", "house-list-group" });
                // All three queue items from the feed become rows. History then has its single
                // row.
                Assert.Equal(3, ((IList)Call(house, "HouseListRows")).Count);
                Click(house, "house-view:history");
                Assert.Single((IList)Call(house, "HouseListRows"));
                Click(house, "rail:machines");
                Click(house, "house-machine-list");
                // The machine list reached from the rail still shows the offline mac-mini card.
                Assert.Contains("house-card:mac-mini", Kinds(house));
                Click(house, "house-effects");
                // The effects hit toggles reduceHouseEffects on.
                Assert.True((bool)Field(house, "reduceHouseEffects"));
            }
        }

        [Fact]
        public void MachineProfile_OpensFromCardWithTabsRangesAndBack()
        {
            using (Dashboard house = House())
            {
                Click(house, "house-card:desktop");
                Assert.Equal("profile", Field(house, "houseView"));
                List<string> kinds = Kinds(house);
                Assert.Equal(5, kinds.Count(k => k.StartsWith("profile-tab:")));
                // Ranges are in hours, and 0 is the live window. This matches the ProfileHistory
                // test, where 0 returns history_30m.
                Assert.Equal(new[] { "profile-hours:0", "profile-hours:1", "profile-hours:24", "profile-hours:168" }, kinds.Where(k => k.StartsWith("profile-hours:")));
                Click(house, "profile-hours:24");
                Assert.Equal(24, Field(house, "houseProfileHours"));
                Click(house, "profile-tab:hardware");
                Assert.Equal("hardware", Field(house, "houseProfileTab"));
                Click(house, "profile-tab:incidents");
                // The incidents tab is painted once so that drawing it must not throw before going
                // back.
                Paint(house);
                Click(house, "profile-back");
                Assert.Equal("machines", Field(house, "houseView"));
            }
        }

        [Fact]
        public void AlertsScene_SignalsPopoverAndJumpToQueue()
        {
            using (Dashboard house = House())
            {
                Click(house, "rail:alerts");
                // Alerts with an id are keyed home plus that id. a3 has none, so its key joins
                // type and machine with an empty task part, hence the trailing slash.
                Assert.Subset(new HashSet<string>(Kinds(house)), new HashSet<string> { "house-alert:home:a1", "house-alert:home:a2", "house-alert:home:no_heartbeat/mac-mini/" });
                Click(house, "house-alert:home:a1");
                var popover = (ToolStripDropDown)Field(house, "houseAlertPopover");
                Assert.NotNull(popover);
                Control body = ((ToolStripControlHost)popover.Items[0]).Control;
                Func<Control, IEnumerable<Control>> all = null;
                // Recursive walk over the whole control tree, since the Queue button can sit
                // inside nested containers of the popover body.
                all = c => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(all));
                Button queue = all(body).OfType<Button>().First(b => b.Text == "Queue");
                // OnClick is protected, so it is invoked by reflection to raise Click as a press
                // would.
                typeof(Button).GetMethod("OnClick", Member).Invoke(queue, new object[] { EventArgs.Empty });
                Assert.Equal("queue", Field(house, "houseView"));
                popover.Dispose();
            }
        }

        [Fact]
        public void LegacyPanel_NavigationDetailWorkPanelAndReport()
        {
            using (Dashboard house = House())
            {
                // Switching to the legacy layout changes which hit kinds a paint produces, from
                // house kinds to summary, select and work kinds.
                SetField(house, "qaLegacyLayout", true);
                Assert.Subset(new HashSet<string>(Kinds(house)), new HashSet<string> { "summary:all", "summary:home", "select", "work-focus", "mode-menu" });
                Click(house, "select");
                Paint(house);
                // Ring bounds are present after a machine is selected and the view repainted.
                Assert.NotEmpty((IList)Field(house, "ringBounds"));
                Click(house, "work-focus");
                Assert.Subset(new HashSet<string>(Kinds(house)), new HashSet<string> { "work-tab:queue", "work-tab:history", "work-tab:alerts", "work-tab:agents_hourly" });
                Click(house, "work-tab:history");
                Assert.Equal("history", Field(house, "workView"));
                // The report hit is keyed by the history row's id, h1.
                Click(house, "task-report:h1");
                Assert.NotNull(Field(house, "reportPopover"));
                ((IDisposable)Field(house, "reportPopover")).Dispose();
            }
        }

        [Fact]
        public void NewRowHighlight_MarksOnlyRowsNewToTheViewAndStopsWithReducedMotion()
        {
            using (Dashboard house = House())
            {
                // Arrivals are tracked only in a shown window outside test mode.
                house.Show();
                // Test mode is turned off only for this block; the finally restores it so the
                // shared window setup is not left changed.
                SetField(house, "test", false);
                try
                {
                    Click(house, "house-view:queue");
                    Paint(house);
                    var newRows = (IDictionary)Field(house, "houseNewRows");
                    // The first paint of the queue view records the existing rows as known, so
                    // none count as new.
                    Assert.Empty(newRows);
                    var data = (Dictionary<string, object>)Field(house, "dashboardData");
                    // An item is appended straight into dashboardData, bypassing ApplyHomeFeed, to
                    // act as an arrival between two paints.
                    data["queue"] = ((object[])data["queue"]).Concat(new object[] { new Dictionary<string, object> { { "id", "q4" }, { "name", "Novo" }, { "status", "queued" } } }).ToArray();
                    Paint(house);
                    Assert.Equal(new[] { "q4" }, newRows.Keys.Cast<string>());
                    // The row timer runs while a highlight is pending.
                    Assert.True(((System.Windows.Forms.Timer)Field(house, "houseRowTimer")).Enabled);
                    SetField(house, "reduceHouseEffects", true);
                    Paint(house);
                    // With reduced effects on, the next paint drops any pending highlight.
                    Assert.Empty(newRows);
                }
                finally { SetField(house, "test", true); house.Hide(); }
            }
        }

        [Fact]
        public void DistinctHouseCards_FoldsPhysicalCopiesIntoTheBestRankedCard()
        {
            var source = New("Source");
            object[] home = { NewMachine("vps"), NewMachine("desktop", null, "DESKTOP-QA4R8TZ"), NewMachine("msi"), NewMachine("mac-mini") };
            // Three copies under one Source: one whose id matches the home desktop's hostname in
            // lower case, one for src:limanotemsi, and one src:desktop.
            object alias = NewMachine("src:desktop-qa4r8tz", source), notebook = NewMachine("src:limanotemsi", source), exact = NewMachine("src:desktop", source);
            // A null target calls the static helper.
            var cards = (IList)Call(null, "DistinctHouseCards", MachineList(home.Concat(new[] { alias, notebook, exact }).ToArray()));
            // The hostname alias and src:limanotemsi are expected to fold into home cards, while
            // src:desktop stays as its own card at the end.
            Assert.Equal(new[] { "vps", "desktop", "msi", "mac-mini", "src:desktop" }, cards.Cast<object>().Select(Id));
            // A copy with a hostname outranks one without; a copy alone is the card.
            cards = (IList)Call(null, "DistinctHouseCards", MachineList(NewMachine("src:desktop-a", source), NewMachine("src:pc", source, "DESKTOP-PC0001"), NewMachine("src:limanotemsi", source)));
            // src:desktop-a has no hostname and gives way to src:pc, which has one.
            Assert.Equal(new[] { "src:pc", "src:limanotemsi" }, cards.Cast<object>().Select(Id));
        }

        [Fact]
        public void HouseViewMachines_HomeUnlessASourceIsSelected()
        {
            using (Dashboard house = House())
            {
                var sources = (IList)Field(house, "sources");
                object source = New("Source");
                SetField(source, "Id", "office");
                var owned = (IList)Field(source, "Machines");
                owned.Add(NewMachine("office:desktop", source)); owned.Add(NewMachine("office:desktop-x1", source)); owned.Add(NewMachine("office:pc", source));
                sources.Add(source);
                // Both all and home must return the very same homeMachines instance, not a copy.
                foreach (string filter in new[] { "all", "home" })
                {
                    // RebuildGroups has to run after each filter change, or the view lists keep
                    // the previous filter's machines.
                    SetField(house, "sourceFilter", filter); Call(house, "RebuildGroups");
                    Assert.Same(Field(house, "homeMachines"), Property(house, "HouseViewMachines"));
                }
                SetField(house, "sourceFilter", "office"); Call(house, "RebuildGroups");
                Assert.True((bool)Property(house, "HouseSourceSelected"));
                // A selected source's machines are folded in the same way: office:desktop-x1 drops
                // out, leaving desktop and pc.
                Assert.Equal(new[] { "office:desktop", "office:pc" }, ((IList)Property(house, "HouseViewMachines")).Cast<object>().Select(Id));
            }
        }

        [Fact]
        public void HiddenMachines_LeaveCardsListAndCount()
        {
            using (Dashboard house = House())
            {
                ((HashSet<string>)Field(house, "hiddenHouseMachines")).Add("msi");
                Assert.DoesNotContain("house-card:msi", Kinds(house));
                Click(house, "rail:machines");
                Click(house, "house-machine-list");
                Assert.DoesNotContain("house-card:msi", Kinds(house));
                // The four machines minus the hidden msi give three rows.
                Assert.Equal(3, ((IList)Call(house, "HouseListRows")).Count);
            }
        }

        [Fact]
        public void FilterMenuCounts_MatchTheRowsTheFilterShows()
        {
            using (Dashboard house = House())
            {
                Click(house, "house-view:queue");
                Click(house, "house-list-filter");
                // The filter click opens a new context menu, so the last one in sourceMenus is the
                // one just shown.
                var menu = ((IEnumerable)Field(house, "sourceMenus")).Cast<ContextMenuStrip>().Last();
                var engine = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Engine");
                // The item is matched by case-insensitive prefix because its text carries the
                // engine name followed by a count.
                ToolStripItem claude = engine.DropDownItems.Cast<ToolStripItem>().First(i => i.Text.StartsWith("claude", StringComparison.OrdinalIgnoreCase));
                // The count 2 covers q1 and q2 together despite the different case of their engine
                // values.
                Assert.EndsWith(" · 2", claude.Text);
                claude.PerformClick();
                object options = Call(house, "HouseListPreference");
                // Counts the rows that the saved preference accepts with an empty search text, so
                // the number in the menu must equal the rows the filter shows.
                int shown = ((IList)Call(house, "HouseListRows")).Cast<object>().Count(row => (bool)Call(house, "HouseListMatches", row, options, ""));
                Assert.Equal(2, shown);
                menu.Dispose();
            }
        }

        [Fact]
        public void ProfileRanges_PickTheirSeriesAndOnlySevenDaysHasNoFallback()
        {
            object machine = NewMachine("desktop");
            var data = Of<Dictionary<string, object>>(machine, "Data");
            // One-element arrays serve only as markers: Assert.Same checks which array
            // ProfileHistory returns, not what it holds.
            object[] recent = { 1 }, day = { 2 }, profile = { 3 }, week = { 4 };
            data["history_30m"] = recent; data["history_24h"] = day; data["profile_history_24h"] = profile;
            using (Dashboard house = House())
            {
                Func<int, object> range = hours => Call(house, "ProfileHistory", machine, hours);
                // With profile_history_24h present, 0 gives history_30m, 1 and 24 give the profile
                // series, and 168 gives null because no 7d series exists yet.
                Assert.Same(recent, range(0)); Assert.Same(profile, range(1)); Assert.Same(profile, range(24)); Assert.Null(range(168));
                data.Remove("profile_history_24h"); data["profile_history_7d"] = week;
                // Without the profile series, 24 falls back to history_24h, and 168 now finds its
                // 7d series.
                Assert.Same(day, range(24)); Assert.Same(week, range(168));
                data.Remove("history_24h");
                // Once history_24h is gone too, 1 falls back to history_30m.
                Assert.Same(recent, range(1));
            }
        }

        [Fact]
        public void AlertSignals_FollowTheirTaskAndFadeOutOverSignalTransition()
        {
            using (Dashboard house = House())
            {
                // Motion is forced on so that signals go through phases and fades.
                SetField(house, "houseSystemMotion", true);
                Click(house, "rail:alerts");
                Paint(house);
                var signals = (IDictionary)Field(house, "houseSignals");
                object quota = signals["home:a1"];
                Assert.Equal("Queued", Of<object>(quota, "Phase").ToString());
                // The phase follows the linked task: a1's task q2 has quota status and gives
                // Queued, while a2's task q1 is running and gives Assigned.
                Assert.Equal("Assigned", Of<object>(signals["home:a2"], "Phase").ToString());
                // The alert leaves the feed and its task completes.
                var data = (Dictionary<string, object>)Field(house, "dashboardData");
                data["alerts"] = new object[0];
                ((Dictionary<string, object>)((object[])data["queue"])[1])["status"] = "completed";
                Paint(house);
                double departed = Of<double>(quota, "Departed"), fade = (double)Field(null, "SignalTransition");
                Assert.Equal("Resolved", Of<object>(quota, "Phase").ToString());
                Assert.True(departed >= 0 && fade > 0 && fade <= 1);
                // Halfway through the fade the signal is kept, and just past departure plus
                // SignalTransition it is removed. For example, with departed 10 and fade 0.5 it is
                // kept at 10.25 and dropped at 10.500001.
                Call(house, "PruneHouseSignals", departed + fade / 2);
                Assert.True(signals.Contains("home:a1"));
                Call(house, "PruneHouseSignals", departed + fade + 1e-6);
                Assert.False(signals.Contains("home:a1"));
            }
        }

        [Fact]
        public void LegacySlips_ConfigPaintLeavesDataAndAgentBarsStayInThePlot()
        {
            object machine = NewMachine("desktop");
            var config = new Dictionary<string, object> { { "emuladores_fenvebex", 2 } };
            Of<Dictionary<string, object>>(machine, "Data")["config"] = config;
            using (Dashboard house = House())
            using (var bitmap = new Bitmap(400, 400))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                var lines = (List<KeyValuePair<string, string>>)Call(house, "ConfigLines", machine);
                // ConfigLines yields the pair under the key emuladores, yet the config dictionary
                // must not gain that key, so building the lines does not write back into Data.
                Assert.Contains(new KeyValuePair<string, string>("emuladores", "2"), lines);
                Assert.False(config.ContainsKey("emuladores"));
                // 5 + 5 stacked against a total of 5: the plot is 200 high from y 48, so nothing
                // may be drawn between the caption and the plot top.
                g.Clear(Color.Black);
                Call(house, "DrawAgentsHourly", g, new RectangleF(0, 0, 400, 300));
                // Rows 24 to 47 lie between the caption and the plot top; any non-black pixel
                // there is a bar drawn outside the plot.
                for (int y = 24; y < 48; y++) for (int x = 0; x < 400; x++) Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(x, y).ToArgb());
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                try
                {
                    // German culture writes decimals with a comma, so expecting 1.5 with a point
                    // checks that DiskAbsolute formats independently of the current culture.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    // A 1500 GB total is expected to show as 1.5 TB, which is the total divided by
                    // 1000.
                    Of<Dictionary<string, object>>(machine, "Data")["disco_livre_gb"] = 500; Of<Dictionary<string, object>>(machine, "Data")["disco_total_gb"] = 1500;
                    Assert.EndsWith("1.5 TB", (string)Call(house, "DiskAbsolute", machine));
                }
                finally { Thread.CurrentThread.CurrentCulture = culture; }
            }
        }
    }
}
