// Stand-in for the Unity engine: a 2D vector of ints.
using System;

namespace UnityEngine
{
    /// <summary>A 2D vector of ints.</summary>
    [Serializable]
    public struct Vector2Int
    {
        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int x { get; set; }

        public int y { get; set; }
    }
}
