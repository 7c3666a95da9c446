/*
 * Keeps a set of ability indicators in step with the current session configuration and the latest
 * gameplay snapshots. On enable, and whenever the session config changes, PushDependencies shows
 * or hides the indicators, assigns each one the ability kind configured for its slot, and sets its
 * icon and whether it may be activated locally. Each snapshot event then goes through
 * ApplySnapshot, which finds each indicator's ability by slot and kind and pushes that state, or a
 * missing state, to the view. Dependencies can be swapped at runtime through SetDependencies,
 * which unhooks from the old services before hooking into the new ones.
 */
using UnityEngine;

/// <summary>
/// Binds ability indicators to authoritative gameplay snapshots and configured local ownership.
/// </summary>
[DisallowMultipleComponent]
public sealed class WardenAbilityHudController : MonoBehaviour
{
    [SerializeField] private NetworkSnapshotService snapshotService;
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private LocalInputRouter localInputRouter;
    [SerializeField] private WardenAbilityIndicatorView[] indicators;
    [SerializeField] private WardenAbilityIconLibrary iconLibrary;

    private void OnEnable()
    {
        // Subscriptions and indicator configuration come first, so the snapshot applied below uses
        // each indicator's configured ability kind and current rules instead of leaving the HUD
        // empty until the next snapshot event.
        SubscribeSnapshotService();
        SubscribeSessionController();
        PushDependencies();

        if (snapshotService)
        {
            ApplySnapshot(snapshotService.LatestSnapshot);
        }
    }

    private void OnDisable()
    {
        UnsubscribeSnapshotService();
        UnsubscribeSessionController();
    }

    /// <summary>
    /// Unsubscribing before the fields are replaced removes the handlers from the old services;
    /// otherwise those services would keep calling into this component after the swap.
    /// </summary>
    public void SetDependencies(
        NetworkSnapshotService updatedSnapshotService,
        NetworkSessionController updatedSessionController,
        LocalInputRouter updatedLocalInputRouter)
    {
        UnsubscribeSnapshotService();
        UnsubscribeSessionController();

        snapshotService = updatedSnapshotService;
        sessionController = updatedSessionController;
        localInputRouter = updatedLocalInputRouter;

        SubscribeSnapshotService();
        SubscribeSessionController();
        PushDependencies();
    }

    private void SubscribeSnapshotService()
    {
        // Unity's bool conversion treats both unassigned and destroyed services as false, so a
        // missing service is skipped silently.
        if (!snapshotService)
        {
            return;
        }

        snapshotService.SnapshotBuilt += HandleSnapshotBuilt;
        snapshotService.SnapshotApplied += HandleSnapshotApplied;
    }

    private void UnsubscribeSnapshotService()
    {
        if (!snapshotService)
        {
            return;
        }

        snapshotService.SnapshotBuilt -= HandleSnapshotBuilt;
        snapshotService.SnapshotApplied -= HandleSnapshotApplied;
    }

    private void SubscribeSessionController()
    {
        if (!sessionController)
        {
            return;
        }

        sessionController.SessionConfigChanged += HandleSessionConfigChanged;
    }

    private void UnsubscribeSessionController()
    {
        if (!sessionController)
        {
            return;
        }

        sessionController.SessionConfigChanged -= HandleSessionConfigChanged;
    }

    /// <summary>
    /// PushDependencies must run before the snapshot is reapplied, because ApplySnapshot looks
    /// abilities up by each indicator's AbilityKind, which a new config may change.
    /// </summary>
    private void HandleSessionConfigChanged(NetworkSessionConfig config)
    {
        PushDependencies();

        if (snapshotService)
        {
            ApplySnapshot(snapshotService.LatestSnapshot);
        }
    }

    private void HandleSnapshotBuilt(NetworkSnapshot snapshot)
    {
        ApplySnapshot(snapshot);
    }

    private void HandleSnapshotApplied(NetworkSnapshot snapshot)
    {
        ApplySnapshot(snapshot);
    }

