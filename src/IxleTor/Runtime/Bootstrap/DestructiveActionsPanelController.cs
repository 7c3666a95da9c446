/*
 * Runs a Unity panel that lets a player either return a linked account to guest or delete the
 * account. An unlock slider gates both actions, and a six-digit code is needed whenever the server
 * asks for one. Button, slider and field events go to handlers that first select an action, then
 * request it from the account client, then confirm it. Each async step sets the private state and
 * the fields `selectedAction`, `hasSelectedAction`, `requiresOtp` and `cooldownEndsAt`, then calls
 * `RefreshView`. `Update` also calls `RefreshView` every frame while the panel is shown, so the UI
 * is always recomputed from those fields. The server may answer with a pending action; it is then
 * saved locally, shown as Scheduled, and can be cancelled through the cancel button.
 */
using System;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxleTor.Runtime.Bootstrap
{
    [DisallowMultipleComponent]
    public sealed class DestructiveActionsPanelController : MonoBehaviour
    {
        /// <summary>
        /// Used both as the input field's character limit and as the cap in `SanitizeOtp`. A code
        /// counts as ready only at exactly this many digits.
        /// </summary>
        private const int OtpLength = 6;
        /// <summary>
        /// The slider counts as unlocked from 0.99 upward, so a drag that stops just short of the
        /// end still unlocks. `HandleUnlockSliderChanged` then snaps the value to 1.
        /// </summary>
        private const float UnlockThreshold = 0.99f;

        [Header("Dependencies")]
        [SerializeField]
        private AppEnvironmentProvider environmentProvider;

        [SerializeField]
        private ApplicationStateProvider applicationStateProvider;

        [SerializeField]
        private StartupHandshakeProvider startupHandshakeProvider;

        [SerializeField]
        private StartupScreenController startupScreenController;

        [SerializeField]
        private ProfilePanelController profilePanelController;

        [Header("Panel")]
        [SerializeField]
        private GameObject panelRoot;

        [SerializeField]
        private GameObject profilePanelRoot;

        [SerializeField]
        private Button closeButton;

        [SerializeField]
        private Button cancelSelectionButton;

        [SerializeField]
        private TMP_Text statusText;

        [Header("Confirmation")]
        [SerializeField]
        private TMP_InputField otpInputField;

        [SerializeField]
        private TMP_Text otpInputLabelText;

        [SerializeField]
        private Slider unlockSlider;

        [SerializeField]
        private TMP_Text unlockSliderText;

        /// <summary>
        /// Negative values are clamped to zero when the cooldown end is computed in
        /// `BeginActionAsync`.
        /// </summary>
        [SerializeField]
        private float requestCooldownSeconds = 60f;

        [Header("Actions")]
        [SerializeField]
        private Button returnToGuestButton;

        [SerializeField]
        private TMP_Text returnToGuestDescriptionText;

        [SerializeField]
        private Button deleteAccountButton;

        [SerializeField]
        private TMP_Text deleteAccountDescriptionText;

        /// <summary>
        /// Created once per component and passed to every async call. It is cancelled only in
        /// `OnDestroy`, so closing the panel does not stop a request already in flight.
        /// </summary>
        private readonly CancellationTokenSource lifetimeCancellation = new CancellationTokenSource();

        private IAccountClient accountClient;
        private IAuthSessionRepository sessionRepository;
        private PlayerPrefsAccountDestructiveActionStateRepository localActionStateRepository;

        /// <summary>
        /// Together with the fields below, this is the whole input to `RefreshView`. Every handler
        /// changes these fields and then refreshes, instead of touching the widgets directly.
        /// </summary>
        private DestructivePanelState state;
        /// <summary>
        /// It is set only together with `hasSelectedAction`. `ResetTransientState` clears the flag
        /// but leaves this value as it was.
        /// </summary>
        private AccountDestructiveActionType selectedAction;
        private bool hasSelectedAction;
        /// <summary>
        /// Set from the server's request result, or forced false for a scheduled action. It stays
        /// true after a failed confirmation, so the code field stays visible for a retry.
        /// </summary>
        private bool requiresOtp;
        /// <summary>
        /// Measured on `Time.unscaledTime`. It is read only by `ResolveOtpStatusText`, which shows
        /// how many seconds remain.
        /// </summary>
        private float cooldownEndsAt;

        /// <summary>
        /// Listeners are attached first. The reset that follows uses the `WithoutNotify` setters,
        /// so it does not fire them, and the panel starts hidden.
        /// </summary>
        private void Awake()
        {
            Bind();
            ResetTransientState();
            HidePanel();
        }

        /// <summary>
        /// Refreshing every frame keeps the countdown text and the 24-hour email hold message
        /// current without any timer.
        /// </summary>
        private void Update()
        {
            if (panelRoot && panelRoot.activeSelf)
            {
                RefreshView();
            }
        }

        /// <summary>
        /// `Cancel` makes any awaiting account call end with `OperationCanceledException`, which
        /// each async method rethrows. The source is disposed only after it has been cancelled.
        /// </summary>
        private void OnDestroy()
        {
            Unbind();
            lifetimeCancellation.Cancel();
            lifetimeCancellation.Dispose();
        }

        /// <summary>
        /// Each widget is optional and is wired only if assigned. `Unbind` mirrors these checks so
        /// it removes exactly the listeners added here.
        /// </summary>
        private void Bind()
        {
            if (closeButton)
            {
                closeButton.onClick.AddListener(ClosePanel);
            }

            if (cancelSelectionButton)
            {
                cancelSelectionButton.onClick.AddListener(HandleCancelSelectionClicked);
            }

            if (returnToGuestButton)
            {
                returnToGuestButton.onClick.AddListener(HandleReturnToGuestClicked);
            }

            if (deleteAccountButton)
            {
                deleteAccountButton.onClick.AddListener(HandleDeleteAccountClicked);
            }

            if (unlockSlider)
            {
                unlockSlider.onValueChanged.AddListener(HandleUnlockSliderChanged);
            }

            if (otpInputField)
            {
                otpInputField.characterLimit = OtpLength;
                otpInputField.onValueChanged.AddListener(HandleOtpChanged);
            }
        }

        private void Unbind()
        {
            if (closeButton)
            {
                closeButton.onClick.RemoveListener(ClosePanel);
            }

            if (cancelSelectionButton)
            {
                cancelSelectionButton.onClick.RemoveListener(HandleCancelSelectionClicked);
            }

            if (returnToGuestButton)
            {
                returnToGuestButton.onClick.RemoveListener(HandleReturnToGuestClicked);
            }

            if (deleteAccountButton)
            {
                deleteAccountButton.onClick.RemoveListener(HandleDeleteAccountClicked);
            }

            if (unlockSlider)
            {
                unlockSlider.onValueChanged.RemoveListener(HandleUnlockSliderChanged);
            }

            if (otpInputField)
            {
                otpInputField.onValueChanged.RemoveListener(HandleOtpChanged);
            }
        }

        /// <summary>
        /// The reset runs before the panel is shown, so a selection or code left over from an
        /// earlier opening never appears. The status load then runs without being awaited.
        /// </summary>
        public void OpenPanel()
        {
            ResetTransientState();

            if (panelRoot)
            {
                panelRoot.SetActive(true);
            }

            RefreshView();
            LoadStatusAsync(lifetimeCancellation.Token);
        }

        /// <summary>
        /// Clears the selection, code and slider before hiding the panel. A request already running
        /// still finishes and updates these fields.
        /// </summary>
        public void ClosePanel()
        {
            ResetTransientState();
            HidePanel();
        }

        private void HidePanel()
        {
            if (panelRoot)
            {
                panelRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Resets the slider to 0 without notifying, which hides both action buttons again. The
        /// state returns to Idle whatever it was before.
        /// </summary>
        private void ResetTransientState()
        {
            state = DestructivePanelState.Idle;
            hasSelectedAction = false;
            requiresOtp = false;
            cooldownEndsAt = 0f;
            ResetSlider();

            if (otpInputField)
            {
                otpInputField.SetTextWithoutNotify(string.Empty);
            }
        }

        private void ResetSlider()
        {
            if (unlockSlider)
            {
                unlockSlider.SetValueWithoutNotify(0f);
            }
        }

        /// <summary>
        /// Each flag is computed once and passed down, so all the sub-views judge the same
        /// snapshot. The cancel button shows whenever something is selected or scheduled.
        /// </summary>
        private void RefreshView()
        {
            AccountPlayer player = ResolvePlayer();
            bool linkedAccount = IsLinkedAccount(player);
            bool busy = IsBusy();
            bool unlocked = IsUnlocked();
            bool awaitingOtp = RequiresOtpEntry();
            bool otpReady = GetOtp().Length == OtpLength;
            bool pendingScheduledAction = state == DestructivePanelState.Scheduled;

            ApplyUnlockSliderView(busy, unlocked, pendingScheduledAction);
            ApplyOtpInputView(linkedAccount, awaitingOtp, busy);

            if (cancelSelectionButton)
            {
                cancelSelectionButton.gameObject.SetActive(hasSelectedAction || pendingScheduledAction);
            }

            ApplyReturnToGuestView(linkedAccount, busy, unlocked, otpReady, pendingScheduledAction);
            ApplyDeleteAccountView(linkedAccount, busy, unlocked, otpReady, pendingScheduledAction);

            if (statusText)
            {
                statusText.text = ResolveStatusText(player, linkedAccount);
            }
        }

        /// <summary>
        /// The code field shows only for a linked account with a selected action while a code is
        /// expected. It stays visible but locked while a request is busy.
        /// </summary>
        private void ApplyOtpInputView(bool linkedAccount, bool awaitingOtp, bool busy)
        {
            bool visible = linkedAccount && hasSelectedAction && awaitingOtp;

            if (otpInputLabelText)
            {
                otpInputLabelText.gameObject.SetActive(visible);
            }

            if (!otpInputField)
            {
                return;
            }

            otpInputField.gameObject.SetActive(visible);
            otpInputField.interactable = visible && !busy;
        }

        /// <summary>
        /// The slider hides once it is unlocked, so the user cannot drag it back. Only a reset
        /// through cancel or close returns it to 0. It is locked while busy or while an action is
        /// scheduled.
        /// </summary>
        private void ApplyUnlockSliderView(bool busy, bool unlocked, bool pendingScheduledAction)
        {
            bool sliderVisible = !unlocked;

            if (unlockSliderText)
            {
                unlockSliderText.gameObject.SetActive(sliderVisible);
                unlockSliderText.text = "Slide to unlock destructive actions";
            }

            if (!unlockSlider)
            {
                return;
            }

            unlockSlider.gameObject.SetActive(sliderVisible);
            unlockSlider.interactable = sliderVisible && !busy && !pendingScheduledAction;
        }

        private void ApplyReturnToGuestView(bool linkedAccount, bool busy, bool unlocked, bool otpReady, bool pendingScheduledAction)
        {
            if (returnToGuestDescriptionText)
            {
                returnToGuestDescriptionText.text =
                    linkedAccount
                        ? "Remove email access while preserving your progression and purchases. This account will no longer be recoverable on another device until you link it again."
                        : "No email is linked to this account.";
            }

            // Before anything is selected, both actions show once the slider is unlocked. After a
            // selection, only the chosen action stays visible.
            bool actionVisible = unlocked && (!hasSelectedAction || selectedAction == AccountDestructiveActionType.ReturnToGuest);

            if (returnToGuestDescriptionText)
            {
                returnToGuestDescriptionText.gameObject.SetActive(actionVisible);
            }

            if (!returnToGuestButton)
            {
                return;
            }

            returnToGuestButton.gameObject.SetActive(actionVisible);

            // Confirming needs either a full six-digit code while a code is expected, or the
            // no-code final-confirmation state. For example, with five digits typed the button
            // stays disabled, and it enables on the sixth.
            bool returnToGuestConfirmReady =
                selectedAction == AccountDestructiveActionType.ReturnToGuest &&
                ((RequiresOtpEntry() && otpReady) ||
                 state == DestructivePanelState.AwaitingFinalConfirmation);

            // The first press selects the action, which is possible only for a linked account.
            // `BeginActionAsync` enforces the same rule.
            bool returnToGuestSelectReady =
                !hasSelectedAction &&
                linkedAccount &&
                unlocked;

            returnToGuestButton.interactable =
                !busy &&
                !pendingScheduledAction &&
                (returnToGuestSelectReady || returnToGuestConfirmReady);
        }

        /// <summary>
        /// Unlike return to guest, deletion can be selected without a linked account. Guests go
        /// straight to a second-press confirmation.
        /// </summary>
        private void ApplyDeleteAccountView(bool linkedAccount, bool busy, bool unlocked, bool otpReady, bool pendingScheduledAction)
        {
            bool actionVisible = unlocked && (!hasSelectedAction || selectedAction == AccountDestructiveActionType.DeleteAccount);

            if (deleteAccountDescriptionText)
            {
                deleteAccountDescriptionText.gameObject.SetActive(actionVisible);
            }

            if (!deleteAccountButton)
            {
                return;
            }

            deleteAccountButton.gameObject.SetActive(actionVisible);

            // Linking is not required here, so guest accounts can start a deletion.
            bool deleteSelectReady =
                !hasSelectedAction &&
                unlocked;

            // A guest deletion, or one for which the server requires no code, is confirmed by a
            // second press in the AwaitingFinalConfirmation state. No code is involved.
            bool noCodeDeleteFinalReady =
                hasSelectedAction &&
                selectedAction == AccountDestructiveActionType.DeleteAccount &&
                (!linkedAccount || !requiresOtp) &&
                state == DestructivePanelState.AwaitingFinalConfirmation;

            // `RequiresOtpEntry` already implies `requiresOtp`, so this covers the linked,
            // code-based path, including a retry after a failed confirmation.
            bool linkedDeleteOtpReady =
                hasSelectedAction &&
                selectedAction == AccountDestructiveActionType.DeleteAccount &&
                RequiresOtpEntry() &&
                otpReady;

            deleteAccountButton.interactable =
                !busy &&
                !pendingScheduledAction &&
                (deleteSelectReady || noCodeDeleteFinalReady || linkedDeleteOtpReady);
        }

        /// <summary>
        /// AwaitingCode and AwaitingFinalConfirmation have no case of their own and fall into the
        /// default branch, so they use the selection-based messages below.
        /// </summary>
        private string ResolveStatusText(AccountPlayer player, bool linkedAccount)
        {
            switch (state)
            {
                case DestructivePanelState.Loading:
                    return "Checking destructive action status...";

                case DestructivePanelState.RequestingCode:
                    return "Sending verification code...";

                case DestructivePanelState.Confirming:
                    return "Submitting destructive action...";

                case DestructivePanelState.Failed:
                    return ResolveFailedStatusText(linkedAccount);

                case DestructivePanelState.Completed:
                    return "Destructive action completed.";

                case DestructivePanelState.Scheduled:
                {
                    return ResolveScheduledStatusText();
                }

                // For a linked selection without a code, no case matches here, and the generic
                // unlock message below is shown.
                case DestructivePanelState.Idle:
                default:
                    if (hasSelectedAction)
                    {
                        if (!linkedAccount)
                        {
                            return "Deleting this guest account is permanent. Press Delete again to continue.";
                        }

                        if (requiresOtp)
                        {
                            return ResolveOtpStatusText();
                        }
                    }

                    if (!linkedAccount)
                    {
                        return "Slide to unlock destructive actions. No email is linked to this account.";
                    }

                    // Checked only for linked accounts that have nothing selected or need no code.
                    if (player != null && HasRecentEmailChangeHold(player))
                    {
                        return "Slide to unlock destructive actions. Your email was changed recently. Destructive actions will be scheduled for 24 hours after request.The previous email address will be notified and may contest the request.";
                    }

                    return "Slide to unlock destructive actions.";
            }
        }

        /// <summary>
        /// The message depends on `requiresOtp` rather than on the action, so a failed code-based
        /// confirmation asks the user to check the code.
        /// </summary>
        private string ResolveFailedStatusText(bool linkedAccount)
        {
            if (!requiresOtp)
            {
                if (!linkedAccount)
                {
                    return "Account deletion failed. Try again.";
                }

                return "The destructive action failed. Try again.";
            }

            return "The destructive action failed. Check the code or try again.";
        }

        /// <summary>
        /// Uses `selectedAction` to name the action in the message.
        /// </summary>
        private string ResolveOtpStatusText()
        {
            string actionLabel = selectedAction == AccountDestructiveActionType.DeleteAccount
                ? "account deletion"
                : "return to guest";

            string message = $"A verification code was sent to your mail. Enter the code to confirm {actionLabel}.";

            // Example: the request happened at unscaledTime 100 with a 60-second cooldown, so the
            // cooldown ends at 160. At 130.2 the remaining 29.8 seconds round up to "30 seconds".
            // Once the end time has passed, the sentence is dropped.
            if (cooldownEndsAt > Time.unscaledTime)
            {
                int seconds = Mathf.Max(1, Mathf.CeilToInt(cooldownEndsAt - Time.unscaledTime));
                message += $" You can request another code in {seconds} seconds.";
            }

            return message;
        }

        /// <summary>
        /// The scheduled action's type comes from the server through `ApplyScheduledAction`, so the
        /// label matches the action that is pending.
        /// </summary>
        private string ResolveScheduledStatusText()
        {
            string actionLabel = selectedAction == AccountDestructiveActionType.DeleteAccount
                ? "Account deletion"
                : "Return to Guest";

            return actionLabel + " is scheduled. The previous email address will be notified and may contest the request.";
        }

        /// <summary>
        /// Below the threshold, the view only refreshes, because dragging has not reached unlock.
        /// At or above it, the value is pinned to 1 without notifying, which avoids re-entering
        /// this handler.
        /// </summary>
        private void HandleUnlockSliderChanged(float value)
        {
            if (value < UnlockThreshold)
            {
                RefreshView();
                return;
            }

            if (unlockSlider)
            {
                unlockSlider.SetValueWithoutNotify(1f);
            }

            RefreshView();
        }

        /// <summary>
        /// Non-digits are removed as soon as they are typed or pasted. The field is rewritten
        /// without notifying so this handler does not run again. For example, a pasted "12-34-56"
        /// becomes "123456".
        /// </summary>
        private void HandleOtpChanged(string value)
        {
            string sanitized = SanitizeOtp(value);

            if (!string.Equals(value, sanitized, StringComparison.Ordinal))
            {
                otpInputField.SetTextWithoutNotify(sanitized);
            }

            RefreshView();
        }

        private void HandleReturnToGuestClicked()
        {
            HandleActionClickedAsync(AccountDestructiveActionType.ReturnToGuest, lifetimeCancellation.Token);
        }

        private void HandleDeleteAccountClicked()
        {
            HandleActionClickedAsync(AccountDestructiveActionType.DeleteAccount, lifetimeCancellation.Token);
        }

        /// <summary>
        /// While an action is scheduled, this button asks the server to cancel it. Otherwise it
        /// only drops the local selection, because nothing has been confirmed yet.
        /// </summary>
        private void HandleCancelSelectionClicked()
        {
            if (state == DestructivePanelState.Scheduled)
            {
                CancelScheduledActionAsync(lifetimeCancellation.Token);
                return;
            }

            ResetTransientState();
            RefreshView();
        }

        /// <summary>
        /// If there is no session, `ResolveSession` has already set Failed, so this method just
        /// returns.
        /// </summary>
        private async Awaitable LoadStatusAsync(CancellationToken cancellationToken)
        {
            AuthSession session = ResolveSession();
            if (session == null)
            {
                return;
            }

            state = DestructivePanelState.Loading;
            RefreshView();

            try
            {
                AccountDestructiveActionStatusResult result = await GetOrCreateAccountClient()
                    .GetDestructiveActionStatusAsync(session, cancellationToken);

                // A pending action from the server restores the Scheduled view, with no
                // replacement session. Anything else resets to Idle, which also clears Loading.
                if (result.Action != null && result.Action.IsPending)
                {
                    ApplyScheduledAction(result.Action, null);
                }
                else
                {
                    ResetTransientState();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // A failed status check falls back to Idle rather than Failed, so the panel stays
                // usable.
                LogAccountException("Loading destructive action status failed.", exception);
                state = DestructivePanelState.Idle;
            }

            RefreshView();
        }

        /// <summary>
        /// A two-press flow. The first press selects and starts an action, and a second press of
        /// the same button confirms it. Presses during a busy state are ignored.
        /// </summary>
        private async Awaitable HandleActionClickedAsync(AccountDestructiveActionType actionType, CancellationToken cancellationToken)
        {
            if (IsBusy())
            {
                return;
            }

            if (!hasSelectedAction)
            {
                await BeginActionAsync(actionType, cancellationToken);
                return;
            }

            // Pressing the other action's button while one is already selected does nothing.
            if (selectedAction != actionType)
            {
                return;
            }

            await ConfirmActionAsync(cancellationToken);
        }

        /// <summary>
        /// Guests may only delete. Return to guest is refused for them before anything is selected.
        /// </summary>
        private async Awaitable BeginActionAsync(AccountDestructiveActionType actionType, CancellationToken cancellationToken)
        {
            bool linkedAccount = IsLinkedAccount(ResolvePlayer());

            if (!IsUnlocked())
            {
                return;
            }

            if (actionType == AccountDestructiveActionType.ReturnToGuest && !linkedAccount)
            {
                return;
            }

            selectedAction = actionType;
            hasSelectedAction = true;

            // A guest deletion sends no request at this point and goes straight to final
            // confirmation, so the confirm call is made with `requiresOtp` false.
            if (!linkedAccount && actionType == AccountDestructiveActionType.DeleteAccount)
            {
                state = DestructivePanelState.AwaitingFinalConfirmation;
                RefreshView();
                return;
            }

            AuthSession session = ResolveSession();
            if (session == null)
            {
                return;
            }

            state = DestructivePanelState.RequestingCode;
            // The cooldown is started before the request is sent. If the request fails, it is
            // reset to 0 so no countdown is shown.
            cooldownEndsAt = Time.unscaledTime + Mathf.Max(0f, requestCooldownSeconds);

            if (otpInputField)
            {
                otpInputField.SetTextWithoutNotify(string.Empty);
            }

            RefreshView();

            try
            {
                AccountDestructiveActionRequestResult result = actionType == AccountDestructiveActionType.DeleteAccount
                    ? await GetOrCreateAccountClient().RequestDeleteAccountAsync(session, cancellationToken)
                    : await GetOrCreateAccountClient().RequestReturnToGuestAsync(session, cancellationToken);

                // The server decides whether a code is needed. Without one, the next press of the
                // same button confirms directly.
                requiresOtp = result.RequiresOtp;
                state = requiresOtp ? DestructivePanelState.AwaitingCode : DestructivePanelState.AwaitingFinalConfirmation;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                LogAccountException("Requesting destructive action failed.", exception);
                state = DestructivePanelState.Failed;
                cooldownEndsAt = 0f;
            }

            RefreshView();
        }

        /// <summary>
        /// Sends the sanitized field text as the code, which may be empty when `requiresOtp` is
        /// false.
        /// </summary>
        private async Awaitable ConfirmActionAsync(CancellationToken cancellationToken)
        {
            AuthSession session = ResolveSession();
            if (session == null)
            {
                return;
            }

            // If a code is required but incomplete, the method returns without changing state.
            if (requiresOtp && GetOtp().Length != OtpLength)
            {
                return;
            }

            state = DestructivePanelState.Confirming;
            RefreshView();

            try
            {
                AccountDestructiveActionConfirmationResult result = selectedAction == AccountDestructiveActionType.DeleteAccount
                    ? await GetOrCreateAccountClient().ConfirmDeleteAccountAsync(session, GetOtp(), cancellationToken)
                    : await GetOrCreateAccountClient().ConfirmReturnToGuestAsync(session, GetOtp(), cancellationToken);

                await ApplyConfirmationResultAsync(result, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                LogAccountException("Confirming destructive action failed.", exception);
                state = DestructivePanelState.Failed;
            }

            RefreshView();
        }

        /// <summary>
        /// The checks run in order: null result (which throws and is caught by the caller as
        /// Failed), then pending, then not executed, then the per-action completion.
        /// </summary>
        private async Awaitable ApplyConfirmationResultAsync(AccountDestructiveActionConfirmationResult result, CancellationToken cancellationToken)
        {
            if (result == null)
            {
                throw new InvalidOperationException("Account service returned no destructive action result.");
            }

            // A pending result wins over `Executed`: the action is stored along with any
            // replacement session, and the panel shows Scheduled.
            if (result.Action != null && result.Action.IsPending)
            {
                ApplyScheduledAction(result.Action, result.Session);
                return;
            }

            if (!result.Executed)
            {
                state = DestructivePanelState.Failed;
                return;
            }

            if (selectedAction == AccountDestructiveActionType.DeleteAccount)
            {
                await CompleteDeletionLocallyAsync(cancellationToken);
                return;
            }

            // Return to guest must hand back a new session. Without one, the exception makes the
            // caller set Failed.
            if (result.Session == null)
            {
                throw new InvalidOperationException("Return to Guest completed without a replacement session.");
            }

            // The replacement session is saved before bootstrap, so it is already stored even if
            // bootstrap throws and the caller sets Failed.
            GetOrCreateSessionRepository().Save(result.Session);

            AccountBootstrapResult bootstrap = await GetOrCreateAccountClient().BootstrapAsync(result.Session, cancellationToken);

            if (applicationStateProvider)
            {
                applicationStateProvider.State.Apply(result.Session, bootstrap);
            }

            // Clears the locally stored destructive-action record once return to guest has
            // completed.
            GetOrCreateLocalActionStateRepository().Clear();

            // The reset comes first because it sets Idle; Completed is then set on top. The reset
            // also returns the slider to 0, which hides the action buttons.
            ResetTransientState();
            state = DestructivePanelState.Completed;
        }

        /// <summary>
        /// The Confirming state is reused as the busy marker while the cancel request runs. On
        /// success, both the local record and the selection are cleared.
        /// </summary>
        private async Awaitable CancelScheduledActionAsync(CancellationToken cancellationToken)
        {
            AuthSession session = ResolveSession();
            if (session == null)
            {
                return;
            }

            state = DestructivePanelState.Confirming;
            RefreshView();

            try
            {
                await GetOrCreateAccountClient().CancelDestructiveActionAsync(session, cancellationToken);
                GetOrCreateLocalActionStateRepository().Clear();
                ResetTransientState();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                LogAccountException("Cancelling destructive action failed.", exception);
                state = DestructivePanelState.Failed;
            }

            RefreshView();
        }

        /// <summary>
        /// Sets `hasSelectedAction` and `selectedAction` so the cancel button and status text refer
        /// to the pending action. The slider is reset to 0, which hides the action buttons while
        /// Scheduled also locks the slider.
        /// </summary>
        private void ApplyScheduledAction(AccountDestructiveAction action, AuthSession replacementSession)
        {
            selectedAction = action.ActionType;
            hasSelectedAction = true;
            requiresOtp = false;
            state = DestructivePanelState.Scheduled;
            GetOrCreateLocalActionStateRepository().Save(action, replacementSession);
            ResetSlider();
        }

        /// <summary>
        /// Hides this panel and the profile panel, clears the app state, shows the startup screen,
        /// then restarts the handshake. It does not change `state`.
        /// </summary>
        private async Awaitable CompleteDeletionLocallyAsync(CancellationToken cancellationToken)
        {
            HidePanel();

            ProfilePanelController profilePanel = ResolveProfilePanelController();

            // Prefers the controller's own close method. It falls back to deactivating the profile
            // root only when no controller is found.
            if (profilePanel)
            {
                profilePanel.CloseProfilePanel();
            }
            else if (profilePanelRoot)
            {
                profilePanelRoot.SetActive(false);
            }

            if (applicationStateProvider)
            {
                applicationStateProvider.State.Clear();
            }

            AccountDestructiveActionLocalCompletion.CompleteImmediateDeletion();

            if (startupScreenController)
            {
                startupScreenController.ShowStartupScreen();
            }

            // Without a handshake provider, the deletion ends after the startup screen is shown.
            if (!startupHandshakeProvider)
            {
                return;
            }

            try
            {
                await startupHandshakeProvider.RestartAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // A handshake restart failure is only logged, so `ConfirmActionAsync` does not
                // mark the deletion as Failed.
                Debug.LogException(exception, this);
            }
        }

        /// <summary>
        /// Created lazily on first use and then reused. Each caller invokes it inside a try block,
        /// so the exception from a missing environment provider ends up logged rather than
        /// escaping.
        /// </summary>
        private IAccountClient GetOrCreateAccountClient()
        {
            if (accountClient != null)
            {
                return accountClient;
            }

            AppEnvironmentConfig config = ResolveEnvironmentConfig();
            accountClient = new AccountClient(
                config.ApiBaseUrl,
                new UnityWebRequestJsonHttpClient(),
                timeoutSeconds: AccountWire.DefaultTimeoutSeconds);

            return accountClient;
        }

        /// <summary>
        /// Created lazily from the environment config and cached for the component's lifetime.
        /// </summary>
        private IAuthSessionRepository GetOrCreateSessionRepository()
        {
            if (sessionRepository != null)
            {
                return sessionRepository;
            }

            AppEnvironmentConfig config = ResolveEnvironmentConfig();
            sessionRepository = new PlayerPrefsAuthSessionRepository(config.SupabaseProjectRef);
            return sessionRepository;
        }

        private PlayerPrefsAccountDestructiveActionStateRepository GetOrCreateLocalActionStateRepository()
        {
            if (localActionStateRepository != null)
            {
                return localActionStateRepository;
            }

            localActionStateRepository = new PlayerPrefsAccountDestructiveActionStateRepository();
            return localActionStateRepository;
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
        /// Falls back to a `ProfilePanelController` on the same GameObject. A null result is not
        /// cached, so the lookup is tried again next time.
        /// </summary>
        private ProfilePanelController ResolveProfilePanelController()
        {
            if (profilePanelController)
            {
                return profilePanelController;
            }

            profilePanelController = GetComponent<ProfilePanelController>();
            return profilePanelController;
        }

        /// <summary>
        /// Has a side effect: with no session it sets Failed and refreshes before returning null,
        /// so callers only need to return.
        /// </summary>
        private AuthSession ResolveSession()
        {
            if (applicationStateProvider && applicationStateProvider.Session != null)
            {
                return applicationStateProvider.Session;
            }

            state = DestructivePanelState.Failed;
            RefreshView();
            return null;
        }

        private AccountPlayer ResolvePlayer()
        {
            if (!applicationStateProvider || applicationStateProvider.Account == null)
            {
                return null;
            }

            return applicationStateProvider.Account.Player;
        }

        /// <summary>
        /// An account counts as linked only if it is not anonymous and has a non-blank email. A
        /// null player counts as a guest.
        /// </summary>
        private static bool IsLinkedAccount(AccountPlayer player)
        {
            return player != null && !player.IsAnonymous && !string.IsNullOrWhiteSpace(player.Email);
        }

        /// <summary>
        /// With no slider assigned the panel is never unlocked, so no action button can be pressed.
        /// </summary>
        private bool IsUnlocked()
        {
            return unlockSlider && unlockSlider.value >= UnlockThreshold;
        }

        /// <summary>
        /// Failed is included so that, after a rejected code, the field stays open for another
        /// attempt.
        /// </summary>
        private bool RequiresOtpEntry()
        {
            return requiresOtp && (state == DestructivePanelState.AwaitingCode || state == DestructivePanelState.Failed);
        }

        /// <summary>
        /// These are the three states in which a network call is in flight. Button handlers and
        /// interactability both check them.
        /// </summary>
        private bool IsBusy()
        {
            return state == DestructivePanelState.Loading ||
                   state == DestructivePanelState.RequestingCode ||
                   state == DestructivePanelState.Confirming;
        }

        /// <summary>
        /// The hold lasts 24 hours after the UTC email change time. For example, a change at 10:00
        /// UTC keeps the hold until 10:00 UTC the next day.
        /// </summary>
        private static bool HasRecentEmailChangeHold(AccountPlayer player)
        {
            return player != null &&
                   player.EmailChangedAtUtc.HasValue &&
                   player.EmailChangedAtUtc.Value.AddHours(24d) > DateTimeOffset.UtcNow;
        }

        private string GetOtp()
        {
            if (!otpInputField)
            {
                return string.Empty;
            }

            return SanitizeOtp(otpInputField.text);
        }

        private void LogAccountException(string context, Exception exception)
        {
            if (exception is AccountClientException accountException)
            {
                Debug.LogError(
                    $"{context} Failure={accountException.Failure}; StatusCode={accountException.StatusCode}; " +
                    $"ErrorCode={accountException.ErrorCode}; Message={accountException.Message}",
                    this);
                return;
            }

            Debug.LogException(exception, this);
        }

        /// <summary>
        /// Keeps only the first six digits, in order. For example, "12a3 45678" becomes "123456".
        /// `char.IsDigit` accepts any Unicode decimal digit, not only 0-9.
        /// </summary>
        private static string SanitizeOtp(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Only digits advance `length`, and the loop stops at six, so `length` never exceeds
            // the smaller of the input length and six.
            char[] buffer = new char[Mathf.Min(value.Length, OtpLength)];
            int length = 0;

            foreach (char character in value)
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

        /// <summary>
        /// Loading, RequestingCode and Confirming are the busy states. Scheduled locks both actions
        /// until it is cancelled, and Completed is set only after a return to guest.
        /// </summary>
        private enum DestructivePanelState
        {
            Idle,
            Loading,
            RequestingCode,
            AwaitingCode,
            AwaitingFinalConfirmation,
            Confirming,
            Scheduled,
            Failed,
            Completed
        }
    }
}
