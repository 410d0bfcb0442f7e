namespace KavitaDiscordWeb.Services;

/// <summary>
/// Holds every logical field an ebook or comic filename can encode,
/// in one strongly-typed record. Every field except <see cref="Raw"/>
/// is optional and left unset when not found.
/// </summary>
public sealed record ParsedFilename
{
    /// <summary>
    /// The original, unmodified filename this result was parsed from.
    /// </summary>
    public required string Raw { get; init; }

    /// <summary>
    /// The series / work name.
    /// </summary>
    public string Series { get; init; } = string.Empty;

    /// <summary>
    /// The starting chapter number, e.g. "12" from "Series - c012 (v02).cbz".
    /// <c>null</c> when the file has no chapter tag.
    /// </summary>
    public string? Chapter { get; init; }

    /// <summary>
    /// The ending chapter number of a range release, e.g. "15" from
    /// "Series c001-015.zip". <c>null</c> when this is a single-chapter file.
    /// </summary>
    public string? ChapterEnd { get; init; }

    /// <summary>
    /// The decimal part of a chapter ("5" from "Series - c007.5.cbz"),
    /// or <c>null</c> for a whole-number chapter.
    /// </summary>
    public string? Decimal { get; init; }

    /// <summary>
    /// Set when the filename carries a part marker like "Part 1".
    /// </summary>
    public string? Part { get; init; }

    /// <summary>
    /// The release version, e.g. "v2".
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// The volume number the file belongs to, e.g. "01" from
    /// "Series c002 (v01).cbz".
    /// </summary>
    public string? Volume { get; init; }

    /// <summary>
    /// The chapter or section title.
    /// </summary>
    public string? ChapterTitle { get; init; }

    /// <summary>
    /// The volume-level title.
    /// </summary>
    public string? VolumeTitle { get; init; }

    /// <summary>
    /// The release year, when present, e.g. "(2026)".
    /// </summary>
    public string? Year { get; init; }

    /// <summary>
    /// Extra flags such as source labels and edition markers,
    /// e.g. "(Digital)" or "(Full Color Edition)".
    /// </summary>
    public IReadOnlyList<string> Flags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Release group tag.
    /// </summary>
    public string? Group { get; init; }

    /// <summary>
    /// The file kind this parser recognised.
    /// </summary>
    public ParsedFileKind Kind { get; init; }

    /// <summary>
    /// Anything the parser could not classify, left verbatim.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
