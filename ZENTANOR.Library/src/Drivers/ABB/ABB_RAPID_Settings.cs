/*
 * Holds the ABB RAPID export settings twice: as a list of UI setting items and as public fields
 * with the same names. The constructor builds the item list, with its tabs, groups, defaults and
 * choices. LoadFromUISettings copies each item's value into the field named by its Field, using
 * reflection. UpdateUISettings copies each public field back into the item with that name. Both
 * directions match by name alone, so a field and its item must keep the same name and the same
 * value type.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Settings;
using SettingsType = ZENTANOR.Core.Primitives.Enums.SettingsType;

namespace ZENTANOR.Library.Drivers.ABB
{
    /// <summary>
    /// Provides settings for the ABB RAPID export
    /// </summary>
    public class ABB_RAPID_Settings : IRobotDriverSettings
    {
        /// <summary>
        /// Set only by ConstructSettings. The Settings property returns this list itself, so edits
        /// made through it change the values that LoadFromUISettings reads.
        /// </summary>
        private List<ISettingsItem> _settings;

        /// <summary>
        /// These field defaults are not the item defaults: for example ProgramName is empty here
        /// but "zentanor_project" on its item, and Speed is empty here but "v500". The fields take
        /// the item values only after LoadFromUISettings has run.
        /// </summary>
        public bool SaveFile = false;
        public float BaseX = 0;
        public float BaseY = 0;
        public float BaseZ = 0;
        /// <summary>
        /// The base orientation (Q1..Q4) defaults to (1, 0, 0, 0), the identity quaternion, so the
        /// default base adds no rotation.
        /// </summary>
        public float BaseQ1 = 1;
        public float BaseQ2 = 0;
        public float BaseQ3 = 0;
        public float BaseQ4 = 0;
        public float AxisStartA1 = 0;
        public float AxisStartA2 = 0;
        public float AxisStartA3 = 0;
        public float AxisStartA4 = 0;
        public float AxisStartA5 = 0;
        public float AxisStartA6 = 0;

        /// <summary>
        /// String fields are filled from Text, Option, FileBrowser and TextArea items. Their type
        /// has to stay string for the reflective copy and the (string) casts in UpdateUISettings.
        /// </summary>
        public string ProgramName = string.Empty;
        public string BaseID = string.Empty;
        public string CollisionChecking = string.Empty;
        public string SaveFolder = string.Empty;
        public string Header = string.Empty;
        /// <summary>
        /// The same text as ABB_RAPID_Module.OmniCore, so ABB_RAPID_Module.Extension maps it to
        /// ".modx". Only "IRC5" gives ".mod".
        /// </summary>
        public string IRCVersion = "IRC7/OmniCore";
        public string RobotBaseImage = string.Empty;
        public string StatusTurn = string.Empty;
        public string Speed = string.Empty;
        public string DefaultZone = "z50";

        public ABB_RAPID_Settings()
        {
            // The item list has to exist before either copy method runs. Building it here means
            // both methods always find a list.
            ConstructSettings();
        }

        public void ConstructSettings()
        {
            // Items are added in display order. Tabs, StartGroup and EndGroup items only give the
            // layout and hold no value.
            var settings = new List<ISettingsItem>();

            settings.Add(new Tab()
            {
                Field = "Fundamentals",
                Label = "Fundamentals",
                Tooltip = "Basic ABB RAPID settings.",
            });
            // Per the tooltip, this name is used for both the routine and the file name.
            // ABB_RAPID_Module.ProgramFiles sanitises it and falls back to "zentanor_project" when
            // it is empty.
            settings.Add(new Text()
            {
                Field = "ProgramName",
                Label = "Program Name",
                Tooltip = "Sets the name of the function as well as the filename. Avoid special or empty characters.",
                Value = "zentanor_project",
                Unit = "",
            });
            settings.Add(new Toggle()
            {
                Field = "SaveFile",
                Label = "Save File",
                Tooltip = "If enabled, LANDALIA|zentanor will save the MOD file to the given directory.",
                Value = false
            });
            // The default folder is read from the current user's Desktop path when the object is
            // built.
            settings.Add(new FileBrowser()
            {
                Field = "SaveFolder",
                Label = "Save Folder",
                Tooltip = "Sets the directory where the MOD file will be saved.",
                Value = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                SelectFolder = true
            });
            // The choices come from the ABB_RAPID_Module constants, so the chosen string compares
            // equal in IsIRC5 and Extension.
            settings.Add(new Option()
            {
                Field = "IRCVersion",
                Label = "IRC Version",
                Tooltip = "Targets the controller generation. IRC5 saves the program as a .mod file; IRC7/OmniCore saves it as a .modx file.",
                Value = ABB_RAPID_Module.OmniCore,
                UseDropDown = true,
                Options = [ABB_RAPID_Module.IRC5, ABB_RAPID_Module.OmniCore]
            });
            // Every StartGroup here is closed by an EndGroup before the next group or tab begins.
            settings.Add(new StartGroup()
            {
                Label = "Base",
                Tooltip = "Sets the robot's base coordinate system."
            });
            settings.Add(new Text()
            {
                Field = "BaseID",
                Label = "Base Name",
                Tooltip = "Sets the name of the base. It should be accessible as a persistent base.",
                Value = "wobjBase",
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "BaseX",
                Label = "X",
                Tooltip = "Basevalue X in mm.",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "BaseY",
                Label = "Y",
                Tooltip = "Basevalue Y in mm.",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "BaseZ",
                Label = "Z",
                Tooltip = "Basevalue Z in mm.",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "BaseQ1",
                Label = "Q1",
                Tooltip = "Basevalue Q1.",
                Value = 1f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "BaseQ2",
                Label = "Q2",
                Tooltip = "Basevalue Q2.",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "BaseQ3",
                Label = "Q3",
                Tooltip = "Basevalue Q3.",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "BaseQ4",
                Label = "Q4",
                Tooltip = "Basevalue Q4",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Image()
            {
                Field = "RobotBaseImage",
                Label = "Visual: Robot Base",
                Tooltip = "The base values define the offset from the <br> robot's global zero position to the local base coordinate system.",
                Value = "/images/help/robot_base.png"
            });
            settings.Add(new EndGroup());
            settings.Add(new StartGroup()
            {
                Label = "Start Position",
                Tooltip = "Sets the robot's start position if no other axis movement is declared.",
            });
            settings.Add(new Number()
            {
                Field = "AxisStartA1",
                Label = "A1",
                Tooltip = "A1 start position in degrees.",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "AxisStartA2",
                Label = "A2",
                Tooltip = "A2 start position in degrees.",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "AxisStartA3",
                Label = "A3",
                Tooltip = "A3 start position in degrees.",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "AxisStartA4",
                Label = "A4",
                Tooltip = "A4 start position in degrees.",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "AxisStartA5",
                Label = "A5",
                Tooltip = "A5 start position in degrees.",
                Value = 0f,
                Unit = "",
            });
            settings.Add(new Number()
            {
                Field = "AxisStartA6",
                Label = "A6",
                Tooltip = "A6 start position in degrees.",
                Value = 0f,
                Unit = "",
            });
            // The choices are strings: "None" or "0" through "7", with "1" as the default. The
            // field keeps the chosen text and does not convert it to a number.
            settings.Add(new Option()
            {
                Field = "StatusTurn",
                Label = "Posture",
                Tooltip = "Sets the posture of the initial movement of the robot (e.g. for LIN movements).<br/>&#010;" +
                          "If the initial position contains a posture value (e.g. PTP) then this value is ignored.<br/>&#010;" +
                          "None: no configuration is forced — the program still starts with a motion to the configured axis start position, and the posture follows implicitly from it. The simulation derives its posture from that start position too, but because no explicit configuration is programmed, None can lead to differences between the simulation and the real robot, especially near singular start positions.",
                Value = "1",
                UseDropDown = true,
                Options = ["None", "0", "1", "2", "3", "4", "5", "6", "7"]
            });
            settings.Add(new EndGroup());

            settings.Add(new StartGroup()
            {
                Label = "Speed",
                Tooltip = "Robot speed"
            });
            settings.Add(new Text()
            {
                Field = "Speed",
                Label = "Speed preset",
                Tooltip = "Sets a speed preset to start, such as v200, v500, v1000.",
                Value = "v500",
                Unit = "",
            });
            settings.Add(new EndGroup());

            settings.Add(new StartGroup()
            {
                Label = "Blending",
                Tooltip = "Motion approximation."
            });
            // Fourteen preset zone names from "z0" to "z200", with "z50" as the default. It
            // matches the DefaultZone field's initial value.
            settings.Add(new Option()
            {
                Field = "DefaultZone",
                Label = "Default Zone",
                Tooltip = "Sets the zone used when a motion group requests blending without naming a zone itself (any interpolation value other than fine or an explicit z-zone).",
                Value = "z50",
                UseDropDown = true,
                Options = ["z0", "z1", "z5", "z10", "z15", "z20", "z30", "z40", "z50", "z60", "z80", "z100", "z150", "z200"]
            });
            settings.Add(new EndGroup());

            // Starts the second tab. Items after it, up to the end of the list, appear under
            // Advanced Settings.
            settings.Add(new Tab
            {
                Field = "AdvancedSettings",
                Label = "Advanced Settings",
                Tooltip = "Advanced ZENTANOR Settings",
            });
            settings.Add(new Option()
            {
                Field = "CollisionChecking",
                Label = "Collision Checking",
                Tooltip = "Sets the strategy for collision checking. <br/>Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
                Value = "Disabled",
                UseDropDown = true,
                Options = ["Disabled", "Check Programmed", "Check Programmed and Interpolated"]
            });
            settings.Add(new TextArea()
            {
                Field = "Header",
                Label = "Custom Header",
                Tooltip = "Adds information to the header within the initialization.",
                Value = ""
            });

            // Assigned only after the whole list is built, so _settings never holds a partial
            // list.
            _settings = settings;
        }

        /// <summary>
        /// Loads the settings from the UI to this class
        /// </summary>
        public void LoadFromUISettings()
        {
            // Walks the items in display order. Layout items reach the default branch, so nothing
            // is written for them.
            foreach (var setting in _settings)
            {
                // GetField with just a name finds only public instance or static fields. The
                // private _settings list can never be a target.
                var property = this.GetType().GetField(setting.Field);
                // The item's GUIType picks the cast. SetValue then needs the field's type to
                // match: Number values go into the float fields, Toggle into the bool field, and
                // the rest into string fields. A mismatch makes SetValue throw.
                switch (setting.GUIType)
                {
                    case SettingsType.Number:
                        property.SetValue(this, ((Number)setting).Value);
                        break;
                    case SettingsType.Text:
                        property.SetValue(this, ((Text)setting).Value);
                        break;
                    case SettingsType.Toggle:
                        property.SetValue(this, ((Toggle)setting).Value);
                        break;
                    case SettingsType.Option:
                        property.SetValue(this, ((Option)setting).Value);
                        break;
                    case SettingsType.FileBrowser:
                        property.SetValue(this, ((FileBrowser)setting).Value);
                        break;
                    case SettingsType.TextArea:
                        property.SetValue(this, ((TextArea)setting).Value);
                        break;
                    default: break;
                }

            }
        }

        /// <summary>
        /// The reverse of LoadFromUISettings: it pushes the current field values into the items.
        /// Calling it before any load overwrites the item defaults with the field defaults, for
        /// example an empty ProgramName.
        /// </summary>
        public void UpdateUISettings()
        {
            // GetFields() returns only public fields, so each value field here needs a setting
            // item. Tabs without a matching field are never visited.
            var fields = this.GetType().GetFields();
            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                var value = field.GetValue(this);
                // Items are matched by exact, case-sensitive name. The first item with that Field
                // wins.
                var setting = _settings.Find(_ => _.Field == field.Name.ToString());
                // Each case unboxes the field value with a cast that has to match its declared
                // type exactly. For example, BaseQ1 boxed as float 1 unboxes with (float).
                switch (setting.GUIType)
                {
                    case SettingsType.Number:
                        ((Number)setting).Value = (float)value;
                        break;
                    case SettingsType.Text:
                        ((Text)setting).Value = (string)value;
                        break;
                    case SettingsType.Toggle:
                        ((Toggle)setting).Value = (bool)value;
                        break;
                    case SettingsType.Option:
                        ((Option)setting).Value = (string)value;
                        break;
                    case SettingsType.FileBrowser:
                        ((FileBrowser)setting).Value = (string)value;
                        break;
                    case SettingsType.TextArea:
                        ((TextArea)setting).Value = (string)value;
                        break;
                    default: break;
                }
            }
        }

        /// <inheritdoc/>
        public List<ISettingsItem> Settings => _settings;
    }
}
