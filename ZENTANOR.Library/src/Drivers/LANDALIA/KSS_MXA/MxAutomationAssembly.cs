using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Reflection;

namespace ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA
{
    /// <summary>
    /// Resolves LANDALIA.MxAutomation from the folder of this assembly, or from the application's base
    /// folder when that is unknown.
    /// </summary>
    internal static class MxAutomationAssembly
    {
        private const string Name = "LANDALIA.MxAutomation";

        /// <summary>
        /// Runs when the module loads, before any type that needs LANDALIA.MxAutomation is touched.
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            var context = AssemblyLoadContext.GetLoadContext(typeof(MxAutomationAssembly).Assembly) ?? AssemblyLoadContext.Default;
            // Resolving fires only after normal probing fails, so this is a fallback.
            context.Resolving += Resolve;
        }

        private static Assembly Resolve(AssemblyLoadContext context, AssemblyName requested)
        {
            // Null lets other handlers resolve every other assembly name.
            if (!string.Equals(requested.Name, Name, StringComparison.OrdinalIgnoreCase)) return null;
            string folder = Path.GetDirectoryName(typeof(MxAutomationAssembly).Assembly.Location) ?? "";
            // Location is empty when the assembly was loaded from memory or a single-file bundle.
            if (folder.Length == 0) folder = AppContext.BaseDirectory;
            string path = Path.Combine(folder, Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        }
    }
}
