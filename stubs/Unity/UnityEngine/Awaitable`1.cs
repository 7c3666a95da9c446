// Stand-in for the Unity engine: the task-like type that async game methods with a result return.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>An awaitable operation with a result; continuations run on the frame loop's thread.</summary>
    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder<>))]
    public class Awaitable<T>
    {
        internal readonly Awaitable core = new Awaitable();
        private T result;

        public Awaiter GetAwaiter()
        {
            return new Awaiter(this);
        }

        internal void SetResult(T value)
        {
            result = value;
            core.Finish(null);
        }

        /// <summary>What `await` uses.</summary>
        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Awaitable<T> awaitable;

            internal Awaiter(Awaitable<T> awaitable)
            {
                this.awaitable = awaitable;
            }

            public bool IsCompleted => awaitable.core.IsCompleted;

            public T GetResult()
            {
                awaitable.core.GetResultOrThrow();
                return awaitable.result;
            }

            public void OnCompleted(Action continuation)
            {
                awaitable.core.GetAwaiter().OnCompleted(continuation);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                awaitable.core.GetAwaiter().OnCompleted(continuation);
            }
        }
    }
}
