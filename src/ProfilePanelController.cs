/*
 * Runs a Unity profile screen. It loads a locally stored profile, checks the name and cosmetic ids
 * against defaults and the cosmetic library, and shows them through address binders or by setting
 * images directly. Name and icon/border edits are held as pending values until confirmed.
 * Confirmed edits are saved locally first and then sent to the account service when a session
 * exists, and a server name only replaces the local one when its timestamp is not older. A
 * separate email-link flow is a small state machine: request a one-time code under a cooldown,
 * then verify a six-digit code, persist the returned session and apply it to application state.
 * EnsureLoaded must run before anything reads currentProfile, so the public entry points and
 * lifecycle methods call it first.
 */
using System;
using System.Threading;
using IxleTor.Runtime;
using IxleTor.Runtime.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

[DisallowMultipleComponent]
public sealed class ProfilePanelController : MonoBehaviour
{
    /// <summary>
    /// Used in three places: as the OTP field's character limit, as the digit cap in SanitizeOtp,
    /// and as the exact length a code must have before confirmation is allowed.
    /// </summary>
    private const int LinkOtpLength = 6;
    private const string LinkSendRequestText = "Request";
    private const string LinkConfirmText = "Confirm";
    private const string LinkRequestingText = "Sending...";
    private const string LinkConfirmingText = "Confirming...";
    private const string LinkNotLinkedText = "Email not yet linked.";

    [Header("References")]
    [SerializeField] private IxleTorManager ixleTorManager;
    [SerializeField] private AppEnvironmentProvider environmentProvider;
    [SerializeField] private ApplicationStateProvider applicationStateProvider;

    [Header("Library")]
    [SerializeField] private ProfileCosmeticLibrary cosmeticLibrary;
    [SerializeField] private RankVisualLibrary rankVisualLibrary;

    [Header("Panel Roots")]
    [SerializeField] private GameObject profilePanel;
    [SerializeField] private GameObject nameUpdatePanel;
    [SerializeField] private GameObject imageSelectPanel;
    [SerializeField] private GameObject linkEmailPanel;

    [Header("Profile Display")]
    [SerializeField] private TMP_Text playerNameText;
    [SerializeField] private TMP_Text playerIdText;
    [SerializeField] private Image profileIconImage;
    [SerializeField] private Image profileBorderImage;
    [SerializeField] private Image rankIconImage;
    [SerializeField] private Image rankTextImage;
    [SerializeField] private ImageSpriteBinder profileIconSpriteBinder;
    [SerializeField] private ImageMaterialBinder profileIconMaterialBinder;
    [SerializeField] private ImageSpriteBinder profileBorderSpriteBinder;
    [SerializeField] private ImageMaterialBinder profileBorderMaterialBinder;
    [SerializeField] private ImageSpriteBinder rankIconSpriteBinder;
    [SerializeField] private ImageSpriteBinder rankTextSpriteBinder;

    [Header("Name Update")]
    [SerializeField] private TMP_InputField nameInputField;
    [SerializeField] private TMP_Text nameWarningText;

    [Header("Email Link")]
    [SerializeField] private TMP_InputField linkEmailInputField;
    [SerializeField] private TMP_InputField linkOtpInputField;
    [SerializeField] private Button linkActionButton;
    [SerializeField] private TMP_Text linkActionButtonText;
    [SerializeField] private TMP_Text linkCooldownText;
    [SerializeField] private Button linkOpenButton;
    [SerializeField] private Button linkPanelDismissButton;
    /// <summary>
    /// Measured against Time.unscaledTime, so the countdown keeps running when the time scale is
    /// zero. Negative values are clamped to zero when a request starts.
    /// </summary>
    [SerializeField] private float linkRequestCooldownSeconds = 60f;

    [Header("Destructive Settings")]
    [SerializeField] private Button destructiveSettingsButton;
    [SerializeField] private DestructiveActionsPanelController destructiveActionsPanelController;

    [Header("Visual Options")]
    [SerializeField] private ProfileVisualOptionButton[] optionButtons = Array.Empty<ProfileVisualOptionButton>();
    /// <summary>
    /// When true, picking an option shows the pending icon/border on the main profile images
    /// straight away. When false, only the option buttons' selected state changes until the
    /// selection is confirmed.
    /// </summary>
    [SerializeField] private bool previewPendingSelection = true;

    [Header("Defaults")]
    [SerializeField] private string defaultDisplayName = "Player";
    [SerializeField] private string defaultIconId;
    [SerializeField] private string defaultBorderId;
    [SerializeField] private string defaultRankId = "bronze_3";

    /// <summary>
    /// The committed profile. Its fields are changed in place and written back with
    /// PlayerProfilePrefs.Save. It is only meaningful after EnsureLoaded has run.
    /// </summary>
    private PlayerProfileSnapshot currentProfile;
    private string localPlayerId;
    /// <summary>
    /// Unconfirmed edits. Dismiss, close and revert paths reset these from currentProfile.
    /// </summary>
    private string pendingDisplayName;
    private string pendingIconId;
    private string pendingBorderId;
    private IAccountAccessClient accountAccessClient;
    /// <summary>
    /// Two AccountClient instances are created lazily with identical settings: one for the
    /// bootstrap after linking, one for profile updates.
    /// </summary>
    private IAccountClient linkAccountClient;
    private IAccountClient profileAccountClient;
    private IAuthSessionRepository linkSessionRepository;
    private string pendingLinkEmail;
    /// <summary>
    /// Unscaled-time deadline for the next code request. Zero, or any past value, means no
    /// cooldown.
    /// </summary>
    private float linkCooldownEndsAt;
    private EmailLinkFlowState linkFlowState;
    private bool loaded;

