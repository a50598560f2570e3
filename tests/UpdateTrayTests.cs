/*
 * Drives the dashboard widget's update, tray, startup, notification, painel and uninstall paths
 * end to end, reaching private members by name and steering it through its fields. Widget and
 * Stubs put stubs/bin first on PATH and point FENVEBEX_STUBS_STATE at a fresh folder, where those
 * scripts keep the task states and hand-over records that TaskState, SetTask and Handover read and
 * write. UpdateServer runs a local Python server and routes the update host's requests to its
 * port, so a manifest written by Publish is what CheckUpdate then fetches. Most tests clear the
 * test field to run the paths that skip test mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

using static FenveBex.Tests.Harness;

namespace FenveBex.Tests
{
    /// <summary>
    /// Updates, tray, start with Windows, notifications, painel, uninstall, heartbeat and log links
    /// through the widget's own members, with the stand-ins of stubs/; then the rules they rest on.
    /// </summary>
    public class UpdateTrayTests
    {
        /// <summary>
        /// Reads the status enum as its name, so assertions compare against plain strings such as
        /// "Ready".
        /// </summary>
        static string Status(Dashboard widget) { return Field(widget, "updateStatus").ToString(); }
        /// <summary>
        /// The name is parsed against the enum type of the field's current value, so the tests need
        /// no reference to that type.
        /// </summary>
        static void SetStatus(Dashboard widget, string status) { SetField(widget, "updateStatus", Enum.Parse(Field(widget, "updateStatus").GetType(), status)); }
        /// <summary>
        /// Builds a Hit by its type name with only Kind set, which is all HandleSettingsClick is
        /// given here.
        /// </summary>
        static object Hit(string kind) { object hit = New("Hit"); SetField(hit, "Kind", kind); return hit; }

        /// <summary>
        /// A test-mode widget whose settings folder is new, with the stand-ins of stubs/bin first on
        /// PATH and their state in another new folder. The members that only run outside test mode
        /// are reached by clearing test.
        /// </summary>
        static Dashboard Widget(out string dir, out string state)
        {
            // The state folder and PATH are prepared before the window is built, so the widget
            // already sees them when it starts.
            state = Stubs(); dir = NewDirectory();
            Dashboard widget = Window(1280, 820);
            // Each test gets its own settings folder, and the download, request, launch and log
            // files the tests read all land beside this settings file.
            SetField(widget, "settingsPath", Path.Combine(dir, "widget-v2.json"));
            return widget;
        }
        static string Stubs()
        {
            // With a WinForms synchronization context on this thread, the widget's awaited work
            // resumes through this thread's message queue.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            string bin = Path.Combine(Root(), "stubs", "bin"), state = NewDirectory();
            // PATH is prefixed only once per process, so repeated calls do not pile up copies; the
            // colon separator, like the bash and chmod calls elsewhere, assumes a Unix host.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin + ":", StringComparison.Ordinal))
                Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Each call points the scripts at a new state folder, so task states and hand-over
            // records never carry over between tests even though PATH is shared.
            Environment.SetEnvironmentVariable("FENVEBEX_STUBS_STATE", state);
            return state;
        }
        /// <summary>
        /// A task with no file in the state folder counts as "true"; SetTask writes the values
        /// ("true", "false", "absent") that this then returns.
        /// </summary>
        static string TaskState(string state, string name) { string path = Path.Combine(state, "schtasks", name); return File.Exists(path) ? File.ReadAllText(path).Trim() : "true"; }
        /// <summary>The hand-overs the stand-ins recorded, once a whole line is there.</summary>
        static string Handover(string state)
        {
            string path = Path.Combine(state, "handover.log");
            Pump(() => File.Exists(path) && File.ReadAllText(path).EndsWith("\n", StringComparison.Ordinal));
            return File.ReadAllText(path);
        }
        /// <summary>
        /// The schtasks folder is created on demand, and the value replaces whatever state that
        /// task had.
        /// </summary>
        static void SetTask(string state, string name, string value) { Directory.CreateDirectory(Path.Combine(state, "schtasks")); File.WriteAllText(Path.Combine(state, "schtasks", name), value); }

        /// <summary>The banner's action text after a paint, or null when it offers none.</summary>
        static string BannerAction(Dashboard widget)
        {
            ((IList)Field(widget, "hits")).Clear(); ((IList)Field(widget, "tips")).Clear();
            // hits and tips are cleared just before this, so the tips read next come only from
            // this paint of DrawUpdateBanner on a window-sized bitmap.
            using (var bitmap = new Bitmap(1280, 820)) using (Graphics g = Graphics.FromImage(bitmap)) Call(widget, "DrawUpdateBanner", g);
            // The action's tip is the last one added; LastOrDefault gives null when the paint
            // added none.
            object tip = ((IList)Field(widget, "tips")).Cast<object>().LastOrDefault();
            return tip == null ? null : (string)Field(tip, "Text");
        }

        /// <summary>
        /// The server stand-in on a free port with a data folder of its own; requests for
        /// game.example reach that port (a WebRequest prefix of this test process), so each test
        /// publishes its own manifest under the real https names.
        /// </summary>
        sealed class UpdateServer : IDisposable
        {
            /// <summary>
            /// Both are static: the prefix is registered once per process and ToPort reads port at
            /// request time, so each new server takes over all later requests.
            /// </summary>
            static int port; static bool ready;
            /// <summary>
            /// Only the port is replaced, so the widget still sees the original scheme, host and
            /// path while the connection goes to the local server.
            /// </summary>
            sealed class ToPort : IWebRequestCreate { public WebRequest Create(Uri uri) { return WebRequest.CreateDefault(new UriBuilder(uri) { Port = port }.Uri); } }
            /// <summary>
            /// Each server has its own data folder, so a manifest published in one test is never
            /// served in another.
            /// </summary>
            readonly string data = NewDirectory(); readonly Process server;
            internal UpdateServer()
            {
                // The setup script runs once and is waited on before the prefix is registered;
                // later servers skip both steps.
                if (!ready) { using (Process setup = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Root(), "stubs", "server", "setup") + "\"") { UseShellExecute = false })) setup.WaitForExit(); WebRequest.RegisterPrefix("https://game.example/", new ToPort()); ready = true; }
                // Port 0 lets the OS choose a free loopback port, and the listener is stopped at
                // once so server.py can bind it.
                var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
                // Paths are quoted so folders with spaces survive in the argument string.
                server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root(), "stubs", "server", "server.py") + "\" --data \"" + data + "\" --port " + port) { UseShellExecute = false });
                // The wait ends only once a TCP connect to the port succeeds, so the first request
                // never races the server's start.
                Pump(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });
            }
            /// <summary>Publishes a package of that version; url replaces the manifest's url.</summary>
            internal byte[] Publish(string version, string url = null)
            {
                // The folder mirrors the host and path of the default url below, so that url finds
                // the zip written here.
                string folder = Path.Combine(data, "files", "game.example", "emulador-desktop", "widget");
                Directory.CreateDirectory(Path.Combine(folder, "releases"));
                // A fixed seed gives the same 300000 bytes on every call, so republishing a
                // version yields identical content and hash.
                byte[] package = new byte[300000]; new Random(7).NextBytes(package);
                File.WriteAllBytes(Path.Combine(folder, "releases", "FenveBex.Widget-" + version + ".zip"), package);
                // The hash is written as lowercase hex with no dashes, e.g. the bytes 0xAB 0x01
                // give "ab01".
                string sha; using (SHA256 hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
                // The manifest holds only version, sha256 and url, and the default url is built
                // from the same version, so it matches the file just written.
                File.WriteAllText(Path.Combine(folder, "manifest.json"), Json.Serialize(new { version, sha256 = sha,
                    url = url ?? "https://game.example/emulador-desktop/widget/releases/FenveBex.Widget-" + version + ".zip" }));
                // The bytes are returned so a test can compare them with the file the widget
                // saved.
                return package;
            }
            /// <summary>
            /// Kill throws InvalidOperationException if the process has already exited; WaitForExit
            /// still runs so the server is gone before the next test.
            /// </summary>
            public void Dispose() { try { server.Kill(); } catch (InvalidOperationException) { } server.WaitForExit(); }
        }

        [Fact]
        public void Updates_NewerVersionDownloadsWithProgressThenHandsOverToTheUpdater()
        {
            string dir, state;
            using (var server = new UpdateServer())
            using (Dashboard widget = Widget(out dir, out state))
            {
                // 5.2.1 is newer than the widget's own 5.2.0, which the launch record below
                // confirms, so a download is expected.
                byte[] package = server.Publish("5.2.1");
                var seen = new List<string>();
                // Invalidated fires on every repaint request, and only the first appearance of
                // each status is kept, which records their order.
                widget.Show(); widget.Invalidated += delegate { if (!seen.Contains(Status(widget))) seen.Add(Status(widget)); };
                // With test off the check reaches the server; false as the argument makes it an
                // automatic check.
                SetField(widget, "test", false);
                Await(Call(widget, "CheckUpdate", false));
                // The saved package must equal the published bytes exactly.
                Assert.Equal(package, File.ReadAllBytes(Path.Combine(dir, "widget-update.zip")));
                // Each status change repaints the banner: the download shows from its start, with
                // its Cancel, then the check.
                Assert.Equal(new[] { "Downloading", "Verifying", "Ready" }, seen.ToArray());
                // Once Ready, the banner's action offers the restart.
                Assert.Equal("Restart and update", BannerAction(widget));
                // The hand-over waits for 10 s without input; in test mode only the widget's own
                // input counts, and there was none.
                SetField(widget, "test", true);
                Call(widget, "UpdateAction");
                // Both the Installing status and the launch file are waited for, since the
                // assertions below read that file.
                Pump(() => Status(widget) == "Installing" && File.Exists(Path.Combine(dir, "widget-update-launch.json")));
                // The request file names the version and the package path for the updater.
                var request = ReadJson(Path.Combine(dir, "widget-request.json"));
                Assert.Equal("5.2.1", request["version"]);
                Assert.Equal(Path.Combine(dir, "widget-update.zip"), request["package"]);
                // runs.log holds one tab-separated line per task run, and the updater task's name
                // must be among them.
                Assert.Contains("\tFenveBex Widget Update", File.ReadAllText(Path.Combine(state, "schtasks", "runs.log")));
                var launch = ReadJson(Path.Combine(dir, "widget-update-launch.json"));
                // accepted true means the task took the start; target is the new version and
                // version the running one.
                Assert.True((bool)launch["accepted"]); Assert.Equal("5.2.1", launch["target"]); Assert.Equal("5.2.0", launch["version"]);
            }
        }

        [Fact]
        public void Updates_SameVersionBadManifestCancelAndRefusedUpdater()
        {
            string dir, state;
            using (var server = new UpdateServer())
            using (Dashboard widget = Widget(out dir, out state))
            {
                SetField(widget, "test", false);
                // Publishing the running version must leave the status Current with no banner
                // action.
                server.Publish("5.2.0");
                Await(Call(widget, "CheckUpdate", true));
                Assert.Equal("Current", Status(widget));
                Assert.Null(BannerAction(widget));
                // A url other than the one built from the manifest's place rejects the manifest: an
                // automatic check stays silent before any version is known, a manual one shows it.
                server.Publish("5.2.1", "https://game.example/elsewhere/FenveBex.Widget-5.2.1.zip");
                // Status is reset to None so the automatic check starts with no version known.
                SetStatus(widget, "None");
                Await(Call(widget, "CheckUpdate", false));
                Assert.Equal("None", Status(widget));
                Await(Call(widget, "CheckUpdate", true));
                Assert.Equal("Error", Status(widget));
                Assert.Equal("Try again", BannerAction(widget));
                // Cancel during a download marks the version skipped, and automatic checks leave it.
                var cancel = new CancellationTokenSource();
                SetStatus(widget, "Downloading");
                // A real token source is installed so the test can see UpdateAction cancel it,
                // without any download actually running.
                SetField(widget, "updateVersion", "5.2.1"); SetField(widget, "updateCancel", cancel);
                Assert.Equal("Cancel", BannerAction(widget));
                Call(widget, "UpdateAction");
                Assert.True(cancel.IsCancellationRequested);
                // After the cancel the status drops back to Available and the version is kept in
                // updateSkipped.
                Assert.Equal("Available", Status(widget)); Assert.Equal("5.2.1", Field(widget, "updateSkipped"));
                SetField(widget, "updateCancel", null);
                // Republishing with the default url makes the manifest valid again, so only the
                // skip keeps the automatic check from downloading.
                server.Publish("5.2.1");
                Await(Call(widget, "CheckUpdate", false));
                Assert.Equal("Available", Status(widget));
                // No package file means the automatic check did not download the skipped version.
                Assert.False(File.Exists(Path.Combine(dir, "widget-update.zip")));
                // A manual check downloads it; an updater task that refuses the start is an error.
                Await(Call(widget, "CheckUpdate", true));
                Assert.Equal("Ready", Status(widget));
                // "absent" makes the schtasks script treat the updater task as unknown.
                SetTask(state, "FenveBex Widget Update", "absent");
                SetField(widget, "test", true);
                Call(widget, "UpdateAction");
                Pump(() => Status(widget) == "Error");
                // The launch record is still written, now with accepted false.
                Assert.False((bool)ReadJson(Path.Combine(dir, "widget-update-launch.json"))["accepted"]);
            }
        }

        [Fact]
        public void UpdateDue_HourlyNeverWhileBusyAndAtOnceBeforeTheFirstCheck()
        {
            Dashboard widget = Bare();
            DateTime now = DateTime.UtcNow;
            // The arguments are last check, now and busy; DateTime.MinValue as the last check
            // means none yet, which is due at once unless busy.
            Assert.True((bool)Call(widget, "UpdateDue", DateTime.MinValue, now, false));
            Assert.False((bool)Call(widget, "UpdateDue", DateTime.MinValue, now, true));
            // 59 minutes after the last check is not yet due and 60 is, so a full hour counts as
            // due.
            Assert.False((bool)Call(widget, "UpdateDue", now.AddMinutes(-59), now, false));
            Assert.True((bool)Call(widget, "UpdateDue", now.AddMinutes(-60), now, false));
        }

        [Fact]
        public void ReleaseNotice_AnnouncedOnceAndExpiresOnTheHeartbeat()
        {
            string dir;
            using (Dashboard widget = Widget(out dir, out _))
            {
                SetField(widget, "test", false);
                // The first call announces the running version and stores it in
                // widget-last-version.txt.
                Call(widget, "ShowReleaseNotice");
                Assert.Equal("Updated to 5.2.0 · see what's new", Field(widget, "releaseNotice"));
                Assert.Equal("5.2.0", File.ReadAllText(Path.Combine(dir, "widget-last-version.txt")));
                SetField(widget, "releaseNotice", "");
                // With the stored version equal to the running one, a second call announces
                // nothing.
                Call(widget, "ShowReleaseNotice");
                Assert.Equal("", Field(widget, "releaseNotice"));
                // A notice whose deadline passed a second ago must be cleared by the heartbeat.
                SetField(widget, "releaseNotice", "x"); SetField(widget, "releaseNoticeUntil", DateTime.UtcNow.AddSeconds(-1));
                SetField(widget, "test", true);
                // InteractionTick returns a task, which is awaited before the field is checked.
                Await(Call(widget, "InteractionTick"));
                Assert.Equal("", Field(widget, "releaseNotice"));
            }
        }

        [Fact]
        public void Tray_MenuItemsActAndFollowTheTaskbarTheme()
        {
            using (Dashboard widget = Widget(out _, out _))
            {
                Call(widget, "CreateTray");
                var tray = (NotifyIcon)Field(widget, "tray");
                ToolStripItemCollection items = tray.ContextMenuStrip.Items;
                // Separators contribute empty text, so the list also fixes where the two
                // separators sit.
                Assert.Equal(new[] { "Settings", "Open overview", "", "Always on top", "Taskbar button", "Reduce effects", "Start with Windows", "Check for updates", "", "Exit" },
                    items.Cast<ToolStripItem>().Select(i => i.Text ?? "").ToArray());
                // Open overview shows the window and switches the house view to summary.
                items[1].PerformClick();
                Assert.True(widget.Visible);
                Assert.Equal("summary", Field(widget, "houseView"));
                foreach (string name in new[] { "pinned", "taskbar", "reduceHouseEffects" })
                {
                    // Index 3 is Always on top, 4 Taskbar button and 5 Reduce effects, as in the
                    // order above; e.g. "taskbar" gives 3 + 1 = 4.
                    var item = (ToolStripMenuItem)items[3 + (name == "pinned" ? 0 : name == "taskbar" ? 1 : 2)];
                    bool before = (bool)Field(widget, name); item.PerformClick();
                    // Each click must flip both the field and the item's check mark.
                    Assert.Equal(!before, (bool)Field(widget, name)); Assert.Equal(!before, item.Checked);
                }
                // A language change builds the menu again in that language.
                Call(widget, "SetPreferredLanguage", "pt");
                // Index 0 is the Settings item, now titled in Portuguese.
                Assert.Equal("Configurações", tray.ContextMenuStrip.Items[0].Text);
                // The icon follows the taskbar's theme (SystemUsesLightTheme).
                const string personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
                foreach (bool light in new[] { true, false })
                {
                    // The value is written under the current user's key before RefreshBrandTray
                    // reads it; 1 means light and 0 dark.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(personalize)) key.SetValue("SystemUsesLightTheme", light ? 1 : 0, RegistryValueKind.DWord);
                    Call(widget, "RefreshBrandTray");
                    // Only the centre pixel is compared, against the icon loaded at the same width
                    // for that theme.
                    using (Bitmap shown = tray.Icon.ToBitmap()) using (Icon icon = BrandIcon.LoadTray(light, shown.Width)) using (Bitmap expected = icon.ToBitmap())
                        Assert.Equal(expected.GetPixel(shown.Width / 2, shown.Height / 2), shown.GetPixel(shown.Width / 2, shown.Height / 2));
                }
                // The value is removed afterwards so later tests see no theme set; false means no
                // error if it is already gone.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(personalize)) key.DeleteValue("SystemUsesLightTheme", false);
                // The last item is Exit, after which the window must be disposed or hidden.
                tray.ContextMenuStrip.Items[tray.ContextMenuStrip.Items.Count - 1].PerformClick();
                Assert.True(widget.IsDisposed || !widget.Visible);
            }
        }

        [Fact]
        public void StartWithWindows_FromSettingsAndTrayThroughTaskScheduler()
        {
            string state;
            using (Dashboard widget = Widget(out _, out state))
            {
                SetField(widget, "test", false);
                // The same hit is handled each time, and each handling acts on the startup
                // setting.
                object hit = Hit("settings:startup");
                Call(widget, "HandleSettingsClick", hit);
                // The change completes asynchronously, and startupChanging is cleared once it is
                // done.
                Pump(() => !(bool)Field(widget, "startupChanging"));
                // The task starts in the default enabled state, so the first click turns it off.
                Assert.Equal(false, Field(widget, "settingsStartup"));
                Assert.Equal("false", TaskState(state, "FenveBex Widget"));
                Call(widget, "CreateTray");
                var item = (ToolStripMenuItem)Field(widget, "startupItem");
                item.PerformClick();
                // The item is disabled while the change runs, so both its Enabled and
                // startupChanging are waited for.
                Pump(() => item.Enabled && !(bool)Field(widget, "startupChanging"));
                Assert.True(item.Checked); Assert.Equal("true", TaskState(state, "FenveBex Widget"));
                // A task that Task Scheduler does not know makes the setting unavailable until a
                // retry reads it again.
                SetTask(state, "FenveBex Widget", "absent");
                Call(widget, "HandleSettingsClick", hit);
                Pump(() => !(bool)Field(widget, "startupChanging"));
                // With the task unknown the setting reads as null and the error flag is set.
                Assert.True((bool)Field(widget, "settingsStartupError")); Assert.Null(Field(widget, "settingsStartup"));
                SetTask(state, "FenveBex Widget", "true");
                Call(widget, "HandleSettingsClick", hit);
                Pump(() => !(bool)Field(widget, "startupChanging"));
                // After the error the click reads the state again instead of toggling it, so with
                // the task enabled the result is true, not false.
                Assert.Equal(true, Field(widget, "settingsStartup")); Assert.Equal("true", TaskState(state, "FenveBex Widget"));
            }
        }

        /// <summary>
        /// Only Settings/Enabled decides, a missing one counts as enabled and only the exact text
        /// "false" as disabled; a failing schtasks throws.
        /// </summary>
        [Fact]
        public void StartupState_ParsesTaskSchedulerXml()
        {
            using (Dashboard widget = Widget(out _, out _))
            {
                SetField(widget, "test", false);
                // A fresh folder placed ahead of stubs/bin shadows the schtasks script for this
                // test only, and the finally restores PATH.
                string fake = NewDirectory(), path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", fake + ":" + path);
                try
                {
                    Func<string, string, bool> read = (settings, trigger) =>
                    {
                        // The script prints a fixed task XML with the given Settings and
                        // LogonTrigger contents; the quoted heredoc delimiter stops the shell
                        // expanding anything in it.
                        File.WriteAllText(Path.Combine(fake, "schtasks.exe"), "#!/bin/sh\ncat <<'X'\n<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Triggers><LogonTrigger>" + trigger + "</LogonTrigger></Triggers><Settings>" + settings + "</Settings></Task>\nX\n");
                        // The script must be executable to be run from PATH.
                        Process.Start("chmod", "+x \"" + Path.Combine(fake, "schtasks.exe") + "\"").WaitForExit();
                        var task = (Task<bool>)Call(widget, "ReadStartupEnabled"); Await(task); return task.Result;
                    };
                    // Case by case: false only in the trigger gives true; false in Settings gives
                    // false despite true in the trigger; "False" with a capital is not the exact
                    // text, so it gives true.
                    Assert.True(read("", "<Enabled>false</Enabled>"));
                    Assert.False(read("<Enabled>false</Enabled>", "<Enabled>true</Enabled>"));
                    Assert.True(read("<Enabled>False</Enabled>", ""));
                    // A script that exits 1 makes the read throw IOException.
                    File.WriteAllText(Path.Combine(fake, "schtasks.exe"), "#!/bin/sh\nexit 1\n");
                    Assert.Throws<IOException>(() => Await(Call(widget, "ReadStartupEnabled")));
                }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
            }
        }

        /// <summary>
        /// Builds a minimal home feed as JSON: one online machine stamped with the current Unix
        /// time in seconds, empty queue, history and account lists, and one critical overload alert
        /// on that machine per id.
        /// </summary>
        static string HomeFeed(params string[] alerts)
        {
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            return Json.Serialize(new Dictionary<string, object> { { "gerado_epoch", now },
                { "maquinas", new object[] { new Dictionary<string, object> { { "id", "vps" }, { "nome", "VPS" }, { "online", true }, { "visto_epoch", now } } } },
                { "fluxo_ia", new Dictionary<string, object> { { "contas", new object[0] } } },
                { "dashboard", new Dictionary<string, object> { { "queue", new object[0] }, { "history", new object[0] },
                { "alerts", alerts.Select(id => (object)new Dictionary<string, object> { { "id", id }, { "type", "overload" }, { "severity", "critical" }, { "machine", "vps" } }).ToArray() } } } });
        }

        [Fact]
        public void Notifications_AlertsAfterTheBaselineOutsideQuietHours()
        {
            using (Dashboard widget = Widget(out _, out _))
            {
                Call(widget, "CreateTray");
                // Balloons are counted through the tray's BalloonTipShown event.
                int balloons = 0; ((NotifyIcon)Field(widget, "tray")).BalloonTipShown += delegate { balloons++; };
                SetField(widget, "test", false); SetField(widget, "desktopAlerts", true);
                // Each fetch applies a feed, runs the notification pass, then processes pending
                // messages so any balloon event is raised before counting.
                Action<string[]> fetch = ids => { Call(widget, "ApplyHomeFeed", HomeFeed(ids)); Call(widget, "UpdateAlertNotifications"); Application.DoEvents(); };
                fetch(new[] { "a1" });
                // The first feed only sets the baseline, so a1 raises nothing.
                Assert.Equal(0, balloons);
                fetch(new[] { "a1", "a2" });
                // a2 is new, so exactly one balloon appears, and it is remembered with the home:
                // prefix.
                Assert.Equal(1, balloons);
                Assert.Contains("home:a2", (HashSet<string>)Field(widget, "previousDesktopAlerts"));
                var prefs = (Dictionary<string, object>)Field(widget, "painelPrefs");
                // Local time is taken as UTC minus three hours, and the window from an hour before
                // to an hour after it contains now.
                DateTime local = DateTime.UtcNow.AddHours(-3);
                prefs["quiet"] = true; prefs["quiet_start"] = local.AddHours(-1).ToString("HH:mm", CultureInfo.InvariantCulture); prefs["quiet_end"] = local.AddHours(1).ToString("HH:mm", CultureInfo.InvariantCulture);
                fetch(new[] { "a1", "a2", "a3" });
                prefs["quiet"] = false;
                fetch(new[] { "a1", "a2", "a3" });
                // a3 arrived inside quiet hours and raised nothing; once they end it is already
                // known, so the count stays at one.
                Assert.Equal(1, balloons);
                // The switch off mutes; switched on again, what is present only sets the baseline.
                object hit = Hit("settings:alerts");
                Call(widget, "HandleSettingsClick", hit);
                fetch(new[] { "a4" });
                Call(widget, "HandleSettingsClick", hit);
                fetch(new[] { "a4", "a5" });
                Assert.Equal(1, balloons);
                fetch(new[] { "a4", "a5", "a6" });
                // a6 is the first id new since the baseline set on switching back on.
                Assert.Equal(2, balloons);
            }
        }

        [Fact]
        public void QuietHours_WindowAroundNowWrapsAndEqualEndsAreOff()
        {
            using (Dashboard widget = Widget(out _, out _))
            {
                var prefs = (Dictionary<string, object>)Field(widget, "painelPrefs");
                DateTime local = DateTime.UtcNow.AddHours(-3);
                // from and to are minutes from the local now, e.g. (-60, 60) sets a window from an
                // hour ago to an hour ahead.
                Func<int, int, bool> quiet = (from, to) =>
                {
                    prefs["quiet_start"] = local.AddMinutes(from).ToString("HH:mm", CultureInfo.InvariantCulture);
                    prefs["quiet_end"] = local.AddMinutes(to).ToString("HH:mm", CultureInfo.InvariantCulture);
                    return (bool)Call(widget, "QuietAlerts");
                };
                prefs["quiet"] = false;
                Assert.False(quiet(-60, 60));
                prefs["quiet"] = true;
                Assert.True(quiet(-60, 60));
                // A window that only starts in an hour does not contain now.
                Assert.False(quiet(60, 120));
                // (120, -120) wraps past midnight from two hours ahead to two hours ago, leaving
                // the four hours around now outside.
                Assert.False(quiet(120, -120));
                // (120, 60) wraps the other way and leaves out only the hour from +60 to +120
                // minutes, so now is inside.
                Assert.True(quiet(120, 60));
                // Equal start and end means no quiet time at all.
                Assert.False(quiet(0, 0));
            }
        }

        [Fact]
        public void Painel_UnavailablePackFailsIntoTheNativeScreenAndRetriesLater()
        {
            string dir;
            using (Dashboard widget = Widget(out dir, out _))
            {
                // An empty folder as the pack base leaves no pack to find; the finally sets it
                // back to null.
                PainelPack.BaseOverride = NewDirectory();
                try
                {
                    widget.Show();
                    SetField(widget, "test", false);
                    Call(widget, "StartPainelSoon");
                    Pump(() => !(bool)Field(widget, "painelStarting"), 180);
                    Assert.Equal("pack-error", Field(widget, "painelStage"));
                    Assert.Null(Field(widget, "painel"));
                    // The retry is scheduled more than five seconds ahead.
                    Assert.True((DateTime)Field(widget, "painelRetry") > DateTime.UtcNow.AddSeconds(5));
                    Assert.Contains("painel: pack-error", File.ReadAllText(Path.Combine(dir, "ixvomex.log")));
                    // Its screen is the painel splash ("Package unavailable. Retrying."), drawn over
                    // the layout: no house hit is left, and the splash's own background shows.
                    using (var bitmap = new Bitmap(widget.ClientSize.Width, widget.ClientSize.Height))
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        // OnPaint is called directly on a bitmap-backed Graphics so the hits and
                        // pixels of that paint can be inspected.
                        Call(widget, "OnPaint", new PaintEventArgs(g, new Rectangle(Point.Empty, bitmap.Size)));
                        Assert.DoesNotContain(((IList)Field(widget, "hits")).Cast<object>(), h => ((string)Field(h, "Kind")).StartsWith("house", StringComparison.Ordinal));
                        // The pixel at x 4 on the middle row must be the splash background colour
                        // 10, 17, 31.
                        Assert.Equal(Color.FromArgb(10, 17, 31).ToArgb(), bitmap.GetPixel(4, bitmap.Height / 2).ToArgb());
                    }
                    // Before the retry time nothing starts again.
                    Call(widget, "PainelTick");
                    Assert.False((bool)Field(widget, "painelStarting"));
                }
                finally { PainelPack.BaseOverride = null; widget.Hide(); }
            }
        }

        [Fact]
        public void Uninstall_NoLeavesEverythingYesHandsOverToTheScript()
        {
            // No widget is needed, only the scripts on PATH and a state folder; the uninstall key
            // is created so its removal can be checked.
            string state = Stubs();
            const string entry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GeControl";
            Registry.CurrentUser.CreateSubKey(entry).Dispose();
            Func<string, bool> answer = button =>
            {
                // ConfirmUninstall blocks this thread, so a WinForms timer ticking on its message
                // loop finds the open form and clicks the button with the wanted text.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                        foreach (Button choice in form.Controls.OfType<Button>().Where(b => b.Text == button).ToList()) { timer.Stop(); choice.PerformClick(); }
                };
                timer.Start();
                // The timer is disposed whatever the answer, so it never clicks in a later dialog.
                try { return Dashboard.ConfirmUninstall(null); } finally { timer.Dispose(); }
            };
            Assert.False(answer("No"));
            // No must leave no hand-over and keep the uninstall key.
            Assert.False(File.Exists(Path.Combine(state, "handover.log")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(entry)) Assert.NotNull(key);
            Assert.True(answer("Yes"));
            // The record is tab-separated with the program in call[1]; after then gives the field
            // following an argument's name as its value.
            string[] call = Handover(state).TrimEnd('\n').Split('\t');
            Assert.Equal("powershell.exe", call[1]);
            Func<string, string> after = name => call[Array.IndexOf(call, name) + 1];
            Assert.Equal("Bypass", after("-ExecutionPolicy"));
            Assert.Equal(PainelPack.Base, after("-Dados"));
            // -Atalhos must carry three entries joined by '|'.
            Assert.Equal(3, after("-Atalhos").Split('|').Length);
            // -Aguardar must be this process's id.
            Assert.Equal(Process.GetCurrentProcess().Id.ToString(), after("-Aguardar"));
            using (Stream script = typeof(Dashboard).Assembly.GetManifestResourceStream("FenveBex.Desinstalar.ps1"))
            using (var reader = new StreamReader(script)) Assert.Equal(reader.ReadToEnd(), File.ReadAllText(after("-File")));
            // Yes removes the uninstall key.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(entry)) Assert.Null(key);
        }

        /// <summary>A painel host as StartPainelWhenReady would create it, keeping what it is sent.</summary>
        public sealed class Host { public readonly List<string> Posts = new List<string>(); public void Post(string json) { Posts.Add(json); } public void SetArea(Rectangle area) { } public void SetShown(bool on) { } }

        [Fact]
        public void PainelBridge_HeartbeatReadyStartupWindowAndLogLinks()
        {
            string dir, state;
            using (Dashboard widget = Widget(out dir, out state))
            {
                var host = new Host();
                // Host is set as both painel and painelType, so what the widget sends lands in
                // Posts.
                widget.Show(); SetField(widget, "painel", host); SetField(widget, "painelType", typeof(Host));
                SetField(widget, "test", false);
                Call(widget, "CacheInteractionIdentity");
                Call(widget, "RecordInteraction");
                var beat = ReadJson(Path.Combine(dir, "widget-interaction.json"));
                // The interaction file must carry schema 1, this process's id and busy false.
                Assert.Equal(1, beat["schema"]); Assert.Equal(Process.GetCurrentProcess().Id, beat["pid"]); Assert.False((bool)beat["busy"]);
                Call(widget, "PainelMessage", "{\"t\":\"ready\"}");
                // Answering ready, the widget posts settings with startup true, from the default
                // task state, and an update message with checked_at null since no check ran.
                Pump(() => host.Posts.Exists(p => p.Contains("\"t\":\"settings\"") && p.Contains("\"startup\":true")));
                Assert.Contains(host.Posts, p => p.Contains("\"t\":\"update\"") && p.Contains("\"checked_at\":null"));
                Assert.Contains("painel: pronto 5.2.0", File.ReadAllText(Path.Combine(dir, "ixvomex.log")));
                // A setting message for startup turns the task off, and the widget posts the new
                // value back.
                Call(widget, "PainelMessage", "{\"t\":\"setting\",\"key\":\"startup\",\"value\":false}");
                Pump(() => host.Posts.Exists(p => p.Contains("\"startup\":false")));
                Assert.Equal("false", TaskState(state, "FenveBex Widget"));
                // Restore leaves a normal window as it is.
                Call(widget, "PainelMessage", "{\"t\":\"win\",\"action\":\"restore\"}");
                Assert.Equal(FormWindowState.Normal, widget.WindowState);
                Call(widget, "PainelMessage", "{\"t\":\"open\",\"what\":\"log\"}");
                // Opening the log hands explorer.exe a /select of ixvomex.log in the settings
                // folder, which shows up in the hand-over record.
                Assert.Contains("explorer.exe\t/select," + Path.Combine(dir, "ixvomex.log"), Handover(state));
                SetField(widget, "painel", null);
            }
        }
    }
}
