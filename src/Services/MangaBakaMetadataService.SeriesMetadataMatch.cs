/*
 * Holds one matched series' metadata as an immutable record nested in the partial service class,
 * with list fields defaulting to empty arrays rather than null. WithTitleLanguages rebuilds the
 * four display title fields from TitleEntries through MangaBakaTitleSelector.SelectTitles and
 * leaves every other field unchanged. EnumerateTitleVariants yields the non-blank titles in a
 * fixed order, so calling it after WithTitleLanguages reflects the chosen languages.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Services.MetadataProviders;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class MangaBakaMetadataService
{
    public sealed record SeriesMetadataMatch
    {
        public int Id { get; init; }
        public string Title { get; init; } = string.Empty;
        public string? NativeTitle { get; init; }
        public string? RomanizedTitle { get; init; }
        public IReadOnlyList<string> AlternateTitles { get; init; } = Array.Empty<string>();
        public int? SourceAniListId { get; init; }
        public int? SourceMyAnimeListId { get; init; }
        public string? CoverImageUrl { get; init; }
        public int? Year { get; init; }
        public string? Status { get; init; }
        public string? Type { get; init; }
        public double? Rating { get; init; }
        public bool? HasAnime { get; init; }
        public string? ContentRating { get; init; }
        public string? FinalVolume { get; init; }
        public string? FinalChapter { get; init; }
        public string? TotalChapters { get; init; }
        public string? PublishedStartDate { get; init; }
        public string? PublishedEndDate { get; init; }
        public IReadOnlyList<string> Genres { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> Publishers { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> Authors { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> Artists { get; init; } = Array.Empty<string>();
        public string? Description { get; init; }
        public string MatchMethod { get; init; } = string.Empty;
        /// <summary>
        /// Per-language title entries that only WithTitleLanguages reads; when this is empty, the
        /// display titles stay exactly as they were initialised.
        /// </summary>
        public IReadOnlyList<MangaBakaTitleSelector.SeriesTitleEntry> TitleEntries { get; init; } = Array.Empty<MangaBakaTitleSelector.SeriesTitleEntry>();
        /// <summary>
        /// Extra title strings that EnumerateTitleVariants yields after all of the record's own
        /// titles.
        /// </summary>
        public IReadOnlyList<string> MatchedLookupTitles { get; init; } = Array.Empty<string>();

        public MangaBakaMetadataService.SeriesMetadataMatch WithTitleLanguages(IReadOnlyList<string> preferredLanguages)
        {
            // With no preferred languages or no title entries there is nothing to choose from, so
            // the same instance is returned instead of a copy.
            if (preferredLanguages.Count == 0 || TitleEntries.Count == 0)
            {
                return this;
            }

            var selectedTitles = MangaBakaTitleSelector.SelectTitles(TitleEntries, preferredLanguages);

            // The with-expression copies the record, so the original keeps its titles and only
            // these four title fields differ in the result.
            return this with
            {
                Title = selectedTitles.Title,
                NativeTitle = selectedTitles.NativeTitle,
                RomanizedTitle = selectedTitles.RomanizedTitle,
                AlternateTitles = selectedTitles.AlternateTitles
            };
        }

        /// <summary>
        /// Yields Title, NativeTitle, RomanizedTitle, the alternates, then the matched lookup
        /// titles, skipping null or whitespace entries without removing duplicates across sources.
        /// The sequence is lazy, so the fields are read only when it is enumerated.
        /// </summary>
        public IEnumerable<string> EnumerateTitleVariants()
        {
            if (!string.IsNullOrWhiteSpace(Title))
            {
                yield return Title;
            }

            if (!string.IsNullOrWhiteSpace(NativeTitle))
            {
                // The null-forgiving operator only silences the nullable warning, because the
                // check above already excludes null.
                yield return NativeTitle!;
            }

            if (!string.IsNullOrWhiteSpace(RomanizedTitle))
            {
                yield return RomanizedTitle!;
            }

            foreach (var title in AlternateTitles)
            {
                if (!string.IsNullOrWhiteSpace(title))
                {
                    yield return title;
                }
            }

            foreach (var title in MatchedLookupTitles)
            {
                if (!string.IsNullOrWhiteSpace(title))
                {
                    yield return title;
                }
            }
        }
    }
}
