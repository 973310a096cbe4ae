using System.Globalization;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Drivers.UR
{
    /// <summary>
    /// The blending semantics of the UR driver: a group's interpolation is C_DIS,
    /// C_PTP or C_VEL (the driver's default blending radius) or a number (that
    /// radius); an interpolation that does not blend means a stop at that target.
    /// </summary>
    public sealed class UR_BlendRule : BlendRule
    {
        private readonly float _defaultRadius;

        public UR_BlendRule(float defaultRadius)
        {
            _defaultRadius = defaultRadius;
        }

        /// <summary>
        /// The blending radius of a motion group's interpolation. unknown comes back
        /// true for a blending value that names nothing the driver understands; such
        /// a value gets the default radius.
        /// </summary>
        public static float Radius(string interpolation, float defaultRadius, out bool unknown)
        {
            // A non-blending interpolation yields radius 0, which callers read as a stop at that
            // target.
            unknown = false;
            if (!Blends(interpolation))
            {
                return 0;
            }
            if (IsToken(interpolation, "C_DIS") || IsToken(interpolation, "C_PTP") || IsToken(interpolation, "C_VEL"))
            {
                return defaultRadius;
            }

            float mm;
            // Invariant culture with thousands allowed, so "1,000" parses as 1000 and "2.5" as 2.5
            // on any locale. A negative or zero number is returned as is and counts as not
            // blending.
            if (float.TryParse(interpolation, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out mm))
            {
                return mm;
            }

            // An unrecognised value still blends with the default radius instead of failing.
            unknown = true;
            return defaultRadius;
        }

        public override bool BlendsThrough(IMotionGroup group)
        {
            bool unknown;
            // Blends only when the radius is strictly positive, so a default of 0 turns C_DIS,
            // C_PTP and C_VEL into stops.
            return Radius(InterpolationOf(group), _defaultRadius, out unknown) > 0;
        }
    }
}
