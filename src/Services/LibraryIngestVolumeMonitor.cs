/*
 * Decides whether an ingest folder's volume can be relied on for a scan and reports changes in
 * that state. A caller builds a VolumeProbe with Probe and turns it into a VolumeVerdict with
 * Evaluate. ApplyTransition then writes the state onto the mapping and returns what changed. The
 * caller collects the WentOffline and Recovered mappings and sends them in one batch through
 * SendTransitionAlertsAsync. The previous state exists only as the mapping's LastScanStatus, so it
 * lasts as long as the caller saves the mapping.
 */
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Tells whether an ingest folder's volume is reachable, keeps that state on the mapping and
/// alerts through <see cref="ServerStatusNotifier"/> when it goes offline or comes back.
/// </summary>
public sealed class LibraryIngestVolumeMonitor
{
    /// <summary>
    /// ApplyTransition compares the stored LastScanStatus with this text ordinally to find the
    /// previous state. Changing the text would make states that are already saved stop matching.
    /// </summary>
    public const string OfflineStatus = "volume-offline";

    private readonly ServerStatusNotifier _serverStatus;
    private readonly ILogger<LibraryIngestVolumeMonitor> _logger;

    public LibraryIngestVolumeMonitor(ServerStatusNotifier serverStatus, ILogger<LibraryIngestVolumeMonitor> logger)
    {
        _serverStatus = serverStatus;
        _logger = logger;
    }

    public sealed record VolumeProbe(
        string EffectivePath,
        bool DirectoryExists,
        bool MarkerConfigured,
        bool MarkerPresent,
        int FoundCount,
        int KnownPendingCount);

    public sealed record VolumeVerdict(bool IsOnline, string? OfflineReason);

    public enum VolumeTransition
    {
        Unchanged,
        WentOffline,
        Recovered
    }

    public VolumeProbe Probe(LibraryIngestFolderMapping mapping, string effectivePath, int foundCount, int knownPendingCount)
    {
        var directoryExists = Directory.Exists(effectivePath);
        // The marker name is trimmed, and a null or blank name means no marker is required. The
        // marker counts as present only when the folder also exists.
        var markerFileName = mapping.OnlineMarkerFileName?.Trim();
        var markerConfigured = !string.IsNullOrWhiteSpace(markerFileName);
        var markerPresent = markerConfigured && directoryExists && File.Exists(Path.Combine(effectivePath, markerFileName!));
        return new VolumeProbe(effectivePath, directoryExists, markerConfigured, markerPresent, foundCount, knownPendingCount);
    }

    /// <summary>
    /// A missing folder, a missing marker file, or a folder that lists none of the files still
    /// waiting in it counts as offline.
    /// </summary>
    public VolumeVerdict Evaluate(VolumeProbe probe)
    {
        // The checks run in this order and the first failure supplies the reason. For example, a
        // missing folder is reported even when a marker is configured.
        if (!probe.DirectoryExists)
        {
            return new VolumeVerdict(false, $"The ingest folder {probe.EffectivePath} is not reachable.");
        }

        if (probe.MarkerConfigured && !probe.MarkerPresent)
        {
            return new VolumeVerdict(false, $"The online marker file is missing from {probe.EffectivePath}, so the volume is treated as not mounted.");
        }

        // An empty listing counts as offline only when files are known to be pending. An empty
        // folder with nothing pending is online.
        if (probe.FoundCount == 0 && probe.KnownPendingCount > 0)
        {
            return new VolumeVerdict(false, $"The ingest folder {probe.EffectivePath} lists none of the {probe.KnownPendingCount} file(s) still waiting in it.");
        }

        return new VolumeVerdict(true, null);
    }

    /// <summary>
    /// Records the verdict on the mapping (the caller saves) and reports only a change of state,
    /// so a volume that stays offline is alerted once.
    /// </summary>
    public VolumeTransition ApplyTransition(LibraryIngestFolderMapping mapping, VolumeVerdict verdict, DateTime nowUtc)
    {
        var wasOffline = string.Equals(mapping.LastScanStatus, OfflineStatus, StringComparison.Ordinal);
        if (!verdict.IsOnline)
        {
            mapping.LastScannedAtUtc = nowUtc;
            mapping.LastScanStatus = OfflineStatus;
            mapping.LastScanMessage = verdict.OfflineReason;
            return wasOffline ? VolumeTransition.Unchanged : VolumeTransition.WentOffline;
        }

        // An online verdict on a mapping that was not offline leaves every field untouched, so any
        // other status a scan wrote survives.
        if (!wasOffline)
        {
            return VolumeTransition.Unchanged;
        }

        mapping.LastScannedAtUtc = nowUtc;
        mapping.LastScanStatus = null;
        mapping.LastScanMessage = "The ingest folder is reachable again.";
        return VolumeTransition.Recovered;
    }

    public async Task SendTransitionAlertsAsync(
        IReadOnlyList<(LibraryIngestFolderMapping Mapping, VolumeVerdict Verdict)> wentOffline,
        IReadOnlyList<LibraryIngestFolderMapping> recovered,
        CancellationToken cancellationToken)
    {
        // Each list becomes a single notification with one line per mapping, and an empty list
        // sends nothing. Offline alerts pass true and recovery alerts pass false as the third
        // NotifyAsync argument.
        if (wentOffline.Count > 0)
        {
            _logger.LogWarning("{Count} library ingest folder(s) went offline.", wentOffline.Count);
            await _serverStatus.NotifyAsync(
                "Library ingest folder offline",
                string.Join(Environment.NewLine, wentOffline.Select(entry => $"Library {entry.Mapping.LibraryId} ({entry.Mapping.SourcePath}): {entry.Verdict.OfflineReason}")),
                true,
                cancellationToken: cancellationToken);
        }

        if (recovered.Count > 0)
        {
            _logger.LogInformation("{Count} library ingest folder(s) are back online.", recovered.Count);
            await _serverStatus.NotifyAsync(
                "Library ingest folder back online",
                string.Join(Environment.NewLine, recovered.Select(mapping => $"Library {mapping.LibraryId} ({mapping.SourcePath}) is reachable again.")),
                false,
                cancellationToken: cancellationToken);
        }
    }
}
