/*
 * Catalogues the files under a folder mapping as ingest items, then works out which series each
 * pending item belongs to. StageMappingFilesAsync walks the mapping's effective path and creates
 * or refreshes one LibraryIngestItem per file, keyed by relative path. Loose images are moved
 * aside rather than catalogued. Rows whose files have gone are pruned, but only when the volume
 * monitor judges the folder online. MatchMappingItemsAsync then tries each non-imported item
 * against the folder series map, dictionary prefixes, exact matches and one batched Manga Baka
 * lookup, and clusters what is left. Both methods share _appContext, and only the matching step
 * calls SaveChangesAsync.
 */
using System.Text.Json;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// Returns the number of files catalogued, the number of rows pruned, and the volume verdict.
    /// Rows are added to and edited in the shared context here but not saved, so the caller must
    /// save them later.
    /// </summary>
    private async Task<MappingStageResult> StageMappingFilesAsync(LibraryIngestFolderMapping mapping, CancellationToken cancellationToken)
    {
        var effectivePath = GetEffectivePath(mapping);
        var nowUtc = DateTime.UtcNow;
        // The query loads every row for the mapping, imported ones included, so a rescanned
        // imported file keeps its row and status. Keys are relative paths compared with the
        // default case-sensitive string comparer.
        var existingItems = await _appContext.LibraryIngestItems
            .Where(item => item.LibraryIngestFolderMappingId == mapping.Id)
            .ToDictionaryAsync(item => item.RelativePath, cancellationToken);
        // The count of rows not yet imported is passed to each probe so the monitor can weigh what
        // it finds against what was expected.
        var knownPendingCount = existingItems.Values.Count(item => item.Status != "imported");

        // The first probe runs before any scan, so it reports zero files discovered.
        var initialProbe = _volumeMonitor.Probe(mapping, effectivePath, 0, knownPendingCount);
        // If the directory is missing or a configured marker file is absent, nothing is scanned or
        // pruned. The method returns zero counts with the monitor's verdict on this first probe.
        if (!initialProbe.DirectoryExists || (initialProbe.MarkerConfigured && !initialProbe.MarkerPresent))
        {
            return new MappingStageResult(0, 0, _volumeMonitor.Evaluate(initialProbe));
        }

        var discoveredCount = 0;
        var looseImagesSkipped = 0;
        // Holds every path catalogued in this pass, and the prune step later relies on it. Hidden
        // files, the marker and loose images are never added, so an older non-imported row for
        // such a path is pruned.
        var seenRelativePaths = new HashSet<string>(StringComparer.Ordinal);
        var managedFolders = LibraryIngestPaths.GetManagedFolderPaths(mapping);
        // A null or whitespace marker name turns off the marker exclusion below.
        var markerFileName = mapping.OnlineMarkerFileName?.Trim();

        foreach (var fullPath in Directory.EnumerateFiles(effectivePath, "*", SafeEnumerationOptions))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Files under any of the mapping's managed folders are not catalogued.
            if (managedFolders.Any(folder => LibraryIngestPaths.IsPathUnder(fullPath, folder)))
            {
                continue;
            }

            var fileName = Path.GetFileName(fullPath);
            // Dot-prefixed files are hidden files and are ignored.
            if (fileName.StartsWith('.'))
            {
                continue;
            }

            // The marker file itself is excluded, matched by name without regard to case.
            if (!string.IsNullOrWhiteSpace(markerFileName)
                && string.Equals(fileName, markerFileName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Paths are relative to the effective path, such as "Series/Vol 01.cbz". They are the
            // key that ties a file to its database row across scans.
            var relativePath = Path.GetRelativePath(effectivePath, fullPath);
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                continue;
            }

            // Loose images never become items, whether or not the move succeeds. Only successful
            // moves are counted for the summary log.
            if (LibraryIngestPaths.IsLooseImageFile(fullPath))
            {
                if (TryDivertLooseImage(mapping, fullPath, relativePath))
                {
                    looseImagesSkipped++;
                }

                continue;
            }

            seenRelativePaths.Add(relativePath);
            var fileInfo = new FileInfo(fullPath);

            // A file seen for the first time gets a new "pending-match" row. The row is also put
            // into the dictionary so it is treated as existing and is never pruned in the same
            // pass.
            if (!existingItems.TryGetValue(relativePath, out var item))
            {
                item = new LibraryIngestItem
                {
                    LibraryIngestFolderMappingId = mapping.Id,
                    RelativePath = relativePath,
                    FirstSeenAtUtc = nowUtc,
                    Status = "pending-match"
                };
                _appContext.LibraryIngestItems.Add(item);
                existingItems[relativePath] = item;
            }

            item.FullPath = fullPath;
            item.FileName = Path.GetFileName(fullPath);
            item.FileExtension = Path.GetExtension(fullPath);
            // Size and write time become null if the file vanished between enumeration and this
            // check. The fingerprint below is built from whatever values remain.
            item.FileSizeBytes = fileInfo.Exists ? fileInfo.Length : null;
            item.LastModifiedUtc = fileInfo.Exists ? fileInfo.LastWriteTimeUtc : null;
            item.SourceFingerprint = BuildSourceFingerprint(relativePath, item.FileSizeBytes, item.LastModifiedUtc);

            // The parsed series, volume, chapter and related fields are copied from the staging
            // diagnostics. The normalized title becomes the lookup key used in matching and may be
            // null.
            var staging = await ResolveStagingDiagnosticsAsync(fullPath, item.FileName, relativePath, cancellationToken);
            var diagnostics = staging.Diagnostics;
            item.ParsedTitle = diagnostics.ParsedTitle;
            item.NormalizedParsedTitle = NormalizeLookupName(item.ParsedTitle);
            item.ParsedVolume = diagnostics.ParsedVolume;
            item.ParsedChapter = diagnostics.ParsedChapter;
            item.ParsedChapterEnd = diagnostics.ParsedChapterEnd;
            item.ParsedDecimal = diagnostics.ParsedDecimal;
            item.ParsedPart = diagnostics.ParsedPart;
            item.ParsedVersion = diagnostics.ParsedVersion;
            item.ParsedChapterTitle = diagnostics.ParsedChapterTitle;
            item.ParsedVolumeTitle = diagnostics.ParsedVolumeTitle;
            item.ParsedYear = diagnostics.ParsedYear;
            item.ParsedGroup = diagnostics.ParsedGroup;
            item.ParsedFlags = diagnostics.ParsedFlags;
            item.ParsedKind = diagnostics.ParsedKind;
            item.IsOneShot = diagnostics.IsOneShot;

            // An archive counts as a container when it has embedded archive names. It stores the
            // full count but serializes at most ContainerEntryDisplayCap names to JSON, and both
            // fields are null otherwise.
            item.IsContainerArchive = staging.EmbeddedArchiveNames.Count > 0;
            item.EmbeddedFileCount = item.IsContainerArchive ? staging.EmbeddedArchiveNames.Count : null;
            item.EmbeddedEntryNamesJson = item.IsContainerArchive
                ? JsonSerializer.Serialize(staging.EmbeddedArchiveNames.Take(ContainerEntryDisplayCap).ToList())
                : null;
            // The file counts as root level when its relative path has no separator. Both the
            // platform separator and '/' are checked, so "Vol 01.cbz" is true and "Series/Vol
            // 01.cbz" is false.
            item.SourceIsRootLevel = !relativePath.Contains(Path.DirectorySeparatorChar) && !relativePath.Contains('/');
            item.LastSeenAtUtc = nowUtc;
            item.LastScannedAtUtc = nowUtc;

            // Rescanned rows that are not imported go back to "pending-match" so they are matched
            // again. Imported rows keep their status.
            if (item.Status != "imported")
            {
                item.Status = "pending-match";
            }

            discoveredCount++;
        }

        // A second probe is taken with the real discovered count. When the verdict is not online,
        // the method returns before pruning, so no rows are deleted and the pruned count is zero.
        var verdict = _volumeMonitor.Evaluate(_volumeMonitor.Probe(mapping, effectivePath, discoveredCount, knownPendingCount));
        if (!verdict.IsOnline)
        {
            return new MappingStageResult(discoveredCount, 0, verdict);
        }

        // Rows not seen in this scan are deleted unless they are imported. Imported rows are never
        // pruned here.
        var missingItems = existingItems.Values
            .Where(item => !seenRelativePaths.Contains(item.RelativePath) && item.Status != "imported")
            .ToList();

        if (missingItems.Count > 0)
        {
            _appContext.LibraryIngestItems.RemoveRange(missingItems);
            _logger.LogInformation(
                "Pruned {Count} ingest item(s) for mapping {MappingId} whose source files are no longer present under {EffectivePath}.",
                missingItems.Count,
                mapping.Id,
                effectivePath);
        }

        if (looseImagesSkipped > 0)
        {
            _logger.LogInformation(
                "Moved {Count} loose image file(s) for mapping {MappingId} into {SkippedFolder}; Kavita cannot read bare images, so they were never importable.",
                looseImagesSkipped,
                mapping.Id,
                LibraryIngestPaths.ResolveSkippedFolderPath(mapping));
        }

        return new MappingStageResult(discoveredCount, missingItems.Count, verdict);
    }

    /// <summary>
    /// Set-aside step for loose image files, which Kavita can't read: they are moved into the
    /// mapping's skipped folder and never catalogued.
    /// Returns <c>false</c> when the move failed and the file was left in place.
    /// </summary>
    private bool TryDivertLooseImage(LibraryIngestFolderMapping mapping, string fullPath, string relativePath)
    {
        // Only IO and access errors are caught and logged. Any other exception ends the whole
        // staging scan.
        try
        {
            var movedPath = LibraryIngestPaths.MoveIntoManagedFolder(
                fullPath,
                mapping,
                LibraryIngestPaths.ResolveSkippedFolderPath(mapping));
            _logger.LogDebug(
                "Skipped loose image {RelativePath} for mapping {MappingId}; moved to {MovedPath}.",
                relativePath,
                mapping.Id,
                movedPath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                ex,
                "Could not move loose image {RelativePath} for mapping {MappingId} into the skipped folder; leaving it in place.",
                relativePath,
                mapping.Id);
            return false;
        }
    }

    /// <summary>
    /// Every non-imported item, matched ones included, is resolved again from scratch. The method
    /// returns counts by final status and saves everything tracked by the shared context.
    /// </summary>
    private async Task<MappingMatchResult> MatchMappingItemsAsync(LibraryIngestFolderMapping mapping, ResolvedLibraryMatchContext context, CancellationToken cancellationToken)
    {
        // The naming mode is read once and used for every proposed file name in this pass.
        var namingMode = await GetEffectiveNamingModeAsync(mapping, cancellationToken);
        var items = await _appContext.LibraryIngestItems
            .Where(item => item.LibraryIngestFolderMappingId == mapping.Id && item.Status != "imported")
            .ToListAsync(cancellationToken);

        // With no items, it returns zeros without saving, so unsaved staging changes stay in the
        // context.
        if (items.Count == 0)
        {
            return new MappingMatchResult(0, 0, 0, 0);
        }

        // Each item is tried against the folder series map, then dictionary prefixes, then exact
        // matches. Items with a parseable title that are still unresolved, as well as exact matches
        // that need Manga Baka enrichment, go into one batched Manga Baka lookup.
        var corePrefixLookupTitles = BuildCorePrefixLookupTitles(items);
        // Every candidate title across all items is looked up in one call before the loop. The
        // call is skipped when no titles were built.
        var mangaBakaByNormalizedTitle = corePrefixLookupTitles.Count == 0
            ? new Dictionary<string, IReadOnlyList<MangaBakaMetadataService.SeriesMetadataMatch>>()
            : await _mangaBakaMetadataService.FindByNormalizedTitlesAsync(
                corePrefixLookupTitles, mapping.LibraryId, cancellationToken);

        var lookupItems = new List<MangaBakaMetadataService.SeriesMetadataLookupItem>();
        var pendingByLookupId = new Dictionary<int, LibraryIngestItem>();
        var exactByLookupId = new Dictionary<int, (LibraryIngestItem Item, MatchResolution Resolution)>();
        // Synthetic lookup ids count down from -1 and are shared by both maps, so each id in the
        // batch belongs to exactly one item. For example, an exact match gets -1 and the next
        // unresolved item gets -2.
        var nextSyntheticId = -1;

        foreach (var item in items)
        {
            // The item's previous match state is cleared first, so later steps start from a clean
            // item.
            ResetMatchState(item);

            var folderResolution = TryResolveFolderSeriesMap(item, mapping, context);
            if (folderResolution is not null)
            {
                // A resolution with no MatchedAtUtc is stamped with the current time.
                ApplyResolution(item, folderResolution, folderResolution.MatchedAtUtc ?? DateTime.UtcNow);
                item.ProposedFileName = BuildProposedFileName(item, namingMode);
                continue;
            }

            var dictionaryResolution = TryResolveDictionaryPrefix(item, mapping, context, mangaBakaByNormalizedTitle);
            if (dictionaryResolution is not null)
            {
                ApplyResolution(item, dictionaryResolution, dictionaryResolution.MatchedAtUtc ?? DateTime.UtcNow);
                item.ProposedFileName = BuildProposedFileName(item, namingMode);
                continue;
            }

            var exactResolution = TryResolveExactMatch(item, mapping, context);
            if (exactResolution is not null)
            {
                // Exact matches are enriched through the batched Manga Baka lookup, with the exact
                // resolution as the fallback. Items without a parseable title skip the lookup.
                if (string.IsNullOrWhiteSpace(item.NormalizedParsedTitle))
                {
                    ApplyResolution(item, exactResolution, exactResolution.MatchedAtUtc ?? DateTime.UtcNow);
                    item.ProposedFileName = BuildProposedFileName(item, namingMode);
                    continue;
                }

                // The exact resolution is parked under its id with series hints from the context.
                // It is applied only after the batched lookup returns.
                var lookupId = nextSyntheticId--;
                lookupItems.Add(BuildMangaBakaLookupItem(
                    lookupId,
                    item,
                    mapping,
                    GetMangaBakaHints(context, exactResolution.KavitaSeriesId)));
                exactByLookupId[lookupId] = (item, exactResolution);
                continue;
            }

            // Items with no normalized title cannot be looked up, so they are set to pending with
            // a reason.
            if (string.IsNullOrWhiteSpace(item.NormalizedParsedTitle))
            {
                ApplyResolution(item, CreatePendingResolution("No parseable title was found in the file name.", null, null, null, null));
                item.ProposedFileName = BuildProposedFileName(item, namingMode);
                continue;
            }

            var batchedLookupId = nextSyntheticId--;
            pendingByLookupId[batchedLookupId] = item;
            lookupItems.Add(BuildMangaBakaLookupItem(batchedLookupId, item, mapping, default));
        }

        // All unresolved and enrichable items go into one lookup call, which is skipped when the
        // list is empty.
        var mangaBakaMatches = lookupItems.Count == 0
            ? new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>()
            : await _mangaBakaMetadataService.FindMatchesAsync(lookupItems, cancellationToken);

        foreach (var pending in pendingByLookupId)
        {
            var item = pending.Value;
            // An item with no entry in the results gets the default value and is still resolved.
            var mangaBakaMatch = mangaBakaMatches.GetValueOrDefault(pending.Key);
            var resolution = ResolveMangaBakaMatch(item, mapping, context, mangaBakaMatch);
            // Unlike the other branches, the resolution's MatchedAtUtc is passed as is, with no
            // current-time fallback.
            ApplyResolution(item, resolution, resolution.MatchedAtUtc);
            item.ProposedFileName = BuildProposedFileName(item, namingMode);
        }

        foreach (var enriched in exactByLookupId)
        {
            var (item, exact) = enriched.Value;
            var mangaBakaMatch = mangaBakaMatches.GetValueOrDefault(enriched.Key);
            // The Manga Baka match only enriches the exact resolution, which stays the base
            // result.
            var resolution = EnrichWithMangaBaka(exact, mangaBakaMatch);
            ApplyResolution(item, resolution, resolution.MatchedAtUtc ?? DateTime.UtcNow);
            item.ProposedFileName = BuildProposedFileName(item, namingMode);
        }

        // Cluster the still-unidentified items by the normalized core of their file names; each
        // cluster gets a low-confidence proposed series that can be confirmed for the whole cluster.
        var clusterInputs = items
            .Where(item => item.Status == "pending-review"
                && !item.HasMangaBakaMatch
                && string.IsNullOrWhiteSpace(item.ProposedSeriesName)
                && ResolveFolderHint(item.RelativePath) is null)
            .Select(item => new IngestBatchClusterer.ClusterInput(
                item.Id,
                NormalizeLookupName(MangaFilenameTokenizer.ExtractCore(item.FileName)) ?? string.Empty,
                item.ParsedTitle,
                item.NormalizedParsedTitle))
            .Where(input => input.NormalizedCore.Length > 0)
            .ToList();

        // Clustering needs at least two inputs. Only items still pending review with no Manga Baka
        // match, no proposed series, no folder hint and a non-empty normalized core take part.
        if (clusterInputs.Count > 1)
        {
            var itemsById = items.ToDictionary(item => item.Id);
            foreach (var cluster in IngestBatchClusterer.Cluster(clusterInputs))
            {
                foreach (var itemId in cluster.ItemIds)
                {
                    var item = itemsById[itemId];
                    // The file name is re-parsed against the cluster's proposed title, so the
                    // volume, chapter and proposed file name follow that title.
                    ApplyDictionaryParse(item, cluster.ProposedSeriesTitle);
                    // The note counts the other members, so a cluster of three files reads
                    // "Clustered with 2 other file(s)". Each member is marked with low confidence
                    // and the cluster match method.
                    ApplyResolution(item, CreatePendingResolution(
                        $"Clustered with {cluster.ItemIds.Count - 1} other file(s) as proposed series '{cluster.ProposedSeriesTitle}' — confirm to route the whole cluster.",
                        null,
                        cluster.ProposedSeriesTitle,
                        "low",
                        ClusterProposedMatchMethod));
                    item.ProposedFileName = BuildProposedFileName(item, namingMode);
                }
            }
        }

        // This saves every tracked change in the shared context, including any rows staged but not
        // yet saved.
        await _appContext.SaveChangesAsync(cancellationToken);

        // Both "pending-review" and "pending-match" count as pending. Other statuses are not
        // counted at all.
        return new MappingMatchResult(
            items.Count(item => item.Status == "matched"),
            items.Count(item => item.Status is "pending-review" or "pending-match"),
            items.Count(item => item.Status == "blocked"),
            items.Count(item => item.Status == "failed"));
    }

    /// <summary>
    /// Re-parses an item's file name against a known canonical series title and stores the
    /// canonical title together with the parsed volume, chapter and related fields.
    /// </summary>
    private static void ApplyDictionaryParse(LibraryIngestItem item, string canonicalSeriesTitle)
    {
        // The canonical title replaces the parsed title, and every parsed field is overwritten
        // from this new parse.
        var parsed = MangaFilenameTokenizer.ParseWithKnownSeries(item.FileName, canonicalSeriesTitle);
        item.ParsedTitle = canonicalSeriesTitle;
        item.NormalizedParsedTitle = NormalizeLookupName(canonicalSeriesTitle);
        item.ParsedVolume = parsed.Volume;
        item.ParsedChapter = parsed.Chapter;
        item.ParsedChapterEnd = parsed.ChapterEnd;
        item.ParsedDecimal = parsed.Decimal;
        item.ParsedPart = parsed.Part;
        item.ParsedVersion = parsed.Version;
        item.ParsedChapterTitle = parsed.ChapterTitle;
        item.ParsedVolumeTitle = parsed.VolumeTitle;
        item.ParsedYear = parsed.Year;
        item.ParsedGroup = parsed.Group;
        // Flags are joined with ", ", and an empty flag list is stored as null.
        item.ParsedFlags = parsed.Flags.Count > 0 ? string.Join(", ", parsed.Flags) : null;
        item.ParsedKind = KindToString(parsed.Kind);
        item.IsOneShot = parsed.Kind == ParsedFileKind.Oneshot;
    }

    /// <summary>
    /// Distinct normalized title variants across all items — candidate prefixes of each file name
    /// core and each folder hint, both with their leading-article variants — for one normalized
    /// Manga Baka title lookup.
    /// </summary>
    private static IReadOnlyList<string> BuildCorePrefixLookupTitles(IReadOnlyList<LibraryIngestItem> items)
    {
        // The ordinal set removes titles that repeat within or across items, so each title is sent
        // only once.
        var titles = new HashSet<string>(StringComparer.Ordinal);

        foreach (var item in items)
        {
            var normalizedCore = NormalizeLookupName(MangaFilenameTokenizer.ExtractCore(item.FileName));
            if (normalizedCore is not null)
            {
                // Each candidate prefix of the core is added with its leading-article variants.
                // This lets TryResolveDictionaryPrefix test prefixes against the lookup results.
                foreach (var prefix in SeriesTitlePrefixMatcher.CandidatePrefixes(normalizedCore, 1, 16))
                {
                    foreach (var variant in TitleNormalization.LeadingArticleVariants(prefix))
                    {
                        titles.Add(variant);
                    }
                }
            }

            // The folder hint is added whole with its article variants and is not split into
            // prefixes.
            var normalizedFolderHint = NormalizeLookupName(ResolveFolderHint(item.RelativePath));
            if (normalizedFolderHint is not null)
            {
                foreach (var variant in TitleNormalization.LeadingArticleVariants(normalizedFolderHint))
                {
                    titles.Add(variant);
                }
            }
        }

        // The list may be empty, and then the caller skips the lookup.
        return titles.ToList();
    }

    /// <summary>
    /// Dictionary strategy: resolves the item through its folder hint, then through the longest
    /// prefix of its file name core that is known as an alias, inventory title, series row or
    /// Manga Baka title.
    /// </summary>
    private MatchResolution? TryResolveDictionaryPrefix(
        LibraryIngestItem item,
        LibraryIngestFolderMapping mapping,
        ResolvedLibraryMatchContext context,
        IReadOnlyDictionary<string, IReadOnlyList<MangaBakaMetadataService.SeriesMetadataMatch>> mangaBakaByNormalizedTitle)
    {
        // The folder hint, with its leading-article variants, is tried before the file name.
        var folderHint = ResolveFolderHint(item.RelativePath);
        // Each article variant of the folder hint is tried in turn, and the first one that
        // resolves wins. The result is labelled "Dictionary folder" and carries the original hint.
        var normalizedFolderHint = NormalizeLookupName(folderHint);
        if (normalizedFolderHint is not null)
        {
            foreach (var folderHintVariant in TitleNormalization.LeadingArticleVariants(normalizedFolderHint))
            {
                var folderPrefixResolution = ResolveNormalizedTitleAgainstSources(
                    item, mapping, context, mangaBakaByNormalizedTitle,
                    folderHintVariant,
                    "Dictionary folder",
                    folderHint);
                if (folderPrefixResolution is not null)
                {
                    return folderPrefixResolution;
                }
            }
        }

        // With no usable core title after normalization, the dictionary strategy gives up and the
        // exact-match step runs next.
        var coreTitle = MangaFilenameTokenizer.ExtractCore(item.FileName);
        var normalizedCoreTitle = NormalizeLookupName(coreTitle);
        if (normalizedCoreTitle is null)
        {
            return null;
        }

        // A prefix matches if it is a key in any of the three context maps or in the Manga Baka
        // results. The longest matching prefix, with article variants considered, is chosen.
        var resolvedPrefix = SeriesTitlePrefixMatcher.FindLongestMatchWithArticles(
            normalizedCoreTitle,
            prefix => context.AliasesByNormalizedTitle.ContainsKey(prefix)
                || context.InventoryCandidatesByName.ContainsKey(prefix)
                || context.SeriesCandidatesByName.ContainsKey(prefix)
                || mangaBakaByNormalizedTitle.ContainsKey(prefix),
            2,
            16);
        if (resolvedPrefix is null)
        {
            return null;
        }

        // The matched dictionary key is resolved the same way as a folder hint. It is labelled
        // "Dictionary prefix" and carries no folder hint.
        return ResolveNormalizedTitleAgainstSources(
            item, mapping, context, mangaBakaByNormalizedTitle,
            resolvedPrefix.DictionaryKey,
            "Dictionary prefix",
            null);
    }
}
