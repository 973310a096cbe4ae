using System;
using System.Collections.Generic;
using System.Buffers;
using System.Numerics;
using System.Runtime.InteropServices;

namespace ZENTANOR.Core.Geometry
{
    /// <summary>
    /// A class that represents an axis aligned bounding box.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BoundingBox
    {
        /// <summary>
        /// This is the minimum of the Axis Aligned Bounding Box volume.
        /// </summary>
        public Vector3 Minimum;

        /// <summary>
        /// This is the maximum of the Axis Aligned Bounding Box volume.
        /// </summary>
        public Vector3 Maximum;

        /// <summary>
        /// Initializes a new instance of the <see cref="BoundingBox"/> class.
        /// </summary>
        /// <param name="minimum">The minimum of the Axis Align Bounding Box volume.</param>
        /// <param name="maximum">The maximum of the Axis Align Bounding Box volume.</param>
        public BoundingBox(Vector3 minimum, Vector3 maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        /// <summary>
        /// Creates an <see cref="BoundingBox"/> from an array of <see cref="System.Numerics.Vector3"/>.
        /// </summary>
        /// <param name="points">An array of <see cref="System.Numerics.Vector3"/> to create from.</param>
        /// <returns>An <see cref="BoundingBox"/> containing the points.</returns>
        /// <exception cref="ArgumentNullException">The argument <paramref name="points"/> must not be null.</exception>
        public static BoundingBox FromPoints(Vector3[] points)
        {
            if (points == null)
            {
                throw new ArgumentNullException(nameof(points));
            }

            // Starting inverted lets the first point set both corners. With no points the box
            // stays inverted, with the minimum at float.MaxValue and the maximum at
            // float.MinValue. Merge with such a box returns the other box unchanged, it intersects
            // no ordinary box, and IsEmpty reports false.
            Vector3 min = new Vector3(float.MaxValue);
            Vector3 max = new Vector3(float.MinValue);
            for (int i = 0; i < points.Length; ++i)
            {
                min = Vector3.Min(min, points[i]);
                max = Vector3.Max(max, points[i]);
            }

            return new BoundingBox(min, max);
        }

        /// <summary>
        /// Creates an <see cref="BoundingBox"/> from a list of <see cref="System.Numerics.Vector3"/>.
        /// </summary>
        /// <param name="points">A list of <see cref="System.Numerics.Vector3"/> to create from.</param>
        /// <returns>An <see cref="BoundingBox"/> containing the points.</returns>
        /// <exception cref="ArgumentNullException">The argument <paramref name="points"/> must not be null.</exception>
        public static BoundingBox FromPoints(List<Vector3> points)
        {
            if (points == null)
            {
                throw new ArgumentNullException(nameof(points));
            }

            // Same inverted start and empty-input result as the array overload.
            Vector3 min = new Vector3(float.MaxValue);
            Vector3 max = new Vector3(float.MinValue);
            for (int i = 0; i < points.Count; ++i)
            {
                min = Vector3.Min(min, points[i]);
                max = Vector3.Max(max, points[i]);
            }

            return new BoundingBox(min, max);
        }

        /// <summary>
        /// This method checks if one bounding box intersect with another.
        /// </summary>
        /// <param name="box1">The first box.</param>
        /// <param name="box2">The second box.</param>
        /// <returns>true if the boxes intersect; otherwise, false.</returns>
        public static bool BoxIntersectsBox(BoundingBox box1, BoundingBox box2)
        {
            // Boxes are disjoint only if they are separated on some axis. The comparisons are
            // strict, so boxes that just touch count as intersecting.
            if (box1.Minimum.X > box2.Maximum.X || box2.Minimum.X > box1.Maximum.X)
            {
                return false;
            }
            if (box1.Minimum.Y > box2.Maximum.Y || box2.Minimum.Y > box1.Maximum.Y)
            {
                return false;
            }
            if (box1.Minimum.Z > box2.Maximum.Z || box2.Minimum.Z > box1.Maximum.Z)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method creates a new axis align bounding box from the merge two bounding boxes.
        /// </summary>
        /// <param name="value1">The first bounding box.</param>
        /// <param name="value2">The second bounding box.</param>
        /// <returns>The <see cref="BoundingBox"/> that contains both boxes.</returns>
        public static BoundingBox Merge(BoundingBox value1, BoundingBox value2)
        {
            BoundingBox result;
            result.Minimum = Vector3.Min(value1.Minimum, value2.Minimum);
            result.Maximum = Vector3.Max(value1.Maximum, value2.Maximum);
            return result;
        }

        /// <summary>
        /// Transforms a local-space axis-aligned box into a (generally rotated) world-space box and
        /// returns its new conservative axis-aligned wrap. Implements Ericson's center/half-extent method
        /// (RTCD §4.4.7) — the world half-extent on each axis is the sum of the absolute values of the
        /// rotation matrix columns times the corresponding local half-extent.
        /// </summary>
        /// <param name="local">Local-space axis-aligned bounding box.</param>
        /// <param name="xform">Forward 4x4 transform from local space to world space.</param>
        /// <returns>The world-space bounding box (axis-aligned, conservatively wrapping the rotated local box).</returns>
        public static BoundingBox TransformAABB(BoundingBox local, Matrix4x4 xform)
        {
            Vector3 localHalfExtent = (local.Maximum - local.Minimum) * 0.5f;
            Vector3 localCenter = (local.Minimum + local.Maximum) * 0.5f;
            // Translation in M41 to M43 moves only the center; rotation and scale in the upper 3x3
            // set the extent.
            Vector3 worldCenter = Vector3.Transform(localCenter, xform);
            // Example: local box (0,0,0) to (2,4,0) turned 90° about Z (M12 = 1, M21 = -1). Its
            // center (1,2,0) maps to (-2,1,0) and its half extent (1,2,0) becomes (2,1,0), giving
            // (-4,0,0) to (0,2,0).
            Vector3 worldHalfExtent = new Vector3(
                MathF.Abs(xform.M11) * localHalfExtent.X + MathF.Abs(xform.M21) * localHalfExtent.Y + MathF.Abs(xform.M31) * localHalfExtent.Z,
                MathF.Abs(xform.M12) * localHalfExtent.X + MathF.Abs(xform.M22) * localHalfExtent.Y + MathF.Abs(xform.M32) * localHalfExtent.Z,
                MathF.Abs(xform.M13) * localHalfExtent.X + MathF.Abs(xform.M23) * localHalfExtent.Y + MathF.Abs(xform.M33) * localHalfExtent.Z);
            // For a 90° turn the wrap is tight; at other angles it is larger than the rotated box.
            return new BoundingBox(worldCenter - worldHalfExtent, worldCenter + worldHalfExtent);
        }

        /// <summary>
        /// This method tests to see if an AABB is empty.
        /// </summary>
        /// <returns>Returns true if the box is empty, otherwise false.</returns>
        public bool IsEmpty()
        {
            // True only when Minimum equals Maximum exactly, as for a box built from a single
            // point. A box flat on one or two axes is not empty.
            return Minimum - Maximum == new Vector3(0f);
        }
    }
}