    /// <summary>
    /// Creates the client on first use and reuses it afterwards. ResolveEnvironmentConfig throws if
    /// no provider is assigned, and the async callers catch and log that.
    /// </summary>
    private IAccountClient GetOrCreateProfileAccountClient()
    {
        if (profileAccountClient != null)
        {
            return profileAccountClient;
        }

        var environmentConfig = ResolveEnvironmentConfig();
        profileAccountClient = new AccountClient(
            environmentConfig.ApiBaseUrl,
            new UnityWebRequestJsonHttpClient(),
            timeoutSeconds: AccountWire.DefaultTimeoutSeconds);
        return profileAccountClient;
    }

    /// <summary>
    /// Timestamp-based last-writer-wins. If the local name was stamped at T and the server's at T
    /// minus one minute, the server name is ignored. A server stamp equal to or later than T is
    /// adopted. A server name without a timestamp counts as MinValue, so it loses whenever the
    /// stored local stamp is later than MinValue.
    /// </summary>
    private void ApplyServerDisplayName(AccountPlayer player)
    {
        if (player == null || string.IsNullOrWhiteSpace(player.DisplayName))
        {
            return;
        }

        DateTimeOffset localSyncUpdatedAtUtc = PlayerProfileDisplayNameSyncPrefs.LoadUpdatedAtUtc();
        DateTimeOffset serverSyncUpdatedAtUtc = player.DisplayNameUpdatedAtUtc ?? DateTimeOffset.MinValue;
        if (serverSyncUpdatedAtUtc < localSyncUpdatedAtUtc)
        {
            return;
        }

        // The pending name is synced as well, so a later revert does not bring back the replaced
        // local name.
        currentProfile.displayName = SanitizeDisplayName(player.DisplayName);
        pendingDisplayName = currentProfile.displayName;
        PlayerProfilePrefs.Save(currentProfile);
        // Only real server stamps are stored, so adopting an unstamped name does not push the
        // local stamp back to MinValue.
        if (serverSyncUpdatedAtUtc > DateTimeOffset.MinValue)
        {
            PlayerProfileDisplayNameSyncPrefs.SaveUpdatedAtUtc(serverSyncUpdatedAtUtc);
        }

        ApplyCurrentProfileToView();
    }

    /// <summary>
    /// Reads the cached account player from application state. A missing provider or account gives
    /// null, and ApplyServerDisplayName ignores null.
    /// </summary>
    private void ReconcileDisplayNameWithAccount()
    {
        AccountPlayer accountPlayer =
            applicationStateProvider != null
                && applicationStateProvider.Account != null
                ? applicationStateProvider.Account.Player
                : null;

        ApplyServerDisplayName(accountPlayer);
    }

    /// <summary>
    /// Bound once in Awake and removed in OnDestroy, so the listener stays attached while the
    /// component is disabled.
    /// </summary>
    private void BindDestructiveSettingsControls()
    {
        if (destructiveSettingsButton != null)
        {
            destructiveSettingsButton.onClick.AddListener(OpenDestructiveSettingsPanel);
        }
    }

    private void UnbindDestructiveSettingsControls()
    {
        if (destructiveSettingsButton != null)
        {
            destructiveSettingsButton.onClick.RemoveListener(OpenDestructiveSettingsPanel);
        }
    }

    /// <summary>
    /// Every listener added here has a matching RemoveListener in UnbindLinkControls. Keep the two
    /// lists paired, or OnDestroy will leave handlers attached.
    /// </summary>
    private void BindLinkControls()
    {
        if (linkOpenButton != null)
        {
            linkOpenButton.onClick.AddListener(OpenEmailLinkPanel);
        }

        if (linkPanelDismissButton != null)
        {
            linkPanelDismissButton.onClick.AddListener(CloseEmailLinkPanel);
        }

        if (linkActionButton != null)
        {
            linkActionButton.onClick.AddListener(HandleLinkActionButtonClicked);
        }

        if (linkEmailInputField != null)
        {
            linkEmailInputField.onValueChanged.AddListener(HandleLinkInputChanged);
        }

        if (linkOtpInputField != null)
        {
            // The limit is also reapplied on every RefreshLinkPanelView.
            linkOtpInputField.characterLimit = LinkOtpLength;
            linkOtpInputField.onValueChanged.AddListener(HandleLinkOtpChanged);
        }
    }

    private void UnbindLinkControls()
    {
        if (linkOpenButton != null)
        {
            linkOpenButton.onClick.RemoveListener(OpenEmailLinkPanel);
        }

        if (linkPanelDismissButton != null)
        {
            linkPanelDismissButton.onClick.RemoveListener(CloseEmailLinkPanel);
        }

        if (linkActionButton != null)
        {
            linkActionButton.onClick.RemoveListener(HandleLinkActionButtonClicked);
        }

        if (linkEmailInputField != null)
        {
            linkEmailInputField.onValueChanged.RemoveListener(HandleLinkInputChanged);
        }

        if (linkOtpInputField != null)
        {
            linkOtpInputField.onValueChanged.RemoveListener(HandleLinkOtpChanged);
        }
    }

    private void OpenEmailLinkPanel()
    {
        if (linkEmailPanel != null)
        {
            linkEmailPanel.SetActive(true);
        }

        RefreshLinkPanelView();
    }

    /// <summary>
    /// Closing keeps the pending email and state while the cooldown is running, so reopening
    /// resumes waiting for the code. After the cooldown the flow is cleared.
    /// </summary>
    private void CloseEmailLinkPanel()
    {
        if (linkEmailPanel != null)
        {
            linkEmailPanel.SetActive(false);
        }

        ResetLinkFlowIfCooldownInactive();
    }

    /// <summary>
    /// Returns the flow to Idle with no cooldown. The fields are cleared with SetTextWithoutNotify
    /// so that clearing them does not fire the change handlers, which would refresh the view
    /// mid-reset.
    /// </summary>
    private void ResetLinkFlow()
    {
        pendingLinkEmail = string.Empty;
        linkCooldownEndsAt = 0f;
        linkFlowState = EmailLinkFlowState.Idle;

        if (linkEmailInputField != null)
        {
            linkEmailInputField.SetTextWithoutNotify(string.Empty);
        }

        if (linkOtpInputField != null)
        {
            linkOtpInputField.SetTextWithoutNotify(string.Empty);
        }
    }

