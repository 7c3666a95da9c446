/*
 * Drives a sprite-built mascot's look from a named state. Each state maps to a preset from
 * ArbiterPresetLibrary, and every frame the current values ease exponentially toward that preset,
 * then get written into per-renderer MaterialPropertyBlocks for the core, two eyes, fragment
 * sprites with their child sprites, and a crown. OnEnable must run first: it creates the blocks,
 * scans fragment children, finds the arc layer and binder components, points binders at their
 * asset keys, caches fragment base transforms and snaps straight to the active preset. After that,
 * Update calls Tick in play mode, which picks up changes made through SetState, blends, decays
 * one-shot flashes raised by Pulse, animates fragment transforms around their cached bases and
 * reapplies everything. The fragment-side arrays stay index-aligned with the serialized fragments
 * array and are resized when its length changes.
 */
using UnityEngine;

public sealed class ArbiterMascotDriver : MonoBehaviour
{
    /// <summary>
    /// Shader property IDs are resolved once per type. This group feeds the core's shader, and the
    /// later groups feed the eyes, the fragments and the crown; _PulseStrength and _OneShotFlash
    /// are shared by eyes and fragments, and _Emission by eyes and crown.
    /// </summary>
    private static readonly int ColorLeftId = Shader.PropertyToID("_ColorLeft");
    private static readonly int ColorRightId = Shader.PropertyToID("_ColorRight");
    private static readonly int ColorCrackId = Shader.PropertyToID("_ColorCrack");
    private static readonly int ColorAccentId = Shader.PropertyToID("_ColorAccent");
    private static readonly int DominanceId = Shader.PropertyToID("_Dominance");
    private static readonly int CrackWidthId = Shader.PropertyToID("_CrackWidth");
    private static readonly int CrackEmissionId = Shader.PropertyToID("_CrackEmission");
    private static readonly int CoreEmissionId = Shader.PropertyToID("_CoreEmission");
    private static readonly int GlobalEmissionId = Shader.PropertyToID("_GlobalEmission");
    private static readonly int OneShotCoreFlashId = Shader.PropertyToID("_OneShotCoreFlash");
    private static readonly int OneShotCrackFlareId = Shader.PropertyToID("_OneShotCrackFlare");

    private static readonly int EyeColorId = Shader.PropertyToID("_EyeColor");
    private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
    private static readonly int EmissionId = Shader.PropertyToID("_Emission");
    private static readonly int PulseStrengthId = Shader.PropertyToID("_PulseStrength");
    private static readonly int FlickerStrengthId = Shader.PropertyToID("_FlickerStrength");
    private static readonly int OneShotFlashId = Shader.PropertyToID("_OneShotFlash");

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int CrackColorId = Shader.PropertyToID("_CrackColor");
    private static readonly int EdgeColorId = Shader.PropertyToID("_EdgeColor");
    private static readonly int EmissionStrengthId = Shader.PropertyToID("_EmissionStrength");

    private static readonly int CrownColorId = Shader.PropertyToID("_CrownColor");
    private static readonly int RevealId = Shader.PropertyToID("_Reveal");

    /// <summary>
    /// The requested state, set in the Inspector or through SetState. Tick compares it with
    /// activeState to detect a change.
    /// </summary>
    [Header("State")]
    [SerializeField] private ArbiterState state = ArbiterState.Idle;
    /// <summary>
    /// Rate of the exponential ease toward the target preset. OnValidate clamps it to zero or
    /// above, and zero freezes the blended values.
    /// </summary>
    [SerializeField] private float stateBlendSpeed = 8f;

    [Header("Core")]
    [SerializeField] private SpriteRenderer coreRenderer;
    /// <summary>
    /// The three palette colors are written into the blocks on every apply rather than taken from
    /// the preset, so edits here show on the next frame without blending.
    /// </summary>
    [SerializeField] private Color redColor = new Color(1.0f, 0.05f, 0.02f, 1.0f);
    [SerializeField] private Color blueColor = new Color(0.02f, 0.35f, 1.0f, 1.0f);
    [SerializeField] private Color violetColor = new Color(0.7f, 0.05f, 1.0f, 1.0f);

    [Header("Eyes")]
    [SerializeField] private SpriteRenderer leftEyeRenderer;
    [SerializeField] private SpriteRenderer rightEyeRenderer;

    /// <summary>
    /// Per-fragment settings and cached base transform. The block, child and binder arrays below
    /// are indexed in step with this array.
    /// </summary>
    [SerializeField] private ArbiterFragmentBinding[] fragments;
    /// <summary>
    /// Fallbacks used when a fragment's own wobble degrees or speed is zero or negative.
    /// </summary>
    [Header("Fragments")]
    [SerializeField] private float defaultWobbleDegrees = 6f;
    [SerializeField] private float defaultWobbleSpeed = 1.4f;

    [Header("Crown")]
    [SerializeField] private SpriteRenderer crownRenderer;

    [Header("Electricity")]
    [SerializeField] private ArbiterMascotArcLayer arcLayer;

    /// <summary>
    /// Reused blocks, created in EnsureInitialized. Each apply first reads the renderer's current
    /// block into them, so properties set on the renderer by other code survive.
    /// </summary>
    private MaterialPropertyBlock coreBlock;
    private MaterialPropertyBlock leftEyeBlock;
    private MaterialPropertyBlock rightEyeBlock;
    private MaterialPropertyBlock crownBlock;
    private MaterialPropertyBlock[] fragmentBlocks;
    /// <summary>
    /// One inner array per fragment, holding a block, renderer and sprite binder for every
    /// SpriteRenderer under that fragment, the fragment itself excluded.
    /// </summary>
    private MaterialPropertyBlock[][] fragmentChildBlocks;

