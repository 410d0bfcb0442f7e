using System.Globalization;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Displays an integer tally: value becomes "N unit", progress "X / Y unit",
/// the goal either a verb phrase + count + unit or a provided (possibly
/// inflected) sentence.
/// </summary>
/// <param name="DisplayName">Label shown in the admin UI.</param>
/// <param name="UnitSingular">Unit for a count of one, e.g. "series".</param>
/// <param name="UnitPlural">Unit for any other count, e.g. "series".</param>
/// <param name="GoalVerb">Verb that introduces the goal (e.g. "Finish").</param>
/// <param name="GoalOverride">Builds a complete, possibly inflected, goal sentence from the target; ignores the verb/units when supplied.</param>
/// <param name="GroupDigits">Group thousands in count displays/goals.</param>
public sealed record CountFormatter(string DisplayName, string UnitSingular, string UnitPlural, string GoalVerb,
 Func<int, string>? GoalOverride = null, bool GroupDigits = false) : MetricFormatter
{
 /// <summary>
 /// The positional parameter is copied into the override, so base-class callers see this record's
 /// label.
 /// </summary>
 public override string DisplayName { get; } = DisplayName;

 private string Unit(int value)
 {
  // Only exactly one takes the singular; zero and negative counts take the plural, e.g. "0
  // series".
  return value == 1 ? UnitSingular : UnitPlural;
 }

 private string Number(int value)
 {
  // Invariant culture keeps output independent of server locale: 12345 becomes "12,345" when
  // grouped, "12345" otherwise.
  return GroupDigits ? value.ToString("N0", CultureInfo.InvariantCulture) : value.ToString(CultureInfo.InvariantCulture);
 }

 public override string FormatValue(int value)
 {
  return Number(value) + " " + Unit(value);
 }

 public override string FormatProgress(int current, int target)
 {
  // The unit follows the target, not the current count, e.g. "1 / 5 books".
  return $"{Number(current)} / {Number(target)} {Unit(target)}";
 }

 public override string DescribeGoal(int target)
 {
  // When supplied, the override produces the whole sentence; GoalVerb and units are then unused.
  return GoalOverride != null ? GoalOverride(target) : $"{GoalVerb} {Number(target)} {Unit(target)}.";
 }
}