    private void ResetLinkFlowIfCooldownInactive()
    {
        if (IsLinkCooldownActive())
        {
            return;
        }

        ResetLinkFlow();
    }

    /// <summary>
    /// Derives every control's state from linkFlowState, the cooldown and the field contents. The
    /// email field locks once a request is pending. The OTP field is editable only while a request
    /// is pending and nothing is in flight. Update calls this every frame while the panel is open.
    /// </summary>
    private void RefreshLinkPanelView()
    {
        bool otpReady = IsLinkOtpReady();
        bool cooldownActive = IsLinkCooldownActive();
        bool hasPendingRequest = HasPendingLinkRequest();
        bool isBusy = IsLinkBusy();
        bool canConfirm = CanConfirmLinkOtp(otpReady);

        if (linkEmailInputField != null)
        {
            linkEmailInputField.interactable = !hasPendingRequest && !isBusy;
        }

        if (linkOtpInputField != null)
        {
            linkOtpInputField.characterLimit = LinkOtpLength;
            linkOtpInputField.interactable = hasPendingRequest && !isBusy;
        }

        if (linkActionButtonText != null)
        {
            if (isBusy)
            {
                linkActionButtonText.text = linkFlowState == EmailLinkFlowState.ConfirmingCode
                    ? LinkConfirmingText
                    : LinkRequestingText;
            }
            else
            {
                // Shows the Confirm label only when a full code is typed in a state that accepts
                // it. Otherwise it shows the Request label, including while waiting for a code.
                linkActionButtonText.text = canConfirm
                    ? LinkConfirmText
                    : LinkSendRequestText;
            }
        }

        if (linkActionButton != null)
        {
            // Example: in AwaitingCode with three digits typed and 40s of cooldown left,
            // canConfirm and canRequest are both false, so the button is disabled. When the
            // cooldown ends it turns into a resend button.
            bool canRequest = !string.IsNullOrWhiteSpace(GetLinkEmail()) && !cooldownActive;
            linkActionButton.interactable = !isBusy && (canConfirm || canRequest);
        }

        if (linkCooldownText != null)
        {
            linkCooldownText.text = ResolveLinkCooldownText(cooldownActive);
        }
    }

    /// <summary>
    /// Checks run in priority order: explicit outcome states first, then the in-flight states, then
    /// the cooldown countdown, then the idle linked or not-linked status, and finally a resend
    /// hint.
    /// </summary>
    private string ResolveLinkCooldownText(bool cooldownActive)
    {
        if (linkFlowState == EmailLinkFlowState.Linked)
        {
            return ResolveLinkedEmailStatus();
        }

        if (linkFlowState == EmailLinkFlowState.RequestFailed)
        {
            return "Failed. Check the email and try again.";
        }

        if (linkFlowState == EmailLinkFlowState.VerifyFailed)
        {
            return "Failed. Check the code or request a new one.";
        }

        if (linkFlowState == EmailLinkFlowState.ConfirmingCode)
        {
            return "Confirming code...";
        }

        if (linkFlowState == EmailLinkFlowState.RequestingCode)
        {
            return "Requesting code...";
        }

        if (cooldownActive)
        {
            // Example: 59.2s left gives CeilToInt 60 and shows "60s". The Max keeps the shown
            // value at least 1.
            int secondsRemaining = Mathf.CeilToInt(linkCooldownEndsAt - Time.unscaledTime);
            return $"Resend available in {Mathf.Max(1, secondsRemaining)}s";
        }

        if (!HasPendingLinkRequest())
        {
            return ResolveLinkedEmailStatus();
        }

        return "Resend if the code cannot be found.";
    }

    private void HandleLinkInputChanged(string _)
    {
        RefreshLinkPanelView();
    }

    /// <summary>
    /// Strips non-digits and caps the result at six, for example "12a-34" becomes "1234". The
    /// cleaned text is written back without notify so this handler does not run again on its own
    /// change.
    /// </summary>
    private void HandleLinkOtpChanged(string value)
    {
        string sanitized = SanitizeOtp(value);
        if (!string.Equals(value, sanitized, StringComparison.Ordinal))
        {
            // The null check is not needed here because this handler is only bound when the OTP
            // field exists.
            linkOtpInputField.SetTextWithoutNotify(sanitized);
        }

        RefreshLinkPanelView();
    }

