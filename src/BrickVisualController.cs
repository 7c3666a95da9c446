/*
 * Drives one brick sprite's look from gameplay calls. Faction, health, crown, tier and hit calls
 * set target values, and in play mode Update eases the current values toward those targets.
 * ApplyProperties then packs the current values into a single shader user value through
 * BrickVisualStatePacker. The sprite and material come from a BrickVisualMap picked by faction and
 * resolved per tier through BrickVisualMaterialCache; when that fails, address keys built from the
 * tier are used instead. spriteRenderer is filled by ResolveReferences, and while it is null
 * ApplyProperties writes nothing. BrickVisualLibrary, at the end, maps a loadout's skin id to the
 * BrickVisualMap asset to load.
 */
using System;
using UnityEngine;
using UnityEngine.U2D;

[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
public sealed class BrickVisualController : MonoBehaviour
{
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private SpriteRendererSpriteBinder spriteBinder;
    [SerializeField] private SpriteRendererMaterialBinder materialBinder;

    /// <summary>
    /// Each duration is the time in seconds for a full 0-to-1 sweep of its value. A duration at or
    /// below StrengthEpsilon snaps straight to the target.
    /// </summary>
    [SerializeField] private float damageBlendDuration = 0.08f;
    [SerializeField] private float hitPulseRiseDuration = 0.045f;
    [SerializeField] private float hitPulseFallDuration = 0.18f;
    [SerializeField] private float conversionDuration = 0.24f;

    /// <summary>
    /// Shared threshold for change detection, pulse release and damage settling; gaps at or below
    /// it count as arrived.
    /// </summary>
    private const float StrengthEpsilon = 0.0001f;

    private BrickFaction currentFaction = BrickFaction.Neutral;
    private bool currentCrown;
    /// <summary>
    /// Each animated value pairs a current field, which is sent to the shader, with a target field,
    /// which the public calls set.
    /// </summary>
    private float damage01;
    private float targetDamage01;
    private float hitPulse01;
    private float targetHitPulse01;
    private float conversion01;
    private float targetConversion01;
    private float impactAngle01;
    /// <summary>
    /// Seed in 0..15, where 0 means InitializeSeed has not yet produced a value.
    /// </summary>
    private byte visualSeed;
    private bool initialized;
    /// <summary>
    /// uint.MaxValue always forces the next write, because Encode never sets faction value 3 or the
    /// reserved bit, so no packed state can equal it.
    /// </summary>
    private uint appliedShaderUserValue = uint.MaxValue;
    /// <summary>
    /// Set by the hit calls. Once the pulse reaches its peak, AdvanceAnimatedState drops the target
    /// to zero so the pulse falls back.
    /// </summary>
    private bool hitPulseReleasePending;
    private bool clearImpactsWhenDamageSettles;
    private BrickTier currentTier;
    /// <summary>
    /// The bottom map serves Blue bricks and the top map serves Red; Neutral bricks, and any side
    /// whose own map is null, use the local map.
    /// </summary>
    private BrickVisualMap bottomVisualMap;
    private BrickVisualMap topVisualMap;
    private BrickVisualMap localVisualMap;
    /// <summary>
    /// Records what was last bound so ApplyTierVisuals can skip repeat work; appliedVisualMap stays
    /// null after the address fallback.
    /// </summary>
    private BrickVisualMap appliedVisualMap;
    private BrickTier appliedVisualTier;
    private bool hasAppliedVisuals;

    public void ResolveReferences(BrickVisualMap map)
    {
        ResolveReferences();
        // Passing one map for all three slots means a faction change never swaps the sprite here.
        ApplyVisualMaps(map, map, map);
    }

    public void ResolveReferences()
    {
        // The renderer is re-read on every call, while binders already set in the inspector are
        // kept.
        spriteRenderer = GetComponent<SpriteRenderer>();

        if (spriteBinder == null)
        {
            spriteBinder = GetComponent<SpriteRendererSpriteBinder>();
        }

        if (materialBinder == null)
        {
            materialBinder = GetComponent<SpriteRendererMaterialBinder>();
        }

        InitializeSeed();
    }

    public void ApplyVisualMaps(BrickVisualMap bottomMap, BrickVisualMap topMap, BrickVisualMap localMap)
    {
        bottomVisualMap = bottomMap;
        topVisualMap = topMap;
        localVisualMap = localMap;
        ApplyTierVisuals();
        // Resetting the sentinel makes ApplyProperties push the packed state even if it matches
        // the value written before the rebind.
        appliedShaderUserValue = uint.MaxValue;
        ApplyProperties();
    }

    public void ClearVisualMaps()
    {
        bottomVisualMap = null;
        topVisualMap = null;
        localVisualMap = null;
        appliedVisualMap = null;
        // Clearing hasAppliedVisuals makes the next ApplyTierVisuals rebind even when the map and
        // tier match the last ones.
        hasAppliedVisuals = false;

        if (spriteBinder != null)
        {
            spriteBinder.ClearRuntimeBinding();
        }
        else if (spriteRenderer != null)
        {
            spriteRenderer.sprite = null;
        }

        if (materialBinder != null)
        {
            materialBinder.ClearRuntimeBinding();
        }
        else if (spriteRenderer != null)
        {
            spriteRenderer.sharedMaterial = null;
        }
    }

    private void Update()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        // Writes only when some value actually moved, so settled bricks leave the renderer alone.
        if (AdvanceAnimatedState(Time.deltaTime))
        {
            ApplyProperties();
        }
    }

    public void SetFaction(BrickFaction faction)
    {
        // On a fresh component, the first call adopts the faction with no conversion effect.
        if (!initialized)
        {
            currentFaction = faction;
            targetConversion01 = 0f;
            conversion01 = 0f;
            initialized = true;
        }
        else if (currentFaction != faction)
        {
            // A later faction change restarts conversion at 0 toward 1, even if a previous
            // conversion was midway. Repeating the same faction leaves any conversion running.
            currentFaction = faction;
            conversion01 = 0f;
            targetConversion01 = 1f;
        }

        // Faction decides which map ResolveVisualMap returns, so the sprite and material may
        // change here.
        ApplyTierVisuals();
        ApplyOrQueueProperties();
    }

    public void SetHealth(int currentHealth, int maxHealth)
    {
        // A non-positive maximum counts as undamaged instead of dividing by it.
        if (maxHealth <= 0)
        {
            targetDamage01 = 0f;
        }
        else
        {
            // Example: 30 of 120 health gives 0.25, so target damage is 0.75. Health above the
            // maximum clamps to no damage.
            float normalizedHealth = Mathf.Clamp01((float)currentHealth / maxHealth);
            targetDamage01 = 1f - normalizedHealth;
        }

        // Near-full health arms a one-shot clear of the impact angle, which runs once the
        // displayed damage has also eased to zero.
        if (targetDamage01 <= 0.001f)
        {
            clearImpactsWhenDamageSettles = true;
        }

        ApplyOrQueueProperties();
    }

    public void SetCrown(bool isCrown)
    {
        currentCrown = isCrown;
        ApplyOrQueueProperties();
    }

    public void SetTier(BrickTier tier)
    {
        // Rebinds for the new tier, then zeroes impact, damage, conversion and pulse without
        // easing. It then re-seeds, leaving initialized true, and forces a fresh shader write.
        currentTier = tier;
        ApplyTierVisuals();
        initialized = false;
        ClearImpacts();
        ClearDamageAndConversion();
        InitializeStateIfNeeded();
        appliedShaderUserValue = uint.MaxValue;
        ApplyProperties();
    }

    private void ApplyTierVisuals()
    {
        BrickVisualMap targetMap = ResolveVisualMap();
        // If a map exists but the cache fails, appliedVisualMap stays null, so the check fails and
        // the next call retries.
        if (hasAppliedVisuals && targetMap == appliedVisualMap && currentTier == appliedVisualTier)
        {
            return;
        }

        if (targetMap != null && BrickVisualMaterialCache.TryResolve(targetMap, currentTier, out Sprite sprite, out Material material))
        {
            if (spriteBinder != null)
            {
                spriteBinder.SetSprite(sprite);
            }
            else if (spriteRenderer != null)
            {
                spriteRenderer.sprite = sprite;
            }

            if (materialBinder != null)
            {
                materialBinder.SetMaterial(material);
            }
            else if (spriteRenderer != null)
            {
                spriteRenderer.sharedMaterial = material;
            }

            appliedVisualMap = targetMap;
            appliedVisualTier = currentTier;
            hasAppliedVisuals = true;
            return;
        }

        // Fallback used when no map applies or the map lacks this tier's assets; the keys are
        // built from the tier alone.
        string spriteAddress = VisualAssetKeyBuilder.BuildBattleBrickSpriteKey(currentTier);
        string materialAddress = VisualAssetKeyBuilder.BuildBattleBrickMaterialKey(currentTier);
        if (spriteBinder != null)
        {
            spriteBinder.SetScope(VisualAssetScope.BattleBricks);
            spriteBinder.SetAddress(spriteAddress);
        }
        else if (spriteRenderer != null)
        {
            spriteRenderer.sprite = VisualAssetService.GetSprite(spriteAddress, VisualAssetScope.BattleBricks);
        }

        if (materialBinder != null)
        {
            materialBinder.SetScope(VisualAssetScope.BattleBricks);
            materialBinder.SetAddress(materialAddress);
        }
        else if (spriteRenderer != null)
        {
            spriteRenderer.sharedMaterial = VisualAssetService.GetMaterial(materialAddress, VisualAssetScope.BattleBricks);
        }

        appliedVisualMap = null;
        appliedVisualTier = currentTier;
        hasAppliedVisuals = true;
    }

    private BrickVisualMap ResolveVisualMap()
    {
        // Example: a Red brick with no top map falls back to the local map.
        return currentFaction switch
        {
            BrickFaction.Blue => bottomVisualMap != null ? bottomVisualMap : localVisualMap,
            BrickFaction.Red => topVisualMap != null ? topVisualMap : localVisualMap,
            _ => localVisualMap,
        };
    }

    public void PlayHitPulse(float strength01 = 1f)
    {
        float clampedStrength = Mathf.Clamp01(strength01);
        // The target only rises, taking the largest of current pulse, pending target and new
        // strength. Example: with pulse 0.6 and strength 0.3, the target stays 0.6.
        targetHitPulse01 = Mathf.Max(hitPulse01, Mathf.Max(targetHitPulse01, clampedStrength));
        hitPulseReleasePending = true;
        ApplyOrQueueProperties();
    }

    public void RecordImpactWorld(Vector2 worldDirection, float strength01)
    {
        // The angle is stored in the brick's local frame. Unlike PlayHitPulse, the current pulse
        // value is left out of the max.
        Vector2 localDirection = WorldToLocalDirection(worldDirection);
        impactAngle01 = DirectionToAngle01(localDirection);
        targetHitPulse01 = Mathf.Max(targetHitPulse01, Mathf.Clamp01(strength01));
        hitPulseReleasePending = true;
        ApplyOrQueueProperties();
    }

    public void ClearImpacts()
    {
        // Only the impact angle and its pending clear are reset; pulse and damage are untouched.
        impactAngle01 = 0f;
        clearImpactsWhenDamageSettles = false;
        ApplyOrQueueProperties();
    }

    private void ClearDamageAndConversion()
    {
        targetDamage01 = 0f;
        damage01 = 0f;
        targetConversion01 = 0f;
        conversion01 = 0f;
        targetHitPulse01 = 0f;
        hitPulse01 = 0f;
    }

    private void InitializeStateIfNeeded()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        InitializeSeed();
    }

    private void InitializeSeed()
    {
        if (visualSeed != 0)
        {
            return;
        }

        // Keeps the low four bits of the absolute hash, giving 0..15 to fit the packer's seed
        // field. A result of 0 is recomputed on each call.
        visualSeed = (byte)(Mathf.Abs(GetEntityId().GetHashCode()) & 0x0F);
    }

    private Vector2 WorldToLocalDirection(Vector2 worldDirection)
    {
        Vector2 localDirection = transform.InverseTransformDirection(worldDirection);
        // A near-zero local direction defaults to +X, which maps to angle 0.
        return localDirection.sqrMagnitude > StrengthEpsilon ? localDirection.normalized : Vector2.right;
    }

    private static float DirectionToAngle01(Vector2 direction)
    {
        // Atan2 over 2π gives -0.5..0.5, and Repeat wraps that into 0..1. Example: straight down,
        // (0,-1), gives -0.25, which wraps to 0.75.
        return Mathf.Repeat(Mathf.Atan2(direction.y, direction.x) / (Mathf.PI * 2f), 1f);
    }

    private void ApplyProperties()
    {
        if (spriteRenderer == null)
        {
            return;
        }

        // The tint is set to white on every call, before the unchanged check; brick state reaches
        // the shader only through the user value.
        spriteRenderer.color = Color.white;

        InitializeSeed();

        var encoded = BrickVisualStatePacker.Encode(new BrickVisualState(
            currentFaction,
            currentCrown,
            damage01,
            conversion01,
            hitPulse01,
            impactAngle01,
            visualSeed));

        if (encoded == appliedShaderUserValue)
        {
            return;
        }

        spriteRenderer.SetShaderUserValue(encoded);
        appliedShaderUserValue = encoded;
    }

    private void ApplyOrQueueProperties()
    {
        if (!Application.isPlaying)
        {
            // With no Update animation outside play mode, values jump to their targets. In play
            // mode, only the eased current values are written.
            SnapToTargetsImmediate();
        }

        ApplyProperties();
    }

    private bool AdvanceAnimatedState(float deltaTime)
    {
        bool changed = false;
        // Example: with a 0.08 duration and a 0.016 s frame, damage moves 0.2 per frame, so a full
        // change takes five frames.
        changed |= MoveTowards01(ref damage01, targetDamage01, damageBlendDuration, deltaTime);
        changed |= MoveTowards01(ref conversion01, targetConversion01, conversionDuration, deltaTime);

        // A rising pulse uses the rise duration and a falling one uses the fall duration.
        float hitPulseDuration = hitPulse01 < targetHitPulse01 ? hitPulseRiseDuration : hitPulseFallDuration;
        changed |= MoveTowards01(ref hitPulse01, targetHitPulse01, hitPulseDuration, deltaTime);

        // The release check uses the same epsilon that MoveTowards01 may leave unclosed, so
        // leftover residue cannot block the release.
        if (hitPulseReleasePending && Mathf.Abs(hitPulse01 - targetHitPulse01) <= StrengthEpsilon)
        {
            targetHitPulse01 = 0f;
            hitPulseReleasePending = false;
            changed = true;
        }

        // The angle clears only after both displayed and target damage are near zero.
        if (clearImpactsWhenDamageSettles && damage01 <= StrengthEpsilon && targetDamage01 <= StrengthEpsilon)
        {
            ClearImpacts();
            changed = true;
        }

        return changed;
    }

    private void SnapToTargetsImmediate()
    {
        damage01 = targetDamage01;
        hitPulse01 = targetHitPulse01;
        conversion01 = targetConversion01;
        // Applies the same settle rule at once; pulse release is not handled on this path.
        if (clearImpactsWhenDamageSettles && damage01 <= StrengthEpsilon)
        {
            impactAngle01 = 0f;
            clearImpactsWhenDamageSettles = false;
        }
    }

    private static bool MoveTowards01(ref float current, float target, float duration, float deltaTime)
    {
        // The step is deltaTime / duration, so a full 0-to-1 move takes duration seconds.
        float next = duration <= StrengthEpsilon ? target : Mathf.MoveTowards(current, target, deltaTime / duration);
        // Moves at or below StrengthEpsilon are dropped and report no change, so a value can stop
        // just short of its target.
        if (Mathf.Abs(next - current) <= StrengthEpsilon)
        {
            return false;
        }

        current = next;
        return true;
    }
}

