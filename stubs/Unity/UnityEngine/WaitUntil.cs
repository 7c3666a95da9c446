// Stand-in for the Unity engine: a coroutine wait on a condition.
using System;

namespace UnityEngine
{
    /// <summary>Waits until the predicate is true, checked once a frame.</summary>
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }
}
