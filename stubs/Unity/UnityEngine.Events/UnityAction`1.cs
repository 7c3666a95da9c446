// Stand-in for the Unity engine: the one-argument callback type of UnityEvent<T0>.
namespace UnityEngine.Events
{
    /// <summary>A listener of a UnityEvent that carries one value.</summary>
    public delegate void UnityAction<T0>(T0 arg0);
}
