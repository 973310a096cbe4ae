/*
 * Extension methods that turn a string into Base64 text of Brotli-compressed UTF-16 bytes and
 * back, either to a string or straight into an object read from JSON.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZENTANOR.Core.Data;

public static class Compression
{
    /// <summary>
    /// IncludeFields lets the JSON fill public fields, which many types here use instead of
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions GeometryJsonOptions = new()
    {
        IncludeFields = true,
    };

    public static T? FromBrotliJson<T>(this string value)
    {
        byte[] base64 = Convert.FromBase64String(value);
        using var inputStream = new MemoryStream(base64, false);
        using var brotliStream = new BrotliStream(inputStream, CompressionMode.Decompress);
        // JsonSerializer reads UTF-8, so the UTF-16 text is transcoded as it streams instead of
        // being decoded to a string first.
        using var transcoder = Encoding.CreateTranscodingStream(brotliStream, Encoding.Unicode, Encoding.UTF8, false);
        return JsonSerializer.Deserialize<T>(transcoder, GeometryJsonOptions);
    }

    public static async Task<string> ToBrotliAsync(this string value, CompressionLevel level = CompressionLevel.Optimal)
    {
        var byteArray = Encoding.Unicode.GetBytes(value);

        await using var inputStream = new MemoryStream(byteArray);
        await using var output = new MemoryStream();
        // leaveOpen keeps output usable after the Brotli stream is disposed; disposing it flushes
        // the last block, so ToArray must come after this using.
        await using (var brotliStream = new BrotliStream(output, level, true))
            await inputStream.CopyToAsync(brotliStream);
        return Convert.ToBase64String(output.ToArray());
    }

    public static async Task<string> FromBrotliAsync(this string value)
    {
        byte[] base64 = Convert.FromBase64String(value);

        await using var inputStream = new MemoryStream(base64);
        await using var output = new MemoryStream();
        await using (var brotliStream = new BrotliStream(inputStream, CompressionMode.Decompress))
            await brotliStream.CopyToAsync(output);

        return Encoding.Unicode.GetString(output.ToArray());
    }
}
