using UnityEngine;

/// <summary>
/// Electric arcs along the paddle beam, the paddle's counterpart of BallArcController: movement
/// and a charged serve raise their intensity, and impacts and serve launches fire a short burst.
/// Arcs are presentation only and nothing reads their state, so each call here draws nothing.
/// </summary>
[DisallowMultipleComponent]
public sealed class PaddleBeamArcController : MonoBehaviour
{
    public void SetFaction(BrickFaction updatedFaction)
    {
    }

    public void SetEffectsEnabled(bool isEnabled)
    {
    }

    public void SetMovementAmount(float normalizedAmount)
    {
    }

    public void SetServeChargeState(bool isCharged)
    {
    }

    public void PlayImpact(float hitNormalizedX, PaddleImpactKind impactKind)
    {
    }

    public void PlayServeLaunch()
    {
    }
}
