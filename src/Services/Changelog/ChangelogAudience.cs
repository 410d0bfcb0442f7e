namespace KavitaDiscordWeb.Services.Changelog;

/// <summary>Who a changelog line is shown to.</summary>
public enum ChangelogAudience
{
    Everyone,
    AdminsOnly
}
