/*
 * Structural settings entry of type Tab that carries only label, tooltip and field. Its empty
 * dictionary pair keeps it out of the flattened settings, and Clone copies those three strings.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
    {
        public class Tab : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public SettingsType GUIType
        {
            get { return SettingsType.Tab; }
        }

        public string ToString
        {
            get { return Label; }
        }
        public (string, string) ToDictionary()
        {
            return ("", "");
        }

        public ISettingsItem Clone()
        {
            return new Tab()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field
            };
        }
    }
    }
