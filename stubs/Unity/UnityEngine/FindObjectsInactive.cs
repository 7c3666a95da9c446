// Stand-in for the Unity engine: the FindObjectsInactive enum.
namespace UnityEngine
{
    /// <summary>Unity's FindObjectsInactive values.</summary>
    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }
}
