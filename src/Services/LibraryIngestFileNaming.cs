/*
 * Builds destination file names for ingested files and for files embedded inside containers. The
 * series name, volume, chapter and modifiers are sanitized and zero-padded into a single stem.
 * Archive extensions are normalized to .cbz. Three naming modes are handled: "original" keeps the
 * source name, "keep_title" appends the parsed chapter title, and any other value gives the plain
 * preferred stem. Both the item-based and embedded paths end in the private BuildPreferredFileStem
 * and ResolveFileExtension helpers.
 */
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Builds Kavita-compatible CBZ file names for library ingest: archives are named
/// <c>"Series Name" v## c###.cbz</c> (the form Kavita's filename parser recognizes).
/// </summary>
public static class LibraryIngestFileNaming
{
    /// <summary>
    /// Builds the proposed file name for an ingest item, or null when the item has no destination.
    /// In "original" mode the source file name is kept as is.
    /// </summary>
    public static string BuildProposedFileName(
        LibraryIngestItem item,
        string namingMode)
    {
        // Unpacks the item's parsed fields, passing DestinationFullPath as the directory, so a
        // blank destination yields null here too.
        return BuildProposedFileName(
            item.FileName,
            item.ParsedTitle,
            item.MatchedKavitaSeriesName,
            item.ParsedVolume,
            item.ParsedChapter,
            item.ParsedChapterEnd,
            item.ParsedDecimal,
            item.ParsedPart,
            item.ParsedVersion,
            item.ParsedChapterTitle,
            item.IsOneShot,
            item.DestinationFullPath,
            namingMode);
    }

    public static string? BuildProposedFileName(
        string fileName,
        string parsedTitle,
        string matchedKavitaSeriesName,
        string? parsedVolume,
        string? parsedChapter,
        string? parsedChapterEnd,
        string? parsedDecimal,
        string? parsedPart,
        string? parsedVersion,
        string? parsedChapterTitle,
        bool isOneShot,
        string? destinationDirectory,
        string namingMode)
    {
        // With no destination directory there is nothing to name, so the naming mode is not
        // consulted.
        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            return null;
        }

        if (namingMode == "original")
        {
            return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
        }

