namespace KavitaDiscordWeb.Services;

/// <summary>
/// Scratch directory for a single ingest run (<c>arc-{guid}</c> under a parent directory),
/// deleted recursively on dispose. A failed cleanup is handed to the optional callback
/// instead of being thrown.
/// </summary>
internal sealed class IngestWorkDirectory : IDisposable
{
    private readonly Action<Exception, string>? _onCleanupFailure;

    private IngestWorkDirectory(string path, Action<Exception, string>? onCleanupFailure)
    {
        Path = path;
        _onCleanupFailure = onCleanupFailure;
    }

    public string Path { get; }

    public static IngestWorkDirectory CreateUnder(string parentDirectory, Action<Exception, string>? onCleanupFailure = null)
    {
        // The "N" format gives 32 hex digits with no dashes, so each run gets its own directory
        // name.
        var path = System.IO.Path.Combine(parentDirectory, $"arc-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        return new IngestWorkDirectory(path, onCleanupFailure);
    }

    /// <summary>
    /// A second Dispose is a no-op because of the Exists check. Any delete error goes to the
    /// callback, or is dropped when none was given.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (Directory.Exists(Path))
            {
                Directory.Delete(Path, recursive: true);
            }
        }
        catch (Exception ex)
        {
            _onCleanupFailure?.Invoke(ex, Path);
        }
    }
}
