using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.ExternalAxes.NEURA
{
    /// <summary>
    /// MAV500 mobile platform: the robot on top drives in X and Y on the floor and turns about the vertical. Its
    /// three values are X and Y in mm and the turn in °; the floor sets no limits. Geometry holds the platform.
    /// </summary>
    public class NEURA_MAV500 : ExternalAxis
    {
        public NEURA_MAV500()
        {
            Name = "NEURA MAV500";
            ShortName = "MAV500";
            AxisType = ExternalAxisType.AGV;
            RangeMin = [float.MinValue, float.MinValue, -180f];
            RangeMax = [float.MaxValue, float.MaxValue, 180f];
            // mm/s, mm/s, °/s
            Speed = [1000f, 1000f, 90f];
            // The robot sits on the platform origin.
            Orientation = [Matrix4x4.Identity];
            Position = new CartesianPosition();
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.NEURA_MAV);
        }
    }
}
