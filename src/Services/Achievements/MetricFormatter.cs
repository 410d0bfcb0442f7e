namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Turns an achievement's integer metric and thresholds into the text shown to users.
/// </summary>
public abstract record MetricFormatter
{
    public abstract string DisplayName { get; }

    /// <summary>
    /// FormatMilestone falls back to this method. Changing the value wording also retitles
    /// milestones unless FormatMilestone is overridden.
    /// </summary>
    public abstract string FormatValue(int value);

    /// <summary>
    /// How far along a milestone the user is — e.g. "24 / 50" or "47%".
    /// </summary>
    public abstract string FormatProgress(int current, int target);

    /// <summary>
    /// The goal as a noun phrase (e.g. "1 narrator", "5 chapters"), as opposed to the
    /// current/target form of <see cref="FormatProgress"/>.
    /// </summary>
    public abstract string DescribeGoal(int target);

    /// <summary>
    /// How an achievement's milestone threshold reads as its title. Defaults to the same
    /// wording as <see cref="FormatValue"/>.
    /// </summary>
    public virtual string FormatMilestone(int target) => FormatValue(target);
}
