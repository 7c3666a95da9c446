/*
 * Plays one looping background track at a time through two audio sources that swap roles when a
 * crossfade completes, leaving bgmSource on the new track. Public calls go through CrossfadeTo,
 * which starts a track at once when nothing is playing and otherwise runs a crossfade coroutine.
 * fadeRoutine tracks the running fade so a new request can stop it. Fades use unscaled time, so
 * they keep running while the time scale is zero.
 */
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class MusicController : MonoBehaviour
{
    [Header("Sources")]
    [SerializeField] private AudioSource bgmSource;
    [SerializeField] private AudioSource bgmFadeSource;

    [Header("Clips")]
    [SerializeField] private AudioClip menuBgmClip;
    [SerializeField] private AudioClip matchmakingBgmClip;
    [SerializeField] private AudioClip battleBgmClip;
    [SerializeField] private AudioClip winBgmClip;
    [SerializeField] private AudioClip loseBgmClip;

    [Header("Fade")]
    [SerializeField] private float fadeDuration = 0.65f;
    /// <summary>
    /// Multiplier for ducking: at 0.25 a full-volume battle track drops to 0.25, and restoring
    /// divides it back to 1.
    /// </summary>
    [SerializeField] private float pauseReduction = 0.25f;
    [SerializeField] private bool playMenuOnStart = true;

    private Coroutine fadeRoutine;
    /// <summary>
    /// Clip treated as current; during a crossfade it still names the outgoing clip until the fade
    /// finishes.
    /// </summary>
    private AudioClip currentClip;
    private float preDuckVolume;

    private void Start()
    {
        ConfigureSources();

        if (playMenuOnStart)
            PlayMenuMusic();
    }

    public void PlayMenuMusic()
    {
        CrossfadeTo(menuBgmClip);
    }

    public void PlayMatchmakingMusic()
    {
        CrossfadeTo(matchmakingBgmClip);
    }

    public void PlayBattleMusic()
    {
        CrossfadeTo(battleBgmClip);
    }

    public void PlayWinMusic()
    {
        CrossfadeTo(winBgmClip);
    }

    public void PlayLoseMusic()
    {
        CrossfadeTo(loseBgmClip);
    }

    public void DuckBattleVolume()
    {
        // Ducking applies only while the battle clip is current and playing, and each call
        // multiplies the volume again.
        if (!bgmSource || !bgmSource.isPlaying || currentClip != battleBgmClip)
            return;

        bgmSource.volume *= pauseReduction;
    }

    public void RestoreBattleVolume()
    {
        if (currentClip != battleBgmClip || !bgmSource)
            return;

        bgmSource.volume /= pauseReduction;
    }

    public void StopMusic()
    {
        if (fadeRoutine != null)
            StopCoroutine(fadeRoutine);

        // Clearing the clip at once lets a later request for the same clip start it again instead
        // of being ignored.
        currentClip = null;
        fadeRoutine = StartCoroutine(FadeOutRoutine());
    }

    private void CrossfadeTo(AudioClip clip)
    {
        if (!clip)
            return;

        // Repeat requests for the clip already playing are ignored, so the track does not restart.
        if (currentClip == clip &&
            bgmSource &&
            bgmSource.isPlaying)
            return;

        ConfigureSources();

        if (!bgmSource)
            return;

        // With nothing audible there is nothing to fade from, so the clip starts immediately at
        // full volume.
        if (!bgmSource.isPlaying || !bgmSource.clip)
        {
            currentClip = clip;
            bgmSource.clip = clip;
            bgmSource.volume = 1f;
            bgmSource.Play();
            return;
        }

        if (fadeRoutine != null)
            StopCoroutine(fadeRoutine);

        fadeRoutine = StartCoroutine(CrossfadeRoutine(clip));
    }

    private IEnumerator CrossfadeRoutine(AudioClip nextClip)
    {
        if (!bgmSource || !bgmFadeSource)
            yield break;

        AudioSource outgoingSource = bgmSource;
        AudioSource incomingSource = bgmFadeSource;

        incomingSource.clip = nextClip;
        incomingSource.volume = 0f;
        incomingSource.Play();

        float elapsed = 0f;
        // The 0.01 second floor keeps a zero or negative fadeDuration from dividing by zero; the
        // fade then finishes on the first frame.
        float duration = Mathf.Max(0.01f, fadeDuration);

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;

            // Linear crossfade: at half the duration both sources sit at 0.5.
            float t = Mathf.Clamp01(elapsed / duration);
            outgoingSource.volume = Mathf.Lerp(1f, 0f, t);
            incomingSource.volume = Mathf.Lerp(0f, 1f, t);

            yield return null;
        }

        outgoingSource.Stop();
        outgoingSource.clip = null;
        outgoingSource.volume = 1f;

        // Swapping the references makes the new track the main source and readies the stopped one
        // for the next crossfade.
        bgmSource = incomingSource;
        bgmFadeSource = outgoingSource;
        currentClip = nextClip;
        fadeRoutine = null;
    }

    private IEnumerator FadeOutRoutine()
    {
        if (!bgmSource)
            yield break;

        float startVolume = bgmSource.volume;
        // Both sources fade from their own current volumes, so a half-finished crossfade also goes
        // silent smoothly.
        float fadeStartVolume = bgmFadeSource ? bgmFadeSource.volume : 0f;

        float elapsed = 0f;
        float duration = Mathf.Max(0.01f, fadeDuration);

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            bgmSource.volume = Mathf.Lerp(startVolume, 0f, t);
            if (bgmFadeSource)
                bgmFadeSource.volume = Mathf.Lerp(fadeStartVolume, 0f, t);
            yield return null;
        }

        bgmSource.Stop();
        bgmSource.clip = null;
        bgmSource.volume = 1f;

        if (bgmFadeSource)
        {
            bgmFadeSource.Stop();
            bgmFadeSource.clip = null;
            bgmFadeSource.volume = 1f;
        }

        currentClip = null;
        fadeRoutine = null;
    }

    private void ConfigureSources()
    {
        ConfigureSource(bgmSource);
        ConfigureSource(bgmFadeSource);
    }

    private void ConfigureSource(AudioSource source)
    {
        if (!source)
            return;

        source.loop = true;
        source.playOnAwake = false;
    }
}
