// Stand-in for the Unity engine: a box collider, state only.
namespace UnityEngine
{
    /// <summary>An axis-aligned box shape: size and offset.</summary>
    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        public Vector2 offset { get; set; }

        internal override Vector2 Offset => offset;

        internal override Vector2 LocalSize => size;
    }
}
