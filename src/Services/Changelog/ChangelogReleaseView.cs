namespace KavitaDiscordWeb.Services.Changelog;

/// <summary>
/// What the partial / modal renders — the release plus the audience it is
/// being rendered for, so the view can decide whether to show the small
/// per-change "Admins only" badge.
/// </summary>
public sealed record ChangelogReleaseView(ChangelogRelease Release, ChangelogAudience Audience)
{
    /// <summary>True iff the viewer is an administrator — the only audience that sees the per-change "Admins only" badge.</summary>
    public bool ShowAudienceBadges => Audience == ChangelogAudience.AdminsOnly;
}
