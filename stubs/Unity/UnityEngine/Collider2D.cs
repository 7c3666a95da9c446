// Stand-in for the Unity engine: a 2D collider, state only (no collision solving).
namespace UnityEngine
{
    /// <summary>
    /// A 2D collider's shape in the world, for the game's own geometry (bounds, closest point);
    /// no contacts are ever detected.
    /// </summary>
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }

        /// <summary>The world box around the shape, rotation ignored.</summary>
        public Bounds bounds => new Bounds(transform.position + (Vector3)Scale(Offset), Scale(LocalSize));

        /// <summary>The point of the shape nearest to position; a point inside is returned as is.</summary>
        public virtual Vector2 ClosestPoint(Vector2 position)
        {
            Bounds box = bounds;
            return new Vector2(
                Mathf.Clamp(position.x, box.min.x, box.max.x),
                Mathf.Clamp(position.y, box.min.y, box.max.y));
        }

        internal virtual Vector2 Offset => Vector2.zero;

        internal virtual Vector2 LocalSize => Vector2.zero;

        private Vector2 Scale(Vector2 local)
        {
            Vector3 scale = transform.lossyScale;
            return new Vector2(local.x * Mathf.Abs(scale.x), local.y * Mathf.Abs(scale.y));
        }
    }
}
