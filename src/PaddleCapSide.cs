/// <summary>
/// Which end cap of a paddle, left or right.
/// </summary>
public enum PaddleCapSide : byte
{
    Left = 0,
    Right = 1
}
