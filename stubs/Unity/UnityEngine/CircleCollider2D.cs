// Stand-in for the Unity engine: a circle collider, state only.
namespace UnityEngine
{
    /// <summary>A circle shape: radius and offset.</summary>
    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        public Vector2 offset { get; set; }

        internal override Vector2 Offset => offset;

        internal override Vector2 LocalSize => new Vector2(radius * 2f, radius * 2f);

        public override Vector2 ClosestPoint(Vector2 position)
        {
            Vector2 center = bounds.center;
            float worldRadius = bounds.extents.x;
            Vector2 toPoint = position - center;
            return toPoint.magnitude <= worldRadius ? position : center + toPoint.normalized * worldRadius;
        }
    }
}
