using System;
using System.Collections.Generic;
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

        /// <summary>
        /// Reduces a polyline as Douglas-Peucker does: a point is dropped when it lies within
        /// <paramref name="tolerance"/> of the chord between the points kept around it. Returns one
        /// flag per point, true where the point is kept; the first and last are always kept.
        /// </summary>
        public static List<bool> ReduceSegments(this List<Vector3> points, float tolerance)
        {
            var keep = new List<bool>(new bool[points.Count]);
            if (points.Count == 0)
                return keep;

            keep[0] = true;
            keep[points.Count - 1] = true;
            var spans = new Stack<(int From, int To)>();
            spans.Push((0, points.Count - 1));
            while (spans.Count > 0)
            {
                (int from, int to) = spans.Pop();
                int farthest = -1;
                float distance = tolerance;
                for (int i = from + 1; i < to; i++)
                {
                    float d = DistanceToSegment(points[i], points[from], points[to]);
                    if (d > distance)
                    {
                        distance = d;
                        farthest = i;
                    }
                }
                if (farthest < 0)
                    continue;

                keep[farthest] = true;
                spans.Push((from, farthest));
                spans.Push((farthest, to));
            }
            return keep;
        }

        private static float DistanceToSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 segment = end - start;
            float length = segment.LengthSquared();
            float t = length > 0f ? Math.Clamp(Vector3.Dot(point - start, segment) / length, 0f, 1f) : 0f;
            return Vector3.Distance(point, start + t * segment);
        }
    }
}
