/*
 * Connects to a robot controller over HTTPS and builds its file, RAPID, motion, subscription and
 * panel services on one shared HttpClient that uses digest authentication. It forwards the motion
 * service's state updates as its own RobotUpdated event. A run stops any previous run, switches
 * the motors on and uploads the module. It then loads the module and resets the program pointer
 * while holding mastership, and finally starts execution. The run completes when the subscription
 * reports Stopped after some other state has been seen. Most public calls require a successful
 * ConnectAsync first.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZENTANOR.Core.Data;
using ZENTANOR.Library.Drivers.ABB.RWS.Internal;
using ZENTANOR.Library.Drivers.ABB.RWS.Models;
using ZENTANOR.Library.Drivers.ABB.RWS.Services;

namespace ZENTANOR.Library.Drivers.ABB.RWS;

public sealed class RwsClient : IAsyncDisposable
{
    /// <summary>
    /// Caps the stop request, the stop of a previous run and the motors-on request at ten seconds
    /// each; exceeding it raises a TimeoutException.
    /// </summary>
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(10);

    private HttpClient? _http;
    private Uri? _baseUri;
    private FileService? _fileService;
    private RapidService? _rapidService;
    private MotionService? _motionService;
    private SubscriptionService? _subscriptionService;
    private PanelService? _panelService;

    /// <summary>
    /// Exists only while a run is active; cancelling it also cancels the linked token of an
    /// in-flight RunRapidAsync.
    /// </summary>
    private CancellationTokenSource? _rapidCts;
    /// <summary>
    /// Null when no run is pending, in which case WaitForExecutionCompletedAsync returns an already
    /// completed task.
    /// </summary>
    private TaskCompletionSource<bool>? _executionCompletedTcs;
    /// <summary>
    /// Cleared at each run start so that a Stopped state left over from before the program began
    /// cannot complete the new wait.
    /// </summary>
    private volatile bool _executionSeenRunning;

    /// <summary>
    /// Becomes true only when a mechanical unit is known and the subscription has started.
    /// </summary>
    public bool IsConnected;
    private bool _disposed;

    public event EventHandler<RWSRobotState>? RobotUpdated;

    public async Task ConnectAsync(string host, string username = "Admin", string password = "robotics", TimeSpan? pollInterval = null, string tool = "tool0", string wobj = "wobj0", string coordinate = "Wobj", string? mechunit = null, string task = "T_ROB1", CancellationToken ct = default)
    {
        if (IsConnected) throw new InvalidOperationException("Already connected. Call DisconnectAsync first.");

        TimeSpan interval = pollInterval ?? TimeSpan.FromMilliseconds(500);
        // Passed to the subscription service together with the digest handler, so both schemes are
        // available to it.
        string basicToken = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
        var digestHandler = new DigestAuthHandler(username, password);

        _baseUri = new Uri("https://" + host);
        _http = new HttpClient(digestHandler) { BaseAddress = _baseUri, Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/hal+json;v=2.0");

        try
        {
            _fileService = new FileService(_http, _baseUri);
            _rapidService = new RapidService(_http, _baseUri, task);
            // With no mechunit given, "ROB_1" serves only until detection below replaces it.
            _motionService = new MotionService(_http, _baseUri, _rapidService, mechunit ?? "ROB_1", interval, tool, wobj, coordinate);
            _subscriptionService = new SubscriptionService(_http, _baseUri, basicToken, digestHandler);
            _panelService = new PanelService(_http, _baseUri);

            string? resolvedMechunit = mechunit;
            // If detection finds nothing, the method returns without error, but IsConnected stays
            // false and the services stay assigned.
            if (mechunit == null)
            {
                string? detected = await _motionService.GetFirstMechunitAsync(ct);
                if (detected != null)
                {
                    _motionService.SetMechunit(detected);
                    resolvedMechunit = detected;
                }
            }

            if (resolvedMechunit != null)
            {
                // Handlers are attached before StartAsync so that execution-state changes arriving
                // right after the subscription starts are not missed.
                _motionService.RobotUpdated += OnRobotUpdated;
                _subscriptionService.ExecutionStateChanged += OnExecutionStateChanged;
                await _subscriptionService.StartAsync(ct);
                _motionService.Start();
                IsConnected = true;
            }
        }
        catch
        {
            // Any failure, cancellation included, unhooks and disposes the services and clears
            // every field, so a later ConnectAsync starts from scratch; the original exception is
            // rethrown.
            if (_motionService != null)
                _motionService.RobotUpdated -= OnRobotUpdated;
            if (_subscriptionService != null)
            {
                _subscriptionService.ExecutionStateChanged -= OnExecutionStateChanged;
                try { await _subscriptionService.DisposeAsync(); } catch { }
            }
            if (_motionService != null)
            {
                try { await _motionService.DisposeAsync(); } catch { }
            }
            _http?.Dispose();
            _http = null;
            _baseUri = null;
            _fileService = null;
            _rapidService = null;
            _motionService = null;
            _subscriptionService = null;
            _panelService = null;
            IsConnected = false;
            throw;
        }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        if (!IsConnected) return;
        // Runs before IsConnected is cleared, because StopRapidAsync sends the stop request only
        // while connected.
        try { await StopRapidAsync(ct); } catch { }
        IsConnected = false;
        if (_panelService != null)
        {
            try { await _panelService.MotorsOffAsync(ct); } catch { }
        }
        // The services are stopped here but disposed only in DisposeAsync.
        if (_subscriptionService != null) await _subscriptionService.StopAsync();
        if (_motionService != null) await _motionService.StopAsync();
        _http?.Dispose();
        _http = null;
    }

    /// <summary>Uploads the module, loads it and resets the program pointer under mastership, then starts
    /// execution.</summary>
    public async Task RunRapidAsync(string rapidContent, string moduleName, CancellationToken ct = default)
    {
        EnsureConnected();

        // Cancels the previous run's token and its completion wait before fresh run state is
        // created.
        await StopRapidAsync(ct).WaitAsync(OperationTimeout);
        _rapidCts = new CancellationTokenSource();
        // Reset before start so that the controller's current Stopped state does not complete this
        // run's wait.
        _executionSeenRunning = false;
        _executionCompletedTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Either the caller's token or a later StopRapidAsync aborts the remaining steps of this
        // call.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _rapidCts.Token);
        CancellationToken runCt = linked.Token;

        // bounded, so an ignored motors-on request cannot block the call indefinitely
        await _panelService!.MotorsOnAsync(runCt).WaitAsync(OperationTimeout);

        // For example, "Weld" becomes "Weld.modx", while "Weld.MODX" is kept as it is because the
        // comparison ignores case.
        string fileName = moduleName.EndsWith(".modx", StringComparison.OrdinalIgnoreCase) ? moduleName : moduleName + ".modx";

        byte[] content = Encoding.UTF8.GetBytes(rapidContent);
        await _fileService!.UploadBytesAsync(content, fileName, runCt);

        // Mastership is held only for load and reset, and await using releases it even when one of
        // them throws; execution starts after the release.
        await using (await AcquireMastershipAsync(runCt))
        {
            await _rapidService!.LoadModuleAsync(fileName, runCt);
            await _rapidService.ResetProgramPointerAsync(runCt);
        }

        await _rapidService.StartExecutionAsync(runCt);
    }

    /// <summary>Stops the controller's program. The linked cancellation token of a program currently in
    /// <see cref="RunRapidAsync"/> is cancelled regardless.</summary>
    /// <param name="ct">Bounds the stop call itself.</param>
    public async Task StopRapidAsync(CancellationToken ct = default)
    {
        if (_rapidCts != null)
        {
            // Cancels the linked token of a RunRapidAsync still uploading or loading.
            await _rapidCts.CancelAsync();
            _rapidCts.Dispose();
            _rapidCts = null;
        }

        if (_rapidService != null && IsConnected)
        {
            try { await _rapidService.StopExecutionAsync(ct).WaitAsync(OperationTimeout); }
            // a timeout reaches the caller; any other failure of the stop request is ignored
            catch (TimeoutException) { throw; }
            catch { }
        }

        // Anyone awaiting the previous run's completion sees a cancelled task rather than waiting
        // forever.
        _executionCompletedTcs?.TrySetCanceled(ct);
        _executionCompletedTcs = null;
    }

    public Task WaitForExecutionCompletedAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        // A local snapshot, since StopRapidAsync or RunRapidAsync may replace the field while the
        // caller waits.
        var tcs = _executionCompletedTcs;
        if (tcs == null) return Task.CompletedTask;

        // Cancelling ct cancels the shared task itself, so every waiter of this run sees it
        // cancelled, not just this caller.
        var registration = ct.Register(() => tcs.TrySetCanceled(ct));
        // Frees the token registration once the task ends in any way.
        _ = tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        return tcs.Task;
    }

    public Task<ExecutionState> GetExecutionStateAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        return _rapidService!.GetExecutionStateAsync(ct);
    }

    public Task SetSpeedRatioAsync(int percent, CancellationToken ct = default)
    {
        EnsureConnected();
        return _panelService!.SetSpeedRatioAsync(percent, ct);
    }

    /// <summary>Sets the controller's program pointer back to Main, so a program executed afterwards starts
    /// from there.</summary>
    public Task ResetProgramPointerAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        return _rapidService!.ResetProgramPointerAsync(ct);
    }

    public void SetTool(string tool)
    {
        EnsureConnected();
        _motionService!.SetTool(tool);
    }

    public void SetWobj(string wobj)
    {
        EnsureConnected();
        _motionService!.SetWobj(wobj);
    }

    public void SetCoordinate(string coordinate)
    {
        EnsureConnected();
        _motionService!.SetCoordinate(coordinate);
    }

    /// <summary>
    /// Requests RAPID mastership; disposing the returned scope releases it again.
    /// A refused request is logged and throws an <see cref="RwsException"/>.
    /// </summary>
    private async Task<IAsyncDisposable> AcquireMastershipAsync(CancellationToken ct)
    {
        // The request carries an empty form body; any non-success status is treated as refusal.
        var uri = RawUriHelper.Build(_baseUri!, "/rw/mastership/request");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Content = RawUriHelper.FormContent("");
        using var response = await _http!.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(ct);
            Logging.WriteLine($"RWS mastership request failed (HTTP {(int)response.StatusCode}): {body}. " +
                "The controller is likely in manual mode — switch to auto mode on the FlexPendant.", "");
            throw new RwsException(response.StatusCode, body,
                $"Request mastership failed with HTTP {(int)response.StatusCode}.");
        }

        // The scope gets CancellationToken.None so that the release is still sent after the run
        // token has been cancelled.
        return new MastershipScope(this, CancellationToken.None);
    }

    private async Task ReleaseMastershipAsync(CancellationToken ct)
    {
        var uri = RawUriHelper.Build(_baseUri!, "/rw/mastership/release");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Content = RawUriHelper.FormContent("");
        // The release response is not inspected; a failed release does not throw here.
        await _http!.SendAsync(request, ct);
    }

    private void OnRobotUpdated(object? sender, RWSRobotState state)
    {
        // Re-raised with this client as sender, so subscribers never see the inner motion service.
        RobotUpdated?.Invoke(this, state);
    }

    private void OnExecutionStateChanged(object? sender, ExecutionState state)
    {
        // The first Stopped after the run has been seen executing completes the wait; earlier Stopped
        // events are ignored, and later ones find the task already completed.
        if (state != ExecutionState.Stopped) _executionSeenRunning = true;
        else if (_executionSeenRunning) _executionCompletedTcs?.TrySetResult(true);
    }

    private void EnsureConnected()
    {
        if (!IsConnected) throw new InvalidOperationException("Not connected. Call ConnectAsync first.");
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;

        // Disconnect first, so the program is stopped and the motors are switched off before the
        // services are disposed.
        if (IsConnected) await DisconnectAsync();

        if (_subscriptionService != null) await _subscriptionService.DisposeAsync();
        if (_motionService != null) await _motionService.DisposeAsync();
        _http?.Dispose();
    }

    private sealed class MastershipScope : IAsyncDisposable
    {
        private readonly RwsClient _client;
        private readonly CancellationToken _ct;
        /// <summary>
        /// Makes a repeated DisposeAsync a no-op, so mastership is released at most once per scope.
        /// </summary>
        private bool _released;

        public MastershipScope(RwsClient client, CancellationToken ct)
        {
            _client = client;
            _ct = ct;
        }

        public async ValueTask DisposeAsync()
        {
            if (_released) return;
            _released = true;
            await _client.ReleaseMastershipAsync(_ct);
        }
    }
}
