using System;

namespace KavitaDiscordWeb.Services.Achievements;

// Catalog figures for a series: final volume number and total chapters, plus
// an optional lifecycle status.
public sealed record SeriesCatalogStat(
  int FinalVolume,
  int TotalChapters,
  string? Status = null)
{
  // at least one bar known
  public bool HasBar => FinalVolume > 0 || TotalChapters > 0;

  // Status matched case-insensitively; cancelled and discontinued series
  // count as concluded too.
  public bool IsCompleted => Status != null && (
    Status.Equals("completed", StringComparison.OrdinalIgnoreCase) ||
    Status.Equals("cancelled", StringComparison.OrdinalIgnoreCase) ||
    Status.Equals("canceled", StringComparison.OrdinalIgnoreCase) ||
    Status.Equals("discontinued", StringComparison.OrdinalIgnoreCase));
}
