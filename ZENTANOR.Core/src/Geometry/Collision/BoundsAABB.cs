using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>An axis-aligned box, as the hull decomposition measures and compares its parts.</summary>
internal struct BoundsAABB
{
    public Vector3 Min;
    public Vector3 Max;

    public BoundsAABB(Vector3 min, Vector3 max)
    {
        Min = min;
        Max = max;
    }

    /// <summary>
    /// The box around the points, as <see cref="BoundingBox.FromPoints(Vector3[])"/> gives it: with
    /// no points it stays inverted (Min at float.MaxValue), so it meets no other box.
    /// </summary>
    public BoundsAABB(Vector3[] points)
    {
        BoundingBox box = BoundingBox.FromPoints(points);
        Min = box.Minimum;
        Max = box.Maximum;
    }

    public readonly Vector3 GetSize() => Max - Min;

    /// <summary>Whether the boxes overlap; boxes that only touch count as overlapping.</summary>
    public readonly bool Intersects(BoundsAABB other) =>
        Min.X <= other.Max.X && other.Min.X <= Max.X &&
        Min.Y <= other.Max.Y && other.Min.Y <= Max.Y &&
        Min.Z <= other.Max.Z && other.Min.Z <= Max.Z;

    /// <summary>The box grown by the same distance on every side.</summary>
    public readonly BoundsAABB Inflate(float amount) =>
        new(Min - new Vector3(amount), Max + new Vector3(amount));

    public readonly BoundsAABB Union(BoundsAABB other) =>
        new(Vector3.Min(Min, other.Min), Vector3.Max(Max, other.Max));

    public readonly float Volume()
    {
        var size = GetSize();
        return size.X * size.Y * size.Z;
    }
}
