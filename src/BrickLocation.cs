using System;

/// <summary>
/// A brick's address on the 9 × 5 grid. Used as a dictionary key by the grid and the data
/// simulation, so two locations are equal when row and column match.
/// </summary>
public readonly struct BrickLocation : IEquatable<BrickLocation>
{
    public readonly BrickRow Row;
    public readonly BrickColumn Column;

    public BrickLocation(BrickRow row, BrickColumn column)
    {
        Row = row;
        Column = column;
    }

    public bool Equals(BrickLocation other)
    {
        return Row == other.Row && Column == other.Column;
    }

    public override bool Equals(object obj)
    {
        return obj is BrickLocation other && Equals(other);
    }

    public override int GetHashCode()
    {
        return (byte)Row * 5 + (byte)Column;
    }

    public override string ToString()
    {
        return $"{Row}/{Column}";
    }

    public static bool operator ==(BrickLocation left, BrickLocation right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(BrickLocation left, BrickLocation right)
    {
        return !left.Equals(right);
    }
}
