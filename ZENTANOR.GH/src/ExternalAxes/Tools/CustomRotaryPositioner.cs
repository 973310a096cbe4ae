/*
 * Builds a robot coupled with a single-axis turntable from Grasshopper inputs. SolveInstance
 * checks the license, reads the robot, frame, rotation axis plane, optional range, speed, table,
 * static and workpiece meshes, two optional collision geometries and a name, then validates them.
 * Table and static meshes become parts through per-instance caches keyed by input fingerprints. A
 * rotary external axis is created from the plane's origin and Z axis, and the workpiece is
 * attached to it through a third cache. The axis is then appended to the robot for output. Unlike
 * the linear rail, a missing or zero-length range means unlimited rotation rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.GH.Components.Abstract;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Static;
using ZENTANOR.Core.Primitives;
using Rhino.Geometry;
using Mesh = Rhino.Geometry.Mesh;
using Robot = ZENTANOR.GH.Params.Robot;

namespace ZENTANOR.GH.ExternalAxes.Tools
{
    /// <summary>
    /// Grasshopper component defining a custom single-axis rotary positioner (turntable).
    /// Meshes are modelled in the positioner's own coordinates at 0 deg (its home position),
    /// where it is shown in the preview. The rotation axis is a plane.
    /// </summary>
    public class CustomRotaryPositioner : AutoHullComponent
    {
        // ─── Output cache ───────────────────────────────────────────────────

        private Bitmap? _cachedIcon;
        /// <summary>
        /// One cache per part; the workpiece cache is not queried here but handed to
        /// AttachWorkpiece.
        /// </summary>
        private readonly CustomKinematics.PartCache _tableCache = new CustomKinematics.PartCache();
        private readonly CustomKinematics.PartCache _staticCache = new CustomKinematics.PartCache();
        private readonly CustomKinematics.PartCache _workpieceCache = new CustomKinematics.PartCache();

        /// <summary>
        /// Initializes a new instance of the CustomRotaryPositioner class.
        /// </summary>
        public CustomRotaryPositioner()
          : base("Custom Rotary Positioner", "CUSTOM POSITIONER",
              "Defines a custom single-axis rotary positioner (turntable). Meshes and the axis plane are modelled in the positioner's own coordinates at 0°, where the positioner is shown in the preview. Requires license.",
              "ZENTANOR Preview", "04 | Other Robots")
        {
        }

        /// <summary>
        /// Input order fixes the indices read in SolveInstance (0 robot through 10 name) and
        /// addressed by the Optional flags, so inserting an input shifts all of them.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to be coupled with the positioner.", GH_ParamAccess.item);
            pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Positioner position relative to the robot. Default: X 1500, Z 500.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Axis Plane", "AXIS", "Rotation axis at 0°: the plane's origin lies on the axis and its Z axis is the positive rotation direction (right-hand rule); X and Y are ignored.", GH_ParamAccess.item);
            pManager.AddIntervalParameter("Axis Range", "RANGE", "Rotation range in degrees. Default: unlimited.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Speed", "VEL", "Maximum speed in degrees per second.", GH_ParamAccess.item, 90.0);
            pManager.AddMeshParameter("Table Mesh", "TABLE", "Meshes of the rotating table, modelled at 0°. Colours from the mesh vertex colours.", GH_ParamAccess.list);
            pManager.AddMeshParameter("Static Mesh", "STATIC", "Meshes of the stationary base (visual only).", GH_ParamAccess.list);
            pManager.AddParameter(new CollisionGeometryParam(), "Table Collision", "COLLISION", "Optional convex collision geometry of the table (the piece the collision check evaluates). When empty, hulls are decomposed from the table meshes.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Workpiece Mesh", "WORKPIECE", "Optional meshes of the processed object, modelled on the table at 0°. They rotate with the table. Connect Workpiece Collision to include them in the collision check.", GH_ParamAccess.list);
            pManager.AddParameter(new CollisionGeometryParam(), "Workpiece Collision", "WP COLLISION", "Optional convex collision geometry of the workpiece, built with the Collision Geometry Builder. Without it the workpiece is visual only and not collision-checked.", GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "NAME", "Positioner name.", GH_ParamAccess.item, "Custom Positioner");
            // Only Robot, Axis Plane, Speed and Name stay required; Speed and Name have defaults,
            // so in practice Robot and Axis Plane must be connected.
            pManager[1].Optional = true;
            pManager[3].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
            pManager[8].Optional = true;
            pManager[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot with Positioner", "ROBOT", "Robot coupled with the custom positioner.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            Robot? robot = null;
            Frame? frame = null;
            Plane axisPlane = Plane.Unset;
            Interval axisRange = Interval.Unset;
            double speed = 90.0;
            List<Mesh> tableMeshes = new List<Mesh>();
            List<Mesh> staticMeshes = new List<Mesh>();
            CollisionGeometry? tableCollision = null;
            List<Mesh> workpieceMeshes = new List<Mesh>();
            CollisionGeometry? workpieceCollision = null;
            string name = "Custom Positioner";

            // A missing robot, or one without a value, ends the solve with no output and no
            // message of its own.
            if (!DA.GetData(0, ref robot) || robot?.Value == null)
                return;
            // Frame stays null when unconnected and is replaced by a fixed default position when
            // the axis is created.
            DA.GetData(1, ref frame);
            if (!DA.GetData(2, ref axisPlane))
                return;
            // The range is read without a check; when unconnected it stays Interval.Unset and is
            // treated as unlimited below.
            DA.GetData(3, ref axisRange);
            DA.GetData(4, ref speed);
            DA.GetDataList(5, tableMeshes);
            DA.GetDataList(6, staticMeshes);
            DA.GetData(7, ref tableCollision);
            DA.GetDataList(8, workpieceMeshes);
            DA.GetData(9, ref workpieceCollision);
            DA.GetData(10, ref name);
            // Both collision inputs are checked only after all reads, and either one failing ends
            // the solve.
            if (!NotPersisted.CollisionRestored(this, tableCollision, "The Table Collision input"))
                return;
            if (!NotPersisted.CollisionRestored(this, workpieceCollision, "The Workpiece Collision input"))
                return;

            if (!axisPlane.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The Axis Plane is invalid; its Z axis is the rotation axis.");
                return;
            }
            // The speed is checked before the range, so a non-positive speed reports an error even
            // when the range would be unlimited.
            if (speed <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The speed must be positive.");
                return;
            }

            // These extremes stand for unlimited rotation and are replaced only by a valid,
            // non-zero range.
            float rangeMin = float.MinValue;
            float rangeMax = float.MaxValue;
            // A reversed range such as 180 to -180 is flipped to T0 = -180, T1 = 180. A
            // zero-length range such as 90 to 90 keeps the unlimited defaults instead of raising
            // an error.
            if (axisRange.IsValid && axisRange.Length != 0.0)
            {
                axisRange.MakeIncreasing();
                rangeMin = (float)axisRange.T0;
                rangeMax = (float)axisRange.T1;
            }

            // The table collision hash, or 0 when unconnected, joins the mesh fingerprint as the
            // cache key. Only the table's build lambda gets the HullStore and a label; the static
            // part gets neither.
            int? tableHash = tableCollision?.Hash;
            PolyMesh? tablePart = _tableCache.Get(CustomKinematics.Fingerprint(tableMeshes, tableHash ?? 0), () =>
                CustomKinematics.BuildPart(tableMeshes, tableCollision?.Value, null, true, HullStore, "table"));
            PolyMesh? staticPart = _staticCache.Get(CustomKinematics.Fingerprint(staticMeshes), () =>
                CustomKinematics.BuildPart(staticMeshes, null, null, false, null, null));
            // Both reports use the table part's outcome. Workpiece meshes are only checked for
            // weight here, and their parts are handled later by AttachWorkpiece.
            AutoHulls.ReportFromFile(this, new[] { CustomKinematics.OutcomeOf(tablePart) });
            AutoHulls.Report(this, "The table", tablePart, CustomKinematics.OutcomeOf(tablePart));
            MeshInputChecks.WarnHeavyMeshes(this, "Table Mesh", tableMeshes);
            MeshInputChecks.WarnHeavyMeshes(this, "Static Mesh", staticMeshes);
            MeshInputChecks.WarnHeavyMeshes(this, "Workpiece Mesh", workpieceMeshes);

            // A blank or whitespace-only name falls back to the default, and the result is used
            // for both name arguments.
            string axisName = string.IsNullOrWhiteSpace(name) ? "Custom Positioner" : name;
            // Frame falls back to X 1500, Y 0, Z 500 with zero rotation. The plane's origin places
            // the axis and its Z axis gives the positive direction, while the range limits and
            // speed are narrowed to float.
            ExternalAxis axis = ExternalAxis.CreateRotarySingle(
                axisName,
                axisName,
                frame?.Value ?? new Core.Primitives.CartesianPosition(1500f, 0f, 500f, 0f, 0f, 0f),
                axisPlane.Origin.ToVector3(),
                axisPlane.ZAxis.ToVector3(),
                rangeMin, rangeMax,
                (float)speed,
                tablePart!,
                staticPart!);

            // AttachWorkpiece returns an axis, which replaces the local before output; it receives
            // the workpiece meshes, their optional collision geometry and the workpiece cache.
            axis = CustomKinematics.AttachWorkpiece(axis, workpieceMeshes, workpieceCollision, _workpieceCache);

            // The output is the robot returned by AppendExternalAxis with the positioner added.
            DA.SetData(0, CustomKinematics.AppendExternalAxis(robot!.Value!, axis));
        }

        public override GH_Exposure Exposure => GH_Exposure.senary;

        protected override Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense())
                    return Properties.Resources.custom_rotary_positioner;
                // The badged icon shown without a license is composed once and kept in
                // _cachedIcon; the licensed icon is returned directly each time.
                return _cachedIcon ??= BitmapOperations.OverlayLockBadge(Properties.Resources.custom_rotary_positioner, Properties.Resources.member_watermark);
            }
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this fixed GUID, so it must
        /// not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3c5bce5e-a57a-491a-a66c-f6e3a86452f8");
    }
}
