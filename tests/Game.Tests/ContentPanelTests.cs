using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The home menu's content panels (loadout, shop, missions, ranked hub) worked as a user would, through the host's
/// client scene and console lines, against the backend stand-in.
/// </summary>
public sealed class ContentPanelTests : ClientStartTest
{
    private const string ApiBaseUrl = "https://api.game-backend.example/ixletor";
    private const string Shards = "circuit_shard";

    private ApplicationStateProvider state;

    public ContentPanelTests()
    {
        StartClient();
    }

    [Fact]
    public void ShopPurchaseDebitsTheWalletAndOwnsTheItem()
    {
        HostConsole.Execute("click ShopPanelController/openButton");
        Assert.Equal(string.Empty, HostConsole.Execute("click " + ItemButtonPath<ShopPanelController>("missile")));
        HostConsole.Execute("click purchaseButton");

        Assert.True(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("popup/messageText: Missile purchased."), 10f));
        Assert.Contains(state.Account.Entitlements, item => item.ItemId == "missile");
        Assert.Equal(500, state.Account.Wallets.First(wallet => wallet.CurrencyId == Shards).Balance);
    }

    [Fact]
    public void LoadoutSelectionOfAnOwnedWardenIsSavedToTheAccount()
    {
        // Bought earlier (not through this panel): the relaunch's account start-up brings the item.
        var content = new AccountContentClient(ApiBaseUrl, new UnityWebRequestJsonHttpClient());
        Run(content.PurchaseShopItemAsync(state.Session, "missile", "bought-earlier", CancellationToken.None));
        StartClient();

        HostConsole.Execute("click LoadoutPanelController/openButton");
        Assert.Equal(string.Empty, HostConsole.Execute("click " + ItemButtonPath<LoadoutPanelController>("missile")));
        HostConsole.Execute("click LoadoutPanelController/panel/selectButton");

        var account = new AccountClient(ApiBaseUrl, new UnityWebRequestJsonHttpClient());
        Assert.True(EngineLoop.RunUntil(() => Run(account.BootstrapAsync(state.Session, CancellationToken.None)).Loadout.WardenId == "missile", 10f));
        Assert.Contains("panel/selectedStatusText: Equipped", HostConsole.Screen());

        // In a match the ability HUD's gauge fills as the missile cools down and empties once it is fired (on the Crown
        // board the match outlasts the cooldown).
        StartMatchAgainstTheComputer("SelectCrownBoard");
        // The HUD stands in the match panel, which shows once the match begins.
        WardenAbilityIndicatorView bottom = null;
        Assert.True(EngineLoop.RunUntil(() => (bottom = Object.FindObjectsByType<WardenAbilityIndicatorView>().FirstOrDefault(view => view.PlayerSlot == PlayerSlot.Bottom)) != null, 10f));
        Material gauge = ((Image)SceneWiring.GetField(bottom, "fillImage")).material;
        int fillAmount = Shader.PropertyToID("_FillAmount");
        Assert.True(EngineLoop.RunUntil(() => HostConsole.Execute("launch") == string.Empty && gauge.GetFloat(fillAmount) == 1f, 30f));
        Assert.True(EngineLoop.RunUntil(() => HostConsole.Execute("ability") == string.Empty && gauge.GetFloat(fillAmount) < 0.5f, 10f));
    }

    [Fact]
    public void MatchesCompleteAMissionWhoseRewardIsClaimedInTheMissionPanel()
    {
        // With auto-claim off the reward waits for the panel's claim.
        HostConsole.Execute("PlayerSettingsController.OpenSettingsPanel");
        Assert.Equal(string.Empty, HostConsole.Execute("click autoClaimMissionsToggle"));
        HostConsole.Execute("PlayerSettingsController.CloseSettingsPanel");
        for (int match = 0; match < 3; match++)
        {
            StartMatchAgainstTheComputer();
            IxleTorManager manager = Object.FindAnyObjectByType<IxleTorManager>();
            Assert.True(EngineLoop.RunUntil(() => HostConsole.Execute("launch") == string.Empty && manager.CurrentState == GameState.GameOver, 30f));
            // The game-over panel's home button shows once the takeover is over.
            Assert.True(EngineLoop.RunUntil(() => HostConsole.Execute("click gameOverPanel/homeButton") == string.Empty, 10f));
            Assert.DoesNotContain("gameOverPanel", HostConsole.Screen());
        }

        HostConsole.Execute("click MissionPanelController/openButton");
        Assert.True(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("panel/claimAllButton [button]"), 10f));
        Assert.Equal(string.Empty, HostConsole.Execute("click dailyRows/1/claimButton"));

        Assert.True(EngineLoop.RunUntil(() => state.Account.Wallets.First(wallet => wallet.CurrencyId == Shards).Balance == 1050, 10f));
    }

    [Fact]
    public void RankedHubShowsTheServersRankGuidance()
    {
        HostConsole.Execute("RankedPanelController.OpenHub");

        Assert.True(EngineLoop.RunUntil(() => HostConsole.Screen().Contains("matchPanel/nextRankText: Next Rank: Bronze 2"), 10f));
        Assert.Contains("matchPanel/rankStatusText: Rank up in 3 consecutive wins", HostConsole.Screen());
    }

    private static void StartMatchAgainstTheComputer(string board = "SelectSmallBoard")
    {
        foreach (string line in new[] { "SelectVsAI", "SelectNormalAI", board, "SelectSingleBall" })
        {
            HostConsole.Execute("MatchFlowCoordinator." + line);
        }
    }

    /// <summary>A (re)launch of the client scene on the same PlayerPrefs file, signed in and at the home menu.</summary>
    private void StartClient()
    {
        EngineLoop.Reset();
        state = SignInToHome().GetComponentInChildren<ApplicationStateProvider>();
    }

    /// <summary>The console path of the panel's button for that item, once the panel's catalogue has loaded.</summary>
    private static string ItemButtonPath<TPanel>(string itemId)
        where TPanel : Component
    {
        Transform panel = Object.FindAnyObjectByType<TPanel>().transform;
        ShopItemButton item = null;
        EngineLoop.RunUntil(() => (item = panel.GetComponentsInChildren<ShopItemButton>().FirstOrDefault(b => b.CurrentItem?.ItemId == itemId)) != null, 10f);
        string path = "button";
        for (Transform node = item?.transform; node != null && node.parent != null; node = node.parent)
        {
            path = node.name + "/" + path;
        }

        return "\"" + path + "\"";
    }
}
