namespace ZENTANOR.Core.Primitives.Enums
{
    /// <summary>
    /// Describes the different types that a <see cref="Variable"/> driver can be.
    /// </summary>
    public enum VariableType
    {
        /// <summary>
        /// Decides how State is parsed in GetStateString.
        /// </summary>
        Float,
        Integer,
        Bool,
        String
    }
}