    private SpriteRenderer[][] fragmentChildRenderers;
    private SpriteRendererSpriteBinder[][] fragmentChildSpriteBinders;
    private SpriteRendererMaterialBinder coreMaterialBinder;
    private SpriteRendererSpriteBinder coreSpriteBinder;
    private SpriteRendererMaterialBinder crownMaterialBinder;
    private SpriteRendererSpriteBinder crownSpriteBinder;
    private SpriteRendererMaterialBinder leftEyeMaterialBinder;
    private SpriteRendererMaterialBinder rightEyeMaterialBinder;
    private SpriteRendererSpriteBinder leftEyeSpriteBinder;
    private SpriteRendererSpriteBinder rightEyeSpriteBinder;
    private SpriteRendererMaterialBinder[] fragmentMaterialBinders;
    private SpriteRendererSpriteBinder[] fragmentSpriteBinders;

    /// <summary>
    /// currentValues is what gets drawn. targetValues is the preset for activeState, refetched
    /// every Tick, and BlendValues moves the former toward the latter.
    /// </summary>
    private ArbiterVisualPreset currentValues;
    private ArbiterVisualPreset targetValues;
    private ArbiterState activeState;
    /// <summary>
    /// False until a state has been resolved, and cleared by SetState, which forces the next Tick
    /// into its state-change branch.
    /// </summary>
    private bool hasActiveState;

    /// <summary>
    /// One-shot flash levels raised by Pulse and decayed toward zero by UpdateOneShots.
    /// </summary>
    private float coreFlash;
    private float crackFlare;
    private float eyeFlash;
    private float fragmentFlash;
    private float crownFlash;

    /// <summary>
    /// Each part reads currentValues and the flash levels and skips itself when its renderer is
    /// unassigned.
    /// </summary>
    private void ApplyAll()
    {
        ApplyCore();
        ApplyEyes();
        ApplyFragments();
        ApplyCrown();
    }

    private void ApplyCore()
    {
        if (!coreRenderer)
        {
            return;
        }

        // Dominance, crack and emission values come from the blended preset; the two one-shot
        // values come straight from the decaying flash fields.
        coreRenderer.GetPropertyBlock(coreBlock);
        coreBlock.SetColor(ColorLeftId, redColor);
        coreBlock.SetColor(ColorRightId, blueColor);
        coreBlock.SetColor(ColorCrackId, violetColor);
        coreBlock.SetColor(ColorAccentId, violetColor);
        coreBlock.SetFloat(DominanceId, currentValues.coreDominance);
        coreBlock.SetFloat(CrackWidthId, currentValues.crackWidth);
        coreBlock.SetFloat(CrackEmissionId, currentValues.crackEmission);
        coreBlock.SetFloat(CoreEmissionId, currentValues.coreEmission);
        coreBlock.SetFloat(GlobalEmissionId, currentValues.globalEmission);
        coreBlock.SetFloat(OneShotCoreFlashId, coreFlash);
        coreBlock.SetFloat(OneShotCrackFlareId, crackFlare);
        coreRenderer.SetPropertyBlock(coreBlock);
    }

    private void ApplyEyes()
    {
        // Both eyes share one code path, each with its own block and the preset's per-eye
        // transform values.
        ApplyEye(leftEyeRenderer, leftEyeBlock, currentValues.leftEyeLocalPosition, currentValues.leftEyeLocalScale, currentValues.leftEyeZRotation);
        ApplyEye(rightEyeRenderer, rightEyeBlock, currentValues.rightEyeLocalPosition, currentValues.rightEyeLocalScale, currentValues.rightEyeZRotation);
    }

    private void ApplyEye(SpriteRenderer eyeRenderer, MaterialPropertyBlock block, Vector3 localPosition, Vector3 localScale, float zRotation)
    {
        if (!eyeRenderer)
        {
            return;
        }

        // The eye transform is overwritten on every apply, so other code moving the eye objects is
        // undone each frame. Only z rotation is kept; x and y rotation are reset to zero.
        Transform eyeTransform = eyeRenderer.transform;
        eyeTransform.localPosition = localPosition;
        eyeTransform.localScale = localScale;
        eyeTransform.localRotation = Quaternion.Euler(0f, 0f, zRotation);

        eyeRenderer.GetPropertyBlock(block);
        // Both eyes are tinted violet, while alpha, emission, pulse and flicker come from the
        // blended preset.
        block.SetColor(EyeColorId, violetColor);
        block.SetFloat(AlphaId, currentValues.eyeAlpha);
        block.SetFloat(EmissionId, currentValues.eyeEmission);
        block.SetFloat(PulseStrengthId, currentValues.eyePulse);
        block.SetFloat(FlickerStrengthId, currentValues.eyeFlicker);
        block.SetFloat(OneShotFlashId, eyeFlash);
        eyeRenderer.SetPropertyBlock(block);
    }

