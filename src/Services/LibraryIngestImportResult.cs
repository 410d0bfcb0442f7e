namespace KavitaDiscordWeb.Services;

/// <summary>
/// Aggregate outcome of an import run: file counts per outcome plus byte totals
/// and the space saved.
/// </summary>
public sealed record LibraryIngestImportResult(
    int FilesProcessed,
    int FilesSkipped,
    int FilesFailed,
    int FilesConflicted,
    long TotalOriginalBytes,
    long TotalFinalBytes,
    long SpaceSavedBytes,
    int RunId);
