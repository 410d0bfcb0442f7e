using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using KavitaDiscordWeb.Services.Updates;

namespace KavitaDiscordWeb.Services.Changelog;

/// <summary>
/// Splits the Keep a Changelog <c>CHANGELOG.md</c> into structured, per-release sections so readable
/// change notes can be shown without dumping the whole file.
///
/// Releases are recorded as <c>## [X.Y.Z] — YYYY-MM-DD</c> with <c>### Added/Changed/Fixed/Removed</c>
/// group headings and <c>- ...</c> bullets beneath them. Pure parsing — no I/O, no dependency on the
/// running app's version — so it's trivial to unit test.
/// </summary>
public static partial class ChangelogParser
{
    /// <summary>
    /// Brackets and the date are both optional, so "## 1.2.3-beta.1" and "## [1.2.3] – YYYY-MM-DD"
    /// both count as release headings. Any other text after the date makes the match fail, and the
    /// line is then handled as a non-release heading.
    /// </summary>
    [GeneratedRegex(@"^##\s+\[?(?<version>\d+\.\d+\.\d+(?:-[0-9A-Za-z.\-]+)?)\]?\s*(?:[—–\-]+\s*(?<date>\d{4}-\d{2}-\d{2}))?\s*$", RegexOptions.ExplicitCapture)]
    private static partial Regex ReleaseHeading();

    [GeneratedRegex(@"^###\s+(?<group>.+?)\s*$", RegexOptions.ExplicitCapture)]
    private static partial Regex GroupHeading();

    /// <summary>
    /// Leading whitespace is allowed, so an indented sub-bullet becomes a change of its own rather
    /// than continuation text.
    /// </summary>
    [GeneratedRegex(@"^\s*[-*]\s+(?<text>.+?)\s*$", RegexOptions.ExplicitCapture)]
    private static partial Regex Bullet();

    public static IReadOnlyList<ChangelogRelease> Parse(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return Array.Empty<ChangelogRelease>();

        var releases = new List<ChangelogRelease>();

        string? version = null;
        DateOnly? releasedOn = null;
        string? group = null;
        var changes = new List<ChangelogChange>();
        var inFence = false;

        // A bullet can wrap onto continuation lines; accumulate the raw lines until the next bullet
        // (or group/release) closes it, then parse it once.
        var pending = new StringBuilder();
        string? pendingGroup = null;

        void FlushChange()
        {
            if (pending.Length == 0) return;
            changes.Add(ParseChange(pending.ToString().Trim(), pendingGroup));
            pending.Clear();
        }

        void FlushRelease()
        {
            FlushChange();
            // Nothing can be pending without a version, because lines before the first release are
            // skipped, so this early return drops nothing.
            if (version is null) return;
            // This copies the changes to an array because the list is cleared and reused for the
            // next release.
            releases.Add(new ChangelogRelease(version, releasedOn, changes.ToArray()));
            version = null;
            releasedOn = null;
            group = null;
            changes.Clear();
        }

        foreach (var raw in markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            var trimmed = line.TrimStart();

            // Fenced code blocks inside the changelog are just text, never structure.
            if (trimmed.StartsWith("```", StringComparison.Ordinal) ||
                trimmed.StartsWith("~~~", StringComparison.Ordinal))
            {
                // Either marker flips the fence state, so a "~~~" line also closes a fence opened
                // by "```".
                inFence = !inFence;
                continue;
            }
            if (inFence) continue;

            var heading = ReleaseHeading().Match(line);
            if (heading.Success)
            {
                FlushRelease();

                version = heading.Groups["version"].Value;
                // A date that matches the pattern but isn't a real date, such as month 13, leaves
                // the release undated instead of failing the parse.
                releasedOn = heading.Groups["date"].Success &&
                             DateOnly.TryParseExact(heading.Groups["date"].Value, "yyyy-MM-dd",
                                 CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate)
                    ? parsedDate
                    : null;
                continue;
            }

            // Any other `##` heading ends the release-notes region (also resets group for the next one).
            if (line.StartsWith("##", StringComparison.Ordinal) && !GroupHeading().IsMatch(line))
            {
                // Lines starting with "###" also start with "##", so group headings must be
                // excluded before this check. Any other "##" line closes the open release, and the
                // lines after it are skipped until the next release heading.
                FlushRelease();
                continue;
            }

            // Lines outside a release (the title, intro copy) are ignored until the first release.
            if (version is null) continue;

            var groupMatch = GroupHeading().Match(line);
            if (groupMatch.Success)
            {
                FlushChange();
                group = groupMatch.Groups["group"].Value;
                continue;
            }

            if (trimmed.Length == 0)
            {
                // A blank line closes the open bullet, so text after it starts a separate change.
                FlushChange();
                continue;
            }

            var bullet = Bullet().Match(line);
            if (bullet.Success)
            {
                FlushChange();
                pendingGroup = group;
                pending.Append(bullet.Groups["text"].Value);
                continue;
            }

            // Continuation of the open bullet (wrapped text, or indented nested content).
            if (pending.Length == 0) pendingGroup = group;
            else pending.Append(' ');
            // If nothing is pending, a plain non-bullet line starts a change of its own, so
            // paragraphs inside a release also become entries.
            pending.Append(trimmed);
        }

        FlushRelease();
        return releases;
    }

