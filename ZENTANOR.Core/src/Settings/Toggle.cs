/*
 * Boolean settings entry whose value is exported under Field.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
    {
        public class Toggle : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public bool Value { get; set; }
        public string Field { get; set; } = string.Empty;
        public SettingsType GUIType
        {
            get { return SettingsType.Toggle; }
        }

        public string ToString
        {
            get { return Label; }
        }
        public (string, string) ToDictionary()
        {
            // bool.ToString yields True or False, which Convert.ToBoolean in
            // Methods.LoadFromDictionary parses back, so the value round-trips.
            return (Field, Value.ToString());
        }

        public ISettingsItem Clone()
        {
            return new Toggle()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field,
                Value = Value
            };
        }
    }
    }
