/// <summary>
/// One brick row definition: its row, its faction, and an array of tiers.
/// </summary>
public struct RowDef
{
    public BrickRow row;
    public BrickFaction faction;
    public BrickTier[] tiers;
}
