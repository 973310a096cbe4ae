using ZENTANOR.Core.Classes;

namespace ZENTANOR.Library.Drivers.ABB
{
    /// <summary>
    /// Version/extension rules for the ABB RAPID export.
    /// </summary>
    public static class ABB_RAPID_Module
    {
        /// <summary>IRC5 controller.</summary>
        public const string IRC5 = "IRC5";

        /// <summary>IRC7/OmniCore controller.</summary>
        public const string OmniCore = "IRC7/OmniCore";

        /// <summary>File extension produced for IRC5.</summary>
        public const string ExtensionIRC5 = ".mod";

        /// <summary>File extension produced for IRC7/OmniCore.</summary>
        public const string ExtensionOmniCore = ".modx";

        /// <summary>
        /// File extension for the given settings (defaults to the OmniCore extension).
        /// </summary>
        public static string Extension(Dictionary<string, string>? settings)
            => Extension(settings != null && settings.TryGetValue("IRCVersion", out var version) ? version : null);

        /// <summary>True if the version targets an IRC5 controller.</summary>
        public static bool IsIRC5(string? ircVersion) => ircVersion == IRC5;

        /// <summary>
        /// File extension for the given controller version. Only IRC5 produces .mod; every
        /// other controller produces .modx.
        /// </summary>
        public static string Extension(string? ircVersion) => IsIRC5(ircVersion) ? ExtensionIRC5 : ExtensionOmniCore;

        /// <summary>
        /// Builds the program file(s) for the given controller version.
        /// </summary>
        public static List<ProgramFile> ProgramFiles(string code, string? programName, string? ircVersion)
        {
            // No code means no file. An empty list is returned, not a file with an empty body.
            var files = new List<ProgramFile>();
            // Null and empty code are both treated as nothing to export.
            if (string.IsNullOrEmpty(code)) return files;

            // An empty program name falls back to "zentanor_project", and the extension is added after
            // sanitising. For example, "cell1" with IRC5 gives "cell1.mod" once sanitised.
            var name = ProgramFile.SanitiseName(programName, "zentanor_project") + Extension(ircVersion);
            files.Add(new ProgramFile(name, code));
            return files;
        }
    }
}
