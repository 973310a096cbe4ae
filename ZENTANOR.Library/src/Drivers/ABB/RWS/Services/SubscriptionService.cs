/*
 * Keeps a live feed of the RAPID execution state and raises ExecutionStateChanged whenever the
 * controller reports running or stopped. StartAsync creates a subscription group with an HTTP
 * POST, derives a wss URI and a group id from the Location header, and opens a WebSocket carrying
 * the session cookies the DigestAuthHandler already holds. Those cookies must come from an earlier
 * authenticated request. A background receive loop joins text frames into XML messages and passes
 * each one to ProcessMessage. StopAsync cancels the loop, closes the socket and deletes the
 * subscription group, treating each step as best-effort; DisposeAsync and a failed connect both
 * run it.
 */
using ZENTANOR.Core.Data;
using ZENTANOR.Library.Drivers.ABB.RWS.Internal;
using ZENTANOR.Library.Drivers.ABB.RWS.Models;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace ZENTANOR.Library.Drivers.ABB.RWS.Services;

internal sealed class SubscriptionService : IAsyncDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly string _basicAuthHeader;
    /// <summary>
    /// Its cookie container supplies the session cookies that authenticate the WebSocket upgrade.
    /// </summary>
    private readonly DigestAuthHandler _handler;

    /// <summary>
    /// Non-null while started; StartAsync uses it as the already-started guard, and StopAsync
    /// clears it.
    /// </summary>
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    /// <summary>
    /// Used by StopAsync to delete the server-side group.
    /// </summary>
    private string? _subscriptionGroupId;

    /// <summary>
    /// Raised on the receive loop, only for Running or Stopped.
    /// </summary>
    public event EventHandler<ExecutionState>? ExecutionStateChanged;

    public SubscriptionService(HttpClient http, Uri baseUri, string basicAuthHeader, DigestAuthHandler handler)
    {
        this._http = http;
        this._baseUri = baseUri;
        this._basicAuthHeader = basicAuthHeader;
        this._handler = handler;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Repeated calls while a socket exists return at once.
        if (this._ws is not null)
        {
            return;
        }

        // Form body that subscribes to the ctrlexecstate property of /rw/rapid/execution as
        // resource 1.
        string resource = "resources=1&1=/rw/rapid/execution;ctrlexecstate&1-p=1";

        string subscriptionUrl = RawUriHelper.Build(this._baseUri, "/subscription");
        using var subRequest = new HttpRequestMessage(HttpMethod.Post, subscriptionUrl);
        subRequest.Content = RawUriHelper.FormContent(resource);

        using var subResponse = await this._http.SendAsync(subRequest, ct);
        // Only 201 Created counts as success; any other status, including other 2xx codes, is
        // logged and thrown.
        if (subResponse.StatusCode != HttpStatusCode.Created)
        {
            string detail = await subResponse.Content.ReadAsStringAsync(ct);
            Logging.WriteLine($"RWS subscription request failed (HTTP {(int)subResponse.StatusCode}): {detail}.");
            throw new RwsException(subResponse.StatusCode, detail,
                $"Subscription creation failed with HTTP {(int)subResponse.StatusCode}.");
        }

        string? location = subResponse.Headers.Location?.ToString()
                           ?? throw new InvalidOperationException("No Location header in subscription response.");

        Uri wsUri;
        if (location.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
            || location.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)
            || location.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            UriBuilder ub = new UriBuilder(new Uri(location)) { Scheme = "wss" };
            wsUri = ub.Uri;
        }
        else
        {
            UriBuilder ub = new UriBuilder(new Uri(this._baseUri, location)) { Scheme = "wss" };
            wsUri = ub.Uri;
        }

        string[]? pathSegments = wsUri.AbsolutePath.Split('/');
        // The group id is the last non-empty path segment, so /a/7/ gives 7; it is null when the
        // path has no segments.
        this._subscriptionGroupId = pathSegments.LastOrDefault(s => !string.IsNullOrEmpty(s));

        this._ws = new ClientWebSocket();
        this._ws.Options.AddSubProtocol("rws_subscription");
        // RWS uses self-signed certs on most IRC5/OmniCore controllers; bypass validation.
        this._ws.Options.RemoteCertificateValidationCallback =
            delegate (object _, X509Certificate? _, X509Chain? _, SslPolicyErrors _) { return true; };

        // The WebSocket does not share the HTTP cookie container, so the cookies are copied in as
        // a header; an https lookup URI also returns cookies marked Secure.
        Uri cookieLookupUri = new UriBuilder(this._baseUri) { Scheme = "https" }.Uri;
        string cookieHeader = this._handler.Cookies.GetCookieHeader(cookieLookupUri);

        this._ws.Options.SetRequestHeader("Cookie", cookieHeader);

        try
        {
            await this._ws.ConnectAsync(wsUri, ct);
        }
        catch
        {
            // A failed connect disposes the socket and deletes the newly created group before the
            // exception is rethrown.
            await this.StopAsync();
            throw;
        }
        // The loop starts only after a successful connect and gets its own token source, so
        // StopAsync can cancel it.
        this._cts = new CancellationTokenSource();
        this._receiveTask = this.ReceiveLoopAsync(this._cts.Token);
    }

    /// <summary>
    /// Returns the ABBCX and -http-session- cookies stored for the base URI; each is null when
    /// absent.
    /// </summary>
    public static (Cookie? Abbcx, Cookie? HttpSession) GetAbbCookies(Uri baseUri, CookieContainer container)
    {
        CookieCollection cookies = container.GetCookies(baseUri);
        return (cookies["ABBCX"], cookies["-http-session-"]);
    }

    /// <summary>
    /// Keeps only the name=value part of each Set-Cookie header, so "a=1; Path=/" and "b=2" give
    /// "a=1; b=2"; with no such headers, the result is empty.
    /// </summary>
    private static string BuildCookieHeader(HttpResponseMessage response)
    {
        List<string> cookies = new List<string>();
        if (response.Headers.TryGetValues("Set-Cookie", out IEnumerable<string>? setCookieHeaders))
        {
            foreach (string header in setCookieHeaders)
            {
                string pair = header.Split(';')[0].Trim();
                cookies.Add(pair);
            }
        }
        return string.Join("; ", cookies);
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // A message longer than 8192 bytes arrives over several reads, and messageBuffer collects
        // them until EndOfMessage.
        byte[]? buffer = new byte[8192];
        StringBuilder messageBuffer = new StringBuilder();
        while (this._ws!.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            try
            {
                WebSocketReceiveResult result = await this._ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                // A close frame ends the loop without a reply; StopAsync later calls CloseAsync
                // only if the state is still Open.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    _ = messageBuffer.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    if (result.EndOfMessage)
                    {
                        string xml = messageBuffer.ToString();
                        _ = messageBuffer.Clear();
                        // Messages are handled inline, so event handlers run on this loop and
                        // delay the next receive.
                        ProcessMessage(xml);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from StopAsync and socket errors both end the loop quietly, so the
                // task completes without an exception.
                break;
            }
            catch (WebSocketException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Finds span elements by local name, so any XML namespace matches. The first span with class
    /// ctrlexecstate decides the result and later ones are ignored, so &lt;span
    /// class="ctrlexecstate"&gt;running&lt;/span&gt; raises Running. Malformed XML is dropped
    /// silently.
    /// </summary>
    private void ProcessMessage(string xml)
    {
        try
        {
            XDocument doc = XDocument.Parse(xml);
            foreach (XElement span in from e in doc.Descendants()
                                      where e.Name.LocalName == "span"
                                      select e)
            {
                if (span.Attribute((XName)"class")?.Value == "ctrlexecstate")
                {
                    string value = span.Value.Trim().ToLowerInvariant();
                    ExecutionState state = value switch
                    {
                        "running" => ExecutionState.Running,
                        "stopped" => ExecutionState.Stopped,
                        _ => ExecutionState.Unknown
                    };
                    if (state != ExecutionState.Unknown)
                    {
                        this.ExecutionStateChanged?.Invoke(this, state);
                    }

                    return;
                }
            }
        }
        catch
        {
        }
    }

    public async Task StopAsync()
    {
        if (this._cts is not null)
        {
            // The loop is cancelled and awaited before the socket is closed and disposed, so it
            // stops reading before the socket goes away.
            await this._cts.CancelAsync();
            if (this._receiveTask is not null)
            {
                try
                {
                    // Waits at most two seconds; a loop still running after that is left behind.
                    await this._receiveTask.WaitAsync(TimeSpan.FromSeconds(2));
                }
                catch (OperationCanceledException)
                {
                }
                catch (TimeoutException)
                {
                }
            }

            this._cts.Dispose();
            this._cts = null;
        }

        if (this._ws is not null)
        {
            try
            {
                // The close handshake is tried only from Open and is limited to two seconds;
                // errors are ignored because the socket is disposed anyway.
                if (this._ws.State == WebSocketState.Open)
                {
                    using CancellationTokenSource closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await this._ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Done", closeCts.Token);
                }
            }
            catch
            {
            }

            this._ws.Dispose();
            this._ws = null;
        }

        if (this._subscriptionGroupId is not null)
        {
            try
            {
                using CancellationTokenSource delCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                string deleteUrl = RawUriHelper.Build(this._baseUri, $"/subscription/{this._subscriptionGroupId}");
                using HttpRequestMessage deleteRequest = new HttpRequestMessage(HttpMethod.Delete, deleteUrl);
                // The delete has a five-second limit, and its status and any error are ignored, so
                // group cleanup never throws from here.
                _ = await this._http.SendAsync(deleteRequest, delCts.Token);
            }
            catch
            {
            }

            // Cleared whatever the delete outcome, so a later StartAsync begins with no group.
            this._subscriptionGroupId = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal only runs StopAsync, which has nothing left to do on a second call.
        await this.StopAsync();
    }
}
