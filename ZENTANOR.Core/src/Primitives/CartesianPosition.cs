/*
 * Wraps a pose as a Matrix4x4 together with a reference kind, a parent matrix and an identifier.
 * Every constructor except the copy constructor sets Parent to identity, Reference to Absolute and
 * Id to empty. The constructors that take input convert it to Matrix at once, so no other
 * representation is stored. The Get methods rebuild Euler, AxisAngle, RPY or Quaternion views from
 * the matrix on each call.
 */
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Primitives.Enums;
using System.Numerics;

namespace ZENTANOR.Core.Primitives
{
    public class CartesianPosition
    {
        public Matrix4x4 Matrix;
        public CartesianReference Reference;
        public Matrix4x4 Parent;
        public string Id;
        public CartesianPosition()
        {
            Matrix = Matrix4x4.Identity;
            Parent = Matrix4x4.Identity;
            Reference = CartesianReference.Absolute;
            Id = "";
        }

        /// <summary>
        /// Matrix4x4 is a struct, so both matrices are copied by value and later changes to either
        /// object do not reach the other.
        /// </summary>
        public CartesianPosition(CartesianPosition position)
        {
            Matrix = position.Matrix;
            Parent = position.Parent;
            Reference = position.Reference;
            Id = position.Id;
        }

        /// <summary>
        /// A, B and C default to 0, and all six values pass through Euler and CoordinateSystem to
        /// reach the matrix.
        /// </summary>
        public CartesianPosition(float X, float Y, float Z, float A = 0, float B = 0, float C = 0)
        {
            Matrix = new CoordinateSystem(new Euler(X, Y, Z, A, B, C)).GetMatrix4x4;
            Parent = Matrix4x4.Identity;
            Reference = CartesianReference.Absolute;
            Id = "";
        }

        public CartesianPosition(AxisAngle axisAngle)
        {
            Matrix = axisAngle.ToMatrix();
            Parent = Matrix4x4.Identity;
            Reference = CartesianReference.Absolute;
            Id = "";
        }

        public CartesianPosition(RPY rpy)
        {
            Matrix = rpy.ToMatrix();
            Parent = Matrix4x4.Identity;
            Reference = CartesianReference.Absolute;
            Id = "";
        }

        public CartesianPosition(Quaternion quaternion)
        {
            Matrix = quaternion.ToMatrix();
            Parent = Matrix4x4.Identity;
            Reference = CartesianReference.Absolute;
            Id = "";
        }

        public CartesianPosition(CoordinateSystem cs)
        {
            Matrix = cs.GetMatrix4x4;
            Parent = Matrix4x4.Identity;
            Reference = CartesianReference.Absolute;
            Id = "";
        }

        public CartesianPosition(Matrix4x4 matrix)
        {
            Matrix = matrix;
            Parent = Matrix4x4.Identity;
            Reference = CartesianReference.Absolute;
            Id = "";
        }
        public Matrix4x4 GetMatrix() { return Matrix; }
        public Euler GetEuler() { return new Euler(Matrix); }
        /// <summary>
        /// Each call converts afresh; AxisAngle(Matrix4x4) holds the extraction rules.
        /// </summary>
        public AxisAngle GetAxisAngle() { return new AxisAngle(Matrix); }
        public RPY GetRPY() { return new RPY(Matrix); }
        public Quaternion GetQuaternion() { return new Quaternion(Matrix); }

        public Vector3 GetOrigin()
        {
            return ZENTANOR.Core.Geometry.Extensions.Extensions.GetOrigin(Matrix);
        }

       /// <summary>
       /// Compares only Matrix, component by component and exactly, ignoring Reference, Parent and
       /// Id. This is an overload, not an override of object.Equals, so object.Equals and == keep
       /// reference equality.
       /// </summary>
       public bool Equals(CartesianPosition? other)
        {
            if (other == null) return false;
            return Matrix.Equals(other.Matrix);
        }
    }
}
