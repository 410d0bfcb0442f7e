/*
 * Immutable record pairing series, volume and chapter ids with pages read and three timestamps.
 */
using System;

namespace KavitaDiscordWeb.Services.Achievements;

public sealed record ProgressRow(
    int SeriesId,
    int VolumeId,
    int ChapterId,
    int PagesRead,
    DateTime CreatedUtc,
    DateTime LastModifiedUtc,
    DateTime LocalLastModified);
