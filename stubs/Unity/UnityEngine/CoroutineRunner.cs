// Stand-in for the Unity engine: the scheduler that advances coroutines each frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Runs coroutines: each is advanced until it yields, then resumed in the frame phase its yield asks for.</summary>
    internal static class CoroutineRunner
    {
        internal enum Phase
        {
            Update,
            Fixed
        }

        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine is null)
            {
                return null;
            }

            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }

            var coroutine = new Coroutine(owner, routine);
            running.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void Stop(Coroutine coroutine)
        {
            if (coroutine is null)
            {
                return;
            }

            coroutine.finished = true;
            running.Remove(coroutine);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (ReferenceEquals(coroutine.owner, owner))
                {
                    Stop(coroutine);
                }
            }
        }

        internal static void Clear()
        {
            running.Clear();
        }

        /// <summary>Resumes every coroutine whose wait is over in this phase.</summary>
        internal static void Tick(Phase phase)
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (!coroutine.finished && IsReady(coroutine, phase))
                {
                    Advance(coroutine);
                }
            }
        }

        private static bool IsReady(Coroutine coroutine, Phase phase)
        {
            object wait = coroutine.wait;
            if (wait is WaitForFixedUpdate)
            {
                return phase == Phase.Fixed && Time.fixedStepCount > coroutine.yieldedFixedStep;
            }

            if (phase != Phase.Update || Time.frameCount <= coroutine.yieldedFrame)
            {
                return false;
            }

            switch (wait)
            {
                case WaitForSeconds seconds:
                    return Time.time >= coroutine.yieldedTime + seconds.seconds;
                case Coroutine other:
                    return other.finished;
                case AsyncOperation operation:
                    return operation.isDone;
                // Anything else yielded, null or WaitForEndOfFrame included, resumes at the Update
                // pass of a later frame; Unity resumes WaitForEndOfFrame at the end of the same
                // frame instead.
                default:
                    return true;
            }
        }

        /// <summary>Moves the innermost enumerator on; nested enumerators (and custom yield instructions) run inside it, as Unity does.</summary>
        private static void Advance(Coroutine coroutine)
        {
            while (!coroutine.finished)
            {
                if (coroutine.stack.Count == 0)
                {
                    Stop(coroutine);
                    return;
                }

                IEnumerator top = coroutine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, coroutine.owner);
                    Stop(coroutine);
                    return;
                }

                if (!moved)
                {
                    coroutine.stack.Pop();
                    continue;
                }

                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }

                coroutine.wait = current;
                coroutine.yieldedFrame = Time.frameCount;
                coroutine.yieldedFixedStep = Time.fixedStepCount;
                coroutine.yieldedTime = Time.time;
                return;
            }
        }
    }
}
