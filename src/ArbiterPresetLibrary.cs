/*
 * Builds the look of the arbiter for each ArbiterState. GetRuntimePreset and GetUiPreset each
 * build a fresh idle preset and pass it to a per-state builder, which overwrites only the fields
 * that state changes and returns it. Any field a builder does not assign keeps its idle value. The
 * two entry points differ only in distanceScale, 1 for runtime and 100 for UI. That factor
 * multiplies eye positions and fragment orbit radius but leaves eye scale, rotation and every
 * emission value unchanged, and nothing is kept between calls.
 */
using UnityEngine;

public static class ArbiterPresetLibrary
{
    /// <summary>
    /// Sprite names picked per state; each builder assigns the same name to both eyes, so the left
    /// and right eye always share a sprite.
    /// </summary>
    private const string EyeCentreBulgeName = "Arbiter Eye Centre Bulge";
    private const string EyeThinSlitName = "Arbiter Eye Thin Slit";
    private const string EyeUpCurveName = "Arbiter Eye Up Curve";
    private const string EyeHollowDiamondName = "Arbiter Eye Hollow Diamond";
    private const string EyeBlackCircleName = "Arbiter Eye Black Circle";
    private const string EyeFadeCircleName = "Arbiter Eye Fade Circle";
    private const string EyeBoltName = "Arbiter Eye Bolt";
    private const string EyeDownChevronName = "Arbiter Eye Down Chevron";
    private const string EyeThickDownCurveName = "Arbiter Eye Thick Down Curve";

    /// <summary>
    /// Returns the world-space preset with distanceScale 1, so positions and orbit radius are the
    /// literal values written in the builders. Any state without a case here gets the plain idle
    /// preset.
    /// </summary>
    public static ArbiterVisualPreset GetRuntimePreset(ArbiterState state)
    {
        // Built anew on every call, so the builders below can overwrite its fields without
        // changing what a later call returns.
        var idlePreset = CreateIdlePreset(1f);

        switch (state)
        {
            case ArbiterState.Focused:
                return CreateFocusedPreset(idlePreset, 1f);
            case ArbiterState.Excited:
                return CreateExcitedPreset(idlePreset, 1f);
            case ArbiterState.MatchStart:
                return CreateMatchStartPreset(idlePreset, 1f);
            case ArbiterState.InMotion:
                return CreateInMotionPreset(idlePreset, 1f);
            case ArbiterState.Victory:
                return CreateVictoryPreset(idlePreset, 1f);
            case ArbiterState.Curious:
                return CreateCuriousPreset(idlePreset, 1f);
            case ArbiterState.Disapproving:
                return CreateDisapprovingPreset(idlePreset, 1f);
            case ArbiterState.Enraged:
                return CreateEnragedPreset(idlePreset, 1f);
            // Any enum value not listed above, whether or not it is a named state, ends up here
            // and gets the idle look unchanged.
            default:
                return idlePreset;
        }
    }

    /// <summary>
    /// Same state-to-builder mapping as GetRuntimePreset but with distanceScale 100. For example,
    /// the idle left eye at (-0.25, 0.109, 0) becomes (-25, 10.9, 0). A new state has to be added
    /// to both switches, or it falls back to idle in whichever one lacks it.
    /// </summary>
    public static ArbiterVisualPreset GetUiPreset(ArbiterState state)
    {
        var idlePreset = CreateIdlePreset(100f);

        switch (state)
        {
            case ArbiterState.Focused:
                return CreateFocusedPreset(idlePreset, 100f);
            case ArbiterState.Excited:
                return CreateExcitedPreset(idlePreset, 100f);
            case ArbiterState.MatchStart:
                return CreateMatchStartPreset(idlePreset, 100f);
            case ArbiterState.InMotion:
                return CreateInMotionPreset(idlePreset, 100f);
            case ArbiterState.Victory:
                return CreateVictoryPreset(idlePreset, 100f);
            case ArbiterState.Curious:
                return CreateCuriousPreset(idlePreset, 100f);
            case ArbiterState.Disapproving:
                return CreateDisapprovingPreset(idlePreset, 100f);
            case ArbiterState.Enraged:
                return CreateEnragedPreset(idlePreset, 100f);
            default:
                return idlePreset;
        }
    }

