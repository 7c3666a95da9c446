/*
 * Holds the seventeen tuning values for one server bot's play, covering reaction timing, movement,
 * serving, ability use and prediction. CreateDefault returns one fully filled set.
 */
using System;

[Serializable]
public struct ServerBotBehaviourSettings
{
    /// <summary>
    /// Each name carries its value's unit: seconds, world units, degrees, or plain multipliers and
    /// factors.
    /// </summary>
    public float reactionDelaySeconds;
    public float decisionIntervalSeconds;
    public float predictionErrorWorldUnits;
    public float moveSpeedMultiplier;
    public float engageThresholdMultiplier;
    public float serveAimErrorDegrees;
    public float serveTargetingSkill;
    public float serveSetupToleranceWorldUnits;
    public float serveSetupPatienceSeconds;
    public float recoveryBias;
    public float abilityReactionDelaySeconds;
    public float abilityDecisionIntervalSeconds;
    public float abilityUseChance;
    public float abilitySetupPatienceSeconds;
    public float abilityAlignmentTolerance;
    public float defensiveProjectileUseChance;
    public float enemyPositionPredictionSkill;

    /// <summary>
    /// A value built with default instead has every field at zero, meaning zero delays, a zero move
    /// speed multiplier and zero chances, so this method is the way to get usable values.
    /// </summary>
    public static ServerBotBehaviourSettings CreateDefault()
    {
        return new ServerBotBehaviourSettings
        {
            reactionDelaySeconds = 0.2f,
            decisionIntervalSeconds = 0.14f,
            predictionErrorWorldUnits = 0.25f,
            moveSpeedMultiplier = 0.8f,
            engageThresholdMultiplier = 1f,
            serveAimErrorDegrees = 8f,
            serveTargetingSkill = 0.65f,
            serveSetupToleranceWorldUnits = 0.22f,
            serveSetupPatienceSeconds = 0.8f,
            recoveryBias = 0.55f,
            abilityReactionDelaySeconds = 0.32f,
            abilityDecisionIntervalSeconds = 0.25f,
            abilityUseChance = 0.6f,
            abilitySetupPatienceSeconds = 0.9f,
            abilityAlignmentTolerance = 0.15f,
            defensiveProjectileUseChance = 0.5f,
            enemyPositionPredictionSkill = 0.55f
        };
    }
}
