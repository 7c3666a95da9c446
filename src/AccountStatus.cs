/// <summary>
/// Account lifecycle statuses, with an intermediate Deleting state before Deleted.
/// </summary>
public enum AccountStatus : byte
{
    Active = 0,
    Deleting = 1,
    Locked = 2,
    Deleted = 3
}
