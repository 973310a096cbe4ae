using Google.Protobuf;

namespace ZENTANOR.Library.Drivers.LANDALIA;

/// <summary>Streaming mode preference for MxAutomation; mirrors the members of the generic <see cref="StreamingMode"/>.</summary>
public enum MxaStreamingMode
{
    /// <summary>
    /// Keep these names and this order identical to StreamingMode so the two map one-to-one.
    /// </summary>
    Aborting,
    Queue,
    Servoing
}
