/*
 * Records what the shell shows of one window so it can be compared: GetWindowRect gives the
 * on-screen bounds, and only a visible, non-minimized window of nonzero size has those screen
 * pixels copied into window.png inside the given folder. Style flags, DPI, taskbar identity from
 * AppIdentity and a seconds-since-1970 stamp then go into one anonymous object with image left
 * null when no picture was taken.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace FenveBex
{
    /// <summary>
    /// What the shell shows of the widget's window, for --capture-shell: its pixels on screen
    /// (window.png in the folder) and the identity and state the taskbar goes by.
    /// </summary>
    internal static class ShellCapture
    {
        /// <summary>
        /// Indexes passed to GetWindowLong to read the window's style and extended style words.
        /// </summary>
        private const int GWL_STYLE = -16, GWL_EXSTYLE = -20;

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr window);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(IntPtr window, int index);

        internal static object Capture(IntPtr window, string directory)
        {
            Rect rect;
            // A failed GetWindowRect leaves nothing to measure, so the capture stops here and
            // creates no folder or file.
            if (!GetWindowRect(window, out rect)) throw new ArgumentException("window");
            Rectangle bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            bool visible = IsWindowVisible(window), iconic = IsIconic(window);
            // A minimized or hidden window shows nothing, so there is no picture of it.
            string image = null;
            // Both sizes must be positive because a Bitmap cannot be zero pixels wide or high.
            if (visible && !iconic && bounds.Width > 0 && bounds.Height > 0)
            {
                Directory.CreateDirectory(directory);
                image = "window.png";
                using (Bitmap screen = new Bitmap(bounds.Width, bounds.Height))
                {
                    // CopyFromScreen reads the screen, so whatever covers the window on the
                    // desktop at that moment is what ends up in the picture.
                    using (Graphics graphics = Graphics.FromImage(screen)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    screen.Save(Path.Combine(directory, image), ImageFormat.Png);
                }
            }
            // The keys of this object become the names in the written report; image stays null
            // when the branch above was skipped, telling a reader there is no PNG.
            return new
            {
                schema = 1, version = Program.VersionString, app_id = AppIdentity.CurrentAppUserModelId(),
                taskbar_button = AppIdentity.HasTaskbarButton(window), taskbar_windows = AppIdentity.TaskbarWindowCount(),
                style = GetWindowLong(window, GWL_STYLE), ex_style = GetWindowLong(window, GWL_EXSTYLE),
                visible, iconic, dpi = GetDpiForWindow(window),
                bounds = new { x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height }, image,
                momento_epoch = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds
            };
        }
    }
}
