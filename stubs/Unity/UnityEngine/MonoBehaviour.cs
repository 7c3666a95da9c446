// Stand-in for the Unity engine: the base of game scripts (coroutines).
using System.Collections;

namespace UnityEngine
{
    /// <summary>Base of game scripts; runs coroutines on the frame loop.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enableSent;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return CoroutineRunner.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            CoroutineRunner.Stop(routine);
        }
    }
}
