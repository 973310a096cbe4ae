using Grasshopper2.Parameters;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using Grasshopper2.UI;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// Contains a variable for ZENTANOR. Allows for preparation of a task payload.
/// </summary>
[GrasshopperIO.IoId("3b57be63-35f9-4c3c-8b89-c63a87b805e1")]
public sealed class VariableParameter : Parameter<Variable>
{
    /// <summary>
    /// Create a new empty instance of <see cref="VariableParameter"/>.
    /// </summary>
    public VariableParameter() : base(new Nomen("ZENTANOR Variable", "Contains a variable for ZENTANOR", "Params", "ZENTANOR"),
        Access.Item) { }

    /// <summary>
    /// Create a new instance of <see cref="VariableParameter"/> using the specified IO reader.
    /// </summary>
    /// <param name="reader">The IO reader to deserialize the object from.</param>
    public VariableParameter(IReader reader) : base(reader) { }
}
