/*
 * Builds the starting DataCourtState for a session from DataSessionRules. It creates a Blue paddle
 * at the bottom and a Red paddle at the top, two balls, and a grid of bricks whose tier, faction,
 * health, position and crown flag all come from the rules. Once the brick array is filled, a
 * dictionary maps each brick location to its array index.
 */
using System.Collections.Generic;
using UnityEngine;

public static class DataCourtLayoutFactory
{
    public static DataCourtState Create(DataSessionRules rules)
    {
        var state = new DataCourtState
        {
            paddles = new[]
            {
                CreatePaddle(NetworkPlayerSlot.Bottom, BrickFaction.Blue, rules.bottomPaddleY, rules),
                CreatePaddle(NetworkPlayerSlot.Top, BrickFaction.Red, rules.topPaddleY, rules),
            },
            balls = new[]
            {
                new DataBallState
                {
                    // Ball 0 starts neutral, active and at rest at the origin; ball 1 starts Red
                    // and armed but inactive.
                    ballId = 0,
                    faction = BrickFaction.Neutral,
                    state = BallState.Neutral,
                    position = Vector2.zero,
                    velocity = Vector2.zero,
                    damage = 100,
                    radius = rules.ballRadius,
                    active = true,
                    heldForServe = false,
                    servingPlayerSlot = NetworkPlayerSlot.None,
                    ignoredHostileBrickMask = 0UL,
                },
                new DataBallState
                {
                    ballId = 1,
                    faction = BrickFaction.Red,
                    state = BallState.Armed,
                    position = Vector2.zero,
                    velocity = Vector2.zero,
                    damage = 100,
                    radius = rules.ballRadius,
                    active = false,
                    heldForServe = false,
                    servingPlayerSlot = NetworkPlayerSlot.None,
                    ignoredHostileBrickMask = 0UL,
                },
            },
            bricks = CreateBricks(rules),
            brickIndicesByLocation = new Dictionary<BrickLocation, int>(),
            winningFaction = BrickFaction.Neutral,
        };

        // If two bricks share a location, the later index overwrites the earlier one.
        for (int i = 0; i < state.bricks.Length; i++)
        {
            state.brickIndicesByLocation[state.bricks[i].location] = i;
        }

        return state;
    }

    private static DataPaddleState CreatePaddle(NetworkPlayerSlot slot, BrickFaction faction, float y, DataSessionRules rules)
    {
        // Current and normal move speed both start at the rules value, with the paddle still and
        // no input.
        return new DataPaddleState
        {
            slot = slot,
            faction = faction,
            position = new Vector2(0f, y),
            velocity = Vector2.zero,
            halfWidth = rules.paddleHalfWidth,
            halfHeight = rules.paddleHalfHeight,
            moveSpeed = rules.paddleMoveSpeed,
            normalMoveSpeed = rules.paddleMoveSpeed,
            moveInput = 0f,
            active = true,
        };
    }

    private static DataBrickState[] CreateBricks(DataSessionRules rules)
    {
        int rowCount = rules.RowCount;
        // The column count is fixed at five. rules.columnCenters needs at least five entries and
        // rowCenters one per active row, or the indexing throws.
        int columnCount = 5;
        // Bricks are stored row by row at index row * 5 + column. Example: 6 rows give 30 bricks,
        // and row 2, column 3 sits at index 13.
        var bricks = new DataBrickState[rowCount * columnCount];
        int index = 0;
        float[] rowCenters = rules.rowCenters;

        for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            BrickRow row = rules.GetActiveRowEnum(rowIndex);
            for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
            {
                // The column index 0..4 is cast directly to BrickColumn.
                BrickColumn column = (BrickColumn)(byte)columnIndex;
                BrickTier tier = rules.GetTier(row, column);
                // Each brick starts at the maximum health for its tier.
                bricks[index++] = new DataBrickState
                {
                    location = new BrickLocation(row, column),
                    faction = rules.GetFaction(row, column),
                    tier = tier,
                    health = rules.GetMaxHealth(tier),
                    center = new Vector2(rules.columnCenters[columnIndex], rowCenters[rowIndex]),
                    size = new Vector2(rules.brickWidth, rules.brickHeight),
                    isCrown = rules.IsCrownRow(row),
                };
            }
        }

        return bricks;
    }
}
