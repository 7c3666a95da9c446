using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IxleTor.Runtime.Bootstrap;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The game's two scenes, loaded in code: one GameObject per component the scene holds, under an inactive root,
/// wired by SceneWiring, then activated so Awake and OnEnable run as at scene load.
/// </summary>
public static class HostScenes
{
    private static readonly Type[] ClientStartupTypes =
    {
        typeof(AppEnvironmentProvider), typeof(ApplicationResolver), typeof(StartupHandshakeProvider),
        typeof(ApplicationStateProvider), typeof(StartupScreenController), typeof(StartupGatePanelController),
        typeof(AccountLoadoutSyncController), typeof(ProfileSnapshotProvider)
    };

    /// <summary>
    /// In the order of the project's script execution order where it matters: the input router routes a frame's input
    /// before IxleTorManager serves from it (the sampler clears it in LateUpdate).
    /// </summary>
    private static readonly Type[] ClientMatchTypes =
    {
        typeof(InputManager), typeof(LocalInputRouter), typeof(IxleTorManager), typeof(MatchFlowCoordinator),
        typeof(ServeCoordinator), typeof(BallLifecycleCoordinator), typeof(RuntimeCompositionCoordinator),
        typeof(MatchPresentationCoordinator), typeof(BrickGrid), typeof(NetworkSessionController), typeof(NetworkSimulationClock),
        typeof(NetworkLocalBootstrap), typeof(NetworkLocalLoop), typeof(NetworkLocalInputSampler),
        typeof(NetworkSnapshotService), typeof(NetworkSnapshotApplyDriver), typeof(NetworkInputPlaybackService),
        typeof(NetworkGameplayInputAdapter), typeof(NetworkPaddleInputDriver), typeof(NetworkLaunchInputDriver),
        typeof(NetworkAbilityProjectilePresenter), typeof(MissionRuntimeProgressTracker), typeof(MusicController),
        typeof(SFXAndUIAudioController), typeof(FieldVisualController), typeof(CourtVisualEventDriver),
        typeof(WardenAbilityHudController), typeof(MatchCurrencyGainOverlayController),
        typeof(MissionProgressOverlayController)
    };

    private static readonly Type[] ClientOnlineTypes =
    {
        typeof(OnlineUIController), typeof(ProxyMatchmakingService), typeof(ProxyServerWarmupService),
        typeof(DedicatedServerSessionCoordinator), typeof(DirectTransportService),
        typeof(DedicatedServerOnlineSessionBridge), typeof(DedicatedServerOnlineGameplayBridge),
        typeof(RelayBootstrapService), typeof(RelaySessionCoordinator), typeof(RelayTransportService),
        typeof(RelayOnlineSessionBridge), typeof(RelayOnlineGameplayBridge), typeof(MatchmakingPanelController),
        typeof(ConnectivityIndicatorView)
    };

    private static readonly Type[] ClientPanelTypes =
    {
        typeof(TutorialFlowController), typeof(TutorialUIController), typeof(HelpUIController),
        typeof(GrimoireController), typeof(PlayerSettingsController), typeof(ProfilePanelController),
        typeof(LoadoutPanelController), typeof(ShopPanelController), typeof(MissionPanelController),
        typeof(MissionStateController), typeof(RankedPanelController), typeof(GameOverPanelController),
        typeof(ExistingAccountAccessPanelController), typeof(DestructiveActionsPanelController)
    };

    /// <summary>What exists only at run time (spawned from prefabs, or many per scene): never a child object of its own.</summary>
    private static readonly Type[] RuntimeTypes = { typeof(Ball), typeof(Paddle), typeof(Brick) };

