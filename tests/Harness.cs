using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;

namespace FenveBex.Tests
{
    /// <summary>
    /// What every test file reaches the program with: the Dashboard's private members through
    /// reflection, a fresh folder, and the README's start command with the exe this project built.
    /// </summary>
    static class Harness
    {
        internal const BindingFlags Member = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        internal static object Field(object target, string name) { return (target == null ? typeof(Dashboard) : target.GetType()).GetField(name, Member).GetValue(target); }
        internal static void SetField(object target, string name, object value) { (target == null ? typeof(Dashboard) : target.GetType()).GetField(name, Member).SetValue(target, value); }
        internal static object Call(object target, string name, params object[] args)
        {
            MethodInfo method = (target == null ? typeof(Dashboard) : target.GetType()).GetMethods(Member).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        internal static string Root([CallerFilePath] string source = "") { return Path.GetDirectoryName(Path.GetDirectoryName(source)); }
        internal static string NewDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fenvebex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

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
