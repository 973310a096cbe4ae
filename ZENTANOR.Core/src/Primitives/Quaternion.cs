using ZENTANOR.Core.Geometry;
using System;

namespace ZENTANOR.Core.Primitives
{
    /// <summary>
    /// Position X, Y, Z plus a rotation with Q1 as the scalar part and Q2, Q3, Q4 as the vector
    /// part. Equality is exact per field, so q and -q give the same rotation yet compare unequal.
    /// </summary>
    public struct Quaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float Q1;
        public float Q2;
        public float Q3;
        public float Q4;

        /// <summary>
        /// Initializes a new instance of the <see cref="Quaternion"/> struct.
        /// </summary>
        /// <param name="q">Another <see cref="Quaternion"/> object containing values to copy.</param>
        public Quaternion(Quaternion q)
        {
            X = q.X;
            Y = q.Y;
            Z = q.Z;
            Q1 = q.Q1;
            Q2 = q.Q2;
            Q3 = q.Q3;
            Q4 = q.Q4;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Quaternion"/> struct.
        /// </summary>
        /// <param name="cartesianPosition">A <see cref="CartesianPosition"/> object containing values to copy.</param>
        public Quaternion(CartesianPosition cartesianPosition)
        {
            Quaternion qn = new Quaternion(cartesianPosition.Matrix);
            X = qn.X;
            Y = qn.Y;
            Z = qn.Z;
            Q1 = qn.Q1;
            Q2 = qn.Q2;
            Q3 = qn.Q3;
            Q4 = qn.Q4;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Quaternion"/> struct.
        /// </summary>
        public Quaternion(System.Numerics.Matrix4x4 matrix)
        {
            // Only the upper 3x3 rotation block is read here; the translation is taken separately
            // below.
            System.Numerics.Quaternion q = System.Numerics.Quaternion.CreateFromRotationMatrix(matrix);
            // Just in case: normalize the quaternion.
            q = System.Numerics.Quaternion.Normalize(q);
            // System.Numerics keeps W last, but this struct keeps it first in Q1. The identity
            // matrix gives Q1 = 1 and Q2 = Q3 = Q4 = 0.
            Q2 = q.X;
            Q3 = q.Y;
            Q4 = q.Z;
            Q1 = q.W;

            // The translation is the fourth row, M41 to M43.
            System.Numerics.Vector3 p = matrix.Translation;
            X = p.X;
            Y = p.Y;
            Z = p.Z;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Quaternion"/> struct.
        /// </summary>
        public Quaternion(CoordinateSystem cs)
        {
            Quaternion qn = new Quaternion(cs.GetMatrix4x4);
            X = qn.X;
            Y = qn.Y;
            Z = qn.Z;
            Q1 = qn.Q1;
            Q2 = qn.Q2;
            Q3 = qn.Q3;
            Q4 = qn.Q4;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Quaternion"/> struct.
        /// </summary>
        public Quaternion(float X, float Y, float Z, float Q1, float Q2, float Q3, float Q4)
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
            this.Q1 = Q1;
            this.Q2 = Q2;
            this.Q3 = Q3;
            this.Q4 = Q4;
        }

        /// <summary>
        /// Converts the instance into a 4x4 pose matrix.
        /// </summary>
        public System.Numerics.Matrix4x4 ToMatrix()
        {
            // Reverses the constructor mapping: Q1 goes back to W, and Q2, Q3, Q4 go to X, Y, Z.
            System.Numerics.Quaternion quaternion = new System.Numerics.Quaternion { W = Q1, X = Q2, Y = Q3, Z = Q4 };

            System.Numerics.Matrix4x4 m;
            // A zero quaternion cannot be normalized; treat it as identity.
            if (quaternion.LengthSquared() < 1e-12f)
            {
                m = System.Numerics.Matrix4x4.Identity;
            }
            else
            {
                // Normalizing lets non-unit values such as Q1 = 2 with the rest 0 still give a
                // pure rotation without scale.
                quaternion = System.Numerics.Quaternion.Normalize(quaternion);
                m = System.Numerics.Matrix4x4.CreateFromQuaternion(quaternion);
            }
            // Set after the rotation is built, because Identity and CreateFromQuaternion both
            // leave the translation at zero.
            m.Translation = new System.Numerics.Vector3(X, Y, Z);
            return m;
        }

        /// <summary>
        /// Determines whether two instance have the same value. 
        /// </summary>
        /// <param name="left">The <see cref="Quaternion"/> to the left of the equality operator.</param>
        /// <param name="right">The <see cref="Quaternion"/> to the right of the equality operator.</param>
        /// <returns>true if they are equal; otherwise, false.</returns>
        public static bool operator ==(Quaternion left, Quaternion right)
        {
            return left.X == right.X
                   && left.Y == right.Y
                   && left.Z == right.Z
                   && left.Q1 == right.Q1
                   && left.Q2 == right.Q2
                   && left.Q3 == right.Q3
                   && left.Q4 == right.Q4;
        }

        /// <summary>
        /// Determines whether two instance have a different value.
        /// </summary>
        /// <param name="left">The <see cref="Quaternion"/> to the left of the equality operator.</param>
        /// <param name="right">The <see cref="Quaternion"/> to the right of the equality operator.</param>
        /// <returns>true if the instance are different; otherwise, false.</returns>
        public static bool operator !=(Quaternion left, Quaternion right)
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
            if (obj is Quaternion q)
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
            return HashCode.Combine(X, Y, Z, Q1, Q2, Q3, Q4);
        }

    }
}
