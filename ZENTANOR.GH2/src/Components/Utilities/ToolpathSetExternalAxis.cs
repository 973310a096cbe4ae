/*
 * Writes four external axis values into a copy of a single PTP, Axis or LIN motion, and only with
 * a full license. The icon gets a lock badge unless the license state at first draw is present,
 * valid and not community. Process checks the license again on every solve before reading the
 * motion and the four numbers. It then edits the target of the motion returned by
 * MotionClone.Clone and outputs that motion.
 */
using System;

using Eto.Drawing;

using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

using GrasshopperIO;

using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH2.Methods;
using ZENTANOR.GH2.Static;

namespace ZENTANOR.GH2.Components.Utilities
{
    using Core = ZENTANOR.Core;

    /// <summary>
    /// Sets the external axis values of a motion (requires license).
    /// </summary>
    [IoId("2e121058-da39-4772-9415-61c391051c42")]
    public sealed class ToolpathSetExternalAxis : Component
    {
        /// <summary>
        /// Stays null until the icon is first requested, then holds that one icon for every
        /// instance.
        /// </summary>
        private static IIcon? _icon;

        /// <inheritdoc />
        protected override IIcon IconInternal => _icon ??= CreateIcon();

        private static IIcon CreateIcon()
        {
            var baseIcon = Bitmap.FromResource($"{nameof(ZENTANOR)}.{nameof(GH2)}.Resources.setExternalAxis.png", typeof(ToolpathSetExternalAxis));
            var licenseState = Configuration.LicenseState;
            // All three conditions must hold: a state exists, it is valid, and it is not a
            // community license; anything else gets the lock badge.
            if (licenseState != null && licenseState.IsValid && !licenseState.IsCommunity)
                return AbstractIcon.FromBitmap(baseIcon);
            return AbstractIcon.FromBitmap(BitmapOperations.OverlayLockBadge(baseIcon));
        }

        /// <summary>
        /// Creates a new instance of the component.
        /// </summary>
        public ToolpathSetExternalAxis()
            : base(new("Motion: Set External Axis", "Sets the value of the external axis. Requires license.", "ZENTANOR", "06 | Utilities", 2))
        { }

        /// <inheritdoc/>
        public ToolpathSetExternalAxis(IReader reader)
                : base(reader)
        { }

        /// <inheritdoc />
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddGeneric("Motion", "MOTION", "Motion to set external axis values.", Access.Item);
            inputs.AddNumber("E01", "E01", "E01.", Access.Item).Set(0.0);
            inputs.AddNumber("E02", "E02", "E02.", Access.Item).Set(0.0);
            inputs.AddNumber("E03", "E03", "E03.", Access.Item).Set(0.0);
            inputs.AddNumber("E04", "E04", "E04.", Access.Item).Set(0.0);
        }

        /// <inheritdoc />
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddGeneric("Motion", "MOTION", "Motion with external axis values.", Access.Item);
        }

        /// <inheritdoc />
        protected override void Process(IDataAccess access)
        {
            // Checked on every solve before any input is read, so without a full license nothing
            // is read or output.
            if (!Configuration.HasFullLicense())
            {
                access.AddError("This component requires a full ZENTANOR license.");
                return;
            }

            // A missing motion stops the solve here, so the type checks below always have a
            // motion.
            if (!access.GetItem(0, out IMotion? motion))
            {
                access.AddError("Connect a LIN, PTP or AXIS motion.");
                return;
            }
            access.GetItem(1, out double E01);
            access.GetItem(2, out double E02);
            access.GetItem(3, out double E03);
            access.GetItem(4, out double E04);
            // The values are narrowed from double to float and ordered E01 to E04; all four are
            // written, and each defaults to 0.
            float[] externalAxes = [(float)E01, (float)E02, (float)E03, (float)E04];

            IMotion? newMotion = null;
            // Each branch casts to the class that matches Type, so the cast holds for the branch
            // taken.
            if (motion.Type == Core.Primitives.Enums.CommandType.PTP) //Joint movement
            {
                // Only the object returned by MotionClone.Clone is edited; the input motion itself
                // is not written to here.
                var updatedMotion = (PTP)MotionClone.Clone(motion);
                updatedMotion.Target.ExternalAxisValues = externalAxes;
                newMotion = updatedMotion;
            }
            else if (motion.Type == Core.Primitives.Enums.CommandType.Axis) //External Axis movement
            {
                var updatedMotion = (Axis)MotionClone.Clone(motion);
                updatedMotion.Target.ExternalAxisValues = externalAxes;
                newMotion = updatedMotion;
            }
            else if (motion.Type == Core.Primitives.Enums.CommandType.LIN) //Cartesian movement
            {
                var updatedMotion = (LIN)MotionClone.Clone(motion);
                updatedMotion.Target.ExternalAxisValues = externalAxes;
                newMotion = updatedMotion;
            }
            else
            {
                // Any command type other than PTP, Axis or LIN is refused with no output.
                access.AddError("Motion type not supported.");
                return;
            }

            access.SetItem(0, newMotion);
        }
    }
}
