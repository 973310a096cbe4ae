using System;

namespace ZENTANOR.GH2.Static;

/// <summary>
/// The short identifier of a grasshopper component instance.
/// </summary>
/// <remarks>
/// Only the first segment of the GUID is kept.
/// </remarks>
internal static class ZentanorId
{
    /// <summary>
    /// Eight hex digits of the "N" format, the first segment of the GUID, enough to tell instances
    /// apart in a log line.
    /// </summary>
    internal const int Length = 8;

    internal static string Short(Guid instanceGuid) =>
        instanceGuid.ToString("N")[..Length];
}
