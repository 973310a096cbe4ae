using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives.Enums;
using GenericSolver = ZENTANOR.Library.Solvers.Generic.Solver;

namespace ZENTANOR.GH2.Methods;

/// <summary>
/// Maps an external-axis unit and its attached piece onto the solver's alarm buffer.
/// </summary>
internal static class ExternalAxisAlarms
{
    /// <summary>
    /// The buffer span owned by piece <paramref name="piece"/> of unit
    /// <paramref name="unit"/>: one slot for a rail's piece above zero, otherwise the
    /// unit's whole degree-of-freedom range. Empty for an unknown unit.
    /// </summary>
    public static AlarmSlots OfPiece(ExternalAxis[]? axes, int unit, int piece)
    {
        if (axes is null || unit < 0 || unit >= axes.Length)
            return default;
        // The unit's first slot comes from its position among all axes.
        int start = GenericSolver.GetValueSlot(axes, unit);
        int dofs = GenericSolver.GetDofCount(axes[unit].AxisType);
        // Piece k > 0 of a rail owns the k-th of the unit's slots, capped at its last.
        if (axes[unit].AxisType == ExternalAxisType.LinearRail && piece > 0)
            return new AlarmSlots(start + System.Math.Min(piece, dofs) - 1, 1);
        // Piece 0 and every non-rail piece cover the whole range of the unit.
        return new AlarmSlots(start, dofs);
    }
}

/// <summary>A window of the solver's alarm buffer, in buffer coordinates.</summary>
internal readonly struct AlarmSlots
{
    public readonly int First;
    public readonly int Count;

    public AlarmSlots(int first, int count)
    {
        First = first;
        Count = count;
    }

    public bool AnyIn(bool[]? alarm)
    {
        if (alarm is null) return false;
        // The end is clipped to the buffer length, so a window that runs past the buffer checks
        // only the slots that exist; a default window checks nothing.
        int end = System.Math.Min(First + Count, alarm.Length);
        for (int i = First; i < end; i++)
            if (alarm[i]) return true;
        return false;
    }
}
