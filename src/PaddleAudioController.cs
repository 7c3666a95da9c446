/*
 * Drives a paddle's sound: a looping hum whose volume and pitch follow a 0 to 1 movement amount,
 * plus one-shot hit and launch clips played through a second source. Callers set the movement
 * amount, and it decays toward zero every frame. Update eases the hum toward targets interpolated
 * from that amount. All hits share one throttle that drops any clip arriving too soon after the
 * last one.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class PaddleAudioController : MonoBehaviour
{
    [Header("Sources")]
    [SerializeField] private AudioSource humSource;
    [SerializeField] private AudioSource hitSource;

    [Header("Clips")]
    [SerializeField] private AudioClip humLoopClip;
    [SerializeField] private AudioClip beamHitClip;
    [SerializeField] private AudioClip capHitClip;
    [SerializeField] private AudioClip launchClip;

    [Header("Hum Volume")]
    [SerializeField, Range(0f, 1f)] private float idleHumVolume = 0.12f;
    [SerializeField, Range(0f, 1f)] private float movingHumVolume = 0.32f;
    [SerializeField] private float humVolumeResponseSpeed = 12f;

    [Header("Hum Pitch")]
    [SerializeField] private float idleHumPitch = 0.9f;
    [SerializeField] private float movingHumPitch = 1.25f;
    [SerializeField] private float humPitchResponseSpeed = 10f;

    [Header("Movement")]
    [SerializeField] private float movementDecaySpeed = 8f;

    [Header("Hit Volume")]
    [SerializeField, Range(0f, 1f)] private float beamHitVolume = 0.7f;
    [SerializeField, Range(0f, 1f)] private float capHitVolume = 0.9f;
    [SerializeField, Range(0f, 1f)] private float launchVolume = 0.85f;
    [SerializeField, Range(0f, 1f)] private float extremeCapVolumeBonus = 0.1f;

    [Header("Hit Pitch")]
    [SerializeField] private float beamHitPitch = 1.0f;
    [SerializeField] private float capHitPitch = 0.95f;
    [SerializeField] private float launchPitch = 1.05f;
    [SerializeField] private Vector2 randomPitchOffsetRange = new Vector2(-0.035f, 0.035f);
    [Header("Hit Throttle")]
    [SerializeField] private float minimumHitInterval = 0.025f;

    private float movementAmount;
    /// <summary>
    /// Starts far in the past so the first hit is never throttled.
    /// </summary>
    private float lastHitTime = -999f;

    private void OnEnable()
    {
        // Hum settings are reapplied on each enable, and the hum jumps to its idle levels instead
        // of easing from the source's earlier values.
        SetupHumSource();
        ApplyHumInstant();
    }

    private void Update()
    {
        movementAmount = Mathf.MoveTowards(movementAmount, 0f, Time.deltaTime * movementDecaySpeed);
        UpdateHum();
    }

    private void OnValidate()
    {
        idleHumVolume = Mathf.Clamp01(idleHumVolume);
        movingHumVolume = Mathf.Clamp01(movingHumVolume);
        humVolumeResponseSpeed = Mathf.Max(0.01f, humVolumeResponseSpeed);
        humPitchResponseSpeed = Mathf.Max(0.01f, humPitchResponseSpeed);
        movementDecaySpeed = Mathf.Max(0f, movementDecaySpeed);

        beamHitVolume = Mathf.Clamp01(beamHitVolume);
        capHitVolume = Mathf.Clamp01(capHitVolume);
        launchVolume = Mathf.Clamp01(launchVolume);
        extremeCapVolumeBonus = Mathf.Clamp01(extremeCapVolumeBonus);

        minimumHitInterval = Mathf.Max(0f, minimumHitInterval);

        // Keeps the random pitch range ordered so Random.Range never gets a minimum above its
        // maximum.
        if (randomPitchOffsetRange.y < randomPitchOffsetRange.x)
            randomPitchOffsetRange.y = randomPitchOffsetRange.x;
    }

    public void SetMovementAmount(float normalizedAmount)
    {
        movementAmount = Mathf.Clamp01(normalizedAmount);
    }

    public void PlayImpact(PaddleImpactKind impactKind)
    {
        switch (impactKind)
        {
            case PaddleImpactKind.ExtremeCap:
                // Extreme cap hits reuse the cap clip louder: 0.9 plus 0.1 gives 1.0, and any
                // larger sum is clamped to 1.
                PlayHitClip(capHitClip, Mathf.Clamp01(capHitVolume + extremeCapVolumeBonus), capHitPitch);
                break;

            case PaddleImpactKind.NearCap:
                PlayHitClip(capHitClip, capHitVolume, capHitPitch);
                break;

            // Every other kind falls back to the beam hit.
            default:
                PlayHitClip(beamHitClip, beamHitVolume, beamHitPitch);
                break;
        }
    }

    public void PlayServeLaunch()
    {
        PlayHitClip(launchClip, launchVolume, launchPitch);
    }

    public void StopHum()
    {
        if (humSource)
            humSource.Stop();
    }

    public void StartHum()
    {
        SetupHumSource();

        if (humSource && !humSource.isPlaying)
            humSource.Play();
    }

    private void SetupHumSource()
    {
        if (!humSource)
            return;

        humSource.clip = humLoopClip;
        humSource.loop = true;
        humSource.playOnAwake = false;
    }

    private void UpdateHum()
    {
        if (!humSource)
            return;

        // At a movement amount of 0.5 the defaults target volume 0.22 and pitch 1.075.
        float targetVolume = Mathf.Lerp(idleHumVolume, movingHumVolume, movementAmount);
        float targetPitch = Mathf.Lerp(idleHumPitch, movingHumPitch, movementAmount);

        // MoveTowards limits each change to speed times frame time, so at 12 per second the volume
        // moves at most 0.2 in a sixtieth of a second.
        humSource.volume = Mathf.MoveTowards(
            humSource.volume,
            targetVolume,
            Time.deltaTime * humVolumeResponseSpeed
        );

        humSource.pitch = Mathf.MoveTowards(
            humSource.pitch,
            targetPitch,
            Time.deltaTime * humPitchResponseSpeed
        );
    }

    private void ApplyHumInstant()
    {
        if (humSource == null)
            return;

        humSource.volume = idleHumVolume;
        humSource.pitch = idleHumPitch;
    }

    private void PlayHitClip(AudioClip clip, float volume, float pitch)
    {
        if (!hitSource || !clip)
            return;

        // Uses scaled game time with one interval across all clips, so a second hit within 0.025
        // seconds is dropped rather than queued.
        if (Time.time - lastHitTime < minimumHitInterval)
            return;

        lastHitTime = Time.time;

        float pitchOffset = Random.Range(randomPitchOffsetRange.x, randomPitchOffsetRange.y);
        // The floor keeps pitch above zero even when a low base pitch and a negative offset
        // combine.
        hitSource.pitch = Mathf.Max(0.01f, pitch + pitchOffset);
        hitSource.PlayOneShot(clip, Mathf.Clamp01(volume));
    }
}
