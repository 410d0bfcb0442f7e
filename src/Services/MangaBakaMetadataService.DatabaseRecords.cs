/*
 * Declares immutable record types, nested in the service, that carry download progress, published
 * checksum lookups, path checks, per-series rating facts, popularity shelf snapshots and the
 * configured database's state as plain data with value equality.
 */
using System;
using System.Collections.Generic;
using KavitaDiscordWeb.Models;
namespace KavitaDiscordWeb.Services;
public partial class MangaBakaMetadataService
{
    public sealed record ManagedDownloadProgress(int Percent, string Message);

    public sealed record ManagedDatabasePublishedChecksumResult(bool IsAvailable, string? Checksum, string? ErrorMessage);

    public sealed record DatabasePathValidationResult(bool IsValid, string NormalizedPath, string? ErrorMessage);

    /// <summary>
    /// The last five fields have defaults, so a caller may supply only the first five.
    /// </summary>
    public sealed record SeriesRatingFacts(
        double? Rating,
        int? DisplayedRating,
        int? Year,
        string? ContentRating,
        int? PopularityRank,
        bool HasAnime = false,
        string? Status = null,
        int? PublishedStartYear = null,
        int? PublicationSpanYears = null,
        int? PopularityMomentum = null);

    public sealed record PopularityShelfSnapshot(
        string PeriodKey,
        string TypeKey,
        IReadOnlyList<DiscoverPopularityEntry> Entries);

    public sealed record PopularitySnapshotBuild(
        IReadOnlyList<PopularityShelfSnapshot> Shelves,
        IReadOnlyList<string> AvailableTypes)
    {
        /// <summary>
        /// A shared instance with empty arrays, so callers get non-null lists without allocating
        /// new ones.
        /// </summary>
        public static PopularitySnapshotBuild Empty { get; } = new(
            Array.Empty<PopularityShelfSnapshot>(),
            Array.Empty<string>());
    }

    public sealed record ConfiguredDatabaseState(
        bool IsAvailable,
        string? ConfiguredPath,
        string? NormalizedPath,
        string? DatabaseVersion,
        string? ErrorMessage)
    {
        /// <summary>
        /// Lookups need availability and a non-blank normalized path, so IsAvailable true with a
        /// null or whitespace NormalizedPath still yields false.
        /// </summary>
        public bool CanLookup => IsAvailable && !string.IsNullOrWhiteSpace(NormalizedPath);
    }
}
