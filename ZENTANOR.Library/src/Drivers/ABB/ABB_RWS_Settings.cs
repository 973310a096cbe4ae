/*
 * Holds the ABB RWS driver's settings twice: as typed public fields and as a list of UI settings
 * items built by ConstructSettings. LoadFromUISettings copies each item's Value into the public
 * field whose name equals the item's Field, and UpdateUISettings copies each public field back
 * into the item of the same name, both by reflection. The constructor builds the item list, so
 * either copy method can be called on a new instance. Until LoadFromUISettings runs, the fields
 * hold their initializers, not the UI defaults. Mode derives the streaming enum from the
 * StreamingMode string.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZENTANOR.Library.Drivers.ABB
{
    /// <summary>
    /// The public fields are filled in by reflection from _settings by name. Every settings Field
    /// must match a public field name of this class exactly.
    /// </summary>
    public class ABB_RWS_Settings : IRobotDriverSettings
    {
        /// <summary>
        /// Replaced as a whole by ConstructSettings; both copy methods read it.
        /// </summary>
        private List<ISettingsItem> _settings;

        /// <summary>
        /// Returns the live list, not a copy, so item values edited through it are what
        /// LoadFromUISettings later copies into the fields.
        /// </summary>
        public List<ISettingsItem> Settings
        {
            get { return _settings; }
        }

        /// <summary>
        /// The fields start at 0, but the UI default for Q1 is 1. The values take effect only once
        /// LoadFromUISettings copies the UI items in.
        /// </summary>
        public float BaseX = 0;
        public float BaseY = 0;
        public float BaseZ = 0;
        public float BaseQ1 = 0;
        public float BaseQ2 = 0;
        public float BaseQ3 = 0;
        public float BaseQ4 = 0;

        /// <summary>
        /// The axis start fields and their Number items both default to 0, so these six already
        /// agree with the UI before any load.
        /// </summary>
        public float AxisStartA1 = 0;
        public float AxisStartA2 = 0;
        public float AxisStartA3 = 0;
        public float AxisStartA4 = 0;
        public float AxisStartA5 = 0;
        public float AxisStartA6 = 0;

        /// <summary>
        /// Each string field pairs with the item of the same Field. Before LoadFromUISettings they
        /// stay empty even where the item has a default: Speed is empty here while its item holds
        /// v500.
        /// </summary>
        public string ProgramName = string.Empty;
        public string BaseID = string.Empty;
        public string CollisionChecking = string.Empty;
        public string Header = string.Empty;
        public string RobotBaseImage = string.Empty;
        /// <summary>
        /// Receives the Posture option text unchanged, "1" by default, so it may hold "None" as
        /// well as a digit string.
        /// </summary>
        public string StatusTurn = string.Empty;
        public string IPAddress = string.Empty;
        public string Username = string.Empty;
        public string Password = string.Empty;
        public string Speed = string.Empty;

        /// <summary>
        /// Starts at the same value as the option's default, so Mode parses the same string before
        /// a load and after a load of unchanged UI values.
        /// </summary>
        public string StreamingMode = StreamingModes.Aborting;
        /// <summary>
        /// Stored as float because Number items carry float values, and LoadFromUISettings assigns
        /// them directly.
        /// </summary>
        public float MaxQueueDepth = 96;

        /// <summary>The driver's streaming behavior — the single place the controller's enum is spelled out.</summary>
        public StreamingMode Mode => StreamingModes.Parse(StreamingMode, true, false);

        public ABB_RWS_Settings()
        {
            // The UI item list must exist before LoadFromUISettings or UpdateUISettings run.
            ConstructSettings();
        }

        /// <summary>
        /// Rebuilds every item with its default Value. Calling it again discards values that
        /// UpdateUISettings or the UI put into the old items, while the public fields keep theirs.
        /// </summary>
        public void ConstructSettings()
        {
            // Built in a local list and published only at the end, so _settings never points at a
            // half-filled list.
            List<ISettingsItem> settings = new List<ISettingsItem>();

            // This Tab item's Field, Fundamentals, matches no public field, so GetField yields
            // null for it in LoadFromUISettings. That loop assigns only for the six GUITypes in
            // its switch.
            settings.Add(new ZENTANOR.Core.Settings.Tab()
            {
                Field = "Fundamentals",
                Label = "Fundamentals",
                Tooltip = "Basic ABB RAPID settings."
            });

            settings.Add(new ZENTANOR.Core.Settings.Text()
            {
                Field = "ProgramName",
                Label = "Program Name",
                Tooltip = "Sets the name of the function as well as the filename. Avoid special or empty characters.",
                Value = "zentanor_project",
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Text()
            {
                Field = "IPAddress",
                Label = "IP Address and Port",
                Tooltip = "Set the IP address and RWS port of the robot.",
                Value = "127.0.0.1:666",
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Text()
            {
                Field = "Username",
                Label = "User Name",
                Tooltip = "Username on robot controller.",
                Value = "Admin",
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Text()
            {
                Field = "Password",
                Label = "Password",
                Tooltip = "Password of the user on robot controller.",
                Value = "robotics",
                Unit = ""
            });

            // The Option Value is stored as a string in StreamingMode and is read through
            // StreamingModes.Parse.
            settings.Add(new ZENTANOR.Core.Settings.Option()
            {
                Field = "StreamingMode",
                Label = "Streaming Mode",
                Tooltip = "How tasks reach the controller." +
                    "<br/>Default (Aborting): every task stops the running program and starts its own." +
                    "<br/>Queue: tasks are appended and run one after the other, each as its own module " +
                    "(the robot stops between them, and each module starts with its move to the start position). " +
                    "A module starts only once the program before it has stopped and, when that program was " +
                    "ZENTANOR's, only while the robot stands where it was to end; a program stopped on the " +
                    "FlexPendant or by an error drops the queued modules, and ABB Last Error says why. " +
                    "A task beyond Max Queue Depth is rejected without being simulated, so a depth of 1 " +
                    "refuses every task while a program runs. The Reset variable drops the modules not yet " +
                    "started; Run false stops everything.",
                Value = StreamingModes.Aborting,
                UseDropDown = true,
                Options = new List<string> { StreamingModes.Aborting, StreamingModes.Queue }
            });

            // Group items carry no Field; they only control which items are visible (here, only in
            // Queue mode).
            settings.Add(new ZENTANOR.Core.Settings.StartGroup()
            {
                Label = "Queue",
                Tooltip = "Queue mode settings.",
                VisibleWhenField = nameof(StreamingMode),
                VisibleWhenValue = StreamingModes.Queue
            });
            // The Depth count compared with this setting includes the running program, so a depth
            // of 1 leaves no room while anything runs.
            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "MaxQueueDepth",
                Label = "Max Queue Depth",
                Tooltip = "The most tasks the queue holds, the executing one included (the ABB Queue Depth " +
                    "variable); a program the controller runs counts as one. A task that would exceed it is " +
                    "rejected without being simulated. 1 refuses every task while a program runs.",
                Value = 96,
                Unit = "tasks"
            });
            // Closes the Queue group opened above, so only Max Queue Depth sits inside it. The
            // group markers add no public field.
            settings.Add(new ZENTANOR.Core.Settings.EndGroup());

            // Unlike the Queue group, this group sets no VisibleWhenField, so its visibility does
            // not depend on another setting.
            settings.Add(new ZENTANOR.Core.Settings.StartGroup()
            {
                Label = "Base",
                Tooltip = "Sets the robot's base coordinate system."
            });

            settings.Add(new ZENTANOR.Core.Settings.Text()
            {
                Field = "BaseID",
                Label = "Base Name",
                Tooltip = "Sets the name of the base. It should be accessible as a persistent base.",
                Value = "wobjBase",
                Unit = ""
            });

            // The Base Number items carry float values that LoadFromUISettings assigns unchanged
            // to the float fields BaseX to BaseQ4. UpdateUISettings reads them back with a float
            // cast.
            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "BaseX",
                Label = "X",
                Tooltip = "Basevalue X in mm.",
                Value = 0,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "BaseY",
                Label = "Y",
                Tooltip = "Basevalue Y in mm.",
                Value = 0,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "BaseZ",
                Label = "Z",
                Tooltip = "Basevalue Z in mm.",
                Value = 0,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "BaseQ1",
                Label = "Q1",
                Tooltip = "Basevalue Q1.",
                Value = 1,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "BaseQ2",
                Label = "Q2",
                Tooltip = "Basevalue Q2.",
                Value = 0,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "BaseQ3",
                Label = "Q3",
                Tooltip = "Basevalue Q3.",
                Value = 0,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "BaseQ4",
                Label = "Q4",
                Tooltip = "Basevalue Q4",
                Value = 0,
                Unit = ""
            });

            // The Image item's Field matches the public string field RobotBaseImage, so
            // UpdateUISettings finds an item for it. Whether a value is copied depends on its
            // GUIType being one of the switch cases.
            settings.Add(new ZENTANOR.Core.Settings.Image()
            {
                Field = "RobotBaseImage",
                Label = "Visual: Robot Base",
                Tooltip = "The base values define the offset from the <br> robot's global zero position to the local base coordinate system.",
                Value = "/images/help/robot_base.png"
            });
            settings.Add(new ZENTANOR.Core.Settings.EndGroup());

            settings.Add(new ZENTANOR.Core.Settings.StartGroup()
            {
                Label = "Start Position",
                Tooltip = "Sets the robot's start position if no other axis movement is declared."
            });

            // The six start axes follow the same Number pattern, with Field AxisStartA1 to
            // AxisStartA6 matching the public fields one to one.
            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "AxisStartA1",
                Label = "A1",
                Tooltip = "A1 start position in degrees.",
                Value = 0,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "AxisStartA2",
                Label = "A2",
                Tooltip = "A2 start position in degrees.",
                Value = 0,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "AxisStartA3",
                Label = "A3",
                Tooltip = "A3 start position in degrees.",
                Value = 0,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "AxisStartA4",
                Label = "A4",
                Tooltip = "A4 start position in degrees.",
                Value = 0,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "AxisStartA5",
                Label = "A5",
                Tooltip = "A5 start position in degrees.",
                Value = 0,
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.Number()
            {
                Field = "AxisStartA6",
                Label = "A6",
                Tooltip = "A6 start position in degrees.",
                Value = 0,
                Unit = ""
            });

            // The option values are strings, "None" included. StatusTurn receives them unchanged.
            settings.Add(new ZENTANOR.Core.Settings.Option()
            {
                Field = "StatusTurn",
                Label = "Posture",
                Tooltip = "Sets the posture of the initial movement of the robot (e.g. for LIN movements).<br/>&#010;" +
                    "If the initial position contains a posture value (e.g. PTP) then this value is ignored.<br/>&#010;" +
                    "None: no configuration is forced — the program still starts with a motion to the configured axis start position, and the posture follows implicitly from it. The simulation derives its posture from that start position too, but because no explicit configuration is programmed, None can lead to differences between the simulation and the real robot, especially near singular start positions.",
                Value = "1",
                UseDropDown = true,
                Options = new List<string>() { "None", "0", "1", "2", "3", "4", "5", "6", "7" }
            });
            // Closes the Start Position group, which holds the six axis items and the Posture
            // option.
            settings.Add(new ZENTANOR.Core.Settings.EndGroup());

            settings.Add(new ZENTANOR.Core.Settings.StartGroup()
            {
                Label = "Speed",
                Tooltip = "Robot speed"
            });

            // This is a Text item, so any string is accepted; v500 is only the default, and no
            // preset list is enforced here.
            settings.Add(new ZENTANOR.Core.Settings.Text()
            {
                Field = "Speed",
                Label = "Speed preset",
                Tooltip = "Sets a speed preset to start, such as v200, v500, v1000.",
                Value = "v500",
                Unit = ""
            });

            settings.Add(new ZENTANOR.Core.Settings.EndGroup());

            // Second tab; like the first, its Field AdvancedSettings has no public field of that
            // name.
            settings.Add(new ZENTANOR.Core.Settings.Tab()
            {
                Field = "AdvancedSettings",
                Label = "Advanced Settings",
                Tooltip = "Advanced ZENTANOR Settings"
            });

            // The selected label itself is stored, so choosing Check Programmed puts exactly that
            // string into CollisionChecking.
            settings.Add(new ZENTANOR.Core.Settings.Option()
            {
                Field = "CollisionChecking",
                Label = "Collision Checking",
                Tooltip = "Sets the strategy for collision checking. <br/>Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
                Value = "Disabled",
                UseDropDown = true,
                Options = new List<string>() { "Disabled", "Check Programmed", "Check Programmed and Interpolated" }
            });

            // Copied through the TextArea case; the empty default Value leaves Header as an empty
            // string, not null.
            settings.Add(new ZENTANOR.Core.Settings.TextArea()
            {
                Field = "Header",
                Label = "Custom Header",
                Tooltip = "Adds information to the header within the initialization.",
                Value = ""
            });

            // The constructor relies on this assignment, so _settings is non-null before either
            // copy method runs.
            this._settings = settings;
        }

        /// <summary>
        /// Walks the items in list order and writes each match into this object, so afterwards each
        /// matched field reflects its item's current Value. For example, the Max Queue Depth item's
        /// 96 becomes MaxQueueDepth = 96.
        /// </summary>
        public void LoadFromUISettings()
        {
            //This should let us load settings from the UI settings list
            foreach (ISettingsItem item in _settings) {
                // Each item's Field is looked up as a public field of this class, and its Value is
                // assigned as is. The Value type must match the field type (float for number,
                // string for text, option and textarea).
                FieldInfo variable_data = this.GetType().GetField(item.Field);
                // Each case casts the item to the class its GUIType names, so an item whose
                // GUIType and runtime class disagree throws InvalidCastException. Any GUIType not
                // listed assigns nothing.
                switch (item.GUIType) {
                    case SettingsType.Number:
                        // FieldInfo.SetValue throws ArgumentException when the value cannot be
                        // assigned to the field's type, so a Number item must target a float
                        // field.
                        variable_data.SetValue(this, ((ZENTANOR.Core.Settings.Number)item).Value);
                        break;
                    case SettingsType.Text:
                        variable_data.SetValue(this, ((ZENTANOR.Core.Settings.Text)item).Value);
                        break;
                    case SettingsType.Toggle:
                        // A Toggle item would need a public bool field of the same name, matching
                        // the bool cast in UpdateUISettings.
                        variable_data.SetValue(this, ((ZENTANOR.Core.Settings.Toggle)item).Value);
                        break;
                    case SettingsType.Option:
                        variable_data.SetValue(this, ((ZENTANOR.Core.Settings.Option)item).Value);
                        break;
                    case SettingsType.FileBrowser:
                        // A FileBrowser item would need a public string field of the same name,
                        // matching the string cast in UpdateUISettings.
                        variable_data.SetValue(this, ((ZENTANOR.Core.Settings.FileBrowser)item).Value);
                        break;
                    case SettingsType.TextArea:
                        variable_data.SetValue(this, ((ZENTANOR.Core.Settings.TextArea)item).Value);
                        break;
                };

            }

        }

        /// <summary>
        /// Runs in the opposite direction to LoadFromUISettings, writing field values into the
        /// items so the list reflects values changed in code. Mode is a property, so GetFields does
        /// not return it.
        /// </summary>
        public void UpdateUISettings()
        {
            //This should let us update the UI settings, so we can save the settings between sessions
            FieldInfo[] variable_data = this.GetType().GetFields();
            // GetFields returns fields in no guaranteed order, which does no harm here because
            // each field is matched on its own.
            for (int i = 0; i < variable_data.Length; i++) {
                FieldInfo field_info = variable_data[i];
                // GetValue boxes the field's value and the casts below unbox it. Unboxing needs
                // the exact type, so a float field read through the Number case works, while an
                // int field would throw.
                object info = field_info.GetValue(this);
                // This maps each public field back to the UI item of the same name. The casts
                // below assume the field holds the type that the item's GUIType expects.
                ISettingsItem item = this._settings.Find(e => e.Field == field_info.Name.ToString());
                // Uses the same six-way dispatch as LoadFromUISettings; a GUIType outside these
                // cases leaves its item unchanged.
                switch (item.GUIType) {
                    case SettingsType.Number:
                        ((ZENTANOR.Core.Settings.Number)item).Value = (float)info;
                        break;
                    case SettingsType.Text:
                        ((ZENTANOR.Core.Settings.Text)item).Value = (string)info;
                        break;
                    case SettingsType.Toggle:
                        ((ZENTANOR.Core.Settings.Toggle)item).Value = (bool)info;
                        break;
                    case SettingsType.Option:
                        ((ZENTANOR.Core.Settings.Option)item).Value = (string)info;
                        break;
                    case SettingsType.FileBrowser:
                        ((ZENTANOR.Core.Settings.FileBrowser)item).Value = (string)info;
                        break;
                    case SettingsType.TextArea:
                        ((ZENTANOR.Core.Settings.TextArea)item).Value = (string)info;
                        break;
                };

            }
        }
    }
}
