// Stand-in for the Unity engine: a curve of keys with tangents.
using System;

namespace UnityEngine
{
    /// <summary>A curve through keys with in/out tangents, evaluated as Hermite splines and clamped outside its keys.</summary>
    [Serializable]
    public class AnimationCurve
    {
        private (float time, float value, float inTangent, float outTangent)[] keys = Array.Empty<(float, float, float, float)>();

        /// <summary>Two keys with flat tangents: a smooth start and stop.</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve { keys = new[] { (timeStart, valueStart, 0f, 0f), (timeEnd, valueEnd, 0f, 0f) } };
        }

        public float Evaluate(float time)
        {
            if (keys.Length == 0)
            {
                return 0f;
            }

            if (time <= keys[0].time)
            {
                return keys[0].value;
            }

            for (int i = 1; i < keys.Length; i++)
            {
                var from = keys[i - 1];
                var to = keys[i];
                if (time > to.time)
                {
                    continue;
                }

                float span = to.time - from.time;
                if (span <= 0f)
                {
                    return to.value;
                }

                float t = (time - from.time) / span;
                float t2 = t * t;
                float t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * from.value
                    + (t3 - 2f * t2 + t) * from.outTangent * span
                    + (-2f * t3 + 3f * t2) * to.value
                    + (t3 - t2) * to.inTangent * span;
            }

            return keys[keys.Length - 1].value;
        }
    }
}
