using System.Text;
using KavitaDiscordWeb.Services.Updates;

namespace KavitaDiscordWeb.Services.Changelog;

/// <summary>
/// Reads the embedded <c>Marginalia.CHANGELOG.md</c> resource at startup,
/// parses it through <see cref="ChangelogParser"/>, and exposes the
/// filtered views the rest of the app uses.
/// </summary>
public sealed class ChangelogService
{
    /// <summary>Logical resource name resolved against the web assembly's manifest.</summary>
    internal const string ResourceName = "Marginalia.CHANGELOG.md";

    private readonly AppVersionService _appVersion;
    private readonly ILogger<ChangelogService> _logger;

    /// <summary>Production constructor — reads the embedded resource off the running web assembly.</summary>
    /// <param name="appVersion">The running build's version, for the current/unseen lookups.</param>
    /// <param name="logger">Startup logger for the once-per-boot parse summary.</param>
    public ChangelogService(AppVersionService appVersion, ILogger<ChangelogService> logger)
        : this(appVersion, logger, ReadEmbeddedChangelog(logger)) { }

    /// <summary>
    /// Test seam — parses supplied Markdown rather than the embedded resource.
    /// Internal so the test project's <c>InternalsVisibleTo</c> reaches it
    /// without widening the public surface.
    /// </summary>
    /// <param name="appVersion">The running build's version, for the current/unseen lookups.</param>
    /// <param name="logger">Startup logger for the parse summary.</param>
    /// <param name="markdown">Changelog Markdown to parse instead of the embedded resource.</param>
    internal ChangelogService(AppVersionService appVersion, ILogger<ChangelogService> logger, string markdown)
    {
        _appVersion = appVersion;
        _logger = logger;
        // Sorted once here, so every later lookup and every UnseenFor result comes out newest
        // first.
        Releases = ChangelogParser.Parse(markdown)
            .OrderByDescending(SortKey)
            .ToArray();
        // An empty list still leaves the service usable; every lookup then returns null or
        // nothing.
        if (Releases.Count == 0)
        {
            _logger.LogWarning("Changelog is empty — no release sections were parsed from {Resource}.", ResourceName);
        }
    }

    /// <summary>
    /// All releases the embedded resource carried, newest first. Filtering
    /// (by audience, by user-last-seen, by currently-running version) happens
    /// at the view / banner layer; this is the canonical list.
    /// </summary>
    public IReadOnlyList<ChangelogRelease> Releases { get; }

    /// <summary>The release matching the currently-running app version, or <c>null</c> on a dev build / missing entry.</summary>
    public ChangelogRelease? CurrentRelease => ForVersion(_appVersion.Version);

    /// <summary>
    /// Looks up the release for a specific version string. Returns <c>null</c>
    /// on a miss so callers can fall back without an exception path.
    /// </summary>
    public ChangelogRelease? ForVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) { return null; }

        // A version that doesn't parse can still match a release heading by case-insensitive text;
        // a parsed one matches only parsed releases, via CompareTo equal to zero.
        if (!SemVer.TryParse(version, out var wanted))
        {
            // Unparseable version — fall back to a literal string match.
            return Releases.FirstOrDefault(r => string.Equals(r.Version, version, StringComparison.OrdinalIgnoreCase));
        }

        // Compare by SemVer semantics rather than by the literal string.
        return Releases.FirstOrDefault(r => SemVer.TryParse(r.Version, out var rv) && rv.CompareTo(wanted) == 0);
    }

    /// <summary>
    /// Returns the releases the user has not yet dismissed AND that are
    /// covered by the running binary — i.e. they're "new since you last
    /// looked" but not aspirational past builds. An empty list means there
    /// is nothing to show.
    /// </summary>
    public IReadOnlyList<ChangelogRelease> UnseenFor(string? lastSeenVersion, ChangelogAudience audience)
    {
        // Dev builds short-circuit — nothing counts as unseen.
        if (_appVersion.IsDevBuild) { return Array.Empty<ChangelogRelease>(); }

        // A last-seen value that doesn't parse shows nothing rather than the whole history.
        if (!SemVer.TryParse(lastSeenVersion, out var seen)) { return Array.Empty<ChangelogRelease>(); }
        if (!SemVer.TryParse(_appVersion.Version, out var running)) { return Array.Empty<ChangelogRelease>(); }
        // Seen at or past the running version, such as after going from 1.4.0 back to 1.3.0,
        // leaves no window.
        if (seen.CompareTo(running) >= 0) { return Array.Empty<ChangelogRelease>(); }

        // The window is (seen, running]: seen 1.1.0 and running 1.3.0 keeps 1.2.0 and 1.3.0 and
        // drops 1.1.0 and 1.4.0. Releases with nothing for this audience are dropped, and
        // unparseable ones never appear.
        return Releases
            .Where(release =>
                SemVer.TryParse(release.Version, out var rv) &&
                rv.CompareTo(seen) > 0 &&
                rv.CompareTo(running) <= 0 &&
                release.HasContentFor(audience))
            .ToArray();
    }

    /// <summary>
    /// Numeric sort key extracted from a release's SemVer (major, minor, patch,
    /// stable-flag) — unparseable entries sort last so they don't masquerade
    /// as the newest.
    /// </summary>
    private static (int Major, int Minor, int Patch, int Stable) SortKey(ChangelogRelease release)
    {
        // The descending sort puts (0,0,0,0) last, and because the sort is stable, unparseable
        // entries keep their file order. 1.2.0 keys as (1,2,0,1) and 1.2.0-rc.1 as (1,2,0,0).
        if (!SemVer.TryParse(release.Version, out var sv)) { return (0, 0, 0, 0); }
        // Stable (no prerelease tag) wins ties — the bare `r2601` entry
        // resolves above `r2601-rc.1` etc. if both happen to be in the
        // changelog simultaneously.
        return (sv.Major, sv.Minor, sv.Patch, sv.IsPreRelease ? 0 : 1);
    }

    /// <summary>Reads the embedded changelog from the web assembly's manifest, or returns null (logging a warning) if the resource is missing.</summary>
    /// <param name="logger">Logger for the missing-resource warning.</param>
    private static string? ReadEmbeddedChangelog(ILogger logger)
    {
        var asm = typeof(ChangelogService).Assembly;
        using var stream = asm.GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            logger.LogWarning(
                "Embedded changelog {Resource} not found in {Assembly} — changelog surfaces will be empty.",
                ResourceName, asm.GetName().Name);
            return null;
        }
        // StreamReader still honours a byte order mark; UTF-8 is the fallback.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
