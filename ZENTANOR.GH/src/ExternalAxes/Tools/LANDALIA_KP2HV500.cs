/*
 * Couples a robot of the required family with a two-axis positioner and can attach a workpiece
 * that moves with the table. The flow matches the single-axis positioner: read all inputs and stop
 * if the workpiece collision check fails. It then defaults the placement to (1500, 0, 500) with no
 * rotation, checks the family and builds the axis. Last, it warns about heavy meshes, attaches the
 * workpiece and appends the axis to the robot. The workpiece cache lives on the component instance
 * and is reused across solves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using ZENTANOR.Library.ExternalAxes.LANDALIA;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Mesh = Rhino.Geometry.Mesh;
using Robot = ZENTANOR.GH.Params.Robot;


namespace ZENTANOR.GH.ExternalAxes.Tools
{
    /// <summary>
    /// Grasshopper component that couples a LANDALIA robot with a KP2 HV500 two-axis positioner and can
    /// attach an optional workpiece.
    /// </summary>
    public class LANDALIA_KP2HV500 : GH_Component
    {
        public LANDALIA_KP2HV500() : base("LANDALIA KP2 HV500", "KP2HV500",
            "Definition of the KP2 HV500 2-Axis Positioner. Requires license.",
            "ZENTANOR Preview", "04 | LANDALIA Robots")
        {
        }
        /// <summary>
        /// Reused across solves of this instance; AttachWorkpiece receives it on every call.
        /// </summary>
        private readonly CustomKinematics.PartCache _workpieceCache = new();

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to be coupled with the KP2 HV500 positioner.", GH_ParamAccess.item);
            pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Positioner position.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Workpiece Mesh", "WORKPIECE", "Optional meshes of the processed object, modelled on the table at 0°/0° in the positioner's own coordinates (where the positioner is shown in the preview). They move with the table. Connect Workpiece Collision to include them in the collision check.", GH_ParamAccess.list);
            pManager.AddParameter(new CollisionGeometryParam(), "Workpiece Collision", "WP COLLISION", "Optional convex collision geometry of the workpiece, built with the Collision Geometry Builder. Without it the workpiece is visual only and not collision-checked.", GH_ParamAccess.item);
            // Indices 1 to 3 are frame, workpiece meshes and workpiece collision; only the robot
            // must be connected.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot with KP2 HV500", "KP2HV500", "Robot coupled with the KP2 HV500 positioner.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            Robot _robot = null;
            Frame _frame = null;
            // An unconnected mesh input leaves this list empty, not null.
            var workpieceMeshes = new List<Mesh>();
            CollisionGeometry workpieceCollision = null;

            // A missing robot or a null robot value returns without output or message.
            if (!DA.GetData(0, ref _robot) || _robot?.Value == null) { return; }
            DA.GetData(1, ref _frame);
            DA.GetDataList(2, workpieceMeshes);
            DA.GetData(3, ref workpieceCollision);
            // A false result stops the solve here, before the family check.
            if (!NotPersisted.CollisionRestored(this, workpieceCollision, "The Workpiece Collision input")) return;

            //Create CartesianPosition
            var position = _frame?.Value ?? new CartesianPosition(1500, 0, 500, 0, 0, 0);

            // The same LANDALIA-only rule applies here as for the rail and the single-axis positioner.
            if (!CustomKinematics.IsFamily(_robot.Value, "LANDALIA"))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The robot is not a LANDALIA robot.");
                return;
            }

            // The library type is fully qualified because this component class has the same name
            // and would otherwise be picked.
            ExternalAxis axis = new ZENTANOR.Library.ExternalAxes.LANDALIA.LANDALIA_KP2HV500(position);

            // This only warns; heavy meshes are still attached.
            MeshInputChecks.WarnHeavyMeshes(this, "Workpiece Mesh", workpieceMeshes);
            // AttachWorkpiece hands back the axis to use, and the local is overwritten with it
            // before appending.
            axis = CustomKinematics.AttachWorkpiece(axis, workpieceMeshes, workpieceCollision, _workpieceCache);

            DA.SetData(0, CustomKinematics.AppendExternalAxis(_robot.Value, axis));
        }


        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        private Bitmap _cachedIcon;

        protected override Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense())
                    return Resources.LANDALIA_KP2HV500_24px;
                // The lock-badged icon is created once and cached on the instance.
                return _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.LANDALIA_KP2HV500_24px, Resources.member_watermark);
            }
        }

        /// <summary>
        /// Must stay fixed for saved definitions to load this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("f41526af-2c82-414c-9b08-0efe223cf9ec");
    }
}
