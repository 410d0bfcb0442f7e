namespace KavitaDiscordWeb.Services.Updates;

/// <summary>The admins' update-notification choices: the mode and the skipped versions.</summary>
public sealed record UpdateNotifyPreferences(UpdateNotifyMode Mode, SemVer? MutedThroughVersion, int? MutedMajor);
