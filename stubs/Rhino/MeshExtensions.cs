// Stand-in for the members of Rhino's Mesh (RhinoCommon) that the served Rhino3dm lacks: normals rebuilt, vertices
// welded and unwelded by crease angle, and faces oriented alike. Each works on the mesh in place.
namespace Rhino.Geometry
{
    public static class MeshExtensions
    {
        /// <summary>Throws the vertex and face normals away and computes them anew.</summary>
        public static void RebuildNormals(this Mesh mesh)
        {
            mesh.Normals.Clear();
            mesh.FaceNormals.Clear();
            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Normals.ComputeNormals();
        }

        /// <summary>
        /// Gives faces that meet at a vertex with normals more than angleToleranceRadians apart their own copy of it,
        /// so the crease stays sharp. With modifyNormals the vertex normals are computed anew.
        /// </summary>
        public static void Unweld(this Mesh mesh, double angleToleranceRadians, bool modifyNormals)
        {
            mesh.FaceNormals.ComputeFaceNormals();
            int vertexCount = mesh.Vertices.Count;
            bool colours = mesh.VertexColors.Count == vertexCount;
            bool normals = mesh.Normals.Count == vertexCount;
            bool uvs = mesh.TextureCoordinates.Count == vertexCount;
            var cornersAt = new List<(int Face, int Corner)>[vertexCount];
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                MeshFace face = mesh.Faces[f];
                for (int c = 0; c < (face.IsQuad ? 4 : 3); c++)
                {
                    (cornersAt[face[c]] ??= new()).Add((f, c));
                }
            }
            for (int v = 0; v < vertexCount; v++)
            {
                if (cornersAt[v] == null) continue;
                // Faces are grouped by normal: each group keeps its own vertex, the first group the original.
                var groups = new List<(Vector3d Normal, int Vertex)>();
                foreach (var (f, c) in cornersAt[v])
                {
                    Vector3d normal = mesh.FaceNormals[f];
                    int group = groups.FindIndex(g => Vector3d.VectorAngle(g.Normal, normal) <= angleToleranceRadians);
                    if (group < 0)
                    {
                        int vertex = v;
                        if (groups.Count > 0)
                        {
                            vertex = mesh.Vertices.Add(mesh.Vertices[v]);
                            if (colours) mesh.VertexColors.Add(mesh.VertexColors[v]);
                            if (normals) mesh.Normals.Add(mesh.Normals[v]);
                            if (uvs) mesh.TextureCoordinates.Add(mesh.TextureCoordinates[v]);
                        }
                        groups.Add((normal, vertex));
                        group = groups.Count - 1;
                    }
                    if (groups[group].Vertex != v)
                    {
                        MeshFace face = mesh.Faces[f];
                        face[c] = groups[group].Vertex;
                        if (!face.IsQuad && c == 2) face.D = face.C;
                        mesh.Faces[f] = face;
                    }
                }
            }
            if (modifyNormals)
            {
                mesh.Normals.Clear();
                mesh.Normals.ComputeNormals();
            }
        }

        /// <summary>
        /// Joins the vertices that share a place, except where faces meet at a crease sharper than
        /// angleToleranceRadians; the vertex normals are computed anew.
        /// </summary>
        public static void Weld(this Mesh mesh, double angleToleranceRadians)
        {
            var first = new Dictionary<Point3f, int>();
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                MeshFace face = mesh.Faces[f];
                for (int c = 0; c < 4; c++)
                {
                    if (!first.TryGetValue(mesh.Vertices[face[c]], out int joined)) first[mesh.Vertices[face[c]]] = joined = face[c];
                    face[c] = joined;
                }
                mesh.Faces[f] = face;
            }
            mesh.Vertices.CullUnused();
            mesh.Unweld(angleToleranceRadians, true);
        }

        /// <summary>
        /// Turns faces so that every face runs the same way round as its neighbours across shared edges.
        /// Returns the number of faces turned.
        /// </summary>
        public static int UnifyNormals(this Mesh mesh)
        {
            var topology = mesh.TopologyVertices;
            int faceCount = mesh.Faces.Count;
            int[][] loops = new int[faceCount][];
            var edges = new Dictionary<(int, int), List<int>>();
            for (int f = 0; f < faceCount; f++)
            {
                MeshFace face = mesh.Faces[f];
                int n = face.IsQuad ? 4 : 3;
                loops[f] = new int[n];
                for (int c = 0; c < n; c++) loops[f][c] = topology.TopologyVertexIndex(face[c]);
                for (int c = 0; c < n; c++)
                {
                    int a = loops[f][c], b = loops[f][(c + 1) % n];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!edges.TryGetValue(key, out var list)) edges[key] = list = new List<int>();
                    list.Add(f);
                }
            }
            bool RunsForward(int f, int a, int b)
            {
                int[] loop = loops[f];
                for (int c = 0; c < loop.Length; c++)
                {
                    if (loop[c] == a && loop[(c + 1) % loop.Length] == b) return true;
                }
                return false;
            }
            int turned = 0;
            var done = new bool[faceCount];
            var pending = new Queue<int>();
            for (int start = 0; start < faceCount; start++)
            {
                if (done[start]) continue;
                done[start] = true;
                pending.Enqueue(start);
                while (pending.Count > 0)
                {
                    int f = pending.Dequeue();
                    int[] loop = loops[f];
                    for (int c = 0; c < loop.Length; c++)
                    {
                        int a = loop[c], b = loop[(c + 1) % loop.Length];
                        foreach (int g in edges[(Math.Min(a, b), Math.Max(a, b))])
                        {
                            if (done[g]) continue;
                            done[g] = true;
                            // A neighbour that runs the same way along the shared edge faces the other way.
                            if (RunsForward(g, a, b))
                            {
                                Array.Reverse(loops[g]);
                                MeshFace face = mesh.Faces[g];
                                mesh.Faces[g] = face.IsQuad ? new MeshFace(face.D, face.C, face.B, face.A) : new MeshFace(face.C, face.B, face.A);
                                turned++;
                            }
                            pending.Enqueue(g);
                        }
                    }
                }
            }
            if (turned > 0) mesh.RebuildNormals();
            return turned;
        }
    }
}
