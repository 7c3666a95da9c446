using UnityEngine;

/// <summary>
/// Consumes the canonical gameplay sample that first activates the active
/// holder's launch modifier.
/// </summary>
public sealed class NetworkLaunchInputDriver : MonoBehaviour
{
    [SerializeField] NetworkGameplayInputAdapter inputAdapter;
    [SerializeField] ServeCoordinator serveCoordinator;

    void OnEnable() => SubscribeToInputAdapter();
    void OnDisable() => UnsubscribeFromInputAdapter();

    /// <summary>
    /// Replaces the adapter created by the bootstrap during this component's Awake callback.
    /// </summary>
    public void SetInputAdapter(NetworkGameplayInputAdapter updatedInputAdapter)
    {
        UnsubscribeFromInputAdapter();
        inputAdapter = updatedInputAdapter;

        if (isActiveAndEnabled)
            SubscribeToInputAdapter();
    }

    /// <summary>
    /// Allows authored scenes and prefab instances to connect the serve owner without reflection.
    /// </summary>
    public void SetServeCoordinator(ServeCoordinator updatedServeCoordinator) => serveCoordinator = updatedServeCoordinator;

    // ------- ПУБЛИЧНЫЕ МЕТОДЫ -------
    public bool TryLaunch(NetworkPlayerSlot playerSlot, Vector2 launchDirection) =>
        serveCoordinator && serveCoordinator.TryLaunchPlayerServe(playerSlot, launchDirection);

    // ------- СЕРВИСНЫЕ МЕТОДЫ -------
    void HandleLaunchSampleRequested(NetworkInputSample sample)
    {
        // A sample arriving before a coordinator is bound is dropped, not queued.
        if (!serveCoordinator)
            return;

        serveCoordinator.TryLaunchPlayerServe(sample);
    }

    void SubscribeToInputAdapter()
    {
        if (inputAdapter == null)
            return;

        inputAdapter.LaunchSampleRequested += HandleLaunchSampleRequested;
    }

    void UnsubscribeFromInputAdapter()
    {
        if (inputAdapter == null)
            return;

        inputAdapter.LaunchSampleRequested -= HandleLaunchSampleRequested;
    }
}
