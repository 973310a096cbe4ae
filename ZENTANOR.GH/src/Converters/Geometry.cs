/*
 * Converts geometry between Rhino types and the ZENTANOR core types: planes to coordinate systems,
 * numeric matrices to transforms, and meshes in both directions. Core meshes store each face as a
 * Vector4 of indices and a single colour as A,R,G,B in a Vector4. ToPolyMesh turns a list of Rhino
 * meshes into a PolyMesh, then fills its collision hulls from explicit meshes, from VHACD or from
 * a tolerance fit. ToRHMeshList converts back: it checks each core mesh with HasFacetedNormals,
 * then either keeps the stored normals or recomputes them with SmoothForDisplay. The faceting test
 * and the smoothing share DisplayCreaseAngleDegrees, so both treat the same edges as creases.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Threading;
using Mesh = Rhino.Geometry.Mesh;
using Plane = Rhino.Geometry.Plane;
using Transform = Rhino.Geometry.Transform;

namespace ZENTANOR.GH.Converters
{
    public static class Geometry
    {
        /// <summary>
        /// Crease angle for smooth display normals: interior edges shallower than this are
        /// averaged, sharper ones keep a hard edge.
        /// </summary>
        public const double DisplayCreaseAngleDegrees = 20.0;

        /// <summary>
        /// Minimum fraction of counted corners whose stored normal matches their face normal: with
        /// 100 counted corners, 35 matching ones mark the mesh as faceted and 34 do not.
        /// </summary>
        const double FacetedCornerShare = 0.35;

        public static ZENTANOR.Core.Geometry.CoordinateSystem ToCS(this Plane pln)
        {
            // The origin and the X and Y axes are narrowed from double to float on the way into
            // the core type.
            return new ZENTANOR.Core.Geometry.CoordinateSystem(pln.Origin.ToVector3(), pln.XAxis.ToVector3(), pln.YAxis.ToVector3(), true);
        }

        public static Plane ToPlane(this ZENTANOR.Core.Geometry.CoordinateSystem cs)
        {
            // Rhino's Plane constructor derives Z from X and Y, so only the two in-plane axes are
            // passed back.
            return new Plane(cs.Origin.ToPoint3d(), cs.XAxis.ToVector3d(), cs.YAxis.ToVector3d());
        }

        public static Transform ToTransform(this System.Numerics.Matrix4x4 matrix)
        {
            // Copies element for element, mapping the 1-based Mij of System.Numerics to Rhino's
            // 0-based M(i-1)(j-1) with no transpose, so values stored in M41..M43 land in
            // M30..M32.
            return new Transform
            {
                M00 = matrix.M11,
                M01 = matrix.M12,
                M02 = matrix.M13,
                M03 = matrix.M14,
                M10 = matrix.M21,
                M11 = matrix.M22,
                M12 = matrix.M23,
                M13 = matrix.M24,
                M20 = matrix.M31,
                M21 = matrix.M32,
                M22 = matrix.M33,
                M23 = matrix.M34,
                M30 = matrix.M41,
                M31 = matrix.M42,
                M32 = matrix.M43,
                M33 = matrix.M44
            };
        }

        public static ZENTANOR.Core.Geometry.Mesh ToZENTANORMesh(this Mesh rhMesh)
        {
            ZENTANOR.Core.Geometry.Mesh mesh = new ZENTANOR.Core.Geometry.Mesh();
            // Reserve the known sizes up front so the per-face/vertex adds below don't
            // repeatedly double-and-copy the internal arrays.
            mesh.Vertices.Capacity = rhMesh.Vertices.Count;
            mesh.Faces.Capacity = rhMesh.Faces.Count;
            mesh.Normals.Capacity = rhMesh.Normals.Count;
            foreach (Point3f vertex in rhMesh.Vertices)
                mesh.Vertices.Add(new Vector3(vertex.X, vertex.Y, vertex.Z));
            // Rhino's MeshFace stores a triangle with D equal to C, so triangles and quads both
            // become four indices; FaceCorners later recognises triangles by W == Z.
            foreach (MeshFace face in rhMesh.Faces)
                mesh.Faces.Add(new Vector4(face.A, face.B, face.C, face.D));
            foreach (Vector3f normal in rhMesh.Normals)
                mesh.Normals.Add(new Vector3(normal.X, normal.Y, normal.Z));

            // Only the first vertex colour is kept, as the single mesh colour in A,R,G,B order,
            // and any per-vertex variation is dropped.
            if (rhMesh.VertexColors.Count > 0)
            {
                mesh.Color = new Vector4(
                    rhMesh.VertexColors[0].A,
                    rhMesh.VertexColors[0].R,
                    rhMesh.VertexColors[0].G,
                    rhMesh.VertexColors[0].B
                );
            }
            else
            {
                // With no vertex colours, the mesh gets alpha 255 and 155 for each of R, G and B.
                mesh.Color = new Vector4(255, 155, 155, 155);
            }

            return mesh;
        }


        /// <summary>
        /// Builds one Rhino mesh per collision hull from its vertices, face indices and normals.
        /// The copied normals are then replaced by RebuildNormals, so the hull display does not use
        /// the exported normals.
        /// </summary>
        public static List<Mesh> ToRHCollisionMeshList(this PolyMesh polyMesh)
        {
            List<Mesh> meshes = new List<Mesh>();
            foreach (var targetMesh in polyMesh.CollisionConvexHull)
            {
                Mesh diffMesh = new Mesh();
                foreach (var vert in targetMesh.Vertices)
                {
                    diffMesh.Vertices.Add(vert.X, vert.Y, vert.Z);
                }
                foreach (var fac in targetMesh.Faces)
                {
                    diffMesh.Faces.AddFace((int)fac.X, (int)fac.Y, (int)fac.Z, (int)fac.W);
                }
                foreach (var norm in targetMesh.Normals)
                {
                    diffMesh.Normals.Add(norm.X, norm.Y, norm.Z);
                }
                // Color.X..W are read as A,R,G,B, matching the order written by ToZENTANORMesh.
                diffMesh.VertexColors.Add(Color.FromArgb((int)targetMesh.Color.X, (int)targetMesh.Color.Y, (int)targetMesh.Color.Z, (int)targetMesh.Color.W));
                diffMesh.RebuildNormals();
                meshes.Add(diffMesh);
            }
            return meshes;
        }
        /// <summary>
        /// Same conversion for the render meshes, except that normals are either copied or
        /// recomputed depending on HasFacetedNormals, and RebuildNormals is not called.
        /// </summary>
        public static List<Mesh> ToRHMeshList(this PolyMesh polyMesh)
        {
            List<Mesh> meshes = new List<Mesh>();
            foreach (var targetMesh in polyMesh.Meshes)
            {
                Mesh diffMesh = new Mesh();
                foreach (var vert in targetMesh.Vertices)
                {
                    diffMesh.Vertices.Add(vert.X, vert.Y, vert.Z);
                }
                foreach (var fac in targetMesh.Faces)
                {
                    diffMesh.Faces.AddFace((int)fac.X, (int)fac.Y, (int)fac.Z, (int)fac.W);
                }
                // The test runs on the core mesh, whose normals still pair with its vertices by
                // index. SmoothForDisplay then welds and unwelds diffMesh, so afterwards its
                // vertex count can differ from the core mesh's.
                if (HasFacetedNormals(targetMesh))
                {
                    // Faceted exported normals: compute smooth display normals instead.
                    SmoothForDisplay(diffMesh);
                }
                else
                {
                    // Otherwise keep the exported per-vertex normals.
                    foreach (var norm in targetMesh.Normals)
                    {
                        diffMesh.Normals.Add(norm.X, norm.Y, norm.Z);
                    }
                }
                diffMesh.VertexColors.Add(Color.FromArgb((int)targetMesh.Color.X, (int)targetMesh.Color.Y, (int)targetMesh.Color.Z, (int)targetMesh.Color.W));
                meshes.Add(diffMesh);
            }
            return meshes;
        }

        /// <summary>
        /// Decides whether a mesh's exported per-vertex normals look faceted. A mesh
        /// without one normal per vertex counts as faceted. Otherwise the face corners
        /// that touch a neighbouring face bent by between 2 degrees and
        /// <see cref="DisplayCreaseAngleDegrees"/> are counted; the mesh is faceted when
        /// there are at least 50 such corners and a share of at least
        /// <see cref="FacetedCornerShare"/> of them carry a normal within 0.5 degrees of
        /// their own face normal.
        /// </summary>
        public static bool HasFacetedNormals(ZENTANOR.Core.Geometry.Mesh mesh)
        {
            List<Vector3> vertices = mesh.Vertices;
            List<Vector3> normals = mesh.Normals;
            // When the counts differ, normals can't be paired with vertices by index, so the mesh
            // is treated as faceted and gets smoothed normals.
            if (normals.Count != vertices.Count)
            {
                return true;
            }

            // Face normals, and the faces meeting at each vertex position.
            Vector3[] faceNormals = new Vector3[mesh.Faces.Count];
            // Keyed by position rather than by index, so split vertices at one location, as in a
            // faceted export, see each other's faces. Two corners share a key only when their
            // float coordinates are exactly equal.
            Dictionary<Vector3, List<int>> facesPerVertex = new Dictionary<Vector3, List<int>>();
            for (int faceIndex = 0; faceIndex < mesh.Faces.Count; faceIndex++)
            {
                int[] corners = FaceCorners(mesh.Faces[faceIndex]);
                faceNormals[faceIndex] = FaceNormal(vertices, corners);
                foreach (int corner in corners)
                {
                    if (!facesPerVertex.TryGetValue(vertices[corner], out List<int> onVertex))
                    {
                        facesPerVertex[vertices[corner]] = onVertex = new List<int>();
                    }
                    onVertex.Add(faceIndex);
                }
            }

            // Cosines of 2, 20 and 0.5 degrees. Dot products of unit vectors are compared against
            // these instead of angles: a larger cosine means a smaller angle.
            float coplanarity = MathF.Cos(2f * MathF.PI / 180f);
            float creaseCosine = MathF.Cos((float)DisplayCreaseAngleDegrees * MathF.PI / 180f);
            float faceAgreement = MathF.Cos(0.5f * MathF.PI / 180f);

            int corners3 = 0;
            int agreeing = 0;
            for (int faceIndex = 0; faceIndex < mesh.Faces.Count; faceIndex++)
            {
                // A degenerate face has no direction, so it takes no part, neither as the face
                // being tested nor as a neighbour.
                if (faceNormals[faceIndex] == Vector3.Zero)
                {
                    continue;
                }
                foreach (int corner in FaceCorners(mesh.Faces[faceIndex]))
                {
                    // Tracks the smallest cosine, that is the largest bend, among neighbours
                    // within the crease angle. Neighbours bent beyond 20 degrees are ignored as
                    // real creases. Starting at 1 means a corner whose neighbours are all either
                    // coplanar or past the crease is skipped below.
                    float smallestAngle = 1f;
                    foreach (int other in facesPerVertex[vertices[corner]])
                    {
                        if (other == faceIndex || faceNormals[other] == Vector3.Zero)
                        {
                            continue;
                        }
                        float cosine = Vector3.Dot(faceNormals[faceIndex], faceNormals[other]);
                        if (cosine >= creaseCosine)
                        {
                            smallestAngle = MathF.Min(smallestAngle, cosine);
                        }
                    }
                    // Example: a neighbour bent 10 degrees gives a cosine of about 0.985, below
                    // cos 2 degrees (about 0.9994), so the corner counts. A bend of 1 degree gives
                    // about 0.99985, and the corner is skipped as flat.
                    if (smallestAngle > coplanarity)
                    {
                        continue;
                    }
                    corners3++;
                    // The stored normal is looked up by the corner's vertex index and normalised
                    // here, since stored normals need not be unit length. A zero-length normal
                    // never counts as agreeing.
                    float length = normals[corner].Length();
                    if (length > 0f
                        && Vector3.Dot(normals[corner] / length, faceNormals[faceIndex]) >= faceAgreement)
                    {
                        agreeing++;
                    }
                }
            }
            // Fewer than 50 qualifying corners give too little evidence, so the mesh is reported
            // as not faceted whatever the share.
            return corners3 >= 50 && agreeing >= FacetedCornerShare * corners3;
        }

        /// <summary>
        /// A face whose last index repeats the third is a triangle, so W == Z yields three corners.
        /// </summary>
        static int[] FaceCorners(Vector4 face)
        {
            return face.W == face.Z
                ? new[] { (int)face.X, (int)face.Y, (int)face.Z }
                : new[] { (int)face.X, (int)face.Y, (int)face.Z, (int)face.W };
        }

        /// <summary>
        /// A quad's normal is the cross product of its diagonals, which averages over a non-planar
        /// quad. The result is normalised; a length at or below 1e-12 returns Vector3.Zero, the
        /// degenerate marker that HasFacetedNormals checks.
        /// </summary>
        static Vector3 FaceNormal(List<Vector3> vertices, int[] corners)
        {
            Vector3 normal = corners.Length == 3
                ? Vector3.Cross(vertices[corners[1]] - vertices[corners[0]], vertices[corners[2]] - vertices[corners[0]])
                : Vector3.Cross(vertices[corners[2]] - vertices[corners[0]], vertices[corners[3]] - vertices[corners[1]]);
            float length = normal.Length();
            return length > 1e-12f ? normal / length : Vector3.Zero;
        }

        /// <summary>
        /// Replaces the mesh's normals with smooth angle-weighted vertex normals: the mesh
        /// is welded, then unwelded at edges sharper than
        /// <see cref="DisplayCreaseAngleDegrees"/>, and each face normal is accumulated
        /// into its vertices weighted by the corner angle.
        /// </summary>
        public static void SmoothForDisplay(Mesh mesh)
        {
            // Old normals are cleared, then identical vertices are combined while ignoring normals
            // and other per-vertex data. This joins faces across seams, so that Unweld splits them
            // again only along edges sharper than the crease angle.
            mesh.Normals.Clear();
            mesh.Vertices.CombineIdentical(true, true);
            // Unweld uses the face normals to measure edge angles, so they are computed first.
            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Unweld(RhinoMath.ToRadians(DisplayCreaseAngleDegrees), true);
            // Gives every vertex a normal before the weighted pass overwrites them.
            mesh.Normals.ComputeNormals();

            // One accumulator per vertex of the welded and unwelded mesh, indexed like
            // mesh.Vertices.
            Vector3d[] weighted = new Vector3d[mesh.Vertices.Count];
            // Scratch arrays reused for every face; for a triangle only the first three slots are
            // read.
            int[] corners = new int[4];
            Point3d[] points = new Point3d[4];
            foreach (MeshFace face in mesh.Faces)
            {
                int count = face.IsQuad ? 4 : 3;
                corners[0] = face.A;
                corners[1] = face.B;
                corners[2] = face.C;
                corners[3] = face.D;
                for (int i = 0; i < count; i++)
                {
                    points[i] = mesh.Vertices[corners[i]];
                }
                // Quad normal from the diagonals.
                Vector3d normal = face.IsQuad
                    ? Vector3d.CrossProduct(points[2] - points[0], points[3] - points[1])
                    : Vector3d.CrossProduct(points[1] - points[0], points[2] - points[0]);
                // Unitize fails on a zero vector, so a degenerate face adds nothing.
                if (!normal.Unitize())
                {
                    continue;
                }
                for (int i = 0; i < count; i++)
                {
                    // The face normal is weighted by the angle between the edges to the next and
                    // previous corner. That angle is pi/2 at a square's corner and pi/3 at an
                    // equilateral triangle's, so a vertex normal leans towards faces that span a
                    // wider angle at it.
                    Vector3d toNext = points[(i + 1) % count] - points[i];
                    Vector3d toPrev = points[(i + count - 1) % count] - points[i];
                    // A corner that coincides with a neighbouring corner has no defined angle, so
                    // it is skipped.
                    if (toNext.IsTiny() || toPrev.IsTiny())
                    {
                        continue;
                    }
                    weighted[corners[i]] += normal * Vector3d.VectorAngle(toNext, toPrev);
                }
            }

            for (int i = 0; i < weighted.Length; i++)
            {
                // A vertex whose weighted sum is zero, such as one used only by degenerate faces,
                // keeps the normal from ComputeNormals.
                if (weighted[i].Unitize())
                {
                    mesh.Normals.SetNormal(i, weighted[i]);
                }
            }
        }

        /// <summary>
        /// Converts one core mesh without the faceting check: normals are copied as stored, and the
        /// single colour goes into the first vertex colour.
        /// </summary>
        public static Mesh ToRHMesh(this ZENTANOR.Core.Geometry.Mesh mesh)
        {
            var diffMesh = new Mesh();
            foreach (var vert in mesh.Vertices)
            {
                diffMesh.Vertices.Add(vert.X, vert.Y, vert.Z);
            }

            foreach (var fac in mesh.Faces)
            {
                diffMesh.Faces.AddFace((int)fac.X, (int)fac.Y, (int)fac.Z, (int)fac.W);
            }

            foreach (var norm in mesh.Normals)
            {
                diffMesh.Normals.Add(norm.X, norm.Y, norm.Z);
            }

            diffMesh.VertexColors.Add(Color.FromArgb((int)mesh.Color.X, (int)mesh.Color.Y, (int)mesh.Color.Z, (int)mesh.Color.W));

            return diffMesh;
        }

        /// <summary>
        /// Convenience overload that discards the tolerance-hull result.
        /// </summary>
        public static PolyMesh ToPolyMesh(this List<Mesh> rhMeshes, List<Mesh> collisionMeshes = null, VHACDParameters vhacdParameters = null)
            => ToPolyMesh(rhMeshes, collisionMeshes, vhacdParameters, out _);

        /// <summary>
        /// As <see cref="ToPolyMesh(List{Mesh}, List{Mesh}, VHACDParameters)"/>, but also
        /// reports the tolerance-hull result. Null whenever the hulls are not the
        /// internal tolerance fit (explicit collision meshes or VHACD).
        /// </summary>
        public static PolyMesh ToPolyMesh(
            this List<Mesh> rhMeshes,
            List<Mesh> collisionMeshes,
            VHACDParameters vhacdParameters,
            out ToleranceHullResult hullResult)
        {
            // Null entries in rhMeshes are skipped, so polyMesh.Meshes can be shorter than the
            // input. The hull builders below work from these converted meshes.
            hullResult = null;
            PolyMesh polyMesh = new PolyMesh();
            foreach (var rhMesh in rhMeshes)
            {
                if (rhMesh != null)
                    polyMesh.Meshes.Add(rhMesh.ToZENTANORMesh());
            }

            // If the hull step throws, polyMesh is returned with its render meshes and any hulls
            // added before the failure.
            try
            {
                // Explicit collision meshes take precedence, then VHACD when parameters are given,
                // then the tolerance hull. An empty collision list counts as absent.
                if (collisionMeshes != null && collisionMeshes.Count > 0)
                {
                    // User-supplied collision meshes: pass them through unchanged.
                    foreach (var cmesh in collisionMeshes)
                    {
                        if (cmesh != null)
                            polyMesh.CollisionConvexHull.Add(cmesh.ToZENTANORMesh());
                    }
                }
                else if (vhacdParameters != null)
                {
                    // VHACD path: pass the result straight through.
                    CollisionHullBuilder.Build(polyMesh.Meshes, vhacdParameters, out var hulls);
                    polyMesh.CollisionConvexHull.AddRange(hulls);
                }
                else
                {
                    // Automatic path: tolerance hull.
                    hullResult = ToleranceHullBuilder.Build(polyMesh.Meshes, 5f, 64, 10.0, default(CancellationToken));
                    polyMesh.CollisionConvexHull.AddRange(hullResult.Hulls);
                }
            }
            catch (Exception)
            {
                // The collision hull is optional, so fall back to the mesh alone.
                return polyMesh;
            }
            return polyMesh;
        }

        /// <summary>
        /// The double-to-float conversions narrow precision; the two reverse conversions below
        /// widen back to double.
        /// </summary>
        public static Vector3 ToVector3(this Vector3d vec) => new Vector3((float)vec.X, (float)vec.Y, (float)vec.Z);
        public static Vector3 ToVector3(this Point3d pt) => new Vector3((float)pt.X, (float)pt.Y, (float)pt.Z);

        public static Vector3d ToVector3d(this Vector3 vec) => new Vector3d(vec.X, vec.Y, vec.Z);
        public static Point3d ToPoint3d(this Vector3 vec) => new Point3d(vec.X, vec.Y, vec.Z);
    }

}
