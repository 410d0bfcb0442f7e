using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Builds and keeps current the precomputed tables the reader pages read: one projection row per
/// matched (Kavita series, MangaBaka series) pair with its rating facts, the MangaBaka popularity
/// shelves, and the tag catalog with its per-series tag rows (Kavita genres plus the dump's genres
/// and themes). A build runs only when the Kavita library, the MangaBaka matches or the dump changed
/// since the last one.
/// </summary>
public class DiscoverProjectionService
{
    /// <summary>Bumped when the projection's shape changes, so existing rows are rebuilt.</summary>
    public const int FormatVersion = 1;

    private const int PopularityShelfLimit = 100;
    private const string AllTypesKey = "all";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>One build at a time; a caller that finds one running waits for it, then checks again.</summary>
    private static readonly SemaphoreSlim BuildGate = new(1, 1);

    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly MangaBakaMetadataService _metadataService;
    private readonly SeriesMangaBakaResolver _resolver;
    private readonly ILogger<DiscoverProjectionService> _logger;

    public DiscoverProjectionService(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        MangaBakaMetadataService metadataService,
        SeriesMangaBakaResolver resolver,
        ILogger<DiscoverProjectionService> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _metadataService = metadataService;
        _resolver = resolver;
        _logger = logger;
    }

    public async Task<IReadOnlyList<string>> GetPopularityTypesAsync(CancellationToken cancellationToken = default)
    {
        await BuildIfStaleAsync(false, cancellationToken);
        return await _appContext.DiscoverPopularitySnapshots.AsNoTracking()
            .Where(snapshot => snapshot.TypeKey != AllTypesKey)
            .Select(snapshot => snapshot.TypeKey)
            .Distinct()
            .OrderBy(type => type)
            .ToListAsync(cancellationToken);
    }

    /// <summary>The shelf for a period key (1w, 1mo, 3mo) and a type, or every type when it is null.</summary>
    public async Task<IReadOnlyList<DiscoverPopularityEntry>> GetPopularityShelfAsync(
        string rangeKey,
        string? type,
        CancellationToken cancellationToken = default)
    {
        await BuildIfStaleAsync(false, cancellationToken);
        var typeKey = string.IsNullOrWhiteSpace(type) ? AllTypesKey : type;
        var json = await _appContext.DiscoverPopularitySnapshots.AsNoTracking()
            .Where(snapshot => snapshot.PeriodKey == rangeKey && snapshot.TypeKey == typeKey)
            .Select(snapshot => snapshot.ResultsJson)
            .FirstOrDefaultAsync(cancellationToken);
        return json is null ? [] : ReadEntries(json);
    }

    /// <summary>The cover URL a popularity shelf carries for the series, if any shelf holds it.</summary>
    public async Task<string?> GetPopularityCoverUrlAsync(int mangaBakaId, CancellationToken cancellationToken = default)
    {
        var shelves = await _appContext.DiscoverPopularitySnapshots.AsNoTracking()
            .Select(snapshot => snapshot.ResultsJson)
            .ToListAsync(cancellationToken);
        return shelves
            .SelectMany(ReadEntries)
            .FirstOrDefault(entry => entry.MangaBakaSeriesId == mangaBakaId && !string.IsNullOrWhiteSpace(entry.CoverImageUrl))
            ?.CoverImageUrl;
    }

    public async Task<IReadOnlyDictionary<int, IReadOnlyList<ProjectedSeriesRef>>> GetByMangaBakaIdsAsync(
        IReadOnlyCollection<int> mangaBakaIds,
        CancellationToken cancellationToken = default)
    {
        var ids = mangaBakaIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<int, IReadOnlyList<ProjectedSeriesRef>>();
        }

