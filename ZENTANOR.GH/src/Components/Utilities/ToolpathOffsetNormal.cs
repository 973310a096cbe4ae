/*
 * Adds an approach and a retract motion to Cartesian toolpaths on a Grasshopper canvas. A LIN
 * built from the first LIN of the first path, shifted along its coordinate system's normal by
 * Offset Start, is put in front of that path. A LIN built from the last LIN of the last path,
 * shifted by Offset End, is appended to it. SolveInstance runs the start branch before the end
 * branch on one shared list and then writes that list out. A non-group path or a non-LIN end
 * motion in a branch that runs reports an error and returns before any output is set.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.GH.Params;
using ZENTANOR.Core.Geometry;
using ZENTANOR.GRPC.Converters;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.GH.Components.Utilities
{
    using Core = ZENTANOR.Core;
    public class ToolpathOffsetNormal : GH_Component
    {

        /// <summary>
        /// Initializes a new instance of the ToolpathOffsetNormal class
        /// </summary>
        public ToolpathOffsetNormal() : base("Toolpath: Offset Normal", "OFFSET NORMAL", "Takes a Cartesian toolpath and offsets the first and last movement along the normal of the coordinate system. If multiple Cartesian toolpaths are provided, the first motion is added to the first toolpath and the last motion to the last toolpath.", "ZENTANOR Preview", "06 | Utilities") 
        {

        }
        /// <summary>
        /// Input 0 is a list so several paths can be handled as one run; only its first and last
        /// entries are ever edited.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "Cartesian Path", "CP PATH", "List of Cartesian paths.", GH_ParamAccess.list);
            // Both distances default to 25, and the sign picks the direction along the normal;
            // exactly 0 turns that branch off.
            pManager.AddNumberParameter("Offset Start", "OFFSET START", "Offset at the start of the path. Set to 0 to skip the start offset.", GH_ParamAccess.item, 25);
            pManager.AddNumberParameter("Offset End", "OFFSET END", "Offset at the end of the path. Set to 0 to skip the end offset.", GH_ParamAccess.item, 25);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "Offset ZENTANOR Commands", "OFFSET ZENTANOR CMDS", "List of offsetted Cartesian paths.", GH_ParamAccess.list);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Locals start at 0, so a distance that GetData cannot fill leaves its branch skipped.
            List<object> CPPaths = new List<object>();
            double OffsetStart = 0;
            double OffsetEnd = 0;

            // GetData results are not checked; an empty list or a missing distance falls through
            // to the guards below.
            DA.GetDataList(0, CPPaths);
            DA.GetData(1, ref OffsetStart);
            DA.GetData(2, ref OffsetEnd);

            // An empty path list passes through unchanged.
            if (OffsetStart != 0 && CPPaths.Count > 0)
            {
                Params.Command target = (Params.Command)CPPaths[0];
                if (target.Value.Type == Core.Primitives.Enums.CommandType.CPGroup)
                {
                    // The group is converted to its gRPC form and back, and the object that comes
                    // back, not target.Value, is the one that is edited and wrapped in a new
                    // Command.
                    CPMotionGroup clone = (CPMotionGroup)GRPC.Converters.FromGRPCConverter.MotionGroupFromGRPC(ToGRPCConverter.ToGRPC((CPMotionGroup)target.Value));
                    // Only a LIN target is read below, so the first motion must be a LIN; an empty
                    // group also lands in the error branch.
                    if (clone.CPMotions.Length > 0 && clone.CPMotions[0].Type == Core.Primitives.Enums.CommandType.LIN)
                    {
                        // The first LIN goes through the same round trip, and the result is
                        // shifted and inserted ahead of the original first motion.
                        LIN firstPoint = FromGRPCConverter.FromGRPC(ToGRPCConverter.ToGRPC((LIN)clone.CPMotions[0]));
                        CartesianTarget ct = firstPoint.Target;
                        // Worked example: a normal of (0, 0, 2) normalizes to (0, 0, 1) and, with
                        // Offset Start 25, becomes the translation (0, 0, 25); with -25 it points
                        // the other way. Normalizing first keeps the distance independent of the
                        // normal's length.
                        Vector3 normal = new CoordinateSystem(ct.Position.Matrix).Normal;
                        normal = Vector3.Normalize(normal);
                        normal *= Convert.ToSingle(OffsetStart);

                        // A new coordinate system is built from the same matrix and then moved by
                        // the translation, which leaves the rotation part of the matrix unchanged.
                        CoordinateSystem translatedCS = new CoordinateSystem(ct.Position.Matrix);
                        translatedCS.Transform((Matrix4x4)Core.Geometry.Transform.Translation(normal));
                        firstPoint.Target.Position = new CartesianPosition(translatedCS);

                        // Index 0 makes the shifted motion run before the original first motion.
                        List<IMotion> newPath = clone.CPMotions.ToList();
                        newPath.Insert(0, firstPoint);
                        clone.CPMotions = newPath.ToArray();
                        // Only entry 0 is replaced. When the list holds a single path, the end
                        // branch reads this new Command, so both added motions end up in the same
                        // group.
                        CPPaths[0] = new Params.Command(clone);
                    }
                    else
                    {
                        // Returning here skips SetDataList, so the output stays empty for this
                        // solve and the end branch never runs.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component is currently only compatible with LIN movements.");
                        return;
                    }
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component only accepts Cartesian paths.");
                    return;
                }
            }

            // Runs on the list as the start branch left it.
            if (OffsetEnd != 0 && CPPaths.Count > 0)
            {
                Params.Command target = (Params.Command)CPPaths[CPPaths.Count - 1];
                if (target.Value.Type == Core.Primitives.Enums.CommandType.CPGroup)
                {
                    CPMotionGroup clone = (CPMotionGroup)GRPC.Converters.FromGRPCConverter.MotionGroupFromGRPC(ToGRPCConverter.ToGRPC((CPMotionGroup)target.Value));
                    // After a start insertion on a single path, the last motion is still the
                    // original last LIN, because the start motion went in at the front.
                    if (clone.CPMotions.Length > 0 && clone.CPMotions[clone.CPMotions.Length - 1].Type == Core.Primitives.Enums.CommandType.LIN)
                    {
                        LIN lastPoint = FromGRPCConverter.FromGRPC(ToGRPCConverter.ToGRPC((LIN)clone.CPMotions[clone.CPMotions.Length - 1]));
                        CartesianTarget ct = lastPoint.Target;
                        Vector3 normal = new CoordinateSystem(ct.Position.Matrix).Normal;
                        normal = Vector3.Normalize(normal);
                        // Worked example: Offset End 10 with a unit normal of (1, 0, 0) gives the
                        // translation (10, 0, 0).
                        normal *= Convert.ToSingle(OffsetEnd);

                        CoordinateSystem translatedCS = new CoordinateSystem(ct.Position.Matrix);
                        translatedCS.Transform((Matrix4x4)Core.Geometry.Transform.Translation(normal));
                        lastPoint.Target.Position = new CartesianPosition(translatedCS);

                        List<IMotion> newPath = clone.CPMotions.ToList();
                        // Add appends the shifted motion after the last one, so the retract is the
                        // final motion of the path.
                        newPath.Add(lastPoint);
                        clone.CPMotions = newPath.ToArray();
                        CPPaths[CPPaths.Count - 1] = new Params.Command(clone);
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component is currently only compatible with LIN movements.");
                        return;
                    }
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component only accepts Cartesian paths.");
                    return;
                }
            }

            // The output list has the same count and order as the input list.
            DA.SetDataList(0, CPPaths);
        }

        /// <summary>
        /// The Exposure property controls where in the panel a component icon 
        /// will appear. There are seven possible locations (primary to septenary), 
        /// each of which can be combined with the GH_Exposure.obscure flag, which 
        /// ensures the component will only be visible on panel dropdowns.
        /// </summary>
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }
        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                return ZENTANOR.GH.Properties.Resources.approach_toolaxis;
            }
        }
        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("f6588f74-2f66-4317-b4fb-a3ee8f434af1"); }
        }
    }
}
