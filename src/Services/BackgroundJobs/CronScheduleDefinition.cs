using Cronos;
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// One schedulable job: the ApplicationSettings key its cron override is stored under, the text the
/// jobs page shows, and the expression used when no override is stored.
/// </summary>
public sealed record CronScheduleDefinition(
    string SettingKey,
    string DisplayName,
    string Description,
    string DefaultExpression,
    CronFormat Mode,
    BackgroundJobCategory Category);
