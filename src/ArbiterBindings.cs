/*
 * Serializable data for Arbiter visuals. ArbiterFragmentBinding pairs one SpriteRenderer and its
 * ArbiterFragmentSide with orbit, pulse and wobble speeds and phases, plus a cached base
 * transform. ArbiterVisualPreset groups core, eye, fragment and crown tuning values. Both are
 * structs with public fields, so Unity's Inspector can serialize them, and assigning one copies it
 * by value.
 */
using UnityEngine;

// ------------------------------------------------------------------
// Structs
// ------------------------------------------------------------------

[System.Serializable]
public struct ArbiterFragmentBinding
{
    [Header("Reference")]
    public SpriteRenderer renderer;

    public ArbiterFragmentSide side;

    [Header("Orbit")]
    public Vector2 orbitAmount;
    public float orbitSpeed;
    public float orbitPhase;

    [Header("Pulse")]
    public float pulseSpeed;
    public float pulsePhase;

    [Header("Wobble")]
    public float wobbleDegrees;
    public float wobbleSpeed;
    public float wobblePhase;
    public float wobbleDirection;

    /// <summary>
    /// The cached rotation is a single float angle, not a Quaternion or Euler Vector3.
    /// </summary>
    [Header("Cached Base Transform")]
    public Vector3 baseLocalPosition;
    public Vector3 baseLocalScale;
    public float baseLocalRotation;
}

// ------------------------------------------------------------------
// Visual preset
// ------------------------------------------------------------------

[System.Serializable]
public struct ArbiterVisualPreset
{
    /// <summary>
    /// Unity's Range attribute only limits the Inspector slider; values assigned from code are not
    /// clamped to these bounds.
    /// </summary>
    [Header("Core")]
    [Range(0f, 1f)] public float coreDominance;

    [Range(0f, 1f)] public float crackWidth;
    [Range(0f, 10f)] public float crackEmission;
    [Range(0f, 5f)] public float coreEmission;
    [Range(0f, 10f)] public float globalEmission;

    [Header("Eyes")]
    public string leftEyeSpriteName;
    public string rightEyeSpriteName;

    public Vector3 leftEyeLocalPosition;
    public Vector3 rightEyeLocalPosition;

    public Vector3 leftEyeLocalScale;
    public Vector3 rightEyeLocalScale;

    public float leftEyeZRotation;
    public float rightEyeZRotation;

    [Range(0f, 1f)] public float eyeAlpha;
    [Range(0f, 10f)] public float eyeEmission;
    [Range(0f, 2f)] public float eyePulse;
    [Range(0f, 2f)] public float eyeFlicker;

    [Header("Fragments")]
    public float fragmentOrbitRadius;
    [Range(0f, 1f)] public float fragmentPulse;
    [Range(0f, 10f)] public float fragmentEmission;

    [Header("Crown")]
    [Range(0f, 1f)] public float crownReveal;
    [Range(0f, 10f)] public float crownEmission;
}
