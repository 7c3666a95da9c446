// Stand-in for the Unity engine: the player's frame loop, which a start (host or test) drives.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>What the Unity player's main loop does: start-up methods, one frame per Step, posted work on the loop thread.</summary>
    public static class EngineLoop
    {
        private const float MaximumFixedCatchUp = 0.3333333f;

        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly List<(Object, float)> delayedDestroys = new List<(Object, float)>();
        private static readonly LoopSynchronizationContext loopContext = new LoopSynchronizationContext();
        private static Thread loopThread;
        private static MethodInfo[] initMethods;
        private static bool earlyInitDone;
        private static bool lateInitDone;

        public static string[] CommandLine { get; set; } = Environment.GetCommandLineArgs();

        internal static bool IsLoopThread => ReferenceEquals(Thread.CurrentThread, loopThread);

        /// <summary>Raised by Reset so other stand-ins (PlayerPrefs) drop what they cached.</summary>
        internal static event Action Resetting;

        /// <summary>Makes the calling thread the loop thread and runs the before-scene start-up methods.</summary>
        public static void Attach()
        {
            loopThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(loopContext);
            RunEarlyInit();
        }

        /// <summary>One frame: Start, FixedUpdate steps, Update, coroutines, LateUpdate, posted work, end-of-frame destroys.</summary>
        public static void Step(float deltaTime)
        {
            // Game code awaiting inside the frame resumes on the loop, whatever context the caller keeps.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(loopContext);
            try
            {
                RunFrame(deltaTime);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Queues an action for the loop thread's next Step; safe from any thread.</summary>
        public static void Post(Action action)
        {
            posted.Enqueue(action);
        }

        /// <summary>Steps frames, sleeping a millisecond between them, until done() or timeoutSeconds of real time pass.</summary>
        public static bool RunUntil(Func<bool> done, float timeoutSeconds, float deltaTime = 1f / 60f)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    return false;
                }

                Step(deltaTime);
                Thread.Sleep(1);
            }

            return true;
        }

        /// <summary>Destroys every object, drops queued work and waits, and sets time back to zero; start-up methods run again after it.</summary>
        public static void Reset()
        {
            foreach (Object obj in Lifecycle.objects.ToArray())
            {
                if (obj is GameObject go && go.transform.parent is null)
                {
                    Lifecycle.DestroyNow(go);
                }
            }

            foreach (Object obj in Lifecycle.objects.ToArray())
            {
                Lifecycle.DestroyNow(obj);
            }

            Lifecycle.objects.Clear();
            CoroutineRunner.Clear();
            Awaitable.ClearWaiters();
            while (posted.TryDequeue(out _))
            {
            }

            delayedDestroys.Clear();
            Time.Reset();
            earlyInitDone = false;
            lateInitDone = false;
            Resetting?.Invoke();
        }

        /// <summary>
        /// A prefab asset's root, for the start to build the scene's prefabs in: outside the scene (no messages, not found,
        /// invalid scene) until Instantiate clones it. Parent children to it before adding their components.
        /// </summary>
        public static GameObject CreatePrefabAsset(string name)
        {
            return new GameObject(name) { isPrefabAsset = true };
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            delayedDestroys.Add((obj, Time.time + delay));
        }

        private static void RunFrame(float deltaTime)
        {
            RunEarlyInit();
            if (!lateInitDone)
            {
                lateInitDone = true;
                RunInitMethods(type => type == RuntimeInitializeLoadType.AfterSceneLoad);
            }

            Time.BeginFrame(deltaTime);
            Lifecycle.StartPending();
            RunFixedSteps();
            Lifecycle.Broadcast("Update");
            CoroutineRunner.Tick(CoroutineRunner.Phase.Update);
            Awaitable.ResumeNextFrameWaiters();
            Lifecycle.Broadcast("LateUpdate");
            RunPosted();
            RunDestroys();
        }

        private static void RunEarlyInit()
        {
            if (earlyInitDone)
            {
                return;
            }

            earlyInitDone = true;
            RunInitMethods(type => type == RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitMethods(type => type == RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitMethods(type => type == RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitMethods(type => type == RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        private static void RunFixedSteps()
        {
            Time.fixedAccumulator = Math.Min(Time.fixedAccumulator, MaximumFixedCatchUp);
            while (Time.fixedDeltaTime > 0f && Time.fixedAccumulator >= Time.fixedDeltaTime)
            {
                Time.fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                Time.CountFixedStep();
                Lifecycle.Broadcast("FixedUpdate");
                CoroutineRunner.Tick(CoroutineRunner.Phase.Fixed);
                Time.inFixedStep = false;
            }
        }

        private static void RunPosted()
        {
            // Only what was queued before this point: work posted by posted work waits for the next frame.
            for (int count = posted.Count; count > 0 && posted.TryDequeue(out Action action); count--)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void RunDestroys()
        {
            (Object, float)[] due = delayedDestroys.Where(entry => entry.Item2 <= Time.time).ToArray();
            delayedDestroys.RemoveAll(entry => entry.Item2 <= Time.time);
            foreach ((Object obj, float _) in due)
            {
                Lifecycle.DestroyNow(obj);
            }
        }

        private static void RunInitMethods(Func<RuntimeInitializeLoadType, bool> kind)
        {
            initMethods = initMethods ?? FindInitMethods();
            foreach (MethodInfo method in initMethods)
            {
                var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (!kind(attribute.loadType))
                {
                    continue;
                }

                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        /// <summary>The static start-up methods of the loaded assemblies that use the engine (and those they reference).</summary>
        private static MethodInfo[] FindInitMethods()
        {
            Assembly engine = typeof(EngineLoop).Assembly;
            var assemblies = new HashSet<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            foreach (Assembly loaded in assemblies.ToArray())
            {
                foreach (AssemblyName reference in loaded.GetReferencedAssemblies())
                {
                    try
                    {
                        assemblies.Add(Assembly.Load(reference));
                    }
                    catch (Exception)
                    {
                        // An unloadable reference cannot hold game code that runs here.
                    }
                }
            }

            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            return assemblies
                .Where(a => a == engine || a.GetReferencedAssemblies().Any(r => r.Name == engine.GetName().Name))
                .SelectMany(SafeTypes)
                .SelectMany(t => t.GetMethods(flags))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                .ToArray();
        }

        private static Type[] SafeTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => !(t is null)).ToArray();
            }
        }
    }
}
