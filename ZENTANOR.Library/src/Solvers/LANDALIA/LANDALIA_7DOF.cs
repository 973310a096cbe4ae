namespace ZENTANOR.Library.Solvers.LANDALIA;

/// <summary>
/// Seven-axis kinematic solver for LANDALIA robots.
/// </summary>
public class LANDALIA_7DOF : NEURA.NEURA_7DOF
{
    /// <inheritdoc />
    public override string Name { get; } = nameof(LANDALIA_7DOF);

    /// <inheritdoc />
    public override string VariablePrefix { get; } = "LANDALIA";
}
