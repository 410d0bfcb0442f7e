namespace KavitaDiscordWeb.Services;

/// <summary>Where a series' MangaBaka id came from; NoMatch is an admin's explicit "no match".</summary>
public enum MangaBakaMatchSource
{
    None = 0,
    ManualOverride = 1,
    Kavita = 2,
    InventoryAuto = 3,
    NoMatch = 4
}
