/*
 * Keeps a registry of Brick components keyed by grid location, sets up a board from a layout, and
 * resolves ball hits on bricks, including chained overflow damage. Awake builds the registry from
 * the authored list, and ConfigureBoard then disables every registered brick and re-enables,
 * re-tiers and re-heals the ones the layout names. ResolveBallImpact either heals a same-faction
 * brick or damages a hostile one, raising events, and hands any overflow to ResolveOverflow.
 * ResolveOverflow splits that damage among neighbours of other factions and works through a
 * first-in, first-out queue until no further overflow is produced. ValidateAuthoredState compares
 * the authored list, the registry and each brick's four neighbour links against grid coordinates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class BrickGrid : MonoBehaviour
{
    [SerializeField]
    private MatchPresentationCoordinator matchPresentationCoordinator;
    [SerializeField]
    private Canvas gridCanvas;
    [SerializeField]
    private List<TMP_Text> brickTexts = new List<TMP_Text>();
    [SerializeField]
    private List<Brick> authoredBricks = new List<Brick>();

    /// <summary>
    /// Holds one brick per location. The first brick registered at a location keeps it, and any
    /// later brick claiming that location is rejected and recorded in duplicateLocations.
    /// </summary>
    private readonly Dictionary<BrickLocation, Brick> bricksByLocation = new Dictionary<BrickLocation, Brick>();
    /// <summary>
    /// This is a field reused across calls. ResolveOverflow drains it completely in its loop before
    /// returning.
    /// </summary>
    private readonly Queue<OverflowImpact> overflowQueue = new Queue<OverflowImpact>();
    /// <summary>
    /// This set is only cleared by BuildBrickRegistry, so a rejected duplicate stays reported by
    /// ValidateAuthoredState until the registry is rebuilt.
    /// </summary>
    private readonly HashSet<BrickLocation> duplicateLocations = new HashSet<BrickLocation>();
    /// <summary>
    /// Stored so that crown rows can be decided for the board type last configured.
    /// </summary>
    private BoardType configuredBoardType;

    public event Action<Brick> CrownBrickConverted;
    /// <summary>
    /// The arguments are the attacking faction, the target's tier read after the hit was applied,
    /// and the amount the brick actually absorbed.
    /// </summary>
    public event Action<BrickFaction, BrickTier, int> BrickDamaged;
    public event Action<BrickFaction, BrickTier, int> BrickHealed;
    public event Action<BrickFaction, BrickTier> BrickConverted;

    private void Awake()
    {
        // Bricks are only found through TryGetBrick after this runs, so lookups made before Awake
        // see an empty registry.
        BuildBrickRegistry();
    }

    public void RegisterBrick(Brick brick)
    {
        if (brick == null)
        {
            return;
        }

        // Registering the same brick twice just overwrites its own entry. A different brick at an
        // occupied location is logged and left out of the registry.
        if (bricksByLocation.TryGetValue(brick.Location, out Brick existingBrick) && existingBrick != brick)
        {
            duplicateLocations.Add(brick.Location);
            Debug.LogError(
                $"Duplicate BrickLocation detected at {brick.Location} between {existingBrick.name} and {brick.name}.",
                brick);
            return;
        }

        bricksByLocation[brick.Location] = brick;
    }

    public void UnregisterBrick(Brick brick)
    {
        if (brick == null)
        {
            return;
        }

        // The location is removed only when this exact brick holds it, so unregistering a rejected
        // duplicate cannot evict the brick that owns the location.
        if (bricksByLocation.TryGetValue(brick.Location, out Brick existingBrick) && existingBrick == brick)
        {
            bricksByLocation.Remove(brick.Location);
        }
    }

    public bool TryGetBrick(BrickLocation location, out Brick brick)
    {
        return bricksByLocation.TryGetValue(location, out brick);
    }
    public int AuthoredBrickCount => authoredBricks.Count;
    /// <summary>
    /// Exposes the authored list as assigned, which may include null entries and bricks rejected as
    /// duplicates.
    /// </summary>
    public IReadOnlyList<Brick> AuthoredBricks => authoredBricks;

    public void ApplyVisualMaps(
        BrickVisualMap bottomMap,
        BrickVisualMap topMap,
        BrickVisualMap localMap)
    {
        // Iterates the authored list rather than the registry, so bricks rejected as duplicates
        // still receive the maps.
        foreach (Brick brick in authoredBricks)
        {
            // Unity's bool conversion treats destroyed objects as false, so destroyed entries are
            // skipped as well as null ones.
            if (!brick)
            {
                continue;
            }

            BrickVisualController visuals = brick.GetComponent<BrickVisualController>();
            if (!visuals)
            {
                continue;
            }

            visuals.ApplyVisualMaps(
                bottomMap,
                topMap,
                localMap);
        }
    }

    public void ClearVisualMaps()
    {
        foreach (Brick brick in authoredBricks)
        {
            if (!brick)
            {
                continue;
            }

            BrickVisualController visuals =
                brick.GetComponent<BrickVisualController>();

            if (!visuals)
            {
                continue;
            }

            visuals.ClearVisualMaps();
        }
    }

    /// <summary>
    /// Both collections are cleared and then refilled in list order, so an earlier list entry
    /// always wins a duplicate conflict.
    /// </summary>
    public void BuildBrickRegistry()
    {
        bricksByLocation.Clear();
        duplicateLocations.Clear();

        foreach (Brick brick in authoredBricks)
        {
            RegisterBrick(brick);
        }
    }

    public void ConfigureBoard(BoardType boardType)
    {
        configuredBoardType = boardType;
        // The layout drives which bricks are active. Every location it names must be registered,
        // because the looked-up brick is used directly.
        RowDef[] layout = DataSessionRules.GetLayout(configuredBoardType);

        // Disable all bricks first
        foreach (Brick brick in bricksByLocation.Values)
        {
            brick.DisableBrick();
        }

        foreach (RowDef row in layout)
        {
            for (int j = 0; j < row.tiers.Length; j++)
            {
                Brick brick;
                // Column j maps to the BrickColumn with byte value j. For example, a row with five
                // tiers covers columns 0 to 4.
                TryGetBrick(new BrickLocation(row.row, (BrickColumn)(byte)j), out brick);

                brick.gameObject.SetActive(true);
                brick.SetFaction(row.faction);
                brick.SetTier(row.tiers[j]);
                // Health is reset to the tier's maximum, so reconfiguring a board discards any
                // damage left from earlier play.
                brick.SetHealth(Brick.GetMaxHealth(row.tiers[j]));
                brick.SetTier(row.tiers[j]);

                // Whether a brick is a crown depends on both its row and the board type.
                brick.SetCrown(DataSessionRules.IsCrownRow(row.row, configuredBoardType));
            }
        }
    }

    public void ValidateAuthoredState()
    {
        ValidateBrickReferences();

        if (duplicateLocations.Count > 0)
        {
            foreach (BrickLocation duplicateLocation in duplicateLocations)
            {
                Debug.LogError($"Duplicate BrickLocation remains unresolved at {duplicateLocation}.", this);
            }
        }

        // Up is one row index lower and left is one column index lower, matching the steps passed
        // to TryGetExpectedLocation.
        foreach (KeyValuePair<BrickLocation, Brick> entry in bricksByLocation)
        {
            Brick brick = entry.Value;
            ValidateNeighbourLink(brick, brick.UpNeighbour, nameof(Brick.UpNeighbour), TryGetExpectedLocation(brick.Location, -1, 0), other => other.DownNeighbour);
            ValidateNeighbourLink(brick, brick.DownNeighbour, nameof(Brick.DownNeighbour), TryGetExpectedLocation(brick.Location, 1, 0), other => other.UpNeighbour);
            ValidateNeighbourLink(brick, brick.LeftNeighbour, nameof(Brick.LeftNeighbour), TryGetExpectedLocation(brick.Location, 0, -1), other => other.RightNeighbour);
            ValidateNeighbourLink(brick, brick.RightNeighbour, nameof(Brick.RightNeighbour), TryGetExpectedLocation(brick.Location, 0, 1), other => other.LeftNeighbour);
        }
    }

    public List<Brick> GetOrthogonalNeighbours(BrickLocation location)
    {
        // If a brick is registered here, its stored links are used; otherwise neighbours are
        // derived from grid coordinates through the registry. The two paths can disagree when
        // links do not match locations.
        if (!TryGetBrick(location, out Brick brick))
        {
            return GetOrthogonalNeighboursFromLocation(location);
        }

        return GetOrthogonalNeighbours(brick);
    }

    public List<Brick> GetOrthogonalNeighbours(Brick brick)
    {
        // Returns up to four bricks in the order up, down, left, right, and an empty list for a
        // null brick.
        List<Brick> neighbours = new List<Brick>(4);
        if (brick == null)
        {
            return neighbours;
        }

        TryAddNeighbour(neighbours, brick.UpNeighbour);
        TryAddNeighbour(neighbours, brick.DownNeighbour);
        TryAddNeighbour(neighbours, brick.LeftNeighbour);
        TryAddNeighbour(neighbours, brick.RightNeighbour);
        return neighbours;
    }

    public void ResolveBallImpact(Brick targetBrick, Ball duelBall)
    {
        // Without impact data, the hit point defaults to the brick's position and the direction
        // defaults to the right.
        ResolveBallImpact(
            targetBrick,
            duelBall,
            targetBrick != null ? (Vector2)targetBrick.transform.position : Vector2.zero,
            Vector2.right);
    }

    public void ResolveBallImpact(
        Brick targetBrick,
        Ball duelBall,
        Vector2 impactWorldPoint,
        Vector2 impactWorldDirection)
    {
        // A ball with no damage left does nothing, so a ball that has spent its damage can no
        // longer heal or hurt.
        if (targetBrick == null || duelBall == null || duelBall.TotalDamage <= 0)
        {
            return;
        }

        // Same-faction hits heal instead of damaging. The ball spends only the amount actually
        // healed, and healing never produces overflow.
        if (duelBall.faction == targetBrick.Faction)
        {
            BrickImpactResult healResult = targetBrick.ApplyFriendlyHealing(
                duelBall.TotalDamage,
                impactWorldPoint,
                impactWorldDirection);
            duelBall.SpendDamage(healResult.AppliedAmount);
            if (healResult.AppliedAmount > 0)
            {
                BrickHealed?.Invoke(duelBall.faction, targetBrick.Tier, healResult.AppliedAmount);
            }
            return;
        }

        // This is the damage-to-health ratio clamped to the range 0 to 1. For example, 30 damage
        // on 60 health gives 0.5, and 90 on 60 gives 1. Health of zero or less gives 1, which
        // avoids a division by zero.
        float pressureRatio = targetBrick.CurrentHealth <= 0
            ? 1.0f
            : Mathf.Clamp01((float)duelBall.TotalDamage / targetBrick.CurrentHealth);

        BrickImpactResult result = targetBrick.ApplyHostileDamage(
            duelBall.faction,
            duelBall.TotalDamage,
            impactWorldPoint,
            impactWorldDirection,
            pressureRatio);
        duelBall.SpendDamage(result.AppliedAmount);

        if (result.AppliedAmount > 0)
        {
            BrickDamaged?.Invoke(duelBall.faction, targetBrick.Tier, result.AppliedAmount);
        }

        if (result.Converted)
        {
            BrickConverted?.Invoke(duelBall.faction, targetBrick.Tier);
        }

        // The crown event follows the general conversion event, so listeners of both see the
        // generic event first.
        if (result.Converted && targetBrick.IsCrown)
        {
            CrownBrickConverted?.Invoke(targetBrick);
        }

        if (result.OverflowAmount > 0)
        {
            // Overflow spreads from the struck brick's location using the attacker's faction.
            ResolveOverflow(targetBrick.Location, duelBall.faction, result.OverflowAmount);
        }
    }

    public void ResolveOverflow(BrickLocation sourceLocation, BrickFaction attackingFaction, int overflowDamage)
    {
        if (overflowDamage <= 0)
        {
            return;
        }

        List<Brick> neighbours = GetValidOverflowNeighbours(sourceLocation, attackingFaction);

        if (neighbours.Count == 0)
        {
            return;
        }

        // Integer split with the remainder handed out one point at a time in neighbour order. For
        // example, 7 damage over 3 neighbours gives 3, 2 and 2, while 2 over 3 gives 1, 1 and 0,
        // and the zero share is not queued.
        int splitDamage = overflowDamage / neighbours.Count;
        int remainder = overflowDamage % neighbours.Count;

        foreach (Brick neighbour in neighbours)
        {
            int damageToAssign = splitDamage;

            if (remainder > 0)
            {
                damageToAssign += 1;
                remainder -= 1;
            }

            if (damageToAssign > 0)
            {
                overflowQueue.Enqueue(new OverflowImpact(
                    sourceLocation,
                    neighbour.Location,
                    attackingFaction,
                    damageToAssign));
            }
        }

        // Because the queue is first-in, first-out, all first-hop impacts resolve before any
        // chained ones. A target no longer registered is skipped.
        while (overflowQueue.Count > 0)
        {
            OverflowImpact impact = overflowQueue.Dequeue();
            if (!TryGetBrick(impact.TargetLocation, out Brick targetBrick))
            {
                continue;
            }

            BuildOverflowVisualImpact(
                impact.SourceLocation,
                impact.TargetLocation,
                out Vector2 impactPoint,
                out Vector2 impactDirection);

            // Unlike direct hits, overflow pressure is measured against the tier's maximum health.
            // For example, 10 damage on a tier with a maximum of 40 gives 0.25.
            float pressureRatio = Mathf.Clamp01(
                (float)impact.Damage / Brick.GetMaxHealth(targetBrick.Tier));

            // The target's faction was filtered when the impact was queued and is not checked
            // again here.
            BrickImpactResult result = targetBrick.ApplyHostileDamage(
                impact.AttackingFaction,
                impact.Damage,
                impactPoint,
                impactDirection,
                pressureRatio);

            if (result.AppliedAmount > 0)
            {
                BrickDamaged?.Invoke(impact.AttackingFaction, targetBrick.Tier, result.AppliedAmount);
            }

            if (result.Converted)
            {
                BrickConverted?.Invoke(impact.AttackingFaction, targetBrick.Tier);
            }

            if (result.Converted && targetBrick.IsCrown)
            {
                CrownBrickConverted?.Invoke(targetBrick);
            }

            if (result.OverflowAmount <= 0)
            {
                continue;
            }

            // Chained overflow spreads from the brick just hit, using the neighbour filter as it
            // stands after this hit.
            List<Brick> chainedNeighbours = GetValidOverflowNeighbours(targetBrick.Location, impact.AttackingFaction);
            if (chainedNeighbours.Count == 0)
            {
                continue;
            }

            // Uses the same split rule as the first hop, including dropping zero shares.
            int chainedSplit = result.OverflowAmount / chainedNeighbours.Count;
            int chainedRemainder = result.OverflowAmount % chainedNeighbours.Count;

            foreach (Brick chainedNeighbour in chainedNeighbours)
            {
                int damageToAssign = chainedSplit;

                if (chainedRemainder > 0)
                {
                    damageToAssign += 1;
                    chainedRemainder -= 1;
                }

                if (damageToAssign > 0)
                {
                    overflowQueue.Enqueue(new OverflowImpact(
                        targetBrick.Location,
                        chainedNeighbour.Location,
                        impact.AttackingFaction,
                        damageToAssign));
                }
            }
        }
    }

    private void BuildOverflowVisualImpact(
        BrickLocation sourceLocation,
        BrickLocation targetLocation,
        out Vector2 impactPoint,
        out Vector2 impactDirection)
    {
        impactPoint = Vector2.zero;
        impactDirection = Vector2.right;

        if (!TryGetBrick(targetLocation, out Brick targetBrick))
        {
            return;
        }

        // If the source brick is missing, the source position falls back to the target itself,
        // which makes the direction zero.
        Vector2 sourcePosition = targetBrick.transform.position;
        if (TryGetBrick(sourceLocation, out Brick sourceBrick))
        {
            sourcePosition = sourceBrick.transform.position;
        }

        impactDirection = ((Vector2)targetBrick.transform.position - sourcePosition).normalized;
        // This catches the zero vector that normalizing a zero difference returns and replaces it
        // with the right-pointing default.
        if (impactDirection.sqrMagnitude <= 0.0001f)
        {
            impactDirection = Vector2.right;
        }

        // Uses the point on the target's collider nearest the source. Without a collider, it uses
        // a point a quarter unit back from the target's centre toward the source.
        impactPoint = targetBrick.BrickCollider != null
            ? targetBrick.BrickCollider.ClosestPoint(sourcePosition)
            : (Vector2)targetBrick.transform.position - impactDirection * 0.25f;
    }

    private void ValidateBrickReferences()
    {
        if (authoredBricks.Count == 0)
        {
            Debug.LogError("BrickGrid has no authored bricks assigned.", this);
            return;
        }

        int nullCount = 0;
        foreach (Brick brick in authoredBricks)
        {
            if (brick == null)
            {
                nullCount++;
            }
        }

        if (nullCount > 0)
        {
            Debug.LogError($"BrickGrid authored brick list contains {nullCount} null entries.", this);
        }

        // Duplicates, or Register and Unregister calls made after the build, make these counts
        // differ. For example, 10 authored entries with 1 null and 1 duplicate give 9 expected
        // against 8 registered.
        if (bricksByLocation.Count != authoredBricks.Count - nullCount)
        {
            Debug.LogError(
                $"BrickGrid registry count mismatch. Authored non-null refs: {authoredBricks.Count - nullCount}, " +
                $"registered unique bricks: {bricksByLocation.Count}.",
                this);
        }
    }

    private List<Brick> GetValidOverflowNeighbours(BrickLocation sourceLocation, BrickFaction attackingFaction)
    {
        List<Brick> neighbours = GetOrthogonalNeighbours(sourceLocation);
        // Bricks already in the attacking faction are excluded, so overflow only reaches bricks of
        // other factions.
        neighbours.RemoveAll(neighbour => neighbour.Faction == attackingFaction);
        return neighbours;
    }

    private List<Brick> GetOrthogonalNeighboursFromLocation(BrickLocation location)
    {
        List<Brick> neighbours = new List<Brick>(4);
        // Steps that leave the grid yield null and are skipped by the nullable-coordinate
        // overloads of TryAddNeighbour.
        TryAddNeighbour(neighbours, TryStepRow(location.Row, -1), location.Column);
        TryAddNeighbour(neighbours, TryStepRow(location.Row, 1), location.Column);
        TryAddNeighbour(neighbours, location.Row, TryStepColumn(location.Column, -1));
        TryAddNeighbour(neighbours, location.Row, TryStepColumn(location.Column, 1));
        return neighbours;
    }

    private void ValidateNeighbourLink(
        Brick sourceBrick,
        Brick neighbour,
        string linkName,
        BrickLocation? expectedLocation,
        Func<Brick, Brick> expectedOpposite)
    {
        if (sourceBrick == null)
        {
            return;
        }

        // A null expected location means this side is the edge of the grid, so any link on that
        // side is reported.
        if (expectedLocation == null)
        {
            if (neighbour != null)
            {
                Debug.LogWarning(
                    $"Neighbour link {linkName} on {sourceBrick.Location} should be null, but points to {neighbour.Location}.",
                    sourceBrick);
            }

            return;
        }

        if (neighbour == null)
        {
            Debug.LogWarning(
                $"Neighbour link {linkName} on {sourceBrick.Location} is missing. Expected {expectedLocation.Value}.",
                sourceBrick);
            return;
        }

        // The reciprocal check below still runs after a location mismatch, so one bad link can
        // produce two warnings.
        if (neighbour.Location != expectedLocation.Value)
        {
            Debug.LogWarning(
                $"Neighbour link {linkName} on {sourceBrick.Location} points to {neighbour.Location}, expected {expectedLocation.Value}.",
                sourceBrick);
        }

        if (expectedOpposite(neighbour) != sourceBrick)
        {
            Debug.LogWarning(
                $"Neighbour mismatch on {sourceBrick.Location} for {linkName}. Expected reciprocal link from {neighbour.Location}.",
                sourceBrick);
        }
    }

    private static void TryAddNeighbour(List<Brick> neighbours, Brick neighbour)
    {
        if (neighbour != null)
        {
            neighbours.Add(neighbour);
        }
    }

    private BrickLocation? TryGetExpectedLocation(BrickLocation sourceLocation, int rowStep, int columnStep)
    {
        // A zero step keeps the coordinate unchanged; otherwise the step is bounds-checked and may
        // return null.
        BrickRow? row = rowStep == 0 ? sourceLocation.Row : TryStepRow(sourceLocation.Row, rowStep);
        BrickColumn? column = columnStep == 0 ? sourceLocation.Column : TryStepColumn(sourceLocation.Column, columnStep);

        if (!row.HasValue || !column.HasValue)
        {
            return null;
        }

        return new BrickLocation(row.Value, column.Value);
    }

    private void TryAddNeighbour(List<Brick> neighbours, BrickRow? row, BrickColumn column)
    {
        if (!row.HasValue)
        {
            return;
        }

        BrickLocation location = new BrickLocation(row.Value, column);
        if (TryGetBrick(location, out Brick brick))
        {
            neighbours.Add(brick);
        }
    }

    private void TryAddNeighbour(List<Brick> neighbours, BrickRow row, BrickColumn? column)
    {
        if (!column.HasValue)
        {
            return;
        }

        BrickLocation location = new BrickLocation(row, column.Value);
        if (TryGetBrick(location, out Brick brick))
        {
            neighbours.Add(brick);
        }
    }

    private Brick TryGetNeighbour(BrickRow? row, BrickColumn? column)
    {
        if (!row.HasValue || !column.HasValue)
        {
            return null;
        }

        // Returns null when either coordinate is off the grid or no brick is registered at that
        // location.
        return TryGetBrick(new BrickLocation(row.Value, column.Value), out Brick brick) ? brick : null;
    }

    private static BrickRow? TryStepRow(BrickRow row, int step)
    {
        // The byte is widened to int before the step is added, so stepping below zero gives -1
        // rather than wrapping. Rows 0 to 8 are valid; for example, row 8 plus 1 gives null.
        int value = (byte)row + step;
        if (value < 0 || value > 8)
        {
            return null;
        }

        return (BrickRow)(byte)value;
    }

    private static BrickColumn? TryStepColumn(BrickColumn column, int step)
    {
        // Columns 0 to 4 are valid; for example, column 0 minus 1 gives null.
        int value = (byte)column + step;
        if (value < 0 || value > 4)
        {
            return null;
        }

        return (BrickColumn)(byte)value;
    }

    /// <summary>
    /// Describes one queued overflow hit. The source location is used only to build the impact
    /// point and direction.
    /// </summary>
    private readonly struct OverflowImpact
    {
        public BrickLocation SourceLocation { get; }
        public BrickLocation TargetLocation { get; }
        public BrickFaction AttackingFaction { get; }
        public int Damage { get; }

        public OverflowImpact(
            BrickLocation sourceLocation,
            BrickLocation targetLocation,
            BrickFaction attackingFaction,
            int damage)
        {
            SourceLocation = sourceLocation;
            TargetLocation = targetLocation;
            AttackingFaction = attackingFaction;
            Damage = damage;
        }
    }
}

/// <summary>
/// Returned by the brick's heal and damage calls. AppliedAmount is what the ball spends,
/// OverflowAmount is spread to neighbours, and Converted makes BrickGrid raise its conversion
/// events.
/// </summary>
public readonly struct BrickImpactResult
{
    public int AppliedAmount { get; }
    public int OverflowAmount { get; }
    public bool Converted { get; }

    public BrickImpactResult(int appliedAmount, int overflowAmount, bool converted)
    {
        AppliedAmount = appliedAmount;
        OverflowAmount = overflowAmount;
        Converted = converted;
    }
}