    private void ApplyFragments()
    {
        // Both checks are needed because fragmentBlocks is only sized in EnsureFragmentBlocks, so
        // it can still be null while fragments is set.
        if (fragments == null)
        {
            return;
        }

        if (fragmentBlocks == null)
        {
            return;
        }

        for (int i = 0; i < fragments.Length; i++)
        {
            ArbiterFragmentBinding binding = fragments[i];
            // Skips fragments without a renderer, and guards against fragments having grown in the
            // Inspector since the block arrays were last sized.
            if (!binding.renderer || i >= fragmentBlocks.Length)
            {
                continue;
            }

            // Left fragments take redColor and every other side takes blueColor. The edge sits 35%
            // of the way to violet, so with the default red (1, 0.05, 0.02) and violet (0.7, 0.05,
            // 1.0) the edge is about (0.895, 0.05, 0.363).
            Color baseColor = binding.side == ArbiterFragmentSide.Left ? redColor : blueColor;
            Color edgeColor = Color.Lerp(baseColor, violetColor, 0.35f);
            ApplyFragmentVisual(binding.renderer, fragmentBlocks[i], baseColor, edgeColor);

            // Child sprites reuse the parent fragment's colors but each has its own block. The
            // length guards cover jagged arrays that are out of step with fragments.
            if (fragmentChildRenderers != null &&
                i < fragmentChildRenderers.Length &&
                fragmentChildBlocks != null &&
                i < fragmentChildBlocks.Length)
            {
                SpriteRenderer[] childRenderers = fragmentChildRenderers[i];
                MaterialPropertyBlock[] childBlocks = fragmentChildBlocks[i];
                if (childRenderers != null && childBlocks != null)
                {
                    // Taking the smaller length keeps the loop inside both arrays if they differ.
                    int count = Mathf.Min(childRenderers.Length, childBlocks.Length);
                    for (int childIndex = 0; childIndex < count; childIndex++)
                    {
                        if (childRenderers[childIndex])
                        {
                            ApplyFragmentVisual(childRenderers[childIndex], childBlocks[childIndex], baseColor, edgeColor);
                        }
                    }
                }
            }
        }
    }

    private void ApplyFragmentVisual(SpriteRenderer fragmentRenderer, MaterialPropertyBlock block, Color baseColor, Color edgeColor)
    {
        // The tint is forced to white on every apply, so any color set on the renderer elsewhere
        // is replaced and the look comes from the block values.
        fragmentRenderer.color = Color.white;
        fragmentRenderer.GetPropertyBlock(block);
        block.SetColor(BaseColorId, baseColor);
        block.SetColor(CrackColorId, violetColor);
        block.SetColor(EdgeColorId, edgeColor);
        // The same fragmentPulse that goes to the shader here also scales the transform pulse in
        // AnimateFragments.
        block.SetFloat(EmissionStrengthId, currentValues.fragmentEmission);
        block.SetFloat(PulseStrengthId, currentValues.fragmentPulse);
        block.SetFloat(OneShotFlashId, fragmentFlash);
        fragmentRenderer.SetPropertyBlock(block);
    }

    private void ApplyCrown()
    {
        if (!crownRenderer)
        {
            return;
        }

        // Reveal and emission come from the blended preset; crownFlash is the decaying one-shot.
        crownRenderer.GetPropertyBlock(crownBlock);
        crownBlock.SetColor(CrownColorId, violetColor);
        crownBlock.SetFloat(RevealId, currentValues.crownReveal);
        crownBlock.SetFloat(EmissionId, currentValues.crownEmission);
        crownBlock.SetFloat(OneShotFlashId, crownFlash);
        crownRenderer.SetPropertyBlock(crownBlock);
    }

    /// <summary>
    /// A zero baseLocalScale marks a fragment whose base was never cached. Only those are captured
    /// from the current transform; fragments already cached just get their motion fields sanitized.
    /// </summary>
    private void CacheMissingFragmentBases()
    {
        if (fragments == null)
        {
            return;
        }

        for (int i = 0; i < fragments.Length; i++)
        {
            if (!fragments[i].renderer)
            {
                continue;
            }

            if (fragments[i].baseLocalScale != Vector3.zero)
            {
                SanitizeFragmentMotion(i);
                continue;
            }

            CacheFragmentBase(i);
        }
    }

    /// <summary>
    /// Recaptures every fragment's base from its current transform, overwriting earlier values. In
    /// play mode the transforms already include AnimateFragments' offsets, so those offsets become
    /// part of the new base.
    /// </summary>
    private void CacheAllFragmentBases()
    {
        if (fragments == null)
        {
            return;
        }

        for (int i = 0; i < fragments.Length; i++)
        {
            if (!fragments[i].renderer)
            {
                continue;
            }

            CacheFragmentBase(i);
        }
    }

    /// <summary>
    /// Stores position, z rotation in degrees and scale as the rest pose that AnimateFragments
    /// offsets from. A fragment whose live scale is zero stays marked as uncached and is not
    /// animated.
    /// </summary>
    private void CacheFragmentBase(int index)
    {
        Transform fragmentTransform = fragments[index].renderer.transform;
        fragments[index].baseLocalPosition = fragmentTransform.localPosition;
        fragments[index].baseLocalRotation = fragmentTransform.localRotation.eulerAngles.z;
        fragments[index].baseLocalScale = fragmentTransform.localScale;
        SanitizeFragmentMotion(index);
    }

