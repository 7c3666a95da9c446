/*
 * Renders one account mission as a row: title, progress text and fill, reward amount with a
 * currency icon, a status line and an optional claim button. Bind shows live state. It merges
 * locally stored progress with the mission's own progress and decides claimability from persisted
 * completion. BindProgressSnapshot shows a progress value supplied by the caller, with claiming
 * turned off, and Clear hides the row. A claim click forwards the mission stored by the last bind,
 * so it only does something after Bind with a non-null callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class MissionRowView : MonoBehaviour
{
    [Header("Content")]
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text progressText;
    [SerializeField] private TMP_Text rewardText;
    [SerializeField] private TMP_Text statusText;
    [SerializeField] private Image progressFillImage;
    [SerializeField] private Image rewardCurrencyIconImage;
    [SerializeField] private CurrencyIconCatalog currencyIconCatalog;
    [SerializeField] private MissionPresentationLibrary missionPresentationLibrary;
    [SerializeField] private Button claimButton;

    [Header("Visual States")]
    [SerializeField] private Color completedTextColor = new Color(0.60f, 0.60f, 0.60f, 1f);
    [SerializeField] private Color inProgressTextColor = Color.white;
    [SerializeField] private Color claimedTextColor = new Color(0.30f, 0.30f, 0.30f, 1f);
    [SerializeField] private Color inProgressFillColor = Color.orange;
    [SerializeField] private Color completedFillColor = new Color(0.20f, 0.80f, 0.35f, 1f);

    /// <summary>
    /// Set by either bind method and read by HandleClaimClicked; Clear and BindProgressSnapshot
    /// null the callback so stray clicks do nothing.
    /// </summary>
    private AccountMission mission;
    private Action<AccountMission> claimRequested;

    private void Awake()
    {
        // The listener is added once for the row's lifetime and removed in OnDestroy; rebinding
        // only swaps mission and claimRequested.
        if (claimButton) claimButton.onClick.AddListener(HandleClaimClicked);
    }

    private void OnDestroy()
    {
        if (claimButton) claimButton.onClick.RemoveListener(HandleClaimClicked);
    }

    public void Bind(
        AccountMission accountMission,
        bool online,
        bool expired,
        Action<AccountMission> requested)
    {
        mission = accountMission;
        claimRequested = requested;

        // Takes the higher of the locally stored value and the mission's own value, so the row can
        // show completion before it is persisted.
        int progress = ResolveProgress(accountMission);
        // Target is at least 1 so the fill division never divides by zero; a target of 0 displays
        // as 1.
        int target = Mathf.Max(1, accountMission.Target);
        bool locallyComplete = progress >= target;
        // Needs both a completion time and the mission's own progress at target; locally stored
        // progress does not count, so only persisted completion allows claiming.
        bool persistedComplete = accountMission.CompletedAtUtc.HasValue && accountMission.Progress >= target;
        bool claimed = accountMission.IsClaimed;
        bool canClaim = persistedComplete && !claimed && !expired;

        if (titleText)
            titleText.text = FormatTitle(accountMission);

        if (progressText)
            progressText.text = FormatProgress(progress, target);

        if (progressFillImage)
        {
            // Example: progress 7 of target 5 fills completely, and FormatProgress shows 5 over 5.
            progressFillImage.fillAmount = Mathf.Clamp01((float)progress / target);
            progressFillImage.color = locallyComplete ? completedFillColor : inProgressFillColor;
        }

        if (rewardText)
            rewardText.text = $"{accountMission.Definition.RewardAmount:N0}";

        if (statusText)
        {
            statusText.text = ResolveStatusText(online, expired, locallyComplete, persistedComplete, claimed);
        }

        ApplyTextColor(ResolveTextColor(locallyComplete, claimed, expired));

        if (claimButton)
        {
            // The button appears whenever the reward is claimable but accepts clicks only online,
            // so offline players see it disabled next to "Login to receive rewards".
            claimButton.gameObject.SetActive(canClaim);
            claimButton.interactable = canClaim && online;
        }

        if (rewardCurrencyIconImage)
            ApplyRewardCurrencyIcon(accountMission);

        gameObject.SetActive(true);
    }

    public void BindProgressSnapshot(
        AccountMission accountMission,
        int progress,
        bool completed)
    {
        mission = accountMission;
        // No callback is kept here, so HandleClaimClicked ignores clicks.
        claimRequested = null;

        int target = Mathf.Max(1, accountMission.Target);
        // Clamped at both ends: negative input shows 0 and overshoot shows target.
        int clampedProgress = Mathf.Clamp(progress, 0, target);

        if (titleText)
            titleText.text = FormatTitle(accountMission);
        if (progressText)
            progressText.text = FormatProgress(clampedProgress, target);
        if (progressFillImage)
        {
            progressFillImage.fillAmount = Mathf.Clamp01((float)clampedProgress / target);
            progressFillImage.color = completed ? completedFillColor : inProgressFillColor;
        }
        if (rewardText)
            rewardText.text = $"{accountMission.Definition.RewardAmount:N0}";
        if (statusText)
            statusText.text = completed ? "Complete" : "In progress";

        ApplyTextColor(completed ? completedTextColor : inProgressTextColor);
        if (claimButton)
        {
            claimButton.gameObject.SetActive(false);
            claimButton.interactable = false;
        }
        if (rewardCurrencyIconImage)
            ApplyRewardCurrencyIcon(accountMission);

        gameObject.SetActive(true);
    }

    public void Clear()
    {
        mission = null;
        claimRequested = null;
        gameObject.SetActive(false);
    }

    public void SetCurrencyIconCatalog(CurrencyIconCatalog catalog)
    {
        currencyIconCatalog = catalog;
    }

    private void ApplyTextColor(Color color)
    {
        if (titleText) titleText.color = color;
        if (progressText) progressText.color = color;
        if (rewardText) rewardText.color = color;
        if (statusText) statusText.color = color;
    }

    private Color ResolveTextColor(bool complete, bool claimed, bool expired)
    {
        // Claimed or expired rows use this color regardless of completion.
        if (claimed || expired)
            return claimedTextColor;

        return complete ? completedTextColor : inProgressTextColor;
    }

    private static int ResolveProgress(AccountMission mission)
    {
        return Mathf.Max(
            MissionProgressStore.GetProgress(mission.AssignmentId),
            mission.Progress);
    }

    private static string ResolveStatusText(
        bool online,
        bool expired,
        bool localComplete,
        bool persistedComplete,
        bool claimed)
    {
        // The order sets precedence: claimed beats expired, and expired hides any completion
        // state. Example: complete locally but not persisted, while online, shows "Saving
        // progress".
        if (claimed)
            return "Reward received";
        if (expired)
            return "Expired";
        if (localComplete && !persistedComplete)
            return online ? "Saving progress" : "Progress saved locally";
        if (persistedComplete)
            return online ? "Ready to claim" : "Login to receive rewards";

        return "In progress";
    }

    private static string FormatProgress(int progress, int target)
    {
        // N0 adds group separators, and the newline puts the target under the current value, as in
        // 1,200 over /1,500.
        return $"{Mathf.Min(progress, target):N0}\n/{target:N0}";
    }

    private string FormatTitle(AccountMission accountMission)
    {
        if (!missionPresentationLibrary)
            return FormatFallbackTitle(accountMission);

        return missionPresentationLibrary.ResolveTitle(accountMission);
    }

    private static string FormatFallbackTitle(AccountMission accountMission)
    {
        // Example: a family of daily_wins becomes "daily wins", prefixed by the tier and a dash.
        string family = accountMission.Definition.Family.Replace('_', ' ');
        return $"{accountMission.Definition.Tier} - {family}";
    }

    private void ApplyRewardCurrencyIcon(AccountMission accountMission)
    {
        // Re-enabled on every bind because an earlier failed lookup may have hidden it.
        rewardCurrencyIconImage.enabled = true;

        // Without a catalog the image stays visible with whatever sprite it already has, tinted
        // white.
        if (!currencyIconCatalog)
        {
            rewardCurrencyIconImage.color = Color.white;
            return;
        }

        if (currencyIconCatalog.TryApply(rewardCurrencyIconImage, accountMission.Definition.RewardCurrencyId))
            return;

        // Hidden when the catalog cannot supply an icon for this currency.
        rewardCurrencyIconImage.enabled = false;
    }

    private void HandleClaimClicked()
    {
        // Guards against clicks after Clear or BindProgressSnapshot, which leave no callback.
        if (mission == null || claimRequested == null)
            return;

        claimRequested(mission);
    }
}
