// Stand-in for the Unity engine: a 4D vector.
using System;

namespace UnityEngine
{
    /// <summary>A 4D vector of floats (shader parameters).</summary>
    [Serializable]
    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Vector4 one => new Vector4(1f, 1f, 1f, 1f);
    }
}
