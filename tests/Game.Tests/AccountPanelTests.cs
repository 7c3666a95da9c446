using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using IxleTor.Runtime;
using UnityEngine;
using Xunit;

/// <summary>
/// The account panels as a player works them on the host's client scene: e-mail sign-in on another device (after a
/// wrong code there), deleting a linked or a guest account, and the profile's name, icon and border; one-time codes read from
/// the backend's console.
/// </summary>
public sealed class AccountPanelTests : ClientStartTest
{
    private readonly string otherDevicePrefsPath = Path.Combine(Path.GetTempPath(), "account-panel-tests-" + Guid.NewGuid().ToString("N") + ".json");
    private ApplicationStateProvider state;

    public AccountPanelTests()
    {
        state = SignIn().GetComponentInChildren<ApplicationStateProvider>();
    }

    public override void Dispose()
    {
        base.Dispose();
        File.Delete(otherDevicePrefsPath);
    }

    [Fact]
    public void AWrongEmailSignInCodeIsRefusedAndTheSentCodeStillSignsIn()
    {
        LinkEmail("ada@example.com");
        HostConsole.Execute("ProfilePanelController.OpenNameUpdatePanel");
        HostConsole.Execute("type nameInputField Ada");
        HostConsole.Execute("ProfilePanelController.ConfirmNameUpdate");
        Assert.True(EngineLoop.RunUntil(() => Bootstrap(state.Session).Player.DisplayName == "Ada", 10f));
        AccountPlayer linked = state.Account.Player;
        string code = RequestSignInCodeOnAnotherDevice("ada@example.com");

        ConfirmSignInCode(code == "000000" ? "111111" : "000000");

        WaitForScreen("panel/statusText: Unable to verify that code. Request a new code if needed.");
        Assert.Null(state.Session);
        string projectRef = UnityEngine.Object.FindAnyObjectByType<AppEnvironmentProvider>().Config.SupabaseProjectRef;
        Assert.False(new PlayerPrefsAuthSessionRepository(projectRef).TryLoad(out _));

        // The backend spends a code only on a right try, so the one sent still works.
        // The panel closes once the account is restored.
        ConfirmSignInCode(code);
        Assert.True(EngineLoop.RunUntil(() => state.Session?.UserId == linked.AuthUserId, 10f));
        Assert.DoesNotContain("panel/statusText", HostConsole.Screen());
        Assert.Equal(linked.PlayerCode, state.Account.Player.PlayerCode);
        HostConsole.Execute("ProfilePanelController.OpenProfilePanel");
        Assert.Contains("ProfilePanelController/playerNameText: Ada", HostConsole.Screen());
    }

    /// <summary>A linked account confirms with the code sent to it; a guest, with no e-mail, by a second press alone.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DeletingAnAccountLeavesANewGuest(bool linked)
    {
        if (linked)
        {
            LinkEmail("ada@example.com");
        }

        AuthSession deleted = state.Session;

        HostConsole.Execute("ProfilePanelController.OpenDestructiveSettingsPanel");
        // The status load resets the slider, so it is slid once the panel is idle.
        WaitForScreen("panelRoot/statusText: Slide to unlock");
        HostConsole.Execute("slide unlockSlider 1");
        if (linked)
        {
            string code = CodeSentBy("click deleteAccountButton");
            // The code field shows once the request's reply is in.
            WaitForScreen("A verification code was sent");
            HostConsole.Execute("type panelRoot/otpInputField " + code);
            WaitForScreen("deleteAccountButton [button]");
        }
        else
        {
            HostConsole.Execute("click deleteAccountButton");
        }

        HostConsole.Execute("click deleteAccountButton");

        Assert.True(EngineLoop.RunUntil(() => state.IsReady && state.Session.UserId != deleted.UserId, 10f));
        Assert.True(state.Session.IsAnonymous);
        AccountClientException gone = Assert.Throws<AccountClientException>(() => Bootstrap(deleted));
        Assert.Equal("account_not_found", gone.ErrorCode);
    }

