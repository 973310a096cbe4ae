/*
 * Preview helpers. BuildMeshDictionary places each robot tool's render meshes at the flange frame,
 * DrawFrames turns a matrix into three coloured axis lines, and FeatureEdges extracts outline and
 * crease edges from a mesh for drawing.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Converters;
using System;
using System.Collections.Generic;
using System.Drawing;
using Mesh = Rhino.Geometry.Mesh;
using Transform = Rhino.Geometry.Transform;

namespace ZENTANOR.GH.Methods
{
    /// <summary>
    /// Helpers for previewing robot tools and coordinate frames.
    /// </summary>
    public class VisualizationMethods
    {
        public static Dictionary<string, List<Mesh>> BuildMeshDictionary(IRobotProperties robot)
        {
            Dictionary<string, List<Mesh>> meshDictionary = new Dictionary<string, List<Mesh>>();
            // Key "0" always exists with an empty list. A tool whose key is also "0" makes Add
            // throw on the duplicate.
            meshDictionary.Add("0", new List<Mesh>());

            CoordinateSystem coordinateSystem = new CoordinateSystem(robot.FlangeCS);
            // Maps world XY onto the flange plane, so tool meshes given around the world origin
            // move into the flange frame. Tools without ToolGeometry get no entry.
            var transformationMatrix = Transform.PlaneToPlane(Plane.WorldXY, new Plane(coordinateSystem.Origin.ToPoint3d(), coordinateSystem.XAxis.ToVector3d(), coordinateSystem.YAxis.ToVector3d()));
            foreach (var toolKeyValue in robot.ToolDictionary)
            {
                if (toolKeyValue.Value.ToolGeometry != null)
                {

                    // ToRHMeshList builds new meshes, so transforming them in place leaves the
                    // tool's stored geometry unchanged.
                    var meshList = toolKeyValue.Value.ToolGeometry.ToRHMeshList();
                    for (int i = 0; i < meshList.Count; i++)
                        meshList[i].Transform(transformationMatrix);
                    meshDictionary.Add(toolKeyValue.Key, meshList);
                }
            }
            return meshDictionary;
        }

        /// <summary>
        /// Appends three lines and three colours in step, so index i in lines matches index i in
        /// colors: red for X, green for Y and blue for Z, each size long.
        /// </summary>
        public static void DrawFrames(System.Numerics.Matrix4x4 frame, float size, ref List<Polyline> lines, ref List<Color> colors)
        {
            var currentFrame = new CoordinateSystem(frame);
            var pln = currentFrame.ToPlane();
            Point3d origin = pln.Origin;
            Vector3d x = pln.XAxis;
            Vector3d y = pln.YAxis;
            Vector3d z = pln.ZAxis;
            lines.Add(new Polyline(new List<Point3d> { origin, origin + (x * size) }));
            colors.Add(Color.Red);
            lines.Add(new Polyline(new List<Point3d> { origin, origin + (y * size) }));
            colors.Add(Color.Green);
            lines.Add(new Polyline(new List<Point3d> { origin, origin + (z * size) }));
            colors.Add(Color.Blue);
        }

        /// <summary>
        /// Boundary and crease edges of a mesh: open edges plus edges whose adjacent
        /// faces meet at more than <paramref name="creaseAngleDegrees"/>. Edges next to
        /// degenerate faces are skipped. The input mesh is not modified.
        /// </summary>
        public static Line[] FeatureEdges(Mesh mesh, double creaseAngleDegrees)
        {
            using (Mesh work = mesh.DuplicateMesh())
            {
                Point3d[] vertices = work.Vertices.ToPoint3dArray();
                Vector3d[] faceNormals = new Vector3d[work.Faces.Count];
                for (int i = 0; i < faceNormals.Length; i++)
                {
                    MeshFace face = work.Faces[i];
                    // The diagonal cross product also covers triangles, whose D equals C:
                    // (C-A)x(C-B) equals (B-A)x(C-A), so the face's winding direction is kept.
                    Vector3d normal = Vector3d.CrossProduct(
                        vertices[face.C] - vertices[face.A],
                        vertices[face.D] - vertices[face.B]);
                    faceNormals[i] = normal.Unitize() ? normal : Vector3d.Zero;
                }

                double creaseDot = Math.Cos(RhinoMath.ToRadians(creaseAngleDegrees));
                MeshTopologyEdgeList edges = work.TopologyEdges;
                List<Line> feature = new List<Line>();

                for (int i = 0; i < edges.Count; i++)
                {
                    // An edge with no connected face is skipped. A boundary edge with one face, or
                    // an edge with three or more faces, stays a feature because isFeature starts
                    // true.
                    int[] connected = edges.GetConnectedFaces(i, out bool[] reversed);
                    if (connected.Length == 0)
                    {
                        continue;
                    }
                    bool isFeature = true;
                    if (connected.Length == 2)
                    {
                        Vector3d na = faceNormals[connected[0]];
                        Vector3d nb = faceNormals[connected[1]];
                        // Two faces running along the edge in the same direction have
                        // inconsistent winding, so one normal is flipped before comparing.
                        if (reversed[0] == reversed[1])
                        {
                            nb = -nb;
                        }
                        // A dot product below the crease cosine means a larger angle. With a 30
                        // degree crease, creaseDot is about 0.866, and faces bent 45 degrees give
                        // about 0.707, so the edge is kept. A zero normal on either side rules out
                        // a two-face edge.
                        isFeature = !na.IsZero && !nb.IsZero && (na * nb) < creaseDot;
                    }
                    if (isFeature)
                    {
                        feature.Add(edges.EdgeLine(i));
                    }
                }
                return feature.ToArray();
            }
        }
    }
}
