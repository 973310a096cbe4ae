/*
 * Turns the inputs of a one-axis turntable into an external axis and outputs the input robot with
 * that axis added through CustomKinematics.AppendExternalAxis. Process reads every input by index
 * and stops on an invalid axis plane or a non-positive speed. It turns the range into float bounds
 * and gets the table and base parts from caches held by each component instance, keyed by mesh
 * fingerprints. The table is built with automatic hulls kept in HullStore, and its outcome is
 * reported before the axis is created. The workpiece is attached last, through its own cache.
 */
using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH2.Components.Abstract;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Methods;
using ZENTANOR.GH2.Params;
using ZENTANOR.GH2.Static;
using Rhino.Geometry;
using Mesh = Rhino.Geometry.Mesh;

namespace ZENTANOR.GH2.Components.ExternalAxes;

/// <summary>
/// Defines a custom single-axis rotary positioner (turntable). The workpiece mesh is modelled on the table at
/// 0° in the positioner's own coordinates, where the positioner is shown in the preview; it then rotates with
/// the table and is included in the collision check once a collision geometry is connected.
/// </summary>
[IoId("3c5bce5e-a57a-491a-a66c-f6e3a86452f8")]
public sealed class CustomRotaryPositioner : AutoHullComponent
{
    /// <summary>
    /// Static, so the icon is shared by all instances. It is created on first request, lock badge
    /// included, and is not rebuilt if the license state changes later.
    /// </summary>
    private static IIcon? _icon;
    protected override IIcon IconInternal => _icon ??= CreateIcon();

    private static IIcon CreateIcon()
    {
        Eto.Drawing.Bitmap bitmap =
            Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.custom_rotary_positioner.png", typeof(CustomRotaryPositioner));

        // Only a valid, non-community license gets the plain bitmap; an invalid or community
        // license gets the lock badge overlaid.
        if (Configuration.LicenseState is { IsValid: true, IsCommunity: false })
            return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(bitmap);

        return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(
            ZENTANOR.GH2.Static.BitmapOperations.OverlayLockBadge(bitmap));
    }

    /// <summary>
    /// Each part has its own cache on this instance. The workpiece cache is not used here directly;
    /// it is passed to CustomKinematics.AttachWorkpiece.
    /// </summary>
    private readonly CustomKinematics.PartCache _tableCache = new();
    private readonly CustomKinematics.PartCache _staticCache = new();
    private readonly CustomKinematics.PartCache _workpieceCache = new();

    public CustomRotaryPositioner()
        : base(new Nomen(
            "Custom Rotary Positioner",
            "Defines a custom single-axis rotary positioner (turntable). Meshes and the axis plane are modelled " +
            "in the positioner's own coordinates at 0°, where the positioner is shown in the preview. Requires license.",
            "ZENTANOR",
            "04 | Other Robots",
            6))
    {
    }

    public CustomRotaryPositioner(IReader reader) : base(reader)
    {
    }

