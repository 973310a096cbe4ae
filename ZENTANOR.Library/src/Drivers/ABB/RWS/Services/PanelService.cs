/*
 * Reads the controller's operation mode and changes motor state and speed ratio through the RWS
 * panel resources. Write calls POST form content and throw RwsException with the status and body
 * on a non-success reply, while the mode read returns null on any HTTP or JSON failure.
 * MotorsOnAsync calls GetOpModeAsync to replace a 403 with a message chosen by the mode, and
 * MotorsOffAsync swallows every failure.
 */
using System.Net;
using ZENTANOR.Library.Drivers.ABB.RWS.Internal;
using ZENTANOR.Library.Drivers.ABB.RWS.Models;

namespace ZENTANOR.Library.Drivers.ABB.RWS.Services;

/// <summary>
/// Reads and writes FlexPendant panel state (controller operation mode, motors-on/off, speed ratio).
/// </summary>
internal sealed class PanelService
{
    private readonly HttpClient _http;
    private readonly Uri        _base;

    public PanelService(HttpClient http, Uri baseAddress)
    {
        _http = http;
        _base = baseAddress;
    }

    /// <summary>Returns the current controller operation mode (<c>"AUTO"</c> or <c>"MANF"</c>).</summary>
    public async Task<string?> GetOpModeAsync(CancellationToken ct = default)
    {
        var url = RawUriHelper.Build(_base, "/rw/panel/opmode?json=1");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;

        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            var root  = System.Text.Json.Nodes.JsonNode.Parse(json);
            // Accepts the state either under _embedded._state or under a top-level state array,
            // taking the first element of whichever is present.
            var state = root?["_embedded"]?["_state"]?[0] ?? root?["state"]?[0];
            return state?["opmode"]?.GetValue<string>();
        }
        catch { return null; }
    }

    /// <summary>Enables motors (<c>ctrl-state=motoron</c>).</summary>
    public async Task MotorsOnAsync(CancellationToken ct = default)
    {
        try
        {
            // Only a 403 is rewritten; other RwsExceptions and transport errors reach the caller
            // unchanged.
            await SetCtrlStateAsync("motoron", ct).ConfigureAwait(false);
        }
        catch (RwsException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            // 403 from motors-on usually means the controller is in manual mode — motors can only
            // be enabled by physically pressing and holding the FlexPendant enable device, which a
            // remote RWS client cannot simulate. Translate that into a useful, actionable message.
            var opMode = await GetOpModeAsync(ct).ConfigureAwait(false);
            // Three cases: a mode starting with "MAN" in any case, such as "MANF", gives the
            // manual-mode hint; an unreadable mode (null) gives the generic hint; any other mode,
            // such as "AUTO", gives the access-rights hint with the mode included.
            var hint = opMode?.StartsWith("MAN", StringComparison.OrdinalIgnoreCase) == true
                ? $"Controller is in manual mode (opmode='{opMode}'). Motors can only be enabled by holding the FlexPendant enable switch. Switch the controller to AUTO mode for remote execution."
                : opMode is null
                    ? "Controller refused motors-on (HTTP 403) and the operation mode could not be read. Check controller state, user write access (UAS / RAPID Execution grants), or grant write access on the FlexPendant."
                    : $"Controller refused motors-on (HTTP 403) in opmode='{opMode}'. Check that the connected user has write access (UAS / RAPID Execution grants), or grant write access on the FlexPendant.";

            // The original status code and response body are kept; only the message changes.
            throw new RwsException(ex.StatusCode, ex.ResponseBody, hint);
        }
    }

    /// <summary>Disables motors (<c>ctrl-state=motoroff</c>).</summary>
    public async Task MotorsOffAsync(CancellationToken ct = default)
    {
        // The bare catch also swallows cancellation, so a cancelled motors-off completes without
        // error.
        try { await SetCtrlStateAsync("motoroff", ct).ConfigureAwait(false); }
        catch { /* Motors-off is best-effort — caller does not require confirmation. */ }
    }

    /// <summary>
    /// Sets the FlexPendant/RAPID speed ratio via <c>/rw/panel/speedratio</c> (0–100 %).
    /// </summary>
    public async Task SetSpeedRatioAsync(int percent, CancellationToken ct = default)
    {
        // The percent is not range-checked here; 50 is sent as speed-ratio=50, and any non-success
        // reply surfaces as RwsException.
        var url = RawUriHelper.Build(_base, "/rw/panel/speedratio?mastership=implicit");
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = RawUriHelper.FormContent($"speed-ratio={percent}");

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new RwsException(response.StatusCode, body,
                $"Set speed-ratio={percent} failed with HTTP {(int)response.StatusCode}.");
        }
    }

    /// <summary>
    /// Shared by motors-on and motors-off, which differ only in the ctrl-state form value.
    /// </summary>
    private async Task SetCtrlStateAsync(string value, CancellationToken ct)
    {
        var url = RawUriHelper.Build(_base, "/rw/panel/ctrl-state");
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = RawUriHelper.FormContent($"ctrl-state={value}");

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new RwsException(response.StatusCode, body,
                $"Set ctrl-state={value} failed with HTTP {(int)response.StatusCode}.");
        }
    }
}
