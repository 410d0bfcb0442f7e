namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>Precomputed facts about a series used by facts-only achievements.</summary>
public sealed record SeriesFacts(long ThemeMask, int TitleKeywordMask, int VolumeCount, int FirstVolumeId);
