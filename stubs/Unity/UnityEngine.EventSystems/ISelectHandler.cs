// Stand-in for the Unity engine: the UI event interface for being selected.
namespace UnityEngine.EventSystems
{
    /// <summary>Implemented by a component that reacts to being selected.</summary>
    public interface ISelectHandler
    {
        void OnSelect(BaseEventData eventData);
    }
}
