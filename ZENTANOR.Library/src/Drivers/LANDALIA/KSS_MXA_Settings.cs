/*
 * Holds one robot driver's settings in two forms, public fields and a list of UI settings items,
 * and copies values between them by reflection. Each item's Field string is matched to a field of
 * the same name. The constructor builds the item list with its defaults. LoadFromUISettings writes
 * the item values into the fields, and UpdateUISettings writes every public instance field back
 * into its item. Until LoadFromUISettings runs, fields such as IPAddress, BaseNumber and the
 * speeds keep their empty or zero initializers rather than the item defaults. ParseStreamingMode
 * turns the free-form streaming mode string into the enum that Mode exposes.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    /// <summary>
    /// Public field names are the keys that tie fields to settings items, so renaming a field
    /// without renaming the matching Field string breaks copying in both directions.
    /// </summary>
    public class KSS_MXA_Settings : IRobotDriverSettings
    {
        /// <summary>
        /// Built by ConstructSettings and handed out as-is by Settings, so changes made through
        /// that list are what LoadFromUISettings reads.
        /// </summary>
        private List<ISettingsItem> _settings;

        /// <summary>
        /// Stays empty until LoadFromUISettings copies in the Text item's value; the default
        /// address lives in the item, not in this initializer.
        /// </summary>
        public string IPAddress = string.Empty;
        /// <summary>
        /// The base frame offset: X, Y and Z in millimetres and A, B and C in degrees, as the
        /// matching item tooltips state; all six stay zero until loaded.
        /// </summary>
        public float BaseX;
        public float BaseY;
        public float BaseZ;
        public float BaseA;
        public float BaseB;
        public float BaseC;
        /// <summary>
        /// A string because it is filled from an Option item, whose dropdown entries are the
        /// strings "0" to "16"; the item starts at "6".
        /// </summary>
        public string BaseNumber = string.Empty;
        /// <summary>
        /// Holds one of the three Option labels verbatim, and nothing here maps it to another type.
        /// </summary>
        public string CollisionChecking = string.Empty;
        /// <summary>
        /// The speed and blending values are floats because UpdateUISettings unboxes every Number
        /// item's value as a float; a field of another numeric type would fail that cast.
        /// </summary>
        public float CPSpeed;
        public float PTPSpeed;
        public float CDIS;
        public float CVEL;
        public float CPTP;
        /// <summary>
        /// Filled from a Text item whose default is "010"; per its tooltip, a first position that
        /// carries its own status and turn overrides it.
        /// </summary>
        public string StatusTurn = string.Empty;

        // How tasks reach the controller. Aborting (the default) stops a motion for the next one; Queue
        // appends tasks and blends them when the next one is there in time; Servoing follows the task's
        // last target in joint space, the newest target wins.
        public static string ModeAborting => StreamingModes.Aborting;
        public static string ModeQueue => StreamingModes.Queue;
        public static string ModeServoing => StreamingModes.Servoing;

        // The streaming mode normalised to the three current values: a value naming Queue or Servo
        // selects that mode, anything else (including an unset value) is Aborting.
        public static MxaStreamingMode ParseStreamingMode(string value)
        {
            // Queue is tested before Servo, so a value that contains both words parses as Queue.
            // Matching is by substring and ignores case, so "servoing" or "SERVO" both give
            // Servoing, while null, an empty string or an unrecognised word falls through to
            // Aborting.
            return value switch
            {
                var streaming when streaming is not null
                    && streaming.Contains("Queue", StringComparison.OrdinalIgnoreCase) => MxaStreamingMode.Queue,
                var streaming when streaming is not null
                    && streaming.Contains("Servo", StringComparison.OrdinalIgnoreCase) => MxaStreamingMode.Servoing,
                _ => MxaStreamingMode.Aborting
            };
        }

        /// <summary>
        /// Reparsed on every read, so it follows the current StreamingMode string. As a property,
        /// it is skipped by both reflection copies, which handle fields only.
        /// </summary>
        public MxaStreamingMode Mode => ParseStreamingMode(StreamingMode);

        /// <summary>
        /// Unlike most fields, it starts at the same value as its Option item, so Mode is Aborting
        /// even before LoadFromUISettings runs.
        /// </summary>
        public string StreamingMode = ModeAborting;
        // The longest the controller's own task queue gets, the executing task included.
        public float MaxQueueDepth = 96f;

        // Servoing. The task's trajectory is followed in joint space: a new position every step time,
        // blended through with the ramp time and at most lookahead positions in the controller's queue.
        public float ServoStepTime = 200f;
        /// <summary>
        /// With the defaults, four positions at 200 ms each add about 800 ms of latency to a target
        /// change. Per the item tooltip, fewer than three positions risk a stop between positions.
        /// </summary>
        public float ServoLookahead = 4f;
        /// <summary>
        /// Seconds the axes take to go from rest to full speed. At the default 0.5 s, a servo
        /// running at 10 % of maximum speed reaches that speed in 0.05 s.
        /// </summary>
        public float ServoRampTime = 0.5f;
        /// <summary>
        /// Degrees per axis. With 0.5, an axis 0.3° from its target counts as arrived, and a target
        /// that moves by 0.4° is not followed.
        /// </summary>
        public float ServoTolerance = 0.5f;

        /// <summary>
        /// Only the item list is built here; the fields keep their initializers until
        /// LoadFromUISettings is called.
        /// </summary>
        public KSS_MXA_Settings()
        {
            ConstructSettings();
        }

        /// <summary>
        /// Replaces the whole list with fresh items at their defaults, so calling it again discards
        /// any values held in the items. StartGroup and EndGroup bracket the items listed between
        /// them. The Queue and Servoing groups carry VisibleWhenField and VisibleWhenValue tied to
        /// the StreamingMode option.
        /// </summary>
        public void ConstructSettings()
        {
            var definedSettings = new List<ISettingsItem>
            {
                new Tab
                {
                    Field = "Fundamentals",
                    Label = "Fundamentals",
                    Tooltip = "Basic LANDALIA mxAutomation settings.",
                },
                new Text
                {
                    Field = "IPAddress",
                    Label = "IP Address",
                    Tooltip = "Sets the IP address of the robot. By default 172.31.1.147 for physical robots " +
                        "and 192.168.0.2 for OfficeLite.",
                    Value = "172.31.1.147",
                    Unit = ""
                },
                new Option
                {
                    Field = "StreamingMode",
                    Label = "Streaming Mode",
                    Tooltip = "How tasks reach the controller.<br/>" +
                        "Default (Aborting): a new task stops the running motion and replaces whatever the controller still holds.<br/>" +
                        "Queue: tasks are appended and run one after the other; blended motions blend across tasks when the " +
                        "next task is there in time. The Reset variable clears the whole queue.<br/>" +
                        "Servoing: the task's last Axis or PTP target is followed in joint space, the newest target wins; " +
                        "the target's PTP speed is the servo speed.",
                    Value = ModeAborting,
                    UseDropDown = true,
                    Options = [ModeAborting, ModeQueue, ModeServoing]
                },
                new StartGroup
                {
                    Label = "Queue",
                    Tooltip = "Queue mode settings.",
                    VisibleWhenField = "StreamingMode",
                    VisibleWhenValue = ModeQueue
                },
                new Number
                {
                    Field = "MaxQueueDepth",
                    Label = "Max Queue Depth",
                    Tooltip = "The most tasks the queue holds, the executing one included (the mxA Queue Depth variable). " +
                        "A task that would exceed it is rejected without being simulated.",
                    Value = 96f,
                    Unit = "tasks"
                },
                new EndGroup(),
                new StartGroup
                {
                    Label = "Servoing",
                    Tooltip = "Servoing mode settings.",
                    VisibleWhenField = "StreamingMode",
                    VisibleWhenValue = ModeServoing
                },
                new Number
                {
                    Field = "ServoStepTime",
                    Label = "Servo Step Time",
                    Tooltip = "Duration of one streamed position: the servo streams a position every this many milliseconds along " +
                        "the way to the target. Shorter steps follow a moving target more closely but need a link that sustains " +
                        "the order rate.",
                    Value = 200f,
                    Unit = "ms"
                },
                new Number
                {
                    Field = "ServoLookahead",
                    Label = "Servo Positions in Flight",
                    Tooltip = "How many positions the controller holds ahead of the robot. The controller blends from one position " +
                        "into the next only while the next one is already there, so fewer than three risk a stop between positions; " +
                        "more add latency (positions × step time) to a target change.",
                    Value = 4f,
                    Unit = "positions"
                },
                new Number
                {
                    Field = "ServoRampTime",
                    Label = "Servo Ramp Time",
                    Tooltip = "The servo's acceleration: the time the axes take from rest to their maximum speed, and back. " +
                        "A slower servo reaches its speed sooner (at 10 % in a tenth of this time). A start from standstill is " +
                        "the controller's own; the ramp sets the speed changes between positions, the braking before a turn " +
                        "and the approach to a target (one that stands still is reached as fast as the robot can stop on it).",
                    Value = 0.5f,
                    Unit = "s"
                },
                new Number
                {
                    Field = "ServoTolerance",
                    Label = "Servo Tolerance",
                    Tooltip = "The robot is at its target when every axis is within this of it; a target that moves by less is not followed.",
                    Value = 0.5f,
                    Unit = "°"
                },
                new EndGroup(),
                new StartGroup
                {
                    Label = "Base",
                    Tooltip = "Sets the robot's base coordinate system."
                },
                new Option
                {
                    Field = "BaseNumber",
                    Label = "Base Number",
                    Tooltip = "Sets the base coordinate system as calibrated on the robot.",
                    Value = "6",
                    UseDropDown = true,
                    Options = [ "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "13", "14", "15", "16" ]
                },
                new Number
                {
                    Field = "BaseX",
                    Label = "X",
                    Tooltip = "Basevalue X in mm.",
                    Value = 0,
                    Unit = ""
                },
                new Number
                {
                    Field = "BaseY",
                    Label = "Y",
                    Tooltip = "Basevalue Y in mm.",
                    Value = 0,
                    Unit = ""
                },
                new Number
                {
                    Field = "BaseZ",
                    Label = "Z",
                    Tooltip = "Basevalue Z in mm.",
                    Value = 0,
                    Unit = ""
                },
                new Number
                {
                    Field = "BaseA",
                    Label = "A",
                    Tooltip = "Basevalue A in degrees.",
                    Value = 0,
                    Unit = ""
                },
                new Number
                {
                    Field = "BaseB",
                    Label = "B",
                    Tooltip = "Basevalue B in degrees.",
                    Value = 0,
                    Unit = ""
                },
                new Number
                {
                    Field = "BaseC",
                    Label = "C",
                    Tooltip = "Basevalue C in degrees.",
                    Value = 0,
                    Unit = ""
                },
                new Text
                {
                    Field = "StatusTurn",
                    Label = "Status / Turn Value",
                    Tooltip = "Sets the posture of the initial movement of the robot (e.g. for LIN movements). If the initial position "+
                        "contains a status/turn value (e.g. PTP) then this value is ignored.",
                    Value = "010",
                    Unit = ""
                },
                new EndGroup(),
                new StartGroup
                {
                    Label = "Speed",
                    Tooltip = "Robot speed"
                },
                new Number
                {
                    Field = "CPSpeed",
                    Label = "Default CP speed",
                    Tooltip = "Sets the speed for continuous path motions in meters/second.",
                    Value = 0.15f,
                    Unit = "m/sec"
                },
                new Number
                {
                    Field = "PTPSpeed",
                    Label = "Default PTP speed",
                    Tooltip = "Sets the speed for Point-To-Point motions in percent.",
                    Value = 10f,
                    Unit = "%"
                },
                new EndGroup(),
                new StartGroup
                {
                    Label = "Motion Blending",
                    Tooltip = "Motion blending parameters."
                },
                new Number
                {
                    Field = "CDIS",
                    Label = "CDIS",
                    Tooltip = "Distance Parameter: Approximation starts, at the earliest, when the distance to the end point falls " +
                        "below the value specified here.",
                    Value = 5.0f,
                    Unit = "mm"
                },
                new Number
                {
                    Field = "CVEL",
                    Label = "CVEL",
                    Tooltip = "Velocity Parameter: The approximation parameter specifies the percentage of the programmed velocity " +
                        "at which the approximate positioning process is started, at the earliest, in the deceleration phase " +
                        "towards the end point.",
                    Value = 100,
                    Unit = "%"
                },
                new Number
                {
                    Field = "CPTP",
                    Label = "CPTP",
                    Tooltip = "Maximum distance 100%: half the distance between the start point and the end point relative to the contour of " +
                        "the PTP motion without approximate positioning.",
                    Value = 100,
                    Unit = "%"
                },
                new EndGroup(),
                new Tab
                {
                    Field = "AdvancedSettings",
                    Label = "Advanced Settings",
                    Tooltip = "Advanced LANDALIA|zentanor Settings"
                },
                new Option
                {
                    Field = "CollisionChecking",
                    Label = "Collision Checking",
                    Tooltip = "Sets the strategy for collision checking. Can be either disabled, " +
                        "applied to all programmed positions or applied to all interpolated positions.",
                    Value = "Disabled",
                    UseDropDown = true,
                    Options =
                    [
                        "Disabled",
                        "Check Programmed",
                        "Check Programmed and Interpolated"
                    ]
                },
            };
            // The list is assigned only once it is fully built, so _settings never refers to a
            // half-filled list.
            _settings = definedSettings;
        }

        /// <summary>
        /// Copies each item's value into the public field named by its Field, and passes over items
        /// whose GUIType matches none of the cases. SetValue needs the field to accept the boxed
        /// value, so a Number item must name a float field, a Toggle item a bool field, and the
        /// other item kinds string fields.
        /// </summary>
        public void LoadFromUISettings()
        {
            foreach (ISettingsItem settingsItem in _settings)
            {
                // The lookup is by exact, case-sensitive name among public fields and returns null
                // when no field has that name, so every item whose GUIType reaches a case below
                // must name an existing public field.
                FieldInfo targetField = this.GetType().GetField(settingsItem.Field);
                switch (settingsItem.GUIType)
                {
                    case SettingsType.Number:
                        targetField.SetValue(this, ((Number)settingsItem).Value);
                        break;
                    case SettingsType.Text:
                        targetField.SetValue(this, ((Text)settingsItem).Value);
                        break;
                    case SettingsType.Toggle:
                        targetField.SetValue(this, ((Toggle)settingsItem).Value);
                        break;
                    case SettingsType.Option:
                        targetField.SetValue(this, ((Option)settingsItem).Value);
                        break;
                    case SettingsType.FileBrowser:
                        targetField.SetValue(this, ((FileBrowser)settingsItem).Value);
                        break;
                    case SettingsType.TextArea:
                        targetField.SetValue(this, ((TextArea)settingsItem).Value);
                        break;
                }
            }
        }

        public void UpdateUISettings()
        {
            // Only public instance fields are read, so the static mode properties, the Mode and
            // Settings properties and the private _settings list are all left out.
            FieldInfo[] fieldInfos = this.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);

            for (int i = 0; i < fieldInfos.Length; i++)
            {
                FieldInfo fi = fieldInfos[i];
                object val = fi.GetValue(this);
                // Every public field needs an item whose Field equals its name; otherwise Find
                // returns null and reading GUIType fails. Each field declared above has such an
                // item in ConstructSettings.
                var settingsData = _settings.Find(x => x.Field == fi.Name.ToString());

                switch (settingsData.GUIType)
                {
                    // These casts unbox, so each field type must exactly match its item's value
                    // type: float for Number, bool for Toggle, and string for the remaining kinds.
                    case SettingsType.Number:
                        ((Number)settingsData).Value = (float)val;
                        break;
                    case SettingsType.Text:
                        ((Text)settingsData).Value = (string)val;
                        break;
                    case SettingsType.Toggle:
                        ((Toggle)settingsData).Value = (bool)val;
                        break;
                    case SettingsType.Option:
                        ((Option)settingsData).Value = (string)val;
                        break;
                    case SettingsType.FileBrowser:
                        ((FileBrowser)settingsData).Value = (string)val;
                        break;
                    case SettingsType.TextArea:
                        ((TextArea)settingsData).Value = (string)val;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller's edits to item values are what the next
        /// LoadFromUISettings copies into the fields.
        /// </summary>
        public List<ISettingsItem> Settings => _settings;
    }
}
