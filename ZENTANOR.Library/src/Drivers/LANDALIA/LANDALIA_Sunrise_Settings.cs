/*
 * Keeps the LANDALIA Sunrise settings in two forms: a list of UI items built in ConstructSettings,
 * and public fields that other code reads. The constructor builds only the items with their shown
 * defaults. LoadFromUISettings copies each item's Value into the field its Field names, using
 * reflection, and UpdateUISettings copies the fields back into the items, so the two forms agree
 * only right after one of these calls. After loading, a legacy combined execution mode such as
 * "Online: Queue" is split into plain Online plus a streaming mode, and the pair is pushed back to
 * the items. ModeOf folds the two mode strings into one of four mode constants.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;
using ZENTANOR.Library.Drivers;
using ZENTANOR_Tab = ZENTANOR.Core.Settings.Tab;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    /// <summary>
    /// Each field's type must match its item kind: float for Number, bool for Toggle, and string
    /// for Text, Option and FileBrowser. Both copy methods set or cast by the exact type, so a
    /// mismatch throws at load or update time.
    /// </summary>
    public class LANDALIA_Sunrise_Settings : IRobotDriverSettings
    {
        /// <summary>
        /// Built in the constructor; the items' Field names must match public field names here,
        /// since loading and updating map them through reflection.
        /// </summary>
        List<ISettingsItem> _settings;

        /// <summary>
        /// These texts are both the option values shown and the values stored, so changing one
        /// breaks saved settings holding the old text.
        /// </summary>
        public const string OutputFormatXml = "Sunrise XML (ZENTANOR Java library)";
        public const string OutputFormatFrames = "Sunrise Workbench Frames";

        /// <summary>
        /// The execution modes. Program File generates the program and (optionally) saves it,
        /// for running on the controller with the ZENTANOR_RunXML application; the Online modes talk
        /// to the ZENTANOR_RunOnline application over TCP and differ in what one task does on the
        /// wire — a complete program the controller runs, or a target the robot follows with a
        /// servo motion.
        /// </summary>
        public const string ModeProgramFile = "Program File";
        /// <summary>
        /// The only online value now offered; the three combined "Online: ..." values are kept to
        /// recognise and map older stored settings.
        /// </summary>
        public const string ModeOnline = "Online";
        /// <summary>
        /// Each legacy value contains ModeOnline, so ModeOf passes its first test for all three and
        /// then matches them by their keyword.
        /// </summary>
        public const string ModeRunProgram = "Online: Run Program";
        public const string ModeFollowTarget = "Online: Follow Target";
        public const string ModeQueueProgram = "Online: Queue";

        /// <summary>
        /// Combines the execution mode and the streaming mode into one mode value; the legacy
        /// combined execution modes are recognised as well.
        /// </summary>
        public static string ModeOf(string executionMode, string streamingMode)
        {
            // Any execution mode not mentioning Online, including null or empty, means Program
            // File.
            if (executionMode == null || !executionMode.Contains(ModeOnline, System.StringComparison.OrdinalIgnoreCase))
                return ModeProgramFile;
            // Legacy combined values are tested before the streaming mode, so they decide the mode
            // on their own.
            if (executionMode.Contains("Follow", System.StringComparison.OrdinalIgnoreCase))
                return ModeFollowTarget;
            // Tested after Follow, so a value holding both words maps to Follow Target. For
            // example, "Online: Run Program" passes the Online test, fails the Follow test and
            // returns here.
            if (executionMode.Contains("Run Program", System.StringComparison.OrdinalIgnoreCase))
                return ModeRunProgram;
            // The match ignores case, so "online: queue" also returns ModeQueueProgram without the
            // streaming mode being read.
            if (executionMode.Contains("Queue", System.StringComparison.OrdinalIgnoreCase))
                return ModeQueueProgram;
            // Anything the parser does not map to Queue or Servoing, Aborting included, ends as
            // Run Program.
            ZENTANOR.Library.Drivers.StreamingMode parsed = StreamingModes.Parse(streamingMode, true, true);
            // Only reached for an Online value with none of the legacy keywords, plain Online
            // among them; from here the streaming mode alone decides the result.
            if (parsed == ZENTANOR.Library.Drivers.StreamingMode.Queue)
                return ModeQueueProgram;
            if (parsed == ZENTANOR.Library.Drivers.StreamingMode.Servoing)
                return ModeFollowTarget;
            // For example, ModeOf("Online", StreamingModes.Aborting), or a streaming mode the
            // parser maps to neither Queue nor Servoing, returns ModeRunProgram.
            return ModeRunProgram;
        }

        /// <summary>
        /// These initial values are not the UI defaults. Until LoadFromUISettings runs, the fields
        /// keep them: empty strings, false and zeros.
        /// </summary>
        public bool SaveFile = false;
        public string ProgramName = string.Empty;
        public string SaveFolder = string.Empty;
        /// <summary>
        /// Empty until loaded. After loading it holds one of the two OutputFormat constants, or
        /// whatever text was stored for the item.
        /// </summary>
        public string OutputFormat = string.Empty;
        /// <summary>
        /// After loading it holds one of the nine Initial Posture option texts, "None" or a
        /// three-digit bit string; "010" is the shown default.
        /// </summary>
        public string StatusTurn = string.Empty;
        /// <summary>
        /// While still empty, ModeOf treats it as Program File and NormalizeLegacyExecutionMode
        /// leaves it alone.
        /// </summary>
        public string ExecutionMode = string.Empty; // Program File / Online
        /// <summary>
        /// Starts at Aborting, matching the dropdown's default value.
        /// </summary>
        public string StreamingMode = StreamingModes.Aborting; // Online only: how a task is sent
        /// <summary>
        /// A float because every Number item is read and written as float through reflection.
        /// </summary>
        public float MaxQueueDepth = 96f; // Online + Queue only: the most tasks the queue holds
        /// <summary>
        /// Empty until loaded; the item's shown default reaches it only through LoadFromUISettings.
        /// </summary>
        public string RobotIP = string.Empty; // Online only
        /// <summary>
        /// Holds one of the three Collision Checking option texts after loading; "Disabled" is the
        /// default.
        /// </summary>
        public string CollisionChecking = string.Empty;
        /// <summary>
        /// All six speed fields stay 0 until loaded. The UI defaults are 0.1 m/s and 10 % for
        /// speed, 1 m/s² and 100 % for acceleration, and 4 mm and 50 mm for blending.
        /// </summary>
        public float CPSpeed = 0;
        public float PTPSpeed = 0;
        public float CPAcceleration = 0;
        public float PTPAcceleration = 0;
        public float CPBlending = 0;
        public float PTPBlending = 0;
        /// <summary>
        /// BaseX to BaseZ are in mm and BaseA to BaseC in degrees. All six default to 0 in the UI
        /// as well.
        /// </summary>
        public float BaseX = 0;
        public float BaseY = 0;
        public float BaseZ = 0;
        public float BaseA = 0;
        public float BaseB = 0;
        public float BaseC = 0;
        /// <summary>
        /// The seven start axes in degrees. Their UI defaults are 0, 30, 0, -60, 0, 90 and 0, which
        /// differ from these zero initialisers until loading.
        /// </summary>
        public float AxisStartA1 = 0;
        public float AxisStartA2 = 0;
        public float AxisStartA3 = 0;
        public float AxisStartA4 = 0;
        public float AxisStartA5 = 0;
        public float AxisStartA6 = 0;
        public float AxisStartA7 = 0;
        /// <summary>
        /// Held as float for the same reason; the dropdown default is 30000.
        /// </summary>
        public float RobotPort = 0;

        /// <summary>
        /// Returns the same list instance each time, so item values a caller edits are what
        /// LoadFromUISettings later reads.
        /// </summary>
        public List<ISettingsItem> Settings
        {
            get { return _settings; }
        }


        /// <summary>
        /// Builds only the items. The fields stay at their initialisers until LoadFromUISettings is
        /// called.
        /// </summary>
        public LANDALIA_Sunrise_Settings()
        {
            ConstructSettings();
        }


        /// <summary>
        /// The order of the Add calls is the order the items appear in, and each StartGroup is
        /// closed by the next EndGroup. Calling this again replaces the list with fresh defaults,
        /// discarding any edited item values, but leaves the fields unchanged.
        /// </summary>
        public void ConstructSettings()
        {
            var settings = new List<ISettingsItem>();

            // "Fundamentals" names no field of this class, so UpdateUISettings never finds a field
            // to match this item.
            settings.Add(new ZENTANOR_Tab()
            {
                Field = "Fundamentals",
                Label = "Fundamentals",
                Tooltip = "Basic LANDALIA Sunrise settings."
            });

            settings.Add(new StartGroup()
            {
                Label = "Execution",
                Tooltip = "Where the program goes: a file for the ZENTANOR_RunXML application, or over TCP to a robot running the ZENTANOR_RunOnline application of the ZENTANOR Sunrise Java library — either as a complete program that the controller plans and runs (like ABB RWS), or as a live target the robot follows with a servo motion (the Streaming Mode)."
            });

            // Offers only Program File and Online; the legacy combined values are not among the
            // options and are rewritten by NormalizeLegacyExecutionMode after loading.
            settings.Add(new Option()
            {
                Field = nameof(ExecutionMode),
                Label = "Execution Mode",
                Tooltip = "Program File: the program is only generated (and saved when Save File is on); run it on the controller with ZENTANOR_RunXML.<br/>&#010;Online: ZENTANOR connects to the ZENTANOR_RunOnline application on the robot (Robot IP / Robot Port) and sends every executed task as the Streaming Mode says. The robot's live position, its progress and messages are shown in ZENTANOR.",
                Value = ModeProgramFile,
                UseDropDown = true,
                Options = new List<string>()
                {
                    ModeProgramFile,
                    ModeOnline
                }
            });

            settings.Add(new EndGroup());

            // The label is the ModeOnline constant itself, and visibility is keyed on the exact
            // ModeOnline text in ExecutionMode, so changing that constant changes both.
            settings.Add(new StartGroup()
            {
                Label = ModeOnline,
                Tooltip = "How an online task reaches the robot, and where the robot is.",
                VisibleWhenField = nameof(ExecutionMode),
                VisibleWhenValue = ModeOnline
            });

            // The default here equals the field initialiser for StreamingMode, so the field and
            // the item agree even before loading.
            settings.Add(new Option()
            {
                Field = nameof(StreamingMode),
                Label = "Streaming Mode",
                Tooltip = "Default (Aborting): every executed task is sent as a complete program, which replaces the running one — the controller plans and blends it like a file program. The program file is still generated.<br/>&#010;Queue: every executed task is a complete program appended behind the ones queued. A program is sent once the one before it has finished (the controller's PROGRAM,FINISHED) and only while the robot stands where it was planned to start (the end of the program before it); a program the controller refuses, cancels or fails drops the queued ones, as does a lost link. The robot stops between programs. A task added to an empty queue while the controller runs a program outside the queue is rejected: ZENTANOR knows where its own programs end, not where that one does; send it once that program has finished. A task beyond Max Queue Depth is rejected without being simulated, so a depth of 1 refuses every task while a program runs. The Reset variable drops the programs not yet sent; Run false stops everything.<br/>&#010;Servoing: ZENTANOR sends the task's last target - a PTP or an axis motion - with its simulated joint solution whenever it changes, and the robot follows it continuously with a SmartServo motion in joint space (LANDALIA SmartServo option required): the posture is the simulated one and nothing is planned on the controller; the target's PTP speed is the servo velocity. A task ending with a LIN, circular or spline target is refused. Compliance set on the target is applied to the servo motion.",
                Value = StreamingModes.Aborting,
                UseDropDown = true,
                Options = new List<string>()
                {
                    StreamingModes.Aborting,
                    StreamingModes.Queue,
                    StreamingModes.Servoing
                }
            });

            settings.Add(new Text()
            {
                Field = nameof(RobotIP),
                Label = "Robot IP",
                Tooltip = "IP address (or host name) of the Sunrise controller running ZENTANOR_RunOnline. Only used by the online execution modes; ZENTANOR connects when a task is processed and reconnects on its own while the mode stays online, so the robot may be started before or after ZENTANOR.",
                Value = "172.31.1.147",
                Unit = ""
            });

            // The Value here is the shown default; it reaches the field only through
            // LoadFromUISettings.
            settings.Add(new Number()
            {
                Field = nameof(RobotPort),
                Label = "Robot Port",
                Tooltip = "TCP port ZENTANOR_RunOnline listens on (LISTEN_PORT in the application, 30000 by default).",
                Value = 30000,
                Unit = ""
            });

            // Closes the Online group, so Robot IP and Robot Port are shown only with it.
            settings.Add(new EndGroup());

            // Keyed on StreamingMode alone, not on ExecutionMode.
            settings.Add(new StartGroup()
            {
                Label = "Queue",
                Tooltip = "Queue mode settings.",
                VisibleWhenField = nameof(StreamingMode),
                VisibleWhenValue = StreamingModes.Queue
            });

            // Visible only when the streaming mode is Queue, yet the field is loaded in every
            // mode.
            settings.Add(new Number()
            {
                Field = nameof(MaxQueueDepth),
                Label = "Max Queue Depth",
                Tooltip = "The most tasks the queue holds, the executing one included (the Sunrise Queue Depth variable); a program the controller runs outside the queue counts as one. A task that would exceed it is rejected without being simulated. 1 refuses every task while a program runs.",
                Value = 96,
                Unit = "tasks"
            });

            // Closes the Queue group, which holds only Max Queue Depth.
            settings.Add(new EndGroup());

            settings.Add(new StartGroup()
            {
                Label = "File Output",
                Tooltip = "How and where to save the generated program."
            });

            // Stored unchanged in ProgramName; nothing here checks the name for empty or special
            // characters.
            settings.Add(new Text()
            {
                Field = nameof(ProgramName),
                Label = "Program Name",
                Tooltip = "Sets the file name of the generated XML program. Avoid special or empty characters.",
                Value = "zentanor_project",
                Unit = ""
            });

            // A Toggle item, so it pairs with the bool field SaveFile; UpdateUISettings casts the
            // field value to bool.
            settings.Add(new Toggle()
            {
                Field = nameof(SaveFile),
                Label = "Save File",
                Tooltip = "If enabled, ZENTANOR will save the XML file to the given directory.",
                Value = false
            });

            // The default folder is looked up each time ConstructSettings runs, so it follows the
            // current user's desktop at that moment.
            settings.Add(new FileBrowser()
            {
                Field = nameof(SaveFolder),
                Label = "Save Folder",
                Tooltip = "Sets the directory where the XML file will be saved.",
                Value = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                SelectFolder = true
            });

            // The stored value is the full option text, which is why OutputFormatXml and
            // OutputFormatFrames must not change.
            settings.Add(new Option()
            {
                Field = nameof(OutputFormat),
                Label = "Code Output Format",
                Tooltip = "Sunrise XML: the ZENTANOR program file (format version 2: one element per command, mm, degrees, mm/s, percent) run by the ZENTANOR_RunXML application of the ZENTANOR Sunrise Java library on the controller. Sunrise Workbench Frames: a RoboticsAPI.data.xml frame list (LIN and PTP targets with their redundancy data) to import into Sunrise Workbench. The online execution modes always send the Sunrise XML program, whatever the file format.",
                Value = OutputFormatXml,
                UseDropDown = true,
                Options = new List<string>()
                {
                    OutputFormatXml,
                    OutputFormatFrames
                }
            });

            settings.Add(new EndGroup());

            // The Speed group holds six Number items, so all six fields it loads are floats.
            settings.Add(new StartGroup()
            {
                Label = "Speed",
                Tooltip = "Robot speed, acceleration and blending (written into the ZENTANOR_Settings block of the XML)."
            });

            // Entered in m/s; the SETTINGS line multiplies it by 1000 to mm/s.
            settings.Add(new Number()
            {
                Field = nameof(CPSpeed),
                Label = "Default CP speed",
                Tooltip = "Sets the speed for continuous path motions in meters/second.",
                Value = 0.1f,
                Unit = "m/sec"
            });

            // Unlike CP speed, this value is a percentage and needs no unit conversion here.
            settings.Add(new Number()
            {
                Field = nameof(PTPSpeed),
                Label = "Default PTP speed",
                Tooltip = "Sets the speed for Point-To-Point motions in percent of the maximum joint speed.",
                Value = 10f,
                Unit = "%"
            });

            // Entered in m/s²; the SETTINGS line multiplies it by 1000 to mm/s².
            settings.Add(new Number()
            {
                Field = nameof(CPAcceleration),
                Label = "CP Acceleration",
                Tooltip = "Sets the acceleration for continuous path motions in m/sec² (written into the program as mm/s², Sunrise's setCartAcceleration).",
                Value = 1f,
                Unit = "m/sec²"
            });

            // Also a percentage, in line with PTP speed.
            settings.Add(new Number()
            {
                Field = nameof(PTPAcceleration),
                Label = "PTP Acceleration",
                Tooltip = "Sets the acceleration for Point-To-Point motions in percent of the maximum (setJointAccelerationRel).",
                Value = 100f,
                Unit = "%"
            });

            // Both blending values are in mm and default to different distances: 4 for CP and 50
            // for PTP.
            settings.Add(new Number()
            {
                Field = nameof(CPBlending),
                Label = "CP Blending",
                Tooltip = "Cartesian blending distance for continuous path motions that blend, i.e. whose interpolation is neither empty nor FINE (Settings/Blending cartesian, setBlendingCart). 0 stops at every target.",
                Value = 4f,
                Unit = "mm"
            });

            settings.Add(new Number()
            {
                Field = nameof(PTPBlending),
                Label = "PTP Blending",
                Tooltip = "Cartesian blending distance for PTP and AXIS motions that blend, i.e. whose interpolation is neither empty nor FINE (Settings/Blending ptp, setBlendingCart). 0 stops at every target.",
                Value = 50f,
                Unit = "mm"
            });

            settings.Add(new EndGroup());

            // With every item at its default of 0, the base has no offset and no rotation.
            settings.Add(new StartGroup()
            {
                Label = "Base",
                Tooltip = "Program base: every target is written relative to this frame (Settings/Base in the program, the SETTINGS message in follow-target mode; the Java application's BASE_FRAME has to be the same frame). Only used when the robot definition carries no base of its own."
            });

            // Each base item maps one-to-one onto a float field of the same name.
            settings.Add(new Number()
            {
                Field = nameof(BaseX),
                Label = "Base X",
                Tooltip = "Base X position.",
                Value = 0f,
                Unit = "mm"
            });

            settings.Add(new Number()
            {
                Field = nameof(BaseY),
                Label = "Base Y",
                Tooltip = "Base Y position.",
                Value = 0f,
                Unit = "mm"
            });

            settings.Add(new Number()
            {
                Field = nameof(BaseZ),
                Label = "Base Z",
                Tooltip = "Base Z position.",
                Value = 0f,
                Unit = "mm"
            });

            settings.Add(new Number()
            {
                Field = nameof(BaseA),
                Label = "Base A",
                Tooltip = "Base A rotation.",
                Value = 0f,
                Unit = "°"
            });

            settings.Add(new Number()
            {
                Field = nameof(BaseB),
                Label = "Base B",
                Tooltip = "Base B rotation.",
                Value = 0f,
                Unit = "°"
            });

            settings.Add(new Number()
            {
                Field = nameof(BaseC),
                Label = "Base C",
                Tooltip = "Base C rotation.",
                Value = 0f,
                Unit = "°"
            });

            settings.Add(new EndGroup());

            // This group also holds the Initial Posture option, since its EndGroup comes only
            // after StatusTurn.
            settings.Add(new StartGroup()
            {
                Label = "Start Position",
                Tooltip = "Axis values of the start position, added as the first AXIS motion of the program."
            });

            // Seven items, A1 to A7, one per field AxisStartA1 to AxisStartA7.
            settings.Add(new Number()
            {
                Field = nameof(AxisStartA1),
                Label = "Start A1",
                Tooltip = "Start position of axis A1.",
                Value = 0f,
                Unit = "°"
            });

            settings.Add(new Number()
            {
                Field = nameof(AxisStartA2),
                Label = "Start A2",
                Tooltip = "Start position of axis A2.",
                Value = 30f,
                Unit = "°"
            });

            // Defaults to 0 like A1, A5 and A7; only A2, A4 and A6 have non-zero start defaults.
            settings.Add(new Number()
            {
                Field = nameof(AxisStartA3),
                Label = "Start A3",
                Tooltip = "Start position of axis A3 (the redundant axis).",
                Value = 0f,
                Unit = "°"
            });

            settings.Add(new Number()
            {
                Field = nameof(AxisStartA4),
                Label = "Start A4",
                Tooltip = "Start position of axis A4.",
                Value = -60f,
                Unit = "°"
            });

            settings.Add(new Number()
            {
                Field = nameof(AxisStartA5),
                Label = "Start A5",
                Tooltip = "Start position of axis A5.",
                Value = 0f,
                Unit = "°"
            });

            settings.Add(new Number()
            {
                Field = nameof(AxisStartA6),
                Label = "Start A6",
                Tooltip = "Start position of axis A6.",
                Value = 90f,
                Unit = "°"
            });

            settings.Add(new Number()
            {
                Field = nameof(AxisStartA7),
                Label = "Start A7",
                Tooltip = "Start position of axis A7.",
                Value = 0f,
                Unit = "°"
            });


            // The values are three status bits as text; "None" is a value of its own, not a bit
            // pattern.
            settings.Add(new Option()
            {
                Field = nameof(StatusTurn),
                Label = "Initial Posture",
                Tooltip = "Sets the status of the initial Cartesian movement (LBR status bits: overhead / A4 &lt; 0 / A6 &lt; 0).<br/>&#010;If the initial position contains a status value (e.g. PTP) then this value is ignored.<br/>&#010;None: no PTP motion is added — the program still starts with a motion to the configured axis start position, and the posture follows implicitly from it.",
                Value = "010",
                UseDropDown = true,
                Options = new List<string>()
                {
                    "None",
                    "010",
                    "110",
                    "000",
                    "001",
                    "011",
                    "100",
                    "101",
                    "111"
                }
            });

            // Closes the Start Position group, including Initial Posture.
            settings.Add(new EndGroup());

            // Holds only the item supplied by SunriseJavaLibrary.
            settings.Add(new StartGroup()
            {
                Label = "Controller Software",
                Tooltip = "The Java library that runs ZENTANOR programs on the Sunrise controller — the counterpart of the program file (ZENTANOR_RunXML) and of the online execution modes (ZENTANOR_RunOnline)."
            });

            // Carries its own Field; it must name a field of this class or be of a GUI type the
            // switches skip, or loading fails.
            settings.Add(SunriseJavaLibrary.SettingsItem());

            // Closes the Controller Software group before the Advanced Settings tab begins.
            settings.Add(new EndGroup());

            // Like the first tab, its Field "AdvancedSettings" names no field of this class.
            settings.Add(new ZENTANOR_Tab()
            {
                Field = "AdvancedSettings",
                Label = "Advanced Settings",
                Tooltip = "Advanced LANDALIA Sunrise settings"
            });

            // The last item built, and the only one after the Advanced Settings tab.
            settings.Add(new Option()
            {
                Field = nameof(CollisionChecking),
                Label = "Collision Checking",
                Tooltip = "Sets the strategy for collision checking. Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
                Value = "Disabled",
                UseDropDown = true,
                Options = new List<string>()
                {
                    "Disabled",
                    "Check Programmed",
                    "Check Programmed and Interpolated"
                }
            });

            // The finished list replaces any earlier one in a single assignment.
            _settings = settings;
        }


        /// <summary>
        /// Returns true only when it rewrote the mode pair. A text that contains Online in another
        /// casing, such as "online", counts as well: it becomes "Online", and its streaming mode is
        /// re-derived through ModeOf. For example, "Online: Run Program" becomes Online with
        /// StreamingModes.Aborting.
        /// </summary>
        public bool NormalizeLegacyExecutionMode()
        {
            // Only a legacy combined value is rewritten; empty, plain Online and Program File
            // leave the settings untouched and return false.
            if (string.IsNullOrEmpty(ExecutionMode) || ExecutionMode == ModeOnline || !ExecutionMode.Contains(ModeOnline, StringComparison.OrdinalIgnoreCase))
                return false;
            // Computed from the old value before ExecutionMode is overwritten.
            string mode = ModeOf(ExecutionMode, StreamingMode);
            // From now on the stored value is the exact ModeOnline text that the Online group is
            // keyed on.
            ExecutionMode = ModeOnline;
            // Splits the legacy value into plain Online plus its streaming mode, e.g. "Online:
            // Queue" becomes Online with Queue.
            StreamingMode = mode == ModeFollowTarget
                ? StreamingModes.Servoing
                : mode == ModeQueueProgram
                    ? StreamingModes.Queue
                    : StreamingModes.Aborting;
            // The caller uses this result to decide whether the items need the new values.
            return true;
        }

        /// <summary>
        /// Copies every item's Value into the public field its Field names, then normalises a
        /// legacy mode. Items added to the list after construction are copied too, if their Field
        /// names a field of this class.
        /// </summary>
        public void LoadFromUISettings()
        {
            // Items are processed in list order; each one only writes its own field, so the order
            // does not change the result.
            foreach (ISettingsItem item in _settings)
            {
                // Looks up a field named after the item; tabs and group markers fall to the
                // default branch, so their null field is never used.
                FieldInfo field = GetType().GetField(item.Field);
                // The cast in each case relies on GUIType matching the item's actual class; a
                // mismatch throws InvalidCastException.
                switch (item.GUIType)
                {
                    case SettingsType.Number:
                        // FieldInfo.SetValue rejects a value the field's type cannot hold. This is
                        // why RobotPort and MaxQueueDepth are floats and not integers.
                        field.SetValue(this, ((Number)item).Value);
                        break;
                    case SettingsType.Text:
                        field.SetValue(this, ((Text)item).Value);
                        break;
                    case SettingsType.Toggle:
                        field.SetValue(this, ((Toggle)item).Value);
                        break;
                    // Stores the selected option text, so for example ExecutionMode receives
                    // "Program File" or "Online".
                    case SettingsType.Option:
                        field.SetValue(this, ((Option)item).Value);
                        break;
                    case SettingsType.FileBrowser:
                        field.SetValue(this, ((FileBrowser)item).Value);
                        break;
                    // None of the items built directly in ConstructSettings is a TextArea; this
                    // case handles any item of that kind in the list.
                    case SettingsType.TextArea:
                        field.SetValue(this, ((TextArea)item).Value);
                        break;
                    default: break;
                }
            }
            // Writes the rewritten mode values back so the UI shows the normalised pair.
            if (NormalizeLegacyExecutionMode())
                UpdateUISettings();
        }


        /// <summary>
        /// The reverse of LoadFromUISettings: each public instance field that has an item with the
        /// same Field name overwrites that item's Value.
        /// </summary>
        public void UpdateUISettings()
        {
            // Public instance fields only; the constants are static and skipped below.
            FieldInfo[] fields = GetType().GetFields();
            foreach (FieldInfo field in fields)
            {
                // Skips the const mode and format texts, which GetFields also returns because they
                // are public.
                if (!field.IsStatic)
                {
                    // The value comes back boxed and is unboxed below by the item's kind.
                    object value = field.GetValue(this);
                    // Fields without a matching item are left out, so not every public field must
                    // appear in the UI.
                    ISettingsItem item = _settings.Find(m => m.Field == field.Name.ToString());
                    // For duplicate Field names, Find returns only the first item, so later items
                    // with the same name are not updated.
                    if (item != null)
                    {
                        switch (item.GUIType)
                        {
                            // Unboxing with (float) works only when the field is declared float;
                            // an int field would throw InvalidCastException here.
                            case SettingsType.Number:
                                ((Number)item).Value = (float)value;
                                break;
                            case SettingsType.Text:
                                ((Text)item).Value = (string)value;
                                break;
                            // Unboxes to bool, matching the SaveFile field.
                            case SettingsType.Toggle:
                                ((Toggle)item).Value = (bool)value;
                                break;
                            // Writes the field's text back as the selected option, even if it is
                            // not one of the Options listed.
                            case SettingsType.Option:
                                ((Option)item).Value = (string)value;
                                break;
                            // Writes the folder path back unchanged.
                            case SettingsType.FileBrowser:
                                ((FileBrowser)item).Value = (string)value;
                                break;
                            case SettingsType.TextArea:
                                ((TextArea)item).Value = (string)value;
                                break;
                            default: break;
                        }
                    }
                }
            }
        }
    }
}
