/*
 * Settings entry with a string Value of type TextArea, exported as (Field, Value) by
 * Methods.ToDictionary.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
    {
        public class TextArea : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public SettingsType GUIType
        {
            get { return SettingsType.TextArea; }
        }

        public string ToString
        {
            get { return Label; }
        }
        public (string, string) ToDictionary()
        {
            // Methods.LoadFromDictionary has no TextArea case, so a stored value for this field is
            // not read back into Value.
            return (Field, Value);
        }

        public ISettingsItem Clone()
        {
            return new TextArea()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field,
                Value = Value
            };
        }
    }
    }
