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
    /// Provides a way for defining a Point-To-Point (PTP) motion.
    /// </summary>
    public class PTP : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PTP"/> class.
        /// </summary>
        public PTP()
          : base("PTP Motion", "PTP", "PTP motions not onyl define the target but also the robot's posture.", "ZENTANOR Preview", "02 | Motion")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Unlike LIN, the PTP target also carries a posture string.
            pManager.AddPlaneParameter("Plane", "PLN", "Plane.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Speed", "VEL", "Speed.", GH_ParamAccess.item, double.NaN);
            // Posture defaults to "010" when unconnected; the text is passed on without
            // validation.
            pManager.AddTextParameter("Posture", "POSTURE", "Posture.", GH_ParamAccess.item, "010");
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new PTPMotionParam(), "PTP", "PTP", "PTP.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Plane plane = default;
            double speed = double.NaN;
            // Initialised to the same "010" as the input default, which the read below replaces.
            string posture = "010";

            if (!DA.GetData(0, ref plane)) { return; }
            if (!DA.GetData(1, ref speed)) { return; }
            // The posture read has a default, so it fails only when the input supplies no usable
            // value.
            if (!DA.GetData(2, ref posture)) { return; }

            Core.Commands.Motion.PTP ptpMotion;

            // The posture is stored as given; any format check is left to whatever consumes the
            // target.
            CartesianTarget target = new CartesianTarget()
            {
                Position = new CartesianPosition(plane.ToCS()),
                Speed = new float[] { (float)speed },
                Posture = posture,
            };

            ptpMotion = new Core.Commands.Motion.PTP(target);

            // The ID comes from the instance GUID, so it stays stable across solves.
            ptpMotion.Data.ID = Static.ZentanorId.Short(InstanceGuid);

            // Output as a PTP motion, so Cartesian Path will not accept it.
            DA.SetData(0, new PTPMotion(ptpMotion));
        }

        /// <summary>
        /// Gets the exposure level for this component. The exposure level determines in which
        /// parts of the Grasshopper interface the component is visibile.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Gets the Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.ptpmovcmd;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("{3dfe1eae-a1bb-4e77-958a-30c46a989394}");
    }
}
