/*
 * Keeps the NEURA realtime driver's user settings as public fields next to a list of UI widgets
 * that the constructor builds. LoadFromUISettings copies each widget's value into the public field
 * whose name equals the widget's Field, looked up by reflection, and UpdateUISettings copies the
 * fields back into the widgets. Both mappings walk the widget list, so it must exist before either
 * runs. Tabs and group markers have no matching field and are skipped. The driver calls
 * LoadFromUISettings at the start of each AddTask, so widget edits take effect on the next task.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;
using System.Collections.Generic;
using System.Reflection;

namespace ZENTANOR.Library.Drivers.NEURA
{
    /// <summary>
    /// User settings of the NEURA_RT driver.
    /// </summary>
    public class NEURA_RT_Settings : IRobotDriverSettings
    {
        /// <summary>
        /// Constructor: initialize the widgets shown in the user interface.
        /// </summary>
        public NEURA_RT_Settings()
        {
            // Must run here: both mapping methods enumerate _settings, and a foreach over a null
            // list throws NullReferenceException.
            ConstructSettings();
        }

        /// <summary>
        /// IP address and port of the NeuraPy socket interface of the robot controller.
        /// </summary>
        public string IPAddress = string.Empty;
        /// <summary>
        /// Both stay empty until LoadFromUISettings copies in the Text widgets' values. They are
        /// strings because UpdateUISettings casts Text-backed fields with (string). The driver
        /// compares them with the last connected endpoint to decide whether to restart the link.
        /// </summary>
        public string Port = string.Empty;

        /// <summary>
        /// In m/sec, per its widget. UpdateUISettings unboxes Number-backed fields with (float), so
        /// changing this field to another numeric type would make that cast throw
        /// InvalidCastException.
        /// </summary>
        public float CPSpeed;

        /// <summary>
        /// Maximum rotational speed of the tool in rad/sec for continuous path motions.
        /// Zero leaves the choice to the controller.
        /// </summary>
        public float CPRotationSpeed;

        /// <summary>
        /// In percent, per its widget. The driver passes it with CPSpeed into task post processing
        /// as the default speeds.
        /// </summary>
        public float PTPSpeed;

        /// <summary>
        /// CP acceleration is in m/sec², and PTP acceleration is in percent of the maximum, per
        /// their widget tooltips.
        /// </summary>
        public float CPAcceleration;
        public float PTPAcceleration;

        /// <summary>
        /// The driver passes this flag together with CPTargetsPerCall into the NEURA_BlendRule on
        /// the solver settings.
        /// </summary>
        public bool Blending;

        /// <summary>
        /// In meters. Its tooltip states that 0 selects dynamic, velocity-based blending instead of
        /// a fixed radius.
        /// </summary>
        public float BlendingRadius;

        /// <summary>
        /// Maximum number of CP targets streamed per move_composite request; larger toolpaths are
        /// split into several requests. Zero sends one call per motion group.
        /// </summary>
        public float CPTargetsPerCall;

        /// <summary>
        /// Interval in milliseconds between polls of the actual robot state for the live display.
        /// </summary>
        public float FeedbackInterval;

        /// <summary>
        /// Selected streaming mode, one of the StreamingModes.
        /// </summary>
        public string StreamingMode = StreamingModes.Aborting;

        /// <summary>
        /// Switch the robot to Automatic mode before streaming motion commands.
        /// </summary>
        public bool AutoMode;

        /// <summary>
        /// Holds one of the three Option strings from the Advanced Settings tab as entered. The
        /// driver copies it unchanged into the solver settings.
        /// </summary>
        public string CollisionChecking = string.Empty;

        /// <summary>
        /// Filled only by ConstructSettings. Tab, StartGroup and EndGroup entries sit between the
        /// value widgets in this list.
        /// </summary>
        private List<ISettingsItem> _settings;

        /// <summary>
        /// How new tasks enter the command stream.
        /// </summary>
        public StreamingMode Mode => StreamingModes.Parse(StreamingMode, false, true);

        /// <summary>
        /// Exposes the same list instance, so widget edits made through it are exactly what the
        /// next LoadFromUISettings reads.
        /// </summary>
        public List<ISettingsItem> Settings => _settings;

        /// <summary>
        /// Map the user interface settings into this container.
        /// </summary>
        public void LoadFromUISettings()
        {
            foreach (var item in _settings)
            {
                // GetField with no binding flags finds only public fields, so a Field name such as
                // "Fundamentals" or "AdvancedSettings" returns null. Private members and
                // properties are never targets.
                FieldInfo targetField = GetType().GetField(item.Field);
                if (targetField == null) continue;

                // Each case casts the item to its widget class and stores the boxed value. Item
                // types with no case here, such as tabs and groups, leave every field unchanged.
                switch (item.GUIType)
                {
                    case SettingsType.Number:
                        targetField.SetValue(this, ((Number)item).Value);
                        break;
                    case SettingsType.Text:
                        targetField.SetValue(this, ((Text)item).Value);
                        break;
                    case SettingsType.Toggle:
                        targetField.SetValue(this, ((Toggle)item).Value);
                        break;
                    case SettingsType.Option:
                        targetField.SetValue(this, ((Option)item).Value);
                        break;
                    case SettingsType.FileBrowser:
                        targetField.SetValue(this, ((FileBrowser)item).Value);
                        break;
                    case SettingsType.TextArea:
                        targetField.SetValue(this, ((TextArea)item).Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Map this container back into the user interface settings.
        /// </summary>
        public void UpdateUISettings()
        {
            // GetFields with no flags lists public fields only, so the private _settings list and
            // the computed properties are never mapped back.
            foreach (FieldInfo field in GetType().GetFields())
            {
                object value = field.GetValue(this);
                // Find returns the first widget with this Field, so if two widgets shared a Field,
                // only the first would be updated.
                ISettingsItem uiSetting = _settings.Find(s => s.Field == field.Name);
                // Skips any public field that has no widget, leaving it out of the UI.
                if (uiSetting == null) continue;

                switch (uiSetting.GUIType)
                {
                    case SettingsType.Number:
                        ((Number)uiSetting).Value = (float)value;
                        break;
                    case SettingsType.Text:
                        ((Text)uiSetting).Value = (string)value;
                        break;
                    case SettingsType.Toggle:
                        ((Toggle)uiSetting).Value = (bool)value;
                        break;
                    case SettingsType.Option:
                        ((Option)uiSetting).Value = (string)value;
                        break;
                    case SettingsType.FileBrowser:
                        ((FileBrowser)uiSetting).Value = (string)value;
                        break;
                    case SettingsType.TextArea:
                        ((TextArea)uiSetting).Value = (string)value;
                        break;
                }
            }
        }

        /// <summary>
        /// Construct the settings UI widgets.
        /// </summary>
        public void ConstructSettings()
        {
            // A fresh list, so calling this again discards any values edited in the earlier
            // widgets and restores the defaults.
            _settings = new List<ISettingsItem>();

            // The Field here names no settings field, so both mapping loops pass over this tab.
            _settings.Add(new Tab()
            {
                Field = "Fundamentals",
                Label = "Fundamentals",
                Tooltip = "Basic NEURA settings."
            });

            // Its Value becomes IPAddress only when LoadFromUISettings runs; until then the field
            // stays empty.
            _settings.Add(new Text()
            {
                Field = "IPAddress",
                Label = "IP Address",
                Tooltip = "Sets the IP address of the robot control box running the NeuraPy server. By default 192.168.2.13.",
                Value = "192.168.2.13",
                Unit = ""
            });

            _settings.Add(new Text()
            {
                Field = "Port",
                Label = "Port",
                Tooltip = "Sets the port of the NeuraPy socket interface. By default 65432.",
                Value = "65432",
                Unit = ""
            });

            // Group markers carry no Field or value. They only bracket the widgets up to the
            // matching EndGroup.
            _settings.Add(new StartGroup()
            {
                Label = "Speed",
                Tooltip = "Robot speed and acceleration defaults."
            });

            _settings.Add(new Number()
            {
                Field = "CPSpeed",
                Label = "Default CP speed",
                Tooltip = "Sets the speed for continuous path motions in meters/second.",
                Value = 0.15f,
                Unit = "m/sec"
            });

            // The default equals the controller default named in the tooltip, so 0.5 and 0 both
            // give 0.5 rad/sec.
            _settings.Add(new Number()
            {
                Field = "CPRotationSpeed",
                Label = "CP Rotation Speed",
                Tooltip = "Sets the rotational speed for continuous path motions in radians/second. Segments that mostly reorient the tool are paced by this limit rather than the CP speed. Set to 0 to leave the choice to the controller (NeuraPy default: 0.5 rad/sec).",
                Value = 0.5f,
                Unit = "rad/sec"
            });

            // 10 means 10 percent of the maximum PTP speed.
            _settings.Add(new Number()
            {
                Field = "PTPSpeed",
                Label = "Default PTP speed",
                Tooltip = "Sets the speed for Point-To-Point motions in percent.",
                Value = 10f,
                Unit = "%"
            });

            _settings.Add(new Number()
            {
                Field = "CPAcceleration",
                Label = "CP Acceleration",
                Tooltip = "Sets the acceleration for continuous path motions in m/sec².",
                Value = 0.25f,
                Unit = "m/sec²"
            });

            _settings.Add(new Number()
            {
                Field = "PTPAcceleration",
                Label = "PTP Acceleration",
                Tooltip = "Sets the acceleration for Point-To-Point motions in percent of the maximum.",
                Value = 25f,
                Unit = "%"
            });

            // Closes the Speed group opened above. Each StartGroup in this method is followed by
            // one EndGroup.
            _settings.Add(new EndGroup());

            _settings.Add(new StartGroup()
            {
                Label = "Motion",
                Tooltip = "Motion planning options."
            });

            // Per the tooltip, groups with empty or FINE interpolation still stop at every point
            // even when this toggle is on.
            _settings.Add(new Toggle()
            {
                Field = "Blending",
                Label = "Blending",
                Tooltip = "If enabled, motion groups whose interpolation asks for blending (anything but empty or FINE) blend between targets; the other groups stop at every point.",
                Value = true
            });

            // The 0.01 m default is a fixed 1 cm radius. Setting 0 switches to velocity-based
            // blending.
            _settings.Add(new Number()
            {
                Field = "BlendingRadius",
                Label = "Blending Radius",
                Tooltip = "Sets the blending radius for continuous path motions in meters. Set to 0 to use dynamic (velocity-based) blending.",
                Value = 0.01f,
                Unit = "m"
            });

            // Stored as a float like the other Number fields, although it counts poses. With 250,
            // a group of 600 targets needs at least three move_composite calls.
            _settings.Add(new Number()
            {
                Field = "CPTargetsPerCall",
                Label = "CP Targets per Call",
                Tooltip = "Splits large toolpaths into several move_composite calls of at most this many poses. The NeuraPy socket server only accepts a limited request size and resets the connection above it; the robot pauses briefly between calls. Set to 0 to always send one call per motion group.",
                Value = 250f,
                Unit = "targets"
            });

            // The option strings are the StreamingModes constants, so the Mode property can parse
            // whichever one is stored in StreamingMode.
            _settings.Add(new Option()
            {
                Field = "StreamingMode",
                Label = "Streaming Mode",
                Tooltip = "How tasks reach the robot.<br/>" +
                    "Default (Aborting): a new task stops the running motion and replaces whatever is still queued.<br/>" +
                    "Servoing: the task's last Cartesian PTP target is streamed via the servo interface (movelinear_online): the robot " +
                    "continuously moves toward the most recent target and re-plans on the fly when it changes — ideal for live target " +
                    "following from Grasshopper. The first target of a session, and any change of the commanded posture, first runs a " +
                    "real PTP to the solver's joint solution so servoing starts in the commanded posture. The target's PTP speed " +
                    "percentage scales the servo speed (100 % = 2 m/sec); rotation is paced by the CP Rotation Speed. Joint-space, LIN " +
                    "and circular targets are not executed in this mode.",
                Value = StreamingModes.Aborting,
                UseDropDown = true,
                Options = new List<string> { StreamingModes.Aborting, StreamingModes.Servoing }
            });

            _settings.Add(new EndGroup());

            _settings.Add(new StartGroup()
            {
                Label = "Connection",
                Tooltip = "Connection and feedback options."
            });

            // Besides polling, the driver derives the maximum accepted age of a live pose from
            // this value through LivePose.MaxAgeMs.
            _settings.Add(new Number()
            {
                Field = "FeedbackInterval",
                Label = "Feedback Interval",
                Tooltip = "Interval in milliseconds between polls of the actual robot position for the live display.",
                Value = 50f,
                Unit = "ms"
            });

            // Defaults to on, so unless the user clears it, the robot is switched to Automatic
            // mode before streaming.
            _settings.Add(new Toggle()
            {
                Field = "AutoMode",
                Label = "Switch to Automatic Mode",
                Tooltip = "If enabled, the robot is switched to Automatic mode before motion commands are streamed.",
                Value = true
            });

            _settings.Add(new EndGroup());

            // Starts the second tab. The Collision Checking option after it belongs to this tab.
            _settings.Add(new Tab()
            {
                Field = "AdvancedSettings",
                Label = "Advanced Settings",
                Tooltip = "Advanced NEURA settings"
            });

            // The chosen option string is stored verbatim, and "Disabled" is the default.
            _settings.Add(new Option()
            {
                Field = "CollisionChecking",
                Label = "Collision Checking",
                Tooltip = "Sets the strategy for collision checking. Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
                Value = "Disabled",
                UseDropDown = true,
                Options = new List<string> { "Disabled", "Check Programmed", "Check Programmed and Interpolated" }
            });
        }

    }
}