    [Fact]
    public void ProfileNameIconAndBorderAreSaved()
    {
        HostConsole.Execute("ProfilePanelController.OpenProfilePanel");
        HostConsole.Execute("ProfilePanelController.OpenNameUpdatePanel");
        HostConsole.Execute("type nameInputField Ada");
        HostConsole.Execute("ProfilePanelController.ConfirmNameUpdate");
        HostConsole.Execute("ProfilePanelController.OpenImageSelectPanel");
        Assert.Equal(string.Empty, HostConsole.Execute("click arbiter_crown"));
        Assert.Equal(string.Empty, HostConsole.Execute("click wardens_pledge_c"));
        HostConsole.Execute("ProfilePanelController.ConfirmImageSelection");

        Assert.True(EngineLoop.RunUntil(() => Bootstrap(state.Session).Player.DisplayName == "Ada", 10f));
        Assert.Contains("ProfilePanelController/playerNameText: Ada", HostConsole.Screen());
        PlayerProfileSnapshot profile = PlayerProfilePrefs.Load("Player", string.Empty, string.Empty, "bronze_3");
        Assert.Equal(("arbiter_crown", "wardens_pledge_c"), (profile.profileIconId, profile.profileBorderId));
    }

    /// <summary>Links an e-mail to the signed-in account through the profile panel.</summary>
    private void LinkEmail(string email)
    {
        // Once shown, the panel's first frame closes its edit panels (its Start), so the player taps after it.
        HostConsole.Execute("ProfilePanelController.OpenProfilePanel");
        EngineLoop.Step(1f / 60f);
        HostConsole.Execute("click linkOpenButton");
        HostConsole.Execute("type linkEmailInputField " + email);
        HostConsole.Execute("type linkOtpInputField " + CodeSentBy("click linkActionButton"));
        WaitForScreen("linkActionButtonText: Confirm");
        HostConsole.Execute("click linkActionButton");
        Assert.True(EngineLoop.RunUntil(() => state.Account.Player.Email == email, 10f));
    }

    /// <summary>
    /// Another device: a fresh scene and empty prefs, asking for a sign-in code before any guest account is made;
    /// returns the code sent.
    /// </summary>
    private string RequestSignInCodeOnAnotherDevice(string email)
    {
        EngineLoop.Reset();
        Environment.SetEnvironmentVariable("UNITY_PLAYERPREFS_PATH", otherDevicePrefsPath);
        state = HostScenes.BuildClientScene().GetComponentInChildren<ApplicationStateProvider>();
        HostConsole.Execute("click switchAccountButton");
        HostConsole.Execute("type emailInputField " + email);
        return CodeSentBy("click ExistingAccountAccessPanelController/panel/actionButton");
    }

    private static void ConfirmSignInCode(string code)
    {
        HostConsole.Execute("type otpInputField " + code);
        WaitForScreen("panel/actionButtonText: Confirm");
        HostConsole.Execute("click ExistingAccountAccessPanelController/panel/actionButton");
    }

    /// <summary>Runs the line that asks for a one-time code and returns the code the backend prints on its console.</summary>
    private static string CodeSentBy(string line)
    {
        TextWriter console = Console.Out;
        var text = new StringWriter();
        TextWriter output = TextWriter.Synchronized(text);
        Console.SetOut(output);
        try
        {
            HostConsole.Execute(line);
            Match code = Match.Empty;
            Assert.True(EngineLoop.RunUntil(() => (code = Regex.Match(Read(output, text), @"One-time code for \S+ \(\w+\): (\d{6})")).Success, 10f));
            return code.Groups[1].Value;
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    /// <summary>The synchronized writer locks itself while writing, so the text is read under the same lock.</summary>
    private static string Read(TextWriter output, StringWriter text)
    {
        lock (output)
        {
            return text.ToString();
        }
    }

    private static void WaitForScreen(string text)
    {
        Assert.True(EngineLoop.RunUntil(() => HostConsole.Screen().Contains(text), 10f), "not on screen: " + text);
    }

    private static AccountBootstrapResult Bootstrap(AuthSession session)
    {
        string apiBaseUrl = UnityEngine.Object.FindAnyObjectByType<AppEnvironmentProvider>().Config.ApiBaseUrl;
        return Run(new AccountClient(apiBaseUrl, new UnityWebRequestJsonHttpClient()).BootstrapAsync(session, CancellationToken.None));
    }
}
