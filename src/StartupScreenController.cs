/*
 * Drives the startup screen: a privacy notice that must be acknowledged before the start button
 * works, account labels kept in step with the application state provider, and the switch to the
 * home menu. Entering home sets a static flag and raises a static event, both shared by every
 * instance. Each later return to the startup screen retries the handshake when no session exists
 * and none is running.
 */
using System;
using System.Threading;
using IxleTor.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Enters the home menu only after the startup handshake has completed.
/// </summary>
[DisallowMultipleComponent]
public sealed class StartupScreenController : MonoBehaviour
{
    private const string PrivacyPolicyUrl = "https://studio.example/games/ixletor/privacy-policy";

    /// <summary>Raised when the player has passed the startup screen and the home menu should be visible.</summary>
    public static event Action EnteredHome;

    /// <summary>Whether the current play session has advanced past the startup screen.</summary>
    public static bool HasEnteredHome { get; private set; }

    /// <summary>
    /// False until the first ShowStartupScreen call, so the screen shown from Awake never triggers
    /// a retry.
    /// </summary>
    private bool hasShownStartupScreen;
    private bool isRetryingAccountSession;
    private readonly CancellationTokenSource lifetimeCancellation = new CancellationTokenSource();

    [Header("Dependencies")]
    [SerializeField] private ApplicationStateProvider applicationStateProvider;
    [SerializeField] private IxleTorManager ixleTorManager;

    [Header("Roots")]
    [SerializeField] private GameObject startupScreenRoot;
    [SerializeField] private GameObject homeMenuPanel;
    [SerializeField] private GameObject switchAccountPanel;

    [Header("Controls")]
    [SerializeField] private Button startButton;
    [SerializeField] private Button switchAccountButton;
    [SerializeField] private Button exitButton;

    [Header("Labels")]
    [SerializeField] private TMP_Text welcomeText;
    [SerializeField] private TMP_Text playerIdText;

    [Header("Privacy Notice")]
    [SerializeField] private GameObject privacyNoticePanel;
    [SerializeField] private Button privacyContinueButton;
    [SerializeField] private Button privacyPolicyButton;
    [SerializeField] private Button privacyExitButton;

    /// <summary>
    /// Validation throws before Bind runs, so Bind can use the privacy buttons without null checks.
    /// </summary>
    private void Awake()
    {
        ValidatePrivacyNotice();
        Bind();
        ShowStartupScreen();
    }

    private void OnEnable()
    {
        // Changes made while the component was disabled were not observed, so the labels are
        // refreshed on every enable.
        if (applicationStateProvider) applicationStateProvider.Changed += HandleApplicationStateChanged;
        RefreshAccountText();
    }

    private void OnDisable()
    {
        if (applicationStateProvider) applicationStateProvider.Changed -= HandleApplicationStateChanged;
    }

    private void OnDestroy()
    {
        lifetimeCancellation.Cancel();
        lifetimeCancellation.Dispose();
        Unbind();
    }

    private void Bind()
    {
        if (startButton) startButton.onClick.AddListener(EnterHome);
        if (switchAccountButton) switchAccountButton.onClick.AddListener(OpenSwitchAccountPanel);
        if (exitButton) exitButton.onClick.AddListener(QuitApplication);
        privacyContinueButton.onClick.AddListener(AcknowledgePrivacyNotice);
        privacyPolicyButton.onClick.AddListener(OpenPrivacyPolicy);
        privacyExitButton.onClick.AddListener(QuitApplication);
    }

    private void Unbind()
    {
        // Unbind checks every button with Unity's object test, including the privacy buttons that
        // Bind uses unchecked.
        if (startButton) startButton.onClick.RemoveListener(EnterHome);
        if (switchAccountButton) switchAccountButton.onClick.RemoveListener(OpenSwitchAccountPanel);
        if (exitButton) exitButton.onClick.RemoveListener(QuitApplication);
        if (privacyContinueButton) privacyContinueButton.onClick.RemoveListener(AcknowledgePrivacyNotice);
        if (privacyPolicyButton) privacyPolicyButton.onClick.RemoveListener(OpenPrivacyPolicy);
        if (privacyExitButton) privacyExitButton.onClick.RemoveListener(QuitApplication);
    }

