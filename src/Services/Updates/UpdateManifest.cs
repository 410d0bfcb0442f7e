namespace KavitaDiscordWeb.Services.Updates;

/// <summary>
/// The release manifest fetched from the URL in the Updates:ManifestUrl setting.
/// </summary>
/// <param name="NotesMarkdown">The release's changelog section, in CHANGELOG.md's format.</param>
public sealed record UpdateManifest(
    string LatestVersion,
    bool Security,
    string? NotesUrl = null,
    string? NotesMarkdown = null,
    DateTime? PublishedAt = null);
