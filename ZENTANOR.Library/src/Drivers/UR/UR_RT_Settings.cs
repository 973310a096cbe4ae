/*
 * Holds the settings of a realtime UR driver in two forms kept in step by name: public fields that
 * the driver reads, and a list of UI items (tabs, groups, numbers, texts, options) built by
 * ConstructSettings. LoadFromUISettings copies each item's value into the public field whose name
 * equals the item's Field, and UpdateUISettings copies the fields back into the items, both
 * through reflection. The constructor builds the items with their defaults but does not load them,
 * so fields without an initializer keep their type defaults, such as a CPSpeed of 0, until
 * LoadFromUISettings runs. The Settings property exposes the same item list, so values edited
 * there are what the next load picks up.
 */
using System.Collections.Generic;
using System.Reflection;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;

namespace ZENTANOR.Library.Drivers.UR
{
    public class UR_RT_Settings : IRobotDriverSettings
    {
        /// <summary>
        /// Set only by ConstructSettings, which the constructor calls, so the copy methods and the
        /// Settings property find a built list on any constructed instance.
        /// </summary>
        private List<ISettingsItem> _settings = null;
        /// <summary>
        /// Stays empty until LoadFromUISettings runs; the item's default address reaches this field
        /// only through that load.
        /// </summary>
        public string IPAddress = string.Empty;
        public string ScriptPort = string.Empty;
        public string RTDEPort = string.Empty;
        public string CollisionChecking = string.Empty;
        /// <summary>
        /// Starts at the same constant as the option's default, so StreamingMode and Mode already
        /// read the aborting mode before any load.
        /// </summary>
        public string StreamingMode = StreamingModes.Aborting;
        /// <summary>
        /// Must stay a float, because UpdateUISettings casts the value of every Number-bound field
        /// to float and that cast throws for any other type; 96 matches the item's default.
        /// </summary>
        public float MaxQueueDepth = 96;

        /// <summary>
        /// Default speed for continuous path motions in m/s.
        /// </summary>
        public float CPSpeed;
        /// <summary>
        /// Default Point-To-Point speed in rad/s (leading joint).
        /// </summary>
        public float PTPSpeed;
        /// <summary>
        /// Default tool acceleration for continuous path motions
        /// </summary>
        public float CPAcceleration;
        /// <summary>
        /// Default joint acceleration for Point-To-Point motions
        /// </summary>
        public float PTPAcceleration;
        /// <summary>
        /// Default blending radius in mm for C_DIS, C_PTP and C_VEL motion groups
        /// </summary>
        public float DefaultBlending;
        /// <summary>
        /// Interval in milliseconds between updates of the live robot display.
        /// </summary>
        public float FeedbackInterval;

        public UR_RT_Settings()
        {
            ConstructSettings();
        }

        /// <summary>
        /// The streaming mode, parsed from its string.
        /// </summary>
        public StreamingMode Mode => StreamingModes.Parse(StreamingMode, true, false);

