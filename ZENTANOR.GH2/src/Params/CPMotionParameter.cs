using Grasshopper2.Parameters;
using GrasshopperIO;
using ZENTANOR.Core.Interfaces;
using Grasshopper2.UI;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// Contains a CP motion for ZENTANOR. Allows for preparation of a task payload.
/// </summary>
[GrasshopperIO.IoId("7d3fe864-746b-4804-aef2-14d2b19d8e19")]
public sealed class CPMotionParameter : Parameter<IMotion>
{
    /// <summary>
    /// Create a new empty instance of <see cref="CPMotionParameter"/>.
    /// </summary>
    public CPMotionParameter() : base(new Nomen("ZENTANOR CP Motion", "Contains a CP motion for ZENTANOR", "Params", "ZENTANOR"),
        Access.Item) { }

    /// <summary>
    /// Create a new instance of <see cref="CPMotionParameter"/> using the specified IO reader.
    /// </summary>
    /// <param name="reader">The IO reader to deserialize the object from.</param>
    public CPMotionParameter(IReader reader) : base(reader) { }
}
