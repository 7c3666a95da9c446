// Stand-in for the Unity engine: lets `async Awaitable` methods compile and run.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>The async method builder behind `async Awaitable` methods.</summary>
    public struct AwaitableAsyncMethodBuilder
    {
        private IAsyncStateMachine machine;

        public Awaitable Task { get; private set; }

        public static AwaitableAsyncMethodBuilder Create()
        {
            // Each async call allocates a new Awaitable here. Unity instead takes its Awaitable
            // instances from a pool.
            return new AwaitableAsyncMethodBuilder { Task = new Awaitable() };
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            stateMachine.MoveNext();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
            machine = stateMachine;
        }

        public void SetResult()
        {
            Task.Finish(null);
        }

        public void SetException(Exception exception)
        {
            Task.Finish(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            awaiter.OnCompleted(Box(ref stateMachine).MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            awaiter.UnsafeOnCompleted(Box(ref stateMachine).MoveNext);
        }

        /// <summary>Boxes the state machine on the first await; the boxed copy's builder learns of it through SetStateMachine.</summary>
        private IAsyncStateMachine Box<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (machine is null)
            {
                IAsyncStateMachine boxed = stateMachine;
                boxed.SetStateMachine(boxed);
                machine = boxed;
            }

            return machine;
        }
    }
}
