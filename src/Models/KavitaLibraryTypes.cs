namespace KavitaDiscordWeb.Models;

/// <summary>
/// Stable numeric values for the <see cref="Library.Type"/> column in Kavita's SQLite DB.
/// Mirrors the <c>LibraryType</c> enum from Kavita.
///
/// These numeric values are part of Kavita's on-disk schema. Hardcoding the integers
/// here (rather than reading <c>Library.Type</c> as a string) avoids the version-coupling
/// that breaks when Kavita renames an enum member.
/// </summary>
public static class KavitaLibraryTypes
{
    public const int Manga = 0;
    public const int Comic = 1;
    public const int Book = 2;
    public const int Image = 3;
    public const int LightNovel = 4;
    public const int ComicVine = 5;

    /// <summary>
    /// An unknown number formats as "Library Type 7" rather than throwing, so a newer Kavita type
    /// still renders.
    /// </summary>
    public static string Format(int libraryType) => libraryType switch
    {
        Manga => "Manga",
        Comic => "Comic",
        Book => "Book",
        Image => "Image",
        LightNovel => "Light Novel",
        ComicVine => "ComicVine",
        _ => $"Library Type {libraryType}",
    };

    /// <summary>
    /// MangaBaka-backed library types (Manga / Light Novel).
    /// </summary>
    public static bool IsSupportedByMangaBaka(int libraryType)
        => libraryType is Manga or LightNovel;

    /// <summary>
    /// True when the locally cached MangaBaka publication type is allowed to
    /// match the Kavita library type. A "novel" type matches Book and Light
    /// Novel libraries; any other type matches only Manga libraries.
    /// Unknown/empty MangaBaka type is rejected.
    /// </summary>
    public static bool IsCompatibleWithMangaBakaSeriesType(int libraryType, string? mangaBakaSeriesType)
    {
        // Null, empty and whitespace-only types are all rejected before any comparison.
        if (string.IsNullOrWhiteSpace(mangaBakaSeriesType))
        {
            return false;
        }

        // The comparison is trimmed and case-insensitive, so " Novel " and "NOVEL" both count as
        // novel.
        if (string.Equals(mangaBakaSeriesType.Trim(), "novel", StringComparison.OrdinalIgnoreCase))
        {
            // A novel never matches a Manga library. It does match a Book library, even though
            // Book has no MangaBaka provider.
            return libraryType is Book or LightNovel;
        }

        // Every other non-empty type, including unrecognised ones, matches only Manga, so Light
        // Novel libraries accept only "novel".
        return libraryType == Manga;
    }

    /// <summary>
    /// Comics.org-backed library types (Comic + ComicVine).
    /// </summary>
    public static bool IsSupportedByComicsOrg(int libraryType)
        => libraryType is Comic or ComicVine;

    /// <summary>
    /// Which external database backs the given library type. Returns None
    /// for types the matcher can't handle (Book / Image).
    /// </summary>
    public static MetadataProvider GetMetadataProvider(int libraryType)
    {
        // The two type sets, {0, 4} and {1, 5}, are disjoint, so the order of these checks does
        // not change the result.
        if (IsSupportedByMangaBaka(libraryType))
        {
            return MetadataProvider.MangaBaka;
        }
        if (IsSupportedByComicsOrg(libraryType))
        {
            return MetadataProvider.ComicsOrg;
        }
        return MetadataProvider.None;
    }

    /// <summary>
    /// Providers that may be chosen for the given library type. Comic and
    /// ComicVine libraries can use either comics source.
    /// </summary>
    public static IReadOnlyList<MetadataProvider> GetEligibleProviders(int libraryType)
    {
        if (IsSupportedByMangaBaka(libraryType))
        {
            return new[] { MetadataProvider.MangaBaka };
        }

        if (IsSupportedByComicsOrg(libraryType))
        {
            // ComicsOrg is listed first. CvDump is eligible here but is never returned by
            // GetMetadataProvider.
            return new[] { MetadataProvider.ComicsOrg, MetadataProvider.CvDump };
        }

        // Book, Image and any unknown number get an empty list, never null.
        return Array.Empty<MetadataProvider>();
    }

    /// <summary>
    /// CvDump has a name here, but GetSupportedDatabaseName never reaches it; for example, a Comic
    /// library gives "Comics.org".
    /// </summary>
    public static string? GetDatabaseName(MetadataProvider provider) => provider switch
    {
        MetadataProvider.MangaBaka => "MangaBaka",
        MetadataProvider.ComicsOrg => "Comics.org",
        MetadataProvider.CvDump => "ComicVine",
        _ => null,
    };

    /// <summary>
    /// External metadata database the matcher consults for the given library
    /// type, or null for unsupported types.
    /// </summary>
    public static string? GetSupportedDatabaseName(int libraryType) => GetMetadataProvider(libraryType) switch
    {
        MetadataProvider.MangaBaka => GetDatabaseName(MetadataProvider.MangaBaka),
        MetadataProvider.ComicsOrg => GetDatabaseName(MetadataProvider.ComicsOrg),
        _ => null,
    };
}
