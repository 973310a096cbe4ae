using ZENTANOR.Core.Geometry;
using System;
using System.Linq;

namespace ZENTANOR.Core.Primitives
{
    /// <summary>
    /// Position plus three angles in degrees. In the matrix constructor A holds the turn about X, B
    /// the turn about Y and C the turn about Z, the reverse of Euler, which keeps the Z turn in A.
    /// </summary>
    public struct RPY
    {
        public float X;
        public float Y;
        public float Z;
        public float A;
        public float B;
        public float C;

        /// <summary>
        /// Initializes a new instance of the <see cref="RPY"/> struct.
        /// </summary>
        /// <param name="rpy">Another <see cref="RPY"/> object containing values to copy.</param>
        public RPY(RPY rpy)
        {
            X = rpy.X;
            Y = rpy.Y;
            Z = rpy.Z;
            A = rpy.A;
            B = rpy.B;
            C = rpy.C;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RPY"/> struct.
        /// </summary>
        /// <param name="cartesianPosition">A <see cref="CartesianPosition"/> object containing values to copy.</param>
        public RPY(CartesianPosition cartesianPosition)
        {
            RPY rpy = new RPY(cartesianPosition.Matrix);
            X = rpy.X;
            Y = rpy.Y;
            Z = rpy.Z;
            A = rpy.A;
            B = rpy.B;
            C = rpy.C;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RPY"/> struct.
        /// </summary>
        /// <param name="euler">A <see cref="Euler"/> object containing values to copy.</param>
        public RPY(Euler euler)
        {
            // Fields are copied one to one: the gRPC converter hands in an Euler that carries this
            // struct's own A and C.
            X = euler.X;
            Y = euler.Y;
            Z = euler.Z;
            A = euler.A;
            B = euler.B;
            C = euler.C;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RPY"/> struct.
        /// </summary>
        public RPY(System.Numerics.Matrix4x4 matrix)
        {
            // In the System.Numerics row-vector layout the axes are the rows, not the columns.
            var xAxis = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(matrix.M11, matrix.M12, matrix.M13));
            var yAxis = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(matrix.M21, matrix.M22, matrix.M23));
            // Z is rebuilt from X × Y instead of read from the third row, so it is always
            // perpendicular to both. Parallel X and Y give a zero vector and a NaN for A.
            var zAxis = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(xAxis, yAxis));

            // Z-rotation angle: beta = atan2(x.Y, x.X), 0 when the X axis is nearly vertical
            double horizMag = Math.Sqrt((double)xAxis.X * xAxis.X + (double)xAxis.Y * xAxis.Y);
            // The cutoff is 1e-7 here against 1e-6 in Euler, so the two can disagree on a nearly
            // vertical X axis.
            double beta = horizMag < 1e-7 ? 0.0 : Math.Atan2(xAxis.Y, xAxis.X);

            // Y-rotation angle: alpha = atan2(-x.Z, sqrt(x.X² + x.Y²))
            double alpha = Math.Atan2(-xAxis.Z, horizMag);

            // X-rotation angle from the Y and Z axes rotated into the yaw frame
            double cosBeta = Math.Cos(beta), sinBeta = Math.Sin(beta);
            double tmpY = sinBeta * zAxis.X - cosBeta * zAxis.Y;
            double tmpZ = cosBeta * yAxis.Y - sinBeta * yAxis.X;
            // Worked case: CreateRotationX(90°) has X axis (1, 0, 0) and Y axis (0, 0, 1). That
            // gives Z = (0, -1, 0), tmpY = 1, tmpZ = 0 and A = 90°.
            double gamma = Math.Atan2(tmpY, tmpZ);

            // Adding 0 turns a negative zero into positive zero. Unlike Euler, nothing near 0 or
            // ±180° is snapped.
            A = (float)(gamma * (180.0 / Math.PI)) + 0;
            B = (float)(alpha * (180.0 / Math.PI)) + 0;
            C = (float)(beta * (180.0 / Math.PI)) + 0;

            // Extract position from translation
            var translation = matrix.Translation;
            X = translation.X;
            Y = translation.Y;
            Z = translation.Z;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RPY"/> struct.
        /// </summary>
        public RPY(CoordinateSystem cs)
        {
            RPY rpy = new RPY(cs.GetMatrix4x4);
            X = rpy.X;
            Y = rpy.Y;
            Z = rpy.Z;
            A = rpy.A;
            B = rpy.B;
            C = rpy.C;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RPY"/> struct.
        /// </summary>
        public RPY(float X, float Y, float Z, float A, float B, float C)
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
            // A is the X turn, B the Y turn and C the Z turn, so halfA is built from C and halfC
            // from A.
            var angles = new System.Numerics.Vector3(
                A * (float)Math.PI / 180f,
                B * (float)Math.PI / 180f,
                C * (float)Math.PI / 180f);

            var halfA = angles.Z * 0.5f;
            var halfB = angles.Y * 0.5f;
            var halfC = angles.X * 0.5f;
            var cosHalfA = (float)MathF.Cos(halfA);
            var sinHalfA = (float)MathF.Sin(halfA);
            var cosHalfB = (float)MathF.Cos(halfB);
            var sinHalfB = (float)MathF.Sin(halfB);
            var cosHalfC = (float)MathF.Cos(halfC);
            var sinHalfC = (float)MathF.Sin(halfC);

            // Z-Y-X composition matching the matrix constructor. A = 90 gives W = X = cos 45° ≈
            // 0.707, a 90° turn about X.
            var quaternion = new System.Numerics.Quaternion
            {
                W = cosHalfC * cosHalfB * cosHalfA + sinHalfC * sinHalfB * sinHalfA,
                X = sinHalfC * cosHalfB * cosHalfA - cosHalfC * sinHalfB * sinHalfA,
                Y = cosHalfC * sinHalfB * cosHalfA + sinHalfC * cosHalfB * sinHalfA,
                Z = cosHalfC * cosHalfB * sinHalfA - sinHalfC * sinHalfB * cosHalfA,
            };

            // A product of unit half-angle terms already has unit length, so no normalization is
            // needed before CreateFromQuaternion.
            var m = System.Numerics.Matrix4x4.CreateFromQuaternion(quaternion);
            m.Translation = new System.Numerics.Vector3(X, Y, Z);
            return m;
        }

        /// <summary>
        /// Determines whether two instance have the same value. 
        /// </summary>
        /// <param name="left">The <see cref="RPY"/> to the left of the equality operator.</param>
        /// <param name="right">The <see cref="RPY"/> to the right of the equality operator.</param>
        /// <returns>true if they are equal; otherwise, false.</returns>
        public static bool operator ==(RPY left, RPY right)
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
        /// <param name="left">The <see cref="RPY"/> to the left of the equality operator.</param>
        /// <param name="right">The <see cref="RPY"/> to the right of the equality operator.</param>
        /// <returns>true if the instance are different; otherwise, false.</returns>
        public static bool operator !=(RPY left, RPY right)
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
            if (obj is RPY q)
            {
                return this == q;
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
