/*
 * When the host starts, ExecuteAsync calls RedateAsync, which works in batches. Each batch opens a
 * fresh DI scope, reads up to BatchSize user ids whose evaluation state is behind
 * UserAchievementCatalog.DatingVersion, and passes each one to
 * ReadingAchievementService.RedateRecordedAwardsAsync. The loop stops when a batch comes back
 * empty or cancellation is requested. A reader whose re-dating throws goes through MarkDoneAsync,
 * which takes them out of the pending query. The reader and award totals are logged once after the
 * loop ends.
 */
using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Background migration that re-dates previously recorded achievements from each reader's
/// reading history. Readers whose evaluation state has a <c>DatingVersion</c> below 1 are
/// processed in batches until none remain; a reader that cannot be re-dated is marked done
/// and keeps the dates as recorded.
/// </summary>
public sealed class AchievementRedatingService : BackgroundService
{
    /// <summary>
    /// Caps how many user ids one loop pass loads and handles inside a single DI scope.
    /// </summary>
    private const int BatchSize = 25;

    private readonly IServiceProvider _services;
    private readonly ILogger<AchievementRedatingService> _logger;

    public AchievementRedatingService(IServiceProvider services, ILogger<AchievementRedatingService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            (int readers, int dated) = await RedateAsync(stoppingToken);
            // Nothing is logged when no reader was re-dated, for example when no reader was
            // pending.
            if (readers > 0)
            {
                _logger.LogInformation(
                    "Re-dated {Dated} achievement(s) across {Readers} reader(s) from their own reading history. Awards that could not be dated keep the date they were recorded on.",
                    dated,
                    readers);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Host shutting down.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not re-date previously awarded achievements.");
        }
    }

    private async Task<(int Readers, int Dated)> RedateAsync(CancellationToken cancellationToken)
    {
        int readers = 0;
        int dated = 0;

        // Every pass queries again from the lowest user id, so the loop only moves forward when
        // handled readers stop matching the DatingVersion filter.
        while (!cancellationToken.IsCancellationRequested)
        {
            using IServiceScope scope = _services.CreateScope();
            AppDbContext appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Ordering by UserId and taking BatchSize gives a fixed batch; 60 pending readers
            // would run as passes of 25, 25 and 10.
            var pending = await appContext.UserAchievementEvaluationStates
                .AsNoTracking()
                .Where(state => state.DatingVersion < UserAchievementCatalog.DatingVersion)
                .OrderBy(state => state.UserId)
                .Select(state => state.UserId)
                .Take(BatchSize)
                .ToListAsync(cancellationToken);

            if (pending.Count == 0)
            {
                break;
            }

            var achievementService = scope.ServiceProvider.GetRequiredService<ReadingAchievementService>();
            foreach (int userId in pending)
            {
                try
                {
                    dated += await achievementService.RedateRecordedAwardsAsync(userId, cancellationToken);
                    // Only successful readers are counted, so the logged reader total leaves out
                    // readers that failed.
                    readers++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Mark the reader done so the loop moves on; their awards keep the recorded dates.
                    _logger.LogWarning(ex, "Could not re-date achievements for user {UserId}; leaving them as recorded.", userId);
                    await MarkDoneAsync(appContext, userId, cancellationToken);
                }
            }
        }

        return (readers, dated);
    }

    private static async Task MarkDoneAsync(AppDbContext appContext, int userId, CancellationToken cancellationToken)
    {
        // The query is tracked, unlike the batch query, so the DatingVersion change below is saved
        // by SaveChangesAsync; with no state row nothing is written.
        KavitaDiscordWeb.Models.UserAchievementEvaluationState? state = await appContext.UserAchievementEvaluationStates
            .FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);

        if (state is null)
        {
            return;
        }

        state.DatingVersion = UserAchievementCatalog.DatingVersion;
        await appContext.SaveChangesAsync(cancellationToken);
    }
}
