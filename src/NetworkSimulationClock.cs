/*
 * Turns elapsed time into numbered ticks. Step accumulates delta time, runs ProcessTick once per
 * whole tick interval, and carries the remainder forward. Each tick raises TickProcessed with its
 * number and then advances the counter. The counter and remainder live in an attachable
 * runtime-state object, so they can be replaced or shared with another owner.
 */
using UnityEngine;

public sealed class NetworkSimulationClock : MonoBehaviour
{
    private const float TickEpsilon = 0.000001f;
    [Header("Clock")]
    [SerializeField] private byte tickRate = 60;
    [SerializeField] private bool runAutomatically;

    private NetworkClockRuntimeState runtimeState = new();

    public event System.Action<ushort> TickProcessed;

    public ushort CurrentTick => runtimeState.currentTick;
    public byte TickRate => tickRate;
    public bool RunAutomatically => runAutomatically;
    /// <summary>
    /// A rate of 0 falls back to 60 ticks per second instead of dividing by zero.
    /// </summary>
    public float TickInterval => tickRate <= 0 ? (1f / 60f) : (1f / tickRate);

    private void FixedUpdate()
    {
        if (!runAutomatically)
        {
            return;
        }

        Step(Time.fixedDeltaTime);
    }

    private void OnValidate()
    {
        if (tickRate < 1)
        {
            tickRate = 60;
        }
    }

    public void SetTickRate(byte updatedTickRate)
    {
        tickRate = updatedTickRate < 1
            ? (byte)60
            : updatedTickRate;
    }

    public void SetCurrentTick(ushort updatedTick)
    {
        runtimeState.currentTick = updatedTick;
    }

    public void SetAutomaticRun(bool shouldRun)
    {
        runAutomatically = shouldRun;
    }

    public void AttachRuntimeState(NetworkClockRuntimeState updatedRuntimeState)
    {
        runtimeState = updatedRuntimeState ?? new NetworkClockRuntimeState();
    }

    public void ResetClock()
    {
        runtimeState.currentTick = 0;
        runtimeState.accumulatedTime = 0f;
    }

    public void Step(float deltaTime)
    {
        if (deltaTime <= 0f)
        {
            return;
        }

        runtimeState.accumulatedTime += deltaTime;

        // The epsilon lets a total that falls a hair short of a whole interval through float error
        // still count. For example, 0.0166666 s at 60 ticks per second yields one tick.
        int steppedTicks = Mathf.FloorToInt((runtimeState.accumulatedTime + TickEpsilon) / TickInterval);
        if (steppedTicks <= 0)
        {
            return;
        }

        // Remainders below the epsilon are zeroed so float error does not build up.
        runtimeState.accumulatedTime -= steppedTicks * TickInterval;
        if (runtimeState.accumulatedTime < TickEpsilon)
        {
            runtimeState.accumulatedTime = 0f;
        }

        for (int i = 0; i < steppedTicks; i++)
        {
            ProcessTick();
        }
    }

    public void ProcessTick()
    {
        // Listeners receive the tick being processed. CurrentTick advances only after all handlers
        // return, and it wraps from 65535 to 0.
        ushort processedTick = runtimeState.currentTick;
        TickProcessed?.Invoke(processedTick);
        runtimeState.currentTick++;
    }
}
