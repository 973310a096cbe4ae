/*
 * Adds a start and an end motion that lie on a given plane to Cartesian toolpaths. The first LIN
 * of the first path has its origin projected to the closest point on Safe Plane, and the result is
 * put in front of that path. The last LIN of the last path is handled the same way and appended.
 * Each new target keeps the orientation of the motion it is built from; only the origin changes.
 * SolveInstance reads the paths, the plane and two on/off switches, runs the start branch before
 * the end branch on one shared list, and writes the list out. A non-group path or a non-LIN end
 * motion reports an error and returns before any output is set.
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
    public class ToolpathSafePlane : GH_Component
    {

        /// <summary>
        /// Initializes a new instance of the ToolpathSafePlane class
        /// </summary>
        public ToolpathSafePlane() : base("Toolpath: Safe Plane", "Safe Plane", "Takes a Cartesian toolpath and moves the first and last movement to the closest point on a defined safe plane. If multiple Cartesian toolpaths are provided, the first motion is added to the first toolpath and the last motion to the last toolpath.", "ZENTANOR Preview", "06 | Utilities") { }
        /// <summary>
        /// Paths arrive as a list and only the first and last entries can change; a single path
        /// receives both added motions.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "Cartesian Path", "CP PATH", "List of Cartesian paths.", GH_ParamAccess.list);
            // The plane is read as an item with no default, and its closest point to each end
            // target becomes the new origin.
            pManager.AddPlaneParameter("Safe Plane", "SAFE PLANE", "Plane to move the first and last motion to.", GH_ParamAccess.item);
            // Both switches default to true, so both ends are handled unless one is turned off.
            pManager.AddBooleanParameter("Offset Start", "OFFSET START", "Offset at the start of the path. Set to false to skip the start offset.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Offset End", "OFFSET END", "Offset at the end of the path. Set to false to skip the end offset.", GH_ParamAccess.item, true);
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
            List<object> CPPaths = new List<object>();
            Rhino.Geometry.Plane safePlane = new Rhino.Geometry.Plane();
            bool offsetStart = true;
            bool offsetEnd = true;

            // GetData results are ignored. A switch that is not read keeps its true initial value,
            // and an empty list is caught by the Count guards.
            DA.GetDataList(0, CPPaths);
            DA.GetData(1, ref safePlane);
            DA.GetData(2, ref offsetStart);
            DA.GetData(3, ref offsetEnd);

            // An empty path list passes through unchanged.
            if (offsetStart && CPPaths.Count > 0)
            {
                Params.Command target = (Params.Command)CPPaths[0];
                if (target.Value.Type == Core.Primitives.Enums.CommandType.CPGroup)
                {
                    // The group is converted to its gRPC form and back, and the returned object,
                    // not target.Value, is what gets edited and wrapped in a new Command.
                    CPMotionGroup clone = (CPMotionGroup)GRPC.Converters.FromGRPCConverter.MotionGroupFromGRPC(ToGRPCConverter.ToGRPC((CPMotionGroup)target.Value));
                    // Only a LIN target is read below, so the first motion must be a LIN; an empty
                    // group also lands in the error branch.
                    if (clone.CPMotions.Length > 0 && clone.CPMotions[0].Type == Core.Primitives.Enums.CommandType.LIN)
                    {
                        // The first LIN goes through the same round trip, and its result becomes
                        // the motion inserted ahead of the original first one.
                        LIN firstPoint = FromGRPCConverter.FromGRPC(ToGRPCConverter.ToGRPC((LIN)clone.CPMotions[0]));
                        CartesianTarget ct = firstPoint.Target;
                        CoordinateSystem cs = new CoordinateSystem(ct.Position.Matrix);
                        // The origin is copied into a Rhino point because the projection is done
                        // by RhinoCommon's Plane.ClosestPoint.
                        Rhino.Geometry.Point3d csOrigin = new Rhino.Geometry.Point3d(cs.OriginX, cs.OriginY, cs.OriginZ);
                        // Worked example: with a plane through (0, 0, 100) whose normal is the Z
                        // axis, an origin at (10, 20, 5) projects to (10, 20, 100), a move of 95
                        // along the plane normal.
                        Rhino.Geometry.Point3d closestPointOnPlane = safePlane.ClosestPoint(csOrigin);

                        // A new coordinate system is built from the original matrix so its
                        // rotation part is kept, and then only Origin is overwritten. The double
                        // coordinates are narrowed to float.
                        CoordinateSystem translatedCS = new CoordinateSystem(ct.Position.Matrix);
                        translatedCS.Origin = new Vector3(Convert.ToSingle(closestPointOnPlane.X), Convert.ToSingle(closestPointOnPlane.Y), Convert.ToSingle(closestPointOnPlane.Z));
                        firstPoint.Target.Position = new CartesianPosition(translatedCS);

                        List<IMotion> newPath = clone.CPMotions.ToList();
                        // Index 0 makes the plane motion run before the original first motion.
                        newPath.Insert(0, firstPoint);
                        clone.CPMotions = newPath.ToArray();
                        // Only entry 0 is replaced. With a single path, the end branch reads this
                        // new Command, so both added motions end up in one group.
                        CPPaths[0] = new Params.Command(clone);
                    }
                    else
                    {
                        // Returning here leaves the output unset for this solve and skips the end
                        // branch.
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
            if (offsetEnd && CPPaths.Count > 0)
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
                        CoordinateSystem cs = new CoordinateSystem(ct.Position.Matrix);
                        Rhino.Geometry.Point3d csOrigin = new Rhino.Geometry.Point3d(cs.OriginX, cs.OriginY, cs.OriginZ);
                        // A target that already lies on the plane projects onto itself, so the
                        // added motion repeats that position.
                        Rhino.Geometry.Point3d closestPointOnPlane = safePlane.ClosestPoint(csOrigin);

                        CoordinateSystem translatedCS = new CoordinateSystem(ct.Position.Matrix);
                        translatedCS.Origin = new Vector3(Convert.ToSingle(closestPointOnPlane.X), Convert.ToSingle(closestPointOnPlane.Y), Convert.ToSingle(closestPointOnPlane.Z));
                        lastPoint.Target.Position = new CartesianPosition(translatedCS);

                        List<IMotion> newPath = clone.CPMotions.ToList();
                        // Add appends the plane motion after the last one, so it is the final
                        // motion of the path.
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
                return ZENTANOR.GH.Properties.Resources.tosafetypln;
            }
        }
        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("8fc5b555-8dd7-4aae-a09d-5e6d45fb886a"); }
        }
    }
}
