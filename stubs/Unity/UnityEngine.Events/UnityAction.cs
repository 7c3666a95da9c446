// Stand-in for the Unity engine: the callback type of UnityEvent.
namespace UnityEngine.Events
{
    /// <summary>A parameterless listener of a UnityEvent.</summary>
    public delegate void UnityAction();
}