    /// <summary>
    /// Returns the changelog's verbatim body for one release — the <c>##</c> heading's own line plus
    /// everything beneath it up to the next release heading (or any non-release <c>##</c> heading) —
    /// or <c>null</c> if that version isn't present. <paramref name="version"/> is compared by SemVer
    /// when it parses as one; otherwise headings are compared literally.
    /// </summary>
    public static string? ExtractSection(string? markdown, string version)
    {
        if (string.IsNullOrWhiteSpace(markdown) || string.IsNullOrWhiteSpace(version)) return null;

        SemVer? target = SemVerOrNull(version);
        var captured = new StringBuilder();
        var inTarget = false;
        var inFence = false;

        foreach (var raw in markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            var trimmed = line.TrimStart();

            if (trimmed.StartsWith("```", StringComparison.Ordinal) ||
                trimmed.StartsWith("~~~", StringComparison.Ordinal))
            {
                inFence = !inFence;
                // Fence lines and their contents are kept verbatim, and a "##" line inside a fence
                // never ends the section.
                if (inTarget) captured.Append(line).Append('\n');
                continue;
            }
            if (inFence)
            {
                if (inTarget) captured.Append(line).Append('\n');
                continue;
            }

            var heading = ReleaseHeading().Match(line);
            if (heading.Success)
            {
                if (inTarget) break; // the next release heading ends the captured section
                var thisVersion = heading.Groups["version"].Value;
                // The literal fallback ignores case, so "V1" matches a heading version of "v1".
                inTarget = target is { } tv
                    ? SemVerOrNull(thisVersion) is { } sv && sv.CompareTo(tv) == 0
                    // Unparseable target: fall back to a literal compare.
                    : string.Equals(thisVersion, version, StringComparison.OrdinalIgnoreCase);
                if (inTarget) captured.Append(line).Append('\n');
                continue;
            }

            if (inTarget && line.StartsWith("##", StringComparison.Ordinal) && !GroupHeading().IsMatch(line))
                break; // any other `##` heading ends the release's section

            if (inTarget) captured.Append(line).Append('\n');
        }

        // A matched section always contains at least its heading line, so null here means the
        // version wasn't found.
        return captured.Length == 0 ? null : captured.ToString().TrimEnd();
    }

    /// <summary>
    /// Every release <c>##</c> heading version present in the changelog, in file order, ignoring headings
    /// inside fenced code blocks. Same detection as <see cref="Parse"/>, minus the parsed details.
    /// </summary>
    public static IReadOnlyList<string> HeadingVersions(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return Array.Empty<string>();

        var versions = new List<string>();
        var inFence = false;
        foreach (var raw in markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            var trimmed = raw.TrimEnd().TrimStart();
            if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal))
            {
                inFence = !inFence;
                continue;
            }
            if (inFence) continue;

            // This matches against the line with only trailing whitespace removed, as Parse does.
            // An indented "##" line is therefore never counted.
            var heading = ReleaseHeading().Match(raw.TrimEnd());
            if (heading.Success) versions.Add(heading.Groups["version"].Value);
        }
        return versions;
    }

    private static SemVer? SemVerOrNull(string value) =>
        SemVer.TryParse(value, out var parsed) ? parsed : null;

    /// <summary>
    /// A bullet can mark itself admin-only with a leading <c>$</c>; an embedded <c>$</c> mid-sentence
    /// never counts. The marker isn't rendered, and <c>Everyone</c> is the default so an unflagged
    /// bullet stays visible to all.
    /// </summary>
    private static ChangelogChange ParseChange(string text, string? group)
    {
        if (text.StartsWith('$'))
        {
            // "$ Fixed x" becomes "Fixed x" for admins only. A lone "$" strips to nothing and is
            // kept as "$" for everyone.
            var stripped = text[1..].TrimStart();
            if (stripped.Length > 0) return new ChangelogChange(stripped, ChangelogAudience.AdminsOnly, group);
        }

        return new ChangelogChange(text, ChangelogAudience.Everyone, group);
    }
}
