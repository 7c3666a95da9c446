/*
 * Plays UI, matchmaking and result sounds as one-shots through a single source. It also runs a
 * looping slider hum whose pitch follows how fast a slider value changes. Begin and End set the
 * hum's pitch directly, while value updates only move a target. Update eases the pitch toward that
 * target in unscaled time.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class SFXAndUIAudioController : MonoBehaviour
{
    [Header("Sources")]
    [SerializeField] private AudioSource oneShotSource;
    [SerializeField] private AudioSource sliderHumSource;

    [Header("UI Clips")]
    [SerializeField] private AudioClip buttonClickClip;
    [SerializeField] private AudioClip toggleClickClip;
    [SerializeField] private AudioClip panelOpenClip;
    [SerializeField] private AudioClip panelCloseClip;

    [Header("Matchmaking Clips")]
    [SerializeField] private AudioClip matchmakingBeginClip;
    [SerializeField] private AudioClip matchmakingCancelClip;
    [SerializeField] private AudioClip matchFoundClashClip;
    [SerializeField] private AudioClip matchmakingExitClip;

    [Header("Result Clips")]
    [SerializeField] private AudioClip victoryStingerClip;
    [SerializeField] private AudioClip defeatStingerClip;

    [Header("Slider Hum")]
    [SerializeField] private AudioClip sliderHumLoopClip;
    [SerializeField] private float sliderHumBasePitch = 1f;
    [SerializeField] private float sliderHumPitchRange = 0.18f;
    [SerializeField] private float sliderHumPitchReturnSpeed = 8f;
    [SerializeField] private float sliderHumVolume = 0.5f;

    /// <summary>
    /// Pitch the hum eases toward. It keeps the last offset until another update, Begin or End
    /// resets it.
    /// </summary>
    private float targetSliderPitch = 1f;

    private void Awake()
    {
        ConfigureSliderHumSource();
    }

    private void Update()
    {
        if (!sliderHumSource)
            return;

        // The factor 1 - exp(-speed * dt) makes smoothing independent of frame rate: at speed 8
        // and 1/60 second it closes about 12.5 percent of the gap each frame.
        sliderHumSource.pitch = Mathf.Lerp(
            sliderHumSource.pitch,
            targetSliderPitch,
            1f - Mathf.Exp(-sliderHumPitchReturnSpeed * Time.unscaledDeltaTime)
        );
    }

    public void PlayButtonClick()
    {
        PlayOneShot(buttonClickClip);
    }

    public void PlayToggleClick()
    {
        PlayOneShot(toggleClickClip);
    }

    public void PlayPanelOpen()
    {
        PlayOneShot(panelOpenClip);
    }

    public void PlayPanelClose()
    {
        PlayOneShot(panelCloseClip);
    }

    public void PlayMatchmakingBegin()
    {
        PlayOneShot(matchmakingBeginClip);
    }

    public void PlayMatchmakingCancel()
    {
        PlayOneShot(matchmakingCancelClip);
    }

    public void PlayMatchFoundClash()
    {
        PlayOneShot(matchFoundClashClip);
    }

    public void PlayMatchmakingExit()
    {
        PlayOneShot(matchmakingExitClip);
    }

    public void PlayVictoryStinger()
    {
        PlayOneShot(victoryStingerClip);
    }

    public void PlayDefeatStinger()
    {
        PlayOneShot(defeatStingerClip);
    }

    private void PlayOneShot(AudioClip clip)
    {
        if (!oneShotSource || !clip)
            return;

        // PlayOneShot lets clips overlap on the one source instead of cutting each other off.
        oneShotSource.PlayOneShot(clip);
    }

    public void BeginSliderHum()
    {
        if (!sliderHumSource || !sliderHumLoopClip)
            return;

        ConfigureSliderHumSource();

        targetSliderPitch = sliderHumBasePitch;
        // Pitch is set directly as well as targeted, so a new hold never starts from a bent pitch.
        sliderHumSource.pitch = sliderHumBasePitch;
        sliderHumSource.volume = sliderHumVolume;

        if (!sliderHumSource.isPlaying)
            sliderHumSource.Play();
    }

    public void UpdateSliderHumPitch(float valueDelta)
    {
        if (!sliderHumSource)
            return;

        // Scaling by 12 saturates at a delta of about 0.083. A delta of 0.05 becomes 0.6, so the
        // default target is 1 + 0.6 * 0.18 = 1.108; negative deltas lower the pitch.
        float normalizedDelta = Mathf.Clamp(valueDelta * 12f, -1f, 1f);
        targetSliderPitch = sliderHumBasePitch + normalizedDelta * sliderHumPitchRange;
    }

    public void EndSliderHum()
    {
        if (!sliderHumSource)
            return;

        sliderHumSource.Stop();
        targetSliderPitch = sliderHumBasePitch;
        sliderHumSource.pitch = sliderHumBasePitch;
    }

    private void ConfigureSliderHumSource()
    {
        if (!sliderHumSource)
            return;

        // Also runs from Awake, where a missing loop clip leaves the source without a clip;
        // BeginSliderHum refuses to play in that case.
        sliderHumSource.clip = sliderHumLoopClip;
        sliderHumSource.loop = true;
        sliderHumSource.playOnAwake = false;
        sliderHumSource.volume = sliderHumVolume;
        sliderHumSource.pitch = sliderHumBasePitch;
    }
}
