using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Play on one device from the client start: a two-player match served to its result, the tutorial through its stages,
/// a setting kept across a relaunch, and the help panel's tutorial offer.
/// </summary>
public sealed class LocalPlayTests : ClientStartTest
{
    [Fact]
    public void TwoPlayerLocalMatchServedByBothPlayersReachesAResult()
    {
        IxleTorManager manager = SignInToHome().GetComponentInChildren<IxleTorManager>();
        HostConsole.Execute("MatchFlowCoordinator.SelectVsLocal");
        HostConsole.Execute("MatchFlowCoordinator.SelectSmallBoard");
        HostConsole.Execute("MatchFlowCoordinator.SelectSingleBall");

        // Nobody moves a paddle: the bottom player serves with the launch key, the top one with a finger dragged on its
        // half (while a finger is down the screen's touches route both players, so the key waits till it is lifted).
        int frame = 0;
        bool ended = EngineLoop.RunUntil(() =>
        {
            if (++frame % 60 == 0)
            {
                HostConsole.Execute("launch");
            }
            else if (frame % 60 == 30)
            {
                HostConsole.Execute("swipe 540 1500 100 -300");
            }

            return manager.CurrentState == GameState.GameOver;
        }, 60f);

        Assert.True(ended);
        string winner = manager.WinningFaction == BrickFaction.Blue ? "Azure Wins!" : "Crimson Wins!";
        Assert.Contains("gameResultText: " + winner, HostConsole.Screen());

        // The takeover over, the panel's rematch button starts the match again and hides the panel; in it the bottom
        // player holds the right arrow key a while, and the paddle moves right; the top player's finger held on the
        // right of the screen moves the top paddle right too.
        Assert.True(EngineLoop.RunUntil(() => HostConsole.Execute("click gameOverPanel/rematchButton") == string.Empty, 10f));
        Assert.DoesNotContain("gameResultText", HostConsole.Screen());
        Assert.True(EngineLoop.RunUntil(() => manager.CurrentState == GameState.Starting, 10f));
        float startX = manager.BottomPlayerPaddle.transform.position.x;
        HostConsole.Execute("hold right 0.5");
        Assert.True(EngineLoop.RunUntil(() => manager.BottomPlayerPaddle.transform.position.x > startX + 0.5f, 5f));
        float topStartX = manager.TopPlayerPaddle.transform.position.x;
        HostConsole.Execute("swipe 900 1500 0 0 0.5");
        Assert.True(EngineLoop.RunUntil(() => manager.TopPlayerPaddle.transform.position.x > topStartX + 0.5f, 5f));
    }

