// Stand-in for the Unity engine: a coroutine wait in scaled game time.
namespace UnityEngine
{
    /// <summary>Resumes the coroutine once Time.time has moved on by the given seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
