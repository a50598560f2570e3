using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    // net48 lacks this attribute; the C# compiler only needs its name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace FenveBex.Tests
{
    static class ExeIcon
    {
        /// <summary>
        /// BrandIcon reads the application icon from the running exe's own icon group, which under the
        /// test host is testhost.exe, on Windows as here. The same icon file the build gives the widget's
        /// exe stands in for it, so a Dashboard can be built in-process.
        /// </summary>
        [ModuleInitializer]
        internal static void Prime()
        {
            string ico = Path.Combine(Path.GetDirectoryName(typeof(ExeIcon).Assembly.Location), "GeControl.ico");
            typeof(BrandIcon).GetField("peIcon", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Lazy<byte[]>(() => File.ReadAllBytes(ico)));
        }
    }
}
