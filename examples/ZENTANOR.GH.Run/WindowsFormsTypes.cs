// Lets a plain net8.0 process load the types of ZENTANOR.GH and the Grasshopper stand-in, whose members name Windows
// Forms types (menus take a ToolStripDropDown): the runtime resolves those names when it loads a class that overrides
// such a member. Windows Forms itself does not run on Linux; its assemblies from the served Windows Desktop runtime
// pack (copied beside this program by ZENTANOR.GH.Host.props) are precompiled for Windows only, so they are loaded
// from their IL, with the precompiled-code headers cleared. Nothing here runs Windows Forms code.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace ZENTANOR.GH.Run
{
    internal static class WindowsFormsTypes
    {
        [ModuleInitializer]
        internal static void Register() => AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            string path = Path.Combine(AppContext.BaseDirectory, "windows-forms", name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromStream(new MemoryStream(ILOnly(File.ReadAllBytes(path)))) : null;
        };

        /// <summary>The image as an IL-only assembly: the CLI header's flags say IL only and not precompiled, and the
        /// precompiled code's header and its export, exception and relocation tables are dropped.</summary>
        private static byte[] ILOnly(byte[] image)
        {
            int pe = BitConverter.ToInt32(image, 0x3c);
            int optional = pe + 24;
            int directories = optional + (BitConverter.ToUInt16(image, optional) == 0x20b ? 112 : 96);
            int cliRva = BitConverter.ToInt32(image, directories + 14 * 8);
            int sections = optional + BitConverter.ToUInt16(image, pe + 20);
            for (int i = 0; i < BitConverter.ToUInt16(image, pe + 6); i++)
            {
                int section = sections + 40 * i;
                int address = BitConverter.ToInt32(image, section + 12);
                if (cliRva < address || cliRva >= address + BitConverter.ToInt32(image, section + 8)) continue;
                int cli = cliRva - address + BitConverter.ToInt32(image, section + 20);
                BitConverter.GetBytes((BitConverter.ToInt32(image, cli + 16) | 1) & ~4).CopyTo(image, cli + 16);
                Array.Clear(image, cli + 64, 8);
            }
            foreach (int directory in new[] { 0, 3, 5 }) Array.Clear(image, directories + directory * 8, 8);
            return image;
        }
    }
}
