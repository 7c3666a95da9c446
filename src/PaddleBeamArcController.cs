using UnityEngine;

/// <summary>
/// Electric arcs along the paddle beam, the paddle's counterpart of BallArcController: movement
/// and a charged serve raise their intensity, and impacts and serve launches fire a short burst.
/// Arcs are presentation only, so this keeps the state they would be drawn from and draws nothing.
/// </summary>
[DisallowMultipleComponent]
public sealed class PaddleBeamArcController : MonoBehaviour
{
    [SerializeField] private BrickFaction faction = BrickFaction.Neutral;
    [SerializeField] private float burstDuration = 0.12f;

    private bool effectsEnabled = true;
    private float movementAmount;
    private bool isServeCharged;
    private float burstRemaining;

    private void OnEnable()
    {
        effectsEnabled = PlayerSettingsPrefs.GetVfxEnabled()
            && PlayerSettingsPrefs.GetElectricityEnabled();
    }

    private void Update()
    {
        if (burstRemaining > 0f)
        {
            burstRemaining = Mathf.Max(0f, burstRemaining - Time.deltaTime);
        }
    }

    public void SetFaction(BrickFaction updatedFaction)
    {
        faction = updatedFaction;
    }

    /// <summary>
    /// Turning effects off also drops any running burst, so none resumes when they come back on.
    /// </summary>
    public void SetEffectsEnabled(bool isEnabled)
    {
        effectsEnabled = isEnabled;
        if (!isEnabled)
        {
            burstRemaining = 0f;
        }
    }

    public void SetMovementAmount(float normalizedAmount)
    {
        movementAmount = Mathf.Clamp01(normalizedAmount);
    }

    public void SetServeChargeState(bool isCharged)
    {
        isServeCharged = isCharged;
    }

    public void PlayImpact(float hitNormalizedX, PaddleImpactKind impactKind)
    {
        if (!effectsEnabled)
        {
            return;
        }

        burstRemaining = burstDuration;
    }

    public void PlayServeLaunch()
    {
        if (!effectsEnabled)
        {
            return;
        }

        burstRemaining = burstDuration;
    }
}
