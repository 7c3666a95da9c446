/// <summary>
/// String keys naming mission progress metrics, each a snake_case spelling of its field name. Brick
/// damage, brick conversion and friendly brick health restoration each have an overall key plus one
/// key per tier, matching BrickTier's three values. Other keys cover match completion and victory,
/// returns (breaker, centre, cap and max consecutive), court falls, ability activations and Warden
/// travel distance. As const fields, the strings are copied into callers at compile time.
/// </summary>
public static class MissionMetricIds
{
    public const string MatchCompletion = "match_completion";
    public const string MatchVictory = "match_victory";
    public const string CompletionWithReturns = "completion_with_returns";
    public const string BreakerReturns = "breaker_returns";
    public const string CentreReturns = "centre_returns";
    public const string CapReturns = "cap_returns";
    public const string MaxConsecutiveReturns = "max_consecutive_returns";
    public const string ActualBrickDamage = "actual_brick_damage";
    public const string Tier1BrickDamage = "tier1_brick_damage";
    public const string Tier2BrickDamage = "tier2_brick_damage";
    public const string Tier3BrickDamage = "tier3_brick_damage";
    public const string BricksConverted = "bricks_converted";
    public const string Tier1BricksConverted = "tier1_bricks_converted";
    public const string Tier2BricksConverted = "tier2_bricks_converted";
    public const string Tier3BricksConverted = "tier3_bricks_converted";
    public const string FriendlyBrickHealthRestored =
        "friendly_brick_health_restored";
    public const string Tier1BrickHealthRestored =
        "tier1_brick_health_restored";
    public const string Tier2BrickHealthRestored =
        "tier2_brick_health_restored";
    public const string Tier3BrickHealthRestored =
        "tier3_brick_health_restored";
    public const string CourtFalls = "court_falls";
    public const string AbilityActivations = "ability_activations";
    public const string WardenTravelDistance = "warden_travel_distance";
}
