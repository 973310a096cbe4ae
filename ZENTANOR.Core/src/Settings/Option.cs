/*
 * Settings entry with a string Value, a list of candidate strings in Options and a UseDropDown
 * flag. Value is exported and loaded as the raw string.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
    {
        public class Option : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public List<string> Options { get; set; } = new();
        public bool UseDropDown { get; set; }
        public SettingsType GUIType
        {
            get { return SettingsType.Option; }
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
            // The clone shares the same Options list instance, so adding or removing choices on
            // either one affects both.
            return new Option()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field,
                Value = Value,
                Options = Options,
                UseDropDown = UseDropDown
            };
        }
    }
    }
