/*
 * Runs a panel that signs an existing account back in with an emailed one-time code. One action
 * button first requests a code for the typed email, then confirms a six-digit code once a request
 * is pending. A private state enum drives which fields are enabled, what the button says and which
 * status line shows. RefreshView recomputes all of that from the state, the inputs and a resend
 * cooldown, and it runs every frame while the panel is active. A successful confirm bootstraps the
 * account with the verified session, saves the session, applies both to the shared application
 * state and hides the panel. Network clients and the session repository are built lazily from the
 * environment provider's config.
 */
using System;
using System.Threading;
using IxleTor.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class ExistingAccountAccessPanelController : MonoBehaviour
{
    /// <summary>
    /// Bind also sets this as the OTP field's character limit, and a code counts as complete only
    /// at exactly this many digits.
    /// </summary>
    private const int OtpLength = 6;
    private const string SendRequestText = "Request";
    private const string ConfirmText = "Confirm";

    [Header("Dependencies")]
    [SerializeField] private AppEnvironmentProvider environmentProvider;
    [SerializeField] private ApplicationStateProvider applicationStateProvider;

    [Header("View")]
    [SerializeField] private GameObject panel;
    [SerializeField] private Button openButton;
    [SerializeField] private Button dismissButton;
    [SerializeField] private TMP_InputField emailInputField;
    [SerializeField] private TMP_InputField otpInputField;
    [SerializeField] private Button actionButton;
    [SerializeField] private TMP_Text actionButtonText;
    [SerializeField] private TMP_Text statusText;

    /// <summary>
    /// A negative value is clamped to zero when applied, and a failed request clears the cooldown
    /// so the user can retry at once.
    /// </summary>
    [SerializeField] private float requestCooldownSeconds = 60f;

    /// <summary>
    /// Its token goes to every request and confirm, and cancellation raised from it is swallowed
    /// silently in HandleActionClicked.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation = new CancellationTokenSource();

    private IAccountAccessClient accountAccessClient;
    private IAccountClient accountClient;
    private IAuthSessionRepository sessionRepository;

    /// <summary>
    /// Starts as Idle, which ResolveStatusText shows as the default prompt.
    /// </summary>
    private ExistingAccountAccessState state;
    /// <summary>
    /// Captured when a code is requested, and VerifyAsync prefers it over the field so the code is
    /// checked against the address it was sent to.
    /// </summary>
    private string pendingEmail;
    /// <summary>
    /// Compared with Time.unscaledTime, so the cooldown keeps running while the time scale is
    /// slowed or zero.
    /// </summary>
    private float cooldownEndsAt;

    private void Awake()
    {
        Bind();
        // The panel starts closed, but RefreshView still sets the initial interactable states and
        // labels on the controls.
        HidePanel();
        RefreshView();
    }

    private void Update()
    {
        // Refreshing each frame while visible is what makes the countdown tick and re-enables the
        // button when the cooldown ends.
        if (panel && panel.activeSelf)
        {
            RefreshView();
        }
    }

    private void OnDestroy()
    {
        Unbind();
        // If a client honours the token, an awaited call cancelled here surfaces in
        // HandleActionClicked as OperationCanceledException and is ignored there.
        lifetimeCancellation.Cancel();
        lifetimeCancellation.Dispose();
    }

    private void Bind()
    {
        if (openButton)
        {
            openButton.onClick.AddListener(ShowPanel);
        }

        if (dismissButton)
        {
            dismissButton.onClick.AddListener(HidePanel);
        }

        if (actionButton)
        {
            actionButton.onClick.AddListener(HandleActionClicked);
        }

        if (emailInputField)
        {
            emailInputField.onValueChanged.AddListener(HandleInputChanged);
        }

        if (otpInputField)
        {
            // Only limits length; HandleOtpChanged strips non-digits separately.
            otpInputField.characterLimit = OtpLength;
            otpInputField.onValueChanged.AddListener(HandleOtpChanged);
        }
    }

    private void Unbind()
    {
        if (openButton)
        {
            openButton.onClick.RemoveListener(ShowPanel);
        }

        if (dismissButton)
        {
            dismissButton.onClick.RemoveListener(HidePanel);
        }

        if (actionButton)
        {
            actionButton.onClick.RemoveListener(HandleActionClicked);
        }

        if (emailInputField)
        {
            emailInputField.onValueChanged.RemoveListener(HandleInputChanged);
        }

        if (otpInputField)
        {
            otpInputField.onValueChanged.RemoveListener(HandleOtpChanged);
        }
    }

    private void ShowPanel()
    {
        if (panel)
        {
            panel.SetActive(true);
        }

        RefreshView();
    }

    private void HidePanel()
    {
        if (panel)
        {
            panel.SetActive(false);
        }
    }

    private void RefreshView()
    {
        // Every flag is derived fresh from state, the inputs and the clock, and nothing here
        // changes state.
        var busy = IsBusy();
        var hasPendingRequest = HasPendingRequest();
        var cooldownActive = cooldownEndsAt > Time.unscaledTime;
        var hasCompleteCode = GetOtp().Length == OtpLength;

        if (emailInputField)
        {
            // The email is editable only when no code is pending, so it reopens after
            // RequestFailed but stays locked after VerifyFailed.
            emailInputField.interactable = !hasPendingRequest && !busy;
        }

        if (otpInputField)
        {
            otpInputField.interactable = hasPendingRequest && !busy;
        }

        if (actionButtonText)
        {
            // The label reads Confirm only with a pending request and all six digits; AwaitingCode
            // with "12345" still reads Request.
            actionButtonText.text = hasCompleteCode && hasPendingRequest
                ? ConfirmText
                : SendRequestText;
        }

        if (actionButton)
        {
            // Requesting needs only a non-blank email outside the cooldown, even while a code is
            // pending, which is how resending works. Example: 20s into a 60s cooldown with four
            // digits typed, neither condition holds and the button is disabled.
            var canRequest = !string.IsNullOrWhiteSpace(GetEmail()) && !cooldownActive;
            var canConfirm = hasPendingRequest && hasCompleteCode;
            actionButton.interactable = !busy && (canRequest || canConfirm);
        }

        if (!statusText)
        {
            return;
        }

        statusText.text = ResolveStatusText(cooldownActive);
    }

    /// <summary>
    /// Idle matches no case and falls through to the default prompt.
    /// </summary>
    private string ResolveStatusText(bool cooldownActive)
    {
        switch (state)
        {
            case ExistingAccountAccessState.RequestingCode:
                return "Requesting code...";
            case ExistingAccountAccessState.AwaitingCode:
                if (cooldownActive)
                {
                    // Rounded up and floored at 1 so an active cooldown never shows 0s: with 0.3s
                    // left it reads 1s, and with 59.2s left it reads 60s.
                    var remaining = Mathf.CeilToInt(cooldownEndsAt - Time.unscaledTime);
                    return $"Resend available in {Mathf.Max(1, remaining)}s";
                }

                return "Resend if the code cannot be found.";
            case ExistingAccountAccessState.ConfirmingCode:
                return "Confirming code...";
            case ExistingAccountAccessState.RestoringAccount:
                return "Restoring account...";
            case ExistingAccountAccessState.RequestFailed:
                return "Unable to send a code. Check the address and try again.";
            case ExistingAccountAccessState.VerifyFailed:
                return "Unable to verify that code. Request a new code if needed.";
            case ExistingAccountAccessState.Completed:
                return "Account restored.";
        }

        return "Enter the email linked to your account.";
    }

    private void HandleInputChanged(string _)
    {
        RefreshView();
    }

    private void HandleOtpChanged(string value)
    {
        // The field is rewritten without raising this event again, so pasting "12-34 56" leaves
        // "123456".
        var sanitized = SanitizeOtp(value);
        if (!string.Equals(value, sanitized, StringComparison.Ordinal))
        {
            otpInputField.SetTextWithoutNotify(sanitized);
        }

        RefreshView();
    }

    private async void HandleActionClicked()
    {
        // Blocks a second click while a request, confirm or restore is in flight.
        if (IsBusy())
        {
            return;
        }

        try
        {
            // Matches the Confirm label condition, so the click does what the button says;
            // otherwise a new code is requested.
            if (HasPendingRequest() && GetOtp().Length == OtpLength)
            {
                await VerifyAsync(lifetimeCancellation.Token);
                return;
            }

            await RequestAsync(lifetimeCancellation.Token);
        }
        catch (OperationCanceledException) when (lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Lands here for failures such as bootstrap, saving or a missing state provider in
            // VerifyAsync, and VerifyFailed keeps the request pending so the code can be retried.
            Debug.LogException(exception, this);
            state = ExistingAccountAccessState.VerifyFailed;
            RefreshView();
        }
    }

    private async Awaitable RequestAsync(CancellationToken cancellationToken)
    {
        var email = GetEmail();
        if (string.IsNullOrWhiteSpace(email))
        {
            return;
        }

        // The email, state and cooldown are set before the call so the view locks at once, and the
        // cooldown runs until a failure clears it.
        pendingEmail = email;
        state = ExistingAccountAccessState.RequestingCode;
        cooldownEndsAt = Time.unscaledTime + Mathf.Max(0f, requestCooldownSeconds);

        if (otpInputField)
        {
            // Clears digits from an earlier code so they cannot be confirmed against the new
            // request.
            otpInputField.SetTextWithoutNotify(string.Empty);
        }

        RefreshView();

        try
        {
            // Cancellation is left out of the catch below and propagates to HandleActionClicked.
            await GetOrCreateAccountAccessClient().RequestEmailLoginOtpAsync(pendingEmail, cancellationToken);
            state = ExistingAccountAccessState.AwaitingCode;
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            // RequestFailed is not a pending state, so the email field reopens, and the reset
            // cooldown lets the button request again immediately.
            state = ExistingAccountAccessState.RequestFailed;
            cooldownEndsAt = 0f;
        }

        RefreshView();
    }

    private async Awaitable VerifyAsync(CancellationToken cancellationToken)
    {
        // Falls back to the field only when no request captured an email.
        var email = string.IsNullOrWhiteSpace(pendingEmail) ? GetEmail() : pendingEmail;
        var otp = GetOtp();

        if (string.IsNullOrWhiteSpace(email) || otp.Length != OtpLength)
        {
            return;
        }

        state = ExistingAccountAccessState.ConfirmingCode;
        RefreshView();

        AuthSession verifiedSession;
        try
        {
            // Only this call maps its errors to VerifyFailed; exceptions from the restore steps
            // below propagate to HandleActionClicked.
            verifiedSession = await GetOrCreateAccountAccessClient()
                .VerifyEmailLoginOtpAsync(email, otp, cancellationToken);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException))
        {
            state = ExistingAccountAccessState.VerifyFailed;
            RefreshView();
            return;
        }

        state = ExistingAccountAccessState.RestoringAccount;
        RefreshView();

        var result = await GetOrCreateAccountClient().BootstrapAsync(verifiedSession, cancellationToken);
        // The session is saved only after bootstrap succeeds, so a failed restore persists
        // nothing.
        GetOrCreateSessionRepository().Save(verifiedSession);

        if (!applicationStateProvider)
        {
            throw new InvalidOperationException("Application state provider has not been assigned.");
        }

        applicationStateProvider.State.Apply(verifiedSession, result);
        // Completed is neither busy nor pending, so reopening the panel shows the request layout
        // again.
        state = ExistingAccountAccessState.Completed;
        RefreshView();
        HidePanel();
    }

    /// <summary>
    /// Created on first use and reused afterwards. A missing environment provider throws from
    /// inside RequestAsync's try, which reports it as RequestFailed.
    /// </summary>
    private IAccountAccessClient GetOrCreateAccountAccessClient()
    {
        if (accountAccessClient != null)
        {
            return accountAccessClient;
        }

        var environment = ResolveEnvironmentConfig();
        accountAccessClient = new AccountAccessClient(
            environment.ApiBaseUrl,
            new UnityWebRequestJsonHttpClient(),
            15);

        return accountAccessClient;
    }

    /// <summary>
    /// Follows the same lazy pattern, but is first needed during restore, so a configuration error
    /// here reaches HandleActionClicked.
    /// </summary>
    private IAccountClient GetOrCreateAccountClient()
    {
        if (accountClient != null)
        {
            return accountClient;
        }

        var environment = ResolveEnvironmentConfig();
        accountClient = new AccountClient(
            environment.ApiBaseUrl,
            new UnityWebRequestJsonHttpClient(),
            AccountWire.DefaultTimeoutSeconds);

        return accountClient;
    }

    private IAuthSessionRepository GetOrCreateSessionRepository()
    {
        if (sessionRepository != null)
        {
            return sessionRepository;
        }

        var environment = ResolveEnvironmentConfig();
        sessionRepository = new PlayerPrefsAuthSessionRepository(environment.SupabaseProjectRef);
        return sessionRepository;
    }

    private AppEnvironmentConfig ResolveEnvironmentConfig()
    {
        if (!environmentProvider)
        {
            throw new InvalidOperationException("App environment provider has not been assigned.");
        }

        return environmentProvider.Config;
    }

    /// <summary>
    /// These are the states with a call in flight, and each of them disables the inputs and the
    /// action button.
    /// </summary>
    private bool IsBusy()
    {
        return state == ExistingAccountAccessState.RequestingCode
            || state == ExistingAccountAccessState.ConfirmingCode
            || state == ExistingAccountAccessState.RestoringAccount;
    }

    /// <summary>
    /// VerifyFailed stays pending so another code can be tried, while RequestFailed, Completed and
    /// Idle require a new request.
    /// </summary>
    private bool HasPendingRequest()
    {
        return state == ExistingAccountAccessState.AwaitingCode
            || state == ExistingAccountAccessState.ConfirmingCode
            || state == ExistingAccountAccessState.VerifyFailed
            || state == ExistingAccountAccessState.RestoringAccount;
    }

    private string GetEmail()
    {
        // Trimmed so surrounding spaces neither count as input nor reach the request.
        return emailInputField ? emailInputField.text.Trim() : string.Empty;
    }

    private string GetOtp()
    {
        return otpInputField ? SanitizeOtp(otpInputField.text) : string.Empty;
    }

    private static string SanitizeOtp(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // The buffer never exceeds six characters, and the break drops digits after the sixth;
        // "a1b2" allocates 4 and returns "12".
        var buffer = new char[Mathf.Min(value.Length, OtpLength)];
        var length = 0;

        foreach (var character in value)
        {
            if (!char.IsDigit(character))
            {
                continue;
            }

            buffer[length++] = character;
            if (length == OtpLength)
            {
                break;
            }
        }

        return new string(buffer, 0, length);
    }

    private enum ExistingAccountAccessState
    {
        Idle,
        RequestingCode,
        AwaitingCode,
        ConfirmingCode,
        RequestFailed,
        VerifyFailed,
        RestoringAccount,
        Completed
    }
}
