/*
 * Immutable records describing one upload: the request (target address, remote folder, file name,
 * code text and optional extra files), per-phase progress in bytes sent, the final outcome, and a
 * remote instance's identifier, name and location.
 */
using ZENTANOR.Core.Classes;

namespace ZENTANOR.Library.Drivers.LANDALIA.DeviceManager;

public sealed record IiqkaUploadRequest
{
    public required string Address { get; init; }
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string Instance { get; init; } = "";
    public required string RemoteFolder { get; init; }
    public required string FileName { get; init; }
    public required string Code { get; init; }
    /// <summary>
    /// Defaults to an empty list, so byte totals can sum over it without a null check.
    /// </summary>
    public IReadOnlyList<ProgramFile> AdditionalFiles { get; init; } = Array.Empty<ProgramFile>();
    public IiqkaAuthMode AuthMode { get; init; } = IiqkaAuthMode.SharedKey;
    public bool SkipAnalysis { get; init; }
}

public sealed record IiqkaUploadProgress(IiqkaUploadPhase Phase, long BytesSent, long TotalBytes);

public sealed record IiqkaUploadResult
{
    public bool Success { get; init; }
    public long BytesSent { get; init; }
    public string RemotePath { get; init; } = "";
    public string InstanceId { get; init; } = "";
    public string? Warning { get; init; }
    public string? Error { get; init; }
}

public sealed record IiqkaInstanceInfo(string Identifier, string Name, string Location);
