using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Resolves the MangaBaka title-language priority list that's in effect
/// for a given Kavita library. The instance-wide preference lives in
/// <c>application_settings</c>; operators may override it per
/// <c>library_path_mappings</c> row. Blank/missing overrides fall back to
/// the instance-wide value.
/// </summary>
public class LibraryTitleLanguageService
{
    private readonly AppDbContext _appContext;

    public LibraryTitleLanguageService(AppDbContext appContext)
    {
        _appContext = appContext;
    }

    /// <summary>
    /// Effective priority list for a single Kavita library id. Returns
    /// the instance-wide default when the id is <c>0</c> (unknown)
    /// or when no <c>library_path_mappings</c> row carries an
    /// override.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetForLibraryAsync(
        int libraryId,
        CancellationToken cancellationToken = default
    )
    {
        // The default is read first because every early return and every fallback below needs it;
        // one settings query per call.
        var instanceDefault = await GetInstanceDefaultAsync(cancellationToken);
        // Zero and negative ids skip the mapping query entirely, so they always get the
        // instance-wide list.
        if (libraryId <= 0)
            return instanceDefault;

        var raw = await _appContext
            .LibraryPathMappings.AsNoTracking()
            .Where(mapping => mapping.LibraryId == libraryId)
            .Select(mapping => mapping.PreferredTitleLanguages)
            .FirstOrDefaultAsync(cancellationToken);

        // A null or blank override parses to an empty list, and an empty list falls back to the
        // default rather than meaning "no preference".
        var parsed = MangaBakaTitleSelector.ParsePreferredTitleLanguages(raw);
        return parsed.Count > 0 ? parsed : instanceDefault;
    }

    /// <summary>
    /// Batch version of <see cref="GetForLibraryAsync"/>. Resolves every
    /// library id in one trip, rather than one query per id.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, IReadOnlyList<string>>> GetForLibrariesAsync(
        IReadOnlyCollection<int> libraryIds,
        CancellationToken cancellationToken = default
    )
    {
        // Duplicates are dropped so each id is queried and keyed once; ToDictionary below would
        // throw on a repeated key.
        var unique = libraryIds.Distinct().ToList();
        if (unique.Count == 0)
            return new Dictionary<int, IReadOnlyList<string>>();

        var instanceDefault = await GetInstanceDefaultAsync(cancellationToken);

        // Non-positive ids are kept in the result but never sent to the database; they resolve to
        // the default like in the single-id path.
        var queryableIds = unique.Where(id => id > 0).ToList();
        var overrideByLibrary = new Dictionary<int, IReadOnlyList<string>>();
        if (queryableIds.Count > 0)
        {
            // Null overrides are filtered in SQL, but blank strings still come back and are
            // handled by the Count check below.
            var rows = await _appContext
                .LibraryPathMappings.AsNoTracking()
                .Where(mapping =>
                    queryableIds.Contains(mapping.LibraryId)
                    && mapping.PreferredTitleLanguages != null
                )
                .Select(mapping => new
                {
                    mapping.LibraryId,
                    mapping.PreferredTitleLanguages,
                })
                .ToListAsync(cancellationToken);

            // If several mapping rows share a library id, the last row returned wins, whereas the
            // single-id path takes the first.
            foreach (var row in rows)
                overrideByLibrary[row.LibraryId] = MangaBakaTitleSelector.ParsePreferredTitleLanguages(
                    row.PreferredTitleLanguages
                );
        }

        // Every requested id gets an entry, e.g. input [3, 3, 0] yields keys 3 and 0.
        return unique.ToDictionary(
            libraryId => libraryId,
            libraryId =>
                overrideByLibrary.TryGetValue(libraryId, out var value) && value.Count > 0
                    ? value
                    : instanceDefault
        );
    }

    /// <summary>
    /// Instance-wide default parsed from <c>application_settings</c>.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetInstanceDefaultAsync(
        CancellationToken cancellationToken = default
    )
    {
        var raw = await _appContext
            .ApplicationSettings.AsNoTracking()
            .Where(setting => setting.Key == "mangabaka_preferred_title_languages")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing settings row gives null here, and the parser's result for that is returned as
        // the default.
        return MangaBakaTitleSelector.ParsePreferredTitleLanguages(raw);
    }
}
