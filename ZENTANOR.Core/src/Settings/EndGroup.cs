/*
 * Marks the end of a group in a settings list. It carries only label, tooltip and field and
 * reports SettingsType.EndGroup, and its empty key keeps it out of the dictionary built by
 * Methods.ToDictionary.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
    {
        public class EndGroup : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public SettingsType GUIType
        {
            get { return SettingsType.EndGroup; }
        }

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
            return new EndGroup()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field
            };
        }
    }
    }
