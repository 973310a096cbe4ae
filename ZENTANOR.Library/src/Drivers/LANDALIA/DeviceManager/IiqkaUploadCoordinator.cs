/*
 * Runs uploads one at a time on a single background worker while callers can queue or cancel at
 * any moment. TryQueueUpload puts the request in a one-slot pending field under the lock and
 * starts a worker only if none is running. The worker empties that slot one attempt at a time.
 * Each attempt publishes fresh immutable Status snapshots, which StatusProgress replaces as the
 * uploader reports progress.
 */
using ZENTANOR.Core.Classes;
using System.Text;

namespace ZENTANOR.Library.Drivers.LANDALIA.DeviceManager;

public sealed class IiqkaUploadCoordinator : IDisposable
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private readonly object gate = new();
    private readonly CancellationTokenSource disposeCts = new();
    /// <summary>
    /// Holds one request only: queuing during an attempt overwrites any waiting request, so only
    /// the latest one runs next.
    /// </summary>
    private (IiqkaUploadRequest Request, TimeSpan Timeout)? pending;
    private CancellationTokenSource? attemptCts;
    private bool running;
    private bool disposed;
    public IiqkaUploadStatus Status { get; private set; } = new(false, IiqkaUploadPhase.Idle, 0, 0, "", null, null, null);

    public bool TryQueueUpload(IiqkaUploadRequest request, TimeSpan timeout)
    {
        lock (gate)
        {
            if (disposed) return false;
            pending = (request, timeout);
            // The running worker picks this request up after its current attempt finishes.
            if (running) return true;
            running = true;
        }
        _ = Task.Run(WorkerAsync);
        return true;
    }

    public void CancelCurrent()
    {
        CancellationTokenSource? cts;
        lock (gate) { pending = null; cts = attemptCts; }
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task WorkerAsync()
    {
        while (true)
        {
            IiqkaUploadRequest request; TimeSpan timeout;
            lock (gate)
            {
                // The worker clears running in the same lock as the empty check. A later
                // TryQueueUpload therefore starts a new worker, and an earlier one leaves its
                // request here for this worker to pick up.
                if (pending is null || disposed) { running = false; break; }
                (request, timeout) = pending.Value;
                pending = null;
            }
            await RunAttemptAsync(request, timeout).ConfigureAwait(false);
        }
    }

    private async Task RunAttemptAsync(IiqkaUploadRequest request, TimeSpan timeout)
    {
        var started = DateTime.UtcNow;
        // The total counts UTF-8 bytes, not characters: Code "ab" plus one extra file "é" gives 2
        // + 2 = 4.
        long total = Encoding.UTF8.GetByteCount(request.Code) + request.AdditionalFiles.Sum(f => Encoding.UTF8.GetByteCount(f.Content));
        Status = new IiqkaUploadStatus(true, IiqkaUploadPhase.Connecting, 0, total, request.FileName, started, null, Status.LastResult);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(disposeCts.Token);
        // Cancels on timeout, or on Dispose through the linked token, whichever comes first.
        cts.CancelAfter(timeout);
        lock (gate) attemptCts = cts;
        var progress = new StatusProgress(this, request.FileName, started, total);
        IiqkaUploadResult result;
        try { result = await IiqkaUploader.UploadAsync(request, progress, cts.Token).ConfigureAwait(false); }
        catch (Exception ex) { result = new IiqkaUploadResult { Success = false, Error = "Unexpected upload failure: " + ex.Message }; }
        finally { lock (gate) attemptCts = null; }
        // Failures and exceptions reach callers through LastResult.Error, not as thrown
        // exceptions.
        Status = new IiqkaUploadStatus(false, IiqkaUploadPhase.Idle, result.BytesSent, total, request.FileName, started, DateTime.UtcNow, result);
    }

    private sealed class StatusProgress(IiqkaUploadCoordinator owner, string fileName, DateTime started, long total) : IProgress<IiqkaUploadProgress>
    {
        public void Report(IiqkaUploadProgress value)
        {
            // A TotalBytes of zero or less keeps the total computed from the request.
            owner.Status = new IiqkaUploadStatus(true, value.Phase, value.BytesSent, value.TotalBytes > 0 ? value.TotalBytes : total,
                fileName, started, null, owner.Status.LastResult);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            pending = null;
        }
        try { disposeCts.Cancel(); } catch { }
    }
}