    /// <summary>
    /// Base values that every other state starts from. Eye positions mirror across x = 0 and the z
    /// rotations mirror in sign, a pattern most builders keep. The orbit radius is 0 times the
    /// scale, so it stays 0 for both runtime and UI.
    /// </summary>
    private static ArbiterVisualPreset CreateIdlePreset(float distanceScale)
    {
        return new ArbiterVisualPreset
        {
            coreDominance = 0.5f,
            crackWidth = 0.5f,
            crackEmission = 0.51f,
            coreEmission = 0.22f,
            globalEmission = 1f,
            leftEyeSpriteName = EyeCentreBulgeName,
            rightEyeSpriteName = EyeCentreBulgeName,
            leftEyeLocalPosition = ScalePosition(new Vector3(-0.25f, 0.109f, 0f), distanceScale),
            rightEyeLocalPosition = ScalePosition(new Vector3(0.25f, 0.109f, 0f), distanceScale),
            leftEyeLocalScale = new Vector3(1f, 1f, 0f),
            rightEyeLocalScale = new Vector3(1f, 1f, 0f),
            leftEyeZRotation = -15f,
            rightEyeZRotation = 15f,
            eyeAlpha = 1f,
            eyeEmission = 3f,
            eyePulse = 0.2f,
            eyeFlicker = 0.15f,
            fragmentOrbitRadius = 0f * distanceScale,
            fragmentPulse = 0.2f,
            fragmentEmission = 2f,
            crownReveal = 1f,
            crownEmission = 2f
        };
    }

    /// <summary>
    /// Leaves eye local scale, globalEmission, coreDominance, eyeAlpha and crownReveal at their
    /// idle values. It narrows the crack and lowers pulse and flicker below idle.
    /// </summary>
    private static ArbiterVisualPreset CreateFocusedPreset(ArbiterVisualPreset idlePreset, float distanceScale)
    {
        idlePreset.leftEyeSpriteName = EyeThinSlitName;
        idlePreset.rightEyeSpriteName = EyeThinSlitName;
        idlePreset.leftEyeLocalPosition = ScalePosition(new Vector3(-0.22f, 0.08f, 0f), distanceScale);
        idlePreset.rightEyeLocalPosition = ScalePosition(new Vector3(0.22f, 0.08f, 0f), distanceScale);
        idlePreset.leftEyeZRotation = -6f;
        idlePreset.rightEyeZRotation = 6f;
        idlePreset.crackWidth = 0.34f;
        idlePreset.crackEmission = 0.7f;
        idlePreset.coreEmission = 0.3f;
        idlePreset.eyeEmission = 2.2f;
        idlePreset.eyePulse = 0.08f;
        idlePreset.eyeFlicker = 0.05f;
        // Scaled the same way as positions: 0.3 at runtime and 30 in the UI.
        idlePreset.fragmentOrbitRadius = 0.3f * distanceScale;
        idlePreset.fragmentPulse = 0.1f;
        idlePreset.fragmentEmission = 1.7f;
        idlePreset.crownEmission = 1.7f;
        return idlePreset;
    }

