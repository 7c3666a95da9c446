// Stand-in for the Unity engine: an engine operation that finishes later.
using System;

namespace UnityEngine
{
    /// <summary>An engine operation; a subclass calls Complete() when its work is done, which raises completed on the loop thread.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value?.Invoke(this);
                    return;
                }

                completedHandlers += value;
            }
            remove => completedHandlers -= value;
        }

        /// <summary>Marks the operation done and calls the completed handlers; call it on the loop thread (EngineLoop.Post from another).</summary>
        protected void Complete()
        {
            if (isDone)
            {
                return;
            }

            isDone = true;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            handlers?.Invoke(this);
        }
    }
}
