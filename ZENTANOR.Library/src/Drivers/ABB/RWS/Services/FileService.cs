using System.Net;
using System.Net.Http.Headers;
using ZENTANOR.Library.Drivers.ABB.RWS.Internal;
using ZENTANOR.Library.Drivers.ABB.RWS.Models;

namespace ZENTANOR.Library.Drivers.ABB.RWS.Services;

/// <summary>
/// Handles RAPID module file upload to the IRC5 controller via <c>/fileservice/$home/{name}</c>.
/// </summary>
internal sealed class FileService
{
    private readonly HttpClient _http;
    private readonly Uri _base;

    public FileService(HttpClient http, Uri baseAddress)
    {
        _http = http;
        _base = baseAddress;
    }

    /// <summary>Reads a local file and uploads it to the controller's HOME directory.</summary>
    public async Task UploadAsync(string localFilePath, string remoteFileName, CancellationToken ct = default)
    {
        // The whole file is read into memory before the PUT; a missing local file throws here and
        // nothing is sent.
        var fileBytes = await File.ReadAllBytesAsync(localFilePath, ct).ConfigureAwait(false);
        await UploadBytesAsync(fileBytes, remoteFileName, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// PUTs the supplied bytes to <c>/fileservice/$home/{remoteFileName}</c>. Accepts
    /// 200, 201 and 204 responses.
    /// </summary>
    /// <exception cref="RwsException">If the controller refuses the upload (403 read-only, 404 path, etc.).</exception>
    public async Task UploadBytesAsync(byte[] fileBytes, string remoteFileName, CancellationToken ct = default)
    {
        // remoteFileName is appended as given, not escaped, so a name containing '/' or '?'
        // changes the target path or adds a query string.
        var url = RawUriHelper.Build(_base, "/fileservice/$home/" + remoteFileName);
        using var request = new HttpRequestMessage(HttpMethod.Put, url);
        using var content = new ByteArrayContent(fileBytes);
        // The content type is sent as "text/plain; v=2.0"; ByteArrayContent sends the bytes
        // unchanged, with no text encoding applied.
        content.Headers.ContentType = new MediaTypeHeaderValue("text/plain")
        {
            Parameters = { new NameValueHeaderValue("v", "2.0") }
        };
        request.Content = content;

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // Only 200, 201 and 204 count as success; any other status, including other 2xx codes,
        // raises RwsException carrying the response body.
        if (!IsSuccess(response.StatusCode))
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new RwsException(response.StatusCode, body,
                $"File upload failed with HTTP {(int)response.StatusCode}.");
        }
    }

    private static bool IsSuccess(HttpStatusCode status) =>
        status is HttpStatusCode.OK or HttpStatusCode.Created or HttpStatusCode.NoContent;
}
