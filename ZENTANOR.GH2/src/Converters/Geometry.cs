using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using Mesh = Rhino.Geometry.Mesh;
using Transform = Rhino.Geometry.Transform;

namespace ZENTANOR.GH2.Converters
{
    /// <summary>
    /// Type safe Geometry Converters for all ZENTANOR geometry and mesh types.
    /// </summary>
    public static class Geometry
    {
        /// <summary>
        /// Crease angle used when rebuilding display normals; edges sharper than this stay hard.
        /// </summary>
        public const double DisplayCreaseAngleDegrees = 20.0;

        /// <summary>
        /// Share of the sampled corners whose vertex normal must match the face normal for a
        /// mesh to count as carrying faceted normals.
        /// </summary>
        private const double FacetedCornerShare = 0.35;

        /// <summary>
        /// Converts a RhinoCommon <see cref="Plane"/> to a ZENTANOR <see cref="CoordinateSystem"/> (Origin + X/Y axes).
        /// </summary>
        public static CoordinateSystem ToCS(this Plane pln)
        {
            return new CoordinateSystem(pln.Origin.ToVector3(),
           pln.XAxis.ToVector3(),
           pln.YAxis.ToVector3(), true);
        }

        /// <summary>
        /// Converts a ZENTANOR <see cref="CoordinateSystem"/> to a RhinoCommon <see cref="Plane"/>.
        /// </summary>
        public static Plane ToPlane(this CoordinateSystem cs)
        {
            return new Plane(cs.Origin.ToPoint3d(),
           cs.XAxis.ToVector3d(),
           cs.YAxis.ToVector3d());
        }

