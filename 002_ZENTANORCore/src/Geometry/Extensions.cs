using System;
using System.Numerics;

namespace ZENTANOR.Core.Geometry.Extensions
{
    /// <summary>
    /// Helpers on the System.Numerics types in the row-vector layout of
    /// <see cref="CoordinateSystem"/>.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// The origin of a frame matrix, its fourth row.
        /// </summary>
        public static Vector3 GetOrigin(this Matrix4x4 matrix) => new Vector3(matrix.M41, matrix.M42, matrix.M43);

        /// <summary>
        /// A copy of the matrix; Matrix4x4 is a value type, so this is the value itself.
        /// </summary>
        public static Matrix4x4 Clone(this Matrix4x4 matrix) => matrix;

        public static Vector3 Transform(this Vector3 point, Transform transform) => Vector3.Transform(point, (Matrix4x4)transform);

        /// <summary>
        /// 1 when the vectors point the same way within <paramref name="angleTolerance"/> radians,
        /// -1 when they point opposite ways within it, else 0 (also for a zero vector).
        /// </summary>
        public static int IsParallelToTolerance(this Vector3 v1, Vector3 v2, double angleTolerance)
        {
            double length = (double)v1.Length() * v2.Length();
            if (length <= 0.0)
                return 0;

            double cosine = Vector3.Dot(v1, v2) / length;
            double limit = Math.Cos(angleTolerance);
            if (cosine >= limit)
                return 1;
            if (cosine <= -limit)
                return -1;
            return 0;
        }

        /// <summary>
        /// The angle in radians, 0 to 2π, that turns <paramref name="v1"/> onto
        /// <paramref name="v2"/> counter-clockwise about the Z axis of <paramref name="cs"/>, both
        /// projected into its XY plane.
        /// </summary>
        public static float VectorAngle(Vector3 v1, Vector3 v2, CoordinateSystem cs)
        {
            float a1 = MathF.Atan2(Vector3.Dot(v1, cs.YAxis), Vector3.Dot(v1, cs.XAxis));
            float a2 = MathF.Atan2(Vector3.Dot(v2, cs.YAxis), Vector3.Dot(v2, cs.XAxis));
            float angle = a2 - a1;
            if (angle < 0f)
                angle += 2f * MathF.PI;
            return angle;
        }
    }
}
