using System.Diagnostics;

namespace ZENTANOR.GH.Static
{
    /// <summary>
    /// Starts a program through the shell, so it inherits none of Rhino's handles and outlives it.
    /// </summary>
    internal static class NativeProcess
    {
        internal static void StartNoInherit(string fileName, string arguments, string workingDirectory)
        {
            using Process? process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = true
            });
        }
    }
}
