/*
 * Free-text settings entry with an optional unit label. Value is exported under Field as it is,
 * and Methods.LoadFromDictionary writes a stored string back unchanged. TextFromSettings reads the
 * value by field name from a top-level list.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
    {
        public class Text : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public SettingsType GUIType
        {
            get { return SettingsType.Text; }
        }

        public string ToString
        {
            get { return Label; }
        }
        public (string, string) ToDictionary()
        {
            return (Field, Value);
        }

        public ISettingsItem Clone()
        {
            return new Text()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field,
                Value = Value,
                Unit = Unit
            };
        }
    }
    }
