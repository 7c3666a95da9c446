/*
 * Drives a layered UI mascot made of Image components: a core, two eyes, a crown and a set of
 * orbiting fragments. Each part renders through its own material copy, and the shader properties
 * on that copy are rewritten every frame. OnEnable resolves the sprite and material binders and
 * points them at asset keys. It then clones the materials, caches the fragment rest transforms and
 * snaps the current values to the preset for the serialized state. In play mode, each Update runs
 * Tick, which eases currentValues toward the preset, decays the flashes raised by Pulse, animates
 * the fragments and writes everything to the materials. The material copies survive being disabled
 * and are destroyed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class ArbiterMascotUIDriver : MonoBehaviour
{
    /// <summary>
    /// Property IDs are resolved once for the whole type. This first group is written to the core
    /// material in ApplyCore.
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

    /// <summary>
    /// Eye material IDs. OneShotFlashId is also written to fragment and crown materials, and
    /// EmissionId to the crown material.
    /// </summary>
    private static readonly int EyeColorId = Shader.PropertyToID("_EyeColor");
    private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
    private static readonly int EmissionId = Shader.PropertyToID("_Emission");
    private static readonly int PulseStrengthId = Shader.PropertyToID("_PulseStrength");
    private static readonly int FlickerStrengthId = Shader.PropertyToID("_FlickerStrength");
    private static readonly int OneShotFlashId = Shader.PropertyToID("_OneShotFlash");

    /// <summary>
    /// Fragment material IDs, written per fragment in ApplyFragments.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int CrackColorId = Shader.PropertyToID("_CrackColor");
    private static readonly int EdgeColorId = Shader.PropertyToID("_EdgeColor");
    private static readonly int EmissionStrengthId = Shader.PropertyToID("_EmissionStrength");

    /// <summary>
    /// Crown material IDs, written in ApplyCrown.
    /// </summary>
    private static readonly int CrownColorId = Shader.PropertyToID("_CrownColor");
    private static readonly int RevealId = Shader.PropertyToID("_Reveal");

    [Header("State")]
    [SerializeField] private ArbiterState state;
    /// <summary>
    /// Rate constant of the exponential blend in BlendValues. OnValidate keeps it at zero or above.
    /// At zero the blend factor is 0, so currentValues stay frozen at the last snapped preset.
    /// </summary>
    [SerializeField] private float stateBlendSpeed = 8f;

    [Header("Core")]
    [SerializeField] private Image coreImage;
    /// <summary>
    /// These colors are never blended and are rewritten on every ApplyAll. Red feeds the core's
    /// left side and the Left fragments. Blue feeds the core's right side and all other fragments.
    /// Violet feeds the crack, accent, eyes, crown and fragment cracks.
    /// </summary>
    [SerializeField] private Color redColor = new Color(1.0f, 0.05f, 0.02f, 1.0f);
    [SerializeField] private Color blueColor = new Color(0.02f, 0.35f, 1.0f, 1.0f);
    [SerializeField] private Color violetColor = new Color(0.7f, 0.05f, 1.0f, 1.0f);

    [Header("Eyes")]
    [SerializeField] private Image leftEyeImage;
    [SerializeField] private Image rightEyeImage;
    /// <summary>
    /// Per-fragment image and motion settings. Both SanitizeFragmentMotion and CacheFragmentBase
    /// write back into these array elements.
    /// </summary>
    [SerializeField] private ArbiterUIFragmentBinding[] fragments;
    [Header("Fragments")]
    [SerializeField] private float defaultWobbleDegrees = 6f;
    [SerializeField] private float defaultWobbleSpeed = 1.4f;

    [Header("Crown")]
    [SerializeField] private Image crownImage;

    [Header("Electricity")]
    [SerializeField] private ArbiterMascotArcLayer arcLayer;

    /// <summary>
    /// Material copies owned by this component. They are created in EnsureImageMaterial or
    /// EnsureFragmentMaterial and released only through DestroyMaterialInstance.
    /// </summary>
    private Material coreMaterialInstance;
    private Material leftEyeMaterialInstance;
    private Material rightEyeMaterialInstance;
    private Material crownMaterialInstance;
    /// <summary>
    /// Indexed in parallel with fragments. An entry stays null when the fragment has no image or
    /// the asset service returns no source material.
    /// </summary>
    private Material[] fragmentMaterialInstances;
    /// <summary>
    /// For each fragment, the Image components found below its image, including inactive ones. They
    /// receive the same material copy as the fragment itself.
    /// </summary>
    private Image[][] fragmentChildImages;
    private ImageSpriteBinder[][] fragmentChildSpriteBinders;
    /// <summary>
    /// Looked up lazily with GetComponent on the assigned images. A field stays null when the image
    /// carries no such component.
    /// </summary>
    private ImageMaterialBinder coreMaterialBinder;
    private ImageSpriteBinder coreSpriteBinder;
    private ImageMaterialBinder leftEyeMaterialBinder;
    private ImageMaterialBinder rightEyeMaterialBinder;
    private ImageMaterialBinder crownMaterialBinder;
    private ImageSpriteBinder crownSpriteBinder;
    private ImageSpriteBinder leftEyeSpriteBinder;
    private ImageSpriteBinder rightEyeSpriteBinder;
    private ImageMaterialBinder[] fragmentMaterialBinders;
    private ImageSpriteBinder[] fragmentSpriteBinders;

    /// <summary>
    /// currentValues is what reaches the shaders and transforms. targetValues is refetched from the
    /// preset library on every Tick, and currentValues eases toward it.
    /// </summary>
    private ArbiterVisualPreset currentValues;
    private ArbiterVisualPreset targetValues;

    private ArbiterState activeState;
    /// <summary>
    /// Cleared by SetState so the next Tick treats the state as new and runs its one-time switch
    /// work.
    /// </summary>
    private bool hasActiveState;

    /// <summary>
    /// Flash levels raised by Pulse and pulled linearly to zero at 10 units per second. For
    /// example, a flash of 1 is gone after 0.1 s.
    /// </summary>
    private float coreFlash;
    private float crackFlare;
    private float eyeFlash;
    private float fragmentFlash;
    private float crownFlash;

    /// <summary>
    /// Pushes currentValues and the flash levels to every part. A part whose image or material copy
    /// is missing is skipped inside its own method.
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
        // Without a material copy nothing is written, since the image's shared material must not
        // be modified.
        if (!coreMaterialInstance)
            return;

        coreMaterialInstance.SetColor(ColorLeftId, redColor);
        coreMaterialInstance.SetColor(ColorRightId, blueColor);
        coreMaterialInstance.SetColor(ColorCrackId, violetColor);
        // The accent uses the same violet as the crack.
        coreMaterialInstance.SetColor(ColorAccentId, violetColor);

        coreMaterialInstance.SetFloat(DominanceId, currentValues.coreDominance);
        coreMaterialInstance.SetFloat(CrackWidthId, currentValues.crackWidth);
        coreMaterialInstance.SetFloat(CrackEmissionId, currentValues.crackEmission);
        coreMaterialInstance.SetFloat(CoreEmissionId, currentValues.coreEmission);
        coreMaterialInstance.SetFloat(GlobalEmissionId, currentValues.globalEmission);
        coreMaterialInstance.SetFloat(OneShotCoreFlashId, coreFlash);
        coreMaterialInstance.SetFloat(OneShotCrackFlareId, crackFlare);

        // The copy is changed in place, so the image is marked dirty to make the canvas pick up
        // the new property values.
        if (coreImage)
            coreImage.SetMaterialDirty();
    }

    private void ApplyEyes()
    {
        // Eye position, scale and z rotation come from the blended preset values, so eyes glide
        // between states rather than jumping.
        ApplyEye(leftEyeImage, leftEyeMaterialInstance, currentValues.leftEyeLocalPosition, currentValues.leftEyeLocalScale, currentValues.leftEyeZRotation);
        ApplyEye(rightEyeImage, rightEyeMaterialInstance, currentValues.rightEyeLocalPosition, currentValues.rightEyeLocalScale, currentValues.rightEyeZRotation);
    }

    private void ApplyEye(Image eyeImage, Material materialInstance, Vector3 localPosition, Vector3 localScale, float zRotation)
    {
        if (!eyeImage)
            return;

        RectTransform rt = eyeImage.rectTransform;
        rt.localPosition = localPosition;
        rt.localScale = localScale;
        rt.localRotation = Quaternion.Euler(0f, 0f, zRotation);

        // The transform is written before this check, so an eye without a material copy still
        // moves and only loses its shader updates.
        if (!materialInstance)
            return;

        materialInstance.SetColor(EyeColorId, violetColor);
        materialInstance.SetFloat(AlphaId, currentValues.eyeAlpha);
        materialInstance.SetFloat(EmissionId, currentValues.eyeEmission);
        materialInstance.SetFloat(PulseStrengthId, currentValues.eyePulse);
        materialInstance.SetFloat(FlickerStrengthId, currentValues.eyeFlicker);
        materialInstance.SetFloat(OneShotFlashId, eyeFlash);

        eyeImage.SetMaterialDirty();
    }

    private void ApplyFragments()
    {
        if (fragments == null)
            return;

        if (fragmentMaterialInstances == null)
            return;

        for (int i = 0; i < fragments.Length; i++)
        {
            // Entries past the end of the copy array are skipped. This happens if fragments grows
            // before EnsureFragmentMaterials runs again.
            if (!fragments[i].image || i >= fragmentMaterialInstances.Length)
                continue;

            Material materialInstance = fragmentMaterialInstances[i];
            if (!materialInstance)
                continue;

            // Left-side fragments use red; every other side value uses blue. Each fragment has its
            // own copy because this base color differs per fragment.
            Color baseColor =
                fragments[i].side == ArbiterFragmentSide.Left
                    ? redColor
                    : blueColor;

            // The edge color lies 35% of the way from the base color toward violet. With the
            // default red (1, 0.05, 0.02) this gives about (0.895, 0.05, 0.363).
            Color edgeColor = Color.Lerp(baseColor, violetColor, 0.35f);

            materialInstance.SetColor(BaseColorId, baseColor);
            materialInstance.SetColor(CrackColorId, violetColor);
            materialInstance.SetColor(EdgeColorId, edgeColor);
            materialInstance.SetFloat(EmissionStrengthId, currentValues.fragmentEmission);
            materialInstance.SetFloat(OneShotFlashId, fragmentFlash);

            // The tint is reset to white every frame, so any color set on the image elsewhere is
            // overwritten.
            fragments[i].image.color = Color.white;

            // Puts the copy back if something else has replaced the material on the image since
            // the last frame.
            if (fragments[i].image.material != materialInstance)
                fragments[i].image.material = materialInstance;

            fragments[i].image.SetMaterialDirty();
            // Children share the fragment's copy, so they show the same emission and flash.
            ApplyFragmentMaterialToChildren(i, materialInstance);
        }
    }

    private void ApplyCrown()
    {
        if (!crownMaterialInstance)
            return;

        // The crown color is the fixed violet; only reveal, emission and the flash change over
        // time.
        crownMaterialInstance.SetColor(CrownColorId, violetColor);
        crownMaterialInstance.SetFloat(RevealId, currentValues.crownReveal);
        crownMaterialInstance.SetFloat(EmissionId, currentValues.crownEmission);
        crownMaterialInstance.SetFloat(OneShotFlashId, crownFlash);

        if (crownImage)
            crownImage.SetMaterialDirty();
    }

    /// <summary>
    /// Sets the eye sprites by name from the eye sprite set. An eye image without a sprite binder
    /// has its sprite cleared. The left and right branches behave the same despite their different
    /// shapes.
    /// </summary>
    private void ApplySprites(ArbiterVisualPreset preset)
    {
        if (leftEyeSpriteBinder)
        {
            leftEyeSpriteBinder.SetCollectionSprite(VisualAssetKeyBuilder.BuildArbiterEyeSpriteSetKey(), preset.leftEyeSpriteName);
        }
        else if (leftEyeImage)
        {
            leftEyeImage.sprite = null;
        }

        if (rightEyeSpriteBinder)
        {
            rightEyeSpriteBinder.SetCollectionSprite(VisualAssetKeyBuilder.BuildArbiterEyeSpriteSetKey(), preset.rightEyeSpriteName);
        }
        else
        {
            if (rightEyeImage)
                rightEyeImage.sprite = null;
        }
    }

    /// <summary>
    /// Every preset lookup in this class goes through this method, including the per-frame refetch
    /// in Tick.
    /// </summary>
    private ArbiterVisualPreset GetPreset(ArbiterState requestedState)
    {
        return ArbiterPresetLibrary.GetUiPreset(requestedState);
    }

    /// <summary>
    /// Releases every material copy. Images may still reference the destroyed copies afterward.
    /// </summary>
    private void DestroyMaterialInstances()
    {
        DestroyMaterialInstance(ref coreMaterialInstance);
        DestroyMaterialInstance(ref leftEyeMaterialInstance);
        DestroyMaterialInstance(ref rightEyeMaterialInstance);
        DestroyMaterialInstance(ref crownMaterialInstance);
        DestroyFragmentMaterialInstances();
    }

    private void DestroyFragmentMaterialInstances()
    {
        if (fragmentMaterialInstances == null)
            return;

        for (int i = 0; i < fragmentMaterialInstances.Length; i++)
            DestroyMaterialInstance(ref fragmentMaterialInstances[i]);

        // Clearing the child lists makes EnsureFragmentMaterials allocate fresh arrays and rescan
        // the children of each fragment.
        fragmentMaterialInstances = null;
        fragmentChildImages = null;
    }

    private void DestroyMaterialInstance(ref Material materialInstance)
    {
        if (!materialInstance)
            return;

        // Destroy is deferred and only allowed in play mode. In edit mode (OnDestroy, context
        // menu) the instance has to be removed immediately.
        if (Application.isPlaying)
            Destroy(materialInstance);
        else
            DestroyImmediate(materialInstance);

        // The field is cleared through ref, so later truthiness checks see no copy and a new one
        // is made.
        materialInstance = null;
    }

    /// <summary>
    /// Records the current fragment transforms as their rest pose. OnEnable restores the previous
    /// rest pose first, so an animated offset is not captured as the base.
    /// </summary>
    private void CacheFragmentBases()
    {
        if (fragments == null)
            return;

        for (int i = 0; i < fragments.Length; i++)
        {
            if (!fragments[i].image)
                continue;

            CacheFragmentBase(i);
        }
    }

    private void CacheFragmentBase(int index)
    {
        RectTransform rectTransform = fragments[index].image.rectTransform;

        fragments[index].baseLocalPosition = rectTransform.localPosition;
        // Only the z Euler angle is kept. Restoring and animating rebuild the rotation around z
        // alone, so any x or y tilt is lost.
        fragments[index].baseLocalRotation = rectTransform.localRotation.eulerAngles.z;
        fragments[index].baseLocalScale = rectTransform.localScale;

        SanitizeFragmentMotion(index);
    }

    /// <summary>
    /// A phase of exactly 0 counts as unset and is replaced with a random value in [0, 2π], so a
    /// deliberate phase of 0 cannot be kept. wobbleDirection is forced to ±1: 0.3 becomes 1, -4
    /// becomes -1, and 0 becomes a random sign.
    /// </summary>
    private void SanitizeFragmentMotion(int index)
    {
        if (fragments[index].orbitPhase == 0f)
            fragments[index].orbitPhase = Random.value * Mathf.PI * 2f;

        if (fragments[index].pulsePhase == 0f)
            fragments[index].pulsePhase = Random.value * Mathf.PI * 2f;

        if (fragments[index].wobblePhase == 0f)
            fragments[index].wobblePhase = Random.value * Mathf.PI * 2f;
        if (fragments[index].wobbleDirection == 0f)
            fragments[index].wobbleDirection = Random.value < 0.5f ? -1f : 1f;
        else
            fragments[index].wobbleDirection = fragments[index].wobbleDirection < 0f ? -1f : 1f;
    }

    /// <summary>
    /// Requires fragmentChildImages and fragmentChildSpriteBinders to already be sized to
    /// fragments.Length; ResolveBinders and EnsureFragmentMaterials size them. It counts child
    /// images in one pass and fills the arrays in a second. Existing arrays are reused when their
    /// length still matches.
    /// </summary>
    private void CacheFragmentChildBindings(int index)
    {
        if (fragments == null)
            return;

        if (index < 0 || index >= fragments.Length)
            return;

        if (!fragments[index].image)
        {
            fragmentChildImages[index] = System.Array.Empty<Image>();
            fragmentChildSpriteBinders[index] = System.Array.Empty<ImageSpriteBinder>();
            return;
        }

        // GetComponentsInChildren with true includes inactive descendants and the fragment's own
        // transform. That transform is skipped in both passes below.
        Transform[] transforms = fragments[index].image.GetComponentsInChildren<Transform>(true);

        int childImageCount = 0;
        foreach (Transform childTransform in transforms)
        {
            if (childTransform == fragments[index].image.transform)
                continue;

            // Both passes test the same transform array for an Image, so cursor ends exactly at
            // childImageCount.
            if (childTransform.GetComponent<Image>())
                childImageCount++;
        }

        if (childImageCount == 0)
        {
            fragmentChildImages[index] = System.Array.Empty<Image>();
            fragmentChildSpriteBinders[index] = System.Array.Empty<ImageSpriteBinder>();
            return;
        }

        if (fragmentChildImages[index] == null || fragmentChildImages[index].Length != childImageCount)
            fragmentChildImages[index] = new Image[childImageCount];

        if (fragmentChildSpriteBinders[index] == null || fragmentChildSpriteBinders[index].Length != childImageCount)
            fragmentChildSpriteBinders[index] = new ImageSpriteBinder[childImageCount];

        int cursor = 0;
        foreach (Transform childTransform in transforms)
        {
            if (childTransform == fragments[index].image.transform)
                continue;

            if (childTransform.TryGetComponent(out Image childImage))
            {
                fragmentChildImages[index][cursor] = childImage;
                // The sprite binder entry may be null. It stays index-aligned with the child image
                // at the same position.
                fragmentChildSpriteBinders[index][cursor] = childTransform.GetComponent<ImageSpriteBinder>();
                cursor++;
            }
        }
    }

    /// <summary>
    /// Gives the first five child sprite binders the sub-fragment sprite for their index, taken
    /// from the fragment sprite set. The index follows the order GetComponentsInChildren returned.
    /// A child whose binder is null still uses up an index, and children past the fifth keep their
    /// current sprite.
    /// </summary>
    private void ApplyFragmentSpriteBindings(int index)
    {
        if (fragmentChildSpriteBinders == null)
            return;

        if (index < 0 || index >= fragmentChildSpriteBinders.Length)
            return;

        ImageSpriteBinder[] binders = fragmentChildSpriteBinders[index];
        if (binders == null)
            return;

        int count = Mathf.Min(binders.Length, 5);

        for (int i = 0; i < count; i++)
        {
            if (!binders[i])
                continue;

            binders[i].SetScope(VisualAssetScope.ArbiterVisuals);
            binders[i].SetCollectionSprite(
                VisualAssetKeyBuilder.BuildArbiterFragmentSpriteKey(),
                VisualAssetKeyBuilder.BuildArbiterSubFragmentSpriteName(i));
        }
    }

    /// <summary>
    /// Puts the fragment's copy on every cached child image and forces each child's tint to white,
    /// matching what ApplyFragments does to the parent image.
    /// </summary>
    private void ApplyFragmentMaterialToChildren(int index, Material materialInstance)
    {
        if (fragmentChildImages == null)
            return;

        if (index < 0 || index >= fragmentChildImages.Length)
            return;

        Image[] childImages = fragmentChildImages[index];
        if (childImages == null)
            return;

        foreach (Image childImage in childImages)
        {
            if (!childImage)
                continue;

            childImage.color = Color.white;

            if (childImage.material != materialInstance)
                childImage.material = materialInstance;

            childImage.SetMaterialDirty();
        }
    }

    /// <summary>
    /// Each fragment's position is its base plus a horizontal radial offset and an elliptical
    /// orbit. The offset is negative for Left and positive otherwise. For example, base (10, 0),
    /// Left, orbit radius 5, orbitAmount (2, 3), at the instant where sin is 0 and cos is 1, gives
    /// (5, 3). Rotation adds the wobble to the base z angle. Scale multiplies the base by 1 +
    /// pulse, so a fragmentPulse of 0.1 swings between 0.9 and 1.1 times the base.
    /// </summary>
    private void AnimateFragments(float time)
    {
        if (fragments == null)
            return;

        for (int i = 0; i < fragments.Length; i++)
        {
            if (!fragments[i].image)
                continue;

            RectTransform rectTransform = fragments[i].image.rectTransform;

            float side = fragments[i].side == ArbiterFragmentSide.Left ? -1f : 1f;
            // time is the absolute game time, so motion continues smoothly across state changes;
            // only the amplitudes blend.
            float pulse = Mathf.Sin(time * fragments[i].pulseSpeed + fragments[i].pulsePhase) * currentValues.fragmentPulse;

            float orbitX = Mathf.Sin(time * fragments[i].orbitSpeed + fragments[i].orbitPhase) * fragments[i].orbitAmount.x;
            float orbitY = Mathf.Cos(time * fragments[i].orbitSpeed + fragments[i].orbitPhase) * fragments[i].orbitAmount.y;
            float wobble = Mathf.Sin(time * GetFragmentWobbleSpeed(i) + fragments[i].wobblePhase)
                * GetFragmentWobbleDegrees(i)
                * fragments[i].wobbleDirection;

            Vector3 radialOffset = new Vector3(side * currentValues.fragmentOrbitRadius, 0f, 0f);

            rectTransform.localPosition = fragments[i].baseLocalPosition + radialOffset + new Vector3(orbitX, orbitY, 0f);
            rectTransform.localRotation = Quaternion.Euler(0f, 0f, fragments[i].baseLocalRotation + wobble);
            rectTransform.localScale = fragments[i].baseLocalScale * (1f + pulse);
        }
    }

    /// <summary>
    /// A fragment's own value wins only when it is positive; otherwise the component default
    /// applies.
    /// </summary>
    private float GetFragmentWobbleDegrees(int index)
    {
        if (fragments[index].wobbleDegrees > 0f)
            return fragments[index].wobbleDegrees;

        return defaultWobbleDegrees;
    }

    private float GetFragmentWobbleSpeed(int index)
    {
        if (fragments[index].wobbleSpeed > 0f)
            return fragments[index].wobbleSpeed;

        return defaultWobbleSpeed;
    }

    /// <summary>
    /// Puts every fragment back at its cached rest pose. A zero base scale is the struct default
    /// and is treated as never cached, so that fragment is left untouched.
    /// </summary>
    private void RestoreFragmentBaseTransforms()
    {
        if (fragments == null)
            return;

        for (int i = 0; i < fragments.Length; i++)
        {
            if (!fragments[i].image)
                continue;

            if (fragments[i].baseLocalScale == Vector3.zero)
                continue;

            RectTransform rectTransform = fragments[i].image.rectTransform;
            rectTransform.localPosition = fragments[i].baseLocalPosition;
            rectTransform.localRotation = Quaternion.Euler(0f, 0f, fragments[i].baseLocalRotation);
            rectTransform.localScale = fragments[i].baseLocalScale;
        }
    }

    /// <summary>
    /// Order matters. Binders are found first so ApplyVisualBindings can aim them at asset keys.
    /// EnsureImageMaterial then clones whatever material each image carries at that point. Fragment
    /// materials and the arc layer come last.
    /// </summary>
    private void EnsureInitialized()
    {
        ResolveBinders();
        ApplyVisualBindings();

        EnsureImageMaterial(coreImage, ref coreMaterialInstance);
        EnsureImageMaterial(leftEyeImage, ref leftEyeMaterialInstance);
        EnsureImageMaterial(rightEyeImage, ref rightEyeMaterialInstance);
        EnsureImageMaterial(crownImage, ref crownMaterialInstance);
        EnsureFragmentMaterials();
        EnsureArcLayer();
    }

    /// <summary>
    /// Fills any missing binder references and resizes the fragment-indexed arrays to match
    /// fragments. Resizing drops the old contents. Children of every fragment with an image are
    /// rescanned on each call.
    /// </summary>
    private void ResolveBinders()
    {
        if (coreImage)
        {
            if (!coreMaterialBinder)
                coreMaterialBinder = coreImage.GetComponent<ImageMaterialBinder>();

            if (!coreSpriteBinder)
                coreSpriteBinder = coreImage.GetComponent<ImageSpriteBinder>();
        }

        if (leftEyeImage)
        {
            if (!leftEyeMaterialBinder)
                leftEyeMaterialBinder = leftEyeImage.GetComponent<ImageMaterialBinder>();

            if (!leftEyeSpriteBinder)
                leftEyeSpriteBinder = leftEyeImage.GetComponent<ImageSpriteBinder>();
        }

        if (rightEyeImage)
        {
            if (!rightEyeMaterialBinder)
                rightEyeMaterialBinder = rightEyeImage.GetComponent<ImageMaterialBinder>();

            if (!rightEyeSpriteBinder)
                rightEyeSpriteBinder = rightEyeImage.GetComponent<ImageSpriteBinder>();
        }

        if (crownImage)
        {
            if (!crownMaterialBinder)
                crownMaterialBinder = crownImage.GetComponent<ImageMaterialBinder>();

            if (!crownSpriteBinder)
                crownSpriteBinder = crownImage.GetComponent<ImageSpriteBinder>();
        }

        // A null fragments array counts as zero, giving empty arrays and no loop.
        int count = fragments?.Length ?? 0;

        if (fragmentMaterialBinders == null || fragmentMaterialBinders.Length != count)
            fragmentMaterialBinders = new ImageMaterialBinder[count];

        if (fragmentSpriteBinders == null || fragmentSpriteBinders.Length != count)
            fragmentSpriteBinders = new ImageSpriteBinder[count];

        if (fragmentChildImages == null || fragmentChildImages.Length != count)
            fragmentChildImages = new Image[count][];

        if (fragmentChildSpriteBinders == null || fragmentChildSpriteBinders.Length != count)
            fragmentChildSpriteBinders = new ImageSpriteBinder[count][];

        for (int i = 0; i < count; i++)
        {
            if (!fragments[i].image)
                continue;

            if (!fragmentMaterialBinders[i])
                fragmentMaterialBinders[i] = fragments[i].image.GetComponent<ImageMaterialBinder>();

            if (!fragmentSpriteBinders[i])
                fragmentSpriteBinders[i] = fragments[i].image.GetComponent<ImageSpriteBinder>();

            CacheFragmentChildBindings(i);
        }
    }

    /// <summary>
    /// The eye sprite names come from currentValues. Before the first ResetToActivePreset these are
    /// default values, and ApplySprites later sets the names from the preset.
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

        if (leftEyeSpriteBinder)
        {
            leftEyeSpriteBinder.SetScope(VisualAssetScope.ArbiterVisuals);
            leftEyeSpriteBinder.SetCollectionAddress(VisualAssetKeyBuilder.BuildArbiterEyeSpriteSetKey());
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
    /// An existing copy is reused when its shader matches the image's current material. On
    /// re-enable the image already holds the copy, so the shaders match and the copy is kept. A
    /// material with the same shader but other property values is not recloned.
    /// </summary>
    private void EnsureImageMaterial(Image image, ref Material materialInstance)
    {
        if (!image)
            return;

        Material sourceMaterial = image.material;
        if (!sourceMaterial)
            return;

        if (materialInstance && materialInstance.shader == sourceMaterial.shader)
        {
            image.material = materialInstance;
            return;
        }

        DestroyMaterialInstance(ref materialInstance);

        // DontSave keeps the copy out of saved scenes and away from unused-asset unloading. The
        // name suffix marks it in the inspector.
        materialInstance = new Material(sourceMaterial)
        {
            name = sourceMaterial.name + " (Arbiter UI Instance)",
            hideFlags = HideFlags.DontSave
        };

        image.material = materialInstance;
    }

    /// <summary>
    /// A change in fragment count destroys all fragment copies before the array is reallocated.
    /// Child lists are rescanned only for entries not yet cached, and sub-fragment sprites are
    /// assigned on every call.
    /// </summary>
    private void EnsureFragmentMaterials()
    {
        int count = fragments?.Length ?? 0;

        if (fragmentMaterialInstances == null || fragmentMaterialInstances.Length != count)
        {
            DestroyFragmentMaterialInstances();
            fragmentMaterialInstances = new Material[count];
        }

        if (fragmentChildImages == null || fragmentChildImages.Length != count)
            fragmentChildImages = new Image[count][];

        if (fragmentChildSpriteBinders == null || fragmentChildSpriteBinders.Length != count)
            fragmentChildSpriteBinders = new ImageSpriteBinder[count][];

        for (int i = 0; i < count; i++)
        {
            EnsureFragmentMaterial(i);

            if (fragmentChildImages[i] == null || fragmentChildSpriteBinders[i] == null)
                CacheFragmentChildBindings(i);

            ApplyFragmentSpriteBindings(i);
        }
    }

    /// <summary>
    /// Every fragment clones the same source from the asset service, not the image's own material.
    /// Each fragment still gets a separate copy so the per-fragment base color in ApplyFragments
    /// does not conflict.
    /// </summary>
    private void EnsureFragmentMaterial(int index)
    {
        if (fragments == null)
            return;

        if (index < 0 || index >= fragments.Length)
            return;

        if (!fragments[index].image)
            return;

        Material sourceMaterial = VisualAssetService.GetMaterial(
            VisualAssetKeyBuilder.BuildArbiterFragmentMaterialKey(),
            VisualAssetScope.ArbiterVisuals);

        // With no source material, any existing copy and the image's current material are left as
        // they are.
        if (!sourceMaterial)
            return;

        if (fragmentMaterialInstances[index] && fragmentMaterialInstances[index].shader == sourceMaterial.shader)
        {
            fragments[index].image.material = fragmentMaterialInstances[index];
            ApplyFragmentMaterialToChildren(index, fragmentMaterialInstances[index]);
            return;
        }

        DestroyMaterialInstance(ref fragmentMaterialInstances[index]);

        fragmentMaterialInstances[index] = new Material(sourceMaterial)
        {
            name = sourceMaterial.name + " (Arbiter UI Fragment Instance)",
            hideFlags = HideFlags.DontSave
        };

        fragments[index].image.material = fragmentMaterialInstances[index];
        ApplyFragmentMaterialToChildren(index, fragmentMaterialInstances[index]);
    }

    /// <summary>
    /// Snaps straight to the active preset without blending, returns the fragments to their rest
    /// pose and restarts the arc layer's presentation. Flash levels are not reset.
    /// </summary>
    private void ResetToActivePreset()
    {
        activeState = GetActiveState();
        hasActiveState = true;

        targetValues = GetPreset(activeState);
        currentValues = targetValues;
        ApplySprites(targetValues);
        RestoreFragmentBaseTransforms();

        if (arcLayer)
        {
            arcLayer.SetMascotState(activeState);
            arcLayer.BeginPresentation();
        }

        ApplyAll();
    }

    /// <summary>
    /// An unassigned arc layer is looked up among the children, inactive ones included.
    /// </summary>
    private void EnsureArcLayer()
    {
        if (!arcLayer)
            arcLayer = GetComponentInChildren<ArbiterMascotArcLayer>(true);

        if (!arcLayer)
            return;

        arcLayer.SetMascotState(GetActiveState());
    }

    /// <summary>
    /// Restoring before caching keeps the rest pose from drifting. Otherwise an offset fragment
    /// from the last animated frame would become the new base.
    /// </summary>
    private void OnEnable()
    {
        EnsureInitialized();
        RestoreFragmentBaseTransforms();
        CacheFragmentBases();
        ResetToActivePreset();
    }

    private void OnDestroy()
    {
        // Instances live as long as the component, so images keep valid materials while it is
        // disabled. OnEnable reuses them through EnsureInitialized.
        DestroyMaterialInstances();
    }

    /// <summary>
    /// Ticks only in play mode. Outside it, visuals change only through OnEnable and the context
    /// menu commands.
    /// </summary>
    private void Update()
    {
        if (!Application.isPlaying)
            return;

        Tick(Time.deltaTime, Time.time);
    }

    /// <summary>
    /// Keeps the blend speed and default wobble at zero or above. Negative values would invert the
    /// blend or flip the wobble direction.
    /// </summary>
    private void OnValidate()
    {
        stateBlendSpeed = Mathf.Max(0f, stateBlendSpeed);
        defaultWobbleDegrees = Mathf.Max(0f, defaultWobbleDegrees);
        defaultWobbleSpeed = Mathf.Max(0f, defaultWobbleSpeed);
    }

    /// <summary>
    /// Setting the state already held does nothing. Otherwise the switch is deferred to the next
    /// Tick, which swaps the eye sprites, informs the arc layer and blends the values rather than
    /// snapping them.
    /// </summary>
    public void SetState(ArbiterState nextState)
    {
        if (state == nextState)
            return;

        state = nextState;
        hasActiveState = false;
    }

    /// <summary>
    /// Flash levels combine with max, so a weaker pulse during a strong flash does not cut it
    /// short. Strengths are not clamped: a strength of 2 takes 0.2 s to decay. Every call triggers
    /// the arc boost.
    /// </summary>
    public void Pulse(float coreFlashStrength, float crackFlareStrength, float eyeFlashStrength, float fragmentFlashStrength, float crownFlashStrength)
    {
        coreFlash = Mathf.Max(coreFlash, coreFlashStrength);
        crackFlare = Mathf.Max(crackFlare, crackFlareStrength);
        eyeFlash = Mathf.Max(eyeFlash, eyeFlashStrength);
        fragmentFlash = Mathf.Max(fragmentFlash, fragmentFlashStrength);
        crownFlash = Mathf.Max(crownFlash, crownFlashStrength);

        if (arcLayer)
            arcLayer.PlayPulseBoost();
    }

    /// <summary>
    /// Lets the rest pose be re-captured after fragments are moved by hand, then snaps to the
    /// preset.
    /// </summary>
    [ContextMenu("Cache Fragment Bases From Current Transforms")]
    private void CacheFragmentBasesFromCurrentTransforms()
    {
        EnsureInitialized();
        CacheFragmentBases();
        ResetToActivePreset();
    }

    /// <summary>
    /// Overwrites every phase and direction, unlike SanitizeFragmentMotion, which fills only values
    /// still at zero.
    /// </summary>
    [ContextMenu("Randomize Fragment Motion Phases")]
    private void RandomizeFragmentMotionPhases()
    {
        if (fragments == null)
            return;

        for (int i = 0; i < fragments.Length; i++)
        {
            fragments[i].orbitPhase = Random.value * Mathf.PI * 2f;
            fragments[i].pulsePhase = Random.value * Mathf.PI * 2f;
            fragments[i].wobblePhase = Random.value * Mathf.PI * 2f;
            fragments[i].wobbleDirection = Random.value < 0.5f ? -1f : 1f;
        }

        ResetToActivePreset();
    }

    /// <summary>
    /// On a state change the sprites and arc layer are updated once. Otherwise the preset is still
    /// refetched every frame, so the target tracks the library's current values. Blending runs
    /// before animation because AnimateFragments reads the blended orbit radius and pulse. Decay
    /// also runs before ApplyAll writes the flashes.
    /// </summary>
    private void Tick(float deltaTime, float time)
    {
        ArbiterState nextActiveState = GetActiveState();

        if (!hasActiveState || activeState != nextActiveState)
        {
            activeState = nextActiveState;
            hasActiveState = true;
            targetValues = GetPreset(activeState);
            ApplySprites(targetValues);

            if (arcLayer)
                arcLayer.SetMascotState(activeState);
        }
        else
        {
            targetValues = GetPreset(activeState);
        }

        BlendValues(deltaTime);
        UpdateOneShots(deltaTime);
        AnimateFragments(time);
        ApplyAll();
    }

    private ArbiterState GetActiveState()
    {
        return state;
    }

    /// <summary>
    /// The blend factor is frame-rate independent. With speed 8 at 1/60 s it is 1 − e^(−0.133),
    /// about 0.125 per frame. After 0.5 s the remaining gap is e^(−4), about 1.8%. Sprite names are
    /// not blended here.
    /// </summary>
    private void BlendValues(float deltaTime)
    {
        float blend = 1f - Mathf.Exp(-stateBlendSpeed * deltaTime);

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
        // LerpAngle takes the shortest way round, so 350° to 10° passes through 0° rather than
        // 180°.
        currentValues.leftEyeZRotation = Mathf.LerpAngle(currentValues.leftEyeZRotation, targetValues.leftEyeZRotation, blend);
        currentValues.rightEyeZRotation = Mathf.LerpAngle(currentValues.rightEyeZRotation, targetValues.rightEyeZRotation, blend);
    }

    private void UpdateOneShots(float deltaTime)
    {
        // The linear decay of 10 per second applies equally to all five flash values.
        float decay = deltaTime * 10f;

        coreFlash = Mathf.MoveTowards(coreFlash, 0f, decay);
        crackFlare = Mathf.MoveTowards(crackFlare, 0f, decay);
        eyeFlash = Mathf.MoveTowards(eyeFlash, 0f, decay);
        fragmentFlash = Mathf.MoveTowards(fragmentFlash, 0f, decay);
        crownFlash = Mathf.MoveTowards(crownFlash, 0f, decay);
    }

    /// <summary>
    /// A struct array is used, so every write goes through fragments[i].field. Copying an element
    /// to a local variable and editing that copy would not persist.
    /// </summary>
    [System.Serializable]
    private struct ArbiterUIFragmentBinding
    {
        [Header("Reference")]
        public Image image;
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
        /// Filled by CacheFragmentBase and serialized with the fragment. A zero scale here means
        /// the rest pose has not been cached.
        /// </summary>
        [Header("Cached Base Transform")]
        public Vector3 baseLocalPosition;
        public Vector3 baseLocalScale;
        public float baseLocalRotation;
    }
}