        // Any mode other than "original" and "keep_title" falls through to the plain preferred
        // stem.
        var preferredStem = BuildPreferredFileStem(
            parsedTitle, matchedKavitaSeriesName, parsedVolume, parsedChapter, parsedChapterEnd, parsedDecimal, parsedPart, parsedVersion,
            isOneShot: isOneShot,
            parsedChapterTitle: parsedChapterTitle,
            appendChapterTitle: namingMode == "keep_title");
        // The extension comes from the source name, so "Foo.rar" becomes "<stem>.cbz" while
        // "Foo.pdf" keeps ".pdf".
        var extension = ResolveFileExtension(fileName);
        return preferredStem + extension;
    }

    /// <summary>
    /// Joins the proposed name onto DestinationFullPath, returning null if either the directory or
    /// the proposed name is blank.
    /// </summary>
    public static string? ResolveDestinationPath(LibraryIngestItem item, string namingMode)
    {
        if (string.IsNullOrWhiteSpace(item.DestinationFullPath))
        {
            return null;
        }

        var proposed = BuildProposedFileName(item, namingMode);
        return string.IsNullOrWhiteSpace(proposed)
            ? null
            : Path.Combine(item.DestinationFullPath, proposed);
    }

    public static string? BuildEmbeddedProposedFileName(
        string embeddedFileName,
        string seriesName,
        string namingMode,
        LibraryIngestEmbeddedParseOverride? parseOverride = null)
        => ResolveEmbeddedNaming(embeddedFileName, seriesName, namingMode, parseOverride).ProposedFileName;

    public static EmbeddedNaming ResolveEmbeddedNaming(
        string embeddedFileName,
        string seriesName,
        string namingMode,
        LibraryIngestEmbeddedParseOverride? parseOverride = null)
    {
        // A blank name gives an all-null result rather than an "Unknown Series" name.
        if (string.IsNullOrWhiteSpace(embeddedFileName))
        {
            return new EmbeddedNaming(null, null, null);
        }

        var stem = Path.GetFileNameWithoutExtension(embeddedFileName);
        // When a series name is known, the tokenizer is told it so the series text can be
        // separated from the volume and chapter tokens.
        var parsed = string.IsNullOrWhiteSpace(seriesName)
            ? MangaFilenameTokenizer.Parse(stem, null)
            : MangaFilenameTokenizer.ParseWithKnownSeries(stem, seriesName);

        // An override replaces volume and chapter outright, even with null, and below it also
        // drops range end, decimal, part, version and the one-shot flag; the parsed chapter title
        // is still used.
        var volume = parseOverride != null ? parseOverride.Volume : parsed.Volume;
        var chapter = parseOverride != null ? parseOverride.Chapter : parsed.Chapter;

        // Even in original mode the resolved volume and chapter are returned alongside the
        // unchanged file name.
        if (namingMode == "original")
        {
            return new EmbeddedNaming(Path.GetFileName(embeddedFileName), volume, chapter);
        }

        // The raw stem is passed as the title fallback, so an empty seriesName leaves the file's
        // own stem as the series part.
        var preferredStem = BuildPreferredFileStem(
            stem, seriesName, volume, chapter,
            parseOverride != null ? null : parsed.ChapterEnd,
            parseOverride != null ? null : parsed.Decimal,
            parseOverride != null ? null : parsed.Part,
            parseOverride != null ? null : parsed.Version,
            isOneShot: parseOverride == null && parsed.Kind == ParsedFileKind.Oneshot,
            parsedChapterTitle: parsed.ChapterTitle,
            appendChapterTitle: namingMode == "keep_title");

        return new EmbeddedNaming(preferredStem + ResolveFileExtension(embeddedFileName), volume, chapter);
    }

    /// <summary>
    /// Returns a pattern string showing the naming convention for manga/doujinshi series,
    /// e.g. "Series Name v## c###.cbz" or "Series Name v## c### - Chapter Title.cbz".
    /// </summary>
    /// <param name="seriesName">Used for manga/doujinshi pattern previews.</param>
    /// <param name="namingMode">preferred / keep_title / original.</param>
    /// <param name="sampleEmbeddedFileName">Optional first-embedded-file name, used to derive the real extension.</param>
    public static string BuildContainerNamingPattern(
        string? seriesName, string namingMode, string? sampleEmbeddedFileName = null)
    {
        if (namingMode == "original")
            return "Original inner file names preserved";

        var displaySeries = string.IsNullOrWhiteSpace(seriesName)
            ? "Unknown Series"
            : seriesName.Trim();
        // An empty extension, from a null sample or one with no extension, falls back to ".cbz";
        // an archive extension in the sample also shows as ".cbz".
        var ext = ResolveFileExtension(sampleEmbeddedFileName);
        if (string.IsNullOrWhiteSpace(ext))
            ext = ".cbz";
        var titleSuffix = namingMode == "keep_title" ? " - <chapter title>" : string.Empty;
        return $"{displaySeries} v## c###{titleSuffix}{ext}";
    }

    private static string BuildPreferredFileStem(
        string parsedTitle,
        string matchedKavitaSeriesName,
        string? parsedVolume,
        string? parsedChapter,
        string? parsedChapterEnd,
        string? parsedDecimal,
        string? parsedPart,
        string? parsedVersion,
        bool isOneShot,
        string? parsedChapterTitle = null,
        bool appendChapterTitle = false)
    {
        // A matched Kavita series name takes precedence over the parsed title.
        var displayTitle = parsedTitle ?? "Unknown Series";
        // Whitespace-only matched names count as missing here.
        var preferredSeriesName = string.IsNullOrWhiteSpace(matchedKavitaSeriesName)
            ? displayTitle
            : matchedKavitaSeriesName;
        // If sanitizing leaves nothing, for example a title made only of invalid file-name
        // characters, the generic name is used instead.
        var sanitizedSeriesName = SanitizeFileNamePart(preferredSeriesName);
        if (string.IsNullOrWhiteSpace(sanitizedSeriesName))
        {
            sanitizedSeriesName = "Unknown Series";
        }

        // Example: title "One Piece", volume "3", chapter "12", decimal "5" gives "One Piece v03
        // c012.5"; a one-shot with no volume or chapter gives "One Piece [One-Shot]".
        var volumeToken = string.IsNullOrWhiteSpace(parsedVolume)
            ? string.Empty
            : " v" + PadNumeric(parsedVolume, 2);
        var chapterToken = string.IsNullOrWhiteSpace(parsedChapter)
            ? string.Empty
            : " c" + FormatChapterStem(parsedChapter, parsedChapterEnd, parsedDecimal, parsedPart, parsedVersion);
        var suffix = isOneShot ? " [One-Shot]" : string.Empty;

        var chapterTitleToken = string.Empty;
        // The title is appended only in keep_title mode, after the one-shot marker, for example
        // "Series v01 c003 - Title".
        if (appendChapterTitle && !string.IsNullOrWhiteSpace(parsedChapterTitle))
        {
            var sanitizedTitle = SanitizeFileNamePart(parsedChapterTitle);
            if (!string.IsNullOrWhiteSpace(sanitizedTitle))
            {
                chapterTitleToken = " - " + sanitizedTitle;
            }
        }

        // Trim removes the trailing space left when the series part ends in whitespace and no
        // tokens follow.
        return (sanitizedSeriesName + volumeToken + chapterToken + suffix + chapterTitleToken).Trim();
    }

    /// <summary>
    /// Chapter stem such as 001, 012-015, 012.5, 012x2 or 012v2: numeric chapters are zero-padded
    /// to three digits, followed by the optional range end, decimal, part and version.
    /// </summary>
    private static string FormatChapterStem(string chapter, string? chapterEnd, string? @decimal, string? part, string? version)
    {
        // Example: chapter "12", end "15", part "2" gives "012-015x2"; a non-numeric chapter such
        // as "Extra" is kept as is.
        var stem = PadNumeric(chapter, 3);

        if (!string.IsNullOrWhiteSpace(chapterEnd))
        {
            stem += "-" + PadNumeric(chapterEnd, 3);
        }

        if (!string.IsNullOrWhiteSpace(@decimal))
        {
            // Decimal values may already include the leading dot.
            stem += @decimal.StartsWith('.') ? @decimal : "." + @decimal;
        }

        if (!string.IsNullOrWhiteSpace(part))
        {
            stem += "x" + part;
        }

        if (!string.IsNullOrWhiteSpace(version))
        {
            stem += "v" + version;
        }

        return stem;
    }

    /// <summary>
    /// Each run of invalid characters becomes one underscore, and leading or trailing ones are
    /// dropped entirely: "A/B" becomes "A_B" and "/A/" becomes "A".
    /// </summary>
    private static string SanitizeFileNamePart(string value)
        => string.Join("_", value.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Only all-digit values are padded: "3" becomes "03" at two digits, "123" stays "123" because
    /// PadLeft never truncates, and "1.5" is returned trimmed but unpadded.
    /// </summary>
    private static string PadNumeric(string value, int minDigits)
    {
        var trimmed = value.Trim();
        return trimmed.Length > 0 && trimmed.All(char.IsDigit)
            ? trimmed.PadLeft(minDigits, '0')
            : trimmed;
    }

    private static string ResolveFileExtension(string? fileName)
    {
        var extension = Path.GetExtension(fileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        // The lookup ignores case, so ".RAR" and ".Zip" both map to ".cbz".
        return ArchiveExtensions.Contains(extension) ? ".cbz" : extension;
    }

    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cbz", ".zip", ".rar", ".cbr", ".7z", ".cb7"
    };

    /// <summary>
    /// Volume and Chapter are the values actually used for naming, taken from the override when one
    /// is given.
    /// </summary>
    public sealed record EmbeddedNaming(string? ProposedFileName, string? Volume, string? Chapter);
}
