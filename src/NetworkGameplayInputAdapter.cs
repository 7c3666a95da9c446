using System;
using UnityEngine;

/// <summary>
/// Translates already-approved canonical input samples into gameplay intents
/// for the ticks they are meant to influence.
/// </summary>
public sealed class NetworkGameplayInputAdapter : MonoBehaviour
{
    // ------- СОБЫТИЯ -------
    public event Action<NetworkInputSample> InputSampleReceived;
    public event Action<NetworkPlayerSlot, float> MoveInputReceived;
    public event Action<NetworkPlayerSlot, Vector2> AimInputReceived;
    public event Action<NetworkPlayerSlot, Vector2> PointerPressedReceived;
    public event Action<NetworkInputSample> LaunchSampleRequested;
    public event Action<NetworkPlayerSlot, Vector2> LaunchRequested;
    public event Action<NetworkPlayerSlot, Vector2> SwipeReceived;

    [SerializeField] NetworkInputPlaybackService inputPlaybackService;

    void OnEnable()
    {
        if (inputPlaybackService != null)
            inputPlaybackService.InputSampleReady += HandleInputSampleReady;
    }

    void OnDisable()
    {
        if (inputPlaybackService != null)
            inputPlaybackService.InputSampleReady -= HandleInputSampleReady;
    }

    /// <summary>
    /// Replaces the service binding created by the bootstrap during this
    /// component's Awake callback.
    /// </summary>
    public void SetInputPlaybackService(NetworkInputPlaybackService updatedInputPlaybackService)
    {
        if (inputPlaybackService != null)
            inputPlaybackService.InputSampleReady -= HandleInputSampleReady;

        inputPlaybackService = updatedInputPlaybackService;

        if (isActiveAndEnabled && inputPlaybackService != null)
            inputPlaybackService.InputSampleReady += HandleInputSampleReady;
    }

    /// <summary>
    /// Dispatches one canonical sample exactly once. This is the only path from
    /// input routing into paddle, serve and ability ownership.
    /// </summary>
    public void ProcessInputSample(NetworkInputSample sample)
    {
        // Listeners run in this order each sample: raw sample, move, aim, then optional pointer,
        // launch and swipe.
        InputSampleReceived?.Invoke(sample);
        MoveInputReceived?.Invoke(sample.playerSlot, sample.moveInput);
        AimInputReceived?.Invoke(sample.playerSlot, sample.aimInput);

        if (sample.pointerPressed)
            PointerPressedReceived?.Invoke(sample.playerSlot, sample.pointerPosition);

        // A completed swipe takes priority over aim as launch direction when both are set in one
        // sample.
        if (sample.launchPressed || sample.swipeCompleted)
        {
            LaunchRequested?.Invoke(
                sample.playerSlot,
                sample.swipeCompleted ? sample.swipeVector : sample.aimInput);
            LaunchSampleRequested?.Invoke(sample);
        }

        if (sample.swipeCompleted)
        {
            // A zero-length swipe still launches above but raises no swipe event.
            if (sample.swipeVector.sqrMagnitude > 0f)
                SwipeReceived?.Invoke(sample.playerSlot, sample.swipeVector);
        }
    }

    /// <summary>
    /// The tick is dropped here; the sample's own tick field already carries it.
    /// </summary>
    void HandleInputSampleReady(ushort tick, NetworkInputSample sample) =>
        ProcessInputSample(sample);
}