    /// <summary>
    /// Enlarges both eyes to 1.08 and raises globalEmission to 1.2. Eyes sit higher than idle (0.13
    /// against 0.109) and tilt less (10 degrees against 15).
    /// </summary>
    private static ArbiterVisualPreset CreateExcitedPreset(ArbiterVisualPreset idlePreset, float distanceScale)
    {
        idlePreset.leftEyeSpriteName = EyeHollowDiamondName;
        idlePreset.rightEyeSpriteName = EyeHollowDiamondName;
        idlePreset.leftEyeLocalPosition = ScalePosition(new Vector3(-0.24f, 0.13f, 0f), distanceScale);
        idlePreset.rightEyeLocalPosition = ScalePosition(new Vector3(0.24f, 0.13f, 0f), distanceScale);
        idlePreset.leftEyeLocalScale = new Vector3(1.08f, 1.08f, 0f);
        idlePreset.rightEyeLocalScale = new Vector3(1.08f, 1.08f, 0f);
        idlePreset.leftEyeZRotation = -10f;
        idlePreset.rightEyeZRotation = 10f;
        idlePreset.crackWidth = 0.62f;
        idlePreset.crackEmission = 1.6f;
        idlePreset.coreEmission = 0.42f;
        idlePreset.globalEmission = 1.2f;
        idlePreset.eyeEmission = 4.2f;
        idlePreset.eyePulse = 0.45f;
        idlePreset.eyeFlicker = 0.28f;
        idlePreset.fragmentOrbitRadius = 0.8f * distanceScale;
        idlePreset.fragmentPulse = 0.28f;
        idlePreset.fragmentEmission = 3.1f;
        idlePreset.crownEmission = 2.8f;
        return idlePreset;
    }

    /// <summary>
    /// Assigns crownReveal 1, which is already the idle value, so the crown looks the same as in
    /// idle. Among the presets, only this one has the highest eyePulse, 0.6.
    /// </summary>
    private static ArbiterVisualPreset CreateMatchStartPreset(ArbiterVisualPreset idlePreset, float distanceScale)
    {
        idlePreset.leftEyeSpriteName = EyeBoltName;
        idlePreset.rightEyeSpriteName = EyeBoltName;
        idlePreset.leftEyeLocalPosition = ScalePosition(new Vector3(-0.23f, 0.11f, 0f), distanceScale);
        idlePreset.rightEyeLocalPosition = ScalePosition(new Vector3(0.23f, 0.11f, 0f), distanceScale);
        idlePreset.leftEyeLocalScale = new Vector3(1.12f, 1.12f, 0f);
        idlePreset.rightEyeLocalScale = new Vector3(1.12f, 1.12f, 0f);
        idlePreset.leftEyeZRotation = -20f;
        idlePreset.rightEyeZRotation = 20f;
        idlePreset.crackWidth = 0.7f;
        idlePreset.crackEmission = 2.2f;
        idlePreset.coreEmission = 0.55f;
        idlePreset.globalEmission = 1.35f;
        idlePreset.eyeEmission = 5f;
        idlePreset.eyePulse = 0.6f;
        idlePreset.eyeFlicker = 0.35f;
        idlePreset.fragmentOrbitRadius = 1.1f * distanceScale;
        idlePreset.fragmentPulse = 0.34f;
        idlePreset.fragmentEmission = 3.8f;
        idlePreset.crownReveal = 1f;
        idlePreset.crownEmission = 3.6f;
        return idlePreset;
    }

    /// <summary>
    /// Uses the widest symmetric eye spacing, ±0.28, and the steepest mirrored tilt, ±22 degrees.
    /// Eye scale and globalEmission stay at idle values.
    /// </summary>
    private static ArbiterVisualPreset CreateInMotionPreset(ArbiterVisualPreset idlePreset, float distanceScale)
    {
        idlePreset.leftEyeSpriteName = EyeUpCurveName;
        idlePreset.rightEyeSpriteName = EyeUpCurveName;
        idlePreset.leftEyeLocalPosition = ScalePosition(new Vector3(-0.28f, 0.1f, 0f), distanceScale);
        idlePreset.rightEyeLocalPosition = ScalePosition(new Vector3(0.28f, 0.1f, 0f), distanceScale);
        idlePreset.leftEyeZRotation = -22f;
        idlePreset.rightEyeZRotation = 22f;
        idlePreset.crackWidth = 0.42f;
        idlePreset.crackEmission = 1.15f;
        idlePreset.coreEmission = 0.36f;
        idlePreset.eyeEmission = 3.6f;
        idlePreset.eyePulse = 0.22f;
        idlePreset.eyeFlicker = 0.22f;
        idlePreset.fragmentOrbitRadius = 0.95f * distanceScale;
        idlePreset.fragmentPulse = 0.14f;
        idlePreset.fragmentEmission = 2.4f;
        idlePreset.crownEmission = 2.2f;
        return idlePreset;
    }

