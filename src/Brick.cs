/*
 * A grid cell that holds a faction, a tier, current health and links to its four neighbours. When
 * a charged, non-neutral ball touches it, it works out an impact point and direction and hands the
 * contact to the BrickGrid. ApplyFriendlyHealing and ApplyHostileDamage change health or ownership
 * and return a BrickImpactResult. Each state change goes through RefreshPresentation, which clamps
 * health and then updates the tint, the visual controller and the health text. FixBrick,
 * ResolveExternalRefs and SetBrickNeighbours wire a brick up from its hierarchy and from outside
 * objects.
 */
using System;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(BoxCollider2D))]
public class Brick : MonoBehaviour
{
    /// <summary>
    /// Cap on healing from one friendly hit: at most 100, even when more healing is available and
    /// more health is missing.
    /// </summary>
    private const int HealPerFriendlyHit = 100;
    /// <summary>
    /// Lowest strength passed to the hit pulse, so small hits still show feedback.
    /// </summary>
    private const float MinimumImpactStrength = 0.25f;

    public BrickLocation Location => new BrickLocation(row, column);
    [SerializeField] Collider2D brickCollider;
    [SerializeField] BrickFaction faction = BrickFaction.Neutral;
    [SerializeField] SpriteRenderer spriteRenderer;
    [SerializeField] BrickVisualController visualController;
    [SerializeField] TMP_Text healthText;
    [SerializeField] MatchPresentationCoordinator presentationCoordinator;
    [SerializeField] BrickGrid duelBrickGrid;
    [SerializeField] Brick upNeighbour;
    [SerializeField] Brick downNeighbour;
    [SerializeField] Brick leftNeighbour;
    [SerializeField] Brick rightNeighbour;
    [SerializeField] BrickRow row;
    [SerializeField] BrickColumn column;
    [SerializeField] BrickTier tier;
    /// <summary>
    /// The serialized default starts a brick at the Tier1 maximum of 100.
    /// </summary>
    [SerializeField] int currentHealth = GetMaxHealth(BrickTier.Tier1);

    private bool initialStateCaptured;
    private BrickFaction initialFaction;
    private int initialHealth;

    public BrickTier Tier => tier;
    public BrickFaction Faction => faction;
    public int CurrentHealth => currentHealth;
    private int MaxHealth => GetMaxHealth(tier);
    public Collider2D BrickCollider => brickCollider;
    public Brick UpNeighbour => upNeighbour;
    public Brick DownNeighbour => downNeighbour;
    public Brick LeftNeighbour => leftNeighbour;
    public Brick RightNeighbour => rightNeighbour;

    /// <summary>
    /// Row is parsed from the parent object's name and column from this object's name. The sprite
    /// is set to sliced drawing at 1 × 0.33 units.
    /// </summary>
    public void FixBrick()
    {
        Enum.TryParse(transform.parent.name, out row);
        Enum.TryParse(name, out column);
        brickCollider = GetComponent<Collider2D>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        visualController = GetComponent<BrickVisualController>();

        spriteRenderer.drawMode = SpriteDrawMode.Sliced;
        spriteRenderer.size = new Vector2(1f, 0.33f);
    }

    public void ResolveExternalRefs(MatchPresentationCoordinator updatedPresentationCoordinator, BrickGrid updatedBrickGrid, TMP_Text updatedHealthText)
    {
        presentationCoordinator = updatedPresentationCoordinator;
        duelBrickGrid = updatedBrickGrid;
        healthText = updatedHealthText;
    }

    public void SetBrickNeighbours(Brick up, Brick down, Brick left, Brick right)
    {
        upNeighbour = up;
        downNeighbour = down;
        leftNeighbour = left;
        rightNeighbour = right;
    }

    /// <summary>
    /// The text is made transparent before the object is deactivated, because the health text may
    /// live outside this object.
    /// </summary>
    public void DisableBrick()
    {
        healthText.color = Color.clear;
        gameObject.SetActive(false);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.TryGetComponent(out Ball ball))
        {
            return;
        }

        // Neutral balls and balls carrying no damage pass through without any effect.
        if (ball.state == BallState.Neutral || ball.TotalDamage <= 0)
        {
            return;
        }

        if (duelBrickGrid == null)
        {
            return;
        }

