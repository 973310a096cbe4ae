/*
 * Holds a robot-program driver's settings in two forms: a list of UI settings items built by
 * ConstructSettings, and public fields with the same names that the rest of the driver reads. The
 * constructor builds the list, LoadFromUISettings copies each item's value into the field whose
 * name equals the item's Field, and UpdateUISettings copies the fields back into the matching
 * items. Both directions use reflection, so an item and its field are linked only by the text in
 * Field, and the field's type must fit the item kind. Until LoadFromUISettings runs, the fields
 * keep their own initializers, and several of these differ from the item defaults.
 */
using System;
using System.Collections.Generic;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    /// <summary>
    /// Settings class for LANDALIA KRL.
    /// </summary>
    public class KSS_KRL_Settings : Core.Interfaces.IRobotDriverSettings
    {
        /// <summary>
        /// Options of the "KSS Version" setting.
        /// </summary>
        public const string KssVersionLegacy = "KRC1-KRC2 Legacy";
        /// <summary>
        /// The version texts serve as the KSSVersion default, as the dropdown options and as the
        /// visibility rule of the upload group. All of these stay consistent only while they go
        /// through these constants rather than repeated literals.
        /// </summary>
        public const string KssVersionKrc2To5 = "KRC2-KRC5 (KSS <= 8.7)";
        public const string KssVersionIiqkaOs2 = "iiQKA.OS 2 (KSS >= 9.0)";

        /// <summary>
        /// Field names of the two tabs.
        /// </summary>
        public const string Fundamentals = "Fundamentals";
        /// <summary>
        /// Both tab names equal the Field text of the Tab items built in ConstructSettings. Because
        /// UpdateUISettings also walks public constants, these two constants get matched to those
        /// Tab items by name.
        /// </summary>
        public const string AdvancedSettings = "AdvancedSettings";

        #region Fields

        /// <summary>
        /// The ordered item list that both copy methods walk. It is protected so a subclass that
        /// overrides ConstructSettings can supply its own list.
        /// </summary>
        protected List<Core.Interfaces.ISettingsItem> _settings;

        #endregion Fields

        public KSS_KRL_Settings()
        {
            // ConstructSettings is virtual and is called from here, so an override in a subclass
            // runs before that subclass's constructor body. The override can rely on the
            // subclass's field initializers but not on anything the body sets.
            ConstructSettings();
        }

        /// <summary>
        /// Each public field is bound to the item whose Field has the same text, and its type must
        /// fit that item kind: float for Number, bool for Toggle, and string for Text, Option,
        /// FileBrowser and TextArea. Renaming a field without its item leaves it unbound, and a
        /// type mismatch makes FieldInfo.SetValue throw.
        /// </summary>
        public string ProgramName = string.Empty;
        public bool SaveFile;
        /// <summary>
        /// Starts empty although its item defaults to the desktop folder, so the field holds that
        /// path only after LoadFromUISettings.
        /// </summary>
        public string SaveFolder = string.Empty;

        /// <summary>
        /// Initialised to the same constant as the item default, so the field and the UI agree even
        /// before the first load.
        /// </summary>
        public string KSSVersion = KssVersionKrc2To5;

        // iiQKA.OS 2 direct controller upload (DeviceManager gRPC, port 443)
        public string ControllerAddress = "172.31.1.147";
        public string ControllerInstance = string.Empty;
        public string ControllerUsername = "administrator";
        public string ControllerPassword = "landalia";
        public string ControllerFolder = "ROBOTER/KRC/R1/Program";
        /// <summary>
        /// Off by default, matching its Toggle item.
        /// </summary>
        public bool AutoUpload;

        /// <summary>
        /// A string rather than a number because it is bound to an Option item whose choices are
        /// the texts 0 to 16.
        /// </summary>
        public string BaseNumber = string.Empty;
        /// <summary>
        /// The item tooltips give millimetres for BaseX, BaseY and BaseZ and degrees for BaseA,
        /// BaseB and BaseC.
        /// </summary>
        public float BaseX;
        public float BaseY;
        public float BaseZ;
        public float BaseA;
        public float BaseB;
        public float BaseC;
        /// <summary>
        /// Bound to the TextArea item on the advanced tab even though it is declared among the base
        /// values, because the position of a field here has no effect on binding.
        /// </summary>
        public string Header = string.Empty;

        /// <summary>
        /// Bound to an Image item. Whether that item's value reaches this field depends on its
        /// GUIType, since the copy methods only handle Number, Text, Toggle, Option, FileBrowser
        /// and TextArea.
        /// </summary>
        public string RobotBaseImage = string.Empty;

        /// <summary>
        /// Every start angle is 0 here, while the items default A2 to -90 and A3 to 90, so the
        /// fields and the UI disagree until the first load.
        /// </summary>
        public float AxisStartA1;
        public float AxisStartA2;
        public float AxisStartA3;
        public float AxisStartA4;
        public float AxisStartA5;
        public float AxisStartA6;

        /// <summary>
        /// Holds either "None" or one of the three-character codes offered by its Option item.
        /// </summary>
        public string StatusTurn = string.Empty;

        /// <summary>
        /// Zero until loaded, whereas the items default CP speed to 0.15 m/s and PTP speed to 10
        /// percent.
        /// </summary>
        public float CPSpeed;
        public float PTPSpeed;
        /// <summary>
        /// Initialised to 100 so that it matches its item.
        /// </summary>
        public float PTPAcceleration = 100.0f;

        /// <summary>
        /// Each blending value starts at 0 and takes the item defaults only when loaded; in
        /// declaration order these are 3, 10, 50, 5 and 40.
        /// </summary>
        public float ADVANCE;
        public float CDIS;
        public float CVEL;
        public float CORI;
        public float CPTP;
        public bool UseSplineMotions;

        /// <summary>
        /// Holds one of the three option texts of its item, and the item default is "Disabled".
        /// </summary>
        public string CollisionChecking = string.Empty;

        /// <summary>
        /// Builds the item list in render order: a Tab item opens a tab, and each StartGroup is
        /// closed by an EndGroup after its members. The list is assigned to _settings only at the
        /// end, so an exception part-way through leaves the previous list in place. Calling this
        /// again replaces every item with its defaults, which discards UI values not yet loaded
        /// into the fields.
        /// </summary>
        public virtual void ConstructSettings()
        {
            List<Core.Interfaces.ISettingsItem> settings = new List<Core.Interfaces.ISettingsItem>();

            // The Field text of this Tab equals the Fundamentals constant.
            settings.Add(new Core.Settings.Tab
            {
                Field = "Fundamentals",
                Label = "Fundamentals",
                Tooltip = "Basic LANDALIA KSS settings."
            });
            // The item defaults from here on become field values only through LoadFromUISettings.
            settings.Add(new Core.Settings.Text
            {
                Field = "ProgramName",
                Label = "Program Name",
                Tooltip =
                    "Sets the name of the function as well as the filename. Avoid special or empty characters.",
                Value = "kukaprc_project",
                Unit = ""
            });
            settings.Add(new Core.Settings.Toggle
            {
                Field = "SaveFile",
                Label = "Save File",
                Tooltip = "If enabled, LANDALIA|zentanor will save the SRC file to the given directory.",
                Value = false
            });
            // The default folder is resolved from the current user's desktop each time the list is
            // built.
            settings.Add(new Core.Settings.FileBrowser
            {
                Field = "SaveFolder",
                Label = "Save Folder",
                Tooltip = "Sets the directory where the SRC file will be saved.",
                Value = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                SelectFolder = true
            });
            // The default and the options reuse the version constants, so they cannot drift from
            // the visibility rule of the group below.
            settings.Add(new Core.Settings.Option
            {
                Field = "KSSVersion",
                Label = "KSS Version",
                Tooltip = "Targets the controller generation. Minor changes to the code generation.<br/>" +
                          KssVersionLegacy +
                          ": primes the motion parameters via the older BAS(#PTP_DAT) / BAS(#FRAMES) / BAS(#VEL_PTP) calls for very old controllers whose BAS.src does not support #PTP_PARAMS.",
                Value = KssVersionKrc2To5,
                UseDropDown = true,
                Options = new List<string> { KssVersionLegacy, KssVersionKrc2To5, KssVersionIiqkaOs2 }
            });
            // Shown only when the KSSVersion item holds exactly the KssVersionIiqkaOs2 text. The
            // items up to the matching EndGroup belong to this group.
            settings.Add(new Core.Settings.StartGroup
            {
                Label = "iiQKA.OS 2 Controller",
                Tooltip =
                    "Direct program upload to an iiQKA.OS 2 controller (DeviceManager gRPC, port 443).",
                VisibleWhenField = "KSSVersion",
                VisibleWhenValue = KssVersionIiqkaOs2,
                HostSection = "ControllerUpload"
            });
            settings.Add(new Core.Settings.Text
            {
                Field = "ControllerAddress",
                Label = "Controller Address",
                Tooltip = "IP address or hostname of the controller; port optional (default 443).",
                Value = "172.31.1.147",
                Unit = ""
            });
            settings.Add(new Core.Settings.Text
            {
                Field = "ControllerInstance",
                Label = "Instance",
                Tooltip = "Instance id or name. Leave empty to target the controller's only instance.",
                Value = "",
                Unit = ""
            });
            settings.Add(new Core.Settings.Text
            {
                Field = "ControllerUsername",
                Label = "Username",
                Tooltip = "Controller login for the upload.",
                Value = "administrator",
                Unit = ""
            });
            settings.Add(new Core.Settings.Text
            {
                Field = "ControllerPassword",
                Label = "Password",
                Tooltip = "Controller password for the upload.",
                Value = "landalia",
                Unit = ""
            });
            settings.Add(new Core.Settings.Text
            {
                Field = "ControllerFolder",
                Label = "Target Folder",
                Tooltip =
                    "Instance-relative target folder. KRL user programs live in ROBOTER/KRC/R1/Program.",
                Value = "ROBOTER/KRC/R1/Program",
                Unit = ""
            });
            settings.Add(new Core.Settings.Toggle
            {
                Field = "AutoUpload",
                Label = "Auto Upload",
                Tooltip =
                    "Pushes the program to the controller every time it is regenerated by an execute-type task. Taking control (SPOC) may require approval on the pendant.",
                Value = false
            });
            // The items between here and the StartGroup above form the group that the visibility
            // rule applies to.
            settings.Add(new Core.Settings.EndGroup());
            settings.Add(new Core.Settings.StartGroup
            {
                Label = "Base",
                Tooltip = "Sets the robot's base coordinate system."
            });
            // The 17 choices are the texts 0 to 16, and the chosen text is stored as a string in
            // BaseNumber.
            settings.Add(new Core.Settings.Option
            {
                Field = "BaseNumber",
                Label = "Base Number",
                Tooltip = "Sets the base coordinate system as calibrated on the robot.",
                Value = "6",
                UseDropDown = true,
                Options = new List<string>
                {
                    "0", "1", "2", "3",
                    "4", "5", "6", "7",
                    "8", "9", "10", "11",
                    "12", "13", "14", "15",
                    "16"
                }
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "BaseX",
                Label = "X",
                Tooltip = "Basevalue X in mm.",
                Value = 0f,
                Unit = ""
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "BaseY",
                Label = "Y",
                Tooltip = "Basevalue Y in mm.",
                Value = 0f,
                Unit = ""
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "BaseZ",
                Label = "Z",
                Tooltip = "Basevalue Z in mm.",
                Value = 0f,
                Unit = ""
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "BaseA",
                Label = "A",
                Tooltip = "Basevalue A in degrees.",
                Value = 0f,
                Unit = ""
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "BaseB",
                Label = "B",
                Tooltip = "Basevalue B in degrees.",
                Value = 0f,
                Unit = ""
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "BaseC",
                Label = "C",
                Tooltip = "Basevalue C in degrees.",
                Value = 0f,
                Unit = ""
            });
            // Carries an image path as its value; its Field matches the RobotBaseImage field.
            settings.Add(new Core.Settings.Image
            {
                Field = "RobotBaseImage",
                Label = "Visual: Robot Base",
                Tooltip = "The base values define the offset from the <br> " +
                          "robot's global zero position to the local base coordinate system.",
                Value = "/images/help/robot_base.png"
            });
            settings.Add(new Core.Settings.EndGroup());

            settings.Add(new Core.Settings.StartGroup
            {
                Label = "Start Position",
                Tooltip = "Sets the robot's start position if no other axis movement is declared."
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "AxisStartA1",
                Label = "A1",
                Tooltip = "A1 start position in degrees.",
                Value = 0f,
                Unit = ""
            });
            // A2 and A3 are the only start angles with non-zero defaults, -90 and 90.
            settings.Add(new Core.Settings.Number
            {
                Field = "AxisStartA2",
                Label = "A2",
                Tooltip = "A2 start position in degrees.",
                Value = -90f,
                Unit = ""
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "AxisStartA3",
                Label = "A3",
                Tooltip = "A3 start position in degrees.",
                Value = 90f,
                Unit = ""
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "AxisStartA4",
                Label = "A4",
                Tooltip = "A4 start position in degrees.",
                Value = 0f,
                Unit = ""
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "AxisStartA5",
                Label = "A5",
                Tooltip = "A5 start position in degrees.",
                Value = 0f,
                Unit = ""
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "AxisStartA6",
                Label = "A6",
                Tooltip = "A6 start position in degrees.",
                Value = 0f,
                Unit = ""
            });
            // The options are "None" or a three-character code, and the default "110" is the
            // second entry.
            settings.Add(new Core.Settings.Option
            {
                Field = "StatusTurn",
                Label = "Initial Posture",
                Tooltip =
                    "Sets the status-posture of the initial movement of the robot (e.g. for LIN movements).<br/>&#010;" +
                    "If the initial position contains a status/turn value (e.g. PTP) then this value is ignored.<br/>&#010;" +
                    "None: no PTP motion is added — the program still starts with a motion to the configured axis start position, and the posture follows implicitly from it. As no explicit status/turn is programmed, None can lead to differences between the simulation and the real robot, especially near singular start positions.",
                Value = "110",
                UseDropDown = true,
                Options = new List<string>
                {
                    "None",
                    "110",
                    "010",
                    "000",
                    "001",
                    "011",
                    "100",
                    "101",
                    "111"
                }
            });
            settings.Add(new Core.Settings.EndGroup());

            settings.Add(new Core.Settings.StartGroup
            {
                Label = "Speed",
                Tooltip = "Robot speed."
            });
            // Unit is only a display suffix. The stored value is the bare number, for example 0.15
            // rather than "0.15 m/sec".
            settings.Add(new Core.Settings.Number
            {
                Field = "CPSpeed",
                Label = "Default CP speed",
                Tooltip = "Sets the speed for continuous path motions in meters/second.",
                Value = 0.15f,
                Unit = " m/sec"
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "PTPSpeed",
                Label = "Default PTP speed",
                Tooltip = "Sets the speed for Point-To-Point motions in percent.",
                Value = 10f,
                Unit = " %"
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "PTPAcceleration",
                Label = "Default PTP Acc",
                Tooltip = "Sets the default PTP acceleration in percent.",
                Value = 100f,
                Unit = " %"
            });
            settings.Add(new Core.Settings.EndGroup());

            settings.Add(new Core.Settings.StartGroup
            {
                Label = "Motion Blending",
                Tooltip = "Robot motion blending."
            });
            // The blending items are listed in a different order from the field declarations,
            // because only the Field text matters for binding.
            settings.Add(new Core.Settings.Number
            {
                Field = "ADVANCE",
                Label = "ADVANCE",
                Tooltip = "$ADVANCE – look-ahead buffer.",
                Value = 3f,
                Unit = ""
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "CDIS",
                Label = "CDIS",
                Tooltip = "$APO.CDIS - distance criterion.",
                Value = 10f,
                Unit = " mm"
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "CORI",
                Label = "CORI",
                Tooltip = "$APO.CORI - orientation criterion.",
                Value = 5f,
                Unit = " °"
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "CPTP",
                Label = "CPTP",
                Tooltip = "$APO.CPTP - PTP approximation range.",
                Value = 40f,
                Unit = " %"
            });
            settings.Add(new Core.Settings.Number
            {
                Field = "CVEL",
                Label = "CVEL",
                Tooltip = "$APO.CVEL - velocity criterion.",
                Value = 50f,
                Unit = " %"
            });
            settings.Add(new Core.Settings.EndGroup());

            // Every item after this Tab, up to the end of the list, belongs to the advanced tab.
            settings.Add(new Core.Settings.Tab
            {
                Field = "AdvancedSettings",
                Label = "Advanced Settings",
                Tooltip = "Advanced LANDALIA|zentanor Settings"
            });
            settings.Add(new Core.Settings.Toggle
            {
                Field = "UseSplineMotions",
                Label = "Use SLIN/SPTP/SCIRC Motions",
                Tooltip =
                    "If enabled, spline motion commands (SLIN, SPTP, SCIRC) are generated instead of LIN, PTP, and CIRC.<br/>" +
                    "Approximated motions use the C_SPL criterion. Requires LANDALIA KSS 8.3 or higher.",
                Value = false
            });
            settings.Add(new Core.Settings.Option
            {
                Field = "CollisionChecking",
                Label = "Collision Checking",
                Tooltip = "Sets the strategy for collision checking. <br/>" +
                          "Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
                Value = "Disabled",
                UseDropDown = true,
                Options = new List<string>
                {
                    "Disabled",
                    "Check Programmed",
                    "Check Programmed and Interpolated",
                }
            });
            settings.Add(new Core.Settings.TextArea
            {
                Field = "Header",
                Label = "Custom Header",
                Tooltip = "Adds information to the header within the initialization fold.",
                Value = ""
            });

            // Publishing the finished list in one assignment means the copy methods never see a
            // half-built list from this call.
            _settings = settings;
        }

        #region Functions

        /// <summary>
        /// Method for retrieving the settings from the UI into the class properties.
        /// </summary>
        public void LoadFromUISettings()
        {
            // Walks the items in list order. If two items shared a Field, the later one would win
            // here, while UpdateUISettings, which uses Find, would write only to the first.
            foreach (Core.Interfaces.ISettingsItem item in _settings)
            {
                // Matching is by exact, case-sensitive name against the public fields of the
                // runtime type, so fields declared by a subclass are found too.
                System.Reflection.FieldInfo field = GetType().GetField(item.Field);

                // Only value-carrying kinds are copied, and any other GUIType falls through to
                // default and leaves the fields untouched.
                switch (item.GUIType)
                {
                    case Core.Primitives.Enums.SettingsType.Number:
                        // The Number value is written into a float field, and SetValue throws if
                        // the field has another type.
                        field.SetValue(this, ((Core.Settings.Number)item).Value);
                        break;

                    case Core.Primitives.Enums.SettingsType.Text:
                        field.SetValue(this, ((Core.Settings.Text)item).Value);
                        break;

                    case Core.Primitives.Enums.SettingsType.Toggle:
                        field.SetValue(this, ((Core.Settings.Toggle)item).Value);
                        break;

                    case Core.Primitives.Enums.SettingsType.Option:
                        // Writes the chosen text itself, for example "6" into the string field
                        // BaseNumber.
                        field.SetValue(this, ((Core.Settings.Option)item).Value);
                        break;

                    case Core.Primitives.Enums.SettingsType.FileBrowser:
                        field.SetValue(this, ((Core.Settings.FileBrowser)item).Value);
                        break;

                    case Core.Primitives.Enums.SettingsType.TextArea:
                        field.SetValue(this, ((Core.Settings.TextArea)item).Value);
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Method for populating the user interface settings with the current properties of this class.
        /// </summary>
        public void UpdateUISettings()
        {
            // Calling this before LoadFromUISettings pushes the field initializers into the UI,
            // for example CPSpeed 0 over the item default 0.15. GetFields() with no arguments
            // returns public instance and static fields, which includes the public constants, but
            // not the protected _settings.
            System.Reflection.FieldInfo[] fields = GetType().GetFields();

            foreach (System.Reflection.FieldInfo field in fields)
            {
                object? value = field.GetValue(this);
                // Find returns the first item whose Field equals the field name, or null. This is
                // how the Fundamentals and AdvancedSettings constants reach the Tab items, which
                // change only if their GUIType is a handled case.
                Core.Interfaces.ISettingsItem? settingsItem = _settings.Find(e => e.Field == field.Name.ToString());

                // Fields with no item, such as the three version constants, are skipped.
                if (settingsItem == null) continue;

                switch (settingsItem.GUIType)
                {
                    // The unboxing to float succeeds because every field bound to a Number item is
                    // declared float.
                    case Core.Primitives.Enums.SettingsType.Number:
                        ((Core.Settings.Number)settingsItem).Value = (float)value!;
                        break;

                    case Core.Primitives.Enums.SettingsType.Text:
                        ((Core.Settings.Text)settingsItem).Value = (string)value!;
                        break;

                    case Core.Primitives.Enums.SettingsType.Toggle:
                        ((Core.Settings.Toggle)settingsItem).Value = (bool)value!;
                        break;

                    // Writes the field text even if it is not among the item's Options, since no
                    // check is made here.
                    case Core.Primitives.Enums.SettingsType.Option:
                        ((Core.Settings.Option)settingsItem).Value = (string)value!;
                        break;

                    case Core.Primitives.Enums.SettingsType.FileBrowser:
                        ((Core.Settings.FileBrowser)settingsItem).Value = (string)value!;
                        break;

                    case Core.Primitives.Enums.SettingsType.TextArea:
                        ((Core.Settings.TextArea)settingsItem).Value = (string)value!;
                        break;

                    default:
                        break;
                }
            }
        }

        #endregion Functions

        #region Properties

        /// <summary>
        /// Returns the live list rather than a copy, so edits made through it are what
        /// LoadFromUISettings later reads. ConstructSettings replaces the list, after which a
        /// reference taken earlier no longer follows it.
        /// </summary>
        public List<Core.Interfaces.ISettingsItem> Settings => _settings;

        #endregion Properties
    }
}
