/*
 * Tests the program's Windows-facing command-line modes and native helpers against real files,
 * processes, windows and desktops. Mode tests call the static harness helpers with a flag and then
 * check the exit code and any file or JSON receipt left behind. Window tests show forms at a fixed
 * place through Shown, act on them through the program's own native calls, and compare styles,
 * window state and bounds. The collection below runs these tests one at a time, because a window
 * opened by a parallel test would change the counts and states they assert.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Xunit;

using static FenveBex.Tests.Harness;

namespace FenveBex.Tests
{
    // The window tests count and inspect every window of the process, so they run alone.
    [CollectionDefinition("Win32", DisableParallelization = true)]
    public class Win32Collection { }

    /// <summary>
    /// The Windows API layer: the modes that stand on it, run as the README starts them, then the
    /// program's own native declarations and shell identity on real windows.
    /// </summary>
    [Collection("Win32")]
    public class Win32Tests
    {
        /// <summary>
        /// Bit masks applied to the values that GetWindowLong returns, so one style bit can be
        /// tested on its own.
        /// </summary>
        const int WS_MAXIMIZE = 0x01000000, WS_EX_TOPMOST = 8;

        // The smallest shell link: the 76-byte header (its size and CLSID) and the terminal block.
        static byte[] ShellLink()
        {
            // The array is 80 bytes: 76 for the header and 4 zero bytes after it, which form the
            // terminal block.
            var link = new byte[80];
            // 0x4C is 76, so the header's first field records the header's own length.
            link[0] = 0x4C;
            new Guid("00021401-0000-0000-c000-000000000046").ToByteArray().CopyTo(link, 4);
            return link;
        }

        /// <summary>
        /// A manual position and a fixed 300 by 200 size make later bounds comparisons predictable.
        /// DoEvents lets the show messages be handled before the caller asserts anything.
        /// </summary>
        static Form Shown(Form form)
        {
            form.StartPosition = FormStartPosition.Manual; form.Location = new Point(40, 40); form.Size = new Size(300, 200);
            form.Show(); Application.DoEvents();
            return form;
        }

        [Fact]
        public void ShortcutIdentityWrittenByOneModePassesTheOther()
        {
            string link = Path.Combine(NewDirectory(), "GeControl.lnk");
            File.WriteAllBytes(link, ShellLink());
            // Before any identity is written the bare link fails the check (exit 1), so the later
            // pass at exit 0 shows that the write made the difference.
            Assert.Equal(1, Run(2, "--shortcut-identity-check", link));
            Assert.Equal(0, Run(2, "--shortcut-identity", link));
            Assert.Equal(0, Run(2, "--shortcut-identity-check", link));
            byte[] written = File.ReadAllBytes(link);
            // Writing again replaces the identity block rather than adding a second one.
            Assert.Equal(0, Run(2, "--shortcut-identity", link));
            // A second write leaves the bytes identical, so the identity block was replaced rather
            // than duplicated.
            Assert.Equal(written, File.ReadAllBytes(link));
            // The 76 header bytes must be unchanged, so the identity is added after the header.
            Assert.Equal(ShellLink().Take(76), written.Take(76));
            // Another application's identity does not pass.
            string text = BitConverter.ToString(written), mark = BitConverter.ToString(Encoding.Unicode.GetBytes("GeControl"));
            // The bytes are turned into dash-separated hex, and the UTF-16 "GeControl" is swapped
            // for "GeControX" of equal length, so only that one character changes before the hex
            // is parsed back into bytes.
            File.WriteAllBytes(link, Array.ConvertAll(text.Replace(mark, BitConverter.ToString(Encoding.Unicode.GetBytes("GeControX"))).Split('-'), b => Convert.ToByte(b, 16)));
            Assert.Equal(1, Run(2, "--shortcut-identity-check", link));
        }

        [Fact]
        public void ShortcutIdentityRefusesMissingAndOtherFiles()
        {
            // Neither file is a real shortcut: one is plain text and the other is never created.
            string dir = NewDirectory(), plain = Path.Combine(dir, "notes.txt"), missing = Path.Combine(dir, "missing.lnk");
            File.WriteAllText(plain, "not a shortcut");
            Assert.Equal(1, Run(2, "--shortcut-identity", plain));
            Assert.Equal(1, Run(2, "--shortcut-identity-check", plain));
            // A refused write must leave the plain file's text untouched.
            Assert.Equal("not a shortcut", File.ReadAllText(plain));
            Assert.Equal(1, Run(2, "--shortcut-identity", missing));
            Assert.Equal(1, Run(2, "--shortcut-identity-check", missing));
            // A refused write on a missing path must not create the file.
            Assert.False(File.Exists(missing));
        }

        [Fact]
        public void LegacyObserverReceiptCarriesItsExitCode()
        {
            // The observer is pointed at the test process itself, which surely exists but is no
            // widget.
            int pid = Process.GetCurrentProcess().Id;
            string report = Path.Combine(NewDirectory(), "legacy", "receipt.json");
            int code = Run(2, "--prepare-interaction-legacy", pid.ToString(), report);
            var receipt = ReadJson(report);
            // This process is no 2.3.0 widget, so the observer refuses it (2 or 3) and says so.
            Assert.Contains(code, new[] { 2, 3 });
            // The receipt's result matches the exit code, so the file and the process agree about
            // the refusal.
            Assert.Equal(code, receipt["result"]);
            Assert.Equal(pid, receipt["pid"]);
            Assert.True((bool)receipt["exists"]);
            Assert.False((bool)receipt["allowed"]);
        }

        [Fact]
        public void LegacyObserverRefusesBadAndVanishedProcesses()
        {
            string dir = NewDirectory(), report = Path.Combine(dir, "receipt.json");
            // A pid that is not a number, and pid 0, both exit 2 without writing a receipt. A pid
            // that no longer runs exits 3 and does write one.
            Assert.Equal(2, Run(2, "--prepare-interaction-legacy", "abc", report));
            Assert.Equal(2, Run(2, "--prepare-interaction-legacy", "0", report));
            Assert.False(File.Exists(report));
            int gone;
            // The child is waited for before its id is read, so the id names a process that has
            // already exited.
            using (Process exited = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { exited.WaitForExit(); gone = exited.Id; }
            Assert.Equal(3, Run(2, "--prepare-interaction-legacy", gone.ToString(), report));
            Assert.Equal("probe-failed", ReadJson(report)["reason"]);
        }

        [Fact]
        public void CaptureModesExitTwoWhenNoWidgetRuns()
        {
            // With no widget running, each capture mode has nothing to capture and exits 2.
            foreach (string mode in new[] { "--capture", "--capture-taskbar", "--capture-shell" }) Assert.Equal(2, Run(2, mode));
        }

        [Fact]
        public void ShellCaptureWritesWhatTheShellShowsOfTheWindow()
        {
            // The app id is set before capturing, and the capture's app_id field is then expected
            // to match it.
            AppIdentity.Initialize();
            using (Form form = Shown(new Form { Text = "shell capture" }))
            {
                string dir = Path.Combine(NewDirectory(), "shell");
                // The result is serialized with the program's serializer and read back as a
                // dictionary, so the test checks the same field names that a written report would
                // carry.
                var shell = Json.Deserialize<Dictionary<string, object>>(Program.Json.Serialize(ShellCapture.Capture(form.Handle, dir)));
                Assert.Equal("FenveBex.GeControl", shell["app_id"]);
                Assert.True((bool)shell["taskbar_button"] && (bool)shell["visible"] && !(bool)shell["iconic"]);
                var bounds = (Dictionary<string, object>)shell["bounds"];
                Assert.Equal(form.Bounds, new Rectangle((int)bounds["x"], (int)bounds["y"], (int)bounds["width"], (int)bounds["height"]));
                // The saved picture has the form's outer size, so the capture covers the whole
                // window.
                using (var image = new Bitmap(Path.Combine(dir, (string)shell["image"]))) Assert.Equal(form.Size, image.Size);
                // A minimized window shows no picture.
                Call(null, "ShowWindow", form.Handle, 7);
                shell = Json.Deserialize<Dictionary<string, object>>(Program.Json.Serialize(ShellCapture.Capture(form.Handle, dir)));
                Assert.True((bool)shell["iconic"]);
                Assert.Null(shell["image"]);
            }
        }

        [Fact]
        public void TaskbarCountsOrdinaryWindowsButNotToolPopups()
        {
            // The count before the form is shown is the baseline, because other windows of the
            // process may already be counted.
            int baseline = AppIdentity.TaskbarWindowCount();
            using (Form form = Shown(new Form { Text = "taskbar probe" }))
            using (var menu = (ContextMenuStrip)New("DesktopContextMenu"))
            {
                Assert.Equal(baseline + 1, AppIdentity.TaskbarWindowCount());
                menu.Items.Add("QA");
                menu.Show(form, new Point(10, 10));
                // The open menu must be a tool window, which is why the count stays at baseline +
                // 1 while it is showing.
                Assert.True(AppIdentity.PopupIsToolWindow(menu.Handle));
                Assert.False(AppIdentity.PopupIsToolWindow(form.Handle));
                Assert.Equal(baseline + 1, AppIdentity.TaskbarWindowCount());
                menu.Close(); form.Hide();
                // Hiding the form removes it from the count without disposing it.
                Assert.Equal(baseline, AppIdentity.TaskbarWindowCount());
            }
        }

        [Fact]
        public void LegacyProbeSeesTheIdleWindowThenItsOpenMenu()
        {
            // A GUID in the title keeps the window's name from matching any other window.
            using (Form form = Shown(new Form { Text = "legacy probe " + Guid.NewGuid().ToString("N") }))
            using (var menu = new ContextMenuStrip())
            {
                int pid = Process.GetCurrentProcess().Id; bool proven;
                // The desktop handed to the probe is the one the test thread runs on, so the form
                // shown here is the one searched for.
                IntPtr desktop = (IntPtr)Call(null, "GetThreadDesktop", (uint)Call(null, "GetCurrentThreadId"));
                Assert.False(LegacyInteraction.WindowBusy(pid, desktop, form.Text, out proven));
                Assert.True(proven);
                menu.Items.Add("QA");
                menu.Show(form, new Point(10, 10));
                // While the context menu is open, the same window is reported busy and that state
                // is still proven.
                Assert.True(LegacyInteraction.WindowBusy(pid, desktop, form.Text, out proven));
                Assert.True(proven);
                menu.Close();
                // A window that is not there cannot be proven idle.
                Assert.True(LegacyInteraction.WindowBusy(pid, desktop, "no such window", out proven));
                Assert.False(proven);
            }
        }

        [Fact]
        public void WidgetPinsMinimizesMaximizesRestoresAndFillsTheScreenThroughTheNativeCalls()
        {
            using (var dashboard = new Dashboard(true))
            {
                dashboard.Show(); Application.DoEvents();
                // Inside the work area, where a restored window stays (off screen it is pulled in).
                dashboard.Location = new Point(40, 30);
                // The normal bounds and the monitor's work area are read after the move, and every
                // later size change is compared with them.
                IntPtr handle = dashboard.Handle; Rectangle normal = dashboard.Bounds, area = Screen.FromHandle(handle).WorkingArea;
                Call(dashboard, "SetPinned", true);
                Assert.NotEqual(0, (int)Call(null, "GetWindowLong", handle, -20) & WS_EX_TOPMOST);
                Call(dashboard, "SetPinned", false);
                Assert.Equal(0, (int)Call(null, "GetWindowLong", handle, -20) & WS_EX_TOPMOST);
                Call(dashboard, "MinimizeWindow");
                // Iconic is read back after MinimizeWindow, so minimizing goes through the
                // widget's own call.
                Assert.True((bool)Property(dashboard, "Iconic"));
                Call(dashboard, "ShowWindowFromTray", false);
                Assert.False((bool)Property(dashboard, "Iconic"));
                // Coming back from the tray must restore the exact bounds that were saved before
                // minimizing.
                Assert.Equal(normal, dashboard.Bounds);
                Call(dashboard, "ToggleWindowSize");
                Assert.Equal(FormWindowState.Maximized, dashboard.WindowState);
                Assert.NotEqual(0, (int)Call(null, "GetWindowLong", handle, -16) & WS_MAXIMIZE);
                // Maximized bounds equal the work area, so the taskbar area stays uncovered.
                Assert.Equal(area, dashboard.Bounds);
                Call(dashboard, "ToggleWindowSize");
                Assert.Equal(FormWindowState.Normal, dashboard.WindowState);
                Assert.Equal(normal, dashboard.Bounds);
                Call(dashboard, "ToggleFullScreen");
                // Full screen fills the same work area as maximizing; toggling it again brings
                // back the normal bounds.
                Assert.Equal(area, dashboard.Bounds);
                Call(dashboard, "ToggleFullScreen");
                Assert.Equal(normal, dashboard.Bounds);
            }
        }

        [Fact]
        public void CaptionDoubleClickAndRestoreCommandReachTheDefaultWindowProcedure()
        {
            using (var dashboard = new Dashboard(true))
            {
                dashboard.Show(); Application.DoEvents();
                dashboard.Location = new Point(40, 30);
                IntPtr handle = dashboard.Handle; Rectangle normal = dashboard.Bounds, area = Screen.FromHandle(handle).WorkingArea;
                // The point lies 22 pixels down in the client area and is turned into screen
                // coordinates, as the message expects. The lParam packs Y into the high 16 bits
                // and X into the low 16 bits: for example, (240, 52) gives 52 * 65536 + 240 =
                // 3408112.
                Point point = dashboard.PointToScreen(new Point(200, 22));
                // The same argument array is sent three times, so each send is an identical
                // double-click.
                object[] doubleClick = { handle, 0xA3, (IntPtr)2, (IntPtr)(point.Y << 16 | point.X) };
                // The window procedure leaves a caption double-click to the default one: maximize, then restore.
                Call(null, "SendMessage", doubleClick);
                Assert.True(dashboard.WindowState == FormWindowState.Maximized && (bool)Call(null, "IsZoomed", handle));
                Assert.Equal(area, dashboard.Bounds);
                Call(null, "SendMessage", doubleClick);
                Assert.Equal(FormWindowState.Normal, dashboard.WindowState);
                Assert.Equal(normal, dashboard.Bounds);
                // The window is minimized first, so the restore command sent next has something to
                // undo.
                Call(null, "ShowWindow", handle, 7);
                Call(null, "SendMessage", handle, 0x112, (IntPtr)0xF120, IntPtr.Zero);
                Assert.False((bool)Property(dashboard, "Iconic"));
                Assert.Equal(normal, dashboard.Bounds);
                // Filling the monitor, the widget answers the double-click itself (back to the
                // panel) and nothing maximizes after it.
                Call(dashboard, "SetPanelMode", "dashboard");
                Call(null, "SendMessage", doubleClick);
                Assert.Equal(FormWindowState.Normal, dashboard.WindowState);
                Assert.Equal(normal, dashboard.Bounds);
            }
        }

        [Fact]
        public void WidgetFollowsADpiChangeSentToItsWindow()
        {
            using (var dashboard = new Dashboard(true))
            {
                dashboard.Show(); Application.DoEvents();
                // The window starts at the 96 DPI the system reports for it.
                Assert.Equal(1f, (float)Field(dashboard, "scale"));
                var suggested = new Rectangle(30, 20, 1200, 700);
                // 144 DPI divided by the 96 base gives a scale of 1.5, and the window takes the
                // suggested rectangle as its bounds.
                Call(dashboard, "NativeDpiMessageForQA", 144, suggested);
                Assert.Equal(1.5f, (float)Field(dashboard, "scale"));
                Assert.Equal(suggested, dashboard.Bounds);
            }
        }

        [Fact]
        public void PrivateDesktopChildStartsOnTheDesktopItsStartupInfoNames()
        {
            // Two different GUID names are made: the desktop is created under one, and the child
            // is told the other.
            string created = "FenveBex-Widget-QA-" + Guid.NewGuid().ToString("N"), named = "FenveBex-Widget-QA-" + Guid.NewGuid().ToString("N");
            string receipt = Path.Combine(NewDirectory(), "child.json"), exe = typeof(Dashboard).Assembly.Location;
            IntPtr desktop = (IntPtr)Call(null, "CreateDesktop", created, null, IntPtr.Zero, 0u, 0xC7u, IntPtr.Zero);
            Assert.Equal(created, (string)Call(null, "DesktopName", desktop));
            object startup = New("NativeStartup");
            // The startup structure carries its own marshalled size, and the desktop field names
            // the desktop that was just created.
            SetField(startup, "Size", (uint)Marshal.SizeOf(startup.GetType()));
            SetField(startup, "Desktop", created);
            // The child is told another desktop than the one it is started on, so its guard
            // stops it at once and its receipt names the desktop it really runs on.
            var command = new StringBuilder("\"" + exe + "\" --qa-native-max-child \"" + receipt + "\" " + named);
            // The array is kept after the call, because its last slot receives the process
            // information that is read back next.
            object[] args = { exe, command, IntPtr.Zero, IntPtr.Zero, false, 0u, IntPtr.Zero, Path.GetDirectoryName(exe), startup, null };
            Assert.True((bool)Call(null, "CreateProcess", args));
            IntPtr process = (IntPtr)Field(args[9], "Process"), thread = (IntPtr)Field(args[9], "Thread");
            // Slot 1 receives the exit code that GetExitCodeProcess writes back, and it is read
            // again after the child ends.
            object[] exit = { process, 259u };
            Assert.True((bool)Call(null, "GetExitCodeProcess", exit));
            var clock = Stopwatch.StartNew(); uint wait;
            // 0 is the child's end; 1 (the handle count) says messages wait to be pumped.
            while ((wait = (uint)Call(null, "MsgWaitForMultipleObjectsEx", 1u, new[] { process }, 60000u, 0x4FFu, 4u)) == 1 && clock.Elapsed.TotalMinutes < 1) Application.DoEvents();
            Assert.Equal(0u, wait);
            Assert.True((bool)Call(null, "GetExitCodeProcess", exit));
            // Exit code 3 is the child's guard refusal, and the receipt names the same cause.
            Assert.Equal(3u, exit[1]);
            var child = ReadJson(receipt);
            Assert.Equal(created, child["desktop"]);
            // The desktop that takes input is still Default, so starting the child did not switch
            // desktops.
            Assert.Equal("Default", child["input_desktop"]);
            Assert.Equal("desktop_identity_guard", child["error"]);
            Assert.True((bool)Call(null, "CloseHandle", thread) && (bool)Call(null, "CloseHandle", process));
            Assert.True((bool)Call(null, "CloseDesktop", desktop));
            // After the desktop is closed, the input desktop is still Default, so the test leaves
            // the session as it found it.
            Assert.Equal("Default", (string)Call(null, "InputDesktopName"));
        }
    }
}
