namespace KavitaDiscordWeb.Pages;

/// <summary>How a library shelf is drawn; Standard is the default.</summary>
public enum ShelfVariant
{
    Standard,
    Feature,
    Spotlight
}
