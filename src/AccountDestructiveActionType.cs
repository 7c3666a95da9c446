/// <summary>
/// The two destructive account actions: deleting the account or returning to guest.
/// </summary>
public enum AccountDestructiveActionType : byte
{
    DeleteAccount = 0,
    ReturnToGuest = 1
}
