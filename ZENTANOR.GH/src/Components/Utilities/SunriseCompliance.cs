/*
 * Turns a LIN or PTP motion into a compliant one by writing stiffness and additional-force values
 * into its command data for the LANDALIA Sunrise core. SolveInstance checks the license first,
 * then reads the motion and the two vectors and formats each vector with Vector into a
 * comma-separated string. It dispatches on the exact runtime type of the motion wrapper, clones
 * the wrapped command and stores both strings under the keys SunriseStiffness and
 * SunriseAdditionalForce. It then wraps the clone in a new wrapper of the same kind. Any other
 * wrapper or command type ends with an error and no output.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Static;
using Rhino.Geometry;

namespace ZENTANOR.GH.Components.Utilities
{
    using Core = ZENTANOR.Core;
    /// <summary>
    /// Sets compliant Cartesian impedance control for a LIN or PTP motion (LANDALIA Sunrise only).
    /// </summary>
    public class SunriseCompliance : GH_Component
    {
        public SunriseCompliance()
            : base("Motion: Set Compliance (Sunrise)", "SUNRISE COMP",
                "Sets compliant ('soft') Cartesian impedance control for a LIN or PTP motion on a LANDALIA LBR iiwa running Sunrise: " +
                "spring stiffness in X, Y and Z (N/m) and an additional control force (N). Only the LANDALIA Sunrise core uses it. Requires license.",
                "ZENTANOR Preview", "06 | Utilities")
        {
        }

        /// <summary>
        /// Registers the input parameters for this instance.
        /// </summary>
        /// <param name="pManager">The GH_InputParamManager to register parameters with.</param>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Cartesian Motion", "CARTESIAN MOTION", "LIN or PTP motion to set to compliant mode.", GH_ParamAccess.item);
            // The default value lets the stiffness input stay unconnected, and the force input
            // below works the same way, so only the motion input has to be wired.
            pManager.AddVectorParameter("Spring Stiffness", "STIFFNESS", "Stiffness in X, Y and Z in N/m (Sunrise: 0 to 5000).", GH_ParamAccess.item, new Vector3d(5000, 5000, 5000));
            pManager.AddVectorParameter("Additional Force", "FORCE", "Additional control force in X, Y and Z in N.", GH_ParamAccess.item, new Vector3d(0, 0, 0));
        }

        /// <summary>
        /// Registers the output parameters for this instance.
        /// </summary>
        /// <param name="pManager">The GH_OutputParamManager to register parameters with.</param>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Motion", "MOTION", "Compliant motion.", GH_ParamAccess.item);
        }

        /// <summary>
        /// The solution logic.
        /// </summary>
        /// <param name="DA">Grasshopper data access.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license is checked before any input is read, so an unlicensed user gets only the
            // error and no output at all.
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            object motion_in = null;
            Vector3d stiffness = new Vector3d(5000, 5000, 5000);
            Vector3d force = new Vector3d(0, 0, 0);

            if (!DA.GetData(0, ref motion_in)) return;
            if (!DA.GetData(1, ref stiffness)) return;
            if (!DA.GetData(2, ref force)) return;

            string stiffness_string = Vector(stiffness);
            string force_string = Vector(force);

            // Dispatch compares the exact full type name, so a subclass of PTPMotion or CPMotion
            // falls through to "Motion type not supported".
            Type type = motion_in.GetType();
            object motion_out = null;

            if (type.FullName == "ZENTANOR.GH.Params.PTPMotion")
            {
                PTPMotion motion = (PTPMotion)motion_in;
                // A PTPMotion wrapper may hold a command whose type is not PTP, and that case is
                // rejected here rather than producing a wrongly typed cast below.
                if (motion.Value.Type == Core.Primitives.Enums.CommandType.PTP)
                {
                    // The keys are written into the command returned by MotionClone.Clone rather
                    // than into motion.Value, and the result goes into a fresh PTPMotion for the
                    // output.
                    Core.Commands.Motion.PTP cartesian = (Core.Commands.Motion.PTP)MotionClone.Clone(motion.Value);
                    cartesian.Data.Data["SunriseStiffness"] = stiffness_string;
                    cartesian.Data.Data["SunriseAdditionalForce"] = force_string;
                    motion_out = new PTPMotion(cartesian);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Compliance can be set on LIN and PTP motions only.");
                    return;
                }
            }
            else if (type.FullName == "ZENTANOR.GH.Params.CPMotion")
            {
                CPMotion motion = (CPMotion)motion_in;
                // Inside a CPMotion, only LIN commands are accepted, so other commands in this
                // wrapper end with the LIN/PTP error.
                if (motion.Value.Type == Core.Primitives.Enums.CommandType.LIN)
                {
                    Core.Commands.Motion.LIN cartesian = (Core.Commands.Motion.LIN)MotionClone.Clone(motion.Value);
                    cartesian.Data.Data["SunriseStiffness"] = stiffness_string;
                    cartesian.Data.Data["SunriseAdditionalForce"] = force_string;
                    motion_out = new CPMotion(cartesian);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Compliance can be set on LIN and PTP motions only.");
                    return;
                }
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Motion type not supported.");
                return;
            }

            DA.SetData(0, motion_out);
        }

        /// <summary>
        /// Formats a vector as a comma separated invariant string.
        /// </summary>
        private static string Vector(Vector3d v)
        {
            // Each component is narrowed to float and printed with the invariant culture, so the
            // decimal separator is always a point and cannot clash with the comma delimiter. For
            // example, (5000, 0.5, -2) becomes "5000,0.5,-2".
            return ((float)v.X).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   ((float)v.Y).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                   ((float)v.Z).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public override GH_Exposure Exposure => GH_Exposure.senary;

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        private System.Drawing.Bitmap _cachedIcon;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense()) return Properties.Resources.sunrise_compliance;
                // Unlicensed users see the icon with a lock badge, which is composed once and then
                // reused from _cachedIcon. A licensed user gets the plain resource, and the cache
                // is never filled.
                return _cachedIcon ?? (_cachedIcon = BitmapOperations.OverlayLockBadge(Properties.Resources.sunrise_compliance, Properties.Resources.member_watermark));
            }
        }

        /// <summary>
        /// Gets the unique ID for this component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("9e4c2b7a-6d13-4f58-a2c0-7b8e5f1d3a90"); }
        }
    }
}
