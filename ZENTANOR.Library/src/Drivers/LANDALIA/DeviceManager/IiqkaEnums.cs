/*
 * Enums that choose an authentication mode and report the current phase of an upload.
 */
namespace ZENTANOR.Library.Drivers.LANDALIA.DeviceManager;

public enum IiqkaAuthMode
{
    Auto,
    Kratos,
    Basic,
    SharedKey
}

public enum IiqkaUploadPhase
{
    Idle,
    Connecting,
    Authenticating,
    ResolvingInstance,
    WaitingForSpoc,
    CreatingDirectory,
    Uploading,
    Verifying,
    Analyzing,
    Done
}
