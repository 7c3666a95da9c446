/// <summary>
/// Message delivery modes: reliable, or unreliable but sequenced.
/// </summary>
public enum NetworkDeliveryType : byte
{
    Reliable = 0,
    UnreliableSequenced = 1
}