        // Uses the point on the ball's collider that is closest to the brick centre. If no brick
        // collider is set, it measures from the transform instead.
        Vector2 impactPoint = brickCollider != null
            ? other.ClosestPoint(brickCollider.bounds.center)
            : other.ClosestPoint(transform.position);

        // Uses the ball's travel direction when its squared speed exceeds 0.0001 (speed above
        // 0.01). Otherwise it uses the direction from the ball to the brick.
        Vector2 impactDirection =
            ball.Body != null && ball.Body.linearVelocity.sqrMagnitude > 0.0001f
                ? ball.Body.linearVelocity.normalized
                : ((Vector2)transform.position - (Vector2)other.transform.position).normalized;

        duelBrickGrid.ResolveBallImpact(
            this,
            ball,
            impactPoint,
            impactDirection);
    }

    public BrickImpactResult ApplyFriendlyHealing(
        int availableHealing,
        Vector2? impactWorldPoint = null,
        Vector2? impactWorldDirection = null)
    {
        if (availableHealing <= 0)
        {
            return new BrickImpactResult(0, 0, false);
        }

        // Example: a Tier2 brick (max 200) at 150 is missing 50. With 300 available, Min(100, 50,
        // 300) = 50, so health becomes 200 and the result reports 50.
        int missingHealth = MaxHealth - currentHealth;

        // A brick at full health returns an empty result and plays no feedback.
        if (missingHealth <= 0)
        {
            return new BrickImpactResult(0, 0, false);
        }

        int appliedHealing = Mathf.Min(
            HealPerFriendlyHit,
            missingHealth,
            availableHealing);

        currentHealth += appliedHealing;
        RefreshPresentation();
        PlayImpactFeedback(
            appliedHealing,
            impactWorldPoint,
            impactWorldDirection,
            recordsCrack: false);

        return new BrickImpactResult(
            appliedHealing,
            0,
            false);
    }

    public BrickImpactResult ApplyHostileDamage(
        BrickFaction attackingFaction,
        int incomingDamage,
        Vector2? impactWorldPoint = null,
        Vector2? impactWorldDirection = null,
        float impactStrength01 = 1f)
    {
        if (incomingDamage <= 0 || currentHealth <= 0)
        {
            return new BrickImpactResult(0, 0, false);
        }

        // The comparison is strict: damage equal to the remaining health captures the brick
        // instead of leaving it at 0.
        if (incomingDamage < currentHealth)
        {
            currentHealth -= incomingDamage;
            RefreshPresentation();
            PlayImpactFeedback(
                incomingDamage,
                impactWorldPoint,
                impactWorldDirection,
                recordsCrack: true,
                impactStrength01);

            return new BrickImpactResult(
                incomingDamage,
                0,
                false);
        }

        // Example: at 60 health, 90 damage gives 30 overflow and 60 stolen. At 60 health, exactly
        // 60 damage gives 0 overflow and still captures.
        int overflowDamage =
            incomingDamage - currentHealth;

        int stolenHealth = currentHealth;

        // On capture, the brick switches to the attacker's faction and refills to the full maximum
        // of its tier. The result carries the health taken, the overflow and true for the faction
        // change.
        faction = attackingFaction;
        currentHealth = MaxHealth;
        RefreshPresentation();
        PlayImpactFeedback(
            stolenHealth,
            impactWorldPoint,
            impactWorldDirection,
            recordsCrack: true,
            impactStrength01);

        return new BrickImpactResult(
            stolenHealth,
            overflowDamage,
            true);
    }

    void ClampHealth()
    {
        int maxHealth = MaxHealth;

        if (maxHealth <= 0)
        {
            return;
        }

        // Keeps health within 0 to the tier maximum after any direct change.
        currentHealth = Mathf.Clamp(currentHealth, 0, maxHealth);
    }


    void RefreshHealthText()
    {
        if (!healthText)
        {
            return;
        }

        // Shown as current over maximum, for example "150/200".
        healthText.text = $"{currentHealth}/{MaxHealth}";
        healthText.fontStyle = FontStyles.Bold;

        healthText.color =
            GetTierTextColor();
    }

    public void SetHealthTextVisible(bool visible)
    {
        if (!healthText)
        {
            return;
        }

        healthText.gameObject.SetActive(visible);
    }

    void RefreshFactionColor()
    {
        // With a visual controller, the faction look comes from the controller, and the renderer
        // tint is reset to white so no old tint stays on top. Without a controller, the renderer
        // is tinted with a faction colour from the coordinator or the static default.
        if (visualController)
        {
            visualController.SetFaction(faction);

            if (spriteRenderer)
            {
                spriteRenderer.color = Color.white;
            }

            return;
        }

        if (spriteRenderer)
        {
            spriteRenderer.color = presentationCoordinator
                ? presentationCoordinator.GetFactionColor(faction)
                : MatchPresentationCoordinator.GetDefaultFactionColor(faction);
        }
    }

    void RefreshPresentation()
    {
        // Clamping comes first so the visuals and the text see the corrected value.
        ClampHealth();
        RefreshFactionColor();

        if (visualController)
        {
            visualController.SetHealth(
                currentHealth,
                MaxHealth);
        }

        RefreshHealthText();
    }

    Color GetTierTextColor()
    {
        return tier switch
        {
            BrickTier.Tier1 => Color.white,
            BrickTier.Tier2 => Color.gray,
            BrickTier.Tier3 => Color.black,
            _ => Color.white
        };
    }

    public static int GetMaxHealth(BrickTier tier)
    {
        // Maximum health is 100, 200 or 300 by tier. Any other value gets 100.
        return tier switch
        {
            BrickTier.Tier1 => 100,
            BrickTier.Tier2 => 200,
            BrickTier.Tier3 => 300,
            _ => 100
        };
    }

    private void OnDestroy()
    {
        // Removes itself from the grid so the grid stops holding a destroyed brick.
        duelBrickGrid?.UnregisterBrick(this);
    }

    public bool IsCrown { get; private set; }

    public void SetFaction(BrickFaction bFaction)
    {
        faction = bFaction;
        RefreshPresentation();
    }

    public void SetTier(BrickTier bTier)
    {
        tier = bTier;
        // Presentation refreshes under the new tier's maximum, so health is clamped. A Tier3 brick
        // at 300 that drops to Tier1 becomes 100.
        RefreshPresentation();

        if (visualController)
        {
            visualController.SetTier(tier);
        }
    }

    public void SetCrown(bool isCrown)
    {
        IsCrown = isCrown;

        if (visualController)
        {
            visualController.SetCrown(isCrown);
        }
    }

    /// <summary>
    /// Out-of-range values are clamped by RefreshPresentation. On Tier2, 500 becomes 200 and −5
    /// becomes 0.
    /// </summary>
    public void SetHealth(int health)
    {
        currentHealth = health;
        RefreshPresentation();
    }

    public void SetTextUpsideDown(bool upsideDown)
    {
        if (!healthText)
        {
            return;
        }

        // A 180° turn around Z reads the right way up from the opposite side of the court.
        healthText.rectTransform.localRotation =
            upsideDown
                ? Quaternion.Euler(0, 0, 180)
                : Quaternion.identity;
    }

    private void PlayImpactFeedback(
        int appliedAmount,
        Vector2? impactWorldPoint,
        Vector2? impactWorldDirection,
        bool recordsCrack,
        float explicitStrength01 = 1f)
    {
        if (!visualController || appliedAmount <= 0)
        {
            return;
        }

        // Example: 50 applied on a 200-maximum brick gives 0.25. Healing passes the default
        // strength of 1, so its pulse is always full. A hostile hit of 20 on Tier1 with explicit
        // strength 0.1 gets Max(0.25, 0.2, 0.1) = 0.25.
        float proportionalStrength = MaxHealth > 0
            ? (float)appliedAmount / MaxHealth
            : 0f;

        float impactStrength01 = Mathf.Clamp01(
            Mathf.Max(
                MinimumImpactStrength,
                proportionalStrength, // make sure its small hits still give some feedback, but big hits give a big feedback
                explicitStrength01));

        visualController.PlayHitPulse(impactStrength01);

        // Cracks are recorded only for hostile hits that supply a world point. Healing and
        // point-less hits only pulse.
        if (!recordsCrack || !impactWorldPoint.HasValue)
        {
            return;
        }

        // A missing or near-zero direction falls back to Vector2.right, so the crack always gets a
        // unit vector.
        Vector2 impactDirection =
            impactWorldDirection.HasValue &&
            impactWorldDirection.Value.sqrMagnitude > 0.0001f
                ? impactWorldDirection.Value.normalized
                : Vector2.right;
        visualController.RecordImpactWorld(
            impactDirection,
            impactStrength01);
    }
}
