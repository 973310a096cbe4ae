using ZENTANOR.Core;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.GH2.Converters;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Mesh = Rhino.Geometry.Mesh;
using Transform = Rhino.Geometry.Transform;

namespace ZENTANOR.GH2.Methods
{
    /// <summary>
    /// Requests a viewport paint, deferred to the next Rhino idle so a batch of requests
    /// (playback frames) collapses into one redraw.
    /// </summary>
    internal static class ViewportRedraw
    {
        /// <summary>
        /// 1 while an idle redraw is queued, 0 otherwise; it is touched only through Interlocked
        /// and Volatile so calls from any thread are safe.
        /// </summary>
        private static int pending;

        public static void Request()
        {
            // Only the call that flips pending from 0 to 1 subscribes, so repeated requests before
            // the next idle add no extra handlers.
            if (Interlocked.Exchange(ref pending, 1) == 1) return;
            // The Idle subscription is marshalled to the UI thread because requests may come from
            // worker threads.
            RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.Idle += RedrawWhenIdle));
        }

        /// <summary>
        /// Detaches itself before repainting, so each request redraws once.
        /// </summary>
        private static void RedrawWhenIdle(object sender, EventArgs e)
        {
            // Unsubscribing and clearing the flag before redrawing lets a request made during the
            // redraw queue a fresh one instead of being lost.
            RhinoApp.Idle -= RedrawWhenIdle;
            Volatile.Write(ref pending, 0);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }

    /// <summary>
    /// Methods used by <c>ZENTANOR.PlaybackSimulation</c>
    /// </summary>
    public class VisualizationMethods
    {
        /// <summary>
        /// Builds the per-robot display-mesh dictionary: each tool's geometry is converted to
        /// Rhino meshes, moved onto the robot's flange plane and stored under the tool's key.
        /// The key "0" starts with an empty list.
        /// </summary>
        public static Dictionary<string, List<Mesh>> BuildMeshDictionary(Core.Interfaces.IRobotProperties robot) // The Interface robot contains the properties we need for the mesh dictionary, including the FlangeCS.
        {
            // Key "0" always exists, even with no tools; a tool whose key is also "0" would make
            // Add throw.
            var meshDict = new Dictionary<string, List<Mesh>> { { "0", [] } };
            // Get the robot's flange coordinate system (local to world).
            CoordinateSystem flange = new CoordinateSystem(robot.FlangeCS);
            // Maps world XY onto the flange plane, so tool geometry authored around the world
            // origin lands on the flange.
            Transform flangeTransform = Transform.PlaneToPlane(Plane.WorldXY, new Plane(flange.Origin.ToPoint3d(), flange.XAxis.ToVector3d(), flange.YAxis.ToVector3d()));
            foreach (var tool in robot.ToolDictionary)
            {
                // Tools without geometry are skipped.
                if (tool.Value.ToolGeometry == null)
                    continue;

                // A fresh mesh list is built on every call, so transforming it in place does not
                // touch the tool's stored geometry.
                var unit = tool.Value.ToolGeometry.ToRHMeshList();
                for (int i = 0; i < unit.Count; i++)
                {
                    // Transform the tool meshes to flange frame.
                    unit[i].Transform(flangeTransform);
                }

                // Register the tool's mesh list under its dictionary key.
                meshDict.Add(tool.Key, unit);
            }
            return meshDict;
        }

        /// <summary>
        /// Adds the X, Y and Z axes of the frame as lines starting at its origin.
        /// </summary>
        /// <param name="frame">Matrix of the frame to visualise.</param>
        /// <param name="size">Line length in world units.</param>
        /// <param name="lines">Accumulator for the X/Y/Z lines.</param>
        /// <param name="colors">X/Y/Z colors (red, green, blue) for <paramref name="lines"/>.</param>
        public static void DrawFrames(System.Numerics.Matrix4x4 frame,float size, ref List<Polyline> lines,ref List<System.Drawing.Color> colors)
        {
            // The lines and colors lists gain three entries each in X, Y, Z order, so index i of
            // one matches index i of the other.
            var pln = new CoordinateSystem(frame).ToPlane();
            var Origin = pln.Origin;
            var x = pln.XAxis;
            var y = pln.YAxis;
            var z = pln.ZAxis;

            lines.Add(new Polyline([Origin, Origin + x * size]));
            colors.Add(System.Drawing.Color.Red);
            lines.Add(new Polyline([Origin, Origin + y * size]));
            colors.Add(System.Drawing.Color.Green);
            lines.Add(new Polyline([Origin, Origin + z * size]));
            colors.Add(System.Drawing.Color.Blue);
        }

        /// <summary>
        /// Feature edges of the displayed (smoothed) mesh: open, non-manifold, and crease edges whose adjacent-face
        /// normals diverge by more than <paramref name="creaseAngleDegrees"/>. <paramref name="mesh"/> is the shared display mesh and is not modified.
        /// </summary>
        public static Line[] FeatureEdges(Mesh mesh, double creaseAngleDegrees)
        {
            // Works on a copy so the shared display mesh is never altered; the copy is disposed on
            // return.
            using var edged = mesh.DuplicateMesh();
            var vertices = edged.Vertices.ToPoint3dArray();
            var faceNormals = new Vector3d[edged.Faces.Count];
            for (int i = 0; i < faceNormals.Length; i++)
            {
                var face = edged.Faces[i];
                // Diagonal cross product (C−A)×(D−B); for a triangle D equals C, so it reduces to
                // (C−A)×(C−B), which keeps the triangle's normal direction.
                var normal = Vector3d.CrossProduct(vertices[face.C] - vertices[face.A], vertices[face.D] - vertices[face.B]);
                faceNormals[i] = normal.Unitize() ? normal : Vector3d.Zero; // a degenerate face has no reliable normal and counts as a hard edge
            }
            // A 20° crease gives cos ≈ 0.940; neighbouring normals with a dot product below this
            // mark a feature edge.
            double cosCrease = Math.Cos(RhinoMath.ToRadians(creaseAngleDegrees));
            var topology = edged.TopologyEdges;
            var lines = new List<Line>();
            for (int i = 0; i < topology.Count; i++)
            {
                var connected = topology.GetConnectedFaces(i, out bool[] orientations);
                // Edges with no faces are skipped.
                if (connected.Length == 0) continue;
                // Edges with one face (open) or three or more (non-manifold) are always kept; only
                // two-face edges are tested against the angle.
                bool isFeature = true;
                if (connected.Length == 2)
                {
                    var a = faceNormals[connected[0]];
                    var b = faceNormals[connected[1]];
                    // The faces of a consistently oriented mesh wind opposite ways around a shared edge, so their normals take opposite signs
                    if (orientations[0] == orientations[1]) b = -b;
                    // A zero normal on either side makes the edge a feature, because no angle can
                    // be measured.
                    isFeature = !a.IsZero && !b.IsZero && a * b < cosCrease;
                }
                if (isFeature) lines.Add(topology.EdgeLine(i));
            }
            return lines.ToArray();
        }
    }
}
