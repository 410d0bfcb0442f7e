namespace KavitaDiscordWeb.Services.Changelog;

/// <summary>
/// One line of a changelog release — a single bullet. An audience of
/// <see cref="ChangelogAudience.AdminsOnly"/> stays private to operators.
/// </summary>
public sealed record ChangelogChange(string Text, ChangelogAudience Audience, string? Group = null);
