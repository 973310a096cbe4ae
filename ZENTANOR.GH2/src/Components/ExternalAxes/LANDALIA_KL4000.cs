/*
 * Mounts a LANDALIA robot on a KL4000 linear rail and outputs the modified robot. Process checks
 * for a full license, reads the robot and an optional rail pose, then rejects robots outside the
 * LANDALIA family. Unlike the positioner components, it does not call AppendExternalAxis. It
 * builds the copy inline instead: it clones the robot, carries over its data, collision geometry
 * and tool dictionary, and clones each existing external axis. The rail axis is then added last.
 */
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH2.Methods;

namespace ZENTANOR.GH2.Components.ExternalAxes;

/// <summary>
/// Grasshopper component that mounts a LANDALIA robot on a fixed-length KL4000 linear rail.
/// </summary>
[GrasshopperIO.IoId("7dd7124e-9708-4fc6-ba11-ba970ab28266")]
public sealed class LANDALIA_KL4000 : Component
{
    private static IIcon _icon;

    /// <summary>
    /// Built once for the type on first access. The license badge chosen then is kept for later
    /// reads.
    /// </summary>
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
        var base_icon = Bitmap.FromResource("ZENTANOR.GH2.Resources.kl1500.png", typeof(LANDALIA_KL4000));
        var state = ZENTANOR.GH2.Static.Configuration.LicenseState;
        if (state is not null && state.IsValid && !state.IsCommunity) return AbstractIcon.FromBitmap(base_icon);
        return AbstractIcon.FromBitmap(ZENTANOR.GH2.Static.BitmapOperations.OverlayLockBadge(base_icon));
    }

    public LANDALIA_KL4000()
        : base(
            new Nomen(
                "LANDALIA KL4000",
                "Definition of a 3400mm KL4000 linear axis. Requires license.",
                "ZENTANOR",
                "04 | LANDALIA Robots",
                4,
                Rank.Axioms))
    { }

    public LANDALIA_KL4000(GrasshopperIO.IReader reader)
        : base(reader) { }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("Robot", "ROBOT", "Robot to be mounted on LANDALIA KL4000 rail.", Access.Item, Requirement.Required);
        inputs.AddGeneric("Frame", "FRAME", "Robot position on rail.", Access.Item, Requirement.Optional);
    }

    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric("Robot on KL4000", "KL4000", "Robot with LANDALIA KL4000 rail.");

    /// <summary>
    /// The steps run in a fixed order: license, robot, rail pose, family check, copy. An error at
    /// any step leaves the output unset.
    /// </summary>
    protected override void Process(IDataAccess access)
    {
        if (!Static.Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        access.GetItem(0, out IRobotProperties robot);
        if (robot is null) return;

        CartesianPosition rail_position = null;
        try
        {
            access.GetItem(1, out rail_position);
        }
        catch
        { }

        // With no pose connected, or a failed read, the rail uses the parameterless
        // CartesianPosition.
        if (rail_position is null) rail_position = new CartesianPosition();

        if (!CustomKinematics.IsFamily(robot, "LANDALIA"))
        {
            access.AddError("The robot is not a LANDALIA robot.");
            return;
        }

        // The new axis array is built on a separate copy, so the change goes onto the copy rather
        // than into the input robot's own array.
        IRobotProperties copy = CustomRobotProperties.CloneForModification(robot);
        // These three members are assigned straight from the input robot, not cloned.
        copy.Data = robot.Data;
        copy.CollisionGeometry = robot.CollisionGeometry;
        copy.ToolDictionary = robot.ToolDictionary;
        // Each existing axis is cloned one by one. A robot with no axes array gets an empty one,
        // so the list below never starts from null.
        copy.ExternalAxes = robot.ExternalAxes is not null ? robot.ExternalAxes.Select(a => a.Clone()).ToArray() : [];

        // The rail goes after all existing axes. For example, a robot with one axis outputs two,
        // with the rail at index 1.
        List<ExternalAxis> axes = [.. copy.ExternalAxes];
        axes.Add(new ZENTANOR.Library.ExternalAxes.LANDALIA.LANDALIA_KL4000(rail_position));
        copy.ExternalAxes = axes.ToArray();
        access.SetItem(0, copy);
    }
}
