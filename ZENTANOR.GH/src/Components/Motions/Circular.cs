using Grasshopper.Kernel;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using Rhino.Geometry;
using System;

namespace ZENTANOR.GH.Components.Motions
{
    using Core = ZENTANOR.Core;
    /// <summary>
    /// Provides a way for defining a circular motion.
    /// </summary>
    public class Circular : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Circular"/> class.
        /// </summary>
        public Circular()
          : base("Circular Motion", "CIRC", "Circular motions define a circle based on three target frames.", "ZENTANOR Preview", "02 | Motion")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Three planes give start, middle and end; the middle plane is a pass-through point,
            // not the arc centre.
            pManager.AddPlaneParameter("Arc Start", "START", "Start.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Arc Middle", "MIDDLE", "Middle.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Arc End", "END", "End.", GH_ParamAccess.item);
            // The NaN default means speed is always readable, so an unset speed passes through as
            // NaN rather than stopping the solve.
            pManager.AddNumberParameter("Speed", "VEL", "Speed.", GH_ParamAccess.item, double.NaN);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CPMotionParam(), "CIRC", "CIRC", "Circular Motion.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Defaults are placeholders; each plane must be read successfully or the solve
            // returns.
            Plane planeStart = default;
            Plane planeMiddle = default;
            Plane planeEnd = default;
            double speed = double.NaN;

            if (!DA.GetData(0, ref planeStart)) { return; }
            if (!DA.GetData(1, ref planeMiddle)) { return; }
            if (!DA.GetData(2, ref planeEnd)) { return; }
            // Speed has a NaN default, so this read only fails if the input supplies no usable
            // value.
            if (!DA.GetData(3, ref speed)) { return; }

            Core.Commands.Motion.Circular m = new Core.Commands.Motion.Circular();

            // Fixed order start, middle, end at indices 0, 1 and 2; consumers read the targets by
            // position.
            m.Targets = new CartesianTarget[3];
            // Every target carries the same single speed; NaN when speed is unset.
            m.Targets[0] = new CartesianTarget()
            {
                Position = new CartesianPosition(planeStart.ToCS()),
                Speed = new float[] { (float)speed },
            };
            m.Targets[1] = new CartesianTarget()
            {
                Position = new CartesianPosition(planeMiddle.ToCS()),
                Speed = new float[] { (float)speed },
            };
            m.Targets[2] = new CartesianTarget()
            {
                Position = new CartesianPosition(planeEnd.ToCS()),
                Speed = new float[] { (float)speed },
            };

            // The ID comes from the instance GUID, so it stays stable across solves.
            m.Data.ID = Static.ZentanorId.Short(InstanceGuid);

            // Wrapped as a Cartesian motion so a Cartesian path will accept it.
            DA.SetData(0, new CPMotion(m));
        }

        /// <summary>
        /// Gets the exposure level for this component. The exposure level determines in which
        /// parts of the Grasshopper interface the component is visibile.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Gets the Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.cirmovcmd;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("{c447bba0-bf3a-43bc-adec-0d9331f5c4e4}");
    }
}
