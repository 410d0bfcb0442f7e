/*
 * Defines two private records that the ingest service uses as matching candidates: a destination
 * folder from inventory and a Kavita series with its destination paths, each computing its
 * normalized lookup names once when the record is built.
 */
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    private sealed record InventoryDestinationCandidate(
        int Id,
        int LibraryId,
        string DisplayName,
        string RelativePath,
        string FullPath,
        int? KavitaSeriesId,
        string KavitaSeriesName,
        int? MangaBakaSeriesId)
    {
        /// <summary>
        /// Computed once, when the record is constructed, from DisplayName through
        /// NormalizeLookupName.
        /// </summary>
        public string NormalizedDisplayName { get; } = NormalizeLookupName(DisplayName);
    }

    private sealed record KavitaSeriesCandidate(
        Series Series,
        string DestinationFullPath,
        string DestinationRelativePath)
    {
        public IReadOnlyList<string> NameCandidates { get; } = BuildNameCandidates(Series);

        private static IReadOnlyList<string> BuildNameCandidates(Series series)
        {
            // Order matters: Name comes first, then LocalizedName, OriginalName and SortName.
            var names = new[]
            {
                NormalizeLookupName(series.Name),
                NormalizeLookupName(series.LocalizedName),
                NormalizeLookupName(series.OriginalName),
                NormalizeLookupName(series.SortName)
            };

            // Drops blank results and removes case-insensitive duplicates, keeping the first one
            // seen, so "one piece" from Name and "One Piece" from SortName leave only "one piece".
            return names
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