    /// <summary>
    /// The lists the client scene fills (SceneWiring's rows): a Bottom and a Top ability indicator, a tab per category
    /// that the panel lists (the loadout its supported ones), an amount per currency, and a screenful of mission and
    /// ranked rows, and an option button per profile icon and border.
    /// </summary>
    private static readonly Dictionary<Type, Func<Component, IList>> ListRows = new Dictionary<Type, Func<Component, IList>>
    {
        [typeof(WardenAbilityIndicatorView)] = _ => Enum.GetValues(typeof(PlayerSlot)),
        [typeof(ShopCategoryButton)] = owner => owner is LoadoutPanelController
            ? (IList)typeof(LoadoutPanelController).GetField("supportedCategories", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)
            : Enum.GetValues(typeof(ShopCategory)),
        [typeof(CurrencyAmountView)] = _ => DuelSharedIds.Currencies.All.ToArray(),
        [typeof(MissionRowView)] = _ => new object[RowsOnScreen],
        [typeof(RankedMatchHistoryRowView)] = _ => new object[RowsOnScreen],
        [typeof(RankedSeasonHistoryCardView)] = _ => new object[RowsOnScreen],
        [typeof(RankedLeaderboardRowView)] = _ => new object[RowsOnScreen],
        [typeof(ProfileVisualOptionButton)] = _ => Cosmetics.Select(cosmetic => cosmetic.Id).ToArray()
    };

    private const int RowsOnScreen = 5;

    /// <summary>The profile icons and borders that the build's library asset lists (the ids the code names), owned by default or not.</summary>
    private static readonly (ProfileCosmeticType Type, string Id, bool OwnedByDefault)[] Cosmetics =
    {
        (ProfileCosmeticType.Icon, "arbiter_core", true), (ProfileCosmeticType.Icon, "arbiter_crown", false),
        (ProfileCosmeticType.Border, "wardens_pledge_a", true), (ProfileCosmeticType.Border, "wardens_pledge_c", false)
    };

    /// <summary>
    /// What stands under which panel where a component shows its fields in one of several (SceneWiring puts a
    /// component's fields under its only panel by itself): the component, the panel, and the fields (panels too) that
    /// the code shows in it. The mission toast's effect root holds none of the toast.
    /// </summary>
    private static readonly (Type Owner, string Panel, string[] Fields)[] PanelContents =
    {
        (typeof(HelpUIController), "helpPanel", new[] { "dualTutorialButton" }),
        (typeof(StartupScreenController), "startupScreenRoot",
            new[] { "startButton", "switchAccountButton", "exitButton", "welcomeText", "playerIdText", "privacyNoticePanel" }),
        (typeof(StartupScreenController), "privacyNoticePanel", new[] { "privacyContinueButton", "privacyPolicyButton", "privacyExitButton" }),
        (typeof(RankedPanelController), "onlineRoot", new[] { "rankedPanelRoot" }),
        (typeof(RankedPanelController), "rankedPanelRoot", new[]
        {
            "dismissButton", "matchTabButton", "historyTabButton", "leaderboardTabButton", "matchTabImage", "historyTabImage",
            "leaderboardTabImage", "viewRanksButton", "findOpponentButton", "changeLoadoutButton", "matchPanel", "historyPanel",
            "leaderboardPanel", "rankPanel"
        }),
        (typeof(RankedPanelController), "matchPanel",
            new[] { "currentLeagueImage", "currentRankNumberImage", "rankStatusText", "nextRankText", "rankRewardText", "loadoutStripView" }),
        (typeof(RankedPanelController), "historyPanel", new[] { "matchHistoryRows", "noMatchHistoryText", "seasonHistoryCards", "noSeasonHistoryText" }),
        (typeof(RankedPanelController), "leaderboardPanel", new[] { "leaderboardRows" }),
        (typeof(OnlineUIController), "onlineRoot", new[]
        {
            "onlineStatusText", "onlineLoadingPanel", "onlineSessionChoicePanel", "onlineHostPanel", "onlineJoinPanel", "onlineErrorPanel"
        }),
        (typeof(OnlineUIController), "onlineHostPanel", new[] { "hostJoinCodeText", "hostSessionIdText", "hostPrimaryButton", "hostPrimaryButtonLabel" }),
        (typeof(OnlineUIController), "onlineJoinPanel",
            new[] { "onlineJoinTitleText", "joinCodeTitleText", "joinSessionStatusText", "joinCodeInput", "joinPrimaryButton" }),
        (typeof(OnlineUIController), "onlineErrorPanel", new[] { "onlineErrorText", "onlineRetryButton" }),
        (typeof(ProfilePanelController), "nameUpdatePanel", new[] { "nameInputField", "nameWarningText" }),
        (typeof(ProfilePanelController), "imageSelectPanel", new[] { "optionButtons" }),
        (typeof(ProfilePanelController), "linkEmailPanel", new[]
        {
            "linkEmailInputField", "linkOtpInputField", "linkActionButton", "linkActionButtonText", "linkCooldownText", "linkPanelDismissButton"
        }),
        (typeof(MissionProgressOverlayController), "completionVfxRoot", Array.Empty<string>())
    };