    /// <summary>
    /// Zero counts as "not set", so a phase of exactly 0 is replaced by one derived from the index
    /// and a channel. Channels 0, 1 and 2 keep the orbit, pulse and wobble phases of one fragment
    /// apart.
    /// </summary>
    private void SanitizeFragmentMotion(int index)
    {
        if (fragments[index].orbitPhase == 0f)
        {
            fragments[index].orbitPhase = GetStablePhase(index, 0);
        }

        if (fragments[index].pulsePhase == 0f)
        {
            fragments[index].pulsePhase = GetStablePhase(index, 1);
        }

        if (fragments[index].wobblePhase == 0f)
        {
            fragments[index].wobblePhase = GetStablePhase(index, 2);
        }

        // A zero direction gets a derived ±1, and any other value is reduced to its sign: 0.3
        // becomes 1 and -2 becomes -1, which leaves the wobble amplitude to wobbleDegrees alone.
        if (fragments[index].wobbleDirection == 0f)
        {
            fragments[index].wobbleDirection = GetStableDirection(index);
            return;
        }

        fragments[index].wobbleDirection = fragments[index].wobbleDirection < 0f ? -1f : 1f;
    }

    /// <summary>
    /// Scans all descendants, inactive ones included, and records each one that carries a
    /// SpriteRenderer. It indexes the three jagged arrays directly, so EnsureFragmentBlocks must
    /// size them first.
    /// </summary>
    private void CacheFragmentChildren(int index)
    {
        if (fragments == null)
        {
            return;
        }

        if (index < 0 || index >= fragments.Length)
        {
            return;
        }

        // A fragment without a renderer, or without child sprites, gets empty arrays rather than
        // null, so EnsureFragmentBlocks does not rescan it on every initialization.
        if (!fragments[index].renderer)
        {
            fragmentChildRenderers[index] = System.Array.Empty<SpriteRenderer>();
            fragmentChildBlocks[index] = System.Array.Empty<MaterialPropertyBlock>();
            fragmentChildSpriteBinders[index] = System.Array.Empty<SpriteRendererSpriteBinder>();
            return;
        }

        // GetComponentsInChildren<Transform> includes the root transform, hence the skip in both
        // passes.
        Transform[] children = fragments[index].renderer.GetComponentsInChildren<Transform>(true);
        // The first pass only counts, so the arrays can be sized exactly before the second pass
        // fills them in the same order.
        int childCount = 0;
        foreach (Transform child in children)
        {
            if (child == fragments[index].renderer.transform)
            {
                continue;
            }

            if (child.GetComponent<SpriteRenderer>())
            {
                childCount++;
            }
        }

        if (childCount == 0)
        {
            fragmentChildRenderers[index] = System.Array.Empty<SpriteRenderer>();
            fragmentChildBlocks[index] = System.Array.Empty<MaterialPropertyBlock>();
            fragmentChildSpriteBinders[index] = System.Array.Empty<SpriteRendererSpriteBinder>();
            return;
        }

        // Existing arrays of the right length are reused, which keeps blocks created earlier.
        if (fragmentChildRenderers[index] == null || fragmentChildRenderers[index].Length != childCount)
        {
            fragmentChildRenderers[index] = new SpriteRenderer[childCount];
        }

        if (fragmentChildBlocks[index] == null || fragmentChildBlocks[index].Length != childCount)
        {
            fragmentChildBlocks[index] = new MaterialPropertyBlock[childCount];
        }

        if (fragmentChildSpriteBinders[index] == null || fragmentChildSpriteBinders[index].Length != childCount)
        {
            fragmentChildSpriteBinders[index] = new SpriteRendererSpriteBinder[childCount];
        }

        int childIndex = 0;
        foreach (Transform child in children)
        {
            if (child == fragments[index].renderer.transform)
            {
                continue;
            }

            if (!child.TryGetComponent(out SpriteRenderer childRenderer))
            {
                continue;
            }

            fragmentChildRenderers[index][childIndex] = childRenderer;
            // The sprite binder may be absent; a null entry is skipped later in
            // ApplyFragmentSpriteBindings.
            fragmentChildSpriteBinders[index][childIndex] = child.GetComponent<SpriteRendererSpriteBinder>();
            if (fragmentChildBlocks[index][childIndex] == null)
            {
                fragmentChildBlocks[index][childIndex] = new MaterialPropertyBlock();
            }

            childIndex++;
        }
    }

    /// <summary>
    /// Fragments with no renderer or no cached base are left alone. Each pose is the base plus a
    /// side push, an elliptical orbit, a z wobble and a scale pulse, all sines of the same time
    /// value with per-fragment speeds and phases.
    /// </summary>
    private void AnimateFragments(float time)
    {
        if (fragments == null)
        {
            return;
        }

        for (int i = 0; i < fragments.Length; i++)
        {
            if (!fragments[i].renderer || fragments[i].baseLocalScale == Vector3.zero)
            {
                continue;
            }

            Transform fragmentTransform = fragments[i].renderer.transform;
            // Left fragments are pushed toward negative x and all others toward positive x. With
            // fragmentOrbitRadius 0.2, a left fragment sits 0.2 left of its base before the orbit
            // is added.
            float side = fragments[i].side == ArbiterFragmentSide.Left ? -1f : 1f;
            float pulse = Mathf.Sin(time * fragments[i].pulseSpeed + fragments[i].pulsePhase) * currentValues.fragmentPulse;
            // Sine on x and cosine on y with the same phase trace an ellipse whose half-axes are
            // orbitAmount.x and orbitAmount.y.
            float orbitX = Mathf.Sin(time * fragments[i].orbitSpeed + fragments[i].orbitPhase) * fragments[i].orbitAmount.x;
            float orbitY = Mathf.Cos(time * fragments[i].orbitSpeed + fragments[i].orbitPhase) * fragments[i].orbitAmount.y;
            float wobble = Mathf.Sin(time * GetFragmentWobbleSpeed(i) + fragments[i].wobblePhase) * GetFragmentWobbleDegrees(i) * fragments[i].wobbleDirection;
            Vector3 radialOffset = new(side * currentValues.fragmentOrbitRadius, 0f, 0f);

            fragmentTransform.localPosition = fragments[i].baseLocalPosition + radialOffset + new Vector3(orbitX, orbitY, 0f);
            fragmentTransform.localRotation = Quaternion.Euler(0f, 0f, fragments[i].baseLocalRotation + wobble);
            // With fragmentPulse 0.05, the scale swings between 0.95 and 1.05 times the base.
            fragmentTransform.localScale = fragments[i].baseLocalScale * (1f + pulse);
        }
    }

