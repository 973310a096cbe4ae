/*
 * Marks the start of a group in a settings list and carries group metadata: a VisibleWhenField and
 * VisibleWhenValue pair, a HostSection name and a GroupRequiresLicense flag. Like the other
 * structural items it exports an empty key, so Methods.ToDictionary skips it.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
    {
        public class StartGroup : ISettingsItem
    {
        /// <summary>
        /// A predefined string available for HostSection.
        /// </summary>
        public const string HostSectionControllerUpload = "ControllerUpload";
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public string VisibleWhenField { get; set; } = string.Empty;
        public string VisibleWhenValue { get; set; } = string.Empty;
        public string HostSection { get; set; } = string.Empty;
        public SettingsType GUIType
        {
            get { return SettingsType.StartGroup; }
        }

        public string ToString
        {
            get { return Label; }
        }

        public bool GroupRequiresLicense { get; set; }

        public (string, string) ToDictionary()
        {
            return ("", ""); // NOOP
        }

        public ISettingsItem Clone()
        {
            return new StartGroup()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field,
                VisibleWhenField = VisibleWhenField,
                VisibleWhenValue = VisibleWhenValue,
                HostSection = HostSection
            };
        }
    }
    }
