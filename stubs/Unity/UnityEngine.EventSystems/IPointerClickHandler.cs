// Stand-in for the Unity engine: the UI event interface for a click.
namespace UnityEngine.EventSystems
{
    /// <summary>Implemented by a component that reacts to a click.</summary>
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
