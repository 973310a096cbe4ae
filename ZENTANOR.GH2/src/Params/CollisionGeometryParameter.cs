using Grasshopper2.Parameters;
using GrasshopperIO;
using ZENTANOR.Core.Geometry;
using Grasshopper2.UI;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// Contains convex collision geometry for ZENTANOR.
/// </summary>
[GrasshopperIO.IoId("cca3c902-ea0c-4531-95e9-2a9b0f22c912")]
public sealed class CollisionGeometryParameter : Parameter<PolyMesh>
{
    /// <summary>
    /// Create a new empty instance of <see cref="CollisionGeometryParameter"/>.
    /// </summary>
    public CollisionGeometryParameter() : base(new Nomen("ZENTANOR Collision Geometry", "Contains convex collision geometry for ZENTANOR", "Params", "ZENTANOR"),
        Access.Item) { }

    /// <summary>
    /// Create a new instance of <see cref="CollisionGeometryParameter"/> using the specified IO reader.
    /// </summary>
    /// <param name="reader">The IO reader to deserialize the object from.</param>
    public CollisionGeometryParameter(IReader reader) : base(reader) { }
}