        /// <summary>
        /// Replaces the whole item list with fresh defaults, so calling it again discards any
        /// values set on the previous items.
        /// </summary>
        public void ConstructSettings()
        {
            List<ISettingsItem> settings = new List<ISettingsItem>();

            // A Field of Fundamentals names no public field, so both copy methods pass this tab by
            // without touching any value.
            settings.Add(new Tab()
            {
                Field = "Fundamentals",
                Label = "Fundamentals",
                Tooltip = "Basic UR realtime settings."
            });
            settings.Add(new Text()
            {
                Field = "IPAddress",
                Label = "IP Address",
                Tooltip = "Sets the IP address of the UR controller. On e-Series " +
                    "controllers running Polyscope 5 the robot must be in Remote " +
                    "Control mode, otherwise URScript sent to the controller is " +
                    "silently ignored.",
                Value = "192.168.0.10",
                Unit = ""
            });
            // Value and Options use the same StreamingModes constants the StreamingMode field
            // starts with, so a chosen entry is stored in that field as that exact string.
            settings.Add(new Option()
            {
                Field = "StreamingMode",
                Label = "Streaming Mode",
                Tooltip = "How tasks reach the controller.<br/>" +
                    "Default (Aborting): every task's program replaces whatever the " +
                    "controller runs.<br/>" +
                    "Queue: tasks are appended and run one after the other, the robot " +
                    "stopping between them. A program is sent only once the one before " +
                    "it has stopped and the arm has settled, and only while the robot " +
                    "stands where the program was planned to start (the end of the program " +
                    "before it, or where the robot stood when the task was added to an " +
                    "empty queue); otherwise the queued programs are dropped and UR Last " +
                    "Error says why. A task added to an empty queue while the arm moves " +
                    "under a program ZENTANOR did not start is rejected: send it once the arm " +
                    "stands still. A task beyond Max " +
                    "Queue Depth is rejected without being simulated, so a depth of 1 " +
                    "refuses every task while the robot is busy. The Reset variable drops " +
                    "the programs not yet sent; Run false stops everything.",
                Value = StreamingModes.Aborting,
                UseDropDown = true,
                Options = new List<string>
                {
                    StreamingModes.Aborting,
                    StreamingModes.Queue
                }
            });

            // VisibleWhenField names the streaming option by its Field string, so this group stays
            // tied to that option only while both spell StreamingMode the same way.
            settings.Add(new StartGroup()
            {
                Label = "Queue",
                Tooltip = "Queue mode settings.",
                VisibleWhenField = "StreamingMode",
                VisibleWhenValue = StreamingModes.Queue
            });
            settings.Add(new Number()
            {
                Field = "MaxQueueDepth",
                Label = "Max Queue Depth",
                Tooltip = "The most tasks the queue holds, the executing one included " +
                    "(the UR Queue Depth variable); a program the controller runs, a " +
                    "moving arm or a paused program count as one. A task that would " +
                    "exceed it is rejected without being " +
                    "simulated. 1 refuses every task while the robot runs a program, " +
                    "moves or holds a paused program.",
                Value = 96,
                Unit = "tasks"
            });
            settings.Add(new EndGroup());

            settings.Add(new StartGroup()
            {
                Label = "Speed",
                Tooltip = "Robot speed and acceleration defaults."
            });
            settings.Add(new Number()
            {
                Field = "CPSpeed",
                Label = "Default CP speed",
                Tooltip = "Sets the speed for continuous path motions in meters/second.",
                Value = 0.15f,
                Unit = "m/sec"
            });
            settings.Add(new Number()
            {
                Field = "PTPSpeed",
                Label = "Default PTP speed",
                Tooltip = "Sets the speed for Point-To-Point motions in radians/second (leading joint).",
                Value = 1,
                Unit = "rad/s"
            });
            settings.Add(new Number()
            {
                Field = "CPAcceleration",
                Label = "CP Acceleration",
                Tooltip = "Sets the tool acceleration for continuous path motions in m/sec².",
                Value = 1.2f,
                Unit = "m/sec²"
            });
            settings.Add(new Number()
            {
                Field = "PTPAcceleration",
                Label = "PTP Acceleration",
                Tooltip = "Sets the joint acceleration for Point-To-Point motions in rad/sec².",
                Value = 1.4f,
                Unit = "rad/s²"
            });
            // The value stays in millimetres here; nothing in this class converts it, so code that
            // reads DefaultBlending must scale it to the unit it needs.
            settings.Add(new Number()
            {
                Field = "DefaultBlending",
                Label = "Default Blending",
                Tooltip = "Sets the default blending radius in mm, used when a motion " +
                    "group's interpolation is C_DIS, C_PTP or C_VEL. 0 stops at every target.",
                Value = 5f,
                Unit = "mm"
            });
            settings.Add(new EndGroup());

            settings.Add(new StartGroup()
            {
                Label = "Connection",
                Tooltip = "Connection and feedback options."
            });
            settings.Add(new Number()
            {
                Field = "FeedbackInterval",
                Label = "Feedback Interval",
                Tooltip = "Interval in milliseconds between updates of the live robot display. " +
                    "The controller streams its position at 125-500 Hz; this only decimates " +
                    "what is shown.",
                Value = 50f,
                Unit = "ms"
            });
            // Ports are kept as Text items and string fields, so nothing here checks that they are
            // numeric; code that needs a number must parse ScriptPort or RTDEPort itself.
            settings.Add(new Text()
            {
                Field = "ScriptPort",
                Label = "Script Port",
                Tooltip = "Port of the secondary client interface used to send URScript. " +
                    "By default 30002.",
                Value = "30002",
                Unit = ""
            });
            settings.Add(new Text()
            {
                Field = "RTDEPort",
                Label = "RTDE Port",
                Tooltip = "Port of the RTDE interface (Real-Time Data Exchange) used to read " +
                    "the actual robot position and drive the speed slider. Supported by both " +
                    "Polyscope 5 and PolyScope X. By default 30004.",
                Value = "30004",
                Unit = ""
            });
            settings.Add(new EndGroup());

            //-- Advanced Settings
            settings.Add(new Tab()
            {
                Field = "AdvancedSettings",
                Label = "Advanced Settings",
                Tooltip = "Advanced UR settings"
            });
            // The CollisionChecking field receives the selected entry verbatim, so code reading it
            // must compare against these exact strings, Disabled being the default.
            settings.Add(new Option()
            {
                Field = "CollisionChecking",
                Label = "Collision Checking",
                Tooltip = "Sets the strategy for collision checking. Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
                Value = "Disabled",
                UseDropDown = true,
                Options = new List<string>() { "Disabled", "Check Programmed", "Check Programmed and Interpolated" }
            });


            // Assigned last, so the list is swapped in whole only after every item has been added.
            _settings = settings;
        }

