namespace KavitaDiscordWeb.Services;

/// <summary>
/// Validation helpers for HTTP log access. Only files created by Serilog's
/// rolling file sink (<c>marginalia-*.log</c>) under the data directory's
/// <c>logs</c> folder are serveable — no caller may supply an arbitrary path.
/// </summary>
public static class LogFileAccess
{
    public const string LogDirectoryName = "logs";
    public const string LogFilePrefix = "marginalia-";
    public const string LogFileExtension = ".log";

    public static bool IsValidLogFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        // Both separators are rejected on every platform, so a backslash is refused even where it
        // is a legal file name character.
        if (fileName.IndexOfAny(['/', '\\']) >= 0)
            return false;

        if (fileName.Contains("..", StringComparison.Ordinal))
            return false;

        // Catches anything the platform itself treats as a path component beyond the explicit
        // separator checks.
        if (Path.GetFileName(fileName) != fileName)
            return false;

        return fileName.StartsWith(LogFilePrefix, StringComparison.Ordinal)
            && fileName.EndsWith(LogFileExtension, StringComparison.Ordinal);
    }

    public static bool TryResolveLogFilePath(string logDirectory, string? requestedFileName, out string fullPath)
    {
        fullPath = string.Empty;
        if (!IsValidLogFileName(requestedFileName))
            return false;

        var allowedRoot = Path.GetFullPath(logDirectory);
        // Combine with a relative name under the root; GetFullPath normalises it so the prefix
        // check below compares real locations.
        var combined = Path.GetFullPath(Path.Combine(allowedRoot, requestedFileName!));
        // The trailing separator stops a sibling folder such as "logs-old" from passing a plain
        // prefix match on "logs".
        var rootWithSeparator = allowedRoot.EndsWith(Path.DirectorySeparatorChar)
            ? allowedRoot
            : allowedRoot + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(rootWithSeparator, StringComparison.Ordinal))
            return false;

        fullPath = combined;
        return true;
    }
}