        /// <summary>
        /// Copies a <see cref="System.Numerics.Matrix4x4"/> element by element into a RhinoCommon <see cref="Transform"/>.
        /// </summary>
        public static Transform ToTransform(this System.Numerics.Matrix4x4 matrix)
        {
            return new()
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

        /// <summary>
        /// Converts a single RhinoCommon <see cref="Mesh"/> to a ZENTANOR <see cref="ZENTANOR.Core.Geometry.Mesh"/>.
        /// </summary>
        public static ZENTANOR.Core.Geometry.Mesh ToZENTANORMesh(this Mesh rhMesh)
        {
            var unit = new ZENTANOR.Core.Geometry.Mesh();
            unit.Vertices.Capacity = rhMesh.Vertices.Count;
            unit.Faces.Capacity = rhMesh.Faces.Count;
            unit.Normals.Capacity = rhMesh.Normals.Count;

            foreach (var vert in rhMesh.Vertices)
            {
                unit.Vertices.Add(new(vert.X, vert.Y, vert.Z));
            }
            foreach (var face in rhMesh.Faces)
            {
                unit.Faces.Add(new(face.A, face.B, face.C, face.D));
            }
            foreach (var normal in rhMesh.Normals)
            {
                unit.Normals.Add(new(normal.X, normal.Y, normal.Z));
            }

            // Prototype Alpha allows for only one color to be set per mesh.
            if (rhMesh.VertexColors.Count > 0)
            {
                // The first vertex colour stands for the whole mesh, stored as (A, R, G, B) in X,
                // Y, Z, W; ToRHMeshList reads it back in the same order.
                unit.Color = new System.Numerics.Vector4(rhMesh.VertexColors[0].A, rhMesh.VertexColors[0].R, rhMesh.VertexColors[0].G, rhMesh.VertexColors[0].B);
            }
            else
            {
                // The default colour is opaque (alpha 255) with R, G and B all 155.
                unit.Color = new System.Numerics.Vector4(255, 155, 155, 155);
            }
            return unit;
        }

        /// <summary>
        /// Converts an entire ZENTANOR <see cref="ZENTANOR.Core.Geometry.PolyMesh"/> (LowPoly) to a RhinoCommon <see cref="List{Mesh}"/>.
        /// </summary>
        public static List<Mesh> ToRHMeshList(this PolyMesh polyMesh)
        {
            var rhMeshes = new List<Mesh>();
            var meshes = polyMesh.Meshes;
            foreach (var mesh in meshes)
            {
                var unit = new Mesh();
                foreach (var vert in mesh.Vertices)
                {
                    unit.Vertices.Add(vert.X, vert.Y, vert.Z);
                }
                foreach (var face in mesh.Faces)
                {
                    // Face indices are stored as floats; a triangle repeats its third index in W,
                    // which Rhino's AddFace accepts as a triangle.
                    unit.Faces.AddFace((int)face.X, (int)face.Y, (int)face.Z, (int)face.W);
                }

                // A mesh with faceted normals gets smoothed normals rebuilt for display;
                // any other mesh keeps its stored normals.
                if (HasFacetedNormals(mesh))
                {
                    // Stored normals are dropped in this branch; SmoothForDisplay rebuilds them
                    // and may weld or unweld vertices, so the vertex count can differ from the
                    // source mesh.
                    SmoothForDisplay(unit);
                }
                else
                {
                    foreach (var normal in mesh.Normals)
                    {
                        unit.Normals.Add(normal.X, normal.Y, normal.Z);
                    }
                }

                // Takes the colour in the (A, R, G, B) order written by ToZENTANORMesh; the single
                // colour is added for the first vertex only.
                unit.VertexColors.Add(System.Drawing.Color.FromArgb((int)mesh.Color.X, (int)mesh.Color.Y, (int)mesh.Color.Z, (int)mesh.Color.W));
                rhMeshes.Add(unit);
            }
            return rhMeshes;
        }

        /// <summary>
        /// Whether a mesh carries faceted (per-face) normals rather than smoothed vertex normals.
        /// </summary>
        /// <remarks>
        /// A normal count that differs from the vertex count always counts as faceted.
        ///
        /// Otherwise each face's normal is recomputed from its corners. A corner is sampled when a
        /// neighbouring face sharing its position bends away from the face by more than a slight
        /// angle but less than a sharp one. The mesh counts as faceted when there are at least 50
        /// samples and at least <see cref="FacetedCornerShare"/> of them carry a vertex normal
        /// parallel to their face normal.
        /// </remarks>
        public static bool HasFacetedNormals(ZENTANOR.Core.Geometry.Mesh mesh)
        {
            var vertices = mesh.Vertices;
            var normals = mesh.Normals;
            // A mismatched count, including a mesh with no normals, counts as faceted without
            // sampling.
            if (normals.Count != vertices.Count) return true;

            var faceNormals = new System.Numerics.Vector3[mesh.Faces.Count];
            // Faces are grouped by exact vertex position rather than index, so faces meeting at
            // coincident but unshared vertices still count as neighbours.
            var fansByVertex = new Dictionary<System.Numerics.Vector3, List<int>>();
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var corners = FaceCorners(mesh.Faces[i]);
                faceNormals[i] = FaceNormal(vertices, corners);
                foreach (var corner in corners)
                {
                    if (!fansByVertex.TryGetValue(vertices[corner], out var fan))
                        fansByVertex[vertices[corner]] = fan = [];
                    fan.Add(i);
                }
            }

            // cos 2° ≈ 0.99939. A corner is sampled when its sharpest neighbour bends more than 2°
            // (dot at or below this value).
            float creaseCos = MathF.Cos(2 * (float)Math.PI / 180f);  // neighbours within 2° count as coplanar
            // cos 20° ≈ 0.9397. Neighbours bending more than 20° are real creases, where even
            // smooth normals may look faceted, so they are left out.
            float apartCos = MathF.Cos((float)Math.PI / 180f * 20);  // neighbours beyond 20° are ignored
            // cos 0.5° ≈ 0.99996; a near-exact match of the vertex normal to the face normal.
            float parallelCos = MathF.Cos(0.5f * (float)Math.PI / 180f); // a vertex normal within 0.5° of the face normal counts as parallel

            int samples = 0;
            int parallel = 0;
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                if (faceNormals[i] == System.Numerics.Vector3.Zero) continue; // degenerate faces are skipped
                foreach (var corner in FaceCorners(mesh.Faces[i]))
                {
                    // Starts at 1 (no bend), so a corner with no neighbour in the 0–20° range
                    // stays above creaseCos and is not sampled.
                    float lowestDot = 1f;
                    foreach (var neighbour in fansByVertex[vertices[corner]])
                    {
                        if (neighbour == i || faceNormals[neighbour] == System.Numerics.Vector3.Zero) continue;
                        float dot = System.Numerics.Vector3.Dot(faceNormals[i], faceNormals[neighbour]);
                        if (dot >= apartCos) lowestDot = MathF.Min(lowestDot, dot);
                    }
                    if (lowestDot > creaseCos) continue; // no neighbour bends between the two thresholds
                    samples++;
                    float length = normals[corner].Length();
                    // Zero-length vertex normals are sampled but never count as parallel.
                    if (length > 0 && System.Numerics.Vector3.Dot(normals[corner] / length, faceNormals[i]) >= parallelCos) parallel++;
                }
            }

            // Example: 200 samples need at least 70 parallel (0.35 × 200). Meshes with fewer than
            // 50 samples always keep their stored normals.
            return samples >= 50 && parallel >= FacetedCornerShare * samples;
        }

        /// <summary>
        /// The corners of a triangle or a quad, wound around the face. A triangle stores its
        /// corner twice (<c>W == Z</c>), so anything past three is a genuine quad.
        /// </summary>
        private static int[] FaceCorners(System.Numerics.Vector4 face)
        {
            // A genuine quad whose W happens to equal Z would be read as a triangle.
            return face.W == face.Z
                ? [(int)face.X, (int)face.Y, (int)face.Z]
                : [(int)face.X, (int)face.Y, (int)face.Z, (int)face.W];
        }

