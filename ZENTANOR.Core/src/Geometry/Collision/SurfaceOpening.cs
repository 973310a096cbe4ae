using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>An opening in the surface, and the targets daylight is looked for at through it.</summary>
internal sealed class SurfaceOpening
{
    public Vector3 Center;
    /// <summary>
    /// Extent is stored here and not read in the code shown.
    /// </summary>
    public float Extent;
    public Vector3[] Targets = System.Array.Empty<Vector3>();
}
