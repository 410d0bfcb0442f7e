/*
 * Maps each BackgroundJobCategory to the heading, blurb and anchor id used to group jobs on the
 * jobs page, as extension methods. Each switch names four categories and sends everything else to
 * the Maintenance text, so a new enum member would appear with Maintenance wording until it gets
 * its own arm.
 */
namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// Display text and anchors for <see cref="BackgroundJobCategory"/>.
/// </summary>
public static class BackgroundJobCategoryInfo
{
    /// <summary>
    /// Heading for the category's group. The discard arm covers Maintenance and any unlisted value,
    /// including an out-of-range cast.
    /// </summary>
    public static string DisplayName(this BackgroundJobCategory category) => category switch
    {
        BackgroundJobCategory.LibraryAndIngest => "Library & Ingest",
        BackgroundJobCategory.MetadataAndDiscovery => "Metadata & Discovery",
        BackgroundJobCategory.Notifications => "Notifications",
        BackgroundJobCategory.Achievements => "Achievements",
        _ => "Maintenance"
    };

    /// <summary>
    /// Blurb shown under the heading. It falls back to the Maintenance text the same way
    /// DisplayName does.
    /// </summary>
    public static string Description(this BackgroundJobCategory category) => category switch
    {
        BackgroundJobCategory.LibraryAndIngest =>
            "Reads what is on disk and moves new files into the Kavita library.",
        BackgroundJobCategory.MetadataAndDiscovery =>
            "Builds the MangaBaka-backed caches that the library, series, and Discover pages read from.",
        BackgroundJobCategory.Notifications =>
            "Finds things worth telling people about and delivers them to Discord.",
        BackgroundJobCategory.Achievements =>
            "Evaluates reading milestones and awards them.",
        _ => "Housekeeping that keeps the application database healthy."
    };

    /// <summary>The anchor id of a category's group on the jobs page.</summary>
    public static string Anchor(this BackgroundJobCategory category) => category switch
    {
        BackgroundJobCategory.LibraryAndIngest => "jobs-library",
        BackgroundJobCategory.MetadataAndDiscovery => "jobs-metadata",
        BackgroundJobCategory.Notifications => "jobs-notifications",
        BackgroundJobCategory.Achievements => "jobs-achievements",
        _ => "jobs-maintenance"
    };
}
