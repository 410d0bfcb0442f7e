namespace KavitaDiscordWeb.Services.Changelog;

/// <summary>
/// One release in the changelog — every version of Marginalia the binary
/// knows about gets one of these.
/// </summary>
public sealed record ChangelogRelease(string Version, DateOnly? ReleasedOn, IReadOnlyList<ChangelogChange> Changes)
{
    /// <summary>
    /// The changes a viewer at <paramref name="audience"/> sees. Admins see
    /// everything; everyone else sees only the entries explicitly marked
    /// <see cref="ChangelogAudience.Everyone"/> — the operator-only lines
    /// in the same release are dropped before they reach the view.
    /// </summary>
    public IReadOnlyList<ChangelogChange> ChangesFor(ChangelogAudience audience)
    {
        if (audience == ChangelogAudience.AdminsOnly)
        {
            // Admins get the stored list itself, not a copy.
            return Changes;
        }

        // Only entries marked Everyone pass, so anything else counts as operator-only; the array
        // is a snapshot.
        return Changes.Where(change => change.Audience == ChangelogAudience.Everyone).ToArray();
    }

    /// <summary>Whether anything would render for <paramref name="audience"/> — releases with no visible changes are skipped outright.</summary>
    public bool HasContentFor(ChangelogAudience audience)
    {
        return ChangesFor(audience).Count > 0;
    }

    /// <summary>
    /// The visible changes, partitioned for display: one entry per group
    /// (a <c>null</c> group holds the ungrouped entries), in the order each
    /// group's first member appears upstream.
    /// </summary>
    public IReadOnlyList<(string? Group, IReadOnlyList<ChangelogChange> Changes)> GroupedFor(ChangelogAudience audience)
    {
        // GroupBy keeps first-appearance order and allows a null key. Groups A, null, A, B yield
        // A(2), null(1), B(1).
        return ChangesFor(audience)
            .GroupBy(change => change.Group)
            .Select(group => (group.Key, (IReadOnlyList<ChangelogChange>)group.ToArray()))
            .ToArray();
    }
}
