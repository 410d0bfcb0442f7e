/*
 * Holds the private nested data shapes a library inventory scan passes between its steps: a
 * discovered entry with its paths and its file and directory counts, a Kavita series paired with a
 * normalized path, a match tagged with how it was made, and a work item that bundles these for a
 * MangaBaka metadata lookup.
 */
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.MetadataProviders;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    private sealed partial record ResolvedLibraryScanTarget;

    /// <summary>
    /// KavitaCandidate is nullable, so a work item can carry a discovery that has no Kavita match.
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

    /// <summary>
    /// MatchMethod holds, as text, which rule paired this series with the discovery.
    /// </summary>
    private sealed record KavitaMatchResult(
        KavitaScanSeries Series,
        string MatchMethod);

    private sealed record KavitaSeriesCandidate(
        KavitaScanSeries Series,
        string NormalizedPath,
        string FolderName);

    /// <summary>
    /// The columns of a Kavita series the scan reads.
    /// </summary>
    private sealed class KavitaScanSeries
    {
        public int Id { get; init; }
        public int LibraryId { get; init; }
        public string? Name { get; init; }
        public string? LocalizedName { get; init; }
        public string? OriginalName { get; init; }
        public string? SortName { get; init; }
        public string? FolderPath { get; init; }
        public int AniListId { get; init; }
        public int MalId { get; init; }
        public int MangaBakaId { get; init; }
    }
}
