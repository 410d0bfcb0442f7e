namespace KavitaDiscordWeb.Services;

/// <summary>
/// Where a series' Comics.org id came from. The resolver and the provider name the same sources
/// differently, so each has both names.
/// </summary>
public enum ComicsOrgMatchSource
{
    None = 0,
    ManualOverride = 1,
    Override = ManualOverride,
    TitleAuto = 2,
    Auto = TitleAuto
}
