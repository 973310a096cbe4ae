/*
 * Turns a coordinate system about its Z axis, through its origin, so its negative X axis faces a
 * target point, or a direction when the flag is set and the vector is unit length. The
 * two-argument overload passes false.
 */
using System;
using System.Numerics;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Extensions;

namespace ZENTANOR.Library.Utility
{
    public class Geometry
    {
        public static CoordinateSystem OrientCS(CoordinateSystem cs, Vector3 orientPt)
        {
            return OrientCS(cs, orientPt, false);
        }

        public static CoordinateSystem OrientCS(CoordinateSystem cs, Vector3 orientPt, bool unitIsDirection)
        {
            Vector3 vector;
            if (unitIsDirection && IsOrientDirection(orientPt))
            {
                vector = orientPt;
            }
            else
            {
                vector = Vector3.Subtract(orientPt, cs.Origin);
            }
            vector = Vector3.Normalize(vector);
            Transform transform = Transform.Rotation(ZENTANOR.Core.Geometry.Extensions.Extensions.VectorAngle(cs.XAxis * -1f, vector, cs), cs.ZAxis, cs.Origin);
            cs.Transform((Matrix4x4)transform);
            return cs;
        }

        public static bool IsOrientDirection(Vector3 orientPt)
        {
            // Unit length means within 0.0001 of 1: length 1.00005 counts as a direction, 1.001 as
            // a point.
            return MathF.Abs(orientPt.Length() - 1f) <= 0.0001f;
        }
    }
}
