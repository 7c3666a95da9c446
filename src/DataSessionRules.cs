/*
 * Builds a struct of fixed course geometry, timing and brick rules from a server session config,
 * where only the tick rate and board type vary. Create is the only place the private board type is
 * set, so the instance queries expect a struct built there. Every lookup rebuilds the layout for
 * that board type through GetLayout and scans it by row. The scan position is the active row
 * index, faction comes per row and tier per column, and the first and last rows are the crown
 * rows.
 */
using UnityEngine;

/// <summary>
/// Gameplay rules built from the session config. Session config varies the
/// tick rate and board type; these named constants own the fixed course.
/// </summary>
public struct DataSessionRules
{
    /// <summary>
    /// At the fallback 60 ticks per second this becomes 900 ticks in openingLaunchDelayTicks.
    /// </summary>
    public const float OpeningLaunchDelaySeconds = 15f;

    /// <summary>
    /// Seconds per tick, set to 1 / tickRate in Create, so about 0.0167 at 60.
    /// </summary>
    public float deltaTime;
    public float leftWallX;
    public float rightWallX;
    public float topFalloutY;
    public float bottomFalloutY;
    /// <summary>
    /// Paddles sit 0.8 inside the fallout lines at ±5.4.
    /// </summary>
    public float bottomPaddleY;
    public float topPaddleY;
    public float paddleHalfWidth;
    public float paddleHalfHeight;
    public float paddleMoveSpeed;
    public float ballRadius;
    public float ballSpeed;
    public float maxBallSpeedMultiplier;
    public float brickWidth;
    public float brickHeight;
    /// Default row centers for the session board type.
    public float[] rowCenters;
    /// <summary>
    /// Five centres one unit apart with brickWidth 1, so the columns exactly span the walls at -2.5
    /// and 2.5.
    /// </summary>
    public float[] columnCenters;
    public ushort openingLaunchDelayTicks;
    public int friendlyHealAmount;
    public float hostileBrickReflectNudge;
    /// Small horizontal drift applied after non-wall collisions.
    public float nonWallCollisionDriftX;

    /// <summary>
    /// Set only in Create; every layout-based query reads it.
    /// </summary>
    private BoardType boardType;

    /// <summary>
    /// Builds a fresh layout just to count it: 3 for Tutorial and Small, 5 for Standard, 7 for
    /// Extended, 9 otherwise.
    /// </summary>
    public int RowCount => GetLayout(boardType).Length;

