/*
 * Settings entry with a string Value under SettingsType.Image, exported as (Field, Value) by
 * Methods.ToDictionary.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
    {
        public class Image : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public SettingsType GUIType
        {
            get { return SettingsType.Image; }
        }

        public string ToString
        {
            get { return Label; }
        }
        public (string, string) ToDictionary()
        {
            // Value is already a string, so ToString returns it as it is.
            // Methods.LoadFromDictionary has no Image case, so loading a dictionary leaves Value
            // untouched.
            return (Field, Value.ToString());
        }

        public ISettingsItem Clone()
        {
            return new Image()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field,
                Value = Value
            };
        }
    }
    }
