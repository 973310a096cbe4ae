/*
 * Positional record holding one upload's state: progress flag, phase, bytes sent of total bytes,
 * file name, optional start and completion times, and the last result.
 */
using System;

namespace ZENTANOR.Library.Drivers.LANDALIA.DeviceManager;

public sealed record IiqkaUploadStatus(
    bool InProgress,
    IiqkaUploadPhase Phase,
    long BytesSent,
    long TotalBytes,
    string FileName,
    DateTime? StartedUtc,
    DateTime? CompletedUtc,
    IiqkaUploadResult LastResult);