    /// <summary>
    /// Rows run from the Red top rows to the Blue bottom rows, and that order matters: the array
    /// position is the active row index, and the first and last rows count as crown rows. The
    /// default branch covers Crown and any other value. A new array is made on every call, so a
    /// caller changing it affects no other caller.
    /// </summary>
    public static RowDef[] GetLayout(BoardType bt)
    {
        switch (bt)
        {
            case BoardType.Tutorial:
                return new[]
                {
                    new RowDef { row = BrickRow.CentreTop,    faction = BrickFaction.Red,     tiers = All(BrickTier.Tier1) },
                    new RowDef { row = BrickRow.Centre,       faction = BrickFaction.Neutral, tiers = All(BrickTier.Tier1) },
                    new RowDef { row = BrickRow.CentreBottom, faction = BrickFaction.Blue,    tiers = All(BrickTier.Tier1) },
                };
            case BoardType.Small:
                return new[]
                {
                    new RowDef { row = BrickRow.CentreTop,    faction = BrickFaction.Red,     tiers = Pattern("12321") },
                    new RowDef { row = BrickRow.Centre,       faction = BrickFaction.Neutral, tiers = Pattern("23332") },
                    new RowDef { row = BrickRow.CentreBottom, faction = BrickFaction.Blue,    tiers = Pattern("12321") },
                };
            case BoardType.Standard:
                return new[]
                {
                    new RowDef { row = BrickRow.TopInner,     faction = BrickFaction.Red,     tiers = All(BrickTier.Tier2) },
                    new RowDef { row = BrickRow.CentreTop,    faction = BrickFaction.Red,     tiers = Pattern("12321") },
                    new RowDef { row = BrickRow.Centre,       faction = BrickFaction.Neutral, tiers = Pattern("23332") },
                    new RowDef { row = BrickRow.CentreBottom, faction = BrickFaction.Blue,    tiers = Pattern("12321") },
                    new RowDef { row = BrickRow.BottomInner,  faction = BrickFaction.Blue,    tiers = All(BrickTier.Tier2) },
                };
            case BoardType.Extended:
                return new[]
                {
                    new RowDef { row = BrickRow.TopCentre,    faction = BrickFaction.Red,     tiers = All(BrickTier.Tier3) },
                    new RowDef { row = BrickRow.TopInner,     faction = BrickFaction.Red,     tiers = Pattern("11211") },
                    new RowDef { row = BrickRow.CentreTop,    faction = BrickFaction.Neutral, tiers = Pattern("12321") },
                    new RowDef { row = BrickRow.Centre,       faction = BrickFaction.Neutral, tiers = Pattern("23332") },
                    new RowDef { row = BrickRow.CentreBottom, faction = BrickFaction.Neutral, tiers = Pattern("12321") },
                    new RowDef { row = BrickRow.BottomInner,  faction = BrickFaction.Blue,    tiers = Pattern("11211") },
                    new RowDef { row = BrickRow.BottomCentre, faction = BrickFaction.Blue,    tiers = All(BrickTier.Tier3) },
                };
            default:
                return new[]
                {
                    new RowDef { row = BrickRow.TopOuter,     faction = BrickFaction.Red,     tiers = All(BrickTier.Tier3) },
                    new RowDef { row = BrickRow.TopCentre,    faction = BrickFaction.Red,     tiers = Pattern("11211") },
                    new RowDef { row = BrickRow.TopInner,     faction = BrickFaction.Red,     tiers = Pattern("12321") },
                    new RowDef { row = BrickRow.CentreTop,    faction = BrickFaction.Neutral, tiers = Pattern("23332") },
                    new RowDef { row = BrickRow.Centre,       faction = BrickFaction.Neutral, tiers = Pattern("33333") },
                    new RowDef { row = BrickRow.CentreBottom, faction = BrickFaction.Neutral, tiers = Pattern("23332") },
                    new RowDef { row = BrickRow.BottomInner,  faction = BrickFaction.Blue,    tiers = Pattern("12321") },
                    new RowDef { row = BrickRow.BottomCentre, faction = BrickFaction.Blue,    tiers = Pattern("11211") },
                    new RowDef { row = BrickRow.BottomOuter,  faction = BrickFaction.Blue,    tiers = All(BrickTier.Tier3) },
                };
        }
    }

    /// <summary>
    /// Row y centres 0.33 apart and symmetric about 0, listed top to bottom. For each named board
    /// type the count equals that board's layout row count. Tutorial and Small share the three-row
    /// default.
    /// </summary>
    private static float[] GetBaseRowCenters(BoardType bt)
    {
        switch (bt)
        {
            case BoardType.Crown:
                return new[] { 1.32f, 0.99f, 0.66f, 0.33f, 0f, -0.33f, -0.66f, -0.99f, -1.32f };
            case BoardType.Extended:
                return new[] { 0.99f, 0.66f, 0.33f, 0f, -0.33f, -0.66f, -0.99f };
            case BoardType.Standard:
                return new[] { 0.66f, 0.33f, 0f, -0.33f, -0.66f };
            default:
                return new[] { 0.33f, 0f, -0.33f };
        }
    }

    /// <summary>
    /// The string's length sets the column count, and characters other than '1' to '3' fall back to
    /// Tier1. For example "12321" gives Tier1, Tier2, Tier3, Tier2, Tier1.
    /// </summary>
    private static BrickTier[] Pattern(string s)
    {
        var result = new BrickTier[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            result[i] = s[i] switch
            {
                '1' => BrickTier.Tier1,
                '2' => BrickTier.Tier2,
                '3' => BrickTier.Tier3,
                _   => BrickTier.Tier1
            };
        }
        return result;
    }

    /// <summary>
    /// One entry per column, five in total, matching columnCenters.
    /// </summary>
    private static BrickTier[] All(BrickTier tier)
        => new[] { tier, tier, tier, tier, tier };

