using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services;

public partial class SeriesUpdateCheckService : BackgroundService, IBackgroundJob
{
}
