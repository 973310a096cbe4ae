/*
 * Numeric settings entry storing a float with an optional unit label. ToDictionary formats Value
 * with the invariant culture, so 1.5 becomes 1.5 even under a comma-decimal locale, which matches
 * the invariant parse in Methods.LoadFromDictionary.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System.Globalization;

namespace ZENTANOR.Core.Settings
    {
        public class Number : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public float Value { get; set; }
        public string Field { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public SettingsType GUIType
        {
            get { return SettingsType.Number; }
        }

        public string ToString
        {
            get { return Label; }
        }
        public (string, string) ToDictionary()
        {
            return (Field, Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "");
        }

        public ISettingsItem Clone()
        {
            // All properties are values or strings, so the copy is independent of the original.
            return new Number()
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
