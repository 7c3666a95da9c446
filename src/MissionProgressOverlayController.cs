/*
 * Plays a toast for each change in a list, one after another. Each toast slides in, animates a
 * mission row from previous to current progress, fires completion effects and audio, holds, then
 * slides out. Play and PlayRoutine both stop any running sequence and start a new one over a copy
 * of the list; PlayRoutine also lets a caller's coroutine wait for the end. All timing uses
 * unscaled time, so it is unaffected by Time.timeScale. Disabling stops the sequence and parks the
 * toast at the hidden position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class MissionProgressOverlayController : MonoBehaviour
{
    [SerializeField] private RectTransform toastRoot;
    [SerializeField] private MissionRowView missionRowView;

    /// <summary>
    /// The toast moves between these two anchored positions. HideImmediate also snaps it to the
    /// hidden position.
    /// </summary>
    [SerializeField] private Vector2 hiddenAnchoredPosition = new Vector2(0f, 220f);
    [SerializeField] private Vector2 visibleAnchoredPosition = new Vector2(0f, -80f);
    [SerializeField, Min(0f)] private float slideDuration = 0.25f;
    [SerializeField, Min(0f)] private float progressDuration = 0.8f;
    [SerializeField, Min(0f)] private float holdDuration = 0.55f;
    [SerializeField] private AnimationCurve slideCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField] private AnimationCurve progressCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Audio Hooks")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip slideInSwooshClip;
    [SerializeField] private AudioClip progressHumClip;
    [SerializeField] private AudioClip completionClip;
    [SerializeField] private AudioClip slideOutSwooshClip;

    [Header("VFX Hooks")]
    [SerializeField] private GameObject completionVfxRoot;

    /// <summary>
    /// Handle of the one running sequence. It is replaced by Play and PlayRoutine, and cleared when
    /// the sequence finishes or OnDisable stops it.
    /// </summary>
    private Coroutine displayRoutine;

    private void Awake()
    {
        HideImmediate();
    }

    private void OnDisable()
    {
        if (displayRoutine != null)
        {
            StopCoroutine(displayRoutine);
            displayRoutine = null;
        }

        HideImmediate();
    }

    public void Play(IReadOnlyList<MissionProgressChange> changes)
    {
        if (displayRoutine != null)
        {
            // The stopped sequence may leave the toast mid-slide. The new sequence begins with
            // HideImmediate, so it restarts from hidden.
            StopCoroutine(displayRoutine);
        }

        displayRoutine = StartCoroutine(DisplayRoutine(CreateChangesSnapshot(changes)));
    }

    public IEnumerator PlayRoutine(IReadOnlyList<MissionProgressChange> changes)
    {
        if (displayRoutine != null)
        {
            StopCoroutine(displayRoutine);
        }

        displayRoutine = StartCoroutine(DisplayRoutine(CreateChangesSnapshot(changes)));
        // Yielding the Coroutine handle suspends the caller until DisplayRoutine completes.
        yield return displayRoutine;
    }

    /// <summary>
    /// Copied so that edits to the caller's list cannot alter a sequence already playing. A null or
    /// empty list gives an empty array.
    /// </summary>
    private static MissionProgressChange[] CreateChangesSnapshot(IReadOnlyList<MissionProgressChange> changes)
    {
        if (changes == null || changes.Count == 0)
        {
            return Array.Empty<MissionProgressChange>();
        }

        MissionProgressChange[] snapshot = new MissionProgressChange[changes.Count];
        for (int index = 0; index < changes.Count; index++)
        {
            snapshot[index] = changes[index];
        }

        return snapshot;
    }

    private IEnumerator DisplayRoutine(IReadOnlyList<MissionProgressChange> changes)
    {
        // With nothing to show or a missing view, the toast is hidden and the handle cleared so
        // the next Play starts clean.
        if (changes == null || changes.Count == 0 || !toastRoot || !missionRowView)
        {
            HideImmediate();
            displayRoutine = null;
            yield break;
        }

        foreach (MissionProgressChange change in changes)
        {
            if (change == null || change.Mission == null)
            {
                continue;
            }

            yield return ShowChangeRoutine(change);
        }

        HideImmediate();
        displayRoutine = null;
    }

    private IEnumerator ShowChangeRoutine(MissionProgressChange change)
    {
        HideImmediate();
        // Binds the row at the old progress, with the reached-target flag off, before sliding in,
        // so the count starts from the previous value.
        missionRowView.BindProgressSnapshot(change.Mission, change.PreviousProgress, false);
        PlayOneShot(slideInSwooshClip);

        yield return MoveRoutine(hiddenAnchoredPosition, visibleAnchoredPosition, slideDuration);

        PlayOneShot(progressHumClip);
        yield return ProgressRoutine(change);

        if (change.CompletedNow)
        {
            if (completionVfxRoot)
            {
                completionVfxRoot.SetActive(true);
            }

            PlayOneShot(completionClip);
        }

        if (holdDuration > 0f)
        {
            // Realtime wait, so the hold is unaffected by Time.timeScale, matching the unscaled
            // animations.
            yield return new WaitForSecondsRealtime(holdDuration);
        }

        // Turned off on every change, whether or not it was turned on.
        if (completionVfxRoot)
        {
            completionVfxRoot.SetActive(false);
        }

        PlayOneShot(slideOutSwooshClip);
        yield return MoveRoutine(visibleAnchoredPosition, hiddenAnchoredPosition, slideDuration);
    }

    private IEnumerator ProgressRoutine(MissionProgressChange change)
    {
        float elapsed = 0f;
        // Clamped to 1 ms so a zero setting does not divide by zero. The loop then ends after one
        // frame.
        float duration = Mathf.Max(0.001f, progressDuration);
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / duration);
            float curvedValue = progressCurve.Evaluate(normalized);
            // For example, previous 3, current 8 and a curve value of 0.6 gives Lerp 6.0, so the
            // row shows 6. The flag turns on once the shown value reaches Target.
            int animatedValue = Mathf.RoundToInt(Mathf.Lerp(change.PreviousProgress, change.CurrentProgress, curvedValue));
            missionRowView.BindProgressSnapshot(change.Mission, animatedValue, animatedValue >= change.Target);
            yield return null;
        }

        // Snaps to the exact final progress, since the curve may not end at exactly 1.
        missionRowView.BindProgressSnapshot(change.Mission, change.CurrentProgress, change.CurrentProgress >= change.Target);
    }

    private IEnumerator MoveRoutine(Vector2 from, Vector2 to, float duration)
    {
        float elapsed = 0f;
        float safeDuration = Mathf.Max(0.001f, duration);
        while (elapsed < safeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / safeDuration);
            // Unclamped so a curve that overshoots 0..1 can push the toast past its endpoints. The
            // assignment after the loop lands it exactly on `to`.
            toastRoot.anchoredPosition = Vector2.LerpUnclamped(from, to, slideCurve.Evaluate(normalized));
            yield return null;
        }

        toastRoot.anchoredPosition = to;
    }

    private void HideImmediate()
    {
        if (completionVfxRoot)
        {
            completionVfxRoot.SetActive(false);
        }

        if (toastRoot)
        {
            toastRoot.anchoredPosition = hiddenAnchoredPosition;
        }
    }

    private void PlayOneShot(AudioClip clip)
    {
        if (!audioSource || !clip)
        {
            return;
        }

        // PlayOneShot lets clips overlap on the single source instead of cutting each other off.
        audioSource.PlayOneShot(clip);
    }
}
