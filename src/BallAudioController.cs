/*
 * Drives a ball's looping travel sound and its one-shot impact sounds. The loop plays only while
 * presentation is active, travel is active and a loop clip is assigned. Its volume and pitch blend
 * from base to charged values by normalized damage, plus a pulse that wall hits set and Update
 * decays. Each frame Update decays the pulse, then reapplies volume, pitch and playback state;
 * impacts play as one-shots on a separate source.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class BallAudioController : MonoBehaviour
{
    [Header("Sources")]
    [SerializeField] private AudioSource travelSource;
    [SerializeField] private AudioSource impactSource;

    [Header("Clips")]
    [SerializeField] private AudioClip travelLoopClip;
    [SerializeField] private AudioClip wallCollisionClip;
    [SerializeField] private AudioClip falloutClip;

    [Header("Travel Volume")]
    [SerializeField, Range(0f, 1f)] private float baseTravelVolume = 0.005f;
    [SerializeField, Range(0f, 1f)] private float chargedTravelVolume = 0.01f;

    [Header("Travel Pitch")]
    [SerializeField] private float baseTravelPitch = 0.92f;
    [SerializeField] private float chargedTravelPitch = 1.3f;

    [Header("Pulse")]
    [SerializeField] private float pulseVolumeBoost = 0.12f;
    [SerializeField] private float pulsePitchBoost = 0.08f;
    [SerializeField] private float pulseDecaySpeed = 10f;

    /// <summary>
    /// Normalized damage used as the blend factor; Mathf.Lerp clamps it to 0..1.
    /// </summary>
    private float chargeNormalized;
    /// <summary>
    /// Pulse strength: set to 1 by a pulse, then decayed toward 0 in Update.
    /// </summary>
    private float pulseAmount;
    private bool isPresentationActive;
    private bool isTravelActive;

    private void OnEnable()
    {
        UpdateTravelPlayback();
    }

    private void OnDisable()
    {
        if (travelSource != null)
        {
            // Stops the loop but keeps both flags, so OnEnable resumes it if it is still wanted.
            travelSource.Stop();
        }
    }

    private void Update()
    {
        if (pulseAmount > 0f)
        {
            // Linear decay: at speed 10 a full pulse of 1 reaches 0 after 0.1 seconds, independent
            // of frame rate.
            pulseAmount = Mathf.MoveTowards(
                pulseAmount,
                0f,
                pulseDecaySpeed * Time.deltaTime);
        }

        // Reapplying every frame lets the pulse fade smoothly without further calls.
        ApplyTravelAudio();
        UpdateTravelPlayback();
    }

    private void OnValidate()
    {
        baseTravelVolume = Mathf.Clamp01(baseTravelVolume);
        // Charged volume is kept at or above base, so charge never lowers volume; for example base
        // 0.5 with charged 0.3 becomes 0.5.
        chargedTravelVolume = Mathf.Clamp(
            chargedTravelVolume,
            baseTravelVolume,
            1f);
        // Base pitch stays at least 0.01 so it cannot reach zero or go negative, and charged pitch
        // is raised to at least base.
        baseTravelPitch = Mathf.Max(0.01f, baseTravelPitch);
        chargedTravelPitch = Mathf.Max(
            baseTravelPitch,
            chargedTravelPitch);
        pulseVolumeBoost = Mathf.Clamp01(pulseVolumeBoost);
        pulsePitchBoost = Mathf.Max(0f, pulsePitchBoost);
        // A positive decay speed guarantees that every pulse fades out.
        pulseDecaySpeed = Mathf.Max(0.01f, pulseDecaySpeed);
    }

    public void SetDamage(int currentDamage)
    {
        chargeNormalized = BallDamageUtility.Normalize(currentDamage);
        ApplyTravelAudio();
    }

    public void BeginPresentation()
    {
        isPresentationActive = true;
        ApplyTravelAudio();
        UpdateTravelPlayback();
    }

    public void EndPresentation()
    {
        isPresentationActive = false;
        pulseAmount = 0f;

        // Leaves isTravelActive unchanged, so the loop can start again after the next
        // BeginPresentation.
        if (travelSource && travelSource.isPlaying)
        {
            travelSource.Stop();
        }
    }

    public void SetTravelActive(bool active)
    {
        isTravelActive = active;
        UpdateTravelPlayback();
    }

    public void PlayTravelPulse()
    {
        pulseAmount = 1f;
        ApplyTravelAudio();
    }

    public void PlayWallCollision()
    {
        if (impactSource && wallCollisionClip)
        {
            impactSource.PlayOneShot(wallCollisionClip);
        }

        PlayTravelPulse();
    }

    public void PlayFallout()
    {
        if (impactSource && falloutClip)
        {
            impactSource.PlayOneShot(falloutClip);
        }
    }

    private void ApplyTravelAudio()
    {
        if (!travelSource)
        {
            return;
        }

        var volume = Mathf.Lerp(
            baseTravelVolume,
            chargedTravelVolume,
            chargeNormalized);
        var pitch = Mathf.Lerp(
            baseTravelPitch,
            chargedTravelPitch,
            chargeNormalized);

        // With the defaults at half charge and a full pulse: volume = 0.0075 + 0.12 = 0.1275 and
        // pitch = 1.11 + 0.08 = 1.19.
        travelSource.volume = volume + pulseVolumeBoost * pulseAmount;
        travelSource.pitch = pitch + pulsePitchBoost * pulseAmount;
    }

    private void UpdateTravelPlayback()
    {
        if (!travelSource)
        {
            return;
        }

        // The clip is tested with Unity's object bool conversion, so with no clip assigned the
        // loop stays silent.
        var shouldPlay = isPresentationActive
            && isTravelActive
            && travelLoopClip;

        if (!shouldPlay)
        {
            if (travelSource.isPlaying)
            {
                travelSource.Stop();
            }

            return;
        }

        // Play is called only when the source is not playing, so the per-frame calls from Update
        // never restart the loop from its beginning.
        if (!travelSource.isPlaying)
        {
            travelSource.Play();
        }
    }
}