    /// <summary>
    /// async void, so every exception must be handled here. The busy guard stops a second click
    /// while a request or confirmation is in flight. Any unexpected exception from either path is
    /// logged and shown with the request-failure text.
    /// </summary>
    private async void HandleLinkActionButtonClicked()
    {
        if (IsLinkBusy())
        {
            return;
        }

        try
        {
            if (CanConfirmLinkOtp(IsLinkOtpReady()))
            {
                await ConfirmEmailLinkAsync(CancellationToken.None);
            }
            else
            {
                await RequestEmailLinkAsync(CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Debug.LogException(ex, this);
            linkFlowState = EmailLinkFlowState.RequestFailed;
            RefreshLinkPanelView();
        }
    }

    /// <summary>
    /// Sets the flow state and starts the cooldown before awaiting, so the button disables and the
    /// countdown begins immediately. Success moves to AwaitingCode. A failure other than
    /// cancellation shows RequestFailed and clears the cooldown so the user can retry at once.
    /// </summary>
    private async Awaitable RequestEmailLinkAsync(CancellationToken cancellationToken)
    {
        AuthSession session = ResolveEmailMutableSession();
        if (session == null)
        {
            return;
        }

        string email = GetLinkEmail();
        if (string.IsNullOrWhiteSpace(email))
        {
            return;
        }

        // The email is captured here and later used by ConfirmEmailLinkAsync. The email field is
        // locked while a request is pending.
        pendingLinkEmail = email;
        linkFlowState = EmailLinkFlowState.RequestingCode;
        linkCooldownEndsAt = Time.unscaledTime + Mathf.Max(0f, linkRequestCooldownSeconds);

        if (linkOtpInputField != null)
        {
            // Clears any code from an earlier request so it cannot be confirmed against the new
            // one.
            linkOtpInputField.SetTextWithoutNotify(string.Empty);
        }

        RefreshLinkPanelView();

        try
        {
            await GetOrCreateAccountAccessClient()
                .RequestEmailLinkOtpAsync(session, pendingLinkEmail, cancellationToken);
            linkFlowState = EmailLinkFlowState.AwaitingCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            linkFlowState = EmailLinkFlowState.RequestFailed;
            linkCooldownEndsAt = 0f;
            RefreshLinkPanelView();
            return;
        }

        RefreshLinkPanelView();
    }

    /// <summary>
    /// Order matters: verify returns an updated session, bootstrap runs with that session, and only
    /// after both succeed is the session persisted and applied to application state. A failure in
    /// either call leaves the stored session untouched and shows VerifyFailed, which still allows
    /// the code to be retyped.
    /// </summary>
    private async Awaitable ConfirmEmailLinkAsync(CancellationToken cancellationToken)
    {
        AuthSession session = ResolveEmailMutableSession();
        if (session == null)
        {
            return;
        }

        string otp = GetLinkOtp();
        // The early return is silent, so the state stays as it was and no error text appears.
        if (otp.Length != LinkOtpLength)
        {
            return;
        }

        // Falls back to the current field text when no captured email exists.
        string email = string.IsNullOrWhiteSpace(pendingLinkEmail)
            ? GetLinkEmail()
            : pendingLinkEmail;

        linkFlowState = EmailLinkFlowState.ConfirmingCode;
        RefreshLinkPanelView();

        try
        {
            AuthSession updatedSession = await GetOrCreateAccountAccessClient()
                .VerifyEmailLinkOtpAsync(session, email, otp, cancellationToken);
            AccountBootstrapResult bootstrap = await GetOrCreateLinkAccountClient()
                .BootstrapAsync(updatedSession, cancellationToken);

            GetOrCreateLinkSessionRepository().Save(updatedSession);
            if (applicationStateProvider != null)
            {
                applicationStateProvider.State.Apply(updatedSession, bootstrap);
            }

            ApplyCurrentProfileToView();
            // After a successful link this returns the flow to Idle with no cooldown. The status
            // line then reads the account email from application state through
            // ResolveLinkedEmailStatus.
            ResetLinkFlow();
            RefreshLinkPanelView();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            linkFlowState = EmailLinkFlowState.VerifyFailed;
            RefreshLinkPanelView();
        }
    }

    private IAccountAccessClient GetOrCreateAccountAccessClient()
    {
        if (accountAccessClient != null)
        {
            return accountAccessClient;
        }

        var environmentConfig = ResolveEnvironmentConfig();
        // Uses a fixed 15-second timeout, unlike the AccountClient instances, which use
        // AccountWire.DefaultTimeoutSeconds.
        accountAccessClient = new AccountAccessClient(
            environmentConfig.ApiBaseUrl,
            new UnityWebRequestJsonHttpClient(),
            timeoutSeconds: 15);
        return accountAccessClient;
    }

    private IAccountClient GetOrCreateLinkAccountClient()
    {
        if (linkAccountClient != null)
        {
            return linkAccountClient;
        }

        var environmentConfig = ResolveEnvironmentConfig();
        linkAccountClient = new AccountClient(
            environmentConfig.ApiBaseUrl,
            new UnityWebRequestJsonHttpClient(),
            timeoutSeconds: AccountWire.DefaultTimeoutSeconds);
        return linkAccountClient;
    }

    private IAuthSessionRepository GetOrCreateLinkSessionRepository()
    {
        if (linkSessionRepository != null)
        {
            return linkSessionRepository;
        }

        var environmentConfig = ResolveEnvironmentConfig();
        // The repository is keyed by the configured project ref. That is where the verified
        // session is saved after linking.
        linkSessionRepository = new PlayerPrefsAuthSessionRepository(environmentConfig.SupabaseProjectRef);
        return linkSessionRepository;
    }

    /// <summary>
    /// Every lazily created client and repository depends on this, so a missing provider surfaces
    /// as an InvalidOperationException the first time one is needed.
    /// </summary>
    private AppEnvironmentConfig ResolveEnvironmentConfig()
    {
        if (environmentProvider == null)
        {
            throw new InvalidOperationException("App environment provider has not been assigned.");
        }

        return environmentProvider.Config;
    }

    /// <summary>
    /// Without a session the flow is marked RequestFailed and the view refreshed before returning
    /// null, so callers can simply stop.
    /// </summary>
    private AuthSession ResolveEmailMutableSession()
    {
        AuthSession session =
            applicationStateProvider != null && applicationStateProvider.Session != null
                ? applicationStateProvider.Session
                : null;
        if (session == null)
        {
            linkFlowState = EmailLinkFlowState.RequestFailed;
            RefreshLinkPanelView();
            return null;
        }

        return session;
    }

    private bool IsLinkCooldownActive()
    {
        return linkCooldownEndsAt > Time.unscaledTime;
    }

    /// <summary>
    /// VerifyFailed counts as pending so the user can correct the code without sending a new
    /// request.
    /// </summary>
    private bool HasPendingLinkRequest()
    {
        return linkFlowState == EmailLinkFlowState.AwaitingCode
            || linkFlowState == EmailLinkFlowState.ConfirmingCode
            || linkFlowState == EmailLinkFlowState.VerifyFailed;
    }

    private bool IsLinkBusy()
    {
        return linkFlowState == EmailLinkFlowState.RequestingCode
            || linkFlowState == EmailLinkFlowState.ConfirmingCode;
    }

    /// <summary>
    /// Confirmation is only possible after a request has succeeded (AwaitingCode) or a verify has
    /// failed, never from Idle or RequestFailed.
    /// </summary>
    private bool CanConfirmLinkOtp(bool otpReady)
    {
        return otpReady
            && (linkFlowState == EmailLinkFlowState.AwaitingCode
                || linkFlowState == EmailLinkFlowState.VerifyFailed);
    }

    private bool IsLinkOtpReady()
    {
        return GetLinkOtp().Length == LinkOtpLength;
    }

    private string GetLinkEmail()
    {
        return linkEmailInputField != null
            ? linkEmailInputField.text.Trim()
            : string.Empty;
    }

    /// <summary>
    /// Reads the code through SanitizeOtp, so stray characters never count toward the six-digit
    /// length.
    /// </summary>
    private string GetLinkOtp()
    {
        return linkOtpInputField != null
            ? SanitizeOtp(linkOtpInputField.text)
            : string.Empty;
    }

    private string ResolveLinkedEmailStatus()
    {
        string accountEmail = ResolveCurrentAccountEmail();
        if (!string.IsNullOrWhiteSpace(accountEmail))
        {
            return $"Linked to {MaskEmail(accountEmail)}";
        }

        return LinkNotLinkedText;
    }

    /// <summary>
    /// Prefers the email on the cached account player. The captured pending email is used only in
    /// the Linked state.
    /// </summary>
    private string ResolveCurrentAccountEmail()
    {
        AccountPlayer accountPlayer =
            applicationStateProvider != null && applicationStateProvider.Account != null
                ? applicationStateProvider.Account.Player
                : null;
        if (accountPlayer != null && !string.IsNullOrWhiteSpace(accountPlayer.Email))
        {
            return accountPlayer.Email;
        }

        return linkFlowState == EmailLinkFlowState.Linked
            ? pendingLinkEmail
            : string.Empty;
    }

    /// <summary>
    /// Keeps the first and last two characters of the local part, for example "abcdef@x" becomes
    /// "ab****ef@x". Local parts of one or two characters repeat whole ("a@x" becomes "a****a@x").
    /// A missing '@', an '@' at the start or an '@' at the end all yield "****".
    /// </summary>
    private static string MaskEmail(string email)
    {
        int atIndex = email.IndexOf('@');
        if (atIndex <= 0 || atIndex >= email.Length - 1)
        {
            return "****";
        }

        string localPart = email.Substring(0, atIndex);
        string domainPart = email.Substring(atIndex + 1);
        string prefix = localPart.Length >= 2 ? localPart.Substring(0, 2) : localPart;
        string suffix = localPart.Length >= 2 ? localPart.Substring(Mathf.Max(0, localPart.Length - 2)) : localPart;
        return prefix + "****" + suffix + "@" + domainPart;
    }

    /// <summary>
    /// The buffer holds at most six characters. Each stored digit comes from a distinct input
    /// character and the loop stops at six, so count never exceeds the buffer length. Example: "1 2
    /// 3 4 5 6 7" becomes "123456".
    /// </summary>
    private static string SanitizeOtp(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        char[] chars = new char[Mathf.Min(value.Length, LinkOtpLength)];
        int count = 0;
        foreach (char character in value)
        {
            if (!char.IsDigit(character))
            {
                continue;
            }

            chars[count++] = character;
            if (count == LinkOtpLength)
            {
                break;
            }
        }

        return new string(chars, 0, count);
    }

    /// <summary>
    /// Hides all edit panels on open. The email-link flow survives this only while its cooldown is
    /// running.
    /// </summary>
    public void OpenProfilePanel()
    {
        EnsureLoaded();

        if (profilePanel != null)
        {
            profilePanel.SetActive(true);
        }

        HideEditPanelsImmediate();
        ApplyCurrentProfileToView();
    }

    /// <summary>
    /// Closing discards pending name and cosmetic edits and redraws from the committed profile.
    /// </summary>
    public void CloseProfilePanel()
    {
        if (profilePanel != null)
        {
            profilePanel.SetActive(false);
        }

        HideEditPanelsImmediate();
        RevertPendingState();
    }

    /// <summary>
    /// Starts the edit from the committed name, not from any leftover pending value.
    /// </summary>
    public void OpenNameUpdatePanel()
    {
        EnsureLoaded();

        pendingDisplayName = currentProfile.displayName;

        if (nameInputField != null)
        {
            nameInputField.text = pendingDisplayName;
            nameInputField.Select();
        }

        SetNameWarningVisible(false);

        if (nameUpdatePanel != null)
        {
            nameUpdatePanel.SetActive(true);
        }
    }

    public void DismissNameUpdatePanel()
    {
        pendingDisplayName = currentProfile.displayName;

        if (nameUpdatePanel != null)
        {
            nameUpdatePanel.SetActive(false);
        }

        SetNameWarningVisible(false);
    }

    /// <summary>
    /// Works local-first. A blank or whitespace-only name shows the warning and stops. Otherwise
    /// the trimmed name and a UtcNow stamp are saved and shown before any network call. The same
    /// stamp is sent to the server, so an echoed reply with that stamp passes the not-older check
    /// in ApplyServerDisplayName. Failures are only logged, and the local change is kept.
    /// </summary>
    public async void ConfirmNameUpdate()
    {
        EnsureLoaded();

        string sanitized = string.Empty;
        if (nameInputField != null)
        {
            sanitized = nameInputField.text.Trim();
        }

        if (string.IsNullOrWhiteSpace(sanitized))
        {
            SetNameWarningVisible(true);
            return;
        }

        currentProfile.displayName = sanitized;
        pendingDisplayName = sanitized;
        DateTimeOffset updatedAtUtc = DateTimeOffset.UtcNow;

        PlayerProfilePrefs.Save(currentProfile);
        PlayerProfileDisplayNameSyncPrefs.SaveUpdatedAtUtc(updatedAtUtc);
        ApplyCurrentProfileToView();

        if (nameUpdatePanel != null)
        {
            nameUpdatePanel.SetActive(false);
        }

        SetNameWarningVisible(false);

        AuthSession session =
            applicationStateProvider != null
                ? applicationStateProvider.Session
                : null;
        // Without a session the change stays local only. Anonymous sessions are not excluded here,
        // unlike the cosmetic update.
        if (session == null)
        {
            return;
        }

        try
        {
            AccountProfileUpdateResult result =
                await GetOrCreateProfileAccountClient().UpdateProfileAsync(
                    session,
                    sanitized,
                    updatedAtUtc,
                    CancellationToken.None);
            ApplyServerDisplayName(result.Player);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Debug.LogException(ex, this);
        }
    }

    public void OpenDestructiveSettingsPanel()
    {
        if (destructiveActionsPanelController != null)
        {
            destructiveActionsPanelController.OpenPanel();
        }
    }

    public void OpenImageSelectPanel()
    {
        EnsureLoaded();

        pendingIconId = currentProfile.profileIconId;
        pendingBorderId = currentProfile.profileBorderId;

        RefreshOptionButtons();

        if (imageSelectPanel != null)
        {
            imageSelectPanel.SetActive(true);
        }
    }

    public void DismissImageSelectPanel()
    {
        RevertPendingVisuals();

        if (imageSelectPanel != null)
        {
            imageSelectPanel.SetActive(false);
        }
    }

    /// <summary>
    /// Pending ids are revalidated against the library, falling back to the current ids, then saved
    /// and shown. The server update is skipped for missing or anonymous sessions. It sends a fresh
    /// UtcNow stamp that is not stored locally, and the response is not used.
    /// </summary>
    public async void ConfirmImageSelection()
    {
        EnsureLoaded();

        currentProfile.profileIconId = SanitizeCosmeticId(
            ProfileCosmeticType.Icon,
            pendingIconId,
            currentProfile.profileIconId);
        currentProfile.profileBorderId = SanitizeCosmeticId(
            ProfileCosmeticType.Border,
            pendingBorderId,
            currentProfile.profileBorderId);

        PlayerProfilePrefs.Save(currentProfile);
        ApplyCurrentProfileToView();
        RefreshOptionButtons();

        if (imageSelectPanel != null)
        {
            imageSelectPanel.SetActive(false);
        }

        AuthSession session = applicationStateProvider != null
            ? applicationStateProvider.Session
            : null;
        if (session == null || session.IsAnonymous)
        {
            return;
        }

        try
        {
            await GetOrCreateProfileAccountClient().UpdateProfileCosmeticsAsync(
                session,
                currentProfile.displayName,
                currentProfile.profileIconId,
                currentProfile.profileBorderId,
                DateTimeOffset.UtcNow,
                CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Debug.LogException(ex, this);
        }
    }

    /// <summary>
    /// Ids the library rejects are ignored. Only Icon and Border change pending state. For any
    /// other type nothing is stored, but the buttons are still refreshed.
    /// </summary>
    public void SelectPendingCosmetic(ProfileCosmeticType type, string cosmeticId)
    {
        EnsureLoaded();

        if (!IsValidCosmetic(type, cosmeticId))
        {
            return;
        }

        switch (type)
        {
            case ProfileCosmeticType.Icon:
                pendingIconId = cosmeticId;
                break;
            case ProfileCosmeticType.Border:
                pendingBorderId = cosmeticId;
                break;
        }

        if (previewPendingSelection)
        {
            ApplyPendingVisualsToView();
        }

        RefreshOptionButtons();
    }

    /// <summary>
    /// Runs once. It resolves the fallback ids, loads the stored profile, normalizes its name and
    /// cosmetic ids, and saves the result back so the stored data holds the normalized values. The
    /// loaded flag is set before reconciliation, so any call back into EnsureLoaded during it
    /// returns immediately.
    /// </summary>
    private void EnsureLoaded()
    {
        if (loaded)
        {
            return;
        }

        string defaultIcon = GetFallbackCosmeticId(ProfileCosmeticType.Icon, defaultIconId);
        string defaultBorder = GetFallbackCosmeticId(ProfileCosmeticType.Border, defaultBorderId);

        currentProfile = PlayerProfilePrefs.Load(
            defaultDisplayName,
            defaultIcon,
            defaultBorder,
            defaultRankId);
        currentProfile.displayName = SanitizeDisplayName(currentProfile.displayName);
        currentProfile.profileIconId = SanitizeCosmeticId(
            ProfileCosmeticType.Icon,
            currentProfile.profileIconId,
            defaultIcon);
        currentProfile.profileBorderId = SanitizeCosmeticId(
            ProfileCosmeticType.Border,
            currentProfile.profileBorderId,
            defaultBorder);

        // The rank id is only filled in when blank. It is not checked against the rank library.
        if (string.IsNullOrWhiteSpace(currentProfile.rankId))
        {
            currentProfile.rankId = defaultRankId;
        }

        pendingDisplayName = currentProfile.displayName;
        pendingIconId = currentProfile.profileIconId;
        pendingBorderId = currentProfile.profileBorderId;
        PlayerProfilePrefs.Save(currentProfile);
        localPlayerId = AccountPlayerCodeResolver.ResolveDisplayPlayerId(applicationStateProvider);
        loaded = true;

        ReconcileDisplayNameWithAccount();
    }

    /// <summary>
    /// Fallback chain: a trimmed input name, then the trimmed configured default, then the literal
    /// "Player" when both are blank.
    /// </summary>
    private string SanitizeDisplayName(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            if (!string.IsNullOrWhiteSpace(defaultDisplayName))
            {
                return defaultDisplayName.Trim();
            }

            return "Player";
        }

        return displayName.Trim();
    }

    /// <summary>
    /// Returns the candidate if the library has it, otherwise the fallback if valid, otherwise the
    /// library's own fallback id. Example: a stored icon the library no longer contains, with a
    /// valid current icon as the fallback, yields the current icon.
    /// </summary>
    private string SanitizeCosmeticId(ProfileCosmeticType type, string candidateId, string fallbackId)
    {
        if (!IsValidCosmetic(type, candidateId))
        {
            if (IsValidCosmetic(type, fallbackId))
            {
                return fallbackId;
            }

            return GetFallbackCosmeticId(type, fallbackId);
        }

        return candidateId;
    }

    /// <summary>
    /// Without a library the configured value is returned unchanged, even when it is blank.
    /// </summary>
    private string GetFallbackCosmeticId(ProfileCosmeticType type, string configuredFallback)
    {
        if (!IsValidCosmetic(type, configuredFallback))
        {
            if (cosmeticLibrary == null)
            {
                return configuredFallback;
            }

            return cosmeticLibrary.GetFallbackId(type);
        }

        return configuredFallback;
    }

    /// <summary>
    /// With no library assigned, any non-blank id counts as valid.
    /// </summary>
    private bool IsValidCosmetic(ProfileCosmeticType type, string cosmeticId)
    {
        return !string.IsNullOrWhiteSpace(cosmeticId) &&
            (cosmeticLibrary == null || cosmeticLibrary.Contains(type, cosmeticId));
    }

    public PlayerProfileSnapshot GetProfileSnapshot()
    {
        EnsureLoaded();
        return currentProfile;
    }

    /// <summary>
    /// The out values are set before the library call so they are defined when the library is
    /// missing.
    /// </summary>
    public bool TryGetCosmeticSprite(ProfileCosmeticType type, string cosmeticId, out Sprite sprite)
    {
        sprite = null;
        return cosmeticLibrary != null && cosmeticLibrary.TryGetSprite(type, cosmeticId, out sprite);
    }

    public bool TryGetCosmeticMaterial(ProfileCosmeticType type, string cosmeticId, out Material material)
    {
        material = null;
        return cosmeticLibrary != null && cosmeticLibrary.TryGetMaterial(type, cosmeticId, out material);
    }

    public bool TryGetCosmeticAddresses(
        ProfileCosmeticType type,
        string cosmeticId,
        out string spriteAddress,
        out string materialAddress)
    {
        spriteAddress = string.Empty;
        materialAddress = string.Empty;
        return cosmeticLibrary != null
            && cosmeticLibrary.TryGetAddresses(type, cosmeticId, out spriteAddress, out materialAddress);
    }

    public bool TryGetRankAddresses(
        string rankId,
        out string leagueSpriteAddress,
        out string tierSpriteAddress)
    {
        leagueSpriteAddress = string.Empty;
        tierSpriteAddress = string.Empty;
        return rankVisualLibrary != null
            && rankVisualLibrary.TryGetAddresses(rankId, out leagueSpriteAddress, out tierSpriteAddress);
    }

    /// <summary>
    /// The player id is re-resolved on every redraw so it follows account changes, but only when a
    /// text element exists to show it.
    /// </summary>
    private void ApplyCurrentProfileToView()
    {
        if (playerNameText != null)
        {
            playerNameText.text = currentProfile.displayName;
        }

        if (playerIdText != null)
        {
            localPlayerId = AccountPlayerCodeResolver.ResolveDisplayPlayerId(applicationStateProvider);
            playerIdText.text = localPlayerId;
        }

        ApplyCosmetic(
            ProfileCosmeticType.Icon,
            currentProfile.profileIconId,
            profileIconImage,
            profileIconSpriteBinder,
            profileIconMaterialBinder);
        ApplyCosmetic(
            ProfileCosmeticType.Border,
            currentProfile.profileBorderId,
            profileBorderImage,
            profileBorderSpriteBinder,
            profileBorderMaterialBinder);
        ApplyRankSprites(currentProfile.rankId);

        RefreshOptionButtons();
    }

    /// <summary>
    /// Only icon and border are previewed. The name and rank keep their committed values.
    /// </summary>
    private void ApplyPendingVisualsToView()
    {
        ApplyCosmetic(
            ProfileCosmeticType.Icon,
            pendingIconId,
            profileIconImage,
            profileIconSpriteBinder,
            profileIconMaterialBinder);
        ApplyCosmetic(
            ProfileCosmeticType.Border,
            pendingBorderId,
            profileBorderImage,
            profileBorderSpriteBinder,
            profileBorderMaterialBinder);
    }

    private void RevertPendingVisuals()
    {
        pendingIconId = currentProfile.profileIconId;
        pendingBorderId = currentProfile.profileBorderId;
        ApplyCurrentProfileToView();
    }

    /// <summary>
    /// Unlike RevertPendingVisuals, this also resets the pending name.
    /// </summary>
    private void RevertPendingState()
    {
        pendingDisplayName = currentProfile.displayName;
        pendingIconId = currentProfile.profileIconId;
        pendingBorderId = currentProfile.profileBorderId;
        ApplyCurrentProfileToView();
    }

    /// <summary>
    /// Prefers address binders, with the scope chosen by cosmetic type. Without a binder it sets
    /// the library's sprite or material on the image directly. When the library has no address
    /// entry, binders get an empty address, or the image is hidden and its material cleared.
    /// </summary>
    private void ApplyCosmetic(
        ProfileCosmeticType type,
        string cosmeticId,
        Image image,
        ImageSpriteBinder spriteBinder,
        ImageMaterialBinder materialBinder)
    {
        if (TryGetCosmeticAddresses(type, cosmeticId, out string spriteAddress, out string materialAddress))
        {
            if (spriteBinder != null)
            {
                spriteBinder.SetScope(type == ProfileCosmeticType.Icon
                    ? VisualAssetScope.ProfileIconSelection
                    : VisualAssetScope.ProfileBorderSelection);
                spriteBinder.SetAddress(spriteAddress);
            }
            else
            {
                ApplyCosmeticSprite(type, cosmeticId, image);
            }

            if (materialBinder != null)
            {
                materialBinder.SetScope(type == ProfileCosmeticType.Icon
                    ? VisualAssetScope.ProfileIconSelection
                    : VisualAssetScope.ProfileBorderSelection);
                materialBinder.SetAddress(materialAddress);
            }
            else
            {
                ApplyCosmeticMaterial(type, cosmeticId, image);
            }

            return;
        }

        // In this branch the scope is left as previously set. Only the address is cleared.
        if (spriteBinder != null)
        {
            spriteBinder.SetAddress(string.Empty);
        }
        else if (image != null)
        {
            image.sprite = null;
            image.enabled = false;
        }

        if (materialBinder != null)
        {
            materialBinder.SetAddress(string.Empty);
            return;
        }

        if (image != null)
        {
            image.material = null;
        }
    }

    /// <summary>
    /// Mirrors ApplyCosmetic for the two rank images. Without binders the sprites are fetched
    /// through VisualAssetService in the RankVisuals scope.
    /// </summary>
    private void ApplyRankSprites(string rankId)
    {
        if (TryGetRankAddresses(rankId, out string leagueSpriteAddress, out string tierSpriteAddress))
        {
            if (rankIconSpriteBinder != null)
            {
                rankIconSpriteBinder.SetScope(VisualAssetScope.RankVisuals);
                rankIconSpriteBinder.SetAddress(leagueSpriteAddress);
            }
            else
            {
                ApplyRankSprite(rankIconImage, leagueSpriteAddress);
            }

            if (rankTextSpriteBinder != null)
            {
                rankTextSpriteBinder.SetScope(VisualAssetScope.RankVisuals);
                rankTextSpriteBinder.SetAddress(tierSpriteAddress);
            }
            else
            {
                ApplyRankSprite(rankTextImage, tierSpriteAddress);
            }

            return;
        }

        if (rankIconSpriteBinder != null)
        {
            rankIconSpriteBinder.SetAddress(string.Empty);
        }
        else
        {
            ClearImage(rankIconImage);
        }

        if (rankTextSpriteBinder != null)
        {
            rankTextSpriteBinder.SetAddress(string.Empty);
        }
        else
        {
            ClearImage(rankTextImage);
        }
    }

    private void ApplyCosmeticSprite(ProfileCosmeticType type, string cosmeticId, Image image)
    {
        if (image == null)
        {
            return;
        }

        if (!TryGetCosmeticSprite(type, cosmeticId, out Sprite sprite))
        {
            image.sprite = null;
            image.enabled = false;
            return;
        }

        image.sprite = sprite;
        image.enabled = sprite != null;
    }

    private void ApplyCosmeticMaterial(ProfileCosmeticType type, string cosmeticId, Image image)
    {
        if (image == null)
        {
            return;
        }

        if (!TryGetCosmeticMaterial(type, cosmeticId, out Material material))
        {
            image.material = null;
            return;
        }

        image.material = material;
    }

    private void ApplyRankSprite(Image image, string spriteAddress)
    {
        if (image == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(spriteAddress))
        {
            image.sprite = null;
            image.enabled = false;
            return;
        }

        // A blank address or a null sprite both leave the image hidden rather than showing a stale
        // sprite.
        Sprite sprite = VisualAssetService.GetSprite(spriteAddress, VisualAssetScope.RankVisuals);
        if (sprite == null)
        {
            image.sprite = null;
            image.enabled = false;
            return;
        }

        image.sprite = sprite;
        image.enabled = true;
    }

    /// <summary>
    /// Unlike the cosmetic fallback, this also clears the material.
    /// </summary>
    private void ClearImage(Image image)
    {
        if (image == null)
        {
            return;
        }

        image.sprite = null;
        image.material = null;
        image.enabled = false;
    }

    /// <summary>
    /// The controller is reassigned on every pass, so buttons need no prior wiring. Selection is an
    /// ordinal string match against the pending ids. Any type other than Icon is compared with the
    /// pending border.
    /// </summary>
    private void RefreshOptionButtons()
    {
        foreach (ProfileVisualOptionButton optionButton in optionButtons)
        {
            if (optionButton == null)
            {
                continue;
            }

            optionButton.SetController(this);
            optionButton.RefreshPreview();

            bool selected = optionButton.CosmeticType == ProfileCosmeticType.Icon
                ? optionButton.CosmeticId == pendingIconId
                : optionButton.CosmeticId == pendingBorderId;
            optionButton.SetSelected(selected);
        }
    }

    /// <summary>
    /// Also clears the name warning and, unless the cooldown is running, the email-link flow.
    /// </summary>
    private void HideEditPanelsImmediate()
    {
        if (nameUpdatePanel != null)
        {
            nameUpdatePanel.SetActive(false);
        }

        if (imageSelectPanel != null)
        {
            imageSelectPanel.SetActive(false);
        }

        if (linkEmailPanel != null)
        {
            linkEmailPanel.SetActive(false);
        }

        ResetLinkFlowIfCooldownInactive();
        SetNameWarningVisible(false);
    }

    private void SetNameWarningVisible(bool visible)
    {
        if (nameWarningText == null)
        {
            return;
        }

        nameWarningText.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Listeners are bound here and removed in OnDestroy, so they stay attached across disable and
    /// enable.
    /// </summary>
    private void Awake()
    {
        BindLinkControls();
        BindDestructiveSettingsControls();
    }

    private void Start()
    {
        EnsureLoaded();
        ApplyCurrentProfileToView();
        HideEditPanelsImmediate();
    }

    /// <summary>
    /// Runs before Start on the first activation. It reconciles the name again on every enable, so
    /// a name changed on the server while the panel was hidden is picked up.
    /// </summary>
    private void OnEnable()
    {
        EnsureLoaded();
        ReconcileDisplayNameWithAccount();
        ApplyCurrentProfileToView();
        RefreshOptionButtons();
        RefreshLinkPanelView();
    }

    /// <summary>
    /// Per-frame refresh while the email panel is open keeps the cooldown countdown and button
    /// state current.
    /// </summary>
    private void Update()
    {
        if (linkEmailPanel != null && linkEmailPanel.activeSelf)
        {
            RefreshLinkPanelView();
        }
    }

    private void OnDestroy()
    {
        UnbindLinkControls();
        UnbindDestructiveSettingsControls();
    }

    private enum EmailLinkFlowState
    {
        Idle,
        RequestingCode,
        AwaitingCode,
        ConfirmingCode,
        RequestFailed,
        VerifyFailed,
        Linked
    }
}
