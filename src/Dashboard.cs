using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using FenveBex;
namespace FenveBex
{
    sealed partial class Dashboard : Form
    {
        /// <summary>
        /// Layout works in logical units, which are client pixels divided by scale. A 1401 pixel
        /// client width at scale 1.5 is 934 logical units.
        /// </summary>
        float LW { get { return ClientSize.Width / scale; } }
        float LH { get { return ClientSize.Height / scale; } }
        PointF Logical(Point point) { return new PointF(point.X / scale, point.Y / scale); }
        // The window messages WndProc watches, by their Win32 numbers.
        const int WM_SETTINGCHANGE = 0x1A, WM_CLOSE = 0x10, WM_DESTROY = 0x02, WM_NCDESTROY = 0x82;
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
        // MARGINS: how far the frame reaches into the client area on each side.
        struct Margins { public int Left, Right, Top, Bottom; }
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        [DllImport("dwmapi.dll")] static extern int DwmIsCompositionEnabled(out bool enabled);
        [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);
        /// <summary>
        /// GetDpiForWindow is missing on older Windows, which surfaces as
        /// EntryPointNotFoundException; then the device context DPI is used instead. Scale never
        /// drops below 1, so 144 DPI gives 1.5 while 72 DPI stays 1.
        /// </summary>
        void ReadDpi()
        {
            try { scale = Math.Max(1f, GetDpiForWindow(Handle) / 96f); }
            catch (EntryPointNotFoundException)
            {
                using (Graphics graphics = CreateGraphics()) scale = Math.Max(1f, graphics.DpiX / 96f);
            }
        }
        protected override void WndProc(ref Message message)
        {
            int native = message.Msg; ObserveInteractionMessage(native);
            if (native == Dashboard.WM_SETTINGCHANGE) { RefreshHouseSystemMotion(); UpdateHouseTimer(); if (ShowHouse) Invalidate(); }
            bool lifecycle = native == Dashboard.WM_CLOSE || native == Dashboard.WM_DESTROY || native == Dashboard.WM_NCDESTROY;
            if (lifecycle) TraceNativeLifecycle("wndproc-" + native + "-before");
            BeforeNativeGeometry(ref message);
            // Measuring only happens when tracing is on and a handle exists; otherwise
            // AfterNativeGeometry receives Rectangle.Empty.
            Rectangle measuredBefore = nativeGeometryTraceEnabled && IsHandleCreated ? ActualWindowRect() : Rectangle.Empty;
            // NativeWindowMessage returns true when it consumed the message, and base handling is
            // then skipped. The finally block runs the geometry and lifecycle traces even if
            // handling throws.
            try { if (!NativeWindowMessage(ref message)) base.WndProc(ref message); }
            finally { AfterNativeGeometry(native, measuredBefore); if (lifecycle) TraceNativeLifecycle("wndproc-" + native + "-after"); }
        }
        bool OwnsWindow(IntPtr hwnd) { uint pid; GetWindowThreadProcessId(hwnd, out pid); using (Process process = Process.GetCurrentProcess()) return (int)pid == process.Id; }
        /// <summary>
        /// Any language other than pt or ja falls back to en.
        /// </summary>
        string Lang { get { string lang = PreferredLanguage.Length > 0 ? PreferredLanguage : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; return lang == "pt" || lang == "ja" ? lang : "en"; } }
        string T(string pt, string en, string ja) { return Lang == "pt" ? pt : (Lang == "ja" ? ja : en); }
        // The synthetic QA clock behind Now: an epoch base and the monotonic time since it was set.
        static double? qaMemoryEpochBase; static Stopwatch qaMemoryEpochClock;
        /// <summary>
        /// The synthetic clock needs isolated test mode and a finite, positive epoch below a fixed
        /// upper bound.
        /// </summary>
        static bool QaMemoryClockAllowed(bool isolated, double epochBase) { return isolated && !Double.IsNaN(epochBase) && !Double.IsInfinity(epochBase) && epochBase > 0 && epochBase < 4102444800d; }
        /// <summary>
        /// This throws if a clock is already running, so ResetQaMemoryClock must come before any
        /// second call.
        /// </summary>
        void SetQaMemoryClock(double epochBase) { if (!QaMemoryClockAllowed(test, epochBase) || qaMemoryEpochClock != null) throw new InvalidOperationException("Synthetic clock requires isolated QA"); qaMemoryEpochBase = epochBase; qaMemoryEpochClock = Stopwatch.StartNew(); }
        void ResetQaMemoryClock() { if (!test) throw new InvalidOperationException("Synthetic clock requires isolated QA"); if (qaMemoryEpochClock != null) qaMemoryEpochClock.Stop(); qaMemoryEpochClock = null; qaMemoryEpochBase = null; }
        /// <summary>
        /// Now gives Unix epoch seconds. With the synthetic clock it is the base plus monotonic
        /// elapsed time, which is unaffected by changes to the system clock.
        /// </summary>
        static double Now { get { return qaMemoryEpochClock != null && qaMemoryEpochBase.HasValue ? qaMemoryEpochBase.Value + qaMemoryEpochClock.Elapsed.TotalSeconds : (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; } }
        /// <summary>
        /// Map never returns null, and unknown types become an empty dictionary, so their keys read
        /// as null through Get.
        /// </summary>
        static Dictionary<string, object> Map(object value) { HistoryPoint point = value as HistoryPoint; return point != null ? point.AsDictionary() : value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        static object Get(object obj, string key) { if (key == null) throw new ArgumentNullException("key"); HistoryPoint point = obj as HistoryPoint; if (point != null) return point.Get(key); Dictionary<string, object> map = obj as Dictionary<string, object>; object value; return map != null && map.TryGetValue(key, out value) ? value : null; }
        static string S(object value) { return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture); }
        static double N(object value, double fallback = 0)
        {
            // Empty or unparsable text returns fallback. Parsing uses the invariant culture
            // whatever the user's locale.
            double number; return Double.TryParse(S(value), NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : fallback;
        }
        /// <summary>
        /// Only a bool, "1" or "true" in any case count as true. Null and everything else are
        /// false.
        /// </summary>
        static bool B(object value) { return value is bool ? (bool)value : S(value) == "1" || S(value).Equals("true", StringComparison.OrdinalIgnoreCase); }
        static List<object> Arr(object value)
        {
            List<object> values = new List<object>();
            IEnumerable enumerable = value as IEnumerable;
            // Strings and dictionaries are IEnumerable but are excluded, so a string is not split
            // into chars. Null yields an empty list.
            if (enumerable != null && !(value is string) && !(value is IDictionary)) foreach (object item in enumerable) values.Add(item);
            return values;
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override Size SizeFromClientSize(Size clientSize) { return clientSize; }
        internal static int ExStyleFor(int style, bool button) { return button ? (style | 262144) & ~ToolWindow : (style | ToolWindow) & ~262144; }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams create = base.CreateParams; create.Style |= 983040; create.ExStyle = ExStyleFor(create.ExStyle, taskbar && !test); return create;
            }
        }
        bool Iconic { get { return IsHandleCreated && IsIconic(Handle); } }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            TraceNativeLifecycle("form-closing-before");
            try {
                // A user close only hides the panel. Test mode, Exit() and other close reasons
                // such as shutdown go on to close for real.
                if (!test && !exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
                base.OnFormClosing(e);
            } finally { TraceNativeLifecycle("form-closing-after"); }
        }
        protected override void DestroyHandle()
        {
            TraceNativeLifecycle("destroy-handle-before");
            try { base.DestroyHandle(); }
            finally { TraceNativeLifecycle("destroy-handle-after"); }
        }
        protected override void OnHandleDestroyed(EventArgs e)
        {
            TraceNativeLifecycle("handle-destroyed-before");
            try { base.OnHandleDestroyed(e); }
            finally { TraceNativeLifecycle("handle-destroyed-after"); }
        }
        /// <summary>
        /// The house shell is the layout unless the legacy self-test layout is on or the settings
        /// page is open.
        /// </summary>
        bool ShowHouse { get { return !qaLegacyLayout && !settingsOpen; } }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Hits, tips and the layout records describe the last paint only, so every paint
            // rebuilds them. A paint asked for by PaintHouseAnimation is counted for the self-test.
            hits.Clear(); tips.Clear(); houseAnimated.Clear(); ringBounds.Clear(); valueBounds.Clear(); titleBounds.Clear(); groupBounds.Clear();
            if (houseAnimationPaint) qaHouseAnimationPaints++;
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // While the web panel opens, or its pack is retried, its splash covers the drawn
            // layout in device pixels. A runtime failure instead shows the layout with the fallback
            // bar, and test mode never starts the panel.
            bool startup = !test && !painelOn && !painelFallback && !string.IsNullOrEmpty(painelStage);
            if (startup) DrawPainelStartup(g);
            g.ScaleTransform(scale, scale);
            if (!startup)
            {
                if (ShowHouse) DrawHouse(g);
                else if (settingsOpen) DrawSettingsShell(g);
                else
                {
                    // Legacy layout: the strip, or the summary tiles in the header, then the account
                    // strip (y 64–124), the source toolbar at y 130 and the panel.
                    if (compact) DrawStrip(g);
                    else { DrawSummary(g, new RectangleF(157, 8, Math.Max(1, LW - 157 - 197), 40)); DrawFlow(g, new RectangleF(Pad, Header, LW - Pad * 2, FlowHeight)); DrawSourceToolbar(g); DrawPanel220(g); }
                }
            }
            // Drawn last so their hits win over the layout's.
            DrawChrome(g); DrawUpdateBanner(g); DrawReleaseNotice(g); DrawPainelFallback(g);
        }
        protected override void Dispose(bool disposing)
        {
            // disposed is set first, so async work that resumes later and SaveSettings see a closed
            // form. A second call only reaches the base.
            if (disposing && !disposed)
            {
                disposed = true;
                refresh.Dispose(); stopTimer.Dispose();
                foreach (EventWaitHandle handle in new[] { stopEvent, captureEvent, taskbarCaptureEvent, shellCaptureEvent }) if (handle != null) handle.Dispose();
                // Disposing the NotifyIcon removes it from the notification area.
                if (tray != null) tray.Dispose();
                DisposeInteraction(); DisposeHouse(); DisposeBrand(); if (trayIcon != null) trayIcon.Dispose();
                // A popover left to the finalizer would dispose its controls after the window system.
                foreach (ToolStripDropDown popover in new ToolStripDropDown[] { sourcePopover, quotaPopover, reportPopover }) if (popover != null) popover.Dispose();
                tooltip.Dispose(); small.Dispose(); normal.Dispose(); bold.Dispose(); title.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// exiting must be set before Close so that OnFormClosing does not turn the close into a
        /// hide.
        /// </summary>
        void Exit() { exiting = true; Close(); }
        // test is the isolated self-test mode, fixed at construction. exiting lets Exit() close
        // for real, and disposed is set by Dispose.
        readonly bool test;
        bool exiting, disposed;

        public Dashboard(bool testMode) : base()
        {
            test = testMode;
            RefreshHouseSystemMotion(); houseTimer.Tick += delegate { PaintHouseAnimation(); }; VisibleChanged += delegate { UpdateHouseTimer(); ApplyRefreshInterval(); PainelShown(); };
            this.Text = "GeControl " + Program.VersionString;
            FormBorderStyle = FormBorderStyle.None; AutoScaleMode = AutoScaleMode.None; DoubleBuffered = true; BackColor = Color.FromArgb(16, 21, 31);
            StartPosition = FormStartPosition.Manual; scale = 1; selected = "summary:all"; detailTab = "running";
            brandApplicationIcon = BrandIcon.LoadApplication(); Icon = brandApplicationIcon; trayIcon = BrandIcon.LoadTray(BrandIcon.LightTaskbar(), Math.Max(16, SystemInformation.SmallIconSize.Width)); InitializeBrandDpi(); InitializeHouseRows(); if (!test) RefreshLocalWsl();
            LoadSettings(); LoadSources(null); if (GroupSummarySelected) selected = SummarySelection(sourceFilter); ShowInTaskbar = taskbar && !test; Size = new Size(934, 354);
            // Test mode puts the window far off-screen and fully transparent, so it is never seen.
            if (test) { Location = new Point(-24000, -24000); Opacity = 0; }
            else ClampBounds();
            // lastNormal records only user-visible normal positions. Minimized, fullscreen,
            // programmatic or pending-restore moves are skipped, as are moves while style bit
            // 0x01000000 is set.
            lastNormal = Location; LocationChanged += delegate { if (!Iconic && WindowState == FormWindowState.Normal && !dashboardFullscreen && !changingBounds && !nativeRestorePending && !nativeRestoreApplying) { if (!IsHandleCreated || (GetWindowLong(Handle, GWL_STYLE) & WS_MAXIMIZE) == 0) lastNormal = Location; } };
            ApplyRefreshInterval(); refresh.Tick += RefreshTick; stopTimer.Interval = 1000; stopTimer.Tick += StopTimerTick; flowAnimation.Tick += delegate { AdvanceAccountScroll(); };
            Shown += DashboardShown;
            if (!test) {
                // These named Global events are auto-reset, so each signal releases one waiter.
                // They are only created outside test mode, so a test instance never shares them.
                stopEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\FenveBex-Widget-Stop");
                captureEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\FenveBex-Widget-Capture");
                taskbarCaptureEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\FenveBex-Widget-CaptureTaskbar");
                shellCaptureEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\FenveBex-Widget-CaptureShell");
                CreateTray();
            }
            MouseDown += OnMouseDown; MouseMove += OnMouseMove; MouseLeave += delegate { TrackHouseHover(new PointF(-1, -1)); }; MouseUp += delegate(object sender, MouseEventArgs e) { FinishGroupDrag(e); dragging = false; SaveSettings(); };
            MouseWheel += delegate(object sender, MouseEventArgs e)
            {
                PointF point = Logical(e.Location);
                // Wheel routing order decides which region scrolls: settings, house, work area,
                // account strip (Y 64–124), navigation (Y from 164), then hit areas.
                if (settingsOpen && !compact && ScrollSettings(point, e.Delta)) return;
                // One 120-step notch moves house scroll by 60, clamped to 0..houseScrollMax. Work
                // scroll has only a lower bound.
                if (ShowHouse && houseViewport.Contains(point)) { houseScroll = Math.Max(0, Math.Min(houseScrollMax, houseScroll - e.Delta / 2)); Invalidate(); return; }
                if (!workBounds.IsEmpty && workBounds.Contains(point)) { workScroll = Math.Max(0, workScroll - e.Delta / 2); Invalidate(); return; }
                if (!compact && point.Y >= Header && point.Y < Header + FlowHeight) { if (test || ContainsFocus) ScrollAccounts(-e.Delta); return; }
                if (!compact && point.X < navBounds.Right && point.Y >= 164) { navScroll = Math.Max(0, Math.Min(Math.Max(0, NavigationContent() - (int)navBounds.Height), navScroll - e.Delta / 2)); Invalidate(); return; }
                // Walking backwards lets the most recently added hit area win where areas overlap.
                for (int index = hits.Count - 1; index >= 0; index--)
                {
                    Hit hit = hits[index];
                    if (!hit.Bounds.Contains(point)) continue;
                    if (hit.Kind == "activity-body" || hit.Kind == "config-body")
                    {
                        // One 120-step notch scrolls these bodies by 40, never below 0.
                        if (hit.Kind == "config-body") hit.Machine.ConfigScroll = Math.Max(0, hit.Machine.ConfigScroll - e.Delta / 3);
                        else hit.Machine.Scroll = Math.Max(0, hit.Machine.Scroll - e.Delta / 3);
                        Invalidate();
                        return;
                    }
                }
            };
            Resize += delegate { RoundedRegion(); UpdateHouseTimer(); PainelShown(); if (!test && !changingBounds && WindowState == FormWindowState.Normal && !dashboardFullscreen) RememberMonitor(); Invalidate(); };
            ResizeEnd += delegate { RememberMonitor(); SaveSettings(); };
            KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.F11) { ToggleFullScreen(); e.Handled = true; } else if (e.KeyCode == Keys.Escape && dashboardFullscreen) { SetPanelMode("panel"); e.Handled = true; } };
        }
        void ToggleFullScreen() { SetPanelMode(dashboardFullscreen ? "panel" : "dashboard"); }
        // The tray's check items for pin and taskbar button, null until the tray menu exists.
        ToolStripMenuItem pinItem, taskbarItem;
        void SetPinned(bool value)
        {
            pinned = value;
            if (IsHandleCreated) SetWindowPos(Handle, new IntPtr(pinned ? -1 : -2), 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
            if (pinItem != null && pinItem.Checked != value) pinItem.Checked = value;
            Invalidate();
        }
        void SetTaskbar(bool value)
        {
            // Returning early stops a repeated value from changing ShowInTaskbar, because WinForms
            // recreates the handle when that property changes.
            if (taskbar == value) return;
            // A minimized window is restored before its taskbar button is removed.
            if (!value && Iconic) ShowWindow(Handle, 4);
            taskbar = value; ShowInTaskbar = value && !test;
            if (taskbarItem != null && taskbarItem.Checked != value) taskbarItem.Checked = value;
        }
        void MinimizeWindow()
        {
            if (!taskbar && !test) { Hide(); return; }
            ShowWindow(Handle, test ? 7 : 6);
        }
        /// <summary>
        /// A left click on the icon brings the window back, and a balloon click opens the route of
        /// the notice it showed. The menu is built by RebuildLocalizedTray.
        /// </summary>
        void CreateTray()
        {
            tray = new NotifyIcon { Icon = trayIcon, Text = "GeControl", Visible = true };
            tray.MouseClick += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowWindowFromTray(true); };
            tray.BalloonTipClicked += delegate { OpenPainelNotice(); };
            RebuildLocalizedTray(); SubscribeBrandTheme();
        }
        void ShowWindowFromTray(bool activate)
        {
            if (!Visible) Show();
            if (Iconic) ShowWindow(Handle, activate ? 9 : 4);
            if (activate) Activate();
        }
        void CaptureTaskbar()
        {
            try
            {
                // The window's own screen is tried first, then the primary one. The first screen
                // with a reserved edge is captured, and errors are ignored.
                Screen[] screens = new Screen[2]; screens[0] = Screen.FromHandle(Handle); screens[1] = Screen.PrimaryScreen;
                foreach (Screen screen in screens)
                {
                    Rectangle full = screen.Bounds, work = screen.WorkingArea, bar = Rectangle.Empty;
                    if (work.Bottom < full.Bottom) bar = new Rectangle(full.X, work.Bottom, full.Width, full.Bottom - work.Bottom);
                    else if (work.Top > full.Top) bar = new Rectangle(full.X, full.Y, full.Width, work.Top - full.Top);
                    else if (work.Left > full.Left) bar = new Rectangle(full.X, full.Y, work.Left - full.X, full.Height);
                    else if (work.Right < full.Right) bar = new Rectangle(work.Right, full.Y, full.Right - work.Right, full.Height);
                    if (bar.Width < 1 || bar.Height < 1) continue;
                    string folder = Path.GetDirectoryName(settingsPath); Directory.CreateDirectory(folder);
                    using (Bitmap capture = new Bitmap(bar.Width, bar.Height)) { using (Graphics g = Graphics.FromImage(capture)) g.CopyFromScreen(bar.Location, Point.Empty, bar.Size); capture.Save(Path.Combine(folder, "widget-taskbar.png"), ImageFormat.Png); }
                    return;
                }
            }
            catch { }
        }
        // Header is the height of the top band: the drag zone and the glass frame. glass records
        // whether the frame extension worked, with the HRESULTs of the backdrop and the frame.
        const int Header = 64;
        bool glass; int materialResult, frameResult;
        protected override void OnHandleCreated(EventArgs e)
        {
            // DPI is read before RoundedRegion because the corner radius is 18 × scale. SetPinned
            // reapplies z-order to each new handle.
            base.OnHandleCreated(e); ReadDpi(); SetPinned(pinned); RoundedRegion();
            try
            {
                int corner = 2, darkMode = 1, backdrop = 2;
                DwmSetWindowAttribute(Handle, 33, ref corner, 4); DwmSetWindowAttribute(Handle, 20, ref darkMode, 4); int material = DwmSetWindowAttribute(Handle, 38, ref backdrop, 4); materialResult = material;
                // The frame is only extended when composition is on and the backdrop attribute
                // call succeeded; glass records whether that worked.
                bool enabled; if (DwmIsCompositionEnabled(out enabled) == 0 && enabled && material == 0) { Margins margins = new Margins(); margins.Top = Header; frameResult = DwmExtendFrameIntoClientArea(Handle, ref margins); glass = frameResult == 0; }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
        /// <summary>
        /// WM_NCCALCSIZE gives the whole window to the client area (NativeWindowMessage), so a client
        /// size is the window size. The base would add the frame of the sizing styles in CreateParams.
        /// </summary>
        protected override void SetClientSizeCore(int x, int y) { Size = new Size(x, y); }
        void RoundedRegion()
        {
            if (Width < 1 || Height < 1) return;
            // The corners are rounded with rectangles: a full-width band between them, then one row
            // per pixel of the 18 × scale arc. Mono's libgdiplus turns a region made from a path into
            // a bitmap of at most about 2 million pixels, which a larger window would exceed.
            int radius = (int)Math.Min(18 * scale, Math.Min(Width, Height) / 2f); Region next = new Region(new Rectangle(0, radius, Width, Height - 2 * radius));
            for (int row = 0; row < radius; row++) { int inset = (int)Math.Ceiling(radius - Math.Sqrt(radius * radius - (radius - row - .5) * (radius - row - .5))); next.Union(new Rectangle(inset, row, Width - 2 * inset, 1)); next.Union(new Rectangle(inset, Height - 1 - row, Width - 2 * inset, 1)); }
            // The previous region is disposed only after the new one is assigned.
            Region old = Region; Region = next; if (old != null) old.Dispose();
        }
        // The settings file; its folder also holds the vault, the log, updates and captures.
        string settingsPath = Path.Combine(PainelPack.Base, "widget-v2.json");
        // The detail tab, the last normal window position and the navigation scroll of the
        // legacy layout. A missing barra_tarefas means a taskbar button, so taskbar starts on.
        string detailTab; Point lastNormal; int navScroll;
        bool pinned, taskbar = true, reduceHouseEffects;
        void LoadSettings()
        {
            // This default stays when test mode returns early or when reading settings fails.
            // Values read before a failure are kept.
            Location = new Point(38, 38);
            if (test) return;
            try
            {
                Dictionary<string, object> values = Map(Program.Json.DeserializeObject(File.ReadAllText(settingsPath)));
                selected = S(Get(values, "selected_machine")); if (selected.Length == 0) selected = "vps";
                detailTab = S(Get(values, "detail_tab")); if (detailTab != "config" && detailTab != "activities") detailTab = "running";
                // A missing barra_tarefas means taskbar on, while a missing sempre_na_frente means
                // not pinned.
                pinned = B(Get(values, "sempre_na_frente")); taskbar = Get(values, "barra_tarefas") == null || B(Get(values, "barra_tarefas"));
                reduceHouseEffects = B(Get(values, "reduzir_efeitos"));
                Location = SettingsPosition(values); LoadWindowSettings(values); LoadPreferences(values);
            }
            catch { }
        }
        void SaveSettings()
        {
            // Nothing is written in test mode or after disposal, and I/O errors are swallowed.
            if (test || disposed) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)); File.WriteAllText(settingsPath, Program.Json.Serialize(SettingsData())); }
            catch { }
        }
        /// <summary>
        /// Writes every key LoadSettings reads. x and y are the last normal position, so a window
        /// closed while full screen or maximized reopens where the user left it.
        /// </summary>
        Dictionary<string, object> SettingsData()
        {
            var data = new Dictionary<string, object> { { "x", lastNormal.X }, { "y", lastNormal.Y }, { "selected_machine", selected }, { "detail_tab", detailTab }, { "sempre_na_frente", pinned }, { "barra_tarefas", taskbar }, { "reduzir_efeitos", reduceHouseEffects }, { "compact", compact } };
            AddWindowSettings(data); AddPreferences(data); return data;
        }
    }
}
