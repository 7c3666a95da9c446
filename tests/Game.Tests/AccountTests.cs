using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// Start-up sign-in, purchases and missions through the game's own clients and components, against
/// the backend stand-in on loopback.
/// </summary>
public sealed class AccountTests : IDisposable
{
    private const string SupabaseUrl = "https://your-development-project-ref.supabase.co";
    private const string ApiBaseUrl = "https://api.ixletor.test";

    private readonly BackendServer backend;
    private readonly string prefsPath;

    public AccountTests()
    {
        backend = BackendServer.Start();
        prefsPath = Path.Combine(Path.GetTempPath(), "account-tests-" + Guid.NewGuid().ToString("N") + ".json");
        Environment.SetEnvironmentVariable("UNITY_HTTPS_REDIRECT", backend.BaseUrl);
        Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS_PATH", prefsPath);
        EngineLoop.Reset();
        EngineLoop.Attach();
        StartupPrivacyNoticePrefs.Acknowledge();
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        backend.Dispose();
        File.Delete(prefsPath);
    }

    [Fact]
    public void StartupSignsInAndBootstrapsThenRestoresTheStoredSession()
    {
        StartupHandshakeResult first = StartClient().Result;
        Assert.Equal(AuthSessionResolution.CreatedAnonymous, first.InitialSessionResolution);
        Assert.True(first.Account.Created);
        Assert.Equal(first.Session.UserId, first.Account.Player.AuthUserId);

        // A relaunch reads the session back from the PlayerPrefs file.
        EngineLoop.Reset();
        StartupHandshakeResult second = StartClient().Result;
        Assert.Equal(AuthSessionResolution.Restored, second.InitialSessionResolution);
        Assert.False(second.Account.Created);
        Assert.Equal(first.Account.Player.PlayerId, second.Account.Player.PlayerId);
    }

    [Fact]
    public void ExpiredStoredSessionIsRefreshedAndASpentOneReplaced()
    {
        AuthSession original = StartClient().Result.Session;
        AuthSession expired = new AuthSession(original.AccessToken, original.RefreshToken, 1L, original.UserId, original.IsAnonymous);
        StoreSession(expired);

        EngineLoop.Reset();
        StartupHandshakeResult refreshed = StartClient().Result;
        Assert.Equal(AuthSessionResolution.Refreshed, refreshed.InitialSessionResolution);
        Assert.Equal(original.UserId, refreshed.Session.UserId);
        Assert.False(refreshed.Session.IsExpired(DateTimeOffset.UtcNow));

        // The refresh spent that token, so offering it again makes the device start over as a new guest.
        StoreSession(expired);
        EngineLoop.Reset();
        StartupHandshakeResult replaced = StartClient().Result;
        Assert.Equal(AuthSessionResolution.ReplacedRejectedSession, replaced.InitialSessionResolution);
        Assert.NotEqual(original.UserId, replaced.Session.UserId);
    }

    [Fact]
    public void PurchaseIsRefusedWhenUnaffordableAndTakenOnceWhenRetried()
    {
        StartupHandshakeResult start = StartClient().Result;
        AccountContentClient client = new AccountContentClient(ApiBaseUrl, new UnityWebRequestJsonHttpClient());
        AccountShopCatalogItem[] forSale = Run(client.GetShopCatalogAsync(CancellationToken.None))
            .Where(item => !item.DefaultOwned && item.CostAmount > 0)
            .ToArray();
        AccountShopCatalogItem tooDear = forSale.First(item => item.CostAmount > Balance(start.Account.Wallets, item.CostCurrencyId));
        AccountShopCatalogItem affordable = forSale.First(item => item.CostAmount <= Balance(start.Account.Wallets, item.CostCurrencyId));

        AccountContentClientException refusal = Assert.Throws<AccountContentClientException>(
            () => Run(client.PurchaseShopItemAsync(start.Session, tooDear.ItemId, "key-dear", CancellationToken.None)));
        Assert.Equal("insufficient_currency", refusal.ErrorCode);

        WardenPurchaseResult bought = Run(client.PurchaseShopItemAsync(start.Session, affordable.ItemId, "key-once", CancellationToken.None));
        WardenPurchaseResult retried = Run(client.PurchaseShopItemAsync(start.Session, affordable.ItemId, "key-once", CancellationToken.None));
        int expected = Balance(start.Account.Wallets, affordable.CostCurrencyId) - affordable.CostAmount;
        Assert.True(bought.Purchased);
        Assert.False(bought.IdempotentReplay);
        Assert.True(retried.IdempotentReplay);
        Assert.Equal(expected, Balance(retried.Inventory.Wallets, affordable.CostCurrencyId));
        Assert.Equal(expected, Balance(Run(client.GetInventoryAsync(start.Session, CancellationToken.None)).Wallets, affordable.CostCurrencyId));
    }

