/*
 * Builds a new robot value with a LANDALIA KP1V500 single-axis positioner, optionally carrying
 * workpiece meshes that rotate with its table. After the license check, Process reads the robot,
 * an optional pose and the workpiece inputs, and rejects robots outside the LANDALIA family. It
 * then creates the library LANDALIA_KP1V axis at that pose. The workpiece is attached through
 * AttachWorkpiece with a cache owned by this instance, and the result is appended with
 * AppendExternalAxis. The static icon is created on first use and carries a lock badge without a
 * valid non-community license.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH2.Methods;

namespace ZENTANOR.GH2.Components.ExternalAxes;
using Core = ZENTANOR.Core;

/// <summary>
/// Grasshopper component that appends a LANDALIA KP1V500 single-axis positioner to a LANDALIA robot,
/// optionally with a workpiece.
/// </summary>
[GrasshopperIO.IoId("522f1660-c6e6-40cd-81c0-71a5fbe4ed9e")]
public sealed class LANDALIA_KP1V500 : Component
{
    /// <summary>
    /// Static, so every component of this type shares one icon instance.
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
        var base_icon = Bitmap.FromResource("ZENTANOR.GH2.Resources.KP1V5001000.png", typeof(LANDALIA_KP1V500));
        var state = ZENTANOR.GH2.Static.Configuration.LicenseState;
        // All three conditions must hold for the unbadged icon. A null state falls through to the
        // badged version.
        if (state is not null && state.IsValid && !state.IsCommunity) return AbstractIcon.FromBitmap(base_icon);
        return AbstractIcon.FromBitmap(ZENTANOR.GH2.Static.BitmapOperations.OverlayLockBadge(base_icon));
    }

    public LANDALIA_KP1V500()
        : base(
            new Nomen(
                "LANDALIA KP1V500",
                "Definition of the KP1V500 single axis positioner. Requires license.",
                "ZENTANOR",
                "04 | LANDALIA Robots",
                4,
                Rank.Axioms))
    { }

    public LANDALIA_KP1V500(GrasshopperIO.IReader reader)
        : base(reader) { }

    /// <summary>
    /// Kept for the component's lifetime and reused on each solve by AttachWorkpiece.
    /// </summary>
    private readonly CustomKinematics.PartCache _workpieceCache = new();

    protected override void AddInputs(InputAdder inputs)
    {
        // Registration order sets the access indices: robot 0, frame 1, meshes 2, collision 3.
        inputs.AddGeneric("Robot", "ROBOT", "Robot to be mounted on LANDALIA KP1V500 positioner.", Access.Item, Requirement.Required);
        inputs.AddGeneric("Frame", "FRAME", "Robot position on positioner.", Access.Item, Requirement.Optional);
        inputs.AddMesh("Workpiece Mesh", "WORKPIECE", "Optional meshes of the processed object, modelled on the table at 0° in the positioner's own coordinates " + "(where the positioner is shown in the preview). They rotate with the table. Connect Workpiece Collision to include " + "them in the collision check.", Access.List, Requirement.Optional);
        inputs.AddGeneric("Workpiece Collision", "WP COLLISION", "Optional convex collision geometry of the workpiece, built with the Collision Geometry Builder. Without it the workpiece is " + "visual only and not collision-checked.", Access.Item, Requirement.Optional);
    }

    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric("Robot with KP1V500", "KP1V500", "Robot with LANDALIA KP1V500 positioner.");

    protected override void Process(IDataAccess access)
    {
        // The license gate runs before any input is read, so an unlicensed solve reads nothing.
        if (!Static.Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        access.GetItem(0, out IRobotProperties robot);
        if (robot is null) return;

        Core.Primitives.CartesianPosition position = null;
        // Read failures are swallowed. A null result is then replaced by the default pose.
        try
        {
            access.GetItem(1, out position);
        }
        catch
        { }

        if (position is null)
        {
            // Default pose: 1500, 0, 500 for position and 0, 0, 0 for rotation, the same values
            // the other positioner components use.
            position = new Core.Primitives.CartesianPosition(1500, 0, 500, 0, 0, 0);
        }

        Rhino.Geometry.Mesh[] workpiece = null;
        try
        {
            // Meshes are read as a list. If reading throws, workpiece stays null and is passed on
            // as null.
            access.GetItemArray(2, out workpiece);
        }
        catch
        { }

        PolyMesh workpiece_collision = null;
        try
        {
            // Without collision geometry, the workpiece is described as visual only.
            access.GetItem(3, out workpiece_collision);
        }
        catch
        { }

        // The brand check comes after input reading, and a non-LANDALIA robot gets an error with no
        // output.
        if (!CustomKinematics.IsFamily(robot, "LANDALIA"))
        {
            access.AddError("The robot is not a LANDALIA robot.");
            return;
        }

        // The LANDALIA_KP1V library axis is built for this KP1V500 component.
        ZENTANOR.Core.Classes.ExternalAxis axis = new ZENTANOR.Library.ExternalAxes.LANDALIA.LANDALIA_KP1V(position);
        // The warning is issued before attaching, and the returned axis replaces the bare
        // positioner.
        ZENTANOR.GH2.Methods.MeshInputChecks.WarnHeavyMeshes(access, "Workpiece Mesh", workpiece); axis = CustomKinematics.AttachWorkpiece(axis, workpiece, workpiece_collision, _workpieceCache);

        // The appended result, not the input robot, is written to the single output.
        access.SetItem(0, CustomKinematics.AppendExternalAxis(robot, axis));
    }
}
