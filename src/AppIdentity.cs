using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FenveBex
{
    /// <summary>
    /// The widget's identity in the Windows shell: the explicit AppUserModelID that groups its
    /// taskbar button, pins and notifications, the same ID written into its shortcuts, and which
    /// of its windows get a taskbar button.
    /// </summary>
    internal static class AppIdentity
    {
        internal const string Id = "FenveBex.GeControl";
        private const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000;
        private const uint GW_OWNER = 4;
        // GPS_READWRITE opens a property store for writing; 31 is VT_LPWSTR.
        private const int GPS_READWRITE = 2;
        private const ushort VT_LPWSTR = 31;

        [StructLayout(LayoutKind.Sequential)]
        private struct PropertyKey { public Guid Format; public int Id; }

        // PROPVARIANT holding a string: the type, three reserved words, then the pointer.
        [StructLayout(LayoutKind.Sequential)]
        private struct PropVariant { public ushort Type; private ushort reserved1, reserved2, reserved3; public IntPtr Value; private IntPtr rest; }

        [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyStore
        {
            uint GetCount();
            PropertyKey GetAt(uint index);
            void GetValue(ref PropertyKey key, out PropVariant value);
            void SetValue(ref PropertyKey key, ref PropVariant value);
            void Commit();
        }

        /// <summary>
        /// PKEY_AppUserModel_ID, the property of a shortcut that ties it to the running process.
        /// </summary>
        private static PropertyKey AppUserModelId { get { return new PropertyKey { Format = new Guid("9f4c2855-9f79-4b39-a8d0-e1d42de1d5f3"), Id = 5 }; } }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string id);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] out string id);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetPropertyStoreFromParsingName(string path, IntPtr context, int flags, ref Guid iid, out IPropertyStore store);
        private delegate bool WindowCallback(IntPtr window, IntPtr data);
        [DllImport("user32.dll")] private static extern bool EnumWindows(WindowCallback callback, IntPtr data);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(IntPtr window, int index);

        /// <summary>
        /// Runs before any window exists, so every window and shortcut of the process carries the
        /// ID. A refused ID throws.
        /// </summary>
        internal static void Initialize() { Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(Id)); }

        /// <summary>
        /// The process's explicit AppUserModelID, or "" when none was set.
        /// </summary>
        internal static string CurrentAppUserModelId()
        {
            string id;
            return GetCurrentProcessExplicitAppUserModelID(out id) == 0 ? id : "";
        }

        private static IPropertyStore Open(string shortcut, int flags)
        {
            Guid iid = typeof(IPropertyStore).GUID; IPropertyStore store;
            Marshal.ThrowExceptionForHR(SHGetPropertyStoreFromParsingName(shortcut, IntPtr.Zero, flags, ref iid, out store));
            return store;
        }

        /// <summary>
        /// Writes the ID into an existing shortcut. Exit code 0 when it was saved, 1 when the file
        /// is missing or cannot hold it.
        /// </summary>
        internal static int UpdateShortcut(string shortcut)
        {
            try
            {
                IPropertyStore store = Open(shortcut, GPS_READWRITE);
                PropertyKey key = AppUserModelId;
                PropVariant value = new PropVariant { Type = VT_LPWSTR, Value = Marshal.StringToCoTaskMemUni(Id) };
                try { store.SetValue(ref key, ref value); store.Commit(); }
                finally { Marshal.FreeCoTaskMem(value.Value); Marshal.ReleaseComObject(store); }
                return 0;
            }
            catch { return 1; }
        }

        /// <summary>
        /// Exit code 0 when the shortcut carries exactly this ID, 1 otherwise (another or no ID, or
        /// no readable shortcut).
        /// </summary>
        internal static int CheckShortcut(string shortcut)
        {
            try
            {
                IPropertyStore store = Open(shortcut, 0);
                PropertyKey key = AppUserModelId; PropVariant value;
                try { store.GetValue(ref key, out value); }
                finally { Marshal.ReleaseComObject(store); }
                if (value.Type != VT_LPWSTR) return 1;
                // The string belongs to the caller, like every PROPVARIANT the store hands out.
                try { return Marshal.PtrToStringUni(value.Value) == Id ? 0 : 1; }
                finally { Marshal.FreeCoTaskMem(value.Value); }
            }
            catch { return 1; }
        }

        /// <summary>
        /// The shell's rule for a taskbar button: a window with WS_EX_APPWINDOW, or an unowned
        /// window that is not a tool window.
        /// </summary>
        internal static bool HasTaskbarButton(IntPtr window)
        {
            int style = GetWindowLong(window, GWL_EXSTYLE);
            return (style & WS_EX_APPWINDOW) != 0 || (GetWindow(window, GW_OWNER) == IntPtr.Zero && (style & WS_EX_TOOLWINDOW) == 0);
        }

        /// <summary>
        /// How many visible top-level windows of this process have a taskbar button.
        /// </summary>
        internal static int TaskbarWindowCount()
        {
            int count = 0; uint own;
            using (Process process = Process.GetCurrentProcess()) own = (uint)process.Id;
            EnumWindows(delegate(IntPtr window, IntPtr data)
            {
                uint pid; GetWindowThreadProcessId(window, out pid);
                if (pid == own && IsWindowVisible(window) && HasTaskbarButton(window)) count++;
                return true;
            }, IntPtr.Zero);
            return count;
        }

        /// <summary>
        /// A popup is a tool window without WS_EX_APPWINDOW, so the shell gives it no taskbar
        /// button.
        /// </summary>
        internal static bool PopupIsToolWindow(IntPtr window)
        {
            int style = GetWindowLong(window, GWL_EXSTYLE);
            return (style & WS_EX_TOOLWINDOW) != 0 && (style & WS_EX_APPWINDOW) == 0;
        }
    }
}
