/*
 * Drives the matchmaking overlay through two modes. The searching state shows status text, a
 * spinning loader and a cancel button. Two timed sequences fill both identity presenters, slide
 * them in, pulse, hold, and then close the panel. Starting a sequence, or hiding, first stops any
 * running one, so only one sequence runs at a time. While one runs, isTransitioning turns
 * ShowSearching, SetSearchingStatus and CancelSearching into no-ops. SequenceComplete is raised
 * when a sequence reaches its end, and SearchCancelled when the cancel button is pressed. All
 * waits and motion use unscaled time, so they run while Time.timeScale is 0.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class MatchmakingPanelController : MonoBehaviour
{
    [Header("Panel")]
    [SerializeField] private GameObject matchmakingRoot;
    [SerializeField] private TMP_Text statusText;
    [SerializeField] private Button cancelButton;
    [SerializeField] private Image loadingSpinner;
    /// <summary>
    /// Made into a runtime sprite in Awake; when set, it replaces any sprite already on the spinner
    /// Image.
    /// </summary>
    [SerializeField]
    private Texture2D loadingSpinnerTexture;
    [SerializeField]
    private float loadingSpinnerDegreesPerSecond = 180f;

    [Header("Identity")]
    [SerializeField] private MatchmakingIdentityPresenter localIdentityPresenter;
    [SerializeField] private MatchmakingIdentityPresenter opponentIdentityPresenter;

    [Header("Animation")]
    [SerializeField] private float entryDuration = 0.38f;
    [SerializeField] private AnimationCurve entryCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    /// <summary>
    /// Real-time pause before the entry slide, used only by the local sequence.
    /// </summary>
    [SerializeField] private float localWarmupDelay = 0.65f;

    [Header("Feedback")]
    [FormerlySerializedAs("uiAudioController")]
    [SerializeField] private SFXAndUIAudioController sfxAndUIAudioController;
    [SerializeField] private UIMaterialPulseController materialPulseController;
    [SerializeField] private MusicController musicController;

    [Header("Timing")]
    [SerializeField] private float matchFoundHoldDuration = 0.55f;
    [SerializeField] private bool playMatchmakingMusicOnSearch = true;

    /// <summary>
    /// Handle to the running sequence, cleared by ResetSequenceState or when a sequence reaches its
    /// end.
    /// </summary>
    private Coroutine sequenceRoutine;
    /// <summary>
    /// Built by InitializeLoadingSpinner; this component owns it and destroys it in OnDestroy.
    /// </summary>
    private Sprite runtimeLoadingSpinnerSprite;
    /// <summary>
    /// True from the first step of a sequence coroutine until its end or until ResetSequenceState
    /// runs.
    /// </summary>
    private bool isTransitioning;

    public event System.Action SequenceComplete;
    public event System.Action SearchCancelled;

    private void Awake()
    {
        InitializeLoadingSpinner();

        if (cancelButton)
        {
            cancelButton.onClick.AddListener(HandleCancelPressed);
        }
    }

    /// <summary>
    /// Uses unscaled delta, so the spinner keeps turning at timeScale 0; an inactive spinner is
    /// skipped.
    /// </summary>
    private void Update()
    {
        if (!loadingSpinner || !loadingSpinner.gameObject.activeInHierarchy)
        {
            return;
        }

        loadingSpinner.rectTransform.Rotate(
            0f,
            0f,
            -loadingSpinnerDegreesPerSecond * Time.unscaledDeltaTime);
    }

    private void OnDestroy()
    {
        if (cancelButton)
        {
            cancelButton.onClick.RemoveListener(HandleCancelPressed);
        }

        if (runtimeLoadingSpinnerSprite)
        {
            Destroy(runtimeLoadingSpinnerSprite);
        }
    }

    /// <summary>
    /// Ignored while a sequence runs. Resets both presenters to their hidden start, then plays the
    /// begin sound and, if enabled, the matchmaking music.
    /// </summary>
    public void ShowSearching()
    {
        if (isTransitioning)
        {
            return;
        }

        if (matchmakingRoot)
        {
            matchmakingRoot.SetActive(true);
        }

        // Handlers are reapplied each time the root is activated, including those on inactive
        // children.
        RefreshPanelMaterials();

        if (statusText)
        {
            statusText.text = "Searching...";
            statusText.gameObject.SetActive(true);
        }

        if (cancelButton)
        {
            cancelButton.gameObject.SetActive(true);
        }

        if (loadingSpinner)
        {
            // The Sprite converts to bool, so the spinner only appears when it has a sprite.
            loadingSpinner.gameObject.SetActive(loadingSpinner.sprite);
        }

        if (localIdentityPresenter)
        {
            localIdentityPresenter.SetHiddenImmediate();
        }

        if (opponentIdentityPresenter)
        {
            opponentIdentityPresenter.SetHiddenImmediate();
        }

        if (sfxAndUIAudioController)
        {
            sfxAndUIAudioController.PlayMatchmakingBegin();
        }

        if (playMatchmakingMusicOnSearch && musicController)
        {
            musicController.PlayMatchmakingMusic();
        }
    }

    /// <summary>
    /// Blank text is ignored and the previous status stays.
    /// </summary>
    public void SetSearchingStatus(string status)
    {
        if (isTransitioning || !statusText || string.IsNullOrWhiteSpace(status))
        {
            return;
        }

        statusText.text = status;
        statusText.gameObject.SetActive(true);
    }

    /// <summary>
    /// Plays the cancel sound before hiding; the status text is left as it was.
    /// </summary>
    public void CancelSearching()
    {
        if (isTransitioning)
        {
            return;
        }

        if (sfxAndUIAudioController)
        {
            sfxAndUIAudioController.PlayMatchmakingCancel();
        }

        HideImmediate();
    }

    /// <summary>
    /// SearchCancelled is raised after CancelSearching returns, whether or not that call hid the
    /// panel.
    /// </summary>
    private void HandleCancelPressed()
    {
        CancelSearching();
        SearchCancelled?.Invoke();
    }

    /// <summary>
    /// Both Play methods stop any running sequence first, so a call mid-sequence restarts from the
    /// hidden state. The interrupted sequence never raises SequenceComplete.
    /// </summary>
    public void PlayLocalMatchSequence(PlayerProfileSnapshot localProfile, PlayerProfileSnapshot opponentProfile)
    {
        ResetSequenceState();
        sequenceRoutine = StartCoroutine(LocalMatchSequenceRoutine(localProfile, opponentProfile));
    }

    public void PlayMatchFoundSequence(PlayerProfileSnapshot localProfile, PlayerProfileSnapshot opponentProfile)
    {
        ResetSequenceState();
        sequenceRoutine = StartCoroutine(MatchFoundSequenceRoutine(localProfile, opponentProfile));
    }

    /// <summary>
    /// Stopping the sequence first also clears isTransitioning before the panel and its controls
    /// are hidden.
    /// </summary>
    private void HideImmediate()
    {
        ResetSequenceState();

        if (localIdentityPresenter)
        {
            localIdentityPresenter.SetHiddenImmediate();
        }

        if (opponentIdentityPresenter)
        {
            opponentIdentityPresenter.SetHiddenImmediate();
        }

        if (matchmakingRoot)
        {
            matchmakingRoot.SetActive(false);
        }

        if (cancelButton)
        {
            cancelButton.gameObject.SetActive(false);
        }

        if (loadingSpinner)
        {
            loadingSpinner.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// StopCoroutine alone would leave isTransitioning true, because the routine's closing lines
    /// never run; resetting it here lets searching calls work again.
    /// </summary>
    private void ResetSequenceState()
    {
        if (sequenceRoutine != null)
        {
            StopCoroutine(sequenceRoutine);
        }

        sequenceRoutine = null;
        isTransitioning = false;
    }

    /// <summary>
    /// The sprite covers the whole texture, with a centred pivot, 100 pixels per unit and a
    /// FullRect mesh. The spinner then starts hidden until ShowSearching. If the Image or the
    /// texture is missing, the Image keeps whatever sprite it had.
    /// </summary>
    private void InitializeLoadingSpinner()
    {
        if (!loadingSpinner || !loadingSpinnerTexture)
        {
            return;
        }

        runtimeLoadingSpinnerSprite = Sprite.Create(
            loadingSpinnerTexture,
            new Rect(
                0f,
                0f,
                loadingSpinnerTexture.width,
                loadingSpinnerTexture.height),
            new Vector2(0.5f, 0.5f),
            100f,
            0,
            SpriteMeshType.FullRect);
        loadingSpinner.sprite = runtimeLoadingSpinnerSprite;
        loadingSpinner.preserveAspect = true;
        loadingSpinner.raycastTarget = false;
        loadingSpinner.gameObject.SetActive(false);
    }

    private void RefreshPanelMaterials()
    {
        if (!matchmakingRoot)
        {
            return;
        }

        UIPanelMaterialHandler[] materialHandlers =
            matchmakingRoot.GetComponentsInChildren<UIPanelMaterialHandler>(true);

        foreach (UIPanelMaterialHandler materialHandler in materialHandlers)
        {
            if (materialHandler)
            {
                materialHandler.Apply();
            }
        }
    }

    /// <summary>
    /// Hides the status text, spinner and cancel button, and fills both presenters. It then plays
    /// the begin sound and, if enabled, the music, and waits localWarmupDelay in real time before
    /// the entry slide.
    /// </summary>
    private IEnumerator LocalMatchSequenceRoutine(PlayerProfileSnapshot localProfile, PlayerProfileSnapshot opponentProfile)
    {
        isTransitioning = true;

        if (matchmakingRoot)
        {
            matchmakingRoot.SetActive(true);
        }

        RefreshPanelMaterials();

        if (statusText)
        {
            statusText.gameObject.SetActive(false);
        }

        if (loadingSpinner)
        {
            loadingSpinner.gameObject.SetActive(false);
        }

        if (cancelButton)
        {
            cancelButton.gameObject.SetActive(false);
        }

        if (localIdentityPresenter)
        {
            // The profile is applied before hiding, so each presenter starts off-screen and
            // transparent with its new content.
            localIdentityPresenter.SetProfile(localProfile);
            localIdentityPresenter.SetHiddenImmediate();
        }

        if (opponentIdentityPresenter)
        {
            opponentIdentityPresenter.SetProfile(opponentProfile);
            opponentIdentityPresenter.SetHiddenImmediate();
        }

        if (sfxAndUIAudioController)
        {
            sfxAndUIAudioController.PlayMatchmakingBegin();
        }

        if (playMatchmakingMusicOnSearch && musicController)
        {
            musicController.PlayMatchmakingMusic();
        }

        yield return new WaitForSecondsRealtime(localWarmupDelay);

        // The floor avoids dividing by zero. With entryDuration 0.38 and 0.1 s frames, t runs
        // 0.263, 0.526, 0.789, then 1 (clamped from 1.05), and the loop ends.
        float duration = Mathf.Max(0.001f, entryDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            if (localIdentityPresenter)
            {
                localIdentityPresenter.AnimateTo(t, entryCurve);
            }

            if (opponentIdentityPresenter)
            {
                opponentIdentityPresenter.AnimateTo(t, entryCurve);
            }

            yield return null;
        }

        // Snaps to endPosition and full alpha whatever the curve returned at t = 1.
        if (localIdentityPresenter)
        {
            localIdentityPresenter.SetShownImmediate();
        }

        if (opponentIdentityPresenter)
        {
            opponentIdentityPresenter.SetShownImmediate();
        }

        if (sfxAndUIAudioController)
        {
            sfxAndUIAudioController.PlayMatchFoundClash();
        }

        if (materialPulseController)
        {
            materialPulseController.PlayPulse();
        }

        // Hold after the clash sound and pulse, before the exit sound and close.
        yield return new WaitForSecondsRealtime(matchFoundHoldDuration);

        if (sfxAndUIAudioController)
        {
            sfxAndUIAudioController.PlayMatchmakingExit();
        }

        if (matchmakingRoot)
        {
            matchmakingRoot.SetActive(false);
        }

        // State is cleared before SequenceComplete, so handlers can at once call ShowSearching or
        // start another sequence.
        isTransitioning = false;
        sequenceRoutine = null;
        SequenceComplete?.Invoke();
    }

    /// <summary>
    /// Differs from the local sequence in four ways: the status text is set to "Match Found"
    /// without changing its visibility, no begin sound or music plays, and one frame replaces the
    /// warm-up delay.
    /// </summary>
    private IEnumerator MatchFoundSequenceRoutine(PlayerProfileSnapshot localProfile, PlayerProfileSnapshot opponentProfile)
    {
        isTransitioning = true;

        if (matchmakingRoot)
        {
            matchmakingRoot.SetActive(true);
        }

        RefreshPanelMaterials();

        if (statusText)
        {
            statusText.text = "Match Found";
        }

        if (loadingSpinner)
        {
            loadingSpinner.gameObject.SetActive(false);
        }

        if (cancelButton)
        {
            cancelButton.gameObject.SetActive(false);
        }

        if (localIdentityPresenter)
        {
            localIdentityPresenter.SetProfile(localProfile);
            localIdentityPresenter.SetHiddenImmediate();
        }

        if (opponentIdentityPresenter)
        {
            opponentIdentityPresenter.SetProfile(opponentProfile);
            opponentIdentityPresenter.SetHiddenImmediate();
        }

        yield return null;

        float duration = Mathf.Max(0.001f, entryDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            if (localIdentityPresenter)
            {
                localIdentityPresenter.AnimateTo(t, entryCurve);
            }

            if (opponentIdentityPresenter)
            {
                opponentIdentityPresenter.AnimateTo(t, entryCurve);
            }

            yield return null;
        }

        if (localIdentityPresenter)
        {
            localIdentityPresenter.SetShownImmediate();
        }

        if (opponentIdentityPresenter)
        {
            opponentIdentityPresenter.SetShownImmediate();
        }

        if (sfxAndUIAudioController)
        {
            sfxAndUIAudioController.PlayMatchFoundClash();
        }

        if (materialPulseController)
        {
            materialPulseController.PlayPulse();
        }

        yield return new WaitForSecondsRealtime(matchFoundHoldDuration);

        if (sfxAndUIAudioController)
        {
            sfxAndUIAudioController.PlayMatchmakingExit();
        }

        if (matchmakingRoot)
        {
            matchmakingRoot.SetActive(false);
        }

        isTransitioning = false;
        sequenceRoutine = null;
        SequenceComplete?.Invoke();
    }
}
