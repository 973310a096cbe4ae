/*
 * Polls an RWS controller for one mechanical unit's joint angles and Cartesian pose, plus the
 * RAPID execution state, and combines them into one timestamped snapshot. Start launches a
 * background loop that calls GetRobotStateAsync, passes each result to RobotUpdated subscribers,
 * then waits the configured interval. StopAsync cancels the loop and clears the token source and
 * task so Start can run again. The mechunit, tool, work object and coordinate fields are read each
 * time a request URL is built, so the setters take effect on the next poll without a restart.
 * Failed requests or unreadable JSON for joints and pose yield null rather than an exception.
 */
using ZENTANOR.Library.Drivers.ABB.RWS.Internal;
using ZENTANOR.Library.Drivers.ABB.RWS.Models;
using System.Text.Json.Nodes;

namespace ZENTANOR.Library.Drivers.ABB.RWS.Services;

/// <summary>
/// Reads joint positions, Cartesian pose, and execution state from a robot via RWS,
/// running a background poll loop that raises <see cref="RobotUpdated"/> on every cycle.
/// </summary>
internal sealed class MotionService : IAsyncDisposable
{
    #region Private Members
    private readonly HttpClient _http;
    private readonly Uri        _base;
    private readonly RapidService _rapid;

    /// <summary>
    /// Not readonly, so SetMechunit can replace it while the loop runs.
    /// </summary>
    private string   _mechunit;
    private readonly TimeSpan _interval;

    private string _tool;
    private string _wobj;
    private string _coordinate;

    /// <summary>
    /// A non-null token source marks the loop as running; Start and StopAsync both use it as their
    /// guard and reset it together with _pollTask.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task?                    _pollTask;
    #endregion

    #region Event Members

    /// <summary>Fires each poll cycle with the latest <see cref="RWSRobotState"/>.</summary>
    public event System.EventHandler<RWSRobotState>? RobotUpdated;
    #endregion

    public MotionService(
        HttpClient    http,
        Uri           baseAddress,
        RapidService  rapid,
        string        mechunit,
        TimeSpan      interval,
        string        tool       = "tool0",
        string        wobj       = "wobj0",
        string        coordinate = "Wobj")
    {
        _http     = http;
        _base     = baseAddress;
        _rapid    = rapid;
        _mechunit = mechunit;
        _interval = interval;
        _tool     = tool;
        _wobj     = wobj;
        _coordinate = coordinate;
    }

    /// <summary>
    /// Plain field writes with no locking; the joint and pose requests each read the fields
    /// separately when they build their URLs.
    /// </summary>
    public void SetMechunit(string mechunit)   => _mechunit   = mechunit;
    public string                Mechunit                      => _mechunit;
    public void SetTool(string tool)           => _tool       = tool;
    public void SetWobj(string wobj)           => _wobj       = wobj;
    public void SetCoordinate(string coordinate) => _coordinate = coordinate;

    // -----------------------------------------------------------------------
    // Poll loop
    // -----------------------------------------------------------------------

    public void Start()
    {
        // A second Start is ignored while a loop exists, so only one poll loop runs per instance.
        if (_cts is not null) return;
        _cts      = new CancellationTokenSource();
        // The task is kept so StopAsync can wait for the loop to finish.
        _pollTask = RunPollLoopAsync(_cts.Token);
    }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        // Cancelling first lets both an in-flight HTTP request and the Task.Delay see the token.
        await _cts.CancelAsync();
        if (_pollTask is not null)
        {
            // Waits at most two seconds; after that the loop is abandoned and the token source is
            // disposed anyway. Cancellation and timeout are swallowed so a normal stop does not
            // throw.
            try { await _pollTask.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (OperationCanceledException) { }
            catch (TimeoutException) { }
        }
        _cts.Dispose();
        _cts      = null;
        _pollTask = null;
    }

