/*
 * Mounts a LANDALIA robot on a KL4000 rail whose length and lay-out follow a travel range and
 * direction. Process checks for a full license, reads the robot, an optional start pose, the range
 * and the direction, and then validates the robot family and the range. The library constructor
 * receives the pose, the range bounds as floats and the converted direction. An ArgumentException
 * from that constructor becomes a component error. The result goes through AppendExternalAxis.
 */
using System.Linq;
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Methods;
using Rhino.Geometry;

namespace ZENTANOR.GH2.Components.ExternalAxes;

/// <summary>
/// Grasshopper component that mounts a LANDALIA robot on a KL4000 rail whose length and direction
/// follow the given travel range and direction.
/// </summary>
[GrasshopperIO.IoId("1b953476-6af0-4453-add9-76e546fafbe2")]
public sealed class LANDALIA_KL4000_Modular : Component
{
    /// <summary>
    /// Cached once per type. The badge depends on the license state when the icon is first
    /// requested.
    /// </summary>
    private static IIcon _icon;

    protected override IIcon IconInternal
    {
        get
        {
            if (_icon is null)
            {
                _icon = CreateIcon();
            }

            return _icon;
        }
    }

    private static IIcon CreateIcon()
    {
        var base_icon = Bitmap.FromResource("ZENTANOR.GH2.Resources.kl4000_modular.png", typeof(LANDALIA_KL4000_Modular));
        var state = ZENTANOR.GH2.Static.Configuration.LicenseState;
        if (state is not null && state.IsValid && !state.IsCommunity) return AbstractIcon.FromBitmap(base_icon);
        return AbstractIcon.FromBitmap(ZENTANOR.GH2.Static.BitmapOperations.OverlayLockBadge(base_icon));
    }

    public LANDALIA_KL4000_Modular()
        : base(
            new Nomen(
                "LANDALIA KL4000 Modular",
                "Definition of a KL4000 linear axis with a custom travel range and direction. The rail is built to fit the " + "range and laid along the direction. Requires license.",
                "ZENTANOR",
                "04 | LANDALIA Robots",
                4,
                Rank.Axioms))
    { }

    public LANDALIA_KL4000_Modular(GrasshopperIO.IReader reader)
        : base(reader) { }

    protected override void AddInputs(InputAdder inputs)
    {
        // Inputs 0 to 3 match the indices read in Process. The range and direction inputs are
        // required but get defaults through the Parameter casts, so they have values until they
        // are overridden.
        inputs.AddGeneric("Robot", "ROBOT", "Robot to be mounted on the LANDALIA KL4000 rail.", Access.Item, Requirement.Required);
        // Range defaults to 0 to 3400, and direction defaults to world X (1, 0, 0).
        inputs.AddGeneric("Frame", "FRAME", "Robot position at axis value 0, in world coordinates. Default: world " + "origin, the centre of the carriage's mounting face.", Access.Item, Requirement.Optional);
        ((Parameter<Interval>)inputs
            .AddInterval("Axis Range", "RANGE", "Travel range in mm. The rail is built to fit it: it reaches beyond the carriage at axis value 0 by the " +
            "range's maximum in the rail direction and by its minimum against it, e.g. -1500 to 1500 for a robot starting in the middle. " + "Default: 0 to 3400, the standard KL4000.", Access.Item, Requirement.Required))
            .Set(new Interval(0, 3400));
        ((Parameter<Vector3d>)inputs.AddVector("Direction", "DIR", "Direction of the rail in the robot's world coordinates: the rail is laid along it with its top facing up, " + "and positive axis values move the robot this way. Default: world X.", Access.Item, Requirement.Required)).Set(new Vector3d(1, 0, 0));
    }

    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric("Robot on KL4000", "KL4000", "Robot with the LANDALIA KL4000 rail.");

    protected override void Process(IDataAccess access)
    {
        if (!Static.Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        access.GetItem(0, out IRobotProperties robot);
        // A null robot stops the solve silently.
        if (robot is null) return;

        CartesianPosition position = null;
        // A failed pose read is swallowed, leaving position null. It is replaced by the
        // parameterless CartesianPosition at construction.
        try
        {
            access.GetItem(1, out position);
        }
        catch
        { }

        // Range and direction are read without try/catch, unlike the optional pose.
        access.GetItem(2, out Interval range);
        access.GetItem(3, out Vector3d direction);

        if (!CustomKinematics.IsFamily(robot, "LANDALIA"))
        {
            access.AddError("The robot is not a LANDALIA robot.");
            return;
        }

        // Rhino marks an interval invalid when a bound is unset or not a valid number. Such a
        // range stops here with an error.
        if (!range.IsValid)
        {
            access.AddError("The Axis Range is invalid.");
            return;
        }

        ExternalAxis axis;
        try
        {
            // Bounds are narrowed from double to float. For the range -1500 to 1500, Min is -1500
            // and Max is 1500, which are passed in that order.
            axis = new ZENTANOR.Library.ExternalAxes.LANDALIA.LANDALIA_KL4000_Modular(position ?? new CartesianPosition(), (float)range.Min, (float)range.Max, direction.ToVector3());
        }
        catch (System.ArgumentException ex)
        {
            access.AddError(ex.Message);
            return;
        }

        access.SetItem(0, CustomKinematics.AppendExternalAxis(robot, axis));
    }
}