[CreateAssetMenu(fileName = "BrickVisualLibrary", menuName = "IxleTor/Visuals/Brick Visual Library")]
public sealed class BrickVisualLibrary : ScriptableObject
{
    [Serializable]
    private sealed class Entry
    {
        [SerializeField] private string skinId = "default";
        [SerializeField] private string mapAddress;

        public string MapAddress => mapAddress;

        public bool Matches(string candidateSkinId)
        {
            return string.Equals(skinId, candidateSkinId, StringComparison.Ordinal);
        }
    }

    [SerializeField] private Entry[] maps = Array.Empty<Entry>();
    [SerializeField] private string fallbackMapAddress;

    public BrickVisualMap Resolve(BrickVisualLoadout loadout)
    {
        // Sanitizing turns a null or blank id into "default" and trims it.
        string skinId = loadout.Sanitized().brickSkinId;

        // Entries are compared ordinally and case-sensitively, and the first match wins; with no
        // match, the fallback address is loaded.
        for (int i = 0; i < maps.Length; i++)
        {
            Entry entry = maps[i];
            if (entry.Matches(skinId))
            {
                return LoadMap(entry.MapAddress);
            }
        }

        return LoadMap(fallbackMapAddress);
    }

    private static BrickVisualMap LoadMap(string address)
    {
        return VisualAssetService.GetAsset<BrickVisualMap>(address, VisualAssetScope.BattleBricks);
    }
}
