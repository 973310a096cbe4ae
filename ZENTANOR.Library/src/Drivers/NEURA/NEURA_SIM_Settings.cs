/*
 * Keeps the settings for the NEURA simulation driver as public fields and builds the UI item list
 * that edits them. The constructor builds the list once; LoadFromUISettings then copies each value
 * item into the public field whose name equals the item's Field, and UpdateUISettings copies field
 * values back into the items. Both directions use reflection and match names as plain strings, so
 * renaming a field or an item's Field breaks the link between them. Until LoadFromUISettings runs,
 * the fields keep their initializers (empty strings, zeros, false) rather than the defaults set on
 * the items.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;
using ZENTANOR.Library.Robots;
using System;
using System.Collections.Generic;

namespace ZENTANOR.Library.Drivers.NEURA
{
    /// <summary>
    /// Its settings must stay public instance fields, not properties: GetField and GetFields
    /// without binding flags only return public fields.
    /// </summary>
    public class NEURA_SIM_Settings : IRobotDriverSettings
    {
        /// <summary>
        /// Ordered list of tabs, group markers and value items. It is private, so the reflection
        /// loop in UpdateUISettings does not see it.
        /// </summary>
        private List<ISettingsItem> _settings;

        /// <summary>
        /// The string fields receive text, option or folder values; ProgramName defaults to
        /// zentanor_project only after values are loaded from the items.
        /// </summary>
        public string ProgramName = string.Empty;
        public string SaveFolder = string.Empty;
        public string OutputFormat = string.Empty;
        /// <summary>
        /// CP speed in m/sec, bound to the Number item with the same Field.
        /// </summary>
        public float CPSpeed;
        /// <summary>
        /// Rotational speed limit for continuous path motions in rad/sec. Defaults to 0.5 rad/sec.
        /// </summary>
        public float CPRotationSpeed;
        /// <summary>
        /// PTP speed in percent.
        /// </summary>
        public float PTPSpeed;
        /// <summary>
        /// Blending radius in m; 0 disables blending.
        /// </summary>
        public float BlendingRadius;
        /// <summary>
        /// When greater than zero, large toolpaths are split into successive move_composite calls of at most this
        /// many poses. The NeuraPy socket server resets the connection above a limited request size and the robot
        /// pauses briefly between the calls.
        /// </summary>
        public float CPTargetsPerCall;
        /// <summary>
        /// Holds one of the three option strings exactly as listed in ConstructSettings, so code
        /// comparing against it must use the same spelling.
        /// </summary>
        public string CollisionChecking = string.Empty;
        /// <summary>
        /// Bound to the item labelled CP Acceleration, in m/sec².
        /// </summary>
        public float DefaultAcceleration;
        /// <summary>
        /// Acceleration for Point-To-Point motions in percent of the maximum.
        /// </summary>
        public float PTPAcceleration;
        /// <summary>
        /// Bound to the Save File toggle; false by default.
        /// </summary>
        public bool SaveFile;

        /// <summary>
        /// Constructor for the NEURA_SIM_Settings class. Constructs all UI settings tabs and items on class construction.
        /// </summary>
        public NEURA_SIM_Settings()
        {
            // Builds _settings here so that LoadFromUISettings, UpdateUISettings and Settings
            // never meet a null list.
            ConstructSettings();
        }

        /// <summary>
        /// Constructs all UI settings tabs and items.
        /// </summary>
        public void ConstructSettings()
        {
            // A local list is filled and assigned only at the end, so _settings changes in one
            // step.
            var settings = new List<ISettingsItem>();

            // The tab's Field has no matching public field; its GUIType is not one of the six
            // value types, so the switch in LoadFromUISettings sets nothing for it.
            Tab tabSettings = new Tab
            {
                Field = "Fundamentals",
                Label = "Fundamentals",
                Tooltip = "Basic NEURA settings."
            };
            settings.Add(tabSettings);

            // StartGroup and the following EndGroup bracket the items shown together under File
            // Output.
            StartGroup tgOutputFormat = new StartGroup
            {
                Label = "File Output",
                Tooltip = "How and where to save the code output."
            };
            settings.Add(tgOutputFormat);

            Text txtProgramName = new Text
            {
                Field = "ProgramName",
                Label = "Program Name",
                Tooltip = "Sets the name of the function as well as the filename. Avoid special or empty characters.",
                Value = "zentanor_project",
                Unit = ""
            };
            settings.Add(txtProgramName);

            Toggle tglSaveFile = new Toggle
            {
                Field = "SaveFile",
                Label = "Save File",
                Tooltip = "If enabled, ZENTANOR will save the SRC file to the given directory.",
                Value = false
            };
            settings.Add(tglSaveFile);

            // The Desktop path is resolved when the settings are constructed, on the machine that
            // runs them.
            FileBrowser fbSaveFolder = new FileBrowser
            {
                Field = "SaveFolder",
                Label = "Save Folder",
                Tooltip = "Sets the directory where the SRC file will be saved.",
                Value = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                SelectFolder = true
            };
            settings.Add(fbSaveFolder);

            // Option stores the chosen entry as a string in OutputFormat; the entries here are the
            // only values the drop-down offers.
            Option txtOutputFormat = new Option
            {
                Field = "OutputFormat",
                Label = "Code Output Format",
                Tooltip = "Provides different formats of outputting toolpaths.",
                Value = "NeuraPy",
                UseDropDown = true,
                Options = [
                    "NeuraPy",
                    "NeuraPy [JSON]"]
            };
            settings.Add(txtOutputFormat);

            // Closes the File Output group opened by tgOutputFormat.
            settings.Add(new EndGroup());


            StartGroup tgSpeed = new StartGroup
            {
                Label = "Speed",
                Tooltip = "Robot speed"
            };
            settings.Add(tgSpeed);

            Number nCPSpeed = new Number
            {
                Field = "CPSpeed",
                Label = "Default CP speed",
                Tooltip = "Sets the speed for continuous path motions in meters/second.",
                Value = 0.15f,
                Unit = "m/sec"
            };
            settings.Add(nCPSpeed);

            // A value of 0 is passed on as is; the tooltip says the controller then chooses the
            // rotation speed.
            Number nCPRotationSpeed = new Number
            {
                Field = "CPRotationSpeed",
                Label = "CP Rotation Speed",
                Tooltip = "Sets the rotational speed for continuous path motions in radians/second. Segments that mostly reorient the tool are " +
                "paced by this limit rather than the CP speed. Set to 0 to leave the choice to the controller (NeuraPy default: 0.5 rad/sec).",
                Value = 0.5f,
                Unit = "rad/sec"
            };
            settings.Add(nCPRotationSpeed);

            Number nPTPSpeed = new Number
            {
                Field = "PTPSpeed",
                Label = "Default PTP speed",
                Tooltip = "Sets the speed for Point-To-Point motions in percent.",
                Value = 10f,
                Unit = "%"
            };
            settings.Add(nPTPSpeed);

            Number nCPAcceleration = new Number
            {
                Field = "DefaultAcceleration",
                Label = "CP Acceleration",
                Tooltip = "Sets the acceleration for continuous path motions in m/sec².",
                Value = 1f,
                Unit = "m/sec²"
            };
            settings.Add(nCPAcceleration);

            Number nPTPAcceleration = new Number
            {
                Field = "PTPAcceleration",
                Label = "PTP Acceleration",
                Tooltip = "Sets the acceleration for Point-To-Point motions in percent of the maximum.",
                Value = 25f,
                Unit = "%"
            };
            settings.Add(nPTPAcceleration);

            Number nBlendingRadius = new Number
            {
                Field = "BlendingRadius",
                Label = "Blending Radius",
                Tooltip = "Sets the blending radius in m, applied to motion groups whose interpolation asks for blending (anything but empty or FINE). " +
                        "The other groups stop at every target. Set to 0 to disable blending.",
                Value = 0.01f,
                Unit = "m"
            };
            settings.Add(nBlendingRadius);

            // Number items carry float values, so this count is stored as a float field. A value
            // of 0 means one call per motion group.
            Number nCPTargetsPerCall = new Number
            {
                Field = "CPTargetsPerCall",
                Label = "CP Targets per Call",
                Tooltip = "Splits large toolpaths into several move_composite calls of at most this many poses. The NeuraPy socket server only accepts a " +
                "limited request size and resets the connection above it; the robot pauses briefly between calls. Set to 0 to always generate one call per motion group.",
                Value = 250f,
                Unit = "targets"
            };
            settings.Add(nCPTargetsPerCall);

            settings.Add(new EndGroup());


            // A second tab starts; the items after it belong to Advanced Settings.
            Tab tabAdvancedSettings = new Tab
            {
                Field = "AdvancedSettings",
                Label = "Advanced Settings",
                Tooltip = "Advanced NEURA settings"
            };
            settings.Add(tabAdvancedSettings);

            Option txtCollisionChecking = new Option
            {
                Field = "CollisionChecking",
                Label = "Collision Checking",
                Tooltip = "Sets the strategy for collision checking. Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
                Value = "Disabled",
                UseDropDown = true,
                Options = [
                    "Disabled",
                    "Check Programmed",
                    "Check Programmed and Interpolated"]
            };
            settings.Add(txtCollisionChecking);


            // Replaces any earlier list, so calling ConstructSettings again resets every item to
            // its default value.
            _settings = settings;
        }

        /// <summary>
        /// Updates the Settings instance through the Controls in the Settings tab
        /// </summary>
        public void LoadFromUISettings()
        {
            // Walks every item, including tabs and group markers; only the six value types below
            // write a field.
            foreach (var item in _settings)
            {
                // Looks up the public instance field named after the item's Field; the name must
                // match the field name exactly, including case.
                var variable = GetType().GetField(item.Field);
                // The cases pass the value on by the item's type; SetValue needs the field type to
                // fit, so Number items need float fields and Toggle items need bool fields.
                switch (item.GUIType)
                {
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.Number:
                        variable.SetValue(this, ((ZENTANOR.Core.Settings.Number)item).Value);
                        break;
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.Text:
                        variable.SetValue(this, ((ZENTANOR.Core.Settings.Text)item).Value);
                        break;
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.Toggle:
                        variable.SetValue(this, ((ZENTANOR.Core.Settings.Toggle)item).Value);
                        break;
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.Option:
                        variable.SetValue(this, ((ZENTANOR.Core.Settings.Option)item).Value);
                        break;
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.FileBrowser:
                        variable.SetValue(this, ((ZENTANOR.Core.Settings.FileBrowser)item).Value);
                        break;
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.TextArea:
                        variable.SetValue(this, ((ZENTANOR.Core.Settings.TextArea)item).Value);
                        break;
                }

            }
        }

        /// <summary>
        /// Reloads the settings from the instance of this class.
        /// </summary>
        public void UpdateUISettings()
        {
            // Only public fields are returned, so every public field added to this class is looked
            // up among the items.
            var fields = GetType().GetFields();
            for (var i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                var value = field.GetValue(this);
                // Find returns the first item whose Field equals the field name, or null when none
                // matches.
                var setting = _settings.Find(e => e.Field == field.Name.ToString());

                // Each case converts the boxed field value to the item's value type with a cast,
                // so the field's type must match exactly. For example, a Number item bound to a
                // double field would throw InvalidCastException.
                switch (setting.GUIType)
                {
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.Number:
                        ((ZENTANOR.Core.Settings.Number)setting).Value = (float)value;
                        break;
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.Text:
                        ((ZENTANOR.Core.Settings.Text)setting).Value = (string)value;
                        break;
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.Toggle:
                        ((ZENTANOR.Core.Settings.Toggle)setting).Value = (bool)value;
                        break;
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.Option:
                        ((ZENTANOR.Core.Settings.Option)setting).Value = (string)value;
                        break;
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.FileBrowser:
                        ((ZENTANOR.Core.Settings.FileBrowser)setting).Value = (string)value;
                        break;
                    case ZENTANOR.Core.Primitives.Enums.SettingsType.TextArea:
                        ((ZENTANOR.Core.Settings.TextArea)setting).Value = (string)value;
                        break;
                }
            }
        }

        /// <inheritdoc cref="IRobotDriverSettings.Settings" />
        public List<ISettingsItem> Settings => _settings;
    }
}