    /// <summary>
    /// Process reads these inputs by position, from Robot at 0 to Name at 10, so adding, removing
    /// or reordering an input here must be matched by the indices there.
    /// </summary>
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("Robot", "ROBOT", "Robot to be coupled with the positioner.",
            Access.Item);
        inputs.AddGeneric("Frame", "FRAME", "Positioner position relative to the robot. Default: X 1500, Z 500.",
            Access.Item, Requirement.MayBeMissing);
        inputs.AddPlane("Axis Plane", "AXIS",
            "Rotation axis at 0°: the plane's origin lies on the axis and its Z axis is the positive rotation " +
            "direction (right-hand rule); X and Y are ignored.",
            Access.Item);
        // Optional: a missing, invalid or zero-length interval leaves the axis unbounded (see
        // Process).
        inputs.AddInterval("Axis Range", "RANGE", "Rotation range in degrees. Default: unlimited.",
            Access.Item, Requirement.MayBeMissing);
        ((Parameter<double>)inputs.AddNumber("Speed", "VEL", "Maximum speed in degrees per second.",
            Access.Item)).Set(90.0);
        inputs.AddMesh("Table Mesh", "TABLE",
            "Meshes of the rotating table, modelled at 0°. Colours from the mesh vertex colours.",
            Access.Twig, Requirement.MayBeMissing);
        inputs.AddMesh("Static Mesh", "STATIC", "Meshes of the stationary base (visual only).",
            Access.Twig, Requirement.MayBeMissing);
        // Read in Process as a PolyMesh. Its content hash is part of the table cache key, and
        // without it the table meshes are decomposed into hulls.
        inputs.AddGeneric("Table Collision", "COLLISION",
            "Optional convex collision geometry of the table (the piece the collision check evaluates). "
            + "When empty, hulls are decomposed from the table meshes.",
            Access.Item, Requirement.MayBeMissing);
        inputs.AddMesh("Workpiece Mesh", "WORKPIECE",
            "Optional meshes of the processed object, modelled on the table at 0°. They rotate with the table. " +
            "Connect Workpiece Collision to include them in the collision check.",
            Access.Twig, Requirement.MayBeMissing);
        inputs.AddGeneric("Workpiece Collision", "WP COLLISION",
            "Optional convex collision geometry of the workpiece, built with the Collision Geometry Builder. " +
            "Without it the workpiece is visual only and not collision-checked.",
            Access.Item, Requirement.MayBeMissing);
        ((Parameter<string>)inputs.AddText("Name", "NAME", "Positioner name.",
            Access.Item)).Set("Custom Positioner");
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Robot with Positioner", "ROBOT", "Robot coupled with the custom positioner.",
            Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        // The license is checked before any input is read, so an unlicensed component gives an
        // error and no output.
        if (!Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        _ = access.GetItem(0, out IRobotProperties? robot);
        // Without a robot there is nothing to couple to, so processing ends with no output and no
        // message.
        if (robot is null) return;

        CartesianPosition? frame = null;
        // A failed optional read leaves the variable at the value set just before it. Here the
        // frame stays null and becomes X 1500, Y 0, Z 500 when the axis is created.
        try { access.GetItem(1, out frame); } catch { /* optional, falls back to the default */ }

        _ = access.GetItem(2, out Plane axisPlane);
        Interval axisRange = Interval.Unset;
        // The catch sets Unset again, so a failed read always ends in an unbounded range.
        try { access.GetItem(3, out axisRange); } catch { axisRange = Interval.Unset; }
        double speed = 90.0;
        try { access.GetItem(4, out speed); } catch { /* optional, keeps the default */ }
        Mesh[]? tableMeshes = null;
        try { access.GetItemArray(5, out tableMeshes); } catch { /* optional, ignores metadata mismatches */ }
        Mesh[]? staticMeshes = null;
        try { access.GetItemArray(6, out staticMeshes); } catch { /* optional, ignores metadata mismatches */ }
        PolyMesh? tableCollision = null;
        try { access.GetItem(7, out tableCollision); } catch { /* optional, falls back to decomposition */ }
        Mesh[]? workpieceMeshes = null;
        try { access.GetItemArray(8, out workpieceMeshes); } catch { /* optional, ignores metadata mismatches */ }
        PolyMesh? workpieceCollision = null;
        try { access.GetItem(9, out workpieceCollision); } catch { /* optional, keeps the workpiece visual only */ }
        string name = "Custom Positioner";
        try { access.GetItem(10, out name); } catch { /* optional, keeps the default */ }

        // The axis uses only the plane's origin and Z axis, so an invalid plane stops processing
        // before any part is built.
        if (!axisPlane.IsValid)
        {
            access.AddError("The Axis Plane is invalid; its Z axis is the rotation axis.");
            return;
        }

        if (speed <= 0)
        {
            access.AddError("The speed must be positive.");
            return;
        }

        // float.MinValue and float.MaxValue stand for an unlimited axis and are kept unless a
        // usable range was given.
        float min = float.MinValue;
        float max = float.MaxValue;
        if (axisRange.IsValid && axisRange.Length != 0)
        {
            // A reversed interval is put in ascending order, so entering 90 to -90 gives min -90
            // and max 90. A zero-length interval such as 10 to 10 skips this block and the axis
            // stays unlimited.
            axisRange.MakeIncreasing();
            min = (float)axisRange.T0;
            max = (float)axisRange.T1;
        }

        // Null mesh inputs become empty arrays, so Fingerprint and BuildPart always get an array.
        Mesh[] visualList = tableMeshes ?? [];
        Mesh[] staticList = staticMeshes ?? [];

        // The key combines the table meshes with a content hash of the collision geometry, or 0
        // when none is connected, so a change to either gives a new key. The builder passes the
        // collision geometry and asks for automatic hulls stored in HullStore under the slot
        // "table".
        PolyMesh table = _tableCache.Get(
            CustomKinematics.Fingerprint(visualList, tableCollision != null ? ContentHash.OfPolyMesh(tableCollision) : 0),
            () => CustomKinematics.BuildPart(visualList, tableCollision, autoHulls: true,
                                             store: HullStore, slot: "table"));
        // The base is visual only, so it is built with no collision geometry and no hull
        // decomposition.
        PolyMesh structure = _staticCache.Get(
            CustomKinematics.Fingerprint(staticList),
            () => CustomKinematics.BuildPart(staticList, null));

        // Both reports read the outcome recorded on the table part, so they must come after the
        // table is taken from its cache.
        AutoHulls.ReportFromFile(access, CustomKinematics.OutcomeOf(table));
        AutoHulls.Report(access, "The table", table, CustomKinematics.OutcomeOf(table));
        MeshInputChecks.WarnHeavyMeshes(access, "Table Mesh",
                                        tableMeshes ?? []);
        MeshInputChecks.WarnHeavyMeshes(access, "Static Mesh",
                                        staticMeshes ?? []);
        MeshInputChecks.WarnHeavyMeshes(access, "Workpiece Mesh",
                                        workpieceMeshes);

        // An empty or whitespace name falls back to the default, and the result is passed as both
        // name arguments.
        string cardName = string.IsNullOrWhiteSpace(name) ? "Custom Positioner" : name;
        // Bounds and speed are narrowed to float here; the axis point and direction come only from
        // the plane's origin and Z axis.
        ExternalAxis axis = ExternalAxis.CreateRotarySingle(
            cardName,
            cardName,
            frame ?? new CartesianPosition(1500, 0, 500),
            axisPlane.Origin.ToVector3(),
            axisPlane.ZAxis.ToVector3(),
            min,
            max,
            (float)speed,
            table,
            structure);

        // AttachWorkpiece returns an axis that replaces the one just created, so this step must
        // come after creation and before the axis is appended.
        axis = CustomKinematics.AttachWorkpiece(axis, workpieceMeshes, workpieceCollision, _workpieceCache);

        // The single output is the robot returned by AppendExternalAxis with this axis added.
        access.SetItem(0, CustomKinematics.AppendExternalAxis(robot, axis));
    }
}
