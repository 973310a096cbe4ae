using System.Text;

namespace ZENTANOR.Core.Classes
{
    /// <summary>
    /// A single exported program file. A driver export can be multi-file, so a program is modeled as a list
    /// of these alongside the primary <see cref="SimulationResult.Code"/> file.
    /// </summary>
    public class ProgramFile
    {
        /// <summary>Display name of the file (used as the archive entry / file name).</summary>
        public string Name = string.Empty;

        /// <summary>Text content of the file.</summary>
        public string Content = string.Empty;

        public ProgramFile() { }

        public ProgramFile(string name, string content)
        {
            Name = name;
            Content = content;
        }

        /// <summary>
        /// Cleans a raw node/file label into a file-system safe base name.
        /// </summary>
        public static string SanitiseName(string raw, string fallback)
        {
            StringBuilder sb = new StringBuilder();
            string source = raw ?? string.Empty;

            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }

            return sb.Length == 0 ? fallback : sb.ToString();
        }
    }
}
