using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IxleTor.Runtime.Bootstrap;
using UnityEngine;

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

    private static readonly Type[] ClientMatchTypes =
    {
        typeof(IxleTorManager), typeof(MatchFlowCoordinator), typeof(ServeCoordinator), typeof(BallLifecycleCoordinator),
        typeof(RuntimeCompositionCoordinator), typeof(MatchPresentationCoordinator), typeof(BrickGrid),
        typeof(InputManager), typeof(LocalInputRouter), typeof(NetworkSessionController), typeof(NetworkSimulationClock),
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
    /// Settings for the client's configuration assets. The defaults pass AppEnvironmentConfig's checks; the https
    /// addresses reach the backend stand-in only through UNITY_HTTPS_REDIRECT.
    /// </summary>
    private const string SupabaseUrlVariable = "IXLETOR_SUPABASE_URL";
    private const string SupabaseKeyVariable = "IXLETOR_SUPABASE_PUBLISHABLE_KEY";
    private const string GameApiUrlVariable = "IXLETOR_GAME_API_URL";
    private const string OnlineModeVariable = "IXLETOR_ONLINE_MODE";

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

    /// <summary>The client's scene: camera, start-up, match, online and panel components, with the brick grid.</summary>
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
        return Load(root, ConfigureClient);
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
    }

    /// <summary>
    /// The profile icons and borders the build's library asset lists (the ids and addresses the code names): one asset,
    /// shared by every component that holds the library.
    /// </summary>
    private static void FillCosmeticLibrary(GameObject root)
    {
        var library = ScriptableObject.CreateInstance<ProfileCosmeticLibrary>();
        SceneWiring.SetField(library, "entries", new[]
        {
            CosmeticEntry(ProfileCosmeticType.Icon, "arbiter_core", "profile/default/icons/arbiter_core/", true),
            CosmeticEntry(ProfileCosmeticType.Icon, "arbiter_crown", "profile/default/icons/arbiter_crown/", false),
            CosmeticEntry(ProfileCosmeticType.Border, "wardens_pledge_a", "profile/default/borders/wardens_pledge_a/", true),
            CosmeticEntry(ProfileCosmeticType.Border, "wardens_pledge_c", "profile/default/borders/wardens_pledge_c/", false)
        });
        foreach (Component component in root.GetComponentsInChildren<Component>(true))
        {
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                         .Where(f => f.FieldType == typeof(ProfileCosmeticLibrary)))
            {
                field.SetValue(component, library);
            }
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

    private static GameObject Load(GameObject root, Action<GameObject> configure)
    {
        Type[] sceneLevel = ClientStartupTypes.Concat(ClientMatchTypes).Concat(ClientOnlineTypes).Concat(ClientPanelTypes)
            .Concat(RuntimeTypes).Append(typeof(ServerHost)).Append(typeof(DedicatedServerRuntimeService))
            .Append(typeof(DedicatedServerRegistrationService)).Append(typeof(DedicatedServerBootstrap)).ToArray();
        new SceneWiring(sceneLevel, root).WireAll();
        configure?.Invoke(root);
        root.SetActive(true);
        return root;
    }
}
