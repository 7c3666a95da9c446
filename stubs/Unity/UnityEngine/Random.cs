// Stand-in for the Unity engine: the shared random number stream.
using System;

namespace UnityEngine
{
    /// <summary>Unity's global random numbers: float ranges include the maximum, int ranges exclude it.</summary>
    public static class Random
    {
        private static readonly System.Random stream = new System.Random();

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value
        {
            get
            {
                lock (stream)
                {
                    return (float)(stream.Next(0, 16777217) / 16777216.0);
                }
            }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        /// <summary>An int in [min, max), or min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }

            lock (stream)
            {
                return stream.Next(minInclusive, maxExclusive);
            }
        }
    }
}
