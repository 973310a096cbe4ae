using Grasshopper2.Parameters;
using GrasshopperIO;
using ZENTANOR.Core.Interfaces;
using Grasshopper2.UI;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// Contains a command for ZENTANOR. Allows for preparation of a task payload.
/// </summary>
[GrasshopperIO.IoId("2c80a759-7ec6-4bca-8a8c-55926d325558")]
public sealed class CommandParameter : Parameter<ICommand>
{
    /// <summary>
    /// Create a new empty instance of <see cref="CommandParameter"/>.
    /// </summary>
    public CommandParameter() : base(new Nomen("ZENTANOR Command", "Contains a command for ZENTANOR", "Params", "ZENTANOR"),
        Access.Item) { }

    /// <summary>
    /// Create a new instance of <see cref="CommandParameter"/> using the specified IO reader.
    /// </summary>
    /// <param name="reader">The IO reader to deserialize the object from.</param>
    public CommandParameter(IReader reader) : base(reader) { }
}
