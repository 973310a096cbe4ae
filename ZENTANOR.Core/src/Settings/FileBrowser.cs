/*
 * Settings entry whose string Value holds a path, together with a unit label and a SelectFolder
 * flag. Methods.ToDictionary exports it as (Field, Value), and Methods.LoadFromDictionary writes
 * the stored string back into Value unchanged.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
    {
        public class FileBrowser : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public bool SelectFolder { get; set; }
        public SettingsType GUIType
        {
            get { return SettingsType.FileBrowser; }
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
            // Every property is a string or a bool, so the clone shares nothing mutable with the
            // original.
            return new FileBrowser()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field,
                Value = Value,
                Unit = Unit,
                SelectFolder = SelectFolder
            };
        }
    }
    }
