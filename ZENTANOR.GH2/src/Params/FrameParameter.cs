using Grasshopper2.Parameters;
using GrasshopperIO;
using ZENTANOR.Core.Primitives;
using Grasshopper2.UI;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// Contains a cartesian frame for ZENTANOR. Allows for preparation of a task payload.
/// </summary>
[GrasshopperIO.IoId("f6afaa3f-187b-4241-ab7c-7b33a0031fb2")]
public sealed class FrameParameter : Parameter<CartesianPosition>
{
    /// <summary>
    /// Create a new empty instance of <see cref="FrameParameter"/>.
    /// </summary>
    public FrameParameter() : base(new Nomen("ZENTANOR Cartesian Frame", "Contains a Cartesian frame for ZENTANOR", "Params", "ZENTANOR"),
        Access.Item) { }

    /// <summary>
    /// Create a new instance of <see cref="FrameParameter"/> using the specified IO reader.
    /// </summary>
    /// <param name="reader">The IO reader to deserialize the object from.</param>
    public FrameParameter(IReader reader) : base(reader) { }
}
