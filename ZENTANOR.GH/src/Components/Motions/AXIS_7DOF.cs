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
    /// 7DOF axis motion component, supporting robots that have a 7th axis.
    /// </summary>
    public class AXIS_7DOF : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AXIS_7DOF"/> class.
        /// </summary>
        public AXIS_7DOF()
          : base("AXIS Motion (7DOF)", "AXIS 7DOF", "AXIS motions define a target position for all 7 axes of a seven-axis robot such as the NEURA MAiRA or the LANDALIA LBR iiwa (machine order A1..A7).", "ZENTANOR Preview", "02 | Motion")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Input order A01..A07 then Speed matches the indices read in SolveInstance; Speed is
            // index 7 here, not 6 as in the six-axis component.
            pManager.AddNumberParameter("A01", "A01", "A01.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("A02", "A02", "A02.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("A03", "A03", "A03.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("A04", "A04", "A04.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("A05", "A05", "A05.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("A06", "A06", "A06.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("A07", "A07", "A07.", GH_ParamAccess.item, 0);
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
            double i = double.NaN;
            double s = double.NaN;

            // Any missing input ends the solve with no output, so all eight values are required.
            if (!DA.GetData(0, ref a)) { return; }
            if (!DA.GetData(1, ref b)) { return; }
            if (!DA.GetData(2, ref c)) { return; }
            if (!DA.GetData(3, ref d)) { return; }
            if (!DA.GetData(4, ref e)) { return; }
            if (!DA.GetData(5, ref f)) { return; }
            if (!DA.GetData(6, ref i)) { return; }
            if (!DA.GetData(7, ref s)) { return; }

            Axis axis;
            JointTarget target = new JointTarget();

            // Seven axis values narrowed from double to float, in input order A01..A07.
            target.AxisValues = new float[] { (float)a, (float)b, (float)c, (float)d, (float)e, (float)f, (float)i };
            // A single speed value applies to the whole motion.
            target.Speed = new float[] { (float)s };

            axis = new Axis(target);

            // The ID comes from the instance GUID, so it stays stable across solves of the same
            // component.
            axis.Data.ID = Static.ZentanorId.Short(InstanceGuid);
            // Marks this target as seven-axis so consumers need not infer it from the array
            // length.
            axis.Data.Data["DOF"] = "7";

            // Output as a PTP motion, the same wrapper the six-axis component uses.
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
        protected override System.Drawing.Bitmap Icon => Resources._7axmovcmd;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("{6402008e-3d96-403c-9231-d7fdfec44756}");
    }
}
