// Stand-in for the Unity engine: the UI event interface for a pointer press.
namespace UnityEngine.EventSystems
{
    /// <summary>Implemented by a component that reacts to a pointer press.</summary>
    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }
}
