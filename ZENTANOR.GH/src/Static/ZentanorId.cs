using System;

namespace ZENTANOR.GH.Static
{
    /// <summary>
    /// Derives the short identifier (first 8 hex chars of a Grasshopper component
    /// InstanceGuid).
    /// </summary>
    internal static class ZentanorId
    {
        internal const int Length = 8;

        /// <summary>
        /// The "N" format gives 32 lowercase hex digits without hyphens, so this keeps the first
        /// eight.
        /// </summary>
        internal static string Short(this Guid instanceGuid)
            => instanceGuid.ToString("N").Substring(0, Length);
    }
}