    /// <summary>
    /// Leaves eye positions and rotations at idle (±0.25, 0.109, ∓15 degrees). Here distanceScale
    /// therefore affects only the orbit radius, for example 0.75 at runtime and 75 in the UI.
    /// </summary>
    private static ArbiterVisualPreset CreateVictoryPreset(ArbiterVisualPreset idlePreset, float distanceScale)
    {
        idlePreset.leftEyeSpriteName = EyeFadeCircleName;
        idlePreset.rightEyeSpriteName = EyeFadeCircleName;
        idlePreset.leftEyeLocalScale = new Vector3(1.16f, 1.16f, 0f);
        idlePreset.rightEyeLocalScale = new Vector3(1.16f, 1.16f, 0f);
        idlePreset.crackWidth = 0.58f;
        idlePreset.crackEmission = 1.3f;
        idlePreset.coreEmission = 0.48f;
        idlePreset.globalEmission = 1.25f;
        idlePreset.eyeEmission = 4.8f;
        idlePreset.eyePulse = 0.3f;
        idlePreset.eyeFlicker = 0.12f;
        idlePreset.fragmentOrbitRadius = 0.75f * distanceScale;
        idlePreset.fragmentPulse = 0.18f;
        idlePreset.fragmentEmission = 3f;
        idlePreset.crownReveal = 1f;
        idlePreset.crownEmission = 4.2f;
        return idlePreset;
    }

    /// <summary>
    /// Breaks the left/right mirror used elsewhere. The left eye sits higher and farther out, is
    /// larger (1.06) and tilts -24 degrees. The right eye sits lower and closer in, is smaller
    /// (0.92) and tilts +4 degrees, the same direction as the left eye's idle partner but much
    /// flatter.
    /// </summary>
    private static ArbiterVisualPreset CreateCuriousPreset(ArbiterVisualPreset idlePreset, float distanceScale)
    {
        idlePreset.leftEyeSpriteName = EyeBlackCircleName;
        idlePreset.rightEyeSpriteName = EyeBlackCircleName;
        idlePreset.leftEyeLocalPosition = ScalePosition(new Vector3(-0.28f, 0.145f, 0f), distanceScale);
        // Both positions still go through ScalePosition, so in the UI this eye lands at (20, 9,
        // 0).
        idlePreset.rightEyeLocalPosition = ScalePosition(new Vector3(0.2f, 0.09f, 0f), distanceScale);
        idlePreset.leftEyeLocalScale = new Vector3(1.06f, 1.06f, 0f);
        idlePreset.rightEyeLocalScale = new Vector3(0.92f, 0.92f, 0f);
        idlePreset.leftEyeZRotation = -24f;
        idlePreset.rightEyeZRotation = 4f;
        idlePreset.crackWidth = 0.44f;
        idlePreset.crackEmission = 0.8f;
        idlePreset.coreEmission = 0.3f;
        idlePreset.eyeEmission = 2.9f;
        idlePreset.eyePulse = 0.14f;
        idlePreset.eyeFlicker = 0.18f;
        idlePreset.fragmentOrbitRadius = 0.4f * distanceScale;
        idlePreset.fragmentPulse = 0.12f;
        idlePreset.fragmentEmission = 1.9f;
        idlePreset.crownEmission = 1.9f;
        return idlePreset;
    }

