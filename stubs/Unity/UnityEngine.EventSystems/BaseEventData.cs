// Stand-in for the Unity engine: the data of a UI event.
namespace UnityEngine.EventSystems
{
    /// <summary>What a UI event carries; the game reads nothing of it.</summary>
    public class BaseEventData
    {
    }
}
