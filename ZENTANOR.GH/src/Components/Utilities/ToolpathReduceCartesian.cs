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
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.GH.Components.Utilities
{
    using Core = ZENTANOR.Core;
    /// <summary>
    /// Thins a Cartesian path: points are kept by positional segment reduction, and extra points
    /// are kept where the orientation drifts past an angle tolerance.
    /// </summary>
    public class ToolpathReduceCartesian : GH_Component
    {

        /// <summary>
        /// Initializes a new instance of the ToolpathReduceCartesian class
        /// </summary>
        public ToolpathReduceCartesian() : base("Toolpath: Reduce", "REDUCE", "Takes a Cartesian toolpath and reduces it according to tolerance values..", "ZENTANOR Preview", "06 | Utilities") { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "Cartesian Path", "CP PATH", "List of Cartesian paths.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance: Points in Cartesian Space", "REDUCE PT", "Tolerance similar to Reduce Polyline", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Tolerance: Angle Values", "REDUCE ANG", "Change in ABC angle values", GH_ParamAccess.item, 0.0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "Reduced Cartesian Path", "PATH", "Reduced Cartesian path.", GH_ParamAccess.list);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Params.Command path = null;
            double reduceTolerance = 0.0;
            double angleTolerance = 0.0;

            // Any missing input stops the solve with no output and no message.
            if (!DA.GetData(0, ref path)) { return; }
            if (!DA.GetData(1, ref reduceTolerance)) { return; }
            if (!DA.GetData(2, ref angleTolerance)) { return; }


            Params.Command target = path;
            // Only motion groups are handled; any other command type produces a warning and no
            // output.
            if (target.Value.Type == Core.Primitives.Enums.CommandType.CPGroup)
            {
                CPMotionGroup clone = (CPMotionGroup)GRPC.Converters.FromGRPCConverter.MotionGroupFromGRPC(ToGRPCConverter.ToGRPC((CPMotionGroup)target.Value));
                List<bool> reduceParts = new List<bool>();
                List<CartesianTarget> targets = new List<CartesianTarget>();
                List<Vector3> origins = new List<Vector3>();

                // One non-LIN motion rejects the whole path, so the index i stays the same in
                // targets, origins and CPMotions.
                foreach (IMotion mot in clone.CPMotions)
                {
                    if (mot.Type == Core.Primitives.Enums.CommandType.LIN)
                    {
                        targets.Add(((LIN)mot).Target);
                        origins.Add(((LIN)mot).Target.Position.Matrix.GetOrigin());
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "This component only accepts LIN motions.");
                        return;
                    }
                }
                // The tolerance is changed to float through a string round-trip. reduceParts must
                // hold one flag per origin, because it is indexed by i below.
                reduceParts = origins.ReduceSegments(Single.Parse(reduceTolerance.ToString()));

                // targets[0] throws on an empty group, since nothing before this point checks for
                // one.
                Euler baseEuler = new Euler(targets[0].Position.Matrix);
                float baseA = baseEuler.A, baseB = baseEuler.B, baseC = baseEuler.C;

                List<IMotion> outputPath = new List<IMotion>();
                for (int i = 0; i < targets.Count; i++)
                {
                    // Angle checking is off at 0 or below. A point kept because of its angle
                    // becomes the new reference, so drift is measured from the last kept
                    // orientation rather than from the previous point. For example, with a
                    // tolerance of 5 and A values 0, 3, 6, 9, 12, the points at 6 and 12 are kept.
                    if (angleTolerance > 0)
                    {
                        Euler eulerAngle = new Euler(targets[i].Position.Matrix);
                        // The Euler components are compared raw, with no wrap-around. A change
                        // from 179 to -179 therefore counts as 358.
                        if (Math.Abs(eulerAngle.A - baseA) > angleTolerance || Math.Abs(eulerAngle.B - baseB) > angleTolerance || Math.Abs(eulerAngle.C - baseC) > angleTolerance)
                        {
                            reduceParts[i] = true;
                            baseA = eulerAngle.A;
                            baseB = eulerAngle.B;
                            baseC = eulerAngle.C;
                        }
                    }
                    if (reduceParts[i])
                    {
                        outputPath.Add(clone.CPMotions[i]);
                    }
                }
                clone.CPMotions = outputPath.ToArray();

                DA.SetData(0, new Params.Command(clone));
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "This component only accepts Cartesian paths.");
                return;
            }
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
                return ZENTANOR.GH.Properties.Resources.reducetp;
            }
        }
        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("f6a709e1-3d1d-47dd-bfbe-930b75241571"); }
        }
    }
}