    private async Task RunPollLoopAsync(CancellationToken ct)
    {
        // Each pass is one snapshot, one event and one delay, so the real period is request time
        // plus _interval, not a fixed rate.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var state = await GetRobotStateAsync(ct).ConfigureAwait(false);
                // Handlers run on the poll loop; an exception from a handler falls into the bare
                // catch below and polling carries on.
                RobotUpdated?.Invoke(this, state);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch
            {
                // Keep polling on transient errors.
            }

            // Cancelling during the delay exits at once instead of waiting out the full interval.
            try { await Task.Delay(_interval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    // -----------------------------------------------------------------------
    // Mechunit discovery
    // -----------------------------------------------------------------------

    /// <summary>
    /// Queries <c>/rw/motionsystem/mechunits</c> and returns the name of the first available mechunit,
    /// or <see langword="null"/> if none are found.
    /// </summary>
    public async Task<string?> GetFirstMechunitAsync(CancellationToken ct = default)
    {
        var url = RawUriHelper.Build(_base, "/rw/motionsystem/mechunits");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // An HTTP error is logged and turned into null; exceptions from SendAsync itself are not
        // caught and reach the caller.
        if (!response.IsSuccessStatusCode)
        {
            var errBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            ZENTANOR.Core.Data.Logging.WriteLine(
                $"RWS mechunit discovery failed (HTTP {(int)response.StatusCode}): {errBody}.");
            return null;
        }

        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            var root      = JsonNode.Parse(json);
            // Expects the list under _embedded.resources and takes the first entry's _title.
            // Missing keys give null through the ?. chain, and a wrong JSON shape throws and is
            // caught below.
            var resources = root?["_embedded"]?["resources"]?.AsArray();
            if (resources is null || resources.Count == 0)
                return null;

            return resources[0]?["_title"]?.GetValue<string>();
        }
        catch { return null; }
    }

    // -----------------------------------------------------------------------
    // State reads
    // -----------------------------------------------------------------------

    /// <summary>
    /// Returns the latest <see cref="RWSRobotState"/> by reading joint positions, Cartesian pose,
    /// and execution state in a single call using three concurrent requests.
    /// </summary>
    public async Task<RWSRobotState> GetRobotStateAsync(CancellationToken ct = default)
    {
        // Taken before any request starts, so it marks when the snapshot was requested, not when
        // the replies arrived.
        var timestamp   = System.DateTimeOffset.UtcNow;
        // All three calls start before any await, so the requests run concurrently.
        var jointTask   = GetJointTargetAsync(ct);
        var cartTask    = GetRobtargetAsync(ct);
        var execTask    = _rapid.GetExecutionStateAsync(ct);

        // If any task throws, WhenAll rethrows and the whole snapshot fails. A non-success joint
        // or pose reply gives null instead, so the snapshot can carry null Joints or Cartesian.
        await Task.WhenAll(jointTask, cartTask, execTask).ConfigureAwait(false);

        // Reading Result cannot block here because WhenAll has already completed every task.
        return new RWSRobotState
        {
            Timestamp      = timestamp,
            Joints         = jointTask.Result,
            Cartesian      = cartTask.Result,
            ExecutionState = execTask.Result
        };
    }

    private async Task<JointPosition?> GetJointTargetAsync(CancellationToken ct)
    {
        // The mechunit name is escaped, and json=1 asks for a JSON body for ParseJointTarget.
        var url = RawUriHelper.Build(_base, $"/rw/motionsystem/mechunits/{Uri.EscapeDataString(_mechunit)}/jointtarget?json=1");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return ParseJointTarget(json);
    }

    public async Task<CartesianPosition?> GetRobtargetAsync(CancellationToken ct = default)
    {
        // Each value is escaped. With the default values the query is
        // ?tool=tool0&wobj=wobj0&coordinate=Wobj&json=1.
        var path = $"/rw/motionsystem/mechunits/{Uri.EscapeDataString(_mechunit)}/robtarget" +
                   $"?tool={Uri.EscapeDataString(_tool)}&wobj={Uri.EscapeDataString(_wobj)}&coordinate={Uri.EscapeDataString(_coordinate)}" +
                   "&json=1";
        var url = RawUriHelper.Build(_base, path);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return ParseRobtarget(json);
    }

    // -----------------------------------------------------------------------
    // Parsers
    // -----------------------------------------------------------------------

    internal static JointPosition? ParseJointTarget(string json)
    {
        try
        {
            // Only the first element of the "state" array is read.
            var state = JsonNode.Parse(json)?["state"]?[0];
            if (state is null) return null;

            var externalAxes = new double[6];
            for (int i = 0; i < 6; i++)
            {
                // The key is built by character arithmetic: i=0 gives eax_a and i=5 gives eax_f. A
                // missing key becomes NaN directly. A value such as 9E9 becomes NaN under the
                // check below, while 45.0 is kept.
                double raw = state[$"eax_{(char)('a' + i)}"] is not null
                    ? GetDouble(state, $"eax_{(char)('a' + i)}")
                    : double.NaN;
                // Normalise the RWS "not configured" sentinel to NaN
                externalAxes[i] = Math.Abs(raw) >= 8.9e9 ? double.NaN : raw;
            }

            // Robot axes go through GetDouble, so a missing or unparsable value becomes 0.0, not
            // NaN as with external axes.
            return new JointPosition(
                J1: GetDouble(state, "rax_1"),
                J2: GetDouble(state, "rax_2"),
                J3: GetDouble(state, "rax_3"),
                J4: GetDouble(state, "rax_4"),
                J5: GetDouble(state, "rax_5"),
                J6: GetDouble(state, "rax_6"))
            { ExternalAxes = externalAxes };
        }
        catch { return null; }
    }

    internal static CartesianPosition? ParseRobtarget(string json)
    {
        try
        {
            var state = JsonNode.Parse(json)?["state"]?[0];
            if (state is null) return null;

            // Missing position or quaternion fields likewise become 0.0, so a partial reply still
            // yields a pose.
            return new CartesianPosition(
                X:  GetDouble(state, "x"),
                Y:  GetDouble(state, "y"),
                Z:  GetDouble(state, "z"),
                Q1: GetDouble(state, "q1"),
                Q2: GetDouble(state, "q2"),
                Q3: GetDouble(state, "q3"),
                Q4: GetDouble(state, "q4"));
        }
        catch { return null; }
    }

    // -----------------------------------------------------------------------
    // Helper
    // -----------------------------------------------------------------------

    private static double GetDouble(JsonNode? node, string key)
    {
        // A JSON number is read directly. A string is parsed with the invariant culture, so "12.5"
        // gives 12.5 on any locale. Anything else, such as a missing key, a bool or the string
        // "abc", gives 0.0.
        var val = node?[key];
        if (val is null) return 0.0;
        if (val.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            return val.GetValue<double>();
        if (val.GetValueKind() == System.Text.Json.JsonValueKind.String &&
            double.TryParse(val.GetValue<string>(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double d))
            return d;
        return 0.0;
    }

    /// <summary>
    /// Disposal only stops the poll loop; the HttpClient and RapidService passed in are left
    /// untouched.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();
}