        /// <summary>
        /// For each item, GetField looks up a public instance field named exactly like its Field,
        /// case-sensitive, and the item's GUIType picks which Value to read; for example the Number
        /// item CPSpeed with Value 0.15 sets the CPSpeed field to 0.15.
        /// </summary>
        public void LoadFromUISettings()
        {
            foreach (ISettingsItem setting in _settings)
            {
                // Settings without a matching field, such as group markers, are skipped.
                FieldInfo info = this.GetType().GetField(setting.Field);
                if (info == null) continue;
                // An item whose GUIType is not one of these cases leaves its field unchanged.
                switch (setting.GUIType)
                {
                    case SettingsType.Number:
                        // SetValue needs the value to fit the field's type, so a Number item must
                        // be bound to a float field and a Text or Option item to a string field,
                        // or the call throws.
                        info.SetValue(this, ((Number)setting).Value);
                        break;
                    case SettingsType.Text:
                        info.SetValue(this, ((Text)setting).Value);
                        break;
                    case SettingsType.Toggle:
                        info.SetValue(this, ((Toggle)setting).Value);
                        break;
                    case SettingsType.Option:
                        info.SetValue(this, ((Option)setting).Value);
                        break;
                    case SettingsType.FileBrowser:
                        info.SetValue(this, ((FileBrowser)setting).Value);
                        break;
                    case SettingsType.TextArea:
                        info.SetValue(this, ((TextArea)setting).Value);
                        break;
                }
            }
        }

        /// <summary>
        /// The reverse of LoadFromUISettings: values assigned to the fields in code are pushed into
        /// the matching items so the UI list shows them.
        /// </summary>
        public void UpdateUISettings()
        {
            // GetFields returns only public fields, so the private _settings list itself is never
            // matched against an item.
            FieldInfo[] info = this.GetType().GetFields();
            for (int i = 0; i < info.Length; i++)
            {
                FieldInfo field = info[i];
                object valueObj = field.GetValue(this);


                // Find returns the first item whose Field equals the field name; a field with no
                // such item is skipped, and a tab Field such as Fundamentals is never reached
                // because no field carries that name.
                ISettingsItem settingItem = _settings.Find((tSetting) => { return tSetting.Field == field.Name.ToString(); });
                if (settingItem != null)
                {
                    switch (settingItem.GUIType)
                    {
                        // Each cast must match the field's exact type, float for Number, bool for
                        // Toggle and string for the text-like items; a field of any other type
                        // bound here makes the cast throw.
                        case SettingsType.Number:
                            ((Number)settingItem).Value = (float)valueObj;
                            break;
                        case SettingsType.Text:
                            ((Text)settingItem).Value = (string)valueObj;
                            break;
                        case SettingsType.Toggle:
                            ((Toggle)settingItem).Value = (bool)valueObj;
                            break;
                        case SettingsType.Option:
                            ((Option)settingItem).Value = (string)valueObj;
                            break;
                        case SettingsType.FileBrowser:
                            ((FileBrowser)settingItem).Value = (string)valueObj;
                            break;
                        case SettingsType.TextArea:
                            ((TextArea)settingItem).Value = (string)valueObj;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so changes to its items reach the fields on
        /// the next LoadFromUISettings.
        /// </summary>
        public List<ISettingsItem> Settings => _settings;
    }
}
