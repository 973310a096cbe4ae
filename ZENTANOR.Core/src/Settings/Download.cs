/*
 * Describes a settings entry that offers a file download, with FileName, ContentType and a Content
 * delegate that produces the bytes when invoked. Its ToDictionary returns an empty key, which
 * Methods skips, so the entry adds nothing to the flattened settings dictionary.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
    {
        public class Download : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public string ButtonText { get; set; } = "Download";
        public SettingsType GUIType
        {
            get { return SettingsType.Download; }
        }
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// A generic binary type that applies unless a caller sets another.
        /// </summary>
        public string ContentType { get; set; } = "application/octet-stream";
        public Func<byte[]>? Content { get; set; }

        public string ToString
        {
            get { return Label; }
        }
        public (string, string) ToDictionary()
        {
            return ("", ""); // NOOP
        }

        public ISettingsItem Clone()
        {
            // The clone shares the same Content delegate instance.
            return new Download()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field,
                ButtonText = ButtonText,
                FileName = FileName,
                ContentType = ContentType,
                Content = Content
            };
        }
    }
}