    /// <summary>
    /// The clicks that the scene, not the code, links to a method: the component, its field holding the button's
    /// object (then the path of a button that the scene holds under it and the code names nowhere) and the method.
    /// </summary>
    private static readonly (Type Owner, string Button, string Method)[] ButtonLinks =
    {
        (typeof(TutorialUIController), "dismissButton", nameof(TutorialUIController.OnDismiss)),
        (typeof(TutorialUIController), "skipAllButton", nameof(TutorialUIController.OnSkipAll)),
        (typeof(TutorialUIController), "finalDismissButton", nameof(TutorialUIController.OnFinalDismiss)),
        (typeof(GrimoireController), "closeButton", nameof(GrimoireController.Hide)),
        (typeof(OnlineUIController), "hostPrimaryButton", nameof(OnlineUIController.HandleHostPrimaryAction)),
        (typeof(OnlineUIController), "joinPrimaryButton", nameof(OnlineUIController.JoinOnlineMatch)),
        (typeof(OnlineUIController), "onlineRetryButton", nameof(OnlineUIController.RetryOnlineSignIn)),
        (typeof(HelpUIController), "dualTutorialButton", nameof(HelpUIController.BeginDualTutorial)),
        (typeof(HelpUIController), "helpPanel/singleTutorialButton", nameof(HelpUIController.BeginSingleTutorial)),
        (typeof(HelpUIController), "onboardingPanel/acceptButton", nameof(HelpUIController.AcceptTutorial)),
        (typeof(HelpUIController), "onboardingPanel/skipButton", nameof(HelpUIController.SkipTutorialPrompt)),
        (typeof(MatchFlowCoordinator), "gameOverPanel/rematchButton", nameof(MatchFlowCoordinator.StartConfiguredGame)),
        (typeof(MatchFlowCoordinator), "gameOverPanel/homeButton", nameof(MatchFlowCoordinator.ReturnToHome))
    };

    /// <summary>
    /// Buttons that the scene links to hiding the panel they stand in, a call the code doesn't make: the rematch
    /// button's second call, and the help panel's close (HelpUIController hides its panel only when a tutorial begins).
    /// </summary>
    private static readonly (Type Owner, string Button)[] PanelCloseButtons =
    {
        (typeof(MatchFlowCoordinator), "gameOverPanel/rematchButton"),
        (typeof(HelpUIController), "helpPanel/closeButton")
    };

    /// <summary>
    /// Scene objects that stand under another component's panel, so they show and take taps only with it: the home
    /// menu holds the home panels' open buttons (each under an object named after its component), the match panel
    /// the ability HUD (no field: the component's own object).
    /// </summary>
    private static readonly (Type Owner, string Panel, Type Holder, string Field)[] PanelsHolding =
    {
        (typeof(MatchFlowCoordinator), "homeMenuPanel", typeof(LoadoutPanelController), "openButton"),
        (typeof(MatchFlowCoordinator), "homeMenuPanel", typeof(ShopPanelController), "openButton"),
        (typeof(MatchFlowCoordinator), "homeMenuPanel", typeof(MissionPanelController), "openButton"),
        (typeof(MatchFlowCoordinator), "homeMenuPanel", typeof(ExistingAccountAccessPanelController), "openButton"),
        (typeof(MatchFlowCoordinator), "gamePanel", typeof(WardenAbilityHudController), null)
    };

