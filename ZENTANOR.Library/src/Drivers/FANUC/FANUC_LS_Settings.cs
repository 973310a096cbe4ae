/*
 * Holds the settings of a driver that writes FANUC LS programs in two forms: public fields that
 * code reads directly, and a list of UI items built by ConstructSettings. Each item's Field string
 * names one public field, and reflection links the two sides. LoadFromUISettings copies item
 * values into the fields, and UpdateUISettings copies field values back into the items. The
 * constructor builds the item list, so either sync method can run right after construction, but
 * the fields keep their declared defaults until LoadFromUISettings is called.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;
using System.Reflection;

namespace ZENTANOR.Library.Drivers.FANUC;
public class FANUC_LS_Settings : IRobotDriverSettings
{
    /// <summary>
    /// Filled by ConstructSettings, which replaces the whole list, so item values set earlier are
    /// discarded whenever it runs.
    /// </summary>
    private List<ISettingsItem> _settings;
    /// <summary>
    /// Returns the same list instance, so a caller that edits these items changes what
    /// LoadFromUISettings later reads.
    /// </summary>
    public List<ISettingsItem> Settings { get { return _settings; } }
    //Generic Settings
    public string ProgramName = string.Empty;
    /// <summary>
    /// Set from the Toggle item, whose default is also false.
    /// </summary>
    public bool SaveFile = false;
    //advanced
    public int MaxLinesPerFile = 0;
    /// <summary>
    /// Takes one of the Option strings "Disabled", "Check Programmed" or "Check Programmed and
    /// Interpolated" only after LoadFromUISettings runs; it is empty until then.
    /// </summary>
    public string CollisionChecking = string.Empty;
    /// <summary>
    /// Its FileBrowser item defaults to the current user's Desktop path, resolved when
    /// ConstructSettings runs, while this field stays empty until loaded.
    /// </summary>
    public string SaveFolder = string.Empty;
    /// <summary>
    /// Receives the TextArea item's text, which defaults to an empty string on both sides.
    /// </summary>
    public string Header = string.Empty;

    //FANUC
    public float BaseX = 0;
    /// <summary>
    /// Base values are floats, so they take the Number item values unrounded; per the tooltips X, Y
    /// and Z are in mm and W, P and R in degrees.
    /// </summary>
    public float BaseY = 0;
    public float BaseZ = 0;
    public float BaseW = 0;
    public float BaseP = 0;
    public float BaseR = 0;
    /// <summary>
    /// An int, so a UI value is rounded with MathF.Round, which rounds halves to even: 2.5 becomes
    /// 2 and 3.5 becomes 4.
    /// </summary>
    public int UFrameNumber = 1;

    /// <summary>
    /// No settings item has the Field "WriteFrameData", so neither sync method touches this field
    /// and it stays true unless code sets it.
    /// </summary>
    public bool WriteFrameData = true;

    //The robot can only take tool and base values through a position register.
    //So the program materializes PR[N] to hold them, then COPYs into PT/UF.
    //IMPORTANT: that register's previous contents are destroyed — pick one you do not use.
    public int ReservedPRIndex = 9;

    public string RobotBaseImage = string.Empty;

    //Default turn for the Start Position motion (PTP or LIN) — None or 000-111.
    public string StatusTurn = string.Empty;
    /// <summary>
    /// Joint start angles in degrees per the tooltips; floats, copied from their Number items
    /// without rounding.
    /// </summary>
    public float AxisStartJ1 = 0;
    public float AxisStartJ2 = 0;
    public float AxisStartJ3 = 0;
    public float AxisStartJ4 = 0;
    public float AxisStartJ5 = 0;
    public float AxisStartJ6 = 0;

    /// <summary>
    /// Joint motion speed in percent; a float, so 50.5 in the UI stays 50.5 here.
    /// </summary>
    public float PTPSpeedPercent = 50;
    /// <summary>
    /// Continuous path speed in m/s, matching the item's " m/sec" unit.
    /// </summary>
    public float CPSpeed = 0.25f;
    /// <summary>
    /// An int, so the UI value is rounded half to even: 49.5 becomes 50 and 48.5 becomes 48.
    /// </summary>
    public int DefaultCNT = 50;
    /// <summary>
    /// Until LoadFromUISettings runs, the fields hold their declared defaults, not the item values.
    /// For example, ProgramName stays empty here, while the UI item shows "ZENTANOR".
    /// </summary>
    public FANUC_LS_Settings()
    {
        // Both sync methods walk _settings, so the list has to exist before either of them runs.
        ConstructSettings();
    }
    /// <summary>
    /// Public, so it can be called again later; that resets every item to its default and leaves
    /// the fields unchanged, and the two sides then differ until the next sync.
    /// </summary>
    public void ConstructSettings()
    {
        // Each Field string has to match a public field name exactly, case included, because the
        // sync methods look fields up by that name.
        _settings = new()
        {
            new Tab
            {
                // "Fundamentals" names no field of this class, so the reflection lookup finds
                // nothing for this tab.
                Field = "Fundamentals",
                Label = "Fundamentals",
                Tooltip = "Basic FANUC LS settings."
            },
            new Text
            {
                Field = "ProgramName",
                Label = "Program Name",
                Tooltip = "Sets the name of the program as well as the filename. Uppercase, letter-first, no special characters.",
                Value = "ZENTANOR",
                Unit = ""
            },
            
             new Toggle
             {
                Field = "SaveFile",
                Label = "Save File",
                Tooltip = "If enabled, ZENTANOR will save the LS file to the given directory.",
                Value = false
             },
              new FileBrowser
              {
                  Field = "SaveFolder",
                  Label = "Save Folder",
                    Tooltip = "Sets the directory where the LS file will be saved.",
                  Value = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                  SelectFolder = true

              },
              new StartGroup
              {
                    Label = "Base",
                    Tooltip = "Sets the user frame (UFRAME) the program works in: its number, and the values the program writes into it.<br/>\n"
                        + "The user tool comes from the tool, whose frame ID is the tool number on the robot."
              },
              new Number
              {
                    Field = "UFrameNumber",
                    Label = "UFrame Number",
                    Tooltip = "Sets the user frame the positions are expressed in.<br/>\n"
                        + "0 is the robot's own world frame, whose origin sits on the J1 axis at the height of the J2 axis.",
                    Value = 1,
                    Unit = ""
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
                  Field = "BaseW",
                  Label = "W",
                  Tooltip = "Basevalue W in degrees.",
                  Value = 0,
                    Unit = ""
              },
              new Number
              {
                  Field = "BaseP",
                  Label = "P",
                  Tooltip = "Basevalue P in degrees.",
                  Value = 0,
                    Unit = ""
              },
              new Number
              {
                  Field = "BaseR",
                  Label = "R",
                  Tooltip = "Basevalue R in degrees.",
                  Value = 0,
                    Unit = ""
              },
              new Image
              {
                  Field = "RobotBaseImage",
                  Label = "Visual: Robot Base",
                  Tooltip = "The base values define the offset from the <br> robot's global zero position to the local base coordinate system.",
                  Value = "/images/help/robot_base.png"
              },
              new EndGroup(),

             new StartGroup
              {
                    Label = "Start Position",
                    Tooltip = "Sets the robot's start position if no other axis movement is declared."
              },
              new Number
              {
                    Field = "AxisStartJ1",
                    Label = "J1",
                    Tooltip = "J1 start position in degrees.",
                    Value = 0,
                        Unit = ""
              },
              new Number
              {
                  Field = "AxisStartJ2",
                  Label = "J2",
                  Tooltip = "J2 start position in degrees.",
                  Value = 0,
                    Unit = ""
              },
              new Number
              {
                  Field = "AxisStartJ3",
                  Label = "J3",
                  Tooltip = "J3 start position in degrees.",
                  Value = 0,
                     Unit = ""
              },
              new Number
              {
                  Field = "AxisStartJ4",
                  Label = "J4",
                  Tooltip = "J4 start position in degrees.",
                  Value = 0,
                    Unit = ""
              },
              new Number
              {
                  Field = "AxisStartJ5",
                  Label = "J5",
                  Tooltip = "J5 start position in degrees.",
                  Value = 0,
                    Unit = ""
              },
              new Number
              {
                  Field = "AxisStartJ6",
                  Label = "J6",
                  Tooltip = "J6 start position in degrees.",
                  Value = 0,
                    Unit = ""
              },
              new Option
              {
                  Field = "StatusTurn",
                  Label = "Initial Posture",
                  Tooltip = "Sets the posture of the initial movement of the robot (e.g. for LIN movements).<br/>\n"
                      + "If the initial position contains a posture value (e.g. PTP) then this value is ignored.<br/>\n"
                      + "None: no posture is forced — the program still starts with a motion to the configured axis start position, and the posture follows implicitly from it. The simulation derives its posture from that start position too, but because no explicit configuration is programmed, None can lead to differences between the simulation and the real robot, especially near singular start positions.",
                  Value = "None",
                  UseDropDown = true,
                  Options = new()
                  {
                      "None",
                      "110", "010", "000", "001", "011", "100", "101", "111"
                  }
              },
              new EndGroup(),

              new StartGroup
              {
                  Label = "Speed",
                  Tooltip = "Robot speed."
              },
              new Number
              {
                  Field = "CPSpeed",
                  Label = "Default CP speed",
                  Tooltip = "Sets the speed for continuous path motions in meters/second.",
                  Value = 0.25f,
                  Unit = " m/sec"
              },
              new Number
              {
                  Field = "PTPSpeedPercent",
                  Label = "Default PTP speed",
                  Tooltip = "Sets the speed for joint motions in percent.",
                  Value = 50,
                  Unit = " %"
              },
              new EndGroup(),

              new StartGroup
              {
                  Label = "Motion Blending",
                  Tooltip = "Robot motion blending."
              },
              new Number
              {
                  Field = "DefaultCNT",
                  Label = "Default CNT",
                  Tooltip = "Sets the termination type used for approximated motions, from CNT0 (slowest, most accurate) to CNT100.",
                  Value = 50,
                  Unit = ""
              },
              new EndGroup(),

              new Tab
              {
                  Field = "AdvancedSettings",
                  Label = "Advanced Settings",
                  Tooltip = "Advanced ZENTANOR Settings"
              },
              new Number
              {
                  Field = "MaxLinesPerFile",
                  Label = "Max Lines per File",
                  Tooltip = "Intended to split the program into several files once the instruction count exceeds this value.<br/>\n"
                      + "Multi-file splitting is not supported yet, so leave this at 0 (no split) — the generator writes a single file and warns instead.",
                  Value = 0,
                  Unit = ""
              },
              new Number
              {
                  Field = "ReservedPRIndex",
                  Label = "Reserved Position Register",
                  Tooltip = "The tool and base values are written into the LS file through this position register.<br/>\n"
                      + "The robot can only take those six values through a position register, so the program uses this one as scratch space and whatever it held before is lost.<br/>\n"
                      + "Pick a register your own programs do not use.",
                  Value = 9,
                  Unit = ""
              },
              new Option
              {
                Field = "CollisionChecking",
                Label = "Collision Checking",
                Tooltip = "Sets the strategy for collision checking. <br/>Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
                Value = "Disabled",
                UseDropDown = true,
                Options = new()
                {
                    "Disabled",
                    "Check Programmed",
                    "Check Programmed and Interpolated"
                }
              },
              new TextArea
                {
                    Field = "Header",
                    Label = "Custom Header",
                    Tooltip = "Adds information to the header of the generated program.",
                    Value = ""
                }
        };
    }
    /// <summary>
    /// Walks the items in list order, finds the public field named by each item's Field, and writes
    /// the item's value into it through reflection.
    /// </summary>
    public void LoadFromUISettings()
    {
        foreach (var item in _settings)
        {
            // GetField with only a name searches public fields, matches case-sensitively, and
            // returns null when no field has that name.
            FieldInfo field = this.GetType().GetField(item.Field);
            // The GUIType picks the concrete item class to cast to, so it has to agree with the
            // class actually constructed in ConstructSettings.
            switch (item.GUIType)
            {
                case SettingsType.Number:
                    // Number items hold floats, and an int field cannot take a boxed float through
                    // SetValue, so int fields get the rounded value instead.
                    if (field.FieldType == typeof(int))
                    {
                        // Example: a Number value of 9.4 for ReservedPRIndex is rounded to 9.0 and
                        // stored as the int 9.
                        field.SetValue(this, (int)MathF.Round(((Number)item).Value));
                    }
                    else
                    {
                        // Float fields such as CPSpeed take the value as is: 0.25 stays 0.25.
                        field.SetValue(this, ((Number)item).Value);
                    }
                    break;
                // Text, Option, FileBrowser and TextArea items carry strings, and each goes into a
                // field of type string.
                case SettingsType.Text:
                    field.SetValue(this, ((Text)item).Value);
                    break;
                // A Toggle's bool goes into a bool field such as SaveFile.
                case SettingsType.Toggle:
                    field.SetValue(this, ((Toggle)item).Value);
                    break;
                case SettingsType.Option:
                    field.SetValue(this, ((Option)item).Value);
                    break;
                case SettingsType.FileBrowser:
                    field.SetValue(this, ((FileBrowser)item).Value);
                    break;
                case SettingsType.TextArea:
                    field.SetValue(this, ((TextArea)item).Value);
                    break;
            }
        }
    }
    /// <summary>
    /// Works in the reverse direction: walks every public field of this class, finds the item whose
    /// Field matches its name, and writes the field's current value into that item.
    /// </summary>
    public void UpdateUISettings()
    {
        // GetFields with no arguments returns public fields only, so _settings, which is private,
        // is never visited here.
        var fields = this.GetType().GetFields();
        foreach (var field in fields)
        {
            var value = field.GetValue(this);
            // Find returns the first item whose Field matches, or null when no item does.
            var item = _settings.Find(delegate (ISettingsItem s) { return s.Field == field.Name.ToString(); });
            // Fields without an item, such as WriteFrameData, are skipped here.
            if (item == null) continue;
            switch (item.GUIType)
            {
                // A boxed int cannot be unboxed as float, so int fields are unboxed as int first
                // and widened: UFrameNumber 1 becomes 1.0; other fields are unboxed as float.
                case SettingsType.Number:
                    ((Number)item).Value = value is int ? (int)value : (float)value;
                    break;
                // A string field is written back unchanged into the matching Text item.
                case SettingsType.Text:
                    ((Text)item).Value = (string)value;
                    break;
                // The bool of a field such as SaveFile goes back into its Toggle item.
                case SettingsType.Toggle:
                    ((Toggle)item).Value = (bool)value;
                    break;
                // The stored option string goes back as the item's selected value, for example
                // "None" for StatusTurn.
                case SettingsType.Option:
                    ((Option)item).Value = (string)value;
                    break;
                // The folder path goes back to the FileBrowser item, so a path set in code appears
                // in the UI.
                case SettingsType.FileBrowser:
                    ((FileBrowser)item).Value = (string)value;
                    break;
                // The header text goes back into the TextArea item unchanged.
                case SettingsType.TextArea:
                    ((TextArea)item).Value = (string)value;
                    break;
            }
        }
    }
}
