/*
 * Drives RAPID program control on an ABB controller through Robot Web Services: loading a module
 * into one task, resetting the program pointer, starting and stopping execution, and reading the
 * execution state. Each operation builds a URL from the shared base address and task name via
 * RawUriHelper and sends one or more requests through the injected HttpClient. Any non-success
 * status becomes an RwsException carrying the status code and response body. Loading first asks
 * for the task's module list and unloads a module of the same name before loading the new file.
 * The class keeps no state beyond its constructor values, so calls do not depend on each other.
 */
using ZENTANOR.Library.Drivers.ABB.RWS.Internal;
using ZENTANOR.Library.Drivers.ABB.RWS.Models;
using System.Net;
using System.Text.Json.Nodes;

namespace ZENTANOR.Library.Drivers.ABB.RWS.Services;

internal sealed class RapidService
{
    private readonly HttpClient _http;
    /// <summary>
    /// Controller root address; every path below is combined with it through RawUriHelper.Build.
    /// </summary>
    private readonly Uri _base;
    /// <summary>
    /// RAPID task name, URL-escaped into every task-scoped path.
    /// </summary>
    private readonly string _task;

    public RapidService(HttpClient http, Uri baseAddress, string task)
    {
        this._http = http;
        this._base = baseAddress;
        this._task = task;
    }

    /// <summary>
    /// The module name is the file name without its extension, so "Job.mod" gives "Job", which is
    /// then compared case-insensitively with the task's loaded modules.
    /// </summary>
    public async Task LoadModuleAsync(string remoteFileName, CancellationToken ct = default)
    {
        string moduleName = Path.GetFileNameWithoutExtension(remoteFileName);

        // A failed or unreadable module query counts as not loaded, so the load still goes ahead
        // without a prior unload.
        if (await this.IsModuleLoadedAsync(moduleName, ct))
        {
            await this.UnloadModuleAsync(moduleName, ct);
        }

        // Only the file name is escaped; the $HOME prefix stays literal so the controller resolves
        // it in its own file system.
        string body = $"modulepath=$HOME/{Uri.EscapeDataString(remoteFileName)}&replace=true";
        // mastership=implicit lets the controller take and release mastership for this single
        // request.
        string url = RawUriHelper.Build(this._base,
            $"/rw/rapid/tasks/{Uri.EscapeDataString(this._task)}/loadmod?mastership=implicit");
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = RawUriHelper.FormContent(body);
        using var response = await this._http.SendAsync(request, ct);
        // The body is read only on failure and passed to the exception as detail.
        if (!response.IsSuccessStatusCode)
        {
            string detail = await response.Content.ReadAsStringAsync(ct);
            throw new RwsException(response.StatusCode, detail,
                $"LoadModule failed with HTTP {(int)response.StatusCode}.");
        }
    }

    /// <summary>
    /// Query whether a module with the given name is already loaded in the task.
    /// </summary>
    private async Task<bool> IsModuleLoadedAsync(string moduleName, CancellationToken ct)
    {
        // Lists the task's modules; an HTTP error here returns false instead of throwing.
        string url = RawUriHelper.Build(this._base,
            $"/rw/rapid/tasks/{Uri.EscapeDataString(this._task)}/modules");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await this._http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        string json = await response.Content.ReadAsStringAsync(ct);
        try
        {
            // Expects a HAL-style layout where _embedded._state is an array of module entries; if
            // any part of the path is missing, the result is null and the method returns false.
            JsonArray? states = JsonNode.Parse(json)?["_embedded"]?["_state"]?.AsArray();
            if (states is null)
            {
                return false;
            }
            // An entry without a name compares as null and never matches; a non-string name makes
            // GetValue throw, and the catch below handles that.
            return states.Any(s => string.Equals(
                s?["name"]?.GetValue<string>(),
                moduleName,
                StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // Any parse or shape error counts as not loaded, so the check is best-effort.
            return false;
        }
    }

    /// <summary>
    /// Unload a module from the task.
    /// </summary>
    private async Task UnloadModuleAsync(string moduleName, CancellationToken ct)
    {
        // Unloading is addressed by module name, not by file path.
        string body = $"module={Uri.EscapeDataString(moduleName)}";
        string url = RawUriHelper.Build(this._base,
            $"/rw/rapid/tasks/{Uri.EscapeDataString(this._task)}/unloadmod?mastership=implicit");
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = RawUriHelper.FormContent(body);
        using var response = await this._http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            string detail = await response.Content.ReadAsStringAsync(ct);
            throw new RwsException(response.StatusCode, detail,
                $"UnloadModule failed with HTTP {(int)response.StatusCode}.");
        }
    }

    public async Task ResetProgramPointerAsync(CancellationToken ct = default)
    {
        string url = RawUriHelper.Build(this._base,
            "/rw/rapid/execution/resetpp?mastership=implicit");
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        // The reset takes an empty form body; on failure, the message appends a fixed hint about
        // syntax errors or duplicate routine names such as main.
        request.Content = RawUriHelper.FormContent("");
        using var response = await this._http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            string detail = await response.Content.ReadAsStringAsync(ct);
            const string hint = " Often a syntax error in the generated module, or another RAPID module on the controller declaring the same routines (e.g. 'main').";
            throw new RwsException(response.StatusCode, detail,
                $"ResetPP failed with HTTP {(int)response.StatusCode}.{hint}");
        }
    }

