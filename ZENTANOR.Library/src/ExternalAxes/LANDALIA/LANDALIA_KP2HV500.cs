using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.ExternalAxes.LANDALIA
{
    /// <summary>
    /// KP2-HV500 two-axis positioner: a horizontal axis swings the table, which turns about its vertical normal. Geometry holds the stand, the tilting piece, then the table.
    /// </summary>
    public class LANDALIA_KP2HV500 : ExternalAxis
    {
        /// <param name="position">Positioner position in the robot's world.</param>
        public LANDALIA_KP2HV500(CartesianPosition position)
        {
            Name = "LANDALIA KP2 HV500";
            ShortName = "KP2HV500";
            AxisType = ExternalAxisType.RotaryDouble;
            // Tilt first, then the table's turn, in ° and °/s.
            RangeMin = [-185f, -185f];
            RangeMax = [185f, 185f];
            Speed = [80f, 110f];
            // Each axis is the Z axis of its frame; the table's axis stands on the tilting piece.
            Orientation = [new CoordinateSystem(new Vector3(0f, 0f, 1000f), Vector3.UnitY), new CoordinateSystem(new Vector3(0f, 0f, 1000f), Vector3.UnitZ)];
            Position = position;
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KP2HV500);
        }
    }
}
