/*
 * Carries one achievement evaluation's awards, a first-evaluation flag and a separate announceable
 * award list.
 */
using System;
using System.Collections.Generic;
using KavitaDiscordWeb.Services.Achievements;

namespace KavitaDiscordWeb.Services;

public sealed record AchievementEvaluationResult(
  IReadOnlyList<AchievementAward> Awards,
  bool WasFirstEvaluation,
  IReadOnlyList<AchievementAward> Announceable)
{
  /// <summary>
  /// Shared empty result with no awards, nothing announceable, and WasFirstEvaluation false.
  /// </summary>
  public static readonly AchievementEvaluationResult None = new(Array.Empty<AchievementAward>(), false, Array.Empty<AchievementAward>());
}
