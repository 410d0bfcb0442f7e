using System.Buffers;
using System.Runtime.Versioning;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// Browse row for one ingest item: the source file, the fields parsed from its name,
    /// its match state, the proposed destination and any container archive details.
    /// </summary>
    public sealed record IngestBrowseItem
    {
        // Source ingest_item row
        public int ItemId { get; init; }
        public int MappingId { get; init; }
        public int LibraryId { get; init; }
        /// <summary>
        /// Non-nullable strings default to "" rather than null, so an empty value means the
        /// initializer did not supply one.
        /// </summary>
        public string LibraryName { get; init; } = "";
        public string SourcePath { get; init; } = "";
        public string FileName { get; init; } = "";
        public string RelativePath { get; init; } = "";
        public string FullPath { get; init; } = "";

        // Parsed filename fields
        public string ParsedTitle { get; init; } = "";
        public string NormalizedParsedTitle { get; init; } = "";
        /// <summary>
        /// Numbers are kept as text, so any ordering by these values is string ordering. For
        /// example, "10" sorts before "9" under ordinal comparison.
        /// </summary>
        public string? ParsedVolume { get; init; }
        public string? ParsedChapter { get; init; }
        public string? ParsedChapterEnd { get; init; }
        public string? ParsedDecimal { get; init; }
        public string? ParsedPart { get; init; }
        public string? ParsedVersion { get; init; }
        public string? ParsedKind { get; init; }
        public string? ParsedChapterTitle { get; init; }
        public string? ParsedVolumeTitle { get; init; }
        public string? ParsedYear { get; init; }
        public string? ParsedGroup { get; init; }
        public string? ParsedFlags { get; init; }
        public bool IsOneShot { get; init; }

        // Matching / destination
        public string Status { get; init; } = "";
        public int? MatchedKavitaSeriesId { get; init; }
        public string? MatchedKavitaSeriesName { get; init; }
        /// <summary>
        /// Set separately from MangaBakaSeriesId. This record does not check that a true flag comes
        /// with a non-null id.
        /// </summary>
        public bool HasMangaBakaMatch { get; init; }
        public int? MangaBakaSeriesId { get; init; }
        public string? MangaBakaTitle { get; init; }
        public string? MangaBakaStatus { get; init; }
        /// <summary>
        /// Like Status, this defaults to "" when no match details are supplied.
        /// </summary>
        public string MatchMethod { get; init; } = "";
        public string MatchConfidence { get; init; } = "";
        public bool RequiresNewSeriesFolder { get; init; }
        public string ProposedSeriesName { get; init; } = "";
        public string ProposedFileName { get; init; } = "";
        public string DestinationRelativePath { get; init; } = "";
        public string DestinationFullPath { get; init; } = "";
        /// <summary>
        /// Nullable, unlike LastSeenAtUtc and LastScannedAtUtc. Those two fall back to
        /// DateTime.MinValue when the initializer omits them.
        /// </summary>
        public DateTime? MatchedAtUtc { get; init; }
        public DateTime? ImportedAtUtc { get; init; }
        public DateTime LastSeenAtUtc { get; init; }
        public DateTime LastScannedAtUtc { get; init; }
        public string Message { get; init; } = "";

        // Container archive details
        public bool IsContainerArchive { get; init; }
        /// <summary>
        /// Set separately from EmbeddedFiles. Nothing here keeps the two in step, so the count may
        /// differ from EmbeddedFiles.Count.
        /// </summary>
        public int? EmbeddedFileCount { get; init; }
        public string? ContainerNamingPattern { get; init; }
        /// <summary>
        /// Defaults to an empty list, so rows built without container details can be iterated
        /// without a null check. Record equality compares this list by reference, so two rows with
        /// the same embedded files in different list instances are not equal.
        /// </summary>
        public IReadOnlyList<ContainerEmbeddedFile> EmbeddedFiles { get; init; } = [];

        /// <summary>
        /// Written by hand because this record has no positional constructor, so the compiler
        /// generates no Deconstruct. The out parameters follow property declaration order, so
        /// adding, removing or reordering a property means updating this list and every positional
        /// deconstruction of the record.
        /// </summary>
        public void Deconstruct(
            out int ItemId, out int MappingId, out int LibraryId, out string LibraryName,
            out string SourcePath, out string FileName, out string RelativePath, out string FullPath,
            out string ParsedTitle, out string NormalizedParsedTitle, out string? ParsedVolume,
            out string? ParsedChapter, out string? ParsedChapterEnd, out string? ParsedDecimal,
            out string? ParsedPart, out string? ParsedVersion, out string? ParsedKind,
            out string? ParsedChapterTitle, out string? ParsedVolumeTitle, out string? ParsedYear,
            out string? ParsedGroup, out string? ParsedFlags, out bool IsOneShot,
            out string Status, out int? MatchedKavitaSeriesId, out string? MatchedKavitaSeriesName,
            out bool HasMangaBakaMatch, out int? MangaBakaSeriesId, out string? MangaBakaTitle,
            out string? MangaBakaStatus, out string MatchMethod, out string MatchConfidence,
            out bool RequiresNewSeriesFolder, out string ProposedSeriesName, out string ProposedFileName,
            out string DestinationRelativePath, out string DestinationFullPath,
            out DateTime? MatchedAtUtc, out DateTime? ImportedAtUtc,
            out DateTime LastSeenAtUtc, out DateTime LastScannedAtUtc, out string Message,
            out bool IsContainerArchive, out int? EmbeddedFileCount, out string? ContainerNamingPattern,
            out IReadOnlyList<ContainerEmbeddedFile> EmbeddedFiles)
        {
            (ItemId, MappingId, LibraryId, LibraryName, SourcePath, FileName, RelativePath, FullPath) =
                (this.ItemId, this.MappingId, this.LibraryId, this.LibraryName,
                 this.SourcePath, this.FileName, this.RelativePath, this.FullPath);

            (ParsedTitle, NormalizedParsedTitle, ParsedVolume, ParsedChapter, ParsedChapterEnd,
             ParsedDecimal, ParsedPart, ParsedVersion, ParsedKind, ParsedChapterTitle,
             ParsedVolumeTitle, ParsedYear, ParsedGroup, ParsedFlags, IsOneShot) =
                (this.ParsedTitle, this.NormalizedParsedTitle, this.ParsedVolume, this.ParsedChapter,
                 this.ParsedChapterEnd, this.ParsedDecimal, this.ParsedPart, this.ParsedVersion,
                 this.ParsedKind, this.ParsedChapterTitle, this.ParsedVolumeTitle, this.ParsedYear,
                 this.ParsedGroup, this.ParsedFlags, this.IsOneShot);

            (Status, MatchedKavitaSeriesId, MatchedKavitaSeriesName, HasMangaBakaMatch,
             MangaBakaSeriesId, MangaBakaTitle, MangaBakaStatus, MatchMethod, MatchConfidence,
             RequiresNewSeriesFolder) =
                (this.Status, this.MatchedKavitaSeriesId, this.MatchedKavitaSeriesName,
                 this.HasMangaBakaMatch, this.MangaBakaSeriesId, this.MangaBakaTitle,
                 this.MangaBakaStatus, this.MatchMethod, this.MatchConfidence,
                 this.RequiresNewSeriesFolder);

            (ProposedSeriesName, ProposedFileName, DestinationRelativePath, DestinationFullPath,
             MatchedAtUtc, ImportedAtUtc, LastSeenAtUtc, LastScannedAtUtc, Message) =
                (this.ProposedSeriesName, this.ProposedFileName, this.DestinationRelativePath,
                 this.DestinationFullPath, this.MatchedAtUtc, this.ImportedAtUtc,
                 this.LastSeenAtUtc, this.LastScannedAtUtc, this.Message);

            (IsContainerArchive, EmbeddedFileCount, ContainerNamingPattern, EmbeddedFiles) =
                (this.IsContainerArchive, this.EmbeddedFileCount, this.ContainerNamingPattern,
                 this.EmbeddedFiles);
        }
    }

    /// <summary>
    /// One file inside a container archive, with its proposed name and the volume and
    /// chapter read for it.
    /// </summary>
    public sealed record ContainerEmbeddedFile(
        string RawName,
        string ProposedName,
        string? Volume = null,
        string? Chapter = null,
        bool IsOverridden = false,
        bool CollidesWithSibling = false);

    /// <summary>
    /// Snapshot of the parser's output for one file.
    /// </summary>
    public sealed record IngestParserDiagnostics(
        string SourcePath,
        string FileName,
        string RelativePath,
        string FullPath,
        string ParsedTitle,
        string NormalizedParsedTitle,
        string? ParsedVolume,
        string? ParsedChapter,
        string? ParsedChapterEnd,
        string? ParsedDecimal,
        string? ParsedPart,
        string? ParsedVersion,
        string? ParsedKind,
        string? ParsedChapterTitle,
        string? ParsedVolumeTitle,
        string? ParsedYear,
        string? ParsedGroup,
        string? ParsedFlags,
        bool IsOneShot);
}
