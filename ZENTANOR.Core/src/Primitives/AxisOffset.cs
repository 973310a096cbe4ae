/*
 * Pairs per-axis offset values with per-axis multipliers and a flag telling whether the offset
 * applies.
 */
namespace ZENTANOR.Core.Primitives
{
    public struct AxisOffset
    {
        public float[] NumericOffsets;
        public float[] OffsetMultipliers;
        public bool Active;

        /// <summary>
        /// Runs only for an explicit new AxisOffset(); default(AxisOffset) leaves both arrays null.
        /// </summary>
        public AxisOffset()
        {
            NumericOffsets = Array.Empty<float>();
            OffsetMultipliers = Array.Empty<float>();
            Active = false;
        }

        public AxisOffset(float[] numericOffsets, float[] offsetMultipliers)
        {
            // Keeps the caller's arrays by reference.
            NumericOffsets = numericOffsets;
            OffsetMultipliers = offsetMultipliers;
            Active = true;
        }
    }
}
