// Stand-in for the Unity engine: a yield instruction that waits while keepWaiting is true.
using System.Collections;

namespace UnityEngine
{
    /// <summary>A coroutine waits on it while keepWaiting is true; it runs as a nested enumerator, as in Unity.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }
}
