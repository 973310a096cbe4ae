using Grasshopper2.Parameters;
using GrasshopperIO;
using ZENTANOR.Core.Interfaces;
using Grasshopper2.UI;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// Contains a PTP motion for ZENTANOR. Allows for preparation of a task payload.
/// </summary>
[GrasshopperIO.IoId("1308a9fd-663a-49a3-b11d-58a71b13dfe3")]
public sealed class PTPMotionParameter : Parameter<IMotion>
{
    /// <summary>
    /// Create a new empty instance of <see cref="PTPMotionParameter"/>.
    /// </summary>
    public PTPMotionParameter() : base(new Nomen("ZENTANOR PTP Motion", "Contains a PTP motion for ZENTANOR", "Params", "ZENTANOR"),
        Access.Item) { }

    /// <summary>
    /// Create a new instance of <see cref="PTPMotionParameter"/> using the specified IO reader.
    /// </summary>
    /// <param name="reader">The IO reader to deserialize the object from.</param>
    public PTPMotionParameter(IReader reader) : base(reader) { }
}
