using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.ExternalAxes.LANDALIA
{
    /// <summary>
    /// KP1-V500 single-axis positioner, as the plug-ins name it: the table turns about the vertical through the positioner origin. Geometry
    /// holds the table, then the stand.
    /// </summary>
    public class LANDALIA_KP1V : ExternalAxis
    {
        /// <param name="position">Positioner position in the robot's world.</param>
        public LANDALIA_KP1V(CartesianPosition position)
        {
            Name = "LANDALIA KP1-V500";
            ShortName = "KP1V500";
            AxisType = ExternalAxisType.RotarySingle;
            RangeMin = [-185f];
            RangeMax = [185f];
            // °/s
            Speed = [90f];
            // The turning axis is the Z axis of the orientation frame.
            Orientation = [new CoordinateSystem(Vector3.Zero, Vector3.UnitZ)];
            Position = position;
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KP1V500);
        }
    }
}
