/*
 * Declares sealed positional records nested in the scan service, which therefore compare by value:
 * a per-library settings view carrying folder path choices, content flags and last scan outcome,
 * plus two separate input shapes for path mapping and content settings.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    public sealed partial record LibraryInventoryScanResult
    {
    }

    /// <summary>
    /// One selectable folder path; a list of these fills FolderPaths.
    /// </summary>
    public sealed record FolderPathOption(
        int FolderPathId,
        string KavitaPath);

    /// <summary>
    /// SelectedFolderPathId and LocalPath are nullable, so a library can appear with no chosen
    /// folder or local path.
    /// </summary>
    public sealed record LibraryPathSettingsItem(
        int LibraryId,
        string LibraryName,
        int LibraryType,
        string LibraryTypeLabel,
        string SupportedDatabaseName,
        bool IsSupported,
        IReadOnlyList<FolderPathOption> FolderPaths,
        int? SelectedFolderPathId,
        string? LocalPath,
        bool IsEnabled,
        bool BlockOutsideSharing,
        bool HideInSafeMode,
        string PreferredTitleLanguages,
        DateTime? LastScannedAtUtc,
        string? LastScanStatus,
        string? LastScanMessage);

    /// <summary>
    /// Carries only path fields and IsEnabled, keyed by LibraryId.
    /// </summary>
    public sealed record LibraryPathMappingInput(
        int LibraryId,
        int? SelectedFolderPathId,
        string? LocalPath,
        bool IsEnabled);

    /// <summary>
    /// Content flags are keyed by LibraryId like the path input.
    /// </summary>
    public sealed record LibraryContentSettingsInput(
        int LibraryId,
        bool BlockOutsideSharing,
        bool HideInSafeMode,
        string PreferredTitleLanguages);

    public sealed partial record InventoryBrowseQuery(
        string? SearchTerm,
        int? LibraryId,
        bool IncludeMatched,
        bool IncludeUnmatched,
        bool IncludeInactive,
        bool OnlyManualOverrides,
        int PageNumber,
        int PageSize);
}
