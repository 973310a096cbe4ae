using Grasshopper2.Parameters;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using Grasshopper2.UI;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// Contains the result of a ZENTANOR simulation.
/// </summary>
[GrasshopperIO.IoId("98c384d7-0859-4eff-af56-2c6ca56cfb1e")]
public sealed class SimulationResultParameter : Parameter<SimulationResult>
{
    /// <summary>
    /// Create a new empty instance of <see cref="SimulationResultParameter"/>.
    /// </summary>
    public SimulationResultParameter() : base(new Nomen("ZENTANOR Simulation Result", "Contains the result of a ZENTANOR simulation", "Params", "ZENTANOR"),
        Access.Item) { }

    /// <summary>
    /// Create a new instance of <see cref="SimulationResultParameter"/> using the specified IO reader.
    /// </summary>
    /// <param name="reader">The IO reader to deserialize the object from.</param>
    public SimulationResultParameter(IReader reader) : base(reader) { }
}
