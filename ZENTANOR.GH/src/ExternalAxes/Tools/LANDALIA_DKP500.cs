/*
 * Adds a DKP500-2 HW dual-axis positioner from the LANDALIA library to a LANDALIA robot, with an
 * optional workpiece on its table. SolveInstance checks the license, reads the four inputs and
 * checks the workpiece collision input. It then rejects robots of other families. The library
 * positioner is built at the frame position, the workpiece is attached through a cache held by
 * this instance, and the result is appended to the input robot.
 */
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH.Components.Abstract;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using ZENTANOR.Library.ExternalAxes.LANDALIA;
using Rhino.Geometry;
using System;
using Robot = ZENTANOR.GH.Params.Robot;

namespace ZENTANOR.GH.ExternalAxes.Tools;

public class LANDALIA_DKP500 : GH_Component
{
    /// <summary>
    /// Per-instance cache handed to AttachWorkpiece on each solve.
    /// </summary>
    private readonly CustomKinematics.PartCache _workpieceCache = new CustomKinematics.PartCache();

    public LANDALIA_DKP500() : base("LANDALIA DKP500-2 HW", "DKP500", "Definition of the DKP500-2 HW dual axis positioner. Requires license.", "ZENTANOR Preview", "04 | LANDALIA Robots")
    {
    }
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // SolveInstance reads these by index 0 to 3; only the robot must be connected.
        pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to be coupled with the DKP500 positioner.", GH_ParamAccess.item);
        pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Positioner position.", GH_ParamAccess.item);
        pManager.AddMeshParameter("Workpiece Mesh", "WORKPIECE", "Optional meshes of the processed object, modelled on the table at 0°/0° in the positioner's own coordinates (where the positioner is shown in the preview). They move with the table. Connect Workpiece Collision to include them in the collision check.", GH_ParamAccess.list);
        pManager.AddParameter(new CollisionGeometryParam(), "Workpiece Collision", "WP COLLISION", "Optional convex collision geometry of the workpiece, built with the Collision Geometry Builder. Without it the workpiece is visual only and not collision-checked.", GH_ParamAccess.item);

        //Make the optional parameters optional
        pManager[1].Optional = true;
        pManager[2].Optional = true;
        pManager[3].Optional = true;
    }
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new RobotParam(), "Robot with DKP500", "DKP500", "Robot coupled with the DKP500 positioner.", GH_ParamAccess.item);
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
        var workpieceMeshes = new List<Mesh>();
        CollisionGeometry? workpieceCollision = null;
        if (!DA.GetData(0, ref robot) || robot?.Value == null) return; //Required input
        DA.GetData(1, ref frame); //Base position will be default
        DA.GetDataList(2, workpieceMeshes);
        DA.GetData(3, ref workpieceCollision);

        // Checked before the family test so a collision input lost on reopen is reported even when
        // the robot is not a LANDALIA.
        if (!NotPersisted.CollisionRestored(this, workpieceCollision, "The Workpiece Collision input")) return;

        // An unconnected Frame gives a base at X 1500, Y 0, Z 500 with no rotation.
        var basePosition = frame?.Value ?? new CartesianPosition(1500f, 0f, 500f, 0f, 0f, 0f);
        // The DKP500 is only offered for LANDALIA robots; other families get an error and no output.
        if (!CustomKinematics.IsFamily(robot.Value, "LANDALIA")) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The robot is not a LANDALIA robot."); return; }

        // All positioner geometry comes from the library type; this component supplies only the
        // base position.
        ExternalAxis positioner = new ZENTANOR.Library.ExternalAxes.LANDALIA.LANDALIA_DKP500(basePosition);
        // A warning only; the meshes are still passed to AttachWorkpiece.
        MeshInputChecks.WarnHeavyMeshes(this, "Workpiece Mesh", workpieceMeshes);
        // The returned axis, with the workpiece attached when given, replaces the library
        // positioner before it is appended.
        positioner = CustomKinematics.AttachWorkpiece(positioner, workpieceMeshes, workpieceCollision, _workpieceCache);

        DA.SetData(0, CustomKinematics.AppendExternalAxis(robot.Value, positioner));
    }

    /// <summary>Badge-overlaid button icon, created on first unlicensed display.</summary>
    private Bitmap? _cachedIcon;
    /// <summary>
    /// This component shows the same image as the DKP400. The badged copy is made once when first
    /// shown unlicensed.
    /// </summary>
    protected override Bitmap Icon => Configuration.HasFullLicense()
        ? Resources.dkp400_24px
        : _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.dkp400_24px, Resources.member_watermark);
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
    /// <summary>
    /// Grasshopper matches saved instances to this component through this GUID, so it must stay
    /// unchanged.
    /// </summary>
    public override Guid ComponentGuid => new Guid("aa9dbb6a-a27f-43ac-9026-ce3c84f6d6aa");
}
