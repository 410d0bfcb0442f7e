namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Fully custom presentation - for units needing special handling such as
/// pluralization ("0 pages left", "200 pages left").
/// </summary>
/// <param name="Value">Renders the current integer value; also backs milestones unless Milestone is supplied.</param>
/// <param name="Progress">Renders a current / target progress row.</param>
/// <param name="Goal">Renders the goal sentence.</param>
/// <param name="Milestone">Renders milestone thresholds when they differ from the value rendering.</param>
public sealed record DelegateFormatter(string DisplayName, Func<int, string> Value, Func<int, int, string> Progress,
 Func<int, string> Goal, Func<int, string>? Milestone = null) : MetricFormatter
{
 public override string DisplayName { get; } = DisplayName;

 public override string FormatValue(int value)
 {
  return Value(value);
 }

 public override string FormatProgress(int current, int target)
 {
  // The progress delegate sees both numbers, so it can choose pluralization from either.
  return Progress(current, target);
 }

 public override string FormatMilestone(int target)
 {
  // A null Milestone falls back to Value, so thresholds then render exactly like current values.
  return (Milestone ?? Value)(target);
 }

 public override string DescribeGoal(int target)
 {
  return Goal(target);
 }
}
