using System;
using System.IO;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    /// <summary>
    /// The ZENTANOR Sunrise Java library, the LANDALIA Sunrise Workbench sources (Java 6) that run ZENTANOR programs on the controller, embedded with ZENTANOR.Library and offered as a Settings download.
    /// </summary>
    public static class SunriseJavaLibrary {
        /// <summary>
        /// The date of the library revision (YYYY-MM-DD).
        /// </summary>
        public const string Version = "2026-09-22";
        /// <summary>
        /// The file name under which the library is served, built from the revision date.
        /// </summary>
        public const string FileName = $"ZENTANOR_SunriseLibrary_{Version}.zip";
        /// <summary>
        /// The media type of the library archive.
        /// </summary>
        public const string ContentType = "application/zip";
        /// <summary>
        /// Manifest resource names are the default namespace plus the folder path with dots, so
        /// renaming or moving the zip changes this value.
        /// </summary>
        internal const string ResourceName = "ZENTANOR.Library.Resources.ZENTANOR_SunriseLibrary.zip";
        /// <summary>
        /// Gets a copy of the library archive bytes.
        /// </summary>
        public static byte[] Load() => (byte[])Bytes.Value.Clone();
        /// <summary>
        /// Gets the Settings item that serves the library as a download.
        /// </summary>
        public static ZENTANOR.Core.Settings.Download SettingsItem() => new ZENTANOR.Core.Settings.Download {
            Field = "SunriseJavaLibrary",
            Label = "ZENTANOR Sunrise Java Library",
            Tooltip = "The Sunrise Workbench sources (Java 6) that run ZENTANOR programs on the controller: ZENTANOR_RunXML executes the program file, ZENTANOR_RunOnline serves the online execution modes over TCP — it runs the programs ZENTANOR sends, follows ZENTANOR's targets with a SmartServo motion, and sends the robot's state back. Unzip, copy src/zentanor and the application you need into your Sunrise project, adapt the constants at the top of the application (tool, TCP, base, IO group, port) and synchronise. README.md inside covers installation, FORMAT.md the program file format (version 3) and the link protocol (version 2), the ones this ZENTANOR writes.",
            ButtonText = "Download",
            FileName = FileName,
            ContentType = ContentType,
            Content = Load
        };
        static byte[] LoadResource() {
            using Stream? stream = typeof(SunriseJavaLibrary).Assembly.GetManifestResourceStream(ResourceName);
            // A missing resource fails loudly here rather than serving an empty archive; the name
            // must match the embedded resource name in the project.
            if (stream == null) throw new InvalidOperationException("The ZENTANOR Sunrise Java library is not embedded in ZENTANOR.Library (ZENTANOR.Library.Resources.ZENTANOR_SunriseLibrary.zip)");
            using MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        /// <summary>
        /// Lazy reads the resource once, on first Load, and is thread-safe by default; if reading
        /// throws, Lazy caches that exception and every later Load rethrows it.
        /// </summary>
        static readonly Lazy<byte[]> Bytes = new Lazy<byte[]>(LoadResource);
    }
}
