/*
 * Backs the admin page that edits library ingest folder mappings and the import settings:
 * auto-import after scan, original filename preservation, temp work path, conversion quality,
 * minimum savings and the import cron schedule. A page filter answers 404 for every handler while
 * library ingest is disabled, and each handler then requires an admin user. Saving first validates
 * the cron expression. It then hands the posted mapping rows, plus the blank "new" row if anything
 * was typed into it, to LibraryIngestService, and upserts the import settings into
 * ApplicationSettings with one commit. After every request LoadPageStateAsync rebuilds the display
 * state, keeping the admin's posted values when a save failed.
 */
using System.Globalization;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Pages.Server;

public class IngestSettingsModel : AdminServerSettingsPageModel
{
    private readonly LibraryIngestService _libraryIngestService;
    private readonly CronScheduleService _cronScheduleService;
    private readonly ServerTimeZoneService _serverTimeZoneService;

    public IngestSettingsModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        CronScheduleService cronScheduleService,
        ServerTimeZoneService serverTimeZoneService,
        LibraryIngestService libraryIngestService,
        ILogger<IngestSettingsModel> logger)
        : base(appContext, kavitaAdminService, mangaBakaMetadataService, libraryInventoryScanService, seriesMetadataCacheService, mangaBakaDownloadProgressStore, userManager, webhookService, logger)
    {
        _cronScheduleService = cronScheduleService;
        _serverTimeZoneService = serverTimeZoneService;
        _libraryIngestService = libraryIngestService;
    }

    /// <summary>
    /// These display-only lists and strings are refilled by LoadPageStateAsync on every request and
    /// are never model-bound.
    /// </summary>
    public IReadOnlyList<LibraryIngestService.IngestLibraryOption> LibraryOptions { get; private set; } = Array.Empty<LibraryIngestService.IngestLibraryOption>();
    public IReadOnlyList<LibraryIngestService.IngestFolderSettingsItem> IngestFolderSettings { get; private set; } = Array.Empty<LibraryIngestService.IngestFolderSettingsItem>();
    public string ImportCronDefaultExpression { get; private set; } = string.Empty;
    public string ImportCronEffectiveExpression { get; private set; } = string.Empty;

    /// <summary>
    /// This value is posted by the delete form and is only read by OnPostDeleteAsync.
    /// </summary>
    [BindProperty]
    public int DeleteMappingId { get; set; }

    [BindProperty]
    public bool AutoImportAfterScan { get; set; }

    [BindProperty]
    public bool PreserveOriginalFilename { get; set; }

    [BindProperty]
    public string? TempWorkPath { get; set; }

    [BindProperty]
    public string? ImportCronExpression { get; set; }

    public string? ImportCronNextRunDisplay { get; private set; }
    public bool ImportCronUsesDefaultExpression { get; private set; }
    public string? ImportCronValidationError { get; private set; }

    /// <summary>
    /// Posted edits of existing mappings are matched by position to IngestFolderSettings, which is
    /// why LoadPageStateAsync compares the two counts.
    /// </summary>
    [BindProperty]
    public List<LibraryIngestMappingInputRow> IngestFolderMappings { get; set; } = [];

    /// <summary>
    /// This empty row lets the admin add a mapping. It starts enabled and is only sent to the
    /// service when HasAnyValue finds something filled in.
    /// </summary>
    [BindProperty]
    public LibraryIngestMappingInputRow NewIngestFolderMapping { get; set; } = new()
    {
        IsEnabled = true
    };

    /// <summary>
    /// The defaults of 82 and 5 only apply before a load. LoadImportSettingsAsync overwrites them
    /// on GET, falling back to the same numbers when nothing is stored.
    /// </summary>
    [BindProperty]
    public int ConversionQuality { get; set; } = 82;

    [BindProperty]
    public decimal ConversionMinSavingsPct { get; set; } = 5m;

    /// <summary>
    /// LibraryId is nullable so an unselected library binds as null, and it is turned into 0 when
    /// the row is sent to the service.
    /// </summary>
    public sealed class LibraryIngestMappingInputRow
    {
        public int? Id { get; set; }
        public int? LibraryId { get; set; }
        public string? SourcePath { get; set; }
        public string? LocalPath { get; set; }
        public string? CompletedFolderPath { get; set; }
        public string? SkippedFolderPath { get; set; }
        public string? ConflictFolderPath { get; set; }
        public string? OnlineMarkerFileName { get; set; }
        public bool AllowCreateNewSeriesFolders { get; set; }
        public string? NamingMode { get; set; }
        public bool IsEnabled { get; set; } = true;
    }

    /// <summary>
    /// This runs before every handler, GET and POST alike. When ingest is disabled, setting
    /// context.Result without calling next means no handler runs and the response is 404.
    /// </summary>
    public override async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        var enabled = await GetLibraryIngestEnabledAsync();
        if (!enabled)
        {
            context.Result = NotFound();
            return;
        }

        await next();
    }

    public async Task<IActionResult> OnGetAsync()
    {
        // A non-null failure is an already built result for a user who isn't an admin, and it is
        // returned unchanged.
        var (_, failure) = await RequireAdminPageUserAsync();
        if (failure != null)
        {
            return failure;
        }

        await LoadPageStateAsync();

        return Page();
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        var (user, failure) = await RequireAdminPageUserAsync();
        if (failure != null)
        {
            return failure;
        }

        try
        {
            // A bad expression only adds a ModelState error here. The throw below turns it into
            // the catch path, so the message is shown and the posted form values are kept.
            ValidateImportCronExpression();

            if (ModelState.TryGetValue(nameof(ImportCronExpression), out var cronState) && cronState.Errors.Count > 0)
            {
                throw new InvalidOperationException("Fix the invalid import cron expression and try again.");
            }

            // A row with no library selected is sent with LibraryId 0. The service receives every
            // posted row, including disabled ones.
            var mappingInputs = IngestFolderMappings.Select(input => new LibraryIngestService.IngestFolderMappingInput(
                input.Id,
                input.LibraryId ?? 0,
                input.SourcePath,
                input.LocalPath,
                input.CompletedFolderPath,
                input.SkippedFolderPath,
                input.ConflictFolderPath,
                input.OnlineMarkerFileName,
                input.IsEnabled,
                input.AllowCreateNewSeriesFolders,
                input.NamingMode
            )).ToList();

            // Only the library and the five path fields count as input. A new row whose only entry
            // is a marker filename, naming mode or checkbox is dropped.
            if (HasAnyValue(NewIngestFolderMapping))
            {
                mappingInputs.Add(new LibraryIngestService.IngestFolderMappingInput(
                    null,
                    NewIngestFolderMapping.LibraryId ?? 0,
                    NewIngestFolderMapping.SourcePath,
                    NewIngestFolderMapping.LocalPath,
                    NewIngestFolderMapping.CompletedFolderPath,
                    NewIngestFolderMapping.SkippedFolderPath,
                    NewIngestFolderMapping.ConflictFolderPath,
                    NewIngestFolderMapping.OnlineMarkerFileName,
                    NewIngestFolderMapping.IsEnabled,
                    NewIngestFolderMapping.AllowCreateNewSeriesFolders,
                    NewIngestFolderMapping.NamingMode
                ));
            }

            // Mappings are saved before the settings, so if the mapping save throws,
            // SaveImportSettingsAsync never runs.
            await _libraryIngestService.SaveIngestFolderMappingsAsync(mappingInputs, user.Id, HttpContext.RequestAborted);
            await SaveImportSettingsAsync(user.Id, HttpContext.RequestAborted);

            StatusMessage = "Library ingest mappings and import settings saved.";
            IsError = false;
            // Clearing ModelState makes the tag helpers render the freshly reloaded values instead
            // of the posted ones.
            ModelState.Clear();
            await LoadPageStateAsync(keepPostedValues: false);
            return Page();
        }
        catch (Exception ex)
        {
            // After logging, control falls through to the reload with keepPostedValues true, so
            // the admin keeps their edits alongside the error message.
            Logger.LogError(ex, "Error saving library ingest settings for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        await LoadPageStateAsync(keepPostedValues: true);
        return Page();
    }

    public async Task<IActionResult> OnPostDeleteAsync()
    {
        var (user, failure) = await RequireAdminPageUserAsync();
        if (failure != null)
        {
            return failure;
        }

        try
        {
            // Whether the delete succeeds or fails, the page reloads from storage below, so any
            // unsaved edits in the other rows are discarded.
            await _libraryIngestService.DeleteIngestFolderMappingAsync(DeleteMappingId, HttpContext.RequestAborted);
            StatusMessage = "Library ingest folder mapping removed.";
            IsError = false;
            ModelState.Clear();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error deleting library ingest mapping {MappingId} for admin user {UserId}", DeleteMappingId, user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        await LoadPageStateAsync(keepPostedValues: false);
        return Page();
    }

    private async Task LoadPageStateAsync(bool keepPostedValues = false)
    {
        // Link settings are always reloaded from storage, even when the ingest form keeps its
        // posted values.
        await LoadLinkSettingsAsync(keepPostedValues: false);
        LibraryOptions = await _libraryIngestService.GetLibraryOptionsAsync(HttpContext.RequestAborted);
        IngestFolderSettings = await _libraryIngestService.GetIngestFolderSettingsAsync(HttpContext.RequestAborted);

        // Posted rows are only kept when their count still matches the stored mappings. For
        // example, if 3 rows were posted but 4 mappings now exist, the position match is
        // unreliable, so every row is rebuilt from storage.
        if (!keepPostedValues || IngestFolderMappings.Count != IngestFolderSettings.Count)
        {
            IngestFolderMappings = IngestFolderSettings.Select(item => new LibraryIngestMappingInputRow
            {
                Id = item.Id,
                LibraryId = item.LibraryId,
                SourcePath = item.SourcePath,
                LocalPath = item.LocalPath,
                CompletedFolderPath = item.CompletedFolderPath,
                SkippedFolderPath = item.SkippedFolderPath,
                ConflictFolderPath = item.ConflictFolderPath,
                OnlineMarkerFileName = item.OnlineMarkerFileName,
                IsEnabled = item.IsEnabled,
                AllowCreateNewSeriesFolders = item.AllowCreateNewSeriesFolders,
                NamingMode = item.NamingMode
            }).ToList();
        }

        // On a failed save the posted checkboxes, path and conversion numbers stay as bound, and
        // only a fresh load reads them back.
        if (!keepPostedValues)
        {
            await LoadImportSettingsAsync();
        }
        // The cron state is always recomputed, because its effective expression, next run and
        // validation error are display-only and not bound.
        await LoadImportCronStateAsync(keepPostedValues, HttpContext.RequestAborted);

        if (!keepPostedValues)
        {
            // This empties the add row after a successful save or delete, so the same mapping
            // isn't offered again.
            NewIngestFolderMapping = new LibraryIngestMappingInputRow
            {
                IsEnabled = true
            };
        }
    }

    /// <summary>
    /// The defaults and ranges here match the clamping in SaveImportSettingsAsync, so a value read
    /// back is always in the range that could have been written.
    /// </summary>
    private async Task LoadImportSettingsAsync()
    {
        AutoImportAfterScan = await GetBoolSettingAsync("library_ingest_auto_import_after_scan", false);
        PreserveOriginalFilename = await GetBoolSettingAsync("library_ingest_preserve_original_filename", false);
        TempWorkPath = await GetApplicationSettingValueAsync("library_ingest_temp_work_path");
        ConversionQuality = await GetIntSettingAsync("library_ingest_conversion_quality", 82, 0, 100);
        ConversionMinSavingsPct = await GetDecimalSettingAsync("library_ingest_conversion_min_savings_pct", 5m, 0m, 100m);
    }

    private async Task LoadImportCronStateAsync(bool keepPostedValues, CancellationToken cancellationToken)
    {
        // The definition key is the same key under which SaveImportSettingsAsync stores the custom
        // expression.
        var definition = _cronScheduleService.GetDefinition("cron_library_ingest_import");
        var serverTimeZone = await _serverTimeZoneService.ResolveAsync(cancellationToken);
        // With posted values the typed expression is previewed in the server zone without touching
        // storage. Otherwise the stored schedule is resolved.
        var resolution = keepPostedValues
            ? _cronScheduleService.PreviewSchedule(definition, ImportCronExpression, serverTimeZone.Zone, true)
            : await _cronScheduleService.ResolveScheduleAsync(definition, cancellationToken);

        if (!keepPostedValues)
        {
            // ConfiguredExpression can be null when the default is in use, and the field is then
            // shown blank rather than filled with the default.
            ImportCronExpression = resolution.ConfiguredExpression ?? string.Empty;
        }

        ImportCronDefaultExpression = definition.DefaultExpression;
        ImportCronEffectiveExpression = resolution.EffectiveExpression;
        ImportCronUsesDefaultExpression = resolution.UsesDefaultExpression;
        ImportCronValidationError = resolution.ValidationError;
        // The next run is converted from UTC into the server's zone before formatting. For
        // example, a run at 02:00 UTC in a zone at UTC+2 shows as 04:00 that day, in yyyy-MM-dd
        // HH:mm:ss form.
        ImportCronNextRunDisplay = resolution.NextOccurrenceUtc.HasValue
            ? NodaTime.Instant.FromDateTimeOffset(resolution.NextOccurrenceUtc.Value)
                .InZone(serverTimeZone.Zone)
                .LocalDateTime
                .ToDateTimeUnspecified()
                .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : null;
    }

    private async Task SaveImportSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var definition = _cronScheduleService.GetDefinition("cron_library_ingest_import");
        // Whitespace-only input becomes null, which means "use the default".
        var trimmedCronExpression = string.IsNullOrWhiteSpace(ImportCronExpression) ? null : ImportCronExpression.Trim();

        await UpsertSettingAsync(
            "library_ingest_auto_import_after_scan",
            AutoImportAfterScan.ToString(CultureInfo.InvariantCulture),
            userId,
            cancellationToken);
        // The setting is removed, rather than stored, when the expression is blank or equals
        // DefaultExpression exactly after trimming. The schedule then tracks the definition's
        // default instead of a frozen copy.
        await UpsertSettingAsync(
            "cron_library_ingest_import",
            string.IsNullOrWhiteSpace(trimmedCronExpression) || string.Equals(trimmedCronExpression, definition.DefaultExpression, StringComparison.Ordinal)
                ? null
                : trimmedCronExpression,
            userId,
            cancellationToken);
        await UpsertSettingAsync(
            "library_ingest_preserve_original_filename",
            PreserveOriginalFilename.ToString(CultureInfo.InvariantCulture),
            userId,
            cancellationToken);
        // A blank temp path deletes the setting instead of storing an empty string.
        await UpsertSettingAsync(
            "library_ingest_temp_work_path",
            string.IsNullOrWhiteSpace(TempWorkPath) ? null : TempWorkPath.Trim(),
            userId,
            cancellationToken);
        // Out-of-range input is clamped before storing. For example, 150 is saved as "100" and -5
        // as "0".
        await UpsertSettingAsync(
            "library_ingest_conversion_quality",
            Math.Clamp(ConversionQuality, 0, 100).ToString(CultureInfo.InvariantCulture),
            userId,
            cancellationToken);
        // InvariantCulture keeps the decimal point as ".", so GetDecimalSettingAsync can parse the
        // value back regardless of the server culture.
        await UpsertSettingAsync(
            "library_ingest_conversion_min_savings_pct",
            Math.Clamp(ConversionMinSavingsPct, 0m, 100m).ToString(CultureInfo.InvariantCulture),
            userId,
            cancellationToken);

        // UpsertSettingAsync only tracks changes, so all six settings are committed here together.
        await AppContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The expression is previewed in UTC because only the validation error is used here, and the
    /// zone only affects the next-run time. A blank expression never adds an error because blank
    /// means the default.
    /// </summary>
    private void ValidateImportCronExpression()
    {
        var definition = _cronScheduleService.GetDefinition("cron_library_ingest_import");
        var resolution = _cronScheduleService.PreviewSchedule(definition, ImportCronExpression, NodaTime.DateTimeZone.Utc, true);
        if (!string.IsNullOrWhiteSpace(ImportCronExpression) && !string.IsNullOrWhiteSpace(resolution.ValidationError))
        {
            ModelState.AddModelError(nameof(ImportCronExpression), resolution.ValidationError);
        }
    }

    /// <summary>
    /// A missing or unparsable value falls back to defaultValue.
    /// </summary>
    private async Task<bool> GetBoolSettingAsync(string key, bool defaultValue)
    {
        var raw = await GetApplicationSettingValueAsync(key);
        return bool.TryParse(raw, out var parsed) ? parsed : defaultValue;
    }

    /// <summary>
    /// A stored value that doesn't parse falls back to defaultValue, and one that parses is
    /// clamped. For example, "abc" gives 82 for quality and "-3" gives 0.
    /// </summary>
    private async Task<int> GetIntSettingAsync(string key, int defaultValue, int minValue, int maxValue)
    {
        var raw = await GetApplicationSettingValueAsync(key);
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return defaultValue;
        return Math.Clamp(parsed, minValue, maxValue);
    }

    private async Task<decimal> GetDecimalSettingAsync(string key, decimal defaultValue, decimal minValue, decimal maxValue)
    {
        var raw = await GetApplicationSettingValueAsync(key);
        // NumberStyles.Number with InvariantCulture accepts text such as "5.5" or "1,000.5", and
        // the result is then clamped to the range.
        if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)) return defaultValue;
        return Math.Clamp(parsed, minValue, maxValue);
    }

    /// <summary>
    /// A blank or null value deletes any existing row instead of storing an empty one. Otherwise
    /// the row is added or updated and stamped with the user and time. Nothing is saved until the
    /// caller calls SaveChangesAsync.
    /// </summary>
    private async Task UpsertSettingAsync(string key, string? value, int userId, CancellationToken cancellationToken)
    {
        var setting = await AppContext.ApplicationSettings.FirstOrDefaultAsync(s => s.Key == key, cancellationToken);

        if (string.IsNullOrWhiteSpace(value))
        {
            if (setting != null)
            {
                AppContext.ApplicationSettings.Remove(setting);
            }

            return;
        }

        if (setting == null)
        {
            AppContext.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = key,
                Value = value,
                UpdatedByUserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
            return;
        }

        setting.Value = value;
        setting.UpdatedByUserId = userId;
        setting.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// This decides whether the add row was touched at all. It deliberately ignores IsEnabled,
    /// which defaults to true and would otherwise make every empty form look filled in.
    /// </summary>
    private static bool HasAnyValue(LibraryIngestMappingInputRow input)
    {
        return input.LibraryId.HasValue
               || !string.IsNullOrWhiteSpace(input.SourcePath)
               || !string.IsNullOrWhiteSpace(input.LocalPath)
               || !string.IsNullOrWhiteSpace(input.CompletedFolderPath)
               || !string.IsNullOrWhiteSpace(input.SkippedFolderPath)
               || !string.IsNullOrWhiteSpace(input.ConflictFolderPath);
    }
}
