namespace ZENTANOR.Core.Primitives.Enums
{
    /// <summary>
    /// Set external axes type
    /// </summary>
    public enum ExternalAxisType
    {
        /// <summary>
        /// Linear types come first, then rotary ones; keep new entries at the end.
        /// </summary>
        LinearRail,
        LinearDouble,
        LinearTriple,
        RotarySingle,
        /// <summary> Rotary table with 2 degrees of freedom. </summary>
        RotaryDouble,
        /// <summary> Combination of rotating device and a linear rail. </summary>
        AGV
    }
}
