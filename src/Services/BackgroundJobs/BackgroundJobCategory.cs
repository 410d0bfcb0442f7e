namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// The subsystem a background job belongs to, for grouping on the administration jobs page.
/// </summary>
public enum BackgroundJobCategory
{
    /// <summary>Indexes the Kavita library and moves new downloads into it.</summary>
    LibraryAndIngest,

    /// <summary>Pulls MangaBaka metadata, cover art, recommendations, and availability results.</summary>
    MetadataAndDiscovery,

    /// <summary>Finds new releases worth telling people about and delivers them to Discord.</summary>
    Notifications,

    /// <summary>Evaluates unlock criteria against reading progress and awards milestones.</summary>
    Achievements,

    /// <summary>Housekeeping that keeps the application database healthy.</summary>
    Maintenance
}
