using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Achievements;

// Reads and stamps per-(scope, metric type) epochs in the bot database. Epochs
// make forward-only achievements durable: a pre-epoch event must never be able
// to crown one. A FIRST-TIME stamp records "now" — every event before it is
// excluded. Two concurrent first calls converge: the loser of the unique-key
// race re-reads and uses the winner's epoch.
public sealed class AchievementEpochStore
{
  private readonly AppDbContext _appContext;

  public AchievementEpochStore(AppDbContext appContext)
  {
    _appContext = appContext;
  }

  // Returns the epoch for every requested metric type, stamping missing ones.
  // Existing epochs are never overwritten: this is a read-or-create.
  public async Task<IReadOnlyDictionary<string, DateTime>> EnsureAsync(
    string scope,
    IReadOnlyCollection<string> metricTypes,
    DateTime nowUtc,
    CancellationToken cancellationToken = default)
  {
    // An empty request returns without touching the database.
    if (metricTypes.Count == 0)
      return new Dictionary<string, DateTime>(StringComparer.Ordinal);

    var epochs = await LoadAsync(scope, metricTypes, cancellationToken);
    var missing = metricTypes.Where(metricType => !epochs.ContainsKey(metricType)).ToList();
    if (missing.Count == 0)
      return epochs;

    foreach (var metricType in missing)
    {
      _appContext.AchievementMetricEpochs.Add(new AchievementMetricEpoch
      {
        Scope = scope,
        MetricType = metricType,
        StartedAtUtc = nowUtc
      });
    }

    try
    {
      // EF Core saves the batch in one transaction, so a conflict on any one metric rolls back
      // every insert from this call.
      await _appContext.SaveChangesAsync(cancellationToken);
    }
    catch (DbUpdateException)
    {
      // A concurrent stamper won the unique (Scope, MetricType) race. Discard
      // every pending epoch insert on this tracked context and adopt the
      // winner's epochs — never overwrite, or a pre-epoch event gains
      // eligibility.
      foreach (var entry in _appContext.ChangeTracker.Entries<AchievementMetricEpoch>()
                 .Where(entry => entry.State == EntityState.Added)
                 .ToList())
      {
        // Detached rather than left Added, so the next SaveChangesAsync on this shared context
        // does not retry the rejected inserts.
        entry.State = EntityState.Detached;
      }

      // Returns the stored epochs, so contested metrics carry the winner's timestamp rather than
      // nowUtc; a metric still without a row is absent from the result.
      return await LoadAsync(scope, metricTypes, cancellationToken);
    }

    // Only reached after every insert committed; epochs loaded earlier keep their stored values.
    foreach (var metricType in missing)
      epochs[metricType] = nowUtc;

    return epochs;
  }

  private async Task<Dictionary<string, DateTime>> LoadAsync(
    string scope,
    IReadOnlyCollection<string> metricTypes,
    CancellationToken cancellationToken)
  {
    var rows = await _appContext.AchievementMetricEpochs.AsNoTracking()
      .Where(epoch => epoch.Scope == scope && metricTypes.Contains(epoch.MetricType))
      .Select(epoch => new { epoch.MetricType, epoch.StartedAtUtc })
      .ToListAsync(cancellationToken);

    return rows.ToDictionary(
      row => row.MetricType,
      // Kind is not round-tripped by SQLite (returned as Unspecified).
      row => DateTime.SpecifyKind(row.StartedAtUtc, DateTimeKind.Utc),
      StringComparer.Ordinal);
  }
}
