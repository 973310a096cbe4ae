/*
 * Writes one redundancy value into the target of a PTP or LIN motion, behind a full-license check.
 * SolveInstance reads a generic motion and the value, then chooses a branch by the wrapper's
 * runtime type name. It passes the inner motion through Methods.MotionClone.Clone, sets
 * Target.Redundancy on the result, and wraps that result again. Axis motions are not changed here;
 * they raise an error that points to other ways of setting the value.
 */
using Grasshopper.Kernel;
using ZENTANOR.GH.Params;
using ZENTANOR.GRPC.Converters;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Commands.Motion;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZENTANOR.GH.Components.Utilities
{
    using Core = ZENTANOR.Core;
    public class ToolpathSetRedundancy : GH_Component
    {
        public ToolpathSetRedundancy() : base("Motion: Set Redundancy", "REDUNDANCY", "Use this component to set an extra degree of freedom for a Cartesian movement, as with a seven-axis robotic arm.", "ZENTANOR Preview", "06 | Utilities") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The input is generic because both PTPMotion and CPMotion wrappers are accepted; they
            // are told apart later by type name.
            pManager.AddGenericParameter("Cartesian Motion", "CARTESIAN MOTION", "Only works with Cartesian motions such as LIN and PTP.", GH_ParamAccess.item);
            // Defaults to 0.0, so an unconnected input writes 0 into the target.
            pManager.AddNumberParameter("Redundancy", "RED", "Redundancy.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Motion", "MOTION", "Motion with redundancy.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license is checked before any input is read, so an unlicensed canvas gets only
            // the error and no output.
            if (!Static.Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            object axis = null;
            double e1 = 0.0;

            if (!DA.GetData(0, ref axis)) { return; }
            if (!DA.GetData(1, ref e1)) { return; }

            // Branching on the runtime type name lets one generic input accept both wrapper kinds.
            Type axisType = axis.GetType();
            object output = null;

            if (axisType.FullName == "ZENTANOR.GH.Params.PTPMotion")
            {
                PTPMotion PTPMot = (PTPMotion)axis;
                if (PTPMot.Value.Type == Core.Primitives.Enums.CommandType.PTP)
                {
                    PTP ptp1 = (PTP)Methods.MotionClone.Clone(PTPMot.Value);
                    // The double is narrowed to float. For example, 0.5 is stored exactly, while
                    // 0.1 becomes the nearest float value.
                    ptp1.Target.Redundancy = Convert.ToSingle(e1);
                    output = new PTPMotion(ptp1);
                }
                else if (PTPMot.Value.Type == Core.Primitives.Enums.CommandType.Axis)
                {
                    // An Error message does not end the solve here, so the Axis motion itself is
                    // passed on unchanged together with the message.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Use a 7-axis movement or the Motion: Set External Axis component to set the redundancy of an AXIS movement.");
                    output = (Axis)PTPMot.Value;

                }
            }
            else if (axisType.FullName == "ZENTANOR.GH.Params.CPMotion")
            {
                CPMotion CPMot = (CPMotion)axis;
                if (CPMot.Value.Type == Core.Primitives.Enums.CommandType.LIN)
                {
                    LIN lin1 = (LIN)Methods.MotionClone.Clone(CPMot.Value);
                    // A LIN takes the same float conversion of the input as the PTP branch.
                    lin1.Target.Redundancy = Convert.ToSingle(e1);
                    output = new CPMotion(lin1);
                }
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Motion type not supported.");
                return;
            }

            DA.SetData(0, output);
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => ZENTANOR.GH.Properties.Resources.setredundancy;
        public override Guid ComponentGuid => new Guid("{c84a0d40-7c34-437e-b76b-b1869af7d8b2}");
    }
}
