using Grasshopper2.Parameters;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using Grasshopper2.UI;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// Contains a tool for ZENTANOR. Allows for preparation of a task payload.
/// </summary>
[GrasshopperIO.IoId("93d1c94a-c93e-4221-afe8-08114054b2e2")]
public sealed class ToolParameter : Parameter<Tool>
{
    /// <summary>
    /// Create a new empty instance of <see cref="ToolParameter"/>.
    /// </summary>
    public ToolParameter() : base(new Nomen("ZENTANOR Tool", "Contains a tool for ZENTANOR", "Params", "ZENTANOR"),
        Access.Item) { }

    /// <summary>
    /// Create a new instance of <see cref="ToolParameter"/> using the specified IO reader.
    /// </summary>
    /// <param name="reader">The IO reader to deserialize the object from.</param>
    public ToolParameter(IReader reader) : base(reader) { }
}
