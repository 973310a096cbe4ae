/*
 * Couples a robot of the required family with a single-axis positioner and can load a workpiece
 * onto its table. All inputs are read first, then comes a restored-collision check. Without a
 * frame, the positioner is placed at (1500, 0, 500) with zero rotation, and then the family is
 * checked. The positioner axis is built, heavy workpiece meshes only raise a warning, and
 * AttachWorkpiece returns the axis that is then appended to the robot.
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
    /// Grasshopper component that couples a LANDALIA robot with a KP1V500 single-axis positioner and
    /// can attach an optional workpiece.
    /// </summary>
    public class LANDALIA_KP1V500 : GH_Component
    {
        public LANDALIA_KP1V500() : base("LANDALIA KP1V500", "KP1V500", "Definition of the KP1V500 single axis positioner. Requires license.",
            "ZENTANOR Preview", "04 | LANDALIA Robots")
        {
        }
        /// <summary>
        /// Kept per component instance across solves and handed to AttachWorkpiece each time.
        /// </summary>
        private readonly CustomKinematics.PartCache _workpieceCache = new();

        /// <summary>
        /// Only the robot is required; frame, workpiece meshes and workpiece collision may all be
        /// left unconnected.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to be coupled with the KP1V500 positioner.", GH_ParamAccess.item);
            pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Positioner position.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Workpiece Mesh", "WORKPIECE", "Optional meshes of the processed object, modelled on the table at 0° in the positioner's own coordinates (where the positioner is shown in the preview). They rotate with the table. Connect Workpiece Collision to include them in the collision check.", GH_ParamAccess.list);
            pManager.AddParameter(new CollisionGeometryParam(), "Workpiece Collision", "WP COLLISION", "Optional convex collision geometry of the workpiece, built with the Collision Geometry Builder. Without it the workpiece is visual only and not collision-checked.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot with KP1V500", "KP1V500", "Robot coupled with the KP1V500 positioner.", GH_ParamAccess.item);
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
            // Starts empty, so an unconnected mesh input leaves zero meshes rather than null.
            var workpieceMeshes = new List<Mesh>();
            CollisionGeometry workpieceCollision = null;

            // No robot, or a wrapper with a null value, ends the solve silently.
            if (!DA.GetData(0, ref _robot) || _robot?.Value == null) { return; }
            DA.GetData(1, ref _frame);
            DA.GetDataList(2, workpieceMeshes);
            DA.GetData(3, ref workpieceCollision);
            // When this returns false, the solve ends before any axis is built and no output is
            // set.
            if (!NotPersisted.CollisionRestored(this, workpieceCollision, "The Workpiece Collision input")) return;

            //Create CartesianPosition
            var position = _frame?.Value ?? new CartesianPosition(1500, 0, 500, 0, 0, 0);

            // The family check comes after input gathering, so a non-LANDALIA robot still gets the
            // error even if other inputs are absent.
            if (!CustomKinematics.IsFamily(_robot.Value, "LANDALIA"))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The robot is not a LANDALIA robot.");
                return;
            }

            // The positioner is placed at the frame or at the default position chosen above.
            ExternalAxis axis = new LANDALIA_KP1V(position);

            // Only adds a warning; the solve carries on with the same meshes.
            MeshInputChecks.WarnHeavyMeshes(this, "Workpiece Mesh", workpieceMeshes);
            // The returned axis replaces the local one, so the axis appended below is the one
            // AttachWorkpiece gives back.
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
                    return Resources.KP1V5001000;
                // The badged icon is built on first use and reused afterwards.
                return _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.KP1V5001000, Resources.member_watermark);
            }
        }

        /// <summary>
        /// Saved definitions refer to the component by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("522f1660-c6e6-40cd-81c0-71a5fbe4ed9e");
    }
}