    /// <summary>
    /// Zero on a fragment means "use the default", not "no wobble".
    /// </summary>
    private float GetFragmentWobbleDegrees(int index)
    {
        return fragments[index].wobbleDegrees > 0f ? fragments[index].wobbleDegrees : defaultWobbleDegrees;
    }

    private float GetFragmentWobbleSpeed(int index)
    {
        return fragments[index].wobbleSpeed > 0f ? fragments[index].wobbleSpeed : defaultWobbleSpeed;
    }

    /// <summary>
    /// Deterministic phase in [0, 2π): the fractional part of a scaled sine of index and channel,
    /// times 2π. Each index and channel gives the same value on every run.
    /// </summary>
    private float GetStablePhase(int index, int channel)
    {
        return Mathf.Repeat(Mathf.Sin((index + 1) * 12.9898f + channel * 78.233f) * 43758.5453f, 1f) * Mathf.PI * 2f;
    }

    /// <summary>
    /// Same scheme with its own constants, thresholded at 0.5 into -1 or 1.
    /// </summary>
    private float GetStableDirection(int index)
    {
        return Mathf.Repeat(Mathf.Sin((index + 1) * 39.3467f) * 95123.31f, 1f) < 0.5f ? -1f : 1f;
    }

    /// <summary>
    /// Can run repeatedly, since only missing blocks are created. Fragment blocks and child caches
    /// come before ResolveBinders because ResolveBinders applies child sprite bindings from the
    /// cached child binders.
    /// </summary>
    private void EnsureInitialized()
    {
        if (coreBlock == null)
        {
            coreBlock = new MaterialPropertyBlock();
        }

        if (leftEyeBlock == null)
        {
            leftEyeBlock = new MaterialPropertyBlock();
        }

        if (rightEyeBlock == null)
        {
            rightEyeBlock = new MaterialPropertyBlock();
        }

        if (crownBlock == null)
        {
            crownBlock = new MaterialPropertyBlock();
        }

        EnsureFragmentBlocks();
        EnsureArcLayer();
        ResolveBinders();
    }

    /// <summary>
    /// Each binder is looked up only while it is still unknown, so one found once is kept. The
    /// fragment binder arrays are reallocated when the fragments length changes, which drops
    /// earlier lookups.
    /// </summary>
    private void ResolveBinders()
    {
        if (coreRenderer)
        {
            if (!coreMaterialBinder)
            {
                coreMaterialBinder = coreRenderer.GetComponent<SpriteRendererMaterialBinder>();
            }

            if (!coreSpriteBinder)
            {
                coreSpriteBinder = coreRenderer.GetComponent<SpriteRendererSpriteBinder>();
            }
        }

        if (leftEyeRenderer)
        {
            if (!leftEyeMaterialBinder)
            {
                leftEyeMaterialBinder = leftEyeRenderer.GetComponent<SpriteRendererMaterialBinder>();
            }

            if (!leftEyeSpriteBinder)
            {
                leftEyeSpriteBinder = leftEyeRenderer.GetComponent<SpriteRendererSpriteBinder>();
            }
        }

        if (rightEyeRenderer)
        {
            if (!rightEyeMaterialBinder)
            {
                rightEyeMaterialBinder = rightEyeRenderer.GetComponent<SpriteRendererMaterialBinder>();
            }

            if (!rightEyeSpriteBinder)
            {
                rightEyeSpriteBinder = rightEyeRenderer.GetComponent<SpriteRendererSpriteBinder>();
            }
        }

        if (crownRenderer)
        {
            if (!crownMaterialBinder)
            {
                crownMaterialBinder = crownRenderer.GetComponent<SpriteRendererMaterialBinder>();
            }

            if (!crownSpriteBinder)
            {
                crownSpriteBinder = crownRenderer.GetComponent<SpriteRendererSpriteBinder>();
            }
        }

        int fragmentCount = fragments?.Length ?? 0;
        if (fragmentMaterialBinders == null || fragmentMaterialBinders.Length != fragmentCount)
        {
            fragmentMaterialBinders = new SpriteRendererMaterialBinder[fragmentCount];
        }

        if (fragmentSpriteBinders == null || fragmentSpriteBinders.Length != fragmentCount)
        {
            fragmentSpriteBinders = new SpriteRendererSpriteBinder[fragmentCount];
        }

        for (int i = 0; i < fragmentCount; i++)
        {
            if (!fragments[i].renderer)
            {
                continue;
            }

            if (!fragmentMaterialBinders[i])
            {
                fragmentMaterialBinders[i] = fragments[i].renderer.GetComponent<SpriteRendererMaterialBinder>();
            }

            if (!fragmentSpriteBinders[i])
            {
                fragmentSpriteBinders[i] = fragments[i].renderer.GetComponent<SpriteRendererSpriteBinder>();
            }

            // Runs for every fragment with a renderer on each initialization.
            ApplyFragmentSpriteBindings(i);
        }
    }

