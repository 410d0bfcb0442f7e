/*
 * Admin page for a ComicVine dump database. It validates and stores the dump's file path, queues a
 * background pass that matches comic series against the dump, serves that pass's progress as JSON,
 * and sets the metadata provider for each library. Every handler first calls
 * RequireAdminPageUserAsync and returns its result whenever that result is non-null. Each handler
 * that renders the page ends with LoadCvDumpSettingsAsync, which refreshes progress, library rows,
 * the stored path and the database state. Path edits go through UpsertSettingAsync and stay
 * pending until one SaveChangesAsync writes them.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.BackgroundJobs;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace KavitaDiscordWeb.Pages.Server;

public class ComicVineModel : AdminServerSettingsPageModel
{
    private readonly CvDumpMetadataService _cvDumpMetadataService;
    private readonly CvDumpMatchBackgroundService _cvDumpMatchJob;
    private readonly CvDumpMatchProgressStore _matchProgressStore;
    private readonly BackgroundJobQueue _backgroundJobQueue;
    private readonly LibraryProviderSelectionService _libraryProviderSelectionService;
    /// <summary>
    /// Kavita's own database; every query on it here is an AsNoTracking read, so nothing in this
    /// page writes to it.
    /// </summary>
    private readonly KavitaDbContext _kavitaContext;

    public ComicVineModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        CvDumpMetadataService cvDumpMetadataService,
        CvDumpMatchBackgroundService cvDumpMatchJob,
        CvDumpMatchProgressStore matchProgressStore,
        BackgroundJobQueue backgroundJobQueue,
        LibraryProviderSelectionService libraryProviderSelectionService,
        KavitaDbContext kavitaContext,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        ILogger<ComicVineModel> logger)
        : base(
            appContext,
            kavitaAdminService,
            mangaBakaMetadataService,
            libraryInventoryScanService,
            seriesMetadataCacheService,
            mangaBakaDownloadProgressStore,
            userManager,
            webhookService,
            logger)
    {
        _cvDumpMetadataService = cvDumpMetadataService;
        _cvDumpMatchJob = cvDumpMatchJob;
        _matchProgressStore = matchProgressStore;
        _backgroundJobQueue = backgroundJobQueue;
        _libraryProviderSelectionService = libraryProviderSelectionService;
        _kavitaContext = kavitaContext;
    }

    /// <summary>
    /// Starts empty and is replaced only by LoadComicLibrariesAsync.
    /// </summary>
    public IReadOnlyList<ComicLibraryRow> ComicLibraries { get; private set; } = Array.Empty<ComicLibraryRow>();
    /// <summary>
    /// Stays null until LoadCvDumpSettingsAsync runs. Every handler that returns Page() calls that
    /// first, and the JSON progress handler reads the store directly instead.
    /// </summary>
    public CvDumpMatchProgressState MatchProgress { get; private set; } = null!;

    /// <summary>
    /// Bound from the form on POST only. On GET it is filled from the stored setting inside
    /// LoadCvDumpSettingsAsync.
    /// </summary>
    [BindProperty]
    public string CvDumpDatabasePath { get; set; } = null!;
    /// <summary>
    /// Set from the path stored on the server, not from the posted value, so it can differ from the
    /// text box after a rejected post.
    /// </summary>
    public bool HasConfiguredCvDumpDatabaseFile { get; private set; }
    public bool CvDumpDatabaseIsValid { get; private set; }
    public int CvDumpVolumeCount { get; private set; }
    public string? CvDumpDatabaseError { get; private set; }
    /// <summary>
    /// Stays null when the stored timestamp is missing or does not parse.
    /// </summary>
    public DateTime? CvDumpLastCheckedAtUtc { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        var (_, result) = await RequireAdminPageUserAsync();
        if (result != null) return result;
        await LoadCvDumpSettingsAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var (user, result) = await RequireAdminPageUserAsync();
        if (result != null) return result;

        // Validation runs before anything is written, and the normalized path it returns is what
        // gets stored, not the raw input.
        var validation = await _cvDumpMetadataService.ValidateDatabasePathAsync(
            CvDumpDatabasePath,
            HttpContext.RequestAborted);

        if (!validation.IsValid)
        {
            StatusMessage = validation.ErrorMessage;
            IsError = true;
            // keepPostedValues leaves the rejected text in the field instead of overwriting it
            // with the saved path.
            await LoadCvDumpSettingsAsync(keepPostedValues: true);
            return Page();
        }

        try
        {
            // An empty normalized path is saved as an empty string, which counts as clearing the
            // dump; the message below reports "cleared" for that case.
            await UpsertSettingAsync("cvdump_database_path", validation.NormalizedPath ?? string.Empty, user.Id);
            // The "O" format ends in Z for a UTC value, and LoadCvDumpSettingsAsync parses it back
            // with RoundtripKind, so the Kind stays Utc.
            await UpsertSettingAsync("cvdump_database_last_checked_at", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), user.Id);
            // The two upserts only stage changes. This single call writes both, and a failure here
            // lands in the catch below.
            await AppContext.SaveChangesAsync(HttpContext.RequestAborted);

            // N0 adds group separators and no decimals, e.g. 12345 volumes shows as "12,345" under
            // an en-US culture.
            StatusMessage = AppendDatabaseStorageWarning(string.IsNullOrWhiteSpace(validation.NormalizedPath)
                ? "ComicVine dump cleared."
                : $"ComicVine dump saved — {validation.SeriesCount:N0} volumes available.", validation.NormalizedPath);
            IsError = false;

            Logger.LogInformation("cvdump settings updated for admin user {UserId}", user.Id);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error saving cvdump settings for admin user {UserId}", user.Id);
            StatusMessage = "An error occurred while saving ComicVine settings. Please try again.";
            IsError = true;
        }

        // Runs after both success and failure, keeping the posted path in the form.
        await LoadCvDumpSettingsAsync(keepPostedValues: true);
        return Page();
    }

    public async Task<IActionResult> OnPostMatchAsync(bool rematchAll = false)
    {
        var (user, result) = await RequireAdminPageUserAsync();
        if (result != null) return result;

        // The full-rematch request is made before the enqueue and is not undone if the enqueue
        // below returns false.
        if (rematchAll)
        {
            _cvDumpMatchJob.RequestFullRematch();
        }

        // A false result is reported as a pass already queued or running.
        var queued = _backgroundJobQueue.TryEnqueue(
            _cvDumpMatchJob.Key,
            user.Id,
            BackgroundJobTrigger.Manual);

        if (queued)
        {
            StatusMessage = rematchAll
                ? "Re-matching every comic series against the ComicVine dump. Progress is shown below."
                : "Matching comic series that have no stored match yet. Progress is shown below.";
            IsError = false;
        }
        else
        {
            StatusMessage = "A ComicVine match pass is already queued or running.";
            // A duplicate request is not treated as an error, so IsError stays false in both
            // branches.
            IsError = false;
        }

        await LoadCvDumpSettingsAsync();
        return Page();
    }

    public async Task<IActionResult> OnGetMatchProgressAsync()
    {
        var (_, result) = await RequireAdminPageUserAsync();
        if (result != null) return result;

        // Reads the shared progress store's current snapshot; nothing is queued or changed by this
        // handler.
        var progress = _matchProgressStore.Current;
        var payload = new
        {
            progress.IsActive,
            progress.Completed,
            progress.Total,
            progress.PercentComplete,
            progress.Message,
            progress.IsError,
            progress.IsCompleted,
            EstimatedRemainingSeconds = progress.EstimatedRemaining?.TotalSeconds
        };

        return new JsonResult(payload);
    }

    /// <summary>Switches the active metadata provider for a comic library.</summary>
    public async Task<IActionResult> OnPostSetProviderAsync(int libraryId, int provider)
    {
        var (user, result) = await RequireAdminPageUserAsync();
        if (result != null) return result;

        try
        {
            // The cast to int? makes a missing library come back as null rather than 0, which
            // keeps "not found" apart from a real type value of 0.
            var libraryType = await _kavitaContext.Libraries
                .AsNoTracking()
                .Where(library => library.Id == libraryId)
                .Select(library => (int?)library.Type)
                .FirstOrDefaultAsync(HttpContext.RequestAborted);

            if (libraryType == null)
            {
                StatusMessage = "Library not found.";
                IsError = true;
            }
            else
            {
                await _libraryProviderSelectionService.SetSelectionAsync(
                    libraryId, libraryType.Value, (MetadataProvider)provider, user.Id, HttpContext.RequestAborted);

                // Reuses the same cast provider value for the display name that was just saved.
                StatusMessage = "Metadata provider updated to " +
                    KavitaLibraryTypes.GetDatabaseName((MetadataProvider)provider) + ".";
                IsError = false;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error setting provider for library {LibraryId}", libraryId);
            StatusMessage = "An error occurred while changing the metadata provider.";
            IsError = true;
        }

        // The page is reloaded after success, not-found and exception alike, so the library table
        // shows the current selection.
        await LoadCvDumpSettingsAsync();
        return Page();
    }

    private async Task LoadComicLibrariesAsync()
    {
        // All libraries are loaded first. The eligibility test is a C# call, so it runs in memory
        // on the loaded rows.
        var libraries = await _kavitaContext.Libraries
            .AsNoTracking()
            .Select(library => new { library.Id, library.Name, library.Type })
            .ToListAsync(HttpContext.RequestAborted);

        // Only libraries that can choose between more than one provider.
        var comicLibraries = libraries
            .Where(library => KavitaLibraryTypes.GetEligibleProviders(library.Type).Count > 1)
            .ToList();

        // With no eligible libraries, the provider lookup is skipped entirely.
        if (comicLibraries.Count == 0)
        {
            ComicLibraries = Array.Empty<ComicLibraryRow>();
            return;
        }

        // Gives the selection service each library's type, keyed by library id.
        var libraryTypes = comicLibraries.ToDictionary(library => library.Id, library => library.Type);
        var activeByLibrary = await _libraryProviderSelectionService.GetActiveProvidersAsync(
            libraryTypes,
            HttpContext.RequestAborted);

        ComicLibraries = comicLibraries
            .Select(library => new ComicLibraryRow(
                library.Id,
                library.Name ?? $"Library {library.Id}",
                library.Type,
                activeByLibrary.TryGetValue(library.Id, out var active) ? active : Models.MetadataProvider.CvDump))
            .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>One comic library and its currently selected metadata provider.</summary>
    public sealed record ComicLibraryRow(
        int LibraryId,
        string Name,
        int LibraryType,
        MetadataProvider ActiveProvider);

    /// <summary>
    /// keepPostedValues skips reloading the path so a posted or rejected path stays visible. The
    /// status fields below are always refreshed from the stored configuration.
    /// </summary>
    private async Task LoadCvDumpSettingsAsync(bool keepPostedValues = false)
    {
        // Taken before the library queries, so the page shows progress as of the start of the
        // reload.
        MatchProgress = _matchProgressStore.Current;
        await LoadComicLibrariesAsync();

        if (!keepPostedValues)
        {
            CvDumpDatabasePath = await GetApplicationSettingValueAsync("cvdump_database_path");
        }

        // Reflects the saved configuration, not the value in the form.
        var state = await _cvDumpMetadataService.GetConfiguredDatabaseStateAsync(HttpContext.RequestAborted);
        HasConfiguredCvDumpDatabaseFile = !string.IsNullOrWhiteSpace(state.ConfiguredPath);
        CvDumpDatabaseIsValid = state.IsAvailable;
        CvDumpVolumeCount = state.SeriesCount;
        CvDumpDatabaseError = state.ErrorMessage;

        var lastChecked = await GetApplicationSettingValueAsync("cvdump_database_last_checked_at");
        // RoundtripKind keeps the UTC kind parsed from the Z suffix instead of converting to local
        // time.
        if (DateTime.TryParse(lastChecked, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var checkedAt))
        {
            CvDumpLastCheckedAtUtc = checkedAt;
        }
    }

    /// <summary>
    /// Finds a setting row by key and either adds a new tracked row or edits the tracked existing
    /// one. It never saves, so the caller must call SaveChangesAsync afterwards.
    /// </summary>
    private async Task UpsertSettingAsync(string key, string value, int userId)
    {
        var existing = await AppContext.ApplicationSettings
            .FirstOrDefaultAsync(s => s.Key == key, HttpContext.RequestAborted);

        if (existing == null)
        {
            // A new row gets the same UTC time for created and updated, apart from the tiny gap
            // between the two UtcNow calls.
            AppContext.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = key,
                Value = value,
                UpdatedByUserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
        }
        else
        {
            // CreatedAt is left untouched on update, so it keeps the first write's time.
            existing.Value = value;
            existing.UpdatedByUserId = userId;
            existing.UpdatedAt = DateTime.UtcNow;
        }
    }
}
