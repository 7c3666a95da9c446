// Stand-in for the Unity engine: the UI event interface for being deselected.
namespace UnityEngine.EventSystems
{
    /// <summary>Implemented by a component that reacts to being deselected.</summary>
    public interface IDeselectHandler
    {
        void OnDeselect(BaseEventData eventData);
    }
}
