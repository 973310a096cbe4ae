using System.Numerics;

namespace ZENTANOR.Core.Geometry
{
    /// <summary>
    /// A 4x4 transform in the System.Numerics row-vector layout: a point p maps to p·M, and a
    /// product a·b applies a first, then b.
    /// </summary>
    public struct Transform
    {
        private Matrix4x4 _matrix;

        public Transform(Matrix4x4 matrix)
        {
            _matrix = matrix;
        }

        public static Transform Identity => new Transform(Matrix4x4.Identity);

        public bool IsIdentity => _matrix.IsIdentity;

        /// <summary>
        /// A right-handed turn of <paramref name="angle"/> radians about the line through
        /// <paramref name="center"/> along <paramref name="axis"/>.
        /// </summary>
        public static Transform Rotation(float angle, Vector3 axis, Vector3 center)
        {
            Matrix4x4 m = Matrix4x4.CreateTranslation(-center)
                * Matrix4x4.CreateFromAxisAngle(Vector3.Normalize(axis), angle)
                * Matrix4x4.CreateTranslation(center);
            return new Transform(m);
        }

        public static Transform Translation(Vector3 motion) => new Transform(Matrix4x4.CreateTranslation(motion));

        /// <summary>
        /// Maps the frame <paramref name="from"/> onto <paramref name="to"/>: from⁻¹·to.
        /// </summary>
        public static Transform CSToCS(CoordinateSystem from, CoordinateSystem to)
        {
            Matrix4x4.Invert(from.GetMatrix4x4, out Matrix4x4 inverse);
            return new Transform(inverse * to.GetMatrix4x4);
        }

        /// <summary>
        /// Re-expresses coordinates given in <paramref name="from"/> as coordinates in
        /// <paramref name="to"/>: from·to⁻¹.
        /// </summary>
        public static Transform ChangeBasis(CoordinateSystem from, CoordinateSystem to)
        {
            Matrix4x4.Invert(to.GetMatrix4x4, out Matrix4x4 inverse);
            return new Transform(from.GetMatrix4x4 * inverse);
        }

        /// <summary>
        /// The transform that applies <paramref name="first"/>, then <paramref name="second"/>.
        /// </summary>
        public static Transform Multiply(Transform first, Transform second) => new Transform(first._matrix * second._matrix);

        public static Transform operator *(Transform first, Transform second) => Multiply(first, second);

        public static implicit operator Matrix4x4(Transform transform) => transform._matrix;
    }
}
