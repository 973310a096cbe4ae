/*
 * Sets four external axis values on one motion, behind a full-license check. SolveInstance reads a
 * motion wrapper and E01 to E04, then picks a branch from the wrapper's runtime type name. It
 * passes the inner PTP, Axis or LIN motion through Methods.MotionClone.Clone, writes the four
 * values into the result's target, and wraps the result in a new wrapper of the same kind. The
 * Icon getter shows a lock-badged icon while the license check fails.
 */
using Grasshopper.Kernel;
using ZENTANOR.GH.Params;
using ZENTANOR.Core.Commands.Motion;
using System;
using System.Drawing;

namespace ZENTANOR.GH.Components.Utilities
{
    using Core = ZENTANOR.Core;
    public class ToolpathSetExternalAxis : GH_Component
    {
        /// <summary>
        /// Holds the lock-badged icon once it is built; it is only filled in and read while the
        /// license check fails.
        /// </summary>
        private System.Drawing.Bitmap _cachedIcon;

        public ToolpathSetExternalAxis() : base("Motion: Set External Axis", "EXT AXIS", "Sets the value of the external axis. Requires license.", "ZENTANOR Preview", "06 | Utilities") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The input is generic because both PTPMotion and CPMotion wrappers are accepted; they
            // are told apart later by type name.
            pManager.AddGenericParameter("Motion", "MOTION", "Motion to set external axis values.", GH_ParamAccess.item);
            // Each value defaults to 0.0, so an unconnected axis is written as 0 rather than left
            // as it was.
            pManager.AddNumberParameter("E01", "E01", "E01.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("E02", "E02", "E02.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("E03", "E03", "E03.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("E04", "E04", "E04.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Motion", "MOTION", "Motion with external axis values.", GH_ParamAccess.item);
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
            double e2 = 0.0;
            double e3 = 0.0;
            double e4 = 0.0;

            if (!DA.GetData(0, ref axis)) { return; }
            if (!DA.GetData(1, ref e1)) { return; }
            if (!DA.GetData(2, ref e2)) { return; }
            if (!DA.GetData(3, ref e3)) { return; }
            if (!DA.GetData(4, ref e4)) { return; }

            Type axisType = axis.GetType();
            // The array order follows the inputs, with index 0 holding E01 through index 3 holding
            // E04; the doubles are narrowed to float.
            float[] externalAxis = new float[] { Convert.ToSingle(e1), Convert.ToSingle(e2), Convert.ToSingle(e3), Convert.ToSingle(e4) };
            object output = null;

            // Because the match is on the full type name string, a type with any other name falls
            // to the unsupported branch.
            if (axisType.FullName == "ZENTANOR.GH.Params.PTPMotion")
            {
                PTPMotion PTPMot = (PTPMotion)axis;
                if (PTPMot.Value.Type == Core.Primitives.Enums.CommandType.PTP)
                {
                    // PTP and Axis motions both arrive inside a PTPMotion wrapper, so the inner
                    // Type decides which cast is applied to the clone.
                    PTP ptp1 = (PTP)Methods.MotionClone.Clone(PTPMot.Value);
                    ptp1.Target.ExternalAxisValues = externalAxis;
                    output = new PTPMotion(ptp1);
                }
                else if (PTPMot.Value.Type == Core.Primitives.Enums.CommandType.Axis)
                {
                    Axis ax1 = (Axis)Methods.MotionClone.Clone(PTPMot.Value);
                    ax1.Target.ExternalAxisValues = externalAxis;
                    output = new PTPMotion(ax1);
                }
            }
            else if (axisType.FullName == "ZENTANOR.GH.Params.CPMotion")
            {
                CPMotion CPMot = (CPMotion)axis;
                if (CPMot.Value.Type == Core.Primitives.Enums.CommandType.LIN)
                {
                    // Within a CPMotion wrapper, only a LIN motion gets the values.
                    LIN lin1 = (LIN)Methods.MotionClone.Clone(CPMot.Value);
                    lin1.Target.ExternalAxisValues = externalAxis;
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
        protected override Bitmap Icon
        {
            get
            {
                if (ZENTANOR.GH.Static.Configuration.HasFullLicense())
                    return ZENTANOR.GH.Properties.Resources.setExternalAxis;
                // The ??= operator builds the badged bitmap on the first unlicensed call and
                // reuses it on later calls.
                return _cachedIcon ??= Static.BitmapOperations.OverlayLockBadge(ZENTANOR.GH.Properties.Resources.setExternalAxis, ZENTANOR.GH.Properties.Resources.member_watermark);
            }
        }
        public override Guid ComponentGuid => new Guid("2e121058-da39-4772-9415-61c391051c42");
    }
}