    public void ShowStartupScreen()
    {
        // Evaluated before hasShownStartupScreen is set. The first call passes false and never
        // retries. A later call with a null session and no handshake running returns true. A
        // missing provider counts as no session and no running handshake.
        bool retryAccountSession = ShouldRetryAccountSession(
            hasShownStartupScreen,
            applicationStateProvider ? applicationStateProvider.Session : null,
            applicationStateProvider && applicationStateProvider.IsStartupHandshakeRunning);
        hasShownStartupScreen = true;
        HasEnteredHome = false;

        if (startupScreenRoot) startupScreenRoot.SetActive(true);
        if (homeMenuPanel) homeMenuPanel.SetActive(false);
        RefreshPrivacyNotice();
        RefreshAccountText();

        if (retryAccountSession) RetryAccountSession();
    }

    public void EnterHome()
    {
        // Guards callers other than the start button, which stays disabled until acknowledgement.
        // Such a call shows the notice again instead of entering home.
        if (!StartupPrivacyNoticePrefs.HasAcknowledged)
        {
            RefreshPrivacyNotice();
            return;
        }

        HasEnteredHome = true;
        if (startupScreenRoot) startupScreenRoot.SetActive(false);
        if (homeMenuPanel) homeMenuPanel.SetActive(true);

        EnteredHome?.Invoke();
    }

    public void OpenSwitchAccountPanel()
    {
        if (switchAccountPanel) switchAccountPanel.SetActive(true);
    }

    public void QuitApplication()
    {
        // Does nothing when no manager is assigned.
        if (ixleTorManager) ixleTorManager.QuitApplication();
    }

    private void AcknowledgePrivacyNotice()
    {
        StartupPrivacyNoticePrefs.Acknowledge();
        RefreshPrivacyNotice();
    }

    private static void OpenPrivacyPolicy()
    {
        Application.OpenURL(PrivacyPolicyUrl);
    }

    private void RefreshPrivacyNotice()
    {
        bool acknowledged = StartupPrivacyNoticePrefs.HasAcknowledged;
        privacyNoticePanel.SetActive(!acknowledged);
        // Moved to the end of its siblings so it draws over them.
        privacyNoticePanel.transform.SetAsLastSibling();

        if (startButton) startButton.interactable = acknowledged;
    }

    private void HandleApplicationStateChanged(ApplicationStateSnapshot state)
    {
        RefreshAccountText();
    }

    /// <summary>
    /// Static and free of side effects, so the retry decision can be checked without a scene.
    /// </summary>
    internal static bool ShouldRetryAccountSession(bool hasShownStartupScreen, AuthSession session, bool isStartupHandshakeRunning)
    {
        return hasShownStartupScreen && session == null && !isStartupHandshakeRunning;
    }

    /// <summary>
    /// The flag blocks a second retry while one is pending. Failures are only logged as warnings,
    /// and a cancellation from OnDestroy is swallowed. The finally block always clears the flag and
    /// refreshes the labels.
    /// </summary>
    private async void RetryAccountSession()
    {
        if (isRetryingAccountSession || !applicationStateProvider) return;

        isRetryingAccountSession = true;
        try
        {
            await applicationStateProvider.RetryStartupAsync(lifetimeCancellation.Token);
        }
        catch (OperationCanceledException) when (lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"Account session retry failed: {exception.Message}", this);
        }
        finally
        {
            isRetryingAccountSession = false;
            RefreshAccountText();
        }
    }

    private void RefreshAccountText()
    {
        AccountPlayer player = applicationStateProvider && applicationStateProvider.Account != null
            ? applicationStateProvider.Account.Player
            : null;
        AccountBootstrapResult accountResult = applicationStateProvider
            ? applicationStateProvider.Account
            : null;

        PlayerProfileSnapshot profile = PlayerProfilePrefs.Load("Player", string.Empty, string.Empty, "bronze_3");

        if (welcomeText)
        {
            // Blank or whitespace-only names show as Guest.
            string displayName = string.IsNullOrWhiteSpace(profile.displayName)
                ? "Guest"
                : profile.displayName;
            // Shows "Welcome back" only when a bootstrap result exists and reports an account that
            // was not newly created. No provider or no result gives the plain welcome.
            welcomeText.text = accountResult != null && !accountResult.Created
                ? $"Welcome back, {displayName}"
                : $"Welcome, {displayName}";
        }

        if (playerIdText)
        {
            playerIdText.text = AccountPlayerCodeResolver.ResolveDisplayPlayerId(player);
        }
    }

    private void ValidatePrivacyNotice()
    {
        if (!privacyNoticePanel) throw new InvalidOperationException("Startup privacy notice panel has not been assigned.");
        if (!privacyContinueButton) throw new InvalidOperationException("Startup privacy continue button has not been assigned.");
        if (!privacyPolicyButton) throw new InvalidOperationException("Startup privacy policy button has not been assigned.");
        if (!privacyExitButton) throw new InvalidOperationException("Startup privacy exit button has not been assigned.");
    }
}
