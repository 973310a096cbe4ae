/*
 * Builds the ordered list of settings items that describes this driver's editor. A Fundamentals
 * tab holds the interaction mode, path smoothing, the UDP link to the external system, path-table
 * output, base frame, start position and speed. An Advanced Settings tab holds collision checking.
 * Each item binds to a member through Field = nameof(...), so the string follows renames. Many
 * bound members (ProgramName, SaveFile, BaseNumber, the Base and AxisStart values, CPSpeed and
 * others) are not declared here and come from outside this class. The public fields below hold the
 * same defaults as their items' Value, so both must be changed together.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Settings;

namespace ZENTANOR.Library.Drivers.LANDALIA;

/// <summary>
/// Adds only the fields used by the UDP link and the path-table options; every other bound member
/// is inherited.
/// </summary>
public class KSS_IOB_Settings : KSS_KRL_Settings
{
    /// <summary>
    /// Must be exactly "Path-Table" or "Servoing", the two strings offered by the Interaction
    /// dropdown, and matches that item's Value.
    /// </summary>
    public string Interaction = "Path-Table";
    /// <summary>
    /// KSS_IOB_Udp.Start takes such a string and accepts either a literal address or a host name,
    /// which it resolves to the first IPv4 address found.
    /// </summary>
    public string ExternalIP = "127.0.0.1";
    /// <summary>
    /// Ports are held as float because the Number items edit float values, while KSS_IOB_Udp.Start
    /// takes int ports, so a conversion is needed between the two.
    /// </summary>
    public float ExternalPort = 30001;
    /// <summary>
    /// KSS_IOB_Udp.Start binds its receiving socket to such a port on every local interface, with
    /// address reuse enabled.
    /// </summary>
    public float LocalPort = 30002;
    /// <summary>
    /// In frames per second. KSS_IOB_Udp.SetMaxDisplayRate turns a rate into a minimum gap between
    /// displayed positions, e.g. 30 → round(1000 / 30) = 33 ms, and uses 33 ms for zero or negative
    /// rates.
    /// </summary>
    public float DisplayRate = 30;
    /// <summary>
    /// Must match "Interpolated" or "Per Motion" from the Samples dropdown.
    /// </summary>
    public string PathTableSamples = "Interpolated";
    /// <summary>
    /// Must match "Spline" or "Linear" from the Path Smoothing dropdown.
    /// </summary>
    public string PathSmoothing = "Spline";

    /// <summary>
    /// Rebuilds the whole list on every call and publishes it only at the end, so the order of the
    /// Add calls is the order of the items. Each StartGroup is closed by an EndGroup before the
    /// next section begins.
    /// </summary>
    public override void ConstructSettings()
    {
        var settings = new List<ISettingsItem>();

        // First of the two tabs: everything up to the Advanced Settings tab is added after it in
        // list order.
        settings.Add(new Tab()
        {
            Field = nameof(Fundamentals),
            Label = "Fundamentals",
            Tooltip = "Basic LANDALIA IO Builder settings."
        });
        // UseDropDown with Options limits the choice to the listed strings, and Value repeats the
        // Interaction field's initializer.
        settings.Add(new Option()
        {
            Field = nameof(Interaction),
            Label = "Interaction",
            Tooltip = "Path-Table generates a time-stamped axis table (take file) from the motions' explicit time stamps.<br/>" +
                      "Servoing streams the current position to the external system whenever the simulation updates.",
            Value = "Path-Table",
            UseDropDown = true,
            Options = new List<string>()
                {
                    "Path-Table",
                    "Servoing"
                }
        });
        settings.Add(new Option()
        {
            Field = nameof(PathSmoothing),
            Label = "Path Smoothing",
            Tooltip = "Spline interpolates the simulation with cubic splines through the programmed positions: every position is still reached at its exact time, but the velocity stays continuous across positions instead of cornering sharply.<br/>" +
                      "Linear keeps the classic straight-segment interpolation.",
            Value = "Spline",
            UseDropDown = true,
            Options = new List<string>()
                {
                    "Spline",
                    "Linear"
                }
        });
        // Groups carry no Field and bind to nothing; this one surrounds the four connection
        // values.
        settings.Add(new StartGroup()
        {
            Label = "External System",
            Tooltip = "UDP connection to the external system."
        });
        settings.Add(new Text()
        {
            Field = nameof(ExternalIP),
            Label = "External IP",
            Tooltip = "Sets the IP address of the external system that receives the streamed positions.",
            Value = "127.0.0.1",
            Unit = ""
        });
        // Its default of 30001 differs from LocalPort's 30002, so sending and receiving start on
        // separate ports.
        settings.Add(new Number()
        {
            Field = nameof(ExternalPort),
            Label = "External Port",
            Tooltip = "Sets the UDP port of the external system.",
            Value = 30001f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(LocalPort),
            Label = "Local Port",
            Tooltip = "Sets the local UDP port on which the robot's current position is received back and visualized.",
            Value = 30002f,
            Unit = ""
        });
        // The unit " fps" has a leading space, like " m/sec" and " %" below, while unitless items
        // pass an empty string.
        settings.Add(new Number()
        {
            Field = nameof(DisplayRate),
            Label = "Max Display Rate",
            Tooltip = "Limits how often received positions are visualized, to keep the viewport load down when the external system streams at a high rate (e.g. every 2 ms). Excess datagrams are dropped, always displaying the newest position.",
            Value = 30f,
            Unit = " fps"
        });
        settings.Add(new EndGroup());
        settings.Add(new StartGroup()
        {
            Label = "Path-Table",
            Tooltip = "Path-Table generation settings."
        });
        settings.Add(new Option()
        {
            Field = nameof(PathTableSamples),
            Label = "Samples",
            Tooltip = "Interpolated writes the solver's interpolated simulation points into the table (dense, preserves LIN paths).<br/>" +
                      "Per Motion writes one keyframe per programmed motion.",
            Value = "Interpolated",
            UseDropDown = true,
            Options = new List<string>()
                {
                    "Interpolated",
                    "Per Motion"
                }
        });
        // ProgramName is inherited, and its default is given only in this item, not in a field
        // initializer of this class.
        settings.Add(new Text()
        {
            Field = nameof(ProgramName),
            Label = "Program Name",
            Tooltip = "Sets the name of the take file. Avoid special or empty characters.",
            Value = "kukaprc_take",
            Unit = ""
        });
        settings.Add(new Toggle()
        {
            Field = nameof(SaveFile),
            Label = "Save File",
            Tooltip = "If enabled, LANDALIA|zentanor will save the take file (JSON) to the given directory.",
            Value = false
        });
        // The default folder is read from Environment.SpecialFolder.Desktop each time
        // ConstructSettings runs, so it follows the current user's desktop.
        settings.Add(new FileBrowser()
        {
            Field = nameof(SaveFolder),
            Label = "Save Folder",
            Tooltip = "Sets the directory where the take file will be saved.",
            Value = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            SelectFolder = true
        });
        settings.Add(new EndGroup());
        settings.Add(new StartGroup()
        {
            Label = "Base",
            Tooltip = "Sets the robot's base coordinate system."
        });
        // Base numbers are offered as the strings "0" to "16", with "6" as the default choice.
        settings.Add(new Option()
        {
            Field = nameof(BaseNumber),
            Label = "Base Number",
            Tooltip = "Sets the base coordinate system as calibrated on the robot.",
            Value = "6",
            UseDropDown = true,
            Options = new List<string>()
                {
                    "0",
                    "1",
                    "2",
                    "3",
                    "4",
                    "5",
                    "6",
                    "7",
                    "8",
                    "9",
                    "10",
                    "11",
                    "12",
                    "13",
                    "14",
                    "15",
                    "16"
                }
        });
        // Per the tooltips, X, Y and Z are in mm and A, B and C in degrees. They all default to 0,
        // which gives no offset between the robot's zero position and the base.
        settings.Add(new Number()
        {
            Field = nameof(BaseX),
            Label = "X",
            Tooltip = "Basevalue X in mm.",
            Value = 0f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(BaseY),
            Label = "Y",
            Tooltip = "Basevalue Y in mm.",
            Value = 0f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(BaseZ),
            Label = "Z",
            Tooltip = "Basevalue Z in mm.",
            Value = 0f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(BaseA),
            Label = "A",
            Tooltip = "Basevalue A in degrees.",
            Value = 0f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(BaseB),
            Label = "B",
            Tooltip = "Basevalue B in degrees.",
            Value = 0f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(BaseC),
            Label = "C",
            Tooltip = "Basevalue C in degrees.",
            Value = 0f,
            Unit = ""
        });
        // Shows a help picture from a relative path instead of an editable value. It is bound to
        // RobotBaseImage.
        settings.Add(new Image()
        {
            Field = nameof(RobotBaseImage),
            Label = "Visual: Robot Base",
            Tooltip = "The base values define the offset from the <br> robot's global zero position to the local base coordinate system.",
            Value = @"/images/help/robot_base.png"
        });
        settings.Add(new EndGroup());
        settings.Add(new StartGroup()
        {
            Label = "Start Position",
            Tooltip = "Sets the robot's start position if no other axis movement is declared."
        });
        // The default start pose is A1..A6 = 0, -90, 90, 0, 0, 0 degrees.
        settings.Add(new Number()
        {
            Field = nameof(AxisStartA1),
            Label = "A1",
            Tooltip = "A1 start position in degrees.",
            Value = 0f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(AxisStartA2),
            Label = "A2",
            Tooltip = "A2 start position in degrees.",
            Value = -90f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(AxisStartA3),
            Label = "A3",
            Tooltip = "A3 start position in degrees.",
            Value = 90f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(AxisStartA4),
            Label = "A4",
            Tooltip = "A4 start position in degrees.",
            Value = 0f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(AxisStartA5),
            Label = "A5",
            Tooltip = "A5 start position in degrees.",
            Value = 0f,
            Unit = ""
        });
        settings.Add(new Number()
        {
            Field = nameof(AxisStartA6),
            Label = "A6",
            Tooltip = "A6 start position in degrees.",
            Value = 0f,
            Unit = ""
        });
        // "&#010;" is the HTML character reference for a line feed, placed after the <br/>. The
        // choices are "None" or three-character posture strings, with "110" as the default.
        settings.Add(new Option()
        {
            Field = nameof(StatusTurn),
            Label = "Posture",
            Tooltip = "Sets the status-posture of the initial movement of the robot (e.g. for LIN movements).<br/>&#010;" +
                      "If the initial position contains a status/turn value (e.g. PTP) then this value is ignored.",
            Value = "110",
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
                    "111"
                }
        });
        settings.Add(new EndGroup());
        settings.Add(new StartGroup()
        {
            Label = "Speed",
            Tooltip = "Robot speed."
        });
        // The CP speed (m/s) and PTP speed (percent) are defaults only; per the tooltips, the
        // motions' time stamps take precedence in Path-Table mode.
        settings.Add(new Number()
        {
            Field = nameof(CPSpeed),
            Label = "Default CP speed",
            Tooltip = "Sets the speed for continuous path motions in meters/second. In Path-Table mode the explicit time stamps take precedence.",
            Value = 0.15f,
            Unit = " m/sec"
        });
        settings.Add(new Number()
        {
            Field = nameof(PTPSpeed),
            Label = "Default PTP speed",
            Tooltip = "Sets the speed for Point-To-Point motions in percent. In Path-Table mode the explicit time stamps take precedence.",
            Value = 10f,
            Unit = " %"
        });
        settings.Add(new EndGroup());
        // The second tab, bound to AdvancedSettings. Only the collision-checking option follows
        // it, with no group around it.
        settings.Add(new Tab()
        {
            Field = nameof(AdvancedSettings),
            Label = "Advanced Settings",
            Tooltip = "Advanced LANDALIA|zentanor Settings"
        });
        settings.Add(new Option()
        {
            Field = nameof(CollisionChecking),
            Label = "Collision Checking",
            Tooltip = "Sets the strategy for collision checking. <br/>" +
                      "Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
            Value = "Disabled",
            UseDropDown = true,
            Options = new List<string>()
                {
                    "Disabled",
                    "Check Programmed",
                    "Check Programmed and Interpolated"
                }
        });

        // Replaces any previously built list with a single assignment.
        _settings = settings;
    }
}
