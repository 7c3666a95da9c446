/*
 * Single entry point that forwards paddle feedback calls (impacts, movement, serve, hum, faction,
 * visuals and settings) to whichever of the beam, arc, cap-flash and audio controllers are
 * assigned. An unassigned controller is skipped silently. Impacts given only an X position are
 * first classified by distance from either end of the paddle, then the same clamped X and kind are
 * sent to every controller.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class PaddleFeedbackIntegrator : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private PaddleBeamImpactController beamImpactController;
    [SerializeField] private PaddleBeamArcController arcController;
    [SerializeField] private PaddleCapFlashController capFlashController;
    [SerializeField] private PaddleAudioController audioController;

    [Header("Faction")]
    [SerializeField] private BrickFaction faction = BrickFaction.Neutral;

    [Header("Impact Classification")]
    [SerializeField] private float extremeCapNormalizedWidth = 0.08f;
    [SerializeField] private float nearCapNormalizedWidth = 0.18f;

    /// <summary>
    /// Keeps the near-cap zone at least as wide as the extreme zone and no wider than half the
    /// paddle, so the checks in ResolveImpactKind can be tested in order.
    /// </summary>
    private void OnValidate()
    {
        extremeCapNormalizedWidth = Mathf.Clamp01(extremeCapNormalizedWidth);
        nearCapNormalizedWidth = Mathf.Clamp(nearCapNormalizedWidth, extremeCapNormalizedWidth, 0.5f);
    }

    public void SetFaction(BrickFaction updatedFaction)
    {
        faction = updatedFaction;
        ApplyFaction();
    }

    /// <summary>
    /// Requires the cache to resolve both materials. If it cannot, or the map is null, the current
    /// visuals are left unchanged.
    /// </summary>
    public void ApplyVisualMap(WardenPaddleVisualMap visualMap)
    {
        if (!visualMap || !WardenPaddleVisualMaterialCache.TryResolve(visualMap, out var capMaterial, out var beamMaterial))
            return;

        if (capFlashController)
            capFlashController.ApplyVisuals(visualMap.ResolveCapSprite(), capMaterial);
        if (beamImpactController)
            beamImpactController.ApplyVisuals(visualMap.ResolveBeamSprite(), beamMaterial);
    }

    public void ClearVisuals()
    {
        if (capFlashController)
            capFlashController.ClearVisuals();
        if (beamImpactController)
            beamImpactController.ClearVisuals();
    }

    public void SetMovementAmount(float normalizedAmount)
    {
        if (audioController)
            audioController.SetMovementAmount(normalizedAmount);
        if (arcController)
            arcController.SetMovementAmount(normalizedAmount);
    }

    public void SetServeChargeState(bool isCharged)
    {
        if (arcController)
            arcController.SetServeChargeState(isCharged);
    }

    public void StartHum()
    {
        if (audioController)
            audioController.StartHum();
    }

    public void StopHum()
    {
        if (audioController)
            audioController.StopHum();
    }

    public void PlayServeLaunch()
    {
        if (arcController)
            arcController.PlayServeLaunch();
        if (audioController)
            audioController.PlayServeLaunch();
    }

    public void PlayPaddleImpact(float hitNormalizedX)
    {
        PlayPaddleImpact(hitNormalizedX, ResolveImpactKind(hitNormalizedX));
    }

    /// <summary>
    /// Audio is not affected by these flags. Arcs run only when both VFX and electricity are
    /// enabled.
    /// </summary>
    public void ApplySettings(bool vfxEnabled, bool electricityEnabled)
    {
        if (beamImpactController)
            beamImpactController.SetEffectsEnabled(vfxEnabled);
        if (capFlashController)
            capFlashController.SetEffectsEnabled(vfxEnabled);
        if (arcController)
            arcController.SetEffectsEnabled(vfxEnabled && electricityEnabled);
    }

    private void PlayPaddleImpact(float hitNormalizedX, PaddleImpactKind impactKind)
    {
        var normalizedX = Mathf.Clamp01(hitNormalizedX);

        if (beamImpactController)
            beamImpactController.PlayImpact(normalizedX, impactKind);
        if (arcController)
            arcController.PlayImpact(normalizedX, impactKind);
        if (capFlashController)
            capFlashController.PlayImpact(normalizedX, impactKind);
        if (audioController)
            audioController.PlayImpact(impactKind);
    }

    /// <summary>
    /// Audio receives no faction.
    /// </summary>
    private void ApplyFaction()
    {
        if (beamImpactController)
            beamImpactController.SetFaction(faction);
        if (arcController)
            arcController.SetFaction(faction);
        if (capFlashController)
            capFlashController.SetFaction(faction);
    }

    /// <summary>
    /// Extreme zones are checked first because they lie inside the near zones. With widths 0.08 and
    /// 0.18: x = 0.95 is at least 0.92, so it is ExtremeCap; x = 0.85 is at least 0.82, so it is
    /// NearCap; x = 0.5 is Beam.
    /// </summary>
    private PaddleImpactKind ResolveImpactKind(float hitNormalizedX)
    {
        var clampedX = Mathf.Clamp01(hitNormalizedX);
        if (clampedX <= extremeCapNormalizedWidth || clampedX >= 1f - extremeCapNormalizedWidth)
            return PaddleImpactKind.ExtremeCap;

        if (clampedX <= nearCapNormalizedWidth || clampedX >= 1f - nearCapNormalizedWidth)
            return PaddleImpactKind.NearCap;

        return PaddleImpactKind.Beam;
    }
}
