// Stand-in for the Unity engine: the frame clock.
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>Frame time as EngineLoop.Step advances it; realtimeSinceStartup is the real clock since the last reset.</summary>
    public static class Time
    {
        private static readonly Stopwatch realClock = Stopwatch.StartNew();
        private static float frameDeltaTime;

        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>The frame's scaled delta, or the fixed step while FixedUpdate runs.</summary>
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDeltaTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float timeScale { get; set; } = 1f;

        public static int frameCount { get; private set; }

        public static float realtimeSinceStartup => (float)realClock.Elapsed.TotalSeconds;

        internal static int fixedStepCount { get; private set; }

        internal static float fixedAccumulator { get; set; }

        internal static bool inFixedStep { get; set; }

        internal static void BeginFrame(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            unscaledTime += delta;
            // The delta is scaled and added with no cap here, unlike Unity, where
            // Time.maximumDeltaTime (a third of a second by default) limits how far one frame can
            // move time and deltaTime.
            frameDeltaTime = delta * timeScale;
            time += frameDeltaTime;
            fixedAccumulator += frameDeltaTime;
        }

        internal static void CountFixedStep()
        {
            fixedStepCount++;
        }

        internal static void Reset()
        {
            time = 0f;
            unscaledTime = 0f;
            unscaledDeltaTime = 0f;
            frameDeltaTime = 0f;
            fixedAccumulator = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
            fixedStepCount = 0;
            inFixedStep = false;
            // realtimeSinceStartup starts again from zero on each Reset, unlike Unity, where it
            // counts from the application's start.
            realClock.Restart();
        }
    }
}
