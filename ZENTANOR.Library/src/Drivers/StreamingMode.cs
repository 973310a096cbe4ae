namespace ZENTANOR.Library.Drivers;

/// <summary>
/// Streaming mode preference of the target controller.
/// </summary>
public enum StreamingMode
{
    /// <summary>
    /// Aborting is value 0, so it is the default of an unset field.
    /// </summary>
    Aborting,
    Queue,
    Servoing
}
