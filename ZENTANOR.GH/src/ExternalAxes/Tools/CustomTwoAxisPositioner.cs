/*
 * Builds a robot carrying a user-modelled two-axis positioner from Grasshopper inputs.
 * SolveInstance checks the license and reads the thirteen inputs. It then validates the planes,
 * speeds and ranges and turns each mesh group into a part through its own PartCache. Only the
 * table part gets collision geometry and the hull store. The tilt and rotation axes come from the
 * origins and Z axes of the two planes, and CreateRotaryDouble joins them with the parts, limits
 * and speeds. The workpiece is attached to that axis afterwards, and the result is appended to the
 * input robot as the output.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH.Components.Abstract;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Methods;
using static ZENTANOR.GH.Methods.CustomKinematics;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using Rhino.Geometry;
using System;
using Robot = ZENTANOR.GH.Params.Robot;

namespace ZENTANOR.GH.ExternalAxes.Tools;

/// <summary>
/// Defines a user-modelled two-axis positioner (tilt + rotation). The meshes and the two axis planes
/// are modelled in the positioner's own coordinates at 0°/0°, where the positioner is shown in the preview.
/// </summary>
public class CustomTwoAxisPositioner : AutoHullComponent
{
    /// <summary>Badge-overlaid button icon, created on first unlicensed display.</summary>
    private Bitmap? _cachedIcon;

    /// <summary>
    /// One cache per part, so each part is looked up under a key built only from its own meshes and
    /// collision input.
    /// </summary>
    private readonly PartCache _staticCache = new PartCache();
    private readonly PartCache _tiltCache = new PartCache();
    private readonly PartCache _tableCache = new PartCache();
    private readonly PartCache _workpieceCache = new PartCache();

    public CustomTwoAxisPositioner() : base("Custom 2-Axis Positioner", "CUSTOM 2-AXIS",
        "Defines a custom two-axis positioner (tilt + rotation). Meshes and axis planes are modelled in the " +
        "positioner's own coordinates at 0°/0°, where the positioner is shown in the preview. Requires license.",
        "ZENTANOR Preview", "04 | Other Robots")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // Input indices are fixed by this order (0 Robot through 12 Name), and SolveInstance and
        // the Optional flags below refer to them by number.
        pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to be coupled with the positioner.", GH_ParamAccess.item);
        pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Positioner position relative to the robot. Default: X 1500, Z 500.", GH_ParamAccess.item);
        pManager.AddPlaneParameter("Tilt Axis Plane", "TILT AXIS", "First axis at 0°: tilts the rotation axis and the table. The plane's origin lies on the axis and its Z axis is the positive rotation direction (right-hand rule); X and Y are ignored.", GH_ParamAccess.item);
        pManager.AddPlaneParameter("Rotation Axis Plane", "ROT AXIS", "Second axis at 0°: spins the table. The plane's origin lies on the axis and its Z axis is the positive rotation direction (right-hand rule); X and Y are ignored.", GH_ParamAccess.item);
        pManager.AddIntervalParameter("Axis Ranges", "RANGES", "Rotation ranges in degrees, tilt first (2 intervals). Default: unlimited.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Speeds", "VEL", "Maximum speeds in degrees per second, tilt first (2 values).", GH_ParamAccess.list, new List<double> { 90, 90 });
        pManager.AddMeshParameter("Static Mesh", "STATIC", "Meshes of the stationary base (visual only).", GH_ParamAccess.list);
        pManager.AddMeshParameter("Tilt Mesh", "TILT", "Meshes of the part moved by the tilt axis only (visual only), modelled at 0°.", GH_ParamAccess.list);
        pManager.AddMeshParameter("Table Mesh", "TABLE", "Meshes of the table moved by both axes, modelled at 0°/0°. Colours from the mesh vertex colours.", GH_ParamAccess.list);
        pManager.AddParameter(new CollisionGeometryParam(), "Table Collision", "COLLISION", "Optional convex collision geometry of the table (the piece the collision check evaluates). When empty, hulls are decomposed from the table meshes.", GH_ParamAccess.item);
        pManager.AddMeshParameter("Workpiece Mesh", "WORKPIECE", "Optional meshes of the processed object, modelled on the table at 0°/0°. They move with the table. Connect Workpiece Collision to include them in the collision check.", GH_ParamAccess.list);
        pManager.AddParameter(new CollisionGeometryParam(), "Workpiece Collision", "WP COLLISION", "Optional convex collision geometry of the workpiece, built with the Collision Geometry Builder. Without it the workpiece is visual only and not collision-checked.", GH_ParamAccess.item);
        pManager.AddTextParameter("Name", "NAME", "Positioner name.", GH_ParamAccess.item, "Custom 2-Axis Positioner");

        //Make the optional parameters optional
        pManager[1].Optional = true;
        // Indices 2 and 3 (the axis planes) stay required, and 5 and 12 carry defaults, so only 1,
        // 4 and 6 to 11 may be left unconnected.
        pManager[4].Optional = true;
        pManager[6].Optional = true;
        pManager[7].Optional = true;
        pManager[8].Optional = true;
        pManager[9].Optional = true;
        pManager[10].Optional = true;
        pManager[11].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new RobotParam(), "Robot with Positioner", "ROBOT", "Robot coupled with the custom two-axis positioner.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (!Configuration.HasFullLicense())
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
            return;
        }

        Robot? robotParam = null;
        Frame? frameParam = null;
        var tiltAxisPlane = Plane.Unset;
        var rotAxisPlane = Plane.Unset;
        var ranges = new List<Interval>();
        var speeds = new List<double>();
        var staticMeshes = new List<Mesh>();
        var tiltMeshes = new List<Mesh>();
        var tableMeshes = new List<Mesh>();
        CollisionGeometry? tableCollision = null;
        var workpieceMeshes = new List<Mesh>();
        CollisionGeometry? workpieceCollision = null;
        var name = "Custom 2-Axis Positioner";

        // A missing robot, or one without a Value, ends the solve silently with no output and no
        // message.
        if (!DA.GetData(0, ref robotParam) || robotParam?.Value == null) return;
        DA.GetData(1, ref frameParam);
        if (!DA.GetData(2, ref tiltAxisPlane)) return;
        if (!DA.GetData(3, ref rotAxisPlane)) return;
        DA.GetDataList(4, ranges);
        DA.GetDataList(5, speeds);
        DA.GetDataList(6, staticMeshes);
        DA.GetDataList(7, tiltMeshes);
        DA.GetDataList(8, tableMeshes);
        DA.GetData(9, ref tableCollision);
        DA.GetDataList(10, workpieceMeshes);
        DA.GetData(11, ref workpieceCollision);
        DA.GetData(12, ref name);

        // Each collision input is checked before any geometry validation, and a failed check stops
        // the solve with no output.
        if (!NotPersisted.CollisionRestored(this, tableCollision, "The Table Collision input")) return;
        if (!NotPersisted.CollisionRestored(this, workpieceCollision, "The Workpiece Collision input")) return;

        if (!tiltAxisPlane.IsValid || !rotAxisPlane.IsValid)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Both axis planes must be valid; their Z axes are the rotation axes.");
            return;
        }
        // Both the count and each value are checked, but the message always reports the count; for
        // example, speeds (90, 0) fails on the zero yet reports "received 2".
        if (speeds.Count != 2 || speeds.Any(s => s <= 0))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Speeds expects 2 positive values (tilt, rotation) but received {speeds.Count}.");
            return;
        }
        // Zero intervals is accepted and leaves both axes unlimited, but a single interval is
        // rejected rather than applied to the tilt axis alone.
        if (ranges.Count != 0 && ranges.Count != 2)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Axis Ranges expects 2 intervals (tilt, rotation) but received {ranges.Count}.");
            return;
        }

        //Per-axis range; an empty (or unset) interval means unlimited in that direction
        var axisMin = new[] { float.MinValue, float.MinValue };
        var axisMax = new[] { float.MaxValue, float.MaxValue };
        for (var i = 0; i < ranges.Count; i++)
        {
            var range = ranges[i];
            // An invalid or zero-length interval leaves that axis at float.MinValue/MaxValue. For
            // example, ranges (-90,90) and (0,0) give tilt -90..90 and an unlimited rotation.
            if (!range.IsValid || range.Length == 0) continue;
            // A reversed interval such as (120, -30) is flipped to T0 = -30, T1 = 120 before
            // narrowing to float.
            range.MakeIncreasing();
            axisMin[i] = (float)range.T0;
            axisMax[i] = (float)range.T1;
        }

        // Static and tilt parts have no collision input, so their key adds an empty array. The
        // table key adds the collision hash (0 when absent), so swapping the collision geometry
        // changes the table key.
        var staticPart = _staticCache.Get(Fingerprint(staticMeshes, Array.Empty<int>()),
            () => BuildPart(staticMeshes, null, null, false, null, null));
        var tiltPart = _tiltCache.Get(Fingerprint(tiltMeshes, Array.Empty<int>()),
            () => BuildPart(tiltMeshes, null, null, false, null, null));
        var tablePart = _tableCache.Get(Fingerprint(tableMeshes, tableCollision?.Hash ?? 0),
            () => BuildPart(tableMeshes, tableCollision?.Value, null, true, HullStore, "table"));

        // Only the table part was built with the hull store and a label, so only its outcome is
        // reported.
        AutoHulls.ReportFromFile(this, OutcomeOf(tablePart));
        AutoHulls.Report(this, "The table", tablePart, OutcomeOf(tablePart));

        // These calls only add warnings; heavy meshes still go on to build the positioner.
        MeshInputChecks.WarnHeavyMeshes(this, "Static Mesh", staticMeshes);
        MeshInputChecks.WarnHeavyMeshes(this, "Tilt Mesh", tiltMeshes);
        MeshInputChecks.WarnHeavyMeshes(this, "Table Mesh", tableMeshes);
        MeshInputChecks.WarnHeavyMeshes(this, "Workpiece Mesh", workpieceMeshes);

        // A blank or whitespace name falls back to the same default the Name input carries.
        var name2 = string.IsNullOrWhiteSpace(name) ? "Custom 2-Axis Positioner" : name;
        // Without a Frame the positioner sits at X 1500, Y 0, Z 500 with no rotation, as the Frame
        // input description states.
        var basePosition = frameParam?.Value ?? new CartesianPosition(1500f, 0f, 500f, 0f, 0f, 0f);
        // Only each plane's origin and Z axis are passed on, so the planes' X and Y directions
        // have no effect on the kinematics.
        var axis = ExternalAxis.CreateRotaryDouble(
            name2,
            name2,
            basePosition,
            tiltOrigin: Geometry.ToVector3(tiltAxisPlane.Origin),
            tiltDirection: Geometry.ToVector3(tiltAxisPlane.ZAxis),
            rotationOrigin: Geometry.ToVector3(rotAxisPlane.Origin),
            rotationDirection: Geometry.ToVector3(rotAxisPlane.ZAxis),
            rangeMin: axisMin,
            rangeMax: axisMax,
            speed: new[] { (float)speeds[0], (float)speeds[1] },
            stationary: staticPart,
            tilting: tiltPart,
            table: tablePart);

        // The workpiece is added after the axis exists, and the returned axis replaces the local
        // one before it is appended.
        axis = AttachWorkpiece(axis, workpieceMeshes, workpieceCollision, _workpieceCache);

        // The appended axis goes onto the robot passed in as input 0.
        DA.SetData(0, AppendExternalAxis(robotParam.Value, axis));
    }

    /// <summary>
    /// The license is checked on every read. The badged icon is built once on the first unlicensed
    /// read and reused.
    /// </summary>
    protected override Bitmap Icon => Configuration.HasFullLicense()
        ? Resources.custom_two_axis_positioner
        : _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.custom_two_axis_positioner, Resources.member_watermark);

    public override GH_Exposure Exposure => GH_Exposure.senary;

    /// <summary>
    /// Grasshopper identifies saved component instances by this GUID, so changing it breaks
    /// existing definitions.
    /// </summary>
    public override Guid ComponentGuid => new Guid("745aca2e-9f8d-4e94-820f-6f92f041e4c7");
}
