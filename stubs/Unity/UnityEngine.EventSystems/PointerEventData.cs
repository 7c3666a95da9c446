// Stand-in for the Unity engine: the data of a pointer event.
namespace UnityEngine.EventSystems
{
    /// <summary>What a pointer event carries; the host makes one to click a control.</summary>
    public class PointerEventData : BaseEventData
    {
    }
}
