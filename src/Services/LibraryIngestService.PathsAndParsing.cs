/*
 * Turns downloaded file names and folder paths into parsed series titles and review decisions for
 * ingest, and maps series folders reported by Kavita onto the local manga root.
 * AnalyzeRawDownloadTitle parses one file through the tokenizer, falling back to the nearest
 * usable folder name. AnalyzeContainerArchiveTitle runs that parse over every entry embedded in a
 * container archive and lets the entries vote on a series; the container's own name takes over
 * when the vote fails, or replaces the voted title when it is a longer form of it.
 * LooksUsableParsedTitle rejects titles made only of release tags. The path helpers normalize to
 * full paths and test containment by separator-terminated prefix.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// Preferred series name: the MangaBaka match title when present,
    /// otherwise the parsed title, falling back to the file name.
    /// </summary>
    private static string GetPreferredSeriesName(
        MangaBakaMetadataService.SeriesMetadataMatch mangaBakaMatch,
        LibraryIngestItem item)
    {
        // Nested ternary: a non-blank match title wins; otherwise a non-blank parsed title;
        // otherwise the raw file name. For example, a blank match title and a parsed title of
        // "Berserk" give "Berserk".
        return string.IsNullOrWhiteSpace(mangaBakaMatch.Title)
            ? string.IsNullOrWhiteSpace(item.ParsedTitle)
                ? item.FileName
                : item.ParsedTitle
            : mangaBakaMatch.Title;
    }

    /// <summary>
    /// Plain files go to review only when the tokenizer classed them as "unknown" (compared
    /// case-insensitively). Containers go to review whenever at least one embedded entry has no
    /// volume or chapter number, whatever their own ParsedKind is.
    /// </summary>
    internal static bool ShouldForceReview(LibraryIngestItem item)
    {
        if (!item.IsContainerArchive)
        {
            return string.Equals(item.ParsedKind, "unknown", StringComparison.OrdinalIgnoreCase);
        }

        return !ContainerInnerFilesAreNumbered(item);
    }

    /// <summary>
    /// True when every embedded file of a container carries a volume or
    /// chapter number, either parsed from its name or supplied by a parse
    /// override.
    /// </summary>
    private static bool ContainerInnerFilesAreNumbered(LibraryIngestItem item)
    {
        var embeddedNames = ParseEmbeddedEntryNames(item.EmbeddedEntryNamesJson);
        // A container with no recorded entry names returns false here, so ShouldForceReview always
        // sends it to review.
        if (embeddedNames.Count == 0)
        {
            return false;
        }

        // The first non-null name in the chain is used; all three may be null, and that null is
        // passed on to the naming resolver.
        var seriesName = item.MatchedKavitaSeriesName ?? item.ProposedSeriesName ?? item.ParsedTitle;
        var overrides = LibraryIngestEmbeddedParseOverrides.Parse(item.EmbeddedParseOverridesJson);
        return embeddedNames.All(name =>
        {
            // An entry with any override counts as numbered, whatever the override holds.
            if (overrides.GetValueOrDefault(name) is not null)
            {
                return true;
            }

            // The "clean" mode and a null override test the entry's own name; only the Volume and
            // Chapter of the result are used, and one of them being non-blank is enough.
            var naming = LibraryIngestFileNaming.ResolveEmbeddedNaming(
                name,
                seriesName,
                "clean",
                parseOverride: null);
            return !string.IsNullOrWhiteSpace(naming.Volume)
                   || !string.IsNullOrWhiteSpace(naming.Chapter);
        });
    }

    /// <summary>
    /// Classifies a match by substrings of the method name, checked in order: high, then medium,
    /// then low. Because the high checks run first, a name such as "NormalizedExact" is "high", not
    /// "medium". A blank or null name is "low".
    /// </summary>
    private static string ClassifyMatchConfidence(string matchMethod)
    {
        if (string.IsNullOrWhiteSpace(matchMethod))
        {
            return "low";
        }

        if (matchMethod.Contains("ID", StringComparison.OrdinalIgnoreCase)
            || matchMethod.Contains("Exact", StringComparison.OrdinalIgnoreCase)
            || matchMethod.StartsWith("Dictionary", StringComparison.OrdinalIgnoreCase))
        {
            return "high";
        }

        if (matchMethod.Contains("Normalized", StringComparison.OrdinalIgnoreCase)
            || matchMethod.Contains("Compact", StringComparison.OrdinalIgnoreCase))
        {
            return "medium";
        }

        return "low";
    }

    /// <summary>
    /// Returns string.Empty for blank input and never returns null. Each run of invalid file-name
    /// characters, directory separators or whitespace becomes one space, and control characters are
    /// dropped. For example, "  a/b  c" is trimmed to "a/b  c"; '/' becomes a space, and the two
    /// spaces before 'c' collapse to one, giving "a b c".
    /// </summary>
    private static string? SanitizeFolderSegment(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return string.Empty;
        }

        var invalidChars = Path.GetInvalidFileNameChars().ToHashSet();
        // Each input character writes at most one output character, so a buffer the length of the
        // raw value is always large enough.
        Span<char> span = stackalloc char[rawValue.Length];
        var spanLength = 0;
        var needsSpace = false;

        foreach (var character in rawValue.Trim())
        {
            if (invalidChars.Contains(character) ||
                character == Path.DirectorySeparatorChar ||
                character == Path.AltDirectorySeparatorChar)
            {
                // The spanLength > 0 check stops a leading space. The needsSpace flag makes a run
                // of separators produce a single space.
                if (!needsSpace && spanLength > 0)
                {
                    span[spanLength++] = ' ';
                    needsSpace = true;
                }

                continue;
            }

            if (char.IsControl(character))
            {
                continue;
            }

            if (char.IsWhiteSpace(character))
            {
                if (!needsSpace && spanLength > 0)
                {
                    span[spanLength++] = ' ';
                    needsSpace = true;
                }

                continue;
            }

            span[spanLength++] = character;
            needsSpace = false;
        }

        // Trim trailing space.
        if (spanLength > 0 && span[spanLength - 1] == ' ')
        {
            // Because runs are collapsed, there is at most one trailing space. It appears when the
            // input ends with an invalid character, for example "abc?" becomes "abc " and then
            // "abc".
            spanLength--;
        }

        return spanLength == 0 ? string.Empty : new string(span[..spanLength]);
    }

    /// <summary>
    /// Builds the candidate from Kavita's lowest folder path. The path is first mapped under the
    /// local root. The plain normalized path is used only when that mapping gives null.
    /// </summary>
    private static KavitaSeriesCandidate CreateSeriesCandidate(
        Series series,
        string? kavitaRootPath,
        string? effectiveRootPath)
    {
        // Translate paths reported by Kavita into local coordinates so
        // GetRelativePath is safe to call.
        var destinationFullPath = TranslateSeriesPathToLocal(
            series.LowestFolderPath, kavitaRootPath, effectiveRootPath)
            ?? NormalizeExistingPath(series.LowestFolderPath);
        // This is null when either path is missing or when the destination lies outside the
        // effective root.
        var destinationRelativePath = BuildDestinationRelativePath(effectiveRootPath, destinationFullPath);
        return new KavitaSeriesCandidate(series, destinationFullPath, destinationRelativePath);
    }

    private static string? BuildDestinationRelativePath(string? effectiveRootPath, string? destinationFullPath)
    {
        if (string.IsNullOrWhiteSpace(effectiveRootPath) || string.IsNullOrWhiteSpace(destinationFullPath))
        {
            return null;
        }

        // Both sides are normalized before comparison so that trailing separators and relative
        // segments do not affect the containment test.
        var normalizedEffectiveRootPath = NormalizeExistingPath(effectiveRootPath);
        var normalizedDestinationFullPath = NormalizeExistingPath(destinationFullPath);
        if (normalizedEffectiveRootPath is null || normalizedDestinationFullPath is null)
        {
            return null;
        }

        // Checking containment first means the result never climbs out of the root with "..". For
        // example, root /data/manga and destination /data/manga/One give "One", and a destination
        // equal to the root gives ".".
        return IsSameOrChildPath(normalizedEffectiveRootPath, normalizedDestinationFullPath)
            ? Path.GetRelativePath(normalizedEffectiveRootPath, normalizedDestinationFullPath)
            : null;
    }

    /// <summary>
    /// Maps a Kavita-reported series folder into WebUI's local view of the same
    /// drive. Returns null when the path cannot be normalized. Falls back to the
    /// normalized input when no translation applies (a root path unset, or the
    /// path lies outside the Kavita root).
    /// </summary>
    /// <param name="lowestFolderPath">Path reported by Kavita (e.g. /opt/manga/series/example)</param>
    /// <param name="kavitaRootPath">Kavita Library.FolderPath to strip as a prefix (e.g. /opt/manga)</param>
    /// <param name="effectiveRootPath">WebUI's effective manga root (e.g. /Users/foo/manga)</param>
    private static string? TranslateSeriesPathToLocal(
        string? lowestFolderPath,
        string? kavitaRootPath,
        string? effectiveRootPath)
    {
        var normalizedLowest = NormalizeExistingPath(lowestFolderPath);
        if (normalizedLowest is null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(kavitaRootPath) || string.IsNullOrWhiteSpace(effectiveRootPath))
        {
            return normalizedLowest;
        }

        // An exact match of the Kavita root maps straight to the effective root, returned as
        // given.
        if (string.Equals(normalizedLowest, kavitaRootPath, StringComparison.OrdinalIgnoreCase))
        {
            return effectiveRootPath;
        }

        // Adding a separator to the prefix stops a sibling such as /opt/manga2 from matching the
        // root /opt/manga.
        var rootPrefix = kavitaRootPath + Path.DirectorySeparatorChar;
        if (!normalizedLowest.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return normalizedLowest;
        }

        // The remainder after the prefix is re-rooted under the effective root. For example, with
        // root /opt/manga and effective root /srv/m, /opt/manga/a/b becomes /srv/m/a/b. A null
        // here comes only from that combined path failing to normalize.
        var relative = normalizedLowest[rootPrefix.Length..];
        return NormalizeExistingPath(Path.Combine(effectiveRootPath, relative));
    }

    /// <summary>
    /// Resolves to a full path and removes a trailing separator (a filesystem root keeps its
    /// separator). It returns null for blank input or for any exception from Path.GetFullPath. It
    /// does not check that the path exists, and a relative input resolves against the process's
    /// current directory.
    /// </summary>
    private static string? NormalizeExistingPath(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return null;
        }

        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(rawPath.Trim()));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Tells a blank mapping row from a real one: the row is non-blank if it has an Id, a positive
    /// LibraryId, or a non-blank path. A LibraryId of zero or less counts as unset.
    /// </summary>
    private static bool HasAnyValue(IngestFolderMappingInput input)
    {
        return input.Id.HasValue
               || input.LibraryId > 0
               || !string.IsNullOrWhiteSpace(input.SourcePath)
               || !string.IsNullOrWhiteSpace(input.LocalPath);
    }

    /// <summary>
    /// A non-blank LocalPath overrides SourcePath; otherwise SourcePath is returned as stored.
    /// </summary>
    private static string GetEffectivePath(LibraryIngestFolderMapping mapping)
    {
        return string.IsNullOrWhiteSpace(mapping.LocalPath)
            ? mapping.SourcePath
            : mapping.LocalPath;
    }

    /// <summary>
    /// A blank value throws with the field name in the message; any other value goes on to
    /// NormalizePath, which can also throw.
    /// </summary>
    private static string NormalizeRequiredPath(string rawPath, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            throw new InvalidOperationException($"{fieldName} is required.");
        }

        return NormalizePath(rawPath, fieldName);
    }

    /// <summary>
    /// A blank value becomes null instead of throwing; other values are validated the same way as
    /// required paths.
    /// </summary>
    private static string? NormalizeOptionalPath(string? rawPath, string fieldName)
    {
        return string.IsNullOrWhiteSpace(rawPath)
            ? null
            : NormalizePath(rawPath, fieldName);
    }

    /// <summary>
    /// Reduces an online-source marker rule value (a bare file name) to its
    /// trimmed form, throwing when the value looks like a path rather than a
    /// file name. Markers live at the ingest root, so the stored rule is just
    /// the file name itself.
    /// </summary>
    private static string? NormalizeMarkerFileName(string? rawName)
    {
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return null;
        }

        // Trimming happens before the checks, so surrounding whitespace is accepted and then
        // removed.
        var trimmed = rawName.Trim();
        // Reject anything that looks like a path; the rule is a bare file name
        // located at the ingest root. Slashes and OS-reserved filename
        // characters signal a non-filename value.
        if (trimmed.Contains(Path.DirectorySeparatorChar)
            || trimmed.Contains(Path.AltDirectorySeparatorChar)
            || trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new InvalidOperationException(
                "Online marker file must be a bare file name (no slashes or path), located at the ingest root.");
        }

        return trimmed;
    }

    /// <summary>
    /// Unlike NormalizeExistingPath, this keeps any trailing separator and throws with the field
    /// name instead of returning null. Relative input resolves against the current directory rather
    /// than being rejected.
    /// </summary>
    private static string NormalizePath(string rawPath, string fieldName)
    {
        try
        {
            return Path.GetFullPath(rawPath.Trim());
        }
        catch (Exception)
        {
            throw new InvalidOperationException($"{fieldName} must be a valid absolute path.");
        }
    }

    /// <summary>
    /// Symmetric: true when either path contains the other or they are equal. For example, /a and
    /// /a/b overlap, but /a and /ab do not.
    /// </summary>
    private static bool PathsOverlap(string leftPath, string rightPath)
    {
        return IsSameOrChildPath(leftPath, rightPath)
               || IsSameOrChildPath(rightPath, leftPath);
    }

    /// <summary>
    /// Both paths get exactly one trailing separator, so equal paths match and /manga is not
    /// treated as a parent of /manga2. The comparison ignores case on every platform, and
    /// separators inside the paths are not unified.
    /// </summary>
    private static bool IsSameOrChildPath(string candidateParentPath, string candidateChildPath)
    {
        var normalizedParent = candidateParentPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalizedChild = candidateChildPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        return normalizedChild.StartsWith(normalizedParent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins the three values with '|' and writes a missing value as an empty field, so the field
    /// count stays fixed. For example, "a/b.cbz" with size 2048 and no timestamp gives
    /// "a/b.cbz|2048|". A change in size or modification ticks changes the fingerprint.
    /// </summary>
    private static string BuildSourceFingerprint(string relativePath, long? fileSizeBytes, DateTime? lastModifiedUtc)
    {
        return string.Join(
            '|',
            relativePath,
            fileSizeBytes?.ToString() ?? string.Empty,
            lastModifiedUtc?.Ticks.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Keeps only the title from the full diagnostics, so no folder-hint or decision text reaches
    /// the caller.
    /// </summary>
    private string ParseRawDownloadTitle(string fileName, string relativePath)
    {
        return AnalyzeRawDownloadTitle(fileName, relativePath).ParsedTitle;
    }

    private async Task<StagingDiagnostics> ResolveStagingDiagnosticsAsync(
        string fullPath,
        string fileName,
        string relativePath,
        CancellationToken cancellationToken)
    {
        // The archive service is the only source of entry names here. An empty list means the file
        // is handled as a plain download.
        var containerEntries = await _archiveService.GetContainerEntryNamesAsync(fullPath, cancellationToken);

        if (containerEntries.Count > 0)
        {
            var containerDiagnostics = AnalyzeContainerArchiveTitle(fileName, containerEntries);
            // A null container result, when neither the vote nor the container's name produced a
            // title, falls back to the plain file analysis. The entry list is kept in both cases
            // so the caller still receives it.
            if (containerDiagnostics is not null)
            {
                return new StagingDiagnostics(containerDiagnostics, containerEntries);
            }
        }

        return new StagingDiagnostics(
            AnalyzeRawDownloadTitle(fileName, relativePath),
            containerEntries);
    }

    // The series of a container archive is voted on by its embedded file
    // names. When no title wins a majority, the container's own name is used
    // instead (or the row is marked for review). When the vote holds, a
    // container name that strictly extends the voted title and matches most
    // embedded names supplies the fuller title.
    internal static IngestParserDiagnostics? AnalyzeContainerArchiveTitle(
        string containerFileName,
        IReadOnlyList<string> embeddedArchiveNames)
    {
        // Each embedded name is parsed without a folder hint. Names whose normalized title is
        // blank, such as numbering-only names, are left out of the vote.
        var embeddedCandidates = embeddedArchiveNames
            .Select(name => AnalyzeRawDownloadTitle(name, null))
            .Where(diagnostics => !string.IsNullOrWhiteSpace(diagnostics.NormalizedParsedTitle))
            .ToList();

        if (embeddedCandidates.Count == 0)
        {
            // With no voters the container's own name decides, and that can be null, which is why
            // the method is nullable.
            return BuildContainerOwnNameDiagnostics(containerFileName, embeddedArchiveNames.Count);
        }

        // Titles group case-insensitively. Ties on size go to the group with more entries not
        // classed "unknown". Any remaining tie keeps the first group in entry order, because the
        // LINQ ordering is stable.
        var mostCommonTitle = embeddedCandidates
            .GroupBy(diagnostics => diagnostics.NormalizedParsedTitle, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenByDescending(group => group.Count(d => !string.Equals(
                d.ParsedKind, "unknown", StringComparison.OrdinalIgnoreCase)))
            .First();

        // The first entry of the winning group supplies the title's casing and the other parsed
        // fields.
        var votingEmbedded = mostCommonTitle.First();

        // Without a majority among the embedded names, prefer the container's
        // own name; failing that, mark the row unknown so it reaches review.
        if (embeddedCandidates.Count > 1
            && mostCommonTitle.Count() * 2 <= embeddedCandidates.Count)
        {
            var containerOwn = BuildContainerOwnNameDiagnostics(
                containerFileName, embeddedArchiveNames.Count);
            if (containerOwn is not null)
            {
                return containerOwn;
            }

            // Keeps the leading title but forces ParsedKind to "unknown" and records why in the
            // decision text.
            return votingEmbedded with
            {
                CandidateSource = "container",
                Strategy = "container-archive",
                Decision =
                    $"Container archive: the {embeddedArchiveNames.Count} embedded file name(s) did not agree "
                    + "on a series and the container's own name yielded no title, so this needs review.",
                ParsedKind = "unknown"
            };
        }

        var diagnostics = votingEmbedded;
        var voteCount = mostCommonTitle.Count();

        // The voted title is replaced only when the container's name is a longer form of it that
        // most entries also parse under.
        var richerTitle = ResolveRicherContainerOwnTitle(
            containerFileName, embeddedArchiveNames, diagnostics.ParsedTitle);
        if (richerTitle is not null)
        {
            diagnostics = diagnostics with
            {
                ParsedTitle = richerTitle,
                NormalizedParsedTitle = NormalizeLookupName(richerTitle)
            };
        }

        var decision = richerTitle is not null
            ? $"Container archive: {voteCount} of {embeddedArchiveNames.Count} embedded file name(s) agreed on a series, "
              + $"and the container's own name ('{richerTitle}') carried the fuller title, so that was used."
            : $"Container archive: parsed series title from {voteCount} of {embeddedArchiveNames.Count} embedded file name(s) "
              + $"('{diagnostics.ParsedTitle}'); the container's own name was ignored.";

        // The row stands for the whole container, so per-file numbering from the voting entry is
        // cleared and the kind is fixed to chapter.
        return diagnostics with
        {
            CandidateSource = "container",
            Strategy = "container-archive",
            Decision = decision,
            ParsedVolume = null,
            ParsedChapter = null,
            ParsedChapterEnd = null,
            ParsedDecimal = null,
            ParsedPart = null,
            ParsedVersion = null,
            ParsedChapterTitle = null,
            ParsedVolumeTitle = null,
            ParsedKind = "chapter",
            IsOneShot = false
        };
    }

    private static IngestParserDiagnostics? BuildContainerOwnNameDiagnostics(
        string containerFileName, int embeddedCount)
    {
        // The container name's core must pass the release-metadata test; otherwise null tells the
        // caller to try something else.
        var core = MangaFilenameTokenizer.ExtractCore(containerFileName);
        if (!LooksUsableParsedTitle(core))
        {
            return null;
        }

        // Parsing the container name as a plain file keeps fields not overwritten below, such as
        // year, group and flags, while the title, numbering and kind are replaced.
        return AnalyzeRawDownloadTitle(containerFileName, null) with
        {
            CandidateSource = "container",
            Strategy = "container-archive",
            Decision = $"Container archive: the {embeddedCount} embedded file name(s) carried no usable series "
                       + $"(numbering only, or no agreement), so the container's own name ('{core}') was used.",
            ParsedTitle = core!,
            NormalizedParsedTitle = NormalizeLookupName(core),
            ParsedVolume = null,
            ParsedChapter = null,
            ParsedChapterEnd = null,
            ParsedDecimal = null,
            ParsedPart = null,
            ParsedVersion = null,
            ParsedChapterTitle = null,
            ParsedVolumeTitle = null,
            ParsedKind = "chapter",
            IsOneShot = false
        };
    }

    /// <summary>
    /// Returns the container's own title when it strictly extends the voted
    /// title and a majority of the embedded names parse with it as their
    /// series; otherwise null.
    /// </summary>
    internal static string? ResolveRicherContainerOwnTitle(
        string containerFileName,
        IReadOnlyList<string> embeddedArchiveNames,
        string votedTitle)
    {
        // Conditions: the core must be non-blank, must differ from the voted title after
        // normalization, and must start with it. A blank voted title passes the prefix test. For
        // example, voted "Hero" and core "Hero Academia" qualify; core "Hero" does not.
        var core = MangaFilenameTokenizer.ExtractCore(containerFileName);
        if (string.IsNullOrWhiteSpace(core))
        {
            return null;
        }

        var normalizedCore = NormalizeLookupName(core);
        var normalizedVoted = NormalizeLookupName(votedTitle);
        if (string.IsNullOrWhiteSpace(normalizedCore)
            || string.Equals(normalizedCore, normalizedVoted, StringComparison.Ordinal)
            || (!string.IsNullOrWhiteSpace(normalizedVoted)
                && !normalizedCore.StartsWith(normalizedVoted, StringComparison.Ordinal)))
        {
            return null;
        }

        // Count the embedded names that parse with the container's title as
        // their known series.
        var withCore = embeddedArchiveNames.Count(name =>
            string.Equals(
                MangaFilenameTokenizer.ParseWithKnownSeries(name, core).Series,
                core,
                StringComparison.Ordinal));

        // Require a strict majority of the embedded names.
        if (withCore * 2 <= embeddedArchiveNames.Count)
        {
            return null;
        }

        return core;
    }

    internal static IngestParserDiagnostics AnalyzeRawDownloadTitle(string fileName, string? relativePath)
    {
        var fileNameOnly = fileName ?? string.Empty;
        // The folder hint goes to the tokenizer and also serves as the series when the tokenizer's
        // own series fails the metadata test.
        var folderHint = ResolveFolderHint(relativePath);
        var parsed = MangaFilenameTokenizer.Parse(fileNameOnly, folderHint);

        var seriesName = parsed.Series;
        var usedFolderHint = false;
        if (!LooksUsableParsedTitle(seriesName) && LooksUsableParsedTitle(folderHint))
        {
            seriesName = folderHint!;
            usedFolderHint = true;
        }

        var hasNumericalSignal = !string.IsNullOrWhiteSpace(parsed.Chapter)
                                 || !string.IsNullOrWhiteSpace(parsed.Volume);

        // Because of the IsNullOrWhiteSpace test, only a blank series with no chapter or volume
        // falls back to the file name. A numbered file with no title, such as one named only by
        // chapter, keeps a blank series. A non-blank series made of release tags is kept as it
        // stands.
        if (!LooksUsableParsedTitle(seriesName) && string.IsNullOrWhiteSpace(seriesName) && !hasNumericalSignal)
        {
            seriesName = Path.GetFileNameWithoutExtension(fileNameOnly) ?? fileNameOnly;
        }

        var kindString = KindToString(parsed.Kind);

        // The decision text follows the tokenizer's kind. It notes use of the parent folder only
        // for numbered kinds.
        var decision = parsed.Kind switch
        {
            ParsedFileKind.Unknown => "Tokenizer found no chapter or volume number; this needs review.",
            ParsedFileKind.Oneshot => "Tokenizer detected an explicit one-shot tag; no numbering expected.",
            ParsedFileKind.Cover => "Tokenizer detected a cover image, not a chapter.",
            _ => usedFolderHint
                ? $"Tokenizer parsed a {kindString}; series taken from the parent folder."
                : $"Tokenizer parsed a {kindString} cleanly."
        };

        return ToDiagnostics("filename", fileNameOnly, "tokenizer", decision, parsed, seriesName);
    }

    /// <summary>
    /// Returns the deepest directory segment that does not start with '!'. For example,
    /// "Manga/!incoming/ch1.cbz" splits into "Manga" and "!incoming", skips the second and returns
    /// "Manga". A file at the root, or one whose segments all start with '!', gives null.
    /// </summary>
    private static string? ResolveFolderHint(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(relativePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }

        var segments = directory.Split(
            new[] { '/', '\\' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        for (var index = segments.Length - 1; index >= 0; index--)
        {
            var segment = segments[index];
            if (segment.StartsWith('!'))
            {
                continue;
            }

            return segment;
        }

        return null;
    }

    private static string KindToString(ParsedFileKind kind)
    {
        // Lowercases the enum name, for example Oneshot becomes "oneshot" and Unknown becomes
        // "unknown", which matches the string comparisons made against ParsedKind.
        return kind.ToString().ToLowerInvariant();
    }

    private static IngestParserDiagnostics ToDiagnostics(
        string source,
        string raw,
        string strategy,
        string decision,
        ParsedFilename parsed,
        string series)
    {
        // The arguments are positional, so their order must match the record's constructor. Flags
        // are joined with ", " or become null when there are none, and IsOneShot is derived only
        // from the kind.
        return new IngestParserDiagnostics(
            source,
            raw,
            strategy,
            decision,
            series,
            NormalizeLookupName(series),
            parsed.Volume,
            parsed.Chapter,
            parsed.ChapterEnd,
            parsed.Decimal,
            parsed.Part,
            parsed.Version,
            parsed.ChapterTitle,
            parsed.VolumeTitle,
            parsed.Year,
            parsed.Group,
            parsed.Flags.Count > 0 ? string.Join(", ", parsed.Flags) : null,
            KindToString(parsed.Kind),
            parsed.Kind == ParsedFileKind.Oneshot);
    }

    /// <summary>
    /// Builds a per-entry naming preview for a container. Blank entry names are skipped, each
    /// entry's override is looked up by its exact name, and the last field is first set to false
    /// and later marks name collisions.
    /// </summary>
    private IReadOnlyList<ContainerEmbeddedFile> BuildContainerEmbeddedPreview(
        string? embeddedEntryNamesJson,
        string? embeddedParseOverridesJson,
        string? seriesName,
        string? namingMode)
    {
        var embeddedNames = ParseEmbeddedEntryNames(embeddedEntryNamesJson);
        if (embeddedNames.Count == 0)
        {
            return Array.Empty<ContainerEmbeddedFile>();
        }

        var overrides = LibraryIngestEmbeddedParseOverrides.Parse(embeddedParseOverridesJson);
        var files = embeddedNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name =>
            {
                var overrideValue = overrides.GetValueOrDefault(name);
                var naming = LibraryIngestFileNaming.ResolveEmbeddedNaming(
                    name, seriesName, namingMode, overrideValue);

                return new ContainerEmbeddedFile(
                    name,
                    naming.ProposedFileName,
                    naming.Volume,
                    naming.Chapter,
                    overrideValue is not null,
                    false);
            })
            .ToList();

        // Proposed names are grouped case-insensitively, and every member of a group of two or
        // more is flagged. Blank proposed names are never flagged. For example, two entries that
        // both propose "Series v01.cbz" are both marked.
        var collided = files
            .Where(file => !string.IsNullOrWhiteSpace(file.ProposedName))
            .GroupBy(
                file => file.ProposedName,
                StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .SelectMany(group => group)
            .ToHashSet();

        // Without collisions the first list is returned unchanged.
        if (collided.Count == 0)
        {
            return files;
        }

        return files
            .Select(file => collided.Contains(file)
                ? file with { CollidesWithSibling = true }
                : file)
            .ToList();
    }

    /// <summary>
    /// A title is usable when it normalizes to something non-blank that is not made up only of
    /// release tags.
    /// </summary>
    private static bool LooksUsableParsedTitle(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        var normalized = NormalizeLookupName(candidate);
        return !string.IsNullOrWhiteSpace(normalized) && !LooksLikeReleaseMetadata(normalized);
    }

    /// <summary>
    /// True when the normalized text contains a known release phrase, or when every token is a
    /// known metadata token or matches LooksLikeMetadataPattern. For example, tokens "1080p" and
    /// "v2" count as metadata, while "berserk 2021" does not, because "berserk" is unrecognized.
    /// </summary>
    private static bool LooksLikeReleaseMetadata(string? candidate)
    {
        var normalized = NormalizeLookupName(candidate);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (ReleaseMetadataPhrases.Any(phrase => normalized.Contains(phrase, StringComparison.Ordinal)))
        {
            return true;
        }

        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return false;
        }

        var metadataTokenCount = 0;
        var sawMetadataToken = false;

        foreach (var token in tokens)
        {
            if (ReleaseMetadataTokens.Contains(token))
            {
                metadataTokenCount++;
                sawMetadataToken = true;
                continue;
            }

            if (LooksLikeMetadataPattern(token))
            {
                metadataTokenCount++;
                sawMetadataToken = true;
                continue;
            }

            // Any token we do not recognize as metadata means this is still a title-like candidate.
            return false;
        }

        // Any unrecognized token has already returned false, so reaching this point means every
        // token was metadata.
        return sawMetadataToken && metadataTokenCount == tokens.Length;
    }

    /// <summary>
    /// Patterns checked in order: a bare "v" or "c"; an integer from 1 to 4999; a listed resolution
    /// ending in 'p'; a known prefix followed only by digits or dashes; and a plain "number-number"
    /// range. For example, "ch12" and "vol3-5" match, "-5" does not (it parses as an integer below
    /// 1), and "sword" does not.
    /// </summary>
    private static bool LooksLikeMetadataPattern(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // A bare "v" or "c" counts as a metadata token.
        if (token.Length == 1 && (token[0] == 'v' || token[0] == 'c'))
        {
            return true;
        }

        if (int.TryParse(token, out var yearOrNumber))
        {
            return yearOrNumber > 0 && yearOrNumber < 5000;
        }

        if (token.EndsWith('p') && int.TryParse(token[..^1], out var resolution))
        {
            return resolution is 360 or 480 or 720 or 1080 or 1440 or 2160;
        }

        var prefixes = new[] { "v", "vol", "c", "ch", "ep", "s", "part" };
        if (prefixes.Any(prefix => token.StartsWith(prefix, StringComparison.Ordinal)))
        {
            // Strip the alphabetic prefix; the rest must be digits or a dash
            // range. A letters-only token counts only when it is a prefix itself.
            if (token.Length <= 1)
            {
                // A single letter other than "v" or "c", such as a bare "s", is rejected here.
                return false;
            }

            var remainder = token.SkipWhile(char.IsLetter).ToList();
            // A token made only of letters counts only when it is a prefix itself, such as "vol".
            // Words that merely start with a prefix, like "sword", do not count.
            if (remainder.Count == 0)
            {
                return prefixes.Contains(token);
            }

            return remainder.All(character => char.IsDigit(character) || character == '-');
        }

        var dashIndex = token.IndexOf('-');
        // Only the first dash splits the token, and it must be neither first nor last. "12-15"
        // matches, but "1-2-3" fails because "2-3" is not an integer.
        if (dashIndex > 0 && dashIndex < token.Length - 1)
        {
            var left = token[..dashIndex];
            var right = token[(dashIndex + 1)..];
            return int.TryParse(left, out _) && int.TryParse(right, out _);
        }

        return false;
    }

    /// <summary>
    /// Same whitespace collapsing as SanitizeFolderSegment, but it keeps every non-whitespace
    /// character and returns null instead of an empty string.
    /// </summary>
    private static string? CollapseTitleWhitespace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        Span<char> span = stackalloc char[value.Length];
        var spanLength = 0;
        var needsSpace = false;
        foreach (var character in value.Trim())
        {
            if (char.IsWhiteSpace(character))
            {
                if (!needsSpace && spanLength > 0)
                {
                    span[spanLength++] = ' ';
                    needsSpace = true;
                }

                continue;
            }

            span[spanLength++] = character;
            needsSpace = false;
        }

        if (spanLength == 0)
        {
            return null;
        }

        if (span[spanLength - 1] == ' ')
        {
            spanLength--;
        }

        return spanLength == 0 ? null : new string(span[..spanLength]);
    }

    /// <summary>
    /// Every title comparison and grouping in this class goes through this single normalization, so
    /// changing it changes voting, matching and metadata detection together.
    /// </summary>
    private static string NormalizeLookupName(string? rawName)
    {
        return TitleNormalization.Normalize(rawName);
    }
}
