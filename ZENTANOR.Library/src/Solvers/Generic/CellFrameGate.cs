namespace ZENTANOR.Library.Solvers.Generic;

/// <summary>What to subtract from the authored cell mesh before/while baking the broad swept model.</summary>
public enum CellFrameGate
{
    /// <summary>Bake everything; no filtering.</summary>
    None,
    /// <summary>Filter the cell by its mesh bounds.</summary>
    Meshes,
    /// <summary>Filter the cell by its hull geometry.</summary>
    Hulls
}
