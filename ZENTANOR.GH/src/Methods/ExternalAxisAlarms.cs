using System;

namespace ZENTANOR.GH.Methods
{
	/// <summary>
	/// Which of a kinematic system's consolidated alarm flags belong to one part of an
	/// external axis, so blocks need not decode the layout of the flag array themselves.
	/// </summary>
	internal static class ExternalAxisAlarms
	{
		/// <summary>
		/// The flags reported for <paramref name="piece"/> of the external axis at
		/// <paramref name="unit"/> of the axis chain. The axis owns one flag per degree of
		/// freedom, starting at its value slot. For a custom two-DOF axis, a piece of 1 or more
		/// maps to a single flag within that range; otherwise all of the axis's flags are returned.
		/// An axis outside the chain yields an empty range.
		/// </summary>
		public static AlarmSlots OfPiece(ZENTANOR.Core.Classes.ExternalAxis[] axes, int unit, int piece)
		{
			// The default struct is First 0, Count 0, which AnyIn always reports as no alarm.
			if (axes is null || unit < 0 || unit >= axes.Length) return default;

			int value = ZENTANOR.Library.Solvers.Generic.Solver.GetValueSlot(axes, unit);
			int dofs = ZENTANOR.Library.Solvers.Generic.Solver.GetDofCount(axes[unit].AxisType);

			if (axes[unit].AxisType == ZENTANOR.Core.Primitives.Enums.ExternalAxisType.RotaryDouble && piece >= 1)
				return new AlarmSlots(value + Math.Min(piece, dofs) - 1, 1);

			return new AlarmSlots(value, dofs);
		}
	}

	/// <summary>
	/// One part's flags inside the consolidated alarm array: the next <see cref="Count"/>
	/// entries starting at <see cref="First"/>.
	/// </summary>
	internal readonly struct AlarmSlots
	{
		public readonly int First;
		public readonly int Count;

		public AlarmSlots(int first, int count)
		{
			First = first;
			Count = count;
		}

		/// <summary>Whether the alarm array contains an alarm among them.</summary>
		public bool AnyIn(bool[] alarm)
		{
			if (alarm is null) return false;

			// The end is clamped to the array length, so a range running past a short array reads
			// only the entries that exist.
			int end = Math.Min(First + Count, alarm.Length);

			for (int i = First; i < end; i++)
				if (alarm[i]) return true;

			return false;
		}
	}
}
