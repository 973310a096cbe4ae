using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Methods;
using ZENTANOR.GH2.Params;
using ZENTANOR.GH2.Static;
using ZENTANOR.Library.ExternalAxes.LANDALIA;
using Rhino.Geometry;
using Mesh = Rhino.Geometry.Mesh;

namespace ZENTANOR.GH2.Components.ExternalAxes;

/// <summary>
/// Defines the LANDALIA DKP400 dual axis positioner. The workpiece mesh is modelled on the table at 0°/0° in the
/// positioner's own coordinates, where the positioner is shown in the preview. The workpiece then moves with
/// the table and is included in the collision check once a collision geometry is connected.
/// </summary>
[IoId("a3c8e1f2-7b4d-4e6a-9f12-d8a5c3b7e9f1")]
public sealed class LANDALIA_DKP400 : Component
{
    /// <summary>
    /// The icon is built once per type and cached statically, so the lock badge reflects the
    /// license state at first use only.
    /// </summary>
    private static IIcon? _icon;
    protected override IIcon IconInternal => _icon ??= CreateIcon();

    private static IIcon CreateIcon()
    {
        Eto.Drawing.Bitmap bitmap =
            Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.dkp400_24px.png", typeof(LANDALIA_DKP400));

        if (Configuration.LicenseState is { IsValid: true, IsCommunity: false })
            return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(bitmap);

        return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(
            ZENTANOR.GH2.Static.BitmapOperations.OverlayLockBadge(bitmap));
    }

    /// <summary>
    /// Only the workpiece is cached here; the positioner geometry comes from the library class.
    /// </summary>
    private readonly CustomKinematics.PartCache _workpieceCache = new();

    public LANDALIA_DKP400()
        : base(new Nomen(
            "LANDALIA DKP400",
            "Definition of the DKP400 dual axis positioner. Requires license.",
            "ZENTANOR",
            "04 | LANDALIA Robots",
            4))
    {
    }

    public LANDALIA_DKP400(IReader reader)
        : base(reader)
    {
    }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("Robot", "ROBOT", "Robot to be coupled with the DKP400 positioner.",
            Access.Item);
        inputs.AddGeneric("Frame", "FRAME", "Positioner position.",
            Access.Item, Requirement.MayBeMissing);
        inputs.AddMesh("Workpiece Mesh", "WORKPIECE",
            "Optional meshes of the processed object, modelled on the table at 0°/0° in the positioner's own " +
            "coordinates (where the positioner is shown in the preview). They move with the table. " +
            "Connect Workpiece Collision to include them in the collision check.",
            Access.Twig, Requirement.MayBeMissing);
        inputs.AddGeneric("Workpiece Collision", "WP COLLISION",
            "Optional convex collision geometry of the workpiece, built with the Collision Geometry Builder. " +
            "Without it the workpiece is visual only and not collision-checked.",
            Access.Item, Requirement.MayBeMissing);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Robot with DKP400", "DKP400",
            "Robot coupled with the DKP400 positioner.",
            Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        if (!Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        _ = access.GetItem(0, out IRobotProperties? robot);
        // Without a robot there is nothing to couple to, so the component stops silently and
        // leaves the output empty.
        if (robot is null) return;

        CartesianPosition? frame = null;
        try { access.GetItem(1, out frame); } catch { /* optional, falls back to the default */ }
        // A missing frame places the positioner at X 1500, Y 0, Z 500.
        frame ??= new CartesianPosition(1500, 0, 500);

        Mesh[]? workpieceMeshes = null;
        try { access.GetItemArray(2, out workpieceMeshes); } catch { /* optional, ignores metadata mismatches */ }
        PolyMesh? workpieceCollision = null;
        try { access.GetItem(3, out workpieceCollision); } catch { /* optional, keeps the workpiece visual only */ }

        // This positioner is only coupled to robots of the LANDALIA family; any other robot is
        // rejected before the axis is built.
        if (!CustomKinematics.IsFamily(robot, "LANDALIA"))
        {
            access.AddError("The robot is not a LANDALIA robot.");
            return;
        }

        ExternalAxis axis = new ZENTANOR.Library.ExternalAxes.LANDALIA.LANDALIA_DKP400(frame);

        MeshInputChecks.WarnHeavyMeshes(access, "Workpiece Mesh", workpieceMeshes);

        // The workpiece rides on the table at 0°/0° and joins collision checks only when its
        // collision geometry is connected.
        axis = CustomKinematics.AttachWorkpiece(axis, workpieceMeshes, workpieceCollision, _workpieceCache);

        access.SetItem(0, CustomKinematics.AppendExternalAxis(robot, axis));
    }
}
