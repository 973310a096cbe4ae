using Grasshopper.Kernel;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using System;

namespace ZENTANOR.GH.Components.Motions
{
    /// <summary>
    /// Provides a way for defining an AXIS motion for six axes.
    /// </summary>
    public class AXIS_6DOF : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AXIS_6DOF"/> class.
        /// </summary>
        public AXIS_6DOF()
          : base("AXIS Motion (6DOF)", "AXIS 6DOF", "AXIS motions define a target position for all 6 axes.", "ZENTANOR Preview", "02 | Motion")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Input order A01..A06 then Speed is the index order SolveInstance reads, so inserting
            // or reordering inputs shifts every index below.
            pManager.AddNumberParameter("A01", "A01", "A01.", GH_ParamAccess.item, 0);
            // Defaults give a start pose of 0, -90, 90, 0, 0, 0.
            pManager.AddNumberParameter("A02", "A02", "A02.", GH_ParamAccess.item, -90);
            pManager.AddNumberParameter("A03", "A03", "A03.", GH_ParamAccess.item, 90);
            pManager.AddNumberParameter("A04", "A04", "A04.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("A05", "A05", "A05.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("A06", "A06", "A06.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Speed", "Speed", "Speed.", GH_ParamAccess.item, 0);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new PTPMotionParam(), "AXIS", "AXIS", "AXIS.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {

            // NaN marks a value that was never read; a failed read returns before any value is
            // used.
            double a = double.NaN;
            double b = double.NaN;
            double c = double.NaN;
            double d = double.NaN;
            double e = double.NaN;
            double f = double.NaN;
            double s = double.NaN;

            // Any input that cannot be read stops the solve with no output, so all seven values
            // must be present.
            if (!DA.GetData(0, ref a)) { return; }
            if (!DA.GetData(1, ref b)) { return; }
            if (!DA.GetData(2, ref c)) { return; }
            if (!DA.GetData(3, ref d)) { return; }
            if (!DA.GetData(4, ref e)) { return; }
            if (!DA.GetData(5, ref f)) { return; }
            if (!DA.GetData(6, ref s)) { return; }

            Axis axis;
            JointTarget target = new JointTarget();

            // Doubles are narrowed to float; six values are stored, one per axis, in input order.
            target.AxisValues = new float[] { (float)a, (float)b, (float)c, (float)d, (float)e, (float)f };
            // A single speed value applies to the whole axis motion.
            target.Speed = new float[] { (float)s };

            axis = new Axis(target);

            // The motion ID comes from this component's instance GUID, so it stays the same across
            // solves of the same component.
            axis.Data.ID = Static.ZentanorId.Short(InstanceGuid);
            // Records the axis count as text so downstream code can tell this target from a
            // seven-axis one.
            axis.Data.Data["DOF"] = "6";

            // Wrapped as a PTP motion, so it plugs into inputs that accept PTP motions rather than
            // Cartesian ones.
            DA.SetData(0, new PTPMotion(axis));
        }

        /// <summary>
        /// Gets the exposure level for this component. The exposure level determines in which
        /// parts of the Grasshopper interface the component is visibile.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Gets the Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources._6amovcmd;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("{81cd30a3-e6a6-474a-88e5-156bbe381a81}");
    }
}
