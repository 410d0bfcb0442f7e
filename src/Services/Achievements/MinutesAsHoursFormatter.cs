using System.Globalization;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Displays a metric recorded in minutes as hours with up to two decimals
/// ("Xh / Yh") - the everyday presentation for reading time. The goal sentence
/// receives the target converted to hours, so callers can inflect it cleanly.
/// </summary>
/// <param name="DisplayName">Label shown in the admin UI.</param>
/// <param name="GoalFactory">Receives target/60 (hours) and returns the goal sentence.</param>
/// <param name="ValueSuffix">Appended to the current value only.</param>
public sealed record MinutesAsHoursFormatter(string DisplayName, Func<double, string> GoalFactory, string ValueSuffix = "") : MetricFormatter
{
 public override string DisplayName { get; } = DisplayName;

 private static string Hours(int minutes)
 {
  // "0.##" drops trailing zeros: 90 becomes "1.5h", 100 becomes "1.67h", 120 becomes "2h".
  return Math.Round(minutes / 60.0, 2).ToString("0.##", CultureInfo.InvariantCulture) + "h";
 }

 public override string FormatValue(int value)
 {
  return Hours(value) + ValueSuffix;
 }

 public override string FormatProgress(int current, int target)
 {
  // ValueSuffix is deliberately left off progress rows and milestones.
  return Hours(current) + " / " + Hours(target);
 }

 public override string FormatMilestone(int target)
 {
  return Hours(target);
 }

 public override string DescribeGoal(int target)
 {
  // Hours arrive unrounded (100 minutes gives 1.666...), so the factory must do its own
  // formatting.
  return GoalFactory(target / 60.0);
 }
}
