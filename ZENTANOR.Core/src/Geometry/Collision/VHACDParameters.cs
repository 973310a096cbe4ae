namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>V-HACD decomposition parameters.</summary>
public sealed class VHACDParameters
{
    /// <summary>Maximum number of convex hulls.</summary>
    public uint MaxConvexHulls { get; set; } = 10;

    /// <summary>Voxel grid resolution.</summary>
    public uint Resolution { get; set; } = 10000;

    /// <summary>Minimum volume percent error.</summary>
    public float MinimumVolumePercentErrorAllowed { get; set; } = 1.0f;

    /// <summary>Maximum recursion depth.</summary>
    public uint MaxRecursionDepth { get; set; } = 8;

    /// <summary>Whether to use shrink wrap.</summary>
    public bool ShrinkWrap { get; set; } = true;

    /// <summary>Voxel fill mode.</summary>
    public FillMode FillMode { get; set; } = FillMode.FloodFill;

    /// <summary>Maximum vertices per convex hull.</summary>
    public uint MaxNumVerticesPerConvexHull { get; set; } = 128;

    /// <summary>Whether to use async mode.</summary>
    public bool AsyncACD { get; set; } = true;

    /// <summary>Minimum edge length for splitting.</summary>
    public uint MinEdgeLength { get; set; } = 6;

    /// <summary>Whether to find best split plane.</summary>
    public bool FindBestPlane { get; set; } = true;

    /// <summary>Callback for progress updates.</summary>
    public IVHACDCallback? Callback { get; set; }

    /// <summary>Logger for diagnostic messages.</summary>
    public IVHACDLogger? Logger { get; set; }

    /// <summary>
    /// Creates parameters scaled by a quality factor between 0 and 1.
    /// </summary>
    public static VHACDParameters FromQuality(double quality)
    {
        // Values outside 0 to 1 are clamped, so quality 2 acts as 1.
        quality = Math.Clamp(quality, 0.0, 1.0);

        // Quality 0.5 gives resolution 80000, 15 hulls and 128 vertices; quality 1 gives 150000,
        // 20 and 192.
        return new VHACDParameters
        {
            Resolution = (uint)(10000 + quality * 140000),
            MaxConvexHulls = (uint)(10 + quality * 10),
            MaxNumVerticesPerConvexHull = (uint)(64 + quality * 128),
        };
    }
}
