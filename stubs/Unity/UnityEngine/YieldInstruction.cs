// Stand-in for the Unity engine: the base of what a coroutine may yield.
namespace UnityEngine
{
    /// <summary>Base of the engine's yield instructions.</summary>
    public class YieldInstruction
    {
    }
}
