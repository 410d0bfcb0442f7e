/*
 * Works out where an ingested file should go by matching its normalized title against saved
 * aliases, existing inventory folders, Kavita series and MangaBaka metadata, and turns the outcome
 * into a MatchResolution record. Each tier checks for exactly one distinct destination. Two or
 * more distinct destinations produce a medium-confidence pending-review result instead of a guess.
 * MangaBaka matches pass through ResolveMangaBakaMatch, which first tries to map them back to an
 * existing series or folder. It proposes a new series folder only for a high-confidence match with
 * numbering whose title lines up with the file or folder name. ApplyResolution copies a resolution
 * onto the stored item, and the reflow method resets and re-resolves pending-match items for
 * chosen libraries, then saves once.
 */
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services
{
    public partial class LibraryIngestService
    {
        /// <summary>
        /// Checks one already-normalized title against the alias, inventory and Kavita series maps,
        /// then the MangaBaka map the caller supplies, and returns the first decisive outcome, or
        /// null when none of them knows the title. Unlike TryResolveExactMatch it tests only this
        /// one title, not its leading-article variants, and it calls ApplyDictionaryParse to
        /// rewrite the item's parse with the matched name. methodPrefix becomes the start of
        /// MatchMethod so each path is labelled, and canonicalFallback is used as a name when the
        /// source has none.
        /// </summary>
        private MatchResolution ResolveNormalizedTitleAgainstSources(
            LibraryIngestItem item,
            LibraryIngestFolderMapping mapping,
            ResolvedLibraryMatchContext context,
            IReadOnlyDictionary<string, IReadOnlyList<MangaBakaMetadataService.SeriesMetadataMatch>> mangaBakaByNormalizedTitle,
            string normalizedTitle,
            string methodPrefix,
            string canonicalFallback)
        {
            // An alias hit is final. If the aliased series is not among the current candidates,
            // the item goes to review instead of falling through to weaker sources.
            if (context.AliasesByNormalizedTitle.TryGetValue(normalizedTitle, out var alias))
            {
                var kavitaCandidate = context.SeriesCandidates.FirstOrDefault(candidate => candidate.Series.Id == alias.KavitaSeriesId);
                if (kavitaCandidate != null)
                {
                    // The fallback chain ends in normalizedTitle, so a name is still passed when
                    // the series name, the fallback and the parsed title are all null.
                    ApplyDictionaryParse(item, kavitaCandidate.Series.Name ?? canonicalFallback ?? item.ParsedTitle ?? normalizedTitle);
                    return CreateSeriesResolution(mapping, kavitaCandidate, mangaBakaMatch: null, $"{methodPrefix} (saved alias)", "high");
                }

                return CreatePendingResolution("Saved alias points to a missing or unresolved Kavita series.");
            }

            if (context.InventoryCandidatesByName.TryGetValue(normalizedTitle, out var inventoryCandidates))
            {
                // Only inventory entries already tied to a Kavita series count. They are made
                // distinct by series ID, so several folders for the same series count once, and
                // Take(2) is enough to tell one from many.
                var inventoryCandidate = inventoryCandidates
                    .Where(candidate => candidate.KavitaSeriesId.HasValue)
                    .DistinctBy(candidate => candidate.KavitaSeriesId)
                    .Take(2)
                    .ToList();
                // A count of zero, for example when every entry lacks a series ID, falls through
                // to the Kavita series lookup below.
                if (inventoryCandidate.Count == 1)
                {
                    ApplyDictionaryParse(item, inventoryCandidate[0].DisplayName ?? canonicalFallback ?? item.ParsedTitle ?? normalizedTitle);
                    return CreateInventoryResolution(inventoryCandidate[0], null, $"{methodPrefix} (inventory)", "high");
                }

                // For example, two folders that normalize to the same name but point at series 12
                // and series 40 end here as pending review.
                if (inventoryCandidate.Count > 1)
                {
                    var matchingName = inventoryCandidate[0].DisplayName ?? normalizedTitle;
                    return CreatePendingResolution(
                        $"Multiple library folders share the title '{matchingName}' — pick the destination manually.",
                        proposedSeriesName: matchingName,
                        matchConfidence: "medium");
                }
            }

            if (context.SeriesCandidatesByName.TryGetValue(normalizedTitle, out var kavitaCandidates))
            {
                // Same one-versus-many test as the inventory tier, keyed on the Kavita series ID.
                var matchingCandidates = kavitaCandidates
                    .DistinctBy(candidate => candidate.Series.Id)
                    .Take(2)
                    .ToList();

                if (matchingCandidates.Count == 1)
                {
                    ApplyDictionaryParse(item, matchingCandidates[0].Series.Name ?? canonicalFallback ?? item.ParsedTitle ?? normalizedTitle);
                    return CreateSeriesResolution(mapping, matchingCandidates[0], null, $"{methodPrefix} (Kavita series)", "high");
                }

                if (matchingCandidates.Count > 1)
                {
                    var matchingName = matchingCandidates[0].Series.Name ?? normalizedTitle;
                    return CreatePendingResolution(
                        $"Multiple Kavita series share the title '{matchingName}' — pick the destination manually.",
                        proposedSeriesName: matchingName,
                        matchConfidence: "medium");
                }
            }

            if (mangaBakaByNormalizedTitle.TryGetValue(normalizedTitle, out var mangaBakaMatches))
            {
                // No Take(2) here, because the whole distinct list may be handed to the collision
                // ranker below.
                var matchingMangaBakaMatches = mangaBakaMatches
                    .DistinctBy(match => match.Id)
                    .ToList();

                if (matchingMangaBakaMatches.Count == 1)
                {
                    // The with-expression makes a copy, so only this resolution carries the
                    // prefixed MatchMethod label.
                    var resolvedMatch = matchingMangaBakaMatches[0] with
                    {
                        MatchMethod = $"{methodPrefix} (MangaBaka)"
                    };
                    // The dictionary's own title is kept as the destination name only when it
                    // normalizes to the same key that matched. If it normalizes to something else,
                    // the override is null and ResolveMangaBakaMatch falls back to its preferred
                    // series name.
                    var dictionaryTitleToRespect = canonicalFallback ?? item.ParsedTitle;
                    var originalSourceForValidation = GetDictionaryValidatedDestinationTitle(dictionaryTitleToRespect, normalizedTitle);

                    ApplyDictionaryParse(item, resolvedMatch.Title);
                    return ResolveMangaBakaMatch(item, mapping, context, resolvedMatch, originalSourceForValidation);
                }

                if (matchingMangaBakaMatches.Count > 1)
                {
                    // The ranker gets a callback that reports whether a MangaBaka ID is already in
                    // the library, and it yields null when no candidate wins confidently.
                    var confidentlyResolved =
                        IngestCollisionRanker.TryPickConfidentWinner(matchingMangaBakaMatches, id => IsExistingInLibrary(context, id));

                    if (confidentlyResolved != null)
                    {
                        var rankedMatch = confidentlyResolved with
                        {
                            MatchMethod = $"{methodPrefix} (auto-picked, {(IsExistingInLibrary(context, confidentlyResolved.Id) ? "already in your library" : "dominant match")})"
                        };
                        ApplyDictionaryParse(item, rankedMatch.Title);
                        // No destination override is passed here, so the auto-picked match gets
                        // its preferred series name rather than the dictionary title.
                        return ResolveMangaBakaMatch(item, mapping, context, rankedMatch);
                    }

                    // The first match only supplies the message text, proposed name and recorded
                    // IDs; the reviewer makes the actual choice.
                    return CreatePendingResolution(
                        $"Multiple MangaBaka series share the title '{matchingMangaBakaMatches[0].Title}' — confirm which one this file belongs to.",
                        matchingMangaBakaMatches[0],
                        proposedSeriesName: matchingMangaBakaMatches[0].Title,
                        matchConfidence: "medium");
                }
            }

            // Null tells the caller that no source knew this title, so it can try other
            // strategies.
            return null;
        }

        /// <summary>
        /// Returns sourceTitle unchanged only when it normalizes, ignoring case, to exactly the
        /// dictionary key. Otherwise it returns null, so a dictionary entry that matched more
        /// loosely cannot impose its own wording as the destination name.
        /// </summary>
        internal static string? GetDictionaryValidatedDestinationTitle(string? sourceTitle, string normalizedDictionaryTitle)
        {
            if (!string.Equals(NormalizeLookupName(sourceTitle), normalizedDictionaryTitle, StringComparison.OrdinalIgnoreCase))
            {
                // Abort override if the dictionary widened the match
                return null;
            }

            return sourceTitle;
        }

        /// <summary>
        /// Uses the same tier order as ResolveNormalizedTitleAgainstSources but over every
        /// leading-article variant of the title. Each tier scans all variants before the next tier
        /// starts, so an alias on any variant beats an inventory hit on the exact title. It does
        /// not rewrite the item's parse.
        /// </summary>
        private MatchResolution? TryResolveExactMatch(LibraryIngestItem item, LibraryIngestFolderMapping mapping, ResolvedLibraryMatchContext context)
        {
            // Try every shape the leading article could legitimately live in.
            if (string.IsNullOrWhiteSpace(item.NormalizedParsedTitle))
            {
                // A blank normalized title has nothing to look up, so the caller moves on to other
                // strategies.
                return null;
            }

            // The variants are computed once and reused by all three tier loops below.
            var leadingVariants = TitleNormalization.LeadingArticleVariants(item.NormalizedParsedTitle);

            // Saved alias — most deliberate, so it's checked first across all variants.
            foreach (var candidate in leadingVariants)
            {
                if (context.AliasesByNormalizedTitle.TryGetValue(candidate, out var alias))
                {
                    var kavitaCandidate = context.SeriesCandidates.FirstOrDefault(candidate => candidate.Series.Id == alias.KavitaSeriesId);
                    if (kavitaCandidate != null)
                    {
                        // The label includes where the alias came from, and its stored confidence
                        // is used, with high when none was saved.
                        return CreateSeriesResolution(mapping, kavitaCandidate, mangaBakaMatch: null, $"Saved alias ({alias.Source})", alias.Confidence ?? "high");
                    }

                    // As in the single-title path, a dangling alias stops the search instead of
                    // letting a weaker tier win.
                    return CreatePendingResolution("Saved alias points to a missing or unresolved Kavita series.");
                }
            }

            // Prior inventory entry wins next.
            foreach (var candidate in leadingVariants)
            {
                // Inventory tier: only entries with a Kavita series ID count, made distinct by
                // that ID.
                if (context.InventoryCandidatesByName.TryGetValue(candidate, out var inventoryCandidates))
                {
                    var cleanCandidates = inventoryCandidates
                        .Where(candidate => candidate.KavitaSeriesId.HasValue)
                        .DistinctBy(candidate => candidate.KavitaSeriesId)
                        .Take(2)
                        .ToList();
                    if (cleanCandidates.Count == 1)
                    {
                        return CreateInventoryResolution(cleanCandidates[0], null, "Existing inventory title", "high");
                    }

                    if (cleanCandidates.Count > 1)
                    {
                        // When the folder has no display name, the variant that matched is shown
                        // instead.
                        var matchingName = cleanCandidates[0].DisplayName ?? candidate;
                        return CreatePendingResolution(
                            $"Multiple library folders share the title '{matchingName}' — pick the destination manually.",
                            proposedSeriesName: matchingName,
                            matchConfidence: "medium");
                    }
                }
            }

            // Kavita series tier, reached only when no variant hit an alias or usable inventory
            // entry.
            foreach (var candidate in leadingVariants)
            {
                if (context.SeriesCandidatesByName.TryGetValue(candidate, out var kavitaCandidates))
                {
                    var matchingCandidates = kavitaCandidates.DistinctBy(candidate => candidate.Series.Id).Take(2).ToList();
                    if (matchingCandidates.Count == 1)
                    {
                        return CreateSeriesResolution(mapping, matchingCandidates[0], null, "Kavita series title", "high");
                    }

                    if (matchingCandidates.Count > 1)
                    {
                        var matchingName = matchingCandidates[0].Series.Name ?? candidate;
                        return CreatePendingResolution(
                            $"Multiple Kavita series share the title '{matchingName}' — pick the destination manually.",
                            proposedSeriesName: matchingName,
                            matchConfidence: "medium");
                    }
                }
            }

            // Null means no exact source matched any variant.
            return null;
        }

        /// <summary>
        /// Turns a MangaBaka match into a resolution. Confidence comes from the match method.
        /// Automatic routing is allowed only when confidence is high and the item is not forced
        /// into review. With that allowed, it tries in order: a Kavita series with the same
        /// MangaBaka ID, an inventory folder with that ID, a Kavita series by title variant, and
        /// finally a new series folder, which also requires the title to line up with the source.
        /// Every other path ends as pending review with a reason. A non-blank
        /// destinationTitleOverride replaces the preferred series name.
        /// </summary>
        private MatchResolution ResolveMangaBakaMatch(LibraryIngestItem item, LibraryIngestFolderMapping mapping, ResolvedLibraryMatchContext context, MangaBakaMetadataService.SeriesMetadataMatch mangaBakaMatch, string? destinationTitleOverride = null)
        {
            if (mangaBakaMatch == null)
            {
                return CreatePendingResolution("No confident series match was found.");
            }

            var matchConfidence = ClassifyMatchConfidence(mangaBakaMatch.MatchMethod);
            // A blank or whitespace override is ignored, so the preferred name derived from the
            // match is used.
            var proposedSeriesName = !string.IsNullOrWhiteSpace(destinationTitleOverride) 
                ? destinationTitleOverride 
                : GetPreferredSeriesName(mangaBakaMatch, item);
            // A file with no chapter or volume number can match a series
            // just fine, but we don't know where it belongs within that
            // series yet. Record the match (IDs + title) for context, but
            // don't route it through the high-confidence automation path.
            var confidentlyApplied = string.Equals(matchConfidence, "high", StringComparison.OrdinalIgnoreCase)
                && !ShouldForceReview(item);
            // ID lookups are skipped for IDs of zero or below. A single linked series wins; two or
            // more fall through to the later steps without being chosen.
            if (mangaBakaMatch.Id > 0 && context.SeriesCandidatesByMangaBakaId.TryGetValue(mangaBakaMatch.Id, out var mangaBakaSeriesCandidates))
            {
                // These candidates are not made distinct, so two entries for the same series count
                // as ambiguous here.
                var matchingCandidates = mangaBakaSeriesCandidates.Take(2).ToList();
                if (matchingCandidates.Count == 1 && confidentlyApplied)
                {
                    return CreateSeriesResolution(mapping, matchingCandidates[0], mangaBakaMatch, $"MangaBaka {mangaBakaMatch.MatchMethod}", matchConfidence);
                }
            }

            if (mangaBakaMatch.Id > 0 && context.InventoryCandidatesByMangaBakaId.TryGetValue(mangaBakaMatch.Id, out var inventoryMangaBakaCandidates))
            {
                // Only inventory folders already tied to a Kavita series are eligible.
                var matchingCandidates = inventoryMangaBakaCandidates.Where(candidate => candidate.KavitaSeriesId.HasValue).Take(2).ToList();
                if (matchingCandidates.Count == 1 && confidentlyApplied)
                {
                    return CreateInventoryResolution(matchingCandidates[0], mangaBakaMatch, $"MangaBaka {mangaBakaMatch.MatchMethod}", matchConfidence);
                }
            }

            // The title-variant search runs even when confidence is low, but its result is used
            // only on the confident path.
            var followupSeriesCandidate = FindSeriesByTitleVariants(context, mangaBakaMatch);
            if (followupSeriesCandidate != null && confidentlyApplied)
            {
                return CreateSeriesResolution(mapping, followupSeriesCandidate, mangaBakaMatch, $"MangaBaka {mangaBakaMatch.MatchMethod}", matchConfidence);
            }

            if (confidentlyApplied)
            {
                // A new folder is created only when the match's title agrees with the file or
                // folder name. This stops a high-confidence match found by some other route from
                // inventing an unrelated folder.
                if (!IsTitlePrefixValidatedForItem(item, mangaBakaMatch))
                {
                    return CreatePendingResolution(
                        $"MangaBaka matched '{proposedSeriesName}' via {mangaBakaMatch.MatchMethod}, but that title does not line up with the file name — confirm before a new series folder is created.",
                        mangaBakaMatch,
                        proposedSeriesName,
                        "medium");
                }

                return CreateNewSeriesResolution(mapping, context, mangaBakaMatch, proposedSeriesName, matchConfidence);
            }

            // Chooses one of three reasons: an archive with unnumbered inner files, a single
            // unnumbered file, or confidence that is not high. The original confidence is kept, so
            // an item can be pending with "high" when only numbering is missing.
            var pendingReason = ShouldForceReview(item)
                ? item.IsContainerArchive
                    ? $"MangaBaka suggested '{proposedSeriesName}' via {mangaBakaMatch.MatchMethod}, but some files inside this archive have no chapter or volume number, so this needs review."
                    : $"MangaBaka suggested '{proposedSeriesName}' via {mangaBakaMatch.MatchMethod}, but the tokenizer found no chapter or volume number, so this needs review."
                : $"MangaBaka suggested '{proposedSeriesName}' via {mangaBakaMatch.MatchMethod}, but the confidence was not high enough to auto-route.";
            return CreatePendingResolution(
                pendingReason,
                mangaBakaMatch,
                proposedSeriesName,
                matchConfidence);
        }


        /// <summary>
        /// Reports whether the source's own file/folder name lines up with one
        /// of the match's title variants.
        /// </summary>
        private static bool IsTitlePrefixValidatedForItem(LibraryIngestItem item, MangaBakaMetadataService.SeriesMetadataMatch match)
        {
            // The file name is reduced to its core by the tokenizer and then normalized like every
            // other lookup key. The folder hint comes from the relative path.
            var cleanedFileName = NormalizeLookupName(MangaFilenameTokenizer.ExtractCore(item.FileName));
            var folderHint = NormalizeLookupName(ResolveFolderHint(item.RelativePath));

            if (cleanedFileName == null && folderHint == null)
            {
                // With neither name available there is nothing to compare against, so validation
                // fails and the caller asks for review.
                return false;
            }

            // Validate against every title variant of the match. The prefix check
            // against the filename is gated to multi-word variants.
            foreach (var rawVariant in match.EnumerateTitleVariants())
            {
                var normalizedVariant = NormalizeLookupName(rawVariant);
                if (normalizedVariant == null)
                {
                    continue;
                }

                // Each title variant is also tried with its leading-article forms, matching how
                // titles are looked up elsewhere.
                foreach (var variant in TitleNormalization.LeadingArticleVariants(normalizedVariant))
                {
                    // The folder hint must equal a variant exactly; ordinal comparison suffices
                    // because both sides are already normalized.
                    if (folderHint != null && string.Equals(variant, folderHint, StringComparison.Ordinal))
                    {
                        return true;
                    }

                    if (cleanedFileName != null)
                    {
                        if (string.Equals(variant, cleanedFileName, StringComparison.Ordinal))
                        {
                            return true;
                        }

                        // Prefix matching applies only to variants containing a space, so a
                        // single-word title must equal the whole cleaned file name to validate.
                        if (variant.Contains(' ') && SeriesTitlePrefixMatcher.IsBoundaryValidPrefix(cleanedFileName, variant))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The parsed title fills all three name fields, lookupId goes into SeriesId, and the hints
        /// supply any known MangaBaka, AniList and MAL IDs.
        /// </summary>
        private static MangaBakaMetadataService.SeriesMetadataLookupItem BuildMangaBakaLookupItem(
            int lookupId,
            LibraryIngestItem item,
            LibraryIngestFolderMapping mapping,
            MangaBakaIdentifierHints hints)
        {
            return new MangaBakaMetadataService.SeriesMetadataLookupItem
            {
                SeriesId = lookupId,
                LibraryId = mapping.LibraryId,
                SeriesName = item.ParsedTitle,
                SortName = item.ParsedTitle,
                DiscoveryTitle = item.ParsedTitle,
                MangaBakaId = hints.MangaBakaId,
                AniListId = hints.AniListId,
                MalId = hints.MalId
            };
        }

        /// <summary>
        /// Prefers the IDs stored on the Kavita series. If that series is not a candidate, it uses
        /// an inventory entry for the same series that carries a MangaBaka ID, leaving AniList and
        /// MAL as 0. It returns default hints for a null series ID or when neither source has
        /// anything.
        /// </summary>
        private static MangaBakaIdentifierHints GetMangaBakaHints(ResolvedLibraryMatchContext context, int? kavitaSeriesId)
        {
            if (kavitaSeriesId == null)
            {
                return default;
            }

            var series = context.SeriesCandidates.FirstOrDefault(candidate => candidate.Series.Id == kavitaSeriesId)?.Series;
            if (series != null)
            {
                return new MangaBakaIdentifierHints(series.MangaBakaId, series.AniListId, series.MalId);
            }

            var inventoryCandidate = context.InventoryCandidates.FirstOrDefault(candidate => candidate.KavitaSeriesId == kavitaSeriesId && candidate.MangaBakaSeriesId.HasValue);
            if (inventoryCandidate?.MangaBakaSeriesId is { } mangaBakaId)
            {
                return new MangaBakaIdentifierHints(mangaBakaId, 0, 0);
            }

            return default;
        }

        /// <summary>
        /// Fills MangaBaka fields only when the resolution has none yet, so an ID already set by
        /// the resolution is never overwritten by this match.
        /// </summary>
        private static MatchResolution EnrichWithMangaBaka(MatchResolution resolution, MangaBakaMetadataService.SeriesMetadataMatch? mangaBakaMatch)
        {
            if (mangaBakaMatch == null || resolution.MangaBakaSeriesId.HasValue)
            {
                return resolution;
            }

            return resolution with
            {
                MangaBakaSeriesId = mangaBakaMatch.Id,
                MangaBakaTitle = mangaBakaMatch.Title,
                MangaBakaStatus = mangaBakaMatch.Status
            };
        }

        /// <summary>
        /// Clears every match and destination field and sets the status back to pending-match, so a
        /// fresh resolution cannot inherit stale values. The normalized title is recomputed from
        /// ParsedTitle; the other parse fields are left as they are.
        /// </summary>
        private static void ResetMatchState(LibraryIngestItem item)
        {
            item.NormalizedParsedTitle = NormalizeLookupName(item.ParsedTitle);
            item.MatchedKavitaSeriesId = null;
            item.MatchedKavitaSeriesName = null;
            item.HasMangaBakaMatch = false;
            item.MangaBakaSeriesId = null;
            item.MangaBakaTitle = null;
            item.MangaBakaStatus = null;
            item.MatchMethod = null;
            item.MatchConfidence = null;
            item.RequiresNewSeriesFolder = false;
            item.ProposedSeriesName = null;
            item.ProposedFileName = null;
            item.DestinationRelativePath = null;
            item.DestinationFullPath = null;
            item.MatchedAtUtc = null;
            item.FailureMessage = null;
            item.Status = "pending-match";
        }

        public async Task<int> ReflowPendingItemsForTitleLanguageAsync(IReadOnlyCollection<int> libraryIds, CancellationToken cancellationToken = default)
        {
            // Non-positive and duplicate library IDs are dropped. An empty set returns 0 without
            // touching the database.
            var libraryIdSet = libraryIds
                .Where(id => id > 0)
                .Distinct()
                .ToHashSet();
            if (libraryIdSet.Count == 0)
            {
                return 0;
            }

            // Only enabled mappings are reflowed. They are read without tracking because they are
            // never modified here.
            var mappings = await _appContext.LibraryIngestFolderMappings
                .AsNoTracking()
                .Where(mapping => libraryIdSet.Contains(mapping.LibraryId) && mapping.IsEnabled)
                .ToListAsync(cancellationToken);
            if (mappings.Count == 0)
            {
                return 0;
            }

            var mappingIds = mappings.Select(mapping => mapping.Id).ToList();
            // Items are loaded with tracking so the field changes made in the loop are written by
            // the single SaveChangesAsync at the end. Ordering by ID keeps the processing order
            // stable.
            var itemsToReflow = await _appContext.LibraryIngestItems
                .Where(item => mappingIds.Contains(item.LibraryIngestFolderMappingId)
                    && item.Status == "pending-match")
                .OrderBy(item => item.Id)
                .ToListAsync(cancellationToken);
            if (itemsToReflow.Count == 0)
            {
                return 0;
            }

            // The global filename setting is read once and reused for every item in this pass.
            var preserveOriginalFilename = await GetPreserveOriginalFilenameAsync(cancellationToken);
            // One metadata service instance is shared by all items in this pass.
            var mangaBakaService = new MangaBakaMetadataService(_appContext, httpClientFactory: null, _logger);
            var changedCount = 0;
            _logger.LogInformation("Reflowing {Count} pending ingest items after content-language filtering changed", itemsToReflow.Count);

            var mappingsById = mappings.ToDictionary(mapping => mapping.Id);
            foreach (var item in itemsToReflow)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Skips items whose mapping is not among the loaded enabled mappings.
                if (!mappingsById.TryGetValue(item.LibraryIngestFolderMappingId, out var mapping))
                {
                    continue;
                }

                // The match context is loaded again for every item, even for items in the same
                // library.
                var context = await LoadMatchContextAsync(mapping.LibraryId, cancellationToken);
                // Reset must happen before resolving, because the resolvers read
                // NormalizedParsedTitle and the item must not keep fields from its earlier match.
                ResetMatchState(item);

                // The local, in-memory resolution runs first. The remote MangaBaka lookup runs
                // only when it returns null.
                var resolution = ResolveMatchWithoutRootFallback(item, mapping, context)
                                 ?? await ResolveByRemoteMangaBakaAsync(
                                     item,
                                     mapping,
                                     context,
                                     mangaBakaService,
                                     cancellationToken);

                var namingMode = LibraryIngestNamingMode.Resolve(mapping.NamingMode, preserveOriginalFilename);
                ApplyResolution(item, resolution, DateTime.UtcNow);
                // Fills the proposed file name only if nothing set it during resolution.
                // BuildProposedFileName returns null when there is no destination path, as with
                // pending-review results.
                item.ProposedFileName ??= BuildProposedFileName(item, namingMode);
                // Every processed item is counted, even when its new resolution is the same as
                // before.
                changedCount++;
            }

            if (changedCount > 0)
            {
                // All reflowed items are saved together in one call.
                await _appContext.SaveChangesAsync(cancellationToken);
            }

            return changedCount;
        }

        /// <summary>
        /// Copies a resolution onto the item. HasMangaBakaMatch is derived from whether a MangaBaka
        /// ID is present. The timestamp comes from the parameter, not from the resolution's own
        /// MatchedAtUtc. The message lands in FailureMessage, and ProposedFileName is left
        /// untouched.
        /// </summary>
        private static void ApplyResolution(LibraryIngestItem item, MatchResolution resolution, DateTime? matchedAtUtc = null)
        {
            item.Status = resolution.Status;
            item.MatchedKavitaSeriesId = resolution.KavitaSeriesId;
            item.MatchedKavitaSeriesName = resolution.KavitaSeriesName;
            item.HasMangaBakaMatch = resolution.MangaBakaSeriesId.HasValue;
            item.MangaBakaSeriesId = resolution.MangaBakaSeriesId;
            item.MangaBakaTitle = resolution.MangaBakaTitle;
            item.MangaBakaStatus = resolution.MangaBakaStatus;
            item.MatchMethod = resolution.MatchMethod;
            item.MatchConfidence = resolution.MatchConfidence;
            item.RequiresNewSeriesFolder = resolution.RequiresNewSeriesFolder;
            item.ProposedSeriesName = resolution.ProposedSeriesName;
            item.DestinationRelativePath = resolution.DestinationRelativePath;
            item.DestinationFullPath = resolution.DestinationFullPath;
            item.MatchedAtUtc = matchedAtUtc;
            item.FailureMessage = resolution.Message;
        }

        private Task<bool> GetPreserveOriginalFilenameAsync(CancellationToken cancellationToken)
        {
            // A missing setting row or a value that does not parse as a boolean gives false.
            // bool.TryParse ignores case, so "True" and "true" both give true.
            return _appContext.ApplicationSettings
                .AsNoTracking()
                .Where(setting => setting.Key == "library_ingest_preserve_original_filename")
                .Select(setting => setting.Value)
                .FirstOrDefaultAsync(cancellationToken)
                .ContinueWith(
                    task => bool.TryParse(task.Result, out var value) && value,
                    cancellationToken,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
        }

        private async Task<string> GetEffectiveNamingModeAsync(LibraryIngestFolderMapping mapping, CancellationToken cancellationToken)
        {
            // A valid per-mapping naming mode takes precedence. Only otherwise is the global
            // preserve-filename setting converted to a mode.
            if (LibraryIngestNamingMode.IsValid(mapping.NamingMode))
            {
                return mapping.NamingMode!;
            }

            var globalPreserve = await GetPreserveOriginalFilenameAsync(cancellationToken);
            return LibraryIngestNamingMode.FromPreserveOriginalBool(globalPreserve);
        }

        private static string? BuildProposedFileName(LibraryIngestItem item, string namingMode)
        {
            // A file name is proposed only once a destination path is known.
            if (!string.IsNullOrWhiteSpace(item.DestinationFullPath))
            {
                return LibraryIngestFileNaming.BuildProposedFileName(item, namingMode);
            }

            return null;
        }

        private static string? BuildProposedFileName(IngestBrowseRowData row, string namingMode)
        {
            // Same rule as the item overload, but it unpacks the browse row's fields for the
            // naming helper.
            if (!string.IsNullOrWhiteSpace(row.DestinationFullPath))
            {
                return LibraryIngestFileNaming.BuildProposedFileName(
                    row.FileName,
                    row.ParsedTitle,
                    row.MatchedKavitaSeriesName,
                    row.ParsedVolume,
                    row.ParsedChapter,
                    row.ParsedChapterEnd,
                    row.ParsedDecimal,
                    row.ParsedPart,
                    row.ParsedVersion,
                    row.ParsedChapterTitle,
                    row.IsOneShot,
                    row.DestinationFullPath,
                    namingMode);
            }

            return null;
        }

        private static MatchResolution CreateInventoryResolution(
            InventoryDestinationCandidate candidate,
            MangaBakaMetadataService.SeriesMetadataMatch? mangaBakaMatch,
            string? matchMethod,
            string? matchConfidence)
        {
            // An inventory hit is an existing folder, so the result is always matched and never
            // needs a new folder. The Kavita name falls back to the folder's display name.
            return new MatchResolution(
                Status: "matched",
                KavitaSeriesId: candidate.KavitaSeriesId,
                KavitaSeriesName: candidate.KavitaSeriesName ?? candidate.DisplayName,
                MangaBakaSeriesId: mangaBakaMatch?.Id,
                MangaBakaTitle: mangaBakaMatch?.Title,
                MangaBakaStatus: mangaBakaMatch?.Status,
                MatchMethod: matchMethod,
                MatchConfidence: matchConfidence,
                RequiresNewSeriesFolder: false,
                ProposedSeriesName: candidate.DisplayName,
                DestinationRelativePath: candidate.RelativePath,
                DestinationFullPath: candidate.FullPath,
                Message: null,
                MatchedAtUtc: DateTime.UtcNow);
        }

        private static MatchResolution CreateSeriesResolution(
            LibraryIngestFolderMapping mapping,
            KavitaSeriesCandidate candidate,
            MangaBakaMetadataService.SeriesMetadataMatch? mangaBakaMatch,
            string? matchMethod,
            string? matchConfidence)
        {
            // A new folder is needed when the series has no destination path or that directory
            // does not exist on disk right now. For example, a path whose folder was removed,
            // under a mapping that disallows creation, yields blocked with the message below.
            var requiresNewSeriesFolder = string.IsNullOrWhiteSpace(candidate.DestinationFullPath)
                                          || !Directory.Exists(candidate.DestinationFullPath);
            var status = requiresNewSeriesFolder && !mapping.AllowCreateNewSeriesFolders
                ? "blocked"
                : "matched";

            var failureMessage = requiresNewSeriesFolder && status == "blocked"
                ? "This series appears to need a new destination folder, but folder creation is disabled for this ingest mapping."
                : null;

            return new MatchResolution(
                Status: status,
                KavitaSeriesId: candidate.Series.Id,
                KavitaSeriesName: candidate.Series.Name,
                MangaBakaSeriesId: mangaBakaMatch?.Id,
                MangaBakaTitle: mangaBakaMatch?.Title,
                MangaBakaStatus: mangaBakaMatch?.Status,
                MatchMethod: matchMethod,
                MatchConfidence: matchConfidence,
                RequiresNewSeriesFolder: requiresNewSeriesFolder,
                ProposedSeriesName: candidate.Series.Name,
                DestinationRelativePath: candidate.DestinationRelativePath,
                DestinationFullPath: candidate.DestinationFullPath,
                Message: failureMessage,
                MatchedAtUtc: DateTime.UtcNow);
        }

        private static MatchResolution CreateNewSeriesResolution(
            LibraryIngestFolderMapping mapping,
            ResolvedLibraryMatchContext context,
            MangaBakaMetadataService.SeriesMetadataMatch mangaBakaMatch,
            string proposedSeriesName,
            string? matchConfidence)
        {
            // The folder is the sanitized proposed name placed directly under the library's
            // effective root.
            var safeFolderName = SanitizeFolderSegment(proposedSeriesName);
            if (string.IsNullOrWhiteSpace(context.EffectiveRootPath) || string.IsNullOrWhiteSpace(safeFolderName))
            {
                // Without a root or a usable sanitized name there is no destination path to build,
                // so the item goes to review.
                return CreatePendingResolution(
                    $"MangaBaka suggested '{proposedSeriesName}', but this library does not have a usable destination root for a new series folder.",
                    mangaBakaMatch,
                    proposedSeriesName,
                    matchConfidence);
            }

            var destinationPath = Path.Combine(context.EffectiveRootPath, safeFolderName);
            // When folder creation is disabled, the destination paths are still recorded but the
            // status is blocked.
            var status = mapping.AllowCreateNewSeriesFolders ? "matched" : "blocked";
            var message = mapping.AllowCreateNewSeriesFolders
                ? null
                : "New-series folder creation is disabled for this ingest mapping.";

            return new MatchResolution(
                Status: status,
                KavitaSeriesId: null,
                KavitaSeriesName: null,
                MangaBakaSeriesId: mangaBakaMatch?.Id,
                MangaBakaTitle: mangaBakaMatch?.Title,
                MangaBakaStatus: mangaBakaMatch?.Status,
                MatchMethod: $"MangaBaka {mangaBakaMatch?.MatchMethod}",
                MatchConfidence: matchConfidence,
                RequiresNewSeriesFolder: true,
                ProposedSeriesName: proposedSeriesName,
                DestinationRelativePath: safeFolderName,
                DestinationFullPath: destinationPath,
                Message: message,
                MatchedAtUtc: DateTime.UtcNow);
        }

        private static MatchResolution CreatePendingResolution(
            string message,
            MangaBakaMetadataService.SeriesMetadataMatch? mangaBakaMatch = null,
            string? proposedSeriesName = null,
            string? matchConfidence = null,
            string? matchMethod = null)
        {
            // Pending results never carry a destination or timestamp. MatchMethod is the explicit
            // value if given, otherwise it is derived from the MangaBaka match, and null when
            // there is neither.
            return new MatchResolution(
                Status: "pending-review",
                KavitaSeriesId: null,
                KavitaSeriesName: null,
                MangaBakaSeriesId: mangaBakaMatch?.Id,
                MangaBakaTitle: mangaBakaMatch?.Title,
                MangaBakaStatus: mangaBakaMatch?.Status,
                MatchMethod: matchMethod ?? (mangaBakaMatch == null ? null : $"MangaBaka {mangaBakaMatch.MatchMethod}"),
                MatchConfidence: matchConfidence,
                RequiresNewSeriesFolder: false,
                ProposedSeriesName: proposedSeriesName,
                DestinationRelativePath: null,
                DestinationFullPath: null,
                Message: message,
                MatchedAtUtc: null);
        }

        /// <summary>
        /// Gathers Kavita candidates for every normalized title variant of the match and returns
        /// one only when exactly one distinct series is found. For example, a romaji title and an
        /// English title that both map to series 7 give that series; zero series, or two different
        /// ones, give null.
        /// </summary>
        private static KavitaSeriesCandidate? FindSeriesByTitleVariants(
            ResolvedLibraryMatchContext context,
            MangaBakaMetadataService.SeriesMetadataMatch mangaBakaMatch)
        {
            var candidates = new List<KavitaSeriesCandidate>();

            foreach (var variant in mangaBakaMatch.EnumerateTitleVariants())
            {
                var normalizedVariant = NormalizeLookupName(variant);
                if (string.IsNullOrWhiteSpace(normalizedVariant))
                {
                    continue;
                }

                if (context.SeriesCandidatesByName.TryGetValue(normalizedVariant, out var matches))
                {
                    candidates.AddRange(matches);
                }
            }

            var distinctCandidates = candidates.DistinctBy(candidate => candidate.Series.Id).Take(2).ToList();
            if (distinctCandidates.Count != 1)
            {
                return null;
            }

            return distinctCandidates[0];
        }


    }
}
