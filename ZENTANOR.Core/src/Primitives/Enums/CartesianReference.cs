namespace ZENTANOR.Core.Primitives.Enums
{
    /// <summary>
    /// Setting for cartesian reference (Absolute, Relative, Parent)
    /// </summary>
    public enum CartesianReference
    {
        /// <summary>
        /// Order is used as integer values; keep new entries at the end.
        /// </summary>
        Absolute,
        Relative,
        Parent
    }
}