        await BuildIfStaleAsync(false, cancellationToken);
        var rows = await _appContext.DiscoverSeriesProjections.AsNoTracking()
            .Where(row => ids.Contains(row.MangaBakaSeriesId))
            .OrderBy(row => row.KavitaSeriesId)
            .Select(row => new { row.MangaBakaSeriesId, row.KavitaSeriesId, row.LibraryId })
            .ToListAsync(cancellationToken);
        return rows
            .GroupBy(row => row.MangaBakaSeriesId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<ProjectedSeriesRef>)group.Select(row => new ProjectedSeriesRef(row.KavitaSeriesId, row.LibraryId)).ToList());
    }

    public async Task<IReadOnlyList<ProjectedBrowseSortFacts>> GetBrowseSortFactsAsync(
        IReadOnlyCollection<int> libraryIds,
        CancellationToken cancellationToken = default)
    {
        var ids = libraryIds.ToList();
        await BuildIfStaleAsync(false, cancellationToken);
        var rows = await _appContext.DiscoverSeriesProjections.AsNoTracking()
            .Where(row => ids.Contains(row.LibraryId))
            .Select(row => new ProjectedBrowseSortFacts(
                row.KavitaSeriesId, row.LibraryId, row.MangaBakaSeriesId,
                row.Rating, row.DisplayedRating, row.Year, row.PopularityRank))
            .ToListAsync(cancellationToken);
        // The browse service keys the facts by Kavita series, so each series keeps one row.
        return rows.GroupBy(row => row.KavitaSeriesId).Select(group => group.First()).ToList();
    }

    /// <summary>Every projected series of the libraries that carries a displayed rating.</summary>
    public async Task<IReadOnlyList<ProjectedRatedSeries>> GetRatedSeriesAsync(
        IReadOnlyCollection<int> libraryIds,
        CancellationToken cancellationToken = default)
    {
        var ids = libraryIds.ToList();
        await BuildIfStaleAsync(false, cancellationToken);
        var rows = await _appContext.DiscoverSeriesProjections.AsNoTracking()
            .Where(row => ids.Contains(row.LibraryId) && row.DisplayedRating != null)
            .Select(row => new ProjectedRatedSeries(
                row.KavitaSeriesId, row.LibraryId, row.MangaBakaSeriesId,
                row.Rating, row.DisplayedRating!.Value, row.Year))
            .ToListAsync(cancellationToken);
        return rows.GroupBy(row => row.KavitaSeriesId).Select(group => group.First()).ToList();
    }

    /// <summary>
    /// Rebuilds the projection when its sources changed since the stored build, or always when
    /// <paramref name="force"/> is set.
    /// </summary>
    public async Task<DiscoverProjectionBuildResult> BuildIfStaleAsync(bool force, CancellationToken cancellationToken = default)
    {
        await BuildGate.WaitAsync(cancellationToken);
        try
        {
            var database = await _metadataService.GetConfiguredDatabaseStateAsync(cancellationToken);
            var mangaBakaVersion = database.CanLookup ? database.DatabaseVersion : null;
            var kavitaSignature = await ComputeKavitaSignatureAsync(cancellationToken);
            var state = await _appContext.DiscoverProjectionStates.OrderBy(row => row.Id).FirstOrDefaultAsync(cancellationToken);
            if (!force
                && state is { BuiltAtUtc: not null }
                && state.ProjectionFormatVersion == FormatVersion
                && state.KavitaSignature == kavitaSignature
                && state.MangaBakaDatabaseVersion == mangaBakaVersion
                && state.PopularityDatabaseVersion == mangaBakaVersion)
            {
                return DiscoverProjectionBuildResult.UpToDate(state);
            }

            var stopwatch = Stopwatch.StartNew();
            var built = await BuildAsync(database.CanLookup, cancellationToken);

            if (state is null)
            {
                state = new DiscoverProjectionState();
                _appContext.DiscoverProjectionStates.Add(state);
            }

            state.MangaBakaDatabaseVersion = mangaBakaVersion;
            state.PopularityDatabaseVersion = mangaBakaVersion;
            state.KavitaSignature = kavitaSignature;
            state.ProjectionFormatVersion = FormatVersion;
            state.BuiltAtUtc = DateTime.UtcNow;
            state.SeriesCount = built.Projections.Count;
            state.RatedSeriesCount = built.Projections.Count(row => row.DisplayedRating != null);
            state.PopularityShelfCount = built.Snapshots.Count;
            state.PopularityTypesJson = JsonSerializer.Serialize(built.PopularityTypes, JsonOptions);
            state.LastBuildSeconds = stopwatch.Elapsed.TotalSeconds;

            // The old rows go and the new ones come in one transaction, so readers never see half a build.
            await using var transaction = await _appContext.Database.BeginTransactionAsync(cancellationToken);
            await _appContext.DiscoverSeriesProjections.ExecuteDeleteAsync(cancellationToken);
            await _appContext.DiscoverPopularitySnapshots.ExecuteDeleteAsync(cancellationToken);
            await _appContext.SeriesTagProjections.ExecuteDeleteAsync(cancellationToken);
            await _appContext.SeriesTagCatalogEntries.ExecuteDeleteAsync(cancellationToken);
            _appContext.DiscoverSeriesProjections.AddRange(built.Projections);
            _appContext.DiscoverPopularitySnapshots.AddRange(built.Snapshots);
            _appContext.SeriesTagCatalogEntries.AddRange(built.Catalog);
            _appContext.SeriesTagProjections.AddRange(built.Tags);
            await _appContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            var result = DiscoverProjectionBuildResult.Built(state);
            _logger.LogInformation("Discover projection built: {Message} {TagCount} tag(s) on {TaggedCount} series tag row(s).",
                result.Message, built.Catalog.Count, built.Tags.Count);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Readers keep the rows of the last good build.
            _logger.LogError(ex, "Discover projection build failed");
            return DiscoverProjectionBuildResult.Skipped("The Discover projection build failed: " + ex.Message);
        }
        finally
        {
            BuildGate.Release();
        }
    }

    private sealed record ProjectionBuild(
        List<DiscoverSeriesProjection> Projections,
        List<DiscoverPopularitySnapshot> Snapshots,
        List<string> PopularityTypes,
        List<SeriesTagCatalogEntry> Catalog,
        List<SeriesTagProjection> Tags);

    private async Task<ProjectionBuild> BuildAsync(bool hasDump, CancellationToken cancellationToken)
    {
        var libraryBySeries = await _kavitaContext.Series.AsNoTracking()
            .ToDictionaryAsync(series => series.Id, series => series.LibraryId, cancellationToken);
        var resolutions = (await _resolver.ResolveAllAsync(cancellationToken, followMerges: true)).Values
            .Where(resolution => resolution.HasMatch && libraryBySeries.ContainsKey(resolution.KavitaSeriesId))
            .ToList();
        var mangaBakaIds = resolutions.Select(resolution => resolution.MangaBakaSeriesId!.Value).Distinct().ToList();

        var facts = hasDump
            ? await _metadataService.GetRatingFactsAsync(mangaBakaIds, cancellationToken)
            : new Dictionary<int, MangaBakaMetadataService.SeriesRatingFacts>();
        // The facts carry the one-month popularity value; the projection stores the rank among the
        // matched series, 1 being the most popular.
        var popularityRanks = facts
            .Where(pair => pair.Value.PopularityRank is > 0)
            .OrderByDescending(pair => pair.Value.PopularityRank)
            .ThenBy(pair => pair.Key)
            .Select((pair, index) => (pair.Key, Rank: index + 1))
            .ToDictionary(item => item.Key, item => item.Rank);

        var projections = resolutions.Select(resolution =>
        {
            var mangaBakaId = resolution.MangaBakaSeriesId!.Value;
            var fact = facts.GetValueOrDefault(mangaBakaId);
            return new DiscoverSeriesProjection
            {
                KavitaSeriesId = resolution.KavitaSeriesId,
                LibraryId = libraryBySeries[resolution.KavitaSeriesId],
                MangaBakaSeriesId = mangaBakaId,
                Rating = fact?.Rating,
                DisplayedRating = fact?.DisplayedRating,
                Year = fact?.Year,
                PopularityRank = popularityRanks.TryGetValue(mangaBakaId, out var rank) ? rank : null,
                ContentRating = string.IsNullOrWhiteSpace(fact?.ContentRating) ? null : fact.ContentRating.Trim().ToLowerInvariant(),
                HasAnime = fact?.HasAnime ?? false,
                MatchSource = resolution.Source.ToString(),
                Status = fact?.Status,
                PublishedStartYear = fact?.PublishedStartYear,
                PublicationSpanYears = fact?.PublicationSpanYears,
                PopularityMomentum = fact?.PopularityMomentum,
            };
        }).ToList();

        var popularity = hasDump
            ? await _metadataService.BuildPopularitySnapshotsAsync(PopularityShelfLimit, cancellationToken)
            : MangaBakaMetadataService.PopularitySnapshotBuild.Empty;
        var snapshots = popularity.Shelves.Select(shelf => new DiscoverPopularitySnapshot
        {
            PeriodKey = shelf.PeriodKey,
            TypeKey = shelf.TypeKey,
            ResultsJson = JsonSerializer.Serialize(shelf.Entries, JsonOptions),
            EntryCount = shelf.Entries.Count,
        }).ToList();

        // Tags: Kavita's own genres first, then the dump's genres and themes of the matched series.
        var kavitaGenres = await (
                from link in _kavitaContext.GenreSeriesMetadata.AsNoTracking()
                join metadata in _kavitaContext.SeriesMetadata.AsNoTracking() on link.SeriesMetadatasId equals metadata.Id
                join genre in _kavitaContext.Genres.AsNoTracking() on link.GenresId equals genre.Id
                select new { metadata.SeriesId, genre.Title })
            .ToListAsync(cancellationToken);
        var edges = kavitaGenres
            .Where(row => !string.IsNullOrWhiteSpace(row.Title))
            .Select(row => (row.SeriesId, Kind: MangaBakaMetadataService.TagKindGenre, Name: row.Title!.Trim(), Category: (string?)null))
            .ToList();
        if (hasDump)
        {
            var kavitaByMangaBaka = resolutions.ToLookup(resolution => resolution.MangaBakaSeriesId!.Value, resolution => resolution.KavitaSeriesId);
            foreach (var edge in await _metadataService.GetTagsForSeriesAsync(mangaBakaIds, cancellationToken))
            {
                edges.AddRange(kavitaByMangaBaka[edge.MangaBakaSeriesId].Select(seriesId =>
                    (seriesId, edge.Kind, Name: edge.Name.Trim(), Category: (string?)edge.Category)));
            }
        }

        var catalog = new Dictionary<string, SeriesTagCatalogEntry>(StringComparer.Ordinal);
        var tags = new Dictionary<(int, string), SeriesTagProjection>();
        foreach (var edge in edges)
        {
            var slug = MangaBakaTagSlug.From(edge.Name);
            if (slug is null || !libraryBySeries.TryGetValue(edge.SeriesId, out var libraryId))
            {
                continue;
            }

            // One catalog entry per slug: a name that is a genre anywhere stays a genre.
            if (!catalog.TryGetValue(slug, out var entry))
            {
                entry = new SeriesTagCatalogEntry { Kind = edge.Kind, TagSlug = slug, DisplayName = edge.Name, Category = edge.Category };
                catalog[slug] = entry;
            }
            else if (edge.Kind == MangaBakaMetadataService.TagKindGenre && entry.Kind != edge.Kind)
            {
                entry.Kind = edge.Kind;
                entry.Category = null;
            }

            tags.TryAdd((edge.SeriesId, slug), new SeriesTagProjection { KavitaSeriesId = edge.SeriesId, LibraryId = libraryId, Kind = entry.Kind, TagSlug = slug });
        }

        foreach (var tag in tags.Values)
        {
            tag.Kind = catalog[tag.TagSlug].Kind;
        }

        return new ProjectionBuild(projections, snapshots, popularity.AvailableTypes.ToList(), catalog.Values.ToList(), tags.Values.ToList());
    }

    /// <summary>
    /// A cheap fingerprint of what the projection is built from: Kavita's series, libraries and genre
    /// links, and the MangaBaka matches kept in the app database.
    /// </summary>
    private async Task<string> ComputeKavitaSignatureAsync(CancellationToken cancellationToken)
    {
        var series = await _kavitaContext.Series.AsNoTracking()
            .GroupBy(_ => 1)
            .Select(group => new
            {
                Count = group.Count(),
                MaxId = group.Max(row => row.Id),
                LastModified = group.Max(row => row.LastModifiedUtc),
                Libraries = group.Sum(row => row.LibraryId),
                MangaBakaIds = group.Sum(row => (long)row.MangaBakaId),
            })
            .FirstOrDefaultAsync(cancellationToken);
        var genreLinks = await _kavitaContext.GenreSeriesMetadata.CountAsync(cancellationToken);
        var overrides = await _appContext.SeriesMangaBakaOverrides.AsNoTracking()
            .GroupBy(_ => 1)
            .Select(group => new { Count = group.Count(), Updated = group.Max(row => row.UpdatedAtUtc) })
            .FirstOrDefaultAsync(cancellationToken);
        var inventory = await _appContext.LibraryInventorySeries.AsNoTracking()
            .Where(row => row.HasMangaBakaMatch && row.KavitaSeriesId != null && row.MangaBakaSeriesId != null)
            .GroupBy(_ => 1)
            .Select(group => new { Count = group.Count(), Ids = group.Sum(row => (long)row.MangaBakaSeriesId!.Value + row.KavitaSeriesId!.Value) })
            .FirstOrDefaultAsync(cancellationToken);

        return string.Join("|",
            series?.Count, series?.MaxId, series?.LastModified.ToString("O", CultureInfo.InvariantCulture), series?.Libraries, series?.MangaBakaIds,
            genreLinks, overrides?.Count, overrides?.Updated.ToString("O", CultureInfo.InvariantCulture), inventory?.Count, inventory?.Ids);
    }

    private static List<DiscoverPopularityEntry> ReadEntries(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<DiscoverPopularityEntry>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
