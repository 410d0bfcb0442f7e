namespace KavitaDiscordWeb.Pages.Settings;

/// <summary>Page-local projection of a library for rendering the Safe mode settings.</summary>
public sealed record SafeModeLibraryOption(int LibraryId, string Name, string TypeLabel, bool HiddenByAdmin);
