namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// A job the jobs page can list and run. RefreshAllOrder and Category have defaults, so
/// implementers need only the other members.
/// </summary>
public interface IBackgroundJob
{
    string Key { get; }
    string DisplayName { get; }
    string Description { get; }

    /// <summary>
    /// Whether this job is included in a "Refresh All" batch.
    /// </summary>
    bool IncludeInRefreshAll { get; }

    Task<BackgroundJobRunResult> RunAsync(BackgroundJobRunContext context, CancellationToken cancellationToken);

    /// <summary>
    /// The order this job runs in within a refresh batch. A lower number runs earlier;
    /// the default is the end of the queue.
    /// </summary>
    int RefreshAllOrder => int.MaxValue;

    /// <summary>
    /// The area of the product this job belongs to, used to group the jobs page. Defaults to
    /// <see cref="BackgroundJobCategory.Maintenance"/>.
    /// </summary>
    BackgroundJobCategory Category => BackgroundJobCategory.Maintenance;
}
