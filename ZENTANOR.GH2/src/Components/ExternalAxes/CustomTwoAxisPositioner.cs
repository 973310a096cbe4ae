/*
 * Builds a two-axis positioner, a tilt axis carrying a rotation axis, from axis planes and meshes,
 * and outputs the input robot with it added through CustomKinematics.AppendExternalAxis. Process
 * reads every input by index and checks both planes, the speed list and the range list. It turns
 * each range into float bounds stored tilt first, rotation second. Three parts come from caches
 * held by each instance and keyed by mesh fingerprints. The base and tilt parts are built without
 * collision geometry, while the table uses its collision input or automatic hulls stored in
 * HullStore. The workpiece is attached to the finished axis through its own cache.
 */
using System.Linq;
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
/// Defines a custom two-axis positioner: a tilt axis with a rotation axis mounted on it. All meshes and axis
/// planes are modelled in the positioner's own coordinates at 0°/0°; the tilt mesh rides on the tilt axis, the
/// table and the workpiece ride on both axes and are included in the collision check once a collision
/// geometry is connected.
/// </summary>
[IoId("745aca2e-9f8d-4e94-820f-6f92f041e4c7")]
public sealed class CustomTwoAxisPositioner : AutoHullComponent
{
    /// <summary>
    /// Static and shared by all instances: the icon and its badge are created once, on first
    /// request, and are not rebuilt if the license state changes later.
    /// </summary>
    private static IIcon? _icon;
    protected override IIcon IconInternal => _icon ??= CreateIcon();

    private static IIcon CreateIcon()
    {
        Eto.Drawing.Bitmap bitmap =
            Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.custom_two_axis_positioner.png", typeof(CustomTwoAxisPositioner));

        // A valid, non-community license shows the plain bitmap; any other state gets the lock
        // badge.
        if (Configuration.LicenseState is { IsValid: true, IsCommunity: false })
            return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(bitmap);

        return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(
            ZENTANOR.GH2.Static.BitmapOperations.OverlayLockBadge(bitmap));
    }

    /// <summary>
    /// One cache per part on this instance. The workpiece cache goes to
    /// CustomKinematics.AttachWorkpiece, while the other three are read in Process.
    /// </summary>
    private readonly CustomKinematics.PartCache _staticCache = new();
    private readonly CustomKinematics.PartCache _tiltCache = new();
    private readonly CustomKinematics.PartCache _tableCache = new();
    private readonly CustomKinematics.PartCache _workpieceCache = new();

    public CustomTwoAxisPositioner()
        : base(new Nomen(
            "Custom 2-Axis Positioner",
            "Defines a custom two-axis positioner (tilt + rotation). Meshes and axis planes are modelled " +
            "in the positioner's own coordinates at 0°/0°, where the positioner is shown in the preview. Requires license.",
            "ZENTANOR",
            "04 | Other Robots",
            6))
    {
    }

    public CustomTwoAxisPositioner(IReader reader) : base(reader)
    {
    }

