using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.MetadataProviders;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    private sealed partial record ResolvedLibraryScanTarget;

    /// <summary>
    /// KavitaCandidate is nullable, so a work item can exist for a discovered folder with no
    /// matched series.
    /// </summary>
    private sealed record LookupWorkItem(
        DiscoveryCandidate Discovery,
        KavitaMatchResult? KavitaCandidate,
        MangaBakaMetadataService.SeriesMetadataLookupItem LookupItem,
        string LookupSignature);

    private sealed record DiscoveryCandidate(
        string RelativePath,
        string FullPath,
        string DisplayName,
        int FileCount,
        int DirectoryCount);

    private sealed record KavitaMatchResult(
        Series Series,
        string MatchMethod);

    /// <summary>
    /// Pairs a series with its NormalizedPath, the form used when matching paths.
    /// </summary>
    private sealed record KavitaSeriesCandidate(
        Series Series,
        string NormalizedPath);
}
