using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Methods;
using ZENTANOR.GH2.Static;
using Plane = Rhino.Geometry.Plane;

namespace ZENTANOR.GH2.Components.Robots;

/// <summary>
///     Modifies robot properties. Requires paid license.
/// </summary>
[IoId("644a4c96-346e-4797-a8dc-caa9c49025cb")]
public sealed class ModifyRobot : Component
{
    /// <summary>
    ///     Icon of the component.
    /// </summary>
    private static Grasshopper2.UI.Icon.IIcon _icon;

    /// <summary>
    ///     Gets the icon that should be used to represent the ModifyRobot component on the toolbar.
    ///     The icon is a bitmap image that is overlaid with a lock badge if no paid license is available.
    /// </summary>
    protected override Grasshopper2.UI.Icon.IIcon IconInternal => ModifyRobot._icon ?? (ModifyRobot._icon = CreateIcon());

    /// <summary>
    ///     Gets the icon for this component. Shows lock badge if no paid license.
    /// </summary>
    private static Grasshopper2.UI.Icon.IIcon CreateIcon()
    {
        Bitmap baseBitmap = Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.custom_robot.png", typeof(ModifyRobot));
        // The licence state is read only when the icon is first requested. The result is cached in
        // _icon, so a licence that changes later does not swap the icon.
        var license = Static.Configuration.LicenseState;
        // Only a valid, non-community licence gets the plain bitmap. A null licence state, an
        // invalid licence or a community licence all get the lock badge.
        if (license is not null && license.IsValid && !license.IsCommunity)
        {
            return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(baseBitmap);
        }

        return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(Static.BitmapOperations.OverlayLockBadge(baseBitmap));
    }

    /// <summary>
    ///     Constructor method for the ModifyRobot class.
    ///     Initializes a new instance of the ModifyRobot class.
    /// </summary>
    public ModifyRobot() : base(new Grasshopper2.UI.Nomen("Modify Robot",
        "Modifies an existing robot model, e.g. to adjust axis limits. Requires license.", "ZENTANOR", "04 | Other Robots",
        7, Grasshopper2.UI.Rank.Minor, null))
    {
    }

    /// <summary>
    ///     Constructor method for the ModifyRobot class.
    ///     Initializes a new instance of the ModifyRobot class by reading data from a stream.
    /// </summary>
    /// <param name="reader">The stream reader.</param>
    public ModifyRobot(IReader reader) : base(reader)
    {
    }

    /// <summary>
    ///     Adds inputs to the ModifyRobot component.
    /// </summary>
    /// <param name="inputs">The InputAdder object used to add inputs to the component.</param>
    protected override void AddInputs(Grasshopper2.Components.InputAdder inputs)
    {
        inputs.AddGeneric("Robot", "ROBOT", "Robot to modify.", Grasshopper2.Parameters.Access.Item,
            Grasshopper2.Parameters.Requirement.Mandatory);
        inputs.AddNumber("Minimum Axis Limits", "MIN LIM", "Minimum axis limits in degrees.",
            Grasshopper2.Parameters.Access.List, Grasshopper2.Parameters.Requirement.Optional);
        inputs.AddNumber("Maximum Axis Limits", "MAX LIM", "Maximum axis limits in degrees.",
            Grasshopper2.Parameters.Access.List, Grasshopper2.Parameters.Requirement.Optional);
        inputs.AddNumber("Axis Speed", "VEL", "Axis speed in degrees per second.",
            Grasshopper2.Parameters.Access.List, Grasshopper2.Parameters.Requirement.Optional);
        inputs.AddPlane("Root CS", "ROOT CS", "Root coordinate system of the robot.", Grasshopper2.Parameters.Access.Item,
            Grasshopper2.Parameters.Requirement.Mandatory)
            .Set(Rhino.Geometry.Plane.Unset);
        inputs.AddText("Name", "NAME", "Robot name.", Grasshopper2.Parameters.Access.Item,
            Grasshopper2.Parameters.Requirement.Mandatory)
            .Set("");
    }

    /// <summary>
    ///     Adds outputs to the ModifyRobot component.
    /// </summary>
    /// <param name="outputs">The OutputAdder object to add outputs to.</param>
    protected override void AddOutputs(Grasshopper2.Components.OutputAdder outputs)
    {
        outputs.AddGeneric("Modified Robot", "ROBOT", "Modified Robot.", Grasshopper2.Parameters.Access.Item);
    }