    public async Task StartExecutionAsync(CancellationToken ct = default)
    {
        // Requests one cycle in continue mode with breakpoints disabled.
        const string body = "regain=continue&execmode=continue&cycle=once&condition=none&stopatbp=disabled&alltaskbytsp=false";
        string url = RawUriHelper.Build(this._base,
            "/rw/rapid/execution/start?mastership=implicit");
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = RawUriHelper.FormContent(body);
        using var response = await this._http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            string detail = await response.Content.ReadAsStringAsync(ct);
            // The authorization hint is added only for a 403 response whose body contains "not
            // allowed access"; every other failure gets an empty hint.
            string hint = response.StatusCode == HttpStatusCode.Forbidden &&
                          detail.Contains("not allowed access", StringComparison.OrdinalIgnoreCase)
                ? " The RWS user is not authorized to start execution. In RobotStudio, open Authenticate / Edit User Accounts and enable 'Remote Start and Stop in Auto mode' in the Roles tab."
                : "";
            throw new RwsException(response.StatusCode, detail,
                $"StartExecution failed with HTTP {(int)response.StatusCode}.{hint}");
        }
    }

    public async Task StopExecutionAsync(CancellationToken ct = default)
    {
        string url = RawUriHelper.Build(this._base,
            "/rw/rapid/execution/stop?mastership=implicit");
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        // Requests an ordinary stop through stopmode=stop.
        request.Content = RawUriHelper.FormContent("stopmode=stop");
        using var response = await this._http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            string detail = await response.Content.ReadAsStringAsync(ct);
            throw new RwsException(response.StatusCode, detail,
                $"StopExecution failed with HTTP {(int)response.StatusCode}.");
        }
    }

    /// <summary>
    /// Unlike the module query, an HTTP failure here throws; only the parsing step falls back to
    /// Unknown.
    /// </summary>
    public async Task<ExecutionState> GetExecutionStateAsync(CancellationToken ct = default)
    {
        string url = RawUriHelper.Build(this._base,
            "/rw/rapid/execution?json=1");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await this._http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            string detail = await response.Content.ReadAsStringAsync(ct);
            throw new RwsException(response.StatusCode, detail,
                $"GetExecutionState failed with HTTP {(int)response.StatusCode}.");
        }

        string json = await response.Content.ReadAsStringAsync(ct);
        return ParseExecutionState(json);
    }

    /// <summary>
    /// Internal and static, so the parsing can be run without a controller. For example,
    /// {"_embedded":{"_state":[{"ctrlexecstate":"Running"}]}} gives Running after lowercasing,
    /// "stopped" gives Stopped, and any other value or a missing field gives Unknown.
    /// </summary>
    internal static ExecutionState ParseExecutionState(string json)
    {
        try
        {
            JsonNode? root = JsonNode.Parse(json);
            // Reads the state from _embedded._state first and falls back to a top-level state
            // array, as the op-mode reader does.
            string? v = (root?["_embedded"]?["_state"]?[0] ?? root?["state"]?[0])?["ctrlexecstate"]?.GetValue<string>()?.ToLowerInvariant();
            return v switch
            {
                "running" => ExecutionState.Running,
                "stopped" => ExecutionState.Stopped,
                _ => ExecutionState.Unknown
            };
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JSON syntax errors map to Unknown; other exceptions thrown by the node
            // accessors reach the caller.
            return ExecutionState.Unknown;
        }
    }
}
