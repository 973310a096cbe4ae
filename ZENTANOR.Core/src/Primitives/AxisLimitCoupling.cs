/*
 * Models limits where one axis's allowed range depends on another axis's current value. Effective
 * narrows a rectangular [min, max] for one axis given the other axes' values, and Violates checks
 * whether the current values break any coupling. Both treat a null coupling array or value array
 * as no coupling, and both skip couplings whose reference index lies outside the value array.
 */
namespace ZENTANOR.Core.Primitives
{
    /// Dependent-axis coupling: constrains a dependent axis by the
    /// sum `axes[Dependent] + Coefficient * axes[Reference]`, which must stay
    /// within [SumMin, SumMax].
    public struct AxisLimitCoupling
    {
        public int DependentAxis;
        public int ReferenceAxis;
        public float Coefficient;
        public float SumMin;
        public float SumMax;

        public AxisLimitCoupling(int dependentAxis, int referenceAxis, float coefficient, float sumMin, float sumMax)
        {
            DependentAxis = dependentAxis;
            ReferenceAxis = referenceAxis;
            Coefficient = coefficient;
            SumMin = sumMin;
            SumMax = sumMax;
        }
    }

    public static class AxisLimits
    {
        /// <summary>
        /// A matching coupling can only raise Min or lower Max, so the result is the rectangle
        /// intersected with every coupling band. Example: coefficient 1, sum range [−90, 90] and
        /// reference value 30 give the band [−120, 60]; with rect [−100, 100] the result is [−100,
        /// 60]. If the bands do not overlap, Min ends above Max.
        /// </summary>
        public static (float Min, float Max) Effective(AxisLimitCoupling[]? couplings, int axisIndex, float[]? axisValues, float rectMin, float rectMax)
        {
            if (couplings == null || axisValues == null)
                return (rectMin, rectMax);
            for (int i = 0; i < couplings.Length; i++)
            {
                int reference = couplings[i].ReferenceAxis;
                // axisIndex is only compared here and never used to index, so it needs no range
                // check.
                if (couplings[i].DependentAxis != axisIndex || reference < 0 || reference >= axisValues.Length)
                    continue;
                float contribution = couplings[i].Coefficient * axisValues[reference];
                float lowerBound = couplings[i].SumMin - contribution;
                float upperBound = couplings[i].SumMax - contribution;
                if (lowerBound > rectMin)
                    rectMin = lowerBound;
                if (upperBound < rectMax)
                    rectMax = upperBound;
            }
            return (rectMin, rectMax);
        }

        public static bool Violates(AxisLimitCoupling[]? couplings, int axisIndex, float[]? axisValues)
        {
            if (couplings == null || axisValues == null)
                return false;
            // Unlike Effective, this method reads axisValues[axisIndex], so an out-of-range index
            // is reported as no violation.
            if (axisIndex < 0 || axisIndex >= axisValues.Length)
                return false;
            for (int i = 0; i < couplings.Length; i++)
            {
                int reference = couplings[i].ReferenceAxis;
                if (couplings[i].DependentAxis != axisIndex || reference < 0 || reference >= axisValues.Length)
                    continue;
                float dependentValue = axisValues[axisIndex] + couplings[i].Coefficient * axisValues[reference];
                // Bounds are inclusive, and the method returns at the first broken coupling.
                if (dependentValue < couplings[i].SumMin || dependentValue > couplings[i].SumMax)
                    return true;
            }
            return false;
        }
    }
}
