/*
 * Serves the ingest review workspace on top of the shared ingest page model. Before any handler
 * runs it forces review defaults: folder grouping, plus an "all" quick filter when none was given.
 * After a GET, and after a full-page POST, it reloads the library's decision queue and the series
 * suggestions for the queue's first item. POSTs marked as async fetches by a request header skip
 * that reload.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using static KavitaDiscordWeb.Services.LibraryIngestService;

namespace KavitaDiscordWeb.Pages.Server;

public class IngestReviewModel : IngestModel
{
    /// <summary>
    /// Starts as an empty page so the view still has a queue when no refresh runs, such as when a
    /// handler is short-circuited.
    /// </summary>
    public IngestDecisionQueuePage DecisionQueue { get; private set; } = new(
        Array.Empty<IngestDecisionQueueBuilder.IngestDecision>(),
        new Dictionary<string, IReadOnlyList<IngestBrowseItem>>());

    public IReadOnlyList<IngestSeriesSuggestion> FirstDecisionSuggestions { get; private set; } =
        Array.Empty<IngestSeriesSuggestion>();

    public IngestReviewModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        LibraryIngestService libraryIngestService,
        LibraryIngestImportService libraryIngestImportService,
        LibraryIngestJobCoordinator jobCoordinator,
        ILogger<IngestModel> logger)
        : base(appContext, kavitaAdminService, mangaBakaMetadataService,
            libraryInventoryScanService, seriesMetadataCacheService,
            mangaBakaDownloadProgressStore, userManager, webhookService,
            libraryIngestService, libraryIngestImportService, jobCoordinator, logger)
    {
    }

    private async Task RefreshDecisionQueueAsync(CancellationToken cancellationToken)
    {
        DecisionQueue = await LibraryIngestService.GetDecisionQueueAsync(LibraryId, cancellationToken);
        // Suggestions come only from the first item of the first decision, so an empty queue or an
        // itemless first decision leaves the list empty.
        int? firstItemId = DecisionQueue.Decisions.Count > 0 && DecisionQueue.Decisions[0].ItemIds.Count > 0
            ? DecisionQueue.Decisions[0].ItemIds[0]
            : null;
        FirstDecisionSuggestions = firstItemId.HasValue
            ? await LibraryIngestService.GetSeriesSuggestionsAsync(firstItemId.Value, 5, cancellationToken)
            : Array.Empty<IngestSeriesSuggestion>();
    }

    public override async Task<IActionResult> OnGetAsync()
    {
        // This also runs from OnPageHandlerExecutionAsync. Repeating it is harmless, because
        // QuickFilter is already "all" by then and only GroupBy is set again.
        ApplyReviewWorkspaceDefaults();
        var result = await base.OnGetAsync();
        // This runs after base.OnGetAsync, so the queue reflects whatever that base handler
        // changed.
        await RefreshDecisionQueueAsync(HttpContext.RequestAborted);
        return result;
    }

    public override async Task OnPageHandlerExecutionAsync(
        PageHandlerExecutingContext context,
        PageHandlerExecutionDelegate next)
    {
        ApplyReviewWorkspaceDefaults();
        await base.OnPageHandlerExecutionAsync(context, next);

        // GETs are excluded here because OnGetAsync refreshes on its own, which avoids loading the
        // queue twice.
        if (context.Result == null &&
            HttpMethods.IsPost(context.HttpContext.Request.Method) &&
            !IsAsyncFetchRequest(context.HttpContext.Request))
        {
            await RefreshDecisionQueueAsync(context.HttpContext.RequestAborted);
        }
    }

    private static bool IsAsyncFetchRequest(HttpRequest request)
        => string.Equals(request.Headers["X-Ingest-Async"], "1", StringComparison.Ordinal);

    private void ApplyReviewWorkspaceDefaults()
    {
        // Only when nothing explicit was asked for; an explicit quick filter keeps its choice intact.
        if (string.IsNullOrWhiteSpace(QuickFilter))
        {
            QuickFilter = "all";
            IncludeMatched = true;
            IncludePending = true;
            IncludeBlocked = true;
            IncludeFailed = true;
            IncludeImported = false;
        }

        // Unlike the filter flags, grouping is overridden on every request, whatever value was
        // bound.
        GroupBy = "folder";
    }
}
