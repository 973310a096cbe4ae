/*
 * Puts a NEURA robot on a NEURA MAV-500 mobile platform and outputs the modified robot. Process
 * requires a full license, reads the robot, and rejects robots outside the NEURA family. It then
 * copies the robot with CloneForModification, carries over its data, collision geometry and tool
 * dictionary, and clones each existing external axis. The MAV-500 axis is added last. The platform
 * takes no pose input, so it is constructed with no arguments.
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
using ZENTANOR.GH2.Methods;

namespace ZENTANOR.GH2.Components.ExternalAxes;

[GrasshopperIO.IoId("4562fa7c-ed8e-4859-9933-b48a12728703")]
public sealed class NEURA_MAV : Component
{
    /// <summary>
    /// Static icon shared by the type and created on first access, with the license badge fixed at
    /// that point.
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
        var base_icon = Bitmap.FromResource("ZENTANOR.GH2.Resources.MAV500_24px.png", typeof(NEURA_MAV));
        var state = ZENTANOR.GH2.Static.Configuration.LicenseState;
        // The unbadged icon requires a non-null, valid, non-community state.
        if (state is not null && state.IsValid && !state.IsCommunity) return AbstractIcon.FromBitmap(base_icon);
        return AbstractIcon.FromBitmap(ZENTANOR.GH2.Static.BitmapOperations.OverlayLockBadge(base_icon));
    }

    public NEURA_MAV()
        : base(
            new Nomen(
                "NEURA MAV-500",
                "Definition of the NEURA AGV MAV-500. Requires license.",
                "ZENTANOR",
                "04 | Other Robots",
                4,
                Rank.Axioms))
    { }

    public NEURA_MAV(GrasshopperIO.IReader reader)
        : base(reader) { }

    /// <summary>
    /// Robot is the only input, at index 0.
    /// </summary>
    protected override void AddInputs(InputAdder inputs) =>
        inputs.AddGeneric("Robot", "ROBOT", "Robot to be mounted on NEURA MAV-500.", Access.Item, Requirement.Required);

    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric("Robot on MAV500", "MAV500", "Robot with NEURA MAV-500.");

    protected override void Process(IDataAccess access)
    {
        if (!Static.Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        access.GetItem(0, out IRobotProperties robot);
        // A null robot leaves the output empty without an error.
        if (robot is null) return;

        // Only NEURA robots are accepted, unlike the LANDALIA-only components.
        if (!CustomKinematics.IsFamily(robot, "NEURA"))
        {
            access.AddError("The robot is not a NEURA robot.");
            return;
        }

        // The new axis array is built on a separate copy, so the change goes onto the copy rather
        // than into the input robot's own array.
        IRobotProperties copy = CustomRobotProperties.CloneForModification(robot);
        copy.Data = robot.Data;
        copy.CollisionGeometry = robot.CollisionGeometry;
        copy.ToolDictionary = robot.ToolDictionary;
        // Existing axes are cloned one by one. A null array becomes empty.
        copy.ExternalAxes = robot.ExternalAxes is not null ? robot.ExternalAxes.Select(a => a.Clone()).ToArray() : [];

        // The platform is appended after any existing axes. A robot with no axes outputs exactly
        // one.
        List<ExternalAxis> axes = [.. copy.ExternalAxes];
        axes.Add(new ZENTANOR.Library.ExternalAxes.NEURA.NEURA_MAV500());
        copy.ExternalAxes = axes.ToArray();
        access.SetItem(0, copy);
    }
}
