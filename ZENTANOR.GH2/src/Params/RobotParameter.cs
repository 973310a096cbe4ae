using Grasshopper2.Parameters;
using GrasshopperIO;
using ZENTANOR.Core.Interfaces;
using Grasshopper2.UI;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// Contains a robot for ZENTANOR. Allows for preparation of a task payload.
/// </summary>
[GrasshopperIO.IoId("0fd4aad8-8c53-4220-b777-002268ca71a7")]
public sealed class RobotParameter : Parameter<IRobotProperties>
{
    /// <summary>
    /// Create a new empty instance of <see cref="RobotParameter"/>.
    /// </summary>
    public RobotParameter() : base(new Nomen("ZENTANOR Robot", "Contains a robot for ZENTANOR", "Params", "ZENTANOR"),
        Access.Item) { }

    /// <summary>
    /// Create a new instance of <see cref="RobotParameter"/> using the specified IO reader.
    /// </summary>
    /// <param name="reader">The IO reader to deserialize the object from.</param>
    public RobotParameter(IReader reader) : base(reader) { }
}