    /// <summary>
    ///     Executes the code for the ModifyRobot component.
    /// </summary>
    /// <param name="access">The data access object for getting and setting output values.</param>
    protected override void Process(Grasshopper2.Components.IDataAccess access)
    {
        // The licence is checked before any input is read. Without a full licence the component
        // reports an error and sets no output.
        if (!Static.Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        access.GetItem(0, out IRobotProperties baseRobot);
        // A missing robot ends the solve quietly, with no error and no output.
        if (baseRobot is null)
        {
            return;
        }

        double[] minimumAxisLimits = null;
        double[] maximumAxisLimits = null;
        double[] axisSpeed = null;
        // Each list read is wrapped on its own, so a failure on one list leaves only that array
        // null. A null array later means the robot's existing values are kept.
        try
        {
            access.GetItemArray(1, out minimumAxisLimits);
        }
        catch
        {
        }

        try
        {
            access.GetItemArray(2, out maximumAxisLimits);
        }
        catch
        {
        }

        try
        {
            access.GetItemArray(3, out axisSpeed);
        }
        catch
        {
        }

        // Root CS defaults to Plane.Unset and Name to an empty string. Both defaults mean the base
        // robot's value is kept.
        access.GetItem(4, out Plane plane);
        access.GetItem(5, out string name);

        // The axis arrays are copied so that writes to the modified robot do not reach the base
        // robot's arrays. A null array on the base robot becomes an empty one.
        var robot = CustomRobotProperties.CloneForModification(baseRobot);
        robot.AxisRangeMin = (float[])(baseRobot.AxisRangeMin ?? []).Clone();
        robot.AxisRangeMax = (float[])(baseRobot.AxisRangeMax ?? []).Clone();
        robot.AxisSpeed = (float[])(baseRobot.AxisSpeed ?? []).Clone();
        if (baseRobot.ExternalAxes is not null && baseRobot.ExternalAxes.Length > 0)
        {
            robot.ExternalAxes = baseRobot.ExternalAxes.Select(x => x.Clone()).ToArray();
        }

        // The &= operator evaluates every check, so all length mismatches are reported in one
        // solve before the method returns.
        bool valid = true;
        valid &= ValidateModificationValues(minimumAxisLimits, "Minimum Axis Limits", robot.AxisRangeMin, access);
        valid &= ValidateModificationValues(maximumAxisLimits, "Maximum Axis Limits", robot.AxisRangeMax, access);
        valid &= ValidateModificationValues(axisSpeed, "Axis Speed", robot.AxisSpeed, access);
        if (!valid)
        {
            return;
        }

        // An empty or missing list keeps the copied values. Values narrow from double to float,
        // and their count was already checked against the robot.
        if (maximumAxisLimits is not null && maximumAxisLimits.Length > 0)
        {
            robot.AxisRangeMax = maximumAxisLimits.Select(x => (float)x).ToArray();
        }

        if (minimumAxisLimits is not null && minimumAxisLimits.Length > 0)
        {
            robot.AxisRangeMin = minimumAxisLimits.Select(x => (float)x).ToArray();
        }

        if (axisSpeed is not null && axisSpeed.Length > 0)
        {
            robot.AxisSpeed = axisSpeed.Select(x => (float)x).ToArray();
        }

        // A non-empty name replaces both Name and ShortName.
        if (!string.IsNullOrEmpty(name))
        {
            robot.Name = name;
            robot.ShortName = name;
        }

        // Plane.Unset, the input default, leaves the base robot's root frame in place.
        if (plane != Rhino.Geometry.Plane.Unset)
        {
            robot.RootCS = (Matrix4x4)plane.ToCS();
        }

        var robotToReturn = CustomKinematics.WrapCustom(robot, baseRobot);
        access.SetItem(0, robotToReturn);
    }

    /// <summary>
    /// Returns true when no values are given, when the robot has no existing values (then any count
    /// is accepted), or when the counts match. Otherwise an error names the input and both counts,
    /// e.g. "Axis Speed expects 6 values for this robot but received 7."
    /// </summary>
    private static bool ValidateModificationValues(double[]? values, string inputName, float[]? existing,
        Grasshopper2.Components.IDataAccess access)
    {
        if (values is null || values.Length == 0)
        {
            return true;
        }

        if (existing is null || existing.Length == 0 || values.Length == existing.Length)
        {
            return true;
        }

        access.AddError(inputName + " expects " + existing.Length + " values for this robot but received " + values.Length + ".");
        return false;
    }
}
