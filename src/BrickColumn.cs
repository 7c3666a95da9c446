/// <summary>
/// Five brick columns from Left to Right, valued 0 to 4.
/// </summary>
public enum BrickColumn : byte
{
    Left = 0,
    CentreLeft = 1,
    Centre = 2,
    CentreRight = 3,
    Right = 4
}