    /// <summary>
    /// The only preset that lowers globalEmission below the idle 1, to 0.95. Eyes sit lower than
    /// idle at 0.085 and tilt only ±9 degrees.
    /// </summary>
    private static ArbiterVisualPreset CreateDisapprovingPreset(ArbiterVisualPreset idlePreset, float distanceScale)
    {
        idlePreset.leftEyeSpriteName = EyeThickDownCurveName;
        idlePreset.rightEyeSpriteName = EyeThickDownCurveName;
        idlePreset.leftEyeLocalPosition = ScalePosition(new Vector3(-0.24f, 0.085f, 0f), distanceScale);
        idlePreset.rightEyeLocalPosition = ScalePosition(new Vector3(0.24f, 0.085f, 0f), distanceScale);
        idlePreset.leftEyeZRotation = -9f;
        idlePreset.rightEyeZRotation = 9f;
        idlePreset.crackWidth = 0.38f;
        idlePreset.crackEmission = 0.95f;
        idlePreset.coreEmission = 0.25f;
        idlePreset.globalEmission = 0.95f;
        idlePreset.eyeEmission = 2.4f;
        idlePreset.eyePulse = 0.1f;
        idlePreset.eyeFlicker = 0.08f;
        idlePreset.fragmentOrbitRadius = 0.28f * distanceScale;
        idlePreset.fragmentPulse = 0.08f;
        idlePreset.fragmentEmission = 1.6f;
        idlePreset.crownEmission = 1.4f;
        return idlePreset;
    }

    /// <summary>
    /// Holds the highest value among all presets for crackWidth, crackEmission, coreEmission,
    /// globalEmission, eyeEmission, eyeFlicker, fragment orbit radius, fragmentPulse,
    /// fragmentEmission and crownEmission. Eye pulse stays below the match-start value.
    /// </summary>
    private static ArbiterVisualPreset CreateEnragedPreset(ArbiterVisualPreset idlePreset, float distanceScale)
    {
        idlePreset.leftEyeSpriteName = EyeDownChevronName;
        idlePreset.rightEyeSpriteName = EyeDownChevronName;
        idlePreset.leftEyeLocalPosition = ScalePosition(new Vector3(-0.25f, 0.1f, 0f), distanceScale);
        idlePreset.rightEyeLocalPosition = ScalePosition(new Vector3(0.25f, 0.1f, 0f), distanceScale);
        idlePreset.leftEyeLocalScale = new Vector3(1.12f, 1.12f, 0f);
        idlePreset.rightEyeLocalScale = new Vector3(1.12f, 1.12f, 0f);
        idlePreset.leftEyeZRotation = -12f;
        idlePreset.rightEyeZRotation = 12f;
        idlePreset.crackWidth = 0.82f;
        idlePreset.crackEmission = 3.2f;
        idlePreset.coreEmission = 0.72f;
        idlePreset.globalEmission = 1.55f;
        idlePreset.eyeEmission = 6.2f;
        idlePreset.eyePulse = 0.52f;
        idlePreset.eyeFlicker = 0.42f;
        idlePreset.fragmentOrbitRadius = 1.2f * distanceScale;
        idlePreset.fragmentPulse = 0.36f;
        idlePreset.fragmentEmission = 4.4f;
        idlePreset.crownReveal = 1f;
        idlePreset.crownEmission = 4.8f;
        return idlePreset;
    }

    /// <summary>
    /// Multiplies each component by distanceScale; the same result as position * distanceScale.
    /// Every caller passes z = 0, so z stays 0. Example: (0.22, 0.08, 0) with scale 100 gives (22,
    /// 8, 0); with scale 1 the vector comes back unchanged.
    /// </summary>
    private static Vector3 ScalePosition(Vector3 position, float distanceScale)
    {
        return new Vector3(position.x * distanceScale, position.y * distanceScale, position.z * distanceScale);
    }
}