    /// <summary>
    /// Points each binder that was found at its asset key under the ArbiterVisuals scope and skips
    /// absent ones. Both eyes share one material key and one sprite-set key, differing only in
    /// sprite name.
    /// </summary>
    private void ApplyVisualBindings()
    {
        if (coreMaterialBinder)
        {
            coreMaterialBinder.SetScope(VisualAssetScope.ArbiterVisuals);
            coreMaterialBinder.SetAddress(VisualAssetKeyBuilder.BuildArbiterCoreMaterialKey());
        }

        if (coreSpriteBinder)
        {
            coreSpriteBinder.SetScope(VisualAssetScope.ArbiterVisuals);
            coreSpriteBinder.SetAddress(VisualAssetKeyBuilder.BuildArbiterCoreSpriteKey());
        }

        if (crownMaterialBinder)
        {
            crownMaterialBinder.SetScope(VisualAssetScope.ArbiterVisuals);
            crownMaterialBinder.SetAddress(VisualAssetKeyBuilder.BuildArbiterCrownMaterialKey());
        }

        if (crownSpriteBinder)
        {
            crownSpriteBinder.SetScope(VisualAssetScope.ArbiterVisuals);
            crownSpriteBinder.SetAddress(VisualAssetKeyBuilder.BuildArbiterCrownSpriteKey());
        }

        if (leftEyeMaterialBinder)
        {
            leftEyeMaterialBinder.SetScope(VisualAssetScope.ArbiterVisuals);
            leftEyeMaterialBinder.SetAddress(VisualAssetKeyBuilder.BuildArbiterEyeMaterialKey());
        }

        if (rightEyeMaterialBinder)
        {
            rightEyeMaterialBinder.SetScope(VisualAssetScope.ArbiterVisuals);
            rightEyeMaterialBinder.SetAddress(VisualAssetKeyBuilder.BuildArbiterEyeMaterialKey());
        }

        if (leftEyeSpriteBinder)
        {
            leftEyeSpriteBinder.SetScope(VisualAssetScope.ArbiterVisuals);
            leftEyeSpriteBinder.SetCollectionAddress(VisualAssetKeyBuilder.BuildArbiterEyeSpriteSetKey());
            // In OnEnable this runs before ResetToActivePreset, so the names come from
            // currentValues as it stood then; ApplySprites sets the preset's names right after.
            leftEyeSpriteBinder.SetSpriteName(currentValues.leftEyeSpriteName);
        }

        if (rightEyeSpriteBinder)
        {
            rightEyeSpriteBinder.SetScope(VisualAssetScope.ArbiterVisuals);
            rightEyeSpriteBinder.SetCollectionAddress(VisualAssetKeyBuilder.BuildArbiterEyeSpriteSetKey());
            rightEyeSpriteBinder.SetSpriteName(currentValues.rightEyeSpriteName);
        }
    }

    /// <summary>
    /// Reallocates any outer array whose length no longer matches fragments, which leaves its
    /// entries null. A fragment whose child arrays are null is rescanned, so child hierarchies are
    /// only rescanned on first use or after such a resize.
    /// </summary>
    private void EnsureFragmentBlocks()
    {
        int count = fragments?.Length ?? 0;
        if (fragmentBlocks == null || fragmentBlocks.Length != count)
        {
            fragmentBlocks = new MaterialPropertyBlock[count];
        }

        if (fragmentChildBlocks == null || fragmentChildBlocks.Length != count)
        {
            fragmentChildBlocks = new MaterialPropertyBlock[count][];
        }

        if (fragmentChildRenderers == null || fragmentChildRenderers.Length != count)
        {
            fragmentChildRenderers = new SpriteRenderer[count][];
        }

        if (fragmentChildSpriteBinders == null || fragmentChildSpriteBinders.Length != count)
        {
            fragmentChildSpriteBinders = new SpriteRendererSpriteBinder[count][];
        }

        for (int i = 0; i < count; i++)
        {
            if (fragmentBlocks[i] == null)
            {
                fragmentBlocks[i] = new MaterialPropertyBlock();
            }

            if (fragmentChildRenderers[i] == null || fragmentChildBlocks[i] == null || fragmentChildSpriteBinders[i] == null)
            {
                CacheFragmentChildren(i);
            }
        }
    }

    /// <summary>
    /// If none is assigned, falls back to an ArbiterMascotArcLayer anywhere under this object,
    /// inactive ones included. When one is found, it gets the current state and dominance.
    /// </summary>
    private void EnsureArcLayer()
    {
        if (!arcLayer)
        {
            arcLayer = GetComponentInChildren<ArbiterMascotArcLayer>(true);
        }

        if (!arcLayer)
        {
            return;
        }

        arcLayer.SetMascotState(GetActiveState());
        arcLayer.SetDominance(currentValues.coreDominance);
    }

    /// <summary>
    /// Snaps to the preset with no blending, brings sprites and arc layer in line, starts the arc
    /// layer's presentation and draws once. Flash levels are not reset.
    /// </summary>
    private void ResetToActivePreset()
    {
        activeState = GetActiveState();
        hasActiveState = true;
        targetValues = GetPreset(activeState);
        currentValues = targetValues;
        ApplySprites(targetValues);

        if (arcLayer)
        {
            arcLayer.SetMascotState(activeState);
            arcLayer.SetDominance(currentValues.coreDominance);
            arcLayer.BeginPresentation();
        }

        ApplyAll();
    }

