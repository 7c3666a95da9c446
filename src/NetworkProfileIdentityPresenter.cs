/*
 * Finds the session controller on this object or its parents in Awake, OnEnable and OnValidate,
 * and subscribes to its config event while enabled. Each refresh reads the current config, picks
 * the identity for the local slot and for the opposite slot, and hands them to the bottom and top
 * views.
 */
using UnityEngine;

/// <summary>
/// Applies the local and remote player identities to the bottom/top profile
/// panels whenever the network session config changes.
/// </summary>
[DisallowMultipleComponent]
public sealed class NetworkProfileIdentityPresenter : MonoBehaviour
{
    /// <summary>
    /// Overwritten with whatever ComponentResolver returns each time ResolveReferences runs. The
    /// Inspector value is passed in as the fallback.
    /// </summary>
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private ProfileIdentityView bottomIdentityView;
    [SerializeField] private ProfileIdentityView topIdentityView;

    private void Awake()
    {
        ResolveReferences();
        RefreshIdentities();
    }

    private void OnEnable()
    {
        // Resolved again before subscribing, so the handler goes onto the controller OnDisable
        // later unsubscribes from.
        ResolveReferences();
        if (sessionController)
        {
            sessionController.SessionConfigChanged += HandleSessionConfigChanged;
        }

        RefreshIdentities();
    }

    private void OnDisable()
    {
        if (sessionController)
        {
            sessionController.SessionConfigChanged -= HandleSessionConfigChanged;
        }
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    private void RefreshIdentities()
    {
        if (!sessionController)
        {
            return;
        }

        NetworkSessionConfig config = sessionController.SessionConfig;
        // A local slot other than Bottom or Top maps the remote slot to None, and ResolveIdentity
        // returns default for both.
        NetworkPlayerSlot localSlot = config.localPlayerSlot;
        NetworkPlayerIdentity localIdentity = ResolveIdentity(config, localSlot);
        NetworkPlayerIdentity remoteIdentity = ResolveIdentity(config, ResolveRemoteSlot(localSlot));

        ApplyIdentity(bottomIdentityView, localIdentity);
        ApplyIdentity(topIdentityView, remoteIdentity);
    }

    private static void ApplyIdentity(ProfileIdentityView view, NetworkPlayerIdentity identity)
    {
        if (!view)
        {
            return;
        }

        // Clearing stops an unassigned slot from keeping the previous player's profile on screen.
        if (!identity.IsAssigned)
        {
            view.Clear();
            return;
        }

        view.ApplyProfile(identity.profile, identity.playerId);
    }

    private static NetworkPlayerIdentity ResolveIdentity(NetworkSessionConfig config, NetworkPlayerSlot playerSlot)
    {
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Bottom:
                return config.BottomPlayerIdentity;

            case NetworkPlayerSlot.Top:
                return config.TopPlayerIdentity;

            default:
                return default;
        }
    }

    private static NetworkPlayerSlot ResolveRemoteSlot(NetworkPlayerSlot localSlot)
    {
        switch (localSlot)
        {
            case NetworkPlayerSlot.Bottom:
                return NetworkPlayerSlot.Top;
            case NetworkPlayerSlot.Top:
                return NetworkPlayerSlot.Bottom;
            default:
                return NetworkPlayerSlot.None;
        }
    }

    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
    }

    /// <summary>
    /// The config argument is ignored; RefreshIdentities reads the current config from the
    /// controller.
    /// </summary>
    private void HandleSessionConfigChanged(NetworkSessionConfig config)
    {
        RefreshIdentities();
    }
}
