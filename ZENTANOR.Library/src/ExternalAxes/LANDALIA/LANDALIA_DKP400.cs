using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.ExternalAxes.LANDALIA
{
    /// <summary>
    /// DKP-400 two-axis positioner: the table tilts about a horizontal axis and turns about its own normal. Geometry holds the stand, the tilting piece, then the table.
    /// </summary>
    public class LANDALIA_DKP400 : ExternalAxis
    {
        /// <param name="position">Positioner position in the robot's world.</param>
        public LANDALIA_DKP400(CartesianPosition position)
        {
            Name = "LANDALIA DKP400";
            ShortName = "DKP400";
            AxisType = ExternalAxisType.RotaryDouble;
            // Tilt first, then the table's turn, in ° and °/s.
            RangeMin = [-90f, -185f];
            RangeMax = [90f, 185f];
            Speed = [90f, 120f];
            // Each axis is the Z axis of its frame; the table's axis stands on the tilting piece.
            Orientation = [new CoordinateSystem(new Vector3(0f, 0f, 700f), Vector3.UnitX), new CoordinateSystem(new Vector3(0f, 0f, 700f), Vector3.UnitZ)];
            Position = position;
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_DKP400);
        }
    }
}