    /// <summary>
    /// Order matters: blocks, child caches and binders must exist before bindings are applied, and
    /// fragment bases are captured here, before any Tick animation moves the transforms.
    /// </summary>
    private void OnEnable()
    {
        EnsureInitialized();
        ApplyVisualBindings();
        CacheMissingFragmentBases();
        ResetToActivePreset();
    }

    private void Update()
    {
        // Blending, flash decay and fragment animation only run in play mode.
        if (!Application.isPlaying)
        {
            return;
        }

        // Time.time drives fragment motion, so fragment poses depend on absolute game time, not
        // time since enable.
        Tick(Time.deltaTime, Time.time);
    }

    private void OnValidate()
    {
        // Clamping keeps the blend factor in [0, 1) and rules out negative wobble defaults.
        stateBlendSpeed = Mathf.Max(0f, stateBlendSpeed);
        defaultWobbleDegrees = Mathf.Max(0f, defaultWobbleDegrees);
        defaultWobbleSpeed = Mathf.Max(0f, defaultWobbleSpeed);
    }

    /// <summary>
    /// Setting the same state is ignored. Otherwise hasActiveState is cleared, so even if the state
    /// is switched away and back before the next Tick, that Tick still reapplies sprites and
    /// informs the arc layer.
    /// </summary>
    public void SetState(ArbiterState nextState)
    {
        if (state == nextState)
        {
            return;
        }

        state = nextState;
        hasActiveState = false;
    }

    /// <summary>
    /// Each level rises to the given strength only if that is higher, so a weaker pulse during a
    /// stronger one leaves it unchanged; UpdateOneShots then brings each back to zero. The arc
    /// layer boost fires on every call.
    /// </summary>
    public void Pulse(float coreFlashStrength, float crackFlareStrength, float eyeFlashStrength, float fragmentFlashStrength, float crownFlashStrength)
    {
        coreFlash = Mathf.Max(coreFlash, coreFlashStrength);
        crackFlare = Mathf.Max(crackFlare, crackFlareStrength);
        eyeFlash = Mathf.Max(eyeFlash, eyeFlashStrength);
        fragmentFlash = Mathf.Max(fragmentFlash, fragmentFlashStrength);
        crownFlash = Mathf.Max(crownFlash, crownFlashStrength);

        if (arcLayer)
        {
            arcLayer.PlayPulseBoost();
        }
    }

    /// <summary>
    /// Editor context command that recaptures all fragment bases and then snaps to the active
    /// preset.
    /// </summary>
    [ContextMenu("Cache Fragment Bases From Current Transforms")]
    private void CacheFragmentBasesFromCurrentTransforms()
    {
        EnsureInitialized();
        CacheAllFragmentBases();
        ResetToActivePreset();
    }

    /// <summary>
    /// Overwrites every fragment's phases and direction with the index-derived values, including
    /// ones set by hand. The results are the same on every call.
    /// </summary>
    [ContextMenu("Randomize Fragment Motion Phases")]
    private void RandomizeFragmentMotionPhases()
    {
        if (fragments == null)
        {
            return;
        }

        for (int i = 0; i < fragments.Length; i++)
        {
            fragments[i].orbitPhase = GetStablePhase(i, 0);
            fragments[i].pulsePhase = GetStablePhase(i, 1);
            fragments[i].wobblePhase = GetStablePhase(i, 2);
            fragments[i].wobbleDirection = GetStableDirection(i);
        }

        EnsureInitialized();
        ResetToActivePreset();
    }

    private ArbiterVisualPreset GetPreset(ArbiterState requestedState)
    {
        // Called each Tick, so preset changes in the library reach the driver without a state
        // change.
        return ArbiterPresetLibrary.GetRuntimePreset(requestedState);
    }

    /// <summary>
    /// Eye sprites are set by name from the preset's sprite set. An eye that has a renderer but no
    /// sprite binder gets its sprite cleared.
    /// </summary>
    private void ApplySprites(ArbiterVisualPreset preset)
    {
        if (leftEyeSpriteBinder)
        {
            leftEyeSpriteBinder.SetCollectionSprite(VisualAssetKeyBuilder.BuildArbiterEyeSpriteSetKey(), preset.leftEyeSpriteName);
        }
        else if (leftEyeRenderer)
        {
            leftEyeRenderer.sprite = null;
        }

        if (rightEyeSpriteBinder)
        {
            rightEyeSpriteBinder.SetCollectionSprite(VisualAssetKeyBuilder.BuildArbiterEyeSpriteSetKey(), preset.rightEyeSpriteName);
        }
        else if (rightEyeRenderer)
        {
            rightEyeRenderer.sprite = null;
        }
    }

    /// <summary>
    /// Only the first five child binders, in the order the child scan found them, get a sprite. The
    /// child index picks the sub-fragment sprite name, and children past the fifth keep whatever
    /// sprite they had.
    /// </summary>
    private void ApplyFragmentSpriteBindings(int index)
    {
        if (fragmentChildSpriteBinders == null)
        {
            return;
        }

        if (index < 0 || index >= fragmentChildSpriteBinders.Length)
        {
            return;
        }

        SpriteRendererSpriteBinder[] binders = fragmentChildSpriteBinders[index];
        if (binders == null)
        {
            return;
        }

        int count = Mathf.Min(binders.Length, 5);
        for (int childIndex = 0; childIndex < count; childIndex++)
        {
            if (!binders[childIndex])
            {
                continue;
            }

            binders[childIndex].SetScope(VisualAssetScope.ArbiterVisuals);
            binders[childIndex].SetCollectionSprite(
                VisualAssetKeyBuilder.BuildArbiterFragmentSpriteKey(),
                VisualAssetKeyBuilder.BuildArbiterSubFragmentSpriteName(childIndex));
        }
    }

