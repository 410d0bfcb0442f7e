namespace KavitaDiscordWeb.Services;

/// <summary>
/// Thread-safe owner of the &quot;current item&quot; progress tuple for a background job — the common
/// volume/manga/webtoon <c>_itemProgress</c> pattern (a phase name, a parent determinate
/// stage, an optional inner per-unit stage cleared at the start of each new phase). Each
/// <c>Set*</c> mutation snapshots the updated tuple under the lock and then publishes that
/// snapshot to the job's <c>ItemProgressFn</c> after the lock is released, so observers never
/// see a torn tuple.
/// </summary>
public sealed class IngestItemProgressReporter(Action<string, IngestProgressStage, IngestProgressStage> publish, string initialPhase = "processing")
{
    /// <summary>
    /// _inner survives a phase change, since SetPhase clears only _unit. SetInner and ClearInner
    /// reset _unit as well, so a unit stage never outlives the inner stage it was reported under.
    /// </summary>
    private readonly Lock _gate = new();
    private string _phase = initialPhase;
    private IngestProgressStage? _inner;
    private IngestProgressStage? _unit;

    public void SetPhase(string phase)
    {
        string phaseSnapshot;
        IngestProgressStage? innerSnapshot;
        using (_gate.EnterScope())
        {
            _phase = phase;
            _unit = null;
            phaseSnapshot = _phase;
            innerSnapshot = _inner;
        }

        // publish runs after the lock is released so a slow callback never holds up other setters.
        // Two concurrent setters may therefore publish in either order.
        publish(phaseSnapshot, innerSnapshot, null);
    }

    public void SetInner(string label, int completed, int total)
    {
        string phaseSnapshot;
        IngestProgressStage innerSnapshot;
        using (_gate.EnterScope())
        {
            _inner = innerSnapshot = new IngestProgressStage(label, completed, total);
            _unit = null;
            phaseSnapshot = _phase;
        }

        publish(phaseSnapshot, innerSnapshot, null);
    }

    public void SetUnit(string label, int completed, int total)
    {
        string phaseSnapshot;
        IngestProgressStage? innerSnapshot, unitSnapshot;
        using (_gate.EnterScope())
        {
            _unit = unitSnapshot = new IngestProgressStage(label, completed, total);
            phaseSnapshot = _phase;
            innerSnapshot = _inner;
        }

        publish(phaseSnapshot, innerSnapshot, unitSnapshot);
    }

    public void ClearInner()
    {
        string phaseSnapshot;
        using (_gate.EnterScope())
        {
            _inner = null;
            _unit = null;
            phaseSnapshot = _phase;
        }

        publish(phaseSnapshot, null, null);
    }
}
