namespace KavitaDiscordWeb.Services.Updates;

/// <summary>
/// Outcome of deciding whether the current user sees the "new release"
/// alert for a given manifest. Pure (no DB / HTTP), so deterministically
/// unit-testable.
///
/// Decision pipeline (first match wins — order is the contract):
///
/// <list type="number">
/// <item>Dev build ⇒ <c>Suppressed</c> reason "dev-build"</item>
/// <item>Latest does not parse as SemVer ⇒ <c>Suppressed</c> reason "manifest-unparseable"</item>
/// <item>Current does not parse as SemVer ⇒ <c>UpToDate</c> reason "current-unparseable"</item>
/// <item>Latest &lt;= Current ⇒ <c>UpToDate</c> reason "up-to-date"</item>
/// <item><c>Mode == Off</c> ⇒ <c>Suppressed</c> reason "checks-disabled"</item>
/// <item>manifest.Security ⇒ <c>Notify</c> reason "security"</item>
/// <item><c>Mode == SecurityOnly</c> ⇒ <c>Suppressed</c> reason "security-only"</item>
/// <item>Latest.Major == muted-major ⇒ <c>Suppressed</c> reason "muted-major"</item>
/// <item>Latest &lt;= muted-through ⇒ <c>Suppressed</c> reason "muted-through"</item>
/// <item>Otherwise ⇒ <c>Notify</c> reason "new-release"</item>
/// </list>
/// </summary>
/// <remarks>
/// <para><b>Security releases.</b> The security check runs before the
/// SecurityOnly and mute checks, so a security release is surfaced as
/// <c>Notify</c> with <see cref="UpdateDecision.IsSecurity"/>=<see langword="true"/>
/// whatever the mutes say.</para>
/// </remarks>
public sealed record UpdateDecision(UpdateNotifyOutcome Outcome, string Reason, SemVer? Latest, bool IsSecurity);

public static class UpdateNotificationDecider
{
    /// <summary>Run the pipeline.</summary>
    public static UpdateDecision Decide(
        string currentVersion,
        bool isDevBuild,
        UpdateManifest manifest,
        UpdateNotifyPreferences preferences)
    {
        // This returns before the manifest is read, so a dev build ignores the feed entirely.
        if (isDevBuild)
        {
            return new(UpdateNotifyOutcome.Suppressed, "dev-build", Latest: null, IsSecurity: false);
        }

        // An unreadable feed version is Suppressed rather than UpToDate, and Latest stays null.
        if (!SemVer.TryParse(manifest.LatestVersion, out var latest))
        {
            return new(UpdateNotifyOutcome.Suppressed, "manifest-unparseable", Latest: null, IsSecurity: false);
        }

        if (!SemVer.TryParse(currentVersion, out var current))
        {
            // Pathological deploy override (`-p:InformationalVersion=abc`):
            // treat as up to date.
            return new(UpdateNotifyOutcome.UpToDate, "current-unparseable", latest, manifest.Security);
        }

        // Equal versions count as up to date, and this check runs before the Off check, so an
        // installed release reports UpToDate even when checks are disabled.
        if (latest <= current)
        {
            return new(UpdateNotifyOutcome.UpToDate, "up-to-date", latest, manifest.Security);
        }

        // Off is checked before the security flag, so turning checks off hides security releases
        // as well.
        if (preferences.Mode == UpdateNotifyMode.Off)
        {
            return new(UpdateNotifyOutcome.Suppressed, "checks-disabled", latest, manifest.Security);
        }

        if (manifest.Security)
        {
            return new(UpdateNotifyOutcome.Notify, "security", latest, IsSecurity: true);
        }

        // Past the security check, manifest.Security is always false, so every later result
        // carries IsSecurity false.
        if (preferences.Mode == UpdateNotifyMode.SecurityOnly)
        {
            return new(UpdateNotifyOutcome.Suppressed, "security-only", latest, manifest.Security);
        }

        // Only an exact major match is muted: with muted major 3, a 4.0.0 release falls through to
        // the checks below.
        if (preferences.MutedMajor is int muted && muted == latest.Major)
        {
            return new(UpdateNotifyOutcome.Suppressed, "muted-major", latest, manifest.Security);
        }

        // The bound is inclusive: muted through 2.1.0 suppresses 2.1.0, but 2.1.1 notifies.
        if (preferences.MutedThroughVersion is SemVer through && latest <= through)
        {
            return new(UpdateNotifyOutcome.Suppressed, "muted-through", latest, manifest.Security);
        }

        return new(UpdateNotifyOutcome.Notify, "new-release", latest, manifest.Security);
    }
}

/// <summary>
/// Cached state of the most recent release check.
/// </summary>
public sealed record UpdateCheckState(
    SemVer? LatestKnownVersion,
    string? LatestKnownVersionRaw,
    string? LatestKnownNotesUrl,
    string? LatestKnownNotesMarkdown,
    bool LatestKnownSecurity,
    System.DateTime? LatestKnownPublishedAtUtc,
    System.DateTime? LastCheckedAtUtc,
    bool LastCheckOk,
    SemVer? LastNotifiedVersion);
