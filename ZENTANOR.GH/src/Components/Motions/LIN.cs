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
    /// Provides a way for defining a LIN motion.
    /// </summary>
    public class LIN : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LIN"/> class.
        /// </summary>
        public LIN()
          : base("LIN Motion", "LIN", "A LIN Motion moves the robot in a straight line.", "ZENTANOR Preview", "02 | Motion")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // The target plane is required; without it no motion is output.
            pManager.AddPlaneParameter("Plane", "PLN", "Plane.", GH_ParamAccess.item);
            // The NaN default lets an unset speed pass through as NaN instead of blocking the
            // output.
            pManager.AddNumberParameter("Speed", "VEL", "Speed.", GH_ParamAccess.item, double.NaN);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CPMotionParam(), "LIN", "LIN", "LIN.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Plane plane = default;
            double speed = double.NaN;

            if (!DA.GetData(0, ref plane)) { return; }
            // Speed has a NaN default, so this read only fails if the input supplies no usable
            // value.
            if (!DA.GetData(1, ref speed)) { return; }

            Core.Commands.Motion.LIN linMotion;

            // A single speed value narrowed to float; NaN stays NaN after the cast.
            CartesianTarget target = new CartesianTarget()
            {
                Position = new CartesianPosition(plane.ToCS()),
                Speed = new float[] { (float)speed },
            };

            linMotion = new Core.Commands.Motion.LIN(target);

            // The ID comes from the instance GUID, so it stays stable across solves.
            linMotion.Data.ID = Static.ZentanorId.Short(InstanceGuid);

            // Output as a Cartesian motion, which Cartesian Path accepts because its type is LIN.
            DA.SetData(0, new CPMotion(linMotion));
        }

        /// <summary>
        /// Gets the exposure level for this component. The exposure level determines in which
        /// parts of the Grasshopper interface the component is visibile.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Gets the Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.linmovcmd;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("{79d86398-576c-4045-af23-cd3bd4f58a22}");
    }
}
