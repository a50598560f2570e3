using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace FenveBex.Tests
{
    /// <summary>
    /// What every test file reaches the program with: the Dashboard's private members through
    /// reflection, a test window and its paint, a pumped UI thread, a fresh folder, JSON reports,
    /// and the README's start command with the exe this project built.
    /// </summary>
    static class Harness
    {
        internal const BindingFlags Member = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        internal static object Field(object target, string name) { return (target == null ? typeof(Dashboard) : target.GetType()).GetField(name, Member).GetValue(target); }
        internal static void SetField(object target, string name, object value) { (target == null ? typeof(Dashboard) : target.GetType()).GetField(name, Member).SetValue(target, value); }
        internal static object Property(object target, string name) { return (target == null ? typeof(Dashboard) : target.GetType()).GetProperty(name, Member).GetValue(target); }
        /// <summary>A field of item, or its property when it has no field of that name.</summary>
        internal static T Of<T>(object item, string name)
        {
            Type type = item.GetType();
            FieldInfo field = type.GetField(name, Member);
            return (T)(field != null ? field.GetValue(item) : type.GetProperty(name, Member).GetValue(item));
        }
        /// <summary>A new instance of one of the Dashboard's nested private types.</summary>
        internal static object New(string nested) { return Activator.CreateInstance(typeof(Dashboard).GetNestedType(nested, Member), true); }
        // A Dashboard with no constructor run: enough for members that only read resources and files.
        internal static Dashboard Bare()
        {
            var dashboard = (Dashboard)FormatterServices.GetUninitializedObject(typeof(Dashboard));
            GC.SuppressFinalize(dashboard);
            return dashboard;
        }
        /// <summary>Calls a Dashboard member (with a null target, a static one such as a native declaration); ref and out values come back in args.</summary>
        internal static object Call(object target, string name, params object[] args)
        {
            MethodInfo method = (target == null ? typeof(Dashboard) : target.GetType()).GetMethods(Member).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        /// <summary>A test-mode widget of that client size, in English.</summary>
        internal static Dashboard Window(int width = 1120, int height = 680)
        {
            var dashboard = new Dashboard(true) { ClientSize = new Size(width, height) };
            SetField(dashboard, "preferredLanguage", "en");
            return dashboard;
        }

        /// <summary>Paints the whole window (into that bitmap when one is given); returns the hits the paint left.</summary>
        internal static List<object> Paint(Dashboard dashboard, Bitmap into = null)
        {
            using (var bitmap = new Bitmap(dashboard.ClientSize.Width, dashboard.ClientSize.Height))
            using (Graphics g = Graphics.FromImage(into ?? bitmap))
                Call(dashboard, "OnPaint", new PaintEventArgs(g, new Rectangle(Point.Empty, bitmap.Size)));
            return ((IList)Field(dashboard, "hits")).Cast<object>().ToList();
        }
        internal static List<string> Kinds(Dashboard dashboard, Bitmap into = null) { return Paint(dashboard, into).ConvertAll(h => Of<string>(h, "Kind")); }

        internal static string Root([CallerFilePath] string source = "") { return Path.GetDirectoryName(Path.GetDirectoryName(source)); }
        internal static string NewDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fenvebex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
        internal static Dictionary<string, object> ReadJson(string path) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }

        /// <summary>Pumps the UI thread until done holds, as the widget's own message loop would.</summary>
        internal static void Pump(Func<bool> done, int seconds = 30)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done()) { Assert.True(DateTime.UtcNow < until, "timed out"); Application.DoEvents(); Thread.Sleep(5); }
        }
        /// <summary>Pumps until the task ends, rethrows what it threw, and returns its Result if it has one.</summary>
        internal static object Await(object task) { var t = (Task)task; Pump(() => t.IsCompleted); t.GetAwaiter().GetResult(); return t.GetType().GetProperty("Result")?.GetValue(t); }

        /// <summary>
        /// Runs stubs/run with the exe this test project was built with; returns the exit code.
        /// </summary>
        internal static int Run(int minutes, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(Root(), "stubs", "run")) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Arguments = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
            start.EnvironmentVariables["FENVEBEX_EXE"] = typeof(Dashboard).Assembly.Location;
            using (Process process = Process.Start(start))
            {
                process.OutputDataReceived += delegate { }; process.ErrorDataReceived += delegate { };
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                if (!process.WaitForExit(minutes * 60000)) { process.Kill(); throw new TimeoutException(string.Join(" ", args)); }
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
