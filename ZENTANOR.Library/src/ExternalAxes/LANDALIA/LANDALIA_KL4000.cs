using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.ExternalAxes.LANDALIA
{
    /// <summary>
    /// KL4000 linear axis: the robot rides 3400 mm along world X on the carriage. Geometry holds the carriage, then
    /// the rail.
    /// </summary>
    public class LANDALIA_KL4000 : ExternalAxis
    {
        /// <param name="position">Robot position on the carriage at axis value 0.</param>
        public LANDALIA_KL4000(CartesianPosition position)
        {
            Name = "LANDALIA KL4000";
            ShortName = "KL4000";
            AxisType = ExternalAxisType.LinearRail;
            RangeMin = [0f];
            RangeMax = [3400f];
            // mm/s
            Speed = [1000f];
            // The rail direction is the Z axis of the orientation frame.
            Orientation = [new CoordinateSystem(Vector3.Zero, Vector3.UnitX)];
            Position = position;
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KL4000);
        }
    }
}
