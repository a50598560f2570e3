/*
 * Drives one Dashboard form directly, without user input: hidden fields are set and private
 * handlers such as OnMouseWheel and OnKeyDown are invoked by reflection, then the painted hit
 * list, fields and window bounds are checked. Each test builds its own window through Window(),
 * and any test that clears the test flag sets it back before disposal. Settings go to a throwaway
 * folder via PainelPack.BaseOverride, which is restored in finally, so runs never share a file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

using static FenveBex.Tests.Harness;

namespace FenveBex.Tests
{
    /// <summary>
    /// The form's own core: the window paints its layouts, keeps its settings across runs, switches
    /// modes and full screen, routes the wheel, and shows the local WSL line; then the rules the
    /// drawing rests on.
    /// </summary>
    public class DashboardCoreTests
    {
        /// <summary>
        /// Builds a bare Machine and puts the given dictionary in its Data field, the only state
        /// these tests need on it.
        /// </summary>
        static object NewMachine(Dictionary<string, object> data)
        {
            object machine = New("Machine");
            SetField(machine, "Data", data);
            return machine;
        }
        static void Wheel(Dashboard dashboard, float x, float y, int delta)
        {
            // Calls Control's protected OnMouseWheel so the form's own override runs; a delta of
            // -120 is one notch downward and 120 one notch upward.
            typeof(Control).GetMethod("OnMouseWheel", Member).Invoke(dashboard, new object[] { new MouseEventArgs(MouseButtons.None, 0, (int)x, (int)y, delta) });
        }

        [Fact]
        public void Window_PaintsHouseWithHeaderButtons()
        {
            using (Dashboard dashboard = Window())
            using (var bitmap = new Bitmap(1120, 680))
            {
                // The hit kinds recorded when the window is painted into a 1120 by 680 bitmap.
                List<string> kinds = Kinds(dashboard, bitmap);
                // Subset passes when the listed buttons are all present, whatever else the house
                // header adds.
                Assert.Subset(new HashSet<string>(kinds), new HashSet<string> { "rail:summary", "rail:settings", "share", "pin", "minimize", "maximize", "hide" });
                // Strip mode belongs to the legacy layout only, so the house header has no strip button.
                Assert.DoesNotContain("compact", kinds);
                Color corner = bitmap.GetPixel(0, 0);
                // Samples 60 points on a diagonal from (20, 20) in steps of (18, 10), ending at
                // (1082, 610), still inside the bitmap; one pixel that differs from the corner
                // proves the layout drew something beyond the background.
                Assert.Contains(Enumerable.Range(0, 60).Select(i => bitmap.GetPixel(20 + i * 18, 20 + i * 10)), pixel => pixel != corner);
            }
        }

        [Fact]
        public void Settings_WrittenByOneRunAreReadByTheNext()
        {
            // A fresh folder per run keeps one run's widget-v2.json from being read by another.
            string folder = Path.Combine(Path.GetTempPath(), "core-settings-" + Guid.NewGuid().ToString("N"));
            string previousBase = PainelPack.BaseOverride;
            PainelPack.BaseOverride = folder;
            try
            {
                using (Dashboard first = Window())
                {
                    // The settings file lands directly under the overridden base folder.
                    Assert.Equal(Path.Combine(folder, "widget-v2.json"), Field(first, "settingsPath"));
                    // The settings page must be open and painted so that its buttons exist in hits
                    // before they are clicked.
                    SetField(first, "settingsOpen", true);
                    Paint(first);
                    // Each click goes through HandleSettingsClick with the real hit of that kind,
                    // so a kind that is missing makes First throw.
                    foreach (string kind in new[] { "settings:theme:graphite", "settings:language:ja", "settings:interval:30", "settings:pin" })
                        Call(first, "HandleSettingsClick", ((IList)Field(first, "hits")).Cast<object>().First(h => Of<string>(h, "Kind") == kind));
                    ((HashSet<string>)Field(first, "hiddenHouseMachines")).Add("msi");
                    Call(first, "SetTaskbar", false);
                    SetField(first, "lastNormal", new Point(300, 200));
                    SetField(first, "selected", "desktop");
                    // The test flag is cleared before saving, as in
                    // Dispose_StopsSavingAndFreesOnce, where the file is expected only from a live
                    // window.
                    SetField(first, "test", false);
                    Call(first, "SaveSettings");
                }
                // The next run reads the file in its constructor, as a start of the widget does.
                using (Dashboard next = new Dashboard(false))
                {
                    // The stored position comes back as the window location, (300, 200) here.
                    Assert.Equal(new Point(300, 200), next.Location);
                    Assert.True((bool)Field(next, "pinned"));
                    Assert.False((bool)Field(next, "taskbar"));
                    // SetTaskbar(false) must reach both the saved flag and the form's
                    // ShowInTaskbar.
                    Assert.False(next.ShowInTaskbar);
                    Assert.True((bool)Field(next, "graphiteTheme"));
                    Assert.Equal("ja", Field(next, "preferredLanguage"));
                    Assert.Equal(30, Field(next, "settingsInterval"));
                    Assert.Contains("msi", (HashSet<string>)Field(next, "hiddenHouseMachines"));
                    // The saved machine survives the start instead of giving way to the summary.
                    Assert.Equal("desktop", Field(next, "selected"));
                }
            }
            finally { PainelPack.BaseOverride = previousBase; try { Directory.Delete(folder, true); } catch (IOException) { } }
        }

        [Fact]
        public void WindowModes_FullScreenByF11AndEscapeAndStripOnlyInLegacyLayout()
        {
            using (Dashboard dashboard = Window())
            {
                // Shown first so Bounds reflect a real window and can be compared after leaving
                // full screen.
                dashboard.Show();
                Rectangle before = dashboard.Bounds;
                // F11 switches to full screen in the dashboard panel mode.
                typeof(Control).GetMethod("OnKeyDown", Member).Invoke(dashboard, new object[] { new KeyEventArgs(Keys.F11) });
                Assert.True((bool)Field(dashboard, "dashboardFullscreen"));
                Assert.Equal("dashboard", Field(dashboard, "panelMode"));
                // Escape leaves full screen and goes back to the panel mode with the same bounds
                // as before.
                typeof(Control).GetMethod("OnKeyDown", Member).Invoke(dashboard, new object[] { new KeyEventArgs(Keys.Escape) });
                Assert.False((bool)Field(dashboard, "dashboardFullscreen"));
                Assert.Equal("panel", Field(dashboard, "panelMode"));
                Assert.Equal(before, dashboard.Bounds);
                // Outside the legacy layout the mode menu offers no strip, and asking for one gives a panel.
                Call(dashboard, "SetPanelMode", "strip");
                // Outside the legacy layout a strip request leaves compact off.
                Assert.False((bool)Field(dashboard, "compact"));
                // Opening the mode menu appends a ContextMenuStrip to sourceMenus, so the newest
                // menu is the last one in the list.
                Call(dashboard, "ChoosePanelMode", new RectangleF(10, 10, 20, 20));
                var menus = (IList)Field(dashboard, "sourceMenus");
                // Two items only, because the strip entry is left out outside the legacy layout.
                Assert.Equal(2, ((ContextMenuStrip)menus[menus.Count - 1]).Items.Count);
                SetField(dashboard, "qaLegacyLayout", true);
                Call(dashboard, "SetPanelMode", "strip");
                // With qaLegacyLayout on, the same request turns compact on and the painted header
                // gains its compact button.
                Assert.True((bool)Field(dashboard, "compact"));
                Assert.Contains("compact", Kinds(dashboard));
            }
        }

        [Fact]
        public void Wheel_ScrollsTheRegionUnderThePointer()
        {
            using (Dashboard dashboard = Window())
            {
                SetField(dashboard, "settingsOpen", true);
                // Painting sets settingsViewport, which is the region the wheel is tested against.
                Paint(dashboard);
                RectangleF viewport = (RectangleF)Field(dashboard, "settingsViewport");
                SetField(dashboard, "settingsScrollMax", 500);
                Wheel(dashboard, viewport.X + 5, viewport.Y + 5, -120);
                // One notch down moves the settings page by 60.
                Assert.Equal(60, Field(dashboard, "settingsScroll"));

                SetField(dashboard, "settingsOpen", false);
                SetField(dashboard, "houseViewport", new RectangleF(66, 150, 1000, 500));
                SetField(dashboard, "houseScrollMax", 100);
                // Three notches would give 180, but the scroll stops at houseScrollMax, 100.
                Wheel(dashboard, 300, 300, -360);
                Assert.Equal(100, Field(dashboard, "houseScroll"));

                // The legacy layout: work column, navigation, then a scrolled body, which the
                // account strip (y 64–124) covers without passing the wheel on.
                SetField(dashboard, "qaLegacyLayout", true);
                SetField(dashboard, "workBounds", new RectangleF(800, 164, 300, 500));
                // A point inside workBounds scrolls the work column, 60 per notch.
                Wheel(dashboard, 900, 300, -120);
                Assert.Equal(60, Field(dashboard, "workScroll"));
                SetField(dashboard, "navBounds", new RectangleF(12, 164, 260, 100));
                SetField(dashboard, "navScroll", 30);
                Wheel(dashboard, 100, 200, 120);
                // One notch up from 30 would give -30, so the scroll stops at 0.
                Assert.Equal(0, Field(dashboard, "navScroll"));
                // A Hit of kind activity-body carries its Machine, and the scroll lands on that
                // Machine's Scroll field.
                object machine = NewMachine(new Dictionary<string, object> { { "id", "vps" } });
                object body = New("Hit");
                SetField(body, "Kind", "activity-body");
                SetField(body, "Bounds", new RectangleF(300, 70, 400, 400));
                SetField(body, "Machine", machine);
                ((IList)Field(dashboard, "hits")).Add(body);
                // The point (400, 90) lies inside the body but inside the account strip too, so
                // nothing scrolls.
                Wheel(dashboard, 400, 90, -120);
                Assert.Equal(0, Of<int>(machine, "Scroll"));
                Wheel(dashboard, 400, 400, -120);
                // Lower in the body, one notch moves the machine's own scroll by 40.
                Assert.Equal(40, Of<int>(machine, "Scroll"));
            }
        }

        [Fact]
        public void LocalWslLine_ShowsThisMachinesWsl()
        {
            using (Dashboard dashboard = Window())
            {
                string hash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
                object local = NewMachine(new Dictionary<string, object> { { "id", "desktop" }, { "host_hash", hash }, { "config", new Dictionary<string, object>() } });
                ((IList)Field(dashboard, "homeMachines")).Add(local);
                // Test mode is turned off so ConfigLines reads the local WSL state; it is restored
                // at the end of the test.
                SetField(dashboard, "test", false);
                // A fresh read is kept for 30 s, so the values set here stand.
                SetField(dashboard, "localWslChecked", DateTime.UtcNow);
                SetField(dashboard, "localWsl", (bool?)true);
                SetField(dashboard, "localDistro", "Ubuntu");
                var lines = (List<KeyValuePair<string, string>>)Call(dashboard, "ConfigLines", local);
                // A true localWsl gives the line WSL2 with a check mark.
                Assert.Contains(new KeyValuePair<string, string>("wsl", "WSL2 ✓"), lines);
                SetField(dashboard, "localWsl", (bool?)null);
                // With no known state the wsl line is left out entirely rather than shown as
                // unknown.
                Assert.DoesNotContain(((List<KeyValuePair<string, string>>)Call(dashboard, "ConfigLines", local)), line => line.Key == "wsl");
                SetField(dashboard, "test", true);
            }
        }

        [Fact]
        public void Paint_LayoutBranchesAndRecords()
        {
            // A larger window, 1400 by 820, gives the legacy layout room for all its header
            // controls.
            using (Dashboard dashboard = Window(1400, 820))
            {
                SetField(dashboard, "qaLegacyLayout", true);
                List<string> kinds = Kinds(dashboard);
                Assert.Subset(new HashSet<string>(kinds), new HashSet<string> { "share", "add-source", "source-filter", "work-focus", "mode-menu", "pin", "compact", "minimize", "maximize", "hide" });
                // In the legacy layout the navigation column starts at y 164.
                Assert.Equal(164f, ((RectangleF)Field(dashboard, "navBounds")).Top);
                // The header buttons sit on one row, 30 square and 6 apart.
                var header = ((IList)Field(dashboard, "hits")).Cast<object>().Where(h => new[] { "pin", "compact", "minimize", "maximize", "hide" }.Contains(Of<string>(h, "Kind"))).Select(h => Of<RectangleF>(h, "Bounds")).ToList();
                Assert.All(header, b => Assert.Equal(new SizeF(30, 30), b.Size));
                // Each button is paired with the one before it, so every gap is the next Left
                // minus the previous Right.
                Assert.All(header.Skip(1).Zip(header, (b, a) => b.Left - a.Right), gap => Assert.Equal(6f, gap));
                // The settings page replaces the layout, and the animation counter follows the flag.
                SetField(dashboard, "settingsOpen", true);
                kinds = Kinds(dashboard);
                Assert.Contains("settings:interval:30", kinds);
                Assert.DoesNotContain("mode-menu", kinds);
                SetField(dashboard, "houseAnimationPaint", true);
                Paint(dashboard);
                // One paint with houseAnimationPaint set adds exactly one to the counter.
                Assert.Equal(1, Field(dashboard, "qaHouseAnimationPaints"));
                // Outside test mode the web panel's splash covers the layout while it opens or its
                // pack is retried; the header stays.
                SetField(dashboard, "houseAnimationPaint", false);
                SetField(dashboard, "settingsOpen", false);
                SetField(dashboard, "test", false);
                // A pack error puts the splash over the layout, so share is missing while pin, in
                // the header, stays.
                SetField(dashboard, "painelStage", "pack-error");
                kinds = Kinds(dashboard);
                Assert.DoesNotContain("share", kinds);
                Assert.Contains("pin", kinds);
                SetField(dashboard, "painelFallback", true);
                // With painelFallback set the normal layout is drawn again despite the stage.
                Assert.Contains("share", Kinds(dashboard));
                SetField(dashboard, "test", true);
            }
        }

        [Fact]
        public void NumberRatioAndOsRules()
        {
            using (Dashboard dashboard = Window())
            {
                // A null value reads as a dash; 36.4 rounds to 36 before the unit is appended.
                Assert.Equal("—", Call(dashboard, "Number", null, "%"));
                Assert.Equal("36%", Call(dashboard, "Number", 36.4, "%"));
                Assert.Equal("2/4", Call(dashboard, "Ratio", (object)new object[] { 2, 4 }));
                // Each missing side of a ratio is a dash, and a null array gives a dash on both
                // sides.
                Assert.Equal("—/4", Call(dashboard, "Ratio", (object)new object[] { null, 4 }));
                Assert.Equal("—/—", Call(dashboard, "Ratio", (object)null));
                // The so field may be plain text or a dictionary with familia, nome and versao;
                // both forms are covered.
                object feedText = NewMachine(new Dictionary<string, object> { { "so", "Ubuntu 22.04 LTS" } });
                object fixture = NewMachine(new Dictionary<string, object> { { "so", new Dictionary<string, object> { { "familia", "windows" }, { "nome", "Windows 11 Home" }, { "versao", "10.0.26300" } } } });
                object role = NewMachine(new Dictionary<string, object> { { "config", new Dictionary<string, object> { { "tipo", "principal" } } } });
                object bios = NewMachine(new Dictionary<string, object> { { "config", new Dictionary<string, object> { { "tipo", "BIOS 1.2" } } } });
                object phone = NewMachine(new Dictionary<string, object> { { "so", "iOS 18.1" } });
                object gpu = NewMachine(new Dictionary<string, object> { { "tipo", "gpu" }, { "so", new Dictionary<string, object> { { "familia", "linux" } } } });
                Assert.Equal("linux", Call(dashboard, "OsIconKind", feedText));
                Assert.Equal("Ubuntu 22.04 LTS", Call(dashboard, "OsTooltip", feedText));
                Assert.Equal("windows", Call(dashboard, "OsIconKind", fixture));
                // Name and version are joined by a middle dot.
                Assert.Equal("Windows 11 Home · 10.0.26300", Call(dashboard, "OsTooltip", fixture));
                Assert.Equal("generic", Call(dashboard, "OsIconKind", role));
                // A config tipo that names a role or a firmware gives no system, so the icon is
                // generic.
                Assert.Equal("System not reported", Call(dashboard, "OsTooltip", role));
                Assert.Equal("generic", Call(dashboard, "OsIconKind", bios));
                Assert.Equal("ios", Call(dashboard, "OsIconKind", phone));
                // A tipo of gpu picks the gpu icon over the linux family, while the tooltip still
                // names the family.
                Assert.Equal("gpu", Call(dashboard, "OsIconKind", gpu));
                Assert.Equal("Linux", Call(dashboard, "OsTooltip", gpu));
            }
        }

        [Fact]
        public void ClampBounds_KeepsTheWindowOnItsScreen()
        {
            using (Dashboard dashboard = Window(400, 300))
            {
                Rectangle work = (Rectangle)Property(dashboard, "WorkArea");
                // Placed 100 px left of the right edge and 500 px below the work area.
                dashboard.Location = new Point(work.Right - 100, work.Bottom + 500);
                Call(dashboard, "ClampBounds");
                // Clamping pulls both edges back in, so the window ends flush with the right and
                // bottom of the work area.
                Assert.Equal(new Point(work.Right - dashboard.Width, work.Bottom - dashboard.Height), dashboard.Location);
                // A window wider than the work area cannot fit, so its left edge is put on the
                // work area's left.
                dashboard.Size = new Size(work.Width + 50, 300);
                dashboard.Location = new Point(work.Left - 30, work.Top - 30);
                Call(dashboard, "ClampBounds");
                Assert.Equal(work.Location, dashboard.Location);
            }
        }

        [Fact]
        public void Dispose_StopsSavingAndFreesOnce()
        {
            string path = Path.Combine(Path.GetTempPath(), "core-dispose-" + Guid.NewGuid().ToString("N") + ".json");
            Dashboard dashboard = Window();
            SetField(dashboard, "settingsPath", path);
            SetField(dashboard, "test", false);
            // An open popover goes with the window, not later with the finalizer.
            Call(dashboard, "ShowReleaseNews", new RectangleF(10, 10, 100, 20));
            var popover = (ToolStripDropDown)Field(dashboard, "sourcePopover");
            dashboard.Dispose();
            Assert.True(popover.IsDisposed);
            Assert.True((bool)Field(dashboard, "disposed"));
            // After disposal SaveSettings writes nothing, even with the test flag cleared.
            Call(dashboard, "SaveSettings");
            Assert.False(File.Exists(path));
            // A second Dispose must not throw, since the resources are freed only once.
            dashboard.Dispose();
        }
    }
}