    /// <summary>
    /// Settings for the client's configuration assets. The defaults pass AppEnvironmentConfig's checks; the https
    /// addresses reach the backend stand-in only through UNITY_HTTPS_REDIRECT.
    /// </summary>
    private const string SupabaseUrlVariable = "IXLETOR_SUPABASE_URL";
    private const string SupabaseKeyVariable = "IXLETOR_SUPABASE_PUBLISHABLE_KEY";
    private const string GameApiUrlVariable = "IXLETOR_GAME_API_URL";
    private const string OnlineModeVariable = "IXLETOR_ONLINE_MODE";

    /// <summary>
    /// The court's measures as the scene lays them out, the same as the data simulation's (DataSessionRules): all nine
    /// brick rows of the largest board, so a board's rows sit where its simulation puts them.
    /// </summary>
    private static readonly DataSessionRules Court = DataSessionRules.Create(new ServerSessionConfig { boardType = BoardType.Crown });

    /// <summary>The dedicated server's scene: one object with DedicatedServerBootstrap and the components it requires.</summary>
    public static GameObject BuildServerScene()
    {
        var required = (Type[])typeof(DedicatedServerBootstrap)
            .GetField("RequiredServerComponentTypes", BindingFlags.NonPublic | BindingFlags.Static)
            .GetValue(null);
        GameObject root = new GameObject("Scene");
        root.SetActive(false);
        Child(root, "DedicatedServer", required.Append(typeof(DedicatedServerBootstrap)).ToArray());

        return Load(root, null);
    }

    /// <summary>The client's scene: camera, start-up, match, online and panel components, with the court (bricks, walls, fallout edges).</summary>
    public static GameObject BuildClientScene()
    {
        GameObject root = new GameObject("Scene");
        root.SetActive(false);
        Child(root, "Main Camera", typeof(Camera)).tag = "MainCamera";
        foreach (Type type in ClientStartupTypes.Concat(ClientMatchTypes).Concat(ClientOnlineTypes).Concat(ClientPanelTypes))
        {
            // A [RequireComponent] may already have put it on an object added earlier.
            if (!root.GetComponentsInChildren<Component>(true).Any(type.IsInstanceOfType))
            {
                Child(root, type.Name, type);
            }
        }

        BuildBricks(root.GetComponentInChildren<BrickGrid>(true));
        BuildCourtEdges(root);
        // The profile component shares its panel's object (its Awake and OnEnable comments), so showing the panel
        // re-reads the account; the destructive actions panel names that object too.
        ProfilePanelController profile = root.GetComponentInChildren<ProfilePanelController>(true);
        SceneWiring.SetField(profile, "profilePanel", profile.gameObject);
        SceneWiring.SetField(root.GetComponentInChildren<DestructiveActionsPanelController>(true), "profilePanelRoot", profile.gameObject);
        SharePanel("gameOverPanel", (root.GetComponentInChildren<GameOverPanelController>(true), "gameOverRoot"),
            (root.GetComponentInChildren<MatchFlowCoordinator>(true), "gameOverPanel"));
        SharePanel("panel", (root.GetComponentInChildren<ExistingAccountAccessPanelController>(true), "panel"),
            (root.GetComponentInChildren<StartupScreenController>(true), "switchAccountPanel"));
        return Load(root, ConfigureClient, ListRows);
    }

