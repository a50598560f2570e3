/*
 * Starts the widget and dispatches on its command-line arguments. Most helper modes run and return
 * their exit code before the single-instance mutex is taken, and some of them return even before
 * DPI awareness and TLS settings are applied. The normal, --qa, --qa-memory, --capture and --smoke
 * runs take a mutex and then run the Dashboard form; its ExitCode becomes the process exit code.
 * The shared JSON serializer and the download helper are used by the network check here, which
 * fetches the update manifest, validates it and writes a network.json report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FenveBex
{
    static class Program
    {
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        internal const string ManifestUrl = "https://game.example/emulador-desktop/widget/manifest.json";
        /// <summary>
        /// Caps deserialized JSON at 1 MiB of text and 30 levels of nesting.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 30 };
        internal static string VersionString { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }
        [STAThread]
        static int Main(string[] args)
        {
            // Identity setup must succeed before any mode runs; if it throws, the process exits
            // with 1.
            try { AppIdentity.Initialize(); } catch { return 1; }
            if (args.Length == 2 && args[0] == "--shortcut-identity") return AppIdentity.UpdateShortcut(args[1]);
            if (args.Length == 2 && args[0] == "--shortcut-identity-check") return AppIdentity.CheckShortcut(args[1]);
            int legacyTaskPid;
            if (args.Length == 3 && args[0] == "--prepare-interaction-legacy")
            {
                // The pid must parse and be positive, so "0" or "abc" returns 2 without observing
                // anything.
                if (!int.TryParse(args[1], out legacyTaskPid) || legacyTaskPid <= 0) return 2;
                return LegacyInteraction.Observe(legacyTaskPid, args[2]);
            }
            // If the newer per-context entry point is missing from user32, the older process-wide
            // call is used instead.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
            catch (EntryPointNotFoundException) { SetProcessDPIAware(); }
            // SystemDefault leaves the choice of TLS version to the operating system.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            if (args.Length == 3 && args[0] == "--qa-native-max-child") return Dashboard.NativeMaxChild(args[1], args[2]);
            if (args.Length == 2 && args[0] == "--qa-brand")
            {
                // Writes the verification result to brand.json in the given directory and returns
                // 0 only when its "pass" entry is true.
                try { Dictionary<string, object> brand = BrandIcon.Verify(Assembly.GetExecutingAssembly().Location, args[1]); File.WriteAllText(Path.Combine(args[1], "brand.json"), Json.Serialize(brand), new UTF8Encoding(false)); return (bool)brand["pass"] ? 0 : 1; }
                catch { return 1; }
            }
            if (args.Length == 1 && args[0] == "--desinstalar")
            {
                Application.EnableVisualStyles();
                return Dashboard.ConfirmUninstall(null) ? 0 : 1;
            }
            if (args.Length >= 3 && args[0] == "--qa-painel") return Dashboard.PainelQA(args);
            if (args.Length == 2 && args[0] == "--prepare-feed-provision") return FeedProvision.Prepare(args[1], null);
            if (args.Length == 2 && args[0] == "--provision-feed") return FeedProvision.Run(args[1]);
            if (args.Length == 1 && (args[0] == "--capture" || args[0] == "--capture-taskbar" || args[0] == "--capture-shell"))
            {
                try
                {
                    // Signals an event that a running instance created; if no such event exists,
                    // OpenExisting throws and the mode returns 2.
                    using (var capture = EventWaitHandle.OpenExisting(
                        args[0] == "--capture" ? "Global\\FenveBex-Widget-Capture" :
                        args[0] == "--capture-taskbar" ? "Global\\FenveBex-Widget-CaptureTaskbar" :
                        "Global\\FenveBex-Widget-CaptureShell"))
                        capture.Set();
                    return 0;
                }
                catch { return 2; }
            }
            // The async check is waited on synchronously; its report directory defaults to
            // "qa-network" beside the executable.
            if (args.Length > 0 && args[0] == "--qa-network") return NetworkQA(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa-network")).GetAwaiter().GetResult();
            Boolean memory = args.Length > 0 && args[0] == "--qa-memory";
            Boolean qa = args.Length > 0 && (args[0] == "--qa" || args[0] == "--capture" || memory);
            Boolean smoke = args.Length > 0 && args[0] == "--smoke";
            // The UI culture changes only when the third argument is exactly "pt", "en" or "ja";
            // any other value keeps the system culture.
            if ((qa || smoke) && args.Length > 2 && (args[2] == "pt" || args[2] == "en" || args[2] == "ja"))
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(args[2]);
            Boolean gotMutex = false;
            // QA and smoke runs use a session-local mutex name, so they are not blocked by a
            // normal instance holding the global one.
            using (Mutex mutex = new Mutex(false, qa || smoke ? "Local\\FenveBex-Widget-QA" : "Global\\FenveBex-Widget"))
            {
                // WaitOne(0) does not wait; an abandoned mutex still passes ownership to this
                // thread, so it counts as acquired.
                try { gotMutex = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { gotMutex = true; }
                // A second instance exits quietly with 0 while the first keeps running.
                if (!gotMutex) return 0;
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (Dashboard dashboard = new Dashboard(qa || smoke))
                    {
                        // The second flag is true only for --qa and --capture, because it excludes
                        // both smoke and memory runs.
                        if (qa || smoke) dashboard.SetupQA(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "qa"), !smoke && !memory, memory);
                        Application.Run(dashboard);
                        return dashboard.ExitCode;
                    }
                }
                catch { return 1; }
                finally { if (gotMutex) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// The JSON goes to a temporary file beside the target first, so a reader never sees a
        /// half-written file.
        /// </summary>
        internal static void WriteJsonAtomic(string path, string json)
        {
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, json, new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first write moves the temporary
            // file into place instead.
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
        internal static async Task<byte[]> Download(string url, int limit, int ms = 5000)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Redirects are not followed, so a 3xx reply fails the OK check below; the read
            // timeout is capped at 30 seconds.
            request.Timeout = ms; request.ReadWriteTimeout = Math.Min(ms, 30000); request.Proxy = null; request.AllowAutoRedirect = false;
            // The token aborts the request once ms elapses, which bounds the whole download, body
            // reads included.
            using (var cancel = new CancellationTokenSource(ms))
            using (cancel.Token.Register(delegate { request.Abort(); }))
            using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
            {
                // A missing length reports -1 and passes here, so the read loop must enforce the
                // limit as well.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException();
                using (Stream body = response.GetResponseStream())
                using (MemoryStream output = new MemoryStream())
                {
                    Byte[] buffer = new Byte[8192]; Int32 count;
                    while ((count = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        // The check runs before writing, so a body of exactly limit bytes is
                        // accepted but one byte more throws.
                        if (output.Length + count > limit) throw new InvalidDataException();
                        output.Write(buffer, 0, count);
                    }
                    return output.ToArray();
                }
            }
        }
        static async Task<int> NetworkQA(String directory)
        {
            // These defaults are reported unchanged when the download fails before they are set.
            Boolean manifestValid = false; Int32 httpStatus = 0, bytes = 0; String digest = "", version = "";
            try
            {
                Byte[] data = await Download(ManifestUrl, 16 * 1024);
                // Download returns only on a 200 reply, so the status can be set directly.
                httpStatus = 200; bytes = data.Length;
                // The hex digest is lowercase with no dashes, giving 64 characters.
                using (var sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                Dictionary<string, object> manifest = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                object versionValue, shaValue, urlValue;
                if (manifest != null && manifest.TryGetValue("version", out versionValue) && manifest.TryGetValue("sha256", out shaValue) && manifest.TryGetValue("url", out urlValue))
                {
                    version = versionValue as string ?? "";
                    RegexOptions invariant = RegexOptions.CultureInvariant;
                    // Version must be exactly three numeric parts, e.g. "1.4.2", and \z rejects a
                    // trailing newline. The url must equal the release path built from that
                    // version, e.g. ".../FenveBex.Widget-1.4.2.zip".
                    manifestValid = Regex.IsMatch(version, "\\A[0-9]+\\.[0-9]+\\.[0-9]+\\z", invariant) &&
                        Regex.IsMatch(shaValue as string ?? "", "\\A[0-9a-fA-F]{64}\\z", invariant) &&
                        (urlValue as string == "https://game.example/emulador-desktop/widget/releases/FenveBex.Widget-" + version + ".zip");
                }
            }
            catch (WebException error)
            {
                // HTTP error replies arrive as WebException with a response, e.g. 404; timeouts
                // carry none and leave the status at 0.
                using (HttpWebResponse response = error.Response as HttpWebResponse) if (response != null) httpStatus = (Int32)response.StatusCode;
            }
            catch { }
            try
            {
                Directory.CreateDirectory(directory);
                // process_bits is 32 or 64, derived from the pointer size.
                File.WriteAllText(Path.Combine(directory, "network.json"), Json.Serialize(new { ok = manifestValid, protocol = ServicePointManager.SecurityProtocol.ToString(), process_bits = IntPtr.Size * 8, status = httpStatus, version = VersionString, published_version = version, bytes, sha256 = digest }), new UTF8Encoding(false));
            }
            catch { return 1; }
            // A report that was written still returns 1 unless every manifest field passed
            // validation.
            return manifestValid ? 0 : 1;
        }
    }
}
