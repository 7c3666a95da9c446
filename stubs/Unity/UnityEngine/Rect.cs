// Stand-in for the Unity engine: a 2D rectangle.
using System;

namespace UnityEngine
{
    /// <summary>An axis-aligned rectangle from its corner and size.</summary>
    [Serializable]
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }

        public float y { get; }

        public float width { get; }

        public float height { get; }

    }
}
