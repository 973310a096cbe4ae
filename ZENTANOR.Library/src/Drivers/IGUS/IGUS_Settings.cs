/*
 * Builds the settings page for the iRC driver. It has a Fundamentals tab with the program name, a
 * save toggle and a save folder. A start-position group holds six axis angles and the initial
 * posture, and a speed group holds the default CP and PTP speeds. An Advanced Settings tab holds
 * the collision-checking strategy. ConstructSettings fills a new list and stores it in the
 * inherited _settings field.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Settings;
using ZENTANOR.Library.Drivers.LANDALIA;
using System;
using System.Collections.Generic;

namespace ZENTANOR.Library.Drivers.IGUS
{
    /// <summary>
    /// Builds on the LANDALIA KRL settings and replaces their list with iRC-specific entries.
    /// </summary>
    public class IGUS_Settings : KSS_KRL_Settings
    {
        /// <summary>
        /// This override does not call the base implementation, so no KRL entry from the parent
        /// class appears unless it is listed again here.
        /// </summary>
        public override void ConstructSettings()
        {
            // Each Tab entry opens a tab for the items after it, and each StartGroup is closed by
            // an EndGroup. The axis defaults 0, -20, 110, 0, 90, 0 are the home position named in
            // the group tooltip. The StatusTurn default "010" must stay one of its Options. The CP
            // speed is in m/s, and the Linear and Circular elements write it times 1000, so 0.15
            // is emitted as vel 150. The PTP percentage is passed through VelPercent to a whole
            // number from 1 to 100, so 10 is written as velPercent 10. A fractional value such as
            // 12.5 is rounded and adds a warning.
            List<ISettingsItem> settings = new List<ISettingsItem>
            {

                new Tab { Field = "Fundamentals", Label = "Fundamentals", Tooltip = "Basic igus Robot Control (iRC) settings." },
                new Text {Field = "ProgramName", Label = "Program Name", Tooltip = "Sets the name of the program file (.xml). Avoid special or empty characters.", Value = "kukaprc_project", Unit = ""},
                new Toggle { Field = "SaveFile", Label = "Save File", Tooltip = "If enabled, the iRC program (XML) is saved to the given directory.", Value = false },
                new FileBrowser { Field = "SaveFolder", Label = "Save Folder", Tooltip = "Sets the directory where the iRC program will be saved.", Value = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop),  SelectFolder = true },

                new StartGroup
                {
                    Label = "Start Position",
                    Tooltip = "Sets the robot's start position if no other axis movement is declared. The default is the iRC's home position."
                },
                new Number { Field = "AxisStartA1", Label = "A1", Tooltip = "A1 start position in degrees.", Value = 0, Unit = ""},
                new Number { Field = "AxisStartA2", Label = "A2", Tooltip = "A2 start position in degrees.", Value = -20, Unit = ""},
                new Number { Field = "AxisStartA3", Label = "A3", Tooltip = "A3 start position in degrees.", Value = 110, Unit = ""},
                new Number { Field = "AxisStartA4", Label = "A4", Tooltip = "A4 start position in degrees.", Value = 0, Unit = ""},
                new Number { Field = "AxisStartA5", Label = "A5", Tooltip = "A5 start position in degrees.", Value = 90, Unit = ""},
                new Number { Field = "AxisStartA6", Label = "A6", Tooltip = "A6 start position in degrees.", Value = 0, Unit = ""},
                new Option
                {
                    Field = "StatusTurn",
                    Label = "Initial Posture",
                    Tooltip = "Sets the posture of the initial movement of the robot (e.g. for LIN movements).<br/>&#010;If the initial position already defines a posture (e.g. PTP) then this value is ignored.<br/>&#010;None: no posture is forced — the program still starts with a motion to the configured axis start position, and the posture follows implicitly from it.",
                    Value = "010",
                    UseDropDown = true,
                    Options = new List<string>()
                    {
                        "None",
                        "110",
                        "010",
                        "000",
                        "001",
                        "011",
                        "100",
                        "101",
                        "111",
                    }
                },
                new EndGroup { },

                new StartGroup
                {
                    Label = "Speed",
                    Tooltip = "Robot speed."
                },
                new Number { Field = "CPSpeed", Label = "Default CP speed", Tooltip = "Sets the speed for linear motions in meters/second.", Value = 0.15f, Unit = " m/sec"},
                new Number { Field = "PTPSpeed", Label = "Default PTP speed", Tooltip = "Sets the speed for joint motions in percent.", Value = 10.0f, Unit = " %"},
                new EndGroup {},


                // Advanced Settings:
                new Tab { Field = "AdvancedSettings", Label = "Advanced Settings", Tooltip = "Advanced settings." },
                new Option
                {
                    Field = "CollisionChecking",
                    Label = "Collision Checking",
                    Tooltip = "Sets the strategy for collision checking. <br/>Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
                    Value = "Disabled",
                    UseDropDown = true,
                    Options = new List<string>() { "Disabled", "Check Programmed", "Check Programmed and Interpolated" },
                },
            };
            // Assigning the field replaces any list stored earlier, so calling this again discards
            // edits held in the previous entries.
            _settings = settings;
        }
    }
}
