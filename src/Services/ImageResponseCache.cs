using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Shared policy for proxied image routes: long-lived private browser caching with
/// file-based validators (ETag + Last-Modified). The route keeps returning
/// PhysicalFileResult (kestrel sendfile, no buffering); the file's own timestamp
/// backs the validators, so a refreshed switch/download replaces the file and
/// invalidates the cache automatically.
/// </summary>
public static class ImageResponseCache
{
    public const int DefaultMaxAgeSeconds = 86400;

    /// <summary>
    /// Applies validators + Cache-Control, returns the PhysicalFileResult to produce.
    /// </summary>
    public static PhysicalFileResult CachedPhysicalFile(
        HttpResponse response,
        string fullPath,
        string contentType,
        int maxAgeSeconds = DefaultMaxAgeSeconds)
    {
        var info = new FileInfo(fullPath);
        var lastWrite = info.LastWriteTimeUtc;
        // Ticks and length in hex, quoted as the ETag format requires; rewriting the file changes
        // its timestamp or size, so the tag changes.
        var etag = new EntityTagHeaderValue($"\"{lastWrite.Ticks:x}-{info.Length:x}\"");
        // Private keeps shared proxies from storing the image; 86400 seconds is one day.
        response.Headers[HeaderNames.CacheControl] = $"private, max-age={maxAgeSeconds}";
        return new PhysicalFileResult(fullPath, contentType)
        {
            LastModified = lastWrite,
            EntityTag = etag
        };
    }
}
