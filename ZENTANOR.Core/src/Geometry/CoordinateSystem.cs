using System;
using System.Numerics;
using ZENTANOR.Core.Primitives;

namespace ZENTANOR.Core.Geometry
{
    /// <summary>
    /// A plane: an origin and three axes. As a matrix it uses the System.Numerics row-vector
    /// layout, rows 1 to 3 holding the X, Y and Z axes and row 4 the origin. A class, so a frame
    /// handed to a method is transformed in place.
    /// </summary>
    public class CoordinateSystem
    {
        public Vector3 Origin;
        public Vector3 XAxis;
        public Vector3 YAxis;
        public Vector3 ZAxis;

        /// <summary>
        /// The world XY plane.
        /// </summary>
        public CoordinateSystem()
        {
            Origin = Vector3.Zero;
            XAxis = Vector3.UnitX;
            YAxis = Vector3.UnitY;
            ZAxis = Vector3.UnitZ;
        }

        public CoordinateSystem(CoordinateSystem cs)
        {
            Origin = cs.Origin;
            XAxis = cs.XAxis;
            YAxis = cs.YAxis;
            ZAxis = cs.ZAxis;
        }

        /// <summary>
        /// A frame whose Z axis follows <paramref name="direction"/>; X and Y are completed
        /// orthonormal, X from the world Z axis, or from the world X axis when the direction is
        /// world ±Z.
        /// </summary>
        public CoordinateSystem(Vector3 origin, Vector3 direction)
        {
            Vector3 helper = Vector3.UnitZ;
            Vector3 normalized = Vector3.Normalize(direction);
            if (normalized.X == 0f && normalized.Y == 0f && MathF.Abs(normalized.Z) == 1f)
                helper = Vector3.UnitX;

            Vector3 y = Vector3.Cross(direction, helper);
            Vector3 x = Vector3.Cross(y, direction);
            Origin = origin;
            XAxis = Vector3.Normalize(x);
            YAxis = Vector3.Normalize(y);
            ZAxis = normalized;
        }

        /// <summary>
        /// A frame from its X and Y axes, Z completed as X × Y. With <paramref name="mod_RobotFl"/>
        /// the axes are normalized; without it they are kept as given.
        /// </summary>
        public CoordinateSystem(Vector3 origin, Vector3 xAxis, Vector3 yAxis, bool mod_RobotFl = false)
        {
            Origin = origin;
            if (mod_RobotFl)
            {
                xAxis = Vector3.Normalize(xAxis);
                yAxis = Vector3.Normalize(yAxis);
                ZAxis = Vector3.Normalize(Vector3.Cross(xAxis, yAxis));
            }
            else
            {
                ZAxis = Vector3.Cross(xAxis, yAxis);
            }
            XAxis = xAxis;
            YAxis = yAxis;
        }

        public CoordinateSystem(Matrix4x4 matrix)
        {
            XAxis = new Vector3(matrix.M11, matrix.M12, matrix.M13);
            YAxis = new Vector3(matrix.M21, matrix.M22, matrix.M23);
            ZAxis = new Vector3(matrix.M31, matrix.M32, matrix.M33);
            Origin = new Vector3(matrix.M41, matrix.M42, matrix.M43);
        }

        /// <summary>
        /// The frame of a pose whose angles turn A about Z, then B about the new Y, then C about the
        /// new X, in degrees.
        /// </summary>
        public CoordinateSystem(Euler euler)
        {
            float a = euler.A * MathF.PI / 180f, b = euler.B * MathF.PI / 180f, c = euler.C * MathF.PI / 180f;
            float ca = MathF.Cos(a), sa = MathF.Sin(a);
            float cb = MathF.Cos(b), sb = MathF.Sin(b);
            float cc = MathF.Cos(c), sc = MathF.Sin(c);

            Origin = new Vector3(euler.X, euler.Y, euler.Z);
            XAxis = new Vector3(ca * cb, sa * cb, -sb);
            YAxis = new Vector3(ca * sb * sc - sa * cc, sa * sb * sc + ca * cc, cb * sc);
            ZAxis = new Vector3(ca * sb * cc + sa * sc, sa * sb * cc - ca * sc, cb * cc);
        }

        /// <summary>
        /// A new world XY plane on each read, so transforming it changes no other frame.
        /// </summary>
        public static CoordinateSystem WorldXY => new CoordinateSystem();

        public float OriginX => Origin.X;
        public float OriginY => Origin.Y;
        public float OriginZ => Origin.Z;

        public Vector3 Normal => ZAxis;

        /// <summary>
        /// True when the origin and axes are finite and the axes are not zero.
        /// </summary>
        public bool IsValid =>
            float.IsFinite(Origin.X) && float.IsFinite(Origin.Y) && float.IsFinite(Origin.Z)
            && IsFiniteNonZero(XAxis) && IsFiniteNonZero(YAxis) && IsFiniteNonZero(ZAxis);

        private static bool IsFiniteNonZero(Vector3 v) =>
            float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z) && v != Vector3.Zero;

        public Matrix4x4 GetMatrix4x4 => new Matrix4x4(
            XAxis.X, XAxis.Y, XAxis.Z, 0f,
            YAxis.X, YAxis.Y, YAxis.Z, 0f,
            ZAxis.X, ZAxis.Y, ZAxis.Z, 0f,
            Origin.X, Origin.Y, Origin.Z, 1f);

        public Matrix4x4 GetMatrix() => GetMatrix4x4;

        /// <summary>
        /// Moves the frame by <paramref name="transform"/>: the origin as a point, the axes as
        /// directions.
        /// </summary>
        public void Transform(Matrix4x4 transform)
        {
            Origin = Vector3.Transform(Origin, transform);
            XAxis = Vector3.TransformNormal(XAxis, transform);
            YAxis = Vector3.TransformNormal(YAxis, transform);
            ZAxis = Vector3.TransformNormal(ZAxis, transform);
        }

        public void Transform(Transform transform) => Transform((Matrix4x4)transform);

        public CoordinateSystem Clone() => new CoordinateSystem(this);

        public static implicit operator Matrix4x4(CoordinateSystem cs) => cs.GetMatrix4x4;
    }
}
