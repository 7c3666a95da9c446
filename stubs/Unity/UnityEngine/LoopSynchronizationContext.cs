// Stand-in for the Unity engine: the synchronization context of the player's main thread.
using System.Threading;

namespace UnityEngine
{
    /// <summary>Queues posted work (await continuations, async void errors) to the frame loop, as Unity's main-thread context does.</summary>
    internal sealed class LoopSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object state)
        {
            EngineLoop.Post(() => callback(state));
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            if (EngineLoop.IsLoopThread)
            {
                callback(state);
                return;
            }

            using (var done = new ManualResetEventSlim())
            {
                EngineLoop.Post(() =>
                {
                    try
                    {
                        callback(state);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
