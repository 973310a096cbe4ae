/*
 * Authenticates requests to an RWS controller. Each request first goes out with a Basic header. On
 * a 401, the first WWW-Authenticate challenge is read and a clone of the request is resent once,
 * with Digest or Basic credentials. The body is buffered before the first send so the clone can
 * carry it. ParseDigestChallenge feeds BuildDigestHeader, which advances a nonce counter shared by
 * all requests through this instance.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZENTANOR.Library.Drivers.ABB.RWS.Internal;

/// <summary>Sends a Basic Authorization header up front and, on a 401 challenge, retries once with RFC 2617 Digest (or Basic) credentials. The inner handler keeps session cookies and accepts the controller's self-signed certificate.</summary>
internal sealed class DigestAuthHandler : DelegatingHandler
{
    internal const bool AllowUntrustedCertificate = true;

    private readonly string _username;
    private readonly string _password;
    private readonly string _basicHeader;
    /// <summary>
    /// Digest nonce count shared by every request through this instance; incremented atomically so
    /// concurrent retries get distinct values.
    /// </summary>
    private int _nonceCount;

    public DigestAuthHandler(string username, string password) : base(CreateInnerHandler())
    {
        _username = username;
        _password = password;
        _basicHeader = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
    }

    private static HttpClientHandler CreateInnerHandler() => new()
    {
        CookieContainer = new CookieContainer(),
        UseCookies = true,
        ServerCertificateCustomValidationCallback = (_, _, _, _) => true, // RWS controller self-signed cert
    };

    /// <summary>The container the inner handler stores session cookies in.</summary>
    public CookieContainer Cookies => ((HttpClientHandler)InnerHandler!).CookieContainer;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Buffer the outgoing body so it can be replayed after a challenge-response round-trip (stream content can't be rewound).
        byte[]? contentBytes = null;
        // Kept as the full header text so parameters on the content type are copied onto the clone
        // unchanged.
        string? contentType = null;
        if (request.Content is not null)
        {
            contentBytes = await request.Content.ReadAsByteArrayAsync(cancellationToken);
            contentType = request.Content.Headers.ContentType?.ToString();
        }

        // Send Basic credentials up front; a 401 challenge is answered below.
        request.Headers.TryAddWithoutValidation("Authorization", _basicHeader);

        var response = await base.SendAsync(request, cancellationToken);
        // Any status other than 401, success or failure, is returned as is with no retry.
        if (response.StatusCode != HttpStatusCode.Unauthorized)
            return response;

        // Only the first challenge is considered when the server offers several schemes.
        var challengeHeader = response.Headers.WwwAuthenticate.FirstOrDefault()?.ToString();
        if (challengeHeader is null)
            return response; // no challenge we can respond to

        // The 401 response is disposed here because the retry's response replaces it.
        response.Dispose();
        HttpRequestMessage retryMessage;
        if (challengeHeader.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
        {
            var challenge = ParseDigestChallenge(challengeHeader);
            var digestAuth = BuildDigestHeader(request.Method.Method, request.RequestUri!.PathAndQuery, challenge);
            retryMessage = BuildRetry(request, contentBytes, contentType, digestAuth);
        }
        else if (challengeHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            retryMessage = BuildRetry(request, contentBytes, contentType, _basicHeader);
        }
        else
        {
            // For an unrecognised scheme the clone is resent without any Authorization header.
            return await base.SendAsync(BuildRetry(request, contentBytes, contentType, null), cancellationToken);
        }

        // Only one retry is made; if it also gets a 401, that response goes back to the caller.
        return await base.SendAsync(retryMessage, cancellationToken);
    }

    private static HttpRequestMessage BuildRetry(HttpRequestMessage original, byte[]? contentBytes, string? contentType, string? authHeader)
    {
        // All headers except Authorization are copied, so the clone carries only the credentials
        // chosen for the retry.
        var clone = new HttpRequestMessage(original.Method, original.RequestUri);
        foreach (var h in original.Headers)
            if (!h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                clone.Headers.TryAddWithoutValidation(h.Key, h.Value);
        if (contentBytes is not null)
        {
            clone.Content = new ByteArrayContent(contentBytes);
            if (contentType is not null) clone.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
        if (authHeader is not null) clone.Headers.TryAddWithoutValidation("Authorization", authHeader);
        return clone;
    }

    private static Dictionary<string, string> ParseDigestChallenge(string wwwAuth)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Example: realm="r", nonce="n", qop=auth yields realm=r, nonce=n and qop=auth. Quoted
        // values lose their quotes, keys match case-insensitively, and a repeated key keeps its
        // last value.
        foreach (Match m in Regex.Matches(wwwAuth["Digest ".Length..].Trim(),
                     @"(\w+)=(?:""([^""\\]*(?:\\.[^""\\]*)*)""|([^,\s]+))"))
        {
            var key = m.Groups[1].Value;
            var value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            result[key] = value;
        }
        return result;
    }

    private string BuildDigestHeader(string method, string uri, Dictionary<string, string> challenge)
    {
        var realm = challenge.GetValueOrDefault("realm", "");
        var nonce = challenge.GetValueOrDefault("nonce", "");
        var qop = challenge.GetValueOrDefault("qop", "");
        var algorithm = challenge.GetValueOrDefault("algorithm", "MD5");

        // The first call gives nc 1, written as eight hex digits "00000001"; the tenth call gives
        // "0000000a".
        var nc = Interlocked.Increment(ref _nonceCount);
        var ncStr = nc.ToString("x8");
        var cnonce = Guid.NewGuid().ToString("N")[..8];

        // HA1 = MD5(username:realm:password) and HA2 = MD5(method:uri); a missing realm or nonce
        // becomes an empty string.
        var ha1 = Md5Hex($"{_username}:{realm}:{_password}");
        var ha2 = Md5Hex($"{method}:{uri}");

        var useAuth = qop.Contains("auth", StringComparison.OrdinalIgnoreCase);
        // With qop the response hashes HA1:nonce:nc:cnonce:auth:HA2; without it, the shorter
        // HA1:nonce:HA2 form is used.
        var response = useAuth
            ? Md5Hex($"{ha1}:{nonce}:{ncStr}:{cnonce}:auth:{ha2}")
            : Md5Hex($"{ha1}:{nonce}:{ha2}");

        var sb = new StringBuilder();
        sb.Append($"Digest username=\"{_username}\"");
        sb.Append($", realm=\"{realm}\"");
        sb.Append($", nonce=\"{nonce}\"");
        sb.Append($", uri=\"{uri}\"");
        sb.Append($", algorithm={algorithm}");
        sb.Append($", response=\"{response}\"");
        // qop, nc and cnonce are sent only when they took part in the hash, so the server
        // recomputes the same value.
        if (useAuth) { sb.Append(", qop=auth"); sb.Append($", nc={ncStr}"); sb.Append($", cnonce=\"{cnonce}\""); }

        return sb.ToString();
    }

    /// <summary>
    /// Lowercase hex, 32 characters, because digest values are compared as text.
    /// </summary>
    private static string Md5Hex(string input) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
}
