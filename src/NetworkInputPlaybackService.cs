using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays newly approved per-tick input samples for the current simulation tick.
/// </summary>
public sealed class NetworkInputPlaybackService : MonoBehaviour
{
    // ------- СОБЫТИЯ -------
    public event Action<ushort, NetworkInputSample> InputSampleReady;

    [SerializeField] NetworkLocalLoop localLoop;

    void OnEnable()
    {
        if (localLoop != null)
            localLoop.InputSamplesReady += HandleInputSamplesReady;
    }

    void OnDisable()
    {
        if (localLoop != null)
            localLoop.InputSamplesReady -= HandleInputSamplesReady;
    }


    /// <summary>
    /// Replaces the service binding created by the bootstrap during this
    /// component's Awake callback.
    /// </summary>
    public void SetLocalLoop(NetworkLocalLoop updatedLocalLoop)
    {
        if (localLoop != null)
            localLoop.InputSamplesReady -= HandleInputSamplesReady;

        localLoop = updatedLocalLoop;

        if (isActiveAndEnabled && localLoop != null)
            localLoop.InputSamplesReady += HandleInputSamplesReady;
    }

    // ------- СЕРВИСНЫЕ МЕТОДЫ -------
    void PlaySamples(
        ushort tick,
        IReadOnlyList<NetworkInputSample> samples)
    {
        if (samples == null)
            return;

        foreach (NetworkInputSample sample in samples)
        {
            // The sample is a copy, so stamping the playback tick leaves the caller's list
            // unchanged.
            NetworkInputSample playbackSample = sample;
            // Each sample is restamped with the tick being played, whatever tick it was recorded
            // with.
            playbackSample.tick = tick;
            InputSampleReady?.Invoke(tick, playbackSample);
        }
    }

      // ---------- СОБЫТИЯ ----------
    void HandleInputSamplesReady(ushort tick, IReadOnlyList<NetworkInputSample> samples) =>
        PlaySamples(tick, samples);
}
