namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Displays an integer percentage 0-100: value becomes "N%" and milestones
/// "X%", progress "X% / Y%".
/// </summary>
/// <param name="DisplayName">Label shown in the admin UI.</param>
/// <param name="GoalOverride">Builds the goal sentence from the target percentage; defaults to "Reach N% coverage."</param>
/// <param name="ValueSuffix">Appended to the current value only.</param>
public sealed record PercentFormatter(string DisplayName, Func<int, string>? GoalOverride = null, string ValueSuffix = "") : MetricFormatter
{
 public override string DisplayName { get; } = DisplayName;

 private static string Percent(int value)
 {
  // The value is not clamped; anything outside 0-100 prints as given, e.g. "150%".
  return $"{value}%";
 }

 public override string FormatValue(int value)
 {
  return Percent(value) + ValueSuffix;
 }

 /// <summary>
 /// ValueSuffix applies only to FormatValue, so progress rows and milestones stay bare.
 /// </summary>
 public override string FormatProgress(int current, int target)
 {
  return Percent(current) + " / " + Percent(target);
 }

 public override string FormatMilestone(int target)
 {
  return Percent(target);
 }

 public override string DescribeGoal(int target)
 {
  // Without an override, 75 gives "Reach 75% coverage."
  return GoalOverride != null ? GoalOverride(target) : "Reach " + Percent(target) + " coverage.";
 }
}
