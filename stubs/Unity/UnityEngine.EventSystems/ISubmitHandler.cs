// Stand-in for the Unity engine: the UI event interface for a submit.
namespace UnityEngine.EventSystems
{
    /// <summary>Implemented by a component that reacts to a submit.</summary>
    public interface ISubmitHandler
    {
        void OnSubmit(BaseEventData eventData);
    }
}
