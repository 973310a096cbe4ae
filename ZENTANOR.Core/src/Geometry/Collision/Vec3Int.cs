using System.Runtime.InteropServices;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>
/// A cell position in a voxel grid. Unsigned, so a difference of a smaller minus a larger
/// coordinate wraps around; callers check the order first.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vec3Int
{
    public uint X;
    public uint Y;
    public uint Z;

    public Vec3Int(uint value)
    {
        X = value;
        Y = value;
        Z = value;
    }

    public Vec3Int(uint x, uint y, uint z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>The coordinate along axis 0 (X), 1 (Y) or 2 (Z).</summary>
    public readonly uint this[int axis] => axis switch { 0 => X, 1 => Y, _ => Z };

    /// <summary>Whether every coordinate is at least the other's.</summary>
    public readonly bool CWiseAllGE(Vec3Int other) => X >= other.X && Y >= other.Y && Z >= other.Z;

    /// <summary>Whether every coordinate is at most the other's.</summary>
    public readonly bool CWiseAllLE(Vec3Int other) => X <= other.X && Y <= other.Y && Z <= other.Z;

    public readonly Vec3Int CWiseMin(Vec3Int other) =>
        new(Math.Min(X, other.X), Math.Min(Y, other.Y), Math.Min(Z, other.Z));

    public readonly Vec3Int CWiseMax(Vec3Int other) =>
        new(Math.Max(X, other.X), Math.Max(Y, other.Y), Math.Max(Z, other.Z));

    public static Vec3Int operator -(Vec3Int a, Vec3Int b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}
