/*
 * Declares immutable record types nested in LibraryIngestService that only carry data: outcome
 * counts for one scan pass, a library choice, and one ingest folder's configuration with its last
 * scan state.
 */
using System.Data.Common;
using System.IO.Compression;
using Microsoft.AspNetCore.Mvc;
using KavitaDiscordWeb.Models;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// Counts for one scan pass, one per outcome. ErrorMessage stays null when nothing failed.
    /// </summary>
    public sealed record LibraryIngestScanResult(
        int DiscoveryCount,
        int MatchedCount,
        int PendingCount,
        int ImportedCount,
        int BlockedCount,
        int FailedCount,
        string? ErrorMessage = null);

    /// <summary>
    /// Pairs a library's id and name with its type as a number and as a text label; the record
    /// keeps both as given and does not check that they agree.
    /// </summary>
    public sealed record IngestLibraryOption(
        int LibraryId,
        string LibraryName,
        int LibraryType,
        string LibraryTypeLabel);
    /// <summary>
    /// Holds one ingest folder's paths, flags and naming mode along with its library and last scan
    /// outcome. LastScannedAtUtc is nullable, and EffectivePath is stored as its own value, not
    /// computed from the other paths.
    /// </summary>
    public sealed record IngestFolderSettingsItem(
        int Id,
        int LibraryId,
        string LibraryName,
        int LibraryType,
        string LibraryTypeLabel,
        string SourcePath,
        string LocalPath,
        string CompletedFolderPath,
        string SkippedFolderPath,
        string ConflictFolderPath,
        string OnlineMarkerFileName,
        bool IsEnabled,
        bool AllowCreateNewSeriesFolders,
        string NamingMode,
        DateTime? LastScannedAtUtc,
        string LastScanStatus,
        string LastScanMessage,
        string EffectivePath);
}
