using System;
using System.Numerics;

namespace ZENTANOR.Library.Solvers.Generic
{
    /// <summary>
    /// The circular arc from a start through a middle to an end point, parametrised by its share of the way: 0 at the
    /// start, 1 at the end. Three points on one line, or two that coincide, make no arc (<see cref="IsValid"/> false).
    /// </summary>
    public class Arc
    {
        private readonly Vector3 _center;
        private readonly Vector3 _u;
        private readonly Vector3 _v;
        private readonly float _radius;
        private readonly float _sweep;

        /// <param name="start">First point of the arc.</param>
        /// <param name="middle">A point the arc passes between start and end.</param>
        /// <param name="end">Last point of the arc.</param>
        /// <param name="resolution">Sample spacing of the move the arc belongs to; the arc itself is exact.</param>
        /// <param name="block">Block of the circular move the arc is asked for; every block shares the one arc.</param>
        public Arc(Vector3 start, Vector3 middle, Vector3 end, float resolution, int block)
        {
            Vector3 a = start - end;
            Vector3 b = middle - end;
            Vector3 normal = Vector3.Cross(a, b);
            float normal2 = normal.LengthSquared();
            // Collinear or coincident points leave the circle undefined.
            if (!(normal2 > 1e-12f * a.LengthSquared() * b.LengthSquared()))
                return;

            // Circumcenter of the triangle start, middle, end.
            _center = end + Vector3.Cross(a.LengthSquared() * b - b.LengthSquared() * a, normal) / (2f * normal2);
            _radius = Vector3.Distance(start, _center);
            _u = (start - _center) / _radius;
            // The normal follows the order of the points, so the positive turn runs from start through middle to end.
            _v = Vector3.Cross(Vector3.Normalize(normal), _u);
            _sweep = AngleOf(end);
            IsValid = float.IsFinite(_radius) && _sweep > 0f;
        }

        /// <summary>
        /// Whether the three points define a circle.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Length of the arc from start to end.
        /// </summary>
        public float GetLength() => _radius * _sweep;

        /// <summary>
        /// The point at a share of the way along the arc.
        /// </summary>
        public Vector3 PointAt(float parameter)
        {
            var (sin, cos) = MathF.SinCos(parameter * _sweep);
            return _center + _radius * (cos * _u + sin * _v);
        }

        /// <summary>
        /// The share of the way at which the arc passes the point projected onto its circle.
        /// </summary>
        public float ParameterOf(Vector3 point) => AngleOf(point) / _sweep;

        // Angle of a point around the center from the start, in [0, 2π).
        private float AngleOf(Vector3 point)
        {
            Vector3 d = point - _center;
            float angle = MathF.Atan2(Vector3.Dot(d, _v), Vector3.Dot(d, _u));
            return angle < 0f ? angle + 2f * MathF.PI : angle;
        }
    }
}
