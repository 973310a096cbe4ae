using System.Net;
using System.Text.RegularExpressions;

namespace ZENTANOR.Library.Drivers.ABB.RWS.Models;

/// <summary>An RWS HTTP call returned a non-success status. The controller's reason (message and code from an HTML or JSON error body) is appended to the exception message; the full body stays on <see cref="ResponseBody"/>.</summary>
public sealed class RwsException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string ResponseBody { get; }

    public RwsException(HttpStatusCode statusCode, string responseBody, string message)
        : base(AppendReason(message, responseBody))
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    /// <summary>
    /// The message is returned unchanged when the body yields no reason.
    /// </summary>
    private static string AppendReason(string message, string responseBody)
    {
        var reason = ExtractReason(responseBody);
        return string.IsNullOrEmpty(reason) ? message : $"{message} Controller: {reason}";
    }

    /// <summary>"msg (code N)" from an HTML or JSON error body, else the whitespace-collapsed body (truncated).</summary>
    private static string? ExtractReason(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        // An HTML element with class "msg" is tried first, then a JSON "msg" field; the code is
        // looked up the same way.
        var msg = FirstMatch(body, @"class=[""']?msg[""']?[^>]*>([^<]+)")
                  ?? FirstMatch(body, @"""msg""\s*:\s*""([^""]+)""");
        var code = FirstMatch(body, @"class=[""']?code[""']?[^>]*>([^<]+)")
                   ?? FirstMatch(body, @"""code""\s*:\s*""?([^"",}\s]+)");
        // Without a msg the whole body, whitespace-collapsed, is used even when a code was found.
        var reason = !string.IsNullOrEmpty(msg) ? (string.IsNullOrEmpty(code) ? msg : $"{msg} (code {code})")
                     : Regex.Replace(body, @"\s+", " ").Trim();
        reason = MarkupSafe(reason);
        // Capped at 1000 characters, with "…" appended when cut.
        return reason.Length <= 1000 ? reason : reason[..1000] + "…";
    }

    // brackets and braces are replaced so the text survives markup and format rendering
    private static string MarkupSafe(string s) => s.Replace('[', '(').Replace(']', ')').Replace('{', '(').Replace('}', ')');

    /// <summary>
    /// Case-insensitive. Returns the trimmed first group, or null when nothing matches.
    /// </summary>
    private static string? FirstMatch(string input, string pattern)
    {
        var m = Regex.Match(input, pattern, RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }
}
