// Stand-in for the Unity engine: the task-like type that async game methods return.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    /// <summary>An awaitable operation whose continuations run on the frame loop's thread, as Unity's do.</summary>
    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder))]
    public class Awaitable
    {
        private static readonly List<(Awaitable, int)> nextFrameWaiters = new List<(Awaitable, int)>();

        private readonly object gate = new object();
        private Action continuation;
        private Exception error;

        public bool IsCompleted { get; private set; }

        public Awaiter GetAwaiter()
        {
            return new Awaiter(this);
        }

        /// <summary>Completes during the next frame's update, after this one's.</summary>
        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            var awaitable = new Awaitable();
            awaitable.CancelOn(cancellationToken);
            lock (nextFrameWaiters)
            {
                nextFrameWaiters.Add((awaitable, Time.frameCount));
            }

            return awaitable;
        }

        /// <summary>Completes when the engine operation is done.</summary>
        public static Awaitable FromAsyncOperation(AsyncOperation operation, CancellationToken cancellationToken = default)
        {
            var awaitable = new Awaitable();
            awaitable.CancelOn(cancellationToken);
            operation.completed += _ => awaitable.Finish(null);
            return awaitable;
        }

        /// <summary>Completes the next-frame waiters of earlier frames; the loop calls it once a frame.</summary>
        internal static void ResumeNextFrameWaiters()
        {
            List<Awaitable> due = new List<Awaitable>();
            lock (nextFrameWaiters)
            {
                nextFrameWaiters.RemoveAll(entry =>
                {
                    if (entry.Item2 >= Time.frameCount)
                    {
                        return false;
                    }

                    due.Add(entry.Item1);
                    return true;
                });
            }

            foreach (Awaitable awaitable in due)
            {
                try
                {
                    awaitable.Finish(null);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void ClearWaiters()
        {
            lock (nextFrameWaiters)
            {
                nextFrameWaiters.Clear();
            }
        }

        /// <summary>Completes with a result or an error; continuations run on the loop thread (posted there from any other).</summary>
        internal void Finish(Exception exception)
        {
            Action toRun;
            lock (gate)
            {
                if (IsCompleted)
                {
                    return;
                }

                error = exception;
                IsCompleted = true;
                toRun = continuation;
                continuation = null;
            }

            if (toRun is null)
            {
                return;
            }

            if (EngineLoop.IsLoopThread)
            {
                toRun();
                return;
            }

            EngineLoop.Post(toRun);
        }

        internal void GetResultOrThrow()
        {
            if (!(error is null))
            {
                ExceptionDispatchInfoThrow(error);
            }
        }

        private void CancelOn(CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled)
            {
                return;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                Finish(new OperationCanceledException(cancellationToken));
                return;
            }

            cancellationToken.Register(() => Finish(new OperationCanceledException(cancellationToken)));
        }

        private void OnCompleted(Action next)
        {
            lock (gate)
            {
                if (!IsCompleted)
                {
                    // Each OnCompleted adds to this chain, so several awaits of one instance all
                    // resume when it finishes. Unity pools its Awaitable instances and does not
                    // allow awaiting one instance more than once.
                    continuation += next;
                    return;
                }
            }

            next();
        }

        private static void ExceptionDispatchInfoThrow(Exception exception)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }

        /// <summary>What `await` uses.</summary>
        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Awaitable awaitable;

            internal Awaiter(Awaitable awaitable)
            {
                this.awaitable = awaitable;
            }

            public bool IsCompleted => awaitable.IsCompleted;

            public void GetResult()
            {
                awaitable.GetResultOrThrow();
            }

            public void OnCompleted(Action continuation)
            {
                awaitable.OnCompleted(continuation);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                awaitable.OnCompleted(continuation);
            }
        }
    }
}
