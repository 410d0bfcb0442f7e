namespace KavitaDiscordWeb.Services;

/// <summary>The outcome of <see cref="SafeModeFilter.Evaluate"/> for one series.</summary>
public enum SafeModeVerdict
{
    Visible,
    BlockedLibrary,
    RatedAboveCeiling,
    Unrated
}