    [Fact]
    public void MissionProgressIsSavedAndItsRewardClaimedOnce()
    {
        StartClient();
        ApplicationStateProvider state = UnityEngine.Object.FindAnyObjectByType<ApplicationStateProvider>();
        MissionStateController missions = AddComponent<MissionStateController>(
            ("applicationStateProvider", state),
            ("environmentProvider", UnityEngine.Object.FindAnyObjectByType<AppEnvironmentProvider>()));
        Assert.True(EngineLoop.RunUntil(() => missions.CurrentMissions != null && !missions.IsLoading && !missions.IsSyncingProgress, 10f));
        AccountMission mission = missions.CurrentMissions.Missions.First(item => !item.IsClaimed && !item.IsComplete);
        string currency = mission.Definition.RewardCurrencyId;
        int before = Balance(state.Account.Wallets, currency);

        // What MissionRuntimeProgressTracker does at the end of a match that completes the mission.
        MissionProgressStore.SetProgress(mission.AssignmentId, mission.Target);
        missions.NotifyLocalProgressChanged();
        missions.ClaimAll();
        Assert.True(EngineLoop.RunUntil(() => Find(missions, mission).IsClaimed && !missions.IsClaiming, 10f));

        // A second claim of the same assignment grants nothing more; the wallet shows the
        // server's balance after it.
        missions.RequestClaim(Find(missions, mission));
        Assert.True(EngineLoop.RunUntil(() => !missions.IsClaiming, 10f));
        Assert.Equal(before + mission.Definition.RewardAmount, Balance(state.Account.Wallets, currency));
        Assert.False(missions.LastRefreshFailed);
    }

    /// <summary>
    /// Builds what the client scene holds for start-up, as the inspector would wire it, and runs
    /// frames until the handshake has succeeded.
    /// </summary>
    private static StartupHandshakeProvider StartClient()
    {
        AppEnvironmentConfig config = ScriptableObject.CreateInstance<AppEnvironmentConfig>();
        SetField(config, "environment", AppEnvironment.Development);
        SetField(config, "supabaseUrl", SupabaseUrl);
        SetField(config, "supabasePublishableKey", "test-publishable-key");
        SetField(config, "apiBaseUrl", ApiBaseUrl);
        AppEnvironmentProvider environment = AddComponent<AppEnvironmentProvider>(("config", config));
        StartupHandshakeProvider startup = AddComponent<StartupHandshakeProvider>(("environmentProvider", environment));
        AddComponent<ApplicationStateProvider>(("startupHandshakeProvider", startup));
        Assert.True(EngineLoop.RunUntil(() => startup.State != StartupHandshakeState.NotStarted && startup.State != StartupHandshakeState.Running, 10f));
        Assert.True(startup.IsReady, startup.Failure?.ToString());
        return startup;
    }

    private static void StoreSession(AuthSession session)
    {
        new PlayerPrefsAuthSessionRepository("your-development-project-ref").Save(session);
    }

    private static T AddComponent<T>(params (string Field, object Value)[] fields)
        where T : Component
    {
        // Serialized references are in place before Awake, as a loaded scene has them.
        GameObject owner = new GameObject(typeof(T).Name);
        owner.SetActive(false);
        T component = owner.AddComponent<T>();
        foreach ((string field, object value) in fields)
        {
            SetField(component, field, value);
        }

        owner.SetActive(true);
        return component;
    }

    private static void SetField(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    private static T Run<T>(Awaitable<T> awaitable)
    {
        Awaitable<T>.Awaiter awaiter = awaitable.GetAwaiter();
        Assert.True(EngineLoop.RunUntil(() => awaiter.IsCompleted, 10f));
        return awaiter.GetResult();
    }

    private static AccountMission Find(MissionStateController missions, AccountMission mission)
    {
        return missions.CurrentMissions.Missions.First(item => item.AssignmentId == mission.AssignmentId);
    }

    private static int Balance(System.Collections.Generic.IReadOnlyList<AccountWalletBalance> wallets, string currencyId)
    {
        AccountWalletBalance wallet = wallets.FirstOrDefault(item => item.CurrencyId == currencyId);
        return wallet == null ? 0 : wallet.Balance;
    }
}
