using System;
using System.Linq;

namespace ZENTANOR.Core.Primitives
{
    /// <summary>
    /// Pose as position X, Y, Z plus angles A, B, C in degrees: A turns about Z, B about Y and C
    /// about X. Equality compares all six fields exactly, so two poses from separate conversions
    /// that differ only by float rounding are unequal.
    /// </summary>
    public struct Euler
    {
        public float X;
        public float Y;
        public float Z;
        public float A;
        public float B;
        public float C;

        /// <summary>
        /// Below this in-plane magnitude of the X axis the matrix carries no defensible yaw information,
        /// so the yaw angle is set to 0.
        /// </summary>
        private const double GimbalHorizontal = 1.0e-6;

        /// <summary>
        /// Per-axis text resolution in degrees. Outputs closer than this to 0 or ±180° are snapped
        /// to a single representative value.
        /// </summary>
        private const double TextResolutionDeg = 5.0e-4;

        /// <summary>
        /// Initializes a new instance of the <see cref="Euler"/> struct.
        /// </summary>
        /// <param name="euler">Another <see cref="Euler"/> object containing values to copy.</param>
        public Euler(Euler euler)
        {
            X = euler.X;
            Y = euler.Y;
            Z = euler.Z;
            A = euler.A;
            B = euler.B;
            C = euler.C;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Euler"/> struct.
        /// </summary>
        /// <param name="cartesianPosition">A <see cref="CartesianPosition"/> object containing values to copy.</param>
        public Euler(CartesianPosition cartesianPosition)
        {
            var euler = new Euler(cartesianPosition.Matrix);
            X = euler.X;
            Y = euler.Y;
            Z = euler.Z;
            A = euler.A;
            B = euler.B;
            C = euler.C;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Euler"/> struct.
        /// </summary>
        /// <param name="matrix">A <see cref="System.Numerics.Matrix4x4"/> object containing the 4x4 pose matrix to decompose.</param>
        public Euler(System.Numerics.Matrix4x4 matrix)
        {
            // The matrix only feeds the CoordinateSystem constructor below, so every non-copy
            // constructor ends in the same decomposition.
            var euler = new Euler(new ZENTANOR.Core.Geometry.CoordinateSystem(matrix));
            X = euler.X;
            Y = euler.Y;
            Z = euler.Z;
            A = euler.A;
            B = euler.B;
            C = euler.C;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Euler"/> struct.
        /// </summary>
        /// <param name="cs">A <see cref="ZENTANOR.Core.Geometry.CoordinateSystem"/> object containing position (origin) and orientation (axes of the coordinate system).</param>
        /// <remarks>
        /// The orientation is decomposed into Z-Y-X Euler angles <c>(A, B, C)</c> read from the X and Y axes; position maps directly to <c>(X, Y, Z)</c>.
        /// <c>A = atan2(x.Y, x.X)</c> (0 when the X axis is nearly vertical), <c>B = atan2(-x.Z, sqrt(x.X² + x.Y²))</c>,
        /// and <c>C</c> is derived from the Y axis rotated into the yaw frame.
        /// Near-zero outputs are rounded to 0 and near-±180° outputs to ±180.
        /// </remarks>
        public Euler(ZENTANOR.Core.Geometry.CoordinateSystem cs)
        {
            // Both axes are normalized first, so scaled axes give the same angles. A zero-length
            // axis turns into NaN components and makes the angles NaN.
            System.Numerics.Vector3 xa = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(cs.XAxis.X, cs.XAxis.Y, cs.XAxis.Z));
            System.Numerics.Vector3 ya = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(cs.YAxis.X, cs.YAxis.Y, cs.YAxis.Z));

            double Xx = xa.X, Xy = xa.Y, Xz = xa.Z;
            double Yx = ya.X, Yy = ya.Y, Yz = ya.Z;

            // For a unit X axis this equals cos(B). Below GimbalHorizontal the X axis points
            // straight up or down and yaw and roll turn about the same line. A is then pinned to 0
            // and the whole turn lands in C.
            double horizMag = Math.Sqrt(Xx * Xx + Xy * Xy);
            double a = horizMag < GimbalHorizontal ? 0.0 : Math.Atan2(Xy, Xx);
            // The second argument of Atan2 is never negative, so B stays within -90° to 90°.
            double b = Math.Atan2(-Xz, horizMag);

            double cosA = Math.Cos(a), sinA = Math.Sin(a);
            double cosB = Math.Cos(b), sinB = Math.Sin(b);

            // Y axis expressed in the yaw-rotated frame
            double yawX = cosA * Yx + sinA * Yy;
            double yawY = -sinA * Yx + cosA * Yy;
            // Worked case: X axis (0, 1, 0) and Y axis (-1, 0, 0) give A = atan2(1, 0) = 90° and B
            // = atan2(0, 1) = 0. Then yawX = 0, yawY = 1 and C = atan2(0, 1) = 0.
            double c = Math.Atan2(sinB * yawX + cosB * Yz, yawY);

            X = cs.OriginX;
            Y = cs.OriginY;
            Z = cs.OriginZ;
            // A snaps to -180 but C snaps to +180, so a half turn of yaw reads -180 and a half
            // turn of roll reads +180. B never reaches ±180, so its half-turn value is never used.
            A = Canonical(a * (180.0 / Math.PI), -180f);
            B = Canonical(b * (180.0 / Math.PI), 180f);
            C = Canonical(c * (180.0 / Math.PI), 180f);
        }

        /// <summary>
        /// Canonicalize a Euler-output field (deg) so values within text resolution
        /// collapse to a single representative — <paramref name="halfTurn"/> near ±180° or exactly 0 near 0.
        /// </summary>
        private static float Canonical(double degrees, float halfTurn)
        {
            // This also turns a negative zero into positive zero. Example: 0.0004 becomes 0,
            // 179.9996 or -179.9996 becomes halfTurn, and 0.0006 is kept.
            if (Math.Abs(degrees) < TextResolutionDeg)
            {
                return 0f;
            }
            if (Math.Abs(Math.Abs(degrees) - 180.0) < TextResolutionDeg)
            {
                return halfTurn;
            }
            // The value is not wrapped here; the Atan2 results already lie within ±180°.
            return (float)degrees;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Euler"/> struct.
        /// </summary>
        /// <param name="X">The X component of the position (origin) Cartesian coordinates.</param>
        /// <param name="Y">The Y component of the position (origin) Cartesian coordinates.</param>
        /// <param name="Z">The Z component of the position (origin) Cartesian coordinates.</param>
        /// <param name="A">Rotation around the Z axis in degrees (±180° convention as the complete yaw circle).</param>
        /// <param name="B">Rotation around the Y axis in degrees (±90° convention as ±90°).</param>
        /// <param name="C">Rotation around the X axis in degrees (±180° convention as the complete roll circle).</param>
        public Euler(float X, float Y, float Z, float A, float B, float C)
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
            this.A = A;
            this.B = B;
            this.C = C;
        }

        /// <summary>
        /// Converts the instance into a 4x4 pose matrix.
        /// </summary>
        public System.Numerics.Matrix4x4 ToMatrix()
        {
            // The angle-to-axes composition is done by the CoordinateSystem constructor that takes
            // an Euler.
            ZENTANOR.Core.Geometry.CoordinateSystem mcs = new ZENTANOR.Core.Geometry.CoordinateSystem(this);
            return mcs.GetMatrix4x4;
        }

        /// <summary>
        /// Determines whether two instance have the same value. 
        /// </summary>
        /// <param name="left">The <see cref="Euler"/> to the left of the equality operator.</param>
        /// <param name="right">The <see cref="Euler"/> to the right of the equality operator.</param>
        /// <returns>true if they are equal; otherwise, false.</returns>
        public static bool operator ==(Euler left, Euler right)
        {
            return left.X == right.X
                   && left.Y == right.Y
                   && left.Z == right.Z
                   && left.A == right.A
                   && left.B == right.B
                   && left.C == right.C;
        }

        /// <summary>
        /// Determines whether two instance have a different value.
        /// </summary>
        /// <param name="left">The <see cref="Euler"/> to the left of the equality operator.</param>
        /// <param name="right">The <see cref="Euler"/> to the right of the equality operator.</param>
        /// <returns>true if the instance are different; otherwise, false.</returns>
        public static bool operator !=(Euler left, Euler right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Determines if the instance is equal to the instance <paramref name="obj"/>.
        /// </summary>
        /// <param name="obj">The object to compare to the instance.</param>
        /// <returns>true if the instance equal <paramref name="obj"/> ; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (obj is Euler f)
            {
                return this == f;
            }

            return false;
        }

        /// <summary>
        /// Gets hash code for the instance. 
        /// </summary>
        /// <returns>A hash code for the current instance.</returns>
        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y, Z, A, B, C);
        }
    }
}
