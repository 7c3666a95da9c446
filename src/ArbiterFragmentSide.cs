/// <summary>
/// Which side, left or right, an Arbiter fragment belongs to.
/// </summary>
public enum ArbiterFragmentSide : byte
{
    Left = 0,
    Right = 1
}
