using System.Collections.Generic;

/// <summary>
/// Canonical input samples are retained by processing tick so reliable and
/// unreliable input deliveries can be consumed in deterministic tick order.
/// </summary>
public sealed class NetworkInputBuffer
{
    /// <summary>
    /// Several players can submit for the same tick, so each tick holds a list in arrival order.
    /// </summary>
    readonly Dictionary<ushort, List<NetworkInputSample>> samplesByTick = new();

    /// <summary>
    /// Adds an approved sample for one player's intended processing tick.
    /// </summary>
    public void AddSample(ushort processingTick, NetworkInputSample sample)
    {
        if (!samplesByTick.TryGetValue(processingTick, out List<NetworkInputSample> samples))
        {
            samples = new List<NetworkInputSample>();
            samplesByTick.Add(processingTick, samples);
        }

        samples.Add(sample);
    }

    /// <summary>
    /// Retrieves samples registered for one exact processing tick.
    /// </summary>
    public bool TryGetSamples(
        ushort tick,
        out IReadOnlyList<NetworkInputSample> samples)
    {
        // The returned list is the stored one, so later AddSample calls for that tick change it
        // until ClearTick.
        if (samplesByTick.TryGetValue(tick, out List<NetworkInputSample> tickSamples))
        {
            samples = tickSamples;
            return true;
        }

        samples = null;
        return false;
    }

    /// <summary>
    /// Removes one processing tick after the host or reconciler has consumed it.
    /// </summary>
    public void ClearTick(ushort tick) =>
        samplesByTick.Remove(tick);

    /// <summary>
    /// Removes every retained canonical sample during session teardown.
    /// </summary>
    public void ClearAll() =>
        samplesByTick.Clear();
}
