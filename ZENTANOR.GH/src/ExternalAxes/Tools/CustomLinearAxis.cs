/*
 * Builds a robot mounted on a rail from Grasshopper inputs. SolveInstance checks the license,
 * reads the robot, mounting frame, travel direction, range, speed, meshes, optional collision
 * geometry and name, then validates them. Carriage and static rail meshes become parts through two
 * per-instance caches keyed by input fingerprints. Hull outcomes and heavy-mesh warnings are
 * reported, and a linear external axis is created and appended to the robot for output. The icon
 * gains a lock badge when no full license is present.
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
    /// Grasshopper component defining a custom linear axis (rail) carrying the robot.
    /// The robot is mounted at the axis frame (axis value 0); the axis direction is the
    /// Z axis of a plane.
    /// </summary>
    public class CustomLinearAxis : AutoHullComponent
    {
        // ─── Output cache ───────────────────────────────────────────────────

        private Bitmap? _cachedIcon;
        /// <summary>
        /// Each part has its own cache, keyed in SolveInstance by its own fingerprint; both live as
        /// long as the component instance.
        /// </summary>
        private readonly CustomKinematics.PartCache _carriageCache = new CustomKinematics.PartCache();
        private readonly CustomKinematics.PartCache _staticCache = new CustomKinematics.PartCache();

        /// <summary>
        /// Initializes a new instance of the CustomLinearAxis class.
        /// </summary>
        public CustomLinearAxis()
          : base("Custom Linear Axis", "CUSTOM LINEAR",
              "Defines a custom linear axis (rail) carrying the robot. The robot sits at the Frame position at axis value 0 and travels along the Z axis of the Axis Plane. Meshes are modelled in world coordinates at axis value 0. Requires license.",
              "ZENTANOR Preview", "04 | Other Robots")
        {
        }

        /// <summary>
        /// Input order fixes the indices that SolveInstance reads (0 robot through 8 name) and that
        /// the Optional flags below address, so inserting an input shifts all of them.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to be mounted on the linear axis.", GH_ParamAccess.item);
            pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Robot position on the rail at axis value 0. Default: world origin.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Axis Plane", "AXIS", "Direction of travel: the plane's Z axis is the direction the axis value (mm) moves the robot in; the origin, X and Y are ignored.", GH_ParamAccess.item);
            pManager.AddIntervalParameter("Axis Range", "RANGE", "Travel range in mm, e.g. 0 to 3400.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Speed", "VEL", "Maximum speed in mm/s.", GH_ParamAccess.item, 1000.0);
            pManager.AddMeshParameter("Carriage Mesh", "CARRIAGE", "Meshes of the carriage that moves with the robot, modelled at axis value 0. Colours from the mesh vertex colours.", GH_ParamAccess.list);
            pManager.AddMeshParameter("Static Mesh", "STATIC", "Meshes of the stationary rail (visual only).", GH_ParamAccess.list);
            pManager.AddParameter(new CollisionGeometryParam(), "Carriage Collision", "COLLISION", "Optional convex collision geometry of the carriage (the rail piece the collision check evaluates). When empty, hulls are decomposed from the carriage meshes.", GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "NAME", "Axis name.", GH_ParamAccess.item, "Custom Linear Axis");
            // Frame, both mesh lists and Carriage Collision are optional, while Speed and Name
            // fall back to their defaults; Axis Plane and Axis Range have none, so the solve stops
            // without them.
            pManager[1].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot on Linear Axis", "ROBOT", "Robot with the custom linear axis.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Stops with an error before any input is read when no full license is present.
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            Robot? robot = null;
            Frame? frame = null;
            Plane axisPlane = Plane.Unset;
            Interval axisRange = Interval.Unset;
            double speed = 1000.0;
            List<Mesh> carriageMeshes = new List<Mesh>();
            List<Mesh> staticMeshes = new List<Mesh>();
            CollisionGeometry? carriageCollision = null;
            string name = "Custom Linear Axis";

            // A missing robot, or one without a value, ends the solve with no output and no
            // message of its own.
            if (!DA.GetData(0, ref robot) || robot?.Value == null)
                return;
            // Frame stays null when unconnected and is replaced by a default-constructed position
            // when the rail is created.
            DA.GetData(1, ref frame);
            if (!DA.GetData(2, ref axisPlane))
                return;
            if (!DA.GetData(3, ref axisRange))
                return;
            DA.GetData(4, ref speed);
            DA.GetDataList(5, carriageMeshes);
            DA.GetDataList(6, staticMeshes);
            DA.GetData(7, ref carriageCollision);
            DA.GetData(8, ref name);
            // Runs after all reads so the collision value is known; a false result ends the solve.
            if (!NotPersisted.CollisionRestored(this, carriageCollision, "The Carriage Collision input"))
                return;

            if (!axisPlane.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The Axis Plane is invalid; its Z axis is the direction of travel.");
                return;
            }
            // Length is T1 minus T0, so only a zero span is rejected; a reversed range such as
            // 3400 to 0 passes here and is flipped below.
            if (!axisRange.IsValid || axisRange.Length == 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The Axis Range must span a travel distance, e.g. 0 to 3400.");
                return;
            }
            if (speed <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The speed must be positive.");
                return;
            }
            // After flipping, 3400 to 0 becomes T0 = 0 and T1 = 3400, the travel limits passed to
            // the rail.
            axisRange.MakeIncreasing();

            // The collision hash, or 0 when nothing is connected, joins the mesh fingerprint as
            // the cache key, so changing either input gives a new key; the lambda that builds the
            // part is handed to the cache rather than run here.
            int? carriageHash = carriageCollision?.Hash;
            PolyMesh? carriagePart = _carriageCache.Get(CustomKinematics.Fingerprint(carriageMeshes, carriageHash ?? 0), () =>
                CustomKinematics.BuildPart(carriageMeshes, carriageCollision?.Value, null, true, HullStore, "carriage"));
            // The static rail gets no collision geometry, no HullStore and no label, in line with
            // its visual-only role.
            PolyMesh? staticPart = _staticCache.Get(CustomKinematics.Fingerprint(staticMeshes), () =>
                CustomKinematics.BuildPart(staticMeshes, null, null, false, null, null));
            // Both reports take the carriage part's outcome; the static part is not reported.
            AutoHulls.ReportFromFile(this, new[] { CustomKinematics.OutcomeOf(carriagePart) });
            AutoHulls.Report(this, "The carriage", carriagePart, CustomKinematics.OutcomeOf(carriagePart));
            MeshInputChecks.WarnHeavyMeshes(this, "Carriage Mesh", carriageMeshes);
            MeshInputChecks.WarnHeavyMeshes(this, "Static Mesh", staticMeshes);

            // A blank or whitespace-only name falls back to the default, and the result is used
            // for both name arguments.
            string axisName = string.IsNullOrWhiteSpace(name) ? "Custom Linear Axis" : name;
            // Only the plane's Z axis is used, as the travel direction; the range limits and speed
            // are narrowed to float.
            ExternalAxis axis = ExternalAxis.CreateLinearRail(
                axisName,
                axisName,
                frame?.Value ?? new Core.Primitives.CartesianPosition(),
                axisPlane.ZAxis.ToVector3(),
                (float)axisRange.T0,
                (float)axisRange.T1,
                (float)speed,
                carriagePart!,
                staticPart!);

            // The output is the robot returned by AppendExternalAxis with the new rail added.
            DA.SetData(0, CustomKinematics.AppendExternalAxis(robot!.Value!, axis));
        }

        public override GH_Exposure Exposure => GH_Exposure.senary;

        protected override Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense())
                    return Properties.Resources.custom_linear_axis;
                // The badged icon shown without a license is composed once and kept in
                // _cachedIcon; the licensed icon is returned directly each time.
                return _cachedIcon ??= BitmapOperations.OverlayLockBadge(Properties.Resources.custom_linear_axis, Properties.Resources.member_watermark);
            }
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this fixed GUID, so it must
        /// not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b94aca8e-20c8-421b-8b94-261747a2c811");
    }
}
