// Stand-in for the Unity engine: when a [RuntimeInitializeOnLoadMethod] method runs.
namespace UnityEngine
{
    /// <summary>The start-up moments, in the order they come.</summary>
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1,
        AfterAssembliesLoaded = 2,
        BeforeSplashScreen = 3,
        SubsystemRegistration = 4
    }
}
