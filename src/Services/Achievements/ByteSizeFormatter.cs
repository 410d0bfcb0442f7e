using System.Globalization;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Displays a byte-size metric: the engine's integer is multiplied by
/// UnitBytes, then rendered with a binary (1024) size suffix - e.g. "52.87
/// GiB" - down to at most two decimals. Progress rows show "current / target".
/// GoalFactory receives the formatted target size and returns the goal sentence.
/// </summary>
public sealed record ByteSizeFormatter(string DisplayName, long UnitBytes, Func<string, string> GoalFactory) : MetricFormatter
{
 private static readonly string[] Units = ["B", "KiB", "MiB", "GiB", "TiB", "PiB"];

 public override string DisplayName { get; } = DisplayName;

 public string Format(int value)
 {
  // Casting to double before multiplying keeps large counts times UnitBytes from overflowing
  // integer arithmetic.
  double bytes = (double)value * UnitBytes;
  int unit = 0;
  // Division stops at PiB, so larger sizes show as big PiB numbers.
  while (bytes >= 1024.0 && unit < Units.Length - 1)
  {
   bytes /= 1024.0;
   unit++;
  }

  // Examples: 512 gives "512 B", 1536 gives "1.5 KiB".
  return bytes.ToString("0.##", CultureInfo.InvariantCulture) + " " + Units[unit];
 }

 public override string FormatValue(int value)
 {
  return Format(value);
 }

 public override string FormatProgress(int current, int target)
 {
  return Format(current) + " / " + Format(target);
 }

 public override string FormatMilestone(int target)
 {
  return Format(target);
 }

 public override string DescribeGoal(int target)
 {
  // The goal factory gets the already formatted size string, not the raw number.
  return GoalFactory(Format(target));
 }
}
