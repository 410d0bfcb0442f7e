using KavitaDiscordWeb.Data;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Resolves filesystem paths under Kavita's data directory (covers, bookmarks) from the same
/// configuration source KavitaConnectionResolver uses for the database itself (explicit
/// override &gt; stored application setting &gt; appsettings.json). Kavita stores both relative
/// to its config directory; this app doesn't know where that is in a container deploy, so it is
/// always derived from wherever the database file lives -- never hardcoded.
/// </summary>
public sealed class KavitaPathProvider
{
    public string? DatabaseDirectory { get; }
    public string? CoversPath { get; }
    public string? BookmarksPath { get; }

    /// <summary>
    /// This is computed on every read, so a directory that appears after startup is picked up
    /// without rebuilding this object.
    /// </summary>
    public bool CoversAvailable => CoversPath is not null && Directory.Exists(CoversPath);
    public bool BookmarksAvailable => BookmarksPath is not null && Directory.Exists(BookmarksPath);

    public KavitaPathProvider(KavitaConnectionResolver.Resolution resolution, string contentRootPath, ILogger<KavitaPathProvider> logger)
    {
        DatabaseDirectory = ResolveDatabaseDirectory(resolution, contentRootPath, logger);
        if (DatabaseDirectory is null)
        {
            return;
        }

        CoversPath = Path.Combine(DatabaseDirectory, "covers");
        BookmarksPath = Path.Combine(DatabaseDirectory, "bookmarks");

        // Only a missing covers directory is logged; missing bookmarks show up only through
        // BookmarksAvailable.
        if (!CoversAvailable)
        {
            logger.LogWarning(
                "Kavita cover directory not found at {CoversPath}. Cover images will not render. If you run in a container, mount Kavita's config directory rather than only the database file.",
                CoversPath);
        }
    }

    /// <summary>
    /// Resolves a Kavita series.cover_image value (a bare filename) to an existing absolute
    /// path under the covers directory. Returns null if the name is empty, contains anything
    /// other than a bare filename, or there's no matching file.
    /// </summary>
    public string? ResolveCoverFilePath(string? coverImage)
    {
        if (string.IsNullOrWhiteSpace(coverImage) || !CoversAvailable)
        {
            return null;
        }

        // Anything but a bare name is rejected. For "../x.png" or "sub/x.png", GetFileName returns
        // a different string and the method returns null, so lookups stay inside the covers
        // directory.
        var bareName = Path.GetFileName(coverImage);
        if (!string.Equals(bareName, coverImage, StringComparison.Ordinal))
        {
            return null;
        }

        var path = Path.Combine(CoversPath!, bareName);
        return File.Exists(path) ? path : null;
    }

    public static string ResolveImageContentType(string fileName)
    {
        // The extension match ignores case, and an unrecognised extension falls back to
        // application/octet-stream.
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".avif" => "image/avif",
            _ => "application/octet-stream",
        };
    }

    private static string? ResolveDatabaseDirectory(KavitaConnectionResolver.Resolution resolution, string contentRootPath, ILogger logger)
    {
        // ResolvedPath is null when the connection string couldn't be parsed, so the string is
        // parsed again here as a last attempt.
        var rawPath = string.IsNullOrWhiteSpace(resolution.ResolvedPath)
            ? TryExtractDataSource(resolution.ConnectionString)
            : resolution.ResolvedPath;
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            logger.LogWarning(
                "Could not determine the Kavita database path from the {Source} configuration source; " +
                "cover and bookmark images will be unavailable.",
                resolution.Source);
            return null;
        }

        try
        {
            // A relative path such as "kavita.db" is resolved against the content root, which
            // makes the content root itself the database directory.
            var rootedPath = Path.IsPathRooted(rawPath)
                ? rawPath
                : Path.GetFullPath(rawPath, contentRootPath);
            var directory = Path.GetDirectoryName(rootedPath);
            // GetDirectoryName gives no directory for a filesystem root, and then covers and
            // bookmarks stay unset.
            return string.IsNullOrWhiteSpace(directory) ? null : directory;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not resolve the Kavita database directory from {Path}.", rawPath);
            return null;
        }
    }

    private static string? TryExtractDataSource(string connectionString)
    {
        try
        {
            return new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString).DataSource;
        }
        catch
        {
            return null;
        }
    }
}