    private void ApplySnapshot(NetworkSnapshot snapshot)
    {
        // On a Tutorial board the indicators are hidden and no snapshot is applied to them.
        if (indicators == null || !ShouldShowIndicators())
        {
            return;
        }

        // Rules are resolved once per snapshot and shared by every indicator.
        DataSessionRules rules = ResolveRules();
        foreach (WardenAbilityIndicatorView indicator in indicators)
        {
            if (!indicator)
            {
                continue;
            }

            if (WardenAbilityPresentationUtility.TryFindAbility(
                snapshot,
                indicator.PlayerSlot,
                indicator.AbilityKind,
                out NetworkWardenAbilityState abilityState))
            {
                indicator.ApplySnapshot(abilityState, rules);
            }
            else
            {
                // An indicator whose slot and kind have no entry in the snapshot is drawn as empty
                // and inactive rather than keeping its last state.
                indicator.ApplyMissingState();
            }
        }
    }

    private DataSessionRules ResolveRules()
    {
        // Without a session controller, a locally created default config supplies the rules, so
        // the HUD still works when no controller is assigned.
        return WardenAbilityPresentationUtility.CreateRules(
            sessionController ? sessionController.SessionConfig : NetworkSessionConfig.CreateLocalDefault());
    }

    private void PushDependencies()
    {
        if (indicators == null)
        {
            return;
        }

        NetworkSessionConfig config = sessionController
            ? sessionController.SessionConfig
            : NetworkSessionConfig.CreateLocalDefault();
        bool showIndicators = config.boardType != BoardType.Tutorial;

        foreach (WardenAbilityIndicatorView indicator in indicators)
        {
            if (!indicator)
            {
                continue;
            }

            // Indicators on a Tutorial board are deactivated and skip all further configuration.
            indicator.gameObject.SetActive(showIndicators);
            if (!showIndicators)
            {
                continue;
            }

            WardenAbilityKind expectedAbilityKind = ResolveAbilityKind(indicator.PlayerSlot, config);
            // Configure is called only when the kind actually differs, because it clears the
            // indicator's stored state and redraws it as missing.
            if (indicator.AbilityKind != expectedAbilityKind)
            {
                indicator.Configure(indicator.PlayerSlot, expectedAbilityKind);
            }

            indicator.SetDependencies(localInputRouter);
            // A null icon from ResolveIcon leaves the indicator's current sprite in place, because
            // SetIconSprite ignores null.
            indicator.SetIconSprite(ResolveIcon(expectedAbilityKind));
            indicator.SetLocalActivationAllowed(ResolveLocalActivationAllowed(indicator.PlayerSlot, expectedAbilityKind));
        }
    }

    private bool ShouldShowIndicators()
    {
        NetworkSessionConfig config = sessionController
            ? sessionController.SessionConfig
            : NetworkSessionConfig.CreateLocalDefault();

        return config.boardType != BoardType.Tutorial;
    }

    private static WardenAbilityKind ResolveAbilityKind(PlayerSlot playerSlot, NetworkSessionConfig config)
    {
        // Every slot other than Top takes the bottom player's configured kind.
        return playerSlot == PlayerSlot.Top
            ? config.topManualAbilityKind
            : config.bottomManualAbilityKind;
    }

    private Sprite ResolveIcon(WardenAbilityKind abilityKind)
    {
        // Returns null when no icon library is assigned.
        return iconLibrary ? iconLibrary.ResolveIcon(abilityKind) : null;
    }

    private bool ResolveLocalActivationAllowed(PlayerSlot playerSlot, WardenAbilityKind abilityKind)
    {
        // None and Equaliser are never locally activatable, whatever the player mode.
        if (abilityKind == WardenAbilityKind.None || abilityKind == WardenAbilityKind.Equaliser)
        {
            return false;
        }

        NetworkSessionConfig config = sessionController
            ? sessionController.SessionConfig
            : NetworkSessionConfig.CreateLocalDefault();

        // In LocalPvP both slots may activate; in OnlinePvP only the slot equal to
        // config.localPlayerSlot may; in any other mode only Bottom may. For example, with
        // OnlinePvP and localPlayerSlot Top, only the Top indicator is allowed.
        return config.playerMode switch
        {
            PlayerMode.LocalPvP => true,
            PlayerMode.OnlinePvP => config.localPlayerSlot == WardenAbilityPresentationUtility.ToNetworkPlayerSlot(playerSlot),
            _ => playerSlot == PlayerSlot.Bottom
        };
    }
}
