using KavitaDiscordWeb.Services;
namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// One reader's progress on one chapter, with the local reading day it falls on.
/// </summary>
public sealed record CommunityProgressRow(
    int UserId,
    int SeriesId,
    int VolumeId,
    int ChapterId,
    int PagesRead,
    DateTime CreatedUtc,
    DateTime LastModifiedUtc,
    DateOnly LocalDay);
