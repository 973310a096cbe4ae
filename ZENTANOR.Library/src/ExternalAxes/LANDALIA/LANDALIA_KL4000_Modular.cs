using System;
using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.ExternalAxes.LANDALIA
{
    /// <summary>
    /// KL4000 linear axis with a travel range and direction of choice. Geometry holds the carriage, then the rail,
    /// which is stretched from the modular 3400 mm piece to the range and laid along the direction with its top up.
    /// </summary>
    public class LANDALIA_KL4000_Modular : ExternalAxis
    {
        /// <summary>Length of the modelled rail piece, from axis value 0 in the rail direction.</summary>
        private const float ModelledTravel = 3400f;

        /// <param name="position">Robot position on the carriage at axis value 0.</param>
        /// <param name="rangeMin">Travel against the direction, in mm; the bounds may come in either order.</param>
        /// <param name="rangeMax">Travel along the direction, in mm.</param>
        /// <param name="direction">Direction in which positive axis values move the robot.</param>
        /// <exception cref="ArgumentException">The range is empty or the direction is a zero vector.</exception>
        public LANDALIA_KL4000_Modular(CartesianPosition position, float rangeMin, float rangeMax, Vector3 direction)
        {
            float low = MathF.Min(rangeMin, rangeMax);
            float high = MathF.Max(rangeMin, rangeMax);
            if (!(high - low > 0f))
                throw new ArgumentException("The Axis Range must span a travel distance, e.g. 0 to 3400.");
            if (!(direction.LengthSquared() > 1e-12f))
                throw new ArgumentException("The rail direction must not be a zero vector.");
            direction = Vector3.Normalize(direction);

            Name = "LANDALIA KL4000 Modular";
            ShortName = "KL4000 MOD";
            AxisType = ExternalAxisType.LinearRail;
            RangeMin = [low];
            RangeMax = [high];
            Speed = [1000f];
            Orientation = [new CoordinateSystem(Vector3.Zero, direction)];
            Position = position;
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KL4000_Modular);

            // The rail piece runs along X from 0 to the modelled travel: stretched to the range, then turned onto the
            // direction with its Z as close to world Z as the direction allows.
            Vector3 up = MathF.Abs(direction.Z) < 0.999f ? Vector3.UnitZ : Vector3.UnitY;
            Matrix4x4 alongDirection = new CoordinateSystem(Vector3.Zero, direction, Vector3.Normalize(Vector3.Cross(up, direction)));
            Geometry[1].Transform *= Matrix4x4.CreateScale((high - low) / ModelledTravel, 1f, 1f) * Matrix4x4.CreateTranslation(low, 0f, 0f) * alongDirection;
        }
    }
}