    /// <summary>What the build's configuration assets hold, from settings.</summary>
    private static void ConfigureClient(GameObject root)
    {
        AppEnvironmentProvider provider = root.GetComponentInChildren<AppEnvironmentProvider>(true);
        object config = SceneWiring.GetField(provider, "config");
        SceneWiring.SetField(config, "environment", AppEnvironment.Development);
        SceneWiring.SetField(config, "supabaseUrl", Setting(SupabaseUrlVariable, "https://your-development-project-ref.supabase.co"));
        SceneWiring.SetField(config, "supabasePublishableKey", Setting(SupabaseKeyVariable, "sb_publishable_local"));
        SceneWiring.SetField(config, "apiBaseUrl", Setting(GameApiUrlVariable, "https://api.game-backend.example/ixletor"));
        ProxyMatchmakingService matchmaking = root.GetComponentInChildren<ProxyMatchmakingService>(true);
        SceneWiring.SetField(matchmaking, "apiBaseUrl", Setting(GameApiUrlVariable, "https://api.game-backend.example/ixletor"));
        // Relay (the component's own default), DirectServer or ProxyServer (matchmaking onto dedicated servers).
        string onlineMode = Environment.GetEnvironmentVariable(OnlineModeVariable);
        if (!string.IsNullOrWhiteSpace(onlineMode))
        {
            SceneWiring.SetField(root.GetComponentInChildren<OnlineUIController>(true), "connectionMode", onlineMode);
        }

        FillCosmeticLibrary(root);
        PlaceSpawnPoints(root.GetComponentInChildren<IxleTorManager>(true));
        LinkButtons(root);
        PlaceUnderPanels(root);
        FillGameOverPanel(root.GetComponentInChildren<GameOverPanelController>(true));
        SceneWiring.SetField(root.GetComponentInChildren<PlayerSettingsController>(true), "connectivityIndicators",
            root.GetComponentsInChildren<ConnectivityIndicatorView>(true).Select(view => view.gameObject).ToArray());
    }

    /// <summary>One object that several components name by different fields: a child of the first component.</summary>
    private static void SharePanel(string name, params (Component Owner, string Field)[] fields)
    {
        GameObject panel = Child(fields[0].Owner.gameObject, name);
        foreach ((Component owner, string field) in fields)
        {
            SceneWiring.SetField(owner, field, panel);
        }
    }

