/// <summary>
/// Match simulation contract: initialize from config, start at a ushort tick, queue per-slot
/// inputs, tick and snapshot by int tick, and poll the winner through TryConsumeMatchResult.
/// </summary>
public interface IDuelSessionSimulation
{
    void Initialize(ServerSessionConfig config);
    void StartMatch(ushort startTick);
    void QueueInput(NetworkPlayerSlot slot, NetworkInputSample input);
    void Tick(int tick);
    NetworkSnapshot BuildSnapshot(int tick);
    bool TryConsumeMatchResult(out BrickFaction winningFaction);
    void Dispose();
}