    /// <summary>
    /// Sprites and the arc-layer state change only on the frame the state changes, while target
    /// values are refetched every frame. The order is blend, arc dominance, flash decay, fragment
    /// animation, then apply, so the drawn frame uses this frame's blended values.
    /// </summary>
    private void Tick(float deltaTime, float time)
    {
        ArbiterState resolvedState = GetActiveState();
        if (!hasActiveState || activeState != resolvedState)
        {
            activeState = resolvedState;
            hasActiveState = true;
            targetValues = GetPreset(activeState);
            ApplySprites(targetValues);

            if (arcLayer)
            {
                arcLayer.SetMascotState(activeState);
            }
        }
        else
        {
            targetValues = GetPreset(activeState);
        }

        BlendValues(deltaTime);

        if (arcLayer)
        {
            arcLayer.SetDominance(currentValues.coreDominance);
        }

        UpdateOneShots(deltaTime);
        AnimateFragments(time);
        ApplyAll();
    }

    private ArbiterState GetActiveState()
    {
        return state;
    }

    private void BlendValues(float deltaTime)
    {
        // Frame-rate independent exponential ease. With stateBlendSpeed 8 and a 1/60 s frame,
        // blend is about 0.125; after half a second about e^-4, or 1.8%, of the gap remains at any
        // frame rate.
        float blend = 1f - Mathf.Exp(-stateBlendSpeed * deltaTime);
        // Sprite names are not blended; ApplySprites swaps them at the state change.
        currentValues.coreDominance = Mathf.Lerp(currentValues.coreDominance, targetValues.coreDominance, blend);
        currentValues.crackWidth = Mathf.Lerp(currentValues.crackWidth, targetValues.crackWidth, blend);
        currentValues.crackEmission = Mathf.Lerp(currentValues.crackEmission, targetValues.crackEmission, blend);
        currentValues.coreEmission = Mathf.Lerp(currentValues.coreEmission, targetValues.coreEmission, blend);
        currentValues.globalEmission = Mathf.Lerp(currentValues.globalEmission, targetValues.globalEmission, blend);
        currentValues.eyeAlpha = Mathf.Lerp(currentValues.eyeAlpha, targetValues.eyeAlpha, blend);
        currentValues.eyeEmission = Mathf.Lerp(currentValues.eyeEmission, targetValues.eyeEmission, blend);
        currentValues.eyePulse = Mathf.Lerp(currentValues.eyePulse, targetValues.eyePulse, blend);
        currentValues.eyeFlicker = Mathf.Lerp(currentValues.eyeFlicker, targetValues.eyeFlicker, blend);
        currentValues.fragmentOrbitRadius = Mathf.Lerp(currentValues.fragmentOrbitRadius, targetValues.fragmentOrbitRadius, blend);
        currentValues.fragmentPulse = Mathf.Lerp(currentValues.fragmentPulse, targetValues.fragmentPulse, blend);
        currentValues.fragmentEmission = Mathf.Lerp(currentValues.fragmentEmission, targetValues.fragmentEmission, blend);
        currentValues.crownReveal = Mathf.Lerp(currentValues.crownReveal, targetValues.crownReveal, blend);
        currentValues.crownEmission = Mathf.Lerp(currentValues.crownEmission, targetValues.crownEmission, blend);
        currentValues.leftEyeLocalPosition = Vector3.Lerp(currentValues.leftEyeLocalPosition, targetValues.leftEyeLocalPosition, blend);
        currentValues.rightEyeLocalPosition = Vector3.Lerp(currentValues.rightEyeLocalPosition, targetValues.rightEyeLocalPosition, blend);
        currentValues.leftEyeLocalScale = Vector3.Lerp(currentValues.leftEyeLocalScale, targetValues.leftEyeLocalScale, blend);
        currentValues.rightEyeLocalScale = Vector3.Lerp(currentValues.rightEyeLocalScale, targetValues.rightEyeLocalScale, blend);
        // LerpAngle takes the short way round, so easing from 350 to 10 degrees passes through 0
        // rather than sweeping back through 180.
        currentValues.leftEyeZRotation = Mathf.LerpAngle(currentValues.leftEyeZRotation, targetValues.leftEyeZRotation, blend);
        currentValues.rightEyeZRotation = Mathf.LerpAngle(currentValues.rightEyeZRotation, targetValues.rightEyeZRotation, blend);
    }

    private void UpdateOneShots(float deltaTime)
    {
        // Linear decay of 10 units per second, so a flash of 1 reaches zero after 0.1 s.
        float speed = 10f * deltaTime;
        coreFlash = Mathf.MoveTowards(coreFlash, 0f, speed);
        crackFlare = Mathf.MoveTowards(crackFlare, 0f, speed);
        eyeFlash = Mathf.MoveTowards(eyeFlash, 0f, speed);
        fragmentFlash = Mathf.MoveTowards(fragmentFlash, 0f, speed);
        crownFlash = Mathf.MoveTowards(crownFlash, 0f, speed);
    }
}
