/*
 * Builds and wires the match's runtime actors and battle visuals around a shared IxleTorManager.
 * EnsureRuntimeActors replaces missing or prefab-asset references with fresh scene instances and
 * registers them back on the manager. It then activates and initialises the paddles for one of two
 * opponent setups: a top human paddle or an AI paddle. PrepareLocalMatch pushes match settings and
 * cosmetic loadouts into the session controller, and ConfigureLocalNetworkSimulation hands the
 * active actors to the local network bootstrap. Visual libraries are loaded lazily and reapplied
 * whenever the subscribed session controller reports a config change, and ReleaseBattleVisuals
 * clears those visuals and drops the cached libraries and material caches.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class RuntimeCompositionCoordinator : MonoBehaviour
{
    /// <summary>
    /// These dependencies can be assigned in the Inspector or replaced at runtime through
    /// SetDependencies.
    /// </summary>
    [SerializeField] private IxleTorManager ixleTorManager;
    [SerializeField] private MatchPresentationCoordinator presentationCoordinator;
    [SerializeField] private BallLifecycleCoordinator ballLifecycleCoordinator;
    [SerializeField] private ServeCoordinator serveCoordinator;
    /// <summary>
    /// If left unassigned, ApplyFieldVisuals finds this in the scene on first use, and
    /// ReleaseBattleVisuals keeps the reference.
    /// </summary>
    [SerializeField] private FieldVisualController fieldVisualController;
    /// <summary>
    /// The visual libraries are fetched from VisualAssetService on first use and cached here;
    /// ReleaseBattleVisuals nulls them so the next apply fetches them again.
    /// </summary>
    private WardenPaddleVisualLibrary wardenVisualLibrary;
    private BrickVisualLibrary brickVisualLibrary;
    private BreakerVisualLibrary breakerVisualLibrary;
    private FieldVisualLibrary fieldVisualLibrary;
    private FalloutVisualLibrary falloutVisualLibrary;
    /// <summary>
    /// This is the controller whose SessionConfigChanged event currently has
    /// HandleSessionConfigChanged attached, tracked so the handler is removed from the same
    /// instance it was added to.
    /// </summary>
    private NetworkSessionController subscribedSessionController;

    /// <summary>
    /// Detaches from the session. The subscription comes back only through a later SetDependencies
    /// or EnsureRuntimeActors call, since both run EnsureSessionSubscription.
    /// </summary>
    private void OnDisable()
    {
        if (subscribedSessionController)
        {
            subscribedSessionController.SessionConfigChanged -= HandleSessionConfigChanged;
        }

        subscribedSessionController = null;
    }

    /// <summary>
    /// Swaps the collaborators handed to balls, then moves the config-change handler onto the new
    /// manager's session controller if that controller differs.
    /// </summary>
    public void SetDependencies(
        IxleTorManager manager,
        MatchPresentationCoordinator updatedPresentationCoordinator,
        BallLifecycleCoordinator updatedBallLifecycleCoordinator,
        ServeCoordinator updatedServeCoordinator)
    {
        ixleTorManager = manager;
        presentationCoordinator = updatedPresentationCoordinator;
        ballLifecycleCoordinator = updatedBallLifecycleCoordinator;
        serveCoordinator = updatedServeCoordinator;
        EnsureSessionSubscription();
    }

    /// <summary>
    /// Returns true only when at least one actor was instantiated on this call, and false for a
    /// missing manager. The early exits below still report any instances created, but they leave
    /// some or all paddles uninitialised.
    /// </summary>
    public bool EnsureRuntimeActors()
    {
        if (!ixleTorManager)
        {
            return false;
        }

        var primaryBall = ixleTorManager.PrimaryBall;
        var secondaryBall = ixleTorManager.SecondaryBall;
        var bottomPaddle = ixleTorManager.BottomPlayerPaddle;
        var topPaddle = ixleTorManager.TopPlayerPaddle;
        var aiPaddle = ixleTorManager.AiPaddle;
        var changesMade = false;

        // Any reference that is destroyed or points at a prefab asset instead of a scene object
        // becomes null, so the checks below spawn a scene instance in its place.
        SanitizeRuntimeReferences(ref primaryBall, ref secondaryBall, ref bottomPaddle, ref topPaddle, ref aiPaddle);

        // The new ball is parented under this component's transform and gets its services
        // immediately after creation.
        if (!primaryBall && ixleTorManager.BallPrefab)
        {
            primaryBall = Instantiate(ixleTorManager.BallPrefab, transform);
            primaryBall.name = ixleTorManager.BallPrefab.name;
            primaryBall.SetRuntimeServices(ixleTorManager, presentationCoordinator, ballLifecycleCoordinator, serveCoordinator);
            changesMade = true;
        }

        // A second ball is spawned only in DualBall mode; an existing one is kept in other modes
        // and deactivated further down.
        if (ixleTorManager.GameType == GameType.DualBall && !secondaryBall && ixleTorManager.BallPrefab)
        {
            secondaryBall = Instantiate(ixleTorManager.BallPrefab, transform);
            secondaryBall.name = ixleTorManager.BallPrefab.name + " AI";
            secondaryBall.SetRuntimeServices(ixleTorManager, presentationCoordinator, ballLifecycleCoordinator, serveCoordinator);
            changesMade = true;
        }

        // Spawning needs both the prefab and a spawn point. Without either, the slot stays null
        // and the method returns before activating anything.
        if (!bottomPaddle && ixleTorManager.PlayerPaddlePrefab && ixleTorManager.PlayerSpawnPoint)
        {
            var paddleInstance = Instantiate(
                ixleTorManager.PlayerPaddlePrefab,
                ixleTorManager.PlayerSpawnPoint.position,
                ixleTorManager.PlayerSpawnPoint.rotation,
                transform);
            paddleInstance.name = ixleTorManager.PlayerPaddlePrefab.name;
            // If the prefab has no PlayerPaddle component this stays null, yet changesMade is
            // still set.
            bottomPaddle = paddleInstance.GetComponent<PlayerPaddle>();
            changesMade = true;
        }

        // The top paddle reuses the player prefab but spawns at the AI spawn point. The AI paddle
        // shares that point, and only one of the two is left active below.
        if (!topPaddle && ixleTorManager.PlayerPaddlePrefab && ixleTorManager.AiSpawnPoint)
        {
            var paddleInstance = Instantiate(
                ixleTorManager.PlayerPaddlePrefab,
                ixleTorManager.AiSpawnPoint.position,
                ixleTorManager.AiSpawnPoint.rotation,
                transform);
            paddleInstance.name = ixleTorManager.PlayerPaddlePrefab.name + " Top";
            topPaddle = paddleInstance.GetComponent<PlayerPaddle>();
            changesMade = true;
        }

        if (!aiPaddle && ixleTorManager.AiPaddlePrefab && ixleTorManager.AiSpawnPoint)
        {
            var aiInstance = Instantiate(
                ixleTorManager.AiPaddlePrefab,
                ixleTorManager.AiSpawnPoint.position,
                ixleTorManager.AiSpawnPoint.rotation,
                transform);
            aiInstance.name = ixleTorManager.AiPaddlePrefab.name;
            aiPaddle = aiInstance.GetComponent<AIPaddle>();
            changesMade = true;
        }

        // Services are reapplied to every surviving ball, including ones found in the scene, so
        // each ball uses the collaborators last given to SetDependencies.
        primaryBall?.SetRuntimeServices(ixleTorManager, presentationCoordinator, ballLifecycleCoordinator, serveCoordinator);
        secondaryBall?.SetRuntimeServices(ixleTorManager, presentationCoordinator, ballLifecycleCoordinator, serveCoordinator);

        // Registering actors, subscribing and applying visuals all happen before the guard below,
        // so even a partial set is recorded and skinned.
        ixleTorManager.SetRuntimeActors(primaryBall, secondaryBall, bottomPaddle, topPaddle, aiPaddle);
        EnsureSessionSubscription();
        ApplyBattleVisuals();

        // Without the primary ball or the bottom paddle, nothing is activated or initialised.
        if (!primaryBall || !bottomPaddle)
        {
            return changesMade;
        }

        primaryBall.gameObject.SetActive(true);
        // The bottom side is always Blue, and ConfigurePaddleSide also mirrors the ball reset
        // point to this side.
        ConfigurePaddleSide(bottomPaddle, BrickFaction.Blue, PlayerSlot.Bottom);

        if (secondaryBall)
        {
            // Outside DualBall the ball is kept but hidden. Because the reference stays non-null,
            // a later DualBall call reactivates it instead of spawning another.
            secondaryBall.gameObject.SetActive(ixleTorManager.GameType == GameType.DualBall);
        }

        // The two opponent setups exclude each other: either a top PlayerPaddle with the AI paddle
        // switched off, or the AI paddle with the top paddle switched off.
        if (ixleTorManager.UsesTopPlayerPaddleRuntime)
        {
            if (!topPaddle)
            {
                return changesMade;
            }

            ConfigurePaddleSide(topPaddle, BrickFaction.Red, PlayerSlot.Top);
            topPaddle.gameObject.SetActive(true);

            // Only a locally controlled top human gets an input context; in every other case
            // Deinit is called on the top paddle.
            if (ixleTorManager.UsesLocalTopHumanInputRuntime)
            {
                topPaddle.Init(ResolveTopPlayerInput());
            }
            else
            {
                topPaddle.Deinit();
            }

            if (aiPaddle)
            {
                aiPaddle.Deinit();
                aiPaddle.gameObject.SetActive(false);
            }
        }
        else
        {
            if (!aiPaddle)
            {
                return changesMade;
            }

            aiPaddle.gameObject.SetActive(true);
            // The AI tracks the secondary ball in DualBall and the primary ball otherwise.
            aiPaddle.Init(ixleTorManager.GameType == GameType.DualBall ? secondaryBall : primaryBall, ixleTorManager);

            if (topPaddle)
            {
                topPaddle.Deinit();
                topPaddle.gameObject.SetActive(false);
            }
        }

        // This is reached only after the opponent side is set up; the early returns above skip
        // bottom paddle initialisation.
        bottomPaddle.Init(ResolveBottomPlayerInput());
        return changesMade;
    }

    /// <summary>
    /// Pushes the manager's mode, game type and board into the session config, with a player count
    /// of 1 for PvAI and 2 for every other mode, then sends the cosmetic loadouts. Returns false
    /// only when the manager or its session controller is missing.
    /// </summary>
    public bool PrepareLocalMatch()
    {
        if (!ixleTorManager || !ixleTorManager.SessionController)
        {
            return false;
        }

        ixleTorManager.SessionController.UpdateMatchConfig(
            ixleTorManager.PlayerMode,
            ixleTorManager.GameType,
            ixleTorManager.BoardType,
            ixleTorManager.PlayerMode == PlayerMode.PvAI ? (byte)1 : (byte)2);
        ConfigureLocalNetworkLoadout();

        // With simulation on, the bootstrap's objects are left for ConfigureLocalNetworkSimulation
        // to set; otherwise any runtime objects the bootstrap holds are reset.
        if (ixleTorManager.UseLocalNetworkSimulation)
        {
            return true;
        }

        ixleTorManager.LocalNetworkBootstrap?.ResetRuntimeObjects();

        return true;
    }

    /// <summary>
    /// With simulation off, it resets the bootstrap's objects and returns true without configuring
    /// anything. It returns false when the bootstrap is missing or the simulation cannot be set up.
    /// </summary>
    public bool ConfigureLocalNetworkSimulation()
    {
        if (!ixleTorManager)
        {
            return false;
        }

        if (!ixleTorManager.UseLocalNetworkSimulation)
        {
            ixleTorManager.LocalNetworkBootstrap?.ResetRuntimeObjects();

            return true;
        }

        if (!ixleTorManager.LocalNetworkBootstrap)
        {
            Debug.LogError("Data-only matches require a local network bootstrap.", this);
            return false;
        }

        // The primary ball is included whenever it exists, while the secondary ball and the
        // paddles must also be active. Those active flags are the ones EnsureRuntimeActors sets,
        // so it needs to run first for the intended set to be collected.
        var balls = new List<Ball>();
        if (ixleTorManager.PrimaryBall)
        {
            balls.Add(ixleTorManager.PrimaryBall);
        }

        if (ixleTorManager.SecondaryBall && ixleTorManager.SecondaryBall.gameObject.activeSelf)
        {
            balls.Add(ixleTorManager.SecondaryBall);
        }

        var paddles = new List<Paddle>();
        if (ixleTorManager.BottomPlayerPaddle && ixleTorManager.BottomPlayerPaddle.gameObject.activeSelf)
        {
            paddles.Add(ixleTorManager.BottomPlayerPaddle);
        }

        if (ixleTorManager.TopPlayerPaddle && ixleTorManager.TopPlayerPaddle.gameObject.activeSelf)
        {
            paddles.Add(ixleTorManager.TopPlayerPaddle);
        }

        if (ixleTorManager.AiPaddle && ixleTorManager.AiPaddle.gameObject.activeSelf)
        {
            paddles.Add(ixleTorManager.AiPaddle);
        }

        // Destroyed entries in the authored brick list are skipped, so the bootstrap receives only
        // live bricks.
        var bricks = new List<Brick>();
        if (ixleTorManager.BrickGrid)
        {
            foreach (var brick in ixleTorManager.BrickGrid.AuthoredBricks)
            {
                if (brick)
                {
                    bricks.Add(brick);
                }
            }
        }

        ixleTorManager.LocalNetworkBootstrap.SetRuntimeObjects(
            balls.ToArray(),
            paddles.ToArray(),
            bricks.ToArray());
        // The top player paddle is passed only when the top human runtime is in use; the AI setup
        // passes null.
        ixleTorManager.LocalNetworkBootstrap.SetPlayerPaddles(
            ixleTorManager.BottomPlayerPaddle,
            ixleTorManager.UsesTopPlayerPaddleRuntime ? ixleTorManager.TopPlayerPaddle : null);
        // Services are wired after the objects and player paddles are registered, and the
        // authoritative simulation is configured last.
        ixleTorManager.LocalNetworkBootstrap.WireServices();
        if (!ixleTorManager.LocalNetworkBootstrap.ConfigureAuthoritativeSimulation())
        {
            Debug.LogError("The match could not configure its data-only simulation.", this);
            return false;
        }

        // An authority whose configuration succeeded but did not switch to data-only simulation is
        // still rejected.
        if (ixleTorManager.SessionController.IsAuthority &&
            !ixleTorManager.LocalNetworkBootstrap.IsUsingDataOnlySimulation)
        {
            Debug.LogError("Authoritative non-tutorial matches must use data-only simulation.", this);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns null when the manager or its input router is missing. A predicted online slot always
    /// reads from the router; otherwise, local network simulation yields null and plain local play
    /// reads from the router.
    /// </summary>
    public PlayerInputContext ResolveBottomPlayerInput()
    {
        if (!ixleTorManager)
        {
            return null;
        }

        if (ixleTorManager.ShouldUsePredictedOnlineInputForSlot(NetworkPlayerSlot.Bottom))
        {
            return ixleTorManager.LocalInputRouter
                ? ixleTorManager.LocalInputRouter.BottomPlayerInput
                : null;
        }

        return ixleTorManager.UseLocalNetworkSimulation
            ? null
            : ixleTorManager.LocalInputRouter
                ? ixleTorManager.LocalInputRouter.BottomPlayerInput
                : null;
    }

    /// <summary>
    /// Follows the same rules as ResolveBottomPlayerInput, applied to the top slot and the router's
    /// top input.
    /// </summary>
    public PlayerInputContext ResolveTopPlayerInput()
    {
        if (!ixleTorManager)
        {
            return null;
        }

        if (ixleTorManager.ShouldUsePredictedOnlineInputForSlot(NetworkPlayerSlot.Top))
        {
            return ixleTorManager.LocalInputRouter
                ? ixleTorManager.LocalInputRouter.TopPlayerInput
                : null;
        }

        return ixleTorManager.UseLocalNetworkSimulation
            ? null
            : ixleTorManager.LocalInputRouter
                ? ixleTorManager.LocalInputRouter.TopPlayerInput
                : null;
    }

    /// <summary>
    /// Nulls each reference that fails IsSceneInstance, which covers destroyed objects and prefab
    /// assets alike.
    /// </summary>
    private void SanitizeRuntimeReferences(
        ref Ball primaryBall,
        ref Ball secondaryBall,
        ref PlayerPaddle bottomPaddle,
        ref PlayerPaddle topPaddle,
        ref AIPaddle aiPaddle)
    {
        if (!IsSceneInstance(primaryBall))
        {
            primaryBall = null;
        }

        if (!IsSceneInstance(bottomPaddle))
        {
            bottomPaddle = null;
        }

        if (!IsSceneInstance(topPaddle))
        {
            topPaddle = null;
        }

        if (!IsSceneInstance(aiPaddle))
        {
            aiPaddle = null;
        }

        if (!IsSceneInstance(secondaryBall))
        {
            secondaryBall = null;
        }
    }

    /// <summary>
    /// Unity's overloaded bool check treats destroyed components as false, and a prefab asset's
    /// GameObject has no valid scene, so only live scene objects pass.
    /// </summary>
    private static bool IsSceneInstance(Component component)
    {
        return component && component.gameObject.scene.IsValid();
    }

    /// <summary>
    /// Does nothing, including setting the faction, when the paddle or its ball reset transform is
    /// missing.
    /// </summary>
    private static void ConfigurePaddleSide(Paddle paddle, BrickFaction faction, PlayerSlot playerSlot)
    {
        if (!paddle || !paddle.BallResetTransform)
        {
            return;
        }

        paddle.SetFaction(faction);

        var localPosition = paddle.BallResetTransform.localPosition;
        // The sign of the reset point's local y picks the side: Top forces it negative and Bottom
        // forces it positive, keeping the magnitude. For example, y = 0.8 becomes -0.8 on Top, and
        // y = -0.8 becomes 0.8 on Bottom.
        localPosition.y = playerSlot == PlayerSlot.Top ? -Mathf.Abs(localPosition.y) : Mathf.Abs(localPosition.y);
        paddle.SetBallResetLocalPosition(localPosition);
    }

    /// <summary>
    /// Builds local and opponent cosmetic loadouts from saved preferences and sends them, with the
    /// ability kinds, to the session controller. Tutorial boards take the default-only path
    /// instead.
    /// </summary>
    private void ConfigureLocalNetworkLoadout()
    {
        if (!ixleTorManager.SessionController)
        {
            return;
        }

        if (ixleTorManager.BoardType == BoardType.Tutorial)
        {
            ConfigureTutorialLoadout();
            return;
        }

        var localLoadout = PlayerLoadoutPrefs.Load();
        var localWardenId = localLoadout.WardenId;
        // PvAI picks a random warden for the AI, and every other mode gives the opponent the local
        // warden id.
        var opponentWardenId = ixleTorManager.PlayerMode == PlayerMode.PvAI
            ? SelectLocalAiWardenId(ixleTorManager.BoardType)
            : ixleTorManager.PlayerMode == PlayerMode.LocalPvP
                ? localLoadout.WardenId
                : localLoadout.WardenId;
        var localAbilityKind = ResolveWardenAbilityKind(localWardenId);
        // LocalPvP reuses the local ability kind; other modes derive the kind from the opponent's
        // warden id.
        var opponentAbilityKind = ixleTorManager.PlayerMode == PlayerMode.LocalPvP
            ? localAbilityKind
            : ResolveWardenAbilityKind(opponentWardenId);
        var localWardenVisuals = new WardenVisualLoadout(localLoadout.WardenId, localLoadout.WardenSkinId);
        // Opponent skins are "default" except in LocalPvP, where both sides share the local
        // player's saved skins. Bricks, breakers and fallout follow the same pattern below.
        var opponentWardenVisuals = new WardenVisualLoadout(
            opponentWardenId,
            ixleTorManager.PlayerMode == PlayerMode.LocalPvP ? localLoadout.WardenSkinId : "default");
        var localBrickVisuals = new BrickVisualLoadout(localLoadout.BrickSkinId);
        var opponentBrickVisuals = new BrickVisualLoadout(
            ixleTorManager.PlayerMode == PlayerMode.LocalPvP ? localLoadout.BrickSkinId : "default");
        var localBreakerVisuals = new BreakerVisualLoadout(localLoadout.BreakerSkinId);
        var opponentBreakerVisuals = new BreakerVisualLoadout(
            ixleTorManager.PlayerMode == PlayerMode.LocalPvP ? localLoadout.BreakerSkinId : "default");
        var localFalloutVisuals = new FalloutVisualLoadout(localLoadout.FalloutSkinId);
        var opponentFalloutVisuals = new FalloutVisualLoadout(
            ixleTorManager.PlayerMode == PlayerMode.LocalPvP ? localLoadout.FalloutSkinId : "default");
        // Field skins are keyed on the local slot instead. With the local player at Bottom in
        // PvAI, the local loadout gets the saved skin and the opponent gets "default". With the
        // local player at Top, the local loadout gets "default" and the opponent gets the saved
        // skin. With the local player at Bottom in LocalPvP, both get the saved skin.
        var localPlayerIsTop = ixleTorManager.SessionController.LocalPlayerSlot == NetworkPlayerSlot.Top;
        var localFieldVisuals = new FieldVisualLoadout(localPlayerIsTop ? "default" : localLoadout.FieldSkinId);
        var opponentFieldVisuals = new FieldVisualLoadout(
            localPlayerIsTop || ixleTorManager.PlayerMode == PlayerMode.LocalPvP
                ? localLoadout.FieldSkinId
                : "default");

        // Each Update call takes the local loadout first and the opponent's second, and the
        // ability kinds are sent last.
        ixleTorManager.SessionController.UpdateWardenVisuals(
            localWardenVisuals,
            opponentWardenVisuals);
        ixleTorManager.SessionController.UpdateBrickVisuals(
            localBrickVisuals,
            opponentBrickVisuals);
        ixleTorManager.SessionController.UpdateBreakerVisuals(
            localBreakerVisuals,
            opponentBreakerVisuals);
        ixleTorManager.SessionController.UpdateFalloutVisuals(
            localFalloutVisuals,
            opponentFalloutVisuals);
        ixleTorManager.SessionController.UpdateFieldVisuals(
            localFieldVisuals,
            opponentFieldVisuals);
        ixleTorManager.SessionController.UpdateLocalAbilityKinds(localAbilityKind, opponentAbilityKind);
    }

    /// <summary>
    /// Tutorial matches ignore saved preferences: both sides get the default loadouts and the
    /// Equaliser ability.
    /// </summary>
    private void ConfigureTutorialLoadout()
    {
        var defaultWardenVisuals = WardenVisualLoadout.CreateDefault();
        var defaultBrickVisuals = BrickVisualLoadout.CreateDefault();
        var defaultBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        var defaultFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        var defaultFieldVisuals = FieldVisualLoadout.CreateDefault();

        ixleTorManager.SessionController.UpdateWardenVisuals(
            defaultWardenVisuals,
            defaultWardenVisuals);
        ixleTorManager.SessionController.UpdateBrickVisuals(
            defaultBrickVisuals,
            defaultBrickVisuals);
        ixleTorManager.SessionController.UpdateBreakerVisuals(
            defaultBreakerVisuals,
            defaultBreakerVisuals);
        ixleTorManager.SessionController.UpdateFalloutVisuals(
            defaultFalloutVisuals,
            defaultFalloutVisuals);
        ixleTorManager.SessionController.UpdateFieldVisuals(
            defaultFieldVisuals,
            defaultFieldVisuals);
        ixleTorManager.SessionController.UpdateLocalAbilityKinds(
            WardenAbilityKind.Equaliser,
            WardenAbilityKind.Equaliser);
    }

    /// <summary>
    /// Returns "equalizer" for the tutorial board or for a missing or empty roster; otherwise it
    /// returns a random roster entry. Random.Range with int arguments excludes the upper bound, so
    /// a roster of 4 entries gives an index from 0 to 3.
    /// </summary>
    private static string SelectLocalAiWardenId(BoardType boardType)
    {
        if (boardType == BoardType.Tutorial)
        {
            return "equalizer";
        }

        var roster = DuelSharedIds.Wardens.LaunchRoster;
        if (roster == null || roster.Count == 0)
        {
            return "equalizer";
        }

        return roster[Random.Range(0, roster.Count)];
    }

    /// <summary>
    /// Maps a warden id to its ability kind; unknown ids and null fall back to Equaliser.
    /// </summary>
    private static WardenAbilityKind ResolveWardenAbilityKind(string wardenId)
    {
        switch (wardenId)
        {
            case "missile":
                return WardenAbilityKind.Missile;
            case "barrage":
                return WardenAbilityKind.Barrage;
            case "capture":
                return WardenAbilityKind.Capture;
            case "disruptor":
                return WardenAbilityKind.Disrupt;
            default:
                return WardenAbilityKind.Equaliser;
        }
    }

    /// <summary>
    /// Keeps at most one handler attached, on the manager's current session controller. The early
    /// return stops a second += on the same controller, which would run ApplyBattleVisuals twice
    /// per change.
    /// </summary>
    private void EnsureSessionSubscription()
    {
        var sessionController = ixleTorManager ? ixleTorManager.SessionController : null;
        if (subscribedSessionController == sessionController)
        {
            return;
        }

        if (subscribedSessionController)
        {
            subscribedSessionController.SessionConfigChanged -= HandleSessionConfigChanged;
        }

        subscribedSessionController = sessionController;
        if (subscribedSessionController)
        {
            subscribedSessionController.SessionConfigChanged += HandleSessionConfigChanged;
        }
    }

    /// <summary>
    /// Each apply step reads the current config from the session controller itself, so the event
    /// argument is not used.
    /// </summary>
    private void HandleSessionConfigChanged(NetworkSessionConfig _)
    {
        ApplyBattleVisuals();
    }

    /// <summary>
    /// Each step checks its own prerequisites and returns quietly, so a missing library or actor in
    /// one step does not stop the others.
    /// </summary>
    private void ApplyBattleVisuals()
    {
        ApplyPaddleVisuals();
        ApplyBrickVisuals();
        ApplyBreakerVisuals();
        ApplyFalloutVisuals();
        ApplyFieldVisuals();
    }

    /// <summary>
    /// Warden visuals are read by slot: Bottom for the bottom paddle, and Top for whichever
    /// opponent paddle is in use.
    /// </summary>
    private void ApplyPaddleVisuals()
    {
        if (!ixleTorManager || !ixleTorManager.SessionController)
        {
            return;
        }

        // A failed load leaves the field null, so the fetch is retried on the next call.
        if (!wardenVisualLibrary)
        {
            wardenVisualLibrary = VisualAssetService.GetAsset<WardenPaddleVisualLibrary>(
                VisualAssetKeyBuilder.BuildBattlePaddleVisualLibraryKey(),
                VisualAssetScope.BattlePaddle);
        }

        if (!wardenVisualLibrary)
        {
            return;
        }

        var sessionConfig = ixleTorManager.SessionController.SessionConfig;

        ApplyPaddleVisuals(
            ixleTorManager.BottomPlayerPaddle,
            sessionConfig.GetWardenVisuals(NetworkPlayerSlot.Bottom));
        // The cast gives both branches the common Paddle type. The opponent is the top player
        // paddle in top-runtime matches and the AI paddle otherwise.
        var opponentPaddle = ixleTorManager.UsesTopPlayerPaddleRuntime
            ? (Paddle)ixleTorManager.TopPlayerPaddle
            : ixleTorManager.AiPaddle;
        ApplyPaddleVisuals(
            opponentPaddle,
            sessionConfig.GetWardenVisuals(NetworkPlayerSlot.Top));
    }

    private void ApplyPaddleVisuals(Paddle paddle, WardenVisualLoadout loadout)
    {
        if (!paddle)
        {
            return;
        }

        // If the library cannot resolve the loadout, the paddle keeps its current visuals.
        var visualMap = wardenVisualLibrary.Resolve(loadout);
        if (visualMap)
        {
            paddle.ApplyVisualMap(visualMap);
        }
    }

    private void ApplyBrickVisuals()
    {
        if (!ixleTorManager || !ixleTorManager.SessionController || !ixleTorManager.BrickGrid)
        {
            return;
        }

        if (!brickVisualLibrary)
        {
            brickVisualLibrary = VisualAssetService.GetAsset<BrickVisualLibrary>(
                VisualAssetKeyBuilder.BuildBattleBrickVisualLibraryKey(),
                VisualAssetScope.BattleBricks);
        }

        if (!brickVisualLibrary)
        {
            return;
        }

        // Blue bricks take the Bottom slot's skin and red bricks take the Top slot's, and the
        // ghost map is whichever of the two belongs to the local player.
        var sessionConfig = ixleTorManager.SessionController.SessionConfig;
        var blueVisualMap = brickVisualLibrary.Resolve(sessionConfig.GetBrickVisuals(NetworkPlayerSlot.Bottom));
        var redVisualMap = brickVisualLibrary.Resolve(sessionConfig.GetBrickVisuals(NetworkPlayerSlot.Top));
        var ghostVisualMap = sessionConfig.localPlayerSlot == NetworkPlayerSlot.Top ? redVisualMap : blueVisualMap;

        ixleTorManager.BrickGrid.ApplyVisualMaps(blueVisualMap, redVisualMap, ghostVisualMap);
    }

    private void ApplyFieldVisuals()
    {
        if (!ixleTorManager || !ixleTorManager.SessionController)
        {
            return;
        }

        if (!fieldVisualController)
        {
            // The result of the search is kept; if no controller is in the scene, the search
            // repeats on every call.
            fieldVisualController = FindAnyObjectByType<FieldVisualController>();
        }

        if (!fieldVisualController)
        {
            return;
        }

        if (!fieldVisualLibrary)
        {
            fieldVisualLibrary = VisualAssetService.GetAsset<FieldVisualLibrary>(
                VisualAssetKeyBuilder.BuildBattleFieldVisualLibraryKey(),
                VisualAssetScope.BattleFieldSkin);
        }

        if (!fieldVisualLibrary)
        {
            return;
        }

        var sessionConfig = ixleTorManager.SessionController.SessionConfig;
        // Only the local player's field skin is shown, so a local player in the Top slot sees the
        // Top slot's field loadout.
        var localVisualSlot = sessionConfig.localPlayerSlot == NetworkPlayerSlot.Top
            ? NetworkPlayerSlot.Top
            : NetworkPlayerSlot.Bottom;
        var visualMap = fieldVisualLibrary.Resolve(sessionConfig.GetFieldVisuals(localVisualSlot));
        if (visualMap)
        {
            fieldVisualController.ApplyVisualMap(visualMap);
        }
    }

    private void ApplyBreakerVisuals()
    {
        if (!ixleTorManager || !ixleTorManager.SessionController)
        {
            return;
        }

        if (!breakerVisualLibrary)
        {
            breakerVisualLibrary = VisualAssetService.GetAsset<BreakerVisualLibrary>(
                VisualAssetKeyBuilder.BuildBattleBreakerVisualLibraryKey(),
                VisualAssetScope.BattleBall);
        }

        if (!breakerVisualLibrary)
        {
            return;
        }

        var sessionConfig = ixleTorManager.SessionController.SessionConfig;
        var bottomVisualMap = breakerVisualLibrary.Resolve(
            sessionConfig.GetBreakerVisuals(NetworkPlayerSlot.Bottom));
        var topVisualMap = breakerVisualLibrary.Resolve(
            sessionConfig.GetBreakerVisuals(NetworkPlayerSlot.Top));
        // Each ball receives the local player's map, then the Bottom map, then the Top map.
        var localVisualMap = sessionConfig.localPlayerSlot == NetworkPlayerSlot.Top
            ? topVisualMap
            : bottomVisualMap;

        if (ixleTorManager.PrimaryBall)
        {
            ixleTorManager.PrimaryBall.ApplyVisualMaps(
                localVisualMap,
                bottomVisualMap,
                topVisualMap);
        }

        if (ixleTorManager.SecondaryBall)
        {
            ixleTorManager.SecondaryBall.ApplyVisualMaps(
                localVisualMap,
                bottomVisualMap,
                topVisualMap);
        }
    }

    private void ApplyFalloutVisuals()
    {
        if (!ixleTorManager || !ixleTorManager.SessionController)
        {
            return;
        }

        if (!falloutVisualLibrary)
        {
            falloutVisualLibrary = VisualAssetService.GetAsset<FalloutVisualLibrary>(
                VisualAssetKeyBuilder.BuildBattleFalloutVisualLibraryKey(),
                VisualAssetScope.BattleFallout);
        }

        if (!falloutVisualLibrary)
        {
            return;
        }

        var sessionConfig = ixleTorManager.SessionController.SessionConfig;
        var blueFalloutVisualMap = falloutVisualLibrary.Resolve(
            sessionConfig.GetFalloutVisuals(NetworkPlayerSlot.Bottom));
        var redFalloutVisualMap = falloutVisualLibrary.Resolve(
            sessionConfig.GetFalloutVisuals(NetworkPlayerSlot.Top));
        // Triggers are found fresh on each call, and any faction other than Blue gets the red map.
        var falloutTriggers = FindObjectsByType<BallFalloutTrigger>();
        foreach (var falloutTrigger in falloutTriggers)
        {
            if (falloutTrigger)
            {
                falloutTrigger.ApplyVisualMap(
                    falloutTrigger.Faction == BrickFaction.Blue
                        ? blueFalloutVisualMap
                        : redFalloutVisualMap);
            }
        }
    }

    /// <summary>
    /// Clears visuals from the manager's actors, the field controller and the fallout triggers,
    /// then empties the material caches and drops the cached libraries. Nulling the library fields
    /// makes the next apply fetch them again from VisualAssetService.
    /// </summary>
    public void ReleaseBattleVisuals()
    {
        if (ixleTorManager)
        {
            var bottomPaddle = ixleTorManager.BottomPlayerPaddle;
            var topPaddle = ixleTorManager.TopPlayerPaddle;
            var aiPaddle = ixleTorManager.AiPaddle;
            var brickGrid = ixleTorManager.BrickGrid;
            if (bottomPaddle)
            {
                bottomPaddle.ClearVisuals();
            }

            if (topPaddle)
            {
                topPaddle.ClearVisuals();
            }

            if (aiPaddle)
            {
                aiPaddle.ClearVisuals();
            }

            if (brickGrid)
            {
                brickGrid.ClearVisualMaps();
            }

            if (ixleTorManager.PrimaryBall)
            {
                ixleTorManager.PrimaryBall.ClearVisualMaps();
            }

            if (ixleTorManager.SecondaryBall)
            {
                ixleTorManager.SecondaryBall.ClearVisualMaps();
            }

            if (fieldVisualController)
            {
                fieldVisualController.ClearVisuals();
            }

            var falloutTriggers = FindObjectsByType<BallFalloutTrigger>();
            foreach (var falloutTrigger in falloutTriggers)
            {
                if (falloutTrigger)
                {
                    falloutTrigger.ClearVisuals();
                }
            }
        }

        // Clearing the caches and releasing assets run even when no manager is set.
        WardenPaddleVisualMaterialCache.Clear();
        BrickVisualMaterialCache.Clear();
        BreakerVisualMaterialCache.Clear();
        FieldVisualMaterialCache.Clear();
        FalloutVisualMaterialCache.Clear();
        BattleViewQualityController.ReleaseBattleVisualAssets();
        wardenVisualLibrary = null;
        brickVisualLibrary = null;
        breakerVisualLibrary = null;
        fieldVisualLibrary = null;
        falloutVisualLibrary = null;
        // Releases the asset scopes under which the paddle, brick, field and fallout libraries
        // were loaded.
        VisualAssetService.ReleaseScope(VisualAssetScope.BattlePaddle);
        VisualAssetService.ReleaseScope(VisualAssetScope.BattleBricks);
        VisualAssetService.ReleaseScope(VisualAssetScope.BattleFieldSkin);
        VisualAssetService.ReleaseScope(VisualAssetScope.BattleFallout);
    }
}
