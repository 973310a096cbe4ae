/*
 * Holds a pose as a translation plus a rotation vector in degrees, whose direction is the rotation
 * axis and whose length is the angle. The CartesianPosition and CoordinateSystem constructors
 * reduce their input to a Matrix4x4 and reuse the matrix constructor, which extracts both parts
 * through a System.Numerics quaternion. ToMatrix runs the reverse path, so a matrix converted in
 * and back out matches up to float rounding. Equality and hashing use all six fields exactly.
 */
using ZENTANOR.Core.Geometry;
using System.Numerics;

namespace ZENTANOR.Core.Primitives
{
    public struct AxisAngle
    {
        public float X;
        public float Y;
        public float Z;
        public float RX;
        public float RY;
        public float RZ;

        public AxisAngle(AxisAngle axisAngle)
        {
            X = axisAngle.X;
            Y = axisAngle.Y;
            Z = axisAngle.Z;
            RX = axisAngle.RX;
            RY = axisAngle.RY;
            RZ = axisAngle.RZ;
        }

        public AxisAngle(CartesianPosition cartesianPosition)
        {
            // Reuses the matrix conversion on the position's Matrix; Parent, Reference and Id play
            // no part in the result.
            AxisAngle axisAngle = new AxisAngle(cartesianPosition.Matrix);
            X = axisAngle.X;
            Y = axisAngle.Y;
            Z = axisAngle.Z;
            RX = axisAngle.RX;
            RY = axisAngle.RY;
            RZ = axisAngle.RZ;
        }

        public AxisAngle(Euler euler)
        {
            X = euler.X;
            Y = euler.Y;
            Z = euler.Z;
            RX = euler.A;
            RY = euler.B;
            RZ = euler.C;
        }

        /// Converts a transformation matrix to a translation and an axis-angle
        /// rotation in degrees via its quaternion. Small rotations use a
        /// numerically stable atan2 form; components below 1e-5 degrees are zeroed.
        public AxisAngle(Matrix4x4 matrix)
        {
            // Translation comes straight from the matrix's M41..M43 and does not depend on the
            // rotation part.
            Vector3 translation = matrix.Translation;
            X = translation.X;
            Y = translation.Y;
            Z = translation.Z;

            // CreateFromRotationMatrix reads only the upper 3x3 block, and its sign is not fixed:
            // the small-angle branch cancels the sign, while the general branch yields angles from
            // 0 to 360 degrees depending on whether q.W is negative.
            System.Numerics.Quaternion q = System.Numerics.Quaternion.CreateFromRotationMatrix(matrix);
            // For a unit quaternion this is |sin(angle/2)|, the length of the vector part.
            // Clamping at zero keeps Sqrt from receiving a slightly negative value when |q.W|
            // rounds above 1.
            float sinHalf = MathF.Sqrt(MathF.Max(0f, 1f - q.W * q.W));

            // Below 0.01, which means rotations within about 1.15 degrees of 0 or 360, dividing by
            // sinHalf would amplify rounding. The axis is therefore scaled by an atan2-based
            // factor instead.
            if (sinHalf < 0.01f)
            {
                // Small rotation: degrees = 2 * atan2(|q.xyz|, |q.w|) / |q.xyz| * 180/pi
                double v = Math.Sqrt((double)q.X * q.X + (double)q.Y * q.Y + (double)q.Z * q.Z);
                // Example: 1 degree about Z gives q.Z ≈ 0.008727 and q.W ≈ 0.99996, so atan2
                // returns 0.008727 rad and deg = 2 * 0.008727 / 0.008727 * 57.2958 ≈ 114.59,
                // giving RZ = 0.008727 * 114.59 ≈ 1.0. The factor −1 for negative q.W makes q and
                // −q give the same vector, and v == 0 (identity) yields 0 instead of dividing by
                // zero.
                double deg = v == 0 ? 0 : 2 * Math.Atan2(v, Math.Abs(q.W)) / v * (180.0 / Math.PI) * (q.W < 0 ? -1 : 1);
                // Each component is tested on its own, so RZ can survive while RX and RY drop to
                // exactly 0.
                RX = BelowNoise(q.X * deg) ? 0f : (float)(q.X * deg);
                RY = BelowNoise(q.Y * deg) ? 0f : (float)(q.Y * deg);
                RZ = BelowNoise(q.Z * deg) ? 0f : (float)(q.Z * deg);
            }
            else
            {
                // Example: 90 degrees about X gives q = (0.7071, 0, 0, 0.7071), so sinHalf =
                // 0.7071, angle = π/2 and RX = 1 * π/2 * 180/π = 90. This branch applies no noise
                // zeroing.
                float angle = 2 * MathF.Acos(q.W);
                float xAxis = q.X / sinHalf * angle;
                float yAxis = q.Y / sinHalf * angle;
                float zAxis = q.Z / sinHalf * angle;
                RX = xAxis * 180 / MathF.PI;
                RY = yAxis * 180 / MathF.PI;
                RZ = zAxis * 180 / MathF.PI;
            }
        }

        private static bool BelowNoise(double degrees) => Math.Abs(degrees) < 1e-5;

        public AxisAngle(CoordinateSystem cs)
        {
            // Converts the coordinate system through its matrix, the same way the
            // CartesianPosition constructor does.
            AxisAngle axisAngle = new AxisAngle(cs.GetMatrix4x4);
            X = axisAngle.X;
            Y = axisAngle.Y;
            Z = axisAngle.Z;
            RX = axisAngle.RX;
            RY = axisAngle.RY;
            RZ = axisAngle.RZ;
        }


        public AxisAngle(float X, float Y, float Z, float RX, float RY, float RZ)
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
            this.RX = RX;
            this.RY = RY;
            this.RZ = RZ;
        }

        /// <summary>
        /// The vector's length in radians is the angle and its direction is the axis. For example,
        /// RZ = 90 gives axis (0, 0, 1) and angle π/2.
        /// </summary>
        public Matrix4x4 ToMatrix()
        {
            var radians = new Vector3(RX * MathF.PI / 180f, RY * MathF.PI / 180f, RZ * MathF.PI / 180f);
            var axis = Vector3.Normalize(radians);
            float angle = radians.Length();
            // Normalizing a zero vector gives NaN components, so a zero rotation must return a
            // pure translation before the axis is used.
            if (angle == 0)
                return Matrix4x4.CreateTranslation(new Vector3(X, Y, Z));
            Matrix4x4 rotationMatrix = Matrix4x4.CreateFromQuaternion(System.Numerics.Quaternion.CreateFromAxisAngle(axis, angle));
            // Translation is set after the rotation is built, replacing the zero translation row
            // of the quaternion-built matrix.
            rotationMatrix.Translation = new Vector3(X, Y, Z);
            return rotationMatrix;
        }

        public static bool operator ==(AxisAngle left, AxisAngle right)
        {
            // Comparison is exact, with no tolerance, and a field holding NaN makes a value
            // unequal to itself.
            return left.X == right.X && left.Y == right.Y && left.Z == right.Z && left.RX == right.RX && left.RY == right.RY && left.RZ == right.RZ;
        }

        public static bool operator !=(AxisAngle left, AxisAngle right)
        {
            return !(left == right);
        }

        public override bool Equals(object? obj)
        {
            if (obj is AxisAngle axisAngle)
            {
                return this == axisAngle;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same six fields that the equality operator compares.
            return HashCode.Combine(X, Y, Z, RX, RY, RZ);
        }
    }
}