    public static DataSessionRules Create(ServerSessionConfig config)
    {
        // A zero tick rate would divide by zero in deltaTime and zero the launch delay, so 60 is
        // used instead.
        byte tickRate = config.tickRate > 0 ? config.tickRate : (byte)60;
        BoardType bt = config.boardType;

        return new DataSessionRules
        {
            deltaTime = 1f / tickRate,
            leftWallX = -2.5f,
            rightWallX = 2.5f,
            topFalloutY = 5.4f,
            bottomFalloutY = -5.4f,
            bottomPaddleY = -4.6f,
            topPaddleY = 4.6f,
            paddleHalfWidth = 0.75f,
            paddleHalfHeight = 0.1f,
            paddleMoveSpeed = 5f,
            ballRadius = 0.125f,
            ballSpeed = 5f,
            maxBallSpeedMultiplier = 2f,
            brickWidth = 1f,
            brickHeight = 0.35f,
            rowCenters = GetBaseRowCenters(bt),
            columnCenters = new[] { -2f, -1f, 0f, 1f, 2f },
            openingLaunchDelayTicks = (ushort)(tickRate * OpeningLaunchDelaySeconds),
            friendlyHealAmount = 100,
            hostileBrickReflectNudge = 0.02f,
            nonWallCollisionDriftX = 0.075f,
            boardType = bt,
        };
    }

    /// <summary>
    /// Health rises by 100 per tier and does not depend on the board. Unknown tiers count as Tier1.
    /// </summary>
    public int GetMaxHealth(BrickTier tier) => tier switch
    {
        BrickTier.Tier1 => 100,
        BrickTier.Tier2 => 200,
        BrickTier.Tier3 => 300,
        _               => 100
    };

    /// Returns the sparse active-row index for a BrickRow, or -1 if inactive.
    public int GetActiveRowIndex(BrickRow row)
    {
        // Linear scan of the current layout. In Standard, CentreTop returns 1 because TopInner
        // comes before it.
        var layout = GetLayout(boardType);
        for (int i = 0; i < layout.Length; i++)
            if (layout[i].row == row) return i;
        return -1;
    }

    /// Returns the BrickRow at a sparse active-row index.
    public BrickRow GetActiveRowEnum(int activeIndex)
    {
        var layout = GetLayout(boardType);
        // An out-of-range index gives Centre instead of throwing, and every layout contains a
        // Centre row.
        if (activeIndex < 0 || activeIndex >= layout.Length) return BrickRow.Centre;
        return layout[activeIndex].row;
    }

    /// <summary>
    /// The column is not used, because faction is set per row. Rows not on this board report
    /// Neutral.
    /// </summary>
    public BrickFaction GetFaction(BrickRow row, BrickColumn column)
    {
        var layout = GetLayout(boardType);
        for (int i = 0; i < layout.Length; i++)
            if (layout[i].row == row) return layout[i].faction;
        return BrickFaction.Neutral;
    }

    public BrickTier GetTier(BrickRow row, BrickColumn column)
    {
        // Tutorial rows are all Tier1 anyway, so this early return gives the same result as the
        // scan.
        if (boardType == BoardType.Tutorial)
            return BrickTier.Tier1;

        var layout = GetLayout(boardType);
        // The column's enum value indexes the row's tier pattern. In Standard, CentreTop at column
        // 2 reads '3' and gives Tier3, and columns past the pattern give Tier1.
        int col = (int)column;
        for (int i = 0; i < layout.Length; i++)
        {
            if (layout[i].row != row) continue;
            var tiers = layout[i].tiers;
            return col < tiers.Length ? tiers[col] : BrickTier.Tier1;
        }
        return BrickTier.Tier1;
    }

    public bool IsCrownRow(BrickRow row) => IsCrownRow(row, boardType);

    /// <summary>
    /// The outermost rows of any board are crown rows, not only on Crown boards: in Standard these
    /// are TopInner and BottomInner. Rows not on the board return false.
    /// </summary>
    public static bool IsCrownRow(BrickRow row, BoardType boardType)
    {
        var layout = GetLayout(boardType);
        for (int i = 0; i < layout.Length; i++)
            if (layout[i].row == row)
                return i == 0 || i == layout.Length - 1;
        return false;
    }

    /// <summary>
    /// The two 0.8 factors stack: the base 5 becomes 4 with either factor and 3.2 with both.
    /// </summary>
    public float GetBallSpeed(GameType gameType, bool isOnline)
    {
        float speed = ballSpeed;
        if (gameType == GameType.DualBall)
            speed *= 0.8f;
        if (isOnline)
            speed *= 0.8f;
        return speed;
    }

    public Vector2 GetServePosition(NetworkPlayerSlot slot, float paddleX)
    {
        // The serve point is 0.3 inward from the paddle toward mid-court (4.3 or -4.3). Any slot
        // other than Top serves from the bottom.
        float y = slot == NetworkPlayerSlot.Top
            ? topPaddleY - 0.3f
            : bottomPaddleY + 0.3f;
        return new Vector2(paddleX, y);
    }
}
