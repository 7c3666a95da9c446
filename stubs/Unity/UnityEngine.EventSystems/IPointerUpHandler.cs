// Stand-in for the Unity engine: the UI event interface for a pointer release.
namespace UnityEngine.EventSystems
{
    /// <summary>Implemented by a component that reacts to a pointer release.</summary>
    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }
}
