using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Serialization;

namespace ZENTANOR.Core.Geometry
{
    /// <summary>
    /// A polygon mesh of quads and triangles. Each face holds four vertex indices a, b, c, d; a
    /// triangle repeats its last index (d equals c). Color is one colour for the whole mesh, stored
    /// as A, R, G, B in 0 to 255.
    /// </summary>
    public class Mesh
    {
        public List<Vector3> Vertices { get; set; } = new List<Vector3>();

        public List<Vector4> Faces { get; set; } = new List<Vector4>();

        public List<Vector3> Normals { get; set; } = new List<Vector3>();

        public Vector4 Color { get; set; }

        private BoundingBox? _boundingBox;

        private SoaVertexData? _soaVertices;

        /// <summary>
        /// The axis aligned box of the vertices in the mesh's own coordinates. It is computed on
        /// first read and kept until <see cref="UpdateBoundingBox"/> or
        /// <see cref="InvalidateBoundingBox"/> is called, so a caller that edits Vertices must call
        /// one of them.
        /// </summary>
        [JsonIgnore]
        public BoundingBox LocalBoundingBox
        {
            get
            {
                BoundingBox? box = _boundingBox;
                if (box is null)
                {
                    box = BoundingBox.FromPoints(Vertices);
                    _boundingBox = box;
                }
                return box.Value;
            }
        }

        /// <summary>
        /// Recomputes the cached bounds from the current vertices.
        /// </summary>
        public void UpdateBoundingBox()
        {
            _soaVertices = null;
            _boundingBox = BoundingBox.FromPoints(Vertices);
        }

        /// <summary>
        /// Drops the cached bounds and vertex arrays; they are rebuilt on the next read.
        /// </summary>
        public void InvalidateBoundingBox()
        {
            _boundingBox = null;
            _soaVertices = null;
        }

        /// <summary>
        /// A copy with its own lists; the cached bounds are not carried over.
        /// </summary>
        public static Mesh Duplicate(Mesh mesh)
        {
            return new Mesh
            {
                Vertices = new List<Vector3>(mesh.Vertices),
                Faces = new List<Vector4>(mesh.Faces),
                Normals = new List<Vector3>(mesh.Normals),
                Color = mesh.Color,
            };
        }

        /// <summary>
        /// The vertices split into separate X, Y and Z arrays, padded to a multiple of
        /// <paramref name="laneWidth"/> with copies of the last vertex so a vector loop can read
        /// whole lanes. A copy scores the same as the vertex it repeats and has a higher index, so
        /// it never wins a first-maximum search. Null for a mesh without vertices. The arrays are
        /// cached like the bounds.
        /// </summary>
        public SoaVertexData? GetSoaVertices(int laneWidth)
        {
            int count = Vertices.Count;
            if (count == 0)
                return null;

            SoaVertexData? soa = _soaVertices;
            int length = (count + laneWidth - 1) / laneWidth * laneWidth;
            if (soa is not null && soa.Count == count && soa.X.Length == length)
                return soa;

            soa = new SoaVertexData(count, length);
            for (int i = 0; i < length; i++)
            {
                Vector3 v = Vertices[i < count ? i : count - 1];
                soa.X[i] = v.X;
                soa.Y[i] = v.Y;
                soa.Z[i] = v.Z;
            }
            _soaVertices = soa;
            return soa;
        }

        /// <summary>
        /// Structure-of-arrays copy of a mesh's vertices, see <see cref="GetSoaVertices"/>.
        /// </summary>
        public sealed class SoaVertexData
        {
            /// <summary>
            /// The number of real vertices; the arrays may be longer.
            /// </summary>
            public readonly int Count;
            public readonly float[] X;
            public readonly float[] Y;
            public readonly float[] Z;

            public SoaVertexData(int count, int length)
            {
                Count = count;
                X = new float[length];
                Y = new float[length];
                Z = new float[length];
            }
        }
    }
}
