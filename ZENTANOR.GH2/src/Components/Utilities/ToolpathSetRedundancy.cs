/*
 * Writes a redundancy value into a copy of a single PTP or LIN motion, and only with a full
 * license. It uses the same lock-badge icon logic and per-solve license check as the external axis
 * component. Axis motions are refused with a pointer to that component, and any other type is
 * refused outright.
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
    /// Sets the redundancy of a Cartesian motion (requires license).
    /// </summary>
    [IoId("c84a0d40-7c34-437e-b76b-b1869af7d8b2")]
    public sealed class ToolpathSetRedundancy : Component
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
            var baseIcon = Bitmap.FromResource($"{nameof(ZENTANOR)}.{nameof(GH2)}.Resources.setredundancy.png", typeof(ToolpathSetRedundancy));
            var licenseState = Configuration.LicenseState;
            // A missing, invalid or community license state gives the locked icon.
            if (licenseState != null && licenseState.IsValid && !licenseState.IsCommunity)
                return AbstractIcon.FromBitmap(baseIcon);
            return AbstractIcon.FromBitmap(BitmapOperations.OverlayLockBadge(baseIcon));
        }

        /// <summary>
        /// Creates a new instance of the component.
        /// </summary>
        public ToolpathSetRedundancy()
            : base(new("Motion: Set Redundancy", "Use this component to set an extra degree of freedom for a Cartesian movement, as with a seven-axis robotic arm. Requires license.", "ZENTANOR", "06 | Utilities", 2))
        { }

        /// <inheritdoc/>
        public ToolpathSetRedundancy(IReader reader)
                : base(reader)
        { }

        /// <inheritdoc />
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddGeneric("Cartesian Motion", "CARTESIAN MOTION", "Only works with Cartesian motions such as LIN and PTP.", Access.Item);
            // The value is narrowed to float before it is stored; the default is 0.
            inputs.AddNumber("Redundancy", "RED", "Redundancy.", Access.Item).Set(0.0);
        }

        /// <inheritdoc />
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddGeneric("Motion", "MOTION", "Motion with redundancy.", Access.Item);
        }

        /// <inheritdoc />
        protected override void Process(IDataAccess access)
        {
            // Checked on every solve before any input is read, so without a full license nothing
            // is output.
            if (!Configuration.HasFullLicense())
            {
                access.AddError("This component requires a full ZENTANOR license.");
                return;
            }

            if (!access.GetItem(0, out IMotion? motion))
            {
                access.AddError("Connect a LIN or PTP motion.");
                return;
            }
            access.GetItem(1, out double redundancy);

            IMotion? newMotion = null;
            // Each branch casts to the class that matches Type, so the cast holds for the branch
            // taken.
            if (motion.Type == Core.Primitives.Enums.CommandType.PTP) //Joint movement
            {
                // Only the object returned by MotionClone.Clone gets the new redundancy; the input
                // motion is not written to here.
                var updatedMotion = (PTP)MotionClone.Clone(motion);
                updatedMotion.Target.Redundancy = Convert.ToSingle(redundancy);
                newMotion = updatedMotion;
            }
            else if (motion.Type == Core.Primitives.Enums.CommandType.Axis) //External Axis movement
            {
                // Axis motions are refused rather than edited, so no output is set for them.
                access.AddError("Use a 7-axis movement or the Motion: Set External Axis component to set the redundancy of an AXIS movement.");
                return;
            }
            else if (motion.Type == Core.Primitives.Enums.CommandType.LIN) //Cartesian movement
            {
                var updatedMotion = (LIN)MotionClone.Clone(motion);
                updatedMotion.Target.Redundancy = Convert.ToSingle(redundancy);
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