    /// <summary>
    /// Process reads these inputs by position, from Robot at 0 to Name at 12. Ranges and speeds are
    /// twigs whose first entry is the tilt axis and whose second is the rotation axis.
    /// </summary>
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("Robot", "ROBOT", "Robot to be coupled with the positioner.",
            Access.Item);
        inputs.AddGeneric("Frame", "FRAME", "Positioner position relative to the robot. Default: X 1500, Z 500.",
            Access.Item, Requirement.MayBeMissing);
        inputs.AddPlane("Tilt Axis Plane", "TILT AXIS",
            "First axis at 0°: tilts the rotation axis and the table. The plane's origin lies on the axis and its " +
            "Z axis is the positive rotation direction (right-hand rule); X and Y are ignored.",
            Access.Item);
        inputs.AddPlane("Rotation Axis Plane", "ROT AXIS",
            "Second axis at 0°: spins the table. The plane's origin lies on the axis and its Z axis is the " +
            "positive rotation direction (right-hand rule); X and Y are ignored.",
            Access.Item);
        // Either empty or exactly two intervals; any other count stops Process with an error.
        inputs.AddInterval("Axis Ranges", "RANGES",
            "Rotation ranges in degrees, tilt first (2 intervals). Default: unlimited.",
            Access.Twig, Requirement.MayBeMissing);
        // No default value is set on the parameter itself; Process supplies 90, 90 when the list
        // is missing or empty.
        inputs.AddNumber("Speeds", "VEL", "Maximum speeds in degrees per second, tilt first (2 values). Default: 90, 90.",
            Access.Twig, Requirement.MayBeMissing);
        inputs.AddMesh("Static Mesh", "STATIC", "Meshes of the stationary base (visual only).",
            Access.Twig, Requirement.MayBeMissing);
        inputs.AddMesh("Tilt Mesh", "TILT", "Meshes of the part moved by the tilt axis only (visual only), modelled at 0°.",
            Access.Twig, Requirement.MayBeMissing);
        inputs.AddMesh("Table Mesh", "TABLE",
            "Meshes of the table moved by both axes, modelled at 0°/0°. Colours from the mesh vertex colours.",
            Access.Twig, Requirement.MayBeMissing);
        inputs.AddGeneric("Table Collision", "COLLISION",
            "Optional convex collision geometry of the table (the piece the collision check evaluates). "
            + "When empty, hulls are decomposed from the table meshes.",
            Access.Item, Requirement.MayBeMissing);
        inputs.AddMesh("Workpiece Mesh", "WORKPIECE",
            "Optional meshes of the processed object, modelled on the table at 0°/0°. They move with the table. " +
            "Connect Workpiece Collision to include them in the collision check.",
            Access.Twig, Requirement.MayBeMissing);
        inputs.AddGeneric("Workpiece Collision", "WP COLLISION",
            "Optional convex collision geometry of the workpiece, built with the Collision Geometry Builder. " +
            "Without it the workpiece is visual only and not collision-checked.",
            Access.Item, Requirement.MayBeMissing);
        ((Parameter<string>)inputs.AddText("Name", "NAME", "Positioner name.",
            Access.Item)).Set("Custom 2-Axis Positioner");
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Robot with Positioner", "ROBOT", "Robot coupled with the custom two-axis positioner.",
            Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        // The license is checked before any input is read, so an unlicensed component gives only
        // an error.
        if (!Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        _ = access.GetItem(0, out IRobotProperties? robot);
        // Without a robot, processing ends silently with no output.
        if (robot is null) return;

        CartesianPosition? frame = null;
        // A failed optional read leaves the variable at the value set just before it. Here the
        // frame stays null and is replaced by X 1500, Y 0, Z 500 when the axis is created.
        try { access.GetItem(1, out frame); } catch { /* optional, falls back to the default */ }

        _ = access.GetItem(2, out Plane tiltPlane);
        _ = access.GetItem(3, out Plane rotationPlane);
        Interval[]? ranges = null;
        try { access.GetItemArray(4, out ranges); } catch { /* optional lists may be unset */ }
        double[]? speeds = null;
        try { access.GetItemArray(5, out speeds); } catch { /* optional lists may be unset */ }
        // A missing or empty speed list means 90 degrees per second on both axes; any other list
        // is checked below.
        if (speeds is null || speeds.Length == 0) speeds = [90.0, 90.0];
        Mesh[]? staticMeshes = null;
        try { access.GetItemArray(6, out staticMeshes); } catch { /* optional, ignores metadata mismatches */ }
        Mesh[]? tiltMeshes = null;
        try { access.GetItemArray(7, out tiltMeshes); } catch { /* optional, ignores metadata mismatches */ }
        Mesh[]? tableMeshes = null;
        try { access.GetItemArray(8, out tableMeshes); } catch { /* optional, ignores metadata mismatches */ }
        PolyMesh? tableCollision = null;
        try { access.GetItem(9, out tableCollision); } catch { /* optional, falls back to decomposition */ }
        Mesh[]? workpieceMeshes = null;
        try { access.GetItemArray(10, out workpieceMeshes); } catch { /* optional, ignores metadata mismatches */ }
        PolyMesh? workpieceCollision = null;
        try { access.GetItem(11, out workpieceCollision); } catch { /* optional, keeps the workpiece visual only */ }
        string name = "Custom 2-Axis Positioner";
        try { access.GetItem(12, out name); } catch { /* optional, keeps the default */ }

        // Each axis uses only its plane's origin and Z axis, so if either plane is invalid no part
        // is built.
        if (!tiltPlane.IsValid || !rotationPlane.IsValid)
        {
            access.AddError("Both axis planes must be valid; their Z axes are the rotation axes.");
            return;
        }

        // After the default above, the list must hold exactly two values, both above zero. For
        // example, [90] or [90, 0] stops processing with an error.
        if (speeds.Length != 2 || speeds.Any(s => s <= 0))
        {
            access.AddError($"Speeds expects 2 positive values (tilt, rotation) but received {speeds.Length}.");
            return;
        }

        // A missing or empty range list leaves both axes unlimited. Any count other than two is an
        // error, which also keeps the loop below inside the two-slot min and max arrays.
        if (ranges is { Length: > 0 } && ranges.Length != 2)
        {
            access.AddError($"Axis Ranges expects 2 intervals (tilt, rotation) but received {ranges.Length}.");
            return;
        }

        // Index 0 is the tilt axis and index 1 the rotation axis, matching ranges and speeds; the
        // float extremes mean unlimited.
        float[] min = [float.MinValue, float.MinValue];
        float[] max = [float.MaxValue, float.MaxValue];

        // The null test in the condition makes a missing list skip the loop.
        for (int i = 0; ranges is not null && i < ranges.Length; ++i)
        {
            Interval interval = ranges[i];
            // Each axis is handled on its own. With ranges [(-90, 90), (0, 0)], tilt gets -90 to
            // 90, and the zero-length rotation interval leaves rotation unlimited.
            if (!interval.IsValid || interval.Length == 0) continue;
            // A reversed interval such as 120 to -120 becomes -120 to 120. Interval is a struct,
            // so this changes only the local copy, which is then read.
            interval.MakeIncreasing();
            min[i] = (float)interval.T0;
            max[i] = (float)interval.T1;
        }

        // Null mesh inputs become empty arrays, so Fingerprint and BuildPart always get an array.
        Mesh[] staticList = staticMeshes ?? [];
        Mesh[] tiltList = tiltMeshes ?? [];
        Mesh[] tableList = tableMeshes ?? [];

        // The base and the tilt part are visual only: built with no collision geometry and no hull
        // decomposition, and keyed by their meshes alone.
        PolyMesh structure = _staticCache.Get(
            CustomKinematics.Fingerprint(staticList), () => CustomKinematics.BuildPart(staticList, null));
        PolyMesh tiltPart = _tiltCache.Get(
            CustomKinematics.Fingerprint(tiltList), () => CustomKinematics.BuildPart(tiltList, null));
        // The key combines the table meshes with a content hash of the collision geometry, or 0
        // without one, so a change to either gives a new key. The builder asks for automatic hulls
        // stored in HullStore under the slot "table".
        PolyMesh table = _tableCache.Get(
            CustomKinematics.Fingerprint(tableList, tableCollision != null ? ContentHash.OfPolyMesh(tableCollision) : 0),
            () => CustomKinematics.BuildPart(tableList, tableCollision, autoHulls: true,
                                             store: HullStore, slot: "table"));

        // Both reports read the outcome recorded on the table part, so they must come after the
        // table is taken from its cache.
        AutoHulls.ReportFromFile(access, CustomKinematics.OutcomeOf(table));
        AutoHulls.Report(access, "The table", table, CustomKinematics.OutcomeOf(table));
        MeshInputChecks.WarnHeavyMeshes(access, "Static Mesh",
                                        staticMeshes ?? []);
        MeshInputChecks.WarnHeavyMeshes(access, "Tilt Mesh",
                                        tiltMeshes ?? []);
        MeshInputChecks.WarnHeavyMeshes(access, "Table Mesh",
                                        tableMeshes ?? []);
        MeshInputChecks.WarnHeavyMeshes(access, "Workpiece Mesh",
                                        workpieceMeshes);

        // An empty or whitespace name falls back to the default and is passed as both name
        // arguments.
        string cardName = string.IsNullOrWhiteSpace(name) ? "Custom 2-Axis Positioner" : name;
        // Arguments go tilt first, then rotation, for the planes, the min and max arrays and the
        // speeds. The parts follow in the order base, tilt part, table.
        ExternalAxis axis = ExternalAxis.CreateRotaryDouble(
            cardName,
            cardName,
            frame ?? new CartesianPosition(1500, 0, 500),
            tiltPlane.Origin.ToVector3(),
            tiltPlane.ZAxis.ToVector3(),
            rotationPlane.Origin.ToVector3(),
            rotationPlane.ZAxis.ToVector3(),
            min,
            max,
            [(float)speeds[0], (float)speeds[1]],
            structure,
            tiltPart,
            table);

        // AttachWorkpiece returns an axis that replaces the created one, so it must run after
        // creation and before the axis is appended.
        axis = CustomKinematics.AttachWorkpiece(axis, workpieceMeshes, workpieceCollision, _workpieceCache);

        // The single output is the robot returned by AppendExternalAxis with this two-axis
        // positioner added.
        access.SetItem(0, CustomKinematics.AppendExternalAxis(robot, axis));
    }
}
