/*
 * Turns Kavita series into discovery candidates with local paths, settles each inventory row's
 * ComicsOrg match, and fingerprints lookup inputs. DiscoverFromKavita maps each series' Kavita
 * folder onto the locally mounted root through TranslateSeriesPathToLocal and
 * NormalizeExistingPath. It also attaches per-series file and folder counts that
 * LoadKavitaFileStatsAsync reads from the Kavita database. ApplyEffectiveComicsOrgMatch lets a
 * manual override take precedence over the automatic match, and writes the outcome through two
 * helpers that set or clear the same five row fields. ValidateNoOverlappingRoots rejects library
 * roots where one equals or lies inside another.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    public sealed partial record LibraryInventoryScanResult(
        int DiscoveryCount,
        int MatchedCount,
        int UnmatchedCount,
        int StaleCount,
        int RootCount,
        bool UsedConfiguredMangaBakaDatabase,
        string? ErrorMessage
    );

    /// <summary>
    /// Returns true only when the row ends up matched. A manual override wins even when an
    /// automatic match exists. An override id found in manualOverrideMatches is applied with a
    /// method text such as "&lt;AdminOverrideMatchMethod&gt; (42)". An override id missing from the
    /// dictionary, or an override with no id at all, leaves the row unmatched with a method text
    /// saying which case occurred. Without an override, the automatic match is used, or the row is
    /// cleared with a null method.
    /// </summary>
    private static bool ApplyEffectiveComicsOrgMatch(
        LibraryInventorySeries inventoryRow,
        MangaBakaMetadataService.SeriesMetadataMatch? automaticMatch,
        IReadOnlyDictionary<int, MangaBakaMetadataService.SeriesMetadataMatch> manualOverrideMatches,
        DateTime nowUtc)
    {
        if (inventoryRow.HasManualComicsOrgOverride)
        {
            if (inventoryRow.ManualComicsOrgSeriesId.HasValue
                && manualOverrideMatches.TryGetValue(inventoryRow.ManualComicsOrgSeriesId.Value, out var overrideMatch))
            {
                ApplyResolvedComicsOrgMatch(inventoryRow, overrideMatch, $"{AdminOverrideMatchMethod} ({overrideMatch.Id})", nowUtc);
                return true;
            }

            ApplyMissingComicsOrgMatch(
                inventoryRow,
                inventoryRow.ManualComicsOrgSeriesId.HasValue
                    ? "Admin override (missing series)"
                    : AdminOverrideClearMatchMethod);

            return false;
        }

        if (automaticMatch != null)
        {
            ApplyResolvedComicsOrgMatch(inventoryRow, automaticMatch, automaticMatch.MatchMethod, nowUtc);
            return true;
        }

        ApplyMissingComicsOrgMatch(inventoryRow, null);
        return false;
    }

    /// <summary>
    /// Sets all five match fields together so the flag, id, status, method and timestamp never
    /// disagree; ApplyMissingComicsOrgMatch resets exactly the same fields.
    /// </summary>
    private static void ApplyResolvedComicsOrgMatch(
        LibraryInventorySeries inventoryRow,
        MangaBakaMetadataService.SeriesMetadataMatch match,
        string matchMethod,
        DateTime matchedAtUtc)
    {
        inventoryRow.HasComicsOrgMatch = true;
        inventoryRow.ComicsOrgSeriesId = match.Id;
        inventoryRow.ComicsOrgStatus = match.Status;
        inventoryRow.ComicsOrgMatchMethod = matchMethod;
        inventoryRow.MatchedAtUtc = matchedAtUtc;
    }

    /// <summary>
    /// The method text survives even while unmatched, so a clear caused by an override stays
    /// distinguishable from a plain absence of a match, which passes null.
    /// </summary>
    private static void ApplyMissingComicsOrgMatch(LibraryInventorySeries inventoryRow, string? matchMethod)
    {
        inventoryRow.HasComicsOrgMatch = false;
        inventoryRow.ComicsOrgSeriesId = null;
        inventoryRow.ComicsOrgStatus = null;
        inventoryRow.ComicsOrgMatchMethod = matchMethod;
        inventoryRow.MatchedAtUtc = null;
    }

    /// <summary>
    /// Equal inputs always give the same 64-character uppercase hex SHA-256 string. A missing
    /// Kavita match contributes 0 or empty text for each series field, so it hashes like a match
    /// whose ids are all zero and names empty.
    /// </summary>
    private static string BuildLookupSignature(DiscoveryCandidate discovery, KavitaMatchResult? kavitaMatch)
    {
        const string sep = "|";
        var raw = string.Join(sep,
            discovery.RelativePath,
            discovery.DisplayName,
            discovery.FileCount,
            discovery.DirectoryCount,
            kavitaMatch?.Series.Id ?? 0,
            kavitaMatch?.Series.LibraryId ?? 0,
            kavitaMatch?.Series.Name ?? string.Empty,
            kavitaMatch?.Series.LocalizedName ?? string.Empty,
            kavitaMatch?.Series.OriginalName ?? string.Empty,
            kavitaMatch?.Series.SortName ?? string.Empty,
            kavitaMatch?.Series.AniListId ?? 0,
            kavitaMatch?.Series.MalId ?? 0,
            kavitaMatch?.Series.MangaBakaId ?? 0);

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    private static List<(DiscoveryCandidate Candidate, KavitaMatchResult? KavitaMatch)> DiscoverFromKavita(
        ResolvedLibraryScanTarget scanTarget,
        IReadOnlyList<KavitaSeriesCandidate> relevantKavitaCandidates,
        IReadOnlyDictionary<int, (int FileCount, int DirectoryCount)> fileStats)
    {
        var mountRootPath = scanTarget.EffectiveRootPath;
        // Sorting by series id makes collisions deterministic: when two series resolve to the same
        // relative path, the lower id keeps the bare path.
        var orderedCandidates = relevantKavitaCandidates
            .OrderBy(candidate => candidate.Series.Id)
            .ToList();

        var usedRelativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var discoveries = new List<(DiscoveryCandidate Candidate, KavitaMatchResult? KavitaMatch)>(orderedCandidates.Count);

        foreach (var candidate in orderedCandidates)
        {
            // When translation yields null, Kavita's own normalized path is used unchanged as the
            // local path.
            var localPath = TranslateSeriesPathToLocal(candidate.NormalizedPath, scanTarget.KavitaRootPath, mountRootPath) ?? candidate.NormalizedPath;
            var relPath = Path.GetRelativePath(mountRootPath, localPath);
            // GetRelativePath gives "." when the series folder is the mount root itself; the
            // series name, or "series-17" for an unnamed series 17, then serves as the path.
            if (string.IsNullOrWhiteSpace(relPath) || relPath == ".")
            {
                relPath = !string.IsNullOrEmpty(candidate.Series.Name)
                    ? candidate.Series.Name
                    : $"series-{candidate.Series.Id}";
            }

            // Paths are compared case-insensitively, so a second series at "berserk" after
            // "Berserk" becomes "berserk (#17)".
            if (!usedRelativePaths.Add(relPath))
            {
                relPath = $"{relPath} (#{candidate.Series.Id})";
                usedRelativePaths.Add(relPath);
            }

            // Falls back to the last folder name of the local path when the series has no name.
            var displayName = !string.IsNullOrWhiteSpace(candidate.Series.Name)
                ? candidate.Series.Name
                : Path.GetFileName(localPath);

            (int FileCount, int DirectoryCount) stats = fileStats.TryGetValue(candidate.Series.Id, out var resolvedStats)
                ? resolvedStats
                : (0, 0);

            var discovery = new DiscoveryCandidate(
                relPath,
                localPath,
                displayName,
                stats.FileCount,
                stats.DirectoryCount);

            // Every discovery carries its own Kavita series as the match, labelled "kavita
            // series".
            discoveries.Add((discovery, new KavitaMatchResult(candidate.Series, "kavita series")));
        }

        return discoveries;
    }

    private sealed record CandidateRow(
        int InventorySeriesId,
        int LibraryId,
        int? KavitaSeriesId,
        string DisplayName);

    /// <summary>
    /// Per Kavita series of the library: how many files it has and in how many folders they sit.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, (int FileCount, int DirectoryCount)>> LoadKavitaFileStatsAsync(
        int libraryId,
        CancellationToken cancellationToken)
    {
        // The joins from file through chapter and volume to series exist only to filter by
        // library; just the series id and file path are read, without change tracking on files.
        var files = await (
                from file in _kavitaContext.MangaFiles.AsNoTracking()
                join chapter in _kavitaContext.Chapters on file.ChapterId equals chapter.Id
                join volume in _kavitaContext.Volumes on chapter.VolumeId equals volume.Id
                join series in _kavitaContext.Series on volume.SeriesId equals series.Id
                where series.LibraryId == libraryId
                select new { volume.SeriesId, file.FilePath })
            .ToListAsync(cancellationToken);

        // The file count counts every file row; the directory count counts distinct parent folders
        // compared case-sensitively. Series without files are absent here, so DiscoverFromKavita
        // falls back to (0, 0) for them.
        return files
            .GroupBy(file => file.SeriesId)
            .ToDictionary(
                group => group.Key,
                group => (group.Count(), group.Select(file => DirectoryOf(file.FilePath)).Distinct(StringComparer.Ordinal).Count()));
    }

    private static string DirectoryOf(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return string.Empty;
        }

        // Either separator counts. For example, "/data/A/v1.cbz" gives "/data/A", while "/v1.cbz"
        // (slash at index 0) or a bare file name gives empty text.
        var lastSlash = filePath.LastIndexOfAny(['/', '\\']);
        return lastSlash > 0 ? filePath[..lastSlash] : string.Empty;
    }

    /// <summary>
    /// Maps a path as Kavita sees it onto the local mount. For example, with Kavita root "/manga"
    /// and local root "/mnt/lib", "/manga/One" becomes "/mnt/lib/One". A path equal to the root
    /// maps to effectiveRootPath. With no root configured, or for a path outside the root, the
    /// normalized path comes back unmapped. Null means the input could not be normalized.
    /// </summary>
    private static string? TranslateSeriesPathToLocal(string lowestFolderPath, string? kavitaRootPath, string effectiveRootPath)
    {
        var kavitaPath = NormalizeExistingPath(lowestFolderPath);
        if (kavitaPath == null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(kavitaRootPath))
        {
            return kavitaPath;
        }

        if (string.Equals(kavitaPath, kavitaRootPath, StringComparison.OrdinalIgnoreCase))
        {
            return effectiveRootPath;
        }

        // The trailing separator stops "/manga" from claiming "/mangaX". kavitaRootPath is used as
        // given, so a root ending in a separator never matches this prefix.
        var prefix = $"{kavitaRootPath}{Path.DirectorySeparatorChar}";
        if (!kavitaPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return kavitaPath;
        }

        var relative = kavitaPath[prefix.Length..];
        return NormalizeExistingPath(Path.Combine(effectiveRootPath, relative));
    }

    /// <summary>
    /// Produces an absolute path without a trailing separator. Nothing here checks that the path
    /// exists on disk. Any exception from GetFullPath turns into null.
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
    /// Checks every unordered pair once and in both directions. It throws on the first overlapping
    /// pair found, naming both libraries, and equal roots count as overlapping.
    /// </summary>
    private static void ValidateNoOverlappingRoots(IReadOnlyList<(int MappingId, string LibraryName, string EffectiveRootPath)> resolvedRoots)
    {
        for (var i = 0; i < resolvedRoots.Count; i++)
        {
            for (var j = i + 1; j < resolvedRoots.Count; j++)
            {
                var left = resolvedRoots[i];
                var right = resolvedRoots[j];

                if (IsNestedPath(left.EffectiveRootPath, right.EffectiveRootPath)
                    || IsNestedPath(right.EffectiveRootPath, left.EffectiveRootPath))
                {
                    throw new InvalidOperationException(
                        $"Libraries '{left.LibraryName}' and '{right.LibraryName}' resolve to overlapping roots. Choose non-overlapping local paths before scanning.");
                }
            }
        }
    }

    /// <summary>
    /// True when candidatePath equals existingPath or lies beneath it, ignoring case. For example,
    /// "/data/a/b" nests in "/data/a", but "/data/ab" does not, because of the appended separator.
    /// </summary>
    private static bool IsNestedPath(string candidatePath, string existingPath)
    {
        if (string.Equals(candidatePath, existingPath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var prefix = $"{Path.TrimEndingDirectorySeparator(existingPath)}{Path.DirectorySeparatorChar}";
        return Path.TrimEndingDirectorySeparator(candidatePath).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
