/*
 * Maps a bookmark's relative file name onto the bookmarks folder from the path provider, and
 * returns a full path only when the result stays inside that folder. It also picks a response
 * content type from a file's extension.
 */
namespace KavitaDiscordWeb.Services;

public class BookmarkImageService
{
    private readonly string? _kavitaBookmarksPath;

    public bool BookmarkImagesAvailable => !string.IsNullOrWhiteSpace(_kavitaBookmarksPath);

    public BookmarkImageService(KavitaPathProvider kavitaPathProvider)
    {
        _kavitaBookmarksPath = kavitaPathProvider.BookmarksAvailable ? kavitaPathProvider.BookmarksPath : null;
    }

    public string? TryResolveBookmarkImagePath(string relativeFileName)
    {
        if (string.IsNullOrWhiteSpace(_kavitaBookmarksPath) || string.IsNullOrWhiteSpace(relativeFileName))
        {
            return null;
        }

        var normalized = relativeFileName.Replace('\\', '/');
        if (Path.IsPathRooted(normalized))
        {
            return null;
        }

        // Doubled or trailing slashes produce empty segments, which are dropped. Any . or ..
        // segment rejects the whole name, so a/../b is refused rather than resolved.
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length == 0 || segments.Any(segment => segment is "." or ".."))
        {
            return null;
        }

        var combined = Path.Combine([_kavitaBookmarksPath, .. segments]);
        var fullPath = Path.GetFullPath(combined);
        var rootPath = Path.GetFullPath(_kavitaBookmarksPath);

        // The separator suffix stops a sibling folder such as /data/bookmarks2 from matching the
        // root /data/bookmarks by prefix alone.
        return fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.Ordinal) || string.Equals(fullPath, rootPath, StringComparison.Ordinal)
            ? fullPath
            : null;
    }

    public static string GetContentType(string filePath)
    {
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".avif" => "image/avif",
            _ => "application/octet-stream"
        };
    }
}
