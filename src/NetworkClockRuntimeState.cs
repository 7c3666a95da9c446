using UnityEngine;

/// <summary>
/// Running clock state. No MonoBehaviour.
/// </summary>
public sealed class NetworkClockRuntimeState
{
    /// <summary>
    /// The tick counter is a ushort, so it wraps from 65535 to 0.
    /// </summary>
    public ushort currentTick;
    public float accumulatedTime;
}
