using System.Net.Http.Headers;
using System.Text;

namespace ZENTANOR.Library.Drivers.ABB.RWS.Internal;

/// <summary>Helpers for building RWS request URIs and form bodies.</summary>
internal static class RawUriHelper
{
    public static string Build(Uri baseAddress, string rawPath)
    {
        var b = baseAddress.ToString().TrimEnd('/');
        return b + rawPath;
    }

    /// <summary>Form body with the RWS 2.0 content type "application/x-www-form-urlencoded;v=2.0".</summary>
    public static HttpContent FormContent(string body)
    {
        var c = new StringContent(body, Encoding.UTF8);
        c.Headers.ContentType = null; // drop the default content type before adding the raw RWS one
        c.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded;v=2.0");
        return c;
    }
}