        private static System.Numerics.Vector3 FaceNormal(List<System.Numerics.Vector3> vertices, int[] corners)
        {
            var n = corners.Length == 3
                ? System.Numerics.Vector3.Cross(
                    vertices[corners[1]] - vertices[corners[0]],
                    vertices[corners[2]] - vertices[corners[0]])
                : System.Numerics.Vector3.Cross(
                    vertices[corners[2]] - vertices[corners[0]],
                    vertices[corners[3]] - vertices[corners[1]]);
            float length = n.Length();
            // Faces whose cross product length is 1e-12 or less return zero, which callers treat
            // as degenerate.
            return length > 1e-12f ? n / length : System.Numerics.Vector3.Zero;
        }

        /// <summary>
        /// Rebuilds smoothed display normals: vertices weld, normals compute per face, edges
        /// sharper than <see cref="DisplayCreaseAngleDegrees"/> unweld, and every surviving vertex
        /// takes the angle-weighted average of its incident face normals.
        /// </summary>
        /// <param name="mesh">
        /// A mesh whose leftover triangle-split vertices already coincide; welded in place.
        /// </param>
        public static void SmoothForDisplay(Mesh mesh)
        {
            // Stored normals are cleared first so that the weld and unweld steps recompute them
            // rather than carrying stale values.
            mesh.Normals.Clear();
            // Combine identical vertices before computing normals and unwelding creases.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.FaceNormals.ComputeFaceNormals();
            // Splits vertices along edges sharper than 20° so each side keeps its own normal;
            // ComputeNormals then fills the new vertices, which the weighted pass overwrites.
            mesh.Unweld(Rhino.RhinoMath.ToRadians(DisplayCreaseAngleDegrees), true);
            mesh.Normals.ComputeNormals();

            var sums = new Vector3d[mesh.Vertices.Count];
            var ring = new int[4];
            var corners = new Point3d[4];
            foreach (var face in mesh.Faces)
            {
                int n = face.IsQuad ? 4 : 3;
                ring[0] = face.A;
                ring[1] = face.B;
                ring[2] = face.C;
                ring[3] = face.D;
                for (int k = 0; k < n; k++) corners[k] = mesh.Vertices[ring[k]];

                var faceNorm = face.IsQuad
                    ? Vector3d.CrossProduct(corners[2] - corners[0], corners[3] - corners[1])
                    : Vector3d.CrossProduct(corners[1] - corners[0], corners[2] - corners[0]);
                // Uses the same diagonal normal for quads as HasFacetedNormals, so non-planar
                // quads are averaged consistently.
                if (!faceNorm.Unitize()) continue; // degenerate face contributes nothing

                for (int k = 0; k < n; k++)
                {
                    var prev = corners[(k + n - 1) % n] - corners[k];
                    var next = corners[(k + 1) % n] - corners[k];
                    // A zero-length edge has no defined corner angle, so that corner adds nothing.
                    if (prev.IsTiny() || next.IsTiny()) continue;
                    // Weighting each face normal by its corner angle stops subdivided faces from
                    // pulling the average; a right-angle corner adds about 1.571 times the normal.
                    sums[ring[k]] += faceNorm * Vector3d.VectorAngle(next, prev);
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                // A vertex with no usable contribution keeps the normal from ComputeNormals.
                if (sums[i].Unitize()) mesh.Normals.SetNormal(i, sums[i]);
            }
        }

        /// <summary>
        /// Converts an entire ZENTANOR <see cref="ZENTANOR.Core.Geometry.PolyMesh"/> collision LowPoly list to a RhinoCommon <see cref="List{Mesh}"/>.
        /// </summary>
        public static List<Mesh> ToRHCollisionMeshList(this PolyMesh polyMesh)
        {
            var rhMeshes = new List<Mesh>();
            var meshes = polyMesh.CollisionConvexHull;
            foreach (var mesh in meshes)
            {
                var unit = new Mesh();
                foreach (var vert in mesh.Vertices)
                {
                    unit.Vertices.Add(vert.X, vert.Y, vert.Z);
                }
                foreach (var face in mesh.Faces)
                {
                    unit.Faces.AddFace((int)face.X, (int)face.Y, (int)face.Z, (int)face.W);
                }
                foreach (var normal in mesh.Normals)
                {
                    unit.Normals.Add(normal.X, normal.Y, normal.Z);
                }
                unit.VertexColors.Add(System.Drawing.Color.FromArgb((int)mesh.Color.X, (int)mesh.Color.Y, (int)mesh.Color.Z, (int)mesh.Color.W));
                // The hull is welded at a 0.01 angle (Weld takes radians) and its normals unified
                // after loading, so stored hull normals do not decide display shading.
                unit.Weld(0.01);
                unit.UnifyNormals();
                rhMeshes.Add(unit);
            }
            return rhMeshes;

        }

        /// <summary>
        /// Converts a list of RhinoCommon <see cref="Mesh"/> to a ZENTANOR <see cref="ZENTANOR.Core.Geometry.PolyMesh"/>.
        /// </summary>
        /// <param name="rhMeshes">Visual LowPoly meshes.</param>
        /// <param name="collisionMeshes">
        /// Optional collision hulls, passed through as they are. Null or empty builds hulls from
        /// the visual meshes instead.
        /// </param>
        /// <param name="vhacdParameters">
        /// When set (and no <paramref name="collisionMeshes"/>) a convex decomposition is built
        /// with these parameters; otherwise one tolerance hull wraps the whole geometry.
        /// </param>
        public static PolyMesh ToPolyMesh(this List<Mesh> rhMeshes, List<Mesh> collisionMeshes = null, VHACDParameters vhacdParameters = null)
            => ToPolyMesh(rhMeshes, collisionMeshes, vhacdParameters, out _);

        /// <summary>
        /// Converts a list of RhinoCommon <see cref="Mesh"/> to a ZENTANOR <see cref="ZENTANOR.Core.Geometry.PolyMesh"/>,
        /// also returning the result of the tolerance hull built when neither
        /// <paramref name="collisionMeshes"/> nor <paramref name="vhacdParameters"/> is given;
        /// otherwise <paramref name="hullResult"/> stays null.
        /// </summary>
        public static PolyMesh ToPolyMesh(this List<Mesh> rhMeshes, List<Mesh> collisionMeshes, VHACDParameters vhacdParameters, out ToleranceHullResult hullResult)
        {
            hullResult = null;
            var plyMesh = new PolyMesh();
            foreach (var unit in rhMeshes)
            {
                if (unit == null) continue;
                plyMesh.Meshes.Add(unit.ToZENTANORMesh());
            }
            try
            {
                // An empty list is treated like null, so the hull is built from the visual meshes
                // instead.
                if (collisionMeshes is { Count: > 0 })
                {
                    foreach (var hull in collisionMeshes)
                    {
                        if (hull == null) continue;
                        plyMesh.CollisionConvexHull.Add(hull.ToZENTANORMesh());
                    }
                }
                else if (vhacdParameters != null)
                {
                    // Build a convex decomposition of the geometry meshes.
                    List<ZENTANOR.Core.Geometry.Mesh> hulls = null;
                    // Hull building uses the ZENTANOR copies of the visual meshes just added, so null
                    // inputs skipped above are left out of it.
                    CollisionHullBuilder.Build(plyMesh.Meshes, vhacdParameters, out hulls);
                    plyMesh.CollisionConvexHull.AddRange(hulls);
                }
                else
                {
                    // Default: one tolerance-based hull wrapping the whole geometry.
                    hullResult = ToleranceHullBuilder.Build(plyMesh.Meshes, 5f, 64, 10, CancellationToken.None);
                    plyMesh.CollisionConvexHull.AddRange(hullResult.Hulls);
                }
            }
            catch (Exception)
            {
                return plyMesh;
            }
            return plyMesh;
        }

        /// <summary>
        /// Converts a RhinoCommon <see cref="Vector3d"/> (3D) to a ZENTANOR <see cref="System.Numerics.Vector3"/> (3D).
        /// </summary>
        public static System.Numerics.Vector3 ToVector3(this Vector3d vec)
        {
            return new([(float)vec.X, (float)vec.Y, (float)vec.Z]);
        }

        /// <summary>
        /// Converts a RhinoCommon <see cref="Point3d"/> (3D) to a ZENTANOR <see cref="System.Numerics.Vector3"/> (3D).
        /// </summary>
        public static System.Numerics.Vector3 ToVector3(this Point3d pt)
        {
            return new([(float)pt.X, (float)pt.Y, (float)pt.Z]);
        }



        /// <summary>
        /// Converts a ZENTANOR <see cref="System.Numerics.Vector3"/> (3D) to a RhinoCommon <see cref="Vector3d"/> (3D).
        /// </summary>
        public static Vector3d ToVector3d(this System.Numerics.Vector3 vec)
        {
            return new(vec.X, vec.Y, vec.Z);
        }

        /// <summary>
        /// Converts a ZENTANOR <see cref="System.Numerics.Vector3"/> (3D) to a RhinoCommon <see cref="Point3d"/> (3D).
        /// </summary>
        public static Point3d ToPoint3d(this System.Numerics.Vector3 vec)
        {
            return new(vec.X, vec.Y, vec.Z);
        }
    }
}