    private static void LinkButtons(GameObject root)
    {
        foreach ((Type ownerType, string path, string method) in ButtonLinks)
        {
            Component owner = SceneComponent(root, ownerType);
            SceneButton(owner, path).onClick.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), owner, method));
        }

        foreach ((Type ownerType, string path) in PanelCloseButtons)
        {
            Component owner = SceneComponent(root, ownerType);
            var panel = (GameObject)SceneWiring.GetField(owner, path.Split('/')[0]);
            SceneButton(owner, path).onClick.AddListener(() => panel.SetActive(false));
        }
    }

    private static Component SceneComponent(GameObject root, Type type)
    {
        return root.GetComponentsInChildren<Component>(true).First(type.IsInstanceOfType);
    }

    /// <summary>The button at path: the owner's field holding its object, then the names of the objects under it.</summary>
    private static Button SceneButton(Component owner, string path)
    {
        string[] names = path.Split('/');
        object held = SceneWiring.GetField(owner, names[0]);
        Transform node = held is GameObject heldObject ? heldObject.transform : ((Component)held).transform;
        foreach (string name in names.Skip(1))
        {
            node = node.Find(name) ? node.Find(name) : Child(node.gameObject, name, typeof(Button)).transform;
        }

        return node.GetComponent<Button>() ? node.GetComponent<Button>() : node.gameObject.AddComponent<Button>();
    }

    private static void PlaceUnderPanels(GameObject root)
    {
        foreach ((Type ownerType, string panelField, Type holderType, string field) in PanelsHolding)
        {
            var panel = (GameObject)SceneWiring.GetField(SceneComponent(root, ownerType), panelField);
            Component holder = SceneComponent(root, holderType);
            if (field == null)
            {
                holder.transform.SetParent(panel.transform, false);
                continue;
            }

            ((Component)SceneWiring.GetField(holder, field)).transform.SetParent(Child(panel, holderType.Name).transform, false);
        }
    }

    /// <summary>
    /// The game-over panel: its buttons are the controls that the takeover reveals, and its takeover material has an
    /// address.
    /// </summary>
    private static void FillGameOverPanel(GameOverPanelController controller)
    {
        var panel = (GameObject)SceneWiring.GetField(controller, "gameOverRoot");
        Button[] buttons = panel.GetComponentsInChildren<Button>(true);
        SceneWiring.SetField(controller, "controlsToRevealAfterTakeover", buttons.Select(button => button.gameObject).ToArray());
        SceneWiring.SetField(controller, "takeoverSourceMaterialAddress", "ui/game_over/takeover/material");
    }

    /// <summary>The side walls, and the fallout edges behind each paddle (the top one is Red's side).</summary>
    private static void BuildCourtEdges(GameObject root)
    {
        foreach ((string name, float x) in new[] { ("LeftWall", Court.leftWallX), ("RightWall", Court.rightWallX) })
        {
            GameObject wall = Child(root, name, typeof(BoxCollider2D), typeof(SpriteRenderer), typeof(Wall));
            wall.transform.position = new Vector3(x, 0f, 0f);
            wall.GetComponent<BoxCollider2D>().size = new Vector2(0.2f, Court.topFalloutY - Court.bottomFalloutY);
        }

        foreach ((string name, float y, BrickFaction side) in new[] { ("TopFallout", Court.topFalloutY, BrickFaction.Red), ("BottomFallout", Court.bottomFalloutY, BrickFaction.Blue) })
        {
            GameObject edge = Child(root, name, typeof(BallFalloutTrigger));
            edge.transform.position = new Vector3(0f, y, 0f);
            edge.GetComponent<BoxCollider2D>().size = new Vector2(Court.rightWallX - Court.leftWallX, 0.2f);
            SceneWiring.SetField(edge.GetComponent<BallFalloutTrigger>(), "faction", side);
        }
    }

    /// <summary>
    /// Ball at the centre, player's paddle at the bottom, computer's at the top, each prefab with its shape; a paddle
    /// serves from 0.3 inside it. The computer's paddle prefab is only ever the top one, so it is authored Red, serving
    /// downward (nothing sets it at run time, unlike the player's paddle, which either side may use).
    /// </summary>
    private static void PlaceSpawnPoints(IxleTorManager manager)
    {
        manager.BallSpawnPoint.position = Vector3.zero;
        manager.PlayerSpawnPoint.position = new Vector3(0f, Court.bottomPaddleY, 0f);
        manager.AiSpawnPoint.position = new Vector3(0f, Court.topPaddleY, 0f);
        manager.BallPrefab.GetComponent<CircleCollider2D>().radius = Court.ballRadius;
        foreach (GameObject prefab in new[] { manager.PlayerPaddlePrefab, manager.AiPaddlePrefab })
        {
            prefab.GetComponent<BoxCollider2D>().size = new Vector2(Court.paddleHalfWidth * 2f, Court.paddleHalfHeight * 2f);
            prefab.GetComponent<Paddle>().SetBallResetLocalPosition(new Vector3(0f, 0.3f, 0f));
        }

        Paddle computer = manager.AiPaddlePrefab.GetComponent<Paddle>();
        computer.SetBallResetLocalPosition(new Vector3(0f, -0.3f, 0f));
        SceneWiring.SetField(computer, "faction", BrickFaction.Red);
    }

    /// <summary>
    /// The cosmetic library asset, with the addresses the code names: one asset, shared by every component that holds
    /// the library; each profile option button shows the icon or border of its id.
    /// </summary>
    private static void FillCosmeticLibrary(GameObject root)
    {
        var library = ScriptableObject.CreateInstance<ProfileCosmeticLibrary>();
        SceneWiring.SetField(library, "entries", Cosmetics.Select(cosmetic => CosmeticEntry(cosmetic.Type, cosmetic.Id,
            (cosmetic.Type == ProfileCosmeticType.Icon ? "profile/default/icons/" : "profile/default/borders/") + cosmetic.Id + "/",
            cosmetic.OwnedByDefault)).ToArray());
        foreach (Component component in root.GetComponentsInChildren<Component>(true))
        {
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                         .Where(f => f.FieldType == typeof(ProfileCosmeticLibrary)))
            {
                field.SetValue(component, library);
            }
        }

        foreach (ProfileVisualOptionButton option in root.GetComponentsInChildren<ProfileVisualOptionButton>(true))
        {
            SceneWiring.SetField(option, "cosmeticType", Cosmetics.First(cosmetic => cosmetic.Id == option.CosmeticId).Type);
        }
    }

    private static ProfileCosmeticEntry CosmeticEntry(ProfileCosmeticType type, string id, string address, bool ownedByDefault)
    {
        var entry = new ProfileCosmeticEntry();
        SceneWiring.SetField(entry, "type", type);
        SceneWiring.SetField(entry, "id", id);
        SceneWiring.SetField(entry, "spriteAddress", address + "sprite");
        // Only icons have a material in the code's addresses.
        SceneWiring.SetField(entry, "materialAddress", type == ProfileCosmeticType.Icon ? address + "material" : string.Empty);
        SceneWiring.SetField(entry, "ownedByDefault", ownedByDefault);
        SceneWiring.SetField(entry, "sortOrder", ownedByDefault ? 0 : 1);
        return entry;
    }

    private static string Setting(string variable, string fallback)
    {
        string value = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>One Brick per location of every board layout, rows and columns named as the editor's FixBrick reads them.</summary>
    private static void BuildBricks(BrickGrid grid)
    {
        var bricks = new Dictionary<(int, int), Brick>();
        foreach (BrickRow row in Enum.GetValues(typeof(BoardType)).Cast<BoardType>()
                     .SelectMany(board => DataSessionRules.GetLayout(board)).Select(def => def.row).Distinct().OrderBy(r => r))
        {
            GameObject rowObject = Child(grid.gameObject, row.ToString());
            foreach (BrickColumn column in Enum.GetValues(typeof(BrickColumn)))
            {
                Brick brick = Child(rowObject, column.ToString(), typeof(SpriteRenderer), typeof(Brick)).GetComponent<Brick>();
                brick.transform.position = new Vector3(Court.columnCenters[(int)column], Court.rowCenters[(int)row], 0f);
                brick.GetComponent<BoxCollider2D>().size = new Vector2(Court.brickWidth, Court.brickHeight);
                SceneWiring.SetField(brick, "row", row);
                SceneWiring.SetField(brick, "column", column);
                bricks[((int)row, (int)column)] = brick;
            }
        }

        var authored = (List<Brick>)SceneWiring.GetField(grid, "authoredBricks");
        foreach (KeyValuePair<(int Row, int Column), Brick> entry in bricks)
        {
            (int row, int column) = entry.Key;
            SceneWiring.SetField(entry.Value, "upNeighbour", bricks.GetValueOrDefault((row - 1, column)));
            SceneWiring.SetField(entry.Value, "downNeighbour", bricks.GetValueOrDefault((row + 1, column)));
            SceneWiring.SetField(entry.Value, "leftNeighbour", bricks.GetValueOrDefault((row, column - 1)));
            SceneWiring.SetField(entry.Value, "rightNeighbour", bricks.GetValueOrDefault((row, column + 1)));
            authored.Add(entry.Value);
        }
    }

    /// <summary>A child object whose components are added once it is under the (inactive) root, so their Awake waits for the load.</summary>
    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        foreach (Type type in components)
        {
            child.AddComponent(type);
        }

        return child;
    }

    private static GameObject Load(GameObject root, Action<GameObject> configure, IReadOnlyDictionary<Type, Func<Component, IList>> listRows = null)
    {
        Type[] sceneLevel = ClientStartupTypes.Concat(ClientMatchTypes).Concat(ClientOnlineTypes).Concat(ClientPanelTypes)
            .Concat(RuntimeTypes).Append(typeof(ServerHost)).Append(typeof(DedicatedServerRuntimeService))
            .Append(typeof(DedicatedServerRegistrationService)).Append(typeof(DedicatedServerBootstrap)).ToArray();
        var wiring = new SceneWiring(sceneLevel, root, listRows);
        wiring.WireAll();
        configure?.Invoke(root);
        wiring.PlacePanels(PanelContents);
        root.SetActive(true);
        return root;
    }
}
