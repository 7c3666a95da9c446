// Stand-in for the Unity engine: a coroutine wait for a point in the frame.
namespace UnityEngine
{
    /// <summary>Resumes the coroutine after the next fixed step.</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