    [Fact]
    public void TutorialGoesStageByStageToCompletedThenTheDualTutorialHandsItsBallToTheComputer()
    {
        IxleTorManager manager = SignInToHome().GetComponentInChildren<IxleTorManager>();
        // The help panel offers the two-player tutorial only once the single one is completed; the first start's offer
        // starts the single one.
        HostConsole.Execute("HelpUIController.ShowHelpPanel");
        Assert.StartsWith("no active button", HostConsole.Execute("click dualTutorialButton"));
        Assert.Equal(string.Empty, HostConsole.Execute("click acceptButton"));
        Assert.Equal(BoardType.Tutorial, manager.BoardType);
        Assert.True(EngineLoop.RunUntil(() => manager.IsMatchActive, 5f));
        Ball ball = manager.PrimaryBall;
        PlayerPaddle paddle = manager.BottomPlayerPaddle;
        BallFalloutTrigger computerEdge = UnityEngine.Object.FindObjectsByType<BallFalloutTrigger>().Single(e => e.Faction == BrickFaction.Red);

        // The ball rests under the first popup; once it is dismissed, the player moves and the ball is sent at the
        // frozen paddle, stopped again under the next popup.
        Assert.True(AtStage("Welcome to IxleTor") && ball.Body.linearVelocity == Vector2.zero);
        HostConsole.Execute("TutorialUIController.OnDismiss");
        HostConsole.Execute("hold left 1");
        Assert.True(EngineLoop.RunUntil(() => AtStage("The Breaker"), 5f));
        Assert.True(paddle.IsFrozen && ball.Body.linearVelocity == Vector2.zero);

        // Each contact Unity would report moves it on: the ball meets the paddle, then a brick, then falls out past the
        // computer, which the player then serves.
        HostConsole.Execute("TutorialUIController.OnDismiss");
        Assert.True(ball.Body.linearVelocity.y < 0f);
        StandardBoardTests.Collide(ball, paddle.PaddleCollider);
        Assert.True(AtStage("Damage and Conversion"));
        HostConsole.Execute("TutorialUIController.OnDismiss");
        Assert.True(manager.BrickGrid.TryGetBrick(new BrickLocation(BrickRow.Centre, BrickColumn.Centre), out Brick brick));
        StandardBoardTests.Enter(ball, brick.BrickCollider);
        Assert.True(AtStage("Energy and Overflow") && !paddle.IsFrozen);
        HostConsole.Execute("TutorialUIController.OnDismiss");
        StandardBoardTests.Enter(ball, computerEdge.GetComponent<Collider2D>());
        Assert.True(AtStage("Warden Launch"));
        HostConsole.Execute("TutorialUIController.OnDismiss");
        // The player's serve is taken once the match's opening wait (15 seconds of game time) is over; the ball is held
        // till then.
        int frame = 0;
        Assert.True(EngineLoop.RunUntil(() =>
        {
            if (++frame % 30 == 0)
            {
                HostConsole.Execute("swipe 540 300 100 540");
            }

            return AtStage("Crown");
        }, 5f, 0.05f));
        HostConsole.Execute("TutorialUIController.OnDismiss");
        Assert.True(AtStage("Good luck and have fun!"));
        HostConsole.Execute("TutorialUIController.OnFinalDismiss");
        Assert.True(TutorialPrefs.HasBeenCompleted);
        Assert.True(ball.Body.linearVelocity.y > 0f);

        HostConsole.Execute("MatchFlowCoordinator.ReturnToHome");
        HostConsole.Execute("HelpUIController.ShowHelpPanel");
        Assert.Equal(string.Empty, HostConsole.Execute("click dualTutorialButton"));
        Assert.Equal(GameType.DualBall, manager.GameType);
        Assert.True(AtStage("Dual Ball Tutorial"));
        Assert.True(EngineLoop.RunUntil(() => manager.IsMatchActive, 5f));
        HostConsole.Execute("TutorialUIController.OnFinalDismiss");
        Assert.True(EngineLoop.RunUntil(() => manager.SecondaryBall.Body.linearVelocity.y < 0f, 5f));
    }

    [Fact]
    public void SettingChangedIsRestoredAndAppliedAfterARelaunch()
    {
        HostScenes.BuildClientScene();
        EngineLoop.Step(1f / 60f);
        HostConsole.Execute("PlayerSettingsController.OpenSettingsPanel");
        Assert.Equal(string.Empty, HostConsole.Execute("click damageUiToggle"));
        HostConsole.Execute("PlayerSettingsController.CloseSettingsPanel");

        EngineLoop.Reset();
        HostScenes.BuildClientScene();
        EngineLoop.Step(1f / 60f);

        // Damage numbers off: every brick's health text and the ball's damage text are hidden.
        var texts = UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include)
            .Where(t => t.name == "healthText" || t.name == "damageText").ToArray();
        Assert.NotEmpty(texts);
        Assert.All(texts, t => Assert.False(t.gameObject.activeSelf));
    }

    [Fact]
    public void TutorialOfferShowsOnceOnEnteringHomeUntilSkipped()
    {
        SignIn();
        Assert.DoesNotContain("onboardingPanel", HostConsole.Screen());
        HostConsole.Execute("click startButton");
        Assert.Equal(string.Empty, HostConsole.Execute("click onboardingPanel/skipButton"));
        Assert.DoesNotContain("onboardingPanel", HostConsole.Screen());

        EngineLoop.Reset();
        SignIn();
        HostConsole.Execute("click startButton");
        Assert.DoesNotContain("onboardingPanel", HostConsole.Screen());
    }

    /// <summary>The tutorial's popup shows the stage of that title.</summary>
    private static bool AtStage(string title)
    {
        return HostConsole.Screen().Contains("popupTitleText: " + title);
    }
}
